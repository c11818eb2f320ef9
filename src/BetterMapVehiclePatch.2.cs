using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RenneVio
{
    // The vehicle tracker's writes to pin positions and vehicle headings are routed through
    // helpers that request a map redraw only when the stored value really changes.
    internal static class BetterMapVehiclePatch
    {
        internal const string Owner = "RenneVio.Map.VehicleUpdates";
        private static Func<object, float> heading;
        private static Action<object, float> setHeading;
        private static FieldInfo headingField;
        private static BetterMapHooks hooks;
        private static bool pending, enabled;

        internal static void Prepare(Assembly assembly)
        {
            // Prepare acts once until Verify settles it. A second call while pending or enabled
            // does nothing.
            if (pending || enabled) return;
            BetterMapAccess api = BetterMapAccess.Prepare(assembly, "Map.VehicleUpdates", true);
            if (api == null) return;
            Type tracked = api.Type("Vehicles.VehicleTracker+Tracked");
            headingField = BetterMapAccess.RequiredField(tracked, "Heading", false, typeof(float));
            // The heading field may be non-public, so its read and write are emitted as dynamic
            // methods with visibility checks skipped. The cast fails if the object is not a
            // tracked vehicle entry.
            DynamicMethod headingRead = new DynamicMethod("DNC_BetterMapHeading", typeof(float), new Type[] { typeof(object) },
                typeof(BetterMapVehiclePatch), true);
            ILGenerator read = headingRead.GetILGenerator();
            read.Emit(OpCodes.Ldarg_0);
            read.Emit(OpCodes.Castclass, tracked);
            read.Emit(OpCodes.Ldfld, headingField);
            read.Emit(OpCodes.Ret);
            heading = (Func<object, float>)headingRead.CreateDelegate(typeof(Func<object, float>));
            DynamicMethod headingWrite = new DynamicMethod("DNC_SetBetterMapHeading", typeof(void), new Type[] { typeof(object), typeof(float) },
                typeof(BetterMapVehiclePatch), true);
            ILGenerator write = headingWrite.GetILGenerator();
            write.Emit(OpCodes.Ldarg_0);
            write.Emit(OpCodes.Castclass, tracked);
            write.Emit(OpCodes.Ldarg_1);
            write.Emit(OpCodes.Stfld, headingField);
            write.Emit(OpCodes.Ret);
            setHeading = (Action<object, float>)headingWrite.CreateDelegate(typeof(Action<object, float>));
            // This is emptied before the transpilers run, so Verify judges only what this Prepare
            // produced.
            rewrites.Clear();
            hooks = new BetterMapHooks(Owner);
            foreach (string name in new string[] { "Reconcile", "UpdatePositions" })
                hooks.Add(api.Method("Vehicles.VehicleTracker", name, typeof(void), Type.EmptyTypes),
                    typeof(BetterMapVehiclePatch), "RedrawChanges", HarmonyPatchType.Transpiler, 400);
            pending = true;
        }

        internal static void Verify()
        {
            if (!pending) return;
            pending = false;
            // Enabling requires both tracker methods to have reached the transpiler and both to
            // have matched.
            enabled = hooks.Complete("Map.VehicleUpdates", rewrites.Count == 2 && rewrites.Values.All(value => value),
                "loaded and remote vehicle position/heading changes request a redraw.");
        }

        private static IEnumerable<CodeInstruction> RedrawChanges(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = instructions.ToList();
            FieldInfo position = BetterMapAccess.RequiredField(typeof(Minimap.PinData), "m_pos", false, typeof(Vector3));
            // Each method must store the pin position exactly once. Reconcile must store the
            // heading twice and UpdatePositions once. Any other count leaves that method unchanged
            // and records a miss.
            int positions = code.Count(i => i.opcode == OpCodes.Stfld && Equals(i.operand, position));
            int headings = code.Count(i => i.opcode == OpCodes.Stfld && Equals(i.operand, headingField));
            bool matched = positions == 1 && headings == (__originalMethod.Name == "Reconcile" ? 2 : 1);
            rewrites[__originalMethod.Name] = matched;
            if (!matched) return code;
            // A field store pops the instance and then the value, the same order the static
            // helpers take them, so each store becomes a call in place. Copying the instruction
            // keeps its labels and exception blocks.
            return code.Select(i =>
                i.opcode == OpCodes.Stfld && Equals(i.operand, position)
                    ? new CodeInstruction(i) { opcode = OpCodes.Call, operand = AccessTools.Method(typeof(BetterMapVehiclePatch), "Position") }
                    : i.opcode == OpCodes.Stfld && Equals(i.operand, headingField)
                        ? new CodeInstruction(i) { opcode = OpCodes.Call, operand = AccessTools.Method(typeof(BetterMapVehiclePatch), "Heading") }
                        : i).ToArray();
        }

        private static void Position(Minimap.PinData pin, Vector3 value)
        {
            // Unity's Vector3 equality is approximate. Movement below its tolerance is still
            // stored but requests no redraw.
            bool changed = pin.m_pos != value;
            pin.m_pos = value;
            // The store always happens. Only the redraw waits for enabled and an existing minimap.
            if (enabled && changed && Minimap.instance != null) BetterMapAccess.Redraw(Minimap.instance);
        }

        private static void Heading(object tracked, float value)
        {
            // A NaN heading never equals itself, so it always counts as changed.
            bool changed = heading(tracked) != value;
            setHeading(tracked, value);
            if (enabled && changed && Minimap.instance != null) BetterMapAccess.Redraw(Minimap.instance);
        }

        private static readonly Dictionary<string, bool> rewrites = new Dictionary<string, bool>();
    }
}
