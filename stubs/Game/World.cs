// Stand-in for the game's classes ItemStand, OfferingBowl, Pickable, Plant, Fish and FishingFloat,
// written for Saga: things in the world a player uses or meets.
using UnityEngine;

/// <summary>A stand holding an item; a guardian stone's gives its guardian power.</summary>
public class ItemStand : MonoBehaviour
{
    public string m_name = "";
    public StatusEffect m_guardianPower;
    /// <summary>The name of the item on the stand, empty when none is.</summary>
    public string m_attachedItem = "";

    public bool HaveAttachment() => !string.IsNullOrEmpty(m_attachedItem);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_guardianPower == null || !HaveAttachment() || !(user is Player player)) return false;
        player.SetGuardianPower(m_guardianPower.name);
        player.Message(MessageHud.MessageType.Center, "$msg_newpower " + m_guardianPower.m_name);
        return true;
    }

    public string GetHoverText() => m_guardianPower != null ? m_name + "\n" + m_guardianPower.m_name : m_name;
}

/// <summary>An altar that calls its boss for an offering of items.</summary>
public class OfferingBowl : MonoBehaviour
{
    public string m_name = "";
    public GameObject m_bossPrefab;
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_bossPrefab == null || m_bossItem == null) return false;
        string item = m_bossItem.m_itemData.m_shared.m_name;
        if (user.GetInventory().CountItems(item) < m_bossItems)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_incompleteoffering");
            return false;
        }
        user.GetInventory().RemoveItem(item, m_bossItems);
        Instantiate(m_bossPrefab, transform.position + transform.forward * 5f, Quaternion.identity);
        return true;
    }

    public string GetHoverText() => m_name;
}

/// <summary>A plant or object that gives its item once when picked.</summary>
public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public ZNetView m_nview;
    public int m_enabled = 1;
    public bool m_picked;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked, m_picked);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || m_enabled == 0 || m_itemPrefab == null || m_nview == null || !m_nview.IsValid()) return false;
        SetPicked(true);
        ItemDrop item = m_itemPrefab.GetComponent<ItemDrop>();
        int quality = item != null ? item.m_itemData.m_quality : 1;
        if (character.GetInventory().AddItem(m_itemPrefab.name, m_amount, quality, 0, 0L, "") == null && item != null)
            ItemDrop.DropItem(item.m_itemData, m_amount, transform.position + Vector3.up, Quaternion.identity);
        return true;
    }

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
    }
}

/// <summary>A sapling or seed that grows into one of its grown prefabs.</summary>
public class Plant : MonoBehaviour
{
    /// <summary>Whether it grows only on cultivated ground (a crop).</summary>
    public bool m_needCultivatedGround;
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

/// <summary>A fish in the water.</summary>
public class Fish : MonoBehaviour
{
}

/// <summary>A fishing line's float: while its owner reels, each step trains Fishing.</summary>
public class FishingFloat : MonoBehaviour
{
    public ZNetView m_nview;
    public Character m_owner;
    public Fish m_catch;
    /// <summary>Whether the owner is reeling the line in.</summary>
    public bool m_reeling;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public Character GetOwner() => m_owner;
    public Fish GetCatch() => m_catch;

    /// <summary>One physics step of the line: reeling trains the owner's Fishing by the step's time.</summary>
    public void FixedUpdate()
    {
        if (!m_reeling || m_nview == null || !m_nview.IsValid()) return;
        if (m_owner is Player player) player.RaiseSkill(Skills.SkillType.Fishing, Time.fixedDeltaTime);
    }
}
