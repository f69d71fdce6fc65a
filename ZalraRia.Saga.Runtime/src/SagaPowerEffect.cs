/*
 * Status effect that turns a list of effect values into SE_Stats fields and into skill and damage
 * adjustments. Apply must be called first: it stores the list, sums the untargeted entries for
 * each effect into its field, and sets attribute flags, health tick settings and resistance pairs.
 * The overrides read the stored list each time they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Saga.Powers;
using UnityEngine;

namespace ZalraRia.Saga.Runtime;
using Skills = global::Skills;

public sealed partial class SagaPowerEffect : SE_Stats
{
    /// <summary>
    /// Starts empty, so every sum is 0 before Apply.
    /// </summary>
    private IReadOnlyList<EffectValue> values = System.Array.Empty<EffectValue>();
    public Boss Boss;

    public void Apply(IReadOnlyList<EffectValue> effects)
    {
        values = effects;
        m_runStaminaDrainModifier = Sum(PowerEffect.RunStaminaCost);
        m_jumpStaminaUseModifier = Sum(PowerEffect.JumpStaminaCost);
        m_swimStaminaUseModifier = Sum(PowerEffect.SwimStaminaCost);
        m_dodgeStaminaUseModifier = Sum(PowerEffect.DodgeStaminaCost);
        m_attackStaminaUseModifier = Sum(PowerEffect.AttackStaminaCost);
        m_blockStaminaUseModifier = Sum(PowerEffect.BlockStaminaCost);
        m_blockStaminaUseFlatValue = Sum(PowerEffect.BlockCost);
        m_sneakStaminaUseModifier = Sum(PowerEffect.SneakStaminaCost);
        m_homeItemStaminaUseModifier = Sum(PowerEffect.HomeItemCost);
        m_speedModifier = Sum(PowerEffect.MovementSpeed);
        m_swimSpeedModifier = Sum(PowerEffect.SwimSpeed);
        // The horizontal jump value fills both X and Z.
        m_jumpModifier = new Vector3(Sum(PowerEffect.JumpHorizontal), Sum(PowerEffect.JumpVertical), Sum(PowerEffect.JumpHorizontal));
        m_maxMaxFallSpeed = Sum(PowerEffect.FallSpeed);
        m_windMovementModifier = Sum(PowerEffect.WindMovement);
        m_windRunStaminaModifier = Sum(PowerEffect.WindRunStaminaCost);
        m_fallDamageModifier = Sum(PowerEffect.FallDamage);
        // Example: HealthRegen entries summing to -1.5 give 1 - 1.5 = -0.5, clamped to 0, so
        // regeneration stops instead of reversing; +0.25 gives 1.25.
        m_healthRegenMultiplier = Mathf.Max(0f, 1f + Sum(PowerEffect.HealthRegen));
        m_staminaRegenMultiplier = Mathf.Max(0f, 1f + Sum(PowerEffect.StaminaRegen));
        m_eitrRegenMultiplier = Mathf.Max(0f, 1f + Sum(PowerEffect.EitrRegen));
        m_addArmor = Sum(PowerEffect.Armor);
        m_armorMultiplier = Mathf.Max(0f, 1f + Sum(PowerEffect.ArmorMultiplier));
        m_addMaxCarryWeight = Sum(PowerEffect.CarryWeight);
        m_noiseModifier = Sum(PowerEffect.Noise);
        m_stealthModifier = -Sum(PowerEffect.Stealth);
        m_adrenalineModifier = Sum(PowerEffect.AdrenalineGain);
        m_staggerModifier = Sum(PowerEffect.StaggerTaken);
        m_timedBlockBonus = Sum(PowerEffect.TimedBlockBonus);
        // Reset first so a repeated Apply drops old flags; flag entries whose effect name matches
        // a StatusAttribute name are OR-ed in, and the rest are ignored.
        m_attributes = StatusEffect.StatusAttribute.None;
        foreach (var flag in values.Where(e => e.Flag))
            if (Enum.TryParse<StatusEffect.StatusAttribute>(flag.Effect.ToString(), out var attribute)) m_attributes |= attribute;
        m_healthPerTick = Sum(PowerEffect.HealthTick);
        // Interval and MinHealth come from HealthTick entries with those targets; the last one
        // wins, with defaults 10 and 0. Those targeted entries do not add to the per-tick health
        // above.
        m_tickInterval = values.Where(e => e.Effect == PowerEffect.HealthTick && e.Target == "Interval").Select(e => e.Number).DefaultIfEmpty(10f).Last();
        m_healthPerTickMinHealthPercentage = values.Where(e => e.Effect == PowerEffect.HealthTick && e.Target == "MinHealth").Select(e => e.Number).DefaultIfEmpty(0f).Last();
        // Cleared so a repeated Apply does not stack pairs; entries whose modifier name has no
        // matching DamageModifier are skipped.
        m_mods.Clear();
        foreach (var mod in values.Where(e => e.Effect == PowerEffect.Resistance))
            foreach (var type in DamageTypes(mod.Target))
                if (Enum.TryParse<HitData.DamageModifier>(mod.Modifier.ToString(), out var modifier)) m_mods.Add(new HitData.DamageModPair { m_type = type, m_modifier = modifier });
    }

    /// <summary>
    /// Counts only entries with an empty Target; targeted entries feed the skill, damage, tick and
    /// resistance lookups.
    /// </summary>
    private float Sum(PowerEffect effect) => values.Where(e => e.Effect == effect && e.Target.Length == 0).Sum(e => e.Number);
    /// <summary>
    /// Example: entries "All" 5 and "Swords" 3 give 8 for Swords and 5 for any other skill.
    /// </summary>
    private float Skill(PowerEffect effect, Skills.SkillType skill) => values.Where(e => e.Effect == effect && (e.Target == "All" || e.Target == skill.ToString())).Sum(e => e.Number);

    public override void ModifySkillLevel(Skills.SkillType skill, ref float level) => level += Skill(PowerEffect.SkillLevel, skill);
    public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value) => value *= Mathf.Max(0, 1f + Skill(PowerEffect.SkillGain, skill));

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        var bonuses = values.Where(e => e.Effect == PowerEffect.DamageDealt).ToArray();
        foreach (var type in DamageTypes("All").Concat(new[] { HitData.DamageType.Damage }))
        {
            // The generic Damage field also takes "Pure" and "All" bonuses; for example, "Pure"
            // 0.3 multiplies it by 1.3. Each factor is clamped at 0.
            var bonus = bonuses.Where(e => DamageTypes(e.Target).Contains(type) || type == HitData.DamageType.Damage && (e.Target == "Pure" || e.Target == "All")).Sum(e => e.Number);
            Scale(ref hitData.m_damage, type, Mathf.Max(0, 1f + bonus));
        }

        // After the per-type scaling, the whole hit is multiplied by the skill's AttackDamage
        // factor.
        hitData.m_damage.Modify(Mathf.Max(0, 1f + Skill(PowerEffect.AttackDamage, skill)));
    }

    private static void Scale(ref HitData.DamageTypes damage, HitData.DamageType type, float factor)
    {
        // Types without a case here leave the damage unchanged.
        switch (type)
        {
            case HitData.DamageType.Blunt: damage.m_blunt *= factor; break;
            case HitData.DamageType.Slash: damage.m_slash *= factor; break;
            case HitData.DamageType.Pierce: damage.m_pierce *= factor; break;
            case HitData.DamageType.Chop: damage.m_chop *= factor; break;
            case HitData.DamageType.Pickaxe: damage.m_pickaxe *= factor; break;
            case HitData.DamageType.Fire: damage.m_fire *= factor; break;
            case HitData.DamageType.Frost: damage.m_frost *= factor; break;
            case HitData.DamageType.Lightning: damage.m_lightning *= factor; break;
            case HitData.DamageType.Poison: damage.m_poison *= factor; break;
            case HitData.DamageType.Spirit: damage.m_spirit *= factor; break;
            case HitData.DamageType.Damage: damage.m_damage *= factor; break;
        }
    }
}
