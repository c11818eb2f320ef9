// Stand-in for the game's classes (global namespace): only the members RenneVio reaches, declared as
// its lookups need them (private members stay private, names and signatures as the hooks bind them).
// Bodies stay plain; what RenneVio computes through them (ZDO values, inventories, packages) works.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public bool IsOwner() => GetComponent<ZNetView>()?.GetZDO()?.IsOwner() ?? true;
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport) => true;
    protected virtual void CustomFixedUpdate(float dt) { }
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_inventory.GetAllItems().Find(item => item.m_equipped && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo);
    public ItemDrop.ItemData GetAmmoItem() => m_inventory.GetAllItems().Find(item => item.m_equipped && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public readonly Dictionary<Skills.SkillType, float> skills = new Dictionary<Skills.SkillType, float>();

    public float GetSkillFactor(Skills.SkillType skill) => skills.TryGetValue(skill, out float factor) ? factor : 0f;

    private bool TakeInput() => true;
}

public class ZDO
{
    private readonly Dictionary<int, Vector3> vectors = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, byte[]> arrays = new Dictionary<int, byte[]>();
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;

    public long Owner { get; set; }
    public uint DataRevision { get; set; }

    public bool IsOwner() => Owner != 0 && Owner == ZDOMan.GetSessionID();
    public bool HasOwner() => Owner != 0;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) => position = value;
    public Quaternion GetRotation() => rotation;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => vectors.TryGetValue(hash, out Vector3 value) ? value : defaultValue;
    public void Set(int hash, Vector3 value) => vectors[hash] = value;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => arrays.TryGetValue(hash, out byte[] value) ? value : defaultValue;
    public void Set(int hash, byte[] value) => arrays[hash] = value;
    public int GetPrefab() => Prefab;
    public int Prefab { get; set; }
}

public class ZDOMan
{
    public ZDOMan(int width) { }

    public static long SessionID { get; set; } = 1;
    public static long GetSessionID() => SessionID;
}

public static class ZDOVars
{
    public static readonly int s_velHash = "vel".GetHashCode();
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    public ZDO GetZDO() => m_zdo;
    public void SetZDO(ZDO zdo) => m_zdo = zdo;
    public bool IsValid() => m_zdo != null;
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.Owner = ZDOMan.GetSessionID(); }
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public bool m_syncBodyVelocity;
    public bool m_characterParentSync;
    private ZNetView m_nview;
    private Rigidbody m_body;
    private bool m_isKinematicBody;
    private float m_targetPosTimer;

    private void ClientSync(float dt) { }
    private void OnDisable() { }
}

public class Fireplace : MonoBehaviour
{
    private ZNetView m_nview;
}

public class Recipe : Object
{
}

public class InventoryGui : MonoBehaviour
{
    public float m_upgraderDuration;
    public float m_upgraderDurationPerLevel;

    private void UpdateRecipe(Player player, float dt) { }
    private void DoCrafting(Player player) { }
}

public class ButtonSfx : MonoBehaviour
{
}

namespace Splatform
{
    /// <summary>The game's platform layer; RenneVio only imports its namespace.</summary>
    public enum Platform { Unknown }
}
