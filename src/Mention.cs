/*
 * Watches incoming chat for the player's own name and for configured extra words, then plays a
 * sound and wraps each match in bold colour tags. MentionPatch runs first among the AddMessageUI
 * prefixes. It skips messages the player sent and those ChatGuard.Hide flags, and it replaces the
 * message text by reference. The match pattern is built lazily and cached until the name or the
 * extra words change.
 */
using System;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;

namespace TogetherPlus
{
    /// <summary>
    /// Tells you when somebody says your name in chat. Word boundaries stop it firing on a word that
    /// merely contains your name. Everything else goes through unchanged.
    /// </summary>
    internal sealed class MentionFeature : Feature
    {
        private Regex _re;
        /// <summary>
        /// Key the cached regex was built for; a null regex is cached too when there is nothing to
        /// match.
        /// </summary>
        private string _reFor = "";

        public override string Id => "Mentions";
        public override string Title => "Mention alert";
        public override string Description => "Plays a sound and highlights the chat line when somebody writes your name.";

        public ConfigEntry<bool> Sound, Highlight;
        public ConfigEntry<float> Volume;
        public ConfigEntry<string> ExtraWords, HighlightColor;

        protected override void BindSettings(ConfigFile cfg)
        {
            Sound = Bind(cfg, "Sound", true, "Play a sound when you are mentioned.");
            Volume = BindRange(cfg, "Volume", 0.3f, 0f, 1f, "Mention volume.");
            Highlight = Bind(cfg, "Highlight", true, "Colour your name in the message.");
            HighlightColor = Bind(cfg, "HighlightColor", "FFD54F", "Highlight colour (RRGGBB).");
            ExtraWords = Bind(cfg, "ExtraWords", "", "More words that count as a mention, comma separated (e.g. a nickname).");
        }

        private static string BaseName(string n)
        {
            // Strips tags and cuts at " (" only when it appears after index 2. "<b>Alex (AFK)</b>"
            // becomes "Alex", while "Al (x)" keeps the bracket.
            n = Regex.Replace(n ?? "", "<[^>]+>", "").Trim();
            int cut = n.IndexOf(" (", StringComparison.Ordinal);
            if (cut > 2) n = n.Substring(0, cut);
            return n.Trim();
        }

        private Regex Pattern()
        {
            string self = BaseName(Game.SelfName());
            string key = self + "|" + ExtraWords.Value;
            if (key == _reFor) return _re;
            _reFor = key; _re = null;

            var words = new System.Collections.Generic.List<string>();
            // Words shorter than two characters are skipped, as is the name "You".
            if (self.Length >= 2 && self != "You") words.Add(self);
            foreach (string w in (ExtraWords.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = w.Trim();
                if (t.Length >= 2) words.Add(t);
            }
            if (words.Count == 0) return null;

            string alt = string.Join("|", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(words, Regex.Escape)));
            // Matches whole words only, with no letter or digit on either side, plus an optional
            // leading '@'. With "Sam", "hi @sam!" matches but "Samantha" does not; letter case is
            // ignored.
            _re = new Regex(@"(?<![\p{L}\p{N}])@?(" + alt + @")(?![\p{L}\p{N}])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return _re;
        }

        public string Process(string text)
        {
            Regex re = Pattern();
            // Text comes back unchanged when nothing matches, so other messages are never
            // rewritten.
            if (re == null || string.IsNullOrEmpty(text) || !re.IsMatch(text)) return text;
            // The sound plays once per message, however many matches it has.
            if (Sound.Value) Sfx.Play("mention", Volume.Value);
            if (!Highlight.Value) return text;
            string col = HighlightColor.Value;
            // Each match, including its '@', is wrapped in tags using the configured colour as
            // given.
            return re.Replace(text, m => "<b><color=#" + col + ">" + m.Value + "</color></b>");
        }
    }

    /// <summary>Runs before TextChannelManager's own prefix, because that one escapes a mention to
    /// "first name + underscore" and would strip the highlight.</summary>
    [HarmonyPatch(typeof(TextChannelManager), "AddMessageUI")]
    internal static class MentionPatch
    {
        [HarmonyPriority(Priority.First)]
        static void Prefix(ref string text, int senderIndex, bool sendByPlayer)
        {
            try
            {
                // Any exception is swallowed, so the message is shown with its text as it was
                // before the failing step.
                if (sendByPlayer || ChatGuard.Hide(text)) return;
                var m = Plugin.Get<MentionFeature>();
                if (m == null || !m.Enabled.Value) return;
                text = m.Process(text);
            }
            catch { }
        }
    }
}
