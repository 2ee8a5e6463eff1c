// Stand-in for Unity's immediate-mode GUI. Nothing is drawn: every label, button and text field of
// a frame's repaint is recorded in order (buttons and fields numbered from 1) as GUI.Screen. The
// host clicks number N for the next frame; typed characters and pressed keys reach OnGUI as KeyDown
// events, which the focused (by default the first) text field takes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, KeyDown, KeyUp, Repaint, Layout, Used }

    public enum KeyCode { None, Backspace, Tab, Return, Escape, Space, Delete, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextClipping { Overflow, Clip }

    public class Event
    {
        internal static readonly List<Event> Queued = new List<Event>();
        public static Event current { get; internal set; } = new Event { type = EventType.Repaint };

        public EventType type;
        public KeyCode keyCode;
        public char character;

        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent("");
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public int fontSize = 13;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public TextClipping clipping;
        public RectOffset border = new RectOffset();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            // border is shared with the original rather than copied, so changing one style's
            // RectOffset fields changes the other's. In Unity the copy has its own.
            border = other.border;
        }

        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };

        public static GUIStyle none => new GUIStyle();

        /// Text measured at a fixed glyph width of 0.55 of the font size.
        public Vector2 CalcSize(GUIContent content) =>
            new Vector2(GUI.Plain(content.text).Length * fontSize * 0.55f, fontSize * 1.3f);

        public float CalcHeight(GUIContent content, float width)
        {
            int perLine = Math.Max(1, (int)(width / (fontSize * 0.55f)));
            int lines = GUI.Plain(content.text).Split('\n').Sum(l => wordWrap ? Math.Max(1, (l.Length + perLine - 1) / perLine) : 1);
            return lines * fontSize * 1.3f;
        }
    }

    public class GUISkin
    {
        public GUIStyle verticalScrollbar = new GUIStyle();
    }

    /// One recorded element of a frame's GUI: a label, button or text field (those two numbered).
    public class GuiItem
    {
        public string Kind;
        public string Text;
        public int Number;
        public bool Enabled = true;

        public override string ToString() => Number == 0 ? Text
            : $"[{Number}] " + (Kind == "field" ? $"<{Text}_>" : Text) + (Enabled ? "" : " (disabled)");
    }

    public static class GUI
    {
        public static int depth;
        public static bool enabled = true;
        public static Color color = Color.white, backgroundColor = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin = new GUISkin();

        /// What the last frame's repaint showed.
        public static List<GuiItem> Screen { get; private set; } = new List<GuiItem>();
        static List<GuiItem> recording;
        static int counter, click, focus;
        static bool fieldSeen;

        internal static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]+>", "");

        /// Clicks button (or focuses field) number `n` of the next frame.
        public static void Click(int n) => click = n;

        /// Types text as KeyDown events of the next frame.
        public static void Type(string text)
        {
            foreach (var c in text) Event.Queued.Add(new Event { type = EventType.KeyDown, character = c });
        }

        internal static void RunFrame(List<MonoBehaviour> behaviours)
        {
            var events = Event.Queued.ToList();
            Event.Queued.Clear();
            events.Add(new Event { type = EventType.Repaint });
            foreach (var e in events)
            {
                Event.current = e;
                recording = e.type == EventType.Repaint ? new List<GuiItem>() : null;
                counter = 0;
                fieldSeen = false;
                foreach (var b in behaviours.Where(b => !b.destroyed && b.isActiveAndEnabled))
                {
                    enabled = true;
                    color = Color.white;
                    matrix = Matrix4x4.identity;
                    Engine.Call(b, "OnGUI");
                }
                if (recording != null) Screen = recording;
            }
            click = 0;
            recording = null;
        }

        static int Record(string kind, string text, bool numbered)
        {
            int n = numbered ? ++counter : 0;
            if (recording != null && (numbered || !string.IsNullOrEmpty(text)))
                recording.Add(new GuiItem { Kind = kind, Text = Plain(text), Number = n, Enabled = enabled });
            return n;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text, false);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("label", content.text, false);
        public static void DrawTexture(Rect position, Texture2D image) { }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            int n = Record("button", text, true);
            // A click is reported only in the Repaint pass, because recording is set only then.
            // Unity reports it while handling the mouse event and returns false during Repaint.
            return recording != null && enabled && n == click;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            var e = Event.current;
            int n = counter + 1;
            if (recording != null && n == click) focus = n;
            bool focused = focus == n || (focus == 0 && !fieldSeen);
            fieldSeen = true;
            if (enabled && focused && e.type == EventType.KeyDown)
            {
                if (e.keyCode == KeyCode.Backspace && text.Length > 0) { text = text.Substring(0, text.Length - 1); e.Use(); }
                else if (e.character != '\0' && !char.IsControl(e.character))
                {
                    if (text.Length < maxLength) text += e.character;
                    e.Use();
                }
            }
            Record("field", text, true);
            return text;
        }

        /// <summary>
        /// The scroll position comes back unchanged and nothing is clipped, so every item inside
        /// the view is recorded. Unity clips content to the view and changes the position when the
        /// user scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal,
            bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => scrollPosition;

        public static void EndScrollView() { }
    }
}
