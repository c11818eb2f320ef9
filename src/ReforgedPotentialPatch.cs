/*
 * Replaces the vendor forge's crafting prefix on InventoryGui.DoCrafting with one of its own that
 * forwards to the same vendor code. Prepare resolves the game method and the vendor's
 * DoCraftingPrefix, binds the latter into a delegate, and sets pending. Verify, run later, obtains
 * the vendor's prefix record through Guard.Sole, removes that prefix, and registers Craft as a
 * last-priority prefix. If any step throws, it removes its own patches and restores the recorded
 * vendor prefix. The two flags make Prepare do nothing once work is queued or done, and Verify
 * acts at most once per Prepare.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenneVio {
/// <summary>
/// Runs the vendor forge's pure upgrade gates after its deliberately delayed transform and before the
/// deliberately early recipe return that otherwise leaves the component visible and unconsumed.
/// </summary>
internal static class ReforgedPotentialPatch {
    internal const string Guid = "selvito.ReforgedPotential";
    private const string Group = "Crafting.ReforgedPotential";
    private const string Owner = "RenneVio.Crafting.ReforgedPotential";
    private const string VendorHash = "23FAF48FEF0B8A7A024063C65BB2DFE21C7DF823A2B5EB7C1933D30DB4292AEA";
    private static MethodInfo target, vendorCraft;
    private static Func<InventoryGui, Player, bool> craft;
    /// <summary>
    /// pending means Prepare finished and Verify has not yet run; applied means Verify installed
    /// the replacement.
    /// </summary>
    private static bool pending, applied;

    internal static void Prepare(Assembly vendor) {
        if (pending || applied) {
            return;
        }
        if (vendor == null) {
            CompatibilityInstaller.Info("Crafting.ReforgedPotential: optional mod absent; inactive.");
            return;
        }
        if (Guard.KnownServerBuild()) {
            CompatibilityInstaller.Info("Crafting.ReforgedPotential: client-only crafting hook; inactive on dedicated server.");
            return;
        }
        Guard.Build(vendor, VendorHash, "A8682CC9B1B50BD6E9FFB12F6BB4B009C5A7AC84ECE06C42603BF5847637065D",
            "DD9E88B6041C3D01712902178845C293898B3A49004F607EA90928D0069E60FB");
        Guard.Build(typeof(InventoryGui).Assembly, "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A",
            "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
        Type handler = Guard.Type(vendor, "ReforgedPotential.ReforgedPotential+InventoryGuiPatch");
        target = Guard.Method(typeof(InventoryGui), "DoCrafting", typeof(void), typeof(Player));
        vendorCraft = Guard.Method(handler, "DoCraftingPrefix", typeof(bool), typeof(InventoryGui), typeof(Player));
        // Binding without a target requires the vendor prefix to be static, and the delegate keeps
        // calling it after its Harmony registration is removed in Verify.
        craft = (Func<InventoryGui, Player, bool>) Delegate.CreateDelegate(typeof(Func<InventoryGui, Player, bool>), vendorCraft);
        pending = true;
        CompatibilityInstaller.Info("Crafting.ReforgedPotential: audited builds verified; awaiting the vendor crafting registration.");
    }

    internal static void Verify() {
        if (!pending) {
            return;
        }
        // Cleared before any work, so a failed attempt is never retried by a second Verify call.
        pending = false;
        Patch original = null;
        var harmony = new Harmony(Owner);
        try {
            // original is set only once this succeeds, and the rollback restores it only in that
            // case.
            original = Guard.Sole(target, vendorCraft, Guid, HarmonyPatchType.Prefix);
            HarmonyMethod replacement = Guard.Hook(typeof(ReforgedPotentialPatch), nameof(Craft), Priority.Last);
            // Only the vendor's own method is removed from the target; other mods' patches stay.
            harmony.Unpatch(target, vendorCraft);
            harmony.Patch(target, prefix: replacement);
            // Exactly one prefix from this owner pointing at Craft must exist; zero or a duplicate
            // counts as failure and triggers rollback.
            if (Harmony.GetPatchInfo(target).Prefixes.Count(p => p.owner == Owner && p.PatchMethod == replacement.method) != 1) {
                throw new NotSupportedException("The replacement crafting prefix did not register.");
            }
            applied = true;
            CompatibilityInstaller.Info("Crafting.ReforgedPotential: APPLIED; Forge of Potential upgrades wait for a deferred craft.");
        } catch (Exception error) {
            applied = false;
            // Own patches go first so the restored vendor prefix is not left beside Craft.
            try {
                harmony.UnpatchSelf();
                if (original != null) {
                    Guard.Restore(target, original, HarmonyPatchType.Prefix);
                }
            } catch (Exception restoreError) {
                CompatibilityInstaller.Error(Group + ": application and rollback failed; inspect Harmony state. " + error + " " + restoreError);
                return;
            }
            CompatibilityInstaller.Error(Group + ": NOT APPLIED; vendor behavior retained. " + error);
        }
    }

    /// <summary>
    /// Calls the vendor prefix only when no earlier prefix has already skipped the original.
    /// </summary>
    private static bool Craft(InventoryGui __instance, Player __0, bool __runOriginal) {
        // If an earlier prefix returned false, __runOriginal is false and the vendor code is
        // skipped, returning false; otherwise the vendor prefix's own result decides whether
        // DoCrafting runs.
        return __runOriginal && craft(__instance, __0);
    }
}
}
