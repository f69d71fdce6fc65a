// Stand-in for TextMesh Pro (namespace TMPro), written for Saga; not the real library.
// Nothing renders: a text component keeps its text and settings.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Truncate = 3 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : Graphic
    {
        string content = "";

        public virtual string text { get => content; set => content = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public int maxVisibleLines { get; set; } = 99999;
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>A text placed in the world rather than on a canvas.</summary>
    public class TextMeshPro : TMP_Text { }
}
