/*
 * Drives PowerWheelSession one frame at a time and checks the helpers that choose activation
 * order, visibility, the aimed wedge, keys and card layout. Each Tick takes one frame's
 * permission, held button, cancel, confirm and aim, and returns a signal with an optional index.
 * The session keeps its open state and highlight between ticks, and also remembers whether a held
 * button must be released first.
 */
using Xunit;
using ZalraRia.Saga.Powers;

namespace ZalraRia.Saga.Tests;

public class WheelTests
{
    [Fact]
    public void HoldOpensAimAndReleaseCommits()
    {
        var session = new PowerWheelSession();
        // With the button not held, the aim alone produces no signal.
        Assert.Equal(PowerWheelSignal.None, session.Tick(true, false, false, false, 1).Signal);
        // The opening frame ignores the aim.
        var opened = session.Tick(true, true, false, false, 2);
        Assert.Equal((PowerWheelSignal.Opened, (int?)null), (opened.Signal, opened.Index));
        // The next held frame reports the aimed index and sets the highlight.
        Assert.Equal(2, session.Tick(true, true, false, false, 2).Index);
        Assert.Equal(2, session.Highlight);
        // Releasing the button commits the highlighted index 2 and closes the wheel.
        var released = session.Tick(true, false, false, false, 2);
        Assert.Equal((PowerWheelSignal.Commit, (int?)2), (released.Signal, released.Index));
        Assert.False(session.IsOpen);
    }

    [Fact]
    public void CancelWinsAndAHeldButtonMustBeReleasedFirst()
    {
        var session = new PowerWheelSession();
        session.Tick(true, true, false, false, null);
        // Cancel and confirm arrive together, and cancel takes priority.
        Assert.Equal(PowerWheelSignal.Cancel, session.Tick(true, true, true, true, 1).Signal);
        // Still held: the wheel waits for a release before it opens again.
        Assert.Equal(PowerWheelSignal.None, session.Tick(true, true, false, false, null).Signal);
        session.Tick(true, false, false, false, null);
        Assert.Equal(PowerWheelSignal.Opened, session.Tick(true, true, false, false, null).Signal);
        // A confirm without aim keeps it open; losing permission cancels once.
        Assert.Equal(PowerWheelSignal.None, session.Tick(true, true, false, true, null).Signal);
        Assert.Equal(PowerWheelSignal.Cancel, session.Tick(false, true, false, false, null).Signal);
        Assert.Equal(PowerWheelSignal.None, session.Tick(false, false, false, false, null).Signal);
        // Releasing without aim cancels.
        session.Tick(true, true, false, false, null);
        Assert.Equal(PowerWheelSignal.Cancel, session.Tick(true, false, false, false, null).Signal);
    }

    [Fact]
    public void ActivationAndVisibilityRules()
    {
        var group = new[] { "Queen", "Moder", "Eikthyr" };
        // The name matches without regard to case; an unknown name falls back to the group's first
        // entry, and the first flag returns the whole group in order.
        Assert.Equal(new[] { "Moder" }, PowerWheelRules.ActivationOrder(false, "moder", group));
        Assert.Equal(new[] { "Queen" }, PowerWheelRules.ActivationOrder(false, "Kall", group));
        Assert.Equal(group, PowerWheelRules.ActivationOrder(true, "Moder", group));
        Assert.Empty(PowerWheelRules.ActivationOrder(false, "Moder", null));
        // A count of 0 hides the wheel, and so does the second flag even with 2 entries.
        Assert.False(PowerWheelRules.Shows(true, false, 0, true));
        Assert.False(PowerWheelRules.Shows(true, true, 2, true));
        Assert.True(PowerWheelRules.Shows(true, false, 2, true));
    }

    [Fact]
    public void AimStepsAndKeys()
    {
        // With four wedges, wedge 0 is straight up, 1 is to the right and 3 is to the left, so
        // slightly left of up still reads 0.
        Assert.Equal(1, PowerWheelAim.Wedge(4, 1, 0));
        Assert.Equal(0, PowerWheelAim.Wedge(4, 0, 1));
        Assert.Equal(0, PowerWheelAim.Wedge(4, -0.1, 1));
        Assert.Equal(3, PowerWheelAim.Wedge(4, -1, 0.01));
        // A short aim such as (0.1, 0.1) lies inside the dead zone and selects nothing, and NaN
        // also gives null.
        Assert.Null(PowerWheelAim.Wedge(4, 0.1, 0.1));
        Assert.Null(PowerWheelAim.Wedge(4, double.NaN, 1));
        // Step wraps in both directions: null stepping back reaches the last index 2, and 2
        // stepping forward returns to 0.
        Assert.Equal(2, PowerWheelAim.Step(null, 3, -1));
        Assert.Equal(0, PowerWheelAim.Step(2, 3, 1));
        // The device prefix, the surrounding spaces and the "+ Shift" modifier are removed to
        // leave the main key.
        Assert.Equal("F6", PowerWheelKeys.MainKey(" <Keyboard>/F6 + Shift"));
        // F6 and F7 count as taken whatever their case or modifiers, "None" is ignored, and the
        // result is F9.
        Assert.Equal("F9", PowerWheelKeys.FirstFree(new[] { "f6+Ctrl", "F7", "None" }));
        Assert.True(PowerWheelCapture.BlocksGame(false, 5, 5));
        Assert.False(PowerWheelCapture.BlocksGame(false, -1, -1));
    }

    [Fact]
    public void LayoutKeepsCardsApartAndInsideThePanel()
    {
        var cards = new WheelBox[8];
        PowerWheelLayout.Arrange(8, out var panel, cards, out var center);
        for (int i = 0; i < 8; i++)
        {
            // The check uses Gap minus 0.01, so every card keeps at least Gap from the center and
            // from each other card.
            Assert.False(cards[i].Hits(center, PowerWheelLayout.Gap - 0.01));
            Assert.True(cards[i].X >= 0 && cards[i].Y >= 0 && cards[i].X + cards[i].Width <= panel.Width && cards[i].Y + cards[i].Height <= panel.Height);
            for (int j = 0; j < i; j++)
                Assert.False(cards[i].Hits(cards[j], PowerWheelLayout.Gap - 0.01));
        }
        // Card 0 has a smaller CenterY than the center point.
        Assert.True(cards[0].CenterY < center.Y);
    }
}
