/*
 * Makes the vehicle tracker in another assembly request a minimap redraw when a vehicle pin's
 * position or a tracked vehicle's heading actually changes. Prepare emits a getter and a setter
 * for the non-public Heading field of the nested Tracked type, then registers transpilers on
 * Reconcile and UpdatePositions. Each transpiler counts the stores to PinData.m_pos and to
 * Heading, and records in rewrites whether the counts match. On a match it replaces those stores
 * with calls to Position and Heading. Verify enables the patch only when both transpilers ran and
 * matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RenneVio
{
    internal static class BetterMapVehiclePatch
    {
        internal const string Owner = "RenneVio.Map.VehicleUpdates";
        private static readonly FieldInfo position =
            BetterMapAccess.RequiredField(typeof(Minimap.PinData), "m_pos", false, typeof(Vector3));
        private static readonly MethodInfo positionHook =
            AccessTools.DeclaredMethod(typeof(BetterMapVehiclePatch), nameof(Position));
        private static readonly MethodInfo headingHook =
            AccessTools.DeclaredMethod(typeof(BetterMapVehiclePatch), nameof(Heading));
        /// <summary>
        /// Keyed by transpiled method name; true means that method's store counts matched.
        /// </summary>
        private static readonly Dictionary<string, bool> rewrites = new Dictionary<string, bool>();
        private static BetterMapHooks hooks;
        private static Func<object, float> heading;
        private static Action<object, float> setHeading;
        private static FieldInfo headingField;
        private static bool pending;
        private static bool enabled;

        internal static void Prepare(Assembly assembly)
        {
            if (pending || enabled) return;
            BetterMapAccess api = BetterMapAccess.Prepare(assembly, "Map.VehicleUpdates", true);
            if (api == null) return;
            Type tracked = api.Type("Vehicles.VehicleTracker+Tracked");
            headingField = BetterMapAccess.RequiredField(tracked, "Heading", false, typeof(float));
            // skipVisibility is true so the emitted code can access the non-public field. The
            // castclass throws InvalidCastException for any object that is not a Tracked.
            DynamicMethod getter = new DynamicMethod(
                "DNC_BetterMapHeading", typeof(float), new[] { typeof(object) },
                typeof(BetterMapVehiclePatch), true);
            ILGenerator emit = getter.GetILGenerator();
            emit.Emit(OpCodes.Ldarg_0);
            emit.Emit(OpCodes.Castclass, tracked);
            emit.Emit(OpCodes.Ldfld, headingField);
            emit.Emit(OpCodes.Ret);
            heading = (Func<object, float>)getter.CreateDelegate(typeof(Func<object, float>));
            DynamicMethod setter = new DynamicMethod(
                "DNC_SetBetterMapHeading", typeof(void), new[] { typeof(object), typeof(float) },
                typeof(BetterMapVehiclePatch), true);
            emit = setter.GetILGenerator();
            emit.Emit(OpCodes.Ldarg_0);
            emit.Emit(OpCodes.Castclass, tracked);
            emit.Emit(OpCodes.Ldarg_1);
            emit.Emit(OpCodes.Stfld, headingField);
            emit.Emit(OpCodes.Ret);
            setHeading = (Action<object, float>)setter.CreateDelegate(typeof(Action<object, float>));
            // Cleared so that Verify only sees results from transpilers run after this Prepare.
            rewrites.Clear();
            hooks = new BetterMapHooks(Owner);
            hooks.Add(api.Method("Vehicles.VehicleTracker", "Reconcile", typeof(void)), typeof(BetterMapVehiclePatch),
                nameof(RedrawReconcile), HarmonyPatchType.Transpiler);
            hooks.Add(api.Method("Vehicles.VehicleTracker", "UpdatePositions", typeof(void)), typeof(BetterMapVehiclePatch),
                nameof(RedrawPositions), HarmonyPatchType.Transpiler);
            pending = true;
        }

        internal static void Verify()
        {
            if (!pending) return;
            pending = false;
            // Both entries must exist and be true; if a transpiler never ran, the count stays
            // below 2.
            enabled = hooks.Complete("Map.VehicleUpdates", rewrites.Count == 2 && rewrites.Values.All(value => value),
                "loaded and remote vehicle position/heading changes request a redraw.");
        }

        private static IEnumerable<CodeInstruction> RedrawReconcile(
            IEnumerable<CodeInstruction> instructions)
        {
            // Reconcile is expected to store one position and two headings.
            return RedrawChanges(instructions, "Reconcile", 2);
        }

        private static IEnumerable<CodeInstruction> RedrawPositions(
            IEnumerable<CodeInstruction> instructions)
        {
            // UpdatePositions is expected to store one position and one heading.
            return RedrawChanges(instructions, "UpdatePositions", 1);
        }

        private static IEnumerable<CodeInstruction> RedrawChanges(
            IEnumerable<CodeInstruction> instructions, string target, int headingWrites)
        {
            List<CodeInstruction> code = instructions.ToList();
            int positions = code.Count(instruction => instruction.opcode == OpCodes.Stfld &&
                Equals(instruction.operand, position));
            int headings = code.Count(instruction => instruction.opcode == OpCodes.Stfld &&
                Equals(instruction.operand, headingField));
            // The result is recorded before branching, so a mismatch is stored as false and makes
            // Verify fail.
            if (!(rewrites[target] = positions == 1 && headings == headingWrites))
            {
                ILMatch.Lost(ref enabled, "Map.VehicleUpdates",
                    $"VehicleTracker.{target} writes {positions} positions and {headings} headings");
                // On a mismatch the method body is returned unchanged.
                return code;
            }
            // A stfld pops the object and then the value, which is the argument order of Position
            // and Heading, so swapping the opcode for a static call keeps the stack balanced. The
            // copy constructor also keeps the labels and exception blocks.
            return code.Select(instruction => instruction.opcode == OpCodes.Stfld
                ? Equals(instruction.operand, position)
                    ? new CodeInstruction(instruction)
                    {
                        opcode = OpCodes.Call,
                        operand = positionHook
                    }
                    : Equals(instruction.operand, headingField)
                    ? new CodeInstruction(instruction)
                    {
                        opcode = OpCodes.Call,
                        operand = headingHook
                    }
                    : instruction
                : instruction)
                .ToArray();
        }

        private static void Position(Minimap.PinData pin, Vector3 value)
        {
            // Unity's Vector3 inequality uses a small tolerance, so moves below it do not count as
            // changes. The value is stored either way, and only the redraw depends on enabled.
            bool changed = pin.m_pos != value;
            pin.m_pos = value;
            if (enabled && changed && Minimap.instance != null) BetterMapAccess.Redraw(Minimap.instance);
        }

        private static void Heading(object tracked, float value)
        {
            // Uses exact float comparison, so any different heading triggers a redraw. The new
            // value is always written through the emitted setter.
            bool changed = heading(tracked) != value;
            setHeading(tracked, value);
            if (enabled && changed && Minimap.instance != null) BetterMapAccess.Redraw(Minimap.instance);
        }
    }
}
