using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace TogetherPlus
{
    /// <summary>
    /// Shows the new version's notes once on the first game start after an update.
    /// The notes come from the server, with the bundled readme as the fallback when there is no connection.
    /// </summary>
    internal static class WhatsNew
    {
        private static bool _checked;
        private static bool _open;
        private static string _text;
        private static Vector2 _scroll;
        private static GUIStyle _body;
        private static bool _loading;

        private static string SeenFile { get { return Plugin.DataFile("togetherplus-seen-version.txt"); } }

        private const string ChangelogPage = "https://togetherplus.example/changelog";

        /// <summary>The "What's new" button: show again whenever you want.</summary>
        public static void Show()
        {
            if (_text != null) { _open = true; return; }
            if (Plugin.Instance != null && !_loading) Plugin.Instance.StartCoroutine(Fetch(true));
        }

        public static void Tick()
        {
            if (_checked || Time.realtimeSinceStartup < 4f || Plugin.Instance == null) return;
            _checked = true;
            try
            {
                string seen = File.Exists(SeenFile) ? File.ReadAllText(SeenFile).Trim() : "";
                if (seen == "1.4.4" || Plugin.ShowWhatsNew == null || !Plugin.ShowWhatsNew.Value) return;
                Plugin.Instance.StartCoroutine(Fetch(false));
            }
            catch (Exception ex) { Plugin.Log.LogDebug("What's new: " + ex.Message); }
        }

        /// the server's note for this version; falls back to the bundled readme offline
        private static IEnumerator Fetch(bool byHand)
        {
            _loading = true;
            string fetched = null;
            using (var r = UnityWebRequest.Get("https://togetherplus.example/api/changelog/1.4.4.txt"))
            {
                r.timeout = 8;
                yield return r.SendWebRequest();
                if (r.result == UnityWebRequest.Result.Success && r.responseCode == 200)
                    fetched = r.downloadHandler.text;
                else
                    Plugin.Log.LogDebug("What's new: changelog not loaded (" + r.responseCode + " " + r.error + ")");
            }
            _loading = false;
            _text = fetched != null ? Parse(fetched, false) : Load();
            if (_text == null && byHand)
                _text = "The changelog of this version could not be loaded.\nYou find every change on the website: <b>"
                      + ChangelogPage.Replace("https://", "") + "</b>";
            if (_text != null) _open = true;
        }

        private static void MarkSeen()
        {
            try { File.WriteAllText(SeenFile, "1.4.4"); } catch { }
        }

        /// the bundled readme, lying next to the plugin or embedded in it
        private static string ReadReadme()
        {
            try
            {
                string file = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", "README.md");
                if (File.Exists(file)) return File.ReadAllText(file, Encoding.UTF8);
            }
            catch { }
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("TogetherPlus.README.md"))
                return stream == null ? null : new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        }

        private static string Load()
        {
            string readme = ReadReadme();
            return readme == null ? null : Parse(readme, true);
        }

        /// <summary>
        /// readme=false: server note, whole text rendered.
        /// readme=true: bundled readme, only this version's note, stops at the next section.
        /// </summary>
        private static string Parse(string md, bool readme)
        {
            string[] lines = md.Replace("\r", "").Split('\n');
            if (!readme) // the note is only this version's story
            {
                var b0 = new StringBuilder();
                foreach (var l in lines) AppendLine(b0, l.TrimEnd());
                string t0 = b0.ToString().Trim();
                return t0.Length == 0 ? null : t0;
            }
            // The readme's changelog: this version's heading, else the first version heading
            int start = Array.FindIndex(lines, l => l.Trim() == "**1.4.4**");
            if (start < 0)
                start = Array.FindIndex(lines, l => Regex.IsMatch(l.Trim(), @"^\*\*\d+\.\d+\.\d+\*\*$"));
            if (start < 0) return null;

            var sb = new StringBuilder();
            for (int i = start + 1; i < lines.Length; i++)
            {
                string l = lines[i].TrimEnd();
                if (l.Trim() == "---" || Regex.IsMatch(l.Trim(), @"^\*\*\d+\.\d+\.\d+\*\*$")) break;
                AppendLine(sb, l);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// One readme line to RichText for the window.
        /// Line breaks stay: a note line is one point, so a note line always starts a new paragraph.
        /// </summary>
        private static void AppendLine(StringBuilder sb, string l)
        {
            if (l.Trim().Length == 0) { sb.Append('\n'); return; }
            bool aside = l.StartsWith(">");
            if (aside) l = l.TrimStart('>', ' ');
            if (l.StartsWith("* ") || l.StartsWith("- ")) l = "•  " + l.Substring(2);
            l = Clean(l);
            sb.Append(aside ? "<color=#9a6b3c><i>" + l + "</i></color>" : l).Append('\n');
        }

        /// Links as their name, bold as bold, and no RichText escapes.
        private static string Clean(string l)
        {
            l = Regex.Replace(l, @"\[([^\]]+)\]\([^)]+\)", "$1");
            l = Regex.Replace(l, @"\*\*(.+?)\*\*", "<b>$1</b>");
            l = Regex.Replace(l, @"`([^`]+)`", "<color=#5b84b8>$1</color>");
            // emojis (surrogate pairs) are not in the game's fonts; the note just drops them
            l = Regex.Replace(l, @"[\uD800-\uDFFF]|\uFE0F|\u200D", "");
            return l.Trim();
        }


        public static void Draw()
        {
            if (!_open || _text == null || ScreenshotFeature.Active) return;
            if (_body == null) _body = GameSkin.Text(14, GameSkin.Line, false, TextAnchor.UpperLeft, wrap: true);
            _body.richText = true; // a lazily created style would otherwise stay on the default

            float w = Mathf.Min(680f, Screen.width - 40f);
            float h = Mathf.Min(560f, Screen.height - 60f);
            var rect = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);

            GameSkin.Box(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, 0.35f));
            GameSkin.Box(rect, GameSkin.Cream, 16, 3);
            UiBlock.Hover = true;

            GUI.Label(new Rect(rect.x + 22, rect.y + 14, w - 44, 30), "What's new in TogetherPlus 1.4.4",
                GameSkin.Text(20, GameSkin.Line, true));

            // the body in a scroll view
            float inner = w - 44 - 18;
            float innerH = _body.CalcHeight(new GUIContent(_text), inner) + 10;
            var view = new Rect(rect.x + 22, rect.y + 54, w - 44, h - 54 - 58);
            _scroll = GUI.BeginScrollView(view, _scroll, new Rect(0, 0, inner, innerH),
                false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            GUI.Label(new Rect(0, 0, inner, innerH), _text, _body);
            GUI.EndScrollView();

            float by = rect.yMax - 46;
            if (GameSkin.Button(new Rect(rect.xMax - 22 - 130, by, 130, 34), "Got it",
                    GameSkin.Green, GameSkin.GreenHi, GameSkin.Line, 15))
            {
                _open = false;
                MarkSeen();
            }
            if (GameSkin.Button(new Rect(rect.xMax - 22 - 130 - 8 - 170, by, 170, 34), "Open the menu",
                    GameSkin.Card, GameSkin.Field, GameSkin.Line, 15))
            {
                _open = false;
                MarkSeen();
                MenuUI.Toggle();
            }
            if (GameSkin.Button(new Rect(rect.x + 22, by, 170, 34), "Full changelog",
                    GameSkin.Card, GameSkin.Field, GameSkin.Line, 15))
            {
                try { Application.OpenURL(ChangelogPage); } catch { }
            }
        }
    }
}
