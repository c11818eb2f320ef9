/*
 * Forces the GPU grass provider checks in other mods' assemblies to fixed answers via Harmony
 * prefixes. Each GpuGrass.ForeignBuild method is made to return true, and VCP's BuildsGrass getter
 * is made to return false. Prepare first removes earlier patches and clears hooks, so it can run
 * again. It collects target/prefix pairs for whichever assemblies are present and patches them
 * all. Verify later confirms that each pair registered exactly once, and otherwise removes every
 * patch under Owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace RenneVio
{
    internal static class GpuGrassTerrainPatch
    {
        internal const string Name = "Grass.ColliderGround";
        internal const string Owner = "RenneVio.Grass.ColliderGround";
        internal const string VcpGuid = "MidnightsFX.ValheimCommunityPatch";
        private const string HearthBuild = "85E2F266C36EC916E714832C48B771F6FA61F80C7360DF095E813E21B372C5E1";
        private const string VcpBuild = "65C3F7DF297A318701706AA9726E00708D4321A78BC8A6557074B45DED4C63E8";
        private static bool pending;
        /// <summary>
        /// Target and prefix pairs, filled by Prepare and Add and checked by Verify.
        /// </summary>
        private static readonly List<(MethodInfo target, MethodInfo hook)> hooks = new List<(MethodInfo, MethodInfo)>();
        private static readonly MethodInfo colliderGroundHook = AccessTools.DeclaredMethod(typeof(GpuGrassTerrainPatch), nameof(ColliderGround));
        private static readonly MethodInfo gameBuildHook = AccessTools.DeclaredMethod(typeof(GpuGrassTerrainPatch), nameof(GameBuild));

        internal static void Prepare(Assembly hearth, Assembly steadyFrame, Assembly farLands, Assembly vcp)
        {
            // Starting from no patches and an empty list keeps a repeated Prepare from duplicating
            // hooks.
            new Harmony(Owner).UnpatchSelf();
            hooks.Clear();
            pending = false;
            // HearthBelow must be present together with at least one of the steadyFrame or
            // farLands assemblies.
            if (hearth == null || (steadyFrame == null && farLands == null)) { CompatibilityInstaller.Info("Grass.ColliderGround: optional mod absent; inactive."); return; }
            if (Guard.KnownServerBuild()) { CompatibilityInstaller.Info("Grass.ColliderGround: client-only; inactive on dedicated server."); return; }
            Guard.Build(typeof(ClutterSystem).Assembly, "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
            Guard.Build(hearth, HearthBuild);
            Guard.Method(Guard.Type(hearth, "HearthBelow.VoxelMagic.VoxelZone"), "Swap", typeof(void));
            Add(steadyFrame, "92AB5E64BE2827600A03321172AC3D085F63E15D87B2782C2C05C2230D05D2B0");
            Add(farLands, "5840564ED6910B4648DBE13F2267B38EF609AA96D1D0EFE72B068031B6257BE6");
            if (vcp != null)
            {
                Guard.Build(vcp, VcpBuild);
                MethodInfo buildsGrass = Guard.Method(Guard.Type(vcp, "ValheimCommunityPatch.GpuGrassCompat"), "get_BuildsGrass", typeof(bool));
                hooks.Add((buildsGrass, gameBuildHook));
            }
            // Throws before any prefix is registered if a target is an instance method.
            if (hooks.Any(hook => !hook.target.IsStatic)) throw new NotSupportedException("GPU grass provider methods must be static.");
            Harmony harmony = new Harmony(Owner);
            // All prefixes share Owner, so a single UnpatchSelf removes them together.
            foreach ((MethodInfo target, MethodInfo hook) in hooks) harmony.Patch(target, prefix: new HarmonyMethod(hook));
            pending = true;
        }

        private static void Add(Assembly assembly, string build)
        {
            // A missing assembly adds no hook.
            if (assembly == null) return;
            Guard.Build(assembly, build);
            MethodInfo method = Guard.Method(Guard.Type(assembly, "ValheimMods.Shared.GpuGrass"), "ForeignBuild", typeof(bool), typeof(ClutterSystem));
            hooks.Add((method, colliderGroundHook));
        }

        internal static void Verify()
        {
            if (!pending) return;
            pending = false;
            // A hook that is missing or registered more than once counts as failure; any single
            // failure unpatches all of them.
            if (hooks.Any(hook => {
                Patches info = Harmony.GetPatchInfo(hook.target);
                return info?.Prefixes.Count(p => p.owner == Owner && p.PatchMethod == hook.hook) != 1;
            })) { new Harmony(Owner).UnpatchSelf(); CompatibilityInstaller.Error("Grass.ColliderGround: NOT APPLIED; provider hooks did not register exactly once; vendor behavior retained."); return; }
            CompatibilityInstaller.Info("Grass.ColliderGround: APPLIED; grass uses the ground collider with HearthBelow, retains GPU drawing, and keeps VCP's game-build hooks when installed.");
        }

        private static bool ColliderGround(ref bool __result)
        {
            // Returning false skips the original method, so the caller receives the value set in
            // __result.
            __result = true;
            return false;
        }

        private static bool GameBuild(ref bool __result)
        {
            // Same skip pattern as ColliderGround, but the forced result is false.
            __result = false;
            return false;
        }
    }
}
