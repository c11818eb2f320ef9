using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;

namespace RenneVio;

internal static class MyLittleUiAmmoPatch
{
    internal const string Guid = "shudnal.MyLittleUI";
    internal const string Owner = "RenneVio.MyLittleUI.AmmoCount";
    private const string Build = "AF4A568F13719421D0FDB3A7984D8A89B05A7672BDD9E3F230A0542E6D978FE2";
    private const string TmpHash = "719A2E22767F1A9C7B92F47AEA2F58550FAE2E76189F99181757B04A3595E181";
    private static readonly string[] GameHashes =
    {
        "25A0A107DCE4D834C44C2B72D0EAFD5CB7793933BDA81816ACCFA1EA9543DACE",
        "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A"
    };
    private static MethodInfo target;
    private static bool pending, enabled;
    private static bool? rewritten;

    internal static void Prepare(Assembly assembly)
    {
        // Repeated calls are ignored while verification is pending or after the patch is enabled.
        if (pending || enabled) { return; }
        if (assembly is null) { CompatibilityInstaller.Info("MyLittleUI.AmmoCount: optional mod absent; inactive."); return; }
        if (Guard.KnownServerBuild())
        {
            CompatibilityInstaller.Info("MyLittleUI.AmmoCount: client-only; inactive on dedicated server.");
            return;
        }
        Guard.Build(assembly, new[] { Build });
        Guard.Build(typeof(Player).Assembly, GameHashes);
        Guard.Build(typeof(TMP_Text).Assembly, new[] { TmpHash });
        target = Guard.Method(Guard.Type(assembly, "MyLittleUI.AmmoCountIcon+ElementExtraData"), "UpdateState",
            typeof(void), new[] { Guard.Type(assembly, "MyLittleUI.AmmoCountTemplates"), typeof(Player) });
        // Null marks that the transpiler has not run yet, so a result left from an earlier attempt
        // cannot pass Verify.
        rewritten = null;
        new Harmony(Owner).Patch(target, transpiler: Guard.Hook(typeof(MyLittleUiAmmoPatch), nameof(Rewrite), 400));
        pending = true;
        CompatibilityInstaller.Info("MyLittleUI.AmmoCount: 1.2.31 build verified; awaiting transpiler verification.");
    }

    internal static void Verify()
    {
        if (!pending) { return; }
        pending = false;
        // Applying needs a successful rewrite plus exactly one Rewrite transpiler under this
        // owner. Otherwise every patch under this owner is removed.
        if (rewritten != true ||
            Harmony.GetPatchInfo(target) is not { } patches ||
            patches.Transpilers.Count(p => p.owner == Owner && p.PatchMethod ==
                AccessTools.Method(typeof(MyLittleUiAmmoPatch), nameof(Rewrite))) != 1)
        {
            new Harmony(Owner).UnpatchSelf();
            CompatibilityInstaller.Error("MyLittleUI.AmmoCount: NOT APPLIED; ammo label IL or hook registration did not match; My Little UI behavior retained.");
            return;
        }
        enabled = true;
        CompatibilityInstaller.Info("MyLittleUI.AmmoCount: APPLIED; ammo counts redraw only when the displayed number changes.");
    }

    internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        var original = instructions.ToList();
        // Edits go to copies, so the untouched list can be returned whenever any check fails.
        var code = original.Select(instruction => new CodeInstruction(instruction)).ToList();
        var setText = AccessTools.Method(typeof(TMP_Text), nameof(TMP_Text.SetText), new[] { typeof(string) });
        var number = AccessTools.Method(typeof(int), nameof(int.ToString), Type.EmptyTypes);
        var calls = code.Select((instruction, index) => (instruction, index)).Where(pair => pair.instruction.Calls(setText)).Select(pair => pair.index).ToArray();
        var owner = __originalMethod.DeclaringType;
        var count = AccessTools.Field(owner, "m_ammo");
        var label = AccessTools.Field(owner, "baitAmountText");
        var target = calls.Length == 2 ? calls[0] : -1;
        // Exactly two SetText calls and two int.ToString calls must exist, and only the first
        // SetText must match the field, local-address, ToString shape. Any other shape leaves the
        // method unchanged.
        rewritten = calls.Length == 2 &&
            code.Count(instruction => instruction.Calls(number)) == 2 &&
            count is not null &&
            label is not null &&
            target >= 3 && calls[1] >= 1 &&
            code[target - 3].LoadsField(count) &&
            CountAddress(code[target - 2]) &&
            code[target - 1].Calls(number) &&
            code[target - 1].labels.Count == 0 &&
            code[target - 1].blocks.Count == 0 &&
            code[target].labels.Count == 0 &&
            code[target].blocks.Count == 0 &&
            code[calls[1] - 1].LoadsField(label);
        if (rewritten == false) { return original; }
        // The local's address fed the instance call to int.ToString; loading the same local by
        // value puts the int on the stack beside the label, which matches SetCount's (TMP_Text,
        // int) parameters.
        code[target - 2].opcode = OpCodes.Ldloc_S;
        code[target - 1].operand = AccessTools.Method(typeof(MyLittleUiAmmoPatch), nameof(SetCount));
        // SetCount now does the SetText work, so the original call is dropped. The label and block
        // checks ensure no branch or exception region pointed at a removed or replaced
        // instruction.
        code.RemoveAt(target);
        return code;
    }

    private static bool CountAddress(CodeInstruction instruction) =>
        instruction.opcode == OpCodes.Ldloca_S || instruction.opcode == OpCodes.Ldloca
            ? instruction.operand is LocalBuilder { LocalType: { } type } && type == typeof(int)
            : false;

    private static void SetCount(TMP_Text label, int count)
    {
        if (!Shows(label.text, count)) { label.SetText(count.ToString()); }
    }

    /// <summary>
    /// True only when text is exactly the decimal form of count. For 120, "120" matches digit by
    /// digit from the end with index reaching 0, while "0120" or "20" fail.
    /// </summary>
    private static bool Shows(string text, int count)
    {
        // A negative count never matches, so the label is always redrawn.
        if (text is null || count < 0) { return false; }
        var index = text.Length;
        do
        {
            if (--index < 0 || text[index] != (char)('0' + count % 10)) { return false; }
            count /= 10;
        }
        while (count > 0);
        return index == 0;
    }
}
