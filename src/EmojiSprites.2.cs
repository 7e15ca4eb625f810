/*
 * Loads a colour emoji picture sheet and its code list from resources embedded in the assembly,
 * then exposes each picture by index to two renderers: a TextMeshPro sprite asset built by
 * reflection for spawned chat lines, and an IMGUI path that lays out text and pictures itself.
 * Ready, Count, IndexOf, EmojiAt and Draw call Init, which does its work once. Init fills the
 * emoji and UV lists together, so a list position is the sprite index everywhere. Chat text
 * carries pictures as "<sprite index=N>" tags, which Tag writes, TagRx reads back, and RichLine
 * and ApplyToLast act on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TogetherPlus
{
    // picture codes in chat, drawn from a colour emoji sheet built into the DLL
    internal static class EmojiSprites
    {
        /// <summary>
        /// Stays null if loading or Build fails, which Ready reports and ApplyToLast checks before
        /// touching any chat line.
        /// </summary>
        public static TMPro.TMP_SpriteAsset Asset;       // sprite asset over the picture sheet, null while unusable
        public static Texture2D Tex;                     // the sheet itself
        /// <summary>
        /// Set before loading starts, so a failed load is not retried and Ready stays false for the
        /// rest of the session.
        /// </summary>
        static bool _tried;
        /// <summary>
        /// Maps an emoji string to its position; _emoji and _uv are filled together in Init, so one
        /// position selects the string, the UV rectangle and the TMP glyph.
        /// </summary>
        static readonly Dictionary<string, int> _index = new Dictionary<string, int>();
        static readonly System.Collections.Generic.List<string> _emoji = new System.Collections.Generic.List<string>();
        static readonly System.Collections.Generic.List<Rect> _uv = new System.Collections.Generic.List<Rect>();
        /// <summary>
        /// Private lists of spawned chat message objects for the local and global channel, read by
        /// ApplyToLast.
        /// </summary>
        static readonly FieldInfo F_Local = HarmonyLib.AccessTools.Field(typeof(TextChannelManager), "_messageObjectsLocal");
        static readonly FieldInfo F_Global = HarmonyLib.AccessTools.Field(typeof(TextChannelManager), "_messageObjectsGlobal");
        /// <summary>
        /// Group 1 also captures a minus sign, so RichLine's "-1" end marker matches too.
        /// </summary>
        public static readonly System.Text.RegularExpressions.Regex TagRx = new System.Text.RegularExpressions.Regex("<sprite index=(-?\\d+)>", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Non-wrapping copies of caller styles keyed by the original style, so RichLine builds
        /// each copy only once.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<GUIStyle, GUIStyle> _line = new System.Collections.Generic.Dictionary<GUIStyle, GUIStyle>();
        public static bool Ready { get { Init(); return Asset != null; } }
        public static int Count { get { Init(); return _emoji.Count; } }
        /// <summary>
        /// Returns the whole embedded resource as bytes, or null when no resource has that name.
        /// </summary>
        static byte[] Res(string name)
        {
            Assembly a = Assembly.GetExecutingAssembly();
            using (var s = a.GetManifestResourceStream(name)) { if (s == null) return null; var m = new System.IO.MemoryStream(); s.CopyTo(m); return m.ToArray(); }
        }
        public static void Init()
        {
            if (_tried) return; _tried = true;
            try
            {
                // The text resource holds width, height and cell size on its first line and one
                // emoji per following line; the binary resource holds raw pixels, 4 bytes each.
                byte[] idx = Res("TogetherPlus.emoji.txt"), raw = Res("TogetherPlus.emoji.rgba");
                if (idx == null || raw == null) { Plugin.Log.LogWarning("Emoji: picture sheet missing in the DLL."); return; }
                string[] lines = System.Text.Encoding.UTF8.GetString(idx).Replace("\r", "").Split('\n');
                string[] hdr = lines[0].Split(' '); int W = int.Parse(hdr[0]), H = int.Parse(hdr[1]), cell = int.Parse(hdr[2]);
                // LoadRawTextureData needs exactly W*H*4 bytes for RGBA32; a 512x256 sheet needs
                // 524288.
                if (raw.Length != W * H * 4) { Plugin.Log.LogWarning("Emoji: picture sheet has the wrong size."); return; }
                Tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { name = "TPEmoji", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                Tex.LoadRawTextureData(raw); Tex.Apply(false, false);
                for (int i = 1; i < lines.Length; i++)
                {
                    if (lines[i].Trim().Length == 0) continue;
                    var s = new System.Text.StringBuilder();
                    // A line is hex code points joined by '-', so emoji made of several code
                    // points become one string; ConvertFromUtf32 emits surrogate pairs where
                    // needed.
                    foreach (string c in lines[i].Trim().Split('-')) s.Append(char.ConvertFromUtf32(Convert.ToInt32(c, 16)));
                    // A repeated line keeps its own slot in _emoji, but _index points to its last
                    // occurrence.
                    int e = _emoji.Count; _emoji.Add(s.ToString()); _index[s.ToString()] = e;
                    // Cells run 8 per row from the top-left of the sheet; for e=10 and cell 64,
                    // cx=128 and cy=64.
                    int cx = (e % 8) * cell, cy = (e / 8) * cell;
                    // Texture coordinates start at the bottom, so the row is flipped: with W=512,
                    // H=256, cell 64 and e=10 the rect is x 0.25, y (256-64-64)/256=0.5, width
                    // 0.125, height 0.25.
                    _uv.Add(new Rect(cx / (float)W, (H - cy - cell) / (float)H, cell / (float)W, cell / (float)H));
                }
                // The column count 8 must match the hard-coded 8 in the grid maths above.
                Asset = Build(W, H, cell, 8);
                Plugin.Log.LogInfo("Emoji: " + _emoji.Count + " colour emoji ready" + (Asset == null ? " (sprite sheet failed, codes stay text)" : "") + ".");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Emoji: " + e.Message); Asset = null; }
        }
        // TMP sprite asset over the sheet
        static TMPro.TMP_SpriteAsset Build(int W, int H, int cell, int cols)
        {
            // Glyph and character types and constructors are reached by reflection; any missing
            // member throws into the catch, leaving Asset null while Tex still serves Draw.
            try
            {
                Assembly ca = typeof(TMPro.TMP_SpriteAsset).Assembly;
                Type spT = ca.GetType("TMPro.TMP_SpriteGlyph"), chT = ca.GetType("TMPro.TMP_SpriteCharacter");
                Assembly ua = spT.BaseType.Assembly;
                // GlyphMetrics and GlyphRect are looked up in the assembly that defines the sprite
                // glyph's base type.
                Type gmT = ua.GetType("UnityEngine.TextCore.GlyphMetrics"), grT = ua.GetType("UnityEngine.TextCore.GlyphRect");
                var asset = ScriptableObject.CreateInstance<TMPro.TMP_SpriteAsset>();
                asset.name = "TPEmoji"; asset.hideFlags = HideFlags.HideAndDontSave;
                FieldInfo fv = typeof(TMPro.TMP_Asset).GetField("m_Version", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fv != null) fv.SetValue(asset, "1.1.0");
                asset.spriteSheet = Tex;
                Shader sh = Shader.Find("TextMeshPro/Sprite") ?? Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
                Material mt = new Material(sh) { name = "TPEmoji Material", mainTexture = Tex, hideFlags = HideFlags.HideAndDontSave };
                asset.material = mt;
                asset.fallbackSpriteAssets = new List<TMPro.TMP_SpriteAsset>();
                PropertyInfo pg = asset.GetType().GetProperty("spriteGlyphTable");
                PropertyInfo pc = asset.GetType().GetProperty("spriteCharacterTable");
                System.Collections.IList table = (System.Collections.IList)pg.GetValue(asset, null);
                System.Collections.IList ctable = (System.Collections.IList)pc.GetValue(asset, null);
                ConstructorInfo cg = spT.GetConstructor(new Type[] { typeof(uint), gmT, grT, typeof(float), typeof(int) });
                ConstructorInfo cs = chT.GetConstructor(new Type[] { typeof(uint), spT });
                PropertyInfo pn = chT.GetProperty("name");
                for (int i = 0; i < _emoji.Count; i++)
                {
                    // Glyph rects are in pixels with the origin at the bottom, the same flip as
                    // the UVs in Init: for i=10, cell 64 and H=256 the rect starts at x 128, y
                    // 128.
                    int x = (i % cols) * cell, y = H - (i / cols) * cell - cell;
                    // Arguments are width, height, horizontal bearing 0, vertical bearing 0.86 of
                    // a cell and advance 1.06 of a cell, so each picture sits partly above the
                    // baseline with a small gap after it.
                    object met = Activator.CreateInstance(gmT, new object[] { (float)cell, (float)cell, 0f, cell * 0.86f, cell * 1.06f });
                    object rec = Activator.CreateInstance(grT, new object[] { x, y, cell, cell });
                    object g = cg.Invoke(new object[] { (uint)i, met, rec, 1f, 0 });
                    // Characters take code points from U+E000 upward, the Unicode private use
                    // area, and names "tpe0", "tpe1" and so on; the glyph index equals the list
                    // position that "<sprite index=N>" selects.
                    object c = cs.Invoke(new object[] { (uint)(0xE000 + i), g });
                    pn.SetValue(c, "tpe" + i, null);
                    table.Add(g); ctable.Add(c);
                }
                // Rebuilds the asset's lookup tables after the glyph and character tables were
                // filled directly.
                asset.UpdateLookupTables();
                return asset;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Emoji sprite sheet: " + e); return null; }
        }
        /// <summary>
        /// Returns -1 for a string not on the sheet.
        /// </summary>
        public static int IndexOf(string emoji) { Init(); int i; return _index.TryGetValue(emoji, out i) ? i : -1; }
        /// <summary>
        /// Returns null for an index outside the list.
        /// </summary>
        public static string EmojiAt(int i) { Init(); return (i >= 0 && i < _emoji.Count) ? _emoji[i] : null; }
        public static string Tag(int i) { return "<sprite index=" + i + ">"; }
        /// <summary>
        /// Draws one cell scaled into r with alpha blending; returns false without drawing when the
        /// sheet is missing or the index has no UV entry.
        /// </summary>
        public static bool Draw(Rect r, int i)
        {
            Init();
            if (Tex == null || i < 0 || i >= _uv.Count) return false;
            GUI.DrawTextureWithTexCoords(r, Tex, _uv[i], true);
            return true;
        }

        // ---- chat instances ----
        // IMGUI chat text: word wrap by hand, each sprite tag becomes a small picture box
        public static float RichLine(Rect r, string text, GUIStyle st, bool draw)
        {
            // Lays text out left to right within r.width, starting a new line before a word that
            // would overflow, and returns the total height used; with draw false it only measures.
            text = ChatPlusFeature.Replace(text ?? "");
            GUIStyle ns;
            if (!_line.TryGetValue(st, out ns))
            {
                ns = new GUIStyle(st) { wordWrap = false, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0) };
                _line[st] = ns;
            }
            // Lines are at least 1.35 times the font size and pictures are 1.3 times it; at font
            // size 20 that gives lines of at least 27 and pictures of 26.
            float lh = Mathf.Max(ns.CalcSize(new GUIContent("Ag")).y, st.fontSize * 1.35f);
            float e = st.fontSize * 1.3f;
            float x = 0f, y = 0f;
            int pos = 0;
            // The appended end tag makes the loop also handle text after the last real tag; its
            // index -1 is skipped below, so nothing is drawn for it.
            foreach (System.Text.RegularExpressions.Match m in TagRx.Matches(text + "<sprite index=-1>"))
            {
                string txt = m.Index > pos ? text.Substring(pos, m.Index - pos) : "";
                pos = m.Index + m.Length;
                // Splitting after each space keeps the space at the end of its word, so words are
                // measured and wrapped one at a time.
                foreach (string tok in System.Text.RegularExpressions.Regex.Split(txt, "(?<= )"))
                {
                    if (tok.Length == 0) continue;
                    var cside = new GUIContent(tok);
                    float tw = ns.CalcSize(cside).x;
                    // Only a non-blank token wraps, and never at the start of a line, so a single
                    // word wider than r.width stays on its line and overflows.
                    if (x > 0 && x + tw > r.width && tok.Trim().Length > 0) { x = 0; y += lh; }
                    // Blank tokens at the start of a line are dropped, so wrapped lines do not
                    // begin with spaces.
                    if (x == 0 && tok.Trim().Length == 0) continue;
                    if (draw) GUI.Label(new Rect(r.x + x, r.y + y, tw + 2, lh), cside, ns);
                    x += tw;
                }
                // Non-numeric and negative indices draw nothing; an index past the sheet still
                // takes up space below, but Draw leaves that space empty.
                if (!int.TryParse(m.Groups[1].Value, out int idx) || idx < 0) continue;
                if (x > 0 && x + e > r.width) { x = 0; y += lh; }
                // The picture is centred vertically in the line and followed by a gap of 3.
                if (draw) Draw(new Rect(r.x + x + 1, r.y + y + (lh - e) / 2, e, e), idx);
                x += e + 3;
            }
            return y + lh;
        }

        // the newest chat line that holds sprite tags gets the emoji sprite asset
        public static void ApplyToLast(TextChannelManager tcm, bool isLocal, string text)
        {
            // Does nothing unless the asset already exists and the text holds a sprite tag; this
            // method does not call Init itself.
            if (Asset == null || string.IsNullOrEmpty(text) || text.IndexOf("<sprite", StringComparison.Ordinal) < 0) return;
            try
            {
                // Acts on the newest entry of the chosen channel's list, so it must run after the
                // line for this text has been added.
                var list = (isLocal ? F_Local : F_Global).GetValue(tcm) as System.Collections.Generic.List<GameObject>;
                if (list == null || list.Count == 0 || list[list.Count - 1] == null) return;
                var tt = list[list.Count - 1].GetComponent<TMP_Text>();
                if (tt != null && tt.spriteAsset != Asset) tt.spriteAsset = Asset;
            }
            catch { }
        }
    }
}
