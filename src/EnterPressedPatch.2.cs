/*
 * Runs Commands.OnEnter through a Harmony prefix before TextChannelManager's OnEnterPressed,
 * logging any exception as a warning.
 */
#nullable disable

using HarmonyLib;

namespace TogetherPlus
{
    [HarmonyPatch(typeof(TextChannelManager), "OnEnterPressed")]
    internal static class EnterPressedPatch
    {
        /// <summary>
        /// A void prefix cannot skip the original, so OnEnterPressed still runs after this.
        /// </summary>
        private static void Prefix()
        {
            // Catching here keeps an OnEnter failure from propagating into the patched method.
            try { Commands.OnEnter(); }
            catch (System.Exception ex)
            { Plugin.Log.LogWarning("OnEnter failed: " + ex.Message); }
        }
    }
}
