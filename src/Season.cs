/*
 * Builds every menu decoration image pixel by pixel from shape tests into RGBA textures, then
 * draws them with IMGUI according to the season. Current picks the season from the setting or the
 * local date, and each public drawing member switches on it. Texture properties build on first
 * access and keep the result in static fields, so later frames reuse them; NewTex supplies a
 * transparent canvas, and Ell and Tri supply the shape tests. TitleIcon runs inside a GUILayout
 * pass and WindowDeco inside a window's drawing, and both paint only on Repaint. Animation comes
 * from unscaled time alone, so no per-frame state is stored.
 */
using System;
using UnityEngine;

namespace TogetherPlus
{
    // Procedural seasonal decorations for the menu: generated pixel textures (no asset files).
    internal static class Season
    {
        /// <summary>
        /// One cache slot per leaf colour; Leaf fills slot 0, 1 or 2 on demand.
        /// </summary>
        static readonly Texture2D[] _leaves = new Texture2D[3];
        /// <summary>
        /// Stay null until the matching property or WindowDeco first needs them, then hold the
        /// built texture for the rest of the session.
        /// </summary>
        static Texture2D _pumpkin, _web, _batUp, _batDown, _flake, _blossom, _sun, _petal;

        /// <summary>
        /// Any setting other than "Auto" wins and is lowercased, so "Winter" and "winter" behave
        /// the same, and a missing setting counts as Auto. Unrecognised values pass through
        /// unchanged: Greeting and WindowDeco then show nothing, TitleIcon falls back to the leaf
        /// and CornerSpace reserves 30.
        /// </summary>
        public static string Current
        {
            get
            {
                string v = Plugin.MenuTheme != null ? Plugin.MenuTheme.Value : "Auto";
                if (v != "Auto") return v.ToLowerInvariant();
                DateTime d = DateTime.Now;
                // Order matters. Halloween is checked first and covers all of October plus
                // November 1 and 2. Once December and January–February are gone, Month <= 5 means
                // March–May and <= 8 means June–August, which leaves September and November from
                // the 3rd as autumn.
                if (d.Month == 10 || (d.Month == 11 && d.Day <= 2)) return "halloween";
                if (d.Month == 12 || d.Month <= 2) return "winter";
                if (d.Month <= 5) return "spring";
                if (d.Month <= 8) return "summer";
                return "autumn";
            }
        }
        /// <summary>
        /// Recomputes Current on every read, so it always follows the live setting and date.
        /// </summary>
        public static bool Halloween { get { return Current == "halloween"; } }

        // Greeting line shown next to the icon; empty when the season is off.
        public static string Greeting
        {
            get
            {
                DateTime d = DateTime.Now;
                switch (Current)
                {
                    // Only the words go through L.T; the rich-text colour and bold tags wrap the
                    // result.
                    case "halloween": return "<color=#e8731c><b>" + L.T("Happy Halloween!") + "</b></color>";
                    case "winter":
                        // Holiday greetings depend on the date, not on how winter was chosen, so a
                        // forced winter setting still shows them on those days. Forced winter in
                        // July shows the plain winter line.
                        if (d.Month == 12 && d.Day >= 24 && d.Day <= 26) return "<color=#c0392b><b>" + L.T("Merry Christmas!") + "</b></color>";
                        // && binds tighter than ||, so this reads as December 31 or January 1.
                        if (d.Month == 12 && d.Day == 31 || (d.Month == 1 && d.Day == 1)) return "<color=#3b6fb6><b>" + L.T("Happy New Year!") + "</b></color>";
                        return "<color=#3b6fb6><b>" + L.T("Cozy winter!") + "</b></color>";
                    case "spring": return "<color=#c2577f><b>" + L.T("Happy spring!") + "</b></color>";
                    case "summer": return "<color=#d58a00><b>" + L.T("Hello summer!") + "</b></color>";
                    case "autumn": return "<color=#b5541b><b>" + L.T("Cozy autumn!") + "</b></color>";
                    // Reached for "classic" and for unrecognised settings.
                    default: return string.Empty;
                }
            }
        }

