using ZalraRia.Cyribex.Crucible.UI;
using UnityEngine;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone;

/// <summary>
/// The tension meter: a <see cref="KitMeter"/> created under the HUD
/// root, center-anchored. Shows whenever a fight has run recently;
/// green at rest, red as the line nears snapping — no unit names,
/// just the look of straining cord.
/// </summary>
public static class TensionBar
{
    private static KitMeter meter;
    private static float shownUntil;

    /// <summary>Refresh the meter for this frame's fight state.</summary>
    public static void Show(FloatFight fight)
    {
        if (!Plugin.AllowsUi || Hud.instance?.m_rootObject == null || fight == null)
        { return; }

        // A destroyed HUD leaves Root null under Unity's null check, so the old meter is disposed
        // and rebuilt under the current HUD root.
        if (meter?.Root == null)
        {
            meter?.Dispose();
            meter = KitMeter.Create((RectTransform)Hud.instance.m_rootObject.transform, "saga.fishing_tension",
                new Vector2(0f, -90f), new Vector2(240f, 24f));
            if (meter == null)
            { return; }
            meter.Root.anchorMin = meter.Root.anchorMax = new Vector2(0.5f, 0.5f);
            // Top-center pivot puts the bar's top edge 90 units below screen center.
            meter.Root.pivot = new Vector2(0.5f, 1f);
        }

        // Unscaled time lets the 0.25s linger expire even while time scale is zero. Show must be
        // called every frame to stay visible.
        shownUntil = Time.unscaledTime + 0.25f;
        meter.Root.gameObject.SetActive(true);
        // Grace outranks spent, and spent outranks thrashing. Ceiling shows 0.3s left as 1.
        var label = fight.InGrace
            ? SagaText.Text("tension_grace") + " " + Mathf.CeilToInt(fight.GraceUntil - Time.time)
            : fight.Spent
                ? SagaText.Text("tension_spent")
                : fight.Thrashing
                    ? SagaText.Text("tension_thrash")
                    : SagaText.Text("tension_line");
        // Lerp clamps Tension to 0..1, matching the maximum of 1.
        meter.Set(fight.Tension, 1f, label,
            Color.Lerp(new Color(0.45f, 0.8f, 0.35f), new Color(0.9f, 0.2f, 0.15f), fight.Tension));
    }

    /// <summary>Hide the bar once its linger from the last show ends.</summary>
    public static void Tick()
    {
        if (Time.unscaledTime > shownUntil)
        { Hide(); }
    }

    public static void Hide()
    {
        if (meter?.Root != null)
        { meter.Root.gameObject.SetActive(false); }
    }

    public static void Dispose()
    {
        meter?.Dispose();
        meter = null;
    }
}
