using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace RenneVio
{
    /// <summary>Unique, unlabeled IL-site matching with explicit local types.</summary>
    internal static class ILMatch
    {
        /// <summary>Find a unique site whose named instruction is not a branch target or protected-block boundary.</summary>
        internal static int Site(List<CodeInstruction> code, Func<int, bool> matches)
        {
            // Ambiguity counts as failure: zero or several matches give -1. So does a match whose
            // first instruction carries a label or an exception-block marker.
            int site = Unique(code, matches);
            return site >= 0 && Plain(code[site]) ? site : -1;
        }

        /// <summary>Return the only site matching the predicate, or -1.</summary>
        internal static int Unique(List<CodeInstruction> code, Func<int, bool> matches)
        {
            // Every index is tested, so the predicate must bounds-check its own window, as Shape
            // does.
            int[] results = Enumerable.Range(0, code.Count).Where(matches).ToArray();
            return results.Length == 1 ? results[0] : -1;
        }

        /// <summary>True when a named instruction has no labels and no exception-block markers.</summary>
        internal static bool Plain(CodeInstruction code) =>
            code.labels.Count == 0 && code.blocks.Count == 0;

        /// <summary>True when predicates match an adjacent instruction sequence.</summary>
        internal static bool Shape(List<CodeInstruction> code, int start, params Func<CodeInstruction, bool>[] pattern)
        {
            // The length check keeps the whole window inside the list. All stops at the first
            // predicate that fails.
            return start >= 0 && start + pattern.Length <= code.Count &&
                Enumerable.Range(0, pattern.Length).All(i => pattern[i](code[start + i]));
        }

        /// <summary>True when the exact local count and index-to-type bindings match.</summary>
        internal static bool Locals(MethodBase method, int count, params (int index, Type type)[] expected)
        {
            IList<LocalVariableInfo> locals = method.GetMethodBody().LocalVariables;
            // Every expected index must be below count. The count comparison alone does not keep
            // the lookup in range.
            return locals.Count == count && expected.All(local => locals[local.index].LocalType == local.type);
        }

        /// <summary>Predicate matching an exact opcode.</summary>
        internal static Func<CodeInstruction, bool> Is(OpCode opcode) => code => code.opcode == opcode;

        /// <summary>Predicate matching a field-load instruction (ldfld or ldsfld).</summary>
        internal static Func<CodeInstruction, bool> Loads(FieldInfo field) => code => code.LoadsField(field);

        /// <summary>Predicate matching a call or callvirt of the given method.</summary>
        internal static Func<CodeInstruction, bool> Calls(MethodInfo method) => code => code.Calls(method);

        /// <summary>Predicate matching an explicit local load by zero-based local index.</summary>
        internal static Func<CodeInstruction, bool> IsLoad(int index) =>
            code => (index < shortLoads.Length && code.opcode == shortLoads[index]) ||
                ((code.opcode == OpCodes.Ldloc || code.opcode == OpCodes.Ldloc_S) && Local(code) == index);

        /// <summary>Predicate matching an explicit local store by zero-based local index.</summary>
        internal static Func<CodeInstruction, bool> IsStore(int index) =>
            code => (index < shortStores.Length && code.opcode == shortStores[index]) ||
                ((code.opcode == OpCodes.Stloc || code.opcode == OpCodes.Stloc_S) && Local(code) == index);

        /// <summary>
        /// Entry n is the short-form load for local n. Locals above 3 match only ldloc or ldloc.s.
        /// </summary>
        private static readonly OpCode[] shortLoads =
        {
            OpCodes.Ldloc_0, OpCodes.Ldloc_1, OpCodes.Ldloc_2, OpCodes.Ldloc_3,
        };

        private static readonly OpCode[] shortStores =
        {
            OpCodes.Stloc_0, OpCodes.Stloc_1, OpCodes.Stloc_2, OpCodes.Stloc_3,
        };

        /// <summary>
        /// LocalBuilder derives from LocalVariableInfo. Any other operand is converted as a numeric
        /// local index.
        /// </summary>
        private static int Local(CodeInstruction code) => code.operand is LocalVariableInfo local ? local.LocalIndex : Convert.ToInt32(code.operand);

        /// <summary>Disable and report one patch family after a structural match fails.</summary>
        internal static void Lost(ref bool enabled, string group, string reason)
        {
            // Only the first failure disables the family and logs. Later calls for an already
            // disabled family stay silent.
            if (!enabled)
            {
                return;
            }

            enabled = false;
            CompatibilityInstaller.Error(group + ": NO LONGER APPLIED; " + reason + "; vendor behavior retained.");
        }
    }
}
