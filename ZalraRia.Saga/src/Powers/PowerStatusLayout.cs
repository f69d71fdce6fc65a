/*
 * Computes, without drawing, where each power status row sits on a fixed-width plate and how its
 * label text wraps. Layout stacks rows downward from the top padding and asks Fit for each label's
 * text. Fit estimates width as character count times a fixed per-character width and wraps words
 * with Append. When more than MaxLines result, Fit keeps the first line and shortens the rest with
 * Clip. Words, WidthOf and the constants are shared by all of these, so changing a constant moves
 * both wrapping and row heights.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Saga.Powers
{
public sealed class PowerStatusLayout
{
    /// <summary>
    /// Equals Pad + RowWidth + Pad, that is 8 + 229 + 8.
    /// </summary>
    public const float PlateWidth = 245f;
    public const float Pad = 8f;
    public const float RowWidth = 229f;
    public const float Icon = 24f;
    /// <summary>
    /// At 7.15 per character a line holds 24 characters (171.6); a 25th would need 178.75.
    /// </summary>
    public const float TextWidth = 173f;
    public const float FontSize = 13f;
    /// <summary>
    /// Every character counts as FontSize × CharFactor = 7.15 wide, whatever the character is.
    /// </summary>
    public const float CharFactor = 0.55f;
    public const int MaxLines = 2;
    /// <summary>
    /// The text block is 24 high for one line plus 18 per extra line; with 2 above and below,
    /// MinRow 28 is exactly a one-line row, and a two-line row is 46.
    /// </summary>
    private const float OneLineText = 24f;
    private const float ExtraLine = 18f;
    private const float MinRow = 28f;
    private const string Dots = "...";

    private PowerStatusLayout(float plateHeight, PowerStatusRow[] rows)
    {
        PlateHeight = plateHeight;
        Rows = rows;
    }

    public float PlateHeight { get; }
    public IReadOnlyList<PowerStatusRow> Rows { get; }

    /// <summary>
    /// True when the rect lies inside the plate from (0, 0) to (PlateWidth, PlateHeight), with 0.01
    /// of slack on every edge.
    /// </summary>
    public bool Holds(float x, float y, float width, float height)
    {
        return x >= -0.01f && y >= -0.01f &&
               x + width <= PlateWidth + 0.01f &&
               y + height <= PlateHeight + 0.01f;
    }

    public static PowerStatusLayout Layout(
        IReadOnlyList<string> labels,
        float rowGap)
    {
        // A negative gap is treated as zero, so rows cannot overlap.
        if (rowGap < 0f)
        {
            rowGap = 0f;
        }

        // A null list yields no rows and a plate height of 0.
        var count = labels == null ? 0 : labels.Count;
        var rows = new PowerStatusRow[count];
        var y = Pad;
        for (var i = 0; i < count; i++)
        {
            var fit = Fit(labels[i], TextWidth);
            var textHeight = fit.Lines <= 1
                ? OneLineText
                : OneLineText +
                  ((fit.Lines - 1) * ExtraLine);
            var height = Math.Max(MinRow, 2f + textHeight + 2f);
            // Centres a one-line-high icon in the row: an offset of 2 for a 28-high row and 11 for
            // a 46-high one.
            var iconY = y + Math.Max(0f, (height - OneLineText) / 2f);
            rows[i] = new PowerStatusRow(
                Pad,
                y,
                RowWidth,
                height,
                Pad,
                iconY,
                Icon,
                40f,
                y + 2f,
                TextWidth,
                textHeight,
                fit.Text,
                fit.Lines,
                fit.Ellipsis);
            y += height + rowGap;
        }
        // The gap after the last row is taken back and the bottom padding added: two one-line rows
        // with gap 4 give 8 + 28 + 4 + 28 + 8 = 76.
        return new PowerStatusLayout(
            count == 0 ? 0f : y - rowGap + Pad,
            rows);
    }

    /// <summary>
    /// Returns the text unchanged on one line when it has no line feed and fits; otherwise it
    /// re-wraps by width, with line feeds counting only as spaces, and returns at most MaxLines
    /// lines joined by '\n'.
    /// </summary>
    public static PowerStatusFit Fit(string text, float width)
    {
        if (string.IsNullOrEmpty(text))
        {
            return new PowerStatusFit("", 1, false);
        }

        // Even at the clamped width, each wrapped piece holds at least one character, so the
        // wrapping always moves forward.
        if (width < 1f)
        {
            width = 1f;
        }

        if (text.IndexOf('\n') < 0 && WidthOf(text) <= width)
        {
            return new PowerStatusFit(text, 1, false);
        }

        var words = Words(text);
        var lines = new List<string>(4);
        var current = "";
        foreach (var word in words)
        {
            Append(lines, ref current, word, width);
        }
        if (current.Length > 0)
        {
            lines.Add(current);
        }
        // Reached when the text is only separators.
        if (lines.Count == 0)
        {
            return new PowerStatusFit("", 1, false);
        }
        if (lines.Count <= MaxLines)
        {
            return new PowerStatusFit(
                string.Join("\n", lines),
                lines.Count,
                false);
        }

        // The second line is rebuilt from the remaining words, joined by one space as the lines
        // are, so the text starts with the first line whatever spaces stood between its words.
        var rest = string.Join(" ", words);
        // When the first line is a piece of a split overlong word, the rest of that word begins
        // the second line.
        if (rest.StartsWith(lines[0], StringComparison.Ordinal))
        {
            rest = rest.Substring(lines[0].Length).TrimStart();
        }
        return new PowerStatusFit(
            lines[0] + "\n" + Clip(rest, width),
            MaxLines,
            true);
    }

    /// <summary>
    /// A length-based estimate: an empty or null string is 0, and anything else is 7.15 per
    /// character.
    /// </summary>
    public static float WidthOf(string text)
    {
        return string.IsNullOrEmpty(text)
            ? 0f
            : text.Length * FontSize * CharFactor;
    }

    /// <summary>
    /// Shortens text to one line ending in the dots; at the layout's width of 173 this leaves
    /// 151.55 for words, room for 21 characters. Whole words are added while they fit, and only a
    /// first word too long on its own is cut by characters.
    /// </summary>
    private static string Clip(string text, float width)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Dots;
        }
        if (WidthOf(text) <= width)
        {
            return text;
        }

        var space = width - WidthOf(Dots);
        // With less than one character of room beside the dots, only the dots are returned, or
        // nothing when even they do not fit.
        if (space < WidthOf("n"))
        {
            return WidthOf(Dots) <= width ? Dots : "";
        }

        var visible = "";
        foreach (var word in Words(text))
        {
            if (WidthOf(word) > space)
            {
                if (visible.Length > 0)
                {
                    break;
                }
                // An overlong word counts only what fits before its ellipsis.
                var count = 1;
                while (count < word.Length &&
                       WidthOf(word.Substring(0, count + 1)) <= space)
                {
                    count++;
                }
                visible = word.Substring(0, count);
                break;
            }
            var next = visible.Length == 0
                ? word
                : visible + " " + word;
            if (WidthOf(next) > space)
            {
                break;
            }
            visible = next;
        }
        return visible + Dots;
    }

    // Wraps one whitespace-separated word by measured width, not characters.
    private static void Append(
        List<string> lines,
        ref string current,
        string word,
        float width)
    {
        // A word wider than the line flushes the current line and is cut into pieces of as many
        // characters as fit. All but the last piece become lines, and the last becomes current so
        // the next word may join it. A 30-character word at width 173 gives a 24-character line
        // and a 6-character current.
        if (WidthOf(word) > width)
        {
            if (current.Length > 0)
            {
                lines.Add(current);
                current = "";
            }
            var start = 0;
            while (start < word.Length)
            {
                var count = 1;
                while (start + count < word.Length &&
                       WidthOf(word.Substring(start, count + 1)) <= width)
                {
                    count++;
                }
                var piece = word.Substring(start, count);
                start += count;
                if (start < word.Length)
                {
                    lines.Add(piece);
                }
                else
                {
                    current = piece;
                }
            }
            return;
        }
        if (current.Length == 0)
        {
            current = word;
            return;
        }
        // Words on one line are joined by a single space, which Fit relies on to find the first
        // line in the rejoined text.
        var candidate = current + " " + word;
        if (WidthOf(candidate) <= width)
        {
            current = candidate;
            return;
        }
        lines.Add(current);
        current = word;
    }

    /// <summary>
    /// Splits on runs of space, line feed, carriage return and tab only; other whitespace stays
    /// inside words, and leading or trailing separators give no empty words.
    /// </summary>
    private static List<string> Words(string text)
    {
        var words = new List<string>(8);
        var index = 0;
        while (index < text.Length)
        {
            while (index < text.Length &&
                   (text[index] == ' ' || text[index] == '\n' ||
                    text[index] == '\r' || text[index] == '\t'))
            {
                index++;
            }
            if (index >= text.Length)
            {
                break;
            }
            var start = index;
            while (index < text.Length &&
                   text[index] != ' ' && text[index] != '\n' &&
                   text[index] != '\r' && text[index] != '\t')
            {
                index++;
            }
            words.Add(text.Substring(start, index - start));
        }
        return words;
    }
}
}
