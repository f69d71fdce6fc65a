// Stand-in for the game's class Attack, written for Saga: one attack of a weapon, with its stamina
// and health cost and the ammunition it uses.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile,
    }

    public AttackType m_attackType = AttackType.Horizontal;
    public float m_attackStamina = 10f;
    /// <summary>Eitr an attack costs (magic).</summary>
    public float m_attackEitr;
    /// <summary>Health an attack costs (blood magic).</summary>
    public float m_attackHealth;
    /// <summary>Seconds a reload of this weapon takes.</summary>
    public float m_reloadTime = 1f;
    /// <summary>Seconds the attack lasts.</summary>
    public float m_duration = 0.5f;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Starts the attack when the attacker can pay its health, stamina, eitr and ammunition.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        float health = GetAttackHealth();
        if (health > 0f && character.GetHealth() <= health) return false;
        float stamina = GetAttackStamina();
        if (!character.HaveStamina(stamina)) return false;
        Player player = character as Player;
        if (m_attackEitr > 0f && (player == null || !player.HaveEitr(m_attackEitr))) return false;
        if (m_attackType == AttackType.Projectile && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType) && !UseAmmo(out _)) return false;
        character.UseStamina(stamina);
        if (m_attackEitr > 0f) player.UseEitr(m_attackEitr);
        if (health > 0f) character.SetHealth(character.GetHealth() - health);
        return true;
    }

    public float GetAttackStamina()
    {
        float stamina = m_attackStamina;
        m_character.GetSEMan().ModifyAttackStaminaUsage(m_attackStamina, ref stamina);
        return stamina;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackHealth() => m_attackHealth;

    /// <summary>Takes one piece of the weapon's ammunition from the attacker's inventory.</summary>
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        Inventory inventory = m_character.GetInventory();
        ammoItem = inventory.GetAmmoItem(m_weapon.m_shared.m_ammoType);
        return ammoItem != null && inventory.RemoveItem(ammoItem, 1);
    }
}
