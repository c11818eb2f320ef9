/*
 * Lets a remote physics object at rest skip its per-frame ClientSync replay. After a vanilla step
 * has landed on the network target, a postfix on ClientSync records a snapshot for that component.
 * The snapshot holds the ZDO, its data revision, whether it has an owner, its position and the
 * transform pose. On the next call the prefix compares the snapshot with the live state and
 * suppresses the step only when nothing differs. An OnDisable postfix drops the snapshot. Prepare
 * installs the hooks and Verify must follow it: until Verify succeeds, the prefix lets vanilla run
 * and the postfix returns at once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace RenneVio
{
    // ZSyncTransform owns remote visual poses. A remote non-kinematic body
    // that already matches its agreed target skips its replay. New network
    // data, an owner change, local gravity or movement, a wake state and
    // teardown retain the vanilla ClientSync.
    internal static class IdleSyncPatch
    {
        /// <summary>
        /// Harmony ID for these hooks: Exactly counts only patches carrying it, and UnpatchSelf
        /// removes only these.
        /// </summary>
        internal const string Owner = "RenneVio.Performance.IdleSync";
        /// <summary>
        /// Set by a completed Prepare and consumed by Verify, so Verify acts once per Prepare.
        /// </summary>
        private static bool pending;
        private static bool enabled;
        /// <summary>
        /// Checked counts every prefix call while enabled, including components with no snapshot;
        /// Skipped counts only calls whose vanilla step was suppressed. Clear resets both.
        /// </summary>
        internal static long Checked;
        internal static long Skipped;
        /// <summary>
        /// Snapshot taken right after a converged vanilla step; Skip compares its fields with the
        /// live state, and any mismatch discards the whole record.
        /// </summary>
        private sealed class Rest
        {
            internal ZDO Zdo;
            internal uint Revision;
            internal bool HadOwner;
            internal Vector3 Target;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal Transform Transform;
        }
        /// <summary>
        /// Keys the dictionary by object identity, bypassing any Equals or GetHashCode override on
        /// the component type, so a record is found and removed only through the exact instance
        /// that created it.
        /// </summary>
        private sealed class SyncComparer : IEqualityComparer<ZSyncTransform>
        {
            public bool Equals(ZSyncTransform left, ZSyncTransform right)
            {
                return ReferenceEquals(left, right);
            }
            public int GetHashCode(ZSyncTransform sync)
            {
                return RuntimeHelpers.GetHashCode(sync);
            }
        }
        private static readonly Dictionary<ZSyncTransform, Rest> rest =
            new Dictionary<ZSyncTransform, Rest>(new SyncComparer());
        /// <summary>
        /// Bound once in Prepare so each hook reads the component's private fields directly.
        /// </summary>
        private static AccessTools.FieldRef<ZSyncTransform, ZNetView> netView;
        private static AccessTools.FieldRef<ZSyncTransform, Rigidbody> body;
        private static AccessTools.FieldRef<ZSyncTransform, bool> isKinematicBody;
        private static AccessTools.FieldRef<ZSyncTransform, float> targetPosTimer;
        private static MethodInfo clientSync, onDisable, skip, settle, forget;
        internal static bool Active { get { return enabled; } }
        internal static int Settled { get { return rest.Count; } }

        /// <summary>
        /// Starts from a clean state (unpatched, no snapshots, disabled), so calling it again
        /// reinstalls from scratch. Field throws when a field is missing, static or retyped, which
        /// aborts before any patch is installed.
        /// </summary>
        internal static void Prepare()
        {
            pending = enabled = false;
            new Harmony(Owner).UnpatchSelf();
            Clear();
            if (Guard.KnownServerBuild()) { CompatibilityInstaller.Info(
                "Performance.IdleSync: client-only patch; inactive on dedicated server."); return; }
            Guard.Build(typeof(ZSyncTransform).Assembly,
                "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A",
                "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
            clientSync = Guard.Method(typeof(ZSyncTransform), "ClientSync", typeof(void), typeof(float));
            onDisable = Guard.Method(typeof(ZSyncTransform), "OnDisable", typeof(void));
            netView = AccessTools.FieldRefAccess<ZSyncTransform, ZNetView>(Field("m_nview", typeof(ZNetView)));
            body = AccessTools.FieldRefAccess<ZSyncTransform, Rigidbody>(Field("m_body", typeof(Rigidbody)));
            isKinematicBody = AccessTools.FieldRefAccess<ZSyncTransform, bool>(
                Field("m_isKinematicBody", typeof(bool)));
            targetPosTimer = AccessTools.FieldRefAccess<ZSyncTransform, float>(
                Field("m_targetPosTimer", typeof(float)));
            skip = AccessTools.DeclaredMethod(typeof(IdleSyncPatch), "Skip");
            settle = AccessTools.DeclaredMethod(typeof(IdleSyncPatch), "Settle");
            forget = AccessTools.DeclaredMethod(typeof(IdleSyncPatch), "Forget");
            // The hooks go in while enabled is still false, so they pass through to vanilla until
            // Verify succeeds.
            Harmony harmony = new Harmony(Owner);
            harmony.Patch(clientSync, prefix: Guard.Hook(typeof(IdleSyncPatch), "Skip", 400),
                postfix: Guard.Hook(typeof(IdleSyncPatch), "Settle", 400));
            harmony.Patch(onDisable, postfix: Guard.Hook(typeof(IdleSyncPatch), "Forget", 400));
            Guard.Registered(clientSync);
            Guard.Registered(onDisable);
            pending = true;
        }

        /// <summary>
        /// For each of the three patch lists, requires exactly one patch from this owner and
        /// requires it to be the expected method; patches from other owners are ignored. Any
        /// failure removes these hooks and all snapshots, leaving vanilla sync.
        /// </summary>
        internal static void Verify()
        {
            if (!pending) { return; }
            pending = false;
            string error = null;
            if (!Exactly(Harmony.GetPatchInfo(clientSync)?.Prefixes, skip))
            { error = "ClientSync prefix missing or changed"; }
            else if (!Exactly(Harmony.GetPatchInfo(clientSync)?.Postfixes, settle))
            { error = "ClientSync postfix missing or changed"; }
            else if (!Exactly(Harmony.GetPatchInfo(onDisable)?.Postfixes, forget))
            { error = "OnDisable postfix missing or changed"; }
            if (error != null)
            {
                new Harmony(Owner).UnpatchSelf();
                Clear();
                CompatibilityInstaller.Error("Performance.IdleSync: NOT APPLIED; " + error +
                    "; vanilla sync retained.");
                return;
            }
            enabled = true;
            CompatibilityInstaller.Info("Performance.IdleSync: APPLIED; remote physics objects at " +
                "rest skip their unchanged sync step; new network data, local movement or a wake " +
                "runs the vanilla sync.");
        }

        internal static bool IsSettled(ZSyncTransform sync) { return rest.ContainsKey(sync); }
        /// <summary>
        /// With position sync on, a nonzero velocity and a timer below 2 mean the step is still
        /// extrapolating, so it has not converged. Otherwise the expected point is target plus
        /// velocity times min(timer, 2): target (0,0,0), velocity (0.5,0,0) and timer 3 give
        /// (1,0,0), and the position must lie within 0.001 of it. With zero velocity the timer is
        /// irrelevant. Synced rotation must be within 0.001 degrees.
        /// </summary>
        internal static bool Converged(bool syncPosition, Vector3 position, Vector3 target,
            Vector3 velocity, float timer, bool syncRotation, Quaternion rotation,
            Quaternion targetRotation)
        {
            if (syncPosition)
            {
                if (!velocity.Equals(Vector3.zero) && timer < 2f) { return false; }
                if (Vector3.Distance(position, target + velocity * Mathf.Min(timer, 2f)) > 0.001f)
                { return false; }
            }
            return !syncRotation || Quaternion.Angle(rotation, targetRotation) <= 0.001f;
        }

        /// <summary>
        /// Returning true runs vanilla ClientSync and returning false suppresses it; __state tells
        /// Settle which happened. Each mismatch also deletes the snapshot, so a fresh one is only
        /// taken after a new converged step.
        /// </summary>
        private static bool Skip(ZSyncTransform __instance, out bool __state)
        {
            __state = false;
            if (!enabled) { return true; }
            Checked++;
            Rest memory; if (!rest.TryGetValue(__instance, out memory)) { return true; }
            ZNetView view = netView(__instance);
            if (view == null) { rest.Remove(__instance); return true; }
            ZDO zdo = view.GetZDO();
            // A different ZDO object, local ownership, a new data revision, a gained or lost
            // owner, or a moved network position each mean there is data to replay.
            if (zdo == null || !ReferenceEquals(zdo, memory.Zdo) || zdo.IsOwner()
                || zdo.DataRevision != memory.Revision
                || zdo.HasOwner() != memory.HadOwner || !zdo.GetPosition().Equals(memory.Target))
            { rest.Remove(__instance); return true; }
            Rigidbody rigidbody = body(__instance);
            // An awake body, or one using gravity, can move locally, so the vanilla step must run.
            if (rigidbody != null && (!rigidbody.IsSleeping() || rigidbody.useGravity))
            { rest.Remove(__instance); return true; }
            // Uses exact component equality, not Unity's approximate ==, so even a tiny change to
            // the transform ends the skip.
            if (!memory.Transform.position.Equals(memory.Position) ||
                !memory.Transform.rotation.Equals(memory.Rotation))
            { rest.Remove(__instance); return true; }
            Skipped++; __state = true;
            return false;
        }

        /// <summary>
        /// Runs after ClientSync; when the prefix suppressed the step, the existing snapshot is
        /// kept as is, because nothing ran that could change it.
        /// </summary>
        private static void Settle(ZSyncTransform __instance, bool __state)
        {
            if (!enabled | __state) { return; }
            // Components that sync a kinematic body, a parent, scale or body velocity never get a
            // snapshot.
            if (isKinematicBody(__instance) || __instance.m_characterParentSync || __instance.m_syncScale
                || __instance.m_syncBodyVelocity) { rest.Remove(__instance); return; }
            ZNetView view = netView(__instance);
            if (view == null) { rest.Remove(__instance); return; }
            ZDO zdo = view.GetZDO();
            if (zdo == null || zdo.IsOwner()) { rest.Remove(__instance); return; }
            Rigidbody rigidbody = body(__instance);
            if (rigidbody != null && (!rigidbody.IsSleeping() || rigidbody.useGravity))
            { rest.Remove(__instance); return; }
            bool hadOwner = zdo.HasOwner();
            // With no owner the velocity is zero, so Converged compares the position with the
            // target directly.
            Vector3 velocity = hadOwner ? zdo.GetVec3(ZDOVars.s_velHash, Vector3.zero) : Vector3.zero;
            Transform mine = __instance.transform;
            Vector3 position = mine.position;
            Quaternion rotation = mine.rotation;
            Vector3 target = zdo.GetPosition();
            Quaternion targetRotation = zdo.GetRotation();
            // Passes the vanilla timer so Converged reproduces the extrapolation of the step that
            // just ran.
            float timer = targetPosTimer(__instance);
            if (!Converged(__instance.m_syncPosition, position, target, velocity, timer,
                __instance.m_syncRotation, rotation, targetRotation))
            { rest.Remove(__instance); return; }
            Rest memory;
            // Reuses an existing record, so each component has at most one entry.
            if (!rest.TryGetValue(__instance, out memory)) { memory = new Rest(); rest.Add(__instance, memory); }
            memory.Zdo = zdo;
            memory.Revision = zdo.DataRevision;
            memory.HadOwner = hadOwner;
            memory.Target = target;
            memory.Position = position;
            memory.Rotation = rotation;
            memory.Transform = mine;
        }

        /// <summary>
        /// Dropping the snapshot on OnDisable means a component that is enabled again runs vanilla
        /// until it converges anew, and the dictionary does not keep disabled instances.
        /// </summary>
        private static void Forget(ZSyncTransform __instance) { rest.Remove(__instance); }

        private static FieldInfo Field(string name, Type fieldType)
        {
            FieldInfo field = AccessTools.DeclaredField(typeof(ZSyncTransform), name);
            if (field == null || field.IsStatic || field.FieldType != fieldType)
            { throw new MissingFieldException(typeof(ZSyncTransform).FullName, name); }
            return field;
        }
        /// <summary>
        /// A single own patch pointing at the expected method, plus any number of patches from
        /// other owners, passes; zero or two own patches, a different own method or a null list
        /// fail.
        /// </summary>
        private static bool Exactly(IEnumerable<Patch> patches, MethodInfo expected)
        {
            if (patches == null) { return false; }
            int total = 0, matches = 0;
            foreach (Patch patch in patches)
            { if (patch.owner != Owner) { continue; } total++;
              if (patch.PatchMethod == expected) { matches++; } }
            return total == 1 && matches == 1;
        }
        /// <summary>
        /// Empties all snapshots and zeroes both counters.
        /// </summary>
        private static void Clear() { rest.Clear(); Checked = Skipped = 0; }
    }
}
