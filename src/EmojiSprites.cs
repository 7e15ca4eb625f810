/*
 * Loads a colour emoji sheet embedded in the assembly as raw RGBA pixels plus a text list of code
 * points, and exposes it two ways: as a TMP_SpriteAsset for TextMesh Pro chat text, and as
 * per-emoji UV rectangles for IMGUI drawing. Init runs once and lazily, called from almost every
 * public member. It fills the emoji list, the string-to-index map and the UV list in the same
 * order, so an index means the same picture everywhere. RichLine lays out text containing sprite
 * tags for IMGUI, and ApplyToLast puts the sprite asset onto the newest chat message object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using PurrNet;

namespace TogetherPlus
{
    // Colour emoji for TextMesh Pro and IMGUI: the DLL carries a sprite sheet
    // (raw RGBA plus a code point list), turned into a TMP_SpriteAsset at runtime.
    internal static class EmojiSprites
    {
        /// <summary>
        /// Null when loading or building failed; Ready reports false and ApplyToLast does nothing
        /// in that case.
        /// </summary>
        public static TMP_SpriteAsset Asset;
        public static Texture2D Tex;
        /// <summary>
        /// _index maps an emoji string to its position; _emoji and _uv are parallel lists indexed
        /// by that same position.
        /// </summary>
        static readonly Dictionary<string, int> _index = new Dictionary<string, int>();
        static readonly List<string> _emoji = new List<string>();
        static readonly List<Rect> _uv = new List<Rect>();
        /// <summary>
        /// Set before any loading work, so a failed load is never retried and Asset stays null for
        /// the rest of the session.
        /// </summary>
        static bool _tried;
        /// <summary>
        /// Private message lists of TextChannelManager, read by reflection in ApplyToLast.
        /// </summary>
        static readonly FieldInfo F_Local = AccessTools.Field(typeof(TextChannelManager), "_messageObjectsLocal");
        static readonly FieldInfo F_Global = AccessTools.Field(typeof(TextChannelManager), "_messageObjectsGlobal");
        /// <summary>
        /// Captures the number in a sprite tag, negatives included; RichLine relies on -1 as an end
        /// marker.
        /// </summary>
        public static readonly System.Text.RegularExpressions.Regex TagRx = new System.Text.RegularExpressions.Regex(@"<sprite index=(-?\d+)>", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Cache of no-wrap, zero-padding copies of caller styles, one per style object, used to
        /// measure and draw single words.
        /// </summary>
        static readonly Dictionary<GUIStyle, GUIStyle> _line = new Dictionary<GUIStyle, GUIStyle>();
        public static bool Ready { get { Init(); return Asset != null; } }
        public static int Count { get { Init(); return _emoji.Count; } }
        /// <summary>
        /// Reads an embedded resource fully into memory; returns null when no resource has that
        /// name.
        /// </summary>
        static byte[] Res(string name)
        {
            Assembly a = Assembly.GetExecutingAssembly();
            using (Stream s = a.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
        public static void Init()
        {
            if (_tried) return;
            _tried = true;
            try
            {
                byte[] metaB = Res("TogetherPlus.emoji.txt");
                byte[] rgba = Res("TogetherPlus.emoji.rgba");
                if (metaB == null || rgba == null) { Plugin.Log.LogWarning("Emoji: picture sheet missing in the DLL."); return; }
                // The first line is a header "width height cell". Every later non-empty line is
                // one emoji written as hyphen-separated hex code points; for example,
                // "1f44d-1f3fd" becomes U+1F44D and U+1F3FD joined into one string.
                string[] lines = System.Text.Encoding.UTF8.GetString(metaB).Replace("\r", "").Split('\n');
                string[] hdr = lines[0].Split(' ');
                int W = int.Parse(hdr[0]), H = int.Parse(hdr[1]), cell = int.Parse(hdr[2]);
                // Raw RGBA32 is 4 bytes per pixel, so a 512×512 sheet must be exactly 1,048,576
                // bytes. Any other size aborts before a texture is created.
                if (rgba.Length != W * H * 4) { Plugin.Log.LogWarning("Emoji: picture sheet has the wrong size."); return; }
                Tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
                Tex.name = "TPEmoji";
                Tex.filterMode = FilterMode.Bilinear;
                Tex.wrapMode = TextureWrapMode.Clamp;
                // HideAndDontSave keeps the texture out of the hierarchy and alive across scene
                // loads.
                Tex.hideFlags = HideFlags.HideAndDontSave;
                Tex.LoadRawTextureData(rgba);
                Tex.Apply(false, false);
                for (int i = 1; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (line.Length == 0) continue;
                    StringBuilder sb = new StringBuilder();
                    foreach (string cp in line.Split('-')) sb.Append(char.ConvertFromUtf32(Convert.ToInt32(cp, 16)));
                    int n = _emoji.Count;
                    _emoji.Add(sb.ToString());
                    // A duplicate line overwrites the map entry with the later index, while both
                    // copies stay in _emoji.
                    _index[sb.ToString()] = n;
                    // Cells run 8 per row from the top-left, but texture UVs start at the bottom,
                    // so the row is flipped. For example, W=H=512, cell=64 and n=9 give cx=64,
                    // cy=64 and the UV rect (0.125, 0.75, 0.125, 0.125).
                    int cx = (n % 8) * cell, cy = (n / 8) * cell;
                    _uv.Add(new Rect(cx / (float)W, (H - cy - cell) / (float)H, cell / (float)W, cell / (float)H));
                }
                // The column count must match the 8 used for the UVs above; otherwise TMP and
                // IMGUI would show different pictures for the same index.
                Asset = Build(W, H, cell, 8);
                Plugin.Log.LogInfo("Emoji: " + _emoji.Count + " colour emoji ready" + (Asset == null ? " (sprite sheet failed, codes stay text)" : "") + ".");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Emoji: " + e.Message); Asset = null; }
        }
        // TMP_SpriteAsset built entirely by reflection.
        static TMP_SpriteAsset Build(int W, int H, int cell, int cols)
        {
            // Glyph and character types and constructors are reached through reflection. Any
            // missing one throws, the catch returns null, and Init then logs that codes stay text.
            try
            {
                Assembly tmp = typeof(TMP_SpriteAsset).Assembly;
                Type tSprite = tmp.GetType("TMPro.TMP_SpriteGlyph");
                Type tChar = tmp.GetType("TMPro.TMP_SpriteCharacter");
                Assembly core = tSprite.BaseType.Assembly;
                Type tMetrics = core.GetType("UnityEngine.TextCore.GlyphMetrics");
                Type tRect = core.GetType("UnityEngine.TextCore.GlyphRect");
                TMP_SpriteAsset asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
                asset.name = "TPEmoji";
                asset.hideFlags = HideFlags.HideAndDontSave;
                FieldInfo vf = typeof(TMP_Asset).GetField("m_Version", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (vf != null) vf.SetValue(asset, "1.1.0");
                asset.spriteSheet = Tex;
                Shader sh = Shader.Find("TextMeshPro/Sprite") ?? Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
                Material mat;
                Material built = new Material(sh);
                built.name = "TPEmoji Material";
                built.mainTexture = Tex;
                built.hideFlags = HideFlags.HideAndDontSave;
                mat = built;
                asset.material = mat;
                asset.fallbackSpriteAssets = new List<TMP_SpriteAsset>();
                // Both tables are fetched as untyped lists and filled in step, so glyph n always
                // pairs with character n.
                System.Collections.IList glyphs = (System.Collections.IList)asset.GetType().GetProperty("spriteGlyphTable").GetValue(asset, null);
                System.Collections.IList chars = (System.Collections.IList)asset.GetType().GetProperty("spriteCharacterTable").GetValue(asset, null);
                ConstructorInfo cg = tSprite.GetConstructor(new Type[] { typeof(uint), tMetrics, tRect, typeof(float), typeof(int) });
                ConstructorInfo cc = tChar.GetConstructor(new Type[] { typeof(uint), tSprite });
                PropertyInfo pn = tChar.GetProperty("name");
                for (int n = 0; n < _emoji.Count; n++)
                {
                    // The glyph rect is in pixels with its origin at the bottom, mirroring the UV
                    // rect from Init: with H=512, cell=64 and n=9 it is x=64, y=384.
                    int x = (n % cols) * cell, y = H - (n / cols) * cell - cell;
                    object metrics = Activator.CreateInstance(tMetrics, new object[] { (float)cell, (float)cell, 0f, cell * 0.86f, cell * 1.06f });
                    object rect = Activator.CreateInstance(tRect, new object[] { x, y, cell, cell });
                    object glyph = cg.Invoke(new object[] { (uint)n, metrics, rect, 1f, 0 });
                    // Each sprite gets code point 0xE000+n and the name "tpe"+n; for example, n=3
                    // gives 0xE003 and "tpe3". Sprite tags in text refer to it by index.
                    object chr = cc.Invoke(new object[] { (uint)(0xE000 + n), glyph });
                    pn.SetValue(chr, "tpe" + n, null);
                    glyphs.Add(glyph);
                    chars.Add(chr);
                }
                // Rebuilds the asset's lookups from the tables just filled, so the new sprites can
                // be found.
                asset.UpdateLookupTables();
                return asset;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Emoji sprite sheet: " + e); return null; }
        }
        /// <summary>
        /// Returns -1 for text that is not in the sheet.
        /// </summary>
        public static int IndexOf(string emoji) { Init(); int i; return _index.TryGetValue(emoji, out i) ? i : -1; }
        public static string EmojiAt(int i) { Init(); return i >= 0 && i < _emoji.Count ? _emoji[i] : null; }
        public static string Tag(int i) { return "<sprite index=" + i + ">"; }
        // One glyph from the colour sheet, drawn with IMGUI.
        public static bool Draw(Rect r, int i)
        {
            Init();
            // A false result means nothing was drawn, either because there is no texture or
            // because the index lies outside the sheet.
            if (Tex == null || i < 0 || i >= _uv.Count) return false;
            GUI.DrawTextureWithTexCoords(r, Tex, _uv[i], true);
            return true;
        }
        // Same word wrap and sizing as a plain label, but a sprite tag is drawn
        // as its picture.
        public static float RichLine(Rect r, string text, GUIStyle st, bool draw)
        {
            // With draw false nothing is drawn and the result is only the height the text needs,
            // so callers can measure first and draw second.
            text = ChatPlusFeature.Replace(text ?? string.Empty);
            GUIStyle ls;
            if (!_line.TryGetValue(st, out ls))
            {
                ls = new GUIStyle(st) { wordWrap = false, alignment = TextAnchor.MiddleLeft,
                    padding = new RectOffset(), margin = new RectOffset() };
                _line[st] = ls;
            }
            // Line height is the larger of the style's text height and 1.35×font size, and icons
            // are 1.3×font size. For example, font size 20 gives 26 px icons and lines at least 27
            // px tall.
            float lineH = Mathf.Max(ls.CalcSize(new GUIContent("Ag")).y, st.fontSize * 1.35f);
            float icon = st.fontSize * 1.3f;
            float x = 0f, y = 0f;
            int pos = 0;
            // A sentinel tag with index -1 is appended so the text after the last real tag is
            // still emitted as a segment; its -1 is skipped below.
            var parts = TagRx.Matches(text + "<sprite index=-1>");
            foreach (System.Text.RegularExpressions.Match m in parts)
            {
                string seg = m.Index > pos ? text.Substring(pos, m.Index - pos) : "";
                pos = m.Index + m.Length;
                // Splits after each space and keeps the space on its word, so measured widths
                // include trailing spaces.
                foreach (string tok in System.Text.RegularExpressions.Regex.Split(seg, "(?<= )"))
                {
                    if (tok.Length == 0) continue;
                    GUIContent gc = new GUIContent(tok);
                    float w = ls.CalcSize(gc).x;
                    // Wraps only before a non-blank word that would overflow, and only when the
                    // line already has content. A word wider than the rect therefore stays
                    // unbroken on its own line.
                    if (x > 0f && x + w > r.width && tok.Trim().Length > 0) { x = 0f; y += lineH; }
                    // Blank tokens at the start of a line are dropped, so wrapped lines do not
                    // begin with a space.
                    if (x == 0f && tok.Trim().Length == 0) continue;
                    if (draw) GUI.Label(new Rect(r.x + x, r.y + y, w + 2f, lineH), gc, ls);
                    x += w;
                }
                int idx;
                if (!int.TryParse(m.Groups[1].Value, out idx) || idx < 0) continue;
                // Icons wrap by the same rule, are centred vertically in the line and are followed
                // by 3 px of spacing.
                if (x > 0f && x + icon > r.width) { x = 0f; y += lineH; }
                if (draw) Draw(new Rect(r.x + x + 1f, r.y + y + (lineH - icon) / 2f, icon, icon), idx);
                x += icon + 3f;
            }
            // Returns the y of the last line plus one line height, so empty text still measures
            // one line.
            return y + lineH;
        }
        // Puts our sprite asset on the newest chat message object when its
        // text carries sprite tags. Plain text is never touched.
        public static void ApplyToLast(TextChannelManager tcm, bool isLocal, string text)
        {
            // Does not call Init itself, so it does nothing until the sheet has been loaded
            // elsewhere; text without a sprite tag returns early.
            if (Asset == null || string.IsNullOrEmpty(text) || text.IndexOf("<sprite", StringComparison.Ordinal) < 0) return;
            try
            {
                // Only the last object in the chosen list is updated, so this must run right after
                // the message is added; any reflection error is swallowed.
                List<GameObject> list = (isLocal ? F_Local : F_Global).GetValue(tcm) as List<GameObject>;
                if (list == null || list.Count == 0 || list[list.Count - 1] == null) return;
                TMP_Text t = list[list.Count - 1].GetComponent<TMP_Text>();
                if (t != null && t.spriteAsset != Asset) t.spriteAsset = Asset;
            }
            catch { }
        }
    }
}
