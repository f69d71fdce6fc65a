/*
 * Builds and refreshes a fishing log window listing each fish species with a nonzero AnglerLog
 * level value for the local player, with the chosen species' details on a stat sheet. Open creates
 * the window's widgets once, then on every call rebuilds one row per known species and picks a
 * selection. Clicking a row calls Show to fill the sheet, and FishHelp builds the row tooltip.
 * Tick closes the window when the player or fishing state changes, and reopens it when the text
 * language or catalog revision changes. Shutdown resets all shared static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;
using Saga.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ZalraRia.Saga.Runtime;
public static class NativeAngler
{
    public static void Open()
    {
        // Opening is skipped when UI is disallowed, fishing is inactive, there is no local player
        // or the inventory has no recipe element prefab to clone rows from.
        if (!Plugin.AllowsUi || !NativeSaga.Active("fishing") || Player.m_localPlayer == null || InventoryGui.instance?.m_recipeElementPrefab == null) return;
        // The widgets are created only while no live panel exists and are reused on later opens,
        // so the window and its layout persist between calls.
        if (window?.Panel == null)
        {
            window = KitWindow.Create("saga.angler_log", new(620, 430), null, false, false); if (window == null) return;
            title = KitCanvas.Text(window.Panel, "Saga_angler_title", SagaText.Text("angler_log"), 18, Color.white, TextAlignmentOptions.Left); if (KitCanvas.Heading != null) title.font = KitCanvas.Heading;
            title.rectTransform.pivot = title.rectTransform.anchorMax = title.rectTransform.anchorMin = new(0, 1); title.rectTransform.anchoredPosition = new(16, -12); title.rectTransform.sizeDelta = new(450, 28);
            var tileFrame = KitPanel.Create(window.Panel, "Saga_angler_species", new(225, 335)); tileFrame.pivot = tileFrame.anchorMax = tileFrame.anchorMin = new(0, 1); tileFrame.anchoredPosition = new(12, -50);
            tiles = KitTileList.For(SheetScroll.Make(tileFrame, 8, 8), 38); tiles.View = ZalraRia.Cyribex.Crucible.KitTileView.Quality;
            sheet = KitStatSheet.Create(window.Panel, "Saga_angler_record", new(249, -50), new(355, 335));
            close = KitButton.Create(window.Panel, "Saga_angler_close", SagaText.Text("close"), () => window?.Close(), new(480, -392), new(125, 24)); window.Focusable(close, 1, 20);
        }
        // Old rows are removed from focus before they are destroyed, so focus never points at a
        // destroyed button.
        player = Player.m_localPlayer; foreach (var row in rows) { window.Unfocusable(row.GetComponent<Button>()); Object.Destroy(row); } rows.Clear();
        var known = FishInfo.Species().Where(p => AnglerLog.Levels(player, p.name) > 0).ToArray(); var elements = new List<RectTransform>(); int order = 0;
        foreach (var prefab in known)
        {
            var row = Object.Instantiate(InventoryGui.instance.m_recipeElementPrefab, tiles.Content); row.name = "Saga_fish_" + prefab.name; row.SetActive(true); rows.Add(row); elements.Add((RectTransform)row.transform);
            var item = prefab.GetComponent<ItemDrop>(); var label = FishInfo.Localize(item.m_itemData.m_shared.m_name);
            var name = row.transform.Find("name")?.GetComponent<TMP_Text>(); if (name != null) name.text = label;
            var icon = row.transform.Find("icon")?.GetComponent<Image>(); if (icon != null) { icon.sprite = item.m_itemData.GetIcon(); icon.gameObject.SetActive(true); }
            foreach (var part in new[] { "Durability", "QualityLevel", "selected" }) row.transform.Find(part)?.gameObject.SetActive(false);
            // Listeners are cleared because a cloned prefab may already carry some. Copying the
            // loop variable into a local gives each row's closure its own species.
            var button = row.GetComponent<Button>() ?? row.AddComponent<Button>(); button.onClick.RemoveAllListeners(); var captured = prefab; button.onClick.AddListener(() => Show(captured));
            // Rows get focus group 0 in list order, while the close button uses group 1.
            KitForged.Button(button); window.Focusable(button, 0, order++); KitTooltip.Set(row, label, FishHelp(prefab));
        }
        tiles.Arrange(elements);
        // An earlier selection is kept only if that species is still known. Otherwise the first
        // known species is shown.
        if (known.Length > 0) Show(selected != null && known.Contains(selected) ? selected : known[0]);
        else { selected = null; sheet.Show(s => s.Add(SagaText.Format("unknown_species", FishInfo.Species().Count), "")); }
        // Storing the language and revision lets Tick notice text changes and rebuild the window.
        language = SagaText.Language; revision = SagaText.Catalog.Revision;
        if (title != null) title.text = SagaText.Text("angler_log");
        if (close != null) { var closeText = close.GetComponentInChildren<TMP_Text>(); if (closeText != null) closeText.text = SagaText.Text("close"); KitTooltip.Set(close.gameObject, SagaText.Text("close"), SagaText.Text("angler_close_help")); }
        window.Open();
    }
    private static string FishHelp(GameObject prefab)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData;
        string description = SagaText.Text("angler_fish_help") + "\n" + FishInfo.Localize(item.m_shared.m_description) + "\n" + SagaText.Text("fish_levels") + ": " + string.Join(", ", AnglerLog.LevelsIn(AnglerLog.Levels(player, prefab.name)));
        // The record lines are added only when a best catch exists.
        if (AnglerLog.Best(player, prefab.name, out float kg, out int level)) description += "\n" + SagaText.Text("fish_record") + ": " + kg.ToString("0.0") + " kg\n" + SagaText.Text("saved_level") + ": " + level;
        return description;
    }
    private static void Show(GameObject prefab)
    {
        // Nothing is done before Open has set the player and created the sheet.
        if (player == null || sheet == null) return;
        selected = prefab;
        sheet.Show(s =>
        {
            s.Section(FishInfo.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            s.Add(SagaText.Text("fish_levels"), string.Join(", ", AnglerLog.LevelsIn(AnglerLog.Levels(player, prefab.name))));
            if (AnglerLog.Best(player, prefab.name, out float kg, out int level)) { s.Add(SagaText.Text("fish_record"), kg.ToString("0.0") + " kg"); s.Add(SagaText.Text("saved_level"), level.ToString()); }
            // The unknown count is clamped at zero. For example, with 12 species and 9 recorded
            // the count is 3, and 9 species with 11 recorded gives 0.
            s.Section(); s.Add(SagaText.Format("unknown_species", Math.Max(0, FishInfo.Species().Count - AnglerLog.SpeciesCount(player))), "");
        });
    }
    public static void Tick()
    {
        if (window?.IsOpen != true) return;
        // The window closes if a different local player is now present or fishing was switched
        // off.
        if (Player.m_localPlayer != player || !NativeSaga.Active("fishing")) { window.Close(); return; }
        // Calling Open again rebuilds the rows and relabels the title and close button in the
        // current language.
        if (language != SagaText.Language || revision != SagaText.Catalog.Revision) Open();
    }
    public static void Shutdown()
    {
        // A revision of -1 and an empty language put the state back to its initial values.
        tiles?.Forget(); tiles = null; window?.Close(); window?.Destroy(); window = null; sheet = null; title = null; close = null; selected = null; rows.Clear(); player = null; language = ""; revision = -1;
    }
    static KitWindow? window; static KitTileList? tiles; static KitStatSheet? sheet; static Player? player; static TMP_Text? title; static Button? close; static GameObject? selected; static string language = ""; static long revision = -1;
    static readonly List<GameObject> rows = [];
}
