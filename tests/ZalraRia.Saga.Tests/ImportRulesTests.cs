/*
 * Checks how settings are imported from other mods' config files. CfgText reads .cfg text into
 * entries keyed source.section.key, and SagaImportRules.Target maps a source, section and key to a
 * SagaSettings entry or null. Normalize rewrites a source value into the form that setting stores
 * and leaves values it cannot read unchanged.
 */
using System.Linq;
using Xunit;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Conversion;

namespace ZalraRia.Saga.Tests;

public class ImportRulesTests
{
    [Fact]
    public void CfgEntriesAreKeyedBySourceSectionAndKey()
    {
        // Comment lines, blank lines and a line without = are skipped, and a key before any
        // section gets an empty section, hence Src..Top.
        var entries = CfgText.Read("## about\n# Setting type: Boolean\nTop = 1\n[A - B]\nKey One = On\r\n\nno value\nYaml = a: b = c\n[C]\nX=\n", "Src");
        Assert.Equal(new[] { "Src..Top", "Src.A - B.Key One", "Src.A - B.Yaml", "Src.C.X" }, entries.Select(e => e.Key));
        // Only the first = splits a line, so a: b = c keeps its inner =, the trailing CR is
        // trimmed, and an empty value stays empty.
        Assert.Equal(new[] { "1", "On", "a: b = c", "" }, entries.Select(e => e.Value));
    }

    [Fact]
    public void TargetsAreSwitchesThenGrindstonesOwnSectionAndKey()
    {
        // Enable switches match with the section Any, while other GrindstoneSkills keys need their
        // exact section and key.
        Assert.Same(SagaSettings.General.SneakEnabled, SagaImportRules.Target("SNEAKer", "Any", "Enable Mod"));
        Assert.Same(SagaSettings.General.MiningEnabled, SagaImportRules.Target("GrindstoneSkills", "Any", "Pickaxes Enabled"));
        Assert.Same(SagaSettings.Sneak.SpeedAt100, SagaImportRules.Target("GrindstoneSkills", "9 - Sneak", "Sneak Speed At 100"));
        Assert.Same(SagaSettings.Progression.SkillLossOnDeath, SagaImportRules.Target("GrindstoneSkills", "6 - Death", "Skill Loss On Death"));
        Assert.Null(SagaImportRules.Target("GrindstoneSkills", "9 - Sneak", "Unknown"));
        // Keys in the Cheats section have no target, even from GrindstoneSkills.
        Assert.Null(SagaImportRules.Target("GrindstoneSkills", SagaSettings.Cheats.Section, "Power Commands"));
        // The same section and key from another source finds nothing, so matching depends on the
        // source too.
        Assert.Null(SagaImportRules.Target("SecondaryAttacks", "9 - Sneak", "Sneak Speed At 100"));
    }

    [Fact]
    public void ValuesReadAsTheSettingStoresThem()
    {
        // Off reads as false and True as true, and booleans are written in lowercase.
        Assert.Equal("false", SagaImportRules.Normalize("SNEAKer", SagaSettings.General.SneakEnabled, "Off", 2f));
        Assert.Equal("true", SagaImportRules.Normalize("GrindstoneSkills", SagaSettings.General.SneakEnabled, "True", 2f));
        // With 2f passed, 7 becomes 2.5, so this value is rescaled rather than copied.
        Assert.Equal("2.5", SagaImportRules.Normalize("GrindstoneSkills", SagaSettings.Sneak.SpeedAt100, "7", 2f));
        // Choice values match regardless of case and come out in canonical case.
        Assert.Equal("Compact", SagaImportRules.Normalize("GrindstoneSkills", SagaSettings.Powers.DisplayMode, "compact", 2f));
        // Values that cannot be read pass through unchanged instead of failing.
        Assert.Equal("maybe", SagaImportRules.Normalize("GrindstoneSkills", SagaSettings.General.SneakEnabled, "maybe", 2f));
        Assert.Equal("x", SagaImportRules.Normalize("GrindstoneSkills", SagaSettings.Sneak.SpeedAt100, "x", 2f));
    }
}