        /// <summary>
        /// The texture has no mipmaps and uses clamp wrapping, so bilinear sampling never bleeds in
        /// pixels from the opposite edge. A new Color array is all zeros, which is transparent
        /// black, so callers set only the pixels inside their shapes. Every caller must call Apply
        /// after painting, because SetPixels here is not uploaded.
        /// </summary>
        static Texture2D NewTex(int w, int h)
        {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            Color[] p = new Color[w * h];
            t.SetPixels(p);
            return t;
        }
        /// <summary>
        /// Returns the squared normalised distance: below 1 is inside the ellipse and exactly 1 is
        /// on its edge. For example, (47,26) against centre (32,26) with rx 15 gives 1. Callers
        /// also use 1 minus this value as a soft edge ramp.
        /// </summary>
        static float Ell(float x, float y, float cx, float cy, float rx, float ry)
        {
            float dx = (x - cx) / rx, dy = (y - cy) / ry;
            return dx * dx + dy * dy;
        }
        /// <summary>
        /// Each d is the cross product of one triangle edge with the point. The point is inside or
        /// on an edge unless the signs are mixed, which makes the test work for either winding
        /// order.
        /// </summary>
        static bool Tri(float px, float py, float ax, float ay, float bx, float by, float cx, float cy)
        {
            float d1 = (px - bx) * (ay - by) - (ax - bx) * (py - by);
            float d2 = (px - cx) * (by - cy) - (bx - cx) * (py - cy);
            float d3 = (px - ax) * (cy - ay) - (cx - ax) * (py - ay);
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }

        // 64x64 pumpkin face as colored pixels.
        public static Texture2D Pumpkin
        {
            get
            {
                if (_pumpkin != null) return _pumpkin;
                Texture2D t = NewTex(64, 64);
                Color gold = new Color(0.93f, 0.47f, 0.10f), rib = new Color(0.80f, 0.36f, 0.06f);
                Color stem = new Color(0.38f, 0.45f, 0.16f), eye = new Color(0.99f, 0.84f, 0.30f);
                // Texture rows run bottom-up, so larger py is higher in the drawn image.
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        float px = x + 0.5f, py = y + 0.5f;
                        // The union (minimum) of a centre lobe and two side lobes forms the body.
                        float lobe = Ell(px, py, 32, 26, 15, 20);
                        float l2 = Ell(px, py, 20f, 25, 14, 18), l3 = Ell(px, py, 44f, 25, 14, 18);
                        float body = Mathf.Min(lobe, Mathf.Min(l2, l3));
                        Color c = Color.clear;
                        // The stem is painted first, and body pixels overwrite it, so it shows
                        // only above the body's top at py 46.
                        if (px > 29f && px < 35f && py > 42f && py < 54f) c = stem;
                        if (body <= 1f)
                        {
                            c = gold;
                            // Pixels near the centre lobe's outline that also lie inside a side
                            // lobe are drawn as the seams between lobes.
                            if (Mathf.Abs(lobe - 1f) < 0.12f && (l2 < 1f || l3 < 1f)) c = rib;
                            if (Tri(px, py, 19f, 30f, 29f, 30f, 24f, 38f) || Tri(px, py, 35f, 30f, 45f, 30f, 40f, 38f) || Tri(px, py, 29f, 25f, 35f, 25f, 32f, 29f))
                                c = eye;
                            // The mouth's top edge zigzags through |sin|, and its bottom edge is a
                            // parabola lowest at px 32. At px 32 the mouth spans from 13 to about
                            // 19.5; at px 16 it spans from about 18.1 to 21.
                            float mouth = 21f - 2.5f * Mathf.Abs(Mathf.Sin((px - 16f) * 0.55f));
                            if (px > 16f && px < 48f && py < mouth && py > 13f + 0.02f * (px - 32f) * (px - 32f)) c = eye;
                            // Alpha ramps over the last twelfth of normalised distance, so body
                            // 0.95 gives 0.6. Stem pixels keep full alpha and outside pixels stay
                            // clear.
                            float a = Mathf.Clamp01((1f - body) * 12f);
                            c.a = a;
                        }
                        t.SetPixel(x, y, c);
                    }
                t.Apply();
                return _pumpkin = t;
            }
        }

