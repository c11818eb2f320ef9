/*
 * Makes automatic portal pins in another assembly's map code follow portal tags and portal
 * destruction, while leaving other pins alone. Prepare binds delegates for the tag, label and
 * portal checks, then registers a retag prefix, a refresh prefix, and both a transpiler and a
 * prefix on the destroyed handler. Verify finishes the hooks and sets enabled. Verify reads
 * destructionMatched, which the transpiler sets, before it calls Complete, so only a transpiler
 * run that already happened counts. While enabled is false, each hook does nothing or lets the
 * original run.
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
    internal static class BetterMapPortalPatch
    {
        internal const string Owner = "RenneVio.Map.Portals";
        private static BetterMapAccess api;
        private static BetterMapHooks hooks;
        private static Func<ZDO, string> tag;
        private static Func<string, string> label;
        private static Func<int, bool> isPortal;
        private static MethodInfo mapPins;
        /// <summary>
        /// Replaces the single map-pin read inside the destroyed handler. It takes the same Minimap
        /// argument and returns the same list type, so swapping the call leaves the stack
        /// unchanged.
        /// </summary>
        private static readonly MethodInfo automaticPins =
            AccessTools.DeclaredMethod(typeof(BetterMapPortalPatch), nameof(AutomaticPins));
        private static bool destructionMatched;
        /// <summary>
        /// pending is true between a successful Prepare and Verify. Together with enabled, it stops
        /// Prepare from registering the hooks twice.
        /// </summary>
        private static bool pending;
        private static bool enabled;

        internal static void Prepare(Assembly assembly)
        {
            if (pending || enabled) return;
            BetterMapAccess value = BetterMapAccess.Prepare(assembly, "Map.Portals", true);
            // A null result leaves every field unset, and the patch stays off.
            if (value == null) return;
            api = value;
            // CreateDelegate throws if the resolved method no longer fits the delegate signature,
            // which aborts Prepare before pending is set.
            tag = (Func<ZDO, string>)Delegate.CreateDelegate(typeof(Func<ZDO, string>),
                api.Method("Pins.PortalPins", "TagOf", typeof(string), typeof(ZDO)));
            label = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>),
                api.Method("Pins.PortalPins", "Label", typeof(string), typeof(string)));
            isPortal = (Func<int, bool>)Delegate.CreateDelegate(typeof(Func<int, bool>),
                api.Method("Pins.PortalPins", "IsPortal", typeof(bool), typeof(int)));
            mapPins = api.Method("MapPins", "Of", typeof(List<Minimap.PinData>), typeof(Minimap));
            api.SettingField<bool>("autoPinPortals");
            // Cleared before the transpiler can run, so a match from an earlier attempt is not
            // reused.
            destructionMatched = false;
            hooks = new BetterMapHooks(Owner);
            hooks.Add(
                api.Method("Pins.NamedPins", "Retag", typeof(void), typeof(Vector3), typeof(string)),
                typeof(BetterMapPortalPatch), nameof(RetagRequest), HarmonyPatchType.Prefix);
            hooks.Add(
                api.Method("Pins.AutoPins", "Portal", typeof(void), typeof(ZDO), typeof(Vector3), typeof(float), typeof(float)),
                typeof(BetterMapPortalPatch), nameof(Refresh), HarmonyPatchType.Prefix);
            MethodInfo destroyed = api.Method("Pins.PortalPins", "Destroyed", typeof(void), typeof(ZDO));
            hooks.Add(destroyed, typeof(BetterMapPortalPatch), nameof(DestructionSelection),
                HarmonyPatchType.Transpiler);
            hooks.Add(destroyed, typeof(BetterMapPortalPatch), nameof(BeforeDestruction),
                HarmonyPatchType.Prefix);
            pending = true;
        }

        internal static void Verify()
        {
            if (!pending) return;
            pending = false;
            enabled = hooks.Complete(
                "Map.Portals",
                BetterMapPersistencePatch.Enabled && destructionMatched,
                "identified automatic portal pins follow accepted tags and destruction " +
                "without changing manual pins or shared metadata.");
        }

        /// <summary>
        /// As a Harmony prefix, returning false skips the original retag while the patch is
        /// enabled.
        /// </summary>
        private static bool RetagRequest() => !enabled;

        private static IEnumerable<CodeInstruction> DestructionSelection(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            // Exactly one call must be found; none or several means the method no longer has the
            // expected shape.
            destructionMatched = code.Count(instruction => instruction.Calls(mapPins)) == 1;
            if (!destructionMatched)
            {
                ILMatch.Lost(ref enabled, "Map.Portals",
                    "PortalPins.Destroyed no longer reads the map pins once");
                // On a mismatch the instructions are returned unchanged.
                return code;
            }
            // The copy constructor keeps the labels and exception blocks of the replaced call, so
            // jumps that targeted it land on the new call.
            return code.Select(instruction => instruction.Calls(mapPins)
                ? new CodeInstruction(instruction)
                {
                    opcode = OpCodes.Call,
                    operand = automaticPins
                }
                : instruction)
                .ToArray();
        }

        /// <summary>
        /// When enabled, returns a new list holding only the pins the persistence patch treats as
        /// automatic portal pins, so the destroyed handler never touches manual pins. Otherwise it
        /// returns the list from BetterMapAccess.Pins as is.
        /// </summary>
        private static List<Minimap.PinData> AutomaticPins(Minimap map)
        {
            return enabled
                ? BetterMapAccess.Pins(map).Where(BetterMapPersistencePatch.AutomaticPortal).ToList()
                : BetterMapAccess.Pins(map);
        }

        private static void BeforeDestruction(ZDO zdo)
        {
            Minimap map = Minimap.instance;
            // Runs only for portal prefabs and only while a minimap exists.
            if (!enabled || map == null || zdo == null || !isPortal(zdo.GetPrefab())) return;
            Vector3 position = zdo.GetPosition();
            Minimap.PinType type = api.PortalType;
            foreach (Minimap.PinData value in BetterMapAccess.Pins(map))
            {
                // Matches pins of the portal pin type within 2 units of the portal, because 4 is a
                // squared distance. A pin 1.5 units away (2.25) passes; one 2.5 units away (6.25)
                // does not.
                if (value.m_type != type || (value.m_pos - position).sqrMagnitude > 4f) continue;
                if (!BetterMapPersistencePatch.AutomaticPortal(value)) continue;
                // Only the first automatic match is recorded, then the scan stops.
                BetterMapPersistencePatch.Record(10, position);
                return;
            }
        }

        private static void Refresh(ZDO zdo, Vector3 origin, float rangeSqr)
        {
            Minimap map = Minimap.instance;
            // The prefix returns void, so the original refresh still runs after it.
            if (!enabled || map == null || zdo == null || !api.Setting("autoPinPortals")) return;
            Vector3 position = zdo.GetPosition();
            // rangeSqr is squared: with 400, a portal 25 units from origin (625) is skipped.
            if ((position - origin).sqrMagnitude > rangeSqr) return;
            string expected = label(tag(zdo));
            foreach (Minimap.PinData value in BetterMapAccess.Pins(map))
            {
                // Uses a much tighter radius than destruction (0.1 units) and renames every
                // automatic pin there to the label of the portal's current tag.
                if (!BetterMapPersistencePatch.AutomaticPortal(value) ||
                    (value.m_pos - position).sqrMagnitude > .01f) continue;
                BetterMapPersistencePatch.Rename(map, value, expected);
            }
        }
    }
}
