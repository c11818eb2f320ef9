/*
 * Runs the whole installer through Host.Start, which calls Awake, Start and Update as the mod
 * loader would, and checks what each compatibility group logs. With no vendors loaded, every group
 * reports inactive and no method keeps a patch owner. With a group's vendors loaded as this test
 * assembly, whose hash is not an audited build, that group must log NOT APPLIED, leave nothing
 * under its Harmony id, and still let the other groups log. Each test uses its own Host to reset
 * plugins and patches, which relies on the assembly-wide setting that turns off parallel tests.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace RenneVio.Tests;

/// <summary>Every group through the plugin's start, with its vendors absent or present as unknown builds.</summary>
public class InstallerTests
{
    /// <summary>Log name and the vendor GUIDs that must be loaded for the group to reach its build check.</summary>
    public static readonly TheoryData<string, string[]> Groups = new TheoryData<string, string[]>
    {
        { "Map.Cartography", new[] { BetterMapAccess.Guid, BetterMapCartographyPatch.CartographyGuid } },
        { "Map.Persistence", new[] { BetterMapAccess.Guid } },
        { "Map.Portals", new[] { BetterMapAccess.Guid } },
        { "Map.Session", new[] { BetterMapAccess.Guid } },
        { "Map.VehicleUpdates", new[] { BetterMapAccess.Guid } },
        { "MagicRevamp.Inventory", new[] { MagicRevampInventoryPatch.Guid, MagicRevampInventoryPatch.BackpacksGuid } },
        { "MagicRevamp.Cycle", new[] { MagicRevampInventoryPatch.Guid, MagicRevampInventoryPatch.BackpacksGuid } },
        { "MagicRevamp.Eitr", new[] { MagicRevampInventoryPatch.Guid } },
        { "MagicRevamp.Hud", new[] { MagicRevampInventoryPatch.Guid } },
        { "MagicRevamp.AmmoDisplay", new[] { MagicRevampInventoryPatch.Guid, MagicRevampInventoryPatch.BackpacksGuid, MyLittleUiAmmoPatch.Guid } },
        { "MagicRevamp.Crafting", new[] { MagicRevampInventoryPatch.Guid, MagicRevampInventoryPatch.BackpacksGuid } },
        { "MagicRevamp.Portal", new[] { MagicRevampInventoryPatch.Guid } },
        { "MyLittleUI.AmmoCount", new[] { MyLittleUiAmmoPatch.Guid } },
        { "Crafting.ReforgedPotential", new[] { ReforgedPotentialPatch.Guid } },
        { "UsefulPaths.Effects", new[] { UsefulPathsPatch.Guid } },
        { "UsefulPaths.Cart", new[] { UsefulPathsPatch.Guid, UsefulPathsPatch.Impact } },
        { "VPO.Animation", new[] { VpoAnimationPatch.VpoGuid, VpoAnimationPatch.ZenGuid } },
        { "UI.TeleportEverything", new[] { TeleportEverythingPatch.Guid } },
        { "PlantEverything.Dust", new[] { PlantEverythingDustPatch.Guid, PlantEverythingDustPatch.BuildDust } },
        { "PlantEasily.GridCost", new[] { PlantEasilyCostPatch.Guid } },
        { "NoSmokeStayLit.Controls", new[] { NoSmokeStayLitPatch.Guid } },
        { "UI.AAARecipeRows", new[] { ForgeCraftingPatch.Guid } },
        { "Crafting.ForgeOfPotential", new[] { ForgeCraftingPatch.Guid } },
        { "RuneMagic.Ice", new[] { HearthTerrainPatch.RuneGuid } },
        { "RuneMagic.SpriteMaterials", new[] { HearthTerrainPatch.RuneGuid } },
        { "RuneMagic.RequirementLookup", new[] { HearthTerrainPatch.RuneGuid } },
        { "OdinShip.Construction", new[] { OdinShipConstructionPatch.Guid } },
        { "SteadyFrame.Structures", new[] { SteadyFrameStructurePatch.Guid, SteadyFrameStructurePatch.VpoGuid } },
        { "FarLands.Rendering", new[] { FarLandsTerrainPatch.Guid, VpoAnimationPatch.VpoGuid } },
        { "Terrain.FarLands", new[] { FarLandsTerrainPatch.Guid } },
        { "Terrain.HearthBelow.Replay", new[] { HearthTerrainPatch.Guid } },
        { "Terrain.HearthBelow", new[] { HearthTerrainPatch.Guid } },
        { "Terrain.PrecisionLimits", new[] { PrecisionTerrainPatch.Guid, PrecisionTerrainPatch.UnlimitedGuid } },
        { "Grass.ColliderGround", new[] { HearthTerrainPatch.Guid, SteadyFrameStructurePatch.Guid } },
        { "VPO.TerrainGrass", new[] { VpoAnimationPatch.VpoGuid } },
        { "VPO.Materials", new[] { VpoAnimationPatch.VpoGuid, VpoMaterialsPatch.VisualsGuid } },
    };

    /// <summary>
    /// Takes the group names from the first column of each theory row; TheoryData rows are object
    /// arrays, so the cast is needed.
    /// </summary>
    private static string[] Names => Groups.Select(row => (string)row[0]).ToArray();

    [Fact]
    public void AbsentVendorsLeaveEveryGroupInactiveAndNothingPatched()
    {
        using Host host = new Host();
        CompatibilityInstaller plugin = host.Start();
        // Terrain.HearthBelow.Precision is not in Groups because its own test below covers it, but
        // with no vendors it must still log one inactive line.
        foreach (string group in Names.Append("Terrain.HearthBelow.Precision"))
            Assert.EndsWith("inactive.", Assert.Single(host.Of(group)));
        // These two groups refuse even with no vendors loaded, naming the assembly_valheim hash,
        // because the game assembly the tests run against is not an audited build.
        foreach (string group in new[] { "Performance.IdleSync", "UI.VisibleLocalization" })
            Assert.Matches("NOT APPLIED; assembly_valheim build [0-9A-F]{64} is not an audited build", Assert.Single(host.Of(group)));
        // The check is on the owners of every listed method, so a method that is still listed
        // after all its patches were removed still passes.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Count > 0);
        // The config sync still carries the Forge of Potential speed entry, set to true, while its
        // group is inactive.
        Assert.Contains(plugin.Sync.SyncedEntries, entry => entry.Key == "Forge of Potential speed" && (bool)entry.BoxedValue);
    }

    [Theory]
    [MemberData(nameof(Groups))]
    public void AnUnknownVendorBuildIsNotAppliedWithNothingLeftPatchedAndTheOtherGroupsStillRun(string group, string[] vendors)
    {
        using Host host = new Host();
        // Loading the group's vendors as unknown builds takes the group past its presence check to
        // its build check.
        host.Vendor(vendors).Start();
        // The .* lets each group name whichever assembly it hashed; the 64 uppercase hex digits
        // are the format Guard.Sha256 returns.
        Assert.Matches(group + ": NOT APPLIED; .* build [0-9A-F]{64} is not an audited build; vendor behavior retained.", Assert.Single(host.Of(group)));
        // Each group's Harmony id is "RenneVio." plus its log name, and a refused group must leave
        // nothing patched under that id.
        Assert.False(Harmony.HasAnyPatches("RenneVio." + group));
        // Every other group still logged a line, so one group's refusal does not stop the
        // installer.
        Assert.All(Names, other => Assert.NotEmpty(host.Of(other)));
    }

    [Fact]
    public void PrecisionFillsRefuseToStartWithoutTheHearthDecoder()
    {
        using Host host = new Host();
        // Both vendors load as unknown builds, and the expected line gives the missing HearthBelow
        // decoder as the reason instead of a build hash.
        host.Vendor(PrecisionTerrainPatch.Guid, HearthTerrainPatch.Guid).Start();
        Assert.Equal("Terrain.HearthBelow.Precision: NOT APPLIED; HearthBelow repair decoder is unavailable.; vendor behavior retained.",
            Assert.Single(host.Of("Terrain.HearthBelow.Precision")));
        // FillOwner is the Harmony id of the precision fill patches; nothing may be registered
        // under it.
        Assert.False(Harmony.HasAnyPatches(PrecisionTerrainPatch.FillOwner));
    }
}
