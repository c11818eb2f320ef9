using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Xunit;

// Harmony patches and the groups' state are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenneVio.Tests;

/// <summary>A vendor plugin whose assembly (this test assembly) is no audited build.</summary>
[BepInPlugin("tests.vendor", "Vendor", "1.0.0")]
public sealed class UnknownVendor : BaseUnityPlugin
{
}

/// <summary>
/// Plays the mod loader's part for the installer and records what RenneVio logs; on dispose it
/// forgets the loaded plugins and removes every Harmony patch.
/// </summary>
public sealed class Host : IDisposable
{
    public readonly List<string> Lines = new List<string>();

    public Host()
    {
        Chainloader.PluginInfos.Clear();
        new Harmony("tests").UnpatchAll();
        CompatibilityInstaller.Log.LogEvent += Record;
    }

    /// <summary>Loads a plugin under a vendor's GUID, as an unknown build.</summary>
    public Host Vendor(params string[] guids)
    {
        foreach (string guid in guids) Chainloader.PluginInfos[guid] = new PluginInfo { Instance = new UnknownVendor() };
        return this;
    }

    /// <summary>Creates the plugin and runs Awake, then Start and one Update, as the loader does.</summary>
    public CompatibilityInstaller Start()
    {
        CompatibilityInstaller plugin = new CompatibilityInstaller();
        foreach (string message in new[] { "Awake", "Start", "Update" })
            typeof(CompatibilityInstaller).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(plugin, null);
        return plugin;
    }

    /// <summary>The lines a group logged.</summary>
    public string[] Of(string group) => Lines.Where(line => line.StartsWith(group + ":")).ToArray();

    public void Dispose()
    {
        CompatibilityInstaller.Log.LogEvent -= Record;
        Chainloader.PluginInfos.Clear();
        new Harmony("tests").UnpatchAll();
    }

    private void Record(object sender, LogEventArgs message) => Lines.Add(message.Data.ToString());
}

/// <summary>Reaches the private hooks and state the tests set up behind the build guard.</summary>
public static class Private
{
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    public static object Call(Type type, string name, params object[] arguments) => Invoke(type, null, name, arguments);

    public static object CallOn(object target, string name, params object[] arguments) => Invoke(target.GetType(), target, name, arguments);

    private static object Invoke(Type type, object target, string name, object[] arguments)
    {
        try
        {
            return type.GetMethod(name, All).Invoke(target, arguments);
        }
        catch (TargetInvocationException failure)
        {
            throw failure.InnerException;
        }
    }

    public static void Set(Type type, string name, object value) => type.GetField(name, All).SetValue(null, value);
    public static void Set(object target, string name, object value) => target.GetType().GetField(name, All).SetValue(target, value);
    public static object Get(Type type, string name) => type.GetField(name, All).GetValue(null);
    public static object Get(object target, string name) => target.GetType().GetField(name, All).GetValue(target);
}

/// <summary>Builds small static methods whose IL has an audited shape, for transpilers that check locals.</summary>
public static class Emitted
{
    private static int count;

    public static MethodInfo Method(Type returns, Type[] locals, Action<ILGenerator, LocalBuilder[]> body)
    {
        TypeBuilder type = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Emitted" + ++count), AssemblyBuilderAccess.Run)
            .DefineDynamicModule("Emitted").DefineType("Audited", TypeAttributes.Public);
        ILGenerator il = type.DefineMethod("Body", MethodAttributes.Public | MethodAttributes.Static, returns, Type.EmptyTypes).GetILGenerator();
        body(il, locals.Select(il.DeclareLocal).ToArray());
        return type.CreateType().GetMethod("Body");
    }
}
