/*
 * Turns the defense skill level and tunable values into combat numbers: extra health, damage kept
 * after reductions, stamina factors, parry window, poise, regeneration, milestone unlocks and
 * experience per hit. DefenseValues carries the tunables, seeded from config defaults, and each
 * DefenseRules method combines them with SkillCurve scaling of the level. DefenseHit is the input
 * that Experience reads, and ExperienceClock is a separate cooldown gate. Most settings are
 * floored with Math.Max, so negative values add nothing.
 */
using System;
namespace ZalraRia.Saga.Skills;
public sealed class DefenseValues
{
    /// <summary>
    /// Fields ending in At100 feed SkillCurve with the level. ShieldWallReduction,
    /// WeaponBlockShare, DesperationHealth and HardenedPerStack are percentages that are divided by
    /// 100 where they are used.
    /// </summary>
    public float MaxHealthAt100,FoodHealthAt100,DamageReductionAt100,RegenerationAt100,PoiseAt100,ParryWindowAt100,BlockStaminaReductionAt100,DodgeStaminaReductionAt100;
public float ExperienceMultiplier,BlockExperience,ParryMultiplier,WeaponBlockShare,HitTakenExperience,HitSizeDamage,MinHitSize,MaxHitSize;
    public float FirstBlockBonus;
    public int RiposteLevel,ShieldWallLevel,HardenedLevel,LastStandLevel,HardenedMaxStacks;
    public float HardenedPerStack,ShieldWallReduction,DesperationHealth,DesperationMultiplier;

    /// <summary>
    /// Each call returns a new instance, so a caller can change its fields without affecting other
    /// callers.
    /// </summary>
    public static DefenseValues Defaults() => new DefenseValues {
        MaxHealthAt100=ZalraRia.Saga.Config.SagaSettings.Defense.MaxHealthAt100.Default,
        FoodHealthAt100=ZalraRia.Saga.Config.SagaSettings.Defense.FoodHealthAt100.Default,
        DamageReductionAt100=ZalraRia.Saga.Config.SagaSettings.Defense.DamageReductionAt100.Default,
        RegenerationAt100=ZalraRia.Saga.Config.SagaSettings.Defense.RegenerationAt100.Default,
        PoiseAt100=ZalraRia.Saga.Config.SagaSettings.Defense.PoiseAt100.Default, ParryWindowAt100=ZalraRia.Saga.Config.SagaSettings.Defense.ParryWindowAt100.Default,
         BlockStaminaReductionAt100=ZalraRia.Saga.Config.SagaSettings.Defense.BlockStaminaReductionAt100.Default,
         DodgeStaminaReductionAt100=ZalraRia.Saga.Config.SagaSettings.Defense.DodgeStaminaReductionAt100.Default,
         ExperienceMultiplier=ZalraRia.Saga.Config.SagaSettings.Defense.ExperienceMultiplier.Default, BlockExperience=ZalraRia.Saga.Config.SagaSettings.Defense.BlockExperience.Default, ParryMultiplier=ZalraRia.Saga.Config.SagaSettings.Defense.ParryMultiplier.Default, WeaponBlockShare=ZalraRia.Saga.Config.SagaSettings.Defense.WeaponBlockShare.Default, HitTakenExperience=ZalraRia.Saga.Config.SagaSettings.Defense.HitTakenExperience.Default, HitSizeDamage=ZalraRia.Saga.Config.SagaSettings.Defense.HitSizeDamage.Default, MinHitSize=ZalraRia.Saga.Config.SagaSettings.Defense.MinHitSize.Default, MaxHitSize=ZalraRia.Saga.Config.SagaSettings.Defense.MaxHitSize.Default, FirstBlockBonus=ZalraRia.Saga.Config.SagaSettings.Defense.FirstBlockBonus.Default,
         RiposteLevel=ZalraRia.Saga.Config.SagaSettings.Defense.RiposteLevel.Default,ShieldWallLevel=ZalraRia.Saga.Config.SagaSettings.Defense.ShieldWallLevel.Default,HardenedLevel=ZalraRia.Saga.Config.SagaSettings.Defense.HardenedLevel.Default,LastStandLevel=ZalraRia.Saga.Config.SagaSettings.Defense.LastStandLevel.Default,HardenedMaxStacks=ZalraRia.Saga.Config.SagaSettings.Defense.HardenedMaxStacks.Default, HardenedPerStack=ZalraRia.Saga.Config.SagaSettings.Defense.HardenedPerStack.Default,ShieldWallReduction=ZalraRia.Saga.Config.SagaSettings.Defense.ShieldWallReduction.Default, DesperationHealth=ZalraRia.Saga.Config.SagaSettings.Defense.DesperationHealth.Default, DesperationMultiplier=ZalraRia.Saga.Config.SagaSettings.Defense.DesperationMultiplier.Default
     };
}

