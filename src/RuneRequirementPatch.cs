using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RenneVio {
/// <summary>
/// RuneMagic's isUnlockable compares the piece's name with the pieceName of every loaded rune. The audited
/// transpiler reads the same Unity name once per lookup instead of once per loaded rune.
/// </summary>
internal static class RuneRequirementPatch {
    /// <summary>
    /// Index 3 is the brfalse after the null check. Index 6 is the rune list load that it jumps to,
    /// and the name read is inserted there.
    /// </summary>
    private const int NullBranch = 3, ListLoad = 6;  // audited method shape and hook anchor
    internal static readonly TranspilerGroup Group = new TranspilerGroup("RuneMagic.RequirementLookup",
        AccessTools.DeclaredMethod(typeof(RuneRequirementPatch), nameof(Rewrite)),
        "rune membership reads the piece name once per lookup without caching membership.");
    private static readonly MethodInfo gameObjectGetter = AccessTools.PropertyGetter(typeof(Component), nameof(Component.gameObject));
    private static readonly MethodInfo nameGetter = AccessTools.PropertyGetter(typeof(UnityEngine.Object), nameof(UnityEngine.Object.name));
    private static readonly MethodInfo objectEquality = AccessTools.Method(typeof(UnityEngine.Object), "op_Equality");
    private static readonly MethodInfo stringEquals = AccessTools.Method(typeof(string), nameof(string.Equals), new[] { typeof(string) });
    private static MethodInfo getEnumerator = null, pieceNameGetter = null;
    private static FieldInfo pieceConfigsField = null;
    private static Type configType = null;

    /// <summary>Patches only after the exact RuneMagic and game builds are proven.</summary>
    internal static void Prepare(Assembly rune) {
        // Once the group is installed, later calls leave the method alone.
        if (Group.Installed) {
            return;
        }
        if (rune == null) {
            CompatibilityInstaller.Info(Group.Name + ": optional mod absent; inactive.");
            return;
        }
        if (Guard.KnownServerBuild()) {
            CompatibilityInstaller.Info(Group.Name + ": client-only; inactive on dedicated server.");
            return;
        }
        Guard.Build(rune, "618B66574C52F5E9C953BF75066A21C0542C4AF1814616AF0527C3C548123856");
        Guard.Build(typeof(Player).Assembly, "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
        MethodInfo target = Guard.Method(Guard.Type(rune, "ValheimMod.UnlockManager"), "isUnlockable", typeof(bool), typeof(Piece));
        configType = Guard.Type(rune, "ValheimMod.RunemagicPieceConfig");
        Type list = typeof(List<>).MakeGenericType(configType);
        pieceConfigsField = AccessTools.DeclaredField(Guard.Type(rune, "ValheimMod.ValheimMod"), "runemagicPieceConfigs");
        // The method must be static, so ldarg_0 is the Piece argument. The field must be the exact
        // List of configs, so its GetEnumerator matches.
        if (!target.IsStatic || pieceConfigsField == null || !pieceConfigsField.IsStatic || pieceConfigsField.FieldType != list) {
            throw new NotSupportedException("RuneMagic's membership signature or rune list changed.");
        }
        getEnumerator = Guard.Method(list, "GetEnumerator", typeof(List<>.Enumerator).MakeGenericType(configType));
        pieceNameGetter = Guard.Method(configType, "get_pieceName", typeof(string));
        Group.Patch(target);
    }

    /// <summary>
    /// Lookup order and null handling match the audited source; no membership result is cached. Any drift
    /// returns the vendor's original unchanged code inside the group.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions,
            ILGenerator generator, MethodBase __originalMethod) {
        return Group.Transpile(instructions, "isUnlockable no longer has the audited null check and name lookup loop", code => {
            int nameSite = NameReadSite(code);
            // Exactly three locals must exist: enumerator, config and result. The new string local
            // comes after them, so their indices stay valid.
            if (nameSite < 0 || !Prologue(code) || !ILMatch.Locals(
                    __originalMethod, 3,
                    (0, getEnumerator.ReturnType), (1, configType), (2, typeof(bool)))) {
                return false;
            }
            CacheName(code, nameSite, generator.DeclareLocal(typeof(string)));
            return true;
        });
    }

    /// <summary>Turns `value.pieceName.Equals(this.gameObject.name)` into a comparison with a name read once per call.</summary>
    private static void CacheName(List<CodeInstruction> code, int nameSite, LocalBuilder name) {
        // Removal happens before insertion. The prologue goes in at index 6, ahead of nameSite,
        // and inserting it first would shift the name read by four. For example, a read at index
        // 20 removes 18 through 20 and puts the ldloc at 18.
        code.RemoveRange(nameSite - 2, 3);
        code.Insert(nameSite - 2, new CodeInstruction(OpCodes.Ldloc, name));
        CodeInstruction[] prologue = {
            new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Callvirt, gameObjectGetter),
            new CodeInstruction(OpCodes.Callvirt, nameGetter), new CodeInstruction(OpCodes.Stloc, name) };
        // The null-check branch must land on the new name read. Otherwise a non-null piece would
        // jump past the store and compare against an unassigned local.
        prologue[0].MoveLabelsFrom(code[ListLoad]);
        code.InsertRange(ListLoad, prologue);
    }

    /// <summary>Verifies the audited null check, enumerator preamble, and that the list load opens no exception block.</summary>
    private static bool Prologue(List<CodeInstruction> code) {
        if (ILMatch.Shape(code, 0,
                ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Is(OpCodes.Ldnull), ILMatch.Calls(objectEquality),
                BranchIfFalse, ILMatch.Is(OpCodes.Ldc_I4_0), ILMatch.Is(OpCodes.Ret), ILMatch.Loads(pieceConfigsField),
                ILMatch.Calls(getEnumerator), ILMatch.IsStore(0))
                && code[NullBranch].operand is Label skip
                && code[ListLoad].labels.Contains(skip)
                && code[ListLoad].blocks.Count == 0) {
            return true;
        }
        return false;
    }

    /// <summary>The one name read that the rune's pieceName is compared with: receiver and parameter both fixed.</summary>
    private static int NameReadSite(List<CodeInstruction> code) {
        int at = ILMatch.Site(code, i => code[i].Calls(nameGetter));
        if (!ILMatch.Shape(code, at - 4,
                ILMatch.IsLoad(1), ILMatch.Calls(pieceNameGetter), ILMatch.Is(OpCodes.Ldarg_0),
                ILMatch.Calls(gameObjectGetter), ILMatch.Calls(nameGetter), ILMatch.Calls(stringEquals)) ||
                !code.Skip(at - 2).Take(3).All(ILMatch.Plain)) {
            return -1;
        }
        return at;
    }

    /// <param name="instruction">Candidate instruction.</param>
    /// <returns>Whether it is a conditional false branch eligible for the audited label match.</returns>
    private static bool BranchIfFalse(CodeInstruction instruction) {
        // Both the long and the short form of the branch are accepted.
        return instruction.opcode == OpCodes.Brfalse || instruction.opcode == OpCodes.Brfalse_S;
    }
}
}
