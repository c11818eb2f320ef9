/*
 * Rewrites a UI ammo-count icon's UpdateState so that the selected spell ammo can be counted from
 * the player's equipped book inventory. Prepare requires all three mod assemblies, checks their
 * audited builds, resolves the target and its GetCurrentAmmo helper, and checks the local slot
 * types the rewrite relies on. Verify then installs a transpiler, ordered after another hook, that
 * swaps one CountItems call for SelectedCount. It keeps the patch only if the rewrite happened and
 * the inventory query patch reports Ready. Otherwise it removes its patch, leaving the UI's own
 * count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace RenneVio
{
    internal static class MagicRevampAmmoDisplayPatch
    {
        /// <summary>
        /// Group names this rewrite in ILMatch.Lost reports; Owner is the Harmony ID that Verify
        /// filters on and Reset removes.
        /// </summary>
        internal const string Group = "MagicRevamp.AmmoDisplay";
        internal const string Owner = "RenneVio.MagicRevamp.AmmoDisplay";
        private const string MyLittleUiBuild = "BF5CDBCC4683CA77F5C05E51D246D06A0D754D2F0D76B54A029076C87C3F3084";
        /// <summary>
        /// Only items with this ammo type are redirected to the book; others keep the original
        /// count.
        /// </summary>
        private const string SpellAmmo = "$ammo_spells";
        private static readonly FieldInfo shared = AccessTools.Field(typeof(ItemDrop.ItemData), "m_shared");
        private static readonly FieldInfo name = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_name");
        private static readonly MethodInfo count = AccessTools.Method(typeof(Inventory), "CountItems",
            new Type[] { typeof(string), typeof(int), typeof(bool) });
        private static readonly MethodInfo rewrite = AccessTools.DeclaredMethod(typeof(MagicRevampAmmoDisplayPatch), "Rewrite");
        private static readonly MethodInfo selectedCount = AccessTools.DeclaredMethod(typeof(MagicRevampAmmoDisplayPatch), "SelectedCount");
        private static MethodInfo target, currentAmmo;
        /// <summary>
        /// pending spans Prepare to Verify and enabled follows a verified patch. lost, once set,
        /// makes Rewrite return code unchanged. rewritten records whether the latest Rewrite run
        /// changed the code.
        /// </summary>
        private static bool pending, enabled, lost, rewritten;

        /// <summary>
        /// Returns early when already prepared, enabled or patched, so repeated calls do nothing.
        /// Shape checks throw NotSupportedException before any patch exists.
        /// </summary>
        internal static void Prepare(Assembly magic, Assembly backpacks, Assembly myLittleUi)
        {
            if (pending || enabled || Harmony.HasAnyPatches(Owner)) { return; }
            if (magic == null || backpacks == null || myLittleUi == null)
            { CompatibilityInstaller.Info("MagicRevamp.AmmoDisplay: MagicRevamp, Backpacks or MyLittleUI absent; inactive."); return; }
            if (Guard.KnownServerBuild()) { CompatibilityInstaller.Info(
                "MagicRevamp.AmmoDisplay: client-only; inactive on dedicated server."); return; }
            Guard.Build(magic, "B8BD009ED03EEF3BB388ED603474C45F70339DB275564D28EAB6A2A4ABF0E385");
            Guard.Build(backpacks, "8B87E770095001271EED051065A83E589F8AECCDA46FB7BB0298B92323BA43F4");
            Guard.Build(myLittleUi, MyLittleUiBuild);
            Guard.Build(typeof(Player).Assembly, "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
            Type icon = Guard.Type(myLittleUi, "MyLittleUI.AmmoCountIcon+ElementExtraData");
            target = Guard.Method(icon, "UpdateState", typeof(void),
                Guard.Type(myLittleUi, "MyLittleUI.AmmoCountTemplates"), typeof(Player));
            currentAmmo = Guard.Method(icon, "GetCurrentAmmo", typeof(ItemDrop.ItemData), typeof(Player));
            // Rewrite reads local 0 as the inventory, local 1 as the current ammo item and local 5
            // as the second counted item, so these slots must have exactly these types.
            if (target.IsStatic || currentAmmo.IsStatic || count.IsStatic
                || shared.FieldType != typeof(ItemDrop.ItemData.SharedData)
                || name.FieldType != typeof(string) || !ILMatch.Locals(target, 13,
                    (0, typeof(Inventory)),
                    (1, typeof(ItemDrop.ItemData)),
                    (2, typeof(int)),
                    (5, typeof(ItemDrop.ItemData)),
                    (7, typeof(int))))
            { throw new NotSupportedException("MyLittleUI ammo count target shape changed."); }
            pending = true;
            CompatibilityInstaller.Info("MagicRevamp.AmmoDisplay: audited builds verified; awaiting inventory and ammo display hooks.");
        }

        internal static void Verify()
        {
            if (!pending) { return; }
            pending = false;
            Harmony harmony = new Harmony(Owner);
            try
            {
                if (!MagicRevampInventoryPatch.Ready) { throw new NotSupportedException("MagicRevamp inventory queries are not applied."); }
                rewritten = lost = false;
                // Harmony runs the transpiler inside Patch, so rewritten already holds this run's
                // result when the next check reads it.
                harmony.Patch(target,
                    transpiler: new HarmonyMethod(rewrite) { after = new[] { "RenneVio.MyLittleUI.AmmoCount" } });
                // Requires exactly one transpiler from this owner, the expected method and the
                // ordering after that hook. Ready is checked again after patching.
                var mine = Harmony.GetPatchInfo(target)?.Transpilers
                    .Where(patch => patch.owner == Owner).ToArray() ?? Array.Empty<Patch>();
                if (!rewritten || mine.Length != 1 || mine[0].PatchMethod != rewrite
                    || !mine[0].after.Contains("RenneVio.MyLittleUI.AmmoCount")
                    || !MagicRevampInventoryPatch.Ready)
                { throw new NotSupportedException("The ammo count rewrite or its inventory dependency did not verify."); }
                enabled = true;
                CompatibilityInstaller.Info("MagicRevamp.AmmoDisplay: APPLIED; the selected spell count uses its inventory.");
            }
            catch (Exception caught)
            {
                enabled = false;
                harmony.UnpatchSelf();
                CompatibilityInstaller.Error("MagicRevamp.AmmoDisplay: NOT APPLIED; MyLittleUI behavior retained. " + caught.Message);
            }
        }

        internal static void Reset()
        {
            pending = enabled = lost = false;
            new Harmony(Owner).UnpatchSelf();
        }

        /// <summary>
        /// Harmony reruns transpilers whenever the target is repatched, so this can run after
        /// enabling. A failed match then sets lost, and every later run returns the code untouched.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions)
        {
            var source = instructions.ToList();
            if (lost) { return source; }
            var code = source.Select(instruction => new CodeInstruction(instruction)).ToList();
            // The first site is the CountItems call preceded by twelve instructions that fetch the
            // current ammo into local 1, null-check it and load local 0 with that item's name, -1
            // and 1. The second is a unique later call counting local 5's name. Exactly two
            // CountItems calls must exist.
            int site = ILMatch.Site(code, i => ILMatch.Shape(code, i - 12,
                ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Is(OpCodes.Ldarg_2), ILMatch.Calls(currentAmmo),
                ILMatch.IsStore(1), ILMatch.IsLoad(1), ILMatch.Is(OpCodes.Brfalse), ILMatch.IsLoad(0),
                ILMatch.IsLoad(1), ILMatch.Loads(shared), ILMatch.Loads(name),
                ILMatch.Is(OpCodes.Ldc_I4_M1), ILMatch.Is(OpCodes.Ldc_I4_1), CountCall));
            int second = ILMatch.Unique(code, i => ILMatch.Shape(code, i - 6, ILMatch.IsLoad(0), ILMatch.IsLoad(5),
                ILMatch.Loads(shared), ILMatch.Loads(name), ILMatch.Is(OpCodes.Ldc_I4_M1),
                ILMatch.Is(OpCodes.Ldc_I4_1), CountCall));
            rewritten = site >= 0 && second > site && code.Count(CountCall) == 2;
            if (!rewritten)
            {
                if (enabled) { lost = true; }
                ILMatch.Lost(ref enabled, Group, "the selected ammo count no longer matches");
                return source;
            }
            // At the call the stack holds inventory, name, -1 and true. Inserting ldarg.2, the
            // Player because argument 0 is the instance, and ldloc.1, the current item, supplies
            // SelectedCount's last two parameters, and a static call replaces the virtual one.
            code[site].opcode = OpCodes.Call;
            code[site].operand = selectedCount;
            code.InsertRange(site, new[] { new CodeInstruction(OpCodes.Ldarg_2), new CodeInstruction(OpCodes.Ldloc_1) });
            return code;
        }

        private static bool CountCall(CodeInstruction instruction)
        {
            return instruction.opcode == OpCodes.Callvirt && instruction.Calls(count);
        }

        /// <summary>
        /// Counts from the equipped book only for spell ammo, only when the queried inventory is
        /// the player's own, and only when the book holds this exact item instance; in every other
        /// case it makes the original CountItems call. If the inventory query patch stops being
        /// Ready while enabled, it marks the rewrite lost.
        /// </summary>
        internal static int SelectedCount(Inventory inventory, string itemName, int quality,
            bool matchWorldLevel, Player player, ItemDrop.ItemData item)
        {
            if (enabled && !MagicRevampInventoryPatch.Ready)
            { lost = true; ILMatch.Lost(ref enabled, Group, "the inventory query repair is no longer applied"); }
            if (enabled && item.m_shared.m_ammoType == SpellAmmo && ReferenceEquals(inventory, player.GetInventory()))
            {
                Inventory book = MagicRevampInventoryPatch.EquippedBook(player);
                if (book != null && book.GetAllItems().Contains(item))
                { return book.CountItems(itemName, quality, matchWorldLevel); }
            }
            return inventory.CountItems(itemName, quality, matchWorldLevel);
        }
    }
}
