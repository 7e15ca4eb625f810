/*
 * Messages are kept in a static list of at most three. Push translates, strips tags, merges
 * repeats and evicts the oldest. Draw runs only on Repaint: it drops expired entries, then lays
 * out the rest with slide-in, hold and fade-out. The visibility fraction moves each box and also
 * scales the gap to the next one, so the other toasts close up smoothly as one leaves.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TogetherPlus
{
    // Small notification that slides in (instead of flooding the chat): rounded, themed, with a
    // fade/slide. At the top of the screen normally, stacked up from the bottom while a menu is open.
    internal static class Toast
    {
        private sealed class T { public string Text; public float Born, Hold; public int Count = 1; }
        private static readonly List<T> List = new List<T>();

        private const float In = 0.35f, Out = 0.4f;

        public static void Push(string text, float hold = 3.2f)
        {
            // Null becomes empty; translation comes before tag stripping, so tags inside
            // translated text are removed too.
            text = System.Text.RegularExpressions.Regex.Replace(L.T(text ?? ""), @"<[^>]+>", "").Trim();
            if (text.Length == 0 || DndFeature.Active) return;

            // The same message twice inside a few seconds is one toast, not two stacked lines.
            T same = List.Find(x => x.Text == text && Time.unscaledTime - x.Born < In + x.Hold);
            if (same != null)
            {
                same.Count++;
                // Setting Born to now minus In puts the toast at full visibility and restarts its
                // hold.
                same.Born = Time.unscaledTime - In;          // pop again, and stay a little longer
                same.Hold = Mathf.Max(same.Hold, hold);
                return;
            }
            // The oldest toast is dropped to keep three at most.
            if (List.Count >= 3) List.RemoveAt(0);
            List.Add(new T { Text = text, Born = Time.unscaledTime, Hold = hold });
        }

        public static void Draw()
        {
            if (List.Count == 0) return;
            // Only Repaint, so expiry and drawing happen once per frame rather than once per GUI
            // event.
            if (Event.current.type != EventType.Repaint) return;

            float s = Hud.S;
            GUIStyle st = GameSkin.Text(Hud.F(16), GameSkin.Line, true, TextAnchor.MiddleLeft);
            GUIStyle gt = GameSkin.Text(16, GameSkin.GreenHi, true, TextAnchor.MiddleCenter);

            bool menu = MenuUI.IsOpen;
            // menu open: stack up from the bottom edge; otherwise down from the top
            float home = menu ? Screen.height - (16) : Hud.TopY;

            for (int i = List.Count - 1; i >= 0; i--)
            {
                T t = List[i];
                float age = Time.unscaledTime - t.Born;
                // Lifetime is In + Hold + Out; the default hold gives 0.35 + 3.2 + 0.4 = 3.95 s.
                if (age > In + t.Hold + Out) { List.RemoveAt(i); continue; }
            }

            for (int i = 0; i < List.Count; i++)
            {
                T t = List[i];
                float age = Time.unscaledTime - t.Born;
                // Cubic ease-in and quadratic ease-out; halfway through In (0.175 s) vis is 1 -
                // 0.5^3 = 0.875.
                float vis = age < In ? 1f - Mathf.Pow(1f - age / In, 3f)
                          : age > In + t.Hold ? 1f - Mathf.Pow((age - In - t.Hold) / Out, 2f)
                          : 1f;
                string msg = t.Count > 1 ? t.Text + "  (x" + t.Count + ")" : t.Text;
                float w = Mathf.Min(st.CalcSize(new GUIContent(msg)).x + 78 * s, Screen.width - 40);
                float h = 40 * s;
                float x = (Screen.width - w) * 0.5f;
                // In the menu a box sits above the bottom edge and sinks away as vis falls;
                // otherwise it rises off past its top position.
                Rect box = menu
                    ? new Rect(x, home - h + (1f - vis) * (h + 30), w, h)
                    : new Rect(x, home - (1f - vis) * (h + 30), w, h);

                GameSkin.Box(box, new Color(GameSkin.Cream.r, GameSkin.Cream.g, GameSkin.Cream.b, 0.97f), 12, 2, 0);
                Rect badge = new Rect(box.x + 6, box.y + 6 * s, 42 * s, h - 12 * s);
                GameSkin.Box(badge, GameSkin.Green, 8, 0, 0);
                GUI.Label(badge, "TP", GameSkin.Text(Hud.F(14), Color.white, true, TextAnchor.MiddleCenter));
                GUI.Label(new Rect(box.x + 14 + 44 * s, box.y, box.width - 22 - 44 * s, h), msg, st);

                // The next toast is offset by this one's height plus 8, scaled by vis.
                home += (menu ? -1 : 1) * (h + 8) * vis;
            }
        }
    }

    /// <summary>
    /// Provides the "Toasts" switch, on by default; its DrawHUD draws nothing.
    /// </summary>
    internal sealed class ToastFeature : Feature
    {
        public override string Id => "Toasts";
        public override string Title => "Notifications";
        public override string Description => "Mod messages slide in at the top of the screen instead of filling the chat.";
        protected override bool DefaultEnabled => true;
        public override void DrawHUD() { }
    }
}
