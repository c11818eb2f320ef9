// Stand-in for the game's terrain, building, skill and world classes (see Game.cs): fields and
// methods as RenneVio's lookups name them; bodies stay plain.
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public int m_width = 32;
    public float m_scale = 1f;
    private readonly Dictionary<int, float> heights = new Dictionary<int, float>();

    public bool IsPointInside(Vector3 point, float radius = 0f) =>
        System.Math.Abs(point.x - transform.position.x) <= m_width * m_scale / 2f + radius && System.Math.Abs(point.z - transform.position.z) <= m_width * m_scale / 2f + radius;

    public float GetHeight(int x, int z) => heights.TryGetValue(z * (m_width + 1) + x, out float height) ? height : 0f;
    public void SetHeight(int x, int z, float height) => heights[z * (m_width + 1) + x] = height;
    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;
    private void RebuildCollisionMesh() { }
}

public class TerrainComp : MonoBehaviour
{
    private Heightmap m_hmap;
    private ZNetView m_nview;
    private int m_width = 32;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedHeight;

    public bool IsOwner() => m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().IsOwner();
    private void ApplyToHeightmap(Texture2D clearedMask, List<float> heights, float[] levelOnly, float[] smoothOnly, Heightmap heightmap) { }
    private void LevelTerrain(Vector3 worldPos, float radius, bool square) { }
    private void RaiseTerrain(Vector3 worldPos, float radius, float delta, bool square, float power) { }
    private void SmoothTerrain(Vector3 worldPos, float radius, bool square, float power) { }
}

public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public bool m_level;
        public bool m_raise;
        public float m_raiseRadius;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius;
    }
}

public class TerrainModifier : MonoBehaviour
{
    public bool m_useTerrainCompiler;
    public bool m_playerModifiction;
    public bool m_level;
    public bool m_smooth;
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public float m_distance = 40f;

    private bool IsHeightmapReady() => true;
}

public class WearNTear : MonoBehaviour
{
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);

    private void CreateDestroyObjects() { }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long WorldUID { get; set; }
    public long GetWorldUID() => WorldUID;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public bool m_freeFly;
    public static bool InFreeFly() => instance != null && instance.m_freeFly;
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
    }
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();

    public class Requirement
    {
        public int m_amount = 1;
    }
}

public class Skills
{
    public enum SkillType { None }
}

public class WorldGenerator
{
}

public struct Vector2s
{
    public short x, y;
}

public class Vagon : MonoBehaviour
{
    private void SetMass(float mass) { }
}

public class Localization
{
    private void ReLocalizeVisible(Transform root) { }
}

public class ZSyncAnimation : MonoBehaviour
{
    public void SetBool(int hash, bool value) { }
}
