// Stand-in for Unity's Input System: Key and Keyboard.current, whose [key].wasPressedThisFrame holds
// for the frame after Press. A pressed key also reaches OnGUI as a KeyDown event.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Keyboard
    {
        /// <summary>
        /// This keyboard always exists, unlike the Input System, where Keyboard.current is null
        /// when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public KeyControl this[Key key]
        {
            get
            {
                if (key == Key.None) throw new ArgumentOutOfRangeException(nameof(key));
                if (!keys.TryGetValue(key, out var control)) keys[key] = control = new KeyControl();
                return control;
            }
        }

        /// Presses a key for the next frame.
        public void Press(Key key)
        {
            this[key].wasPressedThisFrame = true;
            Enum.TryParse(key == Key.Enter ? "Return" : key.ToString(), out KeyCode code);
            Event.Queued.Add(new Event { type = EventType.KeyDown, keyCode = code });
        }

        internal void EndFrame()
        {
            foreach (var control in keys.Values) control.wasPressedThisFrame = false;
        }
    }
}
