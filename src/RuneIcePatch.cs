/*
 * Makes RuneMagic ice start tiny instead of at zero scale. Prepare first removes any earlier patch
 * under its owner, then resolves IceTimedDestruction.Awake and its instance Vector3 field maxScale
 * and registers Initialize as an Awake postfix. Verify, run later, keeps the patch only if exactly
 * one such postfix from this owner is registered, and otherwise removes it. Initialize sets each
 * new ice object's localScale to maxScale times InitialScale.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenneVio {
/// <summary>
/// Starts RuneMagic's ice at a small nonzero fraction of its full scale instead of zero. Its tuned growth loop
/// is left unchanged.
/// </summary>
internal static class RuneIcePatch {
    internal const string Owner = "RenneVio.RuneMagic.Ice";
    /// <summary>
    /// Example: a maxScale of (2, 4, 2) gives a starting scale of (0.002, 0.004, 0.002).
    /// </summary>
    private const float InitialScale = .001f;
    private static MethodInfo awake;
    private static FieldInfo maxScale;
    private static bool pending;

    internal static void Prepare(Assembly rune) {
        // Resetting first keeps a repeated Prepare from stacking a second postfix.
        pending = false;
        new Harmony(Owner).UnpatchSelf();
        if (rune == null) {
            CompatibilityInstaller.Info("RuneMagic.Ice: optional mod absent; inactive.");
            return;
        }
        Guard.Build(rune, "618B66574C52F5E9C953BF75066A21C0542C4AF1814616AF0527C3C548123856");
        Guard.Build(typeof(ZNet).Assembly, "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A",
            "EF8C8D3A1F45694EF7A701E8E2A25BF8A3874C951A2639C81DFE614CE3AA5FA3",
            "C36B81C1733C48D00DD567E41010E6DC95F8DAC877E0701CDB6B8C213ADE7812",
            "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769",
            "648F3F8ED7B44C3D3CD612ACD782743D9E03AF7E60B7FE72D5827523E95505FD",
            "72F77A0E9C70CF0329E9F1F58687BBA5DC9FC77F203BC1826F3A3CA1A7B81312");
        Type target = Guard.Type(rune, "ValheimMod.Monobehaviours.IceTimedDestruction");
        awake = Guard.Method(target, "Awake", typeof(void));
        maxScale = AccessTools.DeclaredField(target, nameof(maxScale));
        // Initialize unboxes the value as a Vector3, so any other type or a static field is
        // rejected here.
        if (maxScale == null || maxScale.IsStatic || maxScale.FieldType != typeof(Vector3)) {
            throw new MissingFieldException(target.FullName, nameof(maxScale));
        }
        new Harmony(Owner).Patch(awake, postfix: Guard.Hook(typeof(RuneIcePatch), nameof(Initialize), Priority.Normal));
        Guard.Registered(awake);
        pending = true;
    }

    internal static void Verify() {
        if (!pending) {
            return;
        }
        pending = false;
        // Harmony returns null for a method with no patches, which counts as not unique.
        Patches info = Harmony.GetPatchInfo(awake);
        bool unique = info != null && info.Postfixes.Count(p => p.owner == Owner &&
            p.PatchMethod == AccessTools.DeclaredMethod(typeof(RuneIcePatch), nameof(Initialize))) == 1;
        if (!unique) {
            new Harmony(Owner).UnpatchSelf();
            CompatibilityInstaller.Error("RuneMagic.Ice: NOT APPLIED; ice initialization hook missing; vendor behavior retained.");
            return;
        }
        CompatibilityInstaller.Info("RuneMagic.Ice: APPLIED; ice starts at a nonzero physics scale; growth and decay remain vendor-owned.");
    }

    /// <summary>Runs after the vendor's Awake; failures propagate to the installer.</summary>
    private static void Initialize(MonoBehaviour __instance) {
        // Runs after Awake, so this scale replaces whatever Awake left on the transform.
        __instance.transform.localScale = (Vector3) maxScale.GetValue(__instance) * InitialScale;
    }
}
}
