/*
 * The automatic answer to private messages (/msg) and friend messages while you are away: AFK or
 * BRB from StatusFeature, or do not disturb. The settings live in MessagesFeature (AutoReply,
 * AutoReplyAfk, AutoReplyDnd and the two texts). Each person (key) gets it at most every 10
 * minutes, which also ends a ping-pong between two players who are both away.
 */
using System;
using System.Collections.Generic;

namespace TogetherPlus
{
    internal static class AutoReply
    {
        private static readonly Dictionary<string, DateTime> _sent = new Dictionary<string, DateTime>();

        // Null when you count as present (or the answer is off); else the status word: DND, AFK or BRB.
        public static string Away()
        {
            MessagesFeature m = Plugin.Get<MessagesFeature>();
            if (m == null || !m.Enabled.Value || !m.AutoReply.Value) return null;
            if (m.AutoReplyDnd.Value && DndFeature.Active) return "DND";
            StatusFeature st = Plugin.Get<StatusFeature>();
            if (m.AutoReplyAfk.Value && st != null && st.Enabled.Value)
            {
                string s = st.StateLabel();
                if (s == "AFK" || s == "BRB") return s;
            }
            return null;
        }

        // The answer to a message from key ("pm:<id>", "fr:<id>"), or null when none goes out.
        public static string For(string key, string text)
        {
            string away = Away();
            if (away == null || string.IsNullOrEmpty(key) || string.IsNullOrWhiteSpace(text)) return null;
            DateTime now = DateTime.UtcNow;
            if (_sent.TryGetValue(key, out DateTime last) && (now - last).TotalMinutes < 10) return null;
            MessagesFeature m = Plugin.Get<MessagesFeature>();
            string reply = (away == "DND" ? m.AutoReplyDndText.Value : m.AutoReplyText.Value) ?? string.Empty;
            if (reply.Trim().Length == 0) return null;
            _sent[key] = now;
            return reply.Trim();
        }
    }
}
