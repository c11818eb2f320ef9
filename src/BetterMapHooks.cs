/*
 * Applies Harmony patches under one owner id and records each target, hook and patch kind so
 * installation can be audited. Complete accepts only when the caller's check passes and every
 * recorded hook is registered exactly once under that owner. Otherwise it unpatches everything for
 * the owner and logs an error, leaving the map mod's behavior in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
namespace RenneVio {
internal sealed class BetterMapHooks {
    readonly string owner;readonly List<(MethodBase target,MethodInfo hook,HarmonyPatchType kind)> hooks=new List<(MethodBase target,MethodInfo hook,HarmonyPatchType kind)>();
    internal BetterMapHooks(string owner){this.owner=owner;}
    /// <summary>
    /// Only the argument slot matching kind is filled, so each call adds exactly one patch.
    /// </summary>
    internal void Add(MethodBase target,Type patch,string name,HarmonyPatchType kind,int priority=Priority.Normal){var method=Guard.Hook(patch,name,priority);hooks.Add((target,method.method,kind));
        new Harmony(owner).Patch(target,prefix:kind==HarmonyPatchType.Prefix?method:null,postfix:kind==HarmonyPatchType.Postfix?method:null,transpiler:kind==HarmonyPatchType.Transpiler?method:null,finalizer:kind==HarmonyPatchType.Finalizer?method:null);}
    internal bool Installed()=>hooks.All(h=>Registrations(Harmony.GetPatchInfo(h.target),h.kind).Count(p=>p.owner==owner&&p.PatchMethod==h.hook)==1);
    static IEnumerable<Patch>Registrations(Patches info,HarmonyPatchType kind){if(info==null)return Enumerable.Empty<Patch>();switch(kind){case HarmonyPatchType.Finalizer:return info.Finalizers;case HarmonyPatchType.Postfix:return info.Postfixes;case HarmonyPatchType.Prefix:return info.Prefixes;default:return info.Transpilers;}}
    /// <summary>
    /// Confirms the map mod's own patch is registered once under its id before this code layers
    /// over it.
    /// </summary>
    internal static bool Vendor(MethodBase target,MethodInfo hook,HarmonyPatchType kind)=>Registrations(Harmony.GetPatchInfo(target),kind).Count(p=>p.owner==BetterMapAccess.Guid&&p.PatchMethod==hook)==1;
    internal bool Complete(string group,bool valid,string description){if(valid&&Installed()){CompatibilityInstaller.Info(group+": APPLIED; "+description);return true;}new Harmony(owner).UnpatchSelf();CompatibilityInstaller.Error(group+": NOT APPLIED; audited hooks or IL did not match; vendor behavior retained.");return false;}
}
}
