/*
 * Narrows the other mod's inventory postfixes so that spell-ammo handling applies only to the
 * local player's own inventory while a spell weapon is held. Prepare resolves the game's
 * ContainsItem, GetAmmoItem and RemoveItem, the vendor postfixes on them and the spellbook lookup,
 * then sets pending. Verify, called later, adds one prefix to each vendor postfix, confirms those
 * registrations and only then sets enabled; on any failure it rolls everything back. Each prefix
 * returns false to skip its vendor postfix, and RemoveFromBook replaces the vendor removal with
 * one taken from the equipped spellbook.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx.Bootstrap;
using static BepInEx.Bootstrap.Chainloader;

namespace RenneVio
{
    internal static class MagicRevampInventoryPatch
    {
        internal const string Guid = "blacks7ar.MagicRevamp";
        internal const string BackpacksGuid = "org.bepinex.plugins.backpacks";
        internal const string Group = "MagicRevamp.Inventory";
        internal const string Owner = "RenneVio." + Group;
        private const string SpellAmmo = "$ammo_spells";

        /// <summary>
        /// Resolved in Prepare and read by Verify: the three game methods and the vendor postfixes
        /// on them, paired by position.
        /// </summary>
        private static MethodInfo contains, ammo, remove, vendorContains, vendorAmmo, vendorRemove;
        private static Func<Player, Inventory> spellBook;
        /// <summary>
        /// pending means Prepare finished and Verify has not yet run; every prefix passes straight
        /// through to vendor behavior while enabled is false.
        /// </summary>
        private static bool pending, enabled;
        internal static bool Ready => enabled;

        internal static Inventory EquippedBook(Player player)
        {
            // Returns null for remote players and before Verify succeeds, so callers must handle a
            // missing book; Unity's bool conversion also treats a destroyed player as absent.
            if (!enabled || !player || player != Player.m_localPlayer) return null;
            return spellBook(player);
        }

        internal static void Prepare(Assembly magic, Assembly backpacks)
        {
            // Repeat calls do nothing after preparation or application succeeded; Reset clears
            // both flags so a new run can start.
            if (pending || enabled) return;
            if (magic == null || backpacks == null)
            { CompatibilityInstaller.Info(Group + ": MagicRevamp or Backpacks absent; inactive."); return; }
            if (Guard.KnownServerBuild())
            { CompatibilityInstaller.Info(Group + ": local-player inventory hooks; inactive on dedicated server."); return; }
            Guard.Build(magic, "B8BD009ED03EEF3BB388ED603474C45F70339DB275564D28EAB6A2A4ABF0E385");
            Guard.Build(backpacks, "8B87E770095001271EED051065A83E589F8AECCDA46FB7BB0298B92323BA43F4");
            Guard.Build(typeof(Inventory).Assembly, "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
            var type = Guard.Type(magic, "MagicRevamp.Patches.InventoryPatch");
            var menus = Guard.Type(magic, "MagicRevamp.Functions.CycleSpells");
            // flag is bool passed by reference: the contains and remove postfixes are matched with
            // it as their last parameter, while the ammo postfix takes the item itself by
            // reference.
            Type item = typeof(ItemDrop.ItemData), flag = typeof(bool).MakeByRefType();
            contains = Guard.Method(typeof(Inventory), "ContainsItem", typeof(bool), item);
            ammo = Guard.Method(typeof(Inventory), "GetAmmoItem", item, typeof(string), typeof(string));
            remove = Guard.Method(typeof(Inventory), "RemoveItem", typeof(bool), item, typeof(int));
            vendorContains = Guard.Method(type, "ContainsItem_Postfix", typeof(void),
                typeof(Inventory), item, flag);
            vendorAmmo = Guard.Method(type, "GetAmmoItem_Postfix", typeof(void),
                typeof(Inventory), item.MakeByRefType(), typeof(string), typeof(string));
            vendorRemove = Guard.Method(type, "RemoveItem_Postfix", typeof(void),
                typeof(Inventory), item, typeof(int), flag);
            var player = Guard.Method(menus, "SpellBookContainer", typeof(Inventory), typeof(Player));
            // CreateDelegate throws if the method cannot bind to Func<Player, Inventory>, which
            // stops Prepare before pending is set.
            spellBook = (Func<Player, Inventory>)Delegate.CreateDelegate(typeof(Func<Player, Inventory>), player);
            pending = true;
            CompatibilityInstaller.Info(Group + ": audited builds verified; awaiting vendor Harmony registrations.");
        }

        internal static void Verify()
        {
            if (!pending) return;
            // Cleared before patching, so a second Verify never re-applies; after a failure both
            // flags are false and Prepare may run again.
            pending = false;
            var harmony = new Harmony(Owner);
            try
            {
                Guard.Sole(contains, vendorContains, Guid, HarmonyPatchType.Postfix); Guard.Sole(ammo, vendorAmmo, Guid, HarmonyPatchType.Postfix);
                Guard.Sole(remove, vendorRemove, Guid, HarmonyPatchType.Postfix);
                var hooks = new[] {
                    (vendorContains, Guard.Hook(typeof(MagicRevampInventoryPatch), nameof(ScopeContains))),
                    (vendorAmmo, Guard.Hook(typeof(MagicRevampInventoryPatch), nameof(ScopeAmmo))),
                    (vendorRemove, Guard.Hook(typeof(MagicRevampInventoryPatch), nameof(RemoveFromBook)))
                };
                // Each hook is a prefix on the vendor postfix itself, not on the game method, so
                // its bool return decides whether that postfix body runs.
                foreach (var (method, hook) in hooks) harmony.Patch(method, prefix: hook);
                foreach (var (method, hook) in hooks)
                {
                    var info = Harmony.GetPatchInfo(method);
                    // Accepts a target only if this owner added exactly one prefix, that prefix is
                    // the expected hook, and it added no other patch kind there; null info means
                    // nothing registered.
                    if (info == null || info.Prefixes.Count(p => p.owner == Owner
                        && p.PatchMethod == hook.method) != 1 || info.Prefixes.Count(p => p.owner == Owner) != 1
                        || info.Postfixes.Concat(info.Transpilers).Concat(info.Finalizers).Concat(
                            info.ILManipulators).Any(p => p.owner == Owner))
                        throw new NotSupportedException("The inventory replacement prefix did not register exactly once.");
                }
                enabled = true;
                CompatibilityInstaller.Info(Group + ": APPLIED; spellbook queries and removals use the local player's inventory.");
            }
            catch (Exception failure)
            {
                enabled = false;
                // Removes every patch under Owner, including those added before the failing step,
                // so the vendor postfixes run unchanged.
                try { harmony.UnpatchSelf(); }
                catch (Exception rollback)
                {
                    CompatibilityInstaller.Error(Group + ": application and rollback failed; " +
                        "inspect Harmony state. " + failure + " " + rollback);
                    return;
                }
                CompatibilityInstaller.Error(Group + ": NOT APPLIED; vendor behavior retained. " + failure);
            }
        }

        internal static void Reset()
        {
            pending = enabled = false;
            new Harmony(Owner).UnpatchSelf();
        }

        private static bool PlayerInventory(Inventory inventory, out Player player)
        {
            player = Player.m_localPlayer;
            // Reference equality limits the hooks to the local player's own inventory object;
            // chests and other containers return false even with equal contents.
            return player && ReferenceEquals(inventory, player.GetInventory());
        }

        private static bool SpellWeapon(Player player)
        {
            // An empty hand or missing shared data yields null, which does not equal the spell
            // ammo type, so the result is false.
            return player.GetCurrentWeapon()?.m_shared?.m_ammoType == SpellAmmo;
        }

        private static bool SpellItem(ItemDrop.ItemData item)
        {
            return item?.m_shared?.m_ammoType == SpellAmmo;
        }

        private static bool ScopeContains(Inventory __0, ItemDrop.ItemData __1)
        {
            if (!enabled) return true;
            Player player;
            // True lets the vendor postfix run; any other inventory, item or weapon skips it and
            // keeps the game's own ContainsItem result.
            return PlayerInventory(__0, out player) && SpellItem(__1) && SpellWeapon(player);
        }

        private static bool ScopeAmmo(Inventory __0, string __2)
        {
            if (!enabled) return true;
            Player player;
            // __2 is the postfix's first string argument; the string test runs first, so non-spell
            // lookups skip the vendor postfix without touching the player.
            return __2 == SpellAmmo && PlayerInventory(__0, out player) && SpellWeapon(player);
        }

        private static bool RemoveFromBook(Inventory __0, ItemDrop.ItemData __1,
            int __2, ref bool __3)
        {
            if (!enabled) return true;
            Player player;
            // Only a removal the game did not complete, for a positive amount, is redirected: with
            // the item in the book, amount 3 and __3 false, book.RemoveItem(item, 3) runs and its
            // result is written back through __3.
            if (!__3 && __2 > 0 && PlayerInventory(__0, out player)
                && SpellItem(__1) && SpellWeapon(player))
            {
                var book = spellBook(player);
                // The membership test keeps RemoveItem from running for an item held elsewhere;
                // with no book or no match __3 stays false.
                if (book != null && book.GetAllItems().Contains(__1))
                    __3 = book.RemoveItem(__1, __2);
            }
            // Always false while enabled, so the vendor removal postfix never runs and only the
            // book removal above can change the result.
            return false;
        }
    }
}