        // 110x110 corner spiderweb: spokes + quarter circles, faint purple.
        public static Texture2D Web
        {
            get
            {
                if (_web != null) return _web;
                Texture2D t = NewTex(110, 110);
                Color web = new Color(0.243f, 0.133f, 0.267f, 0.30f);
                float af = Mathf.PI / 12f;
                float[] rings = { 22f, 42f, 62f, 82f, 100f };
                for (int y = 0; y < 110; y++)
                    for (int x = 0; x < 110; x++)
                    {
                        // The origin is the bottom-left texel, so threads radiate from that corner
                        // and r is the distance from it.
                        float px = x + 0.5f, py = y + 0.5f, r = Mathf.Sqrt(px * px + py * py);
                        if (r > 106) continue;
                        if (px < 6 || py < 6) continue; // leave the window border clean
                        // Inside the 24-pixel corner square, only pixels within a radius-18 circle
                        // centred at (24,24) are kept, which rounds off the hub.
                        if (px < 24 && py < 24 && Ell(px, py, 24f, 24f, 18f, 18f) > 1f) continue;
                        float ang = Mathf.Atan2(py, px);
                        // d becomes the distance to the nearest thread, capped at 9.
                        float d = 9f;
                        int step = Mathf.RoundToInt(ang / af);
                        // Spokes lie every 15 degrees. The angular offset times r approximates the
                        // perpendicular distance to the nearest spoke.
                        d = Mathf.Min(d, Mathf.Abs(ang - step * af) * r);
                        float f = ang / af - Mathf.Floor(ang / af);
                        foreach (float ring in rings)
                        {
                            // f is the position across the current sector, and sin(f·π) peaks
                            // mid-sector. Each ring therefore sags inward by up to 7%, so ring 100
                            // reaches 93 between spokes.
                            float rc = ring * (1f - 0.07f * Mathf.Sin(f * Mathf.PI));
                            d = Mathf.Min(d, Mathf.Abs(r - rc));
                        }
                        // Alpha is full within 0.1 px of a thread and gone at 1.1 px. It is also
                        // scaled by 1 − r/120, so at r = 100 the threads keep only 0.17 of their
                        // strength.
                        float alpha = Mathf.Clamp01(1.1f - d) * (1f - r / 120f);
                        if (alpha > 0f) t.SetPixel(x, y, new Color(web.r, web.g, web.b, web.a * alpha));
                    }
                t.Apply();
                return _web = t;
            }
        }

        static Texture2D MakeBat(bool up)
        {
            Texture2D t = NewTex(48, 26);
            Color b = new Color(0.17f, 0.10f, 0.20f);
            for (int y = 0; y < 26; y++)
                for (int x = 0; x < 48; x++)
                {
                    // x is centred at 24, and a = |px| mirrors every wing test to both sides.
                    float px = x + 0.5f - 24f, py = y + 0.5f, a = Mathf.Abs(px);
                    // The body ellipse and the head circle at py 19 sit near the top of the image.
                    bool wing = Ell(px, py, 0f, 13f, 3.5f, 6f) <= 1f || Ell(px, py, 0f, 19f, 3f, 3f) <= 1f;
                    // Small wedges above the head, whose lower bound rises toward the centre, form
                    // the two pointed ears.
                    if (py > 19.5f && py < 23.5f && a > 1f && a < 3f && py > 19.5f + (3f - a)) wing = true;
                    if (a > 2f && a < 23f)
                    {
                        float f = a / 23f;
                        float top = up ? 15f + 9f * f : 16f - 6f * f;
                        // f runs from 0 at the body to 1 at the tip. The top edge climbs to 24 for
                        // the wings-up frame or drops to 10 for the wings-down frame. Thickness
                        // shrinks from 7 to 2.8, and |sin| adds the scalloped trailing edge.
                        float bot = top - 7f * (1f - f * 0.6f) + 2.5f * Mathf.Abs(Mathf.Sin(a * 0.45f));
                        if (py <= top && py >= bot) wing = true;
                    }
                    // Bats use one flat, opaque colour with no edge smoothing. The result is not
                    // cached here; WindowDeco keeps both frames.
                    if (wing) t.SetPixel(x, y, b);
                }
            t.Apply();
            return t;
        }

