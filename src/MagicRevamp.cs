/*
 * Three Harmony patch groups adjust an optional magic mod on the client: the Cycle group rewrites
 * its spell-cycling calls and HUD names, the Eitr group makes spell eitr cost come from the
 * selected ammo, and the Hud group removes the mod's crosshair postfix. Each group runs Prepare
 * first, which resolves and checks the members it needs and sets pending. A later Verify then
 * checks the Harmony registrations and turns the group on, or rolls it back on failure. Reset
 * undoes a group so Prepare can run again. The Eitr group also depends on
 * MagicRevampInventoryPatch.Ready, both when it is applied and on every cost query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace RenneVio {
	/// <summary>
	/// Behaviour hangs on the enabled flag: until Verify sets it, and after any failure, each
	/// redirected call site and the HUD prefix go straight back to the mod's own methods through
	/// the bound delegates.
	/// </summary>
	internal static class MagicRevampCyclePatch {
		internal const string Owner = "RenneVio.MagicRevamp.Cycle";
		private const string Ammo = "$ammo_spells";
		private const string Scroll = "$bmr_scroll_";
		private static MethodInfo cycleMethod;
		private static MethodInfo namesMethod;
		private static MethodInfo vendorCountMethod;
		private static MethodInfo vendorNextMethod;
		/// <summary>
		/// These are resolved when the type initializes, so they are ready before RewriteCycle
		/// writes them into call operands.
		/// </summary>
		private static readonly MethodInfo cycleCountMethod = Hook("CycleCount");
		private static readonly MethodInfo cycleNextMethod = Hook("CycleNext");
		private static Func<int> vendorCount;
		private static Func<ItemDrop.ItemData> vendorNext;
		private static Func<Player, Inventory> spellBook;
		/// <summary>
		/// pending means patched but not yet verified, installed blocks a second install, and
		/// rewritten is set by RewriteCycle while harmony.Patch runs it.
		/// </summary>
		private static bool pending;
		private static bool enabled;
		private static bool installed;
		private static bool rewritten;
		/// <summary>
		/// The mod's methods and delegates are resolved before patching because RewriteCycle, which
		/// Harmony runs inside Patch, matches call sites against vendorCountMethod and
		/// vendorNextMethod. A missing Backpacks assembly throws instead of logging, unlike a
		/// missing magic assembly.
		/// </summary>
		internal static void Prepare(Assembly magic, Assembly backpacks) {
			if (pending || installed) return;
			if (magic == null) { CompatibilityInstaller.Info("MagicRevamp.Cycle: optional mod absent; inactive."); return; }
			if (Guard.KnownServerBuild()) { CompatibilityInstaller.Info("MagicRevamp.Cycle: client-only; inactive on dedicated server."); return; }
			if (backpacks == null) throw new InvalidOperationException("MagicRevamp requires Backpacks.");
			Guard.Build(magic, "B8BD009ED03EEF3BB388ED603474C45F70339DB275564D28EAB6A2A4ABF0E385");
			Guard.Build(backpacks, "8B87E770095001271EED051065A83E589F8AECCDA46FB7BB0298B92323BA43F4");
			Guard.Build(typeof(Player).Assembly, "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
			Type owner = Guard.Type(magic, "MagicRevamp.Functions.CycleSpells");
			cycleMethod = Guard.Method(owner, "CycleSpell", typeof(void));
			namesMethod = Guard.Method(owner, "GetSpellHudNames", typeof(ValueTuple<int, string, int, string, int, string>),
				typeof(Player));
			vendorCountMethod = Guard.Method(owner, "CountSpellStacks", typeof(int));
			vendorNextMethod = Guard.Method(owner, "EquipNextSpell", typeof(ItemDrop.ItemData));
			// CreateDelegate binding to Func<int> requires a static, parameterless method
			// returning int, so a redirected call to CycleCount leaves the stack as the original
			// call did.
			vendorCount = (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), vendorCountMethod);
			vendorNext = (Func<ItemDrop.ItemData>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData>), vendorNextMethod);
			spellBook = (Func<Player, Inventory>)Delegate.CreateDelegate(typeof(Func<Player, Inventory>),
				Guard.Method(owner, "SpellBookContainer", typeof(Inventory), typeof(Player)));
			// This is cleared just before Patch so that only this install's transpiler run can
			// report success.
			rewritten = false;
			var harmony = new Harmony(Owner);
			harmony.Patch(cycleMethod, transpiler: Guard.Hook(typeof(MagicRevampCyclePatch), "RewriteCycle", 400));
			harmony.Patch(namesMethod, prefix: Guard.Hook(typeof(MagicRevampCyclePatch), "Names", 400));
			Guard.Registered(cycleMethod); Guard.Registered(namesMethod); pending = installed = true;
			CompatibilityInstaller.Info("MagicRevamp.Cycle: audited builds verified; awaiting cycle hook verification.");
		}

		/// <summary>
		/// pending is cleared first so a second call does nothing. When any check fails, every
		/// patch under Owner is removed and installed is cleared so Prepare can retry. If that
		/// removal also throws, installed stays true and both errors are logged.
		/// </summary>
		internal static void Verify() {
			if (!pending) return; pending = false;
			try {
				Guard.Sole(cycleMethod, Hook("RewriteCycle"), Owner, HarmonyPatchType.Transpiler);
				Guard.Sole(namesMethod, Hook("Names"), Owner, HarmonyPatchType.Prefix);
				if (!rewritten) throw new NotSupportedException("The vendor cycle call sites did not match.");
				enabled = true;
				CompatibilityInstaller.Info("MagicRevamp.Cycle: APPLIED; cycling excludes hotbar scrolls and the preview follows the selected sequence.");
			} catch (Exception e) {
				enabled = false;
				try { new Harmony(Owner).UnpatchSelf(); installed = false; }
				catch (Exception cleanup) { CompatibilityInstaller.Error("MagicRevamp.Cycle: application and rollback failed; inspect Harmony state. " + e + " " + cleanup); return; }
				CompatibilityInstaller.Error("MagicRevamp.Cycle: NOT APPLIED; vendor behavior retained. " + e);
			}
		}

		internal static void Reset() { enabled = installed = pending = false; new Harmony(Owner).UnpatchSelf(); }
		private static MethodInfo Hook(string name) { return AccessTools.DeclaredMethod(typeof(MagicRevampCyclePatch), name); }
		/// <summary>
		/// The transpiler works on copies, so when a call site is missing the untouched source list
		/// is returned. Only the operand of each call changes; the opcode and argument layout stay
		/// as they were.
		/// </summary>
		private static IEnumerable<CodeInstruction> RewriteCycle(IEnumerable<CodeInstruction> instructions) {
			List<CodeInstruction> source = instructions.ToList();
			List<CodeInstruction> code = source.Select(instruction => new CodeInstruction(instruction)).ToList();
			int counts = ILMatch.Unique(code, index => code[index].Calls(vendorCountMethod));
			int next = ILMatch.Unique(code, index => code[index].Calls(vendorNextMethod));
			rewritten = counts >= 0 && next >= 0;
			if (!rewritten) { ILMatch.Lost(ref enabled, "MagicRevamp.Cycle", "vendor cycle call sites changed"); return source; }
			code[counts].operand = cycleCountMethod; code[next].operand = cycleNextMethod;
			return code;
		}

		/// <summary>
		/// A single listed scroll that differs by name from the current ammo is reported as 2 so
		/// the caller still has something to cycle to. With one scroll and no spell equipped,
		/// current is null and the result is 2; if that scroll is equipped, the result is 1; an
		/// empty list gives 0.
		/// </summary>
		private static int CycleCount() {
			if (!enabled) return vendorCount();
			Player player = Player.m_localPlayer;
			if (player.GetCurrentWeapon().m_shared.m_ammoType != Ammo) return vendorCount();
			Selection selection = Select(player);
			ItemDrop.ItemData current = selection.Current(player.GetAmmoItem());
			return selection.Items.Count == 1 && current?.m_shared.m_name != selection.Items[0].m_shared.m_name
				? 2 : selection.Items.Count;
		}

		private static ItemDrop.ItemData CycleNext() {
			if (!enabled) return vendorNext();
			Player player = Player.m_localPlayer;
			if (player.GetCurrentWeapon().m_shared.m_ammoType != Ammo) return vendorNext();
			Selection selection = Select(player);
			return selection.Next(selection.Current(player.GetAmmoItem()));
		}

		/// <summary>
		/// As a prefix returning false, this replaces the mod's result whenever spell ammo is in
		/// use. The tuple is stack and name for current, next and previous, in that order. Next and
		/// previous stay null on an empty list because Selection.Next and Previous index into
		/// Items.
		/// </summary>
		private static bool Names(Player __0, ref ValueTuple<int, string, int, string, int, string> __result) {
			if (!enabled || __0.GetCurrentWeapon().m_shared.m_ammoType != Ammo) return true;
			Selection selection = Select(__0);
			ItemDrop.ItemData current = selection.Current(__0.GetAmmoItem());
			// current can still be a hotbar scroll outside Items, because Current also accepts
			// items in the player inventory.
			ItemDrop.ItemData next = selection.Items.Count == 0 ? null : selection.Next(current);
			ItemDrop.ItemData previous = selection.Items.Count == 0 ? null : selection.Previous(current);
			__result = new ValueTuple<int, string, int, string, int, string>(current?.m_stack ?? 0,
				current?.m_shared.m_name ?? "", next?.m_stack ?? 0, next?.m_shared.m_name ?? "",
				previous?.m_stack ?? 0, previous?.m_shared.m_name ?? "");
			return false;
		}

		/// <summary>
		/// The spell-book container is used when present; otherwise the player inventory is used
		/// without row 0, columns 0 to 7. For example, a scroll at (3,0) is left out and one at
		/// (3,1) is kept. Duplicate names keep the first item in GetAllItems order, not the lowest
		/// grid position.
		/// </summary>
		private static Selection Select(Player player) {
			Inventory container = spellBook(player), playerInventory = player.GetInventory();
			Inventory source = container ?? playerInventory;
			string ammo = player.GetCurrentWeapon().m_shared.m_ammoType;
			HashSet<string> seen = new HashSet<string>(); List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
			foreach (ItemDrop.ItemData item in source.GetAllItems()) {
				if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_ammoType == ammo
					&& item.m_shared.m_name.StartsWith(Scroll) && (container != null || item.m_gridPos.y != 0
					|| item.m_gridPos.x < 0 || item.m_gridPos.x >= 8) && seen.Add(item.m_shared.m_name))
					items.Add(item);
			}
			// The sort is row-major by Position, so with width 8, (2,1) gives 10 and comes after
			// (7,0), which gives 7.
			items.Sort((a, b) => Position(source, a).CompareTo(Position(source, b)));
			return new Selection(source, playerInventory, items);
		}

		private static int Position(Inventory source, ItemDrop.ItemData item) { return item.m_gridPos.y * source.GetWidth() + item.m_gridPos.x; }
		/// <summary>
		/// This is the same type, ammo and prefix test as Select but without the hotbar rule or
		/// dedup, and it checks against the Ammo constant rather than the weapon's ammo type.
		/// </summary>
		private static bool IsSpell(ItemDrop.ItemData item, string ammo) {
			return item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
				&& item.m_shared.m_ammoType == ammo && item.m_shared.m_name.StartsWith(Scroll);
		}

		private sealed class Selection {
			private readonly Inventory source, playerInventory; internal readonly List<ItemDrop.ItemData> Items;
			internal Selection(Inventory source, Inventory playerInventory, List<ItemDrop.ItemData> items) { this.source = source; this.playerInventory = playerInventory; Items = items; }
			internal ItemDrop.ItemData Current(ItemDrop.ItemData current) { return IsSpell(current, Ammo) && (source.GetAllItems().Contains(current) || playerInventory.GetAllItems().Contains(current)) ? current : null; }
			/// <summary>
			/// A current item that is null or outside source counts as position -1, so the first
			/// item is chosen. With positions 3, 10 and 17, a current item at 10 gives 17, and one
			/// at 17 wraps to 3.
			/// </summary>
			internal ItemDrop.ItemData Next(ItemDrop.ItemData current) { int position = current != null && source.GetAllItems().Contains(current) ? Position(source, current) : -1; return Items.FirstOrDefault(item => Position(source, item) > position) ?? Items[0]; }
			/// <summary>
			/// This mirrors Next: with positions 3, 10 and 17, a current item at 3 wraps to 17. An
			/// absent current item has position -1, nothing lies below it, and the last item is
			/// returned.
			/// </summary>
			internal ItemDrop.ItemData Previous(ItemDrop.ItemData current) { int position = current != null && source.GetAllItems().Contains(current) ? Position(source, current) : -1; return Items.LastOrDefault(item => Position(source, item) < position) ?? Items[Items.Count - 1]; }
		}
	}

	/// <summary>
	/// Prepare only checks shapes and binds delegates. Verify adds the transpiler after the mod's
	/// own transpiler and checks both registrations.
	/// </summary>
	internal static class MagicRevampEitrPatch {
		internal const string Name = "MagicRevamp.Eitr";
		internal const string Owner = "RenneVio.MagicRevamp.Eitr";
		private const string VendorOwner = MagicRevampInventoryPatch.Guid;
		private static MethodInfo target;
		private static MethodInfo vendorTranspiler;
		private static MethodInfo vendorHelper;
		private static Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData> findAmmo;
		private static Func<Attack, float> vendorCost;
		private static readonly FieldInfo shared = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_shared));
		private static readonly FieldInfo attack = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_attack));
		private static readonly MethodInfo rewrite = AccessTools.DeclaredMethod(typeof(MagicRevampEitrPatch), nameof(Rewrite));
		private static readonly MethodInfo resolve = AccessTools.DeclaredMethod(typeof(MagicRevampEitrPatch), nameof(ResolveCost));
		/// <summary>
		/// lost latches once the rewrite stops matching while enabled. Harmony runs transpilers
		/// again whenever the method's patches change, and from then on Rewrite returns the
		/// original IL.
		/// </summary>
		private static bool pending, enabled, lost, rewritten;

		/// <summary>
		/// Besides the build checks, the mod's transpiler, its helper and FindAmmo must be static,
		/// and GetAttackEitr must be an instance method with float locals 0 and 1. Any mismatch
		/// throws before any patch is made.
		/// </summary>
		internal static void Prepare(Assembly magic) {
			if (pending || enabled || Harmony.HasAnyPatches(Owner)) return;
			if (magic == null) { CompatibilityInstaller.Info("MagicRevamp.Eitr: optional mod absent; inactive."); return; }
			if (Guard.KnownServerBuild()) { CompatibilityInstaller.Info("MagicRevamp.Eitr: client-only; inactive on dedicated server."); return; }
			Guard.Build(magic, "B8BD009ED03EEF3BB388ED603474C45F70339DB275564D28EAB6A2A4ABF0E385");
			Guard.Build(typeof(Attack).Assembly, "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
			Type patch = Guard.Type(magic, "MagicRevamp.Patches.AttackPatch");
			target = Guard.Method(typeof(Attack), "GetAttackEitr", typeof(float), typeof(Character), typeof(ItemDrop.ItemData));
			vendorTranspiler = Guard.Method(patch, "EitrTranspiler", typeof(IEnumerable<CodeInstruction>), typeof(IEnumerable<CodeInstruction>));
			vendorHelper = Guard.Method(patch, "GetAttackEitr", typeof(float), typeof(Attack));
			MethodInfo find = Guard.Method(typeof(Attack), "FindAmmo", typeof(ItemDrop.ItemData), typeof(Humanoid), typeof(ItemDrop.ItemData));
			if (!vendorTranspiler.IsStatic || !vendorHelper.IsStatic || !find.IsStatic || target.IsStatic
				|| shared.FieldType != typeof(ItemDrop.ItemData.SharedData) || attack.FieldType != typeof(Attack)
				|| !ILMatch.Locals(target, 2, (0, typeof(float)), (1, typeof(float))))
				throw new NotSupportedException("MagicRevamp eitr target shape changed.");
			findAmmo = (Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData>)Delegate.CreateDelegate(typeof(Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData>), find);
			vendorCost = (Func<Attack, float>)Delegate.CreateDelegate(typeof(Func<Attack, float>), vendorHelper);
			pending = true;
			CompatibilityInstaller.Info("MagicRevamp.Eitr: audited build verified; awaiting vendor and inventory hooks.");
		}

		/// <summary>
		/// The transpiler is ordered after VendorOwner because Rewrite looks for the call to the
		/// vendor helper. The checks after patching require exactly one transpiler of ours, no
		/// other patch kinds under Owner, the inventory patch still ready, and the vendor
		/// transpiler still sole. Any failure calls Reset, which removes our patch.
		/// </summary>
		internal static void Verify() {
			if (!pending) return; pending = false; Harmony harmony = new Harmony(Owner);
			try {
				if (!MagicRevampInventoryPatch.Ready) throw new NotSupportedException("MagicRevamp inventory queries are not applied.");
				Guard.Sole(target, vendorTranspiler, VendorOwner, HarmonyPatchType.Transpiler);
				rewritten = lost = false;
				harmony.Patch(target, transpiler: new HarmonyMethod(rewrite) { after = new[] { VendorOwner } });
				Patches info = Harmony.GetPatchInfo(target);
				Patch[] owned = info?.Transpilers.Where(p => p.owner == Owner).ToArray() ?? Array.Empty<Patch>();
				if (!rewritten || info == null || owned.Length != 1 || owned[0].PatchMethod != rewrite
					|| !owned[0].after.Contains(VendorOwner) || !MagicRevampInventoryPatch.Ready
					|| info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers).Concat(info.ILManipulators)
						.Any(p => p.owner == Owner))
					throw new NotSupportedException("The eitr rewrite or its inventory dependency did not verify.");
				Guard.Sole(target, vendorTranspiler, VendorOwner, HarmonyPatchType.Transpiler);
				enabled = true;
				CompatibilityInstaller.Info("MagicRevamp.Eitr: APPLIED; spell eitr cost follows the selected ammo.");
			} catch (Exception e) { Reset(); CompatibilityInstaller.Error("MagicRevamp.Eitr: NOT APPLIED; vendor behavior retained. " + e.Message); }
		}

		internal static void Reset() { rewritten = lost = enabled = pending = false; new Harmony(Owner).UnpatchSelf(); }
		/// <summary>
		/// The expected sequence starting three instructions before the helper call is ldarg.2,
		/// ldfld m_shared, ldfld m_attack, call helper, stloc.0, so the helper receives
		/// weapon.m_shared.m_attack. Inserting ldarg.1 and ldarg.2 before the call leaves attack,
		/// character and weapon on the stack, which matches ResolveCost's parameters.
		/// </summary>
		internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions) {
			List<CodeInstruction> source = instructions.ToList();
			if (lost) return source;
			List<CodeInstruction> code = source.Select(instruction => new CodeInstruction(instruction)).ToList();
			int helper = ILMatch.Site(code, i => code[i].opcode == OpCodes.Call && code[i].Calls(vendorHelper));
			rewritten = helper >= 0 && ILMatch.Shape(code, helper - 3, ILMatch.Is(OpCodes.Ldarg_2), ILMatch.Loads(shared),
				ILMatch.Loads(attack), ILMatch.Calls(vendorHelper), ILMatch.IsStore(0));
			// lost is latched only when the match fails after the group was enabled; a failure
			// during Verify is caught by its rewritten check instead.
			if (!rewritten) { if (enabled) lost = true; ILMatch.Lost(ref enabled, Name, "the vendor eitr rewrite no longer matches"); return source; }
			code[helper].operand = resolve;
			code.InsertRange(helper, new[] { new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Ldarg_2) });
			return code;
		}

		/// <summary>
		/// If the inventory repair disappears, the group switches itself off and the rest of the
		/// method falls back to the vendor helper. For a player whose weapon's ammo type contains
		/// ammo_spells, the cost is the attack eitr of the ammo FindAmmo returns; without ammo, it
		/// is the shared attack's own eitr.
		/// </summary>
		private static float ResolveCost(Attack sharedAttack, Character character, ItemDrop.ItemData weapon) {
			if (enabled && !MagicRevampInventoryPatch.Ready) { lost = true; ILMatch.Lost(ref enabled, Name, "the inventory query repair is no longer applied"); }
			if (!enabled) return vendorCost(sharedAttack);
			if (character is Player player && weapon.m_shared.m_ammoType.Contains("ammo_spells")) {
				ItemDrop.ItemData ammo = findAmmo(player, weapon);
				if (ammo != null) return ammo.m_shared.m_attack.m_attackEitr;
			}
			return sharedAttack.m_attackEitr;
		}
	}

	/// <summary>
	/// Applying removes the mod's UpdateCrosshair postfix and keeps the removed Patch, so Reset or
	/// a failed Verify can put it back.
	/// </summary>
	internal static class MagicRevampHudPatch {
		internal const string Owner = "RenneVio.MagicRevamp.Hud";
		private const string VendorOwner = MagicRevampInventoryPatch.Guid;
		private static bool applied;
		private static Assembly pending;
		private static MethodInfo removedFrom;
		private static Patch removed;

		internal static void Prepare(Assembly magic) {
			if (pending != null || applied) return;
			if (magic == null) { CompatibilityInstaller.Info("MagicRevamp.Hud: optional mod absent; inactive."); return; }
			if (Guard.KnownServerBuild()) { CompatibilityInstaller.Info("MagicRevamp.Hud: client-only; inactive on dedicated server."); return; }
			Guard.Build(magic, "B8BD009ED03EEF3BB388ED603474C45F70339DB275564D28EAB6A2A4ABF0E385");
			Guard.Build(typeof(Hud).Assembly, "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
			pending = magic; CompatibilityInstaller.Info("MagicRevamp.Hud: audited build verified; awaiting vendor Harmony registrations.");
		}

		/// <summary>
		/// pending is cleared at the start, so each Prepare allows one attempt. The Patch returned
		/// by Guard.Sole is kept for restoring. Rollback runs only when that lookup succeeded, so a
		/// failure before it leaves the vendor postfix untouched. Unpatch with the postfix method
		/// removes it whatever its owner, so the check that follows confirms it is really gone.
		/// </summary>
		internal static void Verify() {
			Assembly magic = pending; pending = null;
			if (magic == null) return;
			MethodInfo target = null; Patch expected = null;
			try {
				target = Guard.Method(typeof(Hud), "UpdateCrosshair", typeof(void), typeof(Player), typeof(float));
				MethodInfo postfix = Guard.Method(Guard.Type(magic, "MagicRevamp.Patches.HudPatch"),
					"UpdateCrosshair_Postfix", typeof(void), typeof(Hud), typeof(Player));
				expected = Guard.Sole(target, postfix, VendorOwner, HarmonyPatchType.Postfix);
				new Harmony(Owner).Unpatch(target, postfix);
				if (Harmony.GetPatchInfo(target)?.Postfixes.Any(p => p.PatchMethod == postfix) == true)
					throw new InvalidOperationException("MagicRevamp crosshair postfix remained registered.");
				applied = true;
				removedFrom = target; removed = expected;
				CompatibilityInstaller.Info("MagicRevamp.Hud: APPLIED; the native crosshair retains its own feedback.");
			} catch (Exception e) {
				applied = false;
				try { if (target != null && expected != null) Guard.Restore(target, expected, HarmonyPatchType.Postfix); }
				catch (Exception cleanup) { CompatibilityInstaller.Error("MagicRevamp.Hud: application and rollback failed; inspect Harmony state. " + e + " " + cleanup); return; }
				CompatibilityInstaller.Error("MagicRevamp.Hud: NOT APPLIED; vendor hook retained. " + e);
			}
		}

		// Undoing an applied group puts the vendor postfix back, so a later Verify finds it again.
		internal static void Reset() { pending = null; if (applied) Guard.Restore(removedFrom, removed, HarmonyPatchType.Postfix); applied = false; }
	}
}
