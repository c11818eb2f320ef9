using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static System.Reflection.Emit.OpCodes;

namespace RenneVio.Tests;

/// <summary>The rules behind the guard of the UI, crafting, fireplace, sync and animation groups.</summary>
public class CoreGroupTests
{
    [Fact]
    public void TeleportPanelOnlyTurnsTheLocalPlayersInputOff()
    {
        bool open = true;
        Private.Set(typeof(TeleportEverythingPatch), "panelOpen", (Func<bool>)(() => open));
        Player local = new GameObject().AddComponent<Player>(), remote = new GameObject().AddComponent<Player>();
        Player.m_localPlayer = local;
        bool Input(Player player, bool result)
        {
            object[] arguments = { player, result };
            Private.Call(typeof(TeleportEverythingPatch), "BlockInput", arguments);
            return (bool)arguments[1];
        }
        Assert.False(Input(local, true));
        Assert.True(Input(remote, true));
        open = false;
        Assert.True(Input(local, true));
        Assert.False(Input(local, false));
    }

    [Fact]
    public void ForgeDurationFollowsTheSyncedToggleAndTheVendorOverride()
    {
        ConfigFile config = new ConfigFile("forge.cfg");
        ForgeCraftingPatch.BindConfig(config, new ConfigSync("tests"));
        int mode = 1;
        Private.Set(typeof(ForgeCraftingPatch), "overrideMode", (Func<int>)(() => mode));
        Private.Set(typeof(ForgeCraftingPatch), "duration", new ConfigEntry<float>("General", "CraftingDuration", 2f, ""));
        float Duration() => (float)Private.Call(typeof(ForgeCraftingPatch), "Duration", 10f, 6f);
        Assert.Equal(2f, Duration());
        mode = 0;
        Assert.Equal(16f, Duration());
        mode = 1;
        config.Bind("Crafting", "Forge of Potential speed", true, "").Value = false;
        Assert.Equal(16f, Duration());
    }

    [Fact]
    public void ForgeRewriteReplacesOnlyTheAuditedDurationSum()
    {
        FieldInfo baseDuration = AccessTools.Field(typeof(InventoryGui), "m_upgraderDuration");
        FieldInfo perLevel = AccessTools.Field(typeof(InventoryGui), "m_upgraderDurationPerLevel");
        List<CodeInstruction> Sum() => new List<CodeInstruction>
        {
            new CodeInstruction(Ldarg_0), new CodeInstruction(Ldfld, baseDuration), new CodeInstruction(Ldloc_2), new CodeInstruction(Conv_R4),
            new CodeInstruction(Ldarg_0), new CodeInstruction(Ldfld, perLevel), new CodeInstruction(Mul), new CodeInstruction(Add), new CodeInstruction(Ret),
        };
        List<CodeInstruction> rewritten = ForgeCraftingPatch.Rewrite(Sum()).ToList();
        Assert.Equal(Call, rewritten[7].opcode);
        Assert.Equal("Duration", ((MethodInfo)rewritten[7].operand).Name);
        Assert.Null(Private.Get(typeof(ForgeCraftingPatch), "failure"));

        List<CodeInstruction> twice = Sum();
        twice.InsertRange(0, new[] { new CodeInstruction(Ldarg_0), new CodeInstruction(Ldfld, baseDuration), new CodeInstruction(Pop) });
        Assert.Equal(Add, ForgeCraftingPatch.Rewrite(twice).ElementAt(10).opcode);
        Assert.Contains("exactly once", (string)Private.Get(typeof(ForgeCraftingPatch), "failure"));

        List<CodeInstruction> entered = Sum();
        entered[4].labels.Add(new Label());
        Assert.Equal(Add, ForgeCraftingPatch.Rewrite(entered).ElementAt(7).opcode);
        Assert.Contains("branch target", (string)Private.Get(typeof(ForgeCraftingPatch), "failure"));
    }