/// <summary>
/// RawDamage sets the hit size through HitSize. Taken matters only for unblocked hits, where a
/// positive value earns HitTakenExperience.
/// </summary>
public readonly struct DefenseHit
{
    public DefenseHit(bool blocked, bool parried, bool withShield, bool firstOfKind, float taken, float rawDamage)
    {
        Blocked = blocked;
        Parried = parried;
        WithShield = withShield;
        FirstOfKind = firstOfKind;
        Taken = taken;
        RawDamage = rawDamage;
    }

    public bool Blocked { get; }
    public bool Parried { get; }
    public bool WithShield { get; }
    public bool FirstOfKind { get; }
    public float Taken { get; }
    public float RawDamage { get; }
}

public sealed class ExperienceClock
{
    /// <summary>
    /// Starting at negative infinity makes the first TryCredit after construction or Reset pass.
    /// </summary>
    private float last = float.NegativeInfinity;

    public bool TryCredit(float now, float cooldown)
    {
        // A negative cooldown counts as 0. With last at 10 and a cooldown of 2, now 11.9 is
        // refused, while now 12 is credited and becomes the new last.
        if (now - last < Math.Max(0f, cooldown)) return false;
        last = now;
        return true;
    }

    public void Reset() => last = float.NegativeInfinity;
}

public static class DefenseRules
{
    public const float GameParryWindow = 0.25f;
    /// <summary>
    /// Caps each reduction layer on its own, so any single layer keeps at least 10% of the damage.
    /// </summary>
    private const float MaxEach = 0.90f;

    public static float BonusHealth(DefenseValues v, float level) => Math.Max(0f, v.MaxHealthAt100) * SkillCurve.Factor(level);
    public static float FoodHealth(DefenseValues v, float level, float foodHealth) => Math.Max(0f, foodHealth) * SkillCurve.Share(v.FoodHealthAt100, level);

    public static float Toughness(DefenseValues v, float level, bool desperate)
    {
        float fraction = SkillCurve.Share(v.DamageReductionAt100, level);
        // Desperation multiplies the share by at least 1; for example, 0.4 with multiplier 3 gives
        // 1.2, which the next line caps at 0.9.
        if (desperate) fraction *= Math.Max(1f, v.DesperationMultiplier);
        return Math.Min(MaxEach, fraction);
    }

    public static float Keep(DefenseValues v, float level, bool desperate, int hardenedStacks, bool sheltered)
    {
        float toughness = Toughness(v, level, desperate);
        float hardened = Math.Min(MaxEach, Math.Max(0, hardenedStacks) * Math.Max(0f, v.HardenedPerStack) / 100f);
        float wall = Math.Min(MaxEach, sheltered ? Math.Min(1f, Math.Max(0f, v.ShieldWallReduction / 100f)) : 0f);
        // The layers multiply rather than add. Toughness 0.5, two stacks at 10 each (0.2) and a
        // 30% wall keep 0.5 × 0.8 × 0.7 = 0.28 of the damage.
        return (1f - toughness) * (1f - hardened) * (1f - wall);
    }

    public static bool Desperate(DefenseValues v, float level, float health, float maxHealth)
    {
        float fraction = v.DesperationHealth / 100f;
        // Desperation is off when the threshold is non-positive, the multiplier is at most 1, or
        // the reduction share is zero at this level.
        if (fraction <= 0f || v.DesperationMultiplier <= 1f || SkillCurve.Share(v.DamageReductionAt100, level) <= 0f) return false;
        // Below the threshold, for example 15 of 100 health against 20%, the result is true; zero
        // health or zero max health gives false.
        return maxHealth > 0f && health > 0f && health / maxHealth < fraction;
    }

