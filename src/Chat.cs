/*
 * Suppresses chat bubbles whose text carries the GT1| marker or is visually empty, using Harmony
 * prefixes on two TextBubbleController methods. It also translates the text argument of IMGUI
 * drawing calls through L.T when German is selected.
 */
using System;
using System.Text.RegularExpressions;
using System.Text;
using HarmonyLib;
using TMPro;

namespace TogetherPlus
{
    // Command lines sent through the room chat carry a prefix; their bubbles are
    // hidden so they don't show up as text above the players.
    internal static class ChatGuard
    {
        public static bool Hide(string text)
        {
            if (text == null) return false;
            if (text.IndexOf("GT1|", StringComparison.Ordinal) >= 0) return true;

            // Nothing left once tags and zero-width spaces are gone: hide the
            // bubble too, unless it shows a sprite.
            string plain = Regex.Replace(text, "<[^>]*>", string.Empty)
                .Replace("\u200B", string.Empty).Trim();
            // "<b> </b>" leaves nothing and is hidden, while "<sprite=3>" also leaves nothing but
            // is kept.
            return plain.Length == 0 && text.IndexOf("<sprite", StringComparison.Ordinal) < 0;
        }
    }

    [HarmonyPatch(typeof(TextBubbleController), "ShowTextBubble")]
    internal static class BubbleGuardPatch
    {
        private static bool Prefix(byte[] text)
        {
            // The bytes are decoded as UTF-16. Returning false skips the original method, and any
            // exception falls through to showing the bubble.
            try { if (text != null && ChatGuard.Hide(Encoding.Unicode.GetString(text))) return false; }
            catch { }
            return true;
        }
    }

    [HarmonyPatch(typeof(TextBubbleController), "ShowTextBubble_Original_1")]
    internal static class BubbleGuardReceivePatch
    {
        private static bool Prefix(byte[] text)
        {
            try { if (text != null && ChatGuard.Hide(Encoding.Unicode.GetString(text))) return false; }
            catch { }
            return true;
        }
    }

    // The menu is drawn with immediate-mode GUI, which only shows raw strings,
    // so every label/button goes through the translation table. One patch covers
    // all of it.
    [HarmonyPatch]
    internal static class ImguiLangPatch
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var names = new System.Collections.Generic.HashSet<string>
                { "Label", "Button", "Toggle", "Box", "RepeatButton", "Window" };
            // Collects every public static GUI and GUILayout method with one of these names that
            // takes a string named text, such as GUI.Label(Rect, string). One prefix then patches
            // them all.
            foreach (Type t in new[] { typeof(UnityEngine.GUI), typeof(UnityEngine.GUILayout) })
                foreach (System.Reflection.MethodInfo m in t.GetMethods(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                {
                    if (!names.Contains(m.Name) || m.IsGenericMethod) continue;
                    // need a string parameter named text so (content)-only overloads are left out
                    if (!System.Linq.Enumerable.Any(m.GetParameters(),
                            p => p.Name == "text" && p.ParameterType == typeof(string))) continue;
                    yield return m;
                }
        }

        private static void Prefix(ref string text)
        {
            // Assigning through ref replaces the argument that the original call draws. Null or
            // empty text, and any language other than German, pass through unchanged.
            if (text != null && text.Length > 0 && L.German) text = L.T(text);
        }
    }
}
