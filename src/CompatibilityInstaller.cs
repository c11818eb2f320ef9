/*
 * Prepares, verifies and ticks a fixed list of compatibility groups against optional vendor
 * plugins. Awake looks up each vendor's assembly in Chainloader.PluginInfos, getting null when the
 * vendor is absent, and passes it to that group's Prepare. Start calls each group's Verify under
 * the same group name. Every Prepare and Verify call goes through Run, which catches the failure,
 * runs an undo and logs the group as not applied. By default the undo removes the Harmony patches
 * whose id is "RenneVio." plus the group name, so a group's name has to match in Awake, in Start
 * and in its Harmony id.
 */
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
[BepInDependency(BetterMapAccess.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(BetterMapCartographyPatch.CartographyGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(MagicRevampInventoryPatch.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(MagicRevampInventoryPatch.BackpacksGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(MyLittleUiAmmoPatch.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(ReforgedPotentialPatch.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(UsefulPathsPatch.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(UsefulPathsPatch.Impact, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(VpoAnimationPatch.VpoGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(VpoAnimationPatch.ZenGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(TeleportEverythingPatch.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(PlantEverythingDustPatch.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(PlantEverythingDustPatch.CultivatorDust, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(PlantEverythingDustPatch.BuildDust, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(PlantEasilyCostPatch.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(NoSmokeStayLitPatch.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(ForgeCraftingPatch.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(HearthTerrainPatch.RuneGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(OdinShipConstructionPatch.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(SteadyFrameStructurePatch.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(FarLandsTerrainPatch.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(HearthTerrainPatch.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(PrecisionTerrainPatch.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(PrecisionTerrainPatch.UnlimitedGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(PrecisionTerrainPatch.AdvancedHeightMapGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(GpuGrassTerrainPatch.VcpGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(VpoMaterialsPatch.VisualsGuid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class CompatibilityInstaller : BaseUnityPlugin
{
    // Serves as the plugin id and as the ConfigSync name.
    internal const string Guid = "RenneVio";
    // Static and shared: the patch classes log through Info, Warning and Error below.
    // TeleportEverythingPatch, for example, calls CompatibilityInstaller.Info.
    internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("RenneVio");
    // One per plugin instance; Awake hands it to ForgeCraftingPatch.BindConfig along with Config.
    internal readonly ConfigSync Sync = new ConfigSync(Guid);

    internal static void Info(string message) => Log.LogInfo(message);
    internal static void Warning(string message) => Log.LogWarning(message);
    internal static void Error(string message) => Log.LogError(message);

    // The soft dependencies make the host create each listed vendor before this plugin, so the
    // vendor's Instance is already set when Vendor reads it. A vendor that is not loaded simply
    // yields null.
    private void Awake()
    {
        // Not wrapped in Run. An exception here leaves Awake before any group is prepared.
        ForgeCraftingPatch.BindConfig(Config, Sync);
        // Each vendor is looked up once and shared by several groups. Each Prepare decides what a
        // null assembly means; TeleportEverythingPatch, for example, logs "optional mod absent"
        // and returns.
        Assembly map = Vendor(BetterMapAccess.Guid), magic = Vendor(MagicRevampInventoryPatch.Guid), backpacks = Vendor(MagicRevampInventoryPatch.BackpacksGuid);
        Assembly vpo = Vendor(VpoAnimationPatch.VpoGuid), rune = Vendor(HearthTerrainPatch.RuneGuid), hearth = Vendor(HearthTerrainPatch.Guid);
        Assembly farLands = Vendor(FarLandsTerrainPatch.Guid), terrain = Vendor(PrecisionTerrainPatch.Guid), unlimited = Vendor(PrecisionTerrainPatch.UnlimitedGuid);
        // With two arguments Run falls back to the Harmony undo. A failure here unpatches the id
        // "RenneVio.Map.Cartography".
        Run("Map.Cartography", () => BetterMapCartographyPatch.Prepare(map, Vendor(BetterMapCartographyPatch.CartographyGuid)));
        Run("Map.Persistence", () => BetterMapPersistencePatch.Prepare(map));
        Run("Map.Portals", () => BetterMapPortalPatch.Prepare(map));
        Run("Map.Session", () => BetterMapSessionPatch.Prepare(map));
        Run("Map.VehicleUpdates", () => BetterMapVehiclePatch.Prepare(map));
        // Groups that name a Reset use it as their undo instead of unpatching by Harmony id.
        Run("MagicRevamp.Inventory", () => MagicRevampInventoryPatch.Prepare(magic, backpacks), MagicRevampInventoryPatch.Reset);
        Run("MagicRevamp.Cycle", () => MagicRevampCyclePatch.Prepare(magic, backpacks), MagicRevampCyclePatch.Reset);
        Run("MagicRevamp.Eitr", () => MagicRevampEitrPatch.Prepare(magic), MagicRevampEitrPatch.Reset);
        Run("MagicRevamp.Hud", () => MagicRevampHudPatch.Prepare(magic), MagicRevampHudPatch.Reset);
        Run("MagicRevamp.AmmoDisplay", () => MagicRevampAmmoDisplayPatch.Prepare(magic, backpacks, Vendor(MyLittleUiAmmoPatch.Guid)), MagicRevampAmmoDisplayPatch.Reset);
        Run("MagicRevamp.Crafting", () => MagicRevampCraftingPatch.Prepare(magic, backpacks), MagicRevampCraftingPatch.Reset);
        Run("MagicRevamp.Portal", () => MagicRevampPortalPatch.Prepare(magic));
        Run("MyLittleUI.AmmoCount", () => MyLittleUiAmmoPatch.Prepare(Vendor(MyLittleUiAmmoPatch.Guid)), MyLittleUiAmmoPatch.Reset);
        Run("Crafting.ReforgedPotential", () => ReforgedPotentialPatch.Prepare(Vendor(ReforgedPotentialPatch.Guid)));
        Run("UsefulPaths.Effects", () => UsefulPathsPatch.PrepareEffects(Vendor(UsefulPathsPatch.Guid)));
        Run("UsefulPaths.Cart", () => UsefulPathsPatch.PrepareCart(Vendor(UsefulPathsPatch.Guid), Vendor(UsefulPathsPatch.Impact)));
        // Passed as a method group because it takes no vendor assembly.
        Run("UI.VisibleLocalization", VisibleLocalizationPatch.Prepare);
        Run("VPO.Animation", () => VpoAnimationPatch.Prepare(vpo, Vendor(VpoAnimationPatch.ZenGuid)));
        Run("UI.TeleportEverything", () => TeleportEverythingPatch.Prepare(Vendor(TeleportEverythingPatch.Guid)));
        Run("PlantEverything.Dust", () => PlantEverythingDustPatch.Prepare(Vendor(PlantEverythingDustPatch.Guid),
            Vendor(PlantEverythingDustPatch.CultivatorDust), Vendor(PlantEverythingDustPatch.BuildDust)));
        Run("PlantEasily.GridCost", () => PlantEasilyCostPatch.Prepare(Vendor(PlantEasilyCostPatch.Guid)));
        Run("NoSmokeStayLit.Controls", () => NoSmokeStayLitPatch.Prepare(Vendor(NoSmokeStayLitPatch.Guid)));
        // Reads the ForgeCraftingPatch vendor, but patches under its own group name and Harmony
        // id.
        Run("UI.AAARecipeRows", () => AaaRecipeRowsPatch.Prepare(Vendor(ForgeCraftingPatch.Guid)));
        Run("Crafting.ForgeOfPotential", () => ForgeCraftingPatch.Prepare(Vendor(ForgeCraftingPatch.Guid)));
        Run("RuneMagic.Ice", () => RuneIcePatch.Prepare(rune));
        Run("RuneMagic.SpriteMaterials", () => RuneSpritePatch.Prepare(rune));
        Run("RuneMagic.RequirementLookup", () => RuneRequirementPatch.Prepare(rune));
        Run("OdinShip.Construction", () => OdinShipConstructionPatch.Prepare(Vendor(OdinShipConstructionPatch.Guid)));
        Run("Performance.IdleSync", IdleSyncPatch.Prepare);
        Run("SteadyFrame.Structures", () => SteadyFrameStructurePatch.Prepare(Vendor(SteadyFrameStructurePatch.Guid), vpo));
        Run("FarLands.Rendering", () => FarLandsRenderingPatch.Prepare(farLands, vpo), FarLandsRenderingPatch.Reset);
        Run("Terrain.FarLands", () => FarLandsTerrainPatch.Prepare(farLands, unlimited));
        // The replay part has its own group name, so a failure here unpatches only
        // "RenneVio.Terrain.HearthBelow.Replay". Start removes it together with the main
        // HearthBelow group if verification fails.
        Run("Terrain.HearthBelow.Replay", () => HearthTerrainPatch.PrepareReplay(hearth));
        Run("Terrain.HearthBelow", () => HearthTerrainPatch.Prepare(hearth, rune));
        Run("Terrain.PrecisionLimits", () => PrecisionTerrainPatch.PrepareLimits(terrain, unlimited, Vendor(PrecisionTerrainPatch.AdvancedHeightMapGuid)));
        Run("Terrain.HearthBelow.Precision", () => PrecisionTerrainPatch.PrepareHearth(terrain, hearth));
        Run("Grass.ColliderGround", () => GpuGrassTerrainPatch.Prepare(hearth, Vendor(SteadyFrameStructurePatch.Guid), farLands, Vendor(GpuGrassTerrainPatch.VcpGuid)));
        Run("VPO.TerrainGrass", () => VpoTerrainGrassPatch.Prepare(vpo));
        Run("VPO.Materials", () => VpoMaterialsPatch.Prepare(vpo, Vendor(VpoMaterialsPatch.VisualsGuid)));
    }

    // Start runs after every plugin's Awake. Verify takes no arguments, so anything Prepare found
    // lives in the patch class's static fields. A group whose Prepare failed or returned early can
    // still have its Verify called here. TeleportEverythingPatch handles that through its pending
    // flag.
    private void Start()
    {
        Run("Map.Cartography", BetterMapCartographyPatch.Verify);
        Run("Map.Persistence", BetterMapPersistencePatch.Verify);
        Run("Map.Portals", BetterMapPortalPatch.Verify);
        Run("Map.Session", BetterMapSessionPatch.Verify);
        Run("Map.VehicleUpdates", BetterMapVehiclePatch.Verify);
        Run("MagicRevamp.Inventory", MagicRevampInventoryPatch.Verify, MagicRevampInventoryPatch.Reset);
        Run("MagicRevamp.Cycle", MagicRevampCyclePatch.Verify, MagicRevampCyclePatch.Reset);
        Run("MagicRevamp.Eitr", MagicRevampEitrPatch.Verify, MagicRevampEitrPatch.Reset);
        Run("MagicRevamp.Hud", MagicRevampHudPatch.Verify, MagicRevampHudPatch.Reset);
        Run("MagicRevamp.AmmoDisplay", MagicRevampAmmoDisplayPatch.Verify, MagicRevampAmmoDisplayPatch.Reset);
        Run("MagicRevamp.Crafting", MagicRevampCraftingPatch.Verify, MagicRevampCraftingPatch.Reset);
        Run("MagicRevamp.Portal", MagicRevampPortalPatch.Verify);
        Run("MyLittleUI.AmmoCount", MyLittleUiAmmoPatch.Verify, MyLittleUiAmmoPatch.Reset);
        Run("Crafting.ReforgedPotential", ReforgedPotentialPatch.Verify);
        Run("UsefulPaths.Effects", UsefulPathsPatch.VerifyEffects);
        Run("UsefulPaths.Cart", UsefulPathsPatch.VerifyCart);
        Run("UI.VisibleLocalization", VisibleLocalizationPatch.Group.Verify);
        Run("VPO.Animation", VpoAnimationPatch.Verify);
        Run("UI.TeleportEverything", TeleportEverythingPatch.Verify);
        Run("PlantEverything.Dust", PlantEverythingDustPatch.Verify);
        Run("PlantEasily.GridCost", PlantEasilyCostPatch.Verify);
        Run("NoSmokeStayLit.Controls", NoSmokeStayLitPatch.Verify);
        Run("UI.AAARecipeRows", AaaRecipeRowsPatch.Verify);
        Run("Crafting.ForgeOfPotential", ForgeCraftingPatch.Verify);
        Run("RuneMagic.Ice", RuneIcePatch.Verify);
        Run("RuneMagic.SpriteMaterials", RuneSpritePatch.Verify);
        Run("RuneMagic.RequirementLookup", RuneRequirementPatch.Group.Verify);
        Run("OdinShip.Construction", OdinShipConstructionPatch.Verify);
        Run("Performance.IdleSync", IdleSyncPatch.Verify);
        Run("SteadyFrame.Structures", SteadyFrameStructurePatch.Verify);
        Run("FarLands.Rendering", FarLandsRenderingPatch.Verify, FarLandsRenderingPatch.Reset);
        Run("Terrain.FarLands", FarLandsTerrainPatch.Verify);
        // The + builds a multicast undo that unpatches the replay id first and the main id second.
        // If the first call throws, the second does not run, and Run logs "undo failed".
        Run("Terrain.HearthBelow", HearthTerrainPatch.Verify, Unpatch("Terrain.HearthBelow.Replay") + Unpatch("Terrain.HearthBelow"));
        // A failed PrecisionLimits check also removes the HearthBelow.Precision patches that
        // PrepareHearth registered.
        Run("Terrain.PrecisionLimits", PrecisionTerrainPatch.Verify, Unpatch("Terrain.PrecisionLimits") + Unpatch("Terrain.HearthBelow.Precision"));
        Run("Grass.ColliderGround", GpuGrassTerrainPatch.Verify);
        Run("VPO.TerrainGrass", VpoTerrainGrassPatch.Verify);
        Run("VPO.Materials", VpoMaterialsPatch.Verify);
    }

    // Called every frame. These calls are not wrapped in Run, so an exception from either Tick
    // leaves Update without any group undo.
    private void Update()
    {
        FarLandsRenderingPatch.Tick();
        BetterMapPersistencePatch.Tick();
    }

    /// <summary>The vendor plugin's assembly, or null when that plugin is not loaded.</summary>
    internal static Assembly Vendor(string guid) =>
        Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) && info.Instance != null ? info.Instance.GetType().Assembly : null;

    /// <summary>Every group patches under "RenneVio." and its log name.</summary>
    private static Action Unpatch(string group) => () => new Harmony("RenneVio." + group).UnpatchSelf();

    // Default undo. The group "Map.Portals", for example, gives
    // Harmony("RenneVio.Map.Portals").UnpatchSelf().
    private static void Run(string group, Action step) => Run(group, step, Unpatch(group));

    // On success nothing is logged here; the patch classes log their own APPLIED or inactive
    // lines. On failure the undo runs once and one error line is written.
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
                // Runs only after step has thrown, so whatever step registered before throwing is
                // removed.
                undo();
            }
            catch (Exception cleanup)
            {
                // Returns so that the "vendor behavior retained" line is not also logged when the
                // undo itself failed.
                Error(group + ": NOT APPLIED; " + Reason(failure) + "; undo failed, inspect Harmony state: " + Reason(cleanup));
                return;
            }
            Error(group + ": NOT APPLIED; " + Reason(failure) + "; vendor behavior retained.");
        }
    }

    // Unwraps one TargetInvocationException from a reflective call so the log shows the inner
    // message. Suppose an invoked method throws ArgumentException("bad"): the log shows "bad"
    // rather than the wrapper's text. Deeper nesting is not unwrapped.
    private static string Reason(Exception failure) => (failure is TargetInvocationException { InnerException: { } inner } ? inner : failure).Message;
}
