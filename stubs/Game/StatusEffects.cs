// Stand-in for the game's classes SEMan, StatusEffect, SE_Stats, SE_Shield, SE_Burning and SE_Poison,
// written for Saga: a character's running status effects and what they change.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Runs a character's status effects: SEMan keeps one running copy per name hash, calls
/// UpdateStatusEffect on each every frame and removes those whose IsDone turns true, and it passes
/// every stat query through all effects in list order, each adding to or scaling the ref value.
/// SE_Stats changes stats from its fields, SE_Shield cuts incoming hits until its absorb total is
/// spent, and SE_Burning and SE_Poison hit their character once per interval.
/// </summary>
public class StatusEffect : ScriptableObject
{
    /// <summary>Switches an effect turns on.</summary>
    [Flags]
    public enum StatusAttribute
    {
        None = 0,
        ColdResistance = 1,
        DoubleImpactDamage = 2,
        SailingPower = 4,
        TamingBoost = 8,
    }

    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public bool m_hidden;
    public string m_startMessage = "";
    public string m_stopMessage = "";
    /// <summary>Seconds the effect lasts; 0 or less lasts until removed.</summary>
    public float m_ttl;
    /// <summary>Seconds before the effect can be started again (guardian powers).</summary>
    public float m_cooldown;
    public StatusAttribute m_attributes;
    public Character m_character;
    public ZDOID m_attacker = ZDOID.None;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();

    /// <summary>A copy that keeps the template's name, so it is found by the same hash.</summary>
    public StatusEffect Clone()
    {
        StatusEffect clone = Instantiate(this);
        clone.name = name;
        return clone;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
    }

    public virtual void Stop() { }
    public void ResetTime() => m_time = 0f;

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(m_ttl - m_time).ToString() : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed) { }
    public virtual void ModifyNoise(float baseNoise, ref float noise) { }
    public virtual void ModifyStealth(float baseStealth, ref float stealth) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }
    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifyDamageMods(List<HitData.DamageModPair> mods) { }
}

/// <summary>An effect that changes the character's numbers while it runs.</summary>
public class SE_Stats : StatusEffect
{
    /// <summary>
    /// Several fields, such as the jump, armor, wind and sneak ones, are read by no method in this
    /// class, whereas the game's SE_Stats applies them.
    /// </summary>
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_swimStaminaUseModifier;
    public float m_dodgeStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_blockStaminaUseFlatValue;
    public float m_sneakStaminaUseModifier;
    public float m_homeItemStaminaUseModifier;
    public float m_speedModifier;
    public float m_swimSpeedModifier;
    public Vector3 m_jumpModifier;
    public float m_maxMaxFallSpeed;
    public float m_windMovementModifier;
    public float m_windRunStaminaModifier;
    public float m_fallDamageModifier;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_addArmor;
    public float m_armorMultiplier = 1f;
    public float m_addMaxCarryWeight;
    public float m_noiseModifier;
    public float m_stealthModifier;
    public float m_adrenalineModifier;
    public float m_staggerModifier;
    public float m_timedBlockBonus;
    public float m_healthPerTick;
    public float m_tickInterval = 10f;
    public float m_healthPerTickMinHealthPercentage;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    private float m_tickTimer;

    /// <summary>Every tick interval, heals (or hurts) by health per tick while health is above the minimum share.</summary>
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_healthPerTick == 0f || m_tickInterval <= 0f || m_character == null) return;
        m_tickTimer += dt;
        if (m_tickTimer < m_tickInterval) return;
        m_tickTimer = 0f;
        if (m_character.GetHealthPercentage() >= m_healthPerTickMinHealthPercentage)
            m_character.SetHealth(m_character.GetHealth() + m_healthPerTick);
    }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += m_addMaxCarryWeight;
    public override void ModifySpeed(float baseSpeed, ref float speed) => speed += baseSpeed * m_speedModifier;
    public override void ModifyNoise(float baseNoise, ref float noise) => noise += baseNoise * m_noiseModifier;
    public override void ModifyStealth(float baseStealth, ref float stealth) => stealth += baseStealth * m_stealthModifier;
    public override void ModifyFallDamage(float baseDamage, ref float damage) => damage = Mathf.Max(0f, damage + baseDamage * m_fallDamageModifier);
    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain) => drain += baseDrain * m_runStaminaDrainModifier;
    public override void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) => staminaUse += baseStaminaUse * m_jumpStaminaUseModifier;
    public override void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) => staminaUse += baseStaminaUse * m_dodgeStaminaUseModifier;
    public override void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) => staminaUse += baseStaminaUse * m_blockStaminaUseModifier + m_blockStaminaUseFlatValue;
    public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) => staminaUse += baseStaminaUse * m_attackStaminaUseModifier;
    public override void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) => staminaUse += baseStaminaUse * m_swimStaminaUseModifier;
    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;
    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
    public override void ModifyEitrRegen(ref float eitrRegen) => eitrRegen *= m_eitrRegenMultiplier;
    public override void ModifyDamageMods(List<HitData.DamageModPair> mods) => mods.AddRange(m_mods);
}

/// <summary>Absorbs damage until its total is used up.</summary>
public class SE_Shield : StatusEffect
{
    public float m_totalAbsorbDamage = 100f;
    /// <summary>The damage absorbed so far.</summary>
    public float m_damage;

