/*
 * Stops the other mod's ammo-count icon from rewriting its label text on each update when the
 * number shown has not changed. Prepare patches the icon's UpdateState with the Rewrite
 * transpiler; Harmony runs Rewrite during that Patch call, which records in rewritten whether the
 * expected IL was found. Verify enables the patch only when rewritten is true and the transpiler
 * is registered once, and otherwise Reset removes it. The rewrite replaces the count label's
 * ToString-and-SetText pair with a call to SetCount, which compares the digits already shown
 * before setting text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;
using static BepInEx.Bootstrap.Chainloader;
using Object = UnityEngine.Object;

namespace RenneVio
{
    internal static class MyLittleUiAmmoPatch
    {
        internal const string Guid = "shudnal.MyLittleUI";
        internal const string Owner = "RenneVio.MyLittleUI.AmmoCount";
        private static readonly string[] Builds = {
            "AF4A568F13719421D0FDB3A7984D8A89B05A7672BDD9E3F230A0542E6D978FE2",
            "22413D8E16C194BF97B566279F3BCF2E9525D3CC487CF2BAC33E9520219D48A6",
            "7834183B0E3CCD1D811848C746E25D0F344DFA07A5D523BC34BBD0EB1183DB01",
            "BF5CDBCC4683CA77F5C05E51D246D06A0D754D2F0D76B54A029076C87C3F3084" };
        private static readonly string[] GameHashes = {
            "25A0A107DCE4D834C44C2B72D0EAFD5CB7793933BDA81816ACCFA1EA9543DACE",
            "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A",
            "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769" };
        private const string TmpHash = "719A2E22767F1A9C7B92F47AEA2F58550FAE2E76189F99181757B04A3595E181";
        /// <summary>
        /// SetText(string) calls are the anchors the rewrite counts; number is the parameterless
        /// int.ToString that the count branch calls on a local's address.
        /// </summary>
        private static readonly MethodInfo setText = AccessTools.Method(typeof(TMP_Text), nameof(TMP_Text.SetText), new[] { typeof(string) });
        private static readonly MethodInfo number = AccessTools.Method(typeof(int), nameof(int.ToString), Type.EmptyTypes);
        private static readonly MethodInfo setCount = AccessTools.DeclaredMethod(typeof(MyLittleUiAmmoPatch), nameof(SetCount));
        private static readonly MethodInfo rewrite = AccessTools.DeclaredMethod(typeof(MyLittleUiAmmoPatch), nameof(Rewrite));
        private static MethodInfo target;
        private static bool pending, enabled;
        /// <summary>
        /// Null until Rewrite runs, then whether its match succeeded; Verify treats null the same
        /// as false.
        /// </summary>
        private static bool? rewritten;

        internal static void Prepare(Assembly assembly)
        {
            if (pending || enabled) return;
            if (assembly == null) { CompatibilityInstaller.Info("MyLittleUI.AmmoCount: optional mod absent; inactive."); return; }
            if (Guard.KnownServerBuild()) { CompatibilityInstaller.Info("MyLittleUI.AmmoCount: client-only; inactive on dedicated server."); return; }
            Guard.Build(assembly, Builds);
            Guard.Build(typeof(Player).Assembly, GameHashes);
            Guard.Build(typeof(TMP_Text).Assembly, TmpHash);
            target = Guard.Method(Guard.Type(assembly, "MyLittleUI.AmmoCountIcon+ElementExtraData"), "UpdateState", typeof(void), Guard.Type(assembly, "MyLittleUI.AmmoCountTemplates"), typeof(Player));
            // Cleared before Patch so a result left from an earlier attempt cannot satisfy Verify.
            rewritten = null;
            new Harmony(Owner).Patch(target, transpiler: Guard.Hook(typeof(MyLittleUiAmmoPatch), nameof(Rewrite)));
            pending = true; CompatibilityInstaller.Info("MyLittleUI.AmmoCount: audited build verified; awaiting transpiler verification.");
        }
        internal static void Verify()
        {
            if (!pending) return;
            pending = false;
            // Patch info is read only when Rewrite reported a match, so a null here covers both a
            // failed match and a transpiler that never ran.
            var info = rewritten == true ? Harmony.GetPatchInfo(target) : null;
            if (info == null || info.Transpilers.Count(p => p.owner == Owner && p.PatchMethod == rewrite) != 1)
            {
                Reset();
                CompatibilityInstaller.Error("MyLittleUI.AmmoCount: NOT APPLIED; ammo label IL or hook registration did not match; My Little UI behavior retained.");
                return;
            }
            enabled = true;
            CompatibilityInstaller.Info("MyLittleUI.AmmoCount: APPLIED; ammo counts redraw only when the displayed number changes.");
        }
        internal static void Reset()
        {
            pending = enabled = false; rewritten = null; new Harmony(Owner).UnpatchSelf();
        }
        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions,
            MethodBase __originalMethod)
        {
            var original = instructions.ToList();
            // Works on copies so that returning original on a failed match hands back unmodified
            // instructions.
            var code = original.Select(instruction => new CodeInstruction(instruction)).ToList();
            var calls = Enumerable.Range(0, code.Count).Where(i => code[i].Calls(setText)).ToArray();
            var type = __originalMethod.DeclaringType;
            var count = AccessTools.Field(type, "m_ammo");
            var bait = AccessTools.Field(type, "baitAmountText");
            // Requires exactly two label writes and two int.ToString calls; the first write must
            // be: load m_ammo, load an int local's address, int.ToString, SetText, and the second
            // must load baitAmountText just before SetText.
            bool ok = calls.Length == 2 && code.Count(i => i.Calls(number)) == 2
                && count != null && bait != null
                // The numeral branch writes the m_ammo label; only this branch becomes the
                // cached-state temporary call.
                && ILMatch.Shape(code, calls[0] - 3, ILMatch.Loads(count), CountAddress, ILMatch.Calls(number), ILMatch.Calls(setText))
                && ILMatch.Plain(code[calls[0] - 1]) && ILMatch.Plain(code[calls[0]])
                && ILMatch.Shape(code, calls[1] - 1, ILMatch.Loads(bait), ILMatch.Calls(setText));
            rewritten = ok;
            if (!ok) { ILMatch.Lost(ref enabled, "MyLittleUI.AmmoCount", "the ammo label write no longer matches"); return original; }
            int site = calls[0];
            // ldloca on the int local becomes ldloc.s with the same local operand, pushing the
            // value instead of its address.
            code[site - 2].opcode = OpCodes.Ldloc_S;
            // The ToString call is reused as a call to SetCount, which takes the label and the int
            // left on the stack; the SetText call after it is removed, giving: load m_ammo,
            // ldloc.s, call SetCount.
            code[site - 1].operand = setCount;
            code.RemoveAt(site);
            return code;
        }
        private static bool CountAddress(CodeInstruction instruction)
        {
            return (instruction.opcode == OpCodes.Ldloca_S || instruction.opcode == OpCodes.Ldloca)
                && instruction.operand is LocalBuilder local && local.LocalType == typeof(int);
        }
        private static void SetCount(TMP_Text label, int count)
        {
            // Builds and writes a string only when the label's text differs from count's decimal
            // digits.
            if (!Shows(label.text, count)) label.SetText(count.ToString());
        }
        private static bool Shows(string text, int count)
        {
            // Null text or a negative count gives false, so such labels are always written through
            // SetText.
            if (text == null || count < 0) return false;
            int position = text.Length;
            do
            {
                // Compares digits from the right: for text "12" and count 12, '2' then '1' match
                // and position ends at 0, giving true; "012" ends at position 1 and gives false;
                // empty text fails on the first step.
                if (--position < 0 || text[position] != (char)('0' + count % 10)) return false;
                count /= 10;
            } while (count != 0);
            return position == 0;
        }
    }
}
