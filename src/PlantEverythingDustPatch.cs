/*
 * Removes placement dust effects from the planting mod's pieces every time that mod rebuilds them.
 * Prepare runs the guards, resolves the mod's private members by reflection into static fields,
 * attaches StripDust as a postfix to its piece initializer and sets pending. Verify must run after
 * Prepare; it checks the registration once and unpatches if it does not match. StripDust then
 * reads those shared fields on each rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenneVio
{
    internal static class PlantEverythingDustPatch
    {
        /// <summary>
        /// Owner is the Harmony ID used both to attach the postfix and to pick it out again in
        /// Verify.
        /// </summary>
        internal const string Guid = "advize.PlantEverything",CultivatorDust = "Azumatt.NoCultivatorDust",BuildDust = "Azumatt.NoBuildDust",Owner = "RenneVio.PlantEverything.Dust";

        private static MethodInfo target;
        private static FieldInfo pieces;
        private static MethodInfo piece;
        private static bool pending;

        internal static void Prepare(Assembly assembly, Assembly cultivatorDust, Assembly buildDust)
        {
            if (assembly == null)
            {
                CompatibilityInstaller.Info("PlantEverything.Dust: optional mod absent; inactive.");
                return;
            }

            if (cultivatorDust == null && buildDust == null)
            {
                CompatibilityInstaller.Info("PlantEverything.Dust: no placement dust mod installed; inactive.");
                return;
            }

            if (Guard.KnownServerBuild())
            {
                CompatibilityInstaller.Info("PlantEverything.Dust: client-only; inactive on dedicated server.");
                return;
            }

            Guard.Build(assembly, ExpectedBuilds.PlantEverything);
            if (cultivatorDust != null) Guard.Build(cultivatorDust, new[] { "D3761A25915D573207BF529C7DEF9372E2CABFEBEBFDC932D799837126F4EEB3" });
            if (buildDust != null) Guard.Build(buildDust, new[] { "80329CE6E96341F59D2CE9C77E4F1826E19B8D171473332A007B68AEA0963604" });
            Guard.Build(typeof(Piece).Assembly, new[] { "25A0A107DCE4D834C44C2B72D0EAFD5CB7793933BDA81816ACCFA1EA9543DACE", "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A", "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769" });
            Type member = Guard.Type(assembly, "Advize_PlantEverything.PieceDB");
            piece = Guard.Method(member, "get_Piece", typeof(Piece));
            pieces = AccessTools.DeclaredField(Guard.Type(assembly, "Advize_PlantEverything.StaticMembers"), "pieceRefs");
            // StripDust reads this field with a null instance and enumerates it, so it must be
            // static and typed exactly as a List of PieceDB; anything else throws here, before any
            // patch is applied.
            if (pieces == null || !pieces.IsStatic || pieces.FieldType != typeof(List<>).MakeGenericType(member))
                throw new MissingFieldException("Advize_PlantEverything.StaticMembers", "pieceRefs");

            target = Guard.Method(Guard.Type(assembly, "Advize_PlantEverything.PluginInitUtils"), "InitPieces", typeof(void));
            new Harmony(Owner).Patch(target, postfix: Guard.Hook(typeof(PlantEverythingDustPatch), "StripDust"));
            Guard.Registered(target);
            // pending is set only after patching, so Verify does nothing when Prepare returned
            // early or threw.
            pending = true;
            CompatibilityInstaller.Info("PlantEverything.Dust: audited build verified; awaiting piece initialization hook verification.");
        }

        internal static void Verify()
        {
            if (!pending) return;
            // Cleared first so the check and its log run at most once.
            pending = false;
            Patches patches = Harmony.GetPatchInfo(target);
            // Exactly one postfix from this owner pointing at StripDust is accepted; none or
            // duplicates both count as a mismatch.
            if (patches == null || patches.Postfixes.Count(p => p.owner == Owner && p.PatchMethod == AccessTools.DeclaredMethod(typeof(PlantEverythingDustPatch), "StripDust")) != 1)
            {
                // Removes every patch registered under Owner, which restores the mod's own
                // behavior.
                new Harmony(Owner).UnpatchSelf();
                CompatibilityInstaller.Error("PlantEverything.Dust: NOT APPLIED; piece initialization hook registration did not match; vendor behavior retained.");
                return;
            }

            CompatibilityInstaller.Info("PlantEverything.Dust: APPLIED; placement dust stays removed when PlantEverything reinitializes its pieces.");
        }

        private static void StripDust()
        {
            // Any failure is caught and logged, so an exception never leaves the postfix.
            try
            {
                foreach (object item in (IEnumerable)pieces.GetValue(null))
                {
                    Piece entry = (Piece)piece.Invoke(item, null);
                    // Builds a new array that keeps only effects whose prefab name lacks "vfx", a
                    // case-sensitive match: for prefabs named "vfx_a" and "sfx_b", only "sfx_b"
                    // stays.
                    entry.m_placeEffect.m_effectPrefabs = entry.m_placeEffect.m_effectPrefabs.Where(effect => !effect.m_prefab.name.Contains("vfx")).ToArray();
                }
            }
            catch (Exception exception)
            {
                CompatibilityInstaller.Error("PlantEverything.Dust: could not remove placement dust after piece initialization. " + exception);
            }
        }
    }
}
