/*
 * Lets stored terrain offsets decoded by the farlands assembly reach the current terrain limits
 * instead of its fixed ±8 clamp, and adds those limits to cache identity strings so identities
 * differ when the limits differ. The limits come from the unlimited assembly's MinAbs and Max
 * getters when it is supplied, and are 8 otherwise. Prepare resolves every reflected member,
 * checks the decoder IL and installs three patches: a decoder postfix, a building-store transpiler
 * and a world-identity postfix. Verify must run afterwards, before any patch has an effect,
 * because the hooks stay inert until it sets enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace RenneVio
{
  // JVL's separately installed DLL supplies the terrain limits when present;
  // ru.ivest.farlands owns the stored offsets. No-JVL fallback and offset caps are 8 m.
  internal static class FarLandsTerrainPatch
  {
    /// <summary>
    /// Method handles used only to recognise calls during IL shape checks; apply is the game method
    /// whose current IL must still show the expected limits.
    /// </summary>
    private static readonly MethodInfo minimum = Guard.Method(typeof(Math), "Min", typeof(float),
      new[] { typeof(float), typeof(float) });
    private static readonly MethodInfo maximum = Guard.Method(typeof(Math), "Max", typeof(float),
      new[] { typeof(float), typeof(float) });
    private static readonly MethodInfo isNaN = Guard.Method(typeof(float), "IsNaN", typeof(bool),
      new[] { typeof(float) });
    private static readonly MethodInfo clamp = Guard.Method(typeof(Mathf), "Clamp", typeof(float),
      new[] { typeof(float), typeof(float), typeof(float) });
    private static readonly MethodInfo apply = Guard.Method(typeof(TerrainComp), "ApplyToHeightmap",
      typeof(void), new[] { typeof(Texture2D), typeof(List<float>), typeof(float[]), typeof(float[]), typeof(Heightmap) });
    /// <summary>
    /// Call target that the building transpiler inserts into the store factory's IL.
    /// </summary>
    private static readonly MethodInfo cacheIdentity = AccessTools.DeclaredMethod(
      typeof(FarLandsTerrainPatch), nameof(CacheIdentity));
    /// <summary>
    /// Members resolved by Prepare and then read by the hooks; they stay null if Prepare returns
    /// early.
    /// </summary>
    private static MethodInfo parse;
    private static MethodInfo buildings;
    private static MethodInfo worldIdentity;
    private static MethodInfo openBuildings;
    /// <summary>
    /// Both return positive magnitudes; Decoded and CacheIdentity negate minDistance to get the
    /// lower bound.
    /// </summary>
    private static Func<float> minDistance;
    private static Func<float> maxOffset;
    private static FieldInfo path;
    private static FieldInfo identity;
    private static FieldInfo codec;
    private static FieldInfo seed;
    private static FieldInfo uid;
    /// <summary>
    /// delta reads a decoded zone's Delta array; rebuild makes a new zone that copies every other
    /// field and takes the given array as its Delta.
    /// </summary>
    private static AccessTools.FieldRef<object, float[]> delta;
    private static Func<object, float[], object> rebuild;
    /// <summary>
    /// Null when no unlimited assembly is supplied, and then the limit checks expect the literal 8.
    /// </summary>
    private static MethodInfo minGetter;
    private static MethodInfo maxGetter;

    internal const string Guid = "ru.ivest.farlands";
    internal const string Owner = "RenneVio.Terrain.FarLands";
    private const string Group = "Terrain.FarLands";
    private const string UnlimitedBuild =
      "F7C2C869CA3CAE30309D657984197B700C9E541C6C18D264AE8E422A9969D4A9";
    /// <summary>
    /// pending is set once all patches are installed and cleared by the first Verify; enabled gates
    /// every hook; rewritten records whether the transpiler's edit succeeded.
    /// </summary>
    private static bool pending;
    private static bool enabled;
    private static bool rewritten;

    internal static void Prepare(Assembly farlands, Assembly unlimited)
    {
      // Removes anything this owner patched in an earlier Prepare and resets the flags, so a rerun
      // starts with inert hooks and no duplicate patches.
      Harmony patcher = new Harmony(Owner);
      patcher.UnpatchSelf();
      enabled = pending = rewritten = false;
      if (farlands == null || Guard.KnownServerBuild()) {
        CompatibilityInstaller.Info("Terrain.FarLands: optional integration inactive.");
        return;
      }
      Guard.Build(farlands, "5840564ED6910B4648DBE13F2267B38EF609AA96D1D0EFE72B068031B6257BE6");
      Guard.Build(typeof(TerrainComp).Assembly,
        "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
      maxGetter = minGetter = null;
      // Defaults give the bounds -8 and 8, which match the decoder's own clamp.
      minDistance = maxOffset = () => 8F;
      if (unlimited != null) {
        Guard.Build(unlimited, UnlimitedBuild);
        Type main = Guard.Type(unlimited, "Digitalroot.HeightmapUnlimitedJvL.Main");
        minGetter = Guard.Method(main, "MinAbs", typeof(float));
        maxGetter = Guard.Method(main, "Max", typeof(float));
        // Each delegate calls the static getter on every invocation, so a change in the returned
        // limit is seen on the next decode or identity call.
        minDistance = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), minGetter);
        maxOffset = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), maxGetter);
      }
      Type zone = Guard.Type(farlands, "FarLands.ZoneEdit");
      parse = Guard.Method(Guard.Type(farlands, "FarLands.TerrainCompData"), "Parse", zone,
        new[] { typeof(int), typeof(int), typeof(byte[]) });
      // Reject any IL drift before the postfix is installed.
      if (!DecoderShape(PatchProcessor.GetOriginalInstructions(parse), parse)) {
        throw new NotSupportedException("FarLands terrain decoder IL changed.");
      }
      delta = AccessTools.FieldRefAccess<object, float[]>(Field(zone, "Delta", typeof(float[])));
      var zoneValue = Expression.Parameter(typeof(object));
      var source = Expression.Parameter(typeof(float[]));
      var value = Expression.Convert(zoneValue, zone);
      // Compiles to the equivalent of new ZoneEdit(z.ZoneX, z.ZoneZ, z.Operations, source,
      // z.Paint, z.Painted), boxed as object. It is compiled once here so Decoded does not use
      // reflection per call.
      rebuild = Expression.Lambda<Func<object, float[], object>>(Expression.Convert(Expression.New(
        zone.GetConstructor(new[] { typeof(int), typeof(int), typeof(int), typeof(float[]), typeof(uint[]), typeof(bool[]) })
        ?? throw new MissingMethodException(zone.FullName, ".ctor"),
        Expression.Field(value, Field(zone, "ZoneX", typeof(int))),
        Expression.Field(value, Field(zone, "ZoneZ", typeof(int))),
        Expression.Field(value, Field(zone, "Operations", typeof(int))), source,
        Expression.Field(value, Field(zone, "Paint", typeof(uint[]))),
        Expression.Field(value, Field(zone, "Painted", typeof(bool[])))), typeof(object)),
        zoneValue, source).Compile();
      worldIdentity = Guard.Method(Guard.Type(farlands, "FarLands.WorldIdentity"), "Of", typeof(string),
        new[] { Guard.Type(farlands, "FarLands.WorldSampler"), typeof(WorldGenerator), typeof(int), typeof(float) });
      // state is a compiler-generated closure, and buildings is its lambda that returns the
      // building tile store.
      Type state = Guard.Type(farlands, "FarLands.FarBuildings+<>c__DisplayClass85_1");
      Type cell = Guard.Type(farlands, "FarLands.BuildingCell");
      Type codecType = Guard.Type(farlands, "FarLands.BuildingCodec");
      Type store = Guard.Type(farlands, "FarLands.TileStore`1").MakeGenericType(cell);
      buildings = Guard.Method(state, "<.ctor>b__4", store);
      path = Field(state, "path", typeof(string));
      identity = Field(state, "identity", typeof(string));
      seed = Field(state, "seed", typeof(int));
      uid = Field(state, "uid", typeof(long));
      codec = Field(codecType, "Instance", codecType);
      openBuildings = AccessTools.DeclaredMethod(Guard.Type(farlands, "FarLands.TileStore"), "Open")
        .MakeGenericMethod(cell);
      // Open must be static, return the closed store type and take (string, string, codec, int,
      // long, string), because the transpiler relies on that argument order.
      if (!openBuildings.IsStatic || openBuildings.ReturnType != store
          || !openBuildings.GetParameters().Select(p => p.ParameterType)
            .SequenceEqual(new[] { typeof(string), typeof(string),
              Guard.Type(farlands, "FarLands.ITileCodec`1").MakeGenericType(cell), typeof(int), typeof(long), typeof(string) })) {
        throw new MissingMethodException("FarLands.TileStore", "Open");
      }
      HarmonyMethod tail = Guard.Hook(typeof(FarLandsTerrainPatch), nameof(Decoded), 400);
      HarmonyMethod edit = Guard.Hook(typeof(FarLandsTerrainPatch), nameof(RewriteBuildings), 400);
      // If any of the three patches fails, all of this owner's patches are removed before the
      // exception is rethrown, so no partial set stays installed.
      try {
        patcher.Patch(parse, postfix: tail);
        patcher.Patch(buildings, transpiler: edit);
        patcher.Patch(worldIdentity, postfix: Guard.Hook(typeof(FarLandsTerrainPatch), nameof(WorldIdentity), 400));
      } catch {
        patcher.UnpatchSelf();
        throw;
      }
      pending = true;
    }

    /// <summary>
    /// Throws MissingFieldException both when the field is absent and when its declared type
    /// differs from expected.
    /// </summary>
    private static FieldInfo Field(Type type, string name, Type expected)
    {
      FieldInfo field = AccessTools.DeclaredField(type, name);
      if (field == null || field.FieldType != expected) {
        throw new MissingFieldException(type.FullName, name);
      }
      return field;
    }

    // Verification checks all three installed owners at the first activation
    // point. Failure unpatches our owner so JVL, FarLands, or the vanilla
    // endpoint governs.
    internal static void Verify()
    {
      // Only the first Verify after a successful Prepare does any work.
      if (!pending) {
        return;
      }
      pending = false;
      // Uses current IL, which includes other owners' patches. The decoder clamp and game limits
      // must still match, the transpiler edit must have succeeded, and each patched method must
      // carry exactly one patch of this owner. Short-circuiting stops at the first failed check.
      enabled = rewritten
        && DecoderShape(PatchProcessor.GetCurrentInstructions(parse), parse)
        && GameLimitsShape(PatchProcessor.GetCurrentInstructions(apply))
        && OwnedOnce(Harmony.GetPatchInfo(buildings)?.Transpilers)
        && OwnedOnce(Harmony.GetPatchInfo(parse)?.Postfixes)
        && OwnedOnce(Harmony.GetPatchInfo(worldIdentity)?.Postfixes);
      if (enabled) {
        CompatibilityInstaller.Info("Terrain.FarLands: APPLIED; saved offsets follow effective terrain limits; derived terrain, building and forest caches include those limits.");
        return;
      }
      new Harmony(Owner).UnpatchSelf();
      CompatibilityInstaller.Error("Terrain.FarLands: NOT APPLIED; decoder, game limits or cache identity verification failed; vendor behavior retained.");
    }

    private static bool OwnedOnce(IEnumerable<Patch> patches)
    {
      // False when there is no patch info, and also when this owner has zero patches or more than
      // one.
      return patches != null && patches.Count(p => p.owner == Owner) == 1;
    }

    // FarLands clamps decoded zone offsets to a fixed 8 m; this confirms that
    // clamp is still in place and is the only one.
    internal static bool DecoderShape(List<CodeInstruction> code, MethodBase method)
    {
      // The pattern ends at the Math.Max call, nine instructions after its start. It reads as
      // array[local8] = NaN(local10) ? … : Math.Max(-8, Math.Min(8, local10)), and requiring a
      // single Math.Min call rules out a second clamp.
      int site = ILMatch.Site(code, i => code[i].Calls(maximum));
      if (!ILMatch.Locals(method, 18, (4, typeof(float[])), (8, typeof(int)), (9, typeof(float)), (10, typeof(float)))) {
        return false;
      }
      if (!ILMatch.Shape(code, site - 9, ILMatch.IsLoad(4), ILMatch.IsLoad(8),
        ILMatch.IsLoad(10), ILMatch.Calls(isNaN), ILMatch.Is(OpCodes.Brtrue),
        i => i.Is(OpCodes.Ldc_R4, -8F), i => i.Is(OpCodes.Ldc_R4, 8F),
        ILMatch.IsLoad(10), ILMatch.Calls(minimum), ILMatch.Calls(maximum),
        ILMatch.Is(OpCodes.Br))) {
        return false;
      }
      return code.Count(i => i.Calls(minimum)) == 1;
    }

    private static bool GameLimitsShape(List<CodeInstruction> code)
    {
      // The pattern ends with Mathf.Clamp twelve instructions after its start, which is local7 =
      // Clamp(sum + local4 + local5, local6 - min, local6 + max). For example, base 30 with limits
      // 8 gives the range [22, 38].
      int site = ILMatch.Site(code, i => code[i].Calls(clamp));
      if (!ILMatch.Locals(apply, 11, (4, typeof(float)), (5, typeof(float)), (6, typeof(float)), (7, typeof(float)))) {
        return false;
      }
      return ILMatch.Shape(code, site - 12,
        ILMatch.IsLoad(4), ILMatch.Is(OpCodes.Add), ILMatch.IsLoad(5), ILMatch.Is(OpCodes.Add),
        ILMatch.IsStore(7), ILMatch.IsLoad(7), ILMatch.IsLoad(6),
        i => MinimumLimit(i), ILMatch.Is(OpCodes.Sub), ILMatch.IsLoad(6),
        i => MaximumLimit(i), ILMatch.Is(OpCodes.Add), ILMatch.Calls(clamp), ILMatch.IsStore(7));
    }

    private static bool MinimumLimit(CodeInstruction instruction)
    {
      return minGetter == null ? instruction.Is(OpCodes.Ldc_R4, 8F) : instruction.Calls(minGetter);
    }

    private static bool MaximumLimit(CodeInstruction instruction)
    {
      return maxGetter == null ? instruction.Is(OpCodes.Ldc_R4, 8F) : instruction.Calls(maxGetter);
    }

    /// <summary>
    /// Re-reads the raw bytes from the decoder's byte[] argument, because the decoder has already
    /// clamped to ±8. It skips six header ints and requires the entry count to equal the Delta
    /// length. Each entry is a flag, followed by two floats only when the flag is set.
    /// </summary>
    private static void Decoded(byte[] compressed, ref object __result)
    {
      if (!enabled) {
        return;
      }
      float[] values = delta(__result);
      // With MinAbs 16 and Max 16, a stored 3.5 + 7 = 10.5 stays 10.5, whereas the default limits
      // cut it to 8.
      float low = -minDistance();
      float high = maxOffset();
      using (MemoryStream memory = new MemoryStream(compressed, false))
      using (GZipStream gzip = new GZipStream(memory, CompressionMode.Decompress))
      using (BinaryReader reader = new BinaryReader(gzip)) {
        for (int i = 0; i < 6; i++) {
          reader.ReadInt32();
        }
        int count = reader.ReadInt32();
        if (count != values.Length) {
          throw new InvalidDataException("FarLands terrain height count changed after validation.");
        }
        for (int i = 0; i < count; i++) {
          // Unflagged entries have no float payload, so nothing more is read for them and the
          // decoder's value stays.
          if (!reader.ReadBoolean()) {
            continue;
          }
          float value = reader.ReadSingle() + reader.ReadSingle();
          // NaN or infinite sums keep the value the decoder already produced.
          if (float.IsNaN(value) || float.IsInfinity(value)) {
            continue;
          }
          values[i] = Mathf.Clamp(value, low, high);
        }
      }
      // values is the decoded zone's own array, edited in place above, and is then wrapped in a
      // new zone.
      __result = rebuild(__result, values);
    }

    private static IEnumerable<CodeInstruction> RewriteBuildings(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
      // The accepted IL is exactly Open(this.path, this.identity, BuildingCodec.Instance,
      // this.seed, this.uid, "buildings"); return, with no locals and the codec load at index 4.
      return Transpile(instructions, code => {
        int codecStart = ILMatch.Site(code, i => code[i].LoadsField(codec));
        if (!ILMatch.Locals(__originalMethod, 0) || code.Count != 12 || codecStart != 4
            || !ILMatch.Shape(code, 0, ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(path),
              ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(identity), ILMatch.Loads(codec),
              ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(seed), ILMatch.Is(OpCodes.Ldarg_0),
              ILMatch.Loads(uid), i => i.Is(OpCodes.Ldstr, "buildings"), ILMatch.Calls(openBuildings),
              ILMatch.Is(OpCodes.Ret))) {
          return false;
        }
        // Inserted right after the identity load, so the building store opens with
        // CacheIdentity(identity) rather than the raw string.
        code.Insert(codecStart, new CodeInstruction(OpCodes.Call, cacheIdentity));
        return true;
      });
    }

    private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions,
        Func<List<CodeInstruction>, bool> edit)
    {
      // The edit works on copies of the instructions, so a rejected edit still returns the
      // untouched original. Because rewritten stays false, Verify then leaves the integration
      // disabled.
      List<CodeInstruction> original = instructions.ToList();
      List<CodeInstruction> copy = original.Select(i => new CodeInstruction(i)).ToList();
      rewritten = edit(copy);
      if (rewritten) {
        return copy;
      }
      ILMatch.Lost(ref enabled, Group, "decoder or cache identity IL changed");
      return original;
    }

    /// <summary>
    /// The inserted call runs for the lifetime of the patch, so it checks enabled itself and
    /// returns the identity unchanged while inactive. When active, invariant round-trip formatting
    /// gives, for example, "abc" → "abc|dnc-terrain2|-8|8" with the default limits.
    /// </summary>
    private static string CacheIdentity(string original)
    {
      if (!enabled) {
        return original;
      }
      return FormattableString.Invariant($"{original}|dnc-terrain2|{-minDistance():R}|{maxOffset():R}");
    }

    private static void WorldIdentity(ref string __result)
    {
      // Applies the same suffix to the string returned by the world identity method, so identities
      // derived from it also change with the limits.
      __result = CacheIdentity(__result);
    }
  }
}
