// Stand-in for the game's classes ItemDrop (with ItemData and SharedData), Inventory, ObjectDB and
// Recipe, written for Saga: items, what a character carries and the database of prefabs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Models items and what a character carries: ItemDrop wraps an ItemData whose SharedData stays
/// shared between clones, while stack, quality, durability and custom data belong to each copy.
/// Inventory counts its room as cells times stack size, tops up matching stacks before adding new
/// ones, and removes items directly or by name; ObjectDB finds item prefabs and status effects by
/// the stable hash of their names.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            TwoHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Legs,
            Shoulder,
            Utility,
            Ammo,
            Tool,
            Torch,
            Trophy,
            Misc,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack;
            /// <summary>The ammunition a weapon shoots, or the kind an ammunition item is.</summary>
            public string m_ammoType = "";
            public float m_blockPower = 10f;
            public float m_timedBlockBonus = 1.5f;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var clone = (ItemData)MemberwiseClone();
            clone.m_customData = new Dictionary<string, string>(m_customData);
            return clone;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Utility:
                case ItemType.Tool:
                case ItemType.Torch:
                    return true;
                default:
                    return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability() => GetMaxDurability(m_quality);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetWeight() => m_shared.m_weight * m_stack;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
        public float GetBlockPower() => m_shared.m_blockPower;

        public Sprite GetIcon() =>
            m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        /// <summary>The item's tooltip text, with its <c>$</c> tokens for the UI to localize.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float skillLevel, int stackOverride, bool appending)
        {
            // skillLevel and appending are never read, and only description, crafter, quality,
            // durability and weight are written, while the game's tooltip also lists an item's
            // damages, armor and block values.
            var text = new StringBuilder(item.m_shared.m_description);
            text.Append('\n');
            if (!string.IsNullOrEmpty(item.m_crafterName)) text.Append("\n$item_crafter: <color=orange>").Append(item.m_crafterName).Append("</color>");
            if (item.m_shared.m_maxQuality > 1) text.Append("\n$item_quality: <color=orange>").Append(qualityLevel).Append("</color>");
            if (item.m_shared.m_useDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                float current = crafting ? max : item.m_durability;
                text.Append("\n$item_durability: <color=orange>").Append(Mathf.CeilToInt(current)).Append('/').Append(Mathf.CeilToInt(max)).Append("</color>");
            }
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            text.Append("\n$item_weight: <color=orange>").Append((item.m_shared.m_weight * stack).ToString("0.0", CultureInfo.InvariantCulture)).Append("</color>");
            return text.ToString();
        }
    }

    /// <summary>Every dropped item lying in the world.</summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    private void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>Drops a copy of the item (that many of it) into the world at the point.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = item.m_dropPrefab != null ? Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            drop = new GameObject(item.m_shared.m_name).AddComponent<ItemDrop>();
            drop.transform.position = position;
            drop.transform.rotation = rotation;
        }
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public class Inventory
{
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        // The name and background sprite are dropped here, whereas the game's Inventory keeps
        // both.
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        return weight;
    }

    /// <summary>
    /// Adds the item, topping up stacks of the same item and quality first; false, with nothing
    /// changed, when it does not fit.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        // Room is free cells times the stack size, with no grid positions, whereas the game's
        // Inventory places each item at a cell of its width-by-height grid.
        int room = (m_width * m_height - m_inventory.Count) * max;
        var stacks = m_inventory.FindAll(other => other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality && other.m_stack < max);
        foreach (ItemDrop.ItemData other in stacks) room += max - other.m_stack;
        if (room < item.m_stack) return false;
        int remaining = item.m_stack;
        foreach (ItemDrop.ItemData other in stacks)
        {
            int take = Mathf.Min(remaining, max - other.m_stack);
            other.m_stack += take;
            remaining -= take;
        }
        if (remaining <= 0) return true;
        item.m_stack = Mathf.Min(remaining, max);
        m_inventory.Add(item);
        remaining -= item.m_stack;
        while (remaining > 0)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Mathf.Min(remaining, max);
            m_inventory.Add(part);
            remaining -= part.m_stack;
        }
        return true;
    }

    /// <summary>Adds new items made from the named prefab; null when there is no such item or no room.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        // crafterID and pickedUp are not used, though the game's ItemData records the crafter's
        // id.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterName = crafterName;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item) ? item : null;
    }

    /// <summary>Takes that many of the item out; the item leaves once none is left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(item.m_stack, amount);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    /// <summary>
    /// Takes that many items of the name (and quality, any below 0) out, stack by stack. This world
    /// has no world levels, so every item matches on them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) return;
            if (item.m_shared.m_name != name || itemQuality >= 0 && item.m_quality != itemQuality) continue;
            int take = Mathf.Min(item.m_stack, amount);
            RemoveItem(item, take);
            amount -= take;
        }
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    /// <summary>The first ammunition of that kind.</summary>
    public ItemDrop.ItemData GetAmmoItem(string ammoName) =>
        m_inventory.Find(item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_ammoType == ammoName);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    /// <summary>Item prefabs, found by the hash of their name.</summary>
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    /// <summary>
    /// Each call scans the list and hashes every name, where the game's ObjectDB looks the hash up
    /// in a dictionary; both give the same item when names are unique.
    /// </summary>
    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item != null && item.name.GetStableHashCode() == hash);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(effect => effect != null && effect.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
