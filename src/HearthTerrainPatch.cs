/*
 * Adds voxel fills for the digging mod beneath the vertices that terrain tools move, and teaches
 * that mod to replay them. Transpilers on LevelTerrain, RaiseTerrain, SmoothTerrain and, when
 * present, the rune mod's adjustTerrain send one clamp, lerp or store per vertex through hooks.
 * Those hooks find the highest solid-to-air crossing in the vertex's voxel column and queue a
 * type-200 carve op wherever that floor lies below the new surface. A prefix and a finalizer
 * bracket each tool call, so the queued ops are merged into the zone's saved carve list and
 * applied once, at the outermost exit. A second pair of transpilers, on the digging mod's bounds
 * and density methods, decodes those ops and raises voxel density toward the recorded surface.
 * PrepareReplay must run before Prepare, and Verify enables each part only when all of its
 * transpilers matched and registered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RenneVio
{
    internal static class HearthTerrainPatch
    {
        internal const string Guid = "Modder.HearthBelow";
        internal const string RuneGuid = "runecrafter.RuneMagic";
        /// <summary>
        /// Harmony id for the tool patches; UnpatchSelf with this id removes only those patches and
        /// leaves the replay patches in place.
        /// </summary>
        internal const string Owner = "RenneVio.Terrain.HearthBelow";
        /// <summary>
        /// The replay patches use their own id so they can be removed on their own; HearthBuild and
        /// RuneBuild are the accepted builds handed to Guard.Build.
        /// </summary>
        internal const string ReplayOwner = Owner + ".Replay", HearthBuild = "99AB21C3D0923E1D7D4ED76B7EE14F76414E10CC81523BDBB1A3274A5DBCEB01", RuneBuild = "618B66574C52F5E9C953BF75066A21C0542C4AF1814616AF0527C3C548123856";
        /// <summary>
        /// The digging mod's build that the precision tool integration is audited against; the
        /// replay decoder must accept it too, or the precision fills could never be read back.
        /// </summary>
        private const string PrecisionHearthBuild = "85E2F266C36EC916E714832C48B771F6FA61F80C7360DF095E813E21B372C5E1";
        /// <summary>
        /// Ops whose Type equals this value are sent to RepairBounds and RepairDensity by the
        /// injected branches; every other op keeps the original code path.
        /// </summary>
        private const byte RepairType = 200;
        /// <summary>
        /// Stored in the upper 32 bits of an op's Sequence, with the lower 32 bits holding the raw
        /// float bits of the surface offset; Decode rejects any sequence whose upper half differs.
        /// </summary>
        private const long RepairTag = 0x444E4301L;
        /// <summary>
        /// Read once from CarveData.ZdoKey in PrepareReplay; Save reads and writes the zone's carve
        /// list under this key.
        /// </summary>
        private static int dataKey;

        /// <summary>
        /// Maps each tool method to whether its transpiler's edit matched; Verify needs every value
        /// true, and Transpile resets the value each time Harmony re-runs the transpiler.
        /// </summary>
        private static readonly Dictionary<MethodBase, bool> rewrites = new();
        /// <summary>
        /// Same as rewrites, but for the two digging-mod methods patched under ReplayOwner.
        /// </summary>
        private static readonly Dictionary<MethodBase, bool> replays = new();

        /// <summary>
        /// pending and replayPending are set once patching has been requested and are cleared by
        /// Verify; enabled and replayEnabled turn true only in Verify and turn false again if a
        /// later transpile fails.
        /// </summary>
        private static bool pending, enabled, replayPending, replayEnabled;
        /// <summary>
        /// True only while Save applies freshly added ops, so Decode takes the fill height from the
        /// op's own point.y instead of recomputing it from the zone's current surface.
        /// </summary>
        private static bool applying;
        /// <summary>
        /// Collector for the outermost tool call in progress; Floor creates it lazily on the first
        /// vertex, and End hands it to Save and then clears it.
        /// </summary>
        private static ToolAction action;
        /// <summary>
        /// Nesting count kept by Begin and End; Floor queues nothing when it is zero, so the hooks
        /// do nothing outside a patched tool call.
        /// </summary>
        private static int depth;

        private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> heightmap = AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
        private static readonly AccessTools.FieldRef<TerrainComp, ZNetView> netView = AccessTools.FieldRefAccess<TerrainComp, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> smoothDelta = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, int> compWidth = AccessTools.FieldRefAccess<TerrainComp, int>("m_width");
        private static readonly MethodInfo clamp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Clamp), new[] { typeof(float), typeof(float), typeof(float) });
        private static readonly MethodInfo lerp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Lerp), new[] { typeof(float), typeof(float), typeof(float) });
        private static readonly FieldInfo levelDelta = AccessTools.Field(typeof(TerrainComp), "m_levelDelta"), modifiedHeight = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
        private static readonly FieldInfo vectorY = AccessTools.Field(typeof(Vector3), nameof(Vector3.y));
        /// <summary>
        /// Indexed by local slot 0 to 3, which are the only slots with compact ldloc opcodes;
        /// IsLoad falls back to operand checks for every other slot.
        /// </summary>
        private static readonly OpCode[] shortLoads = { OpCodes.Ldloc_0, OpCodes.Ldloc_1, OpCodes.Ldloc_2, OpCodes.Ldloc_3 };
        private static Type operationType;
        /// <summary>
        /// Reflection handles into the digging mod, filled by PrepareReplay; the Prepare path and
        /// the hooks assume that PrepareReplay has already run.
        /// </summary>
        private static MethodInfo getZone, sync, zoneKey, newId, bounds, applyDensity, ensureDensity, applyOp, rush, dirtyNeighbors, read, serialize;
        private static AccessTools.FieldRef<object, float[]> density;
        private static AccessTools.FieldRef<object, Vector3> origin;
        private static AccessTools.FieldRef<object, float> spacing;
        private static AccessTools.FieldRef<object, int> nx, ny, nz, ownedX, ownedZ;
        /// <summary>
        /// Typed delegate around the zone's H method, built in PrepareReplay so that sampling a
        /// column's surface avoids MethodInfo.Invoke and its argument array.
        /// </summary>
        private static Func<object, int, int, float> heightAt;
        private static FieldInfo opId, opSequence, opType, opPoint, opRadius, floorHeight, cap;
        private static FieldInfo holder, bases;
        /// <summary>
        /// Zone keys for which the carve-limit warning was already logged, so each zone warns at
        /// most once per session.
        /// </summary>
        private static readonly HashSet<long> full = new();

        /// <summary>
        /// Per-call state: the terrain component whose vertices are filled, its voxel zone, a
        /// snapshot of the grid, and the ops queued so far. When Open could not sync the zone, Zone
        /// is null, Grid stays default and Density stays null, and Floor then returns false for
        /// every vertex of that call.
        /// </summary>
        private sealed class ToolAction
        {
            internal readonly TerrainComp Comp;
            internal readonly object Zone;
            internal readonly VoxelGrid Grid;
            internal readonly float[] Density;
            internal readonly List<object> Records = new();

            internal ToolAction(TerrainComp comp, object zone)
            {
                Comp = comp;
                Zone = zone;
                if (zone == null)
                {
                    return;
                }
                Grid = new VoxelGrid(zone);
                // Reads the zone's array once; if the zone has no density array yet this is null,
                // and Floor queues nothing for the rest of the call.
                Density = Grid.Density;
            }
        }

        /// <summary>
        /// Copies a zone's layout fields once through the field refs, so the index and ownership
        /// math does not go back to reflection for every sample.
        /// </summary>
        private readonly struct VoxelGrid
        {
            internal readonly object Zone;
            internal readonly Vector3 Origin;
            internal readonly float Spacing;
            internal readonly int NX, NY, NZ, OwnedX, OwnedZ;

            internal VoxelGrid(object zone)
            {
                Zone = zone;
                Origin = origin(zone);
                Spacing = spacing(zone);
                NX = nx(zone);
                NY = ny(zone);
                NZ = nz(zone);
                OwnedX = ownedX(zone);
                OwnedZ = ownedZ(zone);
            }

            internal float[] Density => density(Zone);

            internal float[] Materialize()
            {
                ensureDensity.Invoke(Zone, null);
                return density(Zone);
            }

            /// <summary>
            /// Cells are stored x-fastest, then z, then y; for example, with NX = NZ = 34, cell (1,
            /// 2, 3) is at (2 * 34 + 3) * 34 + 1 = 2415.
            /// </summary>
            internal int Index(int x, int y, int z) => (y * NZ + z) * NX + x;

            /// <summary>
            /// Columns 1 through OwnedX and 1 through OwnedZ inclusive count as owned; column 0
            /// never does.
            /// </summary>
            internal bool Owns(int x, int z) => x >= 1 && x <= OwnedX && z >= 1 && z <= OwnedZ;

            internal float Surface(int x, int z) => heightAt(Zone, x, z);

            /// <summary>
            /// Rounds to the nearest column; with Origin.x = 100, Spacing = 1 and point.x = 104.6,
            /// x comes out as 5.
            /// </summary>
            internal void Column(Vector3 point, out int x, out int z)
            {
                x = Mathf.RoundToInt((point.x - Origin.x) / Spacing);
                z = Mathf.RoundToInt((point.z - Origin.z) / Spacing);
            }
        }

        /// <summary>
        /// Resets every replay flag and patch, including the tool-side enabled flag, before
        /// resolving the digging mod's types and hooking its bounds and density methods. A missing
        /// assembly leaves everything off; a failed Guard check or lookup throws out of this
        /// method.
        /// </summary>
        internal static void PrepareReplay(Assembly hearth)
        {
            new Harmony(ReplayOwner).UnpatchSelf();
            replays.Clear();
            enabled = replayEnabled = replayPending = false;
            if (hearth == null)
            {
                CompatibilityInstaller.Info("Terrain.HearthBelow.Replay: optional mod absent; inactive.");
                return;
            }
            Guard.Build(hearth, HearthBuild, PrecisionHearthBuild);
            // The assembly that defines TerrainComp is passed to Guard.Build together with nine
            // accepted builds.
            Guard.Build(typeof(TerrainComp).Assembly, "25A0A107DCE4D834C44C2B72D0EAFD5CB7793933BDA81816ACCFA1EA9543DACE", "0DFC7E81436F822121148EFED859BA1E661D58B9484BD45E3B6F33B6DD86BFAD", "E7220DC5D9CF9D38270E751352D94918308E59CCA86E56C4BDA0210016C847FA", "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A", "EF8C8D3A1F45694EF7A701E8E2A25BF8A3874C951A2639C81DFE614CE3AA5FA3", "C36B81C1733C48D00DD567E41010E6DC95F8DAC877E0701CDB6B8C213ADE7812",
                "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769", "648F3F8ED7B44C3D3CD612ACD782743D9E03AF7E60B7FE72D5827523E95505FD", "72F77A0E9C70CF0329E9F1F58687BBA5DC9FC77F203BC1826F3A3CA1A7B81312");
            Type world = Guard.Type(hearth, "HearthBelow.VoxelMagic.VoxelWorld"), zone = Guard.Type(hearth, "HearthBelow.VoxelMagic.VoxelZone"), operation = Guard.Type(hearth, "HearthBelow.VoxelMagic.CarveOp"), data = Guard.Type(hearth, "HearthBelow.VoxelMagic.CarveData"), plugin = Guard.Type(hearth, "HearthBelow.HearthBelowPlugin");
            operationType = operation;
            // List<CarveOp> is built at runtime because CarveData.Read fills one through a ref
            // parameter and Serialize takes one.
            Type list = typeof(List<>).MakeGenericType(operation);
            getZone = Guard.Method(world, "GetZone", zone, typeof(Heightmap));
            sync = Guard.Method(world, "TryApplyData", typeof(bool), typeof(TerrainComp), typeof(long));
            zoneKey = Guard.Method(world, "ZoneKey", typeof(long), typeof(Vector3));
            newId = Guard.Method(world, "NewOpId", typeof(int));
            dirtyNeighbors = Guard.Method(world, "DirtyNeighborsForOp", typeof(void), typeof(Heightmap), operation);
            // int& type for the six ref bound parameters of ComputeOpBounds.
            Type reference = typeof(int).MakeByRefType();
            bounds = Guard.Method(zone, "ComputeOpBounds", typeof(bool), operation, typeof(int), typeof(int), typeof(int), typeof(int), typeof(bool), reference, reference, reference, reference, reference, reference);
            applyDensity = Guard.Method(zone, "ApplyOpDensity", typeof(bool), operation, typeof(int), typeof(int), typeof(int), typeof(int), typeof(bool));
            ensureDensity = Guard.Method(zone, "EnsureDensity", typeof(void));
            MethodInfo height = Guard.Method(zone, "H", typeof(float), typeof(int), typeof(int));
            // skipVisibility is set so the emitted body may call H even if it is not public; the
            // body casts the object argument to the zone type before the call.
            DynamicMethod sample = new("DNC_HearthHeight", typeof(float), new[] { typeof(object), typeof(int), typeof(int) }, typeof(HearthTerrainPatch), true);
            ILGenerator sampleIL = sample.GetILGenerator();
            sampleIL.Emit(OpCodes.Ldarg_0);
            sampleIL.Emit(OpCodes.Castclass, zone);
            sampleIL.Emit(OpCodes.Ldarg_1);
            sampleIL.Emit(OpCodes.Ldarg_2);
            sampleIL.Emit(OpCodes.Call, height);
            sampleIL.Emit(OpCodes.Ret);
            heightAt = (Func<object, int, int, float>)sample.CreateDelegate(typeof(Func<object, int, int, float>));
            applyOp = Guard.Method(zone, "ApplyOp", typeof(bool), operation);
            rush = Guard.Method(zone, "Rush", typeof(void));
            read = Guard.Method(data, "Read", Guard.Type(hearth, "HearthBelow.VoxelMagic.CarveDataState"), typeof(byte[]), list.MakeByRefType());
            serialize = Guard.Method(data, "Serialize", typeof(byte[]), list);
            dataKey = (int)Field(data, "ZdoKey", typeof(int)).GetValue(null);
            cap = Field(plugin, "MaxOpsPerZone", typeof(ConfigEntry<int>));
            density = Ref<float[]>(zone, "Density");
            origin = Ref<Vector3>(zone, "Origin");
            nx = Ref<int>(zone, "NX");
            ny = Ref<int>(zone, "NY");
            nz = Ref<int>(zone, "NZ");
            spacing = Ref<float>(zone, "HorizontalSpacing");
            ownedX = Ref<int>(zone, "_ownedMaximumX");
            ownedZ = Ref<int>(zone, "_ownedMaximumZ");
            opId = Field(operation, "Id", typeof(int));
            opSequence = Field(operation, "Sequence", typeof(long));
            opType = Field(operation, "Type", typeof(byte));
            opPoint = Field(operation, "Point", typeof(Vector3));
            opRadius = Field(operation, "Radius", typeof(float));
            floorHeight = Field(operation, "FloorHeight", typeof(float));
            // Both targets are registered as unmatched before Patch runs, so the transpiler's
            // result is what sets them true and an entry that never ran stays false for Verify.
            Harmony writer = new(ReplayOwner);
            replays.Add(bounds, false);
            replays.Add(applyDensity, false);
            writer.Patch(bounds, null, null, Guard.Hook(typeof(HearthTerrainPatch), nameof(RewriteBounds), 400));
            writer.Patch(applyDensity, null, null, Guard.Hook(typeof(HearthTerrainPatch), nameof(RewriteDensity), 400));
            // Left pending until Verify confirms the result; Prepare treats pending as good enough
            // to go on.
            replayPending = true;
        }

        /// <summary>
        /// Same reset-then-patch pattern for the tool methods. It throws unless PrepareReplay has
        /// at least pended its patches, because fills saved without the replay decoder could not be
        /// read back.
        /// </summary>
        internal static void Prepare(Assembly hearth, Assembly rune)
        {
            new Harmony(Owner).UnpatchSelf();
            rewrites.Clear();
            pending = enabled = false;
            depth = 0;
            action = null;
            if (hearth == null)
            {
                CompatibilityInstaller.Info("Terrain.HearthBelow: optional mod absent; inactive.");
                return;
            }

            Guard.Build(hearth, HearthBuild, PrecisionHearthBuild);
            if (!replayPending && !replayEnabled)
            {
                throw new InvalidOperationException("HearthBelow repair decoder is unavailable.");
            }
            MethodInfo level = Guard.Method(typeof(TerrainComp), "LevelTerrain", typeof(void), typeof(Vector3), typeof(float), typeof(bool));
            MethodInfo raise = Guard.Method(typeof(TerrainComp), "RaiseTerrain", typeof(void), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(float));
            MethodInfo smooth = Guard.Method(typeof(TerrainComp), "SmoothTerrain", typeof(void), typeof(Vector3), typeof(float), typeof(bool), typeof(float));
            MethodInfo adjust = null;
            // The rune mod is optional; without it only the three TerrainComp methods are patched.
            if (rune != null)
            {
                Guard.Build(rune, RuneBuild);
                Type runeType = Guard.Type(rune, "ValheimMod.Monobehaviours.FoundationRune");
                Type holderType = Guard.Type(rune, "ValheimMod.TerrainHolder");
                holder = Field(runeType, "terrainHolder", holderType);
                bases = Field(holderType, "heightsWithTerrainMods", typeof(Dictionary<TerrainComp, float[]>));
                adjust = Guard.Method(runeType, "adjustTerrain", typeof(bool), typeof(TerrainComp));
            }
            Harmony harmony = new(Owner);
            Add(harmony, level, nameof(RewriteLevel));
            Add(harmony, raise, nameof(RewriteRaise));
            Add(harmony, smooth, nameof(RewriteSmooth));
            if (adjust != null)
            {
                Add(harmony, adjust, nameof(RewriteFoundation));
            }
            pending = true;
        }

        /// <summary>
        /// Looks only at fields declared on the type itself and requires an exact field type,
        /// throwing MissingFieldException on any mismatch so PrepareReplay or Prepare stops before
        /// anything is patched.
        /// </summary>
        private static FieldInfo Field(Type type, string name, Type fieldType)
        {
            FieldInfo field = AccessTools.DeclaredField(type, name);
            if (field == null || field.FieldType != fieldType)
            {
                throw new MissingFieldException(type.FullName, name);
            }
            return field;
        }

        private static AccessTools.FieldRef<object, T> Ref<T>(Type type, string name) =>
            AccessTools.FieldRefAccess<object, T>(Field(type, name, typeof(T)));

        /// <summary>
        /// Each tool method gets the Begin prefix, its own transpiler and the End finalizer, all at
        /// priority 400, and starts as unmatched in rewrites.
        /// </summary>
        private static void Add(Harmony harmony, MethodInfo target, string rewrite)
        {
            rewrites.Add(target, false);
            harmony.Patch(target, Guard.Hook(typeof(HearthTerrainPatch), nameof(Begin), 400),
                transpiler: Guard.Hook(typeof(HearthTerrainPatch), rewrite, 400), finalizer: Guard.Hook(typeof(HearthTerrainPatch), nameof(End), 400));
        }

        /// <summary>
        /// Called after patching. Replay needs exactly two matched entries, each carrying one
        /// ReplayOwner transpiler. The tool patches also need replay to be on and every rewrite to
        /// be matched and registered; otherwise all Owner patches are removed.
        /// </summary>
        internal static void Verify()
        {
            if (replayPending)
            {
                replayPending = false;
                replayEnabled = replays.Count == 2 && replays.All(pair =>
                    pair.Value && Harmony.GetPatchInfo(pair.Key) is { } info &&
                    info.Transpilers.Count(p => p.owner == ReplayOwner) == 1);
                if (replayEnabled)
                {
                    CompatibilityInstaller.Info("Terrain.HearthBelow.Replay: APPLIED; saved terrain repairs fill their pickaxe cuts.");
                }
                else
                {
                    new Harmony(ReplayOwner).UnpatchSelf();
                    CompatibilityInstaller.Error("Terrain.HearthBelow.Replay: NOT APPLIED; saved terrain repairs replay as the original pickaxe cuts.");
                }
            }
            if (!pending)
            {
                return;
            }
            pending = false;
            if (!replayEnabled || rewrites.Any(pair => !pair.Value || !Registered(Harmony.GetPatchInfo(pair.Key))))
            {
                new Harmony(Owner).UnpatchSelf();
                CompatibilityInstaller.Error("Terrain.HearthBelow: NOT APPLIED; terrain IL or registration changed; vendor behavior retained.");
                return;
            }
            enabled = true;
            CompatibilityInstaller.Info("Terrain.HearthBelow: APPLIED; surface leveling also fills pickaxe cuts.");
        }

        /// <summary>
        /// Needs exactly one transpiler, one prefix and one finalizer under Owner; a duplicate
        /// fails as surely as a missing patch.
        /// </summary>
        private static bool Registered(Patches info) => info != null &&
            info.Transpilers.Count(p => p.owner == Owner) == 1 &&
            info.Prefixes.Count(p => p.owner == Owner) == 1 &&
            info.Finalizers.Count(p => p.owner == Owner) == 1;

        /// <summary>
        /// Finds the single Mathf.Clamp call and checks the 13 instructions starting six before it:
        /// m_levelDelta[vertex] is clamped between two limits and stored back, followed by
        /// m_modifiedHeight[vertex] = true. It returns the call's index, or -1 if any part differs.
        /// </summary>
        private static int LevelClamp(List<CodeInstruction> code, int vertex)
        {
            int site = Site(code, i => code[i].Calls(clamp));
            // The array and index for the store are pushed before this window, so the window
            // begins at the load of the value being clamped.
            return Shape(code, site - 6,
                Is(OpCodes.Ldarg_0), Loads(levelDelta), IsLoad(vertex), Is(OpCodes.Ldelem_R4),
                Limit, Limit, Calls(clamp), Is(OpCodes.Stelem_R4),
                Is(OpCodes.Ldarg_0), Loads(modifiedHeight), IsLoad(vertex), Is(OpCodes.Ldc_I4_1), Is(OpCodes.Stelem_I1)) ? site : -1;
        }

        private static IEnumerable<CodeInstruction> RewriteLevel(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            return Transpile(instructions, __originalMethod, code =>
            {
                // Vertex index lives in local 11 here; x and z are locals 8 and 7, and the method
                // must have exactly 12 locals.
                int site = LevelClamp(code, 11);
                if (site < 0 || !Locals(__originalMethod, 12,
                        (7, typeof(int)), (8, typeof(int)), (10, typeof(float))))
                {
                    return false;
                }
                // The clamp still happens inside LevelVertex, so the leveled height is unchanged;
                // the hook only adds a fill.
                Redirect(code, site, nameof(LevelVertex), 8, 7);
                return true;
            });
        }

        private static IEnumerable<CodeInstruction> RewriteRaise(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            return Transpile(instructions, __originalMethod, code =>
            {
                int site = LevelClamp(code, 13);
                // Finds the store local12 = local2.y + local11; the returned index is the
                // instruction right after the store, which is where RaiseSkipped is injected.
                int assigned = Site(code, i => Shape(code, i - 5, IsLoad(2), Loads(vectorY), IsLoad(11), Is(OpCodes.Add), IsStore(12)));
                if (site < 0 || assigned < 0 || assigned >= site || !Locals(__originalMethod, 16,
                        (7, typeof(int)), (8, typeof(int)), (10, typeof(float)), (11, typeof(float)), (12, typeof(float)), (13, typeof(int))))
                {
                    return false;
                }
                // Redirect must run before the InsertRange at assigned: assigned lies below site,
                // so inserting there first would shift the clamp call away from site.
                Redirect(code, site, nameof(RaiseVertex), 8, 7, 11, 12);
                // Calls RaiseSkipped(this, arg1, x, z, local11, local12, local10) for each vertex,
                // right after local12 is assigned.
                code.InsertRange(assigned, Arguments(8, 7, 11, 12, 10).Append(new CodeInstruction(OpCodes.Call, Hook(nameof(RaiseSkipped)))));
                return true;
            });
        }

        private static IEnumerable<CodeInstruction> RewriteSmooth(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            return Transpile(instructions, __originalMethod, code =>
            {
                // Matches lerp(local11, local2, local12) - local11 around the single Lerp call;
                // the Shape window starts three instructions before the call.
                int site = Site(code, i => code[i].Calls(lerp));
                if (!Shape(code, site - 3, IsLoad(11), IsLoad(2), IsLoad(12), Calls(lerp), IsLoad(11), Is(OpCodes.Sub)) ||
                    !Locals(__originalMethod, 15, (7, typeof(int)), (8, typeof(int)), (12, typeof(float))))
                {
                    return false;
                }
                Redirect(code, site, nameof(SmoothVertex), 8, 7);
                return true;
            });
        }

        private static IEnumerable<CodeInstruction> RewriteFoundation(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            return Transpile(instructions, __originalMethod, code =>
            {
                // The single stelem.i1 is the modifiedHeights store that ends the 16-instruction
                // pattern checked below.
                int write = Site(code, i => code[i].opcode == OpCodes.Stelem_I1);
                if (!Shape(code, write - 15,
                        Is(OpCodes.Ldarg_0), Loads(holder), Loads(AccessTools.Field(holder.FieldType, "levelDeltas")), Is(OpCodes.Ldarg_1), Calls(AccessTools.PropertyGetter(typeof(Dictionary<TerrainComp, float[]>), "Item")), IsLoad(12), IsLoad(15), Is(OpCodes.Stelem_R4),
                        Is(OpCodes.Ldarg_0), Loads(holder), Loads(AccessTools.Field(holder.FieldType, "modifiedHeights")), Is(OpCodes.Ldarg_1), Calls(AccessTools.PropertyGetter(typeof(Dictionary<TerrainComp, bool[]>), "Item")), IsLoad(12), Is(OpCodes.Ldc_I4_1), Is(OpCodes.Stelem_I1)) ||
                    !Locals(__originalMethod, 16,
                        (7, typeof(bool)), (9, typeof(int)), (10, typeof(int)), (15, typeof(float))))
                {
                    return false;
                }
                // Inserted after that store: local7 = local7 | FoundationVertex(holder, comp,
                // local10, local9, local15). Local 7 is loaded before the call, so the hook runs
                // for every vertex, and a queued fill also sets the flag.
                code.InsertRange(write + 1, new[] {
                    Load(7), new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, holder),
                    new CodeInstruction(OpCodes.Ldarg_1), Load(10), Load(9), Load(15),
                    new CodeInstruction(OpCodes.Call, Hook(nameof(FoundationVertex))), new CodeInstruction(OpCodes.Or), new CodeInstruction(OpCodes.Stloc_S, (byte)7)});
                return true;
            });
        }

        /// <summary>
        /// Every ret becomes a branch to a shared tail. There, the original bool result stays on
        /// the stack and is returned unless the op is a repair; in that case it is popped and
        /// RepairBounds decides instead. The original code still computes the X and Z bounds, and
        /// only the Y range and the result are replaced.
        /// </summary>
        private static IEnumerable<CodeInstruction> RewriteBounds(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator) =>
            Transpile(instructions, __originalMethod, code =>
            {
                // Parameter names fix the argument slots used below: args 7 to 12 are minX, minY,
                // minZ, maxX, maxY and maxZ. Methods with exception blocks are refused, because a
                // ret inside a protected region cannot be turned into a plain br.
                if (!Parameters(__originalMethod, "operation", "minimumColumnX", "maximumColumnX", "minimumColumnZ",
                        "maximumColumnZ", "ownedOnly", "minX", "minY", "minZ", "maxX", "maxY", "maxZ") ||
                    !code.Any(i => i.opcode == OpCodes.Ret) || code.Any(i => i.blocks.Count > 0))
                {
                    return false;
                }
                Label faithful = generator.DefineLabel(), repair = generator.DefineLabel();
                foreach (CodeInstruction exit in code.Where(i => i.opcode == OpCodes.Ret))
                {
                    exit.opcode = OpCodes.Br;
                    exit.operand = faithful;
                }
                List<CodeInstruction> test = IsRepair(OpCodes.Beq, repair);
                test[0].labels.Add(faithful);
                code.AddRange(test);
                code.Add(new CodeInstruction(OpCodes.Ret));
                code.Add(new CodeInstruction(OpCodes.Pop) { labels = { repair } });
                code.AddRange(RepairRecord());
                // Dereferences minX, maxX, minZ and maxZ in that order, matching RepairBounds, and
                // then passes minY and maxY by reference.
                foreach (int reference in new[] { 7, 10, 9, 12 })
                {
                    code.AddRange(new[] { Argument(reference), new CodeInstruction(OpCodes.Ldind_I4) });
                }
                code.AddRange(new[] { Argument(8), Argument(11), new CodeInstruction(OpCodes.Call, Hook(nameof(RepairBounds))), new CodeInstruction(OpCodes.Ret) });
                return true;
            }, true);

        /// <summary>
        /// Prepends one test: non-repair ops branch to the untouched original first instruction,
        /// and repair ops return RepairDensity's result without running the original body.
        /// </summary>
        private static IEnumerable<CodeInstruction> RewriteDensity(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator) =>
            Transpile(instructions, __originalMethod, code =>
            {
                if (code.Count == 0 || !Parameters(__originalMethod, "operation", "minimumColumnX", "maximumColumnX", "minimumColumnZ", "maximumColumnZ", "dryRun"))
                {
                    return false;
                }
                Label owned = generator.DefineLabel();
                code[0].labels.Add(owned);
                // Enumerable.Range(2, 5) loads args 2 to 6: the four column limits and dryRun.
                code.InsertRange(0, IsRepair(OpCodes.Bne_Un, owned).Concat(RepairRecord()).Concat(Enumerable.Range(2, 5).Select(Argument))
                    .Append(new CodeInstruction(OpCodes.Call, Hook(nameof(RepairDensity)))).Append(new CodeInstruction(OpCodes.Ret)));
                return true;
            }, true);

        private static bool Parameters(MethodBase method, params string[] names) =>
            method.GetParameters().Select(p => p.Name).SequenceEqual(names);

        /// <summary>
        /// Loads operation.Type through the argument's address and compares it with RepairType
        /// using the given branch opcode.
        /// </summary>
        private static List<CodeInstruction> IsRepair(OpCode branch, Label target) => new()
        {
            new CodeInstruction(OpCodes.Ldarga_S, (byte)1),
            new CodeInstruction(OpCodes.Ldfld, opType),
            new CodeInstruction(OpCodes.Ldc_I4, (int)RepairType),
            new CodeInstruction(branch, target)
        };

        /// <summary>
        /// Pushes this, then Sequence, Point and FloorHeight, which are the first four parameters
        /// of both repair hooks.
        /// </summary>
        private static IEnumerable<CodeInstruction> RepairRecord() =>
            new CodeInstruction[] { new(OpCodes.Ldarg_0) }
                .Concat(new FieldInfo[] { opSequence, opPoint, floorHeight }
                    .SelectMany(field => new[] { new CodeInstruction(OpCodes.Ldarga_S, (byte)1), new CodeInstruction(OpCodes.Ldfld, field) }));

        private static CodeInstruction Argument(int index) => new(OpCodes.Ldarg_S, (byte)index);

        /// <summary>
        /// Edits a copy of the instructions, so a partial edit that fails still returns the
        /// untouched original list. Harmony re-runs transpilers each time a target is repatched, so
        /// a later failed match records false and switches the matching feature off while the game
        /// is running.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase method, Func<List<CodeInstruction>, bool> edit, bool replay = false)
        {
            List<CodeInstruction> original = instructions.ToList();
            List<CodeInstruction> code = original.Select(i => new CodeInstruction(i)).ToList();
            if ((replay ? replays : rewrites)[method] = edit(code))
            {
                return code;
            }
            if (replay && replayEnabled)
            {
                replayEnabled = false;
                CompatibilityInstaller.Error("Terrain.HearthBelow.Replay: NO LONGER APPLIED; terrain IL changed on " + method.Name);
            }
            if (enabled)
            {
                enabled = false;
                CompatibilityInstaller.Error("Terrain.HearthBelow: NO LONGER APPLIED; terrain IL changed on " + method.Name);
            }
            return original;
        }

        /// <summary>
        /// Returns the only matching index, and only when that instruction has no labels or
        /// exception blocks; instructions inserted in front of a labeled target would be skipped by
        /// branches to it. Two or more matches also give -1.
        /// </summary>
        private static int Site(List<CodeInstruction> code, Func<int, bool> matches)
        {
            int[] sites = Enumerable.Range(0, code.Count).Where(matches).ToArray();
            return sites.Length == 1 && code[sites[0]].labels.Count == 0 && code[sites[0]].blocks.Count == 0 ? sites[0] : -1;
        }

        /// <summary>
        /// Returns false rather than throwing when the window would start before 0 or run past the
        /// end, so a failed Site result of -1 simply fails the match.
        /// </summary>
        private static bool Shape(List<CodeInstruction> code, int start, params Func<CodeInstruction, bool>[] pattern) =>
            start >= 0 && start + pattern.Length <= code.Count && Enumerable.Range(0, pattern.Length).All(i => pattern[i](code[start + i]));

        /// <summary>
        /// Requires the exact local count as well as the listed slot types, so any added or removed
        /// local rejects the rewrite.
        /// </summary>
        private static bool Locals(MethodBase method, int count, params (int Local, Type Type)[] expected)
        {
            IList<LocalVariableInfo> locals = method.GetMethodBody().LocalVariables;
            return locals.Count == count && expected.All(local => locals[local.Local].LocalType == local.Type);
        }

        private static Func<CodeInstruction, bool> Is(OpCode opcode) => code => code.opcode == opcode;

        private static Func<CodeInstruction, bool> Loads(FieldInfo field) => code => code.LoadsField(field);

        private static Func<CodeInstruction, bool> Calls(MethodInfo method) => code => code.Calls(method);

        /// <summary>
        /// The short forms are checked only for slots 0 to 3; ldloc and ldloc.s are compared by
        /// their operand index.
        /// </summary>
        private static Func<CodeInstruction, bool> IsLoad(int index) => code =>
            index < shortLoads.Length && code.opcode == shortLoads[index] ||
            ((code.opcode == OpCodes.Ldloc || code.opcode == OpCodes.Ldloc_S) && Local(code) == index);

        private static Func<CodeInstruction, bool> IsStore(int index) => code =>
            (code.opcode == OpCodes.Stloc || code.opcode == OpCodes.Stloc_S) && Local(code) == index;

        /// <summary>
        /// Operands may be a LocalVariableInfo or a plain number, depending on how the instruction
        /// was produced.
        /// </summary>
        private static int Local(CodeInstruction code) =>
            code.operand is LocalVariableInfo local ? local.LocalIndex : Convert.ToInt32(code.operand);

        /// <summary>
        /// Accepts either a float constant or a call to a static, parameterless, float-returning
        /// method as a clamp bound.
        /// </summary>
        private static bool Limit(CodeInstruction code)
        {
            if (code.opcode == OpCodes.Ldc_R4)
            {
                return true;
            }
            return code.opcode == OpCodes.Call && code.operand is MethodInfo method && method.IsStatic &&
                method.ReturnType == typeof(float) && method.GetParameters().Length == 0;
        }

        /// <summary>
        /// Keeps the call instruction, with its position and lack of labels, and swaps its target;
        /// the extra arguments are pushed just before it, after the original arguments.
        /// </summary>
        private static void Redirect(List<CodeInstruction> code, int site, string hook, params int[] locals)
        {
            code[site].operand = Hook(hook);
            code.InsertRange(site, Arguments(locals));
        }

        /// <summary>
        /// Every hook receives this (the TerrainComp) and the method's first argument (the world
        /// target) after the original call's arguments, followed by the listed locals.
        /// </summary>
        private static IEnumerable<CodeInstruction> Arguments(params int[] locals) =>
            new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_1) }.Concat(locals.Select(Load));

        private static CodeInstruction Load(int local) => new(OpCodes.Ldloc_S, (byte)local);

        private static MethodInfo Hook(string name) =>
            AccessTools.DeclaredMethod(typeof(HearthTerrainPatch), name);

        /// <summary>
        /// If the clamp moved the value, height is shifted by the same amount: with target.y 30,
        /// value 2 and a maximum of 1, the result is 1 and height is 29. The fill target and the
        /// surface cap are both that height.
        /// </summary>
        private static float LevelVertex(float value, float minimum, float maximum, TerrainComp comp, Vector3 target, int x, int z)
        {
            float result = Mathf.Clamp(value, minimum, maximum);
            float height = target.y + result - value;
            if (Floor(comp, x, z, out float floor))
            {
                Queue(comp, x, z, floor, height, height);
            }
            return result;
        }

        /// <summary>
        /// The surface cap is the component's height plus the raised value, corrected by the
        /// clamp's change.
        /// </summary>
        private static float RaiseVertex(float value, float minimum, float maximum, TerrainComp comp, Vector3 target, int x, int z, float step, float raised)
        {
            float result = Mathf.Clamp(value, minimum, maximum);
            RaiseFill(comp, target, x, z, step, comp.transform.position.y + raised + result - value);
            return result;
        }

        /// <summary>
        /// Queues a fill with height as the surface only when raised is below height; a vertex can
        /// also be queued by RaiseVertex, and Save keeps only the first op for each point.
        /// </summary>
        private static void RaiseSkipped(TerrainComp comp, Vector3 target, int x, int z, float step, float raised, float height)
        {
            if (raised < height)
            {
                RaiseFill(comp, target, x, z, step, comp.transform.position.y + height);
            }
        }

        /// <summary>
        /// A fill rises at most one step above the floor: with target.y 20, step 0.5 and floor 18,
        /// the target is min(20.5, 18.5) = 18.5, and Queue then caps it at the surface.
        /// </summary>
        private static void RaiseFill(TerrainComp comp, Vector3 target, int x, int z, float step, float surface)
        {
            if (step > 0f && Floor(comp, x, z, out float floor))
            {
                Queue(comp, x, z, floor, Mathf.Min(target.y + step, floor + step), surface);
            }
        }

        /// <summary>
        /// The surface is computed the way the smoothing delta is limited to ±1. With height 5,
        /// result 7 and a stored delta of 0.5, the new delta is clamped from 2.5 to 1, so the
        /// surface is the component's y + 5.5.
        /// </summary>
        private static float SmoothVertex(float height, float target, float blend, TerrainComp comp, Vector3 worldTarget, int x, int z)
        {
            float result = Mathf.Lerp(height, target, blend);
            if (Floor(comp, x, z, out float floor))
            {
                float[] delta = smoothDelta(comp);
                float before = delta[z * (compWidth(comp) + 1) + x];
                float surface = comp.transform.position.y + height + Mathf.Clamp(before + result - height, -1f, 1f) - before;
                // The floor moves at most one unit per edit: with floor 10, target 14 and blend
                // 0.5, the fill target is 10 + clamp(2, -1, 1) = 11.
                Queue(comp, x, z, floor, floor + Mathf.Clamp((worldTarget.y - floor) * blend, -1f, 1f), surface);
            }
            return result;
        }

        /// <summary>
        /// True while the repair decoder is patched or applied, so saved precision fills can be
        /// read back by the digging mod.
        /// </summary>
        internal static bool PrecisionDecoderAvailable => replayPending || replayEnabled;

        /// <summary>
        /// True while both the replay and the surface fills are applied; precision tools queue
        /// fills only then.
        /// </summary>
        internal static bool PrecisionReady => enabled && replayEnabled;

        /// <summary>
        /// A precision raise of one vertex, indexed with the heightmap's row stride of width + 1,
        /// fills like RaiseFill.
        /// </summary>
        internal static void PrecisionRaise(TerrainComp comp, Vector3 target, float step, int vertex, float surfaceY)
        {
            // The vertex splits into x and z by the row stride: with width 64 the stride is 65,
            // and vertex 200 gives x = 5 and z = 3.
            int stride = compWidth(comp) + 1;
            RaiseFill(comp, target, vertex % stride, vertex / stride, step, surfaceY);
        }

        /// <summary>
        /// A precision smooth of one vertex. The fill moves the floor toward the target, at most
        /// one unit per edit, and is capped at the smoothed surface.
        /// </summary>
        internal static void PrecisionSmooth(TerrainComp comp, Vector3 target, int vertex, float surfaceY)
        {
            int stride = compWidth(comp) + 1;
            int x = vertex % stride, z = vertex / stride;
            if (Floor(comp, x, z, out float floor))
            {
                Queue(comp, x, z, floor, floor + Mathf.Clamp(target.y - floor, -1f, 1f), surfaceY);
            }
        }

        /// <summary>
        /// Rebuilds the world surface from the rune mod's stored base height at this vertex plus
        /// the new delta, and uses it as both the fill target and the cap.
        /// </summary>
        private static bool FoundationVertex(object terrainHolder, TerrainComp comp, int x, int z, float delta)
        {
            Heightmap map = heightmap(comp);
            float baseHeight = ((Dictionary<TerrainComp, float[]>)bases.GetValue(terrainHolder))[comp][z * (map.m_width + 1) + x];
            float surface = map.transform.position.y + baseHeight + delta;
            return Floor(comp, x, z, out float floor) && Queue(comp, x, z, floor, surface, surface);
        }

        /// <summary>
        /// Returns the world height of the highest solid-to-air crossing in the vertex's voxel
        /// column, and true only when that crossing lies below the current heightmap surface.
        /// Positive density counts as solid.
        /// </summary>
        private static bool Floor(TerrainComp comp, int x, int z, out float floor)
        {
            floor = 0f;
            // Only the owning peer, inside a patched call, with the feature enabled, computes
            // fills.
            if (!enabled || depth == 0 || netView(comp) is null || !comp.IsOwner())
            {
                return false;
            }
            if (action == null)
            {
                action = Open(comp);
            }
            // One action serves one terrain component; vertices of any other component in the same
            // call are ignored.
            if (action.Comp != comp || action.Density == null)
            {
                return false;
            }
            VoxelGrid grid = action.Grid;
            float[] values = action.Density;
            int gx = 0, gz = 0;
            float Sample(int y) => values[grid.Index(gx, y, gz)];
            Heightmap map = heightmap(comp);
            // The column mapping assumes one voxel per heightmap vertex. This exception passes
            // through End unchanged, so the tool call fails and nothing from it is saved.
            if (grid.Spacing != 1f || map.m_scale != 1f)
            {
                throw new NotSupportedException("HearthBelow terrain grid spacing changed.");
            }
            grid.Column(VertexPosition(map, x, z), out gx, out gz);
            if (!grid.Owns(gx, gz))
            {
                return false;
            }
            const int stone = 2;
            int solid = grid.NY - 1;
            // A solid top cell means the column has no open air above it to fill.
            if (Sample(solid) > 0f)
            {
                return false;
            }
            // Scans downward and stops at the first crossing found, never below cell 2; a column
            // with no crossing yields false.
            for (int y = solid - 1; y >= stone; y--)
            {
                float lower = Sample(y);
                float upper = Sample(y + 1);
                if (lower > 0f && upper <= 0f)
                {
                    // Interpolates the zero crossing: with lower 0.6 and upper -0.2 the floor is
                    // Origin.y + y + 0.75.
                    floor = grid.Origin.y + y + lower / (lower - upper);
                    return floor < map.transform.position.y + map.GetHeight(x, z) - 0.001f;
                }
            }
            return false;
        }

        /// <summary>
        /// Brings the zone's voxel data up to date with the saved carve data before sampling. When
        /// that fails, the null-zone action stops any fills for the rest of the call and keeps the
        /// warning to one per call.
        /// </summary>
        private static ToolAction Open(TerrainComp comp)
        {
            object key = zoneKey.Invoke(null, new object[] { comp.transform.position });
            if ((bool)sync.Invoke(null, new object[] { comp, key }))
            {
                return new ToolAction(comp, getZone.Invoke(null, new object[] { heightmap(comp) }));
            }
            CompatibilityInstaller.Warning("Terrain.HearthBelow: saved terrain is unreadable; this edit does not fill pickaxe cuts.");
            return new ToolAction(comp, null);
        }

        /// <summary>
        /// Vertex 0 sits half a width from the centre: with width 64 and scale 1, x = 0 maps to an
        /// offset of -32.
        /// </summary>
        private static Vector3 VertexPosition(Heightmap map, int x, int z) =>
            map.transform.position + new Vector3((x - map.m_width / 2) * map.m_scale, 0f, (z - map.m_width / 2) * map.m_scale);

        /// <summary>
        /// Caps the target at the surface and queues an op only when the result is more than 0.001
        /// above the floor. The stored offset is target - surface, which is never positive: with
        /// floor 10, target 11 and surface 11.5, the offset is -0.5.
        /// </summary>
        private static bool Queue(TerrainComp comp, int x, int z, float floor, float target, float surface)
        {
            if (float.IsNaN(target) || float.IsNaN(surface) || float.IsInfinity(surface))
            {
                return false;
            }
            target = Mathf.Min(target, surface);
            // Written as a negated comparison so a negative-infinity target is rejected as well.
            if (!(target > floor + 0.001f))
            {
                return false;
            }
            Vector3 point = VertexPosition(heightmap(comp), x, z);
            point.y = target;
            action.Records.Add(Encode(point, floor, target - surface));
            return true;
        }

        /// <summary>
        /// Only the outermost call clears the action; nested tool calls add to the same one.
        /// </summary>
        internal static void Begin()
        {
            if (depth++ == 0)
            {
                action = null;
            }
        }

        /// <summary>
        /// As a finalizer it returns the exception it received, so a failure still propagates, and
        /// a call that threw saves nothing.
        /// </summary>
        internal static Exception End(Exception __exception)
        {
            if (--depth > 0)
            {
                return __exception;
            }
            ToolAction candidate = action;
            action = null;
            if (__exception == null && candidate?.Records.Count > 0)
            {
                Save(candidate);
            }
            return __exception;
        }

        /// <summary>
        /// Appends the new ops to the zone's stored carve list, writes the list back to the ZDO,
        /// and then applies them to the live zone.
        /// </summary>
        private static void Save(ToolAction done)
        {
            ZDO zdo = netView(done.Comp).GetZDO();
            object[] args = { zdo.GetByteArray(dataKey, null), null };
            // A Read state of 2 gets the unreadable warning, and nothing is written.
            if (Convert.ToInt32(read.Invoke(null, args)) == 2)
            {
                CompatibilityInstaller.Warning("Terrain.HearthBelow: saved terrain is unreadable; this edit does not fill pickaxe cuts.");
                return;
            }
            IList existing = (IList)args[1];
            HashSet<Vector3> seen = new();
            // Keeps the first op for each point, so a vertex queued twice in one call is stored
            // once.
            List<object> added = done.Records.Where(operation => seen.Add((Vector3)opPoint.GetValue(operation))).ToList();
            // The whole batch is dropped if it would push the zone past MaxOpsPerZone; no partial
            // batch is written.
            if (existing.Count + added.Count > ((ConfigEntry<int>)cap.GetValue(null)).Value)
            {
                if (full.Add((long)zoneKey.Invoke(null, new object[] { done.Comp.transform.position })))
                {
                    CompatibilityInstaller.Warning("Terrain.HearthBelow: HearthBelow's carve limit for this zone is reached; surface edits no longer fill pickaxe cuts here.");
                }
                return;
            }
            // Every op from one tool call shares a single new op id.
            int id = (int)newId.Invoke(null, null);
            foreach (object operation in added)
            {
                opId.SetValue(operation, id);
                existing.Add(operation);
            }
            zdo.Set(dataKey, (byte[])serialize.Invoke(null, new object[] { existing }));
            Heightmap map = heightmap(done.Comp);
            // The finally block clears the flag even if ApplyOp throws, so later replays go back
            // to reading the current surface.
            applying = true;
            try
            {
                foreach (object operation in added)
                {
                    applyOp.Invoke(done.Zone, new object[] { operation });
                    dirtyNeighbors.Invoke(null, new object[] { map, operation });
                }
            }
            finally
            {
                applying = false;
            }
            rush.Invoke(done.Zone, null);
        }

        /// <summary>
        /// Builds a carve op of the repair type with radius 0.5; point.y holds the fill target, and
        /// the floor and offset go into their own fields.
        /// </summary>
        private static object Encode(Vector3 point, float floor, float offset)
        {
            object operation = Activator.CreateInstance(operationType);
            opType.SetValue(operation, RepairType);
            opPoint.SetValue(operation, point);
            opRadius.SetValue(operation, 0.5f);
            floorHeight.SetValue(operation, floor);
            // The uint cast stops a negative offset's bits from sign-extending over the tag:
            // -0.25f has bits BE800000, so the sequence becomes 444E4301BE800000.
            opSequence.SetValue(operation, RepairTag << 32 | (uint)new Bits { Value = offset }.Raw);
            return operation;
        }

        /// <summary>
        /// Rebuilds a fill from a stored op. It rejects a foreign tag, a non-finite or positive
        /// offset, a non-finite floor, a column outside the grid, or a target that is not above the
        /// floor.
        /// </summary>
        private static bool Decode(VoxelGrid grid, long sequence, Vector3 point, float floor, out Fill fill)
        {
            fill = default;
            if ((sequence >> 32) != RepairTag)
            {
                return false;
            }
            float offset = new Bits { Raw = (int)sequence }.Value;
            if (float.IsNaN(offset) || float.IsInfinity(offset) || offset > 0f || float.IsNaN(floor) || float.IsInfinity(floor))
            {
                return false;
            }
            grid.Column(point, out int x, out int z);
            if (x < 0 || x >= grid.NX || z < 0 || z >= grid.NZ)
            {
                return false;
            }
            // On replay the target follows the zone's current surface plus the stored offset;
            // during Save it is the exact height that was queued.
            float target = applying ? point.y : grid.Surface(x, z) + offset;
            if (!(target > floor))
            {
                return false;
            }
            // With Origin.y 0, floor 10.3 and target 13.6, the cells run from 11 to 14: the first
            // cell at or above the floor, up to one past the target's cell, limited to the range 2
            // to NY-1.
            fill = new Fill { X = x, Z = z, Target = target, First = Math.Max(2, Mathf.CeilToInt(floor - grid.Origin.y)), Last = Math.Min(grid.NY - 1, Mathf.FloorToInt(target - grid.Origin.y) + 1) };
            return true;
        }

        /// <summary>
        /// Overlaps a float and an int so their raw bits can be copied both ways without
        /// conversion.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct Bits
        {
            [FieldOffset(0)]
            public float Value;

            [FieldOffset(0)]
            public int Raw;
        }

        private struct Fill
        {
            internal int X, Z, First, Last;
            internal float Target;
        }

        /// <summary>
        /// Replaces the Y range with the fill's cells. It returns true only when the X and Z ranges
        /// the original code computed are non-empty; a failed decode leaves minY and maxY as they
        /// were.
        /// </summary>
        private static bool RepairBounds(object zone, long sequence, Vector3 point, float floor,
            int minX, int maxX, int minZ, int maxZ, ref int minY, ref int maxY)
        {
            if (!Decode(new VoxelGrid(zone), sequence, point, floor, out Fill fill))
            {
                return false;
            }
            minY = fill.First;
            maxY = fill.Last;
            return minX <= maxX && minZ <= maxZ && minY <= maxY;
        }

        /// <summary>
        /// Raises density only in the single fill column, and only inside both the owned range and
        /// the requested column range. It returns whether any cell changed, or would change when
        /// dryRun is set.
        /// </summary>
        private static bool RepairDensity(object zone, long sequence, Vector3 point, float floor,
            int minimumColumnX, int maximumColumnX, int minimumColumnZ, int maximumColumnZ, bool dryRun)
        {
            VoxelGrid grid = new(zone);
            if (!Decode(grid, sequence, point, floor, out Fill fill) ||
                fill.X < Math.Max(1, minimumColumnX) || fill.X > Math.Min(grid.OwnedX, maximumColumnX) ||
                fill.Z < Math.Max(1, minimumColumnZ) || fill.Z > Math.Min(grid.OwnedZ, maximumColumnZ) || fill.First > fill.Last)
            {
                return false;
            }
            float[] values = grid.Density;
            float bottom = grid.Origin.y;
            float target = fill.Target;
            float surface = grid.Surface(fill.X, fill.Z);
            // With no density array the zone's heightfield is sampled as the surface distance,
            // clamped to ±8, matching the clamp on written values.
            float Sample(int y) => values != null
                ? values[grid.Index(fill.X, y, fill.Z)]
                : Mathf.Clamp(surface - (bottom + y), -8f, 8f);
            int level = Mathf.FloorToInt(target - bottom);
            bool changed = false;
            for (int y = fill.First; y <= fill.Last; y++)
            {
                float value = Mathf.Clamp(target - bottom - y, -8f, 8f);
                // When the target lies in the cell just below First, that first cell is set so the
                // interpolated crossing falls exactly on the target. With Sample(10) = s and
                // target 10.8, the value is -0.25 × s, and the crossing lands at 10 + 1/1.25 =
                // 10.8.
                if (y == fill.First && level == fill.First - 1 && Sample(level) > 0f)
                {
                    float span = target - bottom - level;
                    value = Sample(level) * (span - 1f) / span;
                }
                // Only raises density; a cell already denser than the fill value is left alone.
                if (value <= Sample(y))
                {
                    continue;
                }
                changed = true;
                if (dryRun)
                {
                    return true;
                }
                // The array is created only once a real write is needed, so a dry run or a no-op
                // fill allocates nothing.
                if (values == null)
                {
                    values = grid.Materialize();
                }
                values[grid.Index(fill.X, y, fill.Z)] = value;
            }
            return changed;
        }
    }
}
