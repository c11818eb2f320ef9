using System.Linq;
using HarmonyLib;
using Xunit;

namespace RenneVio.Tests;

/// <summary>Every group through the plugin's start, with its vendors absent or present as unknown builds.</summary>
public class InstallerTests
{
    /// <summary>Log name, vendor GUIDs looked up, and the Harmony owner the group patches under.</summary>
    public static readonly TheoryData<string, string[], string> Groups = new TheoryData<string, string[], string>
    {
        { "UI.TeleportEverything", new[] { TeleportEverythingPatch.Guid }, TeleportEverythingPatch.Owner },
        { "NoSmokeStayLit.Controls", new[] { NoSmokeStayLitPatch.Guid }, NoSmokeStayLitPatch.Owner },
        { "UI.AAARecipeRows", new[] { ForgeCraftingPatch.Guid }, AaaRecipeRowsPatch.Owner },
        { "Crafting.ForgeOfPotential", new[] { ForgeCraftingPatch.Guid }, ForgeCraftingPatch.Owner },
    };

    [Fact]
    public void AbsentVendorsLeaveEveryGroupInactiveAndNothingPatched()
    {
        using Host host = new Host();
        host.Start();
        foreach (string group in Groups.Select(row => (string)row[0]))
            Assert.Equal(group + ": optional mod absent; inactive.", Assert.Single(host.Of(group)).Replace("AAA Crafting", "optional mod"));
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Count > 0);
    }

    [Theory]
    [MemberData(nameof(Groups))]
    public void AnUnknownVendorBuildIsNotAppliedWithNothingLeftPatchedAndTheOtherGroupsStillRun(string group, string[] vendors, string owner)
    {
        using Host host = new Host();
        host.Vendor(vendors).Start();
        Assert.Matches(group + ": NOT APPLIED; .* build [0-9A-F]{64} is not an audited build; vendor behavior retained.", Assert.Single(host.Of(group)));
        Assert.False(Harmony.HasAnyPatches(owner));
        Assert.All(Groups.Select(row => (string)row[0]), other => Assert.NotEmpty(host.Of(other)));
    }

    [Fact]
    public void GroupsWithoutVendorsRefuseAnUnknownGameBuild()
    {
        using Host host = new Host();
        host.Start();
        Assert.Matches("NOT APPLIED; assembly_valheim build [0-9A-F]{64} is not an audited build", Assert.Single(host.Of("Performance.IdleSync")));
        Assert.False(Harmony.HasAnyPatches(IdleSyncPatch.Owner));
    }

    [Fact]
    public void TheForgeToggleIsBoundAndSynced()
    {
        using Host host = new Host();
        CompatibilityInstaller plugin = host.Start();
        Assert.Contains(plugin.Sync.SyncedEntries, entry => entry.Key == "Forge of Potential speed" && (bool)entry.BoxedValue);
    }
}
