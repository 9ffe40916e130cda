// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUIStyle, GUISkin, Event, Screen) (the real engine can't be had here).
// Nothing is drawn. Each frame's labels are kept as (rect, text) so the screen can be printed, and the
// player's clicks and keys are handed to OnGUI as Events: one queued input per frame, else a Repaint.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current = new Event { type = EventType.Repaint };
        public EventType type;
        public Vector2 mousePosition;
        public int button;
        public KeyCode keyCode;
        public void Use() { type = EventType.Used; }
    }

    public enum TextClipping { Overflow, Clip }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public static readonly GUIStyle none = new GUIStyle();
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public TextClipping clipping;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { normal = { textColor = new Color(0.9f, 0.9f, 0.9f) }, wordWrap = true, richText = true };
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static int depth;
        public static GUISkin skin = new GUISkin();

        // Where the player's pointer is, top-left origin, y down.
        public static Vector2 MousePosition;
        static readonly Queue<Event> queued = new Queue<Event>();
        static readonly List<(Rect rect, string text)> drawn = new List<(Rect rect, string text)>();
        static List<(Rect rect, string text)> last = new List<(Rect rect, string text)>();
        static readonly Stack<Vector2> groups = new Stack<Vector2>();
        static Vector2 offset;

        // The texts the last finished frame drew, in screen coordinates, rich-text tags removed.
        public static IReadOnlyList<(Rect rect, string text)> LastFrame => last;

        public static void QueueClick(Vector2 screenPos, int button = 0)
        {
            MousePosition = screenPos;
            queued.Enqueue(new Event { type = EventType.MouseDown, mousePosition = screenPos, button = button });
        }

        public static void QueueKey(KeyCode key)
        {
            queued.Enqueue(new Event { type = EventType.KeyDown, keyCode = key, mousePosition = MousePosition });
        }

        public static void BeginFrame()
        {
            drawn.Clear(); groups.Clear(); offset = Vector2.zero;
            Event.current = queued.Count > 0 ? queued.Dequeue() : new Event { type = EventType.Repaint, mousePosition = MousePosition };
        }

        public static void EndFrame()
        {
            last = new List<(Rect rect, string text)>(drawn);
            Event.current = new Event { type = EventType.Repaint, mousePosition = MousePosition };
        }

        static readonly Regex tags = new Regex("</?(b|i|u|s|size|color|material|quad|style|sprite)(=[^>]*)?>", RegexOptions.IgnoreCase);

        static void Record(Rect r, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            text = tags.Replace(text, "");
            var at = new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height);
            // A drop shadow is the same text drawn a hair off: keep only the last one.
            float near = Mathf.Max(2f, r.height * 0.1f);
            if (drawn.Count > 0 && drawn[drawn.Count - 1].text == text
                && Mathf.Abs(drawn[drawn.Count - 1].rect.x - at.x) <= near && Mathf.Abs(drawn[drawn.Count - 1].rect.y - at.y) <= near)
                drawn.RemoveAt(drawn.Count - 1);
            drawn.Add((at, text));
        }

        public static void Label(Rect position, string text, GUIStyle style) { Record(position, text); }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record(position, text);
            var e = Event.current;
            if (e.type != EventType.MouseDown || e.button != 0 || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        // Inside a group, rects and the event's mouse position are relative to the group's corner.
        public static void BeginGroup(Rect position)
        {
            var corner = new Vector2(position.x, position.y);
            groups.Push(corner);
            offset += corner;
            Event.current.mousePosition -= corner;
        }

        public static void EndGroup()
        {
            var corner = groups.Pop();
            offset -= corner;
            Event.current.mousePosition += corner;
        }
    }
}
