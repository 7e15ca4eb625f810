/*
 * Keeps a list of keyed, expiring cards and draws at most three of them per IMGUI pass along the
 * right edge, placed through Hud.TakeRight. Show replaces any card with the same key and keeps the
 * list at twelve or fewer. Draw drops expired cards, plays a sound the first time a card is drawn,
 * and removes a card when its close button or one of its buttons is clicked, running that button's
 * action.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TogetherPlus
{
    // Floating cards that appear top right and carry their own buttons.
    internal static class Notices
    {
        /// <summary>
        /// Ordered oldest first; when the cap is hit, the oldest card is dropped.
        /// </summary>
        private static readonly List<Card> Cards = new List<Card>();
        private const int MaxVisible = 3;

        internal sealed class Button
        {
            public string Label;
            public Action Act;
            public bool Main;
            /// <summary>
            /// Danger takes precedence over Main when both are set.
            /// </summary>
            public bool Danger;
            public Button(string label, Action act, bool main = false, bool danger = false)
            {
                Label = label;
                Act = act;
                Main = main;
                Danger = danger;
            }
        }

        private sealed class Card
        {
            public string Key;
            public string Title;
            public string Text;
            /// <summary>
            /// Absolute unscaled time after which Draw drops the card.
            /// </summary>
            public float Until;
            public Button[] Buttons;
            public bool Played;
        }

        public static void Show(string key, string title, string text, float seconds,
            params Button[] buttons)
        {
            // Showing an existing key again moves it to the end, restarts its timer and plays the
            // sound again.
            Cards.RemoveAll(c => c.Key == key);
            Cards.Add(new Card { Key = key, Title = title, Text = text, Until = Time.unscaledTime + seconds, Buttons = buttons });
            // Each Show adds one card, so removing one keeps the count at twelve.
            if (Cards.Count > 12) Cards.RemoveAt(0);
        }

        public static void Dismiss(string key)
        {
            Cards.RemoveAll(c => c.Key == key);
        }

        public static bool Has(string key)
        {
            return Cards.Exists(c => c.Key == key);
        }

        public static void Draw()
        {
            Cards.RemoveAll(c => Time.unscaledTime > c.Until);
            if (Cards.Count == 0) return;
            // Expired cards are still pruned while hidden, and hidden time still counts toward
            // expiry.
            if (DndFeature.Active || ScreenshotFeature.Active) return;
            float s = Hud.S;
            float w = Mathf.Min(400f * s, Screen.width - 32f);
            float bh = 28f * s;
            GUIStyle small = GameSkin.Text(Hud.F(12), GameSkin.Dim, true, TextAnchor.MiddleLeft);
            GUIStyle body = GameSkin.Text(Hud.F(14), GameSkin.Line, true, TextAnchor.UpperLeft, true);
            int bf = Hud.F(13);
            int shown = 0;
            // A copy is iterated because clicks remove cards from Cards during the loop.
            foreach (Card card in Cards.ToArray())
            {
                // A card closed with x in this pass still counts toward the three.
                if (shown++ >= MaxVisible) break;
                if (!card.Played)
                {
                    card.Played = true;
                    Sfx.Play("ping", 0.35f);
                }
                // The body gets at least 22 scaled pixels of height, measured on L.T of the text
                // at the inner width.
                float bodyH = Mathf.Max(22f * s, body.CalcHeight(new GUIContent(L.T(card.Text)), w - 28f));
                float h = 34f * s + bodyH + bh + 12f;
                Rect r = new Rect(Screen.width - w - 16f, Hud.TakeRight(h), w, h);
                GameSkin.Box(r, GameSkin.Cream, 12);
                if (r.Contains(Event.current.mousePosition))
                    UiBlock.Hover = true;
                GUI.Label(new Rect(r.x + 14f, r.y + 6f * s, w - 60f, 22f * s), card.Title, small);
                if (GameSkin.Button(new Rect(r.xMax - 30f, r.y + 6f, 22f * s, 22f * s), "x",
                    GameSkin.Card, GameSkin.Field, GameSkin.Line, Hud.F(12)))
                {
                    Cards.Remove(card);
                    continue;
                }
                GUI.Label(new Rect(r.x + 14f, r.y + 28f * s, w - 28f, bodyH), card.Text, body);
                float bx = r.x + 14f;
                float by = r.yMax - bh - 8f;
                foreach (Button b in card.Buttons)
                {
                    float bw = Mathf.Max(70f * s, GameSkin.Text(bf, GameSkin.Line).CalcSize(new GUIContent(L.T(b.Label))).x + 22f);
                    bool pressed;
                    if (b.Danger)
                        pressed = GameSkin.Button(new Rect(bx, by, bw, bh), b.Label,
                            GameSkin.Salmon, GameSkin.SalmonHi, Color.white, bf);
                    else if (b.Main)
                        pressed = GameSkin.Button(new Rect(bx, by, bw, bh), b.Label,
                            GameSkin.Green, GameSkin.GreenHi, GameSkin.Line, bf);
                    else
                        pressed = GameSkin.Button(new Rect(bx, by, bw, bh), b.Label,
                            GameSkin.Card, GameSkin.Field, GameSkin.Line, bf);
                    if (pressed)
                    {
                        // Removing the card before the action lets the action show a new card with
                        // the same key. A failing action is logged, and the card's remaining
                        // buttons are not drawn this pass.
                        Cards.Remove(card);
                        try { if (b.Act != null) b.Act(); }
                        catch (Exception ex) { Plugin.Log.LogWarning("Notice button: " + ex.Message); }
                        break;
                    }
                    // Buttons run left to right with 6 px gaps and do not wrap.
                    bx += bw + 6f;
                }
            }
        }
    }
}
