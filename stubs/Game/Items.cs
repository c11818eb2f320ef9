// Stand-in for the game's items, inventories and attacks (see Game.cs). Inventory keeps real
// stacks: adding merges into matching stacks up to the stack size and removing takes from them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophie, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public string m_ammoType = "";
            public int m_maxStackSize = 1;
            public Attack m_attack = new Attack();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public float m_durability = 100f;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public bool m_pickedUp;
        public GameObject m_dropPrefab;

        public bool m_cheated;
        public float m_lastAttackTime;
        public GameObject m_lastProjectile;

        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null) =>
        m_inventory.Where(i => (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable) && i.m_shared.m_ammoType == ammoName).OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).FirstOrDefault();

    /// <summary>Moves up to amount from the item's stack into the slot, as a new stack or onto a matching one.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck = false)
    {
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at == null)
        {
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
        }
        else if (at.m_shared.m_name == item.m_shared.m_name && at.m_stack + amount <= at.m_shared.m_maxStackSize) at.m_stack += amount;
        else return false;
        item.m_stack -= amount;
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp = false, bool removeOnPickup = false, bool addToGrid = true) => null;

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed();
        return removed;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack == 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void Changed() => Changed(true, true);
    public void Changed(bool a, bool b) { }
}

public class Attack
{
    public float m_attackEitr;

    /// <summary>The equipped ammo when the character carries it for the weapon's ammo type, else the first such ammo carried.</summary>
    private static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return null;
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        if (ammo != null && (!character.GetInventory().ContainsItem(ammo) || ammo.m_shared.m_ammoType != weapon.m_shared.m_ammoType)) ammo = null;
        return ammo ?? character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
    }

    /// <summary>The weapon's eitr cost, read into local 0 (local 1 is the unoptimized build's return value); a negative cost is charged as none.</summary>
    private float GetAttackEitr(Character character, ItemDrop.ItemData weapon)
    {
        float cost = weapon.m_shared.m_attack.m_attackEitr;
        return cost < 0f ? 0f : cost;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; set; }

    public GameObject GetItemPrefab(string name) => null;
}

public class Hud : MonoBehaviour
{
    private void UpdateCrosshair(Player player, float bowDrawPercentage) { }
}
