using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenneVio
{
    /// <summary>
    /// Grants one click sound for one button, effect prefab and frame, and can be used only once.
    /// </summary>
    internal sealed class TabAudioTicket
    {
        private readonly ButtonSfx button;
        private readonly GameObject prefab;
        private readonly int frame;
        private bool consumed;
        internal TabAudioTicket(ButtonSfx button, GameObject prefab, int frame){ this.button = button; this.prefab = prefab; this.frame = frame; }
        /// <summary>
        /// Button and prefab are compared by reference, so an equal-looking clone never matches.
        /// </summary>
        internal bool Matches(ButtonSfx source, GameObject effect, int currentFrame){ return !consumed && frame == currentFrame && ReferenceEquals(button, source) && ReferenceEquals(prefab, effect); }
        internal bool Consume(ButtonSfx source, GameObject effect, int currentFrame)
        { if (!Matches(source, effect, currentFrame)) return false; consumed = true; return true; }
    }
    internal static class TeleportEverythingPatch
    {
        internal const string Guid = "odinplus.TeleportEverything";
        internal const string Owner = "RenneVio.UI.TeleportEverything";
        private static MethodInfo blockInput, target; private static bool pending;
        internal static void Prepare(Assembly assembly)
        {
            if (assembly == null) { CompatibilityInstaller.Info("UI.TeleportEverything: optional mod absent; inactive."); return; }
            if (Guard.KnownServerBuild()) { CompatibilityInstaller.Info("UI.TeleportEverything: client-only; inactive on dedicated server."); return; }
            Guard.Build(assembly, ExpectedBuilds.TeleportEverything);
            // The game assembly is checked as well as the mod's, because the hook goes onto
            // Player.TakeInput.
            Guard.Build(typeof(Player).Assembly, new string[] { "25A0A107DCE4D834C44C2B72D0EAFD5CB7793933BDA81816ACCFA1EA9543DACE", "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A", "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769" });
            blockInput = Guard.Method(Guard.Type(assembly, "TeleportEverything.Patches.CharacterPatches"), "Postfix", typeof(void), typeof(Character), typeof(bool).MakeByRefType());
            target = Guard.Method(typeof(Player), "TakeInput", typeof(bool));
            // Priority.Last runs the mod's postfix after the other postfixes, so its block has the
            // final say.
            new Harmony(Owner).Patch(target, postfix: new HarmonyMethod(blockInput){ priority=Priority.Last }); Guard.Registered(target); pending = true;
            CompatibilityInstaller.Info("UI.TeleportEverything: " + assembly.GetName().Version.ToString(3) + " build verified; awaiting Player input hook verification.");
        }
        internal static void Verify()
        {
            // Clearing pending first means one Prepare gets at most one check.
            if (!pending) return; pending = false; var info = Harmony.GetPatchInfo(target);
            // Exactly one postfix from this owner and method must exist; otherwise every patch
            // under Owner is removed.
            if (info == null || info.Postfixes.Count(p => p.owner == Owner && p.PatchMethod == blockInput) != 1)
            { new Harmony(Owner).UnpatchSelf(); CompatibilityInstaller.Error("UI.TeleportEverything: NOT APPLIED; Player input hook registration did not match; vendor behavior retained."); return; }
            CompatibilityInstaller.Info("UI.TeleportEverything: APPLIED; the configuration panel blocks Player gameplay input.");
        }
    }
}
