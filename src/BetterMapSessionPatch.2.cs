using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace RenneVio
{
    // BetterMap restores one character's discoveries into the game-owned shared map. Let the
    // character's records be flushed before save and forgotten before a different character loads.
    // Vehicles, areas, and creature detections are likewise transient.
    internal static class BetterMapSessionPatch
    {
        internal const string Owner = "RenneVio.Map.Session";
        private static MethodInfo logout, flush, forgetPins, forgetVehicles;
        private static readonly List<Action> resets = new List<Action>();
        private static BetterMapHooks hooks;
        private static Player pinPlayer, vehiclePlayer;
        private static bool pending, enabled;

        internal static void Prepare(Assembly assembly)
        {
            // A second call while pending or enabled does nothing.
            if (pending || enabled) return;
            BetterMapAccess api = BetterMapAccess.Prepare(assembly, "Map.Session", false);
            if (api == null) return;
            // This is emptied first so a repeated Prepare does not queue each reset twice. Reset
            // runs these actions in the order they are added.
            resets.Clear();
            flush = api.Method("Pins.PinRecord", "Flush", typeof(void), Type.EmptyTypes);
            forgetPins = api.Method("Pins.PinRecord", "Forget", typeof(void), Type.EmptyTypes);
            forgetVehicles = api.Method("Vehicles.VehicleMemory", "Forget", typeof(void), Type.EmptyTypes);
            foreach (string tracker in new string[] { "Vehicles.VehicleTracker", "Creatures.CreatureTracker" })
            {
                MethodInfo clear = api.Method(tracker, "Clear", typeof(void), Type.EmptyTypes);
                // Each iteration captures its own method, so both trackers get cleared. All
                // targets here are static and are invoked without an instance.
                resets.Add(() => clear.Invoke(null, null));
            }
            MethodInfo rpc = api.Method("Vehicles.VehicleRpc", "Reset", typeof(void), Type.EmptyTypes);
            resets.Add(() => rpc.Invoke(null, null));
            resets.Add(() => forgetPins.Invoke(null, null));
            resets.Add(() => forgetVehicles.Invoke(null, null));
            // Fields are resolved now. A renamed field, or one that is no longer a collection,
            // fails Prepare instead of the first reset.
            Clear(api, "Vehicles.VehicleTracker", "_gone");
            Set(api, "Vehicles.VehicleTracker", "_named", false);
            Clear(api, "Creatures.CreatureTracker", "_leaving", "_characters");
            Set(api, "Creatures.CreatureTracker", "_nextRefresh", 0f);
            // Rebuild vehicle knowledge from the live session.
            Clear(api, "Vehicles.VehicleIndex", "_records", "_pending", "_found", "_matched");
            Set(api, "Vehicles.VehicleIndex", "_kindIndex", 0);
            Set(api, "Vehicles.VehicleIndex", "_sectorIndex", 0);
            Set(api, "Vehicles.VehicleIndex", "_scanning", false);
            Set(api, "Vehicles.VehicleIndex", "_scannedAt", float.NegativeInfinity);
            foreach (string cached in new string[] { "Pins.AutoPins" })
            {
                Clear(api, cached, "_holds");
                Set(api, cached, "_nextSweep", 0f);
                Set(api, cached, "_proxyHash", 0);
                foreach (string collection in new string[] { "_byPrefab", "_byLocation", "_byComponent", "_componentTypes" })
                    Set(api, cached, collection, null);
            }
            Set(api, "Pins.PinNames", "_categories", null);
            Set(api, "Pins.PortalPins", "_prefabs", null);
            Set(api, "Pins.PortalPins", "_typeFound", false);
            // Set demands the value's exact runtime type. Enum defaults must therefore be
            // Minimap.PinType, and numeric literals must match the field: 0 for int, 0f for float.
            Set(api, "Pins.PortalPins", "_type", Minimap.PinType.Icon4);
            Set(api, "Vehicles.VehicleKinds", "_all", null);
            Set(api, "Vehicles.VehicleKinds", "_byHash", null);
            Clear(api, "Pins.PinLegend", "_types", "_categories");
            Set(api, "Pins.PinLegend", "<CreatureType>k__BackingField", Minimap.PinType.Icon3);
            Set(api, "Pins.PinLegend", "<VehicleType>k__BackingField", Minimap.PinType.Icon0);
            foreach (string panel in new string[] { "_builtInto", "_panel", "_extras", "_area" })
                Set(api, "Pins.PinLegend", panel, null);
            Set(api, "Pins.PinFilters", "_restoredOnto", null);
            Set(api, "Creatures.CreatureStars", "_gaveUp", false);
            MethodInfo deaths = api.Method("Map.DeathMarkers", "Invalidate", typeof(void), Type.EmptyTypes);
            resets.Add(() => deaths.Invoke(null, null));
            // The zoom state of the previous session is marked as not ready.
            foreach (string clientMap in new string[] { "Large", "Small" })
            {
                FieldInfo zoom = api.Field("Map.MapZoom", clientMap);
                FieldInfo ready = BetterMapAccess.RequiredField(zoom.FieldType, "Ready", false, typeof(bool));
                // The zoom object is read when the reset runs, so whichever instance the field
                // holds at that moment is marked not ready.
                resets.Add(() => ready.SetValue(zoom.GetValue(null), false));
            }
            Set(api, "Map.MapZoom", "_input", false);
            // BetterMap's own logout postfix is kept for Verify, which hands it to
            // BetterMapHooks.Vendor together with Game.Logout. Enabling depends on that result.
            MethodInfo vehicleLogout = api.Method("Vehicles.VehiclePatches", "Game_Logout_Postfix", typeof(void), Type.EmptyTypes);
            logout = vehicleLogout;
            hooks = new BetterMapHooks(Owner);
            Add(vehicleLogout, "LogoutRequest", HarmonyPatchType.Prefix);
            Add(api.Method("Pins.PinRecord", "Load", typeof(void), Type.EmptyTypes), "BeforePinLoad", HarmonyPatchType.Prefix);
            Add(api.Method("Vehicles.VehicleMemory", "Load", typeof(void), Type.EmptyTypes), "BeforeVehicleLoad", HarmonyPatchType.Prefix);
            Add(flush, "CanFlush", HarmonyPatchType.Prefix);
            Add(Guard.Method(typeof(PlayerProfile), "SavePlayerData", typeof(void), new Type[] { typeof(Player) }), "BeforeSave", HarmonyPatchType.Prefix);
            Add(Guard.Method(typeof(Game), "Shutdown", typeof(void), new Type[] { typeof(bool) }), "AfterShutdown", HarmonyPatchType.Postfix);
            // This prefix runs as a new ZDOMan is constructed for a session. If the constructor is
            // missing, Prepare throws here.
            Add(AccessTools.Constructor(typeof(ZDOMan), new Type[] { typeof(int) }, false) ?? throw new MissingMethodException("ZDOMan", ".ctor"),
                "BeforeSession", HarmonyPatchType.Prefix);
            pending = true;
        }

        private static void Add(MethodBase target, string name, HarmonyPatchType kind)
        {
            hooks.Add(target, typeof(BetterMapSessionPatch), name, kind, 400);
        }

        private static void Set(BetterMapAccess api, string type, string name, object value)
        {
            FieldInfo field = api.Field(type, name);
            // A null value skips the check and may go into any reference field. Otherwise the type
            // must match exactly, not merely be assignable.
            if (value != null && field.FieldType != value.GetType())
                throw new NotSupportedException(type + "." + name + " changed.");
            resets.Add(() => field.SetValue(null, value));
        }

        private static void Clear(BetterMapAccess api, string type, params string[] names)
        {
            foreach (string name in names)
            {
                FieldInfo field = api.Field(type, name);
                if (!typeof(IDictionary).IsAssignableFrom(field.FieldType) && !typeof(IList).IsAssignableFrom(field.FieldType))
                    throw new NotSupportedException(type + "." + name + " is no longer a collection.");
                resets.Add(() =>
                {
                    object value = field.GetValue(null);
                    // Anything that is not a dictionary already passed the IList check in Prepare.
                    if (value is IDictionary dictionary) dictionary.Clear(); else ((IList)value).Clear();
                });
            }
        }

        internal static void Verify()
        {
            if (!pending) return;
            pending = false;
            bool responses = BetterMapHooks.Vendor(Guard.Method(typeof(Game), "Logout", typeof(void), new Type[] { typeof(bool), typeof(bool) }), logout, HarmonyPatchType.Postfix);
            enabled = hooks.Complete("Map.Session",
                responses,
                "character records flush before save; transient map and vehicle state reset on committed shutdown and new session.");
        }

        private static bool LogoutRequest()
        {
            // Returning false skips BetterMap's logout postfix while this patch is enabled.
            return !enabled;
        }

        private static void BeforePinLoad()
        {
            // Records are forgotten only when a different character loads. Reloading the same
            // character keeps them, and a missing local player leaves them alone.
            if (!enabled || Player.m_localPlayer == null || pinPlayer == Player.m_localPlayer) return;
            forgetPins.Invoke(null, null);
            pinPlayer = Player.m_localPlayer;
        }

        private static void BeforeVehicleLoad()
        {
            if (!enabled || Player.m_localPlayer == null || vehiclePlayer == Player.m_localPlayer) return;
            forgetVehicles.Invoke(null, null);
            vehiclePlayer = Player.m_localPlayer;
        }

        private static bool CanFlush()
        {
            // Flush proceeds only while the local player is the character whose pin records were
            // loaded.
            return !enabled || pinPlayer == Player.m_localPlayer;
        }

        private static void BeforeSave(Player player)
        {
            // The saved player must be both the local player and the one whose records are loaded.
            if (!enabled || player != pinPlayer || player != Player.m_localPlayer) return;
            try { flush.Invoke(null, null); }
            catch (Exception exception) { CompatibilityInstaller.Error("Map.Session: discovery records not flushed before the character save. " + BetterMapAccess.Cause(exception)); }
        }

        private static void AfterShutdown(Game __instance)
        {
            // The reset happens only when the game's m_shuttingDown flag reads true after Shutdown
            // returns.
            if (enabled && AccessTools.Field(typeof(Game), "m_shuttingDown").GetValue(__instance) is bool shuttingDown && shuttingDown) Reset();
        }

        private static void BeforeSession()
        {
            if (enabled) Reset();
        }

        private static void Reset()
        {
            // Clearing both owners afterwards makes the next load forget records for whichever
            // character arrives.
            foreach (Action reset in resets) reset();
            BetterMapPersistencePatch.ResetSession();
            vehiclePlayer = pinPlayer = null;
        }
    }
}
