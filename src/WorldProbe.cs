/*
 * Builds a read-only text report of what this peer holds at one world position: ground and
 * heightmap heights, stored versus applied terrain edits, Harmony patches on terrain methods,
 * settings of two plugins looked up by GUID, spawn system ownership, player-base areas and nearby
 * creatures. Capture runs each section through Part, so an exception in one section becomes an
 * "unavailable" line and the later sections still run. The ground section's result is shared with
 * the base protection section through a captured local, so it must run first. Several private game
 * fields are read by reflection through AccessTools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace RenneVio;

/// Gathers a factual state report at a requested position. It neither changes the world
/// nor makes a compatibility decision; callers choose how to present the lines.
internal static class WorldProbe
{
    /// <summary>
    /// The 1 m threshold stated here matches the `ground.Value - 1f` test in Creatures; change both
    /// together.
    /// </summary>
    internal const string Legend =
        "What this peer holds at the position the report was requested from. The client and "
      + "server reports each carry this block for the same point, so compare them line by "
      + "line. `ground` is the terrain collider that creatures and spawn checks use. "
      + "`generated` is the height before any edit, `stored` is the saved terrain edit and "
      + "`applied` is how much of it this peer's terrain shows. `LIMITED` marks a peer that "
      + "applies less than it stores, which happens when its terrain height limit is lower "
      + "than the one used to make the edit. `owner` is `self`, `server`, `none` or a peer "
      + "ID. A creature line ends with `BELOW GROUND` when the creature is more than 1 m "
      + "under this peer's terrain.";

    /// <summary>
    /// Areas are kept when the distance from the point to the area's centre is at most this, not
    /// the distance to its edge.
    /// </summary>
    private const float AreaRange = 150f;
    private const float CreatureRange = 64f;
    /// <summary>
    /// Limits on detailed lines; the summary counts still include every match within range.
    /// </summary>
    private const int AreaLimit = 30;
    private const int CreatureLimit = 25;
    /// <summary>
    /// Plugin GUIDs looked up in Chainloader.PluginInfos; an unloaded plugin is reported as absent.
    /// </summary>
    private const string HeightsGuid = "digitalroot.mods.heightmapunlimitedjvl";
    private const string BenchGuid = "Azumatt.AzuWorkbenchTweaks";

    /// <summary>
    /// Returns the sections in a fixed order. When `looked` is not None, that creature is listed
    /// and marked even when it is beyond CreatureRange.
    /// </summary>
    internal static string[] Capture(Vector3 point, ZDOID looked)
    {
        var lines = new List<string>();
        Part(lines, "position", () =>
            lines.Add("position: " + Text(point) + "; zone " + Zone(point)
                + "; water level " + (ZoneSystem.instance == null
                    ? "unknown" : Number(ZoneSystem.instance.m_waterLevel))));
        // Stays null if the ground section throws or finds no collider, and Areas then skips its
        // at-ground checks.
        float? ground = null;
        Part(lines, "ground", () =>
        {
            ground = Ground(point);
            lines.Add("ground: " + (ground == null
                ? "no terrain collider here. This peer has not loaded the zone." : Number(ground.Value)));
        });
        Part(lines, "terrain", () => Terrain(lines, point));
        Part(lines, "terrain hooks", () => lines.Add("terrain hooks: " + Hooks()));
        Part(lines, "height limit mod", () =>
            lines.Add("height limit mod: " + Mod(HeightsGuid, key => key.EndsWith(" Height", StringComparison.Ordinal))));
        Part(lines, "spawn system", () => lines.Add("spawn system: " + Spawner(point)));
        Part(lines, "workbench mod", () => lines.Add("workbench mod: "
            + Mod(BenchGuid, key => key.StartsWith("WorkBenchRange", StringComparison.Ordinal))));
        Part(lines, "base protection", () => Areas(lines, point, ground));
        Part(lines, "creatures", () => Creatures(lines, point, looked));
        return lines.ToArray();
    }

    /// <summary>
    /// Any lines a section added before throwing are kept, so partial output can come before its
    /// "unavailable" line. Only the first line of the exception message is kept.
    /// </summary>
    private static void Part(ICollection<string> lines, string name, Action capture)
    {
        try { capture(); }
        catch (Exception exception)
        {
            lines.Add(name + ": unavailable (" + exception.GetType().Name + ": "
                + exception.Message.Split('\n')[0] + ")");
        }
    }

    /// <summary>
    /// Null when there is no ZoneSystem or GetGroundHeight reports no hit.
    /// </summary>
    private static float? Ground(Vector3 point) =>
        ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float height)
            ? height : null;

    private static void Terrain(ICollection<string> lines, Vector3 point)
    {
        var heightmap = Heightmap.FindHeightmap(point);
        if (heightmap == null) { lines.Add("heightmap: none loaded here"); return; }
        // Reads a private field; a null build value is handled by the `?.` on the next line.
        var build = (HeightmapBuilder.HMBuildData)AccessTools.Field(typeof(Heightmap), "m_buildData").GetValue(heightmap);
        List<float> generated = build?.m_baseHeights;
        // Vertices per side. If m_width were 64, the grid would be 65 × 65 = 4225, the length
        // every delta array must match.
        int size = heightmap.m_width + 1;
        if (generated == null || generated.Count != size * size)
        {
            lines.Add("heightmap: loaded, but its generated heights are not ready");
            return;
        }
        heightmap.WorldToVertex(point, out int x, out int y);
        if (x < 0 || y < 0 || x >= size || y >= size) { lines.Add("heightmap: position is outside the loaded heightmap"); return; }
        // Row-major index; with size 65, x = 3 and y = 2 give 2 × 65 + 3 = 133.
        int index = y * size + x;
        // Heightmap heights are local, so the transform's y is added to report world heights.
        float offset = heightmap.transform.position.y;
        // The current vertex height minus the generated base height is the edit this peer actually
        // shows.
        float applied = heightmap.GetHeight(x, y) - generated[index];
        var description = "heightmap: nearest vertex " + Number(heightmap.GetHeight(x, y) + offset)
            + "; generated " + Number(generated[index] + offset) + "; applied " + Signed(applied);
        var compiler = TerrainComp.FindTerrainCompiler(point);
        var level = compiler == null ? null : (float[])AccessTools.Field(typeof(TerrainComp), "m_levelDelta").GetValue(compiler);
        var smooth = compiler == null ? null : (float[])AccessTools.Field(typeof(TerrainComp), "m_smoothDelta").GetValue(compiler);
        // Delta arrays of any other length are treated as not loaded, so index lookups never go
        // out of range.
        if (level == null || smooth == null || level.Length != size * size || smooth.Length != size * size)
        {
            lines.Add(description);
            lines.Add("terrain edits: " + (compiler == null
                ? "none stored for this zone on this peer" : "stored, but not loaded yet"));
            return;
        }
        // The stored edit is the level and smooth deltas added together.
        float stored = level[index] + smooth[index];
        lines.Add(description + "; stored " + Signed(stored) + " (level " + Signed(level[index])
            + ", smooth " + Signed(smooth[index]) + "); " + Verdict(stored, applied));
        // low and high start at the float extremes and are printed only when at least one vertex
        // is edited.
        int edited = 0, limited = 0;
        float low = float.MaxValue, high = float.MinValue;
        for (int vertex = 0; vertex < level.Length; vertex++)
        {
            float value = level[vertex] + smooth[vertex];
            if (value == 0f) continue;
            edited++; low = Math.Min(low, value); high = Math.Max(high, value);
            // vertex % size and vertex / size undo the row-major index to recover x and y.
            float heightmapValue = heightmap.GetHeight(vertex % size, vertex / size) - generated[vertex];
            if (Limited(value, heightmapValue)) limited++;
        }
        var zdo = (ZNetView)AccessTools.Field(typeof(TerrainComp), "m_nview").GetValue(compiler);
        lines.Add("terrain edits in this zone: owner " + Owner(zdo) + "; "
            + AccessTools.Field(typeof(TerrainComp), "m_operations").GetValue(compiler)
            + " operations; " + edited + " edited vertices"
            + (edited == 0 ? "" : ", stored from " + Signed(low) + " to " + Signed(high)
                + "; " + limited + " LIMITED"));
    }

    /// <summary>
    /// True when the stored magnitude exceeds the applied one by more than 0.1 m and the two do not
    /// have opposite signs. Stored +8 with applied +5 gives 3 &gt; 0.1 and 40 ≥ 0, so limited;
    /// stored +2 with applied −2 is not.
    /// </summary>
    private static bool Limited(float stored, float applied) =>
        Math.Abs(stored) - Math.Abs(applied) > 0.1f && stored * applied >= 0f;

    /// <summary>
    /// Checks run in order: limited, then any gap over 0.1 m, then a zero stored value. Stored 0
    /// with applied 0.05 reads "not edited".
    /// </summary>
    private static string Verdict(float stored, float applied) =>
        Limited(stored, applied)
            ? "LIMITED: this peer stores " + Signed(stored) + " and applies " + Signed(applied)
            : Math.Abs(stored - applied) > 0.1f ? "applied differs from stored"
            : stored == 0f ? "not edited" : "applied in full";

    private static readonly string[] TerrainMethods = { "LevelTerrain", "RaiseTerrain", "ApplyToHeightmap" };

    /// <summary>
    /// Each name is looked up only among methods declared directly on TerrainComp.
    /// </summary>
    private static string Hooks() => string.Join("; ", TerrainMethods.Select(name =>
    {
        var method = AccessTools.DeclaredMethod(typeof(TerrainComp), name);
        if (method == null) return name + " not found";
        Patches patches = Harmony.GetPatchInfo(method);
        // A null patch info means the method is unpatched. Patch owners are listed by kind:
        // transpilers, prefixes, postfixes, then finalizers.
        List<string> owners = patches == null ? new List<string>() : patches.Transpilers
            .Select(patch => "transpiler " + patch.owner)
            .Concat(patches.Prefixes.Select(patch => "prefix " + patch.owner))
            .Concat(patches.Postfixes.Select(patch => "postfix " + patch.owner))
            .Concat(patches.Finalizers.Select(patch => "finalizer " + patch.owner)).ToList();
        return name + " " + (owners.Count == 0 ? "none" : string.Join(", ", owners));
    }));

    /// <summary>
    /// Lists the plugin's version and the config entries whose key passes `wanted`, formatting
    /// values in the invariant culture.
    /// </summary>
    private static string Mod(string guid, Func<string, bool> wanted)
    {
        if (!Chainloader.PluginInfos.TryGetValue(guid, out var info)) return guid + " absent";
        var config = info.Instance == null ? null : info.Instance.Config;
        var values = config == null ? "settings unavailable" : string.Join("; ", config.Keys
            .Where(key => wanted(key.Key))
            .Select(key => key.Key + " = " + Convert.ToString(config[key].BoxedValue, System.Globalization.CultureInfo.InvariantCulture)));
        return guid + " " + info.Metadata.Version + "; " + (values.Length == 0 ? "no matching settings" : values);
    }

    private static string Spawner(Vector3 point)
    {
        // Reads the static list of loaded spawn systems. Only the first one found in the point's
        // zone is reported.
        var instances = (List<SpawnSystem>)AccessTools.Field(typeof(SpawnSystem), "m_instances").GetValue(null);
        var zone = ZoneSystem.GetZone(point);
        var spawner = instances.FirstOrDefault(candidate =>
            candidate != null && ZoneSystem.GetZone(candidate.transform.position) == zone);
        return spawner == null
            ? "none loaded for this zone (" + instances.Count + " loaded on this peer)"
            : "owner " + Owner((ZNetView)AccessTools.Field(typeof(SpawnSystem), "m_nview").GetValue(spawner));
    }

    private static void Areas(ICollection<string> lines, Vector3 point, float? ground)
    {
        // The point dropped or lifted onto the terrain, so coverage is also tested at the ground
        // surface.
        var onGround = ground == null ? point : new Vector3(point.x, ground.Value, point.z);
        lines.Add("base protection at position: " + Protector(point)
            + (ground == null ? "" : "; at ground: " + Protector(onGround)));
        // Keeps only areas flagged PlayerBase that have a Collider, measures from the point to
        // each shape's centre, and sorts nearest first.
        var relevant = EffectArea.GetAllAreas()
            .Where(area => area != null && (area.m_type & EffectArea.Type.PlayerBase) != 0)
            .Select(area => new { Area = area, Collider = area.GetComponent<Collider>() })
            .Where(entry => entry.Collider != null)
            .Select(entry => new { entry.Area, entry.Collider, Shape = Shape(entry.Collider) })
            .Select(entry => new { entry.Area, entry.Collider, entry.Shape.Center, entry.Shape.Radius,
                Distance = Vector3.Distance(entry.Shape.Center, point) })
            .Where(entry => entry.Distance <= AreaRange)
            .OrderBy(entry => entry.Distance).ToArray();
        // Summary entries group by prefab name and radius, most frequent first, such as "name r=10
        // x3".
        lines.Add("base areas within " + Number(AreaRange) + " m: " + relevant.Length
            + (relevant.Length == 0 ? "" : " (" + string.Join(", ", relevant
                .GroupBy(entry => Name(entry.Area) + " r=" + Number(entry.Radius))
                .OrderByDescending(group => group.Count()).Select(group => group.Key + " x" + group.Count())) + ")"));
        foreach (var entry in relevant.Take(AreaLimit))
        {
            var view = entry.Area.GetComponentInParent<ZNetView>();
            var station = entry.Area.GetComponentInParent<CraftingStation>();
            lines.Add("  " + Name(entry.Area) + " id=" + Id(view) + " owner=" + Owner(view)
                + " centre=" + Text(entry.Center) + " radius=" + Number(entry.Radius)
                + (entry.Collider is SphereCollider sphere ? " collider_radius=" + Number(sphere.radius) : " collider=" + entry.Collider.GetType().Name)
                + (station == null ? "" : " build_range=" + Number(station.m_rangeBuild))
                + (entry.Collider.enabled ? "" : " DISABLED")
                + " distance=" + Number(entry.Distance)
                + " covers_position=" + YesNo(entry.Distance <= entry.Radius)
                + (ground == null ? "" : " covers_ground=" + YesNo(Vector3.Distance(entry.Center, onGround) <= entry.Radius)));
        }
        if (relevant.Length > AreaLimit)
            lines.Add("  (" + (relevant.Length - AreaLimit) + " farther areas not listed)");
    }

    private static string Protector(Vector3 point)
    {
        // Uses the game's own area test with no extra radius.
        var area = EffectArea.IsPointInsideArea(point, EffectArea.Type.PlayerBase, 0f);
        return area == null ? "no" : "yes, " + Name(area)
            + " id=" + Id(area.GetComponentInParent<ZNetView>());
    }

    /// <summary>
    /// For a sphere, the radius is scaled by the largest absolute axis scale: radius 10 with scale
    /// (1, 2, 0.5) gives 20. Other colliders use the bounds centre and the x half-extent.
    /// </summary>
    private static (Vector3 Center, float Radius) Shape(Collider collider)
    {
        if (collider is not SphereCollider sphere)
            return (collider.bounds.center, collider.bounds.extents.x);
        var scale = sphere.transform.lossyScale;
        return (sphere.transform.TransformPoint(sphere.center),
            sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
    }

    /// <summary>
    /// Uses the nearest parent ZNetView's object name, falling back to the component's own object.
    /// </summary>
    private static string Name(Component part)
    {
        var view = part.GetComponentInParent<ZNetView>();
        return Utils.GetPrefabName((view != null ? view.gameObject : part.gameObject).name);
    }

    private static void Creatures(ICollection<string> lines, Vector3 point, ZDOID looked)
    {
        // Players are excluded; the looked-at creature passes the filter at any distance.
        var relevant = Character.GetAllCharacters().Where(creature => creature != null && !creature.IsPlayer())
            .Select(creature => new { Creature = creature, Distance = Vector3.Distance(creature.transform.position, point) })
            .Where(entry => entry.Distance <= CreatureRange
                || (!looked.IsNone() && entry.Creature.GetZDOID() == looked))
            .OrderBy(entry => entry.Distance).ToArray();
        // This count covers only creatures within range, so a distant looked-at creature is not
        // counted.
        lines.Add("creatures within " + Number(CreatureRange) + " m: "
            + relevant.Count(entry => entry.Distance <= CreatureRange)
            + (looked.IsNone() ? "" : "; `*` marks the one the player looked at"));
        bool shown = false;
        // Shows the nearest CreatureLimit entries plus the looked-at creature, wherever it sorts.
        foreach (var entry in relevant.Where((entry, index) => index < CreatureLimit || entry.Creature.GetZDOID() == looked))
        {
            var creature = entry.Creature;
            var position = creature.transform.position;
            float? ground = Ground(position);
            bool marked = !looked.IsNone() && creature.GetZDOID() == looked;
            // Records whether the looked-at creature was listed; if not, it is reported from its
            // ZDO below.
            shown |= marked;
            lines.Add((marked ? "* " : "  ") + Utils.GetPrefabName(creature.gameObject.name)
                + " id=" + creature.GetZDOID()
                + " owner=" + Owner(creature.GetOwner())
                + " tamed=" + YesNo(creature.IsTamed())
                + " position=" + Text(position)
                + " ground=" + (ground == null ? "none" : Number(ground.Value))
                + " liquid=" + Number(creature.GetLiquidLevel())
                + " swimming=" + YesNo(creature.IsSwimming())
                + " distance=" + Number(entry.Distance)
                + (ground == null || position.y >= ground.Value - 1f ? ""
                    : " BELOW GROUND by " + Number(ground.Value - position.y) + " m"));
        }
        // The looked-at creature is listed wherever it sorts, so it is not counted here.
        int unlisted = relevant.Skip(CreatureLimit).Count(entry => entry.Creature.GetZDOID() != looked);
        if (unlisted > 0)
            lines.Add("  (" + unlisted + " farther creatures not listed)");
        if (looked.IsNone() || shown) return;
        // Reached only when the looked-at creature is not among the loaded characters.
        var zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(looked);
        lines.Add("* looked-at creature id=" + looked + ": " + (zdo == null
            ? "unknown to this peer"
            : "known but not instantiated on this peer; owner=" + Owner(zdo.GetOwner())
                + " position=" + Text(zdo.GetPosition())));
    }

    private static string Id(ZNetView view) =>
        view == null || view.GetZDO() == null ? "none" : view.GetZDO().m_uid.ToString();

    private static string Owner(ZNetView view) =>
        view == null || view.GetZDO() == null ? "no network object" : Owner(view.GetZDO().GetOwner());

    /// <summary>
    /// Owner ID 0 means none and this peer's session ID means self. A client can name only the
    /// server; a server adds the connected player's name or "(not connected)".
    /// </summary>
    private static string Owner(long owner)
    {
        if (owner == 0) return "none";
        if (ZDOMan.instance != null && owner == ZDOMan.GetSessionID()) return "self";
        var net = ZNet.instance;
        if (net == null) return owner.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (!net.IsServer())
            return (net.GetServerPeer()?.m_uid ?? 0L) == owner
                ? "server" : owner.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var peer = net.GetPeer(owner);
        return owner.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + (peer == null ? " (not connected)" : " (" + peer.m_playerName + ")");
    }

    private static string Zone(Vector3 point) { var zone = ZoneSystem.GetZone(point); return "(" + zone.x + ", " + zone.y + ")"; }
    private static string YesNo(bool value) => value ? "yes" : "no";
    /// <summary>
    /// Up to two decimals in the invariant culture: 3.456 gives "3.46" and 2 gives "2".
    /// </summary>
    private static string Number(float value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Always shows a sign on non-zero values, such as "+1.5" and "-0.25". A value that rounds to
    /// zero, such as 0.001, prints as "0".
    /// </summary>
    private static string Signed(float value) => value.ToString("+0.##;-0.##;0", System.Globalization.CultureInfo.InvariantCulture);
    private static string Text(Vector3 value) => "(" + Number(value.x) + ", " + Number(value.y) + ", " + Number(value.z) + ")";
}
