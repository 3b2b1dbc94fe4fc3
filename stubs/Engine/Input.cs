/*
 * Stand-in for the Input System keyboard. The host fills Keyboard.Held with the keys down and
 * Keyboard.PressedThisFrame with those that went down this frame, and clears the latter each frame.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8,
        Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5,
    }

    public class Keyboard
    {
        /// <summary>
        /// A keyboard always exists here unless the host sets this to null, while Unity gives null
        /// when no keyboard is connected.
        /// </summary>
        public static Keyboard? current { get; set; } = new();
        public static readonly HashSet<Key> Held = new();
        public static readonly HashSet<Key> PressedThisFrame = new();

        /// <summary>
        /// Each read builds a new control, while Unity hands back the keyboard's one KeyControl for
        /// that key, so two reads here are never the same object.
        /// </summary>
        public KeyControl this[Key key] => new(key);
        public ButtonControl ctrlKey => new(Key.LeftCtrl, Key.RightCtrl);
        public ButtonControl shiftKey => new(Key.LeftShift, Key.RightShift);
        public KeyControl rKey => this[Key.R];
        public KeyControl gKey => this[Key.G];
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private readonly Key[] keys;

        public ButtonControl(params Key[] keys) => this.keys = keys;

        public bool isPressed => keys.Any(k => Keyboard.Held.Contains(k) || Keyboard.PressedThisFrame.Contains(k));
        public bool wasPressedThisFrame => keys.Any(Keyboard.PressedThisFrame.Contains);
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(Key key) : base(key) { }
    }
}
