/*
 * Makes FarLands' piece hiding, LOD updates and material lookups work alongside VPO's indirect
 * rendering by installing Harmony patches under one owner id. Prepare checks the builds, resolves
 * the VPO types and members through reflection, and installs every hook. Verify must run next: it
 * turns the patch on only if each hook is installed once and every IL rewrite matched, and
 * otherwise calls Reset to remove everything. While the patch is on, hiding a renderer also
 * disables its indirect instance and records it in a shared set. RestoreSuspended, Reset and Tick
 * turn those instances back on.
 */
namespace RenneVio;

using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

internal static class FarLandsRenderingPatch {
    /// <summary>
    /// Keys are the SHA-256 of the VPO file. Each value is the build Guard.Build accepts for the
    /// assembly that declares the instance element type.
    /// </summary>
    private static readonly Dictionary<string, string> IndirectBuilds = new() {
        ["749149620CC43ADF048B609DE057D6F8155DF65CE98620C670E0DB02417844E8"] = "1F978C5A5E005E2750D53A601E4CAEDFEF0328D851C55CEC6B6214DE040C0A4E",
        ["B44AA55759C0464ED10B0F1AC1E8FC8C5916A537E1FA1BD47A8B473ADFCFBE29"] = "3F98F7CC06CF5E9C5D4F2AEDA3D4F2C51BA5339F4B440898FAC1A7803F87373A"};
    /// <summary>
    /// Rewrite looks for calls to this setter and replaces them with calls to SetHidden, which
    /// takes the same renderer and bool arguments.
    /// </summary>
    private static readonly MethodInfo forceOff = AccessTools.PropertySetter(typeof(Renderer), nameof(Renderer.forceRenderingOff));
    private static readonly MethodInfo setHidden = AccessTools.DeclaredMethod(typeof(FarLandsRenderingPatch), nameof(SetHidden));
    /// <summary>
    /// Verify uses these records to confirm that each hook was installed exactly as requested.
    /// </summary>
    private static readonly List<(MethodInfo target, MethodInfo hook, HarmonyPatchType kind)> hooks = [];
    /// <summary>
    /// Add sets an entry to false for each transpiled method, and Rewrite sets it to true once the
    /// IL matches. An entry still false after patching makes Verify fail.
    /// </summary>
    private static readonly Dictionary<MethodBase, bool> rewrites = [];
    /// <summary>
    /// Maps each replacement material back to the material it came from.
    /// </summary>
    private static readonly Dictionary<Material, Material> sources = [];
    /// <summary>
    /// Holds the indirect instances that SetHidden disabled because their renderer was hidden, so
    /// they can be turned back on later.
    /// </summary>
    private static readonly HashSet<Behaviour> suspended = [];
    private static Type indirect = null!;                   // IndirectRendering.IndirectInstance
    private static Type batched = null!;                    // VPOBatchedPrefab
    private static AccessTools.FieldRef<object, bool> fallback = null!;
    private static Func<object, Behaviour[]> instances = null!;
    private static Action<GameObject> assignLods = null!;
    private const string Group = "FarLands.Rendering";
    private const string Owner = "RenneVio.FarLands.Rendering";
    /// <summary>
    /// pending means the patches are installed but not yet checked. enabled means Verify passed,
    /// and every hook is inert until then.
    /// </summary>
    private static bool pending, enabled;

