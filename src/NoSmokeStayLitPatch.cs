/*
 * Makes the local client take network ownership of a fireplace before the other mod's
 * ToggleFireplaceMode runs on it. Prepare adds Claim as a prefix to that method and sets pending.
 * Verify then checks that exactly one prefix under Owner is Claim and, if not, removes every patch
 * under Owner.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using static BepInEx.Bootstrap.Chainloader;
using Object = UnityEngine.Object;

namespace RenneVio
{
    internal static class NoSmokeStayLitPatch
    {
        internal const string Guid = "TastyChickenLegs.NoSmokeStayLit";
        internal const string Owner = "RenneVio.NoSmokeStayLit.Controls";
        private static MethodInfo target;
        /// <summary>
        /// Field reference to the Fireplace's private m_nview, resolved once when the class is
        /// first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> netView =
            AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");
        private static bool pending;

        internal static void Prepare(Assembly assembly)
        {
            if (assembly == null) { CompatibilityInstaller.Info("NoSmokeStayLit.Controls: optional mod absent; inactive."); return; }
            if (Guard.KnownServerBuild()) { CompatibilityInstaller.Info("NoSmokeStayLit.Controls: client-only; inactive on dedicated server."); return; }
            Guard.Build(assembly, "933361CCDE2BD3BC74CA940F87F498DC8E2B48208748EDF6DEF1AF10384CFD00", "59F66562BB38899BAC99CC12FDBBCFEBA21901448EB4CDC72D64FC6EB64DE142");
            Guard.Build(typeof(Fireplace).Assembly, "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A", "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769");
            target = Guard.Method(Guard.Type(assembly, "NoSmokeStayLit.TastyUtils"),
                "ToggleFireplaceMode", typeof(void), typeof(Fireplace));
            new Harmony(Owner).Patch(target, prefix: Guard.Hook(typeof(NoSmokeStayLitPatch), nameof(Claim)));
            Guard.Registered(target); pending = true;
        }
        internal static void Verify()
        {
            if (!pending) return;
            pending = false;
            var info = Harmony.GetPatchInfo(target);
            // Compares against the Claim method looked up again here; a null info or any count
            // other than one rolls back.
            if (info == null || info.Prefixes.Count(p => p.owner == Owner
                    && p.PatchMethod == AccessTools.DeclaredMethod(typeof(NoSmokeStayLitPatch), nameof(Claim))) != 1)
            { new Harmony(Owner).UnpatchSelf(); CompatibilityInstaller.Error("NoSmokeStayLit.Controls: NOT APPLIED; fireplace control hook registration did not match."); return; }
            CompatibilityInstaller.Info("NoSmokeStayLit.Controls: APPLIED; fireplace mode controls claim ownership before the vendor writes.");
        }
        private static void Claim(Fireplace __0)
        {
            // __0 is the first argument of the patched method, the fireplace being toggled.
            var nview = netView(__0);
            // Unity's != treats a destroyed view as null; ownership is claimed only on a live,
            // valid view, and since Claim returns void the vendor method always runs afterwards.
            if (nview != null && nview.IsValid()) nview.ClaimOwnership();
        }
    }
}
