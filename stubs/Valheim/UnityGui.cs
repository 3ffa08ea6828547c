// Stand-in for Unity's IMGUI (GUI, GUILayout, GUILayoutUtility, GUIUtility, GUISkin, GUIStyle, Event): nothing is
// drawn. Layout is a plain stack of rects, the same in every pass of a frame; Repaint records the texts drawn in
// StubEngine.LastDrawn; a MouseDown hits the first enabled visible button under it; a ScrollWheel moves a scroll view.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown, ScrollWheel, Repaint, Layout, Used }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event(EventType.Layout, Vector2.zero, Vector2.zero);
        public EventType type;
        public Vector2 delta;
        internal readonly Vector2 screen;
        internal Event(EventType type, Vector2 screen, Vector2 delta) { this.type = type; this.screen = screen; this.delta = delta; }
        public Vector2 mousePosition => screen - Gui.Top.origin; // in the current window, area or scroll view
        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) => this.text = text;
    }

    public sealed class GUILayoutOption
    {
        internal readonly char kind; // 'W'idth, 'H'eight, 'E'xpandWidth
        internal readonly float value;
        internal GUILayoutOption(char kind, float value) { this.kind = kind; this.value = value; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => (RectOffset)MemberwiseClone();
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset();
        public int fontSize;
        public bool wordWrap, richText;
        public TextAnchor alignment;
        public TextClipping clipping;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); padding = other.padding.Copy();
            fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText; alignment = other.alignment; clipping = other.clipping;
        }
        internal string Plain(string text) => richText ? Regex.Replace(text, "<[^<>]*>", "") : text;
        // Lines times line height (font size + 4) plus padding; wrapped lines estimated at half the font size a character.
        public float CalcHeight(GUIContent content, float width)
        {
            int size = fontSize > 0 ? fontSize : 13;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / (size * 0.5f)));
            int lines = Plain(content.text ?? "").Split('\n').Sum(line => wordWrap ? Math.Max(1, (line.Length + perLine - 1) / perLine) : 1);
            return lines * (size + 4) + padding.vertical;
        }
    }

    public class GUISkin : Object
    {
        public GUIStyle window, button, label, box;
        internal static readonly GUISkin Default = new GUISkin
        {
            name = "GameSkin",
            window = new GUIStyle { padding = new RectOffset(8, 8, 20, 8), alignment = TextAnchor.UpperCenter },
            button = new GUIStyle { padding = new RectOffset(6, 6, 4, 4), alignment = TextAnchor.MiddleCenter },
            label = new GUIStyle { padding = new RectOffset(2, 2, 2, 2), wordWrap = true },
            box = new GUIStyle { padding = new RectOffset(4, 4, 4, 4), alignment = TextAnchor.UpperCenter }
        };
        internal override Object Copy(Transform parent) => new GUISkin
        { name = name, window = new GUIStyle(window), button = new GUIStyle(button), label = new GUIStyle(label), box = new GUIStyle(box) };
    }

    // One layout group: its coordinate space (screen origin of local (0,0), visible screen rect, enclosing scroll
    // viewport) and the rect it stacks its entries in, top to bottom or left to right.
    internal sealed class Group
    {
        public Vector2 origin;
        public Rect clip, view, r;
        public bool horizontal;
        public float used, cross;
        public int scroll = -1;
        public Vector2 pos;
        public float visible;
        public Group Inner(Rect rect, bool horizontal) => new Group { origin = origin, clip = clip, view = view, r = rect, horizontal = horizontal };
        public Rect Add(float width, float height)
        {
            var rect = horizontal ? new Rect(r.x + used, r.y, width, height) : new Rect(r.x, r.y + used, width, height);
            used += horizontal ? width : height;
            cross = Math.Max(cross, horizontal ? height : width);
            return rect;
        }
    }

    internal static class Gui
    {
        private static readonly List<Group> stack = new List<Group> { new Group() };
        private static readonly Dictionary<(object, int), float> heights = new Dictionary<(object, int), float>();
        private static readonly Dictionary<(object, int), Vector2> scrolled = new Dictionary<(object, int), Vector2>();
        private static object owner;
        private static int scrolls;
        internal static Rect Last;
        internal static Group Top => stack[stack.Count - 1];
        internal static void NewFrame() { heights.Clear(); scrolled.Clear(); }
        internal static void Begin(object behaviour, Event e)
        {
            Event.current = e;
            var screen = new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height);
            stack.Clear();
            stack.Add(new Group { clip = screen, r = screen });
            owner = behaviour;
            scrolls = 0;
            GUI.skin = null;
            GUI.enabled = true;
            GUI.color = GUI.contentColor = GUI.backgroundColor = Color.white;
        }
        internal static void Push(Group g) => stack.Add(g);
        internal static Group Pop() { Group g = Top; stack.RemoveAt(stack.Count - 1); return g; }
        internal static Rect Screen(Rect local) => new Rect(local.x + Top.origin.x, local.y + Top.origin.y, local.width, local.height);
        internal static Rect Cut(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Max(0, Math.Min(a.xMax, b.xMax) - x), Math.Max(0, Math.Min(a.yMax, b.yMax) - y));
        }
        private static float? Option(GUILayoutOption[] options, char kind) => options.FirstOrDefault(o => o.kind == kind)?.value;

        // The next entry of the current group: width from the options or the rest of the group, height from the
        // options or from height(width).
        internal static Rect Place(float naturalWidth, Func<float, float> height, GUILayoutOption[] options)
        {
            Group g = Top;
            float width = Option(options, 'W') ?? (Option(options, 'E') == 0 ? naturalWidth : g.horizontal ? g.r.width - g.used : g.r.width);
            return Last = g.Add(width, Option(options, 'H') ?? height(width));
        }
        internal static void BeginGroup(bool horizontal)
        {
            Group g = Top;
            Push(g.Inner(g.horizontal ? new Rect(g.r.x + g.used, g.r.y, g.r.width - g.used, g.r.height)
                : new Rect(g.r.x, g.r.y + g.used, g.r.width, g.r.height - g.used), horizontal));
        }
        internal static void EndGroup()
        {
            Group g = Pop();
            Last = Top.Add(g.horizontal && Top.horizontal ? g.used : g.r.width, g.horizontal ? g.cross : g.used);
        }
        internal static void BeginArea(Rect rect, GUIStyle style)
        {
            RectOffset p = style?.padding ?? new RectOffset();
            Push(new Group { origin = Top.origin + rect.position, clip = Cut(Top.clip, Screen(rect)), view = Top.view,
                r = new Rect(p.left, p.top, rect.width - p.horizontal, rect.height - p.vertical) });
        }

        // The visible rect fills the rest of the group; content below it lies outside the clip. A wheel turn over it
        // moves the position that the next BeginScrollView of this view returns (this frame's next pass).
        internal static Vector2 BeginScrollView(Vector2 position)
        {
            Group g = Top;
            // No scroll bars are drawn or reserved here, so the whole remaining space is the
            // viewport, unlike Unity, which takes room for scroll bars.
            Rect view = Last = g.horizontal ? g.Add(g.r.width - g.used, g.r.height) : g.Add(g.r.width, g.r.height - g.used);
            var key = (owner, scrolls++);
            if (scrolled.TryGetValue(key, out Vector2 moved)) { position = moved; scrolled.Remove(key); }
            if (heights.TryGetValue(key, out float content)) position.y = Math.Max(0, Math.Min(position.y, content - view.height));
            Rect screen = Screen(view), clip = Cut(g.clip, screen);
            Push(new Group { origin = screen.position - position, clip = clip, view = clip, r = new Rect(0, 0, view.width, float.PositiveInfinity),
                scroll = key.Item2, pos = position, visible = view.height });
            return position;
        }
        internal static void EndScrollView()
        {
            Group g = Pop();
            Event e = Event.current;
            if (e.type == EventType.Layout) heights[(owner, g.scroll)] = g.used;
            if (e.type != EventType.ScrollWheel || !g.clip.Contains(e.screen)) return;
            scrolled[(owner, g.scroll)] = new Vector2(g.pos.x, Math.Max(0, Math.Min(g.pos.y + e.delta.y * StubEngine.ScrollLine, g.used - g.visible)));
            e.Use();
        }

        internal static bool Control(Rect local, string text, string kind, GUIStyle style)
        {
            Group g = Top;
            Event e = Event.current;
            Rect screen = Screen(local);
            if (e.type == EventType.Repaint && !string.IsNullOrEmpty(text))
                StubEngine.LastDrawn.Add(new StubEngine.Drawn { Text = style.Plain(text), Kind = kind, Screen = screen,
                    Visible = g.clip.Contains(screen.center), Enabled = GUI.enabled, ScrollViewport = g.view });
            // A button reports a click on MouseDown here; Unity's GUI.Button returns true on the
            // MouseUp that follows a press on it.
            if (kind != "button" || e.type != EventType.MouseDown || !GUI.enabled || !screen.Contains(e.screen) || !g.clip.Contains(e.screen)) return false;
            e.Use();
            return true;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        private static GUISkin current;
        public static GUISkin skin { get => current ?? GUISkin.Default; set => current = value; }
        public static bool enabled { get; set; } = true;
        /// <summary>
        /// These colors are stored but nothing in this stub reads them, unlike Unity, which tints
        /// what it draws.
        /// </summary>
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;

        // Calls func at once, in the window's own coordinates (clientRect is in screen coordinates).
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            RectOffset p = skin.window.padding;
            var screen = new Rect(0, 0, Screen.width, Screen.height);
            if (Event.current.type == EventType.Repaint)
                StubEngine.LastDrawn.Add(new StubEngine.Drawn { Text = text, Kind = "window", Screen = clientRect, Visible = true, Enabled = enabled });
            Gui.Push(new Group { origin = clientRect.position, clip = Gui.Cut(screen, clientRect),
                r = new Rect(p.left, p.top, clientRect.width - p.horizontal, clientRect.height - p.vertical) });
            func(id);
            Gui.Pop();
            return clientRect;
        }
        public static bool Button(Rect position, string text) => Button(position, text, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Gui.Control(position, text, "button", style);
        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Gui.Control(position, text, "label", style);
        /// <summary>
        /// Textures are neither drawn nor recorded in StubEngine.LastDrawn, unlike Unity, which
        /// draws them.
        /// </summary>
        public static void DrawTexture(Rect position, Texture2D image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture2D image, Rect texCoords) { }
        /// <summary>
        /// This empty body leaves the window fixed; in Unity, dragging inside position moves the
        /// window.
        /// </summary>
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption('W', width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption('H', height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption('E', expand ? 1 : 0);
        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            Gui.Control(Gui.Place(0, w => style.CalcHeight(new GUIContent(text), w), options), text, "label", style);
        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) =>
            Gui.Control(Gui.Place(0, w => style.CalcHeight(new GUIContent(text), w), options), text, "button", style);
        public static void BeginArea(Rect screenRect) => Gui.BeginArea(screenRect, null);
        public static void BeginArea(Rect screenRect, GUIStyle style) => Gui.BeginArea(screenRect, style);
        public static void EndArea() => Gui.Pop();
        public static void BeginHorizontal() => Gui.BeginGroup(true);
        public static void EndHorizontal() => Gui.EndGroup();
        public static void BeginVertical() => Gui.BeginGroup(false);
        public static void EndVertical() => Gui.EndGroup();
        public static Vector2 BeginScrollView(Vector2 scrollPosition) => Gui.BeginScrollView(scrollPosition);
        public static void EndScrollView() => Gui.EndScrollView();
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => Gui.Place(width, _ => height, options);
        /// <summary>
        /// In this stub this is the real placement in every pass; during Unity's Layout event it is
        /// a dummy rect of (0, 0, 1, 1).
        /// </summary>
        public static Rect GetLastRect() => Gui.Last;
    }

    public static class GUIUtility
    {
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => guiPoint + Gui.Top.origin;
    }
}
