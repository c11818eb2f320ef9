/*
 * Changes how other mods' Harmony patches behave in the game, through independent units. Each unit
 * has a Prepare step that resolves and checks its targets, and a Verify or install step that
 * inspects the patches already in place. The effects unit transpiles a vendor postfix so that a
 * shared static timer becomes a clock for each character. The cart and animation units add an
 * empty prefix whose before/after constraints make Harmony sort two vendor prefixes in a set
 * order. The localization unit transpiles ReLocalizeVisible so its child searches skip inactive
 * objects. On failure, each unit removes only its own patches and logs that vendor behavior is
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace RenneVio {
    internal static class UsefulPathsPatch {
        // UsefulPaths throttles its effect postfix on Character.CustomFixedUpdate
        // with one static timer shared by every character; each character gets
        // its own clock instead. With ImpactfulSkills also present, the
        // UsefulPaths cart mass prefix is ordered before the Hauling reduction.
        internal const string Guid = "RustyMods.UsefulPaths";
        internal const string Impact = "MidnightsFX.ImpactfulSkills";
        /// <summary>
        /// Passed to Guard.Build for the vendor assembly in both PrepareEffects and PrepareCart, so
        /// both units require the same vendor build.
        /// </summary>
        private const string VendorHash =
            "BFBA84D4AEA9860F48265321C9BE07B2602F8C735CAAA57EB60B662A511EFCE3";
        private const string ImpactHash =
            "19B9E4268C68AF645A2812574797EA9579DFBF5E1B3D8AD9FCA3A23F07DF8164";
        /// <summary>
        /// Harmony id for the cart ordering prefix. PrepareCart treats any patch under this id as
        /// already applied, and VerifyCart's UnpatchSelf removes only what this id owns.
        /// </summary>
        private const string CartOwner = "RenneVio.UsefulPaths.Cart";
        /// <summary>
        /// Set by PrepareCart once all targets resolve, and cleared at the start of VerifyCart. The
        /// ordering patch is therefore attempted at most once per preparation, even when it fails.
        /// </summary>
        private static bool cartPending;
        /// <summary>
        /// Static initializers run in textual order, so these MethodInfo fields are set before
        /// effects, further down, reads rewrite. Moving effects above this line would hand it null.
        /// </summary>
        private static readonly MethodInfo rewrite = AccessTools.DeclaredMethod(
            typeof(UsefulPathsPatch), nameof(RewriteEffects));
        private static readonly MethodInfo notDue = AccessTools.DeclaredMethod(
            typeof(UsefulPathsPatch), nameof(NotDue));
        private static readonly MethodInfo order = AccessTools.DeclaredMethod(
            typeof(UsefulPathsPatch), nameof(OrderCart));
        /// <summary>
        /// Resolves every member the transpiler compares IL operands against before any patching
        /// happens. m_timer must be a static float because the IL match looks for ldsfld and stsfld
        /// on it.
        /// </summary>
        internal static void PrepareEffects(Assembly vendor) {
            if (effects.Installed) return;
            if (vendor == null) {
                CompatibilityInstaller.Info(
                    "UsefulPaths.Effects: optional mod absent; inactive.");
                return;
            }
            Guard.Build(vendor, VendorHash);
            Guard.Build(typeof(Character).Assembly, gameBuilds);
            Type owner = Guard.Type(vendor,
                "UsefulPaths.Managers.UsefulPaths+Character_CustomFixedUpdate_Patch");
            Type main = Guard.Type(vendor, "UsefulPaths.UsefulPathsPlugin");
            tick = Guard.Method(typeof(Character), "CustomFixedUpdate",
                typeof(void), typeof(float));
            vendorTick = Guard.Method(owner, "Postfix",
                typeof(void), typeof(Character), typeof(float));
            timer = AccessTools.DeclaredField(owner, "m_timer");
            if (timer == null || !timer.IsStatic || timer.FieldType != typeof(float))
                throw new MissingFieldException(owner.FullName, "m_timer");
            intervalGetter = Guard.Method(main, "get_UpdateInterval", typeof(float));
            enabledGetter = Guard.Method(main, "get_Enabled", typeof(bool));
            // Binding the static getter once lets NotDue read the current interval on every tick
            // without reflection, so a changed value applies on the next tick.
            updateInterval = (Func<float>)Delegate.CreateDelegate(
                typeof(Func<float>), intervalGetter);
            // The transpiler is applied to the vendor's postfix method, not to CustomFixedUpdate
            // itself.
            effects.Patch(vendorTick);
        }

        /// <summary>
        /// If Guard.Sole throws for the vendor postfix on CustomFixedUpdate, UnpatchSelf removes
        /// every patch under effects.Owner. That undoes the rewrite, so the shared timer runs as
        /// before.
        /// </summary>
        internal static void VerifyEffects() {
            if (!effects.Installed) return;
            try {
                Guard.Sole(tick, vendorTick, Guid, HarmonyPatchType.Postfix);
            } catch (Exception ex) {
                new Harmony(effects.Owner).UnpatchSelf();
                CompatibilityInstaller.Error(
                    "UsefulPaths.Effects: NOT APPLIED; vendor behavior " +
                    "retained. " + ex);
                return;
            }
            effects.Verify();
        }

        internal static IEnumerable<CodeInstruction> RewriteEffects(
            IEnumerable<CodeInstruction> instructions,
            MethodBase __originalMethod) =>
            effects.Transpile(instructions,
                "the effect timer no longer matches",
                code => {
                    // The matched window is: timer += dt; flag = timer < interval; if flag is
                    // false, branch to the reset; otherwise br to the exit; then the reset timer =
                    // 0 and the Enabled check. Index at is the first ldsfld, at+9 the brfalse,
                    // at+10 the br, at+11 and at+12 the reset.
                    int at = ILMatch.Unique(code, i => ILMatch.Shape(code, i,
                        ILMatch.Loads(timer), ILMatch.Is(OpCodes.Ldarg_1),
                        ILMatch.Is(OpCodes.Add), StoresTimer,
                        ILMatch.Loads(timer), ILMatch.Calls(intervalGetter),
                        ILMatch.Is(OpCodes.Clt), ILMatch.IsStore(2),
                        ILMatch.IsLoad(2), ILMatch.Is(OpCodes.Brfalse),
                        ILMatch.Is(OpCodes.Br), LoadsZero, StoresTimer,
                        ILMatch.Calls(enabledGetter)));
                    // The original must have seven locals, with local 2 a bool. The flag is stored
                    // to and reloaded from slot 2, and those two instructions stay in the
                    // rewritten code.
                    if (at < 0 || !ILMatch.Locals(__originalMethod, 7,
                        (2, typeof(bool)))) return false;
                    // Exactly two loads and two stores of m_timer must exist, all inside the
                    // window. After the rewrite, nothing else in the postfix reads or writes the
                    // shared timer.
                    if (code.Count(i => i.LoadsField(timer)) != 2 ||
                        code.Count(StoresTimer) != 2) return false;
                    if (code.Skip(at+1).Take(10).Any(i => !ILMatch.Plain(i)) ||
                        !ILMatch.Plain(code[at + 12])) return false;
                    // brfalse must target at+11, where the reset begins. br must target the one
                    // ret that carries its label. Neither the first instruction nor at+11 may sit
                    // in an exception block.
                    if (code[at].blocks.Count != 0 ||
                        code[at + 11].blocks.Count != 0 ||
                        code[at + 9].operand is not Label notDueLabel ||
                        !code[at + 11].labels.Contains(notDueLabel) ||
                        code[at + 10].operand is not Label runLabel ||
                        code.Count(i => i.labels.Contains(runLabel) &&
                            i.opcode == OpCodes.Ret) != 1) return false;
                    // Rewritten, the window is ldarg.0, ldarg.1, call NotDue, which leaves one
                    // bool kept by stloc.2/ldloc.2. When it is true, brfalse falls through and br
                    // jumps to the ret, skipping the effects. When false, it jumps to the nop at
                    // at+11, which still carries its label, and continues to the Enabled check.
                    // The reset is dropped because NotDue resets the clock itself.
                    code[at].opcode = OpCodes.Ldarg_0;
                    code[at].operand = null;
                    code[at + 1].opcode = OpCodes.Ldarg_1;
                    code[at + 1].operand = null;
                    code[at + 2].opcode = OpCodes.Call;
                    code[at + 2].operand = notDue;
                    // These instructions become nops rather than being removed, so indexes stay
                    // valid and any label attached to them still has a target.
                    foreach (int remove in new[] {
                        at+3,at+4,at+5,at+6,at+11,at+12 }) {
                        code[remove].opcode = OpCodes.Nop;
                        code[remove].operand = null;
                    }
                    return true;
                });

        /// <summary>
        /// Returns true while the character's clock is below the interval. Example with interval 2
        /// and dt 0.5: 0.5, 1.0 and 1.5 give true, then 2.0 resets to 0 and gives false, so effects
        /// run on every fourth tick. The reset sets zero rather than subtracting the interval, so
        /// any overshoot is dropped.
        /// </summary>
        private static bool NotDue(Character character, float dt) {
            // A character seen for the first time gets a fresh Clock at zero from makeClock.
            // Entries are held weakly and go away with their character.
            Clock clock = clocks.GetValue(character, makeClock);
            clock.Elapsed += dt;
            if (clock.Elapsed < updateInterval()) return true;
            clock.Elapsed = 0f;
            return false;
        }

        /// <summary>
        /// Only resolves and records the three methods; nothing is patched until VerifyCart runs.
        /// Both optional assemblies must be present. The early return on the pending flag or an
        /// existing CartOwner patch keeps repeated calls from doing the work twice.
        /// </summary>
        internal static void PrepareCart(Assembly vendor, Assembly impact) {
            if (cartPending || Harmony.HasAnyPatches(CartOwner)) return;
            if (vendor == null || impact == null) {
                CompatibilityInstaller.Info(
                    "UsefulPaths.Cart: optional mod absent; inactive.");
                return;
            }
            Guard.Build(vendor, VendorHash);
            Guard.Build(impact, ImpactHash);
            Guard.Build(typeof(Vagon).Assembly, gameBuilds);
            cart = Guard.Method(typeof(Vagon), "SetMass", typeof(void),
                typeof(float));
            vendorCart = Guard.Method(Guard.Type(vendor,
                "UsefulPaths.Managers.UsefulPaths+Vagon_SetMass_Patch"),
                "Prefix", typeof(void), typeof(Vagon), typeof(float).MakeByRefType());
            hauling = Guard.Method(Guard.Type(impact,
                "ImpactfulSkills.patches.Hauling+VagonMassPatch"), "Prefix",
                typeof(void), typeof(float).MakeByRefType());
            cartPending = true;
        }

        internal static void VerifyCart() {
            if (!cartPending) return;
            // Cleared before the attempt, so a failed VerifyCart is not retried until PrepareCart
            // runs again.
            cartPending = false;
            Harmony harmony = new Harmony(CartOwner);
            try {
                Guard.Sole(cart, vendorCart, Guid, HarmonyPatchType.Prefix);
                Guard.Sole(cart, hauling, Impact, HarmonyPatchType.Prefix);
                // OrderCart does nothing. Its after and before constraints lead Harmony's sorter
                // to put vendorCart ahead of hauling.
                harmony.Patch(cart, new HarmonyMethod(order) {
                    after = new[] { Guid }, before = new[] { Impact } });
                // The checks read back Harmony's own patch info and sort result instead of
                // trusting Patch. Any throw lands in the catch, which removes the ordering prefix
                // again.
                Patches info = Harmony.GetPatchInfo(cart);
                if (info.Prefixes.Count(patch => patch.owner == CartOwner &&
                    patch.PatchMethod == order) != 1)
                    throw new NotSupportedException(
                        "The cart ordering prefix is not registered exactly once.");
                // IndexOf returns -1 for a missing method, so the first two tests reject an absent
                // prefix before positions are compared.
                List<MethodInfo> sorted =
                    PatchProcessor.GetSortedPatchMethods(cart, info.Prefixes.ToArray());
                if (sorted.IndexOf(vendorCart) < 0 || sorted.IndexOf(hauling) < 0 ||
                    sorted.IndexOf(vendorCart) >= sorted.IndexOf(hauling))
                    throw new NotSupportedException(
                        "Harmony did not place UsefulPaths before Hauling.");
                CompatibilityInstaller.Info("UsefulPaths.Cart: APPLIED; path mass " +
                    "is calculated before the Hauling reduction.");
            } catch (Exception ex) {
                harmony.UnpatchSelf();
                CompatibilityInstaller.Error(
                    "UsefulPaths.Cart: NOT APPLIED; vendor behavior retained. " + ex);
            }
        }

        /// <summary>
        /// Has no body; only its ordering constraints matter.
        /// </summary>
        private static void OrderCart() {}
        /// <summary>
        /// Filled by PrepareEffects and PrepareCart. The matching helpers and NotDue read these
        /// fields, so they work only after preparation.
        /// </summary>
        private static FieldInfo timer = null;
        private static MethodInfo tick = null, vendorTick = null;
        private static MethodInfo intervalGetter = null, enabledGetter = null;
        private static Func<float> updateInterval = null;
        private static MethodInfo cart = null, vendorCart = null, hauling = null;
        /// <summary>
        /// The same set is passed to Guard.Build for the game assembly by both PrepareEffects and
        /// PrepareCart.
        /// </summary>
        private static readonly string[] gameBuilds = new[] {
            "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769",
            "648F3F8ED7B44C3D3CD612ACD782743D9E03AF7E60B7FE72D5827523E95505FD",
            "72F77A0E9C70CF0329E9F1F58687BBA5DC9FC77F203BC1826F3A3CA1A7B81312" };
        /// <summary>
        /// Tracks whether the effects rewrite is installed, and supplies the Harmony owner that
        /// VerifyEffects unpatches on failure.
        /// </summary>
        private static readonly TranspilerGroup effects = new TranspilerGroup(
            "UsefulPaths.Effects", rewrite, "effect updates have independent per-character intervals.");
        private static readonly ConditionalWeakTable<Character, Clock> clocks =
            new ConditionalWeakTable<Character, Clock>();
        private static readonly ConditionalWeakTable<Character, Clock>.CreateValueCallback
            makeClock = _ => new Clock();
        private sealed class Clock { internal float Elapsed; }
        /// <summary>
        /// Compares against the resolved field. While timer is still null it matches no real
        /// stsfld, because a stsfld operand is never null.
        /// </summary>
        internal static bool StoresTimer(CodeInstruction instruction) =>
            instruction.opcode == OpCodes.Stsfld && Equals(instruction.operand, timer);
        /// <summary>
        /// Matches the float literal 0 that the vendor reset stores into m_timer.
        /// </summary>
        internal static bool LoadsZero(CodeInstruction instruction) =>
            instruction.opcode == OpCodes.Ldc_R4 &&
            instruction.operand is float value && value == 0f;
    }

    internal static class VisibleLocalizationPatch {
        // ReLocalizeVisible collects Text and TMP labels including inactive
        // ones; search only active descendants and keep the method's own
        // activity checks.
        internal static readonly TranspilerGroup Group =
            new TranspilerGroup("UI.VisibleLocalization",
                AccessTools.DeclaredMethod(typeof(VisibleLocalizationPatch),
                    nameof(Rewrite)),
                "visible localization skips inactive descendants and keeps " +
                "each label's activity check.");
        /// <summary>
        /// Does nothing on a known server build. Otherwise it checks the game assemblies with
        /// Guard.Build and transpiles ReLocalizeVisible through Group.
        /// </summary>
        internal static void Prepare() {
            if (Group.Installed) return;
            if (Guard.KnownServerBuild()) {
                CompatibilityInstaller.Info(Group.Name +
                    ": client-only; inactive on dedicated server.");
                return;
            }
            Guard.Build(typeof(Player).Assembly, "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
            Guard.Build(typeof(Localization).Assembly, "08A5AEA10B3E8BF20B60B3AB545B6CB8550DB8B12CFF05E32C90BDD9F45DC244");
            Group.Patch(Guard.Method(typeof(Localization), "ReLocalizeVisible",
                typeof(void), typeof(Transform)));
        }

        /// <summary>
        /// The two activeInHierarchy calls are counted before either search is altered. The
        /// &amp;&amp; chain then stops at the first search that fails to match.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Rewrite(
            IEnumerable<CodeInstruction> instructions) =>
            Group.Transpile(instructions,
                "ReLocalizeVisible no longer has both audited visible text searches",
                code => code.Count(i => i.Calls(activeInHierarchyGetter)) == 2 &&
                    ExcludeInactive(code, textSearch) &&
                    ExcludeInactive(code, tmpSearch));

        /// <summary>
        /// Expects the unique call to the given GetComponentsInChildren&lt;T&gt;(bool) to be
        /// preceded by ldarg.1, get_gameObject and ldc.i4.1, meaning argument 1's gameObject
        /// searched with includeInactive true. Changing the constant to ldc.i4.0 makes the search
        /// return only components on active objects. The opcode is changed in place, so any label
        /// on that instruction stays.
        /// </summary>
        private static bool ExcludeInactive(List<CodeInstruction> code,
            MethodInfo search) {
            int first = ILMatch.Unique(code, i => code[i].Calls(search));
            if (!ILMatch.Shape(code, first - 3,
                    ILMatch.Is(OpCodes.Ldarg_1), ILMatch.Calls(gameObjectGetter),
                    ILMatch.Is(OpCodes.Ldc_I4_1), ILMatch.Calls(search))) {
                return false;
            }
            code[first - 1].opcode = OpCodes.Ldc_I4_0;
            return true;
        }

        private static readonly MethodInfo gameObjectGetter =
            AccessTools.PropertyGetter(typeof(Component), nameof(Component.gameObject));
        private static readonly MethodInfo activeInHierarchyGetter =
            AccessTools.PropertyGetter(typeof(GameObject),
                nameof(GameObject.activeInHierarchy));
        /// <summary>
        /// The open generic GetComponentsInChildren&lt;T&gt;(bool) overload. The two fields below
        /// close it over Text and TMP_Text so that Calls matches each search exactly.
        /// </summary>
        private static readonly MethodInfo childSearch = AccessTools.Method(
            typeof(GameObject), nameof(GameObject.GetComponentsInChildren),
            new[] { typeof(bool) });
        private static readonly MethodInfo textSearch =
            childSearch.MakeGenericMethod(typeof(Text));
        private static readonly MethodInfo tmpSearch =
            childSearch.MakeGenericMethod(typeof(TMP_Text));
    }

    internal static class VpoAnimationPatch {
        // Zen's SetBool prefix may change the value; an empty ordering prefix
        // makes Harmony run it before the VPO animation cache prefix.
        internal const string VpoGuid = "dev.ontrigger.vpo";
        internal const string ZenGuid = "ZenDragon.Zen.ModLib";
        private const string Owner = "RenneVio.VPO.Animation";
        private const string Zen11422 =
            "73703E097014D2488A893499714DE0B53775FE357BA3B421BFF6DCCD691438E7";
        private const string Zen11423 =
            "D57B327BC5A8A167ED62FD43D90FF904EEE90FB9072B8D96A60BACAAC847A30D";
        /// <summary>
        /// Set by Prepare and read by Verify; they stay null until Prepare passes every check.
        /// </summary>
        private static MethodInfo target = null, vpoPrefix = null, zenPrefix = null;
        private static bool pending;
        private static readonly MethodInfo order = AccessTools.DeclaredMethod(
            typeof(VpoAnimationPatch), nameof(Order));
        /// <summary>
        /// Same split as the cart unit: targets are resolved and recorded here and patched in
        /// Verify. Prepare returns without patching when either assembly is missing, on a known
        /// server build, or when the assembly file's hash equals the one value logged as lacking
        /// the cache.
        /// </summary>
        internal static void Prepare(Assembly vpo, Assembly zen) {
            if (pending || Harmony.HasAnyPatches(Owner)) return;
            if (vpo == null || zen == null) {
                CompatibilityInstaller.Info(
                    "VPO.Animation: optional mod absent; inactive.");
                return;
            }
            if (Guard.KnownServerBuild()) {
                CompatibilityInstaller.Info(
                    "VPO.Animation: client-only; inactive on dedicated server.");
                return;
            }
            Guard.Build(vpo, ExpectedBuilds.Vpo);
            if (Guard.Sha256(vpo.Location) ==
                "614CD643343E2E2D182BA4B50AA8C96D8FEDB8E09A16C6AA0018BAD222D6EE70") {
                CompatibilityInstaller.Info(
                    "VPO.Animation: VPO 1.2.3 has no animation cache; inactive.");
                return;
            }
            // Guard.Build receives both constants for this assembly.
            Guard.Build(zen, new[] { Zen11422, Zen11423 });
            Guard.Build(typeof(ZSyncAnimation).Assembly,
                "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
            target = Guard.Method(typeof(ZSyncAnimation), "SetBool",
                typeof(void), typeof(int), typeof(bool));
            vpoPrefix = Guard.Method(Guard.Type(vpo,
                "ValheimPerformanceOptimizations.Patches.AnimatorParameterCachePatch"),
                "SetBoolPrefix", typeof(bool), typeof(ZSyncAnimation), typeof(int),
                typeof(bool));
            zenPrefix = Guard.Method(Guard.Type(zen, "Zen.FixVanilla.FixExploitAttackAnim"),
                "ZSyncAnimation_SetBool", typeof(void), typeof(ZSyncAnimation),
                typeof(int), typeof(bool).MakeByRefType());
            pending = true;
        }
        internal static void Verify() {
            if (!pending) return;
            // Cleared before trying, so Verify acts once per Prepare, even on failure.
            pending = false;
            Harmony harmony = new Harmony(Owner);
            try {
                Guard.Sole(target, vpoPrefix, VpoGuid, HarmonyPatchType.Prefix);
                Guard.Sole(target, zenPrefix, ZenGuid, HarmonyPatchType.Prefix);
                // The order is after ZenGuid and before VpoGuid, so sorting puts zenPrefix ahead
                // of vpoPrefix. The checks below confirm this from Harmony's own sorted list and
                // unpatch Owner if it does not hold.
                harmony.Patch(target, new HarmonyMethod(order) {
                    after = new[] { ZenGuid }, before = new[] { VpoGuid } });
                Patches info = Harmony.GetPatchInfo(target);
                if (info.Prefixes.Count(patch => patch.owner == Owner && patch.PatchMethod == order) != 1)
                    throw new NotSupportedException(
                        "The animation ordering prefix is not registered exactly once.");
                List<MethodInfo> sorted = PatchProcessor.GetSortedPatchMethods(target,
                    info.Prefixes.ToArray());
                if (sorted.IndexOf(zenPrefix) < 0 || sorted.IndexOf(vpoPrefix) < 0 ||
                    sorted.IndexOf(zenPrefix) >= sorted.IndexOf(vpoPrefix))
                    throw new NotSupportedException(
                        "Harmony did not place Zen's animation change before the VPO cache.");
                CompatibilityInstaller.Info(
                    "VPO.Animation: APPLIED; animation changes reach the VPO cache in order.");
            } catch (Exception ex) {
                harmony.UnpatchSelf();
                CompatibilityInstaller.Error(
                    "VPO.Animation: NOT APPLIED; vendor hooks retained. " + ex);
            }
        }
        /// <summary>
        /// Has no body; only its ordering constraints matter.
        /// </summary>
        private static void Order() {}
    }
}
