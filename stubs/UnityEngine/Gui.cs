// Stand-in for Unity's input and immediate-mode GUI (Input, KeyCode, Event, GUI, GUILayout,
// GUIStyle, Screen): the host sets the keys and the click of a frame; GUI calls record the text
// they draw in the frame's Repaint pass (GUI.Drawn), and a button or toggle answers the click
// that falls inside its rectangle, through GUI.matrix.
namespace UnityEngine;

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2,
}

public static partial class Input
{
    static readonly HashSet<KeyCode> held = new(), down = new(), up = new();
    /// <summary>Host: the keys that are held now; a key newly held counts as pressed this frame.</summary>
    public static void SetHeld(IEnumerable<KeyCode> keys)
    {
        var now = keys.ToHashSet();
        down.Clear(); up.Clear();
        foreach (var k in now) if (!held.Contains(k)) down.Add(k);
        foreach (var k in held) if (!now.Contains(k)) up.Add(k);
        held.Clear(); held.UnionWith(now);
    }
    public static bool GetKey(KeyCode k) => held.Contains(k);
    public static bool GetKeyDown(KeyCode k) => down.Contains(k);
    public static bool GetKeyUp(KeyCode k) => up.Contains(k);
    public static bool GetMouseButton(int b) => held.Contains(KeyCode.Mouse0 + b);
    public static bool GetMouseButtonDown(int b) => down.Contains(KeyCode.Mouse0 + b);
    public static bool anyKey => held.Count > 0;
    public static bool anyKeyDown => down.Count > 0;
    /// <summary>Screen pixels from the bottom-left, as in the engine.</summary>
    public static Vector3 mousePosition { get; set; }
}

public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
public enum TextClipping { Overflow, Clip, Ellipsis }
public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

public partial class Event
{
    public static Event current { get; set; } = new();
    public EventType type { get; set; } = EventType.Repaint;
    /// <summary>GUI pixels from the top-left, before GUI.matrix is undone.</summary>
    public Vector2 mousePosition { get => GUI.ToLocal(rawMouse); set => rawMouse = value; }
    internal Vector2 rawMouse;
    public KeyCode keyCode { get; set; }
    public int button { get; set; }
    public void Use() => type = EventType.Used;
}

public partial struct Matrix4x4
{
    public Vector3 translation, scale;
    public static Matrix4x4 identity => new() { scale = Vector3.one };
    /// <summary>
    /// Rotation is ignored in this stub: the matrix keeps only a translation and a per-axis scale,
    /// whereas Unity's TRS includes the rotation.
    /// </summary>
    public static Matrix4x4 TRS(Vector3 t, Quaternion r, Vector3 s) => new() { translation = t, scale = s };
    public static Matrix4x4 Scale(Vector3 s) => new() { scale = s };
    public static Matrix4x4 Translate(Vector3 t) => new() { translation = t, scale = Vector3.one };
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new() { translation = a.translation + Vector3.Scale(a.scale, b.translation), scale = Vector3.Scale(a.scale, b.scale) };
    public Vector3 MultiplyPoint(Vector3 p) => translation + Vector3.Scale(scale, p);
}

public partial class GUIContent
{
    public static GUIContent none => new();
    public string text { get; set; } = "";
    public string tooltip { get; set; } = "";
    public Texture image { get; set; }
    public GUIContent() { }
    public GUIContent(string text) => this.text = text;
    public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
}

public partial class GUIStyleState { public Color textColor { get; set; } = Color.white; public Texture2D background { get; set; } }
public partial class RectOffset
{
    public int left, right, top, bottom;
    public RectOffset() { }
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    public int horizontal => left + right;
    public int vertical => top + bottom;
}
public partial class Font : Object { }

public partial class GUIStyle
{
    public static GUIStyle none => new();
    public GUIStyle() { }
    /// <summary>
    /// Copies only font size, font style, alignment, word wrap, rich text and the normal state;
    /// Unity's copy constructor copies every setting, such as padding, margin and the other states.
    /// </summary>
    public GUIStyle(GUIStyle other) { if (other == null) return; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background }; }
    public int fontSize { get; set; } = 14;
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public bool wordWrap { get; set; }
    public bool richText { get; set; }
    public TextClipping clipping { get; set; }
    public Font font { get; set; }
    public float fixedHeight { get; set; }
    public float fixedWidth { get; set; }
    public bool stretchWidth { get; set; }
    public bool stretchHeight { get; set; }
    public GUIStyleState normal { get; set; } = new();
    public GUIStyleState hover { get; set; } = new();
    public GUIStyleState active { get; set; } = new();
    public GUIStyleState focused { get; set; } = new();
    public GUIStyleState onFocused { get; set; } = new();
    public GUIStyleState onNormal { get; set; } = new();
    public GUIStyleState onHover { get; set; } = new();
    public GUIStyleState onActive { get; set; } = new();
    public RectOffset padding { get; set; } = new();
    public RectOffset margin { get; set; } = new();
    public RectOffset border { get; set; } = new();
    public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUI.Label(position, content, this);
    /// <summary>
    /// An estimate, not a font measurement as in Unity: "Hello" at size 14 with no padding gives 5
    /// × 14 × 0.55 = 38.5 wide and 14 × 1.4 = 19.6 high.
    /// </summary>
    public Vector2 CalcSize(GUIContent c) => new((c?.text?.Length ?? 0) * fontSize * 0.55f + padding.horizontal, fontSize * 1.4f + padding.vertical);
    public float CalcHeight(GUIContent c, float width)
    {
        float w = CalcSize(c).x; int lines = (c?.text ?? "").Split('\n').Length;
        return (wordWrap && width > 0 ? Math.Max(lines, (int)Math.Ceiling(w / width)) : lines) * fontSize * 1.4f + padding.vertical;
    }
}

