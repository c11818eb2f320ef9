/*
 * Rewrites the other mod's portal trigger so that a local teleport the game rejects no longer sets
 * the portal's teleported flag. Prepare resolves the instance trigger method and its bool flag
 * field and hands the trigger to the shared transpiler group. Verify later confirms the group and
 * takes enabled from it. Rewrite finds the single TeleportTo call followed by the flag store and
 * routes TeleportTo's bool result through MarkPortal, which decides whether the store runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using static BepInEx.Bootstrap.Chainloader;

namespace RenneVio
{
    internal static class MagicRevampPortalPatch
    {
        internal static readonly TranspilerGroup Group = new TranspilerGroup(
            "MagicRevamp.Portal", typeof(MagicRevampPortalPatch).GetMethod(
                nameof(Rewrite), BindingFlags.NonPublic | BindingFlags.Static),
            "a rejected local teleport no longer marks its portal for removal.");
        /// <summary>
        /// Matched by its exact parameter list; its bool return is the value the rewrite passes on
        /// to MarkPortal.
        /// </summary>
        private static readonly MethodInfo teleport = typeof(Character).GetMethod("TeleportTo", new[] {
            typeof(Vector3), typeof(Quaternion), typeof(bool) });
        private static readonly MethodInfo getTransform = typeof(Component).GetProperty("transform").GetGetMethod();
        private static readonly MethodInfo getRotation = typeof(Transform).GetProperty("rotation").GetGetMethod();
        private static readonly MethodInfo mark = typeof(MagicRevampPortalPatch).GetMethod(
            nameof(MarkPortal), BindingFlags.NonPublic | BindingFlags.Static);
        private static FieldInfo teleported;
        private static bool pending, enabled;

        internal static void Prepare(Assembly assembly)
        {
            if (Group.Installed) return;
            // Both flags start false on each fresh attempt, so MarkPortal keeps the unpatched
            // behavior until Verify succeeds.
            pending = enabled = false;
            if (assembly == null) { CompatibilityInstaller.Info(Group.Name + ": optional mod absent; inactive."); return; }
            if (Guard.KnownServerBuild())
            { CompatibilityInstaller.Info(Group.Name + ": client-only; inactive on dedicated server."); return; }
            Guard.Build(assembly, "B8BD009ED03EEF3BB388ED603474C45F70339DB275564D28EAB6A2A4ABF0E385");
            Guard.Build(typeof(Player).Assembly, "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
            var type = Guard.Type(assembly, "MagicRevamp.Functions.TeleportMagic");
            var trigger = Guard.Method(type, "OnTriggerEnter", typeof(void), typeof(Collider));
            teleported = AccessTools.DeclaredField(type, "m_teleported");
            // The rewritten store goes through ldarg.0, so the trigger and the field must both be
            // instance members and the field a bool.
            if (trigger.IsStatic || teleported == null || teleported.IsStatic || teleported.FieldType != typeof(bool))
                throw new NotSupportedException("MagicRevamp's portal trigger or teleport flag changed.");
            Group.Patch(trigger);
            pending = true; CompatibilityInstaller.Info(Group.Name + ": audited builds verified; awaiting teleport result verification.");
        }

        internal static void Verify()
        {
            if (!pending) return;
            pending = false;
            Group.Verify();
            enabled = Group.Installed;
        }

        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions,
            ILGenerator generator, MethodBase __originalMethod)
        {
            return Group.Transpile(instructions, "the portal teleport result no longer matches",
                code =>
            {
                // Expected tail: player.TeleportTo(position, player.transform.rotation, true),
                // result popped, this.m_teleported = true, return, with local 0 the Player and
                // local 1 the Vector3; the eleven instructions before ret must be Plain and ret
                // must sit in no exception block.
                int start = ILMatch.Site(code, i => ILMatch.Shape(code, i, ILMatch.IsLoad(0),
                    ILMatch.IsLoad(1), ILMatch.IsLoad(0), ILMatch.Calls(getTransform),
                    ILMatch.Calls(getRotation), ILMatch.Is(OpCodes.Ldc_I4_1),
                    ILMatch.Calls(teleport), ILMatch.Is(OpCodes.Pop),
                    ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Is(OpCodes.Ldc_I4_1),
                    c => c.StoresField(teleported), ILMatch.Is(OpCodes.Ret))
                    && code.Skip(i).Take(11).All(ILMatch.Plain) && code[i + 11].blocks.Count == 0);
                // Any mismatch, including an exception block anywhere in the method, clears
                // enabled and reports false to the group.
                if (start < 0 || !ILMatch.Locals(__originalMethod, 2, (0, typeof(Player)), (1, typeof(Vector3)))
                    // Every local release site, not only a path observed in runtime. With more than
                    // one, rewriting only one would mark a still-local portal for deletion when
                    // another concurrent teleport had been rejected.
                    || code.Count(c => c.Calls(teleport)) != 1
                    || code.Count(c => c.StoresField(teleported)) != 1
                    || code.Any(c => c.blocks.Count != 0)) { enabled = false; return false; }
                var skip = generator.DefineLabel();
                // The label is put on the original ret before insertion; the inserted pair shifts
                // ret to start + 13 and the label moves with it.
                code[start + 11].labels.Add(skip);
                // The pop that discarded TeleportTo's result becomes ldloc.0, leaving the result
                // and the Player on the stack as MarkPortal's two arguments.
                code[start + 7].opcode = OpCodes.Ldloc_0;
                // After insertion: call TeleportTo; ldloc.0; call MarkPortal; brfalse skip;
                // ldarg.0; ldc.i4.1; stfld; skip: ret, so a false result jumps past the store.
                code.InsertRange(start + 8, new[] {
                    new CodeInstruction(OpCodes.Call, mark),
                    new CodeInstruction(OpCodes.Brfalse, skip)});
                return true;
            });
        }

        /// <summary>
        /// Only a rejected teleport by the owning player returns false: enabled, accepted false and
        /// IsOwner true give false, and the flag stays unset.
        /// </summary>
        private static bool MarkPortal(bool accepted, Player player)
        { return !enabled || accepted || !player.IsOwner(); }
    }
}