        // 48x48 cold-blue snowflake: three mirrored spokes with bars.
        public static Texture2D Snowflake
        {
            get
            {
                if (_flake != null) return _flake;
                Texture2D t = NewTex(48, 48);
                Color c = new Color(0.36f, 0.58f, 0.82f);
                for (int y = 0; y < 48; y++)
                    for (int x = 0; x < 48; x++)
                    {
                        float px = x + 0.5f - 24f, py = y + 0.5f - 24f, r = Mathf.Sqrt(px * px + py * py);
                        if (r > 22) continue;
                        float ang = Mathf.Atan2(py, px);
                        // Snapping the angle to the nearest multiple of 60 degrees gives six arms.
                        // rot is the distance along the nearest arm and perp is the distance from
                        // it.
                        float step = Mathf.Round(ang / (Mathf.PI / 3f)) * (Mathf.PI / 3f);
                        float rot = Mathf.Cos(ang - step) * r, perp = Mathf.Abs(Mathf.Sin(ang - step)) * r;
                        bool on = perp < 1.7f;
                        foreach (float bx in new[] { 9f, 15f })
                        {
                            float lr = rot - bx;
                            float lp = perp; // bars cross both sides of the spoke
                            // A pixel is lit when perp roughly equals its distance past 9 or 15,
                            // within 5. This draws 45-degree branches off each arm. For example,
                            // rot 12 and perp 3 give lr 3, which is lit.
                            if (lr > 0 && lr < 5f && Mathf.Abs(lp - lr) < 1.5f) on = true;
                        }
                        if (r < 3f) on = true;
                        // Alpha fades with radius, from 1 at the centre to about 0.35 at r 22.
                        if (on) t.SetPixel(x, y, new Color(c.r, c.g, c.b, Mathf.Clamp01(1.2f - r / 26f)));
                    }
                t.Apply();
                return _flake = t;
            }
        }

        // 56x56 blossom: five round petals around a yellow center.
        public static Texture2D Blossom
        {
            get
            {
                if (_blossom != null) return _blossom;
                Texture2D t = NewTex(56, 56);
                Color pink = new Color(0.96f, 0.62f, 0.76f), deep = new Color(0.90f, 0.45f, 0.62f), mid = new Color(1f, 0.83f, 0.30f);
                for (int y = 0; y < 56; y++)
                    for (int x = 0; x < 56; x++)
                    {
                        float px = x + 0.5f - 28f, py = y + 0.5f - 28f, r = Mathf.Sqrt(px * px + py * py);
                        float ang = Mathf.Atan2(py, px);
                        // |cos(2.5·angle)| repeats every 72 degrees, so the outline swings between
                        // 13 and 25 five times, giving five petals.
                        float outer = 13f + 12f * Mathf.Abs(Mathf.Cos(ang * 2.5f));
                        if (r > outer) continue;
                        // A yellow centre of radius 6 sits inside a deep-to-pale gradient that
                        // runs outward toward each petal's edge.
                        Color c = r < 6f ? mid : Color.Lerp(deep, pink, r / outer);
                        c.a = Mathf.Clamp01((outer - r) * 1.5f);
                        t.SetPixel(x, y, c);
                    }
                t.Apply();
                return _blossom = t;
            }
        }

        // 56x56 sun: flat disc with triangular rays.
        public static Texture2D Sun
        {
            get
            {
                if (_sun != null) return _sun;
                Texture2D t = NewTex(56, 56);
                Color gold = new Color(1f, 0.80f, 0.20f), ray = new Color(1f, 0.65f, 0.10f);
                for (int y = 0; y < 56; y++)
                    for (int x = 0; x < 56; x++)
                    {
                        float px = x + 0.5f - 28f, py = y + 0.5f - 28f, r = Mathf.Sqrt(px * px + py * py);
                        float ang = Mathf.Atan2(py, px);
                        Color c = Color.clear;
                        if (r < 14f) { c = gold; c.a = Mathf.Clamp01((14f - r) * 1.5f); }
                        else if (r < 26f && Mathf.Abs(Mathf.Sin(ang * 4f)) < 0.22f * (26f - r) / 10f) c = ray;
                        if (c.a > 0f) t.SetPixel(x, y, c);
                    }
                t.Apply();
                return _sun = t;
            }
        }

        // 20x20 soft pink petal for falling blossoms.
        public static Texture2D Petal
        {
            get
            {
                if (_petal != null) return _petal;
                Texture2D t = NewTex(20, 20);
                for (int y = 0; y < 20; y++)
                    for (int x = 0; x < 20; x++)
                    {
                        float d = Ell(x + 0.5f, y + 0.5f, 10f, 10f, 8f, 5f);
                        // An 8-by-5 ellipse whose alpha ramps up over its outer quarter.
                        if (d <= 1f) t.SetPixel(x, y, new Color(0.97f, 0.70f, 0.80f, Mathf.Clamp01((1f - d) * 4f)));
                    }
                t.Apply();
                return _petal = t;
            }
        }