    internal static void Prepare(Assembly? farlands, Assembly? vpo) {
        // This guard prevents a second install while patches from an earlier call are still
        // pending or applied.
        if (pending || Harmony.HasAnyPatches(Owner)) {
            return;
        }

        Reset();
        if (farlands is null || vpo is null) {
            CompatibilityInstaller.Info(Group + ": optional mod absent; inactive.");
            return;
        }
        if (Guard.KnownServerBuild()) {
            CompatibilityInstaller.Info(Group + ": client-only patch; inactive.");
            return;
        }

        // Each assembly goes through Guard.Build before any of its members are looked up by
        // reflection.
        Guard.Build(farlands, ["5840564ED6910B4648DBE13F2267B38EF609AA96D1D0EFE72B068031B6257BE6"]);
        Guard.Build(vpo, ExpectedBuilds.VpoGrassAndStreaming);
        Guard.Build(typeof(ZNet).Assembly, ["9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769"]);
        batched = Guard.Type(vpo, "ValheimPerformanceOptimizations.Patches.IndirectRendering.VPOBatchedPrefab");
        FieldInfo instanceField = AccessTools.DeclaredField(batched, "instances");
        if (instanceField is null || instanceField.IsStatic || !instanceField.FieldType.IsArray)
            throw new MissingFieldException(batched.FullName, "instances");
        Assembly instanceAssembly = instanceField.FieldType.GetElementType()!.Assembly;
        // If the VPO file's hash is not listed, the dictionary indexer throws KeyNotFoundException
        // and Prepare stops before any patch is installed.
        Guard.Build(instanceAssembly, [IndirectBuilds[Guard.Sha256(vpo.Location)]]);
        indirect = Guard.Type(instanceAssembly, "IndirectRendering.IndirectInstance");
        Field(batched, "instances", indirect.MakeArrayType(), false);
        fallback = AccessTools.FieldRefAccess<object, bool>(
            Field(batched, "fallback", typeof(bool), false));
        // Compiles a reader that casts the sender to VPOBatchedPrefab and returns its instances
        // array as Behaviour[]. This cast depends on array covariance, so it needs
        // IndirectInstance to be a Behaviour, which SetHidden also relies on.
        ParameterExpression sender = Expression.Parameter(typeof(object));
        instances = Expression.Lambda<Func<object, Behaviour[]>>(
            Expression.Convert(Expression.Field(Expression.Convert(sender, batched), instanceField),
                typeof(Behaviour[])), sender).Compile();
        Type lodType = Guard.Type(vpo, "ValheimPerformanceOptimizations.Patches.IndirectRendering.LodRanges");
        assignLods = (Action<GameObject>)Delegate.CreateDelegate(typeof(Action<GameObject>),
            Guard.Method(lodType, "Assign", typeof(void), typeof(GameObject)));
        Type replacer = Guard.Type(vpo, "ValheimPerformanceOptimizations.Patches.IndirectRendering.PieceMaterialReplacer");
        FieldInfo replacements = Field(replacer, "ReplacementByMaterial",
            typeof(Dictionary<Material, Material>), true);
        // Fills sources with the inverse of the existing replacement table. Dictionary.Add throws
        // if two originals share one replacement. CopySource records replacements created later.
        foreach (KeyValuePair<Material, Material> pair in (Dictionary<Material, Material>)replacements.GetValue(null))
            sources.Add(pair.Value, pair.Key);

        Type farHider = Guard.Type(farlands, "FarLands.PieceHider");
        Type zone = Guard.Type(farlands, "FarLands.PieceHider+Zone");
        // If any lookup or patch throws, Reset removes the patches already applied before the
        // exception is rethrown.
        try {
            Add(Guard.Method(farHider, "SwitchOff", typeof(void), typeof(Renderer), zone), nameof(RewriteHide), HarmonyPatchType.Transpiler);
            Add(Guard.Method(farHider, "RestoreSome", typeof(bool), zone), nameof(RewriteRestore), HarmonyPatchType.Transpiler);
            Add(Guard.Method(farHider, "RestoreAll", typeof(void)), nameof(RestoreSuspended), HarmonyPatchType.Postfix);
            Add(Guard.Method(batched, "ResumeIndirectRendering", typeof(void)), nameof(SuspendHidden), HarmonyPatchType.Postfix);
            Add(Guard.Method(Guard.Type(farlands, "FarLands.PieceLods"), "Set",
                typeof(void), [typeof(GameObject), typeof(float[]), typeof(bool)]), nameof(RefreshLods), HarmonyPatchType.Postfix);
            Add(Guard.Method(replacer, "TryCreate", typeof(bool), typeof(Material), typeof(Material).MakeByRefType()),
                nameof(CopySource), HarmonyPatchType.Postfix);
            Add(Guard.Method(Guard.Type(farlands, "FarLands.GameLooks"),
                "Materials", typeof(Material[]), typeof(GameObject), typeof(MeshRenderer)), nameof(SourceMaterials), HarmonyPatchType.Postfix);
            // This prefix and the next three each swap their Material argument for its source
            // material before the FarLands method runs.
            Add(Guard.Method(Guard.Type(farlands, "FarLands.FarPieceMaterials"),
                "Of", typeof(Material), typeof(Material)), nameof(SourceMaterial), HarmonyPatchType.Prefix);
            Add(Guard.Method(Guard.Type(farlands, "FarLands.RockTypes+<>c"),
                "<IsBigRock>b__25_1", typeof(bool), typeof(Material)), nameof(SourceMaterial), HarmonyPatchType.Prefix);
            Add(Guard.Method(Guard.Type(farlands, "FarLands.TreeTypes+<>c"),
                "<IsBigPlant>b__14_2", typeof(bool), typeof(Material)), nameof(SourceMaterial), HarmonyPatchType.Prefix);
            Add(Guard.Method(Guard.Type(farlands, "FarLands.TreeTypes+<>c"),
                "<IsUnderstorey>b__17_2", typeof(bool), typeof(Material)), nameof(SourceMaterial), HarmonyPatchType.Prefix);
            // Set only when every hook installed without throwing.
            pending = true;
        } catch {
            Reset();
            throw;
        }
    }

