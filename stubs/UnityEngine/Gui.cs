// Stand-in for the Unity engine (UnityEngine): the immediate-mode GUI (GUI, GUILayout, styles,
// skin, content). Nothing is drawn: while OnGUI runs, each text becomes a line of
// EngineHost.GuiText, and a button reports the click the host gave it.
namespace UnityEngine
{
    /// <summary>
    /// Keeps GUI styles and content as plain data and turns every Box, Label and Button call into
    /// an EngineHost text item or button query, while layout calls do nothing and rectangles are
    /// ignored.
    /// </summary>
    public class GUIContent
    {
        public GUIContent()
        {
            text = "";
        }

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        /// <summary>
        /// A copy that can be changed without touching the original.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            // Copies only these four settings, unlike Unity, which copies every setting of the
            // style.
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public bool wordWrap { get; set; }

        /// <summary>
        /// 0 means the default size (16 in the stand-in).
        /// </summary>
        public int fontSize { get; set; }

        public RectOffset padding { get; set; } = new RectOffset();

        public GUIStyleState normal { get; set; } = new GUIStyleState();

        /// <summary>
        /// One line of text: 8 px a character at size 16, plus the padding.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            // The size is an estimate from the character count, unlike Unity, which measures the
            // font's glyphs; for example "Hello" at fontSize 0 gives 40 by 19.2, plus the padding.
            float size = fontSize > 0 ? fontSize : 16;
            int chars = content != null && content.text != null ? content.text.Length : 0;
            return new Vector2(chars * 8f * size / 16f + padding.horizontal, size * 1.2f + padding.vertical);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        private static GUISkin s_Skin;

        public static GUISkin skin
        {
            get { return s_Skin ?? (s_Skin = new GUISkin()); }
            set { s_Skin = value; }
        }

        public static void Box(Rect position, string text) { EngineHost.GuiItem(text); }

        public static void Box(Rect position, GUIContent content) { EngineHost.GuiItem(content.text); }

        public static void Box(Rect position, string text, GUIStyle style) { EngineHost.GuiItem(text); }

        public static void Box(Rect position, GUIContent content, GUIStyle style) { EngineHost.GuiItem(content.text); }

        public static void Label(Rect position, string text) { EngineHost.GuiItem(text); }

        public static void Label(Rect position, GUIContent content) { EngineHost.GuiItem(content.text); }

        public static void Label(Rect position, string text, GUIStyle style) { EngineHost.GuiItem(text); }

        public static bool Button(Rect position, string text) { return EngineHost.GuiButton(text); }

        public static bool Button(Rect position, GUIContent content) { return EngineHost.GuiButton(content.text); }
    }

    /// <summary>
    /// A layout hint; the stand-in lays nothing out.
    /// </summary>
    public sealed class GUILayoutOption
    {
        internal GUILayoutOption()
        {
        }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) { EngineHost.GuiItem(text); }

        public static void Label(GUIContent content, params GUILayoutOption[] options) { EngineHost.GuiItem(content.text); }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { EngineHost.GuiItem(text); }

        public static bool Button(string text, params GUILayoutOption[] options) { return EngineHost.GuiButton(text); }

        public static bool Button(GUIContent content, params GUILayoutOption[] options) { return EngineHost.GuiButton(content.text); }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return EngineHost.GuiButton(text); }

        public static void BeginVertical(params GUILayoutOption[] options) { }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }

        public static void EndVertical() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) { }

        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }

        public static void EndHorizontal() { }

        public static void Space(float pixels) { }

        public static void FlexibleSpace() { }

        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }

        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
    }
}
