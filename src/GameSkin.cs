/*
 * Builds the mod's IMGUI look from rounded-rectangle textures painted pixel by pixel, which are
 * cached by their parameters, and from cached label styles. Box 9-slices one of those textures
 * over any rect. Button, Input and Window draw through Box and set UiBlock.Hover while the mouse
 * is over them. UiBlock.Apply reads that flag on the feature tick and then clears it, so the flag
 * has to be set again on every GUI pass. Button and Window consume a left MouseDown and report it
 * as a click. ScreenRect converts a uGUI element's rect into IMGUI top-left coordinates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TogetherPlus
{
    // The cream and plum window look used by the whole mod, and its helpers.
    internal static class GameSkin
    {
        public static readonly Color Cream = new Color(0.965f, 0.930f, 0.875f, 1f);
        public static readonly Color Card = new Color(0.925f, 0.865f, 0.795f, 1f);
        public static readonly Color Field = new Color(0.930f, 0.870f, 0.800f, 1f);
        public static readonly Color Line = new Color(0.430f, 0.320f, 0.350f, 1f);
        public static readonly Color Dim = new Color(0.620f, 0.530f, 0.540f, 1f);
        public static readonly Color Green = new Color(0.660f, 0.790f, 0.460f, 1f);
        public static readonly Color GreenHi = new Color(0.720f, 0.850f, 0.520f, 1f);
        public static readonly Color Salmon = new Color(0.910f, 0.500f, 0.420f, 1f);
        public static readonly Color SalmonHi = new Color(0.950f, 0.580f, 0.500f, 1f);

        private static readonly Dictionary<string, Texture2D> Tex = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, GUIStyle> Styles = new Dictionary<string, GUIStyle>();

        // Rounded square with an outline. The corners are squared off when
        // `corners` is 1 (bottom half squared) or 2 (top half squared).
        public static Texture2D Round(int w, int h, int r, Color fill, Color line, int lw, int corners = 0)
        {
            // The key holds every parameter, including the colours' text form, so equal requests
            // reuse one texture; a destroyed texture compares equal to null in Unity and is
            // rebuilt.
            string k = w + "x" + h + "r" + r + fill + line + lw + "c" + corners;
            Texture2D t;
            if (Tex.TryGetValue(k, out t) && t != null) return t;
            // HideAndDontSave keeps the texture out of the hierarchy and alive across scene loads;
            // Clamp stops the sliced edges from sampling the opposite side.
            t = new Texture2D(w, h, TextureFormat.RGBA32, false)
                { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Sampling at pixel centres keeps the shape symmetric. Texture rows count
                    // upward, so corners 1 squares the rows with small y.
                    float px = x + 0.5f, py = y + 0.5f;
                    bool half = (corners == 1 && py < h * 0.5f) || (corners == 2 && py > h * 0.5f);
                    float dist;
                    if (half)
                        dist = Mathf.Max(Mathf.Abs(px - w * 0.5f) - w * 0.5f, Mathf.Abs(py - h * 0.5f) - h * 0.5f);
                    else
                    {
                        // The pixel is clamped into the rect shrunk by r, and its distance to that
                        // point minus r is the signed distance to the rounded edge. For w=h=24 and
                        // r=10, pixel (0.5,0.5) gives 13.43−10=3.43, which lies outside the
                        // corner, and pixel (12.5,0.5) gives −0.5, which is fully opaque.
                        float cx = Mathf.Clamp(px, r, w - r), cy = Mathf.Clamp(py, r, h - r);
                        dist = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy)) - r;
                    }
                    // Alpha falls across one pixel: dist −0.5 gives 1, 0 gives 0.5 and 0.5 gives
                    // 0.
                    float a = Mathf.Clamp01(0.5f - dist);                          // outer edge
                    float inner = Mathf.Clamp01(0.5f - (dist + lw));                // inner edge
                    // Pixels deeper than lw+0.5 are pure fill, and the band nearer the edge blends
                    // into the outline colour. With lw 0 there is no outline.
                    Color c = lw > 0 ? Color.Lerp(line, fill, inner) : fill;
                    c.a *= a;
                    t.SetPixel(x, y, c);
                }
            t.Apply();
            Tex[k] = t;
            return t;
        }

        // Sliced with the same radius so the corners keep their curve at any size.
        public static GUIStyle Slice(Texture2D normal, Texture2D hover, int r)
        {
            // A new style is built on every call. Hover and active fall back to the normal
            // texture, and the border of r keeps each corner unstretched.
            return new GUIStyle
            {
                normal = { background = normal }, hover = { background = hover ?? normal },
                active = { background = hover ?? normal }, focused = { background = normal },
                border = new RectOffset(r, r, r, r)
            };
        }

        // Readable game text: cream backgrounds need the dark line colour, shadowless.
        public static GUIStyle Text(int size, Color col, bool bold = false, TextAnchor a = TextAnchor.MiddleLeft,
            bool wrap = false, bool italic = false)
        {
            // Styles are cached by every parameter. richText is off, so angle brackets in labels
            // print literally.
            string k = "t" + size + col + bold + a + wrap + italic;
            GUIStyle s;
            if (Styles.TryGetValue(k, out s)) return s;
            s = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = bold ? (italic ? FontStyle.BoldAndItalic : FontStyle.Bold) : (italic ? FontStyle.Italic : FontStyle.Normal),
                alignment = a, wordWrap = wrap, richText = false };
            s.normal.textColor = s.hover.textColor = s.active.textColor = col;
            Styles[k] = s;
            return s;
        }

        public static void Box(Rect r, Color fill, int radius = 10, int line = 2, int corners = 0)
        {
            // Layout and input events return early, so textures are only built and drawn while
            // repainting.
            if (Event.current.type != EventType.Repaint) return;
            // The texture is just big enough to hold the corners. Radius 16 gives 36×36, so
            // 16-pixel borders leave a 4-pixel middle to stretch. The outline is always Line.
            Texture2D t = Round(radius * 2 + 4, radius * 2 + 4, radius, fill, Line, line, corners);
            Slice(t, null, radius).Draw(r, GUIContent.none, false, false, false, false);
        }

        public static bool Button(Rect r, string text, Color fill, Color hi, Color txt, int size = 15, bool bold = true)
        {
            // Hover is checked on every event type, so the block flag is set during layout passes
            // as well.
            bool hover = r.Contains(Event.current.mousePosition);
            Box(r, hover ? hi : fill, 9);
            GUI.Label(r, text, Text(size, txt, bold, TextAnchor.MiddleCenter));
            if (hover) UiBlock.Hover = true;
            // Using the event stops controls drawn later from seeing the same click.
            if (hover && Event.current.type == EventType.MouseDown && Event.current.button == 0)
            {
                Event.current.Use();
                return true;
            }
            return false;
        }

        public static string Input(Rect r, string value, int max, string placeholder, string control = null, bool area = false)
        {
            Box(r, Field, 9);                                // the outline doubles as the border
            bool hover = r.Contains(Event.current.mousePosition);
            if (hover) UiBlock.Hover = true;
            // The text sits 10 pixels in from each side and 3 from the top and bottom; a given
            // control name lets the field be focused by name.
            Rect t = new Rect(r.x + 10, r.y + 3, r.width - 20, r.height - 6);
            if (control != null) GUI.SetNextControlName(control);
            GUIStyle s = new GUIStyle(area ? GUI.skin.textArea : GUI.skin.textField)
                { fontSize = 15, wordWrap = area, alignment = area ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft };
            // Without backgrounds the field draws only text over the Box. A null value edits as
            // "", and max caps the length.
            s.normal.background = s.hover.background = s.focused.background = s.active.background = null;
            s.normal.textColor = s.focused.textColor = s.hover.textColor = s.active.textColor = Line;
            s.padding = new RectOffset(0, 0, 0, 0);
            string v = area ? GUI.TextArea(t, value ?? "", max, s) : GUI.TextField(t, value ?? "", max, s);
            // The italic placeholder is drawn only while the text is empty and only on repaint.
            if (string.IsNullOrEmpty(v) && Event.current.type == EventType.Repaint)
                GUI.Label(t, placeholder, Text(15, Dim, false, area ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft, false, true));
            return v;
        }

        // Cream window, soft outline, title bar in a different leaf colour. Returns
        // true once per click on the close cross (and consumes the event).
        public static bool Window(Rect r, string title, Color head, float headH = 46f)
        {
            Box(r, Cream, 16, 3);
            // With corners 1 the header's bottom half stays square so it meets the body flush.
            Box(new Rect(r.x, r.y, r.width, headH), head, 16, 3, 1);
            GUI.Label(new Rect(r.x, r.y, r.width, headH), title, Text(19, Line, true, TextAnchor.MiddleCenter));
            // The 28-pixel cross sits 40 pixels in from the right and is centred in the header;
            // with headH 46 it is 9 pixels down.
            Rect x = new Rect(r.xMax - 40, r.y + (headH - 28f) / 2, 28, 28);
            bool h = x.Contains(Event.current.mousePosition);
            GUI.Label(x, "X", Text(22, h ? Color.black : Line, true, TextAnchor.MiddleCenter));
            // The whole window rect sets the flag, not just the cross.
            if (r.Contains(Event.current.mousePosition)) UiBlock.Hover = true;
            if (h && Event.current.type == EventType.MouseDown && Event.current.button == 0)
            {
                Event.current.Use();
                return true;
            }
            return false;
        }

        // The GUI-space rect (top-left origin) of a uGUI element; false when it is missing or
        // not shown (inactive, its canvas switched off, or no size).
        public static bool ScreenRect(RectTransform rt, out Rect r)
        {
            r = new Rect();
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;
            Canvas c = rt.GetComponentInParent<Canvas>();
            Canvas root = c != null ? c.rootCanvas : null;
            // A disabled root canvas hides the element even when its object is active.
            if (root != null && !root.enabled) return false;
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            // World corners 0 and 2 are bottom-left and top-right; an overlay canvas takes no camera.
            Camera cam = root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
            Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            Vector2 tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
            // A zero-sized or inverted rect counts as not shown.
            if (tr.x - bl.x <= 0f || tr.y - bl.y <= 0f) return false;
            // Screen y runs up from the bottom and GUI y runs down, so y is flipped. With a height
            // of 1080, bl.y 100 and tr.y 300 become 780 to 980.
            r = Rect.MinMaxRect(bl.x, Screen.height - tr.y, tr.x, Screen.height - bl.y);
            return true;
        }

    }
}