    public override void OnDamaged(HitData hit, Character attacker)
    {
        float total = hit.GetTotalDamage();
        float absorbed = Mathf.Min(total, Mathf.Max(0f, m_totalAbsorbDamage - m_damage));
        if (absorbed <= 0f) return;
        m_damage += absorbed;
        hit.ApplyModifier(1f - absorbed / total);
    }

    public override bool IsDone() => base.IsDone() || m_damage >= m_totalAbsorbDamage;
}

/// <summary>An effect that hits its character every interval (burning, poison).</summary>
public abstract class DamageOverTimeEffect : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_damagePerHit = 1f;
    private float m_timer;

    /// <summary>Runs the effect's time; each full interval the character takes a hit of these damages.</summary>
    protected void Tick(float dt, HitData.HitType type, HitData.DamageTypes damage)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_character == null) return;
        m_timer -= m_damageInterval;
        var hit = new HitData { m_point = m_character.GetCenterPoint(), m_hitType = type, m_damage = damage };
        hit.m_attacker = m_attacker;
        m_character.Damage(hit);
    }
}

/// <summary>Deals fire damage every interval.</summary>
public class SE_Burning : DamageOverTimeEffect
{
    public override void UpdateStatusEffect(float dt) => Tick(dt, HitData.HitType.Burning, new HitData.DamageTypes { m_fire = m_damagePerHit });
}

/// <summary>Deals poison damage every interval.</summary>
public class SE_Poison : DamageOverTimeEffect
{
    public override void UpdateStatusEffect(float dt) => Tick(dt, HitData.HitType.Poisoned, new HitData.DamageTypes { m_poison = m_damagePerHit });
}

public class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public readonly Character m_character;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    /// <summary>
    /// Starts a copy of the effect; an effect with the same name already running is kept (its time
    /// restarted on request) and returned instead.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = 0)
    {
        // itemLevel, skillLevel and variant are not used, whereas the game passes the item and
        // skill levels on to the new effect.
        if (statusEffect == null) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        if (!string.IsNullOrEmpty(clone.m_startMessage)) m_character.Message(MessageHud.MessageType.TopLeft, clone.m_startMessage);
        return clone;
    }

    /// <summary>Starts the effect of that name from the object database.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect effect = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return effect == null ? null : AddStatusEffect(effect, resetTime, itemLevel, skillLevel, 0);
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (effect == null) return false;
        effect.Stop();
        m_statusEffects.Remove(effect);
        if (!quiet && !string.IsNullOrEmpty(effect.m_stopMessage)) m_character.Message(MessageHud.MessageType.TopLeft, effect.m_stopMessage);
        return true;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(effect => effect.NameHash() == nameHash);

    /// <summary>Runs every effect for this frame and ends those that are done.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) RemoveStatusEffect(effect.NameHash());
        }
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray()) effect.OnDamaged(hit, attacker);
    }

    public void ApplyDamageMods(HitData hit)
    {
        var mods = new List<HitData.DamageModPair>();
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyDamageMods(mods);
        hit.ApplyResistance(mods);
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level) { foreach (StatusEffect e in m_statusEffects) e.ModifySkillLevel(skill, ref level); }
    public void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { foreach (StatusEffect e in m_statusEffects) e.ModifyRaiseSkill(skill, ref value); }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (StatusEffect e in m_statusEffects) e.ModifyAttack(skill, ref hitData); }
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (StatusEffect e in m_statusEffects) e.ModifyMaxCarryWeight(baseLimit, ref limit); }
    public void ModifySpeed(float baseSpeed, ref float speed) { foreach (StatusEffect e in m_statusEffects) e.ModifySpeed(baseSpeed, ref speed); }
    public void ModifyNoise(float baseNoise, ref float noise) { foreach (StatusEffect e in m_statusEffects) e.ModifyNoise(baseNoise, ref noise); }
    public void ModifyStealth(float baseStealth, ref float stealth) { foreach (StatusEffect e in m_statusEffects) e.ModifyStealth(baseStealth, ref stealth); }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain) { foreach (StatusEffect e in m_statusEffects) e.ModifyRunStaminaDrain(baseDrain, ref drain); }
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (StatusEffect e in m_statusEffects) e.ModifyJumpStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (StatusEffect e in m_statusEffects) e.ModifyDodgeStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (StatusEffect e in m_statusEffects) e.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (StatusEffect e in m_statusEffects) e.ModifySwimStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (StatusEffect e in m_statusEffects) e.ModifyHealthRegen(ref regenMultiplier); }
    public void ModifyStaminaRegen(ref float staminaRegen) { foreach (StatusEffect e in m_statusEffects) e.ModifyStaminaRegen(ref staminaRegen); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyEitrRegen(ref float eitrMultiplier) { foreach (StatusEffect e in m_statusEffects) e.ModifyEitrRegen(ref eitrMultiplier); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyFallDamage(float baseDamage, ref float damage) { foreach (StatusEffect e in m_statusEffects) e.ModifyFallDamage(baseDamage, ref damage); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (StatusEffect e in m_statusEffects) e.ModifyBlockStaminaUsage(baseStaminaUse, ref staminaUse); }
}
