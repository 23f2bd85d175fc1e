// Stand-in for Unity's Input System (UnityEngine.InputSystem.Keyboard, Key, InputAction,
// InputActionAsset, PlayerInput): no devices; the host presses keys and actions, each press
// counting for one frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End,
        Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5
    }

    // One-frame press: a press made during frame N (or between frames N and N+1) is seen
    // throughout frame N+1 only. Time.frameCount counts the frame being run.
    internal struct Tap
    {
        private int frame;

        public void Press()
        {
            frame = Time.frameCount + 1;
        }

        public bool Now
        {
            get { return frame != 0 && frame == Time.frameCount; }
        }
    }

    public class ButtonControl
    {
        internal Tap tap;

        public bool wasPressedThisFrame { get { return tap.Now; } }
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Keyboard
    {
        private static Keyboard instance;
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        /// <summary>
        /// Never null here, unlike the Input System, where it is null when no keyboard is present.
        /// </summary>
        public static Keyboard current
        {
            get { return instance ??= new Keyboard(); }
        }

        public KeyControl this[Key key]
        {
            get
            {
                if (key == Key.None || !Enum.IsDefined(typeof(Key), key)) throw new ArgumentOutOfRangeException(nameof(key));
                if (!keys.TryGetValue(key, out KeyControl c)) keys[key] = c = new KeyControl();
                return c;
            }
        }

        public KeyControl spaceKey { get { return this[Key.Space]; } }

        // The host's key press, seen during the next frame.
        public void Press(Key key)
        {
            this[key].tap.Press();
        }
    }

    public class InputAction
    {
        private Tap tap;

        public string name { get; }
        // The key that also triggers the action (Key.None for none).
        public Key binding { get; set; }

        public InputAction(string name = null, Key binding = Key.None)
        {
            this.name = name;
            this.binding = binding;
        }

        public void Press()
        {
            tap.Press();
        }

        /// <summary>
        /// No Enable call is needed here, unlike the Input System, where a disabled action never
        /// reports a press.
        /// </summary>
        public bool WasPressedThisFrame()
        {
            return tap.Now || (binding != Key.None && Keyboard.current[binding].wasPressedThisFrame);
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        public List<InputAction> actions = new List<InputAction>();

        /// <summary>
        /// Matches the action name only, ignoring case; the Input System also accepts a map/action
        /// path or an action id.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            foreach (InputAction a in actions)
            {
                if (string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase)) return a;
            }
            if (throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in asset", nameof(actionNameOrId));
            return null;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }
}
