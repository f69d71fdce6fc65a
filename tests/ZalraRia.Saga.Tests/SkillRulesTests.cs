/*
 * Checks skill progression rules: recovering best levels (including a one-time import from a
 * legacy key), the catch-up rate, death penalties and per-skill loss overrides, defense reductions
 * and milestones, and the experience given for gathering. Each fact builds its values locally and
 * calls static rules or small stateful helpers.
 */
using System;
using System.Collections.Generic;
using Xunit;
using ZalraRia.Saga.Progression;
using ZalraRia.Saga.Skills;

namespace ZalraRia.Saga.Tests;

public class SkillRulesTests
{
    [Fact]
    public void RecoveryImportsTheLegacyKeyOnceAndKeepsTheBest()
    {
        // Skill 1 keeps the higher 20, and live skill 3 at 37.9 is stored floored as 37. Aliases
        // 500 and 501 fold into skill 7 at their best, 45, while the entries "999:90" and "x:1"
        // are dropped.
        var data = new Dictionary<string, string> { [SkillRecovery.Key] = "1:20", ["grindstone_best_levels"] = "1:10,500:40,501:45,999:90,x:1" };
        var aliases = new Dictionary<int, int> { [500] = 7, [501] = 7 };
        var recovery = SkillRecovery.Load(data, new[] { new KeyValuePair<int, float>(3, 37.9f) }, aliases);
        Assert.Equal("1:20,3:37,7:45", data[SkillRecovery.Key]);
        // The import marker is set to "1", so when the legacy key changes afterwards it is not
        // read again and Best(8) stays 0.
        Assert.Equal("1", data[SkillRecovery.ImportKey]);
        data["grindstone_best_levels"] = "8:60";
        Assert.Equal(0, SkillRecovery.Load(data, new KeyValuePair<int, float>[0], null).Best(8));
        // Five thousand empty entries make Merge throw a FormatException.
        Assert.Throws<FormatException>(() => recovery.Merge(string.Join(",", new string[5000])));
    }

    [Fact]
    public void CatchUpOutranksTheWeaponSwitch()
    {
        var recovery = new SkillRecovery();
        recovery.Note(1, 50);
        // A recorded best of 50 above level 30 gives rate 2. After Forget the same call drops to
        // 1.5, so the 2 depends on the recorded best.
        Assert.Equal(2f, recovery.Rate(1, 30, 60, true, true));
        Assert.Equal(1.5f, recovery.Rate(1, 30, 60, false, true));
        Assert.Equal(1f, recovery.Rate(6, 30, 60, false, true));
        recovery.Forget(1);
        Assert.Equal(1.5f, recovery.Rate(1, 30, 60, true, true));
    }

    [Fact]
    public void DeathLossesAndOverrides()
    {
        var plan = DeathPenalty.Plan(150, false);
        // A loss of 150% would go past zero, so the level stops at 0, and the second value 7 is
        // kept.
        Assert.Equal((0f, 7f), DeathPenalty.Apply(40, 7, plan, 1));
        // A world rate of 2 still stops the level at 0.
        Assert.Equal((0f, 7f), DeathPenalty.Apply(40, 7, plan, 2));
        Assert.True(DeathPenalty.Plan(0, false).Skip);
        // A loss of 10% of 40 leaves 36, and with the second flag set the second value becomes 0.
        Assert.Equal((36f, 0f), DeathPenalty.Apply(40, 7, DeathPenalty.Plan(10, true), 1));
        // Keys match without regard to case and the later one wins ("run=20"). The separators ';',
        // newline and ',' and a ':' after the key are all accepted, a '%' is removed, and an empty
        // key or a NaN value is dropped.
        Assert.Equal("run=20, Wood_Cutting=12.5", SkillLossOverrides.Normalize("Run=10; run=20\nWood_Cutting: 12.5%, =3, Swim=NaN"));
        var overrides = SkillLossOverrides.Parse("woodcutting=0");
        // "woodcutting" matches "Wood Cutting", so spaces and case are ignored when names match,
        // and the blank name is skipped.
        Assert.Equal(0f, SkillLossOverrides.LossPercent(overrides, new[] { " ", "Wood Cutting" }, 5));
        // A loss of 300 is capped at 100 percent.
        Assert.Equal(100f, SkillLossOverrides.LossPercent(overrides, new[] { "Run" }, 300));
        // 10% doubled is 20% of 50, which is 10, so the level after death is 40.
        Assert.Equal(40f, SkillLossOverrides.LevelAfterDeath(50, 10, 2));
    }

