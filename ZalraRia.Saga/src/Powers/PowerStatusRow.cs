/*
 * Holds the value results of PowerStatusLayout: PowerStatusFit for one label's wrapped text, and
 * PowerStatusRow for the rectangles of a row, its icon and its text, together with that text. Both
 * constructors turn null text into an empty string and a line count below 1 into 1.
 */
namespace ZalraRia.Saga.Powers
{
    /// <summary>
    /// Result of Fit: the text to show with '\n' between lines, how many lines it takes, and
    /// whether its end was cut with an ellipsis.
    /// </summary>
    public readonly struct PowerStatusFit
    {
        /// <summary>
        /// The clamping happens only here; default(PowerStatusFit) still has a null Text and a
        /// Lines of 0.
        /// </summary>
        public PowerStatusFit(string text, int lines, bool ellipsis)
        {
            Text = text ?? "";
            Lines = lines < 1 ? 1 : lines;
            Ellipsis = ellipsis;
        }

        public string Text { get; }
        public int Lines { get; }
        public bool Ellipsis { get; }
    }

    // Compute-only layout: the rects a status row, its icon and its
    // text take.
    public readonly struct PowerStatusRow
    {
        public PowerStatusRow(
            float x,
            float y,
            float width,
            float height,
            float iconX,
            float iconY,
            float iconSize,
            float textX,
            float textY,
            float textWidth,
            float textHeight,
            string shown,
            int lines,
            bool ellipsis)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            IconX = iconX;
            IconY = iconY;
            IconSize = iconSize;
            TextX = textX;
            TextY = textY;
            TextWidth = textWidth;
            TextHeight = textHeight;
            Shown = shown ?? "";
            // The same clamping as in PowerStatusFit, applied only when a row is built through
            // this constructor.
            Lines = lines < 1 ? 1 : lines;
            Ellipsis = ellipsis;
        }

        public float X { get; }
        public float Y { get; }
        public float Width { get; }
        public float Height { get; }
        public float IconX { get; }
        public float IconY { get; }
        public float IconSize { get; }
        public float TextX { get; }
        public float TextY { get; }
        public float TextWidth { get; }
        public float TextHeight { get; }
        public string Shown { get; }
        public int Lines { get; }
        public bool Ellipsis { get; }

        /// <summary>
        /// True when the given rect lies within this row's rect, with 0.01 of slack on each edge,
        /// the same test the plate applies.
        /// </summary>
        public bool Holds(float x, float y, float width, float height)
            => x >= X - 0.01f && y >= Y - 0.01f &&
               x + width <= X + Width + 0.01f && y + height <= Y + Height + 0.01f;
    }
}
