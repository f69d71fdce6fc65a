/*
 * Checks the power status plate: word wrapping text to a pixel width in at most two lines with a
 * trailing "..." when clipped, and stacking rows with their icon and text boxes inside the plate.
 */
using Xunit;
using ZalraRia.Saga.Powers;

namespace ZalraRia.Saga.Tests;

public class StatusLayoutTests
{
    [Fact]
    public void FitWrapsToTwoLinesAndClipsTheRest()
    {
        // Text that already fits is returned unchanged, double space included.
        Assert.Equal("Short  text", PowerStatusLayout.Fit("Short  text", 173).Text);
        var two = PowerStatusLayout.Fit("Movement speed plus three and stamina", 173);
        Assert.Equal(("Movement speed plus\nthree and stamina", 2, false), (two.Text, two.Lines, two.Ellipsis));
        // Spacing inside the first line does not bring its words back on the second.
        var spaced = PowerStatusLayout.Fit("Movement\tspeed  plus three and stamina for the whole day long", 173);
        // Once the text wraps, the tab and double spaces become single spaces, and the clipped
        // second line ends in "for...".
        Assert.Equal("Movement speed plus\nthree and stamina for...", spaced.Text);
        var cut = PowerStatusLayout.Fit("one two three four five six seven eight nine ten eleven twelve thirteen fourteen", 100);
        Assert.True(cut.Ellipsis);
        Assert.Equal(2, cut.Lines);
        Assert.EndsWith("...", cut.Text);
        // The second line keeps its "..." and still stays within the 100-pixel width.
        Assert.True(PowerStatusLayout.WidthOf(cut.Text.Split('\n')[1]) <= 100);
        // A word longer than the line is split by width.
        var word = PowerStatusLayout.Fit(new string('x', 30), 173);
        // Thirty x's are split at the width limit into 24 on the first line and 6 on the second.
        Assert.Equal(new string('x', 24) + "\n" + new string('x', 6), word.Text);
    }

    [Fact]
    public void LayoutStacksRowsWithinThePlate()
    {
        var layout = PowerStatusLayout.Layout(new[] { "Eikthyr", "Movement speed plus three and stamina" }, -4);
        // A one-line row is 28 high and a two-line row is 46.
        Assert.Equal(28f, layout.Rows[0].Height);
        Assert.Equal(46f, layout.Rows[1].Height);
        // The first row starts at Pad and the next follows right after it; the plate adds Pad
        // above and below the rows.
        Assert.Equal(PowerStatusLayout.Pad + 28f, layout.Rows[1].Y);
        Assert.Equal(PowerStatusLayout.Pad * 2 + 28f + 46f, layout.PlateHeight);
        foreach (var row in layout.Rows)
        {
            Assert.True(layout.Holds(row.X, row.Y, row.Width, row.Height));
            Assert.True(row.Holds(row.IconX, row.IconY, row.IconSize, row.IconSize));
            Assert.True(row.Holds(row.TextX, row.TextY, row.TextWidth, row.TextHeight));
        }
        // A null list gives a plate of zero height.
        Assert.Equal(0f, PowerStatusLayout.Layout(null, 4).PlateHeight);
    }
}
