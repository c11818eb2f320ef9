using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ConditionalConfigSync;
using HarmonyLib;
using RenneVio;

/// <summary>
/// The plugin: Awake binds the config and prepares every group with its vendor assemblies, Start
/// (after every plugin's Awake) verifies them, Update ticks. Each step of each group is guarded on
/// its own: a failure is logged as NOT APPLIED and that group is undone.
/// </summary>
[BepInPlugin(Guid, "RenneVio", "1.0.0")]
[BepInDependency(TeleportEverythingPatch.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(NoSmokeStayLitPatch.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(ForgeCraftingPatch.Guid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class CompatibilityInstaller : BaseUnityPlugin
{
    internal const string Guid = "RenneVio";
    internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("RenneVio");
    internal readonly ConfigSync Sync = new ConfigSync(Guid);

    internal static void Info(string message) => Log.LogInfo(message);
    internal static void Warning(string message) => Log.LogWarning(message);
    internal static void Error(string message) => Log.LogError(message);

    private void Awake()
    {
        ForgeCraftingPatch.BindConfig(Config, Sync);
        Run("UI.TeleportEverything", () => TeleportEverythingPatch.Prepare(Vendor(TeleportEverythingPatch.Guid)), TeleportEverythingPatch.Owner);
        Run("NoSmokeStayLit.Controls", () => NoSmokeStayLitPatch.Prepare(Vendor(NoSmokeStayLitPatch.Guid)), NoSmokeStayLitPatch.Owner);
        Run("UI.AAARecipeRows", () => AaaRecipeRowsPatch.Prepare(Vendor(ForgeCraftingPatch.Guid)), AaaRecipeRowsPatch.Owner);
        Run("Crafting.ForgeOfPotential", () => ForgeCraftingPatch.Prepare(Vendor(ForgeCraftingPatch.Guid)), ForgeCraftingPatch.Owner);
        Run("Performance.IdleSync", IdleSyncPatch.Prepare, IdleSyncPatch.Owner);
    }

    private void Start()
    {
        Run("UI.TeleportEverything", TeleportEverythingPatch.Verify, TeleportEverythingPatch.Owner);
        Run("NoSmokeStayLit.Controls", NoSmokeStayLitPatch.Verify, NoSmokeStayLitPatch.Owner);
        Run("UI.AAARecipeRows", AaaRecipeRowsPatch.Verify, AaaRecipeRowsPatch.Owner);
        Run("Crafting.ForgeOfPotential", ForgeCraftingPatch.Verify, ForgeCraftingPatch.Owner);
        Run("Performance.IdleSync", IdleSyncPatch.Verify, IdleSyncPatch.Owner);
    }

    /// <summary>The vendor plugin's assembly, or null when that plugin is not loaded.</summary>
    internal static Assembly Vendor(string guid) =>
        Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) && info.Instance != null ? info.Instance.GetType().Assembly : null;

    private static void Run(string group, Action step, string owner) => Run(group, step, () => new Harmony(owner).UnpatchSelf());

    private static void Run(string group, Action step, Action undo)
    {
        try
        {
            step();
        }
        catch (Exception failure)
        {
            try
            {
                undo();
            }
            catch (Exception cleanup)
            {
                Error(group + ": NOT APPLIED; " + Reason(failure) + "; undo failed, inspect Harmony state: " + Reason(cleanup));
                return;
            }
            Error(group + ": NOT APPLIED; " + Reason(failure) + "; vendor behavior retained.");
        }
    }

    private static string Reason(Exception failure) => (failure is TargetInvocationException { InnerException: { } inner } ? inner : failure).Message;
}
