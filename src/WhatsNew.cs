/*
 * Shows a popup with this version's changes once per version, and again whenever asked. Tick runs
 * one check about four seconds after startup, compares the version stored in the seen-file and may
 * start the Fetch coroutine. Fetch prefers the bundled German text when L.German is set; otherwise
 * it downloads the version's changelog and falls back to this version's README section, and Parse
 * turns the markdown into IMGUI rich text. Draw paints the popup while _open is set, and its
 * closing buttons write the seen-file. The static fields _text, _textDe, _open and _loading are
 * the state these share.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// A popup with what changed in this version. It shows once per version, and the
    /// ShowWhatsNew setting switches it off.
    /// </summary>
    internal static class WhatsNew
    {
        /// <summary>
        /// _checked makes the startup check run only once, even when it fails; _open decides
        /// whether Draw paints anything.
        /// </summary>
        static bool _checked, _open;
        static string _text;
        static Vector2 _scroll;
        static GUIStyle _body;
        static bool _loading;      // one fetch at a time
        static bool _textDe;       // _text is in German, so a language switch has to load again

        /// <summary>
        /// Holds the last version whose popup was closed with one of its buttons.
        /// </summary>
        static string SeenFile { get { return Plugin.DataFile("togetherplus-seen-version.txt"); } }
        static string ChangelogPage { get { return "https://mod-site.example/changelog"; } }
        /// <summary>
        /// Fetch appends ".txt" to this per-version address.
        /// </summary>
        static string ChangelogApi { get { return "https://mod-site.example/api/changelog/" + Plugin.Version; } }

        /// <summary>The German changelog bundled inside the mod.</summary>
        static string GermanText()
        {
            try
            {
                // A missing resource or a read error gives null, which sends Fetch on to the
                // download. The whole file is used, not one section.
                using (Stream s = typeof(Plugin).Assembly.GetManifestResourceStream("TogetherPlus.changelog-de.md"))
                    return s == null ? null : Parse(new StreamReader(s, Encoding.UTF8).ReadToEnd(), false);
            }
            catch { return null; }
        }

        /// <summary>Reopens the changelog.</summary>
        public static void Show()
        {
            // Cached text is reused only when its language matches L.German; otherwise a fetch
            // starts, unless one is already running.
            if (_text != null && _textDe == L.German) { _open = true; return; }
            if (Plugin.Instance != null && !_loading) Plugin.Instance.StartCoroutine(Fetch(true));
        }

        public static void Tick()
        {
            // Waits until four real seconds after startup.
            if (_checked || Time.realtimeSinceStartup < 4f || Plugin.Instance == null) return;
            _checked = true;
            try
            {
                string seen = File.Exists(SeenFile) ? File.ReadAllText(SeenFile).Trim() : "";
                // An empty or missing seen-file never equals the version, so a first start shows
                // the popup unless the setting is off or absent.
                if (seen == Plugin.Version || Plugin.ShowWhatsNew == null || !Plugin.ShowWhatsNew.Value) return;
                Plugin.Instance.StartCoroutine(Fetch(false));
            }
            catch (Exception e) { Plugin.Log.LogDebug("What's new: " + e.Message); }
        }

        /// <summary>
        /// The changelog comes off the web page. The README is only the fallback for when the
        /// page cannot be reached.
        /// </summary>
        static IEnumerator Fetch(bool byHand)
        {
            // the German text ships inside the mod, so it shows no matter what the website does
            if (L.German)
            {
                string de = GermanText();
                // The bundled German text opens without touching the network, and _loading stays
                // false on this path.
                if (de != null) { _text = de; _textDe = true; _open = true; yield break; }
            }
            _loading = true;
            string body = null;
            using (var r = UnityEngine.Networking.UnityWebRequest.Get($"{ChangelogApi}.txt"))
            {
                r.timeout = 8;
                yield return r.SendWebRequest();
                // Needs both a successful result and status 200; anything else leaves body null
                // and is only logged.
                if (r.result == UnityEngine.Networking.UnityWebRequest.Result.Success && r.responseCode == 200) body = r.downloadHandler.text;
                else Plugin.Log.LogDebug($"What's new: changelog not loaded ({r.responseCode} {r.error})");
            }
            _loading = false;
            // The README is used only when the download failed; a downloaded text that parses to
            // nothing stays null.
            _text = body != null ? Parse(body, false) : Load();
            _textDe = L.German;
            // Only an opening by hand shows a message when nothing could be loaded; the automatic
            // check stays silent.
            if (_text == null && byHand)
                _text = L.T("The changelog of this version could not be loaded.\nYou find every change on the website: ")
                    + "<b>" + ChangelogPage.Replace("https://", "") + "</b>";
            // Fetch never marks the version as seen, so if the game closes before a button is
            // pressed the popup returns on the next start.
            if (_text != null) _open = true;
        }

        static void MarkSeen()
        {
            try { File.WriteAllText(SeenFile, Plugin.Version); } catch { }
        }

        static string ReadReadme()
        {
            try
            {
                // The README next to the plugin assembly comes first, then the copy embedded in
                // the assembly.
                string p = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", "README.md");
                if (File.Exists(p)) return File.ReadAllText(p, Encoding.UTF8);
            }
            catch { }
            using (Stream s = typeof(Plugin).Assembly.GetManifestResourceStream("TogetherPlus.README.md"))
                return s == null ? null : new StreamReader(s, Encoding.UTF8).ReadToEnd();
        }

        static string Load()
        {
            string md = ReadReadme();
            if (md == null) return null;
            return Parse(md, true);
        }

        /// <summary>Markdown to GUI rich text: the whole text, or from a README the section under this version's heading.</summary>
        static string Parse(string md, bool readme)
        {
            // Removing '\r' lets CRLF and LF files split into the same lines.
            string[] lines = md.Replace("\r", "").Split('\n');
            if (!readme)
            {
                StringBuilder whole = new StringBuilder();
                foreach (string l in lines) AppendLine(whole, l.TrimEnd());
                string wholeText = whole.ToString().Trim();
                // Empty text becomes null, so Fetch treats it as nothing loaded.
                return wholeText.Length == 0 ? null : wholeText;
            }
            // Takes the heading that is exactly the bold current version, otherwise the first bold
            // x.y.z heading such as "**1.4.2**". The section runs until a "---" line or the next
            // such heading.
            int start = Array.FindIndex(lines, l => l.Trim() == "**" + Plugin.Version + "**");
            if (start < 0) start = Array.FindIndex(lines, l => System.Text.RegularExpressions.Regex.IsMatch(l.Trim(), @"^\*\*\d+\.\d+\.\d+\*\*$"));
            if (start < 0) return null;
            StringBuilder sb = new StringBuilder();
            for (int i = start + 1; i < lines.Length; i++)
            {
                string l = lines[i].TrimEnd();
                if (l.Trim() == "---" || System.Text.RegularExpressions.Regex.IsMatch(l.Trim(), @"^\*\*\d+\.\d+\.\d+\*\*$")) break;
                AppendLine(sb, l);
            }
            string section = sb.ToString().Trim();
            return section.Length == 0 ? null : section;
        }

        static void AppendLine(StringBuilder sb, string l)
        {
            // Blank lines are kept as line breaks so paragraphs stay apart.
            if (l.Trim().Length == 0) { sb.Append('\n'); return; }
            bool quote = l.StartsWith(">");
            // Quoted lines lose their leading '>' and spaces and are shown in coloured italics.
            if (quote) l = l.TrimStart('>', ' ');
            // "* " and "- " list markers become a bullet.
            if (l.StartsWith("* ") || l.StartsWith("- ")) l = "•  " + l.Substring(2);
            l = Clean(l);
            sb.Append(quote ? "<color=#9a6b3c><i>" + l + "</i></color>" : l).Append('\n');
        }

        /// <summary>The GUI text box speaks rich text, not markdown - bold stays, the rest goes.</summary>
        static string Clean(string l)
        {
            l = System.Text.RegularExpressions.Regex.Replace(l, @"\[([^\]]+)\]\([^)]+\)", "$1");      // a [link](url) is just its words
            l = System.Text.RegularExpressions.Regex.Replace(l, @"\*\*(.+?)\*\*", "<b>$1</b>");      // bold stays bold
            l = System.Text.RegularExpressions.Regex.Replace(l, "`([^`]+)`", "<color=#5b84b8>$1</color>"); // a command or a folder name
            // Removing every surrogate code unit drops every character outside the Basic
            // Multilingual Plane, not only emoji.
            l = System.Text.RegularExpressions.Regex.Replace(l, "[\\uD800-\\uDFFF]|\uFE0F|\u200D", "");     // no emoji boxes on characters the font misses
            return l.Trim();
        }

        public static void Draw()
        {
            if (!_open || _text == null || ScreenshotFeature.Active) return;
            if (_textDe != L.German && !_loading && Plugin.Instance != null)   // language flipped - the changelog follows
                Plugin.Instance.StartCoroutine(Fetch(true));
            // Built once and kept; rich text is switched on every frame so the <b> and <color>
            // tags from Parse render.
            if (_body == null) _body = GameSkin.Text(14, GameSkin.Line, false, TextAnchor.UpperLeft, true);
            _body.richText = true;
            float w = Mathf.Min(680f, Screen.width - 40f), h = Mathf.Min(560f, Screen.height - 60f);
            var rect = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            // A translucent box over the whole screen dims the game behind the popup, and Hover is
            // set on every frame the popup shows.
            GameSkin.Box(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, 0.35f));
            GameSkin.Box(rect, GameSkin.Cream, 16, 3);
            UiBlock.Hover = true;
            GUI.Label(new Rect(rect.x + 22f, rect.y + 14f, w - 44f, 30f), L.T("What's new in TogetherPlus ") + Plugin.Version, GameSkin.Text(20, GameSkin.Line, true));
            float innerW = w - 44f - 18f;
            // The text height is measured every frame at the inner width: the panel width minus 44
            // for padding and 18 for the scrollbar, plus 10.
            float innerH = _body.CalcHeight(new GUIContent(_text), innerW) + 10f;
            // Leaves 54 pixels for the title and 58 for the button row.
            var viewport = new Rect(rect.x + 22f, rect.y + 54f, w - 44f, h - 54f - 58f);
            _scroll = GUI.BeginScrollView(viewport, _scroll, new Rect(0, 0, innerW, innerH), false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            GUI.Label(new Rect(0, 0, innerW, innerH), _text, _body);
            GUI.EndScrollView();
            float by = rect.yMax - 46f;
            // Both closing buttons mark the version as seen; "Full changelog" leaves the popup
            // open and ignores errors from opening the page.
            if (GameSkin.Button(new Rect(rect.xMax - 22f - 130f, by, 130f, 34f), L.T("Got it"), GameSkin.Green, GameSkin.GreenHi, GameSkin.Line, 15, true)) { _open = false; MarkSeen(); }
            if (GameSkin.Button(new Rect(rect.xMax - 22f - 130f - 8f - 170f, by, 170f, 34f), L.T("Open the menu"), GameSkin.Card, GameSkin.Field, GameSkin.Line, 15, true)) { _open = false; MarkSeen(); MenuUI.Toggle(); }
            if (GameSkin.Button(new Rect(rect.x + 22f, by, 170f, 34f), L.T("Full changelog"), GameSkin.Card, GameSkin.Field, GameSkin.Line, 15, true))
                try { Application.OpenURL(ChangelogPage); } catch { }
        }
    }
}
