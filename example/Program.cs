// The host's part of the mod loader, and no more: load the plugin DLLs found in a plugins folder,
// create each plugin in dependency order and call its Awake, then every Start and one Update, and
// print the log. Vendor mods dropped into the same folder load the same way.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

string folder = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "plugins");
BepInEx.Logging.Logger.MessageLogged += (source, message) => Console.WriteLine(message);

Dictionary<string, Type> plugins = Directory.GetFiles(folder, "*.dll").Select(Assembly.LoadFrom)
    .SelectMany(assembly => assembly.GetTypes())
    .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() != null)
    .ToDictionary(type => type.GetCustomAttribute<BepInPlugin>().GUID);

List<BaseUnityPlugin> created = new List<BaseUnityPlugin>();
void Create(string guid)
{
    if (Chainloader.PluginInfos.ContainsKey(guid)) return;
    Type type = plugins[guid];
    Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>(), Location = type.Assembly.Location };
    foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
        if (plugins.ContainsKey(dependency.DependencyGUID)) Create(dependency.DependencyGUID);
        else if (dependency.Flags == BepInDependency.DependencyFlags.HardDependency) throw new InvalidOperationException(guid + " needs " + dependency.DependencyGUID);
    BaseUnityPlugin plugin = (BaseUnityPlugin)Activator.CreateInstance(type, true);
    Chainloader.PluginInfos[guid].Instance = plugin;
    created.Add(plugin);
    Call(plugin, "Awake");
}

foreach (string guid in plugins.Keys) Create(guid);
foreach (BaseUnityPlugin plugin in created) Call(plugin, "Start");
foreach (BaseUnityPlugin plugin in created) Call(plugin, "Update");

static void Call(BaseUnityPlugin plugin, string message) =>
    plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(plugin, null);
