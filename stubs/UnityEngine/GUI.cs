// Stand-in for the Unity engine's immediate-mode GUI (IMGUI): the skin and its styles, and the current event
// that the frame driver sets while it sends OnGUI.
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public EventType type;
        public static Event current { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle button = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = ScriptableObject.CreateInstance<GUISkin>();
    }
}
