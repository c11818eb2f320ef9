using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;

namespace RenneVio
{
    /// <summary>Exact build checks and exact member lookups; every failure throws to the installer.</summary>
    internal static class Guard
    {
        private const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Static | BindingFlags.Instance;

        /// <summary>SHA-256 of the file as 64 uppercase hex digits.</summary>
        internal static string Sha256(string path)
        {
            using (FileStream file = File.OpenRead(path))
                return Convert.ToHexString(SHA256.HashData(file));
        }

        /// <summary>Throws unless the assembly file is one of the audited builds.</summary>
        internal static void Build(Assembly assembly, params string[] builds)
        {
            string hash = Sha256(assembly.Location);
            if (!builds.Contains(hash, StringComparer.Ordinal))
                throw new NotSupportedException(assembly.GetName().Name + " build " + hash + " is not an audited build");
        }

        /// <summary>True when the game assembly is a known dedicated-server build.</summary>
        internal static bool KnownServerBuild() =>
            ExpectedBuilds.Server.Contains(Sha256(typeof(Player).Assembly.Location), StringComparer.Ordinal);

        /// <summary>A type by its full name, nested types joined with '+'.</summary>
        internal static Type Type(Assembly assembly, string name) =>
            assembly.GetType(name, false) ?? throw new TypeLoadException(name + " is missing from " + assembly.GetName().Name);

        /// <summary>A declared method of any visibility with exactly this return and these parameter types.</summary>
        internal static MethodInfo Method(Type type, string name, Type returns, params Type[] parameters)
        {
            MethodInfo method = type.GetMethods(Declared).SingleOrDefault(m => m.Name == name && m.ReturnType == returns &&
                m.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters));
            return method ?? throw new MissingMethodException(type.FullName + "." + name + "(" +
                string.Join(", ", parameters.Select(p => p.Name)) + ") returning " + returns.Name + " is missing");
        }

        /// <summary>A private static hook of this plugin.</summary>
        internal static HarmonyMethod Hook(Type type, string name, int priority = Priority.Normal)
        {
            MethodInfo method = type.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new MissingMethodException(type.FullName, name);
            return new HarmonyMethod(method, priority);
        }

        /// <summary>Throws unless Harmony holds at least one patch on the method.</summary>
        internal static void Registered(MethodBase method)
        {
            Patches info = Harmony.GetPatchInfo(method);
            if (info == null || info.Owners.Count == 0)
                throw new InvalidOperationException(Name(method) + " holds no Harmony patch");
        }

        /// <summary>The owner's only patch of this kind on the target, which must be the hook.</summary>
        internal static Patch Sole(MethodBase target, MethodInfo hook, string owner, HarmonyPatchType kind)
        {
            Patch[] owned = Of(Harmony.GetPatchInfo(target), kind).Where(p => p.owner == owner).ToArray();
            if (owned.Length != 1 || owned[0].PatchMethod != hook)
                throw new InvalidOperationException(owner + " holds " + owned.Length + " " + kind + " patches on " + Name(target) +
                    (owned.Length == 1 ? ", not " + Name(hook) : ", expected exactly one"));
            return owned[0];
        }

        /// <summary>Registers a captured patch again under its owner, with its priority and ordering.</summary>
        internal static void Restore(MethodBase target, Patch patch, HarmonyPatchType kind)
        {
            if (Of(Harmony.GetPatchInfo(target), kind).Any(p => p.owner == patch.owner && p.PatchMethod == patch.PatchMethod)) return;
            HarmonyMethod method = new HarmonyMethod(patch.PatchMethod, patch.priority, patch.before, patch.after, patch.debug);
            Harmony harmony = new Harmony(patch.owner);
            switch (kind)
            {
                case HarmonyPatchType.Prefix: harmony.Patch(target, prefix: method); break;
                case HarmonyPatchType.Postfix: harmony.Patch(target, postfix: method); break;
                case HarmonyPatchType.Transpiler: harmony.Patch(target, transpiler: method); break;
                case HarmonyPatchType.Finalizer: harmony.Patch(target, finalizer: method); break;
                default: throw new NotSupportedException(kind + " patches cannot be restored");
            }
        }

        /// <summary>Type and method name for messages.</summary>
        internal static string Name(MethodBase method) => method.DeclaringType?.FullName + "." + method.Name;

        private static Patch[] Of(Patches info, HarmonyPatchType kind)
        {
            if (info == null) return new Patch[0];
            switch (kind)
            {
                case HarmonyPatchType.Prefix: return info.Prefixes.ToArray();
                case HarmonyPatchType.Postfix: return info.Postfixes.ToArray();
                case HarmonyPatchType.Transpiler: return info.Transpilers.ToArray();
                case HarmonyPatchType.Finalizer: return info.Finalizers.ToArray();
                default: return new Patch[0];
            }
        }
    }
}
