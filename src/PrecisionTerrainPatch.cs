/*
 * Rewrites game and mod methods at load time with Harmony transpilers, adding two separate
 * integrations. PrepareLimits redirects the precision raise's height-change limits to the
 * unlimited assembly's Min and Max. PrepareHearth splices calls to Raised, Skipped and Smoothed
 * into the precision raise and smooth methods, so that HearthTerrainPatch receives the world
 * height each clamp yields, and adjusts the hearth voxel raise, smooth and placement code. Each
 * Prepare method first unpatches its own Harmony owner, resolves members through Guard, patches,
 * and leaves a pending flag; Verify must run afterwards to confirm the matches and registrations
 * or undo the patches. A radius of negative infinity, set by PreparePlacement, marks placements
 * from the precision tools.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace RenneVio;

// Precision Terrain Tools raises by small steps within the advanced height map
// limits. Optionally mirror the Heightmap Unlimited JvL limits into precision
// raising, then preserve HearthBelow's repair fill using the unclamped values.
internal static class PrecisionTerrainPatch
{
    internal const string Guid = "Searica.Valheim.TerrainTools", UnlimitedGuid = "digitalroot.mods.heightmapunlimitedjvl", AdvancedHeightMapGuid = "Searica.Valheim.AdvancedHeightMap";
    /// <summary>
    /// Each integration patches under its own Harmony owner, so either can be unpatched or verified
    /// without touching the other.
    /// </summary>
    internal const string LimitOwner = "RenneVio.Terrain.PrecisionLimits";
    internal const string FillOwner = "RenneVio.Terrain.HearthBelow.Precision";
    /// <summary>
    /// Expected build fingerprints checked by Guard.Build before any member of that assembly is
    /// resolved.
    /// </summary>
    private const string TerrainBuild = "7054FE6C688A5C2885135B64F1079478C0547E0DCA4FE9E92FD11971EDF59879", UnlimitedBuild = "F7C2C869CA3CAE30309D657984197B700C9E541C6C18D264AE8E422A9969D4A9", HearthBuild = "85E2F266C36EC916E714832C48B771F6FA61F80C7360DF095E813E21B372C5E1";
    /// <summary>
    /// clamp is the float overload of Mathf.Clamp that the transpilers search for; raised, skipped
    /// and smoothed are the helpers spliced into patched IL in its place or beside it.
    /// </summary>
    private static readonly MethodInfo clamp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Clamp), [typeof(float), typeof(float), typeof(float)]), raised = Hook(nameof(Raised)), skipped = Hook(nameof(Skipped)), smoothed = Hook(nameof(Smoothed));
    private static readonly MethodInfo precisionShape = Hook(nameof(PrecisionShape)), precisionRadius = Hook(nameof(PrecisionRadius)), precisionFlatten = Hook(nameof(PrecisionFlatten)), precisionDelta = Hook(nameof(PrecisionDelta)), preparePlacement = Hook(nameof(PreparePlacement));
    private static readonly FieldInfo levelDelta = AccessTools.Field(typeof(TerrainComp), "m_levelDelta"), smoothDelta = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta"), modifiedHeight = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight"), levelSetting = AccessTools.Field(typeof(TerrainOp.Settings), nameof(TerrainOp.Settings.m_level));
    /// <summary>
    /// Keyed by patch target; the value is whether that target's transpiler matched. Verify
    /// requires exactly five entries, all true.
    /// </summary>
    private static readonly Dictionary<MethodBase, bool> fillResults = [];
    /// <summary>
    /// Set by Terrain and the Prepare methods and read by the transpilers, so they stay null until
    /// a Prepare call has resolved them.
    /// </summary>
    private static MethodInfo min, max, unlimitedMin, unlimitedMax, raise, voxelRaise, voxelSmooth, hearthAwake, shapeOf, newOp, voxelOperations, flattenAt, clampRaise;
    private static FieldInfo index, opDepth;
    private static Type indexType, indexEnumerator, overlayType, digProfile, voxelOperationType;
    /// <summary>
    /// Delegates built once in PrepareHearth so the runtime hooks call the hearth and spinner code
    /// without reflection on each call.
    /// </summary>
    private static Func<float> spinner;
    private static Func<float, float> clampDelta;
    private static Func<Vector3, float, bool, bool> flatten;
    /// <summary>
    /// A pending flag means patches were applied but Verify has not yet judged them; the enabled
    /// flags gate all runtime behaviour.
    /// </summary>
    private static bool limitPending, limitEnabled, limitMatched, fillPending, fillEnabled;

    // The reflected method bodies reference game types directly, so mandatory
    // game identity must be verified before those types are loaded.
    private static void CheckGame() => Guard.Build(typeof(TerrainComp).Assembly, "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769",
        "648F3F8ED7B44C3D3CD612ACD782743D9E03AF7E60B7FE72D5827523E95505FD", "72F77A0E9C70CF0329E9F1F58687BBA5DC9FC77F203BC1826F3A3CA1A7B81312");

    /// <summary>
    /// Shared by both Prepare methods. It checks the terrain assembly's build and the game's, then
    /// resolves min, max and the precision raise method. It returns the operations type so
    /// PrepareHearth can resolve the smooth method from it.
    /// </summary>
    private static Type Terrain(Assembly assembly)
    {
        Guard.Build(assembly, TerrainBuild); CheckGame();
        var operations = Guard.Type(assembly, "TerrainTools.Core.TerrainOperations");
        var api = Guard.Type(assembly, "AdvancedHeightMap.API.AdvancedHeightMapAPI");
        min = Guard.Method(api, "GetMinHeightChange", typeof(float)); max = Guard.Method(api, "GetMaxHeightChange", typeof(float));
        raise = Guard.Method(operations, "PreciseRaiseTerrain", typeof(void), typeof(TerrainComp), typeof(Vector3), typeof(float));
        return operations;
    }
    /// <summary>
    /// Active only when terrain and unlimited are loaded and advancedHeightMap is not. The unpatch
    /// and flag reset come before that check, so a repeated call with a changed set of assemblies
    /// leaves no earlier limit patch behind.
    /// </summary>
    internal static void PrepareLimits(Assembly terrain, Assembly unlimited, Assembly advancedHeightMap)
    {
        new Harmony(LimitOwner).UnpatchSelf();
        limitMatched = limitEnabled = limitPending = false;
        if (terrain is null || unlimited is null || advancedHeightMap is not null) { CompatibilityInstaller.Info("Terrain.PrecisionLimits: optional integration inactive."); return; }
        Terrain(terrain);
        Guard.Build(unlimited, UnlimitedBuild); var main = Guard.Type(unlimited, "Digitalroot.HeightmapUnlimitedJvL.Main");
        unlimitedMin = Guard.Method(main, "Min", typeof(float)); unlimitedMax = Guard.Method(main, "Max", typeof(float));
        // Harmony runs RewriteLimits during Patch, so limitMatched already holds its verdict by
        // the time Verify reads it.
        new Harmony(LimitOwner).Patch(raise, transpiler: Guard.Hook(typeof(PrecisionTerrainPatch), nameof(RewriteLimits), 400)); limitPending = true;
    }
    internal static void PrepareHearth(Assembly terrain, Assembly hearth)
    {
        // Clearing fillResults matters because Verify counts its entries; stale keys from an
        // earlier call would break the count of five.
        new Harmony(FillOwner).UnpatchSelf(); fillResults.Clear(); fillPending = fillEnabled = false;
        if (terrain is null || hearth is null) { CompatibilityInstaller.Info("Terrain.HearthBelow.Precision: optional integration inactive."); return; }
        // Both assemblies are present here, so a missing decoder is treated as a hard error rather
        // than as an inactive integration.
        if (!HearthTerrainPatch.PrecisionDecoderAvailable) throw new InvalidOperationException("HearthBelow repair decoder is unavailable.");
        Guard.Build(hearth, HearthBuild); var operations = Terrain(terrain); indexType = Guard.Type(terrain, "TerrainTools.Core.TerrainOperations+HeightIndex"); indexEnumerator = typeof(IEnumerator<>).MakeGenericType(indexType);
        // Index is read from the height-index local in the inserted IL and passed as the int
        // vertex argument, so its type is checked up front.
        index = AccessTools.DeclaredField(indexType, "Index") ?? throw new MissingFieldException(indexType.FullName, "Index"); if (index.FieldType != typeof(int)) throw new MissingFieldException(indexType.FullName, "Index");
        var smooth = Guard.Method(operations, "PreciseSmoothTerrain", typeof(void), typeof(TerrainComp), typeof(Vector3));
        var world = Guard.Type(hearth, "HearthBelow.VoxelMagic.VoxelWorld"); var operation = Guard.Type(hearth, "HearthBelow.VoxelMagic.CarveOp"); var voxelType = Guard.Type(hearth, "HearthBelow.VoxelMagic.VoxelOpType");
        // Depth is the field that RewriteVoxelRaise expects the clamped raise delta to be stored
        // into.
        voxelOperationType = operation; opDepth = AccessTools.DeclaredField(operation, "Depth") ?? throw new MissingFieldException(operation.FullName, "Depth"); if (opDepth.FieldType != typeof(float)) throw new MissingFieldException(operation.FullName, "Depth");
        var terrainPatch = Guard.Type(hearth, "HearthBelow.Patches.TerrainComp_InternalDoOperation_Patch"); var placement = Guard.Type(hearth, "HearthBelow.Patches.TerrainOp_Awake_Patch");
        var spin = Guard.Type(terrain, "TerrainTools.Core.GroundLevelSpinner"); overlayType = Guard.Type(terrain, "TerrainTools.Visualization.OverlayVisualizer"); digProfile = Guard.Type(hearth, "HearthBelow.Digging.DigProfile");
        // Created without a target, so get_Value must be static; CreateDelegate throws here
        // otherwise.
        spinner = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), Guard.Method(spin, "get_Value", typeof(float)));
        shapeOf = Guard.Method(world, "ShapeOf", typeof(byte), typeof(bool)); newOp = Guard.Method(world, "NewOp", operation, voxelType, typeof(byte), typeof(Vector3), typeof(float));
        voxelOperations = Guard.Method(terrainPatch, "ApplyAsVoxelOps", typeof(void), typeof(Vector3), typeof(TerrainOp.Settings));
        hearthAwake = Guard.Method(placement, "Prefix", typeof(void), typeof(TerrainOp));
        voxelRaise = Guard.Method(world, "RaiseAt", typeof(bool), typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(bool));
        voxelSmooth = Guard.Method(world, "SmoothAt", typeof(bool), typeof(Vector3), typeof(float), typeof(float));
        flattenAt = Guard.Method(world, "FlattenAt", typeof(bool), typeof(Vector3), typeof(float), typeof(bool));
        flatten = (Func<Vector3, float, bool, bool>)Delegate.CreateDelegate(typeof(Func<Vector3, float, bool, bool>), flattenAt);
        clampRaise = Guard.Method(world, "ClampRaiseDelta", typeof(float), typeof(float)); clampDelta = (Func<float, float>)Delegate.CreateDelegate(typeof(Func<float, float>), clampRaise);
        // Each target is seeded with false before patching, so one whose transpiler never runs
        // still fails Verify.
        var harmony = new Harmony(FillOwner); foreach (var target in new[] { raise, smooth, voxelRaise, voxelSmooth, hearthAwake }) fillResults.Add(target, false);
        // Only raise and smooth get the Begin and End bracket through Add; the three hearth
        // targets get a transpiler alone, which is what Registered expects.
        Add(harmony, raise, nameof(RewriteRaise)); Add(harmony, smooth, nameof(RewriteSmooth));
        harmony.Patch(voxelRaise, transpiler: Guard.Hook(typeof(PrecisionTerrainPatch), nameof(RewriteVoxelRaise), 400));
        harmony.Patch(voxelSmooth, transpiler: Guard.Hook(typeof(PrecisionTerrainPatch), nameof(RewriteVoxelSmooth), 400));
        harmony.Patch(hearthAwake, transpiler: Guard.Hook(typeof(PrecisionTerrainPatch), nameof(RewritePlacement), 400));
        fillPending = true;
    }
    private static void Add(Harmony harmony, MethodInfo target, string rewrite) => harmony.Patch(target,
        prefix: Guard.Hook(typeof(PrecisionTerrainPatch), nameof(Begin), 400), transpiler: Guard.Hook(typeof(PrecisionTerrainPatch), rewrite, 400), finalizer: Guard.Hook(typeof(PrecisionTerrainPatch), nameof(End), 400));

    internal static void Verify()
    {
        // GetPatchInfo returns null for an unpatched method, which makes the nullable comparison
        // false and disables the integration.
        if (limitPending) { limitPending = false; limitEnabled = limitMatched && Harmony.GetPatchInfo(raise)?.Transpilers.Count(p => p.owner == LimitOwner) == 1;
            if (limitEnabled) CompatibilityInstaller.Info("Terrain.PrecisionLimits: APPLIED; precision raising uses Heightmap Unlimited JvL limits.");
            else { new Harmony(LimitOwner).UnpatchSelf(); CompatibilityInstaller.Error("Terrain.PrecisionLimits: NOT APPLIED; precision raise IL or registration changed."); } }
        if (!fillPending) return;
        // Both Ready conditions are required, and each of the five targets must have matched its
        // IL and be registered under FillOwner.
        fillPending = false; fillEnabled = HearthTerrainPatch.PrecisionReady && fillResults.Count == 5 && fillResults.All(pair => pair.Value && Registered(pair.Key));
        if (fillEnabled) CompatibilityInstaller.Info("Terrain.HearthBelow.Precision: APPLIED; precision tools also fill pickaxe cuts.");
        else { new Harmony(FillOwner).UnpatchSelf(); CompatibilityInstaller.Error("Terrain.HearthBelow.Precision: NOT APPLIED; decoder, writer, or precision IL verification failed."); }
    }

    /// <summary>
    /// Expects one transpiler for every target. Prefix and finalizer counts are 0 for the voxel and
    /// placement targets and 1 for raise and smooth, mirroring how PrepareHearth patched them.
    /// </summary>
    private static bool Registered(MethodBase method)
    {
        var info = Harmony.GetPatchInfo(method);
        var expected = method == voxelRaise || method == voxelSmooth || method == hearthAwake ? 0 : 1;
        return info is not null && info.Prefixes.Count(p => p.owner == FillOwner) == expected && info.Transpilers.Count(p => p.owner == FillOwner) == 1 && info.Finalizers.Count(p => p.owner == FillOwner) == expected;
    }

    private static IEnumerable<CodeInstruction> RewriteLimits(IEnumerable<CodeInstruction> instructions)
    {
        // The edit works on copies, so a failed match can return the untouched original list.
        var original = instructions.ToList(); var code = original.Select(i => new CodeInstruction(i)).ToList();
        // It needs exactly one min call, immediately followed by the only max call. A negative
        // site means no unique match was found.
        int site = ILMatch.Unique(code, i => code[i].Calls(min)); limitMatched = site >= 0 && ILMatch.Shape(code, site, ILMatch.Calls(min), ILMatch.Calls(max)) && code.Count(i => i.Calls(max)) == 1;
        if (!limitMatched) { ILMatch.Lost(ref limitEnabled, "Terrain.PrecisionLimits", "precision limits changed"); return original; }
        // Both replacements were resolved as parameterless float getters, like min and max, so
        // swapping operands leaves the stack unchanged.
        code[site].operand = unlimitedMin; code[site + 1].operand = unlimitedMax; return code;
    }

    /// <summary>
    /// Expects comp.m_levelDelta[index] to be clamped between the limits and then flagged in
    /// m_modifiedHeight. The clamp is replaced by Raised with five extra arguments: comp, target,
    /// step, the vertex Index and local 3. Skipped is inserted right after local 3 is set to local
    /// 1 plus step. Inserting at clampAt first keeps skipAt valid, because skipAt must lie before
    /// clampAt.
    /// </summary>
    private static IEnumerable<CodeInstruction> RewriteRaise(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) => Transpile(instructions, __originalMethod, code =>
    {
        int clampAt = ILMatch.Site(code, i => code[i].Calls(clamp));
        int skipAt = ILMatch.Site(code, i => ILMatch.Shape(code, i - 4, ILMatch.IsLoad(1), ILMatch.Is(OpCodes.Ldarg_2), ILMatch.Is(OpCodes.Add), ILMatch.IsStore(3), ILMatch.Is(OpCodes.Ldarg_2)));
        // IsMinimum and IsMaximum accept the limit calls before or after RewriteLimits, so this
        // match works in either patch order.
        if (!ILMatch.Shape(code, clampAt - 11, ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(levelDelta), ILMatch.IsLoad(6), ILMatch.Loads(index),
            ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(levelDelta), ILMatch.IsLoad(6), ILMatch.Loads(index), ILMatch.Is(OpCodes.Ldelem_R4), IsMinimum, IsMaximum,
            ILMatch.Calls(clamp), ILMatch.Is(OpCodes.Stelem_R4), ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(modifiedHeight), ILMatch.IsLoad(6), ILMatch.Loads(index), ILMatch.Is(OpCodes.Ldc_I4_1), ILMatch.Is(OpCodes.Stelem_I1)) ||
            skipAt < 0 || skipAt >= clampAt || !PrecisionLocals(__originalMethod)) return false;
        code[clampAt].operand = raised;
        code.InsertRange(clampAt, [new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Ldarg_2), Load(6), new CodeInstruction(OpCodes.Ldfld, index), Load(3)]);
        code.InsertRange(skipAt, [new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Ldarg_2), Load(6), new CodeInstruction(OpCodes.Ldfld, index), Load(2), Load(3), new CodeInstruction(OpCodes.Call, skipped)]);
        return true;
    });

    /// <summary>
    /// Expects comp.m_smoothDelta[index] = Clamp(local 4 + local 3, -1, 1) followed by the modified
    /// flag. The clamp becomes Smoothed, which also receives comp, target, the vertex Index, local
    /// 2 and local 4.
    /// </summary>
    private static IEnumerable<CodeInstruction> RewriteSmooth(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) => Transpile(instructions, __originalMethod, code =>
    {
        int clampAt = ILMatch.Site(code, i => code[i].Calls(clamp));
        if (!ILMatch.Shape(code, clampAt - 9, ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(smoothDelta), ILMatch.IsLoad(6), ILMatch.Loads(index),
            ILMatch.IsLoad(4), ILMatch.IsLoad(3), ILMatch.Is(OpCodes.Add), NegativeOne, PositiveOne, ILMatch.Calls(clamp), ILMatch.Is(OpCodes.Stelem_R4),
            ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(modifiedHeight), ILMatch.IsLoad(6), ILMatch.Loads(index), ILMatch.Is(OpCodes.Ldc_I4_1), ILMatch.Is(OpCodes.Stelem_I1)) || !PrecisionLocals(__originalMethod)) return false;
        code[clampAt].operand = smoothed;
        code.InsertRange(clampAt, [new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_1), Load(6), new CodeInstruction(OpCodes.Ldfld, index),
            Load(2), Load(4)]);
        return true;
    });

    /// <summary>
    /// Expects a tail of `return FlattenAt(arg 0, arg 1, arg 4)` and arg 2 passing through
    /// ClampRaiseDelta into Depth. The flatten call is retargeted to PrecisionFlatten. Inserting
    /// ldarg.1 before the clamp call turns it into PrecisionDelta(delta, radius). The footprint is
    /// then rewritten as well.
    /// </summary>
    private static IEnumerable<CodeInstruction> RewriteVoxelRaise(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) => Transpile(instructions, __originalMethod, code =>
    {
        int flattenSite = ILMatch.Unique(code, i => code[i].Calls(flattenAt)), clampAt = ILMatch.Site(code, i => code[i].Calls(clampRaise));
        if (!ILMatch.Shape(code, flattenSite - 3, ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Is(OpCodes.Ldarg_1), Arg4, ILMatch.Calls(flattenAt), ILMatch.Is(OpCodes.Ret)) ||
            !ILMatch.Shape(code, clampAt - 1, ILMatch.Is(OpCodes.Ldarg_2), ILMatch.Calls(clampRaise), i => i.StoresField(opDepth)) ||
            !ILMatch.Locals(__originalMethod, 1, (0, voxelOperationType))) return false;
        code[flattenSite].operand = precisionFlatten; code[clampAt].operand = precisionDelta; code.Insert(clampAt, new CodeInstruction(OpCodes.Ldarg_1));
        return RewriteVoxelFootprint(code, ILMatch.Is(OpCodes.Ldc_I4_5), Arg4);
    });

    private static IEnumerable<CodeInstruction> RewriteVoxelSmooth(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) => Transpile(instructions, __originalMethod, code =>
        RewriteVoxelFootprint(code, ILMatch.Is(OpCodes.Ldc_I4_4), ILMatch.Is(OpCodes.Ldc_I4_0)));

    /// <summary>
    /// Matches ShapeOf(kind, square) followed by NewOp with Clamp(radius, 0.5, 6). PrecisionRadius
    /// is inserted right after the radius load, and ldarg.1 plus PrecisionShape right before
    /// ShapeOf. The later index is patched first so shape still points at the call. For a marked
    /// radius the footprint becomes square with radius 1, which survives the clamp to [0.5, 6].
    /// </summary>
    private static bool RewriteVoxelFootprint(List<CodeInstruction> code, Func<CodeInstruction, bool> kind, Func<CodeInstruction, bool> square)
    {
        int shape = ILMatch.Site(code, i => code[i].Calls(shapeOf));
        if (!ILMatch.Shape(code, shape - 2, kind, square, ILMatch.Calls(shapeOf), ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Is(OpCodes.Ldarg_1), Half, Six, ILMatch.Calls(clamp), ILMatch.Calls(newOp)) || !ILMatch.Plain(code[shape + 3])) return false;
        code.Insert(shape + 3, new CodeInstruction(OpCodes.Call, precisionRadius)); code.InsertRange(shape, [new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Call, precisionShape)]);
        return true;
    }

    /// <summary>
    /// Expects ApplyAsVoxelOps(local 0, local 1), with m_level on local 1 set to false afterwards.
    /// The inserted dup copies the settings reference for PreparePlacement(settings, operation), so
    /// ApplyAsVoxelOps still receives the original argument.
    /// </summary>
    private static IEnumerable<CodeInstruction> RewritePlacement(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) => Transpile(instructions, __originalMethod, code =>
    {
        int call = ILMatch.Site(code, i => code[i].Calls(voxelOperations));
        if (!ILMatch.Shape(code, call - 2, ILMatch.IsLoad(0), ILMatch.IsLoad(1), ILMatch.Calls(voxelOperations), ILMatch.IsLoad(1), ILMatch.Is(OpCodes.Ldc_I4_0), i => i.StoresField(levelSetting)) ||
            !ILMatch.Locals(__originalMethod, 3, (0, typeof(Vector3)), (1, typeof(TerrainOp.Settings)), (2, digProfile))) return false;
        code.InsertRange(call, [new CodeInstruction(OpCodes.Dup), new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, preparePlacement)]); return true;
    });

    /// <summary>
    /// The inserted IL loads locals 2, 3, 4 and 6 by slot number, so the exact seven-slot layout
    /// must match or those loads would read the wrong values.
    /// </summary>
    private static bool PrecisionLocals(MethodBase method) => ILMatch.Locals(method, 7, (0, typeof(int)), (1, typeof(float)), (2, typeof(float)), (3, typeof(float)), (4, typeof(float)), (5, indexEnumerator), (6, indexType));
    private static bool IsMinimum(CodeInstruction instruction) => instruction.Calls(min) || unlimitedMin is not null && instruction.Calls(unlimitedMin);
    private static bool IsMaximum(CodeInstruction instruction) => instruction.Calls(max) || unlimitedMax is not null && instruction.Calls(unlimitedMax);
    private static bool NegativeOne(CodeInstruction instruction) => instruction.opcode == OpCodes.Ldc_R4 && Equals(instruction.operand, -1f);
    private static bool PositiveOne(CodeInstruction instruction) => instruction.opcode == OpCodes.Ldc_R4 && Equals(instruction.operand, 1f);
    private static bool Half(CodeInstruction instruction) => instruction.opcode == OpCodes.Ldc_R4 && Equals(instruction.operand, 0.5f);
    private static bool Six(CodeInstruction instruction) => instruction.opcode == OpCodes.Ldc_R4 && Equals(instruction.operand, 6f);
    /// <summary>
    /// Accepts either form of the ldarg.s operand: a ParameterInfo or a raw byte index.
    /// </summary>
    private static bool Arg4(CodeInstruction instruction) => instruction.opcode == OpCodes.Ldarg_S && (instruction.operand as ParameterInfo is { Position: 4 } || Equals(instruction.operand, (byte)4));
    /// <summary>
    /// Uses the short form, so only slots 0 to 255 can be addressed, which covers the slots used
    /// here.
    /// </summary>
    private static CodeInstruction Load(int slot) => new CodeInstruction(OpCodes.Ldloc_S, (byte)slot);
    private static MethodInfo Hook(string name) => AccessTools.DeclaredMethod(typeof(PrecisionTerrainPatch), name);
    /// <summary>
    /// Records each target's result for Verify. On failure it reports through ILMatch.Lost and
    /// returns the unmodified instructions.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase method, Func<List<CodeInstruction>, bool> edit)
    {
        var original = instructions.ToList(); var code = original.Select(i => new CodeInstruction(i)).ToList();
        if (fillResults[method] = edit(code)) return code;
        ILMatch.Lost(ref fillEnabled, "Terrain.HearthBelow.Precision", "precision tool IL changed on " + method.Name); return original;
    }
    /// <summary>
    /// Reports the world height after adjusting by the amount the clamp cut. For example, with
    /// position.y 10, height 2, value 5 and maximum 3, clamped is 3 and 10 + 2 + 3 - 5 = 10 is
    /// reported. The game still receives the clamped value.
    /// </summary>
    private static float Raised(float value, float minimum, float maximum, TerrainComp comp, Vector3 target, float step, int vertex, float height) { var clamped = Mathf.Clamp(value, minimum, maximum); if (Ready) HearthTerrainPatch.PrecisionRaise(comp, target, step, vertex, comp.transform.position.y + height + clamped - value); return clamped; }
    /// <summary>
    /// Reports only when the requested height (local 1 plus step) is below the current height; at
    /// world height position.y plus height.
    /// </summary>
    private static void Skipped(TerrainComp comp, Vector3 target, float step, int vertex, float height, float requested) { if (Ready && requested < height) HearthTerrainPatch.PrecisionRaise(comp, target, step, vertex, comp.transform.position.y + height); }
    /// <summary>
    /// Reports the height implied by the clamped smooth delta, measured against the delta held
    /// before this step.
    /// </summary>
    private static float Smoothed(float value, float minimum, float maximum, TerrainComp comp, Vector3 target, int vertex, float height, float previous) { var clamped = Mathf.Clamp(value, minimum, maximum); if (Ready) HearthTerrainPatch.PrecisionSmooth(comp, target, vertex, comp.transform.position.y + height + clamped - previous); return clamped; }
    /// <summary>
    /// Checked at every call, so the hooks fall back to plain clamping if the decoder stops being
    /// ready after Verify.
    /// </summary>
    private static bool Ready => fillEnabled && HearthTerrainPatch.PrecisionReady;
    /// <summary>
    /// Only a marked radius (negative infinity) forces a square shape; otherwise the original
    /// square flag is kept.
    /// </summary>
    private static bool PrecisionShape(bool square, float radius) => square || Ready && float.IsNegativeInfinity(radius);
    /// <summary>
    /// Marked radii become 1 so Clamp and NewOp never see negative infinity.
    /// </summary>
    private static float PrecisionRadius(float radius) => Ready && float.IsNegativeInfinity(radius) ? 1f : radius;
    /// <summary>
    /// For a marked radius the flatten early-exit is skipped and false is returned, so RaiseAt goes
    /// on to build its carve operation.
    /// </summary>
    private static bool PrecisionFlatten(Vector3 point, float radius, bool square) => !Ready || !float.IsNegativeInfinity(radius) ? flatten(point, radius, square) : false;
    /// <summary>
    /// Under the marker, positive deltas below 0.1 bypass ClampRaiseDelta. For example, 0.05 passes
    /// unchanged, while 0.2, 0 or any unmarked delta goes through clampDelta.
    /// </summary>
    private static float PrecisionDelta(float delta, float radius) => Ready && float.IsNegativeInfinity(radius) && delta > 0f && delta < 0.1f ? delta : clampDelta(delta);
    private static void PreparePlacement(TerrainOp.Settings settings, TerrainOp operation)
    {
        // Only operations with an overlay visualizer among their children are marked, so other
        // terrain operations keep the hearth defaults.
        if (!Ready || !operation.GetComponentInChildren(overlayType)) return;
        if (settings.m_smooth) settings.m_smoothRadius = float.NegativeInfinity;
        // Only non-negative raises are marked, and their delta is replaced by the current spinner
        // value.
        if (settings.m_raise && settings.m_raiseDelta >= 0f) { settings.m_raiseRadius = float.NegativeInfinity; settings.m_raiseDelta = spinner(); }
    }

    /// <summary>
    /// The Ready value is captured in __state so End pairs with Begin even if Ready changes during
    /// the call.
    /// </summary>
    private static void Begin(out bool __state) { __state = Ready; if (__state) HearthTerrainPatch.Begin(); }
    /// <summary>
    /// Harmony rethrows whatever a finalizer returns, so HearthTerrainPatch.End decides the outcome
    /// only when Begin ran; otherwise the original exception passes through unchanged.
    /// </summary>
    private static Exception End(Exception __exception, bool __state) => __state ? HearthTerrainPatch.End(__exception) : __exception;
}
