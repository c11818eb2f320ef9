/*
 * Exercises the map feature's saved-pin format and its game hooks by building inputs by hand and
 * calling the feature's private members through the Private reflection helper. Native writes pin
 * blobs in several layouts, BetterMapMapData appends identity trailers to them, and the results
 * are read back and translated. The IL-rewrite tests feed small instruction lists to the vehicle
 * and portal transpiler methods, and check both the rewritten instructions and the flags each
 * method records. Several tests set static patch state such as enabled, loading or
 * Minimap.instance, so each one resets that state in a finally block; later tests would otherwise
 * run against a leftover state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static System.Reflection.Emit.OpCodes;
using Identity = RenneVio.BetterMapMapData.Identity;

namespace RenneVio.Tests;

/// <summary>The map groups' rules behind the guard: the saved map format, pin matching and the map mod rewrites.</summary>
public class MapTests
{
    /// <summary>A native map blob as the game writes it: pins are (name, type), owner 7, checked, author "ann".</summary>
    private static byte[] Native(int version, bool shared, params (string Name, int Type)[] pins)
    {
        // The inner package holds what comes after the version number; the outer layers chosen
        // below decide how the version and this body are joined.
        ZPackage body = new ZPackage();
        body.Write(2);
        // Writes a run of false flags: 2 for the shared layout, otherwise 4 before version 5 and 8
        // from version 5, so the reader has to skip a different amount in each layout.
        for (int i = 0; i < (shared ? 2 : 4 * (!shared && version >= 5 ? 2 : 1)); i++) body.Write(false);
        if (version >= 2)
        {
            // The pin section is only written from version 2, so a version-1 blob ends here with
            // no rows.
            body.Write(pins.Length);
            foreach ((string name, int type) in pins)
            {
                // The shared layout puts the owner before the name, while the unshared one writes
                // it after the checked flag, and only from version 6.
                if (shared) body.Write(7L);
                body.Write(name);
                body.Write(new Vector3(1f, 2f, 3f));
                body.Write(type);
                // The checked flag is always present in the shared layout, but unshared blobs only
                // carry it from version 3.
                if (shared || version >= 3) body.Write(true);
                if (!shared && version >= 6) body.Write(7L);
                // The author is written for shared blobs from version 3 and for unshared ones from
                // version 8; the tests expect an empty author when it is absent.
                if (shared ? version >= 3 : version >= 8) body.Write("ann");
            }
        }
        // Shared blobs have no outer package: the raw BitConverter bytes of the version are
        // followed directly by the body.
        if (shared) return Join(BitConverter.GetBytes(version), body.GetArray());
        ZPackage outer = new ZPackage();
        outer.Write(version);
        // Before version 7 the body follows the outer package uncompressed.
        if (version < 7) return Join(outer.GetArray(), body.GetArray());
        // From version 7 the body goes through WriteCompressed, and the two 9 bytes added after it
        // let the round-trip test check that bytes following the compressed body survive a
        // rewrite.
        outer.WriteCompressed(body);
        return Join(outer.GetArray(), new byte[] { 9, 9 });
    }

    private static byte[] Join(params byte[][] parts) => parts.SelectMany(part => part).ToArray();

    /// <summary>
    /// Only category 3 has a translation; returning null for every other category leaves those
    /// pins' types unchanged.
    /// </summary>
    private static Minimap.PinType? Translate(int category) => category == 3 ? Minimap.PinType.Icon2 : null;

    [Theory]
    [InlineData(8, false)]
    [InlineData(6, false)]
    [InlineData(3, true)]
    public void ATranslatedCategoryIsRewrittenInPlaceAndEverythingElseKept(int version, bool shared)
    {
        // Three pins are paired with three identities: plain, category 3 marked automatic, and a
        // legacy one.
        byte[] native = Native(version, shared, ("home", 0), ("mine", 1), ("boss", 9));
        byte[] saved = BetterMapMapData.Append(native, new[] { new Identity(-1, false), new Identity(3, true), new Identity(-1, false, true) });
        BetterMapMapData data = new BetterMapMapData(saved, shared);
        Assert.True(data.HasMetadata);
        Assert.Equal(new[] { "home", "mine", "boss" }, data.Rows.Select(row => row.Name));
        // Mirrors the author rule in Native: formats that do not store an author read back as an
        // empty string.
        string author = (shared ? version >= 3 : version >= 8) ? "ann" : "";
        Assert.All(data.Rows, row => Assert.Equal((7L, true, author), (row.Owner, row.Checked, row.Author)));

        // Only the middle row carries category 3, so only its type should become Icon2; types 0
        // and 9 pass through unchanged.
        byte[] translated = data.Translate(Translate);
        BetterMapMapData reread = new BetterMapMapData(translated, shared);
        Assert.Equal(new[] { 0, (int)Minimap.PinType.Icon2, 9 }, reread.Rows.Select(row => row.Type));
        Assert.Equal(new[] { -1, 3, -1 }, reread.Rows.Select(row => row.Identity.Category));
        Assert.True(reread.Rows[1].Identity.Automatic && reread.Rows[2].Identity.Legacy);
        // The Int32 stored 8 bytes from the end, plus those 8 bytes, gives the length of the
        // appended trailer, so everything before it is the native data.
        int trailer = 8 + BitConverter.ToInt32(translated, translated.Length - 8);
        // For compressed formats the two marker bytes must still sit just before the trailer,
        // which shows the bytes after the compressed body were carried over.
        if (version >= 7) Assert.Equal(new byte[] { 9, 9 }, translated.Take(translated.Length - trailer).TakeLast(2));
        // A second translation changes nothing, and the unchanged input array comes back as the
        // same instance rather than as a copy.
        Assert.Same(translated, reread.Translate(Translate));
    }

    [Fact]
    public void DataWithoutTrailerOrChangeComesBackAsTheSameArray()
    {
        // Version 4 unshared data with nothing appended reads without metadata, and Translate
        // hands back the same array.
        byte[] plain = Native(4, false, ("camp", 1));
        BetterMapMapData data = new BetterMapMapData(plain, false);
        Assert.False(data.HasMetadata);
        Assert.Same(plain, data.Translate(Translate));
        byte[] early = Native(1, false);
        // A version-1 blob has no pin section (see Native), so it yields an empty row list and no
        // exception.
        Assert.Empty(new BetterMapMapData(early, false).Rows);
    }

    [Fact]
    public void UnsupportedVersionsAndBrokenTrailersAreRefused()
    {
        // Version 9 unshared and version 4 shared are both rejected with NotSupportedException
        // while the data is being read.
        Assert.Throws<NotSupportedException>(() => new BetterMapMapData(Native(9, false), false));
        Assert.Throws<NotSupportedException>(() => new BetterMapMapData(Native(4, true), true));
        byte[] native = Native(8, false, ("a", 0), ("b", 1));
        // One identity for two pins is a count mismatch that the reader rejects.
        Assert.Throws<InvalidDataException>(() => new BetterMapMapData(BetterMapMapData.Append(native, new[] { new Identity(1, false) }), false));
        // Append rejects an automatic identity with category -1, and below, a category of 11,
        // before producing any bytes.
        Assert.Throws<InvalidDataException>(() => BetterMapMapData.Append(native, new[] { new Identity(-1, true), new Identity(0, false) }));
        Assert.Throws<InvalidDataException>(() => BetterMapMapData.Append(native, new[] { new Identity(11, false), new Identity(0, false) }));
        byte[] lying = BetterMapMapData.Append(native, new[] { new Identity(1, false), new Identity(2, false) });
        // Overwrites a single byte inside the two-identity trailer, counted back from its 8-byte
        // tail, so the trailer's contents no longer agree and reading must fail.
        lying[lying.Length - 8 - 14 + 4] = 3;
        Assert.Throws<InvalidDataException>(() => new BetterMapMapData(lying, false));
    }

    [Fact]
    public void ARowMatchesItsLivePinAndAnUnknownTypeMatchesIcon3()
    {
        // Row 0 is the camp pin: type 1, position (1, 2, 3), owner 7, checked, author "ann".
        BetterMapMapData.Row row = new BetterMapMapData(Native(8, false, ("camp", 1), ("odd", 99)), false).Rows[0];
        Minimap.PinData pin = new Minimap.PinData { m_name = "camp", m_type = Minimap.PinType.Icon1, m_pos = new Vector3(1f, 2f, 3f), m_ownerID = 7, m_checked = true };
        // The string argument is compared with the row's author: "ann" matches, "bob" does not.
        Assert.True(row.Matches(pin, "ann", 20));
        Assert.False(row.Matches(pin, "bob", 20));
        // A raw type of 99 counts as unknown when the last argument is 20, and then matches a live
        // Icon3 pin. With 100 it is not treated as unknown, so the same pin no longer matches.
        BetterMapMapData.Row odd = new BetterMapMapData(Native(8, false, ("odd", 99)), false).Rows[0];
        pin.m_name = "odd";
        pin.m_type = Minimap.PinType.Icon3;
        Assert.True(odd.Matches(pin, "ann", 20));
        Assert.False(odd.Matches(pin, "ann", 100));
    }

    [Fact]
    public void AHiddenFilterIsRestoredAtTheSlotItWasReadFrom()
    {
        Minimap map = new GameObject().AddComponent<Minimap>();
        bool[] visible = { true, true, true, false };
        // The array is passed in by reference, so the test can watch the patch read and restore
        // slot 3, the hidden one.
        Private.Set(map, "m_visibleIconTypes", visible);
        Private.Set(typeof(BetterMapPersistencePatch), "enabled", true);
        try
        {
            Minimap.PinData pin = new Minimap.PinData { m_type = Minimap.PinType.Bed };
            object[] before = { map, pin.m_type, null };
            Private.Call(typeof(BetterMapPersistencePatch), "BeforeAdd", before);
            // Outside a load, BeforeAdd reports false in its out slot even though the pin's filter
            // is hidden.
            Assert.False((bool)before[2]);
            Private.Set(typeof(BetterMapPersistencePatch), "loading", 1);
            // With loading set, the same call reports that the filter was hidden, and AfterAdd
            // relies on that value.
            Private.Call(typeof(BetterMapPersistencePatch), "BeforeAdd", before);
            Assert.True((bool)before[2]);
            // Turns the slot on, as showing the new pin would, so that AfterAdd has something to
            // put back.
            visible[3] = true;
            Private.Call(typeof(BetterMapPersistencePatch), "AfterAdd", map, pin, true);
            // AfterAdd writes false back into the slot it read, leaving the other filters alone,
            // and marks the map for a pin redraw.
            Assert.Equal(new[] { true, true, true, false }, visible);
            Assert.True((bool)Private.Get(map, "m_pinUpdateRequired"));
        }
        finally
        {
            // enabled and loading are static, so they are cleared even when an assertion fails.
            Private.Set(typeof(BetterMapPersistencePatch), "enabled", false);
            Private.Set(typeof(BetterMapPersistencePatch), "loading", 0);
        }
    }

    public class Tracked
    {
        public float Heading;
    }

    /// <summary>
    /// Returns null and is only ever passed as a MethodInfo, so the portal rewrite can recognise
    /// calls to it in the instruction lists it receives.
    /// </summary>
    public static List<Minimap.PinData> Of(Minimap map) => null;

    [Fact]
    public void VehicleWritesGoThroughTheRedrawHooksOnlyInTheAuditedShape()
    {
        FieldInfo heading = typeof(Tracked).GetField("Heading"), position = typeof(Minimap.PinData).GetField("m_pos");
        Private.Set(typeof(BetterMapVehiclePatch), "headingField", heading);
        // Builds a position store followed by the given number of heading stores, the write
        // pattern the vehicle rewrites look for.
        List<CodeInstruction> Writes(int headings) => new[] { new CodeInstruction(Ldarg_0), new CodeInstruction(Ldarg_1), new CodeInstruction(Stfld, position) }
            .Concat(Enumerable.Range(0, headings).SelectMany(_ => new[] { new CodeInstruction(Ldarg_2), new CodeInstruction(Ldc_R4, 1f), new CodeInstruction(Stfld, heading) })).ToList();
        List<CodeInstruction> Rewrite(string hook, int headings) =>
            ((IEnumerable<CodeInstruction>)Private.Call(typeof(BetterMapVehiclePatch), hook, Writes(headings))).ToList();

        // With two heading writes, RedrawReconcile turns all three stores into calls to Position,
        // Heading and Heading, and no stfld is left.
        List<CodeInstruction> reconciled = Rewrite("RedrawReconcile", 2);
        Assert.Equal(new[] { "Position", "Heading", "Heading" }, reconciled.Where(i => i.opcode == Call).Select(i => ((MethodInfo)i.operand).Name));
        Assert.DoesNotContain(reconciled, i => i.opcode == Stfld);
        // RedrawPositions leaves the two-heading shape alone and records false under
        // "UpdatePositions" in the rewrites table.
        Assert.Equal(3, Rewrite("RedrawPositions", 2).Count(i => i.opcode == Stfld));
        Assert.False(((Dictionary<string, bool>)Private.Get(typeof(BetterMapVehiclePatch), "rewrites"))["UpdatePositions"]);
    }

    [Fact]
    public void AVehiclePinRedrawsTheMapOnlyWhenItMoves()
    {
        // Position reads Minimap.instance to request a redraw, so the map component is set as the
        // instance and cleared in finally.
        Minimap map = Minimap.instance = new GameObject().AddComponent<Minimap>();
        Private.Set(typeof(BetterMapVehiclePatch), "enabled", true);
        try
        {
            Minimap.PinData pin = new Minimap.PinData { m_pos = new Vector3(1f, 0f, 0f) };
            // Writing the position a pin already has leaves m_pinUpdateRequired false, which
            // avoids a redraw on every frame the pin holds still.
            Private.Call(typeof(BetterMapVehiclePatch), "Position", pin, new Vector3(1f, 0f, 0f));
            Assert.False((bool)Private.Get(map, "m_pinUpdateRequired"));
            // A change from x = 1 to x = 2 stores the new position and requests a redraw.
            Private.Call(typeof(BetterMapVehiclePatch), "Position", pin, new Vector3(2f, 0f, 0f));
            Assert.Equal(new Vector3(2f, 0f, 0f), pin.m_pos);
            Assert.True((bool)Private.Get(map, "m_pinUpdateRequired"));
        }
        finally
        {
            Private.Set(typeof(BetterMapVehiclePatch), "enabled", false);
            Minimap.instance = null;
        }
    }

    [Fact]
    public void PortalDestructionReadsOnlyAutomaticPinsWhenThePinListIsReadOnce()
    {
        MethodInfo of = typeof(MapTests).GetMethod(nameof(Of));
        // Makes Of the pin-list getter the portal rewrite searches for.
        Private.Set(typeof(BetterMapPortalPatch), "mapPins", of);
        List<CodeInstruction> Reads(int count) => Enumerable.Range(0, count).SelectMany(_ => new[] { new CodeInstruction(Ldarg_0), new CodeInstruction(Call, of), new CodeInstruction(Pop) }).ToList();
        List<CodeInstruction> Rewrite(int count) => ((IEnumerable<CodeInstruction>)Private.Call(typeof(BetterMapPortalPatch), "DestructionSelection", Reads(count))).ToList();

        // One read of the list is the expected shape: its call, at index 1, is replaced by
        // AutomaticPins and destructionMatched is set.
        Assert.Equal("AutomaticPins", ((MethodInfo)Rewrite(1)[1].operand).Name);
        Assert.True((bool)Private.Get(typeof(BetterMapPortalPatch), "destructionMatched"));
        // Two reads do not match, so every call still goes to Of and the flag is cleared again.
        Assert.All(Rewrite(2).Where(i => i.opcode == Call), i => Assert.Same(of, i.operand));
        Assert.False((bool)Private.Get(typeof(BetterMapPortalPatch), "destructionMatched"));
    }

    public class CartographyConfig
    {
        public bool EnableSkill { get; set; } = true;
        public float BaseExploreRadius { get; set; } = 50f;
        public float ExploreRadiusIncrease { get; set; } = 100f;
    }

    /// <summary>
    /// The cartography patch is given this field and the getters of its properties, and reads the
    /// settings through them by reflection.
    /// </summary>
    public static CartographyConfig config = new CartographyConfig();

    [Fact]
    public void TheCartographyRadiusIsRecalculatedOnlyWhenItsInputsChange()
    {
        Type patch = typeof(BetterMapCartographyPatch);
        int calculated = 0;
        Minimap map = Minimap.instance = new GameObject().AddComponent<Minimap>();
        Player player = Player.m_localPlayer = new GameObject().AddComponent<Player>();
        Private.Set(patch, "config", typeof(MapTests).GetField(nameof(config)));
        Private.Set(patch, "enabledGetter", typeof(CartographyConfig).GetMethod("get_EnableSkill"));
        Private.Set(patch, "baseGetter", typeof(CartographyConfig).GetMethod("get_BaseExploreRadius"));
        Private.Set(patch, "stepGetter", typeof(CartographyConfig).GetMethod("get_ExploreRadiusIncrease"));
        // Counts calculations and sets the radius to 50 + 100 × the skill factor of a single
        // skill, so a changed factor shows up as a new radius.
        Private.Set(patch, "calculate", (Action)(() => { calculated++; map.m_exploreRadius = 50f + 100f * player.GetSkillFactor((Skills.SkillType)1337); }));
        Private.Set(patch, "bound", null);
        Private.Set(patch, "enabled", true);
        bool Explore() => (bool)Private.Call(patch, "Explore");
        try
        {
            // The first call computes once and the second, with nothing changed, does not, so
            // calculated stays at 1. Explore returns false in both.
            Assert.False(Explore());
            Assert.False(Explore());
            Assert.Equal(1, calculated);
            // A factor of 0.25 is an input change: 50 + 100 × 0.25 = 75.
            player.skills[(Skills.SkillType)1337] = 0.25f;
            Assert.False(Explore());
            Assert.Equal((2, 75f), (calculated, map.m_exploreRadius));
            // Something else overwrites the radius with 100; the next call spots the difference,
            // recalculates and writes 75 back.
            map.m_exploreRadius = 100f;
            Explore();
            Assert.Equal((3, 75f), (calculated, map.m_exploreRadius));
            // With the skill disabled, Explore returns true and does not calculate at all.
            config.EnableSkill = false;
            Assert.True(Explore());
            Assert.Equal(3, calculated);
        }
        finally
        {
            // Restores the shared config and singletons so later tests start from the defaults.
            Private.Set(patch, "enabled", false);
            config.EnableSkill = true;
            Minimap.instance = null;
            Player.m_localPlayer = null;
        }
    }

    /// <summary>
    /// Records, in order, which of the methods below ran, so the test can check the order of calls
    /// across a session.
    /// </summary>
    private static readonly List<string> session = new List<string>();

    /// <summary>
    /// Empty hook target for the pin-load prefix; the Run calls below only need the patch to fire.
    /// </summary>
    private static void PinLoad()
    {
    }

    private static void Flush() => session.Add("flush");

    private static void Forget() => session.Add("forget");

    /// <summary>
    /// Empty target for the logout postfix that is registered under the map mod's Harmony id, and
    /// for the LogoutRequest hook.
    /// </summary>
    private static void LogoutPostfix()
    {
    }

    /// <summary>
    /// A postfix on ResetSession that records whether pinPlayer had already been cleared when the
    /// persistence reset ran.
    /// </summary>
    private static void PersistenceReset() => session.Add(Private.Get(typeof(BetterMapSessionPatch), "pinPlayer") == null ? "persistence after players" : "persistence");

    [Fact]
    public void EachCharactersRecordsStayItsOwnAndASessionEndResetsInOrder()
    {
        using Host host = new Host();
        Type patch = typeof(BetterMapSessionPatch);
        MethodInfo Own(string name) => AccessTools.Method(typeof(MapTests), name);
        void Run(MethodBase method, object target, params object[] arguments) => method.Invoke(target, arguments);
        // Registers a logout postfix under BetterMapAccess.Guid, the shape that Verify checks for
        // before it reports the group applied.
        new Harmony(BetterMapAccess.Guid).Patch(AccessTools.Method(typeof(Game), "Logout"), postfix: new HarmonyMethod(Own(nameof(LogoutPostfix))));
        new Harmony("tests").Patch(AccessTools.Method(typeof(BetterMapPersistencePatch), "ResetSession"), postfix: new HarmonyMethod(Own(nameof(PersistenceReset))));
        BetterMapHooks hooks = new BetterMapHooks(BetterMapSessionPatch.Owner);
        MethodInfo load = Own(nameof(PinLoad)), save = AccessTools.Method(typeof(PlayerProfile), "SavePlayerData"), shutdown = AccessTools.Method(typeof(Game), "Shutdown");
        ConstructorInfo world = AccessTools.Constructor(typeof(ZDOMan), new[] { typeof(int) });
        // Hooks each game or local method to the session patch handler named beside it, with the
        // given prefix or postfix kind.
        foreach ((MethodBase target, string hook, HarmonyPatchType kind) in new (MethodBase, string, HarmonyPatchType)[] {
            (Own(nameof(LogoutPostfix)), "LogoutRequest", HarmonyPatchType.Prefix), (load, "BeforePinLoad", HarmonyPatchType.Prefix),
            (Own(nameof(Flush)), "CanFlush", HarmonyPatchType.Prefix), (save, "BeforeSave", HarmonyPatchType.Prefix),
            (shutdown, "AfterShutdown", HarmonyPatchType.Postfix), (world, "BeforeSession", HarmonyPatchType.Prefix) })
            hooks.Add(target, patch, hook, kind);
        List<Action> resets = (List<Action>)Private.Get(patch, "resets");
        // An extra reset entry that writes "map mod", showing where those resets run relative to
        // the persistence reset.
        resets.Add(() => session.Add("map mod"));
        Private.Set(patch, "hooks", hooks);
        Private.Set(patch, "logout", Own(nameof(LogoutPostfix)));
        Private.Set(patch, "flush", Own(nameof(Flush)));
        Private.Set(patch, "forgetPins", Own(nameof(Forget)));
        Private.Set(patch, "pending", true);
        session.Clear();
        try
        {
            // Verify installs the hooks and logs exactly one Map.Session line reporting APPLIED.
            BetterMapSessionPatch.Verify();
            Assert.StartsWith("Map.Session: APPLIED", Assert.Single(host.Of("Map.Session")));
            Player ann = Player.m_localPlayer = new GameObject().AddComponent<Player>(), bob = new GameObject().AddComponent<Player>();
            // The three loads, the saves for two different players, and a flush run after the
            // local player changes to bob leave just forget, flush, forget. Forget is called only
            // twice, and the flush is let through.
            Run(load, null);
            Run(load, null);
            Run(save, new PlayerProfile(), bob);
            Run(save, new PlayerProfile(), ann);
            Player.m_localPlayer = bob;
            Run(Own(nameof(Flush)), null);
            Run(save, new PlayerProfile(), ann);
            Run(load, null);
            Assert.Equal(new[] { "forget", "flush", "forget" }, session);

            session.Clear();
            Game game = new GameObject().AddComponent<Game>();
            // While m_shuttingDown is false, Shutdown triggers no reset.
            Run(shutdown, game, true);
            Assert.Empty(session);
            Private.Set(game, "m_shuttingDown", true);
            // A real shutdown runs the map mod resets before the persistence reset, and pinPlayer
            // is still set when that reset runs.
            Run(shutdown, game, true);
            Run(load, null);
            // Building a new ZDOMan starts a session and runs the same reset order again.
            world.Invoke(new object[] { 1 });
            Assert.Equal(new[] { "map mod", "persistence", "forget", "map mod", "persistence" }, session);
            // After the session reset the remembered pin player is cleared.
            Assert.Null(Private.Get(patch, "pinPlayer"));
        }
        finally
        {
            // The resets list belongs to the patch type and outlives this test, so the added entry
            // is removed.
            resets.Clear();
            Private.Set(patch, "enabled", false);
            Player.m_localPlayer = null;
        }
    }
}
