// Stand-in for the Unity engine's immediate-mode GUI (a plain stand-in, not the engine). Layout is
// not computed: the Repaint pass records what is drawn, in order, for the host's screen printout,
// and an input pass lets a host action hit one control by its text.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, KeyDown, KeyUp, Repaint, Layout, Used }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Event
    {
        public EventType type { get; internal set; } = EventType.Layout;
        /// <summary>
        /// Event.current is one shared object in this stub that always exists, with its type set by
        /// the host's passes; in Unity it is null outside OnGUI.
        /// </summary>
        public static Event current { get; } = new Event();
    }

    public sealed class ExitGUIException : Exception { }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; private set; } = new GUIStyleState();
        public GUIStyleState hover { get; private set; } = new GUIStyleState();
        public GUIStyleState active { get; private set; } = new GUIStyleState();
        public GUIStyleState focused { get; private set; } = new GUIStyleState();
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public RectOffset padding { get; set; }
        public RectOffset border { get; set; }
        public RectOffset margin { get; set; }
        public float fixedHeight { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); onNormal = other.onNormal.Copy(); hover = other.hover.Copy();
            active = other.active.Copy(); focused = other.focused.Copy();
            fontStyle = other.fontStyle; fontSize = other.fontSize; padding = other.padding; border = other.border;
            margin = other.margin; fixedHeight = other.fixedHeight; wordWrap = other.wordWrap; alignment = other.alignment;
        }
    }

    public class GUISkin
    {
        public GUIStyle window { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle textField { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public class TextEditor
    {
        public bool allSelected { get; private set; }

        /// <summary>
        /// SelectAll only sets a flag in this stub, while Unity selects the text of the field being
        /// edited.
        /// </summary>
        public void SelectAll() => allSelected = true;
    }

    public static class GUIUtility
    {
        private static readonly Dictionary<(Type, int), object> States = new Dictionary<(Type, int), object>();
        private static int _keyboard;

        public static int keyboardControl
        {
            get { return _keyboard; }
            set { _keyboard = value; if (value == 0) Imgui.focusedName = ""; }
        }

        public static object GetStateObject(Type t, int controlId)
        {
            if (!States.TryGetValue((t, controlId), out var o)) States[(t, controlId)] = o = Activator.CreateInstance(t);
            return o;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;

        /// <summary>The window's function runs at once; the window keeps the rect it was given.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Imgui.Title(text);
            func(id);
            return clientRect;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Imgui.Label(text);
        /// <summary>
        /// The image is ignored here: only the rect and GUI.color are recorded, where Unity draws
        /// the texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) => Imgui.Rect(position, color);
        /// <summary>
        /// DragWindow does nothing in this stub, while Unity lets the user move the window by
        /// dragging inside the given rect.
        /// </summary>
        public static void DragWindow(Rect position) { }
        public static void SetNextControlName(string name) => Imgui.nextName = name;
        public static string GetNameOfFocusedControl() => GUIUtility.keyboardControl != 0 ? Imgui.focusedName : "";
    }

    public static class GUILayout
    {
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Imgui.Button(text, style);
        public static bool Toggle(bool value, string text) => Imgui.Toggle(value, text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Imgui.Label(text);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => Imgui.TextField(text);
        /// <summary>
        /// The slider changes only through a queued slide action here, where Unity drags it with
        /// the mouse.
        /// </summary>
        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] options) => Imgui.Slider(value, min, max);
        public static void BeginHorizontal() => Imgui.BeginGroup();
        public static void EndHorizontal() => Imgui.EndGroup();
        public static void BeginVertical(GUIStyle style) { }
        public static void EndVertical() { }
        /// <summary>
        /// The scroll position comes back unchanged in this stub, while Unity returns the position
        /// after the user scrolls and clips the content to the view.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] options) => scroll;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        /// <summary>
        /// These options carry no size and nothing reads them, unlike Unity, where they set a
        /// control's width, height or stretching in the layout.
        /// </summary>
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption Height(float h) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// GetRect gives a rect at the origin with the asked size, while Unity reserves that space
        /// in the current layout and returns the rect where it was placed.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }

    /// <summary>
    /// Host-side: runs the GUI passes of a frame, records the Repaint pass and carries one queued
    /// action (gui, slide or type) into an input pass.
    /// </summary>
    public static class Imgui
    {
        private class Action
        {
            public string kind, target, value, text;
            public int nth, seen;
            public bool armed, done, failed;
        }

        private enum Pass { Layout, Input, Repaint }

        private static Pass _pass;
        private static Action _pending;
        private static List<string> _lines = new List<string>(), _group;
        private static int _depth, _controlId;
        internal static string nextName, focusedName = "";

        /// <summary>What the last Repaint pass drew, line by line.</summary>
        public static IReadOnlyList<string> LastScreen { get; private set; } = new List<string>();

        /// <summary>kind is gui, slide or type; nth picks the Nth match in drawing order.</summary>
        public static void Queue(string kind, string target, int nth, string value, string text) =>
            _pending = new Action { kind = kind, target = target.Trim(), nth = nth, value = value, text = text };

        internal static void Passes(System.Action onGui)
        {
            Run(Pass.Layout, EventType.Layout, onGui);
            if (_pending != null)
            {
                Run(Pass.Input, EventType.MouseUp, onGui);
                if (!_pending.done || _pending.failed) Console.WriteLine("no control: " + _pending.text);
                _pending = null;
            }
            _lines = new List<string>();
            Run(Pass.Repaint, EventType.Repaint, onGui);
            LastScreen = _lines;
        }

        private static void Run(Pass pass, EventType type, System.Action onGui)
        {
            _pass = pass;
            Event.current.type = type;
            _depth = 0;
            _group = null;
            _controlId = 0;
            GUI.enabled = true;
            GUI.color = Color.white;
            GUI.matrix = Matrix4x4.identity;
            onGui();
            EndGroup();
        }

        private static void Record(string item)
        {
            if (_pass != Pass.Repaint) return;
            if (!GUI.enabled && !item.StartsWith("#")) item = "~" + item;
            if (_group != null) _group.Add(item);
            else _lines.Add(item);
        }

        internal static void BeginGroup()
        {
            if (_depth++ == 0) _group = new List<string>();
        }

        internal static void EndGroup()
        {
            if (_depth == 0) return;
            if (--_depth > 0) return;
            if (_group != null && _group.Count > 0 && _pass == Pass.Repaint) _lines.Add(string.Join(" | ", _group));
            _group = null;
        }

        internal static void Title(string text)
        {
            EndGroup();
            if (_pass == Pass.Repaint) _lines.Add("== " + text + " ==");
        }

        internal static void Rect(Rect r, Color c) => Record("#rect " + r + " " + c);

        /// <summary>The Nth control of that text takes the action; a disabled one refuses it.</summary>
        private static bool Hit(string kind, string text)
        {
            Action a = _pending;
            if (_pass != Pass.Input || a == null || a.done || a.kind != kind || text.Trim() != a.target) return false;
            if (++a.seen != a.nth) return false;
            return Take(a);
        }

        private static bool Take(Action a)
        {
            a.done = true;
            if (!GUI.enabled) { a.failed = true; return false; }
            // Clicking another control takes the keyboard focus from a text field.
            if (a.kind != "type") GUIUtility.keyboardControl = 0;
            return true;
        }

        internal static bool Button(string text, GUIStyle style)
        {
            bool on = style != null && style.fontStyle == FontStyle.Bold;
            Record(on ? "[*" + text + "*]" : "[" + text + "]");
            return Hit("gui", text);
        }

        internal static bool Toggle(bool value, string text)
        {
            Record((value ? "[x]" : "[ ]") + text);
            return Hit("gui", text) ? !value : value;
        }

        internal static void Label(string text)
        {
            Record(text);
            Action a = _pending;
            if (_pass == Pass.Input && a != null && !a.done && !a.armed && a.kind != "gui" && text.Trim() == a.target && ++a.seen == a.nth)
                a.armed = true;
        }

        internal static float Slider(float value, float min, float max)
        {
            Record("{" + Num.F(value) + "}");
            Action a = _pending;
            if (_pass != Pass.Input || a == null || a.done || a.kind != "slide" || !a.armed || !Take(a)) return value;
            return Mathf.Clamp(float.Parse(a.value, CultureInfo.InvariantCulture), min, max);
        }

        internal static string TextField(string text)
        {
            int id = ++_controlId;
            string name = nextName;
            nextName = null;
            Record("<" + text + ">");
            Action a = _pending;
            if (_pass != Pass.Input || a == null || a.done || a.kind != "type") return text;
            if (!a.armed && !(name != null && name == a.target && ++a.seen == a.nth)) return text;
            if (!Take(a)) return text;
            GUIUtility.keyboardControl = id;
            focusedName = name ?? "";
            return a.value;
        }
    }
}
