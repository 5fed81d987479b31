// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUILayoutUtility, styles, Event). Each
// frame's OnGUI pass records the controls drawn, in order; a click or typed text queued through
// Simulation reaches the matching control in the next pass. Layout rects are simply stacked.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum GuiControlKind
    {
        Label,
        Button,
        TextField
    }

    /// <summary>One control drawn in an OnGUI pass. Buttons and text fields are numbered from 1; labels get 0.</summary>
    public sealed class GuiControl
    {
        public GuiControlKind Kind { get; internal set; }
        public string Text { get; internal set; }
        public bool Enabled { get; internal set; }
        public int Number { get; internal set; }
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight,
        MiddleLeft, MiddleCenter, MiddleRight,
        LowerLeft, LowerCenter, LowerRight
    }

    public enum EventType
    {
        MouseDown,
        MouseUp,
        Repaint,
        Layout
    }

    public class Event
    {
        public static Event current { get; } = new Event();

        public EventType type { get; set; } = EventType.Repaint;
        public Vector2 mousePosition { get; set; }
    }

    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        public void Apply()
        {
        }
    }

    public class GUIContent
    {
        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            fixedHeight = other.fixedHeight;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            focused = Copy(other.focused);
            onNormal = Copy(other.onNormal);
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public float fixedHeight { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();

        private static GUIStyleState Copy(GUIStyleState state) => new GUIStyleState { background = state.background, textColor = state.textColor };
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
        public GUIStyle textField { get; } = new GUIStyle();
        public GUIStyle window { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal float _width = -1f;
        internal float _height = -1f;
    }

    public static class GUI
    {
        internal static List<GuiControl> s_drawn = new List<GuiControl>();
        internal static int s_pendingClick;
        internal static string s_pendingText;
        private static float s_layoutY;
        private static int s_lastNumber;
        internal static Rect s_lastRect;

        public delegate void WindowFunction(int id);

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>Calls the window function and returns the rect unchanged.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            // Unlike Unity, which runs window functions later in the GUI pass and returns a rect
            // that dragging may have moved, this stub calls func at once and never moves the
            // window.
            func(id);
            return clientRect;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record(GuiControlKind.Label, text, position);

        public static bool Button(Rect position, string text, GUIStyle style) => Record(GuiControlKind.Button, text, position);

        /// <summary>
        /// Empty here, so no control ever takes keyboard focus, whereas Unity moves focus to the
        /// named control.
        /// </summary>
        public static void FocusControl(string name)
        {
        }

        /// <summary>
        /// The name is dropped in this stub, so FocusControl has nothing to find; Unity attaches it
        /// to the next control.
        /// </summary>
        public static void SetNextControlName(string name)
        {
        }

        /// <summary>
        /// Does nothing in this stub; Unity lets the window be dragged by its title area.
        /// </summary>
        public static void DragWindow()
        {
        }

        internal static string TextField(Rect position, string text)
        {
            if (s_pendingText != null && enabled)
            {
                text = s_pendingText;
                s_pendingText = null;
            }

            Record(GuiControlKind.TextField, text, position);
            return text;
        }

        /// <summary>Records the control; true when it is the enabled control that the queued click is for.</summary>
        private static bool Record(GuiControlKind kind, string text, Rect position)
        {
            int number = kind == GuiControlKind.Label ? 0 : ++s_lastNumber;

            s_drawn.Add(new GuiControl { Kind = kind, Text = text ?? string.Empty, Enabled = enabled, Number = number });
            if (number == 0 || number != s_pendingClick || !enabled) return false;
            Event.current.mousePosition = position.center;
            return kind == GuiControlKind.Button;
        }

        internal static Rect NextRect(GUILayoutOption[] options)
        {
            float width = 200f;
            float height = 20f;
            foreach (GUILayoutOption option in options)
            {
                if (option._width >= 0f) width = option._width;
                if (option._height >= 0f) height = option._height;
            }

            s_lastRect = new Rect(0f, s_layoutY, width, height);
            s_layoutY += height;
            return s_lastRect;
        }

        internal static void Space(float pixels) => s_layoutY += pixels;

        internal static void BeginPass()
        {
            s_drawn = new List<GuiControl>();
            s_layoutY = 0f;
            s_lastNumber = 0;
            enabled = true;
            color = Color.white;
            Event.current.type = s_pendingClick > 0 ? EventType.MouseDown : EventType.Repaint;
        }

        internal static void EndPass()
        {
            s_pendingClick = 0;
            Event.current.type = EventType.Repaint;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption { _width = width };

        public static GUILayoutOption Height(float height) => new GUILayoutOption { _height = height };

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(GUI.NextRect(options), text, style);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(GUI.NextRect(options), text, style);

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.TextField(GUI.NextRect(options), text);

        public static void Space(float pixels) => GUI.Space(pixels);

        /// <summary>
        /// Empty here, so controls between BeginHorizontal and EndHorizontal still stack vertically
        /// through NextRect, unlike Unity, which places them side by side.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        /// <summary>
        /// The position comes back unchanged and nothing is clipped, whereas Unity changes it as
        /// the user scrolls and clips the contents to the view.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.NextRect(options);

        public static Rect GetLastRect() => GUI.s_lastRect;
    }
}
