// Stand-in for UnityEngine's IMGUI styles (not Unity's code): GUIStyle, GUIStyleState, GUIContent and Font as
// plain data, with text sizes measured on a fixed grid (8 px per character at size 14, lines fontSize + 6 high).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.StandIn;

namespace UnityEngine
{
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
        LowerRight = 8
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2
    }

    public enum FocusType
    {
        Keyboard = 1,
        Passive = 2
    }

    // A font is only its names and size here; nothing is rasterised.
    public class Font : Object
    {
        internal string[] fontNames = new string[0];
        internal int fontSize;

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return CreateDynamicFontFromOSFont(new[] { fontname }, size);
        }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            Font f = new Font();
            f.fontNames = fontnames ?? new string[0];
            f.name = f.fontNames.Length > 0 ? f.fontNames[0] : "Font";
            f.fontSize = size;
            return f;
        }
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";

        public static GUIContent none => new GUIContent("");

        public GUIContent()
        {
        }

        public GUIContent(string text)
        {
            this.text = text ?? "";
        }

        public GUIContent(string text, string tooltip)
        {
            this.text = text ?? "";
            this.tooltip = tooltip ?? "";
        }

    }

    [Serializable]
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy()
        {
            return new GUIStyleState { background = background, textColor = textColor };
        }
    }

    [Serializable]
    public class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        // Layout defaults (whether GUILayout stretches the control); kept inside the stand-in.
        internal bool stretchWidth = true;
        internal bool stretchHeight;

        static GUIStyle s_None;

        public static GUIStyle none
        {
            get
            {
                if (s_None == null)
                {
                    s_None = new GUIStyle { name = "none", stretchWidth = false };
                }
                return s_None;
            }
        }

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            name = other.name;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            border = CopyOffset(other.border);
            padding = CopyOffset(other.padding);
            margin = CopyOffset(other.margin);
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
        }

        static RectOffset CopyOffset(RectOffset o)
        {
            return o == null ? new RectOffset() : new RectOffset(o.left, o.right, o.top, o.bottom);
        }

        // Size of the content on one line per text line (no wrapping), padding included.
        public Vector2 CalcSize(GUIContent content)
        {
            string text = TextMetrics.Visible(content?.text, richText);
            float w = 0f;
            string[] lines = text.Split('\n');
            foreach (string line in lines)
            {
                w = Math.Max(w, TextMetrics.Width(line, fontSize));
            }
            float h = lines.Length * TextMetrics.LineHeight(fontSize);
            w += padding.horizontal;
            h += padding.vertical;
            if (fixedWidth > 0f)
            {
                w = fixedWidth;
            }
            if (fixedHeight > 0f)
            {
                h = fixedHeight;
            }
            return new Vector2(w, h);
        }

        // Height of the content in that width, wrapping words when wordWrap is on.
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f)
            {
                return fixedHeight;
            }
            string text = TextMetrics.Visible(content?.text, richText);
            int lines = wordWrap ? TextMetrics.WrappedLines(text, fontSize, width - padding.horizontal) : text.Split('\n').Length;
            return lines * TextMetrics.LineHeight(fontSize) + padding.vertical;
        }

        // Drawing paints nothing; text drawn this way is recorded like a label.
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
        }

        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            if (content != null && content.text.Length > 0)
            {
                Imgui.Record("Label", content, position, richText);
            }
        }

        public override string ToString() => "GUIStyle '" + name + "'";
    }

    // The fixed text grid every size comes from.
    internal static class TextMetrics
    {
        static readonly Regex s_Tags = new Regex(@"</?(b|i|color|size|material|quad|sprite)(=[^>]*)?( [^>]*)?>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static float Size(int fontSize) => fontSize > 0 ? fontSize : 14f;

        public static float LineHeight(int fontSize) => Size(fontSize) + 6f;

        public static float CharWidth(int fontSize) => 8f * Size(fontSize) / 14f;

        // Text as shown: rich-text tags removed when the style reads them.
        public static string Visible(string text, bool rich)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            return rich ? s_Tags.Replace(text, "") : text;
        }

        // Characters as the eye counts them (an emoji with its joiners is one).
        public static int Count(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return 0;
            }
            return new StringInfo(line).LengthInTextElements;
        }

        public static float Width(string line, int fontSize) => Count(line) * CharWidth(fontSize);

        public static int WrappedLines(string text, int fontSize, float width)
        {
            float cw = CharWidth(fontSize);
            int perLine = width > cw ? (int)(width / cw) : int.MaxValue;
            int lines = 0;
            foreach (string para in text.Split('\n'))
            {
                int used = 0;
                int n = 1;
                foreach (string word in para.Split(' '))
                {
                    int len = Count(word);
                    int need = used == 0 ? len : used + 1 + len;
                    if (used > 0 && need > perLine)
                    {
                        n++;
                        used = len;
                    }
                    else
                    {
                        used = need;
                    }
                    while (used > perLine)
                    {
                        n++;
                        used -= perLine;
                    }
                }
                lines += n;
            }
            return Math.Max(1, lines);
        }
    }
}
