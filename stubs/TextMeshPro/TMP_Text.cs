// Stand-in for TextMeshPro's text components (not TextMeshPro's code): TMP_Text, TextMeshProUGUI and TextMeshPro
// hold their text and look as plain data; the layout (textInfo) is made on a fixed grid: each visible
// character 0.55 x fontSize wide, lines 1.2 x fontSize high, from the top-left of the rect.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
        Midline = 4610,
        MidlineLeft = 4609,
        Baseline = 2050,
        Justified = 520
    }

    public enum HorizontalAlignmentOptions
    {
        Left = 1,
        Center = 2,
        Right = 4,
        Justified = 8,
        Flush = 16,
        Geometry = 32
    }

    public enum VerticalAlignmentOptions
    {
        Top = 256,
        Middle = 512,
        Bottom = 1024,
        Baseline = 2048,
        Geometry = 4096,
        Capline = 8192
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
        Superscript = 128,
        Subscript = 256,
        Highlight = 512
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Masking = 2,
        Truncate = 3,
        ScrollRect = 4,
        Page = 5,
        Linked = 6
    }

    [Flags]
    public enum TMP_VertexDataUpdateFlags
    {
        None = 0,
        Vertices = 1,
        Uv0 = 2,
        Uv2 = 4,
        Uv4 = 8,
        Colors32 = 16,
        All = 255
    }

    public struct TMP_CharacterInfo
    {
        public bool isVisible;
        public int materialReferenceIndex;
        public int vertexIndex;
        internal char character;
        internal Vector3 bottomLeft;
        internal Vector3 topRight;
    }

    public struct TMP_LinkInfo
    {
        internal int linkTextfirstCharacterIndex;
        internal int linkTextLength;
        internal string id;

        public string GetLinkID() => id ?? "";
    }

    public struct TMP_MeshInfo
    {
        public Color32[] colors32;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int linkCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[0];

    }

    public abstract class TMP_Text : MaskableGraphic
    {
        static readonly Regex s_Tag = new Regex(@"<(/?)([a-zA-Z\-]+)(?:=(""[^""]*""|[^>]*))?[^>]*>", RegexOptions.Compiled);

        string m_Text = "";
        TMP_TextInfo m_Info;
        bool m_Dirty = true;
        float m_LaidWidth = -1f;
        float m_Height;
        float m_Width;

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                value = value ?? "";
                if (value == m_Text)
                {
                    return;
                }
                m_Text = value;
                m_Dirty = true;
            }
        }

        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment { get; set; } = HorizontalAlignmentOptions.Left;
        public VerticalAlignmentOptions verticalAlignment { get; set; } = VerticalAlignmentOptions.Top;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);

        // The laid-out characters and links (made again whenever the text or the width changed).
        public TMP_TextInfo textInfo
        {
            get
            {
                Layout();
                return m_Info;
            }
        }

        public float preferredHeight
        {
            get
            {
                Layout();
                return m_Height;
            }
        }

        public Bounds textBounds
        {
            get
            {
                Layout();
                Rect r = RectArea();
                return new Bounds(new Vector3(r.x + m_Width / 2f, r.yMax - m_Height / 2f, 0f), new Vector3(m_Width, m_Height, 0f));
            }
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            m_Dirty = true;
            Layout();
        }

        // The colours painted into meshInfo stay as they are; nothing else is drawn.
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags)
        {
        }

        Rect RectArea()
        {
            RectTransform rt = rectTransform;
            Rect r = rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
            Vector4 m = margin;
            return new Rect(r.x + m.x, r.y + m.w, Math.Max(0f, r.width - m.x - m.z), Math.Max(0f, r.height - m.y - m.w));
        }

        // Visible characters with their boxes in local space, and the <link> ranges over them.
        void Layout()
        {
            Rect area = RectArea();
            if (!m_Dirty && m_Info != null && area.width == m_LaidWidth)
            {
                return;
            }
            m_Dirty = false;
            m_LaidWidth = area.width;
            float cw = fontSize * 0.55f;
            float lh = fontSize * 1.2f;
            bool wrap = enableWordWrapping && area.width > cw;
            List<TMP_CharacterInfo> chars = new List<TMP_CharacterInfo>();
            List<TMP_LinkInfo> links = new List<TMP_LinkInfo>();
            string src = m_Text ?? "";
            int pos = 0;
            int linkStart = -1;
            string linkId = null;
            float x = 0f;
            int line = 0;
            float widest = 0f;
            int visible = 0;
            while (pos < src.Length)
            {
                if (richText && src[pos] == '<')
                {
                    Match m = s_Tag.Match(src, pos);
                    if (m.Success && m.Index == pos)
                    {
                        string name = m.Groups[2].Value.ToLowerInvariant();
                        bool close = m.Groups[1].Value == "/";
                        if (name == "link" && !close)
                        {
                            linkStart = chars.Count;
                            linkId = m.Groups[3].Value.Trim('"');
                        }
                        else if (name == "link" && close && linkStart >= 0)
                        {
                            links.Add(new TMP_LinkInfo
                            {
                                linkTextfirstCharacterIndex = linkStart,
                                linkTextLength = chars.Count - linkStart,
                                id = linkId
                            });
                            linkStart = -1;
                        }
                        else if (name == "sprite" && !close)
                        {
                            AddChar(chars, '\uE000', ref x, ref line, ref visible, cw, lh, wrap, area, true);
                        }
                        else if (name == "br")
                        {
                            x = 0f;
                            line++;
                        }
                        pos += m.Length;
                        continue;
                    }
                }
                char c = src[pos];
                pos++;
                if (c == '\n')
                {
                    chars.Add(new TMP_CharacterInfo { character = c });
                    x = 0f;
                    line++;
                    continue;
                }
                AddChar(chars, c, ref x, ref line, ref visible, cw, lh, wrap, area, !char.IsWhiteSpace(c));
                widest = Math.Max(widest, x);
            }
            TMP_TextInfo info = new TMP_TextInfo
            {
                characterCount = chars.Count,
                characterInfo = chars.ToArray(),
                linkCount = links.Count,
                linkInfo = links.ToArray()
            };
            Color32 col = color;
            Color32[] colors = new Color32[visible * 4];
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = col;
            }
            info.meshInfo = new[] { new TMP_MeshInfo { colors32 = colors } };
            m_Info = info;
            m_Width = widest + margin.x + margin.z;
            m_Height = (src.Length == 0 ? 0 : line + 1) * lh + margin.y + margin.w;
            TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
        }

        void AddChar(List<TMP_CharacterInfo> chars, char c, ref float x, ref int line, ref int visible, float cw, float lh,
            bool wrap, Rect area, bool isVisible)
        {
            if (wrap && x + cw > area.width && x > 0f && isVisible)
            {
                x = 0f;
                line++;
            }
            float top = area.yMax - line * lh;
            TMP_CharacterInfo ci = new TMP_CharacterInfo
            {
                character = c,
                isVisible = isVisible,
                materialReferenceIndex = 0,
                vertexIndex = isVisible ? visible * 4 : 0,
                bottomLeft = new Vector3(area.x + x, top - lh, 0f),
                topRight = new Vector3(area.x + x + cw, top, 0f)
            };
            if (isVisible)
            {
                visible++;
            }
            chars.Add(ci);
            x += cw;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public static class TMP_TextUtilities
    {
        // The link whose characters are under the screen point, or -1.
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            if (text == null || text.rectTransform == null)
            {
                return -1;
            }
            TMP_TextInfo info = text.textInfo;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, position, camera, out Vector2 p))
            {
                return -1;
            }
            for (int i = 0; i < info.linkCount; i++)
            {
                TMP_LinkInfo link = info.linkInfo[i];
                for (int k = link.linkTextfirstCharacterIndex; k < link.linkTextfirstCharacterIndex + link.linkTextLength && k < info.characterCount; k++)
                {
                    TMP_CharacterInfo c = info.characterInfo[k];
                    if (p.x >= c.bottomLeft.x && p.x <= c.topRight.x && p.y >= c.bottomLeft.y && p.y <= c.topRight.y)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }
    }
}
