/*
 * Covers reading power requirement ladders and effect definitions, computing mastery from kill
 * counts, the needed-kills lists of the default table, and expanding catalog features into
 * effects. Requirement errors carry line numbers, while definition errors are plain messages. A
 * bad entry is dropped, but the good entries and later powers in the same text still load.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalraRia.Saga.Powers;

namespace ZalraRia.Saga.Tests;

public class PowerParsingTests
{
    /// <summary>
    /// "Wolfking" is not a Boss value; it is only known through the registered-name list passed to
    /// Parse. "eikthyr" shows that power names match case-sensitively.
    /// </summary>
    private const string Levels = @"
Eikthyr:
  1: { Eikthyr: 1 }
  2: { TheElder: 1, Wolfking: 2 }   # registered boss
  3: { Moder: 2 }
eikthyr:
  1: { Eikthyr: 1 }
Moder:
  0: { Moder: 1 }
  1: { Nobody: 1, Moder: -1, Bonemass: 1 }
";

    [Fact]
    public void RequirementsParseWithLinedErrorsAndKeepLaterPowers()
    {
        var table = PowerRequirements.Parse(Levels, new[] { "Wolfking" }, out var errors);
        // Moder level 1 reports two errors on one line, one for the unknown boss and one for the
        // negative count.
        Assert.Equal(new[]
        {
            "line 6: unknown power 'eikthyr'",
            "line 9: Moder level must be 1 to 100, got '0'",
            "line 10: Moder level 1: unknown boss 'Nobody'",
            "line 10: Moder level 1: Moder needs a whole number of kills"
        }, errors);
        var kills = new Dictionary<Boss, int> { [Boss.Eikthyr] = 1, [Boss.TheElder] = 1, [Boss.Moder] = 2 };
        // Levels are climbed from 1 up to the cap of 3. Boss-keyed Mastery ignores the name-only
        // Wolfking requirement, so levels 1, 2 and 3 all pass.
        Assert.Equal(3, table.Mastery(Boss.Eikthyr, kills, 3));
        kills[Boss.Moder] = 1;
        // With Moder down to 1, level 3 needs Moder 2 and fails, so mastery stops at 2.
        Assert.Equal(2, table.Mastery(Boss.Eikthyr, kills, 3));
        // The name-only requirement of level 2 holds mastery at 1.
        var named = new Dictionary<string, int> { ["Eikthyr"] = 1, ["TheElder"] = 1, ["Moder"] = 2, ["Wolfking"] = 1 };
        Assert.Equal(1, table.MasteryNamed(Boss.Eikthyr, named, 3));
        // Describe lists a level's requirements in the order they were written.
        Assert.Equal("TheElder 1, Wolfking 2", table.Describe(Boss.Eikthyr, 2));
        // Kall, omitted, keeps its default ladder; Queen, omitted, has none.
        Assert.Equal(0, table.Mastery(Boss.Kall, kills, 7));
        // Queen has no ladder at all, so it is reported at the full cap of 7; Kall's default
        // ladder is not met by these kills and gives 0.
        Assert.Equal(7, table.Mastery(Boss.Queen, kills, 7));
        // A level given again replaces the earlier one, registered bosses included.
        table = PowerRequirements.Parse("Eikthyr:\n  1: { Wolfking: 2 }\n  1: { Eikthyr: 1 }\n", new[] { "Wolfking" }, out _);
        // After the replacement level 1 needs only Eikthyr 1, so a single Eikthyr kill reaches
        // mastery 1.
        Assert.Equal(1, table.MasteryNamed(Boss.Eikthyr, new Dictionary<string, int> { ["Eikthyr"] = 1 }, 1));
    }

    [Fact]
    public void ANameOnlyZeroRequirementIsMetAsTheNeededListSays()
    {
        var table = PowerRequirements.Parse("Eikthyr:\n  1: { Eikthyr: 1, Wolfking: 0 }\n", new[] { "Wolfking" }, out var errors);
        var named = new Dictionary<string, int> { ["Eikthyr"] = 1 };
        Assert.Empty(errors);
        // A Wolfking target of 0 counts as met even though the kill dictionary has no Wolfking
        // key, so nothing is needed.
        Assert.Empty(table.NeededNamed(Boss.Eikthyr, 1, named));
        Assert.Equal(1, table.MasteryNamed(Boss.Eikthyr, named, 1));
    }

    [Fact]
    public void NeededCountsTheHighestTargetNotTheSum()
    {
        var kills = new Dictionary<Boss, int> { [Boss.Fader] = 1 };
        // Each boss maps to the largest count any level up to 7 asks for, not a sum across levels.
        // Fader already has its 1 kill but is still listed at 1.
        var needed = PowerRequirements.Defaults.Needed(Boss.Bonemass, 7, kills);
        Assert.Equal(1, needed[Boss.Fader]);
        Assert.Equal(2, needed[Boss.Bonemass]);
        Assert.Equal("Bonemass 2, Moder 1, Yagluth 1, Queen 1, Fader 1", PowerRequirements.Format(needed));
        // A target level of 0 needs nothing, and a negative cap gives mastery 0.
        Assert.Empty(PowerRequirements.Defaults.Needed(Boss.Bonemass, 0, kills));
        Assert.Equal(0, PowerRequirements.Defaults.Mastery(Boss.Bonemass, kills, -3));
    }

    [Fact]
    public void DefinitionsParseEffectsByLevel()
    {
        // Level 2 has no entry, so its effects come from level 1. "Run" appears twice under
        // SkillLevel and still raises no error.
        var text = @"
Moder:
  1:
    MovementSpeed: 0.1
    Resistance: { Frost: Immune, Fire: Normal }
  3:
    ColdResistance: true
    HealthTick: { Health: 2, Interval: 5 }
    SkillLevel: { Run: 10, Swim: 5, Run: 2 }
";
        var definitions = PowerDefinitions.Parse(text, out var errors);
        Assert.Empty(errors);
        Assert.True(definitions.Lists(Boss.Moder));
        Assert.Equal(3, definitions.LevelCount(Boss.Moder));
        // Frost: Immune produces an effect, but Fire: Normal produces none.
        Assert.Equal(new[] { "MovementSpeed=0.1", "Resistance.Frost=Immune" },
            definitions.Effects(Boss.Moder, 2).Select(e => e.ToString()));
        // HealthTick expands into one value per field, here Interval 5; ColdResistance true
        // becomes a toggle value carrying true.
        Assert.Contains(new EffectValue(PowerEffect.HealthTick, 5, "Interval"), definitions.Effects(Boss.Moder, 3));
        Assert.Contains(new EffectValue(PowerEffect.ColdResistance, 0, "", Resistance.Normal, true), definitions.Effects(Boss.Moder, 3));
        Assert.Empty(definitions.Effects(Boss.Kall, 7));
    }

    [Fact]
    public void DefinitionsReportEveryError()
    {
        // Every mistake gives exactly one message, in text order. The zero Interval and the
        // missing Health are reported separately.
        var text = @"
moder:
  1: { Armor: 1 }
Moder:
  101: { Armor: 1 }
  1:
    Fly: 1
    999: 1
    Resistance: { Pure: Immune, Frost: Sturdy }
    SkillGain: { Run: 0.1, Swim: 0.1 }
    HealthTick: { Interval: 0 }
    SailingPower: yes
    Armor: lots
";
        PowerDefinitions.Parse(text, out var errors);
        Assert.Equal(new[]
        {
            "Unknown power: moder", "Invalid level: 101", "Unknown effect: Fly", "Unknown effect: 999",
            "Invalid target: Pure", "Invalid resistance: Sturdy", "Too many skill targets for SkillGain",
            "Invalid health tick value: Interval", "HealthTick requires Health", "Invalid toggle: SailingPower",
            "Invalid number: Armor"
        }, errors);
    }

    [Fact]
    public void FeaturesTurnOffAtZeroAndFallBackOnWrongTypes()
    {
        var wind = PowerCatalog.For(Boss.Moder).Single(f => f.Index == 6);
        // The feature's value is emitted twice, once as is and once negated; a value of 0 turns
        // the feature off entirely.
        Assert.Equal(new[] { "WindMovement=0.5", "WindRunStaminaCost=-0.5" }, wind.Effects(0.5f).Select(e => e.ToString()));
        Assert.Empty(wind.Effects(0f));
        // A string in place of a number falls back to the feature's default, which still yields
        // two effects.
        Assert.Equal(2, wind.Effects("0.5").Count);
        Assert.Empty(PowerCatalog.For(Boss.Kall)[0].Effects(Resistance.Normal));
        Assert.Equal("4 - Power 8 - Kall Fimbulbringer", PowerCatalog.Section(Boss.Kall));
        // TryParse also accepts the name "gd_king" and maps it to TheElder.
        Assert.True(PowerCatalog.TryParse("gd_king", out var elder) && elder == Boss.TheElder);
        // With null as the second argument the third, 5, is returned; a negative second argument
        // gives 0.
        Assert.Equal(5, PowerEffects.EffectiveMastery(7, null, 5));
        Assert.Equal(0, PowerEffects.EffectiveMastery(7, -2, 5));
        // Building Eikthyr's effects at level 3 from each feature's default yields three effects.
        Assert.Equal(3, PowerEffects.FromFeatures(Boss.Eikthyr, 3, f => f.Default).Count);
    }
}