        public static Texture2D Leaf(int kind)
        {
            // Clamping lets any int work; Falling passes i % 3.
            kind = Mathf.Clamp(kind, 0, 2);
            if (_leaves[kind] != null) return _leaves[kind];
            Texture2D t = NewTex(40, 40);
            Color fill = kind == 0 ? new Color(0.90f, 0.47f, 0.13f) : kind == 1 ? new Color(0.76f, 0.22f, 0.15f) : new Color(0.93f, 0.72f, 0.18f);
            // Scaling a Color also scales its alpha, so the next line restores it to 1.
            Color vein = fill * 0.75f;
            vein.a = 1f;
            for (int y = 0; y < 40; y++)
                for (int x = 0; x < 40; x++)
                {
                    float px = x + 0.5f - 20f, py = y + 0.5f - 20f;
                    float u = (px + py) * 0.7071f, v = (px - py) * 0.7071f; // rotated 45 degrees
                    // The half-width is 8 at the middle and falls to 0 at |u| = 17, since 289 is
                    // 17 squared, giving an elliptical blade.
                    float half = 8f * Mathf.Sqrt(Mathf.Max(0f, 1f - u * u / 289f));
                    bool inBlade = Mathf.Abs(v) < half;
                    // u below −14 lies toward the bottom-left texel, so the stem sticks out past
                    // that end of the blade.
                    bool stem = u < -14f && u > -19f && Mathf.Abs(v) < 1.2f;
                    if (!inBlade && !stem) continue;
                    // The midrib, within 0.8 of the axis, uses the darker vein colour.
                    Color c = stem || Mathf.Abs(v) < 0.8f ? vein : fill;
                    c.a = stem ? 1f : Mathf.Clamp01((half - Mathf.Abs(v)) * 1.5f);
                    t.SetPixel(x, y, c);
                }
            t.Apply();
            return _leaves[kind] = t;
        }

        // Season icon next to the title with a gentle bob.
        public static void TitleIcon()
        {
            string season = Current;
            if (season == "classic") return;
            // GetRect runs before the Repaint check because layout needs the same calls on every
            // event. Classic returns earlier, so no gap is reserved for it.
            Rect r = GUILayoutUtility.GetRect(30, 30, GUILayout.Width(30), GUILayout.Height(30));
            if (Event.current.type != EventType.Repaint) return;
            // The icon bobs ±1.5 px about every 2.9 s. It uses unscaled time, so it still moves
            // when the time scale is 0.
            float bob = Mathf.Sin(Time.unscaledTime * 2.2f) * 1.5f;
            // Autumn and any unrecognised value get the orange leaf.
            Texture2D tex = season == "halloween" ? Pumpkin : season == "winter" ? Snowflake : season == "spring" ? Blossom
                : season == "summer" ? Sun : Leaf(0);
            GUI.DrawTexture(new Rect(r.x, r.y + bob, 30, 30), tex);
        }

