// Stand-in for the maker's framework "Crucible", written from Saga's calls alone; not the real
// library. Keyboard and gamepad reads over the engine's Input state, with per-frame consumption.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>Where input is wanted: over the game's UI, or in the skills journal.</summary>
    public enum InputContext { Ui, Journal }

    public enum PadButton
    {
        A, B, Confirm,
        Left, Right, Up, Down,
        DPadLeft, DPadRight,
        RightStickLeft, RightStickRight,
        LeftShoulder, RightShoulder, LeftTrigger, RightTrigger,
        LeftStick, RightStick, Back, Start
    }

    /// <summary>Names a setting may use for a gamepad button.</summary>
    public static class GamepadMap
    {
        static readonly Dictionary<string, PadButton> names = new Dictionary<string, PadButton>(StringComparer.OrdinalIgnoreCase)
        {
            ["LeftShoulder"] = PadButton.LeftShoulder, ["RightShoulder"] = PadButton.RightShoulder,
            ["LeftTrigger"] = PadButton.LeftTrigger, ["RightTrigger"] = PadButton.RightTrigger,
            ["LeftStick"] = PadButton.LeftStick, ["RightStick"] = PadButton.RightStick,
            ["Back"] = PadButton.Back, ["Start"] = PadButton.Start,
        };

        public static bool TryParse(string name, out PadButton button)
        {
            button = default;
            return name != null && names.TryGetValue(name.Trim(), out button);
        }
    }

    public static class CyribexInput
    {
        /// <summary>
        /// Pad buttons as the engine reports them: face, shoulder, stick and menu buttons are
        /// joystick keys; the d-pad, sticks and triggers are axes pushed past half way.
        /// </summary>
        static readonly Dictionary<PadButton, KeyCode> keys = new Dictionary<PadButton, KeyCode>
        {
            [PadButton.A] = KeyCode.JoystickButton0, [PadButton.Confirm] = KeyCode.JoystickButton0,
            [PadButton.B] = KeyCode.JoystickButton1,
            [PadButton.LeftShoulder] = KeyCode.JoystickButton4, [PadButton.RightShoulder] = KeyCode.JoystickButton5,
            [PadButton.Back] = KeyCode.JoystickButton6, [PadButton.Start] = KeyCode.JoystickButton7,
            [PadButton.LeftStick] = KeyCode.JoystickButton8, [PadButton.RightStick] = KeyCode.JoystickButton9,
        };

        static readonly Dictionary<PadButton, (string Axis, float Sign)[]> axes = new Dictionary<PadButton, (string, float)[]>
        {
            [PadButton.DPadLeft] = new[] { ("JoyDPadX", -1f) },
            [PadButton.DPadRight] = new[] { ("JoyDPadX", 1f) },
            [PadButton.RightStickLeft] = new[] { ("JoyRightStickX", -1f) },
            [PadButton.RightStickRight] = new[] { ("JoyRightStickX", 1f) },
            [PadButton.LeftTrigger] = new[] { ("JoyLTrigger", 1f) },
            [PadButton.RightTrigger] = new[] { ("JoyRTrigger", 1f) },
            // Navigation follows the d-pad or the left stick.
            [PadButton.Left] = new[] { ("JoyDPadX", -1f), ("JoyLeftStickX", -1f) },
            [PadButton.Right] = new[] { ("JoyDPadX", 1f), ("JoyLeftStickX", 1f) },
            [PadButton.Up] = new[] { ("JoyDPadY", 1f), ("JoyLeftStickY", 1f) },
            [PadButton.Down] = new[] { ("JoyDPadY", -1f), ("JoyLeftStickY", -1f) },
        };

        /// <summary>Per button: the frame last read, whether it was held then and the frame before.</summary>
        static readonly Dictionary<PadButton, (int Frame, bool Held, bool Before)> seen = new Dictionary<PadButton, (int, bool, bool)>();
        static readonly Dictionary<PadButton, int> consumed = new Dictionary<PadButton, int>();

        static bool Raw(PadButton button)
        {
            if (keys.TryGetValue(button, out KeyCode key) && Input.GetKey(key)) return true;
            if (axes.TryGetValue(button, out var list))
                foreach (var (axis, sign) in list)
                    if (Input.GetAxisRaw(axis) * sign > 0.5f) return true;
            return false;
        }

        static (bool Held, bool Before) State(PadButton button)
        {
            int frame = Time.frameCount;
            if (seen.TryGetValue(button, out var last) && last.Frame == frame) return (last.Held, last.Before);
            bool before = seen.TryGetValue(button, out last) && last.Frame == frame - 1 && last.Held;
            bool held = Raw(button);
            seen[button] = (frame, held, before);
            return (held, before);
        }

        static bool Consumed(PadButton button) => consumed.TryGetValue(button, out int frame) && frame == Time.frameCount;

        public static bool PadHeld(PadButton button) => !Consumed(button) && State(button).Held;

        /// <summary>Pressed on this frame, and not yet consumed by someone else this frame.</summary>
        public static bool PadDown(PadButton button)
        {
            if (Consumed(button)) return false;
            var state = State(button);
            return state.Held && !state.Before;
        }

        /// <summary>Hides the button from every later read on this frame.</summary>
        public static void PadConsume(PadButton button)
        {
            State(button);
            consumed[button] = Time.frameCount;
        }

        /// <summary>The game's own judgement of whether the gamepad is the device in use.</summary>
        public static bool GamepadActive => ZInput.IsExclusiveGamepadActive();

        /// <summary>The console, the chat or a text dialog has the keyboard.</summary>
        public static bool Typing => global::Console.IsVisible() || Chat.instance != null && Chat.instance.HasFocus() || TextInput.IsVisible();

        /// <summary>
        /// Nothing reaches the game while text is typed or the pause menu is up; the UI context also
        /// yields to the open inventory.
        /// </summary>
        public static bool Allows(InputContext context)
            => !Typing && !Menu.IsVisible() && (context != InputContext.Ui || !InventoryGui.IsVisible());

        public static bool Held(ConfigEntry<KeyboardShortcut> shortcut, InputContext context)
            => shortcut != null && Allows(context) && Input.GetKey(shortcut.Value.MainKey) && Modifiers(shortcut.Value);

        public static bool Pressed(ConfigEntry<KeyboardShortcut> shortcut, InputContext context)
            => shortcut != null && Allows(context) && Input.GetKeyDown(shortcut.Value.MainKey) && Modifiers(shortcut.Value);

        static bool Modifiers(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None) return false;
            foreach (KeyCode modifier in shortcut.Modifiers) if (!Input.GetKey(modifier)) return false;
            return true;
        }
    }
}
