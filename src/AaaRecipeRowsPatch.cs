/*
 * Rewrites an optional crafting mod's recipe-list pagination postfix with a Harmony transpiler, so
 * that a discarded upgrade-recipe row is destroyed and not just deactivated. Prepare checks the
 * assembly hashes, resolves the postfix and installs Rewrite. Harmony then runs Rewrite, which
 * stores in rewritten whether the expected IL and locals were found. Verify must follow Prepare:
 * it unpatches unless that match succeeded and the hook is registered exactly once, and only then
 * sets enabled, which Discard reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RenneVio
{
    /// <summary>Destroy discarded upgrade-recipe row GameObjects instead of only deactivating them.</summary>
    internal static class AaaRecipeRowsPatch
    {
        internal const string Owner = "RenneVio.UI.AAARecipeRows";
        private static bool pending;
        private static bool enabled;
        /// <summary>
        /// Null means the transpiler has not run since Prepare reset it; Verify accepts only true.
        /// </summary>
        private static bool? rewritten;
        private static readonly MethodInfo contains = AccessTools.Method(typeof(HashSet<GameObject>), "Contains");
        private static readonly MethodInfo setActive = AccessTools.Method(typeof(GameObject), "SetActive");
        private static readonly MethodInfo discard = AccessTools.DeclaredMethod(typeof(AaaRecipeRowsPatch), nameof(Discard));
        private static readonly MethodInfo rewrite = AccessTools.DeclaredMethod(typeof(AaaRecipeRowsPatch), nameof(Rewrite));
        private static MethodInfo target;

        /// <summary>Guard the audited builds and install the transpiler.</summary>
        internal static void Prepare(Assembly assembly)
        {
            // Returning while a check is pending or the patch is live keeps the hook from being
            // installed twice; a failed Verify clears both flags.
            if (pending || enabled) return;
            if (assembly == null) CompatibilityInstaller.Info("UI.AAARecipeRows: optional mod absent; inactive.");
            else if (Guard.KnownServerBuild()) CompatibilityInstaller.Info("UI.AAARecipeRows: client-only; inactive on dedicated server.");
            else
            {
                Guard.Build(assembly, ExpectedBuilds.AAACrafting);
                Guard.Build(typeof(InventoryGui).Assembly, new[] { "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A", "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769" });
                target = Guard.Method(Guard.Type(assembly, "AzuAntiArthriticCrafting.Patches.PaginatorPatches+InventoryGuiUpdateRecipeListPatch"), "Postfix", typeof(void), typeof(InventoryGui), typeof(List<Recipe>).MakeByRefType());
                // The reset comes before Patch, so Verify sees only the result of this install's
                // transpiler run.
                rewritten = null;
                new Harmony(Owner).Patch(target, transpiler: Guard.Hook(typeof(AaaRecipeRowsPatch), nameof(Rewrite), 400));
                pending = true;
                CompatibilityInstaller.Info("UI.AAARecipeRows: audited builds verified; awaiting transpiler verification.");
            }
        }

        /// <summary>Confirm the transpiler ran and is registered once; unpatch on a mismatch.</summary>
        internal static void Verify()
        {
            if (!pending) return;
            pending = false;
            // A null patch info gives a null count, which also fails the comparison and unpatches.
            if (rewritten != true || Harmony.GetPatchInfo(target)?.Transpilers.Count(p => p.owner == Owner && p.PatchMethod == rewrite) != 1)
            {
                new Harmony(Owner).UnpatchSelf();
                CompatibilityInstaller.Error("UI.AAARecipeRows: NOT APPLIED; pagination IL or hook registration did not match; AAA behavior retained.");
                return;
            }
            enabled = true;
            CompatibilityInstaller.Info("UI.AAARecipeRows: APPLIED; discarded upgrade recipe rows are destroyed before pagination drops their cleanup references.");
        }

        /// <summary>Redirect only the discarded row's deactivation to the discard helper.</summary>
        private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> original = instructions.ToList();
            List<CodeInstruction> code = original.Select(i => new CodeInstruction(i)).ToList();
            // The shape is: if local 10 does not contain local 35, call SetActive(false) on it.
            // The brtrue target must be the label on the following load of local 34, and none of
            // the first seven instructions may carry labels or block markers.
            int site = ILMatch.Site(code, i => ILMatch.Shape(code, i, ILMatch.IsLoad(10), ILMatch.IsLoad(35), ILMatch.Calls(contains), BranchTrue, ILMatch.IsLoad(35), ILMatch.Is(OpCodes.Ldc_I4_0), ILMatch.Calls(setActive), ILMatch.IsLoad(34)) && code[i + 3].operand is Label label && code[i + 7].labels.Contains(label) && code.Skip(i).Take(7).All(ILMatch.Plain));
            // The local count of 47 and the index-to-type bindings tie the match to the audited
            // compile of the postfix.
            rewritten = site >= 0 && ILMatch.Locals(__originalMethod, 47, (10, typeof(HashSet<GameObject>)), (34, typeof(int)), (35, typeof(GameObject)));
            if (rewritten != true)
            {
                ILMatch.Lost(ref enabled, "UI.AAARecipeRows", "the discarded-row branch no longer matches");
                // On a mismatch the unmodified copies are returned, so the postfix keeps its own
                // behavior.
                return original;
            }
            // Discard is static and takes the same GameObject and bool already on the stack, so a
            // plain call consumes exactly what SetActive would.
            code[site + 6].opcode = OpCodes.Call;
            code[site + 6].operand = discard;
            return code;
        }

        private static bool BranchTrue(CodeInstruction code) => code.opcode == OpCodes.Brtrue || code.opcode == OpCodes.Brtrue_S;

        private static void Discard(GameObject row, bool active)
        {
            row.SetActive(active);
            // Before Verify sets enabled, or after Lost clears it, the row is only deactivated, as
            // before.
            if (enabled) UnityEngine.Object.Destroy(row);
        }
    }
}
