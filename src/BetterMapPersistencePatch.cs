/*
 * Keeps a category identity for map pins through local saves, loads and shared cartography imports
 * by hooking Minimap and vendor pin methods with Harmony. Prepare resolves the reflected members
 * and queues the hooks, and Verify completes them and sets the enabled flag that every hook checks
 * first. Saving appends an identity trailer to the native map bytes. On load, BeginLoad reads and
 * translates that trailer and EndLoad matches the newly created pins to its rows, storing each
 * identity in a weak table keyed by pin. Placement and removal hooks track automatic pins through
 * thread-static depth counters, and Tick, which also runs in place of the vendor Restore, repairs
 * pin types and icons and resolves legacy pins once the player and network exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace RenneVio
{
    internal static class BetterMapPersistencePatch
    {
        /// <summary>
        /// Owner id handed to BetterMapHooks, so every hook below is registered under this one
        /// name.
        /// </summary>
        internal const string Owner = "RenneVio.Map.Persistence";
        private static BetterMapAccess api = null;
        private static BetterMapHooks hooks;
        /// <summary>
        /// pending is set only after Prepare has queued every hook, and Verify clears it. enabled
        /// is set only by Verify, so every hook returns early until verification succeeds.
        /// </summary>
        private static bool pending, enabled;
        internal static bool Enabled { get { return enabled; } }
        private static MethodInfo vendorRestore = null;
        /// <summary>
        /// Per-pin data. Category -1 means no category is known. OriginalType keeps the type read
        /// from save data or at creation for later legacy lookups. ResolvedMap is the Minimap the
        /// pin was last repaired for. LegacyRecords holds the last records string a legacy lookup
        /// was tried with.
        /// </summary>
        private sealed class PinIdentity
        {
            internal int Category, OriginalType;
            internal bool Automatic, Legacy, PendingDiscovery;
            internal Minimap ResolvedMap;
            internal string LegacyRecords;
        }
        /// <summary>
        /// Created by BeginLoad for each load call and passed to EndLoad and FinishLoad through
        /// Harmony's __state. Depth is the loading counter before this call, and Existing is the
        /// set of pins that existed before it, so Classify sees only the pins the load created.
        /// </summary>
        private sealed class LoadState
        {
            internal int Depth;
            internal bool Finished, Shared;
            internal BetterMapMapData Data;
            internal HashSet<Minimap.PinData> Existing = new HashSet<Minimap.PinData>();
        }
        private static FieldInfo ruleCategory = null;
        private static MethodInfo recordHas, recordAdd;
        private static Action<Minimap, Minimap.PinData> destroyMarker;
        private static Action<Minimap> refreshFilters;
        /// <summary>
        /// Because the table is weak, an entry stays only as long as its pin object does, and
        /// removed pins drop out without cleanup.
        /// </summary>
        private static ConditionalWeakTable<Minimap.PinData, PinIdentity> identities
            = new ConditionalWeakTable<Minimap.PinData, PinIdentity>();
        /// <summary>
        /// Cache from a pin label to the categories 0 to 9 that can produce it, built lazily.
        /// namesMap is the Minimap instance the cache was built for.
        /// </summary>
        private static Minimap namesMap;
        private static Dictionary<string, HashSet<int>> names
            = new Dictionary<string, HashSet<int>>();
        /// <summary>
        /// loading counts nested map loads and removing counts nested position-based RemovePin
        /// calls. placing holds the category of the automatic placement in progress and is null
        /// outside one. Each thread has its own copy of all three.
        /// </summary>
        [ThreadStatic] private static int loading, removing;
        [ThreadStatic] private static int? placing;

        /// <summary>
        /// Swaps in a fresh identity table and clears the name cache and the settle snapshot, so
        /// nothing from a previous session carries over. The thread-static counters are reset only
        /// for the calling thread.
        /// </summary>
        internal static void ResetSession()
        {
            identities = new ConditionalWeakTable<Minimap.PinData, PinIdentity>();
            namesMap = null; names.Clear(); loading = removing = 0; placing = null;
            // With settledMap null the next Tick never matches the snapshot, so it always does a
            // full pass.
            unsettled = false;
            settledMap = null; settledPlayer = null; settledRecords = null;
        }
        internal static void Prepare(Assembly assembly)
        {
            // Repeated calls do nothing once hooks are queued or enabled.
            if (pending || enabled) return;
            BetterMapAccess access = BetterMapAccess.Prepare(assembly, "Map.Persistence", true);
            // A null access leaves everything unpatched, and enabled stays false.
            if (access == null) return;
            api = access; hooks = new BetterMapHooks(Owner);
            // The returned fields are not kept. These calls only resolve both settings before any
            // hook is queued.
            api.SettingField<bool>("autoPinPortals");
            api.SettingField<float>("autoPinMergeDistance");
            ruleCategory = BetterMapAccess.RequiredField(api.Rule, "Category", false, api.Category);
            recordHas = api.Method("Pins.PinRecord", "Has", typeof(bool),
                api.Category, typeof(Vector3), typeof(float));
            recordAdd = api.Method("Pins.PinRecord", "Add", typeof(void), api.Category, typeof(Vector3));
            destroyMarker = (Action<Minimap, Minimap.PinData>)Delegate.CreateDelegate(
                typeof(Action<Minimap, Minimap.PinData>),
                Guard.Method(typeof(Minimap), "DestroyPinMarker", typeof(void), typeof(Minimap.PinData)));
            refreshFilters = (Action<Minimap>)Delegate.CreateDelegate(typeof(Action<Minimap>),
                api.Method("Pins.PinFilters", "Refresh", typeof(void), typeof(Minimap)));
            // Save runs last among postfixes, so the trailer goes after any other postfix has
            // changed the result. GetMapData takes no arguments and GetSharedMapData takes a
            // byte[].
            foreach (string name in new[] { "GetMapData", "GetSharedMapData" })
                Add(Guard.Method(typeof(Minimap), name, typeof(byte[]),
                    name == "GetMapData" ? Type.EmptyTypes : new[] { typeof(byte[]) }),
                    "Save", HarmonyPatchType.Postfix, Priority.Last);
            // Each load method gets three hooks. The prefix runs first so it translates the input
            // before other prefixes see it. The postfix runs last so it classifies pins after
            // other postfixes. The finalizer restores the loading depth even when the original
            // throws.
            foreach (string name in new[] { "SetMapData", "AddSharedMapData" })
            {
                MethodInfo method = Guard.Method(typeof(Minimap), name,
                    name == "SetMapData" ? typeof(void) : typeof(bool), typeof(byte[]));
                Add(method, "BeginLoad", HarmonyPatchType.Prefix, Priority.First);
                Add(method, "EndLoad", HarmonyPatchType.Postfix, Priority.Last);
                Add(method, "FinishLoad", HarmonyPatchType.Finalizer, 400);
            }
            // AddPin is chosen by its seven parameters. If the return type or the first six
            // parameter types differ, Prepare throws before any AddPin hook is queued, and pending
            // stays false.
            MethodInfo addPin = typeof(Minimap).GetMethods().Single(m =>
                m.Name == "AddPin" && m.GetParameters().Length == 7);
            if (addPin.ReturnType != typeof(Minimap.PinData) ||
                !addPin.GetParameters().Take(6).Select(p => p.ParameterType)
                    .SequenceEqual(new[] { typeof(Vector3), typeof(Minimap.PinType),
                        typeof(string), typeof(bool), typeof(bool), typeof(long) }))
                throw new NotSupportedException("Minimap.AddPin signature changed.");
            Add(addPin, "BeforeAdd", HarmonyPatchType.Prefix, 400);
            Add(addPin, "AfterAdd", HarmonyPatchType.Postfix, 400);
            // The position-based RemovePin raises the removing depth for its whole call. The
            // PinData overload's prefix records automatic pins only while that depth is above
            // zero.
            MethodInfo remove = Guard.Method(typeof(Minimap), "RemovePin", typeof(bool),
                typeof(Vector3), typeof(float));
            Add(remove, "BeginRemoval", HarmonyPatchType.Prefix, 400);
            Add(remove, "EndRemoval", HarmonyPatchType.Finalizer, 400);
            Add(Guard.Method(typeof(Minimap), "RemovePin", typeof(void), typeof(Minimap.PinData)),
                "BeforeRemoval", HarmonyPatchType.Prefix, 400);
            // The prefix skips the vendor's filter store while a load is in progress, so
            // visibility changes made as pins are added during a load are not stored.
            Add(api.Method("Pins.PinFilters", "Store", typeof(void), typeof(Minimap)),
                "StoreFilter", HarmonyPatchType.Prefix, 400);
            // Both placement methods get a prefix that runs last and a finalizer that restores the
            // outer placing value.
            foreach (MethodInfo method in new[] {
                api.Method("Pins.AutoPins", "Place", typeof(void), api.Rule, typeof(ZNetView), typeof(Vector3)),
                api.Method("Pins.AutoPins", "Portal", typeof(void), typeof(ZDO), typeof(Vector3), typeof(float), typeof(float)) })
            {
                Add(method, "BeginPlacement", HarmonyPatchType.Prefix, Priority.Last);
                Add(method, "EndPlacement", HarmonyPatchType.Finalizer, 400);
            }
            // The prefix returns false when enabled, so Tick replaces the vendor Restore.
            vendorRestore = api.Method("Pins.AutoPins", "Restore", typeof(void), Type.EmptyTypes);
            Add(vendorRestore, "Restore", HarmonyPatchType.Prefix, 400);
            pending = true;
        }
        private static void Add(MethodBase target, string name, HarmonyPatchType kind,
            int priority = Priority.Normal)
        { hooks.Add(target, typeof(BetterMapPersistencePatch), name, kind, priority); }
        internal static void Verify()
        {
            // Clears pending first, so a failed Complete is not retried.
            if (!pending) return; pending = false;
            MethodInfo original = api.Method("Map.MapPatches", "Minimap_SetMapData_Postfix",
                typeof(void), Type.EmptyTypes);
            // enabled takes whatever Complete returns, given the vendor's own SetMapData postfix
            // and a summary of the feature.
            enabled = hooks.Complete("Map.Persistence",
                BetterMapHooks.Vendor(Guard.Method(typeof(Minimap), "SetMapData",
                    typeof(void), typeof(byte[])), original, HarmonyPatchType.Postfix),
                "versioned category identity survives local saves and cartography imports; hidden filters and ambiguous legacy pins retained.");
        }
        /// <summary>
        /// Builds one identity for each saved pin, in the order BetterMapAccess.Pins yields them,
        /// and appends the list as a trailer. __result is replaced only after Append returns, so a
        /// failure leaves the native bytes unchanged.
        /// </summary>
        private static void Save(Minimap __instance, MethodBase __originalMethod, ref byte[] __result)
        {
            if (!enabled) return;
            try
            {
                bool shared = __originalMethod.Name == "GetSharedMapData";
                List<BetterMapMapData.Identity> identities = new List<BetterMapMapData.Identity>();
                foreach (Minimap.PinData pin in BetterMapAccess.Pins(__instance))
                {
                    // Pins that are not saved are left out, and shared exports also leave out
                    // death pins.
                    if (!pin.m_save || (shared && pin.m_type == Minimap.PinType.Death)) continue;
                    identities.Add(IdentityOf(pin));
                }
                __result = BetterMapMapData.Append(__result, identities.ToArray());
            }
            catch (Exception exception)
            {
                CompatibilityInstaller.Error("Map.Persistence: category trailer not written; native map data retained. " + BetterMapAccess.Cause(exception));
            }
        }
        /// <summary>
        /// A pin with a stored identity keeps its category and its automatic and legacy flags. Any
        /// other pin gets the category the API maps for its type and is marked not automatic.
        /// </summary>
        private static BetterMapMapData.Identity IdentityOf(Minimap.PinData pin)
        {
            PinIdentity value;
            return identities.TryGetValue(pin, out value)
                ? new BetterMapMapData.Identity(value.Category, value.Automatic, value.Legacy)
                : new BetterMapMapData.Identity(api.CategoryFor(pin.m_type), false);
        }
        /// <summary>
        /// Takes a snapshot of the existing pins, raises the load depth, parses the bytes, resolves
        /// legacy rows, then replaces the argument with translated bytes so the native loader sees
        /// allocated types. If parsing fails, only a warning is logged, __0 is unchanged and
        /// state.Data stays null.
        /// </summary>
        private static void BeginLoad(Minimap __instance, MethodBase __originalMethod,
            ref byte[] __0, out LoadState __state)
        {
            __state = null;
            if (!enabled) return;
            LoadState state = new LoadState { Depth = loading, Shared = __originalMethod.Name == "AddSharedMapData" };
            foreach (Minimap.PinData pin in BetterMapAccess.Pins(__instance)) state.Existing.Add(pin);
            __state = state;
            // The counter is raised before the try, so FinishLoad's reset to Depth balances it
            // even when reading fails. BeforeAdd relies on loading being above zero during the
            // original.
            loading++;
            try
            {
                byte[] input = __0;
                BetterMapMapData data = Read(input, state.Shared);
                foreach (BetterMapMapData.Row row in data.Rows)
                    if (row.Identity.Legacy || (!data.HasMetadata && LegacyType(row.Type)))
                    {
                        int legacy;
                        row.Identity = TryLegacy(row.Name, row.Position, row.Type, out legacy)
                            ? new BetterMapMapData.Identity(legacy, false)
                            : new BetterMapMapData.Identity(-1, false, true);
                    }
                byte[] translated = data.Translate(api.AllocatedTypeFor);
                state.Data = data;
                // The argument is swapped only after translation has fully succeeded.
                __0 = translated;
            }
            catch (Exception exception) { CompatibilityInstaller.Warning("Map.Persistence: map data not read; no category translation. " + BetterMapAccess.Cause(exception)); }
        }
        /// <summary>
        /// Tries a strict parse first. If the trailer or the data is rejected with either of these
        /// two exception types, it parses again with the third argument set to true. Any other
        /// exception reaches BeginLoad's catch.
        /// </summary>
        private static BetterMapMapData Read(byte[] bytes, bool shared)
        {
            try { return new BetterMapMapData(bytes, shared, false); }
            catch (Exception exception) when (exception is InvalidDataException || exception is NotSupportedException)
            {
                CompatibilityInstaller.Warning("Map.Persistence: pin metadata or native data rejected; reading without the trailer. " + BetterMapAccess.Cause(exception));
                return new BetterMapMapData(bytes, shared, true);
            }
        }
        /// <summary>
        /// Sets unsettled before classifying, so the next Tick does a full pass even if classifying
        /// throws.
        /// </summary>
        private static void EndLoad(Minimap __instance, LoadState __state)
        {
            if (__state == null) return;
            unsettled = true;
            try { Classify(__instance, __state); refreshFilters(__instance); }
            catch (Exception exception) { CompatibilityInstaller.Error("Map.Persistence: loaded pins not fully classified. " + BetterMapAccess.Cause(exception)); }
        }
        /// <summary>
        /// created holds the pins missing from the snapshot, in enumeration order. With no parsed
        /// data, each new pin gets category -1 and is marked legacy if its type is a legacy type.
        /// </summary>
        private static void Classify(Minimap map, LoadState state)
        {
            List<Minimap.PinData> created = new List<Minimap.PinData>();
            foreach (Minimap.PinData pin in BetterMapAccess.Pins(map))
                if (!state.Existing.Contains(pin)) created.Add(pin);
            BetterMapMapData data = state.Data;
            if (data == null)
            {
                foreach (Minimap.PinData pin in created)
                    SetIdentity(pin, -1, false, (int)pin.m_type, LegacyType((int)pin.m_type));
                return;
            }

            // The length of the visibility array is passed to each Matches call.
            int slots = BetterMapAccess.Visible(map).Length;
            string[] authors = created.Select(pin => pin.m_author.ToString()).ToArray();
            // Pairing by index is used only for local loads where the counts are equal and every
            // row matches the pin at the same index. With three rows and three pins, one mismatch
            // sends all three pins to the position lookup.
            bool order = !state.Shared && created.Count == data.Rows.Count;
            for (int i = 0; order && i < created.Count; ++i)
                order = data.Rows[i].Matches(created[i], authors[i], slots);
            // Stays null when pairing by index holds. Otherwise it groups rows by exact position
            // for Find.
            Dictionary<Vector3, List<BetterMapMapData.Row>> rows = null;
            if (!order)
            {
                rows = new Dictionary<Vector3, List<BetterMapMapData.Row>>();
                foreach (BetterMapMapData.Row row in data.Rows)
                {
                    List<BetterMapMapData.Row> matches;
                    if (!rows.TryGetValue(row.Position, out matches))
                        rows[row.Position] = matches = new List<BetterMapMapData.Row>();
                    matches.Add(row);
                }
            }

            for (int i = 0; i < created.Count; ++i)
            {
                Minimap.PinData pin = created[i];
                BetterMapMapData.Row row = rows == null ? data.Rows[i]
                    : Find(rows, pin, authors[i], slots, state.Shared);
                // A pin with no matching row gets category -1 and is not marked automatic or
                // legacy.
                if (row == null) SetIdentity(pin, -1, false, (int)pin.m_type, false);
                else
                {
                    PinIdentity value = SetIdentity(pin, row.Identity.Category,
                        row.Identity.Automatic, row.Type, row.Identity.Legacy);
                    // An automatic row whose pin has owner 0 is queued, and RestoreDiscovery
                    // records its position once the player and network exist.
                    value.PendingDiscovery = row.Identity.Automatic && pin.m_ownerID == 0L;
                    RestoreDiscovery(pin, value); Repair(map, pin, value);
                }
            }
        }
        /// <summary>
        /// Looks only at rows at exactly the pin's position that also pass Matches. Shared data
        /// takes the first match. Local data returns a match only if every matching row agrees on
        /// category, automatic and legacy. Two matching rows with categories 3 and 5 return null,
        /// so that pin gets category -1.
        /// </summary>
        private static BetterMapMapData.Row Find(Dictionary<Vector3,
            List<BetterMapMapData.Row>> rows, Minimap.PinData pin, string author,
            int slots, bool shared)
        {
            List<BetterMapMapData.Row> matches;
            if (!rows.TryGetValue(pin.m_pos, out matches)) return null;
            BetterMapMapData.Row found = null;
            foreach (BetterMapMapData.Row row in matches)
            {
                if (!row.Matches(pin, author, slots)) continue;
                if (shared) return row;
                if (found == null) found = row;
                else if (found.Identity.Category != row.Identity.Category ||
                    found.Identity.Automatic != row.Identity.Automatic ||
                    found.Identity.Legacy != row.Identity.Legacy) return null;
            }
            return found;
        }
        /// <summary>
        /// Runs as a finalizer, so the depth is restored even when the original throws. Finished
        /// stops a second reset for the same state.
        /// </summary>
        private static void FinishLoad(LoadState __state)
        {
            if (__state == null || __state.Finished) return;
            __state.Finished = true; loading = __state.Depth;
        }
        /// <summary>
        /// A type outside the visibility array uses the Icon3 slot. __state is true only during a
        /// load, when that slot is hidden before AddPin runs.
        /// </summary>
        private static void BeforeAdd(Minimap __instance, Minimap.PinType type, out bool __state)
        {
            bool[] visible = BetterMapAccess.Visible(__instance);
            int index = (int)type < 0 || (int)type >= visible.Length ? (int)Minimap.PinType.Icon3 : (int)type;
            __state = enabled && loading > 0 && !visible[index];
        }
        private static void AfterAdd(Minimap __instance, Minimap.PinData __result, bool __state)
        {
            if (!enabled || __result == null) return;
            if (__state)
            {
                // Assigning false here restores the hidden state for this type, at the same slot
                // BeforeAdd read: a type outside the visibility array uses the Icon3 slot.
                bool[] visible = BetterMapAccess.Visible(__instance);
                int type = (int)__result.m_type;
                visible[type < 0 || type >= visible.Length ? (int)Minimap.PinType.Icon3 : type] = false;
                BetterMapAccess.Redraw(__instance);
            }
            // Outside loads, a new saved pin gets an identity. During an automatic placement it
            // takes the placing category and is marked automatic. Otherwise it takes the category
            // the API maps for its type. A negative category stores nothing.
            if (loading == 0 && __result.m_save)
            {
                int category = placing ?? api.CategoryFor(__result.m_type);
                if (category >= 0)
                {
                    SetIdentity(__result, category, placing != null, (int)__result.m_type, false);
                    unsettled = true;
                }
            }
        }
        private static bool StoreFilter() { return !enabled || loading == 0; }
        /// <summary>
        /// Saves the outer placing value for EndPlacement and sets placing before any check, so
        /// AfterAdd sees the category even when the original runs. Portals use category 10, and
        /// rules use their Category field. It returns false, skipping the vendor method, when an
        /// automatic pin of that category is already near the position.
        /// </summary>
        private static bool BeginPlacement(MethodBase __originalMethod, object[] __args,
            out int? __state)
        {
            __state = placing;
            if (!enabled) return true;
            bool portal = __originalMethod.Name == "Portal";
            int category = portal ? 10 : Convert.ToInt32(ruleCategory.GetValue(__args[0]));
            placing = category;
            Minimap map = Minimap.instance; if (map == null) return true;
            Vector3 position; float within;
            if (portal)
            {
                ZDO zdo = __args[0] as ZDO;
                if (zdo == null || !api.Setting("autoPinPortals")) return true;
                position = zdo.GetPosition();
                // Compares the squared distance between the ZDO position and the second argument
                // with the third argument. Above it, the original runs with no merge check.
                // Otherwise the fourth argument becomes the merge radius.
                if ((position - (Vector3)__args[1]).sqrMagnitude > (float)__args[2]) return true;
                within = (float)__args[3];
            }
            else
            {
                position = (Vector3)__args[2];
                within = api.Number("autoPinMergeDistance");
            }
            Minimap.PinData pin = Pinned(map, category, position, within);
            if (pin == null) return true;
            // An unowned existing pin also gets its position recorded before the placement is
            // skipped.
            if (pin.m_ownerID == 0L) Record(category, pin.m_pos);
            return false;
        }
        private static void EndPlacement(int? __state) { placing = __state; }
        /// <summary>
        /// Compares only x and z, and the edge counts as inside. Radius 5 gives a limit of 25, so a
        /// pin at dx 3 and dz 4 qualifies. An owner-0 pin is returned at once. Otherwise the last
        /// matching owned pin is returned.
        /// </summary>
        private static Minimap.PinData Pinned(Minimap map, int category, Vector3 position,
            float within)
        {
            Minimap.PinData discovered = null; float limit = within * within;
            foreach (Minimap.PinData pin in BetterMapAccess.Pins(map))
            {
                float dx = pin.m_pos.x - position.x, dz = pin.m_pos.z - position.z;
                PinIdentity value;
                if (dx * dx + dz * dz <= limit && identities.TryGetValue(pin, out value)
                    && value.Automatic && value.Category == category)
                {
                    if (pin.m_ownerID == 0L) return pin;
                    discovered = pin;
                }
            }
            return discovered;
        }
        /// <summary>
        /// __state is null when the feature is disabled, so EndRemoval leaves the counter alone.
        /// </summary>
        private static void BeginRemoval(out int? __state)
        {
            __state = enabled ? removing : (int?)null;
            if (enabled) removing++;
        }
        private static void EndRemoval(int? __state) { if (__state != null) removing = __state.Value; }
        /// <summary>
        /// Records the position only inside a position-based removal, and only for a pin with an
        /// automatic identity and a category of 0 or more.
        /// </summary>
        private static void BeforeRemoval(Minimap.PinData pin)
        {
            PinIdentity value;
            if (!enabled || removing == 0 || pin == null || !identities.TryGetValue(pin, out value) || !value.Automatic || value.Category < 0) return;
            Record(value.Category, pin.m_pos);
        }
        /// <summary>
        /// ConditionalWeakTable.Add throws on an existing key, so any old entry is removed first.
        /// The new value is returned so callers can set further fields.
        /// </summary>
        private static PinIdentity SetIdentity(Minimap.PinData pin, int category, bool automatic, int original, bool legacy)
        {
            PinIdentity value = new PinIdentity { Category = category, Automatic = automatic, OriginalType = original, Legacy = legacy };
            identities.Remove(pin); identities.Add(pin, value); return value;
        }
        /// <summary>
        /// True only for automatic pins with the category BeginPlacement gives portals.
        /// </summary>
        internal static bool AutomaticPortal(Minimap.PinData pin)
        {
            PinIdentity value;
            return enabled && identities.TryGetValue(pin, out value) && value.Automatic && value.Category == 10;
        }
        /// <summary>
        /// When enabled, this always skips the original, even if Tick throws. When disabled, the
        /// vendor Restore runs.
        /// </summary>
        private static bool Restore()
        {
            if (!enabled) return true;
            try { Tick(); }
            catch (Exception exception) { CompatibilityInstaller.Error("Map.Persistence: pin restoration failed during the map load. " + BetterMapAccess.Cause(exception)); }
            return false;
        }
        /// <summary>
        /// Returns early while nothing has changed: not unsettled, and the same map, player and
        /// records string. The records are compared by reference, so a new string with equal text
        /// still causes a full pass.
        /// </summary>
        internal static void Tick()
        {
            Minimap map = Minimap.instance; Player player = Player.m_localPlayer;
            if (!enabled || map == null || player == null || ZNetScene.instance == null || ZNet.instance == null) return;
            string records; player.m_customData.TryGetValue("BetterMap.pinned", out records);
            if (!unsettled && map == settledMap && player == settledPlayer && (object)records == settledRecords) return;
            unsettled = false; settledMap = map; settledPlayer = player; settledRecords = records;
            foreach (Minimap.PinData pin in BetterMapAccess.Pins(map))
            {
                PinIdentity value;
                if (!identities.TryGetValue(pin, out value)) continue;
                // A legacy pin with no category is retried only when the records differ from the
                // last attempt. LegacyRecords is updated before the lookup, so a failed lookup is
                // not repeated with the same records.
                if (value.Legacy && value.Category < 0 && records != null && records != value.LegacyRecords) { value.LegacyRecords = records; int category; if (TryLegacy(pin.m_name, pin.m_pos, value.OriginalType, out category)) { value.Category = category; value.Legacy = false; } }
                RestoreDiscovery(pin, value);
                Repair(map, pin, value);
                // Stays unsettled while a discovery is pending or a non-portal pin with a category
                // is not yet resolved for this map, so the next Tick scans again.
                unsettled |= value.PendingDiscovery || value.Category >= 0 && value.Category != 10 && !ReferenceEquals(value.ResolvedMap, map);
            }
        }
        /// <summary>
        /// Records at most once per queued pin, and only once the player and network exist.
        /// </summary>
        private static void RestoreDiscovery(Minimap.PinData pin, PinIdentity value)
        {
            if (!value.PendingDiscovery || Player.m_localPlayer == null || ZNet.instance == null) return;
            Record(value.Category, pin.m_pos); value.PendingDiscovery = false;
        }
        /// <summary>
        /// Converts the number to the vendor's category enum and adds the position only when Has
        /// finds no record within 0.1, so repeated calls do not duplicate it.
        /// </summary>
        internal static void Record(int category, Vector3 position)
        {
            if (!enabled) return;
            object id = Enum.ToObject(api.Category, category);
            if (!(bool)recordHas.Invoke(null, new object[] { id, position, 0.1f }))
                recordAdd.Invoke(null, new object[] { id, position });
        }
        /// <summary>
        /// Skips pins with no category, portal pins, and pins already resolved for this map.
        /// ResolvedMap is set only when an icon exists or the category is 9, so other pins are
        /// retried on later Ticks. The map is redrawn only when the type or icon actually changes.
        /// </summary>
        private static void Repair(Minimap map, Minimap.PinData pin, PinIdentity value)
        {
            if (value.Category < 0 || value.Category == 10 || ReferenceEquals(value.ResolvedMap, map)) return;
            Minimap.PinType? allocated = api.AllocatedTypeFor(value.Category);
            if (allocated == null) return;
            Minimap.PinType type = allocated.Value; Sprite icon = api.IconFor(value.Category);
            if (icon != null || value.Category == 9) value.ResolvedMap = map;
            if (pin.m_type == type && (icon == null || pin.m_icon == icon)) return;
            pin.m_type = type;
            if (icon != null) { pin.m_icon = icon; if (pin.m_iconElement != null) pin.m_iconElement.sprite = icon; }
            BetterMapAccess.Redraw(map);
        }
        /// <summary>
        /// Returns early when the label is already set. Otherwise it destroys the old marker and
        /// builds fresh name data from the renamed pin before redrawing.
        /// </summary>
        internal static void Rename(Minimap map, Minimap.PinData pin, string label)
        {
            if (pin.m_name == label) return;
            destroyMarker(map, pin); pin.m_name = label;
            pin.m_NamePinData = new Minimap.PinNameData(pin);
            BetterMapAccess.Redraw(map);
        }
        /// <summary>
        /// Succeeds only when the label maps to exactly one candidate category, and this world's
        /// records for categories 0 to 9 within 0.1 in x and z give exactly that one category. For
        /// example, candidates {4} and the record uid;4;10.0;20.0 against a pin at x 10.05 and z 20
        /// give 0.0025, which is within 0.01, so the result is 4.
        /// </summary>
        private static bool TryLegacy(string label, Vector3 position, int originalType, out int category)
        {
            category = -1;
            if (!LegacyType(originalType) || Player.m_localPlayer == null || ZNet.instance == null || ZNetScene.instance == null) return false;
            BuildNames();
            HashSet<int> candidates;
            if (!names.TryGetValue(label, out candidates) || candidates.Count != 1) return false;
            string records;
            if (!Player.m_localPlayer.m_customData.TryGetValue("BetterMap.pinned", out records)) return false;
            long uid = ZNet.instance.GetWorldUID();
            HashSet<int> matches = new HashSet<int>();
            foreach (string record in records.Split('|'))
            {
                string[] part = record.Split(';');
                long recordWorld;
                int recordCategory;
                float x, z;
                if (part.Length == 4 && long.TryParse(part[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out recordWorld) && recordWorld == uid && int.TryParse(part[1], out recordCategory) && recordCategory >= 0 && recordCategory <= 9 && float.TryParse(part[2], NumberStyles.Float, CultureInfo.InvariantCulture, out x) && float.TryParse(part[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                {
                    float dx = x - position.x, dz = z - position.z;
                    if (dx * dx + dz * dz <= .01f) matches.Add(recordCategory);
                }
            }
            // Several records with different categories at the same spot, or a record category the
            // label cannot produce, leave the pin unresolved.
            if (matches.Count != 1 || !candidates.Contains(matches.Single())) return false;
            category = matches.Single(); return true;
        }
        /// <summary>
        /// Types 18 and above, and Icon3, are treated as legacy types.
        /// </summary>
        private static bool LegacyType(int type) { return type >= 18 || type == (int)Minimap.PinType.Icon3; }
        /// <summary>
        /// Null or empty names are skipped. A name reached from several categories collects them
        /// all, which TryLegacy then treats as ambiguous.
        /// </summary>
        private static void AddName(string name, int category)
        {
            if (string.IsNullOrEmpty(name)) return;
            HashSet<int> values;
            if (!names.TryGetValue(name, out values)) names[name] = values = new HashSet<int>();
            values.Add(category);
        }
        /// <summary>
        /// Rebuilt only when Minimap.instance changes, using ordinal string matching. Each rule
        /// with a category from 0 to 9 adds its NameToken and a derived name for each prefab name.
        /// Location rules derive with a null prefab, and other rules only when ZNetScene finds the
        /// prefab.
        /// </summary>
        private static void BuildNames()
        {
            if (namesMap == Minimap.instance) return;
            namesMap = Minimap.instance; names = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
            IEnumerable rules = (IEnumerable)api.Field("Pins.PinRules", "All").GetValue(null);
            FieldInfo prefabs = BetterMapAccess.RequiredField(api.Rule, "Prefabs", false, typeof(string[]));
            FieldInfo token = BetterMapAccess.RequiredField(api.Rule, "NameToken", false, typeof(string));
            FieldInfo location = BetterMapAccess.RequiredField(api.Rule, "IsLocation", false, typeof(bool));
            MethodInfo derive = api.Method("Pins.PinNames", "For", typeof(string), api.Rule,
                typeof(GameObject));
            foreach (object rule in rules)
            {
                int category = Convert.ToInt32(ruleCategory.GetValue(rule));
                if (category < 0 || category > 9) continue;
                AddName((string)token.GetValue(rule), category);
                string[] values = (string[])prefabs.GetValue(rule);
                if (values != null)
                    foreach (string value in values)
                    {
                        GameObject prefab = (bool)location.GetValue(rule)
                            ? null : ZNetScene.instance.GetPrefab(value);
                        if (prefab != null || (bool)location.GetValue(rule))
                            AddName((string)derive.Invoke(null, new object[] { rule, prefab }), category);
                    }
            }
        }
        /// <summary>
        /// unsettled forces the next Tick to do a full pass. The three settled fields hold the map,
        /// player and records string seen by the last full pass.
        /// </summary>
        private static bool unsettled;
        private static Minimap settledMap;
        private static Player settledPlayer;
        private static string settledRecords;
    }
}
