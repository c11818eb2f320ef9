using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RenneVio
{
    // Automatic portal pins are renamed after the portal's tag and recorded when the portal is
    // destroyed; manual pins are left untouched.
    internal static class BetterMapPortalPatch
    {
        internal const string Owner = "RenneVio.Map.Portals";
        private static BetterMapAccess api;
        private static BetterMapHooks hooks;
        private static Func<ZDO, string> tag;
        private static Func<string, string> label;
        private static Func<int, bool> isPortal;
        private static MethodInfo mapPins;
        private static bool pending, enabled, destructionMatched;

        internal static void Prepare(Assembly assembly)
        {
            if (pending || enabled) return;
            BetterMapAccess access = BetterMapAccess.Prepare(assembly, "Map.Portals", true);
            if (access == null) return;
            api = access;
            // CreateDelegate throws on a signature mismatch, so a changed BetterMap method fails
            // Prepare.
            tag = (Func<ZDO, string>)Delegate.CreateDelegate(typeof(Func<ZDO, string>), api.Method("Pins.PortalPins", "TagOf", typeof(string), new Type[] { typeof(ZDO) }));
            label = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>), api.Method("Pins.PortalPins", "Label", typeof(string), new Type[] { typeof(string) }));
            isPortal = (Func<int, bool>)Delegate.CreateDelegate(typeof(Func<int, bool>), api.Method("Pins.PortalPins", "IsPortal", typeof(bool), new Type[] { typeof(int) }));
            mapPins = api.Method("MapPins", "Of", typeof(List<Minimap.PinData>), new Type[] { typeof(Minimap) });
            api.SettingField<bool>("autoPinPortals");
            // This is cleared so Verify sees only this run's transpiler result.
            destructionMatched = false;
            hooks = new BetterMapHooks(Owner);
            hooks.Add(api.Method("Pins.NamedPins", "Retag", typeof(void), new Type[] { typeof(Vector3), typeof(string) }),
                typeof(BetterMapPortalPatch), "RetagRequest", HarmonyPatchType.Prefix, 400);
            hooks.Add(api.Method("Pins.AutoPins", "Portal", typeof(void), new Type[] { typeof(ZDO), typeof(Vector3), typeof(float), typeof(float) }),
                typeof(BetterMapPortalPatch), "Refresh", HarmonyPatchType.Prefix, 400);
            MethodInfo destruction = api.Method("Pins.PortalPins", "Destroyed", typeof(void), new Type[] { typeof(ZDO) });
            // The transpiler narrows the pins the destruction handler scans. The prefix records a
            // destroyed automatic portal before the handler runs.
            hooks.Add(destruction, typeof(BetterMapPortalPatch), "DestructionSelection", HarmonyPatchType.Transpiler, 400);
            hooks.Add(destruction, typeof(BetterMapPortalPatch), "BeforeDestruction", HarmonyPatchType.Prefix, 400);
            pending = true;
        }

        internal static void Verify()
        {
            if (!pending) return;
            pending = false;
            // Enabling requires the persistence patch to be enabled and exactly one pin-list call
            // to be found in Destroyed.
            enabled = hooks.Complete("Map.Portals", BetterMapPersistencePatch.Enabled && destructionMatched,
                "identified automatic portal pins follow accepted tags and destruction without changing manual pins or shared metadata.");
        }

        private static bool RetagRequest()
        {
            // While enabled, BetterMap's own retagging is skipped and Refresh renames automatic
            // pins instead.
            return !enabled;
        }

        private static IEnumerable<CodeInstruction> DestructionSelection(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = instructions.ToList();
            destructionMatched = list.Count(i => i.Calls(mapPins)) == 1;
            if (!destructionMatched) return list;
            MethodInfo filter = AccessTools.Method(typeof(BetterMapPortalPatch), "AutomaticPins");
            // AutomaticPins takes a Minimap and returns a pin list, just like the replaced call,
            // so the stack is unchanged.
            return list.Select(i => i.Calls(mapPins) ? new CodeInstruction(i) { opcode = OpCodes.Call, operand = filter } : i).ToArray();
        }

        private static List<Minimap.PinData> AutomaticPins(Minimap map)
        {
            if (!enabled) return BetterMapAccess.Pins(map);
            return BetterMapAccess.Pins(map).Where(BetterMapPersistencePatch.AutomaticPortal).ToList();
        }

        private static void BeforeDestruction(ZDO zdo)
        {
            Minimap map = Minimap.instance;
            // Harmony binds prefix arguments by parameter name, so zdo must keep the target's
            // name.
            if (!enabled || map == null || zdo == null || !isPortal(zdo.GetPrefab())) return;
            Vector3 point = zdo.GetPosition();
            Minimap.PinType portal = api.PortalType;
            foreach (Minimap.PinData pin in BetterMapAccess.Pins(map))
                if (pin.m_type == portal && (pin.m_pos - point).sqrMagnitude <= 4f &&
                    BetterMapPersistencePatch.AutomaticPortal(pin)) { BetterMapPersistencePatch.Record(10, point); break; }
        }

        private static void Refresh(ZDO zdo, Vector3 origin, float rangeSqr)
        {
            Minimap map = Minimap.instance;
            if (!enabled || map == null || zdo == null || !api.Setting("autoPinPortals")) return;
            Vector3 point = zdo.GetPosition();
            // rangeSqr is squared, so 100 means 10 units.
            if ((point - origin).sqrMagnitude > rangeSqr) return;
            string name = label(tag(zdo));
            foreach (Minimap.PinData pin in BetterMapAccess.Pins(map))
                if (BetterMapPersistencePatch.AutomaticPortal(pin) && (pin.m_pos - point).sqrMagnitude <= 0.01f)
                    BetterMapPersistencePatch.Rename(map, pin, name);
        }
    }
}