    [Fact]
    public void RecipeRowRewriteRedirectsOnlyTheAuditedDeactivation()
    {
        MethodInfo audited = Pagination(47), changed = Pagination(46);
        List<CodeInstruction> code = PatchProcessor.GetOriginalInstructions(audited);
        List<CodeInstruction> rewritten = Rewrite(code, audited);
        int site = rewritten.FindIndex(i => i.operand is MethodInfo { Name: "Discard" });
        Assert.Equal(6, site);
        Assert.Equal(Call, rewritten[site].opcode);
        Assert.Equal(code.Count, rewritten.Count);

        List<CodeInstruction> unchanged = Rewrite(PatchProcessor.GetOriginalInstructions(changed), changed);
        Assert.DoesNotContain(unchanged, i => i.operand is MethodInfo { Name: "Discard" });
        Assert.False((bool?)Private.Get(typeof(AaaRecipeRowsPatch), "rewritten"));
    }

    [Fact]
    public void DiscardedRowsAreDestroyedOnlyOnceTheGroupIsApplied()
    {
        GameObject row = new GameObject("row");
        Private.Call(typeof(AaaRecipeRowsPatch), "Discard", row, false);
        Assert.True(row != null);
        Assert.False(row.activeSelf);
        Private.Set(typeof(AaaRecipeRowsPatch), "enabled", true);
        try
        {
            Private.Call(typeof(AaaRecipeRowsPatch), "Discard", row, false);
            Assert.True(row == null);
        }
        finally
        {
            Private.Set(typeof(AaaRecipeRowsPatch), "enabled", false);
        }
    }

    [Fact]
    public void FireplaceControlsClaimAValidViewAndSkipAMissingOne()
    {
        GameObject hearth = new GameObject();
        Fireplace fireplace = hearth.AddComponent<Fireplace>();
        Private.Call(typeof(NoSmokeStayLitPatch), "Claim", fireplace);
        ZNetView view = hearth.AddComponent<ZNetView>();
        ZDO zdo = new ZDO { Owner = 99 };
        view.SetZDO(zdo);
        Private.Set(fireplace, "m_nview", view);
        Private.Call(typeof(NoSmokeStayLitPatch), "Claim", fireplace);
        Assert.True(zdo.IsOwner());
    }

    [Fact]
    public void ConvergenceAllowsForVelocityOnlyAfterTwoSecondsAndWithinTolerance()
    {
        Vector3 target = new Vector3(1f, 0f, 0f), velocity = new Vector3(1f, 0f, 0f);
        Quaternion rest = Quaternion.identity, turned = Quaternion.Euler(0f, 1f, 0f);
        Assert.True(IdleSyncPatch.Converged(true, target + velocity * 2f, target, velocity, 3f, true, rest, rest));
        Assert.False(IdleSyncPatch.Converged(true, target + velocity * 1.5f, target, velocity, 1.5f, true, rest, rest));
        Assert.False(IdleSyncPatch.Converged(true, target + new Vector3(0.01f, 0f, 0f), target, Vector3.zero, 0f, true, rest, rest));
        Assert.True(IdleSyncPatch.Converged(false, Vector3.zero, target, Vector3.zero, 0f, true, rest, rest));
        Assert.False(IdleSyncPatch.Converged(false, Vector3.zero, target, Vector3.zero, 0f, true, rest, turned));
        Assert.True(IdleSyncPatch.Converged(false, Vector3.zero, target, Vector3.zero, 0f, false, rest, turned));
    }

