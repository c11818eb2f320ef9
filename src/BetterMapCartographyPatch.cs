using HarmonyLib;
using System;
using System.Reflection;

namespace RenneVio
{
    internal static class BetterMapCartographyPatch
    {
        internal const string Owner = "RenneVio.Map.Cartography";
        /// <summary>
        /// Inferred: the cartography skill mod's plugin GUID is named nowhere in the code (see README).
        /// </summary>
        internal const string CartographyGuid = "advize.CartographySkill";
        private const Skills.SkillType CartographySkill = (Skills.SkillType)1337;
        private static BetterMapHooks hooks;
        private static MethodInfo vendor, enabledGetter, baseGetter, stepGetter;
        private static FieldInfo config;
        private static object bound;
        private static Func<bool> skillEnabled;
        private static Func<float> baseRadius, radiusStep;
        private static float seenFactor, seenBase, seenStep, seenRadius;
        private static Action calculate;
        private static bool pending, enabled;

        internal static void Prepare(Assembly betterMap, Assembly cartography)
        {
            // Repeated calls are ignored once hooks are queued or installed.
            if (pending || enabled) return;
            if (cartography == null)
            {
                CompatibilityInstaller.Info("Map.Cartography: CartographySkill absent; inactive.");
                return;
            }
            var access = BetterMapAccess.Prepare(betterMap, "Map.Cartography", true);
            if (access == null) return;
            Guard.Build(cartography,
                "2379F6884BEC32843DAFA1306F693CAD8FC2FB1208E9D2BEE3D3745EFB2DC529");
            var type = Guard.Type(cartography, "Advize_CartographySkill.CartographySkill");
            config = BetterMapAccess.RequiredField(type, "config", true, null);
            enabledGetter = Guard.Method(config.FieldType, "get_EnableSkill", typeof(bool));
            baseGetter = Guard.Method(config.FieldType, "get_BaseExploreRadius", typeof(float));
            stepGetter = Guard.Method(config.FieldType, "get_ExploreRadiusIncrease", typeof(float));
            bound = null;
            seenRadius = float.NaN;
            calculate = (Action)Delegate.CreateDelegate(typeof(Action),
                Guard.Method(type, "UpdateExploreRadius", typeof(void)));
            vendor = access.Method("Map.MapPatches", "Minimap_UpdateExplore_Prefix",
                typeof(void), typeof(Minimap));
            hooks = new BetterMapHooks(Owner);
            hooks.Add(vendor, typeof(BetterMapCartographyPatch), "Explore", HarmonyPatchType.Prefix, Priority.Normal);
            pending = true;
        }

        internal static void Verify()
        {
            // Verify acts once per Prepare; clearing pending first keeps a second call from
            // completing the hooks again.
            if (!pending) return;
            pending = false;
            enabled = hooks.Complete("Map.Cartography", BetterMapHooks.Vendor(
                Guard.Method(typeof(Minimap), "UpdateExplore", typeof(void), typeof(float), typeof(Player)),
                vendor, HarmonyPatchType.Prefix),
                "current CartographySkill radius replaces the fixed radius; tile XP and vanilla exploration retained.");
        }

        private static bool Explore()
        {
            var player = Player.m_localPlayer;
            var minimap = Minimap.instance;
            // Returning true lets the vendor prefix run unchanged whenever the local player, the
            // minimap or this patch is unavailable.
            if (!enabled || player == null || minimap == null) return true;
            object current = config.GetValue(null);
            if (current == null) return true;
            // The config object can be replaced at runtime, so the getter delegates are rebound to
            // each new instance and the cached radius is reset to force one recalculation.
            if (current != bound)
            {
                skillEnabled = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), current, enabledGetter);
                baseRadius = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), current, baseGetter);
                radiusStep = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), current, stepGetter);
                bound = current;
                // NaN never equals itself, so the next comparison always triggers a recalculation.
                seenRadius = float.NaN;
            }
            if (!skillEnabled()) return true;
            float factor = player.GetSkillFactor(CartographySkill);
            float baseValue = baseRadius(), step = radiusStep();
            // UpdateExploreRadius runs only when the skill factor, either config value, or the
            // minimap radius changed since the last call. Comparing against the radius it produced
            // catches any other writer resetting it.
            if (factor != seenFactor || baseValue != seenBase || step != seenStep
                || minimap.m_exploreRadius != seenRadius)
            {
                calculate();
                seenFactor = factor;
                seenBase = baseValue;
                seenStep = step;
                seenRadius = minimap.m_exploreRadius;
            }
            // Returning false skips only the vendor prefix that applies a fixed radius; the
            // original UpdateExplore still runs with the radius set above.
            return false;
        }
    }
}
