// Stand-in for the Unity engine's immediate-mode GUI (IMGUI): the skin and its styles, the current event that the
// frame driver sets while it sends OnGUI, and the drawing calls, which draw nothing but keep the texts shown in the
// frame (GUI.Shown); a button is pressed when a caller named it with GUI.Press; text fields keep their text, take what a
// caller typed into the field drawn after a label (GUI.Type), and the field with the keyboard focus takes Input.inputString.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public EventType type;
        public static Event current { get; set; }
        public int button;
        public Vector2 mousePosition;
        public Vector2 delta;
        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }

    public class GUIContent
    {
        public string text;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public Font font { get; set; }
        public TextClipping clipping { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            font = other.font; clipping = other.clipping;
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; richText = other.richText;
        }
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 12;
            return new Vector2((content?.text?.Length ?? 0) * size * 0.6f, size + 4f);
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
    }

    public sealed class GUILayoutOption { internal GUILayoutOption() { } }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = ScriptableObject.CreateInstance<GUISkin>();
        public static bool enabled { get; set; } = true;
        static readonly List<string> shown = new List<string>();
        static readonly HashSet<string> pressed = new HashSet<string>();
        static int shownFrame = -1;
        static readonly Dictionary<string, string> typed = new Dictionary<string, string>();
        static string lastShown, nextName, focused;

        /// <summary>The texts drawn (labels, buttons, window titles) in the current or last run frame.</summary>
        public static IReadOnlyList<string> Shown => shownFrame == Time.frameCount ? shown : (IReadOnlyList<string>)Array.Empty<string>();

        /// <summary>The player clicks the button with that text the next time it is drawn.</summary>
        public static void Press(string text) => pressed.Add(text);

        /// <summary>The player clicks into the text field drawn after the text label and types text over what it held.</summary>
        public static void Type(string label, string text) => typed[label] = text;

        internal static void Show(string text)
        {
            if (shownFrame != Time.frameCount) { shownFrame = Time.frameCount; shown.Clear(); places.Clear(); }
            if (!string.IsNullOrEmpty(text)) shown.Add(text);
            lastShown = text;
        }

        static readonly List<KeyValuePair<string, Rect>> places = new List<KeyValuePair<string, Rect>>();

        /// <summary>Where the labels with that text were drawn in the current or last run frame (GUI space, y down).</summary>
        public static List<Rect> ShownAt(string text) => shownFrame == Time.frameCount ? places.FindAll(p => p.Key == text).ConvertAll(p => p.Value) : new List<Rect>();

        static void Show(string text, Rect r) { Show(text); places.Add(new KeyValuePair<string, Rect>(text, r)); }

        internal static string Field(string text)
        {
            bool focus = nextName != null && nextName == focused;
            nextName = null;
            if (focus) return (text ?? "") + Input.inputString;
            return lastShown != null && typed.Remove(lastShown, out string t) ? t : text;
        }

        public static void SetNextControlName(string name) => nextName = name;
        public static void FocusControl(string name) => focused = name;

        /// <summary>A disabled control shows, and a press on it is lost.</summary>
        internal static bool Clicked(string text) { Show(text); return text != null && pressed.Remove(text) && enabled; }

        public static bool Button(Rect r, string text) => Clicked(text);
        public static bool Button(Rect r, string text, GUIStyle style) => Clicked(text);
        public static bool Button(Rect r, Texture image, GUIStyle style) => false;
        public static bool Button(Rect r, GUIContent content, GUIStyle style) => Clicked(content?.text);
        public static void Label(Rect r, string text) => Show(text, r);
        public static void Label(Rect r, string text, GUIStyle style) => Show(text, r);
        public static void DrawTexture(Rect r, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) { }
        public static Rect Window(int id, Rect r, WindowFunction func, string title) { Show(title); func?.Invoke(id); return r; }
        public static void DragWindow(Rect r) { }
        public static string TextField(Rect r, string text, int maxLength) => Field(text);
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption Height(float h) => new GUILayoutOption();
        public static void Space(float pixels) { }
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Show(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Show(text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.Field(text);
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
    }
}
