/*
 * Drives the private hooks of the spell-mod and ammo-label groups directly through Private
 * reflection, using a real local Player with an equipped two-handed staff and a separate 4 by 2
 * spell book inventory. Each test sets a group's static enabled flag itself instead of going
 * through the build guard, and where needed replaces the group's spellBook lookup, crafting
 * delegates or vendor method fields with local ones. Dispose clears the local player and calls
 * Reset on the listed groups, so static state set in one test does not reach the next. Transpiler
 * tests feed hand-built instruction lists to each Rewrite: the audited shape must be rewritten,
 * and a shape that differs must come back at the same length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;
using static System.Reflection.Emit.OpCodes;
using Item = ItemDrop.ItemData;

namespace RenneVio.Tests;

/// <summary>The spell mod and ammo label groups' rules behind the guard.</summary>
public class MagicTests : IDisposable
{
    private readonly Player player;
    /// <summary>
    /// The spell book: a separate 4 by 2 inventory that tests hand to a group through its spellBook
    /// function.
    /// </summary>
    private readonly Inventory book = new Inventory("Book", null, 4, 2);
    /// <summary>
    /// Equipped two-handed weapon whose ammo type is spells, as for every item Add makes; the scope
    /// and eitr checks read it.
    /// </summary>
    private readonly Item staff;

    public MagicTests()
    {
        // Setting m_localPlayer makes this player the local one that the groups' scope checks
        // compare against.
        player = Player.m_localPlayer = new GameObject().AddComponent<Player>();
        staff = Add(player.GetInventory(), "$item_staff", 0, 0, Item.ItemType.TwoHandedWeapon);
        staff.m_equipped = true;
    }

    public void Dispose()
    {
        Player.m_localPlayer = null;
        // The groups keep their state in static fields, so Reset is called on each of these after
        // every test; the portal group is not in this list and resets its own flag.
        foreach (Type group in new[] { typeof(MagicRevampCyclePatch), typeof(MagicRevampInventoryPatch), typeof(MagicRevampCraftingPatch),
            typeof(MagicRevampAmmoDisplayPatch), typeof(MagicRevampEitrPatch), typeof(MagicRevampHudPatch), typeof(MyLittleUiAmmoPatch) })
            Private.Call(group, "Reset");
    }

    /// <summary>
    /// Every item made here is spell ammo stacking to 50 unless the caller changes it; it returns
    /// the item found in the slot, which is the one the inventory holds.
    /// </summary>
    private static Item Add(Inventory inventory, string name, int x, int y, Item.ItemType type = Item.ItemType.Ammo, int stack = 1)
    {
        Item item = new Item { m_shared = { m_name = name, m_itemType = type, m_ammoType = "$ammo_spells", m_maxStackSize = 50 }, m_stack = stack };
        inventory.AddItem(item, stack, x, y);
        return inventory.GetItemAt(x, y);
    }

    /// <summary>
    /// Groups act only while their static enabled flag is true.
    /// </summary>
    private void Enable(Type group) => Private.Set(group, "enabled", true);

    private void UseBook(Type group) => Private.Set(group, "spellBook", (Func<Player, Inventory>)(_ => book));

    [Fact]
    public void CyclingStepsThroughOneStackPerScrollInSlotOrderSkippingTheHotbar()
    {
        Type cycle = typeof(MagicRevampCyclePatch);
        // A null spellBook leaves only the player's own inventory to search.
        Private.Set(cycle, "spellBook", (Func<Player, Inventory>)(_ => null));
        Enable(cycle);
        Inventory bag = player.GetInventory();
        // The fire scroll is on row 0, the hotbar, and CycleNext never returns it below.
        Add(bag, "$bmr_scroll_fire", 3, 0);
        Item ice = Add(bag, "$bmr_scroll_ice", 2, 1, stack: 4);
        Item bolt = Add(bag, "$bmr_scroll_bolt", 0, 2, stack: 2);
        // A second, single ice stack; cycling keeps one stack per scroll name, and the ice stack
        // returned below is the first one, at (2,1).
        Add(bag, "$bmr_scroll_ice", 5, 2);
        // An arrow stack with arrow ammo is not a spell and is ignored.
        Add(bag, "$item_arrow", 6, 2).m_shared.m_ammoType = "$ammo_arrows";
        ice.m_equipped = true;

        // Names writes its tuple into the argument array, and reflection copies it back into
        // names[1].
        object[] names = { player, default(ValueTuple<int, string, int, string, int, string>) };
        Assert.False((bool)Private.Call(cycle, "Names", names));
        // The expected tuple pairs the equipped ice stack's size of 4 with the bolt stack's size
        // of 2.
        Assert.Equal((4, "$bmr_scroll_ice", 2, "$bmr_scroll_bolt", 2, "$bmr_scroll_bolt"), ((int, string, int, string, int, string))names[1]);
        Assert.Same(bolt, Private.Call(cycle, "CycleNext"));
        // The count of 2 matches the two scroll names left off the hotbar, ice and bolt.
        Assert.Equal(2, Private.Call(cycle, "CycleCount"));
        ice.m_equipped = false;
        bolt.m_equipped = true;
        // With bolt now equipped, CycleNext returns the ice stack, so the current item is read
        // from m_equipped on each call.
        Assert.Same(ice, Private.Call(cycle, "CycleNext"));
    }

    [Fact]
    public void VendorInventoryPostfixesRunOnlyForTheLocalPlayersSpellItemsWithASpellWeapon()
    {
        Type inventory = typeof(MagicRevampInventoryPatch);
        UseBook(inventory);
        Enable(inventory);
        Item scroll = Add(player.GetInventory(), "$bmr_scroll_fire", 1, 1), arrow = Add(player.GetInventory(), "$item_arrow", 2, 1);
        arrow.m_shared.m_ammoType = "$ammo_arrows";
        Assert.True((bool)Private.Call(inventory, "ScopeContains", player.GetInventory(), scroll));
        Assert.False((bool)Private.Call(inventory, "ScopeContains", player.GetInventory(), arrow));
        // The same scroll checked against the book inventory is out of scope.
        Assert.False((bool)Private.Call(inventory, "ScopeContains", book, scroll));
        Assert.True((bool)Private.Call(inventory, "ScopeAmmo", player.GetInventory(), "$ammo_spells"));
        Assert.False((bool)Private.Call(inventory, "ScopeAmmo", player.GetInventory(), "$ammo_arrows"));
        // Clearing the staff's ammo type leaves no spell weapon equipped, so even the scroll falls
        // out of scope.
        staff.m_shared.m_ammoType = "";
        Assert.False((bool)Private.Call(inventory, "ScopeContains", player.GetInventory(), scroll));
        Player other = new GameObject().AddComponent<Player>();
        // A Player that is not m_localPlayer is refused too.
        Assert.False((bool)Private.Call(inventory, "ScopeAmmo", other.GetInventory(), "$ammo_spells"));
    }

    [Fact]
    public void RemovalFallsBackToTheBookOnlyWhenTheGamesOwnRemovalFailed()
    {
        Type inventory = typeof(MagicRevampInventoryPatch);
        UseBook(inventory);
        Enable(inventory);
        Item held = Add(book, "$bmr_scroll_ice", 0, 0, stack: 5);
        // Arguments follow a removal call: inventory, item, amount 3, and the game's own result
        // (false); the last argument is ref and is written back into the array.
        object[] failed = { player.GetInventory(), held, 3, false };
        Assert.False((bool)Private.Call(inventory, "RemoveFromBook", failed));
        Assert.True((bool)failed[3]);
        // The book stack loses the 3 the game could not remove: 5 - 3 = 2.
        Assert.Equal(2, held.m_stack);
        object[] succeeded = { player.GetInventory(), held, 1, true };
        Private.Call(inventory, "RemoveFromBook", succeeded);
        // When the game's removal already succeeded, the book is not touched and the stack stays
        // at 2.
        Assert.Equal(2, held.m_stack);
    }

    /// <summary>
    /// Has the signature of the group's AddAt delegate and forwards to the real AddItem.
    /// </summary>
    private static bool BookAdd(Inventory inventory, Item item, int amount, int x, int y, bool skip) => inventory.AddItem(item, amount, x, y, skip);

    /// <summary>
    /// Same signature, but refuses every add, which exercises the rollback.
    /// </summary>
    private static bool BookRefuses(Inventory inventory, Item item, int amount, int x, int y, bool skip) => false;

    /// <summary>Crafts three scrolls into the player's inventory through the group's add hooks.</summary>
    private Item Craft(string adder)
    {
        Type crafting = typeof(MagicRevampCraftingPatch);
        // AddAt is a private nested delegate type, so the delegate is built by reflection from the
        // method named by adder.
        Type addAt = crafting.GetNestedType("AddAt", BindingFlags.NonPublic);
        Private.Set(crafting, "addAt", Delegate.CreateDelegate(addAt, typeof(MagicTests).GetMethod(adder, BindingFlags.NonPublic | BindingFlags.Static)));
        Private.Set(crafting, "changed", (Action<Inventory, bool, bool>)((inventory, a, b) => inventory.Changed(a, b)));
        UseBook(crafting);
        Enable(crafting);
        object[] open = { null };
        // Open fills its single out slot with state that is handed back to Finish.
        Private.Call(crafting, "Open", open);
        Private.Call(crafting, "Capture", player.GetInventory(), "BMR_ScrollFire", 3);
        // Puts the crafted stack of 3 into the player's inventory, as the game would.
        Item result = Add(player.GetInventory(), "$bmr_scroll_fire", 3, 3, stack: 3);
        Assert.Null(Private.Call(crafting, "Finish", null, result, open[0]));
        // Finish returns null and clears the static current field, so no crafting state carries
        // into a later craft.
        Assert.Null(Private.Get(typeof(MagicRevampCraftingPatch), "current"));
        return result;
    }

    [Fact]
    public void CraftedScrollsMoveIntoTheSpellBook()
    {
        Item result = Craft(nameof(BookAdd));
        Assert.Equal(3, book.CountItems("$bmr_scroll_fire"));
        // All three scrolls left the player's inventory for the book, and the returned item still
        // reports 3.
        Assert.Equal(0, player.GetInventory().CountItems("$bmr_scroll_fire"));
        Assert.Equal(3, result.m_stack);
    }

    [Fact]
    public void ScrollsTheBookRefusesAreRolledBackIntoThePlayerInventory()
    {
        Craft(nameof(BookRefuses));
        Assert.Equal(0, book.CountItems("$bmr_scroll_fire"));
        // The book took nothing, so all three scrolls end up back in the player's inventory.
        Assert.Equal(3, player.GetInventory().CountItems("$bmr_scroll_fire"));
    }

    [Fact]
    public void TheAmmoCounterCountsTheSelectedSpellFromTheBook()
    {
        UseBook(typeof(MagicRevampInventoryPatch));
        Enable(typeof(MagicRevampInventoryPatch));
        Enable(typeof(MagicRevampAmmoDisplayPatch));
        Item selected = Add(book, "$bmr_scroll_ice", 0, 0, stack: 7);
        Add(player.GetInventory(), "$bmr_scroll_ice", 1, 1, stack: 2);
        // Each item is counted where it lies: the book's stack of 7 from the book, the player's
        // stack of 2 from the player's inventory.
        int Count(Item item) => MagicRevampAmmoDisplayPatch.SelectedCount(player.GetInventory(), "$bmr_scroll_ice", -1, true, player, item);
        Assert.Equal(7, Count(selected));
        Assert.Equal(2, Count(player.GetInventory().GetItemAt(1, 1)));
        // With the inventory group off, the book is no longer consulted, so the book's item counts
        // as the player's 2.
        Private.Set(typeof(MagicRevampInventoryPatch), "enabled", false);
        Assert.Equal(2, Count(selected));
        // The same call also switches the ammo display group off.
        Assert.False((bool)Private.Get(typeof(MagicRevampAmmoDisplayPatch), "enabled"));
    }

    /// <summary>
    /// Fixed -1 result, which differs from both expected costs below.
    /// </summary>
    public static float Helper(Attack attack) => -1f;

    /// <summary>The spell mod's transpiler: the weapon's eitr cost is read through its helper.</summary>
    public static IEnumerable<CodeInstruction> VendorEitr(IEnumerable<CodeInstruction> code) =>
        code.Select(i => i.LoadsField(AccessTools.Field(typeof(Attack), nameof(Attack.m_attackEitr))) ? new CodeInstruction(Call, typeof(MagicTests).GetMethod(nameof(Helper))) : i);

    [Fact]
    public void AScrollCastFromAStaffCostsTheScrollsEitrOnlyInTheAuditedShape()
    {
        using Host host = new Host();
        Type eitr = typeof(MagicRevampEitrPatch);
        MethodInfo target = Guard.Method(typeof(Attack), "GetAttackEitr", typeof(float), typeof(Character), typeof(Item)), helper = typeof(MagicTests).GetMethod(nameof(Helper));
        Private.Set(eitr, "vendorHelper", helper);
        // Lists the instructions that load the item's shared attack and call the helper; Rewrite
        // must leave their opcodes unchanged.
        List<CodeInstruction> changed = new List<CodeInstruction>
        {
            new CodeInstruction(Ldarg_1), new CodeInstruction(Ldfld, AccessTools.Field(typeof(Item), "m_shared")),
            new CodeInstruction(Ldfld, AccessTools.Field(typeof(Item.SharedData), "m_attack")), new CodeInstruction(Call, helper), new CodeInstruction(Stloc_0),
        };
        Assert.Equal(changed.Select(i => i.opcode), MagicRevampEitrPatch.Rewrite(changed).Select(i => i.opcode));

        // Patches the real GetAttackEitr under the spell mod's own Harmony id, so Verify finds the
        // vendor transpiler owned by that id.
        new Harmony(MagicRevampInventoryPatch.Guid).Patch(target, transpiler: new HarmonyMethod(typeof(MagicTests).GetMethod(nameof(VendorEitr))));
        Private.Set(eitr, "target", target);
        Private.Set(eitr, "vendorTranspiler", typeof(MagicTests).GetMethod(nameof(VendorEitr)));
        Private.Set(eitr, "vendorCost", (Func<Attack, float>)Helper);
        // FindAmmo is bound from its exact (Humanoid, Item) signature through Guard.Method.
        Private.Set(eitr, "findAmmo", Delegate.CreateDelegate(typeof(Func<Humanoid, Item, Item>), Guard.Method(typeof(Attack), "FindAmmo", typeof(Item), typeof(Humanoid), typeof(Item))));
        Private.Set(eitr, "pending", true);
        Enable(typeof(MagicRevampInventoryPatch));
        MagicRevampEitrPatch.Verify();
        Assert.StartsWith("MagicRevamp.Eitr: APPLIED", Assert.Single(host.Of("MagicRevamp.Eitr")));
        staff.m_shared.m_attack.m_attackEitr = 5f;
        Item scroll = Add(player.GetInventory(), "$bmr_scroll_fire", 1, 0);
        scroll.m_shared.m_attack.m_attackEitr = 12f;
        float Cost(Character character) => (float)target.Invoke(new Attack(), new object[] { character, staff });
        // The staff costs 5 and the scroll 12: the local player holding the scroll pays 12, any
        // other Character pays 5.
        Assert.Equal(12f, Cost(player));
        Assert.Equal(5f, Cost(new GameObject().AddComponent<Character>()));
        player.GetInventory().RemoveItem(scroll);
        // Once the scroll is gone, the player pays the staff's 5 again.
        Assert.Equal(5f, Cost(player));
    }

    /// <summary>
    /// Has the two text fields the label rewrite looks for, so its constructor can serve as the
    /// patched method.
    /// </summary>
    private sealed class AmmoIcon
    {
        public TMP_Text m_ammo;
        public TMP_Text baitAmountText;
    }

    [Fact]
    public void TheAmmoLabelIsRewrittenOnlyWhenItsNumberChanges()
    {
        FieldInfo ammo = typeof(AmmoIcon).GetField("m_ammo"), bait = typeof(AmmoIcon).GetField("baitAmountText");
        MethodInfo setText = typeof(TMP_Text).GetMethod("SetText"), number = typeof(int).GetMethod("ToString", Type.EmptyTypes);
        MethodBase original = typeof(AmmoIcon).GetConstructors()[0];
        // A local taken from an unused DynamicMethod, used only as an operand of the hand-built
        // instructions.
        LocalBuilder count = new DynamicMethod("Count", null, null).GetILGenerator().DeclareLocal(typeof(int));
        // Label body: set m_ammo's text from count.ToString(), format the count once more and drop
        // the result, then call SetText on the second field.
        List<CodeInstruction> Body(FieldInfo second) => new List<CodeInstruction>
        {
            new CodeInstruction(Ldarg_0), new CodeInstruction(Ldfld, ammo), new CodeInstruction(Ldloca_S, count), new CodeInstruction(Call, number), new CodeInstruction(Callvirt, setText),
            new CodeInstruction(Ldloca_S, count), new CodeInstruction(Call, number), new CodeInstruction(Pop),
            new CodeInstruction(Ldarg_0), new CodeInstruction(Ldfld, second), new CodeInstruction(Callvirt, setText), new CodeInstruction(Ret),
        };
        List<CodeInstruction> rewritten = MyLittleUiAmmoPatch.Rewrite(Body(bait), original).ToList();
        // With the bait field second, the five opening instructions become four (load count, call
        // SetCount), so 12 becomes 11.
        Assert.Equal(new[] { Ldarg_0, Ldfld, Ldloc_S, Call }, rewritten.Take(4).Select(i => i.opcode));
        Assert.Equal("SetCount", ((MethodInfo)rewritten[3].operand).Name);
        Assert.Equal(11, rewritten.Count);
        // With m_ammo in both places the shape differs, and all 12 instructions come back.
        Assert.Equal(12, MyLittleUiAmmoPatch.Rewrite(Body(ammo), original).Count());
        // rewritten is a nullable flag, and it is false after that last refused call.
        Assert.False((bool?)Private.Get(typeof(MyLittleUiAmmoPatch), "rewritten"));

        TMP_Text label = new GameObject().AddComponent<TMP_Text>();
        // "0120" and "12" are replaced even though "0120" parses to 120, so the comparison is on
        // text, not on number.
        foreach ((string shown, int value, string expected) in new[] { ("120", 120, "120"), ("0120", 120, "120"), ("12", 120, "120"), ("0", 0, "0"), (null, 7, "7") })
        {
            label.text = shown;
            Private.Call(typeof(MyLittleUiAmmoPatch), "SetCount", label, value);
            Assert.Equal(expected, label.text);
            // ReferenceEquals shows that the text is set only when it differs: a matching string
            // keeps the same instance.
            Assert.Equal(shown == expected, ReferenceEquals(shown, label.text));
        }
    }

    [Fact]
    public void ARejectedTeleportNoLongerMarksItsPortal()
    {
        TypeBuilder type = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Teleport"), AssemblyBuilderAccess.Run)
            .DefineDynamicModule("Teleport").DefineType("TeleportMagic", TypeAttributes.Public);
        FieldBuilder flag = type.DefineField("m_teleported", typeof(bool), FieldAttributes.Public);
        ILGenerator il = type.DefineMethod("OnTriggerEnter", MethodAttributes.Public, typeof(void), new[] { typeof(Collider) }).GetILGenerator();
        il.DeclareLocal(typeof(Player));
        il.DeclareLocal(typeof(Vector3));
        // Locals 0 and 1 are never stored to; the method is never run, and only its IL shape is
        // read.
        il.Emit(Ldloc_0);
        il.Emit(Ldloc_1);
        il.Emit(Ldloc_0);
        il.Emit(Callvirt, typeof(Component).GetProperty("transform").GetGetMethod());
        il.Emit(Callvirt, typeof(Transform).GetProperty("rotation").GetGetMethod());
        il.Emit(Ldc_I4_1);
        il.Emit(Callvirt, typeof(Character).GetMethod("TeleportTo"));
        il.Emit(Pop);
        il.Emit(Ldarg_0);
        il.Emit(Ldc_I4_1);
        il.Emit(Stfld, flag);
        il.Emit(Ret);
        Type built = type.CreateType();
        MethodInfo trigger = built.GetMethod("OnTriggerEnter");
        Private.Set(typeof(MagicRevampPortalPatch), "teleported", built.GetField("m_teleported"));
        ILGenerator generator = new DynamicMethod("Labels", null, null).GetILGenerator();
        List<CodeInstruction> rewritten = MagicRevampPortalPatch.Rewrite(PatchProcessor.GetOriginalInstructions(trigger), generator, trigger).ToList();
        // From index 7, where the original pops TeleportTo's result, the rewrite has ldloc.0, a
        // call and brfalse in front of the flag store.
        Assert.Equal(new[] { Ldloc_0, Call, Brfalse }, rewritten.Skip(7).Take(3).Select(i => i.opcode));
        // The branch goes to a label on the final Ret, so a false result jumps past the
        // m_teleported store.
        Assert.Contains((Label)rewritten[9].operand, rewritten.Last().labels);
        List<CodeInstruction> changed = PatchProcessor.GetOriginalInstructions(trigger);
        changed.Insert(0, new CodeInstruction(Nop));
        // After the Nop shift, index 11 is the Stfld; without the flag store the shape differs,
        // and Rewrite returns the list at the same length.
        changed.RemoveAt(11);
        Assert.Equal(changed.Count, MagicRevampPortalPatch.Rewrite(changed, generator, trigger).Count());

        Enable(typeof(MagicRevampPortalPatch));
        try
        {
            Assert.False((bool)Private.Call(typeof(MagicRevampPortalPatch), "MarkPortal", false, player));
            Assert.True((bool)Private.Call(typeof(MagicRevampPortalPatch), "MarkPortal", true, player));
        }
        finally
        {
            // The portal group is not among those Dispose resets, so its enabled flag is cleared
            // here.
            Private.Set(typeof(MagicRevampPortalPatch), "enabled", false);
        }
    }

    /// <summary>
    /// A postfix under another owner; it adds "other" to the shared Runs list.
    /// </summary>
    private static void OtherCrosshair() => MagicRevamp.Patches.HudPatch.Runs.Add("other");

    [Fact]
    public void OnlyTheSpellModsOwnCrosshairPostfixIsRemoved()
    {
        using Host host = new Host();
        MethodInfo crosshair = AccessTools.Method(typeof(Hud), "UpdateCrosshair");
        HarmonyMethod vendor = new HarmonyMethod(typeof(MagicRevamp.Patches.HudPatch).GetMethod("UpdateCrosshair_Postfix"));
        List<string> runs = MagicRevamp.Patches.HudPatch.Runs;
        // Clears Runs, calls UpdateCrosshair on a new Hud, and returns the names of the postfixes
        // that ran.
        string[] Draw()
        {
            runs.Clear();
            crosshair.Invoke(new GameObject().AddComponent<Hud>(), new object[] { player, 0f });
            return runs.ToArray();
        }
        new Harmony(MagicRevampInventoryPatch.Guid).Patch(crosshair, postfix: vendor);
        new Harmony("tests.other").Patch(crosshair, postfix: new HarmonyMethod(AccessTools.Method(typeof(MagicTests), nameof(OtherCrosshair))));
        Private.Set(typeof(MagicRevampHudPatch), "pending", typeof(MagicTests).Assembly);
        MagicRevampHudPatch.Verify();
        Assert.StartsWith("MagicRevamp.Hud: APPLIED", Assert.Single(host.Of("MagicRevamp.Hud")));
        // Only the vendor's postfix was removed, and the other owner's still runs.
        Assert.Equal(new[] { "other" }, Draw());

        MagicRevampHudPatch.Reset();
        // Reset put the vendor's postfix back; now only another owner registers it.
        new Harmony(MagicRevampInventoryPatch.Guid).UnpatchSelf();
        // The same vendor method is now registered by an owner other than the spell mod.
        new Harmony("tests.other").Patch(crosshair, postfix: vendor);
        Private.Set(typeof(MagicRevampHudPatch), "pending", typeof(MagicTests).Assembly);
        MagicRevampHudPatch.Verify();
        Assert.StartsWith("MagicRevamp.Hud: NOT APPLIED", host.Of("MagicRevamp.Hud").Last());
        // Verify refused, so both postfixes stay; the sort keeps the check from depending on the
        // order the postfixes run in.
        Assert.Equal(new[] { "other", "vendor" }, Draw().OrderBy(run => run));
    }
}