public partial class GUISkin : Object
{
    public GUIStyle label { get; set; } = new();
    public GUIStyle button { get; set; } = new() { alignment = TextAnchor.MiddleCenter };
    public GUIStyle box { get; set; } = new() { alignment = TextAnchor.UpperCenter };
    public GUIStyle toggle { get; set; } = new();
    public GUIStyle textField { get; set; } = new();
    public GUIStyle window { get; set; } = new();
    public GUIStyle verticalSlider { get; set; } = new();
    public GUIStyle verticalSliderThumb { get; set; } = new();
    public GUIStyle verticalScrollbar { get; set; } = new();
    public GUIStyle horizontalScrollbar { get; set; } = new();
    public GUIStyle scrollView { get; set; } = new();
}

public static partial class GUI
{
    static readonly List<string> drawn = new();
    static readonly Stack<Vector2> scroll = new();
    static Vector2? click;
    public static Color color { get; set; } = Color.white;
    public static Color backgroundColor { get; set; } = Color.white;
    public static Color contentColor { get; set; } = Color.white;
    public static bool enabled { get; set; } = true;
    public static int depth { get; set; }
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
    public static GUISkin skin { get; set; } = new();
    public static bool changed { get; set; }
    /// <summary>The texts drawn in the last frame's Repaint pass, in order.</summary>
    public static IReadOnlyList<string> Drawn => drawn;
    /// <summary>Host: a left click at this GUI point (pixels from the top-left) in the next frame.</summary>
    public static void Click(float x, float y) => click = new Vector2(x, y);

    internal static Vector2 ToLocal(Vector2 p)
    {
        var m = matrix; Vector2 offset = scroll.Count > 0 ? scroll.Peek() : Vector2.zero;
        return new Vector2(m.scale.x == 0 ? 0 : (p.x - m.translation.x) / m.scale.x, m.scale.y == 0 ? 0 : (p.y - m.translation.y) / m.scale.y) + offset;
    }

