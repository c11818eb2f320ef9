/*
 * Keeps another assembly's per-character map and vehicle records tied to the local player, and
 * clears its static state between sessions. Prepare resolves methods and static fields, checks
 * their types, and stores one action per reset in a list. It then hooks record loads, flush,
 * character save, game shutdown, the ZDOMan constructor and a logout postfix. pinPlayer and
 * vehiclePlayer remember which player the loaded records belong to: a load for a different player
 * first forgets the old records, and flushing runs only for the owning player. Reset runs the
 * stored actions after a committed shutdown or when a ZDOMan is constructed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenneVio
{
    internal static class BetterMapSessionPatch
    {
        internal const string Owner = "RenneVio.Map.Session";
        /// <summary>
        /// Reads Game's private m_shuttingDown flag so AfterShutdown resets only when it is set.
        /// </summary>
        private static readonly AccessTools.FieldRef<Game, bool> shuttingDown =
            AccessTools.FieldRefAccess<Game, bool>("m_shuttingDown");
        /// <summary>
        /// Filled only in Prepare and replayed by Reset in insertion order.
        /// </summary>
        private static readonly List<Action> resets = new List<Action>();
        private static MethodInfo logout;
        private static MethodInfo flush;
        private static MethodInfo forgetPins;
        private static MethodInfo forgetVehicles;
        private static BetterMapHooks hooks;
        private static Player pinPlayer;
        private static Player vehiclePlayer;
        private static bool pending;
        private static bool enabled;

        internal static void Prepare(Assembly assembly)
        {
            if (pending || enabled) return;
            BetterMapAccess api = BetterMapAccess.Prepare(assembly, "Map.Session", false);
            if (api == null) return;
            // Emptied first, so a Prepare that threw partway through earlier does not leave
            // duplicate actions.
            resets.Clear();
            flush = api.Method("Pins.PinRecord", "Flush", typeof(void));
            forgetPins = api.Method("Pins.PinRecord", "Forget", typeof(void));
            forgetVehicles = api.Method("Vehicles.VehicleMemory", "Forget", typeof(void));
            // clear is declared inside the loop body, so each lambda captures its own method.
            foreach (string name in new[] { "Vehicles.VehicleTracker", "Creatures.CreatureTracker" })
            {
                MethodInfo clear = api.Method(name, "Clear", typeof(void));
                resets.Add(() => clear.Invoke(null, null));
            }
            MethodInfo rpc = api.Method("Vehicles.VehicleRpc", "Reset", typeof(void));
            resets.Add(() => rpc.Invoke(null, null));
            resets.Add(() => forgetPins.Invoke(null, null));
            resets.Add(() => forgetVehicles.Invoke(null, null));
            // Set and Clear check each field now and throw if its type changed, which aborts
            // Prepare before pending is set. The fields themselves are only written later, when
            // Reset runs.
            Clear(api, "Vehicles.VehicleTracker", "_gone");
            Set(api, "Vehicles.VehicleTracker", "_named", false);
            Clear(api, "Creatures.CreatureTracker", "_leaving", "_characters");
            Set(api, "Creatures.CreatureTracker", "_nextRefresh", 0f);
            Clear(api, "Vehicles.VehicleIndex", "_records", "_pending", "_found", "_matched");
            Set(api, "Vehicles.VehicleIndex", "_kindIndex", 0);
            Set(api, "Vehicles.VehicleIndex", "_sectorIndex", 0);
            Set(api, "Vehicles.VehicleIndex", "_scanning", false);
            Set(api, "Vehicles.VehicleIndex", "_scannedAt", float.NegativeInfinity);
            Clear(api, "Pins.AutoPins", "_holds");
            Set(api, "Pins.AutoPins", "_nextSweep", 0f);
            Set(api, "Pins.AutoPins", "_proxyHash", 0);
            foreach (string name in new[] { "_byPrefab", "_byLocation", "_byComponent", "_componentTypes" })
                Set(api, "Pins.AutoPins", name, null);
            Set(api, "Pins.PinNames", "_categories", null);
            Set(api, "Pins.PortalPins", "_prefabs", null);
            Set(api, "Pins.PortalPins", "_typeFound", false);
            Set(api, "Pins.PortalPins", "_type", Minimap.PinType.Icon4);
            Set(api, "Vehicles.VehicleKinds", "_all", null);
            Set(api, "Vehicles.VehicleKinds", "_byHash", null);
            Clear(api, "Pins.PinLegend", "_types", "_categories");
            // These are the backing fields of auto-properties; writing them directly restores the
            // default creature and vehicle pin types.
            Set(api, "Pins.PinLegend", "<CreatureType>k__BackingField", Minimap.PinType.Icon3);
            Set(api, "Pins.PinLegend", "<VehicleType>k__BackingField", Minimap.PinType.Icon0);
            foreach (string name in new[] { "_builtInto", "_panel", "_extras", "_area" })
                Set(api, "Pins.PinLegend", name, null);
            Set(api, "Pins.PinFilters", "_restoredOnto", null);
            Set(api, "Creatures.CreatureStars", "_gaveUp", false);
            MethodInfo deaths = api.Method("Map.DeathMarkers", "Invalidate", typeof(void));
            resets.Add(() => deaths.Invoke(null, null));
            foreach (string name in new[] { "Large", "Small" })
            {
                // Each zoom field holds an object with a bool Ready field. The reset reads that
                // object when it runs, not now, and sets its Ready to false.
                FieldInfo zoom = api.Field("Map.MapZoom", name);
                FieldInfo ready = BetterMapAccess.RequiredField(
                    zoom.FieldType, "Ready", false, typeof(bool));
                resets.Add(() => ready.SetValue(zoom.GetValue(null), false));
            }
            Set(api, "Map.MapZoom", "_input", false);
            logout = api.Method("Vehicles.VehiclePatches", "Game_Logout_Postfix", typeof(void));
            hooks = new BetterMapHooks(Owner);
            // While enabled, the prefix returns false, so that logout postfix body never runs.
            Add(logout, nameof(LogoutRequest), HarmonyPatchType.Prefix);
            Add(api.Method("Pins.PinRecord", "Load", typeof(void)), nameof(BeforePinLoad), HarmonyPatchType.Prefix);
            Add(api.Method("Vehicles.VehicleMemory", "Load", typeof(void)), nameof(BeforeVehicleLoad), HarmonyPatchType.Prefix);
            Add(flush, nameof(CanFlush), HarmonyPatchType.Prefix);
            Add(Guard.Method(typeof(PlayerProfile), "SavePlayerData", typeof(void), typeof(Player)),
                nameof(BeforeSave), HarmonyPatchType.Prefix);
            Add(Guard.Method(typeof(Game), "Shutdown", typeof(void), typeof(bool)),
                nameof(AfterShutdown), HarmonyPatchType.Postfix);
            // A missing ZDOMan(int) constructor throws and aborts Prepare.
            Add(AccessTools.Constructor(typeof(ZDOMan), new[] { typeof(int) }, false)
                    ?? throw new MissingMethodException("ZDOMan", ".ctor"), nameof(BeforeSession),
                HarmonyPatchType.Prefix);
            pending = true;
        }

        private static void Add(MethodBase target, string name, HarmonyPatchType kind)
        {
            hooks.Add(target, typeof(BetterMapSessionPatch), name, kind);
        }

        /// <summary>
        /// Requires an exact type match unless value is null. Passing 0 for the float _nextRefresh
        /// would throw, because 0 boxes as int, which is why 0f is used. The boxed value is
        /// captured once and written on every reset.
        /// </summary>
        private static void Set(BetterMapAccess api, string type, string name, object value)
        {
            FieldInfo field = api.Field(type, name);
            if (value != null && field.FieldType != value.GetType())
                throw new NotSupportedException(type + "." + name + " changed.");
            resets.Add(() => field.SetValue(null, value));
        }

        /// <summary>
        /// Accepts only fields whose type implements IDictionary or IList. At reset it clears the
        /// collection held in the field at that moment rather than replacing it.
        /// </summary>
        private static void Clear(BetterMapAccess api, string type, params string[] names)
        {
            foreach (string name in names)
            {
                FieldInfo field = api.Field(type, name);
                if (!typeof(IDictionary).IsAssignableFrom(field.FieldType) &&
                    !typeof(IList).IsAssignableFrom(field.FieldType))
                    throw new NotSupportedException(type + "." + name + " is no longer a collection.");
                resets.Add(() =>
                {
                    object value = field.GetValue(null);
                    if (value is IDictionary dictionary) dictionary.Clear();
                    else ((IList)value).Clear();
                });
            }
        }

        /// <summary>
        /// enabled depends on the vendor check of the Game.Logout postfix as well as on the hooks
        /// completing.
        /// </summary>
        internal static void Verify()
        {
            if (!pending) return;
            pending = false;
            enabled = hooks.Complete(
                "Map.Session",
                BetterMapHooks.Vendor(
                    Guard.Method(typeof(Game), "Logout", typeof(void), typeof(bool), typeof(bool)),
                    logout,
                    HarmonyPatchType.Postfix),
                "character records flush before save; transient map and vehicle state reset on committed " +
                "shutdown and new session.");
        }

        private static bool LogoutRequest() => !enabled;

        /// <summary>
        /// Forgets the stored pin records only when the local player differs from the one they were
        /// loaded for; later loads for the same player keep them.
        /// </summary>
        private static void BeforePinLoad()
        {
            if (!enabled || Player.m_localPlayer == null || pinPlayer == Player.m_localPlayer) return;
            forgetPins.Invoke(null, null);
            pinPlayer = Player.m_localPlayer;
        }

        private static void BeforeVehicleLoad()
        {
            // Same ownership rule as BeforePinLoad, tracked separately for vehicle records.
            if (!enabled || Player.m_localPlayer == null || vehiclePlayer == Player.m_localPlayer) return;
            forgetVehicles.Invoke(null, null);
            vehiclePlayer = Player.m_localPlayer;
        }

        /// <summary>
        /// The flush proceeds only when pinPlayer equals the current local player, including when
        /// both are null. As a prefix, returning false skips it.
        /// </summary>
        private static bool CanFlush() => !enabled || pinPlayer == Player.m_localPlayer;

        private static void BeforeSave(Player player)
        {
            // Flushes only for the player whose records are loaded and who is also the local
            // player.
            if (!enabled || player != pinPlayer || player != Player.m_localPlayer) return;
            try { flush.Invoke(null, null); }
            catch (Exception failure)
            {
                CompatibilityInstaller.Error(
                    "Map.Session: discovery records not flushed before the character save. " +
                    BetterMapAccess.Cause(failure));
            }
        }

        private static void AfterShutdown(Game __instance)
        {
            // A Shutdown call that leaves m_shuttingDown unset keeps the state intact.
            if (enabled && shuttingDown(__instance)) Reset();
        }

        private static void BeforeSession()
        {
            // As a prefix on the ZDOMan constructor, this runs before the constructor body.
            if (enabled) Reset();
        }

        private static void Reset()
        {
            // An exception from one action propagates, so the later actions, the persistence reset
            // and the owner fields are skipped.
            foreach (Action reset in resets) reset();
            BetterMapPersistencePatch.ResetSession();
            // With the owners cleared, the next load forgets records again, and CanFlush refuses
            // any local player until a load sets pinPlayer.
            vehiclePlayer = null;
            pinPlayer = null;
        }
    }
}
