/*
 * Checks how Attunement tracks attuned boss stones: Use and Preview choose between attuning,
 * replacing the oldest and releasing one already held, Limit sets the oldest aside and brings them
 * back, and Read filters stored comma lists.
 */
using Xunit;
using ZalraRia.Saga.Powers;

namespace ZalraRia.Saga.Tests;

public class AttunementTests
{
    [Fact]
    public void UseAttunesReplacesTheOldestAndReleases()
    {
        // With a limit of 2, two uses fill both slots, Eikthyr first and Moder second.
        var state = Attunement.Empty.Use(Boss.Eikthyr, 2).Use(Boss.Moder, 2);
        // A third boss at the same limit would replace the oldest, Eikthyr, while a limit of 3
        // leaves room to simply attune Queen.
        Assert.Equal(AttuneKind.Replace, state.Preview(Boss.Queen, 2).Kind);
        Assert.Equal(Boss.Eikthyr, state.Preview(Boss.Queen, 2).Replaced);
        // Using a stone that is already attuned previews a release, not a refresh.
        Assert.Equal(AttuneKind.Release, state.Preview(Boss.Moder, 2).Kind);
        Assert.Equal(AttuneKind.Attune, state.Preview(Boss.Queen, 3).Kind);
        state = state.Use(Boss.Queen, 2);
        // Replacing drops Eikthyr and appends Queen; using Moder again then releases it, leaving
        // only Queen.
        Assert.Equal("Moder,Queen", state.AttunedText);
        Assert.Equal("Queen", state.Use(Boss.Moder, 2).AttunedText);
    }

    [Fact]
    public void LoweringTheLimitSetsTheOldestAsideUntilItRises()
    {
        var state = Attunement.Read("Eikthyr,TheElder,Bonemass", "");
        // Limit 1 keeps only the newest, Bonemass, and keeps the two older ones, in order, as
        // aside text; raising the limit to 3 restores all three in their first order.
        var lowered = state.Limit(1);
        Assert.Equal("Bonemass", lowered.AttunedText);
        Assert.Equal("Eikthyr,TheElder", lowered.AsideText);
        Assert.Equal("Eikthyr,TheElder,Bonemass", lowered.Limit(3).AttunedText);
        // Limits outside 1..8 are clamped, and using a stone drops the reserve.
        Assert.Equal("Bonemass", state.Limit(0).AttunedText);
        Assert.Equal("", lowered.Use(Boss.Fader, 1).AsideText);
    }

    [Fact]
    public void ReadIgnoresUnknownDuplicateAndNonCanonicalTokens()
    {
        // Only exact names survive: the spaced lowercase eikthyr, gd_king, Nobody and the second
        // Kall are dropped, and Queen, though also in the aside list, stays attuned while only
        // Fader is set aside.
        var state = Attunement.Read("Kall, eikthyr,gd_king,Nobody,Kall,Queen", "Queen,Fader");
        Assert.Equal("Kall,Queen", state.AttunedText);
        Assert.Equal("Fader", state.AsideText);
        // Identical arguments give the very same instance, not just an equal one.
        Assert.Same(Attunement.ReadLimited("Fader", "", 1), Attunement.ReadLimited("Fader", "", 1));
    }
}
