/*
 * Runs the mention handling on each chat line before the game adds it to the chat UI, letting
 * MentionFeature rewrite the text.
 */
using HarmonyLib;

namespace TogetherPlus
{
    /// <summary>Highlights and sounds on mentions of the local player.</summary>
    [HarmonyPatch(typeof(TextChannelManager), "AddMessageUI")]
    internal static class MentionPatch
    {
        /// <summary>
        /// Runs first among prefixes; own messages and lines ChatGuard.Hide flags stay unchanged,
        /// and any exception is swallowed so the message still appears.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(ref string text, int senderIndex, bool sendByPlayer)
        {
            try
            {
                if (sendByPlayer) return; // don't ping yourself
                if (ChatGuard.Hide(text)) return;
                MentionFeature f = Plugin.Get<MentionFeature>();
                if (f == null || !f.Enabled.Value) return;
                text = f.Process(text);
            }
            catch { }
        }
    }
}