    [Fact]
    public void ARemoteBodyAtRestSkipsItsSyncUntilNewNetworkDataArrives()
    {
        Private.Set(typeof(IdleSyncPatch), "netView", AccessTools.FieldRefAccess<ZSyncTransform, ZNetView>("m_nview"));
        Private.Set(typeof(IdleSyncPatch), "body", AccessTools.FieldRefAccess<ZSyncTransform, Rigidbody>("m_body"));
        Private.Set(typeof(IdleSyncPatch), "isKinematicBody", AccessTools.FieldRefAccess<ZSyncTransform, bool>("m_isKinematicBody"));
        Private.Set(typeof(IdleSyncPatch), "targetPosTimer", AccessTools.FieldRefAccess<ZSyncTransform, float>("m_targetPosTimer"));
        Private.Set(typeof(IdleSyncPatch), "enabled", true);
        try
        {
            GameObject crate = new GameObject();
            ZSyncTransform sync = crate.AddComponent<ZSyncTransform>();
            ZNetView view = crate.AddComponent<ZNetView>();
            ZDO zdo = new ZDO { Owner = 2 };
            zdo.SetPosition(new Vector3(5f, 0f, 0f));
            view.SetZDO(zdo);
            Private.Set(sync, "m_nview", view);
            crate.transform.position = new Vector3(5f, 0f, 0f);
            bool Skip()
            {
                object[] arguments = { sync, null };
                return !(bool)Private.Call(typeof(IdleSyncPatch), "Skip", arguments) && (bool)arguments[1];
            }

            Assert.False(Skip());
            Private.Call(typeof(IdleSyncPatch), "Settle", sync, false);
            Assert.True(IdleSyncPatch.IsSettled(sync));
            Assert.True(Skip());
            zdo.DataRevision++;
            Assert.False(Skip());
            Assert.False(IdleSyncPatch.IsSettled(sync));

            Private.Call(typeof(IdleSyncPatch), "Settle", sync, false);
            crate.transform.position = new Vector3(5.0001f, 0f, 0f);
            Assert.False(Skip());
            Private.Set(sync, "m_isKinematicBody", true);
            Private.Call(typeof(IdleSyncPatch), "Settle", sync, false);
            Assert.False(IdleSyncPatch.IsSettled(sync));
        }
        finally
        {
            Private.Set(typeof(IdleSyncPatch), "enabled", false);
        }
    }

    private static List<CodeInstruction> Rewrite(List<CodeInstruction> code, MethodBase original) =>
        ((IEnumerable<CodeInstruction>)Private.Call(typeof(AaaRecipeRowsPatch), "Rewrite", code, original)).ToList();

    /// <summary>A postfix with the audited row-discard IL and the given number of locals.</summary>
    private static MethodInfo Pagination(int localCount) => Emitted.Method(typeof(void), Enumerable.Range(0, localCount)
        .Select(index => index == 10 ? typeof(HashSet<GameObject>) : index == 34 ? typeof(int) : index == 35 ? typeof(GameObject) : typeof(object)).ToArray(), (il, locals) =>
    {
        Label kept = il.DefineLabel();
        il.Emit(Ldloc_S, locals[10]);
        il.Emit(Ldloc_S, locals[35]);
        il.Emit(Callvirt, typeof(HashSet<GameObject>).GetMethod("Contains"));
        il.Emit(Brtrue_S, kept);
        il.Emit(Ldloc_S, locals[35]);
        il.Emit(Ldc_I4_0);
        il.Emit(Callvirt, typeof(GameObject).GetMethod("SetActive"));
        il.MarkLabel(kept);
        il.Emit(Ldloc_S, locals[34]);
        il.Emit(Pop);
        il.Emit(Ret);
    });

    private static readonly List<bool> cached = new List<bool>();

    private static bool VpoCache(ZSyncAnimation __instance, int hash, bool value)
    {
        cached.Add(value);
        return true;
    }

    private static void ZenFix(ZSyncAnimation __instance, int hash, ref bool value) => value = false;

    [Fact]
    public void TheAnimationFixRunsBeforeTheVpoCacheOnceVerified()
    {
        using Host host = new Host();
        Type patch = typeof(VpoAnimationPatch);
        MethodInfo setBool = AccessTools.Method(typeof(ZSyncAnimation), "SetBool"), cache = AccessTools.Method(typeof(CoreGroupTests), nameof(VpoCache)), fix = AccessTools.Method(typeof(CoreGroupTests), nameof(ZenFix));
        new Harmony(VpoAnimationPatch.VpoGuid).Patch(setBool, prefix: new HarmonyMethod(cache));
        new Harmony(VpoAnimationPatch.ZenGuid).Patch(setBool, prefix: new HarmonyMethod(fix));
        Private.Set(patch, "target", setBool);
        Private.Set(patch, "vpoPrefix", cache);
        Private.Set(patch, "zenPrefix", fix);
        Private.Set(patch, "pending", true);
        cached.Clear();
        setBool.Invoke(new GameObject().AddComponent<ZSyncAnimation>(), new object[] { 1, true });
        VpoAnimationPatch.Verify();
        Assert.StartsWith("VPO.Animation: APPLIED", Assert.Single(host.Of("VPO.Animation")));
        setBool.Invoke(new GameObject().AddComponent<ZSyncAnimation>(), new object[] { 1, true });
        Assert.Equal(new[] { true, false }, cached);
    }
}
