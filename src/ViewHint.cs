/*
 * The hint card of the view modes (freecam, spectating, screenshot mode) and the pill at the top
 * for AFK fishing. A mode calls Request every frame it lasts; UpdateCanvas, once per Update,
 * takes the last frame's request as the hint's own canvas (what is shown) and fades it in or
 * out, and OnGUI draws that with DrawPending.
 */
using UnityEngine;

namespace TogetherPlus
{
    internal static class ViewHint
    {
        // Asked for since the last Update.
        private static string _askTitle, _askLine1, _askLine2;
        // Shown (kept while it fades out).
        private static string _title, _line1, _line2;
        private static float _alpha;

        // Asks for the hint card for this frame.
        public static void Request(string title, string line1, string line2)
        {
            _askTitle = title; _askLine1 = line1; _askLine2 = line2;
        }

        // Once per Update: a request shows the card, no request fades it out (a quarter second).
        public static void UpdateCanvas()
        {
            bool asked = _askTitle != null;
            if (asked) { _title = _askTitle; _line1 = _askLine1; _line2 = _askLine2; }
            _askTitle = _askLine1 = _askLine2 = null;
            _alpha = Mathf.Clamp01(_alpha + (asked ? 4f : -4f) * Time.unscaledDeltaTime);
        }

        public static void DrawPending()
        {
            if (_title != null && _alpha > 0f) Draw(_title, _line1, _line2, _alpha);
        }

        // Card at the bottom centre: the title, the text and an optional extra line.
        public static void Draw(string title, string text, string extra, float alpha)
        {
            if (alpha <= 0f) return;
            float s = Hud.S, lh = 22f * s;
            GUIStyle head = GameSkin.Text(Hud.F(15), GameSkin.Line, true, TextAnchor.MiddleCenter);
            GUIStyle body = GameSkin.Text(Hud.F(13), GameSkin.Line, false, TextAnchor.MiddleCenter);
            string t = L.T(title), a = L.T(text ?? ""), b = string.IsNullOrEmpty(extra) ? null : L.T(extra);
            float w = Mathf.Max(head.CalcSize(new GUIContent(t)).x, body.CalcSize(new GUIContent(a)).x);
            if (b != null) w = Mathf.Max(w, body.CalcSize(new GUIContent(b)).x);
            w += 36f;
            float h = (b != null ? 3 : 2) * lh + 14f;
            Rect r = new Rect((Screen.width - w) / 2f, Screen.height - h - 90f * s, w, h);
            Color prev = GUI.color;
            GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * Mathf.Clamp01(alpha));
            GameSkin.Box(r, new Color(GameSkin.Cream.r, GameSkin.Cream.g, GameSkin.Cream.b, 0.94f), 12);
            GUI.Label(new Rect(r.x, r.y + 7f, r.width, lh), t, head);
            GUI.Label(new Rect(r.x, r.y + 7f + lh, r.width, lh), a, body);
            if (b != null) GUI.Label(new Rect(r.x, r.y + 7f + 2f * lh, r.width, lh), b, body);
            GUI.color = prev;
        }

        // Pill at the top centre: the title on a small pill in the given colour, then the text.
        // f is a fill from 0 to 1 drawn as a thin bar along the bottom; below 0 there is none.
        public static void TopPill(string title, string text, Color colour, float f)
        {
            string t = L.T(title), a = L.T(text ?? "");
            GUIStyle head = GameSkin.Text(Hud.F(12), Color.white, true, TextAnchor.MiddleCenter);
            GUIStyle body = GameSkin.Text(Hud.F(13), GameSkin.Line, true, TextAnchor.MiddleLeft);
            float tw = head.CalcSize(new GUIContent(t)).x + 20f;
            float w = tw + body.CalcSize(new GUIContent(a)).x + 34f, h = 30f * Hud.S;
            Rect r = new Rect((Screen.width - w) / 2f, Hud.TakeTop(h), w, h);
            GameSkin.Box(r, new Color(GameSkin.Cream.r, GameSkin.Cream.g, GameSkin.Cream.b, 0.95f), 10);
            Rect pill = new Rect(r.x + 5f, r.y + 4f, tw, h - 8f);
            GameSkin.Box(pill, colour, 8, 0);
            GUI.Label(pill, t, head);
            GUI.Label(new Rect(pill.xMax + 10f, r.y, w - tw - 15f, h), a, body);
            if (f >= 0f)
                GameSkin.Box(new Rect(r.x + 6f, r.yMax - 5f, (w - 12f) * Mathf.Clamp01(f), 3f), colour, 1, 0);
        }
    }
}
