// Stand-in for the game's class Humanoid, written for Saga: a character with an inventory, items in
// its hands, attacks and blocking.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public Attack m_currentAttack;
    public VisEquipment m_visEquipment;
    public float m_blockStaminaDrain = 10f;
    public bool m_blocking;
    /// <summary>Seconds since the block was raised; a hit within the first 0.25 s is parried.</summary>
    public float m_blockTimer = -1f;
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    private float m_attackEnd;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>() ?? gameObject.AddComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;

    /// <summary>The weapon in hand: the right item, else a left item that is no shield, else the bare hands.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetCurrentBlocker() =>
        m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : GetCurrentWeapon();

    /// <summary>Puts the item in hand: a shield in the left, anything else equipable in the right.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable()) return false;
        string name = item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : "";
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            m_leftItem = item;
            m_visEquipment.SetLeftItem(name);
        }
        else m_rightItem = item;
        return true;
    }

    public override bool InAttack() => m_currentAttack != null && Time.time < m_attackEnd;

    /// <summary>Starts the weapon's attack (or its secondary one) when no attack is running.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack source = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (source == null) return false;
        Attack attack = source.Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        m_attackEnd = Time.time + attack.m_duration;
        return true;
    }

    public override bool IsBlocking() => m_blocking && !InAttack() && GetCurrentBlocker() != null;

    /// <summary>
    /// Takes the hit on the blocker: costs block stamina, lowers the damage by the block power
    /// (more on a parry) and staggers the attacker on a parry. False when stamina runs short.
    /// </summary>
    public override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = m_blockTimer >= 0f && m_blockTimer < 0.25f;
        float stamina = m_blockStaminaDrain;
        m_seman.ModifyBlockStaminaUsage(m_blockStaminaDrain, ref stamina);
        if (!HaveStamina(stamina)) return false;
        UseStamina(stamina);
        float power = blocker.GetBlockPower() * (parry ? blocker.m_shared.m_timedBlockBonus : 1f);
        float total = hit.GetTotalDamage();
        if (total > 0f) hit.ApplyModifier(Mathf.Max(0f, total - power) / total);
        if (parry && attacker != null) attacker.Stagger(-hit.m_dir);
        return true;
    }

    /// <summary>A hit that does damage makes the character stand up.</summary>
    protected override void OnDamaged(HitData hit)
    {
        if (hit.GetTotalDamage() > 0f) SetCrouch(false);
    }
}
