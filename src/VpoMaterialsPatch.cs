/*
 * Makes the normal-map strength of the Valheim Visuals mod carry over to the material copies that
 * VPO creates, on clients where both mods are loaded. Prepare checks the platform and the assembly
 * hashes, and reads by reflection the private maps and sets of both mods. It then hooks VPO's
 * TryCreate with CopyBaseline and adds the VPO shader names to the NormalMapped shader set. Verify
 * must run after Prepare: it keeps the change only if exactly one copy hook from this owner is in
 * place, and otherwise rolls back the names and the patch. The added list records only the names
 * this class inserted, so a rollback leaves entries that were already there.
 */
namespace RenneVio
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using HarmonyLib;
    using UnityEngine;

    internal static class VpoMaterialsPatch
    {
        internal const string VisualsGuid = "ru.ivest.valheimvisuals";
        private const string Owner = "RenneVio.VPO.Materials";
        private const string Group = "VPO.Materials";
        private static readonly string[] Visuals =
        {
            "52A6F18EB1B26930689177EC1780915BC8AA7E08A628A647142B87CC50A15D19",
            "536B2BEB1B6FA7FA08FFCE8C448B642B1CF51DC947A02042AC0FB8F72A9238AF",
            "5E974424DC800F4A3E70692797ED2F3EA5D61D91FDD0412FF59C7949D9949D98"
        };
        private static readonly string[] ShaderNames = { "VPO/Piece", "VPO/StaticRock", "VPO/Vegetation", "VPO/Creature", "VPO/Standard" };
        private static readonly MethodInfo copy = AccessTools.DeclaredMethod(typeof(VpoMaterialsPatch), "CopyBaseline");
        private static readonly List<string> added = new List<string>();
        private static HashSet<string> names = null;
        private static Dictionary<int, bool> known = null;
        private static Dictionary<Material, float> originals = null;
        private static List<Material> fresh = null;
        private static MethodInfo create = null;
        private static bool pending;

        internal static void Prepare(Assembly vpo, Assembly visuals)
        {
            // A pending Prepare or an existing patch under this owner means the work is already
            // done, so returning here keeps the shader names from being added twice.
            if (pending || Harmony.HasAnyPatches(Owner)) return;
            if (vpo == null || visuals == null) { CompatibilityInstaller.Info("VPO.Materials: optional mod absent; inactive."); return; }
            if (Application.platform == RuntimePlatform.LinuxServer || Application.platform == RuntimePlatform.WindowsServer)
            { CompatibilityInstaller.Info("VPO.Materials: client-only patch; inactive."); return; }
            // This hash is checked before the build guards, so this VPO file is reported as
            // inactive and never reaches them.
            if (Guard.Sha256(vpo.Location) == "614CD643343E2E2D182BA4B50AA8C96D8FEDB8E09A16C6AA0018BAD222D6EE70")
            { CompatibilityInstaller.Info("VPO.Materials: VPO 1.2.3 has no indirect materials; inactive."); return; }
            Guard.Build(vpo, ExpectedBuilds.Vpo2);
            Guard.Build(visuals, Visuals);
            Guard.Build(typeof(ZNet).Assembly, new[] { "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769" });
            Type type = Guard.Type(vpo, "ValheimPerformanceOptimizations.Patches.IndirectRendering.PieceMaterialReplacer");
            Type materials = Guard.Type(visuals, "ValheimVisuals.Materials");
            Type shaders = Guard.Type(visuals, "ValheimVisuals.GameShaders");
            Type set = Guard.Type(visuals, "ValheimVisuals.ShaderSet");
            // Harmony binds CopyBaseline's source and replacement parameters to TryCreate's
            // arguments by name, while this lookup checks only the types.
            create = Guard.Method(type, "TryCreate", typeof(bool), new[] { typeof(Material), typeof(Material).MakeByRefType() });
            Dictionary<Material, Material> replacements = (Dictionary<Material, Material>)Field(type,
                "ReplacementByMaterial", typeof(Dictionary<Material, Material>), true).GetValue(null);
            // Copies made before the hook was installed would never get a baseline, so the
            // integration refuses to start.
            if (replacements.Count != 0) throw new InvalidOperationException("VPO material copies already exist before the integration loaded.");
            originals = (Dictionary<Material, float>)Field(materials, "Original", typeof(Dictionary<Material, float>), true).GetValue(null);
            fresh = (List<Material>)Field(materials, "Fresh", typeof(List<Material>), true).GetValue(null);
            object normal = Field(shaders, "NormalMapped", set, true).GetValue(null);
            // _names and _known are instance fields of the NormalMapped object, so the changes
            // below affect that shared instance.
            names = (HashSet<string>)Field(set, "_names", typeof(HashSet<string>), false).GetValue(normal);
            known = (Dictionary<int, bool>)Field(set, "_known", typeof(Dictionary<int, bool>), false).GetValue(normal);
            // Every reflection lookup above runs before this block, so a missing field throws
            // while nothing has been patched or added.
            try
            {
                new Harmony(Owner).Patch(create, postfix: new HarmonyMethod(copy));
                foreach (string name in ShaderNames)
                {
                    // Only names that were not already present are recorded, so RemoveNames never
                    // deletes an entry the visuals mod added itself.
                    if (names.Add(name)) added.Add(name);
                }
                // Emptied after the name set changes, so no entry recorded against the earlier set
                // is kept.
                known.Clear();
                pending = true;
            }
            catch { RemoveNames(); new Harmony(Owner).UnpatchSelf(); throw; }
        }

        /// <summary>
        /// Clearing pending first makes Verify act only once for each successful Prepare, on the
        /// success path and the failure path alike.
        /// </summary>
        internal static void Verify()
        {
            if (!pending) return;
            pending = false;
            Patches info = Harmony.GetPatchInfo(create);
            // The check requires exactly one matching postfix: none or a duplicate both count as
            // failure.
            if (info == null || info.Postfixes.Count(p => p.owner == Owner && p.PatchMethod == copy) != 1)
            {
                RemoveNames();
                new Harmony(Owner).UnpatchSelf();
                CompatibilityInstaller.Error("VPO.Materials: NOT APPLIED; the material-copy hook did not install.");
                return;
            }
            // After success the added names are kept for good, and only the rollback paths use
            // this list.
            added.Clear();
            CompatibilityInstaller.Info("VPO.Materials: APPLIED; Valheim Visuals normal strength follows VPO material copies.");
        }

        /// <summary>
        /// Example: a source with baseline 1.5 and a new, distinct replacement returned with true
        /// gives Original[replacement] = 1.5 and appends the replacement to Fresh. A failed call,
        /// an identical material, a source with no baseline or a replacement that already has an
        /// entry changes nothing.
        /// </summary>
        private static void CopyBaseline(Material source, Material replacement, bool __result)
        {
            if (__result && source != replacement && originals.TryGetValue(source, out float baseline)
                && !originals.ContainsKey(replacement))
            {
                originals.Add(replacement, baseline);
                fresh.Add(replacement);
            }
        }

        /// <summary>
        /// Throws when the field is absent, when its static or instance kind differs, or when its
        /// type differs, so a changed layout stops Prepare before any hook is installed.
        /// </summary>
        private static FieldInfo Field(Type type, string name, Type expected, bool isStatic)
        {
            FieldInfo field = AccessTools.DeclaredField(type, name);
            if (field == null || field.IsStatic != isStatic || field.FieldType != expected) throw new MissingFieldException(type.FullName, name);
            return field;
        }

        private static void RemoveNames()
        {
            foreach (string name in added) names.Remove(name);
            added.Clear();
            known.Clear();
        }
    }
}
