/*
 * Adjusts PlantEasily's grid placement so that, during one GhostGrid.Update call, each recipe
 * ingredient after the first is multiplied by the ghost's index plus one, and the original amounts
 * are restored afterward. Prepare resolves the vendor methods and installs a prefix and finalizer
 * on Update and a prefix on UpdateGhost. Verify, called later, keeps the patches only if each hook
 * is registered exactly once under Owner. Begin, Scale and End share static state: the captured
 * requirement array, its original amounts and an updating flag.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenneVio
{
    internal static class PlantEasilyCostPatch
    {
        internal const string Guid = "advize.PlantEasily";
        internal const string Owner = "RenneVio.PlantEasily.GridCost";
        private static MethodInfo update = null;
        private static MethodInfo ghost = null;
        /// <summary>
        /// Requirement array captured from the first ghost of an update; when non-null, its amounts
        /// may currently be scaled.
        /// </summary>
        private static Piece.Requirement[] resources;
        /// <summary>
        /// Original m_amount values, index for index with resources, used both for scaling and for
        /// restoring.
        /// </summary>
        private static int[] amounts = new int[0];
        /// <summary>
        /// True between Begin and End while scaling is still allowed; Scale clears it to give up
        /// for the rest of the update.
        /// </summary>
        private static bool updating;
        /// <summary>
        /// Set only after Prepare has installed the patches, so Verify does its check once and
        /// never before installation.
        /// </summary>
        private static bool pending;

        internal static void Prepare(Assembly assembly)
        {
            if (assembly == null)
            {
                CompatibilityInstaller.Info("PlantEasily.GridCost: optional mod absent; inactive.");
                return;
            }
            if (Guard.KnownServerBuild())
            {
                CompatibilityInstaller.Info("PlantEasily.GridCost: client-only; inactive on dedicated server.");
                return;
            }
            Guard.Build(assembly, ExpectedBuilds.PlantEasily);
            Guard.Build(typeof(Player).Assembly, new string[]
            {
                "25A0A107DCE4D834C44C2B72D0EAFD5CB7793933BDA81816ACCFA1EA9543DACE",
                "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A",
                "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769"
            });
            var grid = Guard.Type(assembly, "Advize_PlantEasily.GhostGrid");
            update = Guard.Method(grid, "Update", typeof(void), new Type[] { typeof(Player) });
            ghost = Guard.Method(grid, "UpdateGhost", typeof(void), new Type[] { typeof(Player), typeof(Piece), typeof(int), typeof(int), typeof(int) });
            Guard.Method(grid, "UpdatePieceCost", typeof(void), new Type[] { typeof(Piece), typeof(int), typeof(int) });
            resources = null;
            updating = false;
            var harmony = new Harmony(Owner);
            // End is a finalizer, so the restore runs even if Update throws.
            harmony.Patch(update, prefix: Guard.Hook(typeof(PlantEasilyCostPatch), "Begin", 400), finalizer: Guard.Hook(typeof(PlantEasilyCostPatch), "End", 400));
            Guard.Registered(update);
            harmony.Patch(ghost, prefix: Guard.Hook(typeof(PlantEasilyCostPatch), "Scale", 400));
            Guard.Registered(ghost);
            pending = true;
            CompatibilityInstaller.Info("PlantEasily.GridCost: " + assembly.GetName().Version.ToString(3) + " build verified; awaiting grid hook verification.");
        }

        internal static void Verify()
        {
            if (!pending) return;
            pending = false;
            var info = Harmony.GetPatchInfo(update);
            // Each hook must appear exactly once with this owner; a missing hook and a duplicate
            // both fail the check.
            if (info != null && info.Prefixes.Count(p => p.owner == Owner && p.PatchMethod == Hook("Begin")) == 1 &&
                info.Finalizers.Count(p => p.owner == Owner && p.PatchMethod == Hook("End")) == 1 &&
                Harmony.GetPatchInfo(ghost)?.Prefixes.Count(p => p.owner == Owner && p.PatchMethod == Hook("Scale")) == 1)
                CompatibilityInstaller.Info("PlantEasily.GridCost: APPLIED; grid placement checks every ingredient of a multi-ingredient recipe.");
            else
            {
                // Removes every patch registered under Owner and resets the shared state.
                new Harmony(Owner).UnpatchSelf();
                resources = null;
                updating = false;
                CompatibilityInstaller.Error("PlantEasily.GridCost: NOT APPLIED; grid hook registration did not match; vendor behavior retained.");
            }
        }

        private static MethodInfo Hook(string name)
        {
            return AccessTools.DeclaredMethod(typeof(PlantEasilyCostPatch), name);
        }

        /// <summary>
        /// Starts each Update with no capture and scaling enabled.
        /// </summary>
        private static void Begin()
        {
            resources = null;
            updating = true;
        }

        /// <summary>
        /// __1 and __4 bind by position to UpdateGhost's Piece argument and its last int. A call
        /// with __4 of 0 only captures the array. Capture is refused, which ends scaling for this
        /// update, if __4 is not 0, the piece has fewer than two requirements, or any requirement
        /// is null. Later calls on the same array set each ingredient from index 1 on to its
        /// original amount times (__4 + 1). For example, originals [1, 2, 3] with __4 = 2 give [1,
        /// 6, 9].
        /// </summary>
        private static void Scale(Piece __1, int __4)
        {
            if (!updating) return;
            var current = __1 != null ? __1.m_resources : null;
            if (resources == null)
            {
                if (__4 != 0 || current == null || current.Length < 2 || current.Any(r => r == null))
                {
                    updating = false;
                    return;
                }
                resources = current;
                amounts = current.Select(r => r.m_amount).ToArray();
                return;
            }
            // A different piece's array is left untouched.
            if (current != resources) return;
            for (int i = 1; i < resources.Length; i++)
                resources[i].m_amount = (amounts[i] * (__4 + 1));
        }

        /// <summary>
        /// Restores every captured amount, including index 0, which Scale never changes, then
        /// clears the state for the next update.
        /// </summary>
        private static void End()
        {
            if (resources != null)
                for (int i = 0; i < resources.Length; i++)
                    resources[i].m_amount = amounts[i];
            resources = null;
            updating = false;
        }
    }
}
