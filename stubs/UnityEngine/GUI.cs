// Stand-in for the Unity engine's immediate-mode GUI (IMGUI): the skin and its styles, the current event that the
// frame driver sets while it sends OnGUI, and the drawing calls, which return without drawing (buttons are never
// pressed, text fields keep their text).
using System;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public EventType type;
        public static Event current { get; set; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIContent
    {
        public string text;
        public Texture image;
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
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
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
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
    }

    public sealed class GUILayoutOption { internal GUILayoutOption() { } }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = ScriptableObject.CreateInstance<GUISkin>();
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static bool Button(Rect r, string text) => false;
        public static bool Button(Rect r, string text, GUIStyle style) => false;
        public static bool Button(Rect r, Texture image, GUIStyle style) => false;
        public static bool Button(Rect r, GUIContent content, GUIStyle style) => false;
        public static void Label(Rect r, string text) { }
        public static void Label(Rect r, string text, GUIStyle style) { }
        public static void Box(Rect r, string text) { }
        public static void DrawTexture(Rect r, Texture image) { }
        public static Rect Window(int id, Rect r, WindowFunction func, string title) { func?.Invoke(id); return r; }
        public static void DragWindow(Rect r) { }
        public static string TextField(Rect r, string text) => text;
        public static string TextField(Rect r, string text, int maxLength) => text;
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption Height(float h) => new GUILayoutOption();
        public static void Space(float pixels) { }
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) => false;
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => false;
        public static string TextField(string text, params GUILayoutOption[] options) => text;
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => text;
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
    }
}
