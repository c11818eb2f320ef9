using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using static CompatibilityInstaller;
using static Minimap;

namespace RenneVio;

/// <summary>
/// Resolves types and members of the BetterMap assembly eagerly in the constructor and exposes them
/// as typed wrappers. Pin categories cross the boundary as plain ints, converted to the enum with
/// Enum.ToObject on each call.
/// </summary>
internal sealed class BetterMapAccess
{
  internal const string Guid = "brinevio.BetterMap";
  internal readonly Assembly Assembly;
  internal readonly Type Category, Rule, PluginType;
  private readonly MethodInfo categoryOf, typeOf, hasType, iconFor;
  /// <summary>
  /// Bound once as a delegate so the property getter is called directly rather than through
  /// MethodInfo.Invoke.
  /// </summary>
  private readonly Func<PinType> portalType;
  /// <summary>
  /// Keyed by name alone, so the ConfigEntry type check runs only on the first lookup of each name.
  /// </summary>
  private readonly Dictionary<string, FieldInfo> settings = new();

  internal BetterMapAccess(Assembly assembly)
  {
    Assembly = assembly; Category = Type("Pins.PinCategory");
    Rule = Type("Pins.PinRules+Rule");
    PluginType = Guard.Type(assembly, "BetterMap.Plugin");
    // The last parameter is a by-ref Category, which is how the lookup matches a ref or out
    // argument.
    categoryOf = Method("Pins.PinLegend", "CategoryOf", typeof(bool), typeof(PinType), Category.MakeByRefType());
    typeOf = Method("Pins.PinLegend", "TypeOf", typeof(PinType), Category);
    hasType = Method("Pins.PinLegend", "HasType", typeof(bool), Category);
    iconFor = Method("Icons", "For", typeof(Sprite), Category);
    portalType = (Func<PinType>)Delegate.CreateDelegate(typeof(Func<PinType>), Method("Pins.PortalPins", "get_PinType", typeof(PinType)));
  }

  /// <summary>
  /// Returns null before any checks when the assembly is missing, or when clientOnly is set and
  /// Guard reports a server build; otherwise both Guard.Build checks run before construction.
  /// </summary>
  internal static BetterMapAccess? Prepare(Assembly? assembly, string group, bool clientOnly)
  {
    if (assembly is null) { Info(group + ": BetterMap absent; inactive."); return null; }
    if (clientOnly && Guard.KnownServerBuild()) { Info(group + ": client-only; inactive on dedicated server."); return null; }
    Guard.Build(assembly, new[] { "BB0A0A2E4E9EA2B388CD55F486A61057BF57F982D5647AA649375D4B1E7BAE04" });
    Guard.Build(typeof(Minimap).Assembly, ExpectedBuilds.BetterMapGame);
    return new(assembly);
  }

  internal Type Type(string name) => Guard.Type(Assembly, "BetterMap.Scripts." + name);

  internal MethodInfo Method(string type, string name, Type returns, params Type[] arguments) =>
    Guard.Method(Type(type), name, returns, arguments);

  internal FieldInfo Field(string type, string name) => RequiredField(Type(type), name, true);

  /// <summary>
  /// Throws MissingFieldException when AccessTools finds nothing, and NotSupportedException when
  /// static-ness differs or, if expected is given, the field type differs; a null expected skips
  /// the type check.
  /// </summary>
  internal static FieldInfo RequiredField(Type type, string name, bool isStatic, Type? expected = null)
  {
    var field = AccessTools.Field(type, name) ?? throw new MissingFieldException(type.FullName, name);
    if (field.IsStatic != isStatic || expected is not null && field.FieldType != expected)
      throw new NotSupportedException(type.FullName + "." + name + " field signature changed.");
    return field;
  }

  internal FieldInfo SettingField<T>(string name) =>
    settings.TryGetValue(name, out var field) ? field : settings[name] = RequiredField(PluginType, name, true, typeof(ConfigEntry<T>));

  /// <summary>
  /// GetValue(null) works because SettingField demands a static field.
  /// </summary>
  internal bool Setting(string name) => ((ConfigEntry<bool>)SettingField<bool>(name).GetValue(null)).Value;
  internal float Number(string name) => ((ConfigEntry<float>)SettingField<float>(name).GetValue(null)).Value;

  /// <summary>
  /// Invoke copies the by-ref result back into arguments[1], which is read afterwards; for example,
  /// if CategoryOf returns true and writes category 3, the result is 3, while a false return gives
  /// -1 whatever was written.
  /// </summary>
  internal int CategoryFor(PinType type)
  {
    object?[] arguments = [type, Enum.ToObject(Category, 0)];
    return (bool)categoryOf.Invoke(null, arguments) ? Convert.ToInt32(arguments[1]) : -1;
  }

