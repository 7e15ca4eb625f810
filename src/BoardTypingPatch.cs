/*
 * Skips the drawing manager's per-frame update while board text has focus.
 */
using PurrNet;
using UnityEngine;
using HarmonyLib;

namespace TogetherPlus
{
    [HarmonyPatch(typeof(DrawingManager), "Update")]
    internal static class BoardTypingPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the original Update.
        /// </summary>
        private static bool Prefix() => !BoardTools.TextFocus;
    }
}
