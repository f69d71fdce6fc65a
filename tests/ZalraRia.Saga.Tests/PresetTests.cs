/*
 * Checks setting bundles, where a group's selector chooses a preset that sets every member at
 * once. It covers each preset's values, how a loaded label survives only while the stored values
 * still match its bundle, and how Relaxed raises numbers and resistances. It also covers how
 * SagaPresetChanges turns observed edits into writes on Flush. Reader answers from a dictionary
 * and otherwise with the setting's default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Powers;

namespace ZalraRia.Saga.Tests;

public class PresetTests
{
    /// <summary>
    /// Single throws unless exactly one group has this selector.
    /// </summary>
    private static SagaPresetGroup Group(SagaSetting<SagaPreset> selector) =>
        SagaPresets.Groups.Single(g => g.Selector == selector);

    private static Func<SagaSetting, object> Reader(IDictionary<SagaSetting, object> values) =>
        s => values.TryGetValue(s, out var v) ? v : s.DefaultValue;

    [Fact]
    public void BundlesHoldTheirMembersAndCustomNone()
    {
        // CyriBexDefault covers every member at its default value. Custom carries no values, so
        // selecting it changes no member.
        Assert.Equal(7, SagaPresets.Groups.Count);
        foreach (var group in SagaPresets.Groups)
        {
            var normal = group.Values(SagaPreset.CyriBexDefault);
            Assert.Equal(group.Members.Count, normal.Count);
            Assert.All(normal, p => Assert.Equal(p.Key.DefaultValue, p.Value));
            Assert.Empty(group.Values(SagaPreset.Custom));
            // Every bundle value is one its setting stores unchanged.
            foreach (var preset in new[] { SagaPreset.Vanilla, SagaPreset.Relaxed })
                Assert.All(group.Values(preset), p => Assert.Equal(p.Value, p.Key.NormalizeBoxed(p.Value)));
        }
    }

    [Fact]
    public void RelaxedPowersRaiseNumbersAndResistancesAndKeepToggles()
    {
        var relaxed = Group(SagaSettings.Powers.PowerStrength).Values(SagaPreset.Relaxed);
        var vanilla = Group(SagaSettings.Powers.PowerStrength).Values(SagaPreset.Vanilla);
        var cold = SagaSettings.PowerFeature(PowerCatalog.For(Boss.Moder).Single(f => f.Kind == FeatureKind.Toggle && f.Index == 2));
        var frost = SagaSettings.PowerFeature(PowerCatalog.For(Boss.Kall)[0]);
        var run = SagaSettings.PowerFeature(PowerCatalog.For(Boss.Eikthyr)[0]);
        // Relaxed leaves the cold toggle out, so KeepsCurrentValue keeps whatever is stored, while
        // Vanilla forces it to false. Relaxed raises Frost to Immune and sets Eikthyr's first
        // feature to -0.45.
        Assert.False(relaxed.ContainsKey(cold));
        Assert.Equal(false, vanilla[cold]);
        Assert.Equal(Resistance.Immune, relaxed[frost]);
        Assert.Equal(Resistance.Normal, vanilla[frost]);
        Assert.Equal(-0.45f, relaxed[run]);
        Assert.True(SagaPresets.KeepsCurrentValue(SagaPreset.Relaxed, cold));
        Assert.False(SagaPresets.KeepsCurrentValue(SagaPreset.Vanilla, cold));
    }

    [Fact]
    public void RaiseAndRelaxStepAlongTheirScales()
    {
        // Immune and Ignore are both at the end of the scale and stay put, while VeryWeak rises
        // one step to Weak.
        Assert.Equal(Resistance.Immune, SagaPresets.RaiseResistance(Resistance.Immune));
        Assert.Equal(Resistance.Ignore, SagaPresets.RaiseResistance(Resistance.Ignore));
        Assert.Equal(Resistance.Weak, SagaPresets.RaiseResistance(Resistance.VeryWeak));
        // 0.33333 becomes 0.5, 80 reaches the last argument 100, and 0 stays 0 because it has no
        // direction to move. NaN throws instead of passing through.
        Assert.Equal(0.5f, SagaPresets.FurtherFromZero(0.33333f, -1, 5));
        Assert.Equal(100f, SagaPresets.FurtherFromZero(80f, 0, 100));
        Assert.Equal(0f, SagaPresets.FurtherFromZero(0f, 1, 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => SagaPresets.FurtherFromZero(float.NaN, 0, 1));
    }

    [Fact]
    public void LoadKeepsTheLabelOnlyWhileItsBundleIsInPlace()
    {
        var death = Group(SagaSettings.Progression.DeathPreset);
        var values = new Dictionary<SagaSetting, object>(death.Values(SagaPreset.Vanilla));
        // The stored values equal the Vanilla bundle, so the label is kept. A single changed
        // member (skill loss 7) turns it into Custom, and Custom stays Custom.
        Assert.Equal(SagaPreset.Vanilla, death.OnLoad(SagaPreset.Vanilla, Reader(values)));
        values[SagaSettings.Progression.SkillLossOnDeath] = 7f;
        Assert.Equal(SagaPreset.Custom, death.OnLoad(SagaPreset.Vanilla, Reader(values)));
        Assert.Equal(SagaPreset.Custom, death.OnLoad(SagaPreset.Custom, Reader(values)));
        // Relaxed powers ignore the switches it keeps.
        var powers = Group(SagaSettings.Powers.PowerStrength);
        var relaxed = new Dictionary<SagaSetting, object>(powers.Values(SagaPreset.Relaxed));
        // Toggles are absent from the Relaxed bundle, so setting them all to false does not break
        // the match.
        foreach (var toggle in PowerCatalog.Features.Where(f => f.Kind == FeatureKind.Toggle))
            relaxed[SagaSettings.PowerFeature(toggle)] = false;
        Assert.Equal(SagaPreset.Relaxed, powers.OnLoad(SagaPreset.Relaxed, Reader(relaxed)));
    }

    [Fact]
    public void FlushWritesCustomForAnEditAndTheBundleForASelection()
    {
        var changes = new SagaPresetChanges();
        var written = new Dictionary<SagaPresetGroup, IReadOnlyDictionary<SagaSetting, object>>();
        var death = Group(SagaSettings.Progression.DeathPreset);
        var finds = Group(SagaSettings.Progression.FindsPreset);
        // The second argument false marks these observations as local. The CatchUp edit is
        // observed together with the death selector.
        changes.Observe(SagaSettings.Progression.DeathPreset, false);
        changes.Observe(SagaSettings.Progression.CatchUp, false);
        changes.Observe(SagaSettings.Progression.FindsPreset, false);
        changes.Flush(false, s => s == finds.Selector ? SagaPreset.Vanilla : s.DefaultValue, (g, v) => written[g] = v);
        // The member edit wins over the selection, so the death group writes only its selector,
        // set to Custom.
        Assert.Equal(SagaPreset.Custom, written[death][death.Selector]);
        Assert.Single(written[death]);
        // The finds selector reads Vanilla, so the whole bundle is written, including VeinChance1
        // at 0.
        Assert.Equal(SagaPreset.Vanilla, written[finds][finds.Selector]);
        Assert.Equal(0f, written[finds][SagaSettings.Mining.VeinChance1]);
        // A remote client writes no server group.
        written.Clear();
        // With the flag set to true on both Observe and Flush, no group is written at all.
        changes.Observe(SagaSettings.Progression.CatchUp, true);
        changes.Flush(true, s => s.DefaultValue, (g, v) => written[g] = v);
        Assert.Empty(written);
        Assert.False(SagaPresets.CanWrite(death, true));
    }
}
