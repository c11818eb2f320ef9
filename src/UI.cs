using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RenneVio;

/// <summary>
/// One-use pass for a button sound, tied to one button, one effect prefab and the frame it was
/// issued in.
/// </summary>
internal sealed class TabAudioTicket
{
    private readonly ButtonSfx button;
    private readonly GameObject prefab;
    private readonly int frame;
    private bool consumed;

    internal TabAudioTicket(ButtonSfx button, GameObject prefab, int frame)
    {
        this.button = button;
        this.prefab = prefab;
        this.frame = frame;
    }

    /// <summary>
    /// Returns true at most once, and only in the issuing frame for the same button and prefab
    /// instances, compared by reference.
    /// </summary>
    internal bool Consume(ButtonSfx source, GameObject effect, int currentFrame)
    {
        if (consumed || frame != currentFrame || !ReferenceEquals(button, source) || !ReferenceEquals(prefab, effect))
            return false;
        consumed = true;
        return true;
    }
}

internal static class TeleportEverythingPatch
{
    internal const string Guid = "odinplus.TeleportEverything";
    internal const string Owner = "RenneVio.UI.TeleportEverything";
    private static Func<bool> panelOpen;
    private static MethodInfo target;
    private static bool pending;

    internal static void Prepare(Assembly assembly)
    {
        if (assembly == null)
        {
            CompatibilityInstaller.Info("UI.TeleportEverything: optional mod absent; inactive.");
            return;
        }
        if (Guard.KnownServerBuild())
        {
            CompatibilityInstaller.Info("UI.TeleportEverything: client-only; inactive on dedicated server.");
            return;
        }
        Guard.Build(assembly, "7E4B67FAEC0A475312745B3ED06FD7754C14AAC4D6BCECFE56FD93E439DE605B");
        Guard.Build(typeof(Player).Assembly,
            "25A0A107DCE4D834C44C2B72D0EAFD5CB7793933BDA81816ACCFA1EA9543DACE",
            "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A");
        // Binding with no target object means the getter must be static; an instance getter would
        // make CreateDelegate throw.
        panelOpen = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),
            Guard.Method(Guard.Type(assembly, "TeleportEverything.ConfigurationUi.ConfigurationPanel"), "get_IsOpen", typeof(bool)));
        target = Guard.Method(typeof(Player), "TakeInput", typeof(bool));
        new Harmony(Owner).Patch(target, postfix: Guard.Hook(typeof(TeleportEverythingPatch), nameof(BlockInput), 0));
        Guard.Registered(target);
        // Set only after the patch is in place, so Verify has nothing to check if an earlier step
        // returned or threw.
        pending = true;
        CompatibilityInstaller.Info("UI.TeleportEverything: 3.0.9 build verified; awaiting Player input hook verification.");
    }

    internal static void Verify()
    {
        if (!pending) return;
        // Cleared first, so the check and any unpatching run at most once.
        pending = false;
        var postfixes = Harmony.GetPatchInfo(target);
        // Exactly one postfix from this owner pointing at BlockInput must exist; otherwise
        // everything under this owner is removed and the game's own input handling stays.
        if (postfixes == null || postfixes.Postfixes.Count(p => p.owner == Owner && p.PatchMethod == AccessTools.Method(typeof(TeleportEverythingPatch), nameof(BlockInput))) != 1)
        {
            new Harmony(Owner).UnpatchSelf();
            CompatibilityInstaller.Error("UI.TeleportEverything: NOT APPLIED; Player input hook registration did not match; vendor behavior retained.");
            return;
        }
        CompatibilityInstaller.Info("UI.TeleportEverything: APPLIED; the configuration panel blocks Player gameplay input.");
    }

    private static void BlockInput(Player __instance, ref bool __result)
    {
        // Only ever turns true into false, so input that is already refused stays refused; the
        // panel getter is called only for the local player.
        if (__result && __instance == Player.m_localPlayer && panelOpen())
            __result = false;
    }
}
