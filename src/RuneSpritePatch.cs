using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RenneVio {
/// <summary>
/// RuneMagic fades rune sprites by reading sprite.material and never destroys that per-renderer copy.
/// Harmony swaps that one read for a hook that hands any nonshared copy to a component destroying it with its object.
/// </summary>
internal static class RuneSpritePatch {
    internal const string Owner = "RenneVio.RuneMagic.SpriteMaterials";
    private const string Group = "RuneMagic.SpriteMaterials";
    private static readonly MethodInfo getMaterial = AccessTools.PropertyGetter(typeof(Renderer), nameof(Renderer.material));
    private static readonly MethodInfo rewrite = AccessTools.DeclaredMethod(typeof(RuneSpritePatch), nameof(Rewrite));
    private static readonly MethodInfo hook = AccessTools.DeclaredMethod(typeof(RuneSpritePatch), nameof(Instance));
    private static MethodInfo awake = null;
    private static FieldInfo sprite = null;
    private static bool pending;
    private static bool applied;
    private static string failure;

    /// <summary>
    /// Patches only after the exact RuneMagic and game builds match; any drift in the method leaves the
    /// vendor's original code in place.
    /// </summary>
    internal static void Prepare(Assembly rune) {
        pending = applied = false;
        // Any earlier transpiler from this owner is removed, so repeated Prepare calls never stack
        // rewrites.
        new Harmony(Owner).UnpatchSelf();
        if (rune == null) {
            CompatibilityInstaller.Info("RuneMagic.SpriteMaterials: optional mod absent; inactive.");
            return;
        }
        Guard.Build(rune, "618B66574C52F5E9C953BF75066A21C0542C4AF1814616AF0527C3C548123856");
        Guard.Build(typeof(ZNet).Assembly, "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A",
            "EF8C8D3A1F45694EF7A701E8E2A25BF8A3874C951A2639C81DFE614CE3AA5FA3",
            "C36B81C1733C48D00DD567E41010E6DC95F8DAC877E0701CDB6B8C213ADE7812",
            "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769",
            "648F3F8ED7B44C3D3CD612ACD782743D9E03AF7E60B7FE72D5827523E95505FD",
            "72F77A0E9C70CF0329E9F1F58687BBA5DC9FC77F203BC1826F3A3CA1A7B81312");
        Type target = Guard.Type(rune, "ValheimMod.Monobehaviours.SpriteFadeInOut");
        awake = Guard.Method(target, "Awake", typeof(void));
        sprite = AccessTools.DeclaredField(target, nameof(sprite)); // Declared SpriteRenderer.
        if (sprite == null || sprite.IsStatic || sprite.FieldType != typeof(SpriteRenderer)) {
            throw new MissingFieldException(target.FullName, nameof(sprite));
        }
        // This is preset before patching. Rewrite clears it only on success, so a transpiler that
        // never runs still fails Verify.
        failure = "the transpiler did not run";
        new Harmony(Owner).Patch(awake, transpiler: new HarmonyMethod(rewrite));
        Guard.Registered(awake);
        pending = true;
    }

    /// <summary>Rolls back to the vendor copy if any setup step reported a failure; otherwise marks the patch applied.</summary>
    internal static void Verify() {
        if (!pending) {
            return;
        }
        pending = false;
        // Registration is checked only when the rewrite itself succeeded, so the first failure
        // reason is kept.
        if (failure == null) {
            Patches info = Harmony.GetPatchInfo(awake);
            if (info == null || info.Transpilers.Count(p => p.owner == Owner && p.PatchMethod == rewrite) != 1) {
                failure = "the transpiler registration did not match";
            }
        }
        if (failure != null) {
            new Harmony(Owner).UnpatchSelf();
            CompatibilityInstaller.Error("RuneMagic.SpriteMaterials: NOT APPLIED; " + failure + "; vendor behavior retained.");
            return;
        }
        applied = true;
        CompatibilityInstaller.Info("RuneMagic.SpriteMaterials: APPLIED; each rune sprite destroys the material instance it creates; " +
            "shared and prefab materials, colors, and fading remain vendor-owned.");
    }

    /// <summary>
    /// Replaces the single sprite.material read with a static call to Instance that also receives this component;
    /// if the read is not found in the audited shape, the original code is returned unchanged.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions) {
        // Edits go to copies, so the untouched original list can be returned when the shape does
        // not match.
        List<CodeInstruction> original = instructions.ToList(), code = original.Select(i => new CodeInstruction(i)).ToList();
        int at = ILMatch.Site(code, i => code[i].Calls(getMaterial));
        // The read must be this.sprite.material loaded directly: ldarg_0, ldfld sprite, then the
        // getter.
        if (at < 0 || !ILMatch.Shape(code, at - 2, ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(sprite), ILMatch.Calls(getMaterial))) {
            failure = "SpriteFadeInOut.Awake does not read sprite.material exactly once";
            ILMatch.Lost(ref applied, Group, failure);
            return original;
        }
        failure = null;
        // The renderer is already on the stack. The inserted ldarg_0 pushes the component second,
        // matching Instance(renderer, owner).
        code[at].opcode = OpCodes.Call;  // a static call: the renderer becomes its first argument
        code[at].operand = hook;
        code.Insert(at, new CodeInstruction(OpCodes.Ldarg_0));
        return code;
    }

    /// <summary>
    /// Reads the renderer's material as the vendor did and hands a nonshared copy to a component on the owner
    /// that destroys it.
    /// </summary>
    private static Material Instance(Renderer renderer, MonoBehaviour owner) {
        // sharedMaterial is read before material, because the material getter may swap in a new
        // copy. Once a copy is in place, both return it, so a later read adds no second owner for
        // it.
        Material vanilla = renderer.sharedMaterial, instance = renderer.material;
        if (instance != null && instance != vanilla) {
            // The copy is destroyed with the owner's object, not with the renderer alone.
            owner.gameObject.AddComponent<RuneSpriteMaterial>().Own(instance);
        }
        return instance;
    }
}

/// <summary>Destroys the owned material copy together with its object.</summary>
internal sealed class RuneSpriteMaterial : MonoBehaviour {
    private Material material;
    internal void Own(Material instance) {
        material = instance;
    }
    private void OnDestroy() {
        // Unity's null check also treats a material that was already destroyed as null, so it is
        // not destroyed twice.
        if (material != null) {
            Destroy(material);
        }
        material = null;
    }
}
}
