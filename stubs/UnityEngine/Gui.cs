// Stand-in for the game engine: the immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIContent, Event, GUIUtility).
// Controls answer the events of the frame's OnGUI passes and record what they draw (in screen rects) for the host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Controls run against Event.current during each OnGUI pass and, only on Repaint, add a
    /// DrawItem with a screen-space rect, clipped to the current group, to EngineLoop.Recording.
    /// GUI holds per-pass state: the matrix, a stack of group offsets and clips, and the control-id
    /// counter, all of which BeginPass resets. GUIUtility's hot and keyboard control last across
    /// passes, so a press in one pass can finish as a click in a later pass.
    /// </summary>
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Ignore, Used }
    public enum FocusType { Passive, Keyboard }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Event
    {
        EventType _type;
        EventType? _raw;
        Vector2 _screenMouse;
        internal bool ScreenMouseSet;
        internal char character;

        public static Event current { get; set; }
        public EventType type { get => _type; set { _type = value; _raw ??= value; } }
        internal EventType rawType => _raw ?? _type;
        public int button { get; set; }
        public Vector2 delta { get; set; }
        public KeyCode keyCode { get; set; }
        /// <summary>
        /// In this stub, shift is always false, whereas Unity reports whether a Shift key is held
        /// for the event.
        /// </summary>
        public bool shift => false;
        internal Vector2 ScreenMouse { get => _screenMouse; set { _screenMouse = value; ScreenMouseSet = true; } }

        /// <summary>The pointer in the coordinates of the current GUI.matrix and group.</summary>
        public Vector2 mousePosition
        {
            get => GUIUtility.ScreenToGUIPoint(_screenMouse);
            set => ScreenMouse = GUIUtility.GUIToScreenPoint(value);
        }

        public void Use() => _type = EventType.Used;

        public EventType GetTypeForControl(int controlID)
        {
            bool mouse = _type == EventType.MouseDown || _type == EventType.MouseUp || _type == EventType.MouseDrag;
            return mouse && GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlID ? EventType.Ignore : _type;
        }
    }

    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public static GUIContent none => new GUIContent("");
        public string text { get; set; }
        public string tooltip { get; set; }
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = Copy(other.border); margin = Copy(other.margin); padding = Copy(other.padding);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }

        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        public static GUIStyle none => new GUIStyle();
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
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        // Approximate metrics: a glyph is about half the font size wide, a line 1.3 times its height.
        float Size => fontSize > 0 ? fontSize : 13f;
        float GlyphWidth => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.56f : 0.52f);
        float LineHeight => MathF.Ceiling(Size * 1.3f);

        internal string Plain(string text) => text == null ? "" : richText ? GUI.StripTags(text) : text;

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content?.text).Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            float w = fixedWidth > 0 ? fixedWidth : MathF.Ceiling(longest * GlyphWidth) + padding.horizontal;
            float h = fixedHeight > 0 ? fixedHeight : lines.Length * LineHeight + padding.vertical;
            return new Vector2(w, h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            float inner = MathF.Max(1f, width - padding.horizontal);
            int perLine = Math.Max(1, (int)(inner / GlyphWidth));
            int count = 0;
            foreach (var line in Plain(content?.text).Split('\n'))
                count += wordWrap ? Math.Max(1, WrappedLines(line, perLine)) : 1;
            return count * LineHeight + padding.vertical;
        }

        static int WrappedLines(string line, int perLine)
        {
            int lines = 1, used = 0;
            foreach (var word in line.Split(' '))
            {
                int len = word.Length;
                int need = used == 0 ? len : used + 1 + len;
                if (need <= perLine) { used = need; continue; }
                if (used > 0) lines++;
                lines += Math.Max(0, (len - 1) / perLine);
                used = len % perLine == 0 && len > 0 ? perLine : len % perLine;
            }
            return lines;
        }
    }

    public class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.24f, 0.49f, 0.91f, 1f);
    }

    public class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, padding = new RectOffset(0, 0, 3, 3) };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle toggle { get; set; } = new GUIStyle { padding = new RectOffset(15, 0, 3, 0) };
        public GUIStyle textField { get; set; } = new GUIStyle { padding = new RectOffset(3, 3, 3, 3), clipping = TextClipping.Clip };
        public GUIStyle textArea { get; set; } = new GUIStyle { wordWrap = true, padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarLeftButton { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarRightButton { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarUpButton { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarDownButton { get; set; } = new GUIStyle();
        public GUISettings settings { get; } = new GUISettings();
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        internal static int keyboardControl;
        internal static bool focusDrawn;

        // Keyboard focus ends when the focused field was not drawn in a whole repaint.
        internal static void EndRepaint() { if (!focusDrawn) keyboardControl = 0; focusDrawn = false; }

        /// <summary>
        /// This stub ignores the focus argument, whereas in Unity FocusType.Keyboard is what allows
        /// a control to take keyboard focus.
        /// </summary>
        public static int GetControlID(FocusType focus) => GUI.NextId();
        public static Vector2 GUIToScreenPoint(Vector2 p) => GUI.matrix.MultiplyPoint(p + GUI.Offset);
        public static Vector2 ScreenToGUIPoint(Vector2 p) => (Vector2)GUI.Inverse.MultiplyPoint(p) - GUI.Offset;

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 s = GUIToScreenPoint(pivotPoint);
            Vector3 p = new Vector3(s.x, s.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.identity, Vector3.one)
                         * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                         * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public static class GUI
    {
        static GUISkin _skin;
        static Matrix4x4 _matrix = Matrix4x4.identity, _inverse = Matrix4x4.identity;
        static readonly List<(Vector2 offset, Rect clip)> Clips = new List<(Vector2, Rect)>();
        static int _ids;
        static string _nextName, _focusRequest, _focusedName = "";
        internal static Vector2 Offset;
        static Rect _clip;

        public static GUISkin skin { get => _skin ??= new GUISkin(); set => _skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static string tooltip { get; set; } = "";

        public static Matrix4x4 matrix
        {
            get => _matrix;
            set { _matrix = value; _inverse = value.inverse; }
        }

        // Each OnGUI call starts from a clean state, as in the engine.
        internal static void BeginPass()
        {
            matrix = Matrix4x4.identity;
            color = Color.white; contentColor = Color.white; enabled = true; tooltip = "";
            Clips.Clear(); Offset = Vector2.zero;
            _clip = new Rect(0, 0, Screen.width, Screen.height);
            _ids = 0; _nextName = null;
        }

        internal static Matrix4x4 Inverse => _inverse;
        internal static int NextId() => ++_ids;
        internal static string StripTags(string s) => s.IndexOf('<') < 0 ? s : Regex.Replace(s, "<[^<>]*>", "");

        static Rect ToScreen(Rect r)
        {
            Vector3 a = _matrix.MultiplyPoint(new Vector2(r.xMin, r.yMin) + Offset), b = _matrix.MultiplyPoint(new Vector2(r.xMax, r.yMin) + Offset);
            Vector3 c = _matrix.MultiplyPoint(new Vector2(r.xMin, r.yMax) + Offset), d = _matrix.MultiplyPoint(new Vector2(r.xMax, r.yMax) + Offset);
            float x0 = Mathf.Min(a.x, b.x, c.x, d.x), x1 = Mathf.Max(a.x, b.x, c.x, d.x);
            float y0 = Mathf.Min(a.y, b.y, c.y, d.y), y1 = Mathf.Max(a.y, b.y, c.y, d.y);
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = MathF.Max(a.xMin, b.xMin), y0 = MathF.Max(a.yMin, b.yMin), x1 = MathF.Min(a.xMax, b.xMax), y1 = MathF.Min(a.yMax, b.yMax);
            return new Rect(x0, y0, MathF.Max(0f, x1 - x0), MathF.Max(0f, y1 - y0));
        }

        // True when the event's pointer is on the visible part of the rect.
        static bool Over(Rect r, Event e)
        {
            Vector2 m = e.mousePosition;
            return r.Contains(m) && _clip.Contains(e.ScreenMouse);
        }

        static void Record(string kind, Rect r, string text)
        {
            var list = EngineLoop.Recording;
            if (list == null || Event.current == null || Event.current.type != EventType.Repaint) return;
            Rect s = Intersect(ToScreen(r), _clip);
            if (s.width <= 0f || s.height <= 0f) return;
            list.Add(new DrawItem { Kind = kind, Text = StripTags(text ?? ""), ScreenRect = s, Enabled = enabled });
        }

        static void Hover(Rect r, GUIContent content)
        {
            var e = Event.current;
            if (e != null && content != null && !string.IsNullOrEmpty(content.tooltip) && Over(r, e)) tooltip = content.tooltip;
        }

        static int Control()
        {
            int id = NextId();
            if (_nextName != null && _focusRequest == _nextName) { GUIUtility.keyboardControl = id; _focusRequest = null; }
            if (GUIUtility.keyboardControl == id) _focusedName = _nextName ?? "";
            _nextName = null;
            return id;
        }

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        /// <summary>
        /// This stub ignores the style here and in Box, Button and Toggle: nothing is measured or
        /// drawn with it, whereas Unity renders the content using that style.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            Hover(position, content);
            Record("label", position, content?.text);
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            Hover(position, content);
            Record("box", position, content?.text);
        }

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Hover(position, content);
            bool clicked = Clickable(Control(), position);
            Record("button", position, content?.text);
            return clicked;
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            bool clicked = Clickable(Control(), position);
            Record(value ? "toggle[on]" : "toggle[off]", position, text);
            return clicked ? !value : value;
        }

        // Press inside makes the control hot; release while hot and inside is a click.
        static bool Clickable(int id, Rect position)
        {
            var e = Event.current;
            if (e == null) return false;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (enabled && Over(position, e)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return Over(position, e);
                    }
                    break;
            }
            return false;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            int id = Control();
            var e = Event.current;
            if (e != null && enabled)
            {
                EventType t = e.GetTypeForControl(id);
                bool grab = t == EventType.MouseDown && Over(position, e);
                if (grab) GUIUtility.hotControl = id;
                if (grab || (t == EventType.MouseDrag && GUIUtility.hotControl == id))
                {
                    float f = Mathf.Clamp01((e.mousePosition.x - position.x) / MathF.Max(1f, position.width));
                    value = leftValue + (rightValue - leftValue) * f;
                    e.Use();
                }
                else if (t == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            }
            Record("slider", position, value.ToString("0.##", CultureInfo.InvariantCulture));
            return value;
        }

        public static string TextField(Rect position, string text) => Edit(position, text, -1, skin.textField, false);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Edit(position, text, maxLength, style, false);
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => Edit(position, text, maxLength, style, true);

        // Click to focus; typed characters go to the focused field (or to the first field drawn when none has focus).
        static string Edit(Rect position, string text, int maxLength, GUIStyle style, bool multiline)
        {
            int id = Control();
            text ??= "";
            var e = Event.current;
            if (e != null && enabled)
            {
                if (e.type == EventType.MouseDown)
                {
                    if (Over(position, e)) { GUIUtility.keyboardControl = id; e.Use(); }
                    else if (GUIUtility.keyboardControl == id) GUIUtility.keyboardControl = 0;
                }
                else if (e.type == EventType.KeyDown)
                {
                    if (GUIUtility.keyboardControl == 0 && e.character != '\0') GUIUtility.keyboardControl = id;
                    if (GUIUtility.keyboardControl == id)
                    {
                        // Only appending at the end and Backspace on the last character are
                        // handled here, whereas Unity's text fields also move a caret, select text
                        // and edit at the caret.
                        if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                        else if (e.character == '\n') { if (multiline) text = Append(text, '\n', maxLength); e.Use(); }
                        else if (e.character >= ' ') { text = Append(text, e.character, maxLength); e.Use(); }
                    }
                }
            }
            if (GUIUtility.keyboardControl == id && e?.type == EventType.Repaint) GUIUtility.focusDrawn = true;
            Record(multiline ? "textarea" : "field", position, text);
            return text;
        }

        static string Append(string text, char c, int maxLength) => maxLength > 0 && text.Length >= maxLength ? text : text + c;

        public static void SetNextControlName(string name) => _nextName = name;
        public static string GetNameOfFocusedControl() => GUIUtility.keyboardControl == 0 ? "" : _focusedName;

        public static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name)) { GUIUtility.keyboardControl = 0; _focusRequest = null; _focusedName = ""; }
            else _focusRequest = name;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) =>
            DrawTexture(position, image, scaleMode, alphaBlend, 0f, color, 0f, 0f);
        /// <summary>
        /// This stub only records the texture's name and ignores scale mode, blending, tint,
        /// aspect, border width and radius, all of which Unity uses when drawing.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius)
        {
            if (image != null) Record("texture", position, image.name);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTextureWithTexCoords(position, image, texCoords, true);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (image != null) Record("texture", position, image.name);
        }

        public static void BeginGroup(Rect position)
        {
            Clips.Add((Offset, _clip));
            _clip = Intersect(_clip, ToScreen(position));
            Offset += position.position;
        }

        public static void EndGroup() => Pop();

        static void Pop()
        {
            if (Clips.Count == 0) return;
            (Offset, _clip) = Clips[Clips.Count - 1];
            Clips.RemoveAt(Clips.Count - 1);
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) =>
            BeginScrollView(position, scrollPosition, viewRect, false, false);

        /// <summary>The wheel scrolls the view (20 pixels a line) while the pointer is over it.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            // Both alwaysShow flags are ignored, and no scrollbars are drawn or given room,
            // whereas Unity draws scrollbars and takes their space from the visible area.
            Control();
            var e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && Over(position, e))
            {
                scrollPosition.y += e.delta.y * 20f;
                e.Use();
            }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, MathF.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, MathF.Max(0f, viewRect.height - position.height));
            Clips.Add((Offset, _clip));
            _clip = Intersect(_clip, ToScreen(position));
            Offset += position.position - scrollPosition - viewRect.position;
            return scrollPosition;
        }

        public static void EndScrollView() => Pop();
    }

    /// <summary>
    /// Every GL call except Clear has an empty body and draws nothing, unlike Unity's
    /// immediate-mode GL; Clear only fills the active render texture with the colour and ignores
    /// clearDepth.
    /// </summary>
    public static class GL
    {
        public const int TRIANGLES = 4;
        public const int QUADS = 7;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { if (clearColor) RenderTexture.active?.Fill(backgroundColor); }
    }

    public class Font : Object
    {
        /// <summary>
        /// This stub ignores the size argument and keeps only the name, whereas Unity creates the
        /// font at the requested size.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { name = fontnames.Length > 0 ? fontnames[0] : "" };
    }
}
