/*
 * Checks the settings registry and the SagaSetting factories. It covers case-insensitive unique
 * ids, lookup by loose id text, the safe values and visibility of cheats, and the normalising rule
 * each kind of setting applies to bad input. It also checks the arguments the factories refuse and
 * how cheats read while locked.
 */
using System;
using System.Linq;
using Xunit;
using ZalraRia.Saga.Config;

namespace ZalraRia.Saga.Tests;

public class SettingsTests
{
    [Fact]
    public void EverySettingConstructsWithAUniqueIdAndSafeCheats()
    {
        var all = SagaSettings.All;
        // Counting distinct ids without regard to case gives the same total, so no two ids differ
        // only by case.
        Assert.Equal(all.Count, all.Select(s => s.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        // Find trims the outer spaces and ignores case, so "  1 - general.ENABLED " resolves to
        // the same instance.
        Assert.Same(SagaSettings.General.Enabled, SagaSettings.Find("  1 - general.ENABLED "));
        Assert.Null(SagaSettings.Find("1 - General.Nope"));
        // A cheat given no safe value is safe at its default, and cheats stay visible.
        Assert.All(all.Where(s => s.Scope == SettingScope.Cheat), s =>
        {
            Assert.Equal(s.DefaultValue, s.SafeValue);
            Assert.False(s.Hidden);
        });
        // Managed carriers are hidden.
        Assert.True(SagaSettings.Import.ImportedSources.Hidden);
        Assert.False(SagaSettings.Bites.ChumItems.Hidden);
    }

    [Fact]
    public void ValuesNormaliseThroughTheirOwnRule()
    {
        var level = SagaSettings.Defense.RiposteLevel;
        // 250 is clamped to the maximum of 101, and a value of the wrong type falls back to the
        // default.
        Assert.Equal(101, level.NormalizeBoxed(250));
        Assert.Equal(level.Default, level.NormalizeBoxed("text"));
        var number = SagaSettings.Defense.MaxHealthAt100;
        // NaN falls back to the default, while float.MaxValue is clamped to the 200 maximum.
        Assert.Equal(number.Default, number.Normalize(float.NaN));
        Assert.Equal(200f, number.Normalize(float.MaxValue));
        var mode = SagaSettings.Powers.DisplayMode;
        // An enum number with no defined name falls back to the default.
        Assert.Equal(mode.Default, mode.Normalize((ZalraRia.Saga.Powers.PowerDisplayMode)42));
        // "NONE" in any case and with spaces normalises to "", while other keys are only trimmed.
        Assert.Equal("", SagaSettings.Powers.PowerWheelKey.Normalize(" NONE "));
        Assert.Equal("Ctrl+K", SagaSettings.Powers.PowerWheelKey.Normalize(" Ctrl+K "));
        // The list is trimmed, its empty items are dropped and the rest are joined with ", "; null
        // gives "".
        Assert.Equal("Entrails, Bloodbag", SagaSettings.Bites.ChumItems.Normalize(" Entrails,, Bloodbag ,"));
        Assert.Equal("", SagaSettings.Bites.ChumItems.Normalize(null));
    }

    [Fact]
    public void FactoriesRefuseBrokenSettings()
    {
        // Three toggles are refused: a hidden cheat, a cheat given safe false while its default is
        // true, and a Local setting given a safe value.
        Assert.Throws<ArgumentException>(() => SagaSetting.Toggle("S", "K", false, SettingScope.Cheat, "d", hidden: true));
        Assert.Throws<ArgumentException>(() => SagaSetting.Toggle("S", "K", true, SettingScope.Cheat, "d", safe: false));
        Assert.Throws<ArgumentException>(() => SagaSetting.Toggle("S", "K", true, SettingScope.Local, "d", safe: true));
        // A default outside its range, a NaN bound, an id with a leading space and the undefined
        // scope 9 are each refused.
        Assert.Throws<ArgumentException>(() => SagaSetting.Integer("S", "K", 11, 0, 10, SettingScope.Local, "d"));
        Assert.Throws<ArgumentException>(() => SagaSetting.Number("S", "K", 1, float.NaN, 10, SettingScope.Local, "d"));
        Assert.Throws<ArgumentException>(() => SagaSetting.Integer(" S", "K", 1, 0, 10, SettingScope.Local, "d"));
        Assert.Throws<ArgumentException>(() => SagaSetting.Integer("S", "K", 1, 0, 10, (SettingScope)9, "d"));
        // A numeric cheat is safe at its default.
        Assert.Equal(3, SagaSetting.Integer("S", "K", 3, 0, 10, SettingScope.Cheat, "d").Safe);
    }

    [Fact]
    public void CheatsReadSafeWhileLocked()
    {
        var cheat = SagaSettings.Cheats.MasteryOverride;
        // With the first flag set, the cheat reads its safe value, false, and MasteryOverride
        // gives null. The override 40 passes through only when the first flag is false and the
        // second is true.
        Assert.False(SagaCheats.Effective(cheat, true, true));
        Assert.True(SagaCheats.Effective(cheat, false, true));
        Assert.Equal(40, SagaCheats.MasteryOverride(false, true, 40));
        Assert.Null(SagaCheats.MasteryOverride(true, true, 40));
        Assert.Null(SagaCheats.MasteryOverride(false, false, 40));
    }
}
