/*
 * Moves spell scroll output from the local player's inventory into the Magic Revamp spellbook
 * container and switches off the vendor's own AddItem postfix while doing so. Prepare resolves
 * every target method and delegate and sets pending. Verify then installs a prefix, a transpiler
 * and a finalizer on the name-based Inventory.AddItem, plus a prefix on the vendor postfix, and
 * sets enabled only once every registration and the IL rewrite are confirmed. For each add, Open
 * pushes a thread-local Scope and the injected Capture call snapshots stack counts. Finish then
 * compares the counts, runs Transfer and pops the scope, and Move performs each slice transfer and
 * undoes it on failure.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace RenneVio {
  // Magic Revamp adds to the player inventory. When the spell container is
  // distinct, transfer the exact new stack records to it and reconcile only
  // after the complete transaction.
  internal static class MagicRevampCraftingPatch {
    internal const string Group = "MagicRevamp.Crafting"; internal const string Owner = "RenneVio.MagicRevamp.Crafting";
    /// <summary>
    /// Prepare sets pending and Verify consumes it. Every hook checks enabled at run time.
    /// rewritten records whether the transpiler matched its entry pattern while Verify was
    /// patching.
    /// </summary>
    private static bool pending, enabled, rewritten;
    /// <summary>
    /// The scope is thread-static, so each thread sees only its own innermost AddItem call, and
    /// Scope.Previous links each scope back to the enclosing call.
    /// </summary>
    [ThreadStatic] private static Scope current;
    private static readonly MethodInfo capture = AccessTools.DeclaredMethod(typeof(MagicRevampCraftingPatch), nameof(Capture));
    private static MethodInfo add = null, vendor = null, database = null, prefab = null;
    private static MagicRevampCraftingPatch.AddAt addAt = null;
    private static Action<Inventory, bool, bool> changed = null;
    private static Func<Player, Inventory> spellBook = null;
    /// <summary>
    /// Before maps each source item reference to its stack count before the add. Requested is the
    /// amount argument of the add and caps the total number of credited items.
    /// </summary>
    private sealed class Scope { internal Scope Previous; internal Inventory Source, Destination; internal int Requested; internal string Name = ""; internal Dictionary<ItemDrop.ItemData, int> Before; }
    private delegate bool AddAt(Inventory inventory, ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck);

    internal static void Prepare(Assembly magic, Assembly backpacks) {
      // Repeat calls do nothing once the patch is prepared or enabled, or once patches registered
      // under Owner already exist.
      if (pending || enabled || Harmony.HasAnyPatches(Owner)) return;
      if (magic == null || backpacks == null) { CompatibilityInstaller.Info("MagicRevamp.Crafting: MagicRevamp or Backpacks absent; inactive."); return; }
      if (Guard.KnownServerBuild()) { CompatibilityInstaller.Info("MagicRevamp.Crafting: local-player inventory hooks; inactive on dedicated server."); return; }
      Guard.Build(magic, "B8BD009ED03EEF3BB388ED603474C45F70339DB275564D28EAB6A2A4ABF0E385");
      Guard.Build(backpacks, "8B87E770095001271EED051065A83E589F8AECCDA46FB7BB0298B92323BA43F4");
      Guard.Build(typeof(Inventory).Assembly, "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
      Type item = typeof(ItemDrop.ItemData);
      // The first type is the return type and the rest are parameters. Ldarg_1 is therefore the
      // name string and Ldarg_2 is the first int, which Capture reads as the requested amount.
      add = Guard.Method(typeof(Inventory), "AddItem", item, typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool));
      vendor = Guard.Method(Guard.Type(magic, "MagicRevamp.Patches.InventoryPatch"), "AddItem_Postfix", typeof(void), typeof(Inventory), item.MakeByRefType());
      // This open-instance delegate takes the Inventory as its first argument and adds an item at
      // the given grid coordinates.
      addAt = (AddAt)Delegate.CreateDelegate(typeof(AddAt), Guard.Method(typeof(Inventory), "AddItem", typeof(bool), item, typeof(int), typeof(int), typeof(int), typeof(bool)));
      changed = (Action<Inventory, bool, bool>)Delegate.CreateDelegate(typeof(Action<Inventory, bool, bool>), Guard.Method(typeof(Inventory), "Changed", typeof(void), typeof(bool), typeof(bool)));
      database = Guard.Method(typeof(ObjectDB), "get_instance", typeof(ObjectDB));
      prefab = Guard.Method(typeof(ObjectDB), "GetItemPrefab", typeof(GameObject), typeof(string));
      MethodInfo spell = Guard.Method(Guard.Type(magic, "MagicRevamp.Functions.CycleSpells"), "SpellBookContainer", typeof(Inventory), typeof(Player));
      spellBook = (Func<Player, Inventory>)Delegate.CreateDelegate(typeof(Func<Player, Inventory>), spell);
      // This line is reached only after every lookup above has returned, so a throw from any of
      // them leaves pending false.
      pending = true; CompatibilityInstaller.Info("MagicRevamp.Crafting: audited builds verified; awaiting vendor Harmony registration.");
    }

    internal static void Verify() {
      // pending is cleared first, so Verify acts at most once per successful Prepare, even when
      // patching fails.
      if (!pending) return; pending = false; var harmony = new Harmony(Owner);
      try {
        Guard.Sole(add, vendor, MagicRevampInventoryPatch.Guid, HarmonyPatchType.Postfix);
        // Harmony runs Rewrite while applying the patch on the next line, and Rewrite sets this
        // flag, so it must be cleared before that call.
        rewritten = false;
        // Open runs first among prefixes and Finish runs last among finalizers, so the scope
        // brackets any other hooks on AddItem; the null argument is the postfix slot.
        harmony.Patch(add, Guard.Hook(typeof(MagicRevampCraftingPatch), nameof(Open), Priority.First), null, Guard.Hook(typeof(MagicRevampCraftingPatch), nameof(Rewrite), Priority.Normal), Guard.Hook(typeof(MagicRevampCraftingPatch), nameof(Finish), Priority.Last));
        // 400 is the value of Harmony's Priority.First.
        harmony.Patch(vendor, Guard.Hook(typeof(MagicRevampCraftingPatch), nameof(Suppress), 400));
        Require(add, HarmonyPatchType.Prefix, nameof(Open)); Require(add, HarmonyPatchType.Transpiler, nameof(Rewrite)); Require(add, HarmonyPatchType.Finalizer, nameof(Finish));
        Require(vendor, HarmonyPatchType.Prefix, nameof(Suppress)); RequireOwner(add, 1, 1, 1); RequireOwner(vendor, 1, 0, 0);
        // On a mismatch Rewrite returned the unmodified body, and the catch below removes every
        // hook installed above.
        if (!rewritten) throw new NotSupportedException("The output method body did not match.");
        enabled = true; CompatibilityInstaller.Info("MagicRevamp.Crafting: APPLIED; spell output moves from the actual credited inventory stacks.");
      } catch (Exception ex) { enabled = false; try { harmony.UnpatchSelf(); } catch (Exception rollback) { CompatibilityInstaller.Error(Group + ": application and rollback failed; inspect Harmony state. " + ex + " " + rollback); return; } CompatibilityInstaller.Error(Group + ": NOT APPLIED; vendor behavior retained. " + ex); }
    }

    /// <summary>
    /// current is cleared only on the calling thread.
    /// </summary>
    internal static void Reset() { enabled = false; pending = false; rewritten = false; current = null; new Harmony(Owner).UnpatchSelf(); }
    private static void Require(MethodInfo target, HarmonyPatchType kind, string name) { Guard.Sole(target, AccessTools.DeclaredMethod(typeof(MagicRevampCraftingPatch), name), Owner, kind); }
    /// <summary>
    /// Each kind must have exactly the given count under Owner, and Owner must have no postfixes or
    /// IL manipulators at all.
    /// </summary>
    private static void RequireOwner(MethodInfo target, int prefixes, int transpilers, int finalizers) { var info = Harmony.GetPatchInfo(target); if (info == null || info.Prefixes.Count(patch => patch.owner == Owner) != prefixes || info.Transpilers.Count(patch => patch.owner == Owner) != transpilers || info.Finalizers.Count(patch => patch.owner == Owner) != finalizers || info.Postfixes.Concat(info.ILManipulators).Any(patch => patch.owner == Owner)) throw new NotSupportedException("Unexpected MagicRevamp.Crafting hook registration on " + Guard.Name(target) + "."); }
    /// <summary>
    /// A Harmony prefix that returns false skips its target, so the vendor postfix is skipped while
    /// enabled and runs normally otherwise.
    /// </summary>
    private static bool Suppress() { return !enabled; }
    /// <summary>
    /// __state carries the scope from this prefix to Finish. While disabled it stays null, and
    /// Finish then leaves current untouched.
    /// </summary>
    private static void Open(out Scope __state) { __state = null; if (!enabled) return; __state = new Scope { Previous = current }; current = __state; }

    internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions) {
      // The instructions are copied so the untouched original can be returned if the pattern
      // fails.
      var original = instructions.ToList();
      var list = original.Select((instruction) => new CodeInstruction(instruction)).ToList();
      // The body must begin with the item prefab lookup in the object database.
      bool safe = list.Count > 0 && ILMatch.Plain(list[0]) && ILMatch.Shape(list, 0, ILMatch.Calls(database), ILMatch.Is(OpCodes.Ldarg_1), ILMatch.Calls(prefab));
      rewritten = safe;
      // Returning the original body keeps AddItem unpatched, and Verify then sees rewritten as
      // false.
      if (!safe) { ILMatch.Lost(ref enabled, Group, "the output method entry no longer matches"); return original; }
      // This prepends Capture(this, name, amount), so the snapshot is taken before the item prefab
      // is looked up or anything is added.
      list.InsertRange(0, new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Ldarg_2), new CodeInstruction(OpCodes.Call, capture) });
      return list;
    }

    private static void Capture(Inventory inventory, string name, int requested) {
      var scope = current; var player = Player.m_localPlayer;
      // Calls outside a scope, calls for other inventories, amounts below one and names that
      // neither start with BMR_ nor contain Scroll leave Before null, which makes Finish skip the
      // transfer.
      if (!enabled || scope == null || player == null || inventory != player.GetInventory() || requested <= 0 || name == null || (!name.StartsWith("BMR_") && !name.Contains("Scroll"))) return;
      var book = spellBook(player);
      // Nothing is captured when no spellbook exists or when it is the player inventory itself.
      if (book == null || book == inventory) return;
      scope.Source = inventory; scope.Destination = book; scope.Name = name; scope.Requested = requested;
      // Keys are item references, so Transfer can tell existing stacks that grew from records that
      // are new.
      scope.Before = inventory.GetAllItems().ToDictionary(item => item, item => item.m_stack);
    }

    private static Exception Finish(Exception __exception, ItemDrop.ItemData __result, Scope __state) {
      try {
        if (__exception == null && enabled) {
          // Transfer runs only when the add succeeded, Capture filled Before, the result's shared
          // name marks it as a scroll and the spellbook has at least one empty slot.
          if (__state?.Before != null && __result != null && __result.m_shared.m_name.StartsWith("$bmr_scroll_") && __state.Destination.HaveEmptySlot()) Transfer(__state, __result);
        }
      } finally { if (__state != null) current = __state.Previous; }
      // The caught exception is returned unchanged, so the original failure still propagates.
      return __exception;
    }

    private static void Transfer(Scope scope, ItemDrop.ItemData result) {
      Inventory source = scope.Source, book = scope.Destination; var before = scope.Before;
      var after = source.GetAllItems();
      // A stack that vanished or shrank means something else changed the inventory during the add.
      if (before.Any((pair) => !after.Contains(pair.Key) || pair.Key.m_stack < pair.Value)) { CompatibilityInstaller.Error("MagicRevamp.Crafting: inventory changed while adding " + scope.Name + "; spellbook transfer skipped."); return; }
      // New records count from zero. For example, a stack that went from 3 to 5 contributes 2, and
      // a new stack of 4 contributes 4.
      var delta = after.Select((item) => new { Item = item, Count = item.m_stack - (before.TryGetValue(item, out var previous) ? previous : 0) }).Where((pair) => pair.Count > 0).Select((pair) => (pair.Item, pair.Count)).ToList();
      // Every credit must match the result's name, quality and world level, the result itself must
      // be credited in full, and the total cannot exceed Requested. For example, a request of 5
      // with credits of 2 and 4 totals 6 and is rejected.
      if (delta.Any((pair) => pair.Item.m_shared.m_name != result.m_shared.m_name || pair.Item.m_quality != result.m_quality || pair.Item.m_worldLevel != result.m_worldLevel || (pair.Item == result && pair.Count != result.m_stack)) || delta.Sum((pair) => pair.Count) > scope.Requested) { CompatibilityInstaller.Error("MagicRevamp.Crafting: output credits for " + scope.Name + " are ambiguous; spellbook transfer skipped."); return; }
      // The result's stack is saved so the reference handed back to the caller can be restored
      // after part of it moves.
      int stack = result.m_stack;
      try {
        // Sorting by descending "is the result" puts the result first, because true sorts above
        // false.
        foreach (var output in delta.OrderByDescending(pair => pair.Item == result)) {
          bool reserved = output.Item == result; int remaining = output.Count;
          try {
            // First fill compatible stacks.
            foreach (var slot in book.GetAllItems().ToList()) {
              if (remaining == 0) break;
              // Only book stacks of the same type and quality are candidates, and SameStored
              // further requires every stored field to match.
              if (slot.m_quality != output.Item.m_quality || !slot.IsSameType(output.Item)) continue;
              int free = slot.m_shared.m_maxStackSize - slot.m_stack;
              if (free <= 0) continue;
              // For example, with 6 remaining and a slot holding 17 of a maximum 20, free is 3, so
              // 3 move and 3 remain.
              int count = Math.Min(remaining, free); var slice = Slice(output.Item, count);
              if (!SameStored(slot.Clone(), slice)) continue;
              remaining -= Move(source, book, output.Item, slice, count, slot.m_gridPos);
            }
            while (remaining > 0) {
              // The loop stops when no empty slot is left, and the leftover items stay in the
              // player inventory.
              Vector2i position = EmptySlot(book); if (position.x < 0) break;
              var slice = Slice(output.Item, remaining); int moved = Move(source, book, output.Item, slice, remaining, position);
              remaining -= moved;
              // An empty slot that accepts less than the whole slice means the add was refused, so
              // the loop exits instead of retrying.
              if (remaining > 0) { CompatibilityInstaller.Error("MagicRevamp.Crafting: output transfer rejected; remaining items stay in player inventory."); break; }
            }
          } finally {
            if (reserved) {
              // If the result is still in the source, its list entry is swapped for a clone
              // holding the reduced count. The caller's reference then gets its original stack
              // back, and listeners are notified only when the list changed.
              if (result.m_stack != stack) { int index = after.IndexOf(result); if (index >= 0) after[index] = result.Clone(); result.m_stack = stack; if (index >= 0) changed.Invoke(source, false, false); }
            }
          }
        }
      } catch (Exception ex) { CompatibilityInstaller.Error(Group + ": spell output transfer interrupted; inspect the inventory and error. " + ex); }
    }
    /// <summary>
    /// Scans row by row and returns (-1, -1) when every slot is taken.
    /// </summary>
    private static Vector2i EmptySlot(Inventory inventory) { for (int y = 0; y < inventory.GetHeight(); y++) for (int x = 0; x < inventory.GetWidth(); x++) if (inventory.GetItemAt(x, y) == null) return new Vector2i(x, y); return new Vector2i(-1, -1); }
    private static bool SameStored(ItemDrop.ItemData left, ItemDrop.ItemData right) { return left.IsSameType(right) && left.m_quality == right.m_quality && left.m_variant == right.m_variant && left.m_durability.Equals(right.m_durability) && left.m_pickedUp == right.m_pickedUp && left.m_cheated == right.m_cheated && left.m_crafterID == right.m_crafterID && left.m_crafterName == right.m_crafterName && ReferenceEquals(left.m_dropPrefab, right.m_dropPrefab) && left.m_lastAttackTime.Equals(right.m_lastAttackTime) && ReferenceEquals(left.m_lastProjectile, right.m_lastProjectile) && left.m_customData.Count == right.m_customData.Count && left.m_customData.All(pair => right.m_customData.TryGetValue(pair.Key, out var value) && value == pair.Value); }
    /// <summary>
    /// The clone carries the requested count and is never marked equipped.
    /// </summary>
    private static ItemDrop.ItemData Slice(ItemDrop.ItemData item, int amount) { var slice = item.Clone(); slice.m_stack = amount; slice.m_equipped = false; return slice; }

    /// <summary>
    /// Takes amount from item in the source and adds slice to the book at position. The number
    /// placed is amount minus whatever remains in slice.m_stack afterwards.
    /// </summary>
    private static int Move(Inventory source, Inventory book, ItemDrop.ItemData item, ItemDrop.ItemData slice, int amount, Vector2i position) {
      int before = item.m_stack; var items = source.GetAllItems(); int index = items.IndexOf(item);
      bool whole = amount == before; if (index < 0) throw new InvalidOperationException("MagicRevamp.Crafting: source output is no longer present.");
      bool changedInventory = false;
      try {
        // A whole-record move counts only if RemoveItem reports success and the item is really
        // gone from the list; otherwise nothing moved and 0 is returned.
        if (whole) { bool removed = false; try { removed = source.RemoveItem(item); } finally { changedInventory = !items.Contains(item); } if (!removed || !changedInventory) return 0; }
        else { item.m_stack -= amount; changedInventory = true; changed(source, false, false); }
        addAt(book, slice, amount, position.x, position.y, false);
      } finally {
        // Anything left in the slice goes back to the source. A whole record is reinserted at its
        // old index, clamped to the list length; otherwise the count is added back to the stack.
        if (changedInventory && slice.m_stack > 0) { if (whole) { item.m_stack = slice.m_stack; items.Insert(Math.Min(index, items.Count), item); } else item.m_stack += slice.m_stack; changed(source, false, false); }
      }
      return amount - slice.m_stack;
    }
  }
}