        // Falling particles driven by sine-based noise.
        static void Falling(Rect win, int seed, int count, Func<int, Texture2D> tex, float size, float speed, float sway)
        {
            float t = Time.unscaledTime, top = 46f, bottom = win.height - 40f;
            // For example, a window 140 tall gives a range of 100 − 46 = 54, so nothing is drawn.
            if (bottom - top < 60f) return; // window too short for the effect
            for (int i = 0; i < count; i++)
            {
                // z is a pseudo-random value in [0,1) fixed by index and seed. Each particle
                // therefore keeps the same size, speed, column and phase on every frame without
                // any stored state.
                float z = Mathf.Repeat(Mathf.Sin((i + 1) * 12.9898f + seed * 78.233f) * 43758.5453f, 1f);
                float s = size * (0.7f + 0.6f * z);
                float range = bottom - top - s;
                // The same z factor scales speed, so bigger particles also fall faster. With range
                // 200, speed 16 and z 0.5, one fall takes 12.5 s.
                float dur = range / (speed * (0.7f + 0.6f * z));
                // The z-based offset staggers start times. When phase wraps, the particle jumps
                // back to the top.
                float phase = Mathf.Repeat((t + z * dur * 3f) / dur, 1f);
                float py = top + phase * range;
                float minX = 14f, maxX = win.width - 14f - s - 2f * sway;
                // Because maxX subtracts 2·sway, the rightmost reach is win.width − 14 − s,
                // keeping a 14 px margin on both sides.
                float px = minX + sway + z * (maxX - minX) + Mathf.Sin(t * 0.8f + i * 1.7f) * sway;
                // Particles fade in over the first sixth of the fall and out over the last sixth,
                // then are drawn at no more than half opacity.
                float alpha = Mathf.Clamp01(phase * 6f) * Mathf.Clamp01((1f - phase) * 6f);
                Color prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.5f * alpha);
                GUI.DrawTexture(new Rect(px, py, s, s), tex(i));
                // The tint is restored so later GUI drawing is not faded.
                GUI.color = prev;
            }
        }

        static void Corners(Rect win, Texture2D left, Texture2D right, float size)
        {
            // Both ornaments sit 9 px from the bottom and 9 px from their side edge. A null
            // texture is skipped.
            if (left != null) GUI.DrawTexture(new Rect(9f, win.height - 9f - size, size, size), left);
            if (right != null) GUI.DrawTexture(new Rect(win.width - 9f - size, win.height - 9f - size, size, size), right);
        }

        // Corner area reserved out of the tab bar width.
        // 0 for classic and halloween so their layouts stay byte-identical.
        public static float CornerSpace { get { string s = Current; return s == "classic" || s == "halloween" ? 0f : 30f; } }

        // Decorations in the corners and over the window.
        public static void WindowDeco(Rect win, int seed)
        {
            // Drawing uses absolute rects in window space, so Layout events are ignored entirely.
            if (Event.current.type != EventType.Repaint) return;
            switch (Current)
            {
                // The seed gives each window its own particle pattern.
                case "winter": Corners(win, Snowflake, Snowflake, 22f); Falling(win, seed, 8, _ => Snowflake, 12f, 16f, 10f); return;
                case "spring": Corners(win, Blossom, Blossom, 24f); Falling(win, seed, 6, _ => Petal, 11f, 20f, 16f); return;
                case "summer": Corners(win, Sun, Sun, 24f); return;
                case "autumn": Corners(win, Leaf(1), Leaf(0), 24f); Falling(win, seed, 6, i => Leaf(i % 3), 15f, 18f, 18f); return;
                // Only Halloween falls through to the webs and bats below.
                case "halloween": break;
                default: return;
            }
            // Flipped web in the bottom corners.
            Texture2D web = Web;
            // The 110 px web is drawn scaled down to 88 px.
            float ws = 88f;
            GUI.DrawTextureWithTexCoords(new Rect(0f, win.height - ws, ws, ws), web, new Rect(0f, 0f, 1f, 1f));
            // Texture coordinates with width −1 mirror the web horizontally, so its hub sits in
            // the bottom-right corner.
            GUI.DrawTextureWithTexCoords(new Rect(win.width - ws, win.height - ws, ws, ws), web, new Rect(1f, 0f, -1f, 1f));
            // Occasional bat crossings: deterministic sweep plus per-window seed.
            if (_batUp == null) { _batUp = MakeBat(true); _batDown = MakeBat(false); }
            float t = Time.unscaledTime;
            for (int b = 0; b < 2; b++)
            {
                // The two bats use periods of 14 and 19 s, offset by seed and index. Each bat is
                // visible only during the first 55% of its period, for example 7.7 s out of 14.
                float period = 14f + b * 5f;
                float u = ((t + seed * 3.1f + b * 7.3f) % period) / period;
                if (u > 0.55f) continue;
                // x runs from −40 to width + 10, so the bat enters and leaves outside the window.
                float prog = u / 0.55f, x = Mathf.Lerp(-40f, win.width + 10f, prog);
                if (b == 1) x = win.width - x - 30f; // second bat flies the other way
                float y = 9f + Mathf.Sin(t * 3f + b) * 3f;
                // The frames swap eight times a second, and the +b offset keeps the two bats out
                // of step.
                Texture2D frame = ((int)(t * 8f + b) % 2 == 0) ? _batUp : _batDown;
                float bw = b == 0 ? 30f : 24f;
                // Height keeps the texture's 48:26 ratio, so a 30 px bat is 16.25 px tall.
                GUI.DrawTexture(new Rect(x, y, bw, bw * 26f / 48f), frame);
            }
        }
    }
}
