/*
 * Redirects SteadyFrame's StructureGuard.Collect so that its foreach over a List<ZDO> of pending
 * objects walks VPO's static QueuedNearObjects list of QueuedZDO structs instead, reading each
 * struct's ZDO field. Prepare resolves every type, field and method by reflection, checks the
 * assembly builds and the static layout, and then installs Rewrite as a Harmony transpiler on
 * Collect. Harmony runs Rewrite during that Patch call, and Rewrite records whether the IL
 * matched. Verify must run after Prepare. It keeps the patch only if VPO's CreateDestroyObjects
 * prefix is registered exactly once and this owner's sole hook on Collect is that one transpiler,
 * and otherwise unpatches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace RenneVio
{
    // Points SteadyFrame's existing structure hold at VPO's queue of pending
    // near objects instead of the native pending list.
    internal static class SteadyFrameStructurePatch
    {
        internal const string Name = "SteadyFrame.Structures";
        /// <summary>
        /// Harmony id for both patching and unpatching; Verify also counts Collect's hooks by this
        /// owner.
        /// </summary>
        internal const string Owner = "RenneVio.SteadyFrame.Structures";
        internal const string Guid = "ru.ivest.steadyframe";
        /// <summary>
        /// Compared with the owner of prefixes on ZNetScene.CreateDestroyObjects to find VPO's
        /// hook.
        /// </summary>
        internal const string VpoGuid = "dev.ontrigger.vpo";

        /// <summary>
        /// Used both to register the transpiler and to recognise it among Collect's transpilers in
        /// Verify.
        /// </summary>
        private static readonly MethodInfo rewrite = AccessTools.DeclaredMethod(
            typeof(SteadyFrameStructurePatch), nameof(Rewrite));
        /// <summary>
        /// These three native List&lt;ZDO&gt; enumerator calls are what Rewrite locates and swaps
        /// for their queue counterparts.
        /// </summary>
        private static readonly MethodInfo getEnumerator = Guard.Method(
            typeof(List<ZDO>), "GetEnumerator", typeof(List<ZDO>.Enumerator));
        private static readonly MethodInfo currentGetter = Guard.Method(
            typeof(List<ZDO>.Enumerator), "get_Current", typeof(ZDO));
        private static readonly MethodInfo moveNext = Guard.Method(
            typeof(List<ZDO>.Enumerator), "MoveNext", typeof(bool));
        /// <summary>
        /// Filled in by Prepare and read by Rewrite and Verify.
        /// </summary>
        private static MethodInfo target;
        private static MethodInfo vpoPrefix;
        private static MethodInfo pendingReadMethod;
        private static MethodInfo queueGetEnumerator;
        private static MethodInfo queueCurrentGetter;
        private static MethodInfo queueMoveNext;
        private static FieldInfo pendingField;
        private static FieldInfo queueField;
        private static FieldInfo zdoField;
        private static Type queueEnumeratorType;
        /// <summary>
        /// pending is set only once the transpiler is installed, and Verify consumes it. rewritten
        /// is set by Rewrite. enabled becomes true only in Verify, and ILMatch.Lost receives it by
        /// ref.
        /// </summary>
        private static bool pending;
        private static bool enabled;
        private static bool rewritten;

        internal static void Prepare(Assembly steadyFrame, Assembly vpo)
        {
            // Clears patches from any earlier Prepare and resets every flag, so a repeated call
            // starts clean.
            new Harmony(Owner).UnpatchSelf();
            rewritten = enabled = pending = false;
            // Returns with nothing patched and pending false, so Verify later does nothing.
            if (steadyFrame == null || vpo == null)
            {
                CompatibilityInstaller.Info(
                    "SteadyFrame.Structures: optional mod absent; inactive.");
                return;
            }
            // SteadyFrame_Structures is a client-only plugin; on a dedicated
            // server it is inactive.
            if (Guard.KnownServerBuild())
            {
                CompatibilityInstaller.Info(
                    "SteadyFrame.Structures: client-only; inactive on dedicated server.");
                return;
            }
            // Pins the game, SteadyFrame and VPO builds before any member lookup.
            Guard.Build(typeof(ZNetScene).Assembly,
                "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
            Guard.Build(steadyFrame,
                "92AB5E64BE2827600A03321172AC3D085F63E15D87B2782C2C05C2230D05D2B0");
            Guard.Build(vpo, ExpectedBuilds.VpoGrassAndStreaming);
            Type guard = Guard.Type(steadyFrame,
                "SteadyFrame.Structures.StructureGuard");
            Type vpoScene = Guard.Type(vpo,
                "ValheimPerformanceOptimizations.Patches.ObjectManagement.ZNetSceneObjectManagementPatch");
            Type queued = Guard.Type(vpo,
                vpoScene.FullName + "+QueuedZDO");
            Type queueType = typeof(List<>).MakeGenericType(queued);
            // GetNestedType on a constructed generic yields the open nested definition, so it must
            // be closed again over QueuedZDO.
            queueEnumeratorType = queueType.GetNestedType("Enumerator")
                .MakeGenericType(queued);
            target = Guard.Method(guard, "Collect", typeof(void));
            // Looked up only as a layout check; the result is not kept.
            Guard.Method(guard, "MayCheck",
                typeof(bool), typeof(WearNTear), typeof(float));
            vpoPrefix = Guard.Method(vpoScene, "ZNetScene_CreateDestroyObjects_Prefix",
                typeof(bool), typeof(ZNetScene));
            // Pending is a static FieldRef delegate. Its Invoke returns ref List<ZDO> for a
            // ZNetScene, which is the read sequence Rewrite replaces.
            pendingField = Field(guard, "Pending",
                typeof(AccessTools.FieldRef<ZNetScene, List<ZDO>>));
            pendingReadMethod = Guard.Method(pendingField.FieldType, "Invoke",
                typeof(List<ZDO>).MakeByRefType(), typeof(ZNetScene));
            queueField = Field(vpoScene, "QueuedNearObjects", queueType);
            zdoField = Field(queued, "ZDO", typeof(ZDO));
            queueGetEnumerator = Guard.Method(
                queueType, "GetEnumerator", queueEnumeratorType);
            queueCurrentGetter = Guard.Method(
                queueEnumeratorType, "get_Current", queued);
            queueMoveNext = Guard.Method(
                queueEnumeratorType, "MoveNext", typeof(bool));
            // The load of Pending is retargeted to queueField, so both must be static. ldfld reads
            // ZDO from the QueuedZDO value that Current returns, so zdoField must be an instance
            // field and QueuedZDO a struct.
            if (!target.IsStatic || !vpoPrefix.IsStatic ||
                !pendingField.IsStatic || !queueField.IsStatic ||
                zdoField.IsStatic || !queued.IsValueType)
                throw new NotSupportedException(
                    "SteadyFrame/VPO collector layout changed.");
            // Rewrite runs inside this call, so rewritten is already known when pending is set.
            new Harmony(Owner).Patch(target,
                transpiler: new HarmonyMethod(rewrite));
            pending = true;
        }

        /// <summary>
        /// Accepts only a field declared on the type itself with exactly the expected type.
        /// </summary>
        private static FieldInfo Field(Type type, string name, Type expected)
        {
            FieldInfo field = AccessTools.DeclaredField(type, name);
            if (field == null || field.FieldType != expected)
                throw new MissingFieldException(type.FullName, name);
            return field;
        }

        // VPO object management counts as active only if its
        // CreateDestroyObjects prefix is registered.
        internal static void Verify()
        {
            // Runs at most once per successful Prepare.
            if (!pending) return;
            pending = false;
            Patches scene = Harmony.GetPatchInfo(
                AccessTools.Method(typeof(ZNetScene), "CreateDestroyObjects"));
            // Missing patch info counts as zero.
            int vpoActive = scene?.Prefixes.Count(p =>
                p.owner == VpoGuid && p.PatchMethod == vpoPrefix) ?? 0;
            // With no VPO prefix, the native pending list stays the source and the transpiler is
            // removed.
            if (vpoActive == 0)
            {
                new Harmony(Owner).UnpatchSelf();
                CompatibilityInstaller.Info(
                    "SteadyFrame.Structures: VPO object management is inactive; native collector retained.");
                return;
            }
            Patches info = Harmony.GetPatchInfo(target);
            // Fails if VPO's prefix is present more than once, if Rewrite fell back, if this owner
            // has any non-transpiler hook on Collect, or if it has any transpiler other than the
            // single one for rewrite.
            if (vpoActive != 1 || !rewritten || info == null ||
                info.Transpilers.Count(p =>
                    p.owner == Owner && p.PatchMethod == rewrite) != 1 ||
                info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers)
                      .Concat(info.ILManipulators).Any(p => p.owner == Owner) ||
                info.Transpilers.Count(p => p.owner == Owner) != 1)
            {
                new Harmony(Owner).UnpatchSelf();
                CompatibilityInstaller.Error(
                    "SteadyFrame.Structures: NOT APPLIED; collector IL or hook registration changed; native collector retained.");
                return;
            }
            enabled = true;
            CompatibilityInstaller.Info(
                "SteadyFrame.Structures: APPLIED; the existing structure hold reads VPO's pending near objects.");
        }

        internal static IEnumerable<CodeInstruction> Rewrite(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod,
            ILGenerator generator)
        {
            // Edits go to copies, so the untouched original can be returned on mismatch.
            List<CodeInstruction> original = instructions.ToList();
            List<CodeInstruction> code = original.Select(instruction =>
                new CodeInstruction(instruction)).ToList();
            // Finds the Pending load followed by a load of slot 0 (the ZNetScene local), the
            // Invoke call, ldind.ref to dereference the returned ref, and the store into local 1.
            int pendingLoad = ILMatch.Site(code, i => ILMatch.Shape(code, i,
                ILMatch.Loads(pendingField), ILMatch.IsLoad(0),
                ILMatch.Calls(pendingReadMethod),
                ILMatch.Is(OpCodes.Ldind_Ref), ILMatch.IsStore(1)));
            // The shape starts at i-2, so the returned index is the stloc 3 that follows ldloca 2
            // and get_Current.
            int collection = ILMatch.Site(code, i => ILMatch.Shape(code,
                i - 2, Address(2), ILMatch.Calls(currentGetter),
                ILMatch.IsStore(3)));
            // Each local and call is counted so that the swap loop below retargets every use:
            // local 1 loaded twice and stored once, local 2 stored once with three address loads,
            // one each of GetEnumerator, get_Current and MoveNext, and one constrained prefix for
            // the enumerator's Dispose.
            bool exact = pendingLoad >= 0 && collection >= 0 &&
                ILMatch.Shape(code, pendingLoad + 1, ILMatch.Plain, ILMatch.Plain,
                    ILMatch.Plain, ILMatch.Plain) &&
                ILMatch.Locals(__originalMethod, 5, (0, typeof(ZNetScene)),
                    (1, typeof(List<ZDO>)), (2, typeof(List<ZDO>.Enumerator)),
                    (3, typeof(ZDO)), (4, typeof(Vector2s))) &&
                code.Count(ILMatch.IsLoad(1)) == 2 &&
                code.Count(ILMatch.IsStore(1)) == 1 &&
                code.Count(ILMatch.IsStore(2)) == 1 &&
                code.Count(Address(2)) == 3 &&
                code.Count(ILMatch.Calls(getEnumerator)) == 1 &&
                code.Count(ILMatch.Calls(currentGetter)) == 1 &&
                code.Count(ILMatch.Calls(moveNext)) == 1 &&
                code.Count(instruction => instruction.opcode ==
                    OpCodes.Constrained && Equals(instruction.operand,
                        typeof(List<ZDO>.Enumerator))) == 1;
            rewritten = exact;
            if (!rewritten)
            {
                // Collect stays native; Verify then sees rewritten false and unpatches.
                ILMatch.Lost(ref enabled, Name,
                    "the pending-object collector no longer matches");
                return original;
            }
            // Locals 1 and 2 are typed for List<ZDO>, so new locals of the queue types take over
            // all of their uses.
            LocalBuilder queueLocal = generator.DeclareLocal(queueField.FieldType);
            LocalBuilder enumeratorLocal = generator.DeclareLocal(queueEnumeratorType);
            foreach (CodeInstruction instruction in code)
            {
                // Every instruction counted above is retargeted to the queue list, its enumerator,
                // or the new locals.
                if (ILMatch.IsLoad(1)(instruction))
                {
                    instruction.opcode = OpCodes.Ldloc;
                    instruction.operand = queueLocal;
                }
                else if (ILMatch.IsStore(1)(instruction))
                {
                    instruction.opcode = OpCodes.Stloc;
                    instruction.operand = queueLocal;
                }
                else if (ILMatch.IsStore(2)(instruction))
                {
                    instruction.opcode = OpCodes.Stloc;
                    instruction.operand = enumeratorLocal;
                }
                else if (Address(2)(instruction))
                {
                    instruction.opcode = OpCodes.Ldloca;
                    instruction.operand = enumeratorLocal;
                }
                else if (instruction.Calls(getEnumerator))
                    instruction.operand = queueGetEnumerator;
                else if (instruction.Calls(currentGetter))
                    instruction.operand = queueCurrentGetter;
                else if (instruction.Calls(moveNext))
                    instruction.operand = queueMoveNext;
                else if (instruction.opcode == OpCodes.Constrained &&
                    Equals(instruction.operand, typeof(List<ZDO>.Enumerator)))
                    instruction.operand = queueEnumeratorType;
            }
            // ldsfld Pending, ldloc 0, Invoke, ldind.ref, stloc 1 becomes ldsfld
            // QueuedNearObjects, nop, nop, nop, stloc queueLocal. Nops keep the collection index
            // valid, whereas removal would shift it.
            code[pendingLoad].operand = queueField;
            foreach (CodeInstruction read in code.Skip(pendingLoad + 1).Take(3))
            {
                read.opcode = OpCodes.Nop;
                read.operand = null;
            }
            // Goes just before stloc 3, turning the QueuedZDO from get_Current into its ZDO. It is
            // done last because the insert shifts later indices.
            code.Insert(collection, new CodeInstruction(OpCodes.Ldfld, zdoField));
            return code;
        }

        /// <summary>
        /// Matches both ldloca forms whether the operand is a LocalVariableInfo or a raw index.
        /// </summary>
        private static Func<CodeInstruction, bool> Address(int index) => instruction =>
        {
            if (instruction.opcode != OpCodes.Ldloca &&
                instruction.opcode != OpCodes.Ldloca_S) return false;
            return (instruction.operand is LocalVariableInfo local
                ? local.LocalIndex
                : Convert.ToInt32(instruction.operand)) == index;
        };
    }
}
