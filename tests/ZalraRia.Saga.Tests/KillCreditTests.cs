/*
 * Pins down boss-kill credit and power commands with literal inputs to static helpers. It covers
 * which nearby living players get credit, how kill-count text is read, saturated and seeded, and
 * that acceptance needs every condition on both server and client. It also checks a power
 * command's byte round trip and its route choice. Nothing is shared between facts except the
 * read-only Players array.
 */
using System;
using Xunit;
using ZalraRia.Saga.Powers;

namespace ZalraRia.Saga.Tests;

public class KillCreditTests
{
    /// <summary>
    /// Candidates 1 and 4 are the same player at (3, 4, 0), exactly 5 m from the origin by the
    /// 3-4-5 triangle; candidate 3 stands at the origin but is dead.
    /// </summary>
    private static readonly CreditCandidate[] Players =
    {
        new CreditCandidate(1, 3, 4, 0, true),   // 5 m away
        new CreditCandidate(2, 30, 0, 0, true),  // 30 m away
        new CreditCandidate(3, 0, 0, 0, false),  // dead
        new CreditCandidate(1, 3, 4, 0, true)
    };

    [Fact]
    public void RangeDecidesWhoIsCredited()
    {
        // A radius of 5 includes player 1 at exactly 5 m, so the boundary counts. The repeated
        // entry still yields id 1 once, and player 2 at 30 m is left out.
        Assert.Equal(new long[] { 1 }, KillCredit.Eligible(0, 0, 0, 5f, Players));
        // A radius of 0 credits every living candidate at any distance, while the dead player at
        // distance 0 still gets nothing.
        Assert.Equal(new long[] { 1, 2 }, KillCredit.Eligible(0, 0, 0, 0f, Players));
        Assert.Empty(KillCredit.Eligible(0, 0, 0, -1f, Players));
    }

    [Fact]
    public void CountsReadStrictlyAndNeverWrap()
    {
        // Read keeps only plain positive counts for known bosses: "-1", "+3", the unknown "Nobody"
        // and the zero "Kall:0" are all dropped, and the space after a comma is tolerated.
        var counts = KillCounts.Read("Moder:2, Eikthyr:1,Fader:-1,Queen:+3,Nobody:4,Kall:0");
        Assert.Equal("Eikthyr:1,Moder:2", counts.Text);
        // Adding int.MaxValue to Moder's 2 saturates at int.MaxValue instead of wrapping negative.
        Assert.Equal(int.MaxValue, counts.Add(Boss.Moder, int.MaxValue).Of(Boss.Moder));
        Assert.Equal(0, counts.Reset(Boss.Moder).Of(Boss.Moder));
        Assert.Throws<ArgumentOutOfRangeException>(() => counts.Add(Boss.Moder, -1));
        // Seed gives Queen a single kill though it is listed twice, and leaves Moder at 2. The
        // unchanged Moder:2 also shows that the earlier Add and Reset returned new values without
        // changing counts.
        var seeded = KillCredit.Seed(counts, new[] { Boss.Moder, Boss.Queen, Boss.Queen });
        Assert.Equal("Eikthyr:1,Moder:2,Queen:1", seeded.Text);
    }

    [Fact]
    public void AcceptanceNeedsEveryCondition()
    {
        // Four true flags are accepted, and a single false flag is enough to reject on either
        // side.
        Assert.True(BossKillRules.ServerAccepts(true, true, true, true));
        Assert.False(BossKillRules.ServerAccepts(true, true, true, false));
        Assert.False(BossKillRules.ClientAccepts(false, true, true, true));
    }

    [Fact]
    public void PowerCommandsRoundTripAndRejectForgeries()
    {
        var command = new PowerCommand(7, "Moder", 3, false);
        var bytes = command.Encode();
        var back = PowerCommand.Decode(bytes);
        Assert.Equal((7L, "Moder", 3, false), (back.Player, back.Boss, back.Count, back.Reset));
        // One trailing extra byte makes Decode throw, so the encoded length must match exactly.
        Assert.Throws<FormatException>(() => PowerCommand.Decode([.. bytes, 0]));
        // A count of 0 and a boss name containing a comma are refused when the command is built,
        // before any encoding.
        Assert.Throws<ArgumentException>(() => new PowerCommand(7, "Moder", 0, false));
        Assert.Throws<ArgumentException>(() => new PowerCommand(7, "a,b", 1, false));
        // Only the third flag set gives Owner, all flags clear gives Unavailable, and the first
        // two set gives ThisMachine.
        Assert.Equal(PowerRoute.Owner, PowerCommandRoute.Choose(false, false, true));
        Assert.Equal(PowerRoute.Unavailable, PowerCommandRoute.Choose(false, false, false));
        Assert.Equal(PowerRoute.ThisMachine, PowerCommandRoute.Choose(true, true, false));
    }
}
