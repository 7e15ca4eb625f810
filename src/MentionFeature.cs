/*
 * Turns chat lines that mention the local player into highlighted text and plays a sound for them.
 * Pattern builds a case-insensitive regex from the player's own names plus the comma-separated
 * extra words, and rebuilds it only when those inputs change. Process tests each message against
 * it and wraps every match in bold colour tags.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;

namespace TogetherPlus
{
    internal sealed class MentionFeature : Feature
    {
        public ConfigEntry<bool> Sound, Highlight;
        public ConfigEntry<float> Volume;
        public ConfigEntry<string> ExtraWords, HighlightColor;

        /// <summary>
        /// Inputs the cached regex was built from; a matching key with a null _re means no usable
        /// words, so nothing is rebuilt.
        /// </summary>
        string _reFor = string.Empty;
        Regex _re;

        public override string Id { get { return "Mentions"; } }
        public override string Title { get { return "Mention alert"; } }
        public override string Description { get { return "Plays a sound and highlights the chat line when somebody writes your name."; } }

        protected override void BindSettings(ConfigFile cfg)
        {
            Sound = Bind(cfg, "Sound", true, "Play a sound when you are mentioned.");
            Volume = BindRange(cfg, "Volume", 0.3f, 0f, 1f, "Mention volume.");
            Highlight = Bind(cfg, "Highlight", true, "Colour your name in the message.");
            HighlightColor = Bind(cfg, "HighlightColor", "FFD54F", "Highlight colour (RRGGBB).");
            ExtraWords = Bind(cfg, "ExtraWords", string.Empty, "More words that count as a mention, comma separated (e.g. a nickname).");
        }

        static string BaseName(string n)
        {
            // Removes rich-text tags, then cuts at the first " (" past index 2: "<b>Sam</b> (2)"
            // becomes "Sam", while "Al (x)" is kept whole.
            n = Regex.Replace(n ?? string.Empty, "<[^>]+>", string.Empty).Trim();
            int b = n.IndexOf(" (", StringComparison.Ordinal);
            if (b > 2) n = n.Substring(0, b);
            return n.Trim();
        }

        Regex Pattern()
        {
            System.Collections.Generic.List<string> names = Game.MyNames();
            string key = string.Join("|", names.ToArray()) + "|" + ExtraWords.Value;
            if (key == _reFor) return _re;
            _reFor = key;
            _re = null;
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            foreach (string n in names)
            {
                string b = BaseName(n);
                // Parts shorter than two characters and the literal "You" are skipped.
                if (b.Length >= 2 && b != "You") parts.Add(b);
            }
            foreach (string w in (ExtraWords.Value ?? string.Empty).Split(','))
            {
                string v = w.Trim();
                if (v.Length >= 2) parts.Add(v);
            }
            if (parts.Count == 0) return null;
            string alt = string.Join("|", parts.Select(Regex.Escape).ToArray());
            // The letter and digit guards stop "Sam" from matching inside "Samuel"; an optional
            // leading @ is included in the highlight.
            _re = new Regex(@"(?<![\p{L}\p{N}])@?(" + alt + @")(?![\p{L}\p{N}])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return _re;
        }

        /// <summary>Highlights mentions of the local player; plays the sound when mentioned.</summary>
        public string Process(string text)
        {
            Regex r = Pattern();
            if (r == null || string.IsNullOrEmpty(text) || !r.IsMatch(text)) return text;
            // The sound plays once per message, however many matches it contains.
            if (Sound.Value) Sfx.Play("mention", Volume.Value);
            if (!Highlight.Value) return text;
            string col = HighlightColor.Value;
            // The colour setting is inserted into the tag as typed.
            return r.Replace(text, m => "<b><color=#" + col + ">" + m.Value + "</color></b>");
        }
    }
}