    /// <summary>The OnGUI passes of one frame: a MouseDown and MouseUp pass for a pending click, then Repaint.</summary>
    internal static IEnumerable<Event> Passes()
    {
        if (click is Vector2 c)
        {
            click = null;
            yield return new Event { type = EventType.MouseDown, rawMouse = c };
            yield return new Event { type = EventType.MouseUp, rawMouse = c };
        }
        drawn.Clear();
        yield return new Event { type = EventType.Repaint, rawMouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) };
    }
    internal static void ResetState() { matrix = Matrix4x4.identity; color = Color.white; enabled = true; scroll.Clear(); }

    static void Record(string text) { if (Event.current.type == EventType.Repaint && !string.IsNullOrEmpty(text)) drawn.Add(text); }
    static bool Clicked(Rect r) => enabled && Event.current.type == EventType.MouseUp && r.Contains(Event.current.mousePosition);

    public static void Label(Rect r, string text) => Record(text);
    public static void Label(Rect r, string text, GUIStyle style) => Record(text);
    public static void Label(Rect r, GUIContent content) => Record(content?.text);
    public static void Label(Rect r, GUIContent content, GUIStyle style) => Record(content?.text);
    public static void Box(Rect r, string text) => Record(text);
    public static void Box(Rect r, string text, GUIStyle style) => Record(text);
    public static void Box(Rect r, GUIContent content) => Record(content?.text);
    public static void Box(Rect r, GUIContent content, GUIStyle style) => Record(content?.text);
    public static bool Button(Rect r, string text) { Record(text); return Clicked(r); }
    public static bool Button(Rect r, string text, GUIStyle style) { Record(text); return Clicked(r); }
    public static bool Button(Rect r, GUIContent content) { Record(content?.text); return Clicked(r); }
    public static bool Button(Rect r, GUIContent content, GUIStyle style) { Record(content?.text); return Clicked(r); }
    public static bool Toggle(Rect r, bool value, string text) { Record(text); return Clicked(r) ? !value : value; }
    public static bool Toggle(Rect r, bool value, string text, GUIStyle style) { Record(text); return Clicked(r) ? !value : value; }
    public static bool Toggle(Rect r, bool value, GUIContent content) { Record(content?.text); return Clicked(r) ? !value : value; }
    public static bool Toggle(Rect r, bool value, GUIContent content, GUIStyle style) { Record(content?.text); return Clicked(r) ? !value : value; }
    /// <summary>
    /// Returns the text unchanged: typing never reaches it in this stub, unlike Unity's text field.
    /// </summary>
    public static string TextField(Rect r, string text) { Record(text); return text; }
    public static void DrawTexture(Rect r, Texture image) { }
    public static void DrawTexture(Rect r, Texture image, ScaleMode mode) { }
    public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend) { }
    public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
    /// <summary>
    /// Sliders and the scrollbar return the value they get; no click or drag moves them here,
    /// unlike Unity.
    /// </summary>
    public static float VerticalSlider(Rect r, float value, float top, float bottom) => value;
    public static float VerticalSlider(Rect r, float value, float top, float bottom, GUIStyle slider, GUIStyle thumb) => value;
    public static float VerticalScrollbar(Rect r, float value, float size, float top, float bottom) => value;
    public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect view) { scroll.Push(scrollPosition - position.position); return scrollPosition; }
    public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect view, GUIStyle h, GUIStyle v) => BeginScrollView(position, scrollPosition, view);
    public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect view, bool alwaysH, bool alwaysV) => BeginScrollView(position, scrollPosition, view);
    public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect view, bool alwaysH, bool alwaysV, GUIStyle h, GUIStyle v) => BeginScrollView(position, scrollPosition, view);
    public static void EndScrollView() { if (scroll.Count > 0) scroll.Pop(); }
    public static void EndScrollView(bool handleScrollWheel) => EndScrollView();
    public static void BeginGroup(Rect r) { scroll.Push(-r.position); }
    public static void EndGroup() { if (scroll.Count > 0) scroll.Pop(); }
    public static void FocusControl(string name) { }
}

public static partial class GUILayout
{
    public static void Label(string text, params GUILayoutOption[] o) => GUI.Label(default, text);
    public static void Label(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Label(default, text);
    /// <summary>
    /// GUILayout lays nothing out in this stub: options are ignored and every control gets a
    /// default Rect, so whether a click answers this button depends only on that Rect.
    /// </summary>
    public static bool Button(string text, params GUILayoutOption[] o) => GUI.Button(default, text);
    public static void BeginArea(Rect r) { }
    public static void EndArea() { }
    public static void BeginVertical(params GUILayoutOption[] o) { }
    public static void EndVertical() { }
    public static void BeginHorizontal(params GUILayoutOption[] o) { }
    public static void EndHorizontal() { }
    public static void Space(float pixels) { }
    public static GUILayoutOption Width(float w) => new();
    public static GUILayoutOption Height(float h) => new();
}
public sealed partial class GUILayoutOption { }

public static partial class GUIUtility
{
    public static int hotControl { get; set; }
    public static int keyboardControl { get; set; }
    public static Vector2 GUIToScreenPoint(Vector2 p) => GUI.matrix.MultiplyPoint(p);
    public static Vector2 ScreenToGUIPoint(Vector2 p) => GUI.ToLocal(p);
}

public static partial class Screen
{
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
    /// <summary>
    /// Fixed in this stub; Unity reports the screen's own density.
    /// </summary>
    public static float dpi => 96f;
}

public static partial class Cursor
{
    public static bool visible { get; set; } = true;
    public static CursorLockMode lockState { get; set; }
}
public enum CursorLockMode { None, Locked, Confined }

public partial class Texture : Object { public int width { get; set; } public int height { get; set; } public FilterMode filterMode { get; set; } public TextureWrapMode wrapMode { get; set; } }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp }
public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
public partial class Texture2D : Texture
{
    Color[] pixels;
    public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
    public static Texture2D whiteTexture { get; } = Filled(Color.white);
    public static Texture2D blackTexture { get; } = Filled(Color.black);
    static Texture2D Filled(Color c) { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); return t; }
    public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
    public Color GetPixel(int x, int y) => pixels[y * width + x];
    /// <summary>
    /// Takes an array of any length as the new pixels, where Unity requires width × height colors.
    /// </summary>
    public void SetPixels(Color[] c) => pixels = (Color[])c.Clone();
    public Color[] GetPixels() => (Color[])pixels.Clone();
    public void Apply() { }
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
}