    public static float BlockStaminaFactor(DefenseValues v, float level)
    {
        // The share is capped at 1 so the factor never drops below 0; a share of 0.3 gives 0.7.
        return 1f - Math.Min(1f, SkillCurve.Share(v.BlockStaminaReductionAt100, level));
    }
    public static float DodgeStaminaFactor(DefenseValues v, float level)
    {
        return 1f - Math.Min(1f, SkillCurve.Share(v.DodgeStaminaReductionAt100, level));
    }

    public static float ParryWindow(DefenseValues v, float level) =>
        GameParryWindow + Math.Max(0f, v.ParryWindowAt100) * SkillCurve.Factor(level);

    public static float PoiseFactor(DefenseValues v, float level)
    {
        return 1f + SkillCurve.Share(v.PoiseAt100, level);
    }

    public static float RegenerationHeal(DefenseValues v, float level, float maxHealth, float regenMultiplier, bool outOfCombat)
    {
        // Heals only out of combat. For example, 200 max health, a share of 0.01 and multiplier
        // 1.5 heal 3.
        return outOfCombat ? Math.Max(0f, maxHealth) * SkillCurve.Share(v.RegenerationAt100, level) * Math.Max(0f, regenMultiplier) : 0f;
    }

    public static int MilestoneLevel(DefenseValues v, DefenseMilestone milestone)
    {
        switch (milestone)
        {
            case DefenseMilestone.Riposte: return v.RiposteLevel;
            case DefenseMilestone.ShieldWall: return v.ShieldWallLevel;
            case DefenseMilestone.Hardened: return v.HardenedLevel;
            case DefenseMilestone.LastStand: return v.LastStandLevel;
            // Throws ArgumentException for enum values outside the four listed.
            default: throw new ArgumentException("Unknown milestone.", nameof(milestone));
        }
    }

    public static bool Unlocked(DefenseValues v, DefenseMilestone milestone, float level) =>
        SkillCurve.Reached(level, MilestoneLevel(v, milestone));

    /// <summary>
    /// Adds one stack, up to HardenedMaxStacks taken as at least 1. With a max of 3, 0 becomes 1, 2
    /// becomes 3 and 3 stays 3; a negative current counts as 0.
    /// </summary>
    public static int NextHardenedStacks(DefenseValues v, int current) =>
        Math.Min(Math.Max(0, current) + 1, Math.Max(1, v.HardenedMaxStacks));

    public static float HitSize(DefenseValues v, float rawDamage)
    {
        // The divisor is at least 1, and high is raised to low if it is configured below it.
        float divisor = Math.Max(1f, v.HitSizeDamage), low = Math.Max(0f, v.MinHitSize), high = Math.Max(low, v.MaxHitSize);
        // Takes the square root of raw damage over the divisor and clamps it; with a divisor of
        // 25, a raw damage of 100 gives 2 before clamping.
        return Math.Min(high, Math.Max(low, (float)Math.Sqrt(Math.Max(0f, rawDamage) / divisor)));
    }

    public static float Experience(DefenseValues v, DefenseHit hit)
    {
        float value;
        // Blocks earn BlockExperience, scaled by ParryMultiplier on a parry and cut to the
        // WeaponBlockShare percentage without a shield. FirstBlockBonus applies only if some value
        // remains.
        if (hit.Blocked)
        {
            value = Math.Max(0f, v.BlockExperience);
            if (hit.Parried) value *= Math.Max(0f, v.ParryMultiplier);
            if (!hit.WithShield) value *= Math.Min(1f, Math.Max(0f, v.WeaponBlockShare / 100f));
            if (value > 0f && hit.FirstOfKind) value *= Math.Max(1f, v.FirstBlockBonus);
        }
        else value = hit.Taken > 0f ? Math.Max(0f, v.HitTakenExperience) : 0f;
        // Block and hit credit alike are scaled by hit size and the overall multiplier.
        return value * HitSize(v, hit.RawDamage) * Math.Max(0f, v.ExperienceMultiplier);
    }
}
