/*
 * Shows mod messages as short boxes that slide in, stay and slide out, timed on unscaled time.
 * Push removes markup, drops empty text and all messages while DndFeature is active, merges
 * repeats into one entry with a count and keeps at most three entries. Draw runs once per repaint:
 * it removes expired entries and then stacks the rest downward from Hud.TopY, or upward from the
 * screen bottom while the menu is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using PurrNet;

namespace TogetherPlus
{
    // Benachrichtigungen des Mods gleiten oben ins Bild, statt den Chat zu füllen.
    internal static class Toast
    {
        /// <summary>
        /// Slide-in and slide-out durations in seconds; each entry lives In + Hold + Out in total.
        /// </summary>
        private const float In = 0.35f, Out = 0.40f;
        /// <summary>
        /// Born is the start time, Hold is how long the entry is fully shown and Count is how many
        /// identical messages were merged.
        /// </summary>
        private sealed class T { public string Text; public float Born, Hold; public int Count = 1; }
        private static readonly List<T> List = new List<T>();

        public static void Push(string text, float hold = 3.2f)
        {
            // L.T is applied before the regex, which removes every angle-bracket tag such as
            // rich-text colors.
            text = Regex.Replace(L.T(text ?? string.Empty), "<[^>]+>", string.Empty).Trim();
            if (text.Length == 0) return;

            // /dnd heißt 'nicht stören' - dann keine Meldungen.
            if (DndFeature.Active) return;
            // Dieselbe Meldung mehrmals kurz hintereinander wird zusammengezählt.
            T dup = List.Find(x => x.Text == text && Time.unscaledTime - x.Born < In + x.Hold);
            // Setting Born to now minus In shows the merged entry fully at once, without replaying
            // the slide-in; Hold keeps the longer of the two values.
            if (dup != null) { dup.Count++; dup.Born = Time.unscaledTime - In; dup.Hold = Mathf.Max(dup.Hold, hold); return; }

            // A fourth message pushes out the oldest one.
            if (List.Count >= 3) List.RemoveAt(0);
            List.Add(new T { Text = text, Born = Time.unscaledTime, Hold = hold });
        }

        public static void Draw()
        {
            // Repaint-only, so expired entries are removed and drawn once per frame.
            if (List.Count == 0 || Event.current.type != EventType.Repaint) return;
            float s = Hud.S;
            GUIStyle cs = GameSkin.Text(Hud.F(16), GameSkin.Line, true, TextAnchor.MiddleLeft);
            GUIStyle lb = GameSkin.Text(16, GameSkin.GreenHi, true, TextAnchor.MiddleCenter);
            bool open = MenuUI.IsOpen;
            float lowest = open ? Screen.height - 16f : Hud.TopY;

            for (int i = List.Count - 1; i >= 0; i--)
            {
                T t = List[i];
                float age = Time.unscaledTime - t.Born;
                if (age > In + t.Hold + Out) { List.RemoveAt(i); continue; }
            }
            for (int i = 0; i < List.Count; i++)
            {
                T t = List[i];
                float age = Time.unscaledTime - t.Born;
                // k eases from 0 to 1 with a cubic curve over In, and after the hold falls from 1
                // to 0 with a square curve over Out. Example: age = In/2 gives 1 - 0.5^3 = 0.875.
                float k = age < In ? 1f - Mathf.Pow(1f - age / In, 3f)
                        : age > In + t.Hold ? 1f - Mathf.Pow((age - In - t.Hold) / Out, 2f) : 1f;

                string txt = t.Count > 1 ? t.Text + "  (x" + t.Count + ")" : t.Text;
                float w = Mathf.Min(cs.CalcSize(new GUIContent(txt)).x + 78f * s, Screen.width - 40f), h = 40f * s;
                float x = (Screen.width - w) * 0.5f;
                // With the menu open, the box bottom sits at lowest and drops offscreen as k
                // falls; otherwise its top sits at lowest and rises offscreen.
                Rect r = open
                    ? new Rect(x, lowest - h + (1f - k) * (h + 30f), w, h)
                    : new Rect(x, lowest - (1f - k) * (h + 30f), w, h);

                GameSkin.Box(r, new Color(GameSkin.Cream.r, GameSkin.Cream.g, GameSkin.Cream.b, 0.97f), 12, 2);
                GameSkin.Box(new Rect(r.x + 6f, r.y + 6f * s, 42f * s, h - 12f * s), GameSkin.Green, 8);
                GUI.Label(new Rect(r.x + 6f, r.y + 6f * s, 42f * s, h - 12f * s), "TP", GameSkin.Text(Hud.F(14), Color.white, true, TextAnchor.MiddleCenter));
                GUI.Label(new Rect(r.x + 14f + 44f * s, r.y, r.width - 22f - 44f * s, h), txt, cs);

                // The step to the next box is scaled by k, so the others slide into place while
                // one fades.
                lowest += (open ? -1f : 1f) * (h + 8f) * k;
            }
        }
    }

    /// <summary>
    /// Provides the notifications on/off setting, enabled by default, and draws nothing in its own
    /// HUD pass.
    /// </summary>
    internal sealed class ToastFeature : Feature
    {
        public override string Id { get { return "Toasts"; } }
        public override string Title { get { return "Notifications"; } }
        public override string Description { get { return "Mod messages slide in at the top of the screen instead of filling the chat."; } }
        protected override bool DefaultEnabled { get { return true; } }
        public override void DrawHUD() { }
    }
}
