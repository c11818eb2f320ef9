/*
 * Routes the Forge of Potential's upgrade duration in InventoryGui.UpdateRecipe through AAA
 * Crafting's configured crafting duration, using a Harmony transpiler. BindConfig registers the
 * synced toggle. Prepare then reads AAA Crafting's override and duration config entries by
 * reflection, registers the transpiler and marks the patch pending. Rewrite swaps the duration sum
 * for a call to Duration and records any mismatch in the shared failure field. Verify, called
 * later, checks that field and the Harmony registration, and either confirms the patch or removes
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConditionalConfigSync;
using HarmonyLib;
using Splatform;
using UnityEngine;
using static System.Reflection.Emit.OpCodes;

namespace RenneVio
{
    internal static class ForgeCraftingPatch
    {
        internal const string Guid = "Azumatt.AzuAntiArthriticCrafting";
        internal const string Owner = "RenneVio.Crafting.ForgeOfPotential";
        /// <summary>
        /// Both fields are matched in the IL pattern and counted in Reject, so Rewrite only acts
        /// when each is loaded exactly once.
        /// </summary>
        private static readonly FieldInfo upgraderDuration = AccessTools.Field(typeof(InventoryGui), "m_upgraderDuration");
        private static readonly FieldInfo upgraderPerLevel = AccessTools.Field(typeof(InventoryGui), "m_upgraderDurationPerLevel");
        private static readonly MethodInfo rewrite = AccessTools.DeclaredMethod(typeof(ForgeCraftingPatch), nameof(Rewrite));
        private static readonly MethodInfo hook = AccessTools.DeclaredMethod(typeof(ForgeCraftingPatch), nameof(Duration));
        private static ConfigEntry<bool> forgeSpeed;
        private static ConfigEntry<float> duration;
        /// <summary>
        /// Closed delegate over AAA Crafting's override entry that returns the enum value as an
        /// int; Duration treats 0 as override off.
        /// </summary>
        private static Func<int> overrideMode;
        private static MethodInfo target;
        /// <summary>
        /// pending means Prepare registered the transpiler and Verify has not yet run; applied
        /// means Verify confirmed it. Prepare returns early while either is set, so the transpiler
        /// is registered at most once.
        /// </summary>
        private static bool pending, applied;
        /// <summary>
        /// null means Rewrite matched and rewrote the method; any other value is the reason
        /// reported when Verify unpatches.
        /// </summary>
        private static string failure;

        internal static void BindConfig(ConfigFile config, ConfigSync sync)
        {
            forgeSpeed = config.Bind("Crafting", "Forge of Potential speed", true,
                "Apply AAA Crafting's Crafting Speed to the Forge of Potential when Override Crafting Speed is on. Server-controlled by default; takes effect immediately.");
            // Adding the entry to the sync lets a server-side value control it.
            sync.AddConfigEntry(forgeSpeed);
        }

        internal static void Prepare(Assembly assembly)
        {
            if (pending || applied) return;
            if (assembly == null) { CompatibilityInstaller.Info("Crafting.ForgeOfPotential: AAA Crafting absent; inactive."); return; }
            if (Guard.KnownServerBuild()) { CompatibilityInstaller.Info("Crafting.ForgeOfPotential: client-only; inactive on dedicated server."); return; }
            Guard.Build(assembly, ExpectedBuilds.AAACrafting);
            Guard.Build(typeof(InventoryGui).Assembly, "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A", "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
            Type plugin = Guard.Type(assembly, "AzuAntiArthriticCrafting.AzuAntiArthriticCraftingPlugin");
            Type toggle = Guard.Type(assembly, plugin.FullName + "+Toggle");
            FieldInfo mode = AccessTools.Field(plugin, "OverrideCraftingDuration");
            FieldInfo level = AccessTools.Field(plugin, "CraftingDuration");
            // Mode's delegate reads Value as an int, so the toggle entry must be ConfigEntry of an
            // int-backed enum and the duration entry must be ConfigEntry<float>; anything else
            // throws before patching.
            if (mode?.FieldType != typeof(ConfigEntry<>).MakeGenericType(toggle) || level?.FieldType != typeof(ConfigEntry<float>) || Enum.GetUnderlyingType(toggle) != typeof(int))
                throw new MissingFieldException("AAA Crafting duration configuration changed.");
            overrideMode = Mode(mode.FieldType, mode.GetValue(null) ?? throw new InvalidOperationException("AAA Crafting's speed override config is not initialized."));
            duration = (ConfigEntry<float>)(level.GetValue(null) ?? throw new InvalidOperationException("AAA Crafting's duration config is not initialized."));
            target = Guard.Method(typeof(InventoryGui), "UpdateRecipe", typeof(void), typeof(Player), typeof(float));
            // Set before Patch so the message survives if Rewrite never runs; a successful Rewrite
            // overwrites it with null.
            failure = "the transpiler did not run";
            new Harmony(Owner).Patch(target, transpiler: new HarmonyMethod(rewrite));
            pending = true;
            CompatibilityInstaller.Info("Crafting.ForgeOfPotential: audited builds verified; awaiting transpiler verification.");
        }

        private static Func<int> Mode(Type entryType, object entry)
        {
            // The DynamicMethod takes the entry as its single argument and skips visibility
            // checks. Binding it to entry with CreateDelegate makes entry Ldarg_0, so the result
            // is a parameterless Func<int>.
            DynamicMethod method = new DynamicMethod("DNC_AaaOverrideMode", typeof(int), new[] { entryType }, typeof(ForgeCraftingPatch), true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(Ldarg_0);
            il.Emit(Callvirt, AccessTools.PropertyGetter(entryType, "Value"));
            il.Emit(Ret);
            return (Func<int>)method.CreateDelegate(typeof(Func<int>), entry);
        }

        internal static void Verify()
        {
            // Clearing pending first means each Prepare gets verified only once.
            if (!pending) return;
            pending = false;
            if (failure == null)
            {
                Patches info = Harmony.GetPatchInfo(target);
                // Exactly one transpiler with this owner and the Rewrite method must be
                // registered; zero or duplicates both count as failure.
                if (info?.Transpilers.Count(p => p.owner == Owner && p.PatchMethod == rewrite) != 1)
                    failure = "the transpiler registration did not match";
            }
            if (failure != null)
            {
                // Removes every patch under Owner, so UpdateRecipe keeps its unmodified timing.
                new Harmony(Owner).UnpatchSelf();
                CompatibilityInstaller.Error($"Crafting.ForgeOfPotential: NOT APPLIED; {failure}; vanilla forge timing retained.");
                return;
            }
            applied = true;
            CompatibilityInstaller.Info("Crafting.ForgeOfPotential: APPLIED; Forge of Potential uses AAA Crafting's speed when the synced toggle and AAA override are on; skill scaling retained.");
        }

        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            // Matches base + (float)local2 * perLevel. Before the final Add the stack holds two
            // floats, so replacing Add with a call to Duration(float, float) consumes the same
            // operands and leaves one float. For example, base 10, perLevel 5 and level 2 give 10
            // + 10 = 20 normally, or duration.Value when the hook is active.
            CodeMatch[] pattern =
            {
                new CodeMatch(Ldarg_0),
                new CodeMatch(Ldfld, upgraderDuration),
                new CodeMatch(Ldloc_2),
                new CodeMatch(Conv_R4),
                new CodeMatch(Ldarg_0),
                new CodeMatch(Ldfld, upgraderPerLevel),
                new CodeMatch(Mul),
                new CodeMatch(Add, null, "sum"),
            };
            CodeMatcher matcher = new CodeMatcher(code).MatchStartForward(pattern);
            failure = Reject(code, matcher, pattern.Length);
            if (failure != null)
            {
                // If Rewrite runs again after Verify has succeeded and no longer matches, applied
                // is cleared and the loss is logged.
                if (applied) { applied = false; CompatibilityInstaller.Error($"Crafting.ForgeOfPotential: NO LONGER APPLIED; {failure}; vanilla forge timing retained."); }
                // On failure the instructions are returned unmodified.
                return code;
            }
            matcher.NamedMatch("sum").opcode = Call;
            matcher.NamedMatch("sum").operand = hook;
            return matcher.InstructionEnumeration();
        }

        private static string Reject(List<CodeInstruction> code, CodeMatcher matcher, int length)
        {
            // Requiring a single load of each field keeps the match from landing on one of several
            // similar expressions.
            if (code.Count(i => i.LoadsField(upgraderDuration)) != 1 || code.Count(i => i.LoadsField(upgraderPerLevel)) != 1)
                return "InventoryGui.UpdateRecipe does not load each upgrader duration field exactly once";
            if (matcher.IsInvalid) return "InventoryGui.UpdateRecipe has no upgrader duration sum";
            // The first instruction may carry labels because it stays in place. A label or
            // exception block on any later instruction means a jump could land mid-expression,
            // where the stack no longer matches the rewritten call.
            if (matcher.Instructions(length).Skip(1).Any(i => i.labels.Count != 0 || i.blocks.Count != 0)) return "the upgrader duration sum contains a branch target or exception boundary";
            return null;
        }

        private static float Duration(float baseDuration, float levelDuration)
        {
            // Both the synced toggle and AAA Crafting's override must be on; otherwise the vanilla
            // sum is returned.
            if (!forgeSpeed.Value || overrideMode() == 0) return baseDuration + levelDuration;
            return duration.Value;
        }
    }
}
