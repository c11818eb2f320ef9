/*
 * Lets the cartography mod's growing radius replace the map mod's exploration prefix. Prepare
 * resolves the cartography config field, its three getters, UpdateExploreRadius and the map mod's
 * prefix, then hooks Explore onto that prefix and sets pending. Verify must run once afterwards;
 * it turns enabled on only if this hook and the map mod's prefix on Minimap.UpdateExplore are both
 * registered. Until then, or whenever data is missing or the skill is off, Explore returns true
 * and the map mod's prefix runs unchanged.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace RenneVio {
internal static class BetterMapCartographyPatch {
    internal const string Owner="RenneVio.Map.Cartography";
    const Skills.SkillType CartographySkill=(Skills.SkillType)1337;
    static BetterMapHooks hooks;
    static MethodInfo vendor;
    static FieldInfo config;
    static MethodInfo enabledGetter,baseGetter,stepGetter;
    static object bound;
    static Func<bool> skillEnabled;
    static Func<float> baseRadius,radiusStep;
    static float seenFactor,seenBase,seenStep,seenRadius;
    static Action calculate;
    static bool pending,enabled;
    /// <summary>
    /// After a successful Prepare, repeat calls return at once.
    /// </summary>
    internal static void Prepare(Assembly betterMap,Assembly cartography){if(pending||enabled)return;
        if(cartography==null){CompatibilityInstaller.Info("Map.Cartography: CartographySkill absent; inactive.");return;}
        var access=BetterMapAccess.Prepare(betterMap,"Map.Cartography",true);if(access==null)return;
        Guard.Build(cartography,"2379F6884BEC32843DAFA1306F693CAD8FC2FB1208E9D2BEE3D3745EFB2DC529");
        var type=Guard.Type(cartography,"Advize_CartographySkill.CartographySkill");
        config=BetterMapAccess.RequiredField(type,"config",true);
        enabledGetter=Guard.Method(config.FieldType,"get_EnableSkill",typeof(bool));
        baseGetter=Guard.Method(config.FieldType,"get_BaseExploreRadius",typeof(float));
        stepGetter=Guard.Method(config.FieldType,"get_ExploreRadiusIncrease",typeof(float));
        // NaN never equals any radius, so the first Explore always rebinds and recalculates.
        bound=null;seenRadius=float.NaN;
        calculate=(Action)Delegate.CreateDelegate(typeof(Action),Guard.Method(type,"UpdateExploreRadius",typeof(void)));
        vendor=access.Method("Map.MapPatches","Minimap_UpdateExplore_Prefix",typeof(void),typeof(Minimap));
        hooks=new BetterMapHooks(Owner);hooks.Add(vendor,typeof(BetterMapCartographyPatch),"Explore",HarmonyPatchType.Prefix,400);pending=true;}
    internal static void Verify(){if(!pending)return;pending=false;enabled=hooks.Complete("Map.Cartography",BetterMapHooks.Vendor(Guard.Method(typeof(Minimap),"UpdateExplore",typeof(void),typeof(float),typeof(Player)),vendor,HarmonyPatchType.Prefix),"current CartographySkill radius replaces the fixed radius; tile XP and vanilla exploration retained.");}
    static bool Explore() {
        var player=Player.m_localPlayer;var map=Minimap.instance;if(!enabled||player==null||map==null)return true;
        object c=config.GetValue(null);if(c==null)return true;
        // Getters are rebound whenever the config object reference changes, so a replaced config
        // is never read through stale delegates.
        if(c!=bound){skillEnabled=(Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),c,enabledGetter);baseRadius=(Func<float>)Delegate.CreateDelegate(typeof(Func<float>),c,baseGetter);radiusStep=(Func<float>)Delegate.CreateDelegate(typeof(Func<float>),c,stepGetter);bound=c;seenRadius=float.NaN;}
        if(!skillEnabled())return true;
        float factor=player.GetSkillFactor(CartographySkill),b=baseRadius(),step=radiusStep();
        // UpdateExploreRadius runs only when the skill factor, either config value, or the
        // minimap's radius differs from the last run. For example, a factor rising from 0.2 to
        // 0.25 triggers one recalculation, and identical frames then skip it.
        if(factor!=seenFactor||b!=seenBase||step!=seenStep||map.m_exploreRadius!=seenRadius){calculate();seenFactor=factor;seenBase=b;seenStep=step;seenRadius=map.m_exploreRadius;}
        // Returning false skips only the map mod's prefix, so its fixed radius is not applied
        // while vanilla UpdateExplore still runs.
        return false;}
}
}
