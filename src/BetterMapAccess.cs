/*
 * Resolves the map mod's pin-category types, its pin legend, icon and portal members, and its
 * settings by reflection. Prepare returns null to leave a feature inactive when the mod is absent,
 * or when clientOnly is set and Guard.KnownServerBuild reports a server. Otherwise it runs
 * Guard.Build on the mod and game assemblies and builds the instance. The constructor resolves
 * every member once, so later calls only invoke them. Categories cross the reflection boundary as
 * plain ints, and game pin types are converted to categories and back through the legend.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;
namespace RenneVio {
internal sealed class BetterMapAccess {
    internal const string Guid = "xtav1m.BetterMap";
    internal readonly Assembly Assembly;
    internal readonly Type Category;
    internal readonly Type Rule;
    internal readonly Type PluginType;
    readonly MethodInfo categoryOf, typeOf, hasType, iconFor;
    readonly Func<Minimap.PinType> portalType;
    readonly Dictionary<string,object> settings = new Dictionary<string,object>();
    internal BetterMapAccess(Assembly assembly){Assembly=assembly;Category=Type("Pins.PinCategory");Rule=Type("Pins.PinRules+Rule");PluginType=Guard.Type(assembly,"BetterMap.Plugin");
        categoryOf=Method("Pins.PinLegend","CategoryOf",typeof(bool),typeof(Minimap.PinType),Category.MakeByRefType());
        typeOf=Method("Pins.PinLegend","TypeOf",typeof(Minimap.PinType),Category);
        hasType=Method("Pins.PinLegend","HasType",typeof(bool),Category);
        iconFor=Method("Icons","For",typeof(Sprite),Category);
        // Binding the getter to a Func with no target needs a static getter, and avoids a
        // reflective Invoke each time PortalType is read.
        portalType=(Func<Minimap.PinType>)Delegate.CreateDelegate(typeof(Func<Minimap.PinType>),Method("Pins.PortalPins","get_PinType",typeof(Minimap.PinType)));
    }
    internal static BetterMapAccess Prepare(Assembly assembly,string group,bool clientOnly){if(assembly==null){CompatibilityInstaller.Info(group+": BetterMap absent; inactive.");return null;}
        if(clientOnly&&Guard.KnownServerBuild()){CompatibilityInstaller.Info(group+": client-only; inactive on dedicated server.");return null;}
        Guard.Build(assembly,"BB0A0A2E4E9EA2B388CD55F486A61057BF57F982D5647AA649375D4B1E7BAE04");
        Guard.Build(typeof(Minimap).Assembly,ExpectedBuilds.BetterMapGame);
        return new BetterMapAccess(assembly);
    }
    internal Type Type(string name)=>Guard.Type(Assembly,"BetterMap.Scripts."+name);
    internal MethodInfo Method(string type,string name,Type returns,params Type[] arguments)=>Guard.Method(Type(type),name,returns,arguments);
    internal FieldInfo Field(string type,string name)=>RequiredField(Type(type),name,true,null);
    /// <summary>
    /// Throws MissingFieldException when the name is absent, and NotSupportedException when
    /// static-ness differs or, if expected is given, the declared type is not exactly expected.
    /// </summary>
    internal static FieldInfo RequiredField(Type type,string name,bool isStatic,Type expected=null){var field=AccessTools.Field(type,name)??throw new MissingFieldException(type.FullName,name);if(field.IsStatic!=isStatic||(expected!=null&&field.FieldType!=expected))throw new NotSupportedException(type.FullName+"."+name+" field signature changed.");return field;}
    static readonly AccessTools.FieldRef<Minimap,List<Minimap.PinData>> pins=AccessTools.FieldRefAccess<Minimap,List<Minimap.PinData>>("m_pins");
    static readonly AccessTools.FieldRef<Minimap,bool[]> visible=AccessTools.FieldRefAccess<Minimap,bool[]>("m_visibleIconTypes");
    static readonly AccessTools.FieldRef<Minimap,bool> redraw=AccessTools.FieldRefAccess<Minimap,bool>("m_pinUpdateRequired");
    internal static List<Minimap.PinData> Pins(Minimap map)=>pins(map);
    internal static bool[] Visible(Minimap map)=>visible(map);
    /// <summary>
    /// Redraw only raises m_pinUpdateRequired; it never edits the pin list itself.
    /// </summary>
    internal static void Redraw(Minimap map)=>redraw(map)=true;
    /// <summary>
    /// One static FieldRef is cached per setting name, boxed as object, so a name must always be
    /// requested with the same T or the cast throws. The ref is read again on each call, so a
    /// replaced ConfigEntry is still seen.
    /// </summary>
    internal AccessTools.FieldRef<ConfigEntry<T>> SettingField<T>(string name){object cached;if(!settings.TryGetValue(name,out cached))settings[name]=cached=AccessTools.StaticFieldRefAccess<ConfigEntry<T>>(RequiredField(PluginType,name,true,typeof(ConfigEntry<T>)));return(AccessTools.FieldRef<ConfigEntry<T>>)cached;}
    internal bool Setting(string name)=>SettingField<bool>(name).Invoke().Value;
    internal float Number(string name)=>SettingField<float>(name).Invoke().Value;
    /// <summary>
    /// CategoryOf fills its by-ref argument, so Invoke overwrites the seeded zero in arguments[1];
    /// a pin type the legend knows yields its category as an int, any other yields -1.
    /// </summary>
    internal int CategoryFor(Minimap.PinType type){var arguments=new object[] {type,Enum.ToObject(Category,0)};return(bool)categoryOf.Invoke(null,arguments)?Convert.ToInt32(arguments[1]):-1;}
    /// <summary>
    /// Category 10 bypasses the legend and uses the portal pin type.
    /// </summary>
    internal Minimap.PinType TypeFor(int category)=>category==10?PortalType:(Minimap.PinType)typeOf.Invoke(null,new object[] {Enum.ToObject(Category,category)});
    /// <summary>
    /// Categories 9 and 10 always resolve; any other returns null unless HasType confirms a type,
    /// so callers can skip it.
    /// </summary>
    internal Minimap.PinType? AllocatedTypeFor(int category)=>category==9||category==10?TypeFor(category):((bool)hasType.Invoke(null,new object[] {Enum.ToObject(Category,category)})?TypeFor(category):(Minimap.PinType?)null);
    internal Minimap.PinType PortalType=>portalType();
    internal Sprite IconFor(int category)=>(Sprite)iconFor.Invoke(null,new object[] {Enum.ToObject(Category,category)});
    /// <summary>
    /// Reflection wraps errors thrown by invoked methods in TargetInvocationException, and
    /// unwrapping yields the real message.
    /// </summary>
    internal static string Cause(Exception error)=>(error is TargetInvocationException&&error.InnerException!=null?error.InnerException:error).Message;
    /// <summary>
    /// Saved metadata accepts 0 through 10; -1 stands for no category and is checked separately.
    /// </summary>
    internal static bool SerializableCategory(int category)=>category>=0&&category<=10;
}
}
