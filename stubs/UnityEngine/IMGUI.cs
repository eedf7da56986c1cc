// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, GUIContent, Event ...) (plain replacement, see README).
// Nothing is drawn. Controls hand back the value they were given (Toggle its value, TextField its text,
// Button false). Host hooks for tests and the host:
// - GUI.StandInDrawn: the texts GUI.Label/GUILayout.Label/GUI.Box/GUILayout.Box drew during Repaint events
//   since the frame began (GUI.StandInBeginFrame, called by the frame loop before its OnGUI phase), and
//   GUI.StandInWindowTitles the titles of the windows drawn during Repaint.
// - GUI.StandInClick: a Button (GUI or GUILayout) whose text equals it returns true once, during a Repaint
//   event, and the hook is cleared; the same goes for a Toggle with that text (it returns the flipped value)
//   and for a SelectionGrid cell with that text (it returns that cell's index). Disabled GUI (GUI.enabled
//   false) takes no clicks.
// - GUI.StandInTyped: control name (GUI.SetNextControlName) -> text; the next TextField with that name returns
//   the text once, during a Repaint event.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        DragUpdated = 9,
        DragPerform = 10,
        Ignore = 11,
        Used = 12,
        ValidateCommand = 13,
        ExecuteCommand = 14,
        DragExited = 15,
        ContextClick = 16,
        MouseEnterWindow = 20,
        MouseLeaveWindow = 21,
    }

    [Flags]
    public enum EventModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4,
        Command = 8,
        Numeric = 16,
        CapsLock = 32,
        FunctionKey = 64,
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1,
    }

    public enum ImagePosition
    {
        ImageLeft = 0,
        ImageAbove = 1,
        ImageOnly = 2,
        TextOnly = 3,
    }

    public enum FocusType
    {
        Keyboard = 1,
        Passive = 2,
    }

    /// <summary>The GUI event being processed. Event.current starts as a Layout event; the frame loop sets it.</summary>
    public class Event
    {
        /// <summary>
        /// Event.current here holds a Layout event from the start, even before any OnGUI runs; in
        /// Unity it is null outside OnGUI.
        /// </summary>
        private static Event s_Current = new Event { type = EventType.Layout };
        public static Event current { get { return s_Current; } set { s_Current = value; } }

        public Event() { }
        public Event(int displayIndex) { this.displayIndex = displayIndex; }
        public Event(Event other)
        {
            if (other == null) return;
            type = other.type;
            rawType = other.rawType;
            mousePosition = other.mousePosition;
            delta = other.delta;
            button = other.button;
            modifiers = other.modifiers;
            pressure = other.pressure;
            clickCount = other.clickCount;
            character = other.character;
            commandName = other.commandName;
            keyCode = other.keyCode;
            displayIndex = other.displayIndex;
        }

        private EventType m_Type;
        private EventType m_RawType;
        private bool m_RawSet;

        public EventType type { get { return m_Type; } set { m_Type = value; if (!m_RawSet) m_RawType = value; } }
        /// <summary>The type the event was made with, kept when Use() marks it Used.</summary>
        public EventType rawType { get { return m_RawType; } set { m_RawType = value; m_RawSet = true; } }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public EventModifiers modifiers { get; set; }
        public float pressure { get; set; }
        public int clickCount { get; set; }
        public char character { get; set; }
        public string commandName { get; set; } = "";
        public KeyCode keyCode { get; set; }
        public int displayIndex { get; set; }

        public bool shift { get { return Has(EventModifiers.Shift); } set { Set(EventModifiers.Shift, value); } }
        public bool control { get { return Has(EventModifiers.Control); } set { Set(EventModifiers.Control, value); } }
        public bool alt { get { return Has(EventModifiers.Alt); } set { Set(EventModifiers.Alt, value); } }
        public bool command { get { return Has(EventModifiers.Command); } set { Set(EventModifiers.Command, value); } }
        public bool numeric { get { return Has(EventModifiers.Numeric); } set { Set(EventModifiers.Numeric, value); } }

        private bool Has(EventModifiers m) { return (modifiers & m) != 0; }
        private void Set(EventModifiers m, bool on) { modifiers = on ? modifiers | m : modifiers & ~m; }

        public bool isKey { get { return m_Type == EventType.KeyDown || m_Type == EventType.KeyUp; } }

        /// <summary>Marks the event used (type becomes Used). Repaint and Layout events cannot be used and stay as they are.</summary>
        public void Use()
        {
            if (m_Type == EventType.Repaint || m_Type == EventType.Layout) return;
            m_Type = EventType.Used;
        }

        public override string ToString() { return "Event:" + m_Type + (isKey ? " " + keyCode : ""); }
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }

        public Rect Add(Rect rect) { return new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical); }
        public Rect Remove(Rect rect) { return new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical); }

        internal RectOffset Copy() { return new RectOffset(left, right, top, bottom); }
        public override string ToString() { return "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")"; }
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";

        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
        public GUIContent(GUIContent src) { if (src != null) { text = src.text; image = src.image; tooltip = src.tooltip; } }

        public static GUIContent none { get { return new GUIContent(""); } }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Texture2D[] scaledBackgrounds { get; set; }
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy()
        {
            return new GUIStyleState { background = background, scaledBackgrounds = scaledBackgrounds != null ? (Texture2D[])scaledBackgrounds.Clone() : null, textColor = textColor };
        }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        /// <summary>A copy of another style (its states and offsets are copied, not shared).</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            imagePosition = other.imagePosition;
            contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            border = other.border.Copy();
            margin = other.margin.Copy();
            padding = other.padding.Copy();
            overflow = other.overflow.Copy();
        }

        public string name { get; set; } = "";
        public Font font { get; set; }
        /// <summary>0 means the default size (13 here).</summary>
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();

        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();

        public static GUIStyle none { get { return new GUIStyle(); } }

        internal int EffectiveFontSize { get { return fontSize > 0 ? fontSize : 13; } }

        public float lineHeight { get { return StandInTextMeasure.LineHeight(EffectiveFontSize); } }

        /// <summary>Size of the content on one line per text line: fontSize*0.6 per narrow char (fontSize per CJK char), plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            // Width and height here come from the character-count estimate, not from glyph
            // metrics, so the size differs from Unity's, which measures the text with the style's
            // real font.
            Vector2 s = StandInTextMeasure.Measure(content != null ? content.text : "", EffectiveFontSize, richText, 0f);
            float w = fixedWidth > 0f ? fixedWidth : s.x + padding.horizontal;
            float h = fixedHeight > 0f ? fixedHeight : s.y + padding.vertical;
            return new Vector2(w, h);
        }

        public override string ToString() { return "GUIStyle '" + name + "'"; }
    }

    public class GUISkin : Object
    {
        public GUISkin()
        {
            name = "StandInSkin";
            box = Make("box", TextAnchor.UpperCenter, false, new RectOffset(4, 4, 4, 4), new RectOffset(4, 4, 4, 4));
            button = Make("button", TextAnchor.MiddleCenter, false, new RectOffset(6, 6, 3, 3), new RectOffset(4, 4, 3, 3));
            toggle = Make("toggle", TextAnchor.UpperLeft, false, new RectOffset(15, 0, 3, 0), new RectOffset(4, 4, 2, 2));
            label = Make("label", TextAnchor.UpperLeft, true, new RectOffset(2, 2, 1, 2), new RectOffset(4, 4, 2, 2));
            window = Make("window", TextAnchor.UpperCenter, false, new RectOffset(8, 8, 20, 8), new RectOffset(0, 0, 0, 0));
            foreach (GUIStyle s in new[] { box, button, toggle, label, window })
                s.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
        }

        private static GUIStyle Make(string name, TextAnchor anchor, bool wrap, RectOffset padding, RectOffset margin)
        {
            return new GUIStyle { name = name, alignment = anchor, wordWrap = wrap, padding = padding, margin = margin };
        }

        public Font font;
        public GUIStyle box;
        public GUIStyle button;
        public GUIStyle toggle;
        public GUIStyle label;
        public GUIStyle window;
    }

    /// <summary>Plain text size estimate shared by GUIStyle and UI.Text: fontSize*0.6 per narrow character, fontSize per CJK character, 1.15*fontSize per line.</summary>
    internal static class StandInTextMeasure
    {
        internal static float LineHeight(int fontSize) { return Mathf.Ceil(fontSize * 1.15f); }

        internal static float CharWidth(char c, int fontSize) { return Font.IsWide(c) ? fontSize : fontSize * 0.6f; }

        /// <summary>Drops rich-text tags (b, i, size, color, material, quad).</summary>
        internal static string StripTags(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0) return s ?? "";
            var sb = new StringBuilder(s.Length);
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] == '<')
                {
                    int end = s.IndexOf('>', i + 1);
                    if (end > i)
                    {
                        string tag = s.Substring(i + 1, end - i - 1).TrimStart('/').ToLowerInvariant();
                        if (tag == "b" || tag == "i" || tag.StartsWith("size", StringComparison.Ordinal) || tag.StartsWith("color", StringComparison.Ordinal)
                            || tag.StartsWith("material", StringComparison.Ordinal) || tag.StartsWith("quad", StringComparison.Ordinal))
                        {
                            i = end + 1;
                            continue;
                        }
                    }
                }
                sb.Append(s[i]);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>Width of the widest line and total height; with wrapWidth &gt; 0 lines break (per character) at that width.</summary>
        internal static Vector2 Measure(string text, int fontSize, bool richText, float wrapWidth)
        {
            string s = richText ? StripTags(text) : (text ?? "");
            if (fontSize <= 0) fontSize = 13;
            float maxW = 0f, cur = 0f;
            int lines = 1;
            foreach (char c in s)
            {
                if (c == '\r') continue;
                if (c == '\n') { maxW = Mathf.Max(maxW, cur); cur = 0f; lines++; continue; }
                float w = CharWidth(c, fontSize);
                if (wrapWidth > 0f && cur > 0f && cur + w > wrapWidth) { maxW = Mathf.Max(maxW, cur); cur = 0f; lines++; }
                cur += w;
            }
            maxW = Mathf.Max(maxW, cur);
            return new Vector2(Mathf.Ceil(maxW), lines * LineHeight(fontSize));
        }
    }

    public sealed class GUILayoutOption
    {
        internal enum Type { fixedWidth, fixedHeight, minWidth, maxWidth, minHeight, maxHeight, stretchWidth, stretchHeight, alignStart, alignMiddle, alignEnd, alignJustify, equalSize, spacing }
        internal readonly Type type;
        internal readonly object value;
        internal GUILayoutOption(Type type, object value) { this.type = type; this.value = value; }
    }

    public static partial class GUI
    {
        public delegate void WindowFunction(int id);

        // ---- host hooks (see the file comment) ----
        /// <summary>Texts drawn by Label/Box during Repaint events since StandInBeginFrame.</summary>
        public static readonly List<string> StandInDrawn = new List<string>();
        /// <summary>Titles of the windows drawn during Repaint events since StandInBeginFrame.</summary>
        public static readonly List<string> StandInWindowTitles = new List<string>();
        /// <summary>Text of the Button/Toggle/SelectionGrid cell to click once, during the next Repaint that draws it.</summary>
        public static string StandInClick;
        /// <summary>Control name -> text the next TextField of that name returns once (during a Repaint).</summary>
        public static readonly Dictionary<string, string> StandInTyped = new Dictionary<string, string>();

        /// <summary>Called by the frame loop at the start of each OnGUI phase: clears what was drawn.</summary>
        public static void StandInBeginFrame()
        {
            StandInDrawn.Clear();
            StandInWindowTitles.Clear();
            s_Offsets.Clear();
            s_NextName = null;
        }

        internal static bool IsRepaint { get { Event e = Event.current; return e != null && e.type == EventType.Repaint; } }

        internal static void RecordDrawn(string text) { if (IsRepaint) StandInDrawn.Add(text ?? ""); }

        /// <summary>True once for the control whose text is StandInClick, during a Repaint with GUI enabled.</summary>
        internal static bool TakeClick(string text)
        {
            if (StandInClick == null || !enabled || !IsRepaint || text != StandInClick) return false;
            StandInClick = null;
            return true;
        }

        /// <summary>The name set by SetNextControlName for the control being made now (consumed).</summary>
        internal static string TakeControlName()
        {
            string n = s_NextName;
            s_NextName = null;
            return n;
        }

        internal static string TypedOr(string name, string text)
        {
            string typed;
            if (name != null && IsRepaint && StandInTyped.TryGetValue(name, out typed))
            {
                StandInTyped.Remove(name);
                return typed;
            }
            return text;
        }

        // ---- state ----
        private static GUISkin s_Skin;
        private static string s_NextName;
        private static string s_Focused = "";
        internal static readonly List<Vector2> s_Offsets = new List<Vector2>();

        public static GUISkin skin { get { if (s_Skin == null) s_Skin = new GUISkin(); return s_Skin; } set { s_Skin = value; } }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // ---- focus ----
        public static void SetNextControlName(string name) { s_NextName = name; }
        public static string GetNameOfFocusedControl() { return s_Focused; }
        public static void FocusControl(string name) { s_Focused = name ?? ""; }

        // ---- labels and boxes ----
        public static void Label(Rect position, string text) { RecordDrawn(text); }
        public static void Label(Rect position, string text, GUIStyle style) { RecordDrawn(text); }
        public static void Label(Rect position, GUIContent content) { RecordDrawn(content != null ? content.text : ""); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { RecordDrawn(content != null ? content.text : ""); }
        public static void Label(Rect position, Texture image) { }
        public static void Label(Rect position, Texture image, GUIStyle style) { }

        public static void Box(Rect position, string text) { RecordDrawn(text); }
        public static void Box(Rect position, string text, GUIStyle style) { RecordDrawn(text); }
        public static void Box(Rect position, GUIContent content) { RecordDrawn(content != null ? content.text : ""); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { RecordDrawn(content != null ? content.text : ""); }
        public static void Box(Rect position, Texture image) { }

        // ---- textures ----
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        // ---- controls ----
        public static bool Button(Rect position, string text) { TakeControlName(); return TakeClick(text); }
        public static bool Button(Rect position, string text, GUIStyle style) { TakeControlName(); return TakeClick(text); }
        public static bool Button(Rect position, GUIContent content) { TakeControlName(); return TakeClick(content != null ? content.text : ""); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { TakeControlName(); return TakeClick(content != null ? content.text : ""); }
        public static bool Button(Rect position, Texture image) { TakeControlName(); return false; }
        public static bool Button(Rect position, Texture image, GUIStyle style) { TakeControlName(); return false; }
        /// <summary>
        /// The result is true at most once, through StandInClick; Unity's RepeatButton returns true
        /// on every frame while the mouse is held down on it.
        /// </summary>
        public static bool RepeatButton(Rect position, string text) { TakeControlName(); return TakeClick(text); }

        public static bool Toggle(Rect position, bool value, string text) { return ToggleCore(value, text); }
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) { return ToggleCore(value, text); }
        public static bool Toggle(Rect position, bool value, GUIContent content) { return ToggleCore(value, content != null ? content.text : ""); }
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) { return ToggleCore(value, content != null ? content.text : ""); }

        internal static bool ToggleCore(bool value, string text)
        {
            TakeControlName();
            if (!TakeClick(text)) return value;
            changed = true;
            return !value;
        }

        /// <summary>
        /// Keyboard input is ignored, so the text changes only through StandInTyped; Unity returns
        /// the text as edited by typing.
        /// </summary>
        public static string TextField(Rect position, string text) { return TextFieldCore(text, -1); }
        public static string TextField(Rect position, string text, int maxLength) { return TextFieldCore(text, maxLength); }
        public static string TextField(Rect position, string text, GUIStyle style) { return TextFieldCore(text, -1); }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) { return TextFieldCore(text, maxLength); }
        public static string TextArea(Rect position, string text) { return TextFieldCore(text, -1); }

        /// <summary>The text given (or the text typed through StandInTyped), cut to maxLength when one is set.</summary>
        internal static string TextFieldCore(string text, int maxLength)
        {
            string name = TakeControlName();
            string result = TypedOr(name, text);
            if (result != text) changed = true;
            if (result != null && maxLength >= 0 && result.Length > maxLength) result = result.Substring(0, maxLength);
            return result;
        }

        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount) { return SelectionCore(selected, texts); }
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount, GUIStyle style) { return SelectionCore(selected, texts); }
        public static int Toolbar(Rect position, int selected, string[] texts) { return SelectionCore(selected, texts); }
        public static int Toolbar(Rect position, int selected, string[] texts, GUIStyle style) { return SelectionCore(selected, texts); }

        internal static int SelectionCore(int selected, string[] texts)
        {
            TakeControlName();
            if (texts == null) return selected;
            for (int i = 0; i < texts.Length; i++)
                if (TakeClick(texts[i])) { if (i != selected) changed = true; return i; }
            return selected;
        }

        /// <summary>
        /// The value comes back unchanged and is not clamped to the range; Unity returns the value
        /// the user dragged the thumb to.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) { TakeControlName(); return value; }
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) { TakeControlName(); return value; }

        // ---- windows, groups, scroll views ----
        /// <summary>Calls the window function once with its id (inside the window's area) and returns the rect given.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { return WindowCore(id, clientRect, func, text); }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) { return WindowCore(id, clientRect, func, text); }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) { return WindowCore(id, clientRect, func, content != null ? content.text : ""); }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) { return WindowCore(id, clientRect, func, content != null ? content.text : ""); }

        internal static Rect WindowCore(int id, Rect clientRect, WindowFunction func, string title)
        {
            if (IsRepaint) StandInWindowTitles.Add(title ?? "");
            if (func == null) return clientRect;
            PushOffset(clientRect.position);
            try { func(id); }
            finally { PopOffset(); }
            // The rect comes back exactly as given; Unity returns the window's rect after the user
            // has dragged it.
            return clientRect;
        }

        /// <summary>
        /// Both overloads have empty bodies; Unity lets the user move the window by dragging within
        /// the given rect (or the whole window).
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }

        /// <summary>
        /// The scroll position comes back unchanged, and only the content offset is pushed; Unity
        /// returns the position moved by the scrollbars or the mouse wheel.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { PushOffset(position.position - scrollPosition); return scrollPosition; }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) { PushOffset(position.position - scrollPosition); return scrollPosition; }
        public static void EndScrollView() { PopOffset(); }
        public static void EndScrollView(bool handleScrollWheel) { PopOffset(); }

        internal static void PushOffset(Vector2 by)
        {
            Vector2 cur = s_Offsets.Count > 0 ? s_Offsets[s_Offsets.Count - 1] : Vector2.zero;
            s_Offsets.Add(cur + by);
        }

        internal static void PopOffset() { if (s_Offsets.Count > 0) s_Offsets.RemoveAt(s_Offsets.Count - 1); }
    }

    public static partial class GUILayout
    {
        // ---- labels and boxes ----
        public static void Label(string text, params GUILayoutOption[] options) { GUI.RecordDrawn(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.RecordDrawn(text); }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { GUI.RecordDrawn(content != null ? content.text : ""); }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { GUI.RecordDrawn(content != null ? content.text : ""); }
        public static void Label(Texture image, params GUILayoutOption[] options) { }

        public static void Box(string text, params GUILayoutOption[] options) { GUI.RecordDrawn(text); }
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.RecordDrawn(text); }
        public static void Box(GUIContent content, params GUILayoutOption[] options) { GUI.RecordDrawn(content != null ? content.text : ""); }
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { GUI.RecordDrawn(content != null ? content.text : ""); }

        // ---- controls ----
        public static bool Button(string text, params GUILayoutOption[] options) { GUI.TakeControlName(); return GUI.TakeClick(text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.TakeControlName(); return GUI.TakeClick(text); }
        public static bool Button(GUIContent content, params GUILayoutOption[] options) { GUI.TakeControlName(); return GUI.TakeClick(content != null ? content.text : ""); }
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { GUI.TakeControlName(); return GUI.TakeClick(content != null ? content.text : ""); }
        public static bool Button(Texture image, params GUILayoutOption[] options) { GUI.TakeControlName(); return false; }
        public static bool RepeatButton(string text, params GUILayoutOption[] options) { GUI.TakeControlName(); return GUI.TakeClick(text); }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GUI.ToggleCore(value, text); }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.ToggleCore(value, text); }
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) { return GUI.ToggleCore(value, content != null ? content.text : ""); }
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return GUI.ToggleCore(value, content != null ? content.text : ""); }

        public static string TextField(string text, params GUILayoutOption[] options) { return GUI.TextFieldCore(text, -1); }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { return GUI.TextFieldCore(text, maxLength); }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.TextFieldCore(text, -1); }
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) { return GUI.TextFieldCore(text, maxLength); }
        public static string TextArea(string text, params GUILayoutOption[] options) { return GUI.TextFieldCore(text, -1); }
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.TextFieldCore(text, -1); }

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) { return GUI.SelectionCore(selected, texts); }
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options) { return GUI.SelectionCore(selected, texts); }
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) { return GUI.SelectionCore(selected, texts); }
        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options) { return GUI.SelectionCore(selected, texts); }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) { GUI.TakeControlName(); return value; }
        public static float VerticalSlider(float value, float topValue, float bottomValue, params GUILayoutOption[] options) { GUI.TakeControlName(); return value; }

        // ---- layout ----
        public static void Space(float pixels) { }

        /// <summary>
        /// These have empty bodies: controls are not arranged in a row, and a Begin without its
        /// matching End goes unnoticed; Unity lays the following controls out in a horizontal group
        /// and reports unmatched Begin/End calls.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }

        /// <summary>Returns the scroll position given.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) { return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) { return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }

        /// <summary>Calls the window function once with its id and returns the rect given.</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) { return GUI.WindowCore(id, screenRect, func, text); }
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.WindowCore(id, screenRect, func, text); }
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, params GUILayoutOption[] options) { return GUI.WindowCore(id, screenRect, func, content != null ? content.text : ""); }

        // ---- options ----
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(GUILayoutOption.Type.fixedWidth, width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(GUILayoutOption.Type.fixedHeight, height); }
    }

    public static partial class GUIUtility
    {
        /// <summary>
        /// Every call returns 0; Unity hands out a distinct id to each control, in the order the
        /// controls are made.
        /// </summary>
        public static int GetControlID(FocusType focus) { return 0; }
        public static int GetControlID(int hint, FocusType focus) { return 0; }

        public static void ExitGUI() { throw new ExitGUIException(); }
    }

    /// <summary>Thrown by GUIUtility.ExitGUI to leave the current OnGUI.</summary>
    public sealed class ExitGUIException : Exception { }
}
