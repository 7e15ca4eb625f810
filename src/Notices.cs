/*
 * Keeps a list of keyed notice cards with expiry times. Show adds a card or replaces one with the
 * same key. Draw runs in the GUI pass: it drops expired cards, draws the oldest three down the
 * right-hand Hud column and handles their close and action buttons. A pressed button removes its
 * card and then runs its action.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TogetherPlus
{
    // Cards pulled together a little: headline, sentence, and buttons with verbs.
    internal static class Notices
    {
        private const int MaxVisible = 3;

        private sealed class Card
        {
            public string Key;
            public string Title;
            public string Text;
            public float Until;
            public Button[] Buttons;
            /// <summary>
            /// Set on the first draw so the ping sound plays once per card.
            /// </summary>
            public bool Played;
        }

        internal sealed class Button
        {
            public string Label;
            public Action Act;
            public bool Main;
            public bool Danger;
            public Button(string label, Action act, bool main = false, bool danger = false) { Label = label; Act = act; Main = main; Danger = danger; }
        }

        private static readonly List<Card> Cards = new List<Card>();

        public static void Show(string key, string title, string text, float seconds, params Button[] buttons)
        {
            Cards.RemoveAll(c => c.Key == key);                      // newer one replaces the older
            Cards.Add(new Card { Key = key, Title = title, Text = text,
                Until = Time.unscaledTime + seconds, Buttons = buttons });
            // Removes the oldest card beyond twelve; only three are ever drawn at once.
            if (Cards.Count > 12) Cards.RemoveAt(0);                 // don't let a storm pile up
        }

        public static void Dismiss(string key) { Cards.RemoveAll(c => c.Key == key); }
        public static bool Has(string key) { return Cards.Exists(c => c.Key == key); }

        public static void Draw()
        {
            // Expired cards are dropped even while drawing is suppressed.
            Cards.RemoveAll(c => Time.unscaledTime > c.Until);
            if (Cards.Count == 0 || DndFeature.Active || ScreenshotFeature.Active) return;

            const float w = 400f;
            const float btnH = 28f;

            GUIStyle title = GameSkin.Text(Hud.F(12), GameSkin.Dim, true, TextAnchor.MiddleLeft, false, false);
            GUIStyle body = GameSkin.Text(Hud.F(14), GameSkin.Line, true, TextAnchor.UpperLeft, true, false);

            // A quiet cream card, same family as the menu.
            float s = Hud.S;
            int btnSize = Hud.F(13);
            float cardW = Mathf.Min(w * s, Screen.width - 32f);
            float cardBtnH = btnH * s;
            int shown = 0;
            // Iterates a copy because a pressed button removes its card from the list mid-loop.
            // Cards are drawn oldest first.
            foreach (Card c in Cards.ToArray())
            {
                if (shown++ >= MaxVisible) break;
                if (!c.Played) { c.Played = true; Sfx.Play("ping", 0.35f); }

                // Height is measured on L.T(c.Text), the translation ImguiLangPatch applies to the
                // label's text when L.German is set, with one line as the minimum. At scale 1, a
                // 22-pixel body gives 34 + 22 + 28 + 12 = 96 pixels.
                float textH = Mathf.Max(22f * s, body.CalcHeight(new GUIContent(L.T(c.Text)), cardW - 28f));
                float h = 34f * s + textH + cardBtnH + 12f;
                // TakeRight stacks each card below whatever already claimed the right column in
                // this pass.
                Rect r = new Rect(Screen.width - cardW - 16f, Hud.TakeRight(h), cardW, h);
                GameSkin.Box(r, GameSkin.Cream, 12, 2, 0);
                if (r.Contains(Event.current.mousePosition)) UiBlock.Hover = true;   // so you can click its buttons

                GUI.Label(new Rect(r.x + 14f, r.y + 6f * s, cardW - 60f, 22f * s), c.Title, title);
                if (GameSkin.Button(new Rect(r.xMax - 30f, r.y + 6f, 22f * s, 22f * s), "x", GameSkin.Card, GameSkin.Field, GameSkin.Line, Hud.F(12), true))
                    Cards.Remove(c);
                else
                {
                    GUI.Label(new Rect(r.x + 14f, r.y + 28f * s, cardW - 28f, textH), c.Text, body);

                    float bx = r.x + 14f;
                    foreach (Button b in c.Buttons)
                    {
                        // A button is at least 70 scaled pixels wide, or else the label width plus
                        // padding. Danger styling wins over Main.
                        float bw = Mathf.Max(70f * s, GameSkin.Text(btnSize, GameSkin.Line, true, TextAnchor.MiddleLeft, false, false).CalcSize(new GUIContent(L.T(b.Label))).x + 22f);
                        bool pressed =
                            b.Danger ? GameSkin.Button(new Rect(bx, r.yMax - cardBtnH - 8f, bw, cardBtnH), b.Label, GameSkin.Salmon, GameSkin.SalmonHi, Color.white, btnSize, true)
                          : b.Main ? GameSkin.Button(new Rect(bx, r.yMax - cardBtnH - 8f, bw, cardBtnH), b.Label, GameSkin.Green, GameSkin.GreenHi, GameSkin.Line, btnSize, true)
                                   : GameSkin.Button(new Rect(bx, r.yMax - cardBtnH - 8f, bw, cardBtnH), b.Label, GameSkin.Card, GameSkin.Field, GameSkin.Line, btnSize, true);
                        if (pressed)
                        {
                            // Removing the card before Act runs lets the action Show a new card,
                            // even under the same key, without it being discarded. The break stops
                            // drawing the rest of this card's buttons. Exceptions from the action
                            // are logged, not rethrown.
                            Cards.Remove(c);
                            try { if (b.Act != null) b.Act(); } catch (Exception ex) { Plugin.Log.LogWarning("Notice button: " + ex.Message); }
                            break;
                        }
                        bx += bw + 6f;
                    }
                }
            }
        }
    }
}
