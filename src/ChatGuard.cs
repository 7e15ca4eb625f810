/*
 * Decides whether a chat bubble's text should be suppressed, and applies that decision through two
 * Harmony prefixes on TextBubbleController's bubble methods. Each prefix decodes the raw bytes as
 * UTF-16 and returns false, which skips the original call, when ChatGuard.Hide says so.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace TogetherPlus
{
    // Keeps invite lines and text made of nothing but markup out of the
    // chat bubbles.
    internal static class ChatGuard
    {
        public static bool Hide(string text)
        {
            if (text == null) return false;
            // The GT1| marker hides the whole line wherever it appears in it.
            if (text.IndexOf("GT1|", StringComparison.Ordinal) >= 0) return true;
            // Text with nothing but rich text markup in it. A sticker stays.
            string clean = Regex.Replace(text, "<[^>]*>", "").Replace("\u200B", "").Trim();
            return clean.Length == 0 && text.IndexOf("<sprite", StringComparison.Ordinal) < 0;
        }
    }

    [HarmonyPatch(typeof(TextBubbleController), "ShowTextBubble")]
    internal static class BubbleGuardPatch
    {
        private static bool Prefix(byte[] text)
        {
            try
            {
                return text == null || !ChatGuard.Hide(Encoding.Unicode.GetString(text));
            }
            catch
            {
                // A decoding error returns true, so the bubble still shows instead of being
                // dropped.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(TextBubbleController), "ShowTextBubble_Original_1")]
    internal static class BubbleGuardReceivePatch
    {
        private static bool Prefix(byte[] text)
        {
            try
            {
                return text == null || !ChatGuard.Hide(Encoding.Unicode.GetString(text));
            }
            catch
            {
                return true;
            }
        }
    }
}
