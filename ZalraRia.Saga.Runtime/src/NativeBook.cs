/*
 * Adds a detail pane to the game's skills dialog and registers a text page for each skill type in
 * the writers map with the skills library. Initialize registers the page writers; when the
 * dialog's Setup runs, Harmony patches optionally reorder the skill list, create or reuse one Pane
 * per dialog, and render the selected skill's level, modifiers, page lines and extra action
 * buttons. The Update patch routes gamepad input through the pane, refreshes it about once a
 * second and removes it when the feature is switched off. Static state such as the sort mode,
 * remembered skill, registration leases and row actions lasts across dialogs until Shutdown
 * releases it. Level access and the row-action hook are also exposed as a map of delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;
using Saga.Core.Ui.Journal;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Skill = Skills.Skill;
using SkillDef = Skills.SkillDef;
using SkillType = Skills.SkillType;

namespace ZalraRia.Saga.Runtime;
using Localization = global::Localization;

public static class NativeBook {
  /// <summary>
  /// Maps a skill type to the method that fills its SkillPage; its keys decide which types
  /// Initialize registers and what PageCount reports.
  /// </summary>
  static readonly Dictionary<SkillType, Action<SkillPage>> writers = new() {
    [SkillType.Swords] = MeleePages.Swords,
    [SkillType.Knives] = MeleePages.Knives,
    [SkillType.Clubs] = MeleePages.Clubs,
    [SkillType.Polearms] = MeleePages.Polearms,
    [SkillType.Spears] = MeleePages.Spears,
    [SkillType.Axes] = MeleePages.Axes,
    [SkillType.Unarmed] = MeleePages.Unarmed,
    [SkillType.Bows] = RangedPages.Bows,
    [SkillType.Crossbows] = RangedPages.Crossbows,
    [SkillType.ElementalMagic] = MagicPages.ElementalMagic,
    [SkillType.BloodMagic] = MagicPages.BloodMagic,
    [SkillType.Blocking] = BlockingPage.Write,
    [SkillType.Run] = MovementPages.Run,
    [SkillType.Swim] = MovementPages.Swim,
    [SkillType.Jump] = MovementPages.Jump,
    [SkillType.Sneak] = MovementPages.Sneak,
    [SkillType.Dodge] = MovementPages.Dodge,
    [SkillType.Ride] = MovementPages.Ride,
    [SkillType.Crafting] = CraftingPage.Write,
    [SkillType.WoodCutting] = WoodcuttingPage.Write,
    [SkillType.Pickaxes] = PickaxesPage.Write,
    [SkillType.Fishing] = FishingPage.Write,
    [(SkillType)210799442] = DefensePage.Write,
    [(SkillType)1181927485] = ForagingPage.Write,
  };

  /// <summary>
  /// Last skill type shown, so reopening the dialog selects that skill again even after the sort
  /// order changed.
  /// </summary>
  static SkillType remembered;
  /// <summary>
  /// 0 keeps the game's order, 1 sorts by localized name, 2 sorts by level descending; the sort
  /// button cycles it and PlayerPrefs persists it.
  /// </summary>
  static int sortMode;
  /// <summary>
  /// True only while SkillsDialog.Setup runs with the book allowed, so the GetSkillList postfix
  /// reorders only the dialog's list.
  /// </summary>
  static bool preparing;
  /// <summary>
  /// Handles from page registration; a non-empty list also marks registration as done, so later
  /// Initialize calls only reload the sort mode.
  /// </summary>
  static readonly List<IDisposable> leases = [];
  /// <summary>
  /// Row providers keyed by id, compared ordinally; each takes the raw skill type and returns a
  /// caption and callback, or null for no button on that skill.
  /// </summary>
  static readonly Dictionary<string, Func<int, Tuple<string, Action>>> actions = new(StringComparer.Ordinal);

  /// <summary>
  /// Builds the pane's own list with the same ordering as the SortList postfix so its indices line
  /// up with the dialog's rows; level ties fall back to the numeric skill type, so two skills at
  /// level 25 show the lower type value first.
  /// </summary>
  static List<Skill> Sorted(Player player) {
    List<Skill> skills = player.GetSkills().GetSkillList();
    if (sortMode == 1) {
      return skills.OrderBy(s => Localization.instance.Localize("$skill_" + s.m_info.m_skill.ToString().ToLowerInvariant()), StringComparer.CurrentCulture).ToList();
    }
    if (sortMode == 2) {
      return skills.OrderByDescending(s => s.m_level).ThenBy(s => (int)s.m_info.m_skill).ToList();
    }
    return skills;
  }

  [HarmonyPatch(typeof(global::Skills), nameof(global::Skills.GetSkillList))]
  static class SortList {
    /// <summary>
    /// Replaces the returned list only during Setup and only when a sort mode is chosen, leaving
    /// every other caller with the game's order.
    /// </summary>
    static void Postfix(ref List<Skill> __result) {
      if (!preparing || sortMode == 0) return;
      __result = sortMode == 1 ? __result.OrderBy(s => Localization.instance.Localize("$skill_" + s.m_info.m_skill.ToString().ToLowerInvariant()), StringComparer.CurrentCulture).ToList() : __result.OrderByDescending(s => s.m_level).ThenBy(s => (int)s.m_info.m_skill).ToList();
    }
  }

  public static int PageCount => writers.Count;

  /// <summary>
  /// The sort mode is reread on every call, but the pages and the built-in row are added only the
  /// first time.
  /// </summary>
  public static void Initialize() {
    sortMode = PlayerPrefs.GetInt("GrindstoneSkills_SkillSort", 0);
    if (leases.Count > 0) return;
    foreach (KeyValuePair<SkillType, Action<SkillPage>> writer in writers) {
      SkillType type = writer.Key;
      // The registered callback ignores the level it is given and builds the page from the player
      // and this entry's type.
      leases.Add(CyribexSkills.RegisterPage("com.cyribex.saga", type, (player, level) => Write(player, type)));
    }
    // Adds a row button that appears only for raw skill type 104 and opens NativeAngler.
    AddRowAction("saga.angler", type => type == 104 ? Tuple.Create<string, Action>(SagaText.Text("angler_log"), NativeAngler.Open) : null);
  }

  /// <summary>
  /// Looks up the player's definition for the description (empty if none), runs the type's writer,
  /// then flattens the page: about text first, then entries, perks, lines added by the per-system
  /// helpers and a recovery line; only types present in writers are registered, so the writers
  /// lookup finds its key.
  /// </summary>
  static IReadOnlyList<SkillPageLine> Write(Player player, SkillType type) {
    SkillDef def = player.GetSkills().m_skills.FirstOrDefault(s => s.m_skill == type);
    SkillPage page = new(player, type, def?.m_description ?? "");
    writers[type](page);
    List<SkillPageLine> lines = [new SkillPageLine(page.About)];
    lines.AddRange(page.Entries.Select(e => new SkillPageLine(e.Text, e.IsHeading, e.Term, e.Tip)));
    foreach (PagePerk perk in page.Perks) {
      // A perk counts as unlocked when the page level reaches its level: at level 30 a level 25
      // perk reads unlocked, while at level 20 it shows the required level and is tinted gray.
      string text = perk.Name + (page.Level >= perk.Level ? "  " + SagaText.Text("perk_unlocked") : "  " + SagaText.Format("level_required", perk.Level));
      if (page.Level < perk.Level) text = "<color=#888888>" + text + "</color>";
      lines.Add(new SkillPageLine(text, false, perk.Name, perk.Tip));
    }
    if (type == SkillType.Sneak && NativeSaga.SneakSpeedActive) {
      lines.Add(new(SagaText.Format("perk_sneak_speed", Saga.Skills.SneakRules.SpeedMultiplier(page.Level, NativeSaga.SneakSpeed))));
    }
    if (type == SkillType.Sneak) NativeSneak.Page(player, lines);
    if (type == SkillType.Run) NativeRunning.Page(player, lines);
    if (type == SkillType.Jump) NativeJumping.Page(player, lines);
    if (type == SkillType.Dodge) NativeDodging.Page(player, lines);
    // These two helpers are called for every type without a guard here, unlike the calls around
    // them.
    NativeMelee.Page(player, type, lines);
    NativeRanged.Page(player, type, lines);
    if (type == SkillType.Crafting) NativeCrafting.Page(player, lines);
    if (type == SkillType.Swim) NativeSwimming.Page(player, lines);
    if (type == SkillType.Ride) NativeRiding.Page(player, lines);
    float recovery = RecoveryXp.Rate(player, type);
    // The recovery line appears only above a rate of 1, so 1.5 is shown and 1.0 is omitted.
    if (recovery > 1f) lines.Add(new(SagaText.Format("skill_recovery_rate", recovery)));
    return lines;
  }

  /// <summary>
  /// A blank id throws, a null action removes that id, and a repeated id replaces the earlier
  /// provider; rows are read again on the next Show.
  /// </summary>
  public static void AddRowAction(string id, Func<int, Tuple<string, Action>> action) {
    if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Action identity required");
    if (action == null) actions.Remove(id);
    else actions[id] = action;
  }

  /// <summary>
  /// Checked by every patch, so turning any of these off mid-session removes the pane on the next
  /// dialog Update.
  /// </summary>
  static bool Allowed => Plugin.AllowsUi && NativeSaga.Active("progression") && Plugin.Settings.Get<bool>(SagaSettings.Progression.SkillBook);

  static Pane Find(SkillsDialog dialog) => panes.FirstOrDefault(p => p.Dialog == dialog);

  /// <summary>
  /// One Pane per SkillsDialog instance; it enlarges the frame, moves the list, adds a sort control
  /// and a right-hand info column, and keeps the original sizes so Dispose can restore them.
  /// </summary>
  sealed class Pane {
    public SkillsDialog Dialog;
    RectTransform frame, list, right;
    Vector2 frameSize, listPosition, listSize;
    GameObject sortControl, sortLabel;
    KitStatSheet sheet;
    readonly List<GameObject> buttons = [];
    Player player;
    /// <summary>
    /// shown is the rendered row index and -1 forces the next Show to redraw; focus is -1 for the
    /// game's list, -2 for the info sheet and 0 or more for an action button.
    /// </summary>
    int shown = -1, focus = -1;
    float refreshAt;
    TMP_Text pageTitle, pageLevel;
    Image pageIcon;
    List<Skill> displayed = [];

    static string SortCaption() => sortMode == 1 ? "Name" : sortMode == 2 ? "Level" : "Default";

    /// <summary>
    /// Returns whether the game's own Update should run: true leaves input to the dialog, false
    /// means the pane consumed it. Right moves from the list into the sheet, Left or B returns to
    /// the list, Up and Down scroll the sheet by a tenth, Right enters the buttons and Confirm
    /// clicks the focused one.
    /// </summary>
    public bool Pad() {
      if (!Allowed || !CyribexInput.GamepadActive || CyribexInput.Typing || !CyribexInput.Allows(InputContext.Journal)) return true;
      if (focus == -1) {
        if (CyribexInput.PadDown(PadButton.Right)) { focus = -2; CyribexInput.PadConsume(PadButton.Right); return false; }
        return true;
      }
      if (CyribexInput.PadDown(PadButton.Left) || CyribexInput.PadDown(PadButton.B)) { focus = -1; CyribexInput.PadConsume(PadButton.Left); CyribexInput.PadConsume(PadButton.B); return false; }
      if (focus == -2) {
        ScrollRect scroll = sheet.Area.GetComponentInChildren<ScrollRect>();
        if (CyribexInput.PadDown(PadButton.Down)) { if (scroll != null) scroll.verticalNormalizedPosition = Mathf.Max(0f, scroll.verticalNormalizedPosition - 0.1f); CyribexInput.PadConsume(PadButton.Down); }
        if (CyribexInput.PadDown(PadButton.Up)) { if (scroll != null) scroll.verticalNormalizedPosition = Mathf.Min(1f, scroll.verticalNormalizedPosition + 0.1f); CyribexInput.PadConsume(PadButton.Up); }
        if (CyribexInput.PadDown(PadButton.Right) && buttons.Count > 0) { focus = 0; buttons[focus].GetComponent<Button>().Select(); CyribexInput.PadConsume(PadButton.Right); }
        return false;
      }
      if (buttons.Count == 0) { focus = -2; return false; }
      // Clamps focus in case Show removed buttons since the last frame.
      focus = Mathf.Min(focus, buttons.Count - 1);
      // Wraps in both directions: with 3 buttons Down from 2 goes to 0, and Up from 0 gives (0 + 3
      // - 1) % 3 = 2.
      if (CyribexInput.PadDown(PadButton.Down)) { focus = (focus + 1) % buttons.Count; CyribexInput.PadConsume(PadButton.Down); }
      if (CyribexInput.PadDown(PadButton.Up)) { focus = (focus + buttons.Count - 1) % buttons.Count; CyribexInput.PadConsume(PadButton.Up); }
      Button button = buttons[focus].GetComponent<Button>();
      button.Select();
      if (CyribexInput.PadDown(PadButton.Confirm)) { CyribexInput.PadConsume(PadButton.Confirm); button.onClick.Invoke(); }
      return false;
    }

    /// <summary>
    /// The list is the scroll rect's parent and the frame its parent; without both no pane is made.
    /// The frame grows by 424 by 128, the list grows 104 taller and moves 212 left, half the added
    /// width, and 24 down, leaving room for the sort row.
    /// </summary>
    public static Pane Create(SkillsDialog dialog) {
      RectTransform list = dialog.skillListScrollRect?.transform.parent as RectTransform;
      RectTransform frame = list?.parent as RectTransform;
      if (frame == null || list == null) return null;
      Pane pane = new() { Dialog = dialog, frame = frame, list = list, frameSize = frame.sizeDelta, listPosition = list.anchoredPosition, listSize = list.sizeDelta };
      frame.sizeDelta += new Vector2(424f, 128f);
      list.sizeDelta += new Vector2(0f, 104f);
      list.anchoredPosition += new Vector2(-212f, -24f);
      TMP_Text label = KitCanvas.Text(frame, "Saga_sort_label", "Sort by", 14f, KitAppearance.Color(KitColorRole.Command), TextAlignmentOptions.Left, false);
      label.rectTransform.anchorMin = label.rectTransform.anchorMax = label.rectTransform.pivot = new Vector2(0f, 1f);
      label.rectTransform.anchoredPosition = new(24f, -46f);
      label.rectTransform.sizeDelta = new(64f, 24f);
      // Cycles 0, 1, 2, 0, saves the choice and reruns Setup so the dialog rebuilds its rows in
      // the new order and Open runs again.
      Button sort = KitButton.Create(frame, "Saga_sort", SortCaption(), () => { sortMode = (sortMode + 1) % 3; PlayerPrefs.SetInt("GrindstoneSkills_SkillSort", sortMode); PlayerPrefs.Save(); dialog.Setup(pane.player); }, new Vector2(88f, -46f), new Vector2(92f, 24f));
      pane.sortControl = sort?.gameObject;
      pane.sortLabel = label.gameObject;
      pane.right = new GameObject("Saga_skillinfo", typeof(RectTransform)).transform as RectTransform;
      pane.right.SetParent(frame, false);
      pane.right.anchorMin = pane.right.anchorMax = new Vector2(.5f, 1f);
      pane.right.pivot = new Vector2(0f, 1f);
      // Starts 24 units past the list's right edge, with the list's top and height.
      pane.right.anchoredPosition = new(list.anchoredPosition.x + list.sizeDelta.x / 2f + 24f, list.anchoredPosition.y);
      pane.right.sizeDelta = new(392f, list.sizeDelta.y);
      pane.pageIcon = new GameObject("Saga_skill_icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
      pane.pageIcon.transform.SetParent(pane.right, false);
      pane.pageIcon.preserveAspect = true;
      pane.pageIcon.raycastTarget = false;
      pane.pageIcon.rectTransform.anchorMin = pane.pageIcon.rectTransform.anchorMax = pane.pageIcon.rectTransform.pivot = new(0f, 1f);
      pane.pageIcon.rectTransform.sizeDelta = new(30f, 30f);
      pane.pageTitle = KitCanvas.Text(pane.right, "Saga_skill_title", "", 28f, KitAppearance.Color(KitColorRole.Command));
      if (KitCanvas.Heading != null) pane.pageTitle.font = KitCanvas.Heading;
      pane.pageLevel = KitCanvas.Text(pane.right, "Saga_skill_level", "", 16f, KitAppearance.Color(KitColorRole.Body));
      foreach (TMP_Text text in new[] { pane.pageTitle, pane.pageLevel }) {
        text.rectTransform.anchorMin = text.rectTransform.anchorMax = text.rectTransform.pivot = new Vector2(0f, 1f);
        text.rectTransform.sizeDelta = new(354f, 28f);
      }
      pane.pageTitle.rectTransform.anchoredPosition = new(38f, 0f);
      pane.pageLevel.rectTransform.anchoredPosition = new(38f, -28f);
      // The sheet is built at 1/1.35 of the space below the 52-unit header and then scaled by 1.35
      // so it fills that space with larger content; a 392-wide column gives about 290 before
      // scaling.
      pane.sheet = KitStatSheet.Create(pane.right, "Saga_skill_sheet", new Vector2(0f, -52f), new(pane.right.sizeDelta.x / 1.35f, (pane.right.sizeDelta.y - 52f) / 1.35f));
      if (pane.sheet != null) pane.sheet.Area.localScale = new(1.35f, 1.35f, 1f);
      // Without a sheet the layout changes are undone and no pane is kept.
      if (pane.sheet == null) { pane.Dispose(); return null; }
      return pane;
    }

    /// <summary>
    /// Clearing shown makes Show redraw; the list is re-sorted, and the remembered skill is
    /// selected, or the first row if it is absent.
    /// </summary>
    public void Open(Player owner) {
      player = owner;
      shown = -1;
      focus = -1;
      if (sortControl != null) {
        TMP_Text text = sortControl.GetComponentInChildren<TMP_Text>();
        if (text != null) text.text = SortCaption();
      }
      displayed = Sorted(player);
      int index = displayed.FindIndex(s => s.m_info.m_skill == remembered);
      Dialog.m_selectionIndex = index >= 0 ? index : 0;
      Show(Dialog.m_selectionIndex);
    }

    public void Refresh() {
      // Runs at most once per second of unscaled time, and only while the dialog is active and a
      // row is shown.
      if (Time.unscaledTime < refreshAt || !Dialog.gameObject.activeInHierarchy || shown < 0) return;
      refreshAt = Time.unscaledTime + 1f;
      int index = shown;
      // Clearing shown lets Show redraw the same index with current values.
      shown = -1;
      Show(index);
    }

    public void Show(int index) {
      // Does nothing without a player, when the index is already shown or when it is out of range,
      // including -1.
      if (player == null || index == shown) return;
      List<Skill> skills = displayed;
      if (index < 0 || index >= skills.Count) return;
      shown = index;
      Skill skill = skills[index];
      remembered = skill.m_info.m_skill;
      SkillType type = remembered;
      pageIcon.sprite = skill.m_info.m_icon;
      pageTitle.text = Localization.instance.Localize("$skill_" + type.ToString().ToLowerInvariant());
      pageLevel.text = SagaText.Format("skill_level", skill.m_level.ToString("0.#")) + " - " + (skill.GetLevelPercentage() * 100f).ToString("0.#") + "%";
      // Each status effect's share is found by passing the running level through ModifySkillLevel
      // and keeping changes above 0.001; additive modifiers follow, then the effective level if it
      // differs from the base, then page lines, or only the plain description when there are none.
      sheet.Show(s => {
        float effective = skill.m_level;
        foreach (StatusEffect effect in player.GetSEMan().m_statusEffects) {
          float before = effective;
          effect.ModifySkillLevel(type, ref effective);
          float delta = effective - before;
          if (Mathf.Abs(delta) > .001f) s.Add(Localization.instance.Localize(effect.m_name), delta.ToString("+0.#;-0.#"), Localization.instance.Localize(effect.m_tooltip));
        }
        foreach (SkillModifier modifier in CyribexSkills.Modifiers.For(SkillId.FromRaw((int)type)).Where(m => m.Kind == SkillModifierKind.AdditiveLevel && Mathf.Abs(m.Value) > .001f)) s.Add(modifier.Owner, modifier.Value.ToString("+0.#;-0.#"));
        float level = CyribexSkills.EffectiveLevel(player, type);
        if (Mathf.Abs(level - skill.m_level) > .001f) s.Add(SagaText.Text("effective_level"), level.ToString("0.#"));
        IReadOnlyList<SkillPageLine> pageLines = CyribexSkills.PagesFor(player, type);
        if (pageLines.Count == 0) s.Add(Localization.instance.Localize(skill.m_info.m_description ?? ""), "");
        foreach (SkillPageLine line in pageLines) {
          if (line.Heading) s.Section(Localization.instance.Localize(line.Text));
          else s.Add(Localization.instance.Localize(line.Text), "", Localization.instance.Localize(line.Tooltip));
        }
      });
      Tuple<string, Action>[] rows = actions.Values.Select(action => action((int)type)).Where(row => row != null).ToArray();
      // Info height is the column height minus the 52-unit header, 28 per row and an 8-unit gap
      // when rows exist, but at least 120; a 500 column with two rows gives 500 - 52 - 56 - 8 =
      // 384.
      float infoHeight = Mathf.Max(120f, right.sizeDelta.y - 52f - rows.Length * 28 - (rows.Length > 0 ? 8 : 0));
      sheet.Area.sizeDelta = new(right.sizeDelta.x / 1.35f, infoHeight / 1.35f);
      for (int i = 0; i < rows.Length; i++) {
        Tuple<string, Action> row = rows[i];
        // Existing buttons are reused by position and a new one is created only past the current
        // count.
        Button button = i < buttons.Count ? buttons[i].GetComponent<Button>() : KitButton.Create(right, "Saga_action_" + i, row.Item1, row.Item2, new(8f, -infoHeight - 60f - i * 28), new(376f, 24f));
        if (button == null) continue;
        if (i >= buttons.Count) buttons.Add(button.gameObject);
        button.GetComponent<RectTransform>().anchoredPosition = new(8f, -infoHeight - 60f - i * 28);
        TMP_Text text = button.GetComponentInChildren<TMP_Text>();
        if (text != null) text.text = row.Item1;
        // Old listeners are removed so a reused button runs only this row's callback; exceptions
        // are reported instead of escaping into the UI event.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() => {
          try {
            row.Item2();
          } catch (Exception e) {
            NativeSaga.Report(e, "skill row action");
          }
        });
      }
      // Buttons beyond the current row count are destroyed from the end.
      while (buttons.Count > rows.Length) {
        UnityEngine.Object.Destroy(buttons[^1]);
        buttons.RemoveAt(buttons.Count - 1);
      }
      // If the focused button was removed, focus falls back to the sheet.
      if (focus >= buttons.Count) focus = -2;
    }

    /// <summary>
    /// Restores the frame and list from the values saved in Create and destroys the added objects;
    /// the action buttons live under the right column and go with it.
    /// </summary>
    public void Dispose() {
      buttons.Clear();
      if (right != null) UnityEngine.Object.Destroy(right.gameObject);
      if (frame != null) frame.sizeDelta = frameSize;
      if (list != null) {
        list.anchoredPosition = listPosition;
        list.sizeDelta = listSize;
      }
      if (sortControl != null) UnityEngine.Object.Destroy(sortControl);
      if (sortLabel != null) UnityEngine.Object.Destroy(sortLabel);
    }
  }
  /// <summary>
  /// One entry per dialog that has a pane, looked up by Find.
  /// </summary>
  static readonly List<Pane> panes = [];

  [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Setup))]
  static class Open {
    /// <summary>
    /// Prefix lets SortList reorder during Setup; the Finalizer clears the flag even if Setup
    /// throws and passes any exception on unchanged.
    /// </summary>
    static void Prefix() => preparing = Allowed;
    static Exception Finalizer(Exception __exception) { preparing = false; return __exception; }
    /// <summary>
    /// Creates the pane the first time a dialog is set up and reuses it afterwards.
    /// </summary>
    static void Postfix(SkillsDialog __instance, Player player) {
      if (!Allowed || player == null) return;
      Pane pane = Find(__instance);
      if (pane == null) {
        pane = Pane.Create(__instance);
        if (pane == null) return;
        panes.Add(pane);
      }
      pane.Open(player);
    }
  }

  [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.SkillClicked))]
  static class Click {
    /// <summary>
    /// The clicked row's index matches displayed because both lists were sorted the same way; an
    /// unknown object gives -1, which Show ignores.
    /// </summary>
    static void Postfix(SkillsDialog __instance, GameObject selectedObject) { if (Allowed) Find(__instance)?.Show(__instance.m_elements.IndexOf(selectedObject)); }
  }

  [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Update))]
  static class Follow {
    /// <summary>
    /// Skips the game's Update only when a pane exists and Pad returns false; with no pane the null
    /// result differs from false and the game runs.
    /// </summary>
    static bool Prefix(SkillsDialog __instance) => Find(__instance)?.Pad() != false;

    static void Postfix(SkillsDialog __instance) {
      Pane pane = Find(__instance);
      if (pane == null) return;
      // Once the book is no longer allowed the pane is disposed and forgotten.
      if (!Allowed) {
        pane.Dispose();
        panes.Remove(pane);
        return;
      }
      // With an exclusive gamepad the pane follows the dialog's selection index, since no click
      // patch fires for pad navigation.
      if (ZInput.IsExclusiveGamepadActive() && !ZInput.IsTouchActive()) pane.Show(__instance.m_selectionIndex);
      pane.Refresh();
    }
  }

  /// <summary>
  /// Leases are released in reverse registration order; with the list empty again, a later
  /// Initialize registers everything anew.
  /// </summary>
  public static void Shutdown() {
    foreach (Pane pane in panes) pane.Dispose();
    panes.Clear();
    for (int i = leases.Count - 1; i >= 0; i--) leases[i].Dispose();
    leases.Clear();
    actions.Clear();
  }

  /// <summary>
  /// Returns the effective level for a Player and 0 for any other object.
  /// </summary>
  public static float GetLevel(object player, int type) => player is Player p ? CyribexSkills.EffectiveLevel(p, (SkillType)type) : 0f;

  public static bool SetLevel(object target, int type, float level, float accumulator) {
    // Accepts only the local player with progression active, edit permission for that id, finite
    // values and a non-negative accumulator.
    if (target is not Player player || player != Player.m_localPlayer || !NativeSaga.Active("progression") || !CyribexSkills.EditDecision("com.cyribex.hex").Allowed || float.IsNaN(level) || float.IsInfinity(level) || float.IsNaN(accumulator) || float.IsInfinity(accumulator) || accumulator < 0f) return false;
    SkillType skillType = (SkillType)type;
    if (!global::Skills.IsSkillValid(skillType)) return false;
    Skill skill = player.GetSkills().GetSkill(skillType);
    if (skill == null) return false;
    // The level is clamped to 0..100; the accumulator is cleared at 100 and otherwise capped at
    // the next level's requirement, so a request of level 150 stores 100 with accumulator 0.
    skill.m_level = Mathf.Clamp(level, 0f, 100f);
    skill.m_accumulator = skill.m_level >= 100f ? 0f : Mathf.Min(accumulator, SkillMath.NextLevelRequirement(skill.m_level));
    RecoveryXp.NoteCurrent(player);
    return true;
  }
  /// <summary>
  /// Lists the local player's skills with a type above 0, each with its localized name and the
  /// owning definition's owner or a fixed default; without a local player the list is empty.
  /// </summary>
  public static IReadOnlyList<Tuple<int, string, string>> AllSkills() =>
    Player.m_localPlayer?.GetSkills().m_skills.Where(s => (int)s.m_skill > 0).Select(s => Tuple.Create((int)s.m_skill, Localization.instance.Localize("$skill_" + s.m_skill.ToString().ToLowerInvariant()), CyribexSkills.TryGet(s.m_skill, out CyribexSkill cyribexSkill) ? cyribexSkill.Definition.Owner : "valheim")).ToArray() ?? [];
  /// <summary>
  /// Builds a new map from names to delegates of the public methods on each call.
  /// </summary>
  public static IReadOnlyDictionary<string, Delegate> Capability() => new Dictionary<string, Delegate> {
    ["GetLevel"] = new Func<object, int, float>(GetLevel),
    ["SetLevel"] = new Func<object, int, float, float, bool>(SetLevel),
    ["AllSkills"] = new Func<IReadOnlyList<Tuple<int, string, string>>>(AllSkills),
    ["AddRowAction"] = new Action<string, Func<int, Tuple<string, Action>>>(AddRowAction)
  };
}
