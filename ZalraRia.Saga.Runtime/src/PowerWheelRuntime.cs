/*
 * Runs a hold-to-open power wheel that is polled each frame. Step reads the bindings, aim and
 * confirm or cancel buttons and feeds them to a session tick. A commit selects the chosen boss
 * power, and the HUD panel of wedges is rebuilt or refreshed. Static fields carry state between
 * frames: the session, the built wedges, cached texts, the accumulated aim and a stepped override.
 * claimedFrame and CapturesLook feed Blocks, which the Harmony patches consult to still the view,
 * drop attack and movement buttons, report a radial as open and keep Escape from pausing.
 * ClaimButtons runs from both the Player.Update prefix and Step, caching the frame's d-pad
 * direction in padDir before consuming those buttons so Aim can still see the push.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Powers;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Saga.Runtime {
    /// Hold a key; move to aim at a boss's wedge; release to pick.
    public static class PowerWheelRuntime {
        /// <summary>
        /// Holds whether the wheel is open and which wedge is highlighted; Tick turns each frame's
        /// inputs into a signal.
        /// </summary>
        static readonly PowerWheelSession session = new();
        static KitHudPanel hud;
        /// <summary>
        /// One entry per boss, in the same order as shownBosses, so a wedge index equals the
        /// session highlight and the index into the boss array.
        /// </summary>
        static readonly List<Wedge> wedges = [];
        static string layout = "";
        /// <summary>
        /// Last frame on which the wheel held input; -1 means none.
        /// </summary>
        static int claimedFrame = -1;
        /// <summary>
        /// Frame for which padDir was read, so the direction is taken from the buttons once per
        /// frame before they are consumed.
        /// </summary>
        static int padFrame = -1;
        static int padDir;
        /// <summary>
        /// Copy of the boss array the panel was built for, compared element by element to decide
        /// whether to rebuild.
        /// </summary>
        static Boss[] shownBosses = Array.Empty<Boss>();
        /// <summary>
        /// Last texts written to the centre labels, kept so unchanged text is not reassigned every
        /// frame.
        /// </summary>
        static string centerShown = "";
        static string hintShown = "";
        static TMP_Text centerName, centerHint;
        /// <summary>
        /// Accumulated cursor, kept within the unit circle; it is cleared on each fresh opening.
        /// </summary>
        static Vector2 aim;
        /// <summary>
        /// Wedge index picked by notch steps; it overrides the aim vector until the mouse or stick
        /// moves.
        /// </summary>
        static int? stepped;
        static bool toldNone;

        public static bool CapturesLook { get; private set; }

        public static void Poll() {
            // Any exception is reported and the whole wheel shut down, which also drops
            // CapturesLook so the game gets its input back.
            try { Step(); } catch (Exception e) { NativeSaga.Report(e, "power wheel"); Shutdown(); }
        }

        /// <summary>
        /// Clears every piece of per-open state and the UI; Step calls it on every frame where its
        /// preconditions fail, and repeated calls leave the same state.
        /// </summary>
        public static void Shutdown() {
            session.Reset();
            aim = Vector2.zero;
            stepped = null;
            toldNone = false;
            CapturesLook = false;
            claimedFrame = -1;
            padDir = 0;
            padFrame = -1;
            DestroyUi();
        }

        static void Step() {
            var player = Player.m_localPlayer;
            var settings = Plugin.Settings;
            // Without a player, settings, HUD or UI permission the wheel closes and nothing else
            // is read.
            if (!Plugin.AllowsUi || player == null || settings == null || Hud.instance == null) { Shutdown(); return; }
            // Marking the frame before Tick means a frame on which the wheel closes is still
            // recorded as claimed.
            if (session.IsOpen) claimedFrame = Time.frameCount;

            var enabled = NativeSaga.Active("powers");
            // With every attuned power active at once there is nothing to pick.
            var activateAll = settings.Get(SagaSettings.Powers.ActivateAllAttuned);
            // With powers inactive the list is empty, so Shows sees zero bosses.
            var bosses = enabled ? NativePowers.WheelBosses(player) : [];

            // canOpen is false while the game's own radial is up, because both read the same axes.
            var canOpen = CyribexInput.Allows(InputContext.Ui) && player.TakeInput() && !player.IsDead()
                && !player.InPlaceMode() && !player.InCutscene() && !player.IsTeleporting() && !GameRadialOpen();

            var keyBound = KeyBound(settings);
            var padBound = PadBound(settings);
            var keyHeld = KeyHeld(settings);
            var padHeld = PadHeld(settings);
            // Edges only: pressed is true on the frame the key or pad button goes down, which is
            // what lets toldNone reset between presses.
            var pressed = KeyDown(settings) || PadEdge(settings);

            // A press with nothing to pick says so once per press.
            if (pressed && enabled && !activateAll && canOpen && bosses.Length == 0) {
                if (!toldNone) player.Message(MessageHud.MessageType.Center, SagaText.Text("power_wheel_none"));
                toldNone = true;
            } else if (!pressed) toldNone = false;

            int? aimed = null;
            // Aim is read only while open, so a closed wheel leaves the cursor state untouched.
            if (session.IsOpen) aimed = Aim(bosses.Length);

            // Confirm needs an aimed wedge; with nothing aimed an A press does nothing.
            var confirm = session.IsOpen && aimed.HasValue && Confirm(settings);
            var cancel = EscapeDown() || CancelPad(settings);
            // Tick gets whether the wheel may show, whether its binding is held, cancel, confirm
            // and the aimed index, and returns the signal and committed index.
            var result = session.Tick(
                PowerWheelRules.Shows(enabled, activateAll, bosses.Length, keyBound || padBound) && canOpen,
                keyHeld || padHeld, cancel, confirm, aimed);

            // A fresh opening starts with the cursor clear, wherever it was left.
            if (result.Signal == PowerWheelSignal.Opened) { aim = Vector2.zero; stepped = null; }
            // The committed index is bounds-checked against this frame's bosses, since the list
            // can change between frames.
            if (result.Signal == PowerWheelSignal.Commit
                && result.Index is { } index && index >= 0 && index < bosses.Length)
                NativePowers.TrySelectWheel(player, bosses[index]);

            CapturesLook = session.IsOpen;
            if (CapturesLook) claimedFrame = Time.frameCount;
            ClaimButtons();

            // Once closed the panel is destroyed; it is rebuilt from scratch on the next opening.
            if (!session.IsOpen) { DestroyUi(); return; }
            Present(player, bosses, session.Highlight);
        }

        /// Whether the game's own input is held back this frame.
        static bool Blocks() => PowerWheelCapture.BlocksGame(CapturesLook, claimedFrame, Time.frameCount);

        /// The game's own radial menu reads the same axes the wheel does, so it has to be asked rather than guessed at.
        static bool GameRadialOpen() {
            // Reads the activeSelf flag of the game's radial menu object; a missing HUD or menu
            // counts as closed.
            var hud = Hud.instance;
            return hud != null && hud.m_radialMenu != null && hud.m_radialMenu.gameObject.activeSelf;
        }

        /// Escape, read directly. `ZInput.GetButtonDown` re-reports a button already down across contexts, so asking it
        /// whether Escape was pressed this frame says yes for as long as the wheel stays open, which closed it at once.
        static bool EscapeDown() => ZInput.GetKeyDown(KeyCode.Escape, true) || Input.GetKeyDown(KeyCode.Escape);

        /// Keeps the game from also using what was pressed to aim.
        static void ClaimButtons() {
            // Nothing is read or consumed unless the wheel is holding input this frame.
            if (!Blocks()) return;
            // The first call in a frame reads the direction; a later call in the same frame reuses
            // padDir, because the buttons are consumed below.
            if (padFrame != Time.frameCount) {
                padDir = 0;
                if (CyribexInput.PadDown(PadButton.DPadRight) || CyribexInput.PadDown(PadButton.RightStickRight))
                    padDir = 1;
                else if (CyribexInput.PadDown(PadButton.DPadLeft) || CyribexInput.PadDown(PadButton.RightStickLeft))
                    padDir = -1;
                padFrame = Time.frameCount;
            }
            CyribexInput.PadConsume(PadButton.DPadLeft);
            CyribexInput.PadConsume(PadButton.DPadRight);
            CyribexInput.PadConsume(PadButton.RightStickLeft);
            CyribexInput.PadConsume(PadButton.RightStickRight);
            // Also clears the game's routed buttons so the same press does not trigger game
            // actions.
            foreach (var routed in PowerWheelCapture.RoutedButtons) ZInput.ResetButtonStatus(routed);
        }

        /// Mouse movement aims directly; the right stick points with full deflection or not at all. Unaimed is no wedge.
        static int? Aim(int count) {
            // Raw mouse deltas are scaled by 0.06: a move of 5 units on X adds 0.3 to aim.x, and
            // the sum is clamped back to unit length.
            var moveX = Input.GetAxisRaw("Mouse X");
            var moveY = Input.GetAxisRaw("Mouse Y");
            // Movement under 0.02 in total counts as no mouse input, so jitter does not clear a
            // stepped pick.
            var fromMouse = Mathf.Abs(moveX) + Mathf.Abs(moveY) > 0.02f;
            aim += new Vector2(moveX, moveY) * 0.06f;
            if (aim.sqrMagnitude > 1f) aim = aim.normalized;

            // Stick Y is negated so pushing up gives positive y, matching Mouse Y.
            var stick = new Vector2(ZInput.GetJoyRightStickX(), -ZInput.GetJoyRightStickY());
            // 0.1225 is 0.35 squared, so the stick counts only once deflected at least 0.35 from
            // centre.
            var fromPad = stick.sqrMagnitude >= 0.1225f;
            if (fromMouse || fromPad) stepped = null;
            // The stick replaces the aim outright rather than adding to it, clamped to length 1.
            if (fromPad) aim = stick.sqrMagnitude > 1f ? stick.normalized : stick;

            // One notch per push, read once per frame.
            var direction = 0;
            // When ClaimButtons already read this frame, its cached direction is used, since the
            // buttons it consumed may no longer report down.
            if (padFrame == Time.frameCount) direction = padDir;
            else if (CyribexInput.PadDown(PadButton.DPadRight) || CyribexInput.PadDown(PadButton.RightStickRight))
                direction = 1;
            else if (CyribexInput.PadDown(PadButton.DPadLeft) || CyribexInput.PadDown(PadButton.RightStickLeft))
                direction = -1;
            // Stepping starts from the last stepped pick, or else the current highlight; e.g. with
            // 5 wedges and highlight 4, a right notch passes 4, 5 and +1 to PowerWheelAim.Step.
            if (direction != 0) stepped = PowerWheelAim.Step(stepped ?? session.Highlight, count, direction);

            // A stepped pick wins; otherwise PowerWheelAim.Wedge works out the wedge from the aim
            // vector, with 0.35 passed in.
            return stepped ?? PowerWheelAim.Wedge(count, aim.x, aim.y, 0.35);
        }

        /// <summary>
        /// A key counts as bound only if the config entry exists and has a main key other than
        /// None.
        /// </summary>
        static bool KeyBound(SagaConfig settings)
            => settings.WheelKey is { } key && key.Value.MainKey != KeyCode.None;

        static bool KeyHeld(SagaConfig settings) => KeyBound(settings)
            && CyribexInput.Held(settings.WheelKey, InputContext.Ui);

        static bool KeyDown(SagaConfig settings) => KeyBound(settings)
            && CyribexInput.Pressed(settings.WheelKey, InputContext.Ui);

        /// <summary>
        /// Unbound, or a setting name GamepadMap cannot parse, leaves no pad binding; the enum's
        /// name is what gets parsed.
        /// </summary>
        static bool TryPad(SagaConfig settings, out PadButton button) {
            button = default;
            var chosen = settings.Get(SagaSettings.Powers.PowerWheelGamepad);
            return chosen != PowerWheelPad.Unbound && GamepadMap.TryParse(chosen.ToString(), out button);
        }

        static bool PadBound(SagaConfig settings) => TryPad(settings, out _);

        static bool PadHeld(SagaConfig settings)
            => TryPad(settings, out var button) && CyribexInput.PadHeld(button);

        static bool PadEdge(SagaConfig settings)
            => TryPad(settings, out var button) && CyribexInput.PadDown(button);

        /// A-button chooses the aimed wedge, unless A is itself the wheel's binding.
        static bool Confirm(SagaConfig settings) {
            if (!CyribexInput.PadDown(PadButton.A)) return false;
            return !TryPad(settings, out var button) || button != PadButton.A;
        }

        /// <summary>
        /// Likewise B cancels only when it is not the wheel's binding.
        /// </summary>
        static bool CancelPad(SagaConfig settings) {
            if (!CyribexInput.PadDown(PadButton.B)) return false;
            return !TryPad(settings, out var button) || button != PadButton.B;
        }

        /// <summary>
        /// Rebuilds when the panel is missing or the boss list changed, then refreshes colours,
        /// labels and centre text each frame.
        /// </summary>
        static void Present(Player player, Boss[] bosses, int? highlight) {
            if (hud == null || hud.Root == null || !SameBosses(bosses)) {
                Build(bosses, string.Join(",", bosses));
                shownBosses = (Boss[])bosses.Clone();
            }
            // Build can fail to create the panel, leaving nothing to draw this frame.
            if (hud == null) return;
            Center();
            // The ring and each box draw their own fill, so the panel's own background is hidden.
            hud.Update(true, false, 1f, 0.94f);
            HideBacking();

            var idle = KitAppearance.Color(KitColorRole.Text);
            var disabled = KitAppearance.Color(KitColorRole.SecondaryText);
            var fillColor = KitAppearance.Color(KitColorRole.Control);
            var border = KitAppearance.Color(KitColorRole.Border);

            for (var i = 0; i < wedges.Count; i++) {
                var wedge = wedges[i];
                var selected = highlight is { } target && target == i;
                wedge.Ring.color = border;
                // Only the highlighted wedge shows its border ring.
                wedge.Ring.enabled = selected;
                wedge.Fill.color = fillColor;
                wedge.Label.color = wedge.Activatable ? idle : disabled;
                var text = NativePowers.WheelLabel(wedge.Boss);
                // Label text is assigned only when it changed.
                if (wedge.Shown != text) {
                    wedge.Label.text = text;
                    wedge.Shown = text;
                }
            }

            // No highlight, or one outside the built wedges, leaves pick null and the centre asks
            // the player to choose.
            var pick = highlight is { } at && at >= 0 && at < wedges.Count ? wedges[at] : null;
            var heading = pick == null ? SagaText.Text("power_wheel_choose") : NativePowers.WheelLabel(pick.Boss);
            if (centerShown != heading) { centerName.text = heading; centerShown = heading; }
            centerName.color = KitAppearance.Color(KitColorRole.Header);

            // An aimed wedge that cannot be activated names itself as unavailable; otherwise the
            // hint says to release.
            var hint = pick is { Activatable: false }
                ? SagaText.Format("power_wheel_unavailable", NativePowers.WheelLabel(pick.Boss))
                : SagaText.Text("power_wheel_release");
            if (hintShown != hint) { centerHint.text = hint; hintShown = hint; }
            centerHint.color = disabled;
        }

        static bool SameBosses(Boss[] bosses) {
            // Order matters: the same bosses in another order forces a rebuild, since indexes map
            // to positions.
            if (shownBosses.Length != bosses.Length) return false;
            for (var i = 0; i < bosses.Length; i++) if (shownBosses[i] != bosses[i]) return false;
            return true;
        }

        /// <summary>
        /// Destroying first empties wedges, so the new wedges are numbered from 0 in boss order.
        /// </summary>
        static void Build(Boss[] bosses, string layoutKey) {
            DestroyUi();
            layout = layoutKey;
            var boxes = new WheelBox[bosses.Length];
            // Arrange fills one box per boss and returns the square panel size and the middle area
            // for the centre text.
            PowerWheelLayout.Arrange(bosses.Length, out var panel, boxes, out var middle);
            var span = (float)panel.Width;
            hud = KitHudPanel.Create(Hud.instance.transform, "Saga_power_wheel", new Vector2(span, span),
                Vector2.zero, "com.cyribex.saga", "Saga_power_wheel");
            if (hud == null) return;
            for (var i = 0; i < bosses.Length; i++) {
                var box = boxes[i];
                var w = (float)box.Width;
                var h = (float)box.Height;
                var root = new GameObject("Saga_wheel_" + bosses[i], typeof(RectTransform));
                root.transform.SetParent(hud.Content, false);
                Place((RectTransform)root.transform, new Vector2((float)box.X, (float)box.Y), new Vector2(w, h));
                // The ring stands padded outside the box on every side: a 200x60 box at (0,0) gets
                // a 208x68 ring at (-4,-4).
                var ring = Round(root.transform, "ring", new Vector2(-padded, -padded), new Vector2(w + padded * 2f, h + padded * 2f));
                var fill = Round(root.transform, "fill", Vector2.zero, new Vector2(w, h));
                var icon = NativePowers.WheelIcon(bosses[i]);
                // Text starts 8 in, or 46 with an icon (8 margin, 32 icon, 6 gap), and loses 8
                // more on the right.
                var textLeft = 8f;
                if (icon != null) {
                    const float size = 32f;
                    var image = new GameObject("icon", typeof(RectTransform), typeof(Image));
                    image.transform.SetParent(root.transform, false);
                    var picture = image.GetComponent<Image>();
                    picture.sprite = icon;
                    picture.preserveAspect = true;
                    picture.raycastTarget = false;
                    Place((RectTransform)image.transform, new Vector2(8f, 10f), new Vector2(size, size));
                    textLeft = 46f;
                }
                var label = KitCanvas.Text(root.transform, "name", "", 15f, Color.white, TextAlignmentOptions.MidlineLeft, true);
                Place(label.rectTransform, new Vector2(textLeft, 6f), new Vector2(w - textLeft - 8f, 40f));
                label.overflowMode = TextOverflowModes.Ellipsis;
                wedges.Add(new Wedge {
                    Boss = bosses[i], Ring = ring, Fill = fill, Label = label,
                    Activatable = NativePowers.WheelCanActivate(bosses[i])
                });
            }
            centerName = KitCanvas.Text(hud.Content, "choice", "", 22f, Color.white, TextAlignmentOptions.Center, true);
            if (KitCanvas.Heading != null) centerName.font = KitCanvas.Heading;
            // The choice name takes the top 28 units of the middle area; the hint starts 30 below
            // its top and fills the rest.
            Place(centerName.rectTransform, new Vector2((float)middle.X, (float)middle.Y), new Vector2((float)middle.Width, 28f));

            centerHint = KitCanvas.Text(hud.Content, "hint", "", 14f, Color.white, TextAlignmentOptions.Center, true);
            Place(centerHint.rectTransform, new Vector2((float)middle.X, (float)middle.Y + 30f),
                new Vector2((float)middle.Width, (float)middle.Height - 30f));
            HideBacking();
            Center();
        }

        static void HideBacking() {
            if (hud?.Root == null) return;
            var background = KitPanel.Background(hud.Root);
            if (background != null) background.enabled = false;
        }

        static Image Round(Transform parent, string name, Vector2 at, Vector2 size) {
            var image = new GameObject(name, typeof(RectTransform), typeof(Image));
            image.transform.SetParent(parent, false);
            var picture = image.GetComponent<Image>();
            picture.sprite = RoundedFill.Sprite;
            picture.type = Image.Type.Sliced;
            picture.raycastTarget = false;
            Place((RectTransform)image.transform, at, size);
            return picture;
        }

        /// <summary>
        /// Anchors and pivot sit at the top-left, and y is negated, so positive y in layout moves
        /// an element down.
        /// </summary>
        static void Place(RectTransform rect, Vector2 at, Vector2 size) {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(at.x, -at.y);
            rect.sizeDelta = size;
        }

        /// <summary>
        /// Centres the panel in its parent: a 1920x1080 area and a 600x600 panel give (660, 240).
        /// </summary>
        static void Center() {
            if (hud?.Root?.parent is not RectTransform area) return;
            var size = hud.Root.sizeDelta;
            hud.SetPosition(new Vector2((area.rect.width - size.x) * 0.5f, (area.rect.height - size.y) * 0.5f));
        }

        /// How far the ring and the selection border stand outside their slot.
        const float padded = 4f;

        /// <summary>
        /// Resetting the caches together with the panel makes the next Present rebuild and rewrite
        /// every text.
        /// </summary>
        static void DestroyUi() {
            hud?.Dispose();
            hud = null;
            centerName = null;
            centerHint = null;
            wedges.Clear();
            layout = "";
            shownBosses = [];
            centerShown = "";
            hintShown = "";
        }

        sealed class Wedge {
            public Boss Boss;
            public Image Ring, Fill;
            public TMP_Text Label;
            public bool Activatable;
            /// <summary>
            /// Last label written, compared so unchanged text is not reassigned.
            /// </summary>
            public string Shown = "";
        }

        /// The mouse is the pointer while this is open, so the view has to stand still.
        [HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
        static class Look {
            /// <summary>
            /// Runs last among prefixes so the zeroed look is what reaches the player.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Prefix(Player __instance, ref Vector2 mouseLook) {
                if (__instance == Player.m_localPlayer && Blocks()) mouseLook = Vector2.zero;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        static class Controls {
            static void Prefix(Player __instance,
                ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
                ref bool jump, ref bool dodge) {
                // Only the local player is affected and only while the wheel holds input.
                if (__instance != Player.m_localPlayer || !Blocks()) return;
                attack = attackHold = secondaryAttack = secondaryAttackHold = jump = dodge = false;
            }
        }

        /// Claimed where the frame begins, ahead of the scans that read these same axes.
        [HarmonyPatch(typeof(Player), "Update")]
        static class Claim {
            /// <summary>
            /// Marks the claim and consumes the aim buttons at the start of the player's update,
            /// before its input reads this frame.
            /// </summary>
            static void Prefix(Player __instance) {
                if (__instance != Player.m_localPlayer) return;
                if (CapturesLook) claimedFrame = Time.frameCount;
                ClaimButtons();
            }
        }

        /// Tells the game a radial is open while the wheel holds input.
        [HarmonyPatch(typeof(Hud), nameof(Hud.InRadial))]
        static class Radial {
            /// <summary>
            /// Runs last so the forced true is not overwritten by other postfixes.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(ref bool __result) {
                if (Blocks()) __result = true;
            }
        }

        /// Pausing under the wheel would strand an open menu and a held key at once.
        [HarmonyPatch(typeof(Menu), "Update")]
        static class Pause {
            /// <summary>
            /// Menu.Update is skipped only while the wheel holds input, the menu is closed and
            /// Escape went down this frame, so that Escape closes the wheel without opening the
            /// pause menu.
            /// </summary>
            static bool Prefix(Menu __instance) {
                if (!Blocks() || __instance == null || __instance.m_root == null || __instance.m_root.gameObject.activeSelf) return true;
                if (!ZInput.GetKeyDown(KeyCode.Escape, true) && !Input.GetKeyDown(KeyCode.Escape)) return true;
                return false;
            }
        }
    }
}
