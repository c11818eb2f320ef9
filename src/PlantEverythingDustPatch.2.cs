namespace RenneVio
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using HarmonyLib;
    using UnityEngine;

    /// <summary>
    /// Keeps placement dust removed when PlantEverything reinitializes its pieces
    /// while a placement dust removal mod is installed.
    /// </summary>
    internal static class PlantEverythingDustPatch
    {
        /// <summary>The vendor plugin identifier.</summary>
        internal const string Guid = "advize.PlantEverything";
        /// <summary>The cultivator vendor identifier.</summary>
        internal const string CultivatorDust = "Azumatt.NoCultivatorDust";
        /// <summary>The build vendor identifier.</summary>
        internal const string BuildDust = "Azumatt.NoBuildDust";
        /// <summary>Exact owner for the only hook this helper installs.</summary>
        internal const string Owner = "RenneVio.PlantEverything.Dust";
        private static MethodInfo target;
        private static FieldInfo pieces;
        private static MethodInfo piece;
        private static bool pending;

        /// <summary>Verifies the vendor builds and hooks PlantEverything's piece initialization.</summary>
        internal static void Prepare(Assembly assembly, Assembly cultivatorDust, Assembly buildDust)
        {
            // Each early return leaves nothing patched and pending false, so Verify does nothing.
            if (assembly == null)
            {
                CompatibilityInstaller.Info("PlantEverything.Dust: optional mod absent; inactive.");
                return;
            }

            // With neither dust removal mod installed there is no dust removal to preserve.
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

            // Each installed assembly must match its expected build hash before any hook is
            // installed, so a different version of any of these mods stops setup here.
            Guard.Build(assembly, "313D57D5D9DF2A27BFF04AB184487D544A0749BBBE2C10CB1C41A0AE964CAC62");
            if (cultivatorDust != null)
            {
                Guard.Build(cultivatorDust, "D3761A25915D573207BF529C7DEF9372E2CABFEBEBFDC932D799837126F4EEB3");
            }

            if (buildDust != null)
            {
                Guard.Build(buildDust, "80329CE6E96341F59D2CE9C77E4F1826E19B8D171473332A007B68AEA0963604");
            }

            // The game assembly is accepted under either of two builds.
            Guard.Build(
                typeof(Piece).Assembly,
                "25A0A107DCE4D834C44C2B72D0EAFD5CB7793933BDA81816ACCFA1EA9543DACE",
                "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A");
            Type database = Guard.Type(assembly, "Advize_PlantEverything.PieceDB");
            piece = Guard.Method(database, "get_Piece", typeof(Piece));
            pieces = AccessTools.DeclaredField(
                Guard.Type(assembly, "Advize_PlantEverything.StaticMembers"), "pieceRefs");
            Type list = typeof(List<>).MakeGenericType(database);
            // The field must be a static List of PieceDB, which is what StripDust's cast to
            // IEnumerable and per-item Piece lookup rely on.
            if (pieces == null || !pieces.IsStatic || pieces.FieldType != list)
            {
                throw new MissingFieldException("Advize_PlantEverything.StaticMembers", "pieceRefs");
            }

            target = Guard.Method(
                Guard.Type(assembly, "Advize_PlantEverything.PluginInitUtils"), "InitPieces", typeof(void));
            // The postfix runs after every InitPieces call, so dust is stripped again each time
            // PlantEverything rebuilds its pieces.
            new Harmony(Owner).Patch(
                target, postfix: Guard.Hook(typeof(PlantEverythingDustPatch), "StripDust"));
            Guard.Registered(target);
            pending = true;
            CompatibilityInstaller.Info("PlantEverything.Dust: 1.21.3 build verified; "
                + "awaiting piece initialization hook verification.");
        }

        /// <summary>Confirms the exact Harmony callback before startup reports activation.</summary>
        internal static void Verify()
        {
            if (!pending)
            {
                return;
            }

            // Cleared first so that Verify reports at most once per Prepare.
            pending = false;
            Patches patches = Harmony.GetPatchInfo(target);
            // Exactly one postfix must come from this owner and point at StripDust; zero or
            // duplicates both count as a mismatch.
            if (patches == null || patches.Postfixes.Count(
                patch => patch.owner == Owner && patch.PatchMethod
                    == AccessTools.DeclaredMethod(typeof(PlantEverythingDustPatch), "StripDust")) != 1)
            {
                // Removes every patch under this owner, which leaves PlantEverything's rebuild
                // unchanged.
                new Harmony(Owner).UnpatchSelf();
                CompatibilityInstaller.Error(
                    "PlantEverything.Dust: NOT APPLIED; piece initialization hook registration did not match;"
                    + " vendor behavior retained.");
                return;
            }

            CompatibilityInstaller.Info("PlantEverything.Dust: APPLIED; placement dust stays removed when PlantEverything reinitializes its pieces.");
        }

        private static void StripDust()
        {
            try
            {
                IEnumerable values = (IEnumerable)pieces.GetValue(null);
                foreach (object item in values)
                {
                    Piece value = (Piece)piece.Invoke(item, null);
                    // Any place effect whose prefab name contains "vfx" is dropped; for example,
                    // three effects with one "vfx" prefab leave two, and an empty array stays
                    // empty.
                    value.m_placeEffect.m_effectPrefabs =
                        value.m_placeEffect.m_effectPrefabs.Where(effect => !effect.m_prefab.name.Contains("vfx"))
                            .ToArray();
                }
            }
            catch (Exception exception)
            {
                CompatibilityInstaller.Error("PlantEverything.Dust: could not remove placement dust after piece "
                    + "initialization. " + exception);
            }
        }
    }
}
