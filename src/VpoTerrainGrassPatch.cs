/*
 * Keeps grass from being treated as ready until VPO has finished the terrain colliders around the
 * viewer. Prepare removes this owner's earlier patch, checks the builds and resolves VPO's
 * threaded collision-bake hooks and its HeightmapFinished map. It then adds WaitForGrassTerrain as
 * a postfix on VPO's IsHeightmapReady. Verify must follow: if VPO's collision prefix is not on
 * Heightmap.RebuildCollisionMesh it drops the patch as inactive, and otherwise it passes all three
 * hooks to Guard.Sole and unpatches if any check throws.
 */
namespace RenneVio
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using HarmonyLib;
    using UnityEngine;

    internal static class VpoTerrainGrassPatch
    {
        internal const string Name = "VPO.TerrainGrass";
        internal const string Owner = "RenneVio.VPO.TerrainGrass";
        private static readonly MethodInfo wait = AccessTools.DeclaredMethod(typeof(VpoTerrainGrassPatch), "WaitForGrassTerrain");
        private static MethodInfo target = null;
        private static MethodInfo collision = null;
        private static MethodInfo collisionPrefix = null;
        private static MethodInfo gameReady = null;
        private static MethodInfo readyPostfix = null;
        private static Dictionary<Heightmap, bool> finished = null;
        private static bool pending;

        internal static void Prepare(Assembly vpo)
        {
            // Unpatching and clearing pending first lets Prepare run again, and makes Verify do
            // nothing if this call returns early or throws.
            new Harmony(Owner).UnpatchSelf();
            pending = false;
            if (vpo == null) { CompatibilityInstaller.Info($"{Name}: optional mod absent; inactive."); return; }
            if (Guard.KnownServerBuild())
            { CompatibilityInstaller.Info($"{Name}: client-only; inactive on dedicated server."); return; }
            Guard.Build(vpo, ExpectedBuilds.VpoGrassAndStreaming);
            Guard.Build(typeof(Heightmap).Assembly, new[] { "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769" });
            Type type = Guard.Type(vpo, "ValheimPerformanceOptimizations.Patches.HeightmapGeneration.ThreadedHeightmapCollisionBakePatch");
            target = Guard.Method(
                type,
                "IsHeightmapReady",
                typeof(bool),
                new[] { typeof(Vector3) });
            collision = Guard.Method(typeof(Heightmap), "RebuildCollisionMesh", typeof(void), Array.Empty<Type>());
            collisionPrefix = Guard.Method(type, "RebuildCollisionMeshPatch",
                typeof(bool), new[] { typeof(Heightmap) });
            gameReady = Guard.Method(typeof(ClutterSystem), "IsHeightmapReady",
                typeof(bool), Array.Empty<Type>());
            readyPostfix = Guard.Method(type, "IsHeightmapReadyPatch",
                typeof(void), new[] { typeof(ClutterSystem), typeof(bool).MakeByRefType() });
            FieldInfo field = AccessTools.DeclaredField(type, "HeightmapFinished");
            // The readiness method must be static and HeightmapFinished must be a static
            // Dictionary<Heightmap, bool>; any mismatch throws before the postfix is installed.
            if (!target.IsStatic || field == null || !field.IsStatic || field.FieldType != typeof(Dictionary<Heightmap, bool>))
                throw new NotSupportedException("VPO's terrain readiness signature changed.");
            // The dictionary object held at this point is kept, and the postfix reads it on each
            // call, so entries VPO adds later are seen.
            finished = (Dictionary<Heightmap, bool>)field.GetValue(null);
            new Harmony(Owner).Patch(target, postfix: new HarmonyMethod(wait));
            pending = true;
        }

        internal static void Verify()
        {
            if (!pending) return;
            pending = false;
            Harmony harmony = new Harmony(Owner);
            Patches collisionInfo = Harmony.GetPatchInfo(collision);
            // Without VPO's collision prefix, HeightmapFinished would not be filled by VPO, so the
            // patch is removed and reported as inactive rather than as an error.
            if (collisionInfo == null || !collisionInfo.Prefixes.Any(p => p.PatchMethod == collisionPrefix))
            {
                harmony.UnpatchSelf();
                CompatibilityInstaller.Info($"{Name}: VPO threaded terrain collision is inactive; inactive.");
                return;
            }
            try
            {
                Guard.Sole(collision, collisionPrefix, "dev.ontrigger.vpo", HarmonyPatchType.Prefix);
                Guard.Sole(gameReady, readyPostfix, "dev.ontrigger.vpo", HarmonyPatchType.Postfix);
                Guard.Sole(target, wait, Owner, HarmonyPatchType.Postfix);
                CompatibilityInstaller.Info($"{Name}: APPLIED; grass waits for VPO terrain colliders throughout its range.");
            }
            catch (Exception error)
            {
                harmony.UnpatchSelf();
                CompatibilityInstaller.Error($"{Name}: NOT APPLIED; terrain readiness hooks did not match. {error}");
            }
        }

        /// <summary>
        /// __0 is the Vector3 passed to VPO's IsHeightmapReady. The postfix can only turn true into
        /// false and never makes a false result true.
        /// </summary>
        private static void WaitForGrassTerrain(Vector3 __0, ref bool __result)
        {
            if (!__result) return;
            ClutterSystem clutter = ClutterSystem.instance;
            if (clutter == null) return;
            Player player = Player.m_localPlayer;
            // Example: in free-fly or with no local player the queried point is used, and
            // otherwise the player's position is used.
            Vector3 point = GameCamera.InFreeFly() || player == null
                ? __0 : player.transform.position;
            foreach (Heightmap heightmap in Heightmap.GetAllHeightmaps())
            {
                // A heightmap within clutter distance of the point that has no entry or has false
                // in HeightmapFinished counts as unfinished, and one such heightmap is enough to
                // report not ready.
                if (heightmap.IsPointInside(point, clutter.m_distance) &&
                    (!finished.TryGetValue(heightmap, out bool done) || !done))
                {
                    __result = false;
                    return;
                }
            }
        }
    }
}
