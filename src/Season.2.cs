/*
 * Decides whether the Halloween look is on and draws its decorations: a pumpkin title icon, corner
 * cobwebs and passing bats. The textures are painted pixel by pixel on first use and kept in
 * static fields. Ell (normalised ellipse distance) and Tri (point in triangle) supply the shapes.
 * TitleIcon and WindowDeco draw nothing when Halloween is false and only draw on Repaint.
 * WindowDeco places its items by the window's width and height from a local origin.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TogetherPlus
{
    // True from 1 October to 2 November, or always/never via the menu theme setting.
    internal static class Season
    {
        public static bool Halloween
        {
            get
            {
                // A null setting counts as Auto. Any value other than the two names falls through
                // to the local date, so 2 November is true and 3 November is false.
                string t = Plugin.MenuTheme != null ? Plugin.MenuTheme.Value : "Auto";
                if (t == "Halloween") return true;
                if (t == "Classic") return false;
                DateTime n = DateTime.Now;
                return n.Month == 10 || (n.Month == 11 && n.Day <= 2);
            }
        }

        private static Texture2D NewTex(int w, int h)
        {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false)
                { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            // A fresh Color array is all transparent, so pixels left unset stay clear.
            t.SetPixels(new Color[w * h]);
            return t;
        }

        private static float Ell(float x, float y, float cx, float cy, float rx, float ry)
        {
            // Returns the squared normalised distance: 1 on the ellipse, below 1 inside. For
            // example Ell(32,46,32,26,15,20) is 1.
            float dx = (x - cx) / rx, dy = (y - cy) / ry;
            return dx * dx + dy * dy;
        }

        private static bool Tri(float px, float py, float ax, float ay, float bx, float by, float cx, float cy)
        {
            // These are the three edge cross products. The point is inside or on an edge unless
            // their signs are mixed, which works for either winding.
            float d1 = (px - bx) * (ay - by) - (ax - bx) * (py - by);
            float d2 = (px - cx) * (by - cy) - (bx - cx) * (py - cy);
            float d3 = (px - ax) * (cy - ay) - (cx - ax) * (py - ay);
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }

        private static Texture2D _pumpkin, _web, _batUp, _batDown;

        // A friendly pumpkin drawn in code: round, ribbed, toothy, with a little stem.
        public static Texture2D Pumpkin
        {
            get
            {
                // Rows count upward, so the stem at py 42–54 pokes out above the main lobe, whose
                // top is at 46. The body overwrites the stem where they overlap.
                if (_pumpkin != null) return _pumpkin;
                const int S = 64;
                Texture2D t = NewTex(S, S);
                Color orange = new Color(0.93f, 0.47f, 0.10f), shade = new Color(0.80f, 0.36f, 0.06f),
                      stem = new Color(0.38f, 0.45f, 0.16f), face = new Color(0.99f, 0.84f, 0.30f);
                for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    // three ribbed lobes
                    float d1 = Ell(px, py, 32, 26, 15, 20), d2 = Ell(px, py, 20, 25, 14, 18), d3 = Ell(px, py, 44, 25, 14, 18);
                    // The smallest of the three distances forms the union of the lobes.
                    float body = Mathf.Min(d1, Mathf.Min(d2, d3));
                    float stemD = (px > 29 && px < 35 && py > 42 && py < 54) ? 1f : 0f;
                    Color c = Color.clear;
                    if (stemD > 0) c = stem;
                    if (body <= 1f)
                    {
                        c = orange;
                        // Ribs: darken near the seams between lobes
                        if (Mathf.Abs(d1 - 1f) < 0.12f && (d2 < 1f || d3 < 1f)) c = shade;
                        // Face: triangular eyes and nose, and a zig-zag mouth
                        if (Tri(px, py, 19, 30, 29, 30, 24, 38) || Tri(px, py, 35, 30, 45, 30, 40, 38)
                            || Tri(px, py, 29, 25, 35, 25, 32, 29)) c = face;
                        // The mouth is the band between a parabola, at 13 in the middle and 18.12
                        // at px 16 and 48, and a top edge wavering between 18.5 and 21.
                        float mouthTop = 21f - 2.5f * Mathf.Abs(Mathf.Sin((px - 16f) * 0.55f));
                        if (px > 16 && px < 48 && py < mouthTop && py > 13f + 0.02f * (px - 32) * (px - 32)) c = face;
                        // body 1 gives alpha 0, and body at or below 11/12 gives alpha 1.
                        float a = Mathf.Clamp01((1f - body) * 12f); // soft antialiased edge
                        c.a = a;
                    }
                    t.SetPixel(x, y, c);
                }
                t.Apply();
                return _pumpkin = t;
            }
        }

        // A corner cobweb: radial spokes with slightly wavy concentric rings.
        public static Texture2D Web
        {
            get
            {
                // The web radiates from texture coordinate (0,0), the bottom-left corner.
                if (_web != null) return _web;
                const int S = 110;
                Texture2D t = NewTex(S, S);
                Color c = new Color(0.243f, 0.133f, 0.267f, 0.30f); // dark plum, soft
                float spoke = 15f * Mathf.Deg2Rad;
                float[] rings = { 22f, 42f, 62f, 82f, 100f };
                for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    float r = Mathf.Sqrt(px * px + py * py);
                    if (r > S - 4f || px < 6 || py < 6) continue;                 // stay inside the window corner
                    if (px < 24 && py < 24 && Ell(px, py, 24, 24, 18, 18) > 1f) continue; // clear the title
                    // Spokes lie every 15 degrees across the 0–90 degree quarter. The angular gap
                    // to the nearest spoke times r gives a pixel distance, capped at 9.
                    float a = Mathf.Atan2(py, px);
                    float d = 9f;
                    int k = Mathf.RoundToInt(a / spoke);
                    d = Mathf.Min(d, Mathf.Abs(a - k * spoke) * r);
                    float frac = a / spoke - Mathf.Floor(a / spoke);
                    foreach (float rg in rings)
                    {
                        // frac is 0 at a spoke and 0.5 midway, so each ring sags up to 7% between
                        // spokes; ring 100 dips to 93.
                        float wob = rg * (1f - 0.07f * Mathf.Sin(frac * Mathf.PI));
                        d = Mathf.Min(d, Mathf.Abs(r - wob));
                    }
                    // Strands are solid within 0.1 pixel and fade out by 1.1. The whole web thins
                    // with radius, so at r 60 it is half strength.
                    float al = Mathf.Clamp01(1.1f - d) * (1f - r / 120f);
                    if (al > 0) t.SetPixel(x, y, new Color(c.r, c.g, c.b, c.a * al));
                }
                t.Apply();
                return _web = t;
            }
        }

        // A bat; up = wings raised, down = wings lowered.
        private static Texture2D MakeBat(bool up)
        {
            const int W = 48, H = 26;
            Texture2D t = NewTex(W, H);
            Color body = new Color(0.17f, 0.10f, 0.20f);
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // px is centred, so a=|px| mirrors one wing onto both sides, and py runs up from
                // the bottom.
                float px = x + 0.5f - W / 2f, py = y + 0.5f;
                float a = Mathf.Abs(px);
                bool body2 = Ell(px, py, 0, 13, 3.5f, 6f) <= 1f || Ell(px, py, 0, 19, 3f, 3f) <= 1f; // torso, head
                // ears
                if (py > 19.5f && py < 23.5f && a > 1f && a < 3f && py > 19.5f + (3f - a)) body2 = true;
                if (a > 2f && a < 23f)
                {
                    float w = a / 23f;                                  // 0 at body, 1 at wingtip
                    // Raised wings climb from 15 at the body to 24 at the tip, and lowered ones
                    // drop from 16 to 10. The band narrows from 7 to 2.8, and the sine term
                    // scallops its lower edge.
                    float top = up ? 15f + 9f * w : 16f - 6f * w;       // wingtip height
                    float bot = top - 7f * (1f - w * 0.6f) + 2.5f * Mathf.Abs(Mathf.Sin(a * 0.45f));
                    if (py <= top && py >= bot) body2 = true;
                }
                if (body2) t.SetPixel(x, y, body);
            }
            t.Apply();
            return t;
        }

        public static void TitleIcon()
        {
            if (!Halloween) return;
            // The rect is reserved on every event, so the layout and repaint passes agree.
            // Unscaled time keeps the ±1.5 pixel bob moving while the game is paused.
            Rect r = GUILayoutUtility.GetRect(30, 30, GUILayout.Width(30), GUILayout.Height(30));
            if (Event.current.type != EventType.Repaint) return;
            float bob = Mathf.Sin(Time.unscaledTime * 2.2f) * 1.5f;
            GUI.DrawTexture(new Rect(r.x, r.y + bob, 30, 30), Pumpkin);
        }

        // Cobwebs in the free bottom corners, and a bat or two crossing now and then.
        public static void WindowDeco(Rect win, int seed)
        {
            if (!Halloween || Event.current.type != EventType.Repaint) return;
            Texture2D web = Web; float s = 88f;
            GUI.DrawTextureWithTexCoords(new Rect(0, win.height - s, s, s), web, new Rect(0, 0, 1, 1));
            // A negative UV width mirrors the web for the right corner.
            GUI.DrawTextureWithTexCoords(new Rect(win.width - s, win.height - s, s, s), web, new Rect(1, 0, -1, 1));
            if (_batUp == null) { _batUp = MakeBat(true); _batDown = MakeBat(false); }
            float t = Time.unscaledTime;
            for (int i = 0; i < 2; i++)
            {
                float period = 14f + i * 5f;
                // Each bat has its own cycle of 14 or 19 seconds, and seed shifts the phase per
                // window. A bat flies only in the first 55% of its cycle, so the first one crosses
                // for 7.7 seconds and rests for 6.3.
                float p = ((t + seed * 3.1f + i * 7.3f) % period) / period;
                if (p > 0.55f) continue;
                float x = Mathf.Lerp(-40f, win.width + 10f, p / 0.55f);
                // The second bat's path is mirrored so it flies right to left.
                if (i == 1) x = win.width - x - 30f;
                float y = 9f + Mathf.Sin(t * 3.0f + i) * 3f;
                // The wing frame changes eight times a second; the height keeps the 48×26
                // texture's aspect.
                Texture2D tex = ((int)(t * 8f + i) % 2 == 0) ? _batUp : _batDown;
                float size = i == 0 ? 30f : 24f;
                GUI.DrawTexture(new Rect(x, y, size, size * 26f / 48f), tex);
            }
        }
    }
}