    /// <summary>
    /// On a first call, suspended is empty, so RestoreSuspended does not use the still-unset
    /// reflection members.
    /// </summary>
    internal static void Reset() {
        new Harmony(Owner).UnpatchSelf();
        pending = enabled = false;
        RestoreSuspended();
        sources.Clear();
        hooks.Clear();
        rewrites.Clear();
    }

    internal static void Verify() {
        if (!pending) return;
        pending = false;
        // For each recorded hook, the target must carry exactly one patch from Owner, and that
        // patch must be the expected method of the expected kind. SourceMaterial is a prefix on
        // four different targets, so each target still counts one. Harmony runs transpilers during
        // Patch, so rewrites is complete by this point.
        if (!hooks.All(hook => Harmony.GetPatchInfo(hook.target) is {} patches &&
                patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers)
                    .Where(p => p.owner == Owner).ToArray() is { Length: 1 } owned &&
                (hook.kind == HarmonyPatchType.Prefix ? patches.Prefixes :
                    hook.kind == HarmonyPatchType.Postfix ? patches.Postfixes :
                    patches.Transpilers).Count(p => p.owner == Owner && p.PatchMethod == hook.hook) == 1) ||
                rewrites.Values.Any(result => !result)) {
            Reset();
            CompatibilityInstaller.Error(Group + ": NOT APPLIED; a required hook or visibility rewrite did not install; vendor behavior retained.");
            return;
        }
        enabled = true;
        CompatibilityInstaller.Info(Group + ": APPLIED; FarLands visibility, LOD ranges and source materials follow VPO.");
    }

    private static void Add(MethodInfo target, string method, HarmonyPatchType kind) {
        // The hook is recorded before Patch runs, so a Patch that throws leaves entries that the
        // catch in Prepare clears through Reset.
        HarmonyMethod hook = Guard.Hook(typeof(FarLandsRenderingPatch), method, 400);
        hooks.Add((target, hook.method!, kind));
        if (kind == HarmonyPatchType.Transpiler) rewrites.Add(target, false);
        new Harmony(Owner).Patch(target,
            prefix: kind == HarmonyPatchType.Prefix ? hook : null,
            postfix: kind == HarmonyPatchType.Postfix ? hook : null,
            transpiler: kind == HarmonyPatchType.Transpiler ? hook : null);
    }

    /// <summary>
    /// Reroutes the hide call site, which passes true.
    /// </summary>
    internal static IEnumerable<CodeInstruction> RewriteHide(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) => Rewrite(
                instructions, __originalMethod, OpCodes.Ldc_I4_1);

    /// <summary>
    /// Reroutes the restore call site, which passes false.
    /// </summary>
    private static IEnumerable<CodeInstruction> RewriteRestore(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) => Rewrite(
                instructions, __originalMethod, OpCodes.Ldc_I4_0);

    private static IEnumerable<CodeInstruction> Rewrite(
        IEnumerable<CodeInstruction> instructions, MethodBase method, OpCode value) {
        List<CodeInstruction> originalList = instructions.ToList();
        // Changes go into copies, so the untouched original list can be returned if the match
        // fails.
        List<CodeInstruction> code = originalList.Select(i => new CodeInstruction(i)).ToList();
        int call = ILMatch.Site(code, index => code[index].Calls(forceOff));
        // Checks that the instruction before the setter call pushes the expected constant. For
        // example, ldc.i4.1 followed by callvirt set_forceRenderingOff becomes ldc.i4.1 followed
        // by call SetHidden, which consumes the same stack.
        bool matched = ILMatch.Shape(code, call - 1, ILMatch.Is(value), ILMatch.Calls(forceOff));
        rewrites[method] = matched;
        if (!matched) {
            ILMatch.Lost(ref enabled, Group, "the native visibility setter changed");
            return originalList;
        }
        code[call].opcode = OpCodes.Call;
        code[call].operand = setHidden;
        return code;
    }

    /// <summary>
    /// The native setter always runs. Only when the patch is on does the renderer's indirect
    /// instance follow its visibility.
    /// </summary>
    private static void SetHidden(Renderer renderer, bool hidden) {
        renderer.forceRenderingOff = hidden;
        if (!enabled) return;
        Behaviour? owned = (Behaviour?)renderer.GetComponent(indirect);
        if (owned == null) return;
        if (hidden) {
            owned.enabled = false;
            suspended.Add(owned);
        } else {
            // When shown again, the instance stays disabled if its VPOBatchedPrefab parent has the
            // fallback flag set.
            owned.enabled = !UnityPath(renderer);
            suspended.Remove(owned);
        }
    }

    private static bool UnityPath(Component instance) {
        Component? owner = instance.GetComponentInParent(batched);
        // Throws if the instance has no VPOBatchedPrefab parent.
        return owner != null ? fallback(owner) :
            throw new InvalidOperationException("A VPO indirect instance has no VPOBatchedPrefab parent.");
    }

    /// <summary>
    /// Runs after ResumeIndirectRendering and disables again any of that prefab's instances that
    /// are still in suspended.
    /// </summary>
    private static void SuspendHidden(object __instance) {
        if (!enabled) return;
        foreach (Behaviour owned in instances(__instance))
            if (suspended.Contains(owned)) owned.enabled = false;
    }

    private static void RestoreSuspended() {
        // Skips instances Unity has already destroyed. Each remaining one gets the same enabled
        // state SetHidden gives when showing.
        foreach (Behaviour owned in suspended)
            if (owned != null) owned.enabled = !UnityPath(owned);
        suspended.Clear();
    }

    /// <summary>
    /// Restores leftover suspended instances once the patch is no longer on.
    /// </summary>
    internal static void Tick() {
        if (!enabled && suspended.Count != 0) RestoreSuspended();
    }

    private static void RefreshLods(GameObject root) {
        if (!enabled) return;
        assignLods(root);
        // Includes inactive children. Disabling and then enabling an active instance makes Unity
        // call its OnDisable and OnEnable after the new LOD assignment. Instances that are already
        // off, including suspended ones, are left alone.
        foreach (Behaviour owned in root.GetComponentsInChildren(indirect, true))
            if (owned.enabled) {
                owned.enabled = false;
                owned.enabled = true;
            }
    }

    /// <summary>
    /// Receives the out replacement after TryCreate returns. It records the pair only when creation
    /// succeeded and produced a different material.
    /// </summary>
    private static void CopySource(Material source, Material replacement, bool __result) {
        if (enabled && __result && !ReferenceEquals(source, replacement))
            sources[replacement] = source;
    }

    /// <summary>
    /// null and unmapped materials pass through unchanged.
    /// </summary>
    private static Material Source(Material material) =>
        enabled && material is not null && sources.TryGetValue(material, out Material source) ? source : material;

    private static void SourceMaterial(ref Material __0) => __0 = Source(__0);

    /// <summary>
    /// Copy-on-write: the returned array is cloned only at the first mapped entry. For example, [a,
    /// r, b] with r mapped to s yields a new [a, s, b], and the original array is unchanged.
    /// </summary>
    private static void SourceMaterials(ref Material[] __result) {
        if (!enabled) return;
        Material[]? copy = null;
        for (int index = 0; index < __result.Length; index++) {
            Material source = Source(__result[index]);
            if (!ReferenceEquals(source, __result[index])) {
                copy ??= (Material[])__result.Clone();
                copy[index] = source;
            }
        }
        if (copy is not null) __result = copy;
    }

    private static FieldInfo Field(Type type, string name, Type expected, bool isStatic) {
        FieldInfo field = AccessTools.DeclaredField(type, name);
        // Requires an exact field type and the expected static or instance kind. Otherwise it
        // throws MissingFieldException.
        return field is not null && field.FieldType == expected && field.IsStatic == isStatic ? field :
            throw new MissingFieldException(type.FullName, name);
    }
}