    [Fact]
    public void DefenseReductionsMultiplyAndMilestonesGate()
    {
        var v = DefenseValues.Defaults();
        v.DamageReductionAt100 = 50; v.HardenedPerStack = 20; v.ShieldWallReduction = 30;
        // The reductions multiply rather than add: (1 - 0.5) × (1 - 0.2) × (1 - 0.3) = 0.28.
        Assert.Equal(0.28f, DefenseRules.Keep(v, 100, false, 1, true), 4);
        v.DesperationHealth = 25; v.DesperationMultiplier = 3;
        // Health 10 of 100 is under the 25% threshold, so the player is desperate; 0 health does
        // not count.
        Assert.True(DefenseRules.Desperate(v, 100, 10, 100));
        Assert.False(DefenseRules.Desperate(v, 100, 0, 100));
        Assert.Equal(0.9f, DefenseRules.Toughness(v, 100, true));
        // A NaN level never unlocks a milestone, and a milestone level of 101 stays locked even at
        // 1000.
        Assert.False(DefenseRules.Unlocked(v, DefenseMilestone.Riposte, float.NaN));
        v.RiposteLevel = 101;
        Assert.False(DefenseRules.Unlocked(v, DefenseMilestone.Riposte, 1000));
        Assert.Throws<ArgumentException>(() => DefenseRules.MilestoneLevel(v, (DefenseMilestone)9));
        Assert.Equal(1, DefenseRules.NextHardenedStacks(new DefenseValues(), 5));
    }

    [Fact]
    public void DefenseExperienceScalesByHitSize()
    {
        var v = DefenseValues.Defaults();
        // Block 1 x parry 2 x weapon share 0.5 x first block 3, at size sqrt(40/10) = 2.
        Assert.Equal(6f, DefenseRules.Experience(v, new DefenseHit(true, true, false, true, 0, 40)));
        Assert.Equal(0f, DefenseRules.Experience(v, new DefenseHit(false, false, false, false, 0, 40)));
        Assert.Equal(0.5f * 4f, DefenseRules.Experience(v, new DefenseHit(false, false, false, false, 5, 100000)));
        var clock = new ExperienceClock();
        // The credit at time 0 starts the interval, 0.4 falls inside the 0.5 gap and is refused,
        // and exactly 0.5 is accepted.
        Assert.True(clock.TryCredit(0, 0.5f));
        Assert.False(clock.TryCredit(0.4f, 0.5f));
        Assert.True(clock.TryCredit(0.5f, 0.5f));
    }

    [Fact]
    public void GatheringScalesByBiomeAndPlanting()
    {
        var mine = new MineValues { BiomeStep = 10, OreBonus = 50, Multiplier = 1 };
        Assert.Equal(2.1f, MineExperience.Scale(mine, Biome.Plains, true, true), 4);
        Assert.Equal(1f, MineExperience.Scale(mine, Biome.Meadows, false, true));
        // With the last flag false the result stays at 1 even in the AshLands.
        Assert.Equal(1f, MineExperience.Scale(mine, Biome.AshLands, true, false));
        var forage = new ForageValues { PerPick = 2, BiomeStep = 0, Discovery = 5, Planted = 250 };
        Assert.Equal(2f, ForageExperience.Scale(forage, 1, Biome.Meadows, false, true));
        // A discovery multiplies the 2 experience per pick by 5, giving 10.
        Assert.Equal(10f, ForageExperience.Scale(forage, 1, Biome.Meadows, true));
    }
}
