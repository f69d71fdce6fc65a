// Stand-in for TextMesh Pro (namespace TMPro), written for Saga; not the real library.
// Nothing renders: a text component keeps its text and settings; its preferred size is a plain
// estimate from the character count and font size.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        string content = "";

        public virtual string text { get => content; set => content = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public int maxVisibleLines { get; set; } = 99999;
        public float lineSpacing { get; set; }
        public float characterSpacing { get; set; }
        public Vector4 margin { get; set; }

        public void SetText(string sourceText) => text = sourceText;

        const float CharWidth = 0.5f, LineHeight = 1.2f;

        /// <summary>The longest line's width at half the font size per character.</summary>
        public float preferredWidth
        {
            get
            {
                int longest = 0;
                foreach (string line in content.Split('\n')) longest = Math.Max(longest, line.Length);
                return longest * fontSize * CharWidth;
            }
        }

        /// <summary>The lines (wrapped to the rect's width when wrapping is on, capped at maxVisibleLines) times 1.2 font sizes.</summary>
        public float preferredHeight
        {
            get
            {
                float width = rectTransform != null ? rectTransform.rect.width : 0f;
                int lines = 0;
                foreach (string line in content.Split('\n'))
                {
                    float lineWidth = line.Length * fontSize * CharWidth;
                    lines += enableWordWrapping && width > 0f ? Math.Max(1, Mathf.CeilToInt(lineWidth / width)) : 1;
                }
                return Math.Min(lines, maxVisibleLines) * fontSize * LineHeight;
            }
        }

        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>A text placed in the world rather than on a canvas.</summary>
    public class TextMeshPro : TMP_Text { }
}