  /// <summary>
  /// Category 10 bypasses TypeOf and returns the portal pin type.
  /// </summary>
  internal PinType TypeFor(int category) =>
    category == 10 ? PortalType : (PinType)typeOf.Invoke(null, [Enum.ToObject(Category, category)])!;

  /// <summary>
  /// Categories 9 and 10 always yield a type; any other yields one only when HasType returns true,
  /// so category 4 with HasType false gives null.
  /// </summary>
  internal PinType? AllocatedTypeFor(int category) =>
    category is 9 or 10 ? TypeFor(category) : (bool)hasType.Invoke(null, [Enum.ToObject(Category, category)]) ? TypeFor(category) : null;

  internal PinType PortalType => portalType();

  internal Sprite IconFor(int category) => (Sprite)iconFor.Invoke(null, [Enum.ToObject(Category, category)])!;

  /// <summary>
  /// Reflection calls wrap thrown errors in TargetInvocationException, so the inner message is
  /// reported when present.
  /// </summary>
  internal static string Cause(Exception error) =>
    (error is TargetInvocationException && error.InnerException is { } inner ? inner : error).Message;

  /// <summary>
  /// Accepts 0 through 10 inclusive.
  /// </summary>
  internal static bool SerializableCategory(int category) => category is >= 0 and <= 10;

  /// <summary>
  /// FieldRefAccess gives by-reference access to private Minimap fields, so Redraw can assign
  /// through the returned ref.
  /// </summary>
  private static readonly AccessTools.FieldRef<Minimap, List<PinData>> pins =
    AccessTools.FieldRefAccess<Minimap, List<PinData>>("m_pins");
  private static readonly AccessTools.FieldRef<Minimap, bool[]> visible =
    AccessTools.FieldRefAccess<Minimap, bool[]>("m_visibleIconTypes");
  private static readonly AccessTools.FieldRef<Minimap, bool> redraw =
    AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");

  internal static List<PinData> Pins(Minimap map) => pins(map);
  internal static bool[] Visible(Minimap map) => visible(map);
  internal static void Redraw(Minimap map) => redraw(map) = true;
}

/// <summary>
/// Applies Harmony patches under one owner id, records each one, and later verifies the
/// registrations or removes every patch under that id.
/// </summary>
internal sealed class BetterMapHooks
{
  private readonly List<(MethodBase target, MethodInfo hook, HarmonyPatchType kind)> hooks = [];
  private readonly string owner;

  internal BetterMapHooks(string owner) => this.owner = owner;

  /// <summary>
  /// The record is added before patching, and the hook fills only the Harmony slot matching kind.
  /// </summary>
  internal void Add(MethodBase target, Type patch, string name, HarmonyPatchType kind, int priority = Priority.Normal)
  {
    var hook = Guard.Hook(patch, name, priority);
    hooks.Add((target, hook.method, kind));
    new Harmony(owner).Patch(target,
      prefix: kind == HarmonyPatchType.Prefix ? hook : null,
      postfix: kind == HarmonyPatchType.Postfix ? hook : null,
      transpiler: kind == HarmonyPatchType.Transpiler ? hook : null,
      finalizer: kind == HarmonyPatchType.Finalizer ? hook : null);
  }

  /// <summary>
  /// True only when each recorded hook is registered exactly once by this owner for its kind;
  /// missing or duplicate registrations fail, and an empty record list passes.
  /// </summary>
  internal bool Installed() => hooks.All(h => Registrations(Harmony.GetPatchInfo(h.target), h.kind)
    .Count(p => p.owner == owner && p.PatchMethod == h.hook) == 1);

  /// <summary>
  /// Missing patch info or lists give an empty sequence; any kind not listed reads the transpilers.
  /// </summary>
  private static IEnumerable<Patch> Registrations(Patches? info, HarmonyPatchType kind) => kind switch
  {
    HarmonyPatchType.Prefix => info?.Prefixes,
    HarmonyPatchType.Postfix => info?.Postfixes,
    HarmonyPatchType.Finalizer => info?.Finalizers,
    _ => info?.Transpilers
  } ?? Enumerable.Empty<Patch>();

  internal static bool Vendor(MethodBase target, MethodInfo hook, HarmonyPatchType kind) =>
    Registrations(Harmony.GetPatchInfo(target), kind).Count(p => p.owner == BetterMapAccess.Guid && p.PatchMethod == hook) == 1;

  /// <summary>
  /// On failure UnpatchSelf removes everything registered under owner, including patches not
  /// recorded here.
  /// </summary>
  internal bool Complete(string group, bool valid, string description)
  {
    if (valid && Installed()) { Info(group + ": APPLIED; " + description); return true; }
    new Harmony(owner).UnpatchSelf();
    Error(group + ": NOT APPLIED; audited hooks or IL did not match; vendor behavior retained.");
    return false;
  }
}
