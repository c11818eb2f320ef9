/*
 * Covers the terrain, grass, rendering and structure patches by pointing their reflected members
 * at small local types, then calling their private helpers and transpiler methods directly.
 * FarLandsTerrainPatch decodes zone height records under configured limits and tags cache keys
 * with those limits. HearthTerrainPatch encodes repairs and replays them into a voxel density
 * grid, and queues fills when terrain is levelled or raised over a cut. Other tests check grass
 * waiting on finished colliders, copying of a material baseline, suspension of instanced
 * renderers, and several IL rewrites that either match an exact instruction shape or leave the
 * body as it was. Most of this state is static, so Dispose clears it after every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static System.Reflection.Emit.OpCodes;

namespace RenneVio.Tests;

/// <summary>The terrain, grass and rendering groups' rules behind the guard.</summary>
public class TerrainTests : IDisposable
{
    /// <summary>
    /// xUnit disposes the test class after each test, so the static flags, depth, pending action
    /// and global singletons set by one test never leak into the next.
    /// </summary>
    public void Dispose()
    {
        foreach ((Type group, string flag) in new[] { (typeof(FarLandsTerrainPatch), "enabled"), (typeof(HearthTerrainPatch), "enabled"),
            (typeof(HearthTerrainPatch), "replayEnabled"), (typeof(FarLandsRenderingPatch), "enabled"), (typeof(SteadyFrameStructurePatch), "enabled") })
            Private.Set(group, flag, false);
        Private.Set(typeof(HearthTerrainPatch), "depth", 0);
        Private.Set(typeof(HearthTerrainPatch), "action", null);
        Heightmap.s_heightmaps.Clear();
        ClutterSystem.instance = null;
        Player.m_localPlayer = null;
    }

    public class ZoneEdit
    {
        public float[] Delta;
    }

    /// <summary>A FarLands zone record: six header ints, then (flag, base, offset) per height.</summary>
    private static byte[] Zone(params (bool Set, float Base, float Offset)[] heights)
    {
        // The GZip stream wraps the memory stream; disposing the writer flushes and closes both
        // before ToArray, which still works on a closed MemoryStream.
        MemoryStream memory = new MemoryStream();
        using (BinaryWriter writer = new BinaryWriter(new GZipStream(memory, CompressionLevel.Fastest)))
        {
            // Six header ints with the values 0 to 5, then the height count, which the decoder
            // compares with the existing delta array.
            for (int i = 0; i < 6; i++) writer.Write(i);
            writer.Write(heights.Length);
            foreach ((bool set, float value, float offset) in heights)
            {
                writer.Write(set);
                // Unset entries carry only their flag, so the stream has no base or offset for
                // them.
                if (set) { writer.Write(value); writer.Write(offset); }
            }
        }
        return memory.ToArray();
    }

    private static void Limits(float below, float above)
    {
        Type farLands = typeof(FarLandsTerrainPatch);
        // The patch reads both limits through delegates; below is used as a depth limit and above
        // as a height limit.
        Private.Set(farLands, "minDistance", (Func<float>)(() => below));
        Private.Set(farLands, "maxOffset", (Func<float>)(() => above));
        Private.Set(farLands, "enabled", true);
    }

    [Fact]
    public void DecodedOffsetsFollowTheEffectiveHeightLimits()
    {
        Type farLands = typeof(FarLandsTerrainPatch);
        Private.Set(farLands, "delta", AccessTools.FieldRefAccess<object, float[]>(typeof(ZoneEdit).GetField("Delta")));
        // rebuild wraps the decoded values in a new ZoneEdit, so the result can be read back from
        // the same argument slot.
        Private.Set(farLands, "rebuild", (Func<object, float[], object>)((_, values) => new ZoneEdit { Delta = values }));
        Limits(20f, 30f);
        object[] decoded = { Zone((true, 20f, 5f), (true, -10f, -15f), (false, 0f, 0f), (true, float.NaN, 1f), (true, 30f, 8f)), new ZoneEdit { Delta = new float[] { 8f, -8f, 3f, 4f, 8f } } };
        Private.Call(farLands, "Decoded", decoded);
        // Each set height becomes base + offset clamped to [-20, 30]: 20 + 5 = 25, -10 - 15 = -25
        // → -20, and 30 + 8 = 38 → 30. The unset entry and the NaN base keep their existing
        // values, 3 and 4.
        Assert.Equal(new[] { 25f, -20f, 3f, 4f, 30f }, ((ZoneEdit)decoded[1]).Delta);

        object[] mismatch = { Zone((true, 1f, 1f)), new ZoneEdit { Delta = new float[2] } };
        // One record against a delta array of two is refused, so no values are written.
        Assert.Throws<InvalidDataException>(() => Private.Call(farLands, "Decoded", mismatch));
    }

    [Fact]
    public void CacheKeysCarryTheLimitsOnceTheGroupIsApplied()
    {
        string Key() => (string)Private.Call(typeof(FarLandsTerrainPatch), "CacheIdentity", "world");
        // Until the group is enabled, the identity comes back unchanged.
        Assert.Equal("world", Key());
        Limits(8f, 8f);
        // Once limits are set, the key gets a "dnc-terrain2" tag with the depth as a negative
        // number and the height, so caches made under different limits stay apart.
        Assert.Equal("world|dnc-terrain2|-8|8", Key());
        Limits(20.5f, 30f);
        Assert.Equal("world|dnc-terrain2|-20.5|30", Key());
    }

    public class BuildingState
    {
        public string path, identity;
        public int seed;
        public long uid;
        public static BuildingState Instance;

        public static object Open(string path, string identity, object codec, int seed, long uid, string kind) => null;

        public object Buildings() => null;
    }

    [Fact]
    public void TheBuildingCacheKeyIsQualifiedOnlyInTheAuditedBody()
    {
        Type farLands = typeof(FarLandsTerrainPatch), state = typeof(BuildingState);
        foreach (string field in new[] { "path", "identity", "seed", "uid" }) Private.Set(farLands, field, state.GetField(field));
        Private.Set(farLands, "codec", state.GetField("Instance"));
        Private.Set(farLands, "openBuildings", state.GetMethod("Open"));
        // Builds the Open call's argument list, ending with the "buildings" string, in the exact
        // order RewriteBuildings expects.
        List<CodeInstruction> Body() => new List<CodeInstruction>
        {
            new CodeInstruction(Ldarg_0), new CodeInstruction(Ldfld, state.GetField("path")), new CodeInstruction(Ldarg_0), new CodeInstruction(Ldfld, state.GetField("identity")),
            new CodeInstruction(Ldsfld, state.GetField("Instance")), new CodeInstruction(Ldarg_0), new CodeInstruction(Ldfld, state.GetField("seed")),
            new CodeInstruction(Ldarg_0), new CodeInstruction(Ldfld, state.GetField("uid")), new CodeInstruction(Ldstr, "buildings"),
            new CodeInstruction(Call, state.GetMethod("Open")), new CodeInstruction(Ret),
        };
        List<CodeInstruction> Rewrite(List<CodeInstruction> body) =>
            ((IEnumerable<CodeInstruction>)Private.Call(farLands, "RewriteBuildings", body, state.GetMethod("Buildings"))).ToList();
        List<CodeInstruction> rewritten = Rewrite(Body());
        // The inserted CacheIdentity call sits at index 4, right after the identity load, so Open
        // receives the limit-tagged identity.
        Assert.Equal("CacheIdentity", ((MethodInfo)rewritten[4].operand).Name);
        Assert.True((bool)Private.Get(farLands, "rewritten"));
        List<CodeInstruction> changed = Body();
        // Changing the kind string to "forests" breaks the match: all 12 instructions come back
        // and the rewritten flag is cleared.
        changed[9].operand = "forests";
        Assert.Equal(12, Rewrite(changed).Count);
        Assert.False((bool)Private.Get(farLands, "rewritten"));
    }

    /// <summary>A digging mod voxel zone: 5 x 20 x 5 cells from the origin, columns 1 to 3 owned.</summary>
    public class VoxelZone
    {
        public float[] Density;
        public Vector3 Origin;
        public float HorizontalSpacing = 1f;
        public int NX = 5, NY = 20, NZ = 5, _ownedMaximumX = 3, _ownedMaximumZ = 3;
        public float Height = 15.1f;

        /// <summary>
        /// Integer division makes i / 25 the layer y, so each layer's density is 15.1 - y clamped
        /// to [-8, 8]: for example 5.1 at y = 10 and -3.9 at y = 19.
        /// </summary>
        public void EnsureDensity() => Density ??= Enumerable.Range(0, NX * NY * NZ).Select(i => Mathf.Clamp(Height - i / (NX * NZ), -8f, 8f)).ToArray();

        /// <summary>
        /// Stores x fastest, then z, then y, matching the index used in EnsureDensity.
        /// </summary>
        public float this[int x, int y, int z] { get => Density[(y * NZ + z) * NX + x]; set => Density[(y * NZ + z) * NX + x] = value; }
    }

    public class CarveOp
    {
        public int Id;
        public long Sequence;
        public byte Type;
        public Vector3 Point;
        public float Radius, FloorHeight;
    }

    private static VoxelZone zone;

    /// <summary>
    /// These three methods take the digging mod's zone lookup, sync and zone-fetch roles in Voxels;
    /// the sync always reports success and GetZone returns the shared zone.
    /// </summary>
    public static long ZoneKey(Vector3 point) => 1L;
    public static bool TryApplyData(TerrainComp comp, long key) => true;
    public static VoxelZone GetZone(Heightmap map) => zone;

    /// <summary>Points the digging mod's members at the zone and carve stand-ins above.</summary>
    private static VoxelZone Voxels()
    {
        Type hearth = typeof(HearthTerrainPatch), voxel = typeof(VoxelZone);
        Private.Set(hearth, "density", AccessTools.FieldRefAccess<object, float[]>(voxel.GetField("Density")));
        Private.Set(hearth, "origin", AccessTools.FieldRefAccess<object, Vector3>(voxel.GetField("Origin")));
        Private.Set(hearth, "spacing", AccessTools.FieldRefAccess<object, float>(voxel.GetField("HorizontalSpacing")));
        foreach ((string field, string name) in new[] { ("nx", "NX"), ("ny", "NY"), ("nz", "NZ"), ("ownedX", "_ownedMaximumX"), ("ownedZ", "_ownedMaximumZ") })
            Private.Set(hearth, field, AccessTools.FieldRefAccess<object, int>(voxel.GetField(name)));
        // Every column reports the zone's Height of 15.1, whatever its coordinates.
        Private.Set(hearth, "heightAt", (Func<object, int, int, float>)((z, _, _) => ((VoxelZone)z).Height));
        Private.Set(hearth, "ensureDensity", voxel.GetMethod("EnsureDensity"));
        Private.Set(hearth, "operationType", typeof(CarveOp));
        foreach ((string field, string name) in new[] { ("opId", "Id"), ("opSequence", "Sequence"), ("opType", "Type"), ("opPoint", "Point"), ("opRadius", "Radius"), ("floorHeight", "FloorHeight") })
            Private.Set(hearth, field, typeof(CarveOp).GetField(name));
        foreach (string method in new[] { "ZoneKey", "TryApplyData", "GetZone" })
            Private.Set(hearth, method == "ZoneKey" ? "zoneKey" : method == "GetZone" ? "getZone" : "sync", typeof(TerrainTests).GetMethod(method));
        zone = new VoxelZone();
        return zone;
    }

    [Fact]
    public void ASavedRepairReplaysAsAFillOfItsCut()
    {
        Type hearth = typeof(HearthTerrainPatch);
        VoxelZone voxels = Voxels();
        Vector3 point = new Vector3(2f, 14.6f, 2f);
        // A repair of -0.5 becomes a type-200 operation with radius 0.5, and its floor is the 10.3
        // passed in.
        CarveOp repair = (CarveOp)Private.Call(hearth, "Encode", point, 10.3f, -0.5f);
        Assert.Equal((200, 0.5f), (repair.Type, repair.Radius));
        // Runs RepairDensity over columns from..to in both x and z, with dryRun controlling
        // whether densities are written.
        bool Density(CarveOp op, bool dryRun, int from = 0, int to = 4) => (bool)Private.Call(hearth, "RepairDensity", voxels, op.Sequence, op.Point, op.FloorHeight, from, to, from, to, dryRun);

        // A zone with no density array reports no change and is not given one.
        Assert.False(Density(repair, false));
        Assert.Null(voxels.Density);
        voxels.EnsureDensity();
        // Carves column (2, 2) from layer 10 upward by setting it to -1.
        for (int y = 10; y < 20; y++) voxels[2, y, 2] = -1f;
        // A dry run reports that work is needed but leaves the densities alone.
        Assert.True(Density(repair, true));
        Assert.Equal(-1f, voxels[2, 11, 2]);
        Assert.True(Density(repair, false));
        // Layers 11 to 15 are filled to 14.6 - y (3.6 down to -0.4), which puts the surface back
        // at the point's 14.6. Layer 10, under the 10.3 floor, and layer 16, above the surface,
        // keep -1.
        Assert.Equal(new[] { -1f, 3.6f, 2.6f, 1.6f, 0.6f, -0.4f, -1f }, Enumerable.Range(10, 7).Select(y => (float)Math.Round(voxels[2, y, 2], 4)));
        // Replaying the same repair changes nothing, and a range of 3 to 4 does not include column
        // 2.
        Assert.False(Density(repair, false));
        Assert.False(Density(repair, false, 3, 4));

        object[] bounds = { voxels, repair.Sequence, point, 10.3f, 2, 2, 2, 2, 0, 0 };
        Assert.True((bool)Private.Call(hearth, "RepairBounds", bounds));
        // The floor of 10.3 and the surface of 14.6 give layers 11 to 15.
        Assert.Equal((11, 15), ((int)bounds[8], (int)bounds[9]));
        // Flipping bit 40 of the sequence makes it disagree with the encoded operation, so no
        // bounds are produced.
        bounds[1] = repair.Sequence ^ (1L << 40);
        Assert.False((bool)Private.Call(hearth, "RepairBounds", bounds));
        // x = 4 is past the owned maximum of 3, so nothing is filled.
        Assert.False(Density((CarveOp)Private.Call(hearth, "Encode", new Vector3(4f, 14.6f, 2f), 10.3f, -0.5f), false));
    }

    /// <summary>A terrain piece owned here over the zone, its vertex (2, 2) above a cut whose floor is at 10.3.</summary>
    private static TerrainComp CutTerrain()
    {
        VoxelZone voxels = Voxels();
        voxels.EnsureDensity();
        // Solid up to layer 9, 0.3 at layer 10 and -0.7 above: interpolating 0.3 / (0.3 + 0.7)
        // puts the surface at 10.3.
        for (int y = 0; y < 20; y++) voxels[2, y, 2] = y < 10 ? 1f : y == 10 ? 0.3f : -0.7f;
        GameObject piece = new GameObject();
        piece.transform.position = new Vector3(2f, 0f, 2f);
        Heightmap map = piece.AddComponent<Heightmap>();
        map.m_width = 4;
        map.SetHeight(2, 2, 15f);
        TerrainComp comp = piece.AddComponent<TerrainComp>();
        ZNetView view = piece.AddComponent<ZNetView>();
        // The ZDO is owned by the current session, so the piece counts as local and its edits are
        // queued.
        view.SetZDO(new ZDO { Owner = ZDOMan.GetSessionID() });
        Private.Set(comp, "m_hmap", map);
        Private.Set(comp, "m_nview", view);
        Private.Set(comp, "m_width", 4);
        Private.Set(typeof(HearthTerrainPatch), "enabled", true);
        // Begin opens the pending action whose Records the Queued helper reads.
        Private.Call(typeof(HearthTerrainPatch), "Begin");
        return comp;
    }

    private static List<CarveOp> Queued() =>
        ((List<object>)Private.Get(Private.Get(typeof(HearthTerrainPatch), "action"), "Records")).Cast<CarveOp>().ToList();

    [Fact]
    public void LevellingOverACutQueuesAFillUpToTheLevelledSurface()
    {
        TerrainComp comp = CutTerrain();
        // The returned delta of 2 is clamped to the limit of 1.
        float result = (float)Private.Call(typeof(HearthTerrainPatch), "LevelVertex", 2f, -8f, 1f, comp, new Vector3(2f, 14f, 2f), 2, 2);
        Assert.Equal(1f, result);
        CarveOp fill = Assert.Single(Queued());
        // The fill reaches up to 13 and keeps the cut's floor of 10.3.
        Assert.Equal((new Vector3(2f, 13f, 2f), 10.3f), (fill.Point, (float)Math.Round(fill.FloorHeight, 4)));
        // This second call, aimed at 10.2 just under the cut's floor, queues nothing more.
        Private.Call(typeof(HearthTerrainPatch), "LevelVertex", 0f, -8f, 1f, comp, new Vector3(2f, 10.2f, 2f), 2, 2);
        Assert.Single(Queued());
    }

    [Fact]
    public void APrecisionRaiseOverACutQueuesAFillOneStepAboveItsFloor()
    {
        TerrainComp comp = CutTerrain();
        // 2 * 5 + 2 is vertex (2, 2) in rows of five; the queued fill stops 0.5 above the 10.3
        // floor, at 10.8.
        HearthTerrainPatch.PrecisionRaise(comp, new Vector3(2f, 12f, 2f), 0.5f, 2 * 5 + 2, 15f);
        Assert.Equal(10.8f, (float)Math.Round(Assert.Single(Queued()).Point.y, 4));
        // The smooth at the same vertex queues a fill at 11.3.
        HearthTerrainPatch.PrecisionSmooth(comp, new Vector3(2f, 30f, 2f), 2 * 5 + 2, 15f);
        Assert.Equal(11.3f, (float)Math.Round(Queued()[1].Point.y, 4));
        // Vertex index 0 is not above the cut, so nothing is queued.
        HearthTerrainPatch.PrecisionRaise(comp, new Vector3(2f, 12f, 2f), 0.5f, 0, 15f);
        Assert.Equal(2, Queued().Count);
    }

    [Fact]
    public void GrassWaitsUntilEveryTerrainColliderInRangeIsFinished()
    {
        // The patch reads colliders' finished state from this dictionary; a heightmap missing from
        // it counts as unfinished.
        Dictionary<Heightmap, bool> finished = new Dictionary<Heightmap, bool>();
        Private.Set(typeof(VpoTerrainGrassPatch), "finished", finished);
        ClutterSystem.instance = new GameObject().AddComponent<ClutterSystem>();
        Heightmap near = new GameObject().AddComponent<Heightmap>(), far = new GameObject().AddComponent<Heightmap>();
        far.transform.position = new Vector3(500f, 0f, 0f);
        Heightmap.s_heightmaps.AddRange(new[] { near, far });
        bool Ready(bool vpo)
        {
            // The second slot is both input and result: it goes in as the caller's flag and comes
            // back as readiness.
            object[] arguments = { Vector3.zero, vpo };
            Private.Call(typeof(VpoTerrainGrassPatch), "WaitForGrassTerrain", arguments);
            return (bool)arguments[1];
        }
        // The near heightmap at the origin has no entry yet, so grass has to wait.
        Assert.False(Ready(true));
        finished[near] = false;
        Assert.False(Ready(true));
        finished[near] = true;
        // Once near is finished, grass is ready; far at x = 500 is out of range and never has to
        // finish.
        Assert.True(Ready(true));
        // A false flag passed in is not turned into true.
        Assert.False(Ready(false));
    }

    [Fact]
    public void MaterialCopiesInheritTheirSourceBaselineOnce()
    {
        Dictionary<Material, float> originals = new Dictionary<Material, float>();
        List<Material> fresh = new List<Material>();
        Private.Set(typeof(VpoMaterialsPatch), "originals", originals);
        Private.Set(typeof(VpoMaterialsPatch), "fresh", fresh);
        // Only source has a recorded baseline, 0.7; unknown has none.
        Material source = new Material((Material)null), copy = new Material(source), unknown = new Material(source);
        originals[source] = 0.7f;
        void Copy(Material from, Material to, bool made) => Private.Call(typeof(VpoMaterialsPatch), "CopyBaseline", from, to, made);
        Copy(source, copy, true);
        // A second copy from the same source adds no duplicate to fresh.
        Copy(source, copy, true);
        Copy(unknown, new Material(unknown), true);
        Copy(source, unknown, false);
        // Copies from a source without a baseline, copies with made false and copies onto the
        // source itself record nothing, so only source and copy have entries.
        Copy(source, source, true);
        Assert.Equal(0.7f, originals[copy]);
        Assert.Equal(new[] { copy }, fresh);
        Assert.Equal(2, originals.Count);
    }

    public struct QueuedZDO
    {
        public ZDO ZDO;
    }

    public static AccessTools.FieldRef<ZNetScene, List<ZDO>> Pending;
    public static List<QueuedZDO> QueuedNearObjects;

    /// <summary>StructureGuard.Collect's audited body: read the pending list, then walk it.</summary>
    private static MethodInfo Collect(bool extraRead) => Emitted.Method(typeof(void),
        new[] { typeof(ZNetScene), typeof(List<ZDO>), typeof(List<ZDO>.Enumerator), typeof(ZDO), typeof(Vector2s) }, (il, _) =>
    {
        // Emits enumeration of the pending list with a finally that disposes the enumerator, the
        // shape the structure rewrite checks for.
        Label loop = il.DefineLabel(), next = il.DefineLabel();
        il.Emit(Ldsfld, typeof(TerrainTests).GetField(nameof(Pending)));
        // Local 0 is the ZNetScene; invoking the field-ref delegate and dereferencing it yields
        // the pending list, which is stored in local 1.
        il.Emit(Ldloc_0);
        il.Emit(Callvirt, typeof(AccessTools.FieldRef<ZNetScene, List<ZDO>>).GetMethod("Invoke"));
        il.Emit(Ldind_Ref);
        il.Emit(Stloc_1);
        il.Emit(Ldloc_1);
        il.Emit(Callvirt, typeof(List<ZDO>).GetMethod("GetEnumerator"));
        il.Emit(Stloc_2);
        il.BeginExceptionBlock();
        il.Emit(Br, next);
        il.MarkLabel(loop);
        il.Emit(Ldloca_S, (byte)2);
        il.Emit(Call, typeof(List<ZDO>.Enumerator).GetMethod("get_Current"));
        il.Emit(Stloc_3);
        il.MarkLabel(next);
        il.Emit(Ldloca_S, (byte)2);
        il.Emit(Call, typeof(List<ZDO>.Enumerator).GetMethod("MoveNext"));
        il.Emit(Brtrue, loop);
        il.BeginFinallyBlock();
        il.Emit(Ldloca_S, (byte)2);
        il.Emit(Constrained, typeof(List<ZDO>.Enumerator));
        il.Emit(Callvirt, typeof(IDisposable).GetMethod("Dispose"));
        il.EndExceptionBlock();
        // The extra read of the list gives the body a shape that differs from the one the rewrite
        // expects.
        if (extraRead) { il.Emit(Ldloc_1); il.Emit(Pop); }
        il.Emit(Ldloc_1);
        il.Emit(Pop);
        il.Emit(Ret);
    });

    [Fact]
    public void TheStructureHoldReadsTheRenderersPendingQueue()
    {
        Type steady = typeof(SteadyFrameStructurePatch), queue = typeof(List<QueuedZDO>), enumerator = typeof(List<QueuedZDO>.Enumerator);
        Private.Set(steady, "pendingField", typeof(TerrainTests).GetField(nameof(Pending)));
        Private.Set(steady, "pendingReadMethod", typeof(AccessTools.FieldRef<ZNetScene, List<ZDO>>).GetMethod("Invoke"));
        Private.Set(steady, "queueField", typeof(TerrainTests).GetField(nameof(QueuedNearObjects)));
        Private.Set(steady, "zdoField", typeof(QueuedZDO).GetField("ZDO"));
        Private.Set(steady, "queueEnumeratorType", enumerator);
        Private.Set(steady, "queueGetEnumerator", queue.GetMethod("GetEnumerator"));
        Private.Set(steady, "queueCurrentGetter", enumerator.GetMethod("get_Current"));
        Private.Set(steady, "queueMoveNext", enumerator.GetMethod("MoveNext"));
        // Supplies the generator the rewrite uses to declare its new enumerator local.
        ILGenerator generator = new DynamicMethod("Locals", null, null).GetILGenerator();
        MethodInfo collect = Collect(false);

        List<CodeInstruction> rewritten = SteadyFrameStructurePatch.Rewrite(PatchProcessor.GetOriginalInstructions(collect), collect, generator).ToList();
        // The list read now loads the QueuedNearObjects field; the three instructions of the
        // field-ref read become Nop and the list is stored with Stloc.
        Assert.Same(typeof(TerrainTests).GetField(nameof(QueuedNearObjects)), rewritten[0].operand);
        Assert.Equal(new[] { Nop, Nop, Nop, Stloc }, rewritten.Skip(1).Take(4).Select(i => i.opcode));
        // Each queued entry's ZDO is read through the ZDO field, and the enumerator's Dispose is
        // constrained to the queue's enumerator type.
        Assert.Contains(rewritten, i => i.opcode == Ldfld && Equals(i.operand, typeof(QueuedZDO).GetField("ZDO")));
        Assert.Contains(rewritten, i => i.opcode == Constrained && Equals(i.operand, enumerator));
        Assert.DoesNotContain(rewritten, i => i.operand is MethodInfo method && method.DeclaringType == typeof(List<ZDO>.Enumerator));
        Assert.True((bool)Private.Get(steady, "rewritten"));

        MethodInfo changed = Collect(true);
        // With the extra read the body is returned at its full length, and the rewritten flag
        // stays false.
        Assert.Equal(PatchProcessor.GetOriginalInstructions(changed).Count, SteadyFrameStructurePatch.Rewrite(PatchProcessor.GetOriginalInstructions(changed), changed, generator).Count());
        Assert.False((bool)Private.Get(steady, "rewritten"));
    }

    public static float Min() => -4f;
    public static float Max() => 4f;
    public static float UnlimitedMin() => -100f;
    public static float UnlimitedMax() => 100f;

    [Fact]
    public void PrecisionRaisingUsesTheHeightmapModsLimits()
    {
        Type precision = typeof(PrecisionTerrainPatch);
        foreach (string name in new[] { "Min", "Max", "UnlimitedMin", "UnlimitedMax" })
            Private.Set(precision, char.ToLower(name[0]) + name.Substring(1), typeof(TerrainTests).GetMethod(name));
        List<CodeInstruction> Limits(params string[] calls) => calls.Select(name => new CodeInstruction(Call, typeof(TerrainTests).GetMethod(name))).Append(new CodeInstruction(Ret)).ToList();
        List<CodeInstruction> Rewrite(List<CodeInstruction> code) => ((IEnumerable<CodeInstruction>)Private.Call(precision, "RewriteLimits", code)).ToList();
        // A Min followed by a Max is redirected to the unlimited pair; a reversed order or an
        // extra Max leaves every call in place.
        Assert.Equal(new[] { "UnlimitedMin", "UnlimitedMax" }, Rewrite(Limits("Min", "Max")).Take(2).Select(i => ((MethodInfo)i.operand).Name));
        Assert.Equal(new[] { "Max", "Min" }, Rewrite(Limits("Max", "Min")).Take(2).Select(i => ((MethodInfo)i.operand).Name));
        Assert.Equal(new[] { "Min", "Max", "Max" }, Rewrite(Limits("Min", "Max", "Max")).Take(3).Select(i => ((MethodInfo)i.operand).Name));
    }

    public class HeightIndex
    {
        public int Index;
    }

    [Fact]
    public void ThePrecisionRaiseReportsItsClampAndItsSkipsOnlyInTheAuditedBody()
    {
        Type precision = typeof(PrecisionTerrainPatch);
        FieldInfo index = typeof(HeightIndex).GetField("Index"), level = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        foreach (string name in new[] { "Min", "Max" })
            Private.Set(precision, name.ToLower(), typeof(TerrainTests).GetMethod(name));
        Private.Set(precision, "index", index);
        Private.Set(precision, "indexType", typeof(HeightIndex));
        Private.Set(precision, "indexEnumerator", typeof(IEnumerator<HeightIndex>));
        // Gives the body its local types; local 6 holds the HeightIndex whose Index field the body
        // reads.
        MethodInfo audited = Emitted.Method(typeof(void), new[] { typeof(int), typeof(float), typeof(float), typeof(float), typeof(float), typeof(IEnumerator<HeightIndex>), typeof(HeightIndex) }, (il, _) => il.Emit(Ret));
        // The audited body clamps m_levelDelta[index] between Min and Max, then sets
        // written[index] to 1.
        List<CodeInstruction> Body(FieldInfo written) => new List<CodeInstruction>
        {
            new CodeInstruction(Ldloc_1), new CodeInstruction(Ldarg_2), new CodeInstruction(Add), new CodeInstruction(Stloc_3), new CodeInstruction(Ldarg_2), new CodeInstruction(Pop),
            new CodeInstruction(Ldarg_0), new CodeInstruction(Ldfld, level), new CodeInstruction(Ldloc_S, (byte)6), new CodeInstruction(Ldfld, index),
            new CodeInstruction(Ldarg_0), new CodeInstruction(Ldfld, level), new CodeInstruction(Ldloc_S, (byte)6), new CodeInstruction(Ldfld, index), new CodeInstruction(Ldelem_R4),
            new CodeInstruction(Call, typeof(TerrainTests).GetMethod("Min")), new CodeInstruction(Call, typeof(TerrainTests).GetMethod("Max")),
            new CodeInstruction(Call, AccessTools.Method(typeof(Mathf), "Clamp", new[] { typeof(float), typeof(float), typeof(float) })), new CodeInstruction(Stelem_R4),
            new CodeInstruction(Ldarg_0), new CodeInstruction(Ldfld, written), new CodeInstruction(Ldloc_S, (byte)6), new CodeInstruction(Ldfld, index),
            new CodeInstruction(Ldc_I4_1), new CodeInstruction(Stelem_I1), new CodeInstruction(Ret),
        };
        // fillResults is a static dictionary shared by all callers, so the audited method's entry
        // is removed in finally.
        Dictionary<MethodBase, bool> results = (Dictionary<MethodBase, bool>)Private.Get(precision, "fillResults");
        results[audited] = false;
        List<CodeInstruction> Rewrite(FieldInfo written) => ((IEnumerable<CodeInstruction>)Private.Call(precision, "RewriteRaise", Body(written), audited)).ToList();
        try
        {
            List<CodeInstruction> rewritten = Rewrite(AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight"));
            Assert.True(results[audited]);
            // When the flag array is m_modifiedHeight, Skipped is inserted and Clamp is replaced
            // by Raised, and the result is recorded as true.
            Assert.Equal(new[] { "Skipped", "Min", "Max", "Raised" }, rewritten.Where(i => i.opcode == Call).Select(i => ((MethodInfo)i.operand).Name));
            // After Max, the arguments and the index are loaded again as inputs to Raised.
            Assert.Equal(new[] { Ldarg_0, Ldarg_1, Ldarg_2, Ldloc_S, Ldfld, Ldloc_S, Call }, rewritten.SkipWhile(i => !i.Calls(typeof(TerrainTests).GetMethod("Max"))).Skip(1).Take(7).Select(i => i.opcode));
            // With m_smoothDelta as the written field, the body is returned unchanged and the
            // result becomes false.
            List<CodeInstruction> refused = Rewrite(AccessTools.Field(typeof(TerrainComp), "m_smoothDelta"));
            Assert.False(results[audited]);
            Assert.Equal(Body(level).Count, refused.Count);
            Assert.DoesNotContain(refused, i => i.opcode == Call && ((MethodInfo)i.operand).DeclaringType == precision);
        }
        finally
        {
            results.Remove(audited);
        }
    }

    public class IndirectInstance : Behaviour
    {
    }

    public class BatchedPrefab : MonoBehaviour
    {
        public bool fallback;
    }

    [Fact]
    public void HiddenFarPiecesSuspendTheirInstancedRendererUntilShownOrTheGroupIsLost()
    {
        Type rendering = typeof(FarLandsRenderingPatch);
        Private.Set(rendering, "indirect", typeof(IndirectInstance));
        Private.Set(rendering, "batched", typeof(BatchedPrefab));
        // The patch checks the parent batch's fallback flag through this accessor before it
        // re-enables the instance.
        Private.Set(rendering, "fallback", AccessTools.FieldRefAccess<object, bool>(typeof(BatchedPrefab).GetField("fallback")));
        Private.Set(rendering, "enabled", true);
        GameObject root = new GameObject();
        BatchedPrefab batch = root.AddComponent<BatchedPrefab>();
        GameObject piece = new GameObject();
        piece.transform.SetParent(root.transform);
        Renderer renderer = piece.AddComponent<MeshRenderer>();
        IndirectInstance instance = piece.AddComponent<IndirectInstance>();
        void Hide(bool hidden) => Private.Call(rendering, "SetHidden", renderer, hidden);

        // Hiding forces the renderer off and disables its indirect instance.
        Hide(true);
        Assert.True(renderer.forceRenderingOff);
        Assert.False(instance.enabled);
        Hide(false);
        Assert.True(instance.enabled);
        batch.fallback = true;
        // While the parent batch is in fallback, showing the piece again does not re-enable the
        // instance.
        Hide(true);
        Hide(false);
        Assert.False(instance.enabled);
        batch.fallback = false;
        Hide(true);
        // Disabling the group and ticking re-enables every suspended instance and empties the
        // suspended set.
        Private.Set(rendering, "enabled", false);
        FarLandsRenderingPatch.Tick();
        Assert.True(instance.enabled);
        Assert.Empty((HashSet<Behaviour>)Private.Get(rendering, "suspended"));
    }

    [Fact]
    public void GpuGrassIsPlacedOnTheColliderGround()
    {
        // Both methods write their result through the argument slot.
        object[] ground = { false }, build = { true };
        // ColliderGround returns false with its slot set to true, and GameBuild returns false with
        // its slot set to false.
        Assert.False((bool)Private.Call(typeof(GpuGrassTerrainPatch), "ColliderGround", ground));
        Assert.False((bool)Private.Call(typeof(GpuGrassTerrainPatch), "GameBuild", build));
        Assert.Equal((true, false), ((bool)ground[0], (bool)build[0]));
    }
}
