// Stand-in for the maker's framework "Crucible" (its UI kit), written from Saga's calls alone; not
// the real library. It builds plain objects in the engine stand-in's GameObject tree that hold
// their text and state; nothing renders.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>How a tile list shows its tiles: Quality tiles are full-width rows.</summary>
    public enum KitTileView { Quality }
}

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>The UI kit's plug-in; the kit builds nothing until it is loaded.</summary>
    [BepInPlugin(Guid, "Crucible UI", Plugin.Version)]
    [BepInDependency(Plugin.Guid)]
    public sealed class UiPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.cyribex.crucible.ui";

        public static bool IsReady { get; private set; }

        private void Awake() => IsReady = true;

        private void OnDestroy()
        {
            IsReady = false;
            KitCanvas.Close();
        }

        internal static bool Builds => IsReady && CyribexHeadless.AllowsUi;
    }

    public enum KitColorRole { Text, SecondaryText, Header, Command, Body, Control, Border }

    public static class KitAppearance
    {
        internal static readonly Color Backdrop = new Color(0.1f, 0.09f, 0.08f, 0.85f);

        public static Color Color(KitColorRole role) => role switch
        {
            KitColorRole.Text => new Color(0.92f, 0.9f, 0.85f, 1f),
            KitColorRole.SecondaryText => new Color(0.6f, 0.58f, 0.54f, 1f),
            KitColorRole.Header => new Color(1f, 0.76f, 0.35f, 1f),
            KitColorRole.Command => new Color(1f, 0.84f, 0.5f, 1f),
            KitColorRole.Body => new Color(0.85f, 0.83f, 0.78f, 1f),
            KitColorRole.Control => new Color(0.35f, 0.27f, 0.18f, 0.95f),
            KitColorRole.Border => new Color(0.78f, 0.6f, 0.3f, 1f),
            _ => throw new ArgumentOutOfRangeException(nameof(role)),
        };
    }

    public static class KitCanvas
    {
        static GameObject root;

        /// <summary>The heading font; none is loaded where nothing renders.</summary>
        public static TMP_FontAsset Heading { get; private set; }

        /// <summary>The screen canvas windows open on.</summary>
        internal static RectTransform Root
        {
            get
            {
                if (root == null)
                {
                    root = new GameObject("Crucible_canvas", typeof(RectTransform), typeof(Canvas));
                    ((RectTransform)root.transform).sizeDelta = new Vector2(1920f, 1080f);
                }
                return (RectTransform)root.transform;
            }
        }

        internal static void Close()
        {
            if (root != null) Object.Destroy(root);
            root = null;
        }

        internal static RectTransform Rect(Transform parent, string name, params Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>Top-left anchored, y measured downward as given (negative goes down).</summary>
        internal static void Place(RectTransform rect, Vector2 position, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        /// <summary>A full-width row whose top is y below its parent's top.</summary>
        internal static void Row(RectTransform rect, float y, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -y);
            rect.sizeDelta = new Vector2(0f, height);
        }

        internal static void Stretch(RectTransform rect, float padX, float padY)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(padX, padY);
            rect.offsetMax = new Vector2(-padX, -padY);
        }

        public static TMP_Text Text(Transform parent, string name, string text, float size, Color color,
            TextAlignmentOptions alignment = TextAlignmentOptions.Left, bool wrap = false)
        {
            var label = Rect(parent, name, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            label.text = text ?? "";
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            label.enableWordWrapping = wrap;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>Lets the text shrink to fit its box, down to 60% of its size.</summary>
        public static void Fit(TMP_Text text)
        {
            text.fontSizeMax = text.fontSize;
            text.fontSizeMin = text.fontSize * 0.6f;
            text.enableAutoSizing = true;
        }
    }

    public static class KitPanel
    {
        /// <summary>A backed panel, top-left anchored.</summary>
        public static RectTransform Create(Transform parent, string name, Vector2 size)
        {
            RectTransform rect = KitCanvas.Rect(parent, name, typeof(Image));
            rect.sizeDelta = size;
            Image image = rect.GetComponent<Image>();
            image.sprite = RoundedFill.Sprite;
            image.type = Image.Type.Sliced;
            image.color = KitAppearance.Backdrop;
            return rect;
        }

        public static Image Background(RectTransform root) => root == null ? null : root.GetComponent<Image>();
    }

    public static class RoundedFill
    {
        static Sprite sprite;

        /// <summary>The rounded, sliceable fill all kit backgrounds share.</summary>
        public static Sprite Sprite
        {
            get
            {
                if (sprite == null)
                {
                    var texture = new Texture2D(16, 16);
                    sprite = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 100f, 0u,
                        SpriteMeshType.FullRect, new Vector4(6f, 6f, 6f, 6f));
                    sprite.name = "Crucible_rounded_fill";
                }
                return sprite;
            }
        }
    }

    public static class KitTooltip
    {
        public static UITooltip Attach(GameObject target)
        {
            if (target == null) return null;
            return target.GetComponent<UITooltip>() ?? target.AddComponent<UITooltip>();
        }

        public static void Set(GameObject target, string topic, string text) => Attach(target)?.Set(topic, text);
    }

    public static class KitButton
    {
        public static Button Create(Transform parent, string name, string label, Action onClick, Vector2 position, Vector2 size)
        {
            if (!UiPlugin.Builds || parent == null) return null;
            RectTransform rect = KitCanvas.Rect(parent, name, typeof(Image), typeof(Button));
            KitCanvas.Place(rect, position, size);
            Image image = rect.GetComponent<Image>();
            image.sprite = RoundedFill.Sprite;
            image.type = Image.Type.Sliced;
            image.color = KitAppearance.Color(KitColorRole.Control);
            Button button = rect.GetComponent<Button>();
            button.targetGraphic = image;
            if (onClick != null) button.onClick.AddListener(() => onClick());
            TMP_Text text = KitCanvas.Text(rect, "label", label, 14f, KitAppearance.Color(KitColorRole.Text), TextAlignmentOptions.Center);
            KitCanvas.Stretch(text.rectTransform, 4f, 0f);
            return button;
        }
    }

    public static class KitForged
    {
        /// <summary>Gives a button the kit's forged look: bronze plate, bright label.</summary>
        public static void Button(Button button)
        {
            if (button == null) return;
            if (button.GetComponent<Image>() is Image image)
            {
                image.color = KitAppearance.Color(KitColorRole.Control);
                button.targetGraphic = image;
            }
            foreach (TMP_Text text in button.GetComponentsInChildren<TMP_Text>(true))
                text.color = KitAppearance.Color(KitColorRole.Text);
        }
    }

    /// <summary>A panel on the game's HUD. Positions are from its parent's top-left, going down.</summary>
    public sealed class KitHudPanel : IDisposable
    {
        readonly Dictionary<Graphic, bool> interactive = new Dictionary<Graphic, bool>();

        KitHudPanel(RectTransform root, RectTransform content)
        {
            Root = root;
            Content = content;
        }

        public RectTransform Root { get; private set; }
        public RectTransform Content { get; private set; }
        public bool Interactive { get; private set; }

        public static KitHudPanel Create(Transform parent, string name, Vector2 size, Vector2 position, string productId, string layoutKey)
        {
            if (!UiPlugin.Builds || parent == null) return null;
            RectTransform root = KitPanel.Create(parent, name, size);
            RectTransform content = KitCanvas.Rect(root, "content");
            KitCanvas.Stretch(content, 0f, 0f);
            var panel = new KitHudPanel(root, content);
            panel.SetPosition(position);
            return panel;
        }

        public void SetPosition(Vector2 position)
        {
            if (Root == null) return;
            KitCanvas.Place(Root, new Vector2(position.x, -position.y), Root.sizeDelta);
        }

        /// <summary>Marks a graphic as one the pointer can reach while the panel is interactive.</summary>
        public void SetInteractive(Graphic graphic, bool value)
        {
            if (graphic == null) return;
            interactive[graphic] = value;
            graphic.raycastTarget = value && Interactive;
        }

        /// <summary>Shows or hides the panel, lets the pointer in or not, and sets its scale and
        /// backing opacity.</summary>
        public void Update(bool visible, bool pointer, float scale, float opacity)
        {
            if (Root == null) return;
            Root.gameObject.SetActive(visible);
            Root.localScale = new Vector3(scale, scale, 1f);
            Interactive = pointer;
            Image background = KitPanel.Background(Root);
            if (background != null)
            {
                background.enabled = true;
                Color color = KitAppearance.Backdrop;
                color.a = opacity;
                background.color = color;
            }
            foreach (var item in interactive) if (item.Key != null) item.Key.raycastTarget = item.Value && pointer;
        }

        public void Dispose()
        {
            if (Root != null) Object.Destroy(Root.gameObject);
            Root = null;
            Content = null;
            interactive.Clear();
        }
    }

    public sealed class KitMeter : IDisposable
    {
        readonly Image fill;
        readonly TMP_Text label;
        readonly float width;

        KitMeter(RectTransform root, Image fill, TMP_Text label, float width)
        {
            Root = root;
            this.fill = fill;
            this.label = label;
            this.width = width;
        }

        public RectTransform Root { get; private set; }

        public static KitMeter Create(RectTransform parent, string name, Vector2 position, Vector2 size)
        {
            if (!UiPlugin.Builds || parent == null) return null;
            RectTransform root = KitPanel.Create(parent, name, size);
            root.anchoredPosition = position;
            RectTransform bar = KitCanvas.Rect(root, "fill", typeof(Image));
            KitCanvas.Place(bar, Vector2.zero, new Vector2(0f, size.y));
            Image fill = bar.GetComponent<Image>();
            fill.sprite = RoundedFill.Sprite;
            fill.type = Image.Type.Sliced;
            TMP_Text label = KitCanvas.Text(root, "label", "", 13f, KitAppearance.Color(KitColorRole.Text), TextAlignmentOptions.Center);
            KitCanvas.Stretch(label.rectTransform, 4f, 0f);
            return new KitMeter(root, fill, label, size.x);
        }

        /// <summary>Fills the bar to value out of max (clamped), in the colour given.</summary>
        public void Set(float value, float max, string text, Color color)
        {
            float share = max > 0f ? Mathf.Clamp01(value / max) : 0f;
            fill.rectTransform.sizeDelta = new Vector2(width * share, fill.rectTransform.sizeDelta.y);
            fill.color = color;
            label.text = text ?? "";
        }

        public void Dispose()
        {
            if (Root != null) Object.Destroy(Root.gameObject);
            Root = null;
        }
    }

    public static class SheetScroll
    {
        /// <summary>A vertical scroll area inside frame, inset by the padding, with a top-anchored
        /// content object.</summary>
        public static ScrollRect Make(RectTransform frame, float padX, float padY)
        {
            RectTransform area = KitCanvas.Rect(frame, "scroll", typeof(ScrollRect));
            KitCanvas.Stretch(area, padX, padY);
            RectTransform viewport = KitCanvas.Rect(area, "viewport", typeof(RectMask2D));
            KitCanvas.Stretch(viewport, 0f, 0f);
            RectTransform content = KitCanvas.Rect(viewport, "content");
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            ScrollRect scroll = area.GetComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            return scroll;
        }
    }

    public sealed class KitTileList
    {
        readonly float height;
        const float Gap = 4f;

        KitTileList(RectTransform content, float height)
        {
            Content = content;
            this.height = height;
        }

        public RectTransform Content { get; private set; }
        public KitTileView View { get; set; }

        public static KitTileList For(ScrollRect scroll, float tileHeight)
            => scroll == null ? null : new KitTileList(scroll.content, tileHeight);

        /// <summary>Lays the tiles out top to bottom and sizes the content to hold them.</summary>
        public void Arrange(IEnumerable<RectTransform> arranged)
        {
            var tiles = arranged.Where(t => t != null).ToList();
            for (int i = 0; i < tiles.Count; i++) KitCanvas.Row(tiles[i], i * (height + Gap), height);
            if (Content != null) Content.sizeDelta = new Vector2(Content.sizeDelta.x, tiles.Count * (height + Gap));
        }

        /// <summary>Lets go of the content without destroying it.</summary>
        public void Forget() => Content = null;
    }

    /// <summary>A scrolling sheet of sections and label/value rows.</summary>
    public sealed class KitStatSheet
    {
        readonly ScrollRect scroll;
        const float RowHeight = 20f;

        KitStatSheet(RectTransform area, ScrollRect scroll)
        {
            Area = area;
            this.scroll = scroll;
        }

        public RectTransform Area { get; }

        public static KitStatSheet Create(Transform parent, string name, Vector2 position, Vector2 size)
        {
            if (!UiPlugin.Builds || parent == null) return null;
            RectTransform area = KitPanel.Create(parent, name, size);
            KitCanvas.Place(area, position, size);
            return new KitStatSheet(area, SheetScroll.Make(area, 6f, 6f));
        }

        public sealed class Builder
        {
            internal readonly List<(string Label, string Value, string Tooltip, bool Section)> rows =
                new List<(string, string, string, bool)>();

            public void Add(string label, string value, string tooltip = "") => rows.Add((label ?? "", value ?? "", tooltip ?? "", false));

            /// <summary>Starts a section; without a title it is a plain gap.</summary>
            public void Section(string title = "") => rows.Add((title ?? "", "", "", true));
        }

        /// <summary>Replaces the sheet's rows with what build adds, and scrolls to the top.</summary>
        public void Show(Action<Builder> build)
        {
            var builder = new Builder();
            build?.Invoke(builder);
            RectTransform content = scroll.content;
            foreach (Transform child in content.Cast<Transform>().ToArray()) Object.Destroy(child.gameObject);
            float y = 0f;
            int index = 0;
            foreach (var row in builder.rows)
            {
                RectTransform line = KitCanvas.Rect(content, (row.Section ? "section_" : "row_") + index++);
                KitCanvas.Row(line, y, RowHeight);
                if (row.Section)
                {
                    if (row.Label.Length > 0)
                        KitCanvas.Stretch(KitCanvas.Text(line, "title", row.Label, 15f, KitAppearance.Color(KitColorRole.Header)).rectTransform, 0f, 0f);
                }
                else
                {
                    TMP_Text label = KitCanvas.Text(line, "label", row.Label, 13f, KitAppearance.Color(KitColorRole.Body), TextAlignmentOptions.Left, true);
                    KitCanvas.Stretch(label.rectTransform, 0f, 0f);
                    TMP_Text value = KitCanvas.Text(line, "value", row.Value, 13f, KitAppearance.Color(KitColorRole.Text), TextAlignmentOptions.Right);
                    KitCanvas.Stretch(value.rectTransform, 0f, 0f);
                    if (row.Tooltip.Length > 0) KitTooltip.Set(line.gameObject, row.Label, row.Tooltip);
                }
                y += RowHeight;
            }
            content.sizeDelta = new Vector2(content.sizeDelta.x, y);
            scroll.verticalNormalizedPosition = 1f;
        }
    }

    /// <summary>A window on the screen canvas, closed until opened, with gamepad focus order.</summary>
    public sealed class KitWindow
    {
        readonly List<(Selectable Item, int Column, int Order)> focus = new List<(Selectable, int, int)>();

        KitWindow(RectTransform panel)
        {
            Panel = panel;
        }

        public RectTransform Panel { get; private set; }
        public bool IsOpen => Panel != null && Panel.gameObject.activeSelf;
        /// <summary>Focusable controls by column, then order.</summary>
        public IReadOnlyList<Selectable> FocusOrder => focus.OrderBy(f => f.Column).ThenBy(f => f.Order).Select(f => f.Item).ToArray();

        public static KitWindow Create(string id, Vector2 size, Transform parent, bool closeOnEscape, bool draggable)
        {
            if (!UiPlugin.Builds) return null;
            RectTransform panel = KitPanel.Create(parent != null ? parent : KitCanvas.Root, id, size);
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;
            panel.gameObject.SetActive(false);
            return new KitWindow(panel);
        }

        public void Focusable(Selectable item, int column, int order)
        {
            if (item == null) return;
            Unfocusable(item);
            focus.Add((item, column, order));
        }

        public void Unfocusable(Selectable item) => focus.RemoveAll(f => f.Item == item || f.Item == null);

        /// <summary>Shows the window and puts focus on its first control.</summary>
        public void Open()
        {
            if (Panel == null) return;
            Panel.gameObject.SetActive(true);
            FocusOrder.FirstOrDefault()?.Select();
        }

        public void Close()
        {
            if (Panel != null) Panel.gameObject.SetActive(false);
        }

        public void Destroy()
        {
            if (Panel != null) Object.Destroy(Panel.gameObject);
            Panel = null;
            focus.Clear();
        }
    }
}
