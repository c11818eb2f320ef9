/*
 * Stops the local player's gameplay input while an optional mod's configuration panel is open, by
 * adding a Harmony postfix to Player.TakeInput that forces its result to false. Prepare checks for
 * the optional assembly and the game build, binds the panel's IsOpen getter, applies the patch and
 * marks it pending. Verify must run afterwards to confirm the hook, or it removes this owner's
 * patches.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RenneVio;

internal static class TeleportEverythingPatch
{
    internal const string Guid = "odinplus.TeleportEverything";
    internal const string Owner = "RenneVio.UI.TeleportEverything";
    /// <summary>
    /// Bound once in Prepare, so each postfix call reads the panel state without reflection.
    /// </summary>
    private static Func<bool> panelOpen;
    private static MethodInfo target;
    /// <summary>
    /// Set only after a successful patch; Verify clears it first, so the check runs at most once.
    /// </summary>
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
        Guard.Build(assembly, ExpectedBuilds.TeleportEverything);
        Guard.Build(typeof(Player).Assembly,
            "25A0A107DCE4D834C44C2B72D0EAFD5CB7793933BDA81816ACCFA1EA9543DACE",
            "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A",
            "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
        panelOpen = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),
            Guard.Method(Guard.Type(assembly, "TeleportEverything.ConfigurationUi.ConfigurationPanel"), "get_IsOpen", typeof(bool)));
        target = Guard.Method(typeof(Player), "TakeInput", typeof(bool));
        // The lowest priority puts this postfix after the others, so none of them can turn input
        // back on after it.
        new Harmony(Owner).Patch(target, postfix: Guard.Hook(typeof(TeleportEverythingPatch), nameof(BlockInput), Priority.Last));
        Guard.Registered(target);
        pending = true;
        CompatibilityInstaller.Info("UI.TeleportEverything: " + assembly.GetName().Version.ToString(3) + " build verified; awaiting Player input hook verification.");
    }

    internal static void Verify()
    {
        if (!pending) return;
        pending = false;
        var postfixes = Harmony.GetPatchInfo(target);
        // Exactly one match is required, so both a missing registration and a duplicate
        // registration fail.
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
        // Only turns true into false for the local player. A result that is already false, or
        // another player's result, passes through unchanged.
        if (__result && __instance == Player.m_localPlayer && panelOpen())
            __result = false;
    }
}
