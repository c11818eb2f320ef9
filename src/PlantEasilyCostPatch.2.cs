using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenneVio {
internal static class PlantEasilyCostPatch {
	internal const string Guid = "advize.PlantEasily", Owner = "RenneVio.PlantEasily.GridCost";
	private static Piece.Requirement[] resources; private static bool updating, pending;
	internal static void Prepare(Assembly assembly) {
		if (assembly == null) { CompatibilityInstaller.Info("PlantEasily.GridCost: optional mod absent; inactive."); return; }
		if (Guard.KnownServerBuild()) { CompatibilityInstaller.Info("PlantEasily.GridCost: client-only; inactive on dedicated server."); return; }
		Guard.Build(assembly, "D5AD697931C97E86DBC72AFA3B9BCAC90F3AE249C3A50FE7AD94302C4C2B8416"); Guard.Build(typeof(Player).Assembly, "25A0A107DCE4D834C44C2B72D0EAFD5CB7793933BDA81816ACCFA1EA9543DACE", "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A");
		Type type = Guard.Type(assembly, "Advize_PlantEasily.GhostGrid");
		update = Guard.Method(type, "Update", typeof(void), typeof(Player));
		ghost = Guard.Method(type, "UpdateGhost", typeof(void), typeof(Player), typeof(Piece), typeof(int), typeof(int), typeof(int));
		Guard.Method(type, "UpdatePieceCost", typeof(void), typeof(Piece), typeof(int), typeof(int));
		// Clears state from an earlier run before any hook can fire.
		resources = null; updating = false;
		Harmony harmony = new Harmony(Owner);
		harmony.Patch(update, Guard.Hook(typeof(PlantEasilyCostPatch), nameof(Begin), 400), finalizer: Guard.Hook(typeof(PlantEasilyCostPatch), nameof(End), 400)); Guard.Registered(update);
		harmony.Patch(ghost, Guard.Hook(typeof(PlantEasilyCostPatch), nameof(Scale), 400)); Guard.Registered(ghost);
		pending = true; CompatibilityInstaller.Info("PlantEasily.GridCost: 2.3.0 build verified; awaiting grid hook verification.");
	}
	/// <summary>
	/// Each hook must be registered exactly once under Owner; otherwise every Owner patch is
	/// removed and the state is cleared.
	/// </summary>
	internal static void Verify() { if (!pending) return; pending = false; var update = Harmony.GetPatchInfo(PlantEasilyCostPatch.update); var ghost = Harmony.GetPatchInfo(PlantEasilyCostPatch.ghost); if (update != null && update.Prefixes.Count(p => p.owner == Owner && p.PatchMethod == Hook(nameof(Begin))) == 1 && update.Finalizers.Count(p => p.owner == Owner && p.PatchMethod == Hook(nameof(End))) == 1 && ghost != null && ghost.Prefixes.Count(p => p.owner == Owner && p.PatchMethod == Hook(nameof(Scale))) == 1) CompatibilityInstaller.Info("PlantEasily.GridCost: APPLIED; grid placement checks every ingredient of a multi-ingredient recipe."); else { new Harmony(Owner).UnpatchSelf(); resources = null; updating = false; CompatibilityInstaller.Error("PlantEasily.GridCost: NOT APPLIED; grid hook registration did not match; vendor behavior retained."); } }
	private static MethodInfo Hook(string name) => AccessTools.DeclaredMethod(typeof(PlantEasilyCostPatch), name);
	private static void Begin() { resources = null; updating = true; }
	/// <summary>
	/// Tracking starts only on a first call with __4 of 0 and at least two non-null ingredients;
	/// otherwise it stops for this Update. Later calls on the same array scale ingredients from
	/// index 1, leaving index 0 unchanged: amount 3 with __4 of 2 becomes 9.
	/// </summary>
	private static void Scale(Piece __1, int __4) { if (!updating) return; Piece.Requirement[] list = __1 != null ? __1.m_resources : null; if (resources == null) { if (__4 != 0 || list == null || list.Length < 2 || list.Any(r => r == null)) { updating = false; return; } resources = list; amounts = list.Select(r => r.m_amount).ToArray(); return; } if (list != resources) return; for (int index = 1; index < resources.Length; index++) resources[index].m_amount = amounts[index] * (__4 + 1); }
	/// <summary>
	/// As a finalizer, this runs even if Update throws. It restores the captured amounts, because
	/// the scaled values were written into the piece's own requirement objects.
	/// </summary>
	private static void End() { if (resources != null) for (int index = 0; index < resources.Length; index++) resources[index].m_amount = amounts[index]; resources = null; updating = false; }
	private static MethodInfo update, ghost; private static int[] amounts = Array.Empty<int>();
}
}
