/*
 * Tests for the ship, planting, path, rune and crafting patch rules, run on small hand-built Unity
 * objects and IL lists instead of the real mods. Each test points the patch's private reflection
 * fields (assemblies, fields, getters, delegates) at nested types, static lists or methods
 * declared in this class through Private. It then calls the patch's private entry points by name
 * and checks the objects or instruction lists that come back. The static lists and the patch
 * fields persist between runs, so each test sets every field it relies on before calling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static System.Reflection.Emit.OpCodes;

namespace RenneVio.Tests;

/// <summary>The path, planting, ship, rune and crafting groups' rules behind the guard.</summary>
public class WorldGroupTests
{
    /// <summary>
    /// Gives the new object a parent so that paths such as ToHide/hull and level/modifier resolve
    /// through transform.Find.
    /// </summary>
    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }

    /// <summary>The ship construction prefab as the audited ship mod build registers it.</summary>
    private static GameObject ShipConstruction()
    {
        GameObject prefab = new GameObject("ShipConstruction");
        prefab.AddComponent<Piece>();
        prefab.AddComponent<ZNetView>();
        // Four terrain modifiers that level and smooth sit under level; a successful Repair
        // removes the whole level child.
        GameObject level = Child(prefab, "level");
        for (int i = 0; i < 4; i++)
        {
            TerrainModifier modifier = Child(level, "modifier").AddComponent<TerrainModifier>();
            modifier.m_level = modifier.m_smooth = true;
        }
        GameObject hollow = Child(prefab, "ToHide"), hull = Child(hollow, "hull");
        // The hull collider starts without a mesh. Repair is expected to give it the MeshFilter's
        // mesh, while a refused prefab must still show null.
        hull.AddComponent<MeshCollider>();
        hull.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        GameObject volume = Child(hollow, "GameObject");
        volume.AddComponent<BoxCollider>();
        // The box volume starts inactive; one refusal case activates it so that the prefab no
        // longer matches.
        volume.SetActive(false);
        // Six poles, each with mesh bounds centred at (0, 1.5, 0) and sized (0.2, 3, 0.2); Repair
        // is expected to give each pole a box collider with those numbers.
        for (int i = 1; i <= 6; i++)
            Child(hollow, "wood_pole (" + i + ")").AddComponent<MeshFilter>().sharedMesh =
                new Mesh { bounds = new Bounds(new Vector3(0f, 1.5f, 0f), new Vector3(0.2f, 3f, 0.2f)) };
        return prefab;
    }

    [Fact]
    public void TheShipConstructionStopsReshapingTerrainAndItsHullAndPolesCollide()
    {
        GameObject prefab = ShipConstruction();
        OdinShipConstructionPatch.Repair(prefab);
        Assert.Null(prefab.transform.Find("level"));
        // GetComponentsInChildren(true) also counts inactive objects, so this checks that no
        // terrain modifier survives anywhere in the prefab, not just under level.
        Assert.Empty(prefab.GetComponentsInChildren<TerrainModifier>(true));
        Transform hollow = prefab.transform.Find("ToHide");
        Assert.Same(hollow.Find("hull").GetComponent<MeshFilter>().sharedMesh, hollow.Find("hull").GetComponent<MeshCollider>().sharedMesh);
        BoxCollider pole = hollow.Find("wood_pole (6)").GetComponent<BoxCollider>();
        // The last pole's new BoxCollider copies its centre and size from the pole mesh bounds
        // built in ShipConstruction.
        Assert.Equal((new Vector3(0f, 1.5f, 0f), new Vector3(0.2f, 3f, 0.2f)), (pole.center, pole.size));
    }

    /// <summary>
    /// Each case breaks one expected part: the sixth pole is destroyed, one terrain modifier is
    /// destroyed, or the hidden volume is activated.
    /// </summary>
    [Theory]
    [InlineData("ToHide/wood_pole (6)")]
    [InlineData("level/modifier")]
    [InlineData("ToHide/GameObject")]
    public void AChangedShipConstructionIsRefusedUntouched(string changed)
    {
        GameObject prefab = ShipConstruction();
        GameObject part = prefab.transform.Find(changed).gameObject;
        // Only the volume path ends in GameObject, so that case is activated rather than
        // destroyed.
        if (changed.EndsWith("GameObject")) part.SetActive(true);
        else UnityEngine.Object.Destroy(part);
        Assert.Throws<InvalidOperationException>(() => OdinShipConstructionPatch.Repair(prefab));
        // Refusal must happen before any change: level is still present and the hull collider
        // still has no mesh.
        Assert.NotNull(prefab.transform.Find("level"));
        Assert.Null(prefab.transform.Find("ToHide/hull").GetComponent<MeshCollider>().sharedMesh);
    }

    /// <summary>
    /// Builds a Piece whose requirements hold the given amounts in order; with no arguments it has
    /// an empty requirement array.
    /// </summary>
    private static Piece Recipe(params int[] amounts)
    {
        Piece piece = new GameObject().AddComponent<Piece>();
        piece.m_resources = amounts.Select(amount => new Piece.Requirement { m_amount = amount }).ToArray();
        return piece;
    }

    [Fact]
    public void GridPlantingScalesEveryFurtherIngredientAndRestoresThemAfterwards()
    {
        Type cost = typeof(PlantEasilyCostPatch);
        Piece piece = Recipe(1, 2, 3), single = Recipe(5);
        Private.Call(cost, "Begin");
        // Scaling is computed from the saved amounts, not the current ones, and the first
        // ingredient never changes. Count 3 gives a factor of 4 (2→8, 3→12); count 1 then gives
        // 2→4 and 3→6, not 8→16.
        Private.Call(cost, "Scale", piece, 0);
        Private.Call(cost, "Scale", piece, 3);
        Assert.Equal(new[] { 1, 8, 12 }, piece.m_resources.Select(r => r.m_amount));
        Private.Call(cost, "Scale", piece, 1);
        Assert.Equal(new[] { 1, 4, 6 }, piece.m_resources.Select(r => r.m_amount));
        // End puts back the amounts saved during the session.
        Private.Call(cost, "End");
        Assert.Equal(new[] { 1, 2, 3 }, piece.m_resources.Select(r => r.m_amount));

        // This session first scales a different piece; piece must still read 1, 2, 3 after End.
        Private.Call(cost, "Begin");
        Private.Call(cost, "Scale", single, 0);
        Private.Call(cost, "Scale", piece, 2);
        Private.Call(cost, "End");
        Assert.Equal(new[] { 1, 2, 3 }, piece.m_resources.Select(r => r.m_amount));
    }

    /// <summary>
    /// StripDust reaches pieces through a field and a getter it is handed, so these stand for the
    /// list element type and its Piece property.
    /// </summary>
    public class PieceDB
    {
        public Piece Piece { get; set; }
    }

    /// <summary>
    /// Static and shared between runs: each run of the dust test adds another entry.
    /// </summary>
    public static List<PieceDB> pieceRefs = new List<PieceDB>();

    [Fact]
    public void RebuiltPiecesLoseOnlyTheirPlacementDust()
    {
        Piece sapling = Recipe();
        // Only vfx_Place is expected to go; sfx_build and VFX_upper remain in their original
        // order.
        sapling.m_placeEffect.m_effectPrefabs = new[] { "vfx_Place", "sfx_build", "VFX_upper" }
            .Select(name => new EffectList.EffectData { m_prefab = new GameObject(name) }).ToArray();
        pieceRefs.Add(new PieceDB { Piece = sapling });
        Private.Set(typeof(PlantEverythingDustPatch), "pieces", typeof(WorldGroupTests).GetField(nameof(pieceRefs)));
        Private.Set(typeof(PlantEverythingDustPatch), "piece", typeof(PieceDB).GetMethod("get_Piece"));
        Private.Call(typeof(PlantEverythingDustPatch), "StripDust");
        Assert.Equal(new[] { "sfx_build", "VFX_upper" }, sapling.m_placeEffect.m_effectPrefabs.Select(effect => effect.m_prefab.name));
    }

    public class Ice : MonoBehaviour
    {
        /// <summary>
        /// Initialize reads this field through reflection. With (2, 4, 2), a thousandth of it is
        /// (0.002, 0.004, 0.002).
        /// </summary>
        public Vector3 maxScale = new Vector3(2f, 4f, 2f);
    }

    [Fact]
    public void IceStartsAtATenthOfAPercentOfItsFullSize()
    {
        Ice ice = new GameObject().AddComponent<Ice>();
        ice.transform.localScale = Vector3.zero;
        Private.Set(typeof(RuneIcePatch), "maxScale", typeof(Ice).GetField("maxScale"));
        Private.Call(typeof(RuneIcePatch), "Initialize", ice);
        // The 1e-7 tolerance absorbs float rounding from the multiplication.
        Assert.True(Vector3.Distance(new Vector3(0.002f, 0.004f, 0.002f), ice.transform.localScale) < 1e-7f);
    }

    [Fact]
    public void EachCharacterKeepsItsOwnEffectClock()
    {
        // With a one second interval, each character's elapsed time adds up separately. first: 0.6
        // (not due), then 1.2 (due). second: 0.6 (not due), then 1.1 (due).
        Private.Set(typeof(UsefulPathsPatch), "updateInterval", (Func<float>)(() => 1f));
        Character first = new GameObject().AddComponent<Character>(), second = new GameObject().AddComponent<Character>();
        bool NotDue(Character character, float dt) => (bool)Private.Call(typeof(UsefulPathsPatch), "NotDue", character, dt);
        Assert.True(NotDue(first, 0.6f));
        Assert.True(NotDue(second, 0.6f));
        Assert.False(NotDue(first, 0.6f));
        // Right after it fell due, first reports not due again on 0.6 more seconds.
        Assert.True(NotDue(first, 0.6f));
        Assert.False(NotDue(second, 0.5f));
    }

    [Fact]
    public void TheForgePrefixRunsOnlyWhenNoEarlierPrefixSkippedTheCraft()
    {
        int crafts = 0;
        // The counter makes the first real craft return false and every later one true, so the
        // result of Craft can be checked against the delegate's.
        Private.Set(typeof(ReforgedPotentialPatch), "craft", (Func<InventoryGui, Player, bool>)((_, _) => ++crafts > 1));
        bool Craft(bool runOriginal) => (bool)Private.Call(typeof(ReforgedPotentialPatch), "Craft", null, null, runOriginal);
        // With runOriginal false the delegate is not called at all and Craft returns false.
        Assert.False(Craft(false));
        Assert.Equal(0, crafts);
        Assert.False(Craft(true));
        Assert.True(Craft(true));
    }

    /// <summary>
    /// An empty patch target; both prefixes below are attached to it.
    /// </summary>
    private static void SetMass(float mass)
    {
    }

    private static void PathPrefix()
    {
    }

    private static void HaulingPrefix()
    {
    }

    [Fact]
    public void ThePathMassPrefixIsOrderedBeforeTheHaulingReduction()
    {
        using Host host = new Host();
        MethodInfo cart = AccessTools.Method(typeof(WorldGroupTests), nameof(SetMass));
        // The hauling prefix is hooked with Priority.First, yet after VerifyCart the path prefix
        // is expected to sort ahead of it.
        HarmonyMethod path = Guard.Hook(typeof(WorldGroupTests), nameof(PathPrefix)), hauling = Guard.Hook(typeof(WorldGroupTests), nameof(HaulingPrefix), Priority.First);
        // The two prefixes are applied under two separate Harmony ids, UsefulPathsPatch.Impact and
        // UsefulPathsPatch.Guid.
        new Harmony(UsefulPathsPatch.Impact).Patch(cart, prefix: hauling);
        new Harmony(UsefulPathsPatch.Guid).Patch(cart, prefix: path);
        Private.Set(typeof(UsefulPathsPatch), "cart", cart);
        Private.Set(typeof(UsefulPathsPatch), "vendorCart", path.method);
        Private.Set(typeof(UsefulPathsPatch), "hauling", hauling.method);
        // The test sets cartPending before each VerifyCart call.
        Private.Set(typeof(UsefulPathsPatch), "cartPending", true);
        UsefulPathsPatch.VerifyCart();
        Assert.StartsWith("UsefulPaths.Cart: APPLIED", Assert.Single(host.Of("UsefulPaths.Cart")));
        // GetSortedPatchMethods returns the order in which Harmony will actually run the prefixes.
        List<MethodInfo> order = PatchProcessor.GetSortedPatchMethods(cart, Harmony.GetPatchInfo(cart).Prefixes.ToArray());
        Assert.True(order.IndexOf(path.method) < order.IndexOf(hauling.method));

        // With the hauling prefix removed, VerifyCart must log NOT APPLIED and leave nothing
        // patched under the RenneVio.UsefulPaths.Cart id.
        new Harmony(UsefulPathsPatch.Impact).UnpatchSelf();
        Private.Set(typeof(UsefulPathsPatch), "cartPending", true);
        UsefulPathsPatch.VerifyCart();
        Assert.StartsWith("UsefulPaths.Cart: NOT APPLIED", host.Of("UsefulPaths.Cart").Last());
        Assert.False(Harmony.HasAnyPatches("RenneVio.UsefulPaths.Cart"));
    }

    public class RuneConfig
    {
        public string pieceName { get; set; }
    }

    /// <summary>
    /// The rune list the emitted body loads with Ldsfld; Rewrite finds it through
    /// pieceConfigsField.
    /// </summary>
    public static List<RuneConfig> runemagicPieceConfigs = new List<RuneConfig>();

    /// <summary>isUnlockable's audited body: a null check, then one name comparison per loaded rune.</summary>
    private static List<CodeInstruction> Unlockable(Label skip)
    {
        // The body is 19 instructions. Indices 0–5 return false for a null piece; the skip label
        // sits on index 6. Indices 14–16 read piece.gameObject.name inside the comparison.
        MethodInfo enumerator = typeof(List<RuneConfig>).GetMethod("GetEnumerator");
        return new List<CodeInstruction>
        {
            new CodeInstruction(Ldarg_0), new CodeInstruction(Ldnull), new CodeInstruction(Call, AccessTools.Method(typeof(UnityEngine.Object), "op_Equality")),
            new CodeInstruction(Brfalse_S, skip), new CodeInstruction(Ldc_I4_0), new CodeInstruction(Ret),
            new CodeInstruction(Ldsfld, typeof(WorldGroupTests).GetField(nameof(runemagicPieceConfigs))) { labels = { skip } },
            new CodeInstruction(Callvirt, enumerator), new CodeInstruction(Stloc_0),
            new CodeInstruction(Ldloca_S, (byte)0), new CodeInstruction(Call, enumerator.ReturnType.GetProperty("Current").GetGetMethod()), new CodeInstruction(Stloc_1),
            new CodeInstruction(Ldloc_1), new CodeInstruction(Callvirt, typeof(RuneConfig).GetMethod("get_pieceName")),
            new CodeInstruction(Ldarg_0), new CodeInstruction(Callvirt, AccessTools.PropertyGetter(typeof(Component), "gameObject")),
            new CodeInstruction(Callvirt, AccessTools.PropertyGetter(typeof(UnityEngine.Object), "name")),
            new CodeInstruction(Callvirt, AccessTools.Method(typeof(string), "Equals", new[] { typeof(string) })), new CodeInstruction(Ret),
        };
    }

    [Fact]
    public void TheUnlockCheckReadsThePieceNameOncePerCall()
    {
        Type requirement = typeof(RuneRequirementPatch);
        Private.Set(requirement, "configType", typeof(RuneConfig));
        Private.Set(requirement, "pieceConfigsField", typeof(WorldGroupTests).GetField(nameof(runemagicPieceConfigs)));
        Private.Set(requirement, "getEnumerator", typeof(List<RuneConfig>).GetMethod("GetEnumerator"));
        Private.Set(requirement, "pieceNameGetter", typeof(RuneConfig).GetMethod("get_pieceName"));
        DynamicMethod isUnlockable = new DynamicMethod("isUnlockable", typeof(bool), new[] { typeof(Piece) });
        ILGenerator generator = isUnlockable.GetILGenerator();
        // Only the locals of this method matter to Rewrite: an enumerator, a config and a bool.
        MethodInfo original = Locals(typeof(List<RuneConfig>.Enumerator), typeof(RuneConfig), typeof(bool));
        Label skip = generator.DefineLabel();

        // Rewrite adds four instructions after index 5 that store the piece name in a new local,
        // and moves the skip label onto the first of them. It replaces the three-instruction read
        // inside the comparison with one Ldloc, giving 21 instructions with get_name called once.
        List<CodeInstruction> rewritten = RuneRequirementPatch.Rewrite(Unlockable(skip), generator, original).ToList();
        Assert.Equal(new[] { Ldarg_0, Callvirt, Callvirt, Stloc }, rewritten.Skip(6).Take(4).Select(i => i.opcode));
        Assert.Contains(skip, rewritten[6].labels);
        Assert.Single(rewritten, i => i.operand is MethodInfo { Name: "get_name" });
        Assert.Equal(Ldloc, rewritten[rewritten.Count - 3].opcode);

        List<CodeInstruction> unguarded = Unlockable(skip);
        // With Brtrue_S the null guard no longer matches, and the instructions come back
        // unchanged.
        unguarded[3] = new CodeInstruction(Brtrue_S, skip);
        Assert.Equal(unguarded.Count, RuneRequirementPatch.Rewrite(unguarded, generator, original).Count());
        // An original whose locals lack the enumerator also gets its 19 instructions back
        // unchanged.
        Assert.Equal(19, RuneRequirementPatch.Rewrite(Unlockable(skip), generator, Locals(typeof(RuneConfig), typeof(bool))).Count());
    }

    /// <summary>A method whose body declares exactly these locals.</summary>
    private static MethodInfo Locals(params Type[] locals) => Emitted.Method(typeof(bool), locals, (il, _) =>
    {
        // The body only returns false; only its declared locals are used.
        il.Emit(Ldc_I4_0);
        il.Emit(Ret);
    });

    public class SpriteFade : MonoBehaviour
    {
        public SpriteRenderer sprite;
    }

    [Fact]
    public void EachSpriteMaterialCopyIsOwnedByItsObject()
    {
        FieldInfo sprite = typeof(SpriteFade).GetField("sprite");
        Private.Set(typeof(RuneSpritePatch), "sprite", sprite);
        // Builds owner, Ldfld sprite, get_material, Pop. Only an owner loaded with Ldarg_0 counts
        // as the component itself.
        List<CodeInstruction> Read(OpCode owner) => new List<CodeInstruction>
        {
            new CodeInstruction(owner), new CodeInstruction(Ldfld, sprite), new CodeInstruction(Callvirt, AccessTools.PropertyGetter(typeof(Renderer), "material")), new CodeInstruction(Pop),
        };
        List<CodeInstruction> rewritten = RuneSpritePatch.Rewrite(Read(Ldarg_0)).ToList();
        // get_material is replaced by Ldarg_0 plus a call to Instance, so the renderer and its
        // owning component are passed together.
        Assert.Equal(new[] { Ldarg_0, Ldfld, Ldarg_0, Call, Pop }, rewritten.Select(i => i.opcode));
        Assert.Null(Private.Get(typeof(RuneSpritePatch), "failure"));
        // With Ldarg_1 the four instructions come back unchanged and failure is set.
        Assert.Equal(4, RuneSpritePatch.Rewrite(Read(Ldarg_1)).Count());
        Assert.NotNull(Private.Get(typeof(RuneSpritePatch), "failure"));

        SpriteFade fade = new GameObject().AddComponent<SpriteFade>();
        fade.sprite = fade.gameObject.AddComponent<SpriteRenderer>();
        Material shared = new Material((Material)null);
        fade.sprite.sharedMaterial = shared;
        Material copy = (Material)Private.Call(typeof(RuneSpritePatch), "Instance", fade.sprite, fade);
        Assert.NotSame(shared, copy);
        // A second Instance call for the same renderer and owner returns the cached copy and adds
        // no second RuneSpriteMaterial.
        Assert.Same(copy, Private.Call(typeof(RuneSpritePatch), "Instance", fade.sprite, fade));
        RuneSpriteMaterial owner = Assert.Single(fade.GetComponents<RuneSpriteMaterial>());
        Assert.Same(copy, Private.Get(owner, "material"));
        Private.CallOn(owner, "OnDestroy");
        // Unity's == reports a destroyed object as null, so this shows OnDestroy destroyed the
        // copy.
        Assert.True(copy == null);
    }

    [Fact]
    public void RelocalizingSearchesOnlyActiveLabels()
    {
        MethodInfo gameObject = AccessTools.PropertyGetter(typeof(Component), "gameObject"), active = AccessTools.PropertyGetter(typeof(GameObject), "activeInHierarchy");
        MethodInfo search = AccessTools.Method(typeof(GameObject), "GetComponentsInChildren", new[] { typeof(bool) });
        // Each label type gives nine instructions. The includeInactive flag sits at index 2 of
        // each block, followed by an activeInHierarchy read. A final Ret makes 19 for two types.
        List<CodeInstruction> Body(params Type[] labels) => labels.SelectMany(label => new[]
        {
            new CodeInstruction(Ldarg_1), new CodeInstruction(Callvirt, gameObject), new CodeInstruction(Ldc_I4_1),
            new CodeInstruction(Callvirt, search.MakeGenericMethod(label)), new CodeInstruction(Pop),
            new CodeInstruction(Ldarg_1), new CodeInstruction(Callvirt, gameObject), new CodeInstruction(Callvirt, active), new CodeInstruction(Pop),
        }).Append(new CodeInstruction(Ret)).ToList();
        List<CodeInstruction> rewritten = VisibleLocalizationPatch.Rewrite(Body(typeof(Text), typeof(TMP_Text))).ToList();
        // For a Text block followed by a TMP_Text block, both includeInactive flags become false.
        Assert.Equal(new[] { Ldc_I4_0, Ldc_I4_0 }, new[] { rewritten[2].opcode, rewritten[11].opcode });
        // A body that searches Text twice keeps every flag true: indices 2 and 11 are the only
        // ones where i % 9 is 2, since Ret sits at 18.
        Assert.All(VisibleLocalizationPatch.Rewrite(Body(typeof(Text), typeof(Text))).Where((_, i) => i % 9 == 2), i => Assert.Equal(Ldc_I4_1, i.opcode));
    }
}
