/*
 * Runs a December advent calendar whose doors are read per year from embedded tab-separated text
 * resources and shown as a 6 by 4 grid in an on-screen window. Door lists, textures and the year
 * list are cached in static fields on first use. Opened doors are kept as "year|day" lines in a
 * shared file and rewritten whenever a door opens. Opening a door copies its sticker or board
 * picture into that feature's folder, and a gradient door can push its colours into the Status
 * feature's settings. A per-tick check shows at most one notice per local day while unopened,
 * reachable doors are waiting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace TogetherPlus
{
    // December 1-24: a door a day. Doors bring stickers, board pictures,
    // name colours or tips - content is embedded per year.
    internal sealed class AdventFeature : Feature
    {
        /// <summary>
        /// Gates only the daily notice in Tick; the calendar window itself does not read it.
        /// </summary>
        public ConfigEntry<bool> Remind;

        /// <summary>
        /// Local date ("yyyy-MM-dd") of the last day Tick checked for waiting doors; empty until
        /// the first check in December.
        /// </summary>
        private string _reminded = string.Empty;

        public AdventFeature() { }
        public override string Id { get { return "Advent"; } }
        public override string Title { get { return "Advent calendar"; } }
        public override string Description { get { return "In December: a door a day with stickers, board pictures and name colours - new content every year."; } }

        /// <summary>
        /// Registers the reminder switch under the "Reminder" key, defaulting to on.
        /// </summary>
        protected override void BindSettings(ConfigFile cfg)
        {
            Remind = Bind(cfg, "Reminder", true, "A short note in December when a new door can be opened.");
        }

        // ----- data (embedded per year) ---------------------------------

        private static readonly Dictionary<int, List<Door>> _doors = new Dictionary<int, List<Door>>();
        /// <summary>
        /// Picture name to loaded texture, kept for the whole session; failed loads are stored as
        /// null so they are not retried each frame.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Built once on the first call to Years and never refreshed.
        /// </summary>
        private static List<int> _years;

        /// <summary>
        /// Scans the embedded resource names for "TogetherPlus.advent-&lt;year&gt;.txt". The prefix
        /// is 20 characters and ".txt" is 4, so "TogetherPlus.advent-2024.txt" (28 characters)
        /// yields Substring(20, 4) = "2024". The list is sorted ascending, so its last entry is the
        /// newest year.
        /// </summary>
        public static List<int> Years()
        {
            if (_years != null) return _years;
            _years = new List<int>();
            try
            {
                foreach (string n in typeof(Plugin).Assembly.GetManifestResourceNames())
                {
                    int year;
                    if (n.StartsWith("TogetherPlus.advent-") && n.EndsWith(".txt")
                        && int.TryParse(n.Substring(20, n.Length - 24), out year)) _years.Add(year);
                }
            }
            catch { }
            _years.Sort();
            return _years;
        }

        /// <summary>
        /// Picks the current calendar year if it has embedded content, otherwise the newest
        /// embedded year, otherwise 0; a 0 makes InSeason false and keeps the calendar closed.
        /// </summary>
        public static int Year
        {
            get
            {
                List<int> yrs = Years();
                int now = DateTime.Now.Year;
                if (yrs.Contains(now)) return now;
                return yrs.Count > 0 ? yrs[yrs.Count - 1] : 0;
            }
        }

        /// <summary>
        /// Parses one year's resource once and caches the result. Each usable line has at least
        /// seven tab-separated fields: day, type, payload, English title, German title, English
        /// text, German text. Lines starting with "#", blank lines and lines whose first field is
        /// not a number are skipped.
        /// </summary>
        public static List<Door> Doors(int year)
        {
            List<Door> cached;
            if (_doors.TryGetValue(year, out cached)) return cached;
            var list = new List<Door>();
            try
            {
                using (Stream st = typeof(Plugin).Assembly.GetManifestResourceStream("TogetherPlus.advent-" + year + ".txt"))
                {
                    if (st != null)
                    {
                        // Carriage returns are removed so files with Windows line endings split
                        // cleanly on "\n" without a trailing "\r" in the last field.
                        string text = new StreamReader(st, Encoding.UTF8).ReadToEnd().Replace("\r", string.Empty);
                        foreach (string raw in text.Split('\n'))
                        {
                            if (raw.StartsWith("#") || raw.Trim().Length == 0) continue;
                            string[] p = raw.Split('\t');
                            int day;
                            if (p.Length < 7 || !int.TryParse(p[0], out day)) continue;
                            list.Add(new Door
                            {
                                Day = day, Type = p[1], Payload = p[2],
                                TEn = p[3], TDe = p[4], XEn = p[5], XDe = p[6]
                            });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Advent " + year + ": " + e.Message);
            }
            // Duplicate days are kept; callers use FirstOrDefault, so the first entry for a day
            // after sorting wins.
            list.Sort(delegate (Door a, Door b) { return a.Day.CompareTo(b.Day); });
            // Stored even when empty (missing resource or read error), so a bad year is logged
            // only once.
            _doors[year] = list;
            return list;
        }

        /// <summary>
        /// Returns a cached texture for an embedded picture, or null for an empty name or a picture
        /// that is missing or cannot be decoded.
        /// </summary>
        public static Texture2D Tex(string pic)
        {
            if (string.IsNullOrEmpty(pic)) return null;
            Texture2D t;
            if (_tex.TryGetValue(pic, out t)) return t;
            byte[] bytes = Bytes(pic);
            if (bytes != null)
            {
                // The 2 by 2 size is only a starting size; LoadImage replaces it with the PNG's
                // own dimensions.
                t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(t, bytes)) { UnityEngine.Object.Destroy(t); t = null; }
                else t.hideFlags = HideFlags.HideAndDontSave;
            }
            _tex[pic] = t;
            return t;
        }

        /// <summary>
        /// Reads "TogetherPlus.advent.&lt;pic&gt;.png" from the assembly into memory; returns null
        /// if the resource is missing or reading fails.
        /// </summary>
        private static byte[] Bytes(string pic)
        {
            try
            {
                using (Stream st = typeof(Plugin).Assembly.GetManifestResourceStream("TogetherPlus.advent." + pic + ".png"))
                {
                    if (st == null) return null;
                    var ms = new MemoryStream();
                    st.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch { return null; }
        }

        // ----- opening --------------------------------------------------

        private static string FileName { get { return Plugin.SharedFile("togetherplus-advent.txt"); } }
        /// <summary>
        /// Set of "year|day" keys, loaded lazily from the shared file on first access to Opened.
        /// </summary>
        private static HashSet<string> _opened;

        /// <summary>
        /// Each non-blank, trimmed line of the file becomes one key; a missing or unreadable file
        /// leaves the set empty, so every door appears closed.
        /// </summary>
        private static HashSet<string> Opened
        {
            get
            {
                if (_opened != null) return _opened;
                _opened = new HashSet<string>();
                try
                {
                    if (File.Exists(FileName))
                        foreach (string l in File.ReadAllLines(FileName))
                            if (l.Trim().Length > 0) _opened.Add(l.Trim());
                }
                catch { }
                return _opened;
            }
        }

        public static bool IsOpen(int year, int day) { return Opened.Contains(year + "|" + day); }

        /// <summary>
        /// Counts days 1 to 24 only, so a door with a day outside that range never adds to the
        /// count.
        /// </summary>
        public static int OpenedCount(int year)
        {
            int c = 0;
            for (int d = 1; d <= 24; d++) if (IsOpen(year, d)) c++;
            return c;
        }

        // December, counted per local date.
        public bool InSeason { get { return Year > 0 && DateTime.Now.Month == 12; } }

        // A door opens on (or after) its own day: missed doors can be opened
        // later in the month. After Christmas Eve only missed doors remain.
        public bool CanOpen(int day)
        {
            // On 10 December doors 1 to 10 return true and 11 to 24 false; outside December every
            // day returns false.
            return DateTime.Now.Month == 12 && DateTime.Now.Day >= day;
        }

        /// <summary>
        /// Counts doors in the current year's data that can be opened but are not yet opened; days
        /// with no door entry are ignored.
        /// </summary>
        public int ReadyCount
        {
            get
            {
                if (!InSeason) return 0;
                int now = Year, n = 0;
                foreach (Door d in Doors(now))
                    if (CanOpen(d.Day) && !IsOpen(now, d.Day)) n++;
                return n;
            }
        }

        /// <summary>
        /// Records the door before granting it, so the file is only rewritten the first time;
        /// granting and the achievement check run on every call.
        /// </summary>
        private void OpenDoor(Door d)
        {
            int year = Year;
            if (!IsOpen(year, d.Day))
            {
                Opened.Add(year + "|" + d.Day);
                // The whole set is rewritten in sorted order; a write failure is ignored, leaving
                // the door open only for this session.
                try { File.WriteAllLines(FileName, Opened.OrderBy(x => x).ToArray()); } catch { }
            }
            Grant(d);
            AchievementsFeature.CheckSoon();
        }

        // copies a door's sticker or board picture into its folder if missing
        private static void Grant(Door d)
        {
            try
            {
                if (d.Type == "sticker")
                {
                    string target = Path.Combine(StickerFeature.Folder, StickerFeature.Clean(d.Target) + ".png");
                    if (!File.Exists(target))
                    {
                        byte[] b = Bytes(d.Pic);
                        if (b != null) File.WriteAllBytes(target, b);
                    }
                    StickerFeature sf = Plugin.Get<StickerFeature>();
                    if (sf != null) sf.Scan(true);
                }
                else if (d.Type == "board")
                {
                    string target = Path.Combine(BoardImage.Dir, d.Target + ".png");
                    if (!File.Exists(target))
                    {
                        byte[] b = Bytes(d.Pic);
                        if (b != null) File.WriteAllBytes(target, b);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Advent door: " + e.Message);
            }
        }

        /// <summary>
        /// Expects a payload of two comma-separated colours; with fewer, or without the Status
        /// feature, nothing changes and false is returned. Otherwise it turns Status and its
        /// gradient on, turns rainbow off and sets both ends.
        /// </summary>
        private static bool UseGradient(Door d)
        {
            StatusFeature st = Plugin.Get<StatusFeature>();
            string[] p = d.Payload.Split(',');
            if (st == null || p.Length < 2) return false;
            st.Enabled.Value = true;
            st.UseGradient.Value = true;
            st.GradientRainbow.Value = false;
            st.GradientStart.Value = p[0].Trim();
            st.GradientEnd.Value = p[1].Trim();
            return true;
        }

        /// <summary>
        /// Prefixes "#" when missing before parsing and falls back to white when the text is not a
        /// valid HTML colour.
        /// </summary>
        private static Color Hex(string h)
        {
            Color c;
            string s = (h ?? string.Empty).Trim();
            return ColorUtility.TryParseHtmlString(s.StartsWith("#") ? s : "#" + s, out c) ? c : Color.white;
        }

        // ----- gentle December note -------------------------------------

        public override void Tick()
        {
            if (!Remind.Value) return;
            // Holds the notice back for the first 25 seconds after start-up.
            if (Time.realtimeSinceStartup < 25f) return;
            if (DateTime.Now.Month != 12) return;
            string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (_reminded == today) return;
            // Marked before counting, so a day with nothing waiting is not checked again until the
            // date changes.
            _reminded = today;
            int waiting = ReadyCount;
            if (waiting <= 0) return;
            // The notice id includes the date, giving one id per day; "Open" shows the calendar
            // window and "Later" only closes the notice.
            Notices.Show("advent-" + today, L.T("Advent calendar"),
                L.German
                    ? (waiting == 1 ? "Ein Türchen wartet auf dich." : waiting + " Türchen warten auf dich.")
                    : (waiting == 1 ? "A door is waiting for you." : waiting + " doors are waiting for you."),
                14f,
                new Notices.Button(L.T("Open"), delegate { Show = true; }, true, false),
                new Notices.Button(L.T("Later"), delegate { }, false, false));
        }

        // ----- UI -------------------------------------------------------

        public static bool Show;

        /// <summary>
        /// Refuses to open the window, with a short message, when the feature is off or it is not
        /// December with content available.
        /// </summary>
        public static void Toggle()
        {
            AdventFeature f = Plugin.Get<AdventFeature>();
            if (f == null || !f.Enabled.Value)
            {
                Game.Say("Turn \"Advent calendar\" on in the Features tab first.", 3.2f);
                return;
            }
            if (!f.InSeason)
            {
                Game.Say(L.German ? "Der Adventskalender öffnet am 1. Dezember." : "The Advent calendar opens on December 1st.", 3.2f);
                return;
            }
            Show = !Show;
        }

        public override void OnDisabled() { Show = false; }
        /// <summary>
        /// Day of the door whose details are shown below the grid; 0 means none.
        /// </summary>
        private int _sel;
        /// <summary>
        /// Day of a locked door that was just clicked; while it is above 0 the panel shows the
        /// "opens on" note instead of door details.
        /// </summary>
        private int _hint;
        /// <summary>
        /// Unscaled time until which the clicked locked door keeps shaking.
        /// </summary>
        private float _shake;
        private int _shakeDay;

        public override void DrawHUD()
        {
            // Hidden while a screenshot is being taken; closes itself once December or the content
            // ends.
            if (!Show || ScreenshotFeature.Active) return;
            if (!InSeason) { Show = false; return; }
            int year = Year;
            var doors = Doors(year);
            float w = Mathf.Min(760f, Screen.width - 40f);
            float h = Mathf.Min(640f, Screen.height - 60f);
            var box = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GameSkin.Box(new Rect(0, 0, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.35f));
            GameSkin.Box(box, GameSkin.Cream, 16, 3);
            UiBlock.Hover = true;
            Event e = Event.current;

            GUI.Label(new Rect(box.x + 22f, box.y + 14f, w - 120f, 30f), L.T("Advent calendar") + " " + year,
                GameSkin.Text(20, GameSkin.Line, true));
            GUI.Label(new Rect(box.x + 22f, box.y + 42f, w - 44f, 20f),
                (L.German ? "Geöffnet: " : "Opened: ") + OpenedCount(year) + " / 24",
                GameSkin.Text(12, GameSkin.Dim));
            if (GameSkin.Button(new Rect(box.xMax - 22f - 36f, box.y + 14f, 36f, 30f), "x", GameSkin.Card, GameSkin.SalmonHi, GameSkin.Line, 15, true))
            { Show = false; return; }

            // 6 x 4 of doors
            float gx = box.x + 22f, gy = box.y + 70f, gw = w - 44f;
            // Six columns with five 8-pixel gaps set the door width; the height is also capped so
            // four rows fit above the 132-pixel panel. For a 760 by 640 box: gw = 716, dw = (716 -
            // 40) / 6 ≈ 112.7, and (640 - 70 - 132 - 20 - 24) / 4 = 98.5, so dh = 98.5.
            float dw = (gw - 5f * 8f) / 6f, dh = Mathf.Min(dw, (h - 70f - 132f - 20f - 3f * 8f) / 4f);
            float left = gx + (gw - (dw * 6f + 8f * 5f)) / 2f;
            // -1 outside December, so no tile gets the today highlight.
            int today = DateTime.Now.Month == 12 ? DateTime.Now.Day : -1;
            for (int i = 0; i < 24; i++)
            {
                int day = i + 1;
                Door d = doors.FirstOrDefault(x => x.Day == day);
                // Sideways offset of up to 3 pixels that oscillates fast for 0.35 seconds after a
                // locked door is clicked.
                float a = (day == _shakeDay && Time.unscaledTime < _shake) ? Mathf.Sin(Time.unscaledTime * 60f) * 3f : 0f;
                var r = new Rect(left + (i % 6) * (dw + 8f) + a, gy + (i / 6) * (dh + 8f), dw, dh);
                bool opened = IsOpen(year, day);
                bool avail = d != null && CanOpen(day);
                bool hover = r.Contains(e.mousePosition);
                bool sel = _sel == day;
                Color col = opened ? GameSkin.Card : (avail ? GameSkin.Green : new Color(0.80f, 0.70f, 0.66f));
                if (hover && !opened && avail) col = GameSkin.GreenHi;
                GameSkin.Box(r, col, 10, sel ? 3 : 2);
                if (day == today && !opened)
                    GameSkin.Box(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(1f, 1f, 1f, 0.18f), 8, 0);

                // Opened doors show their picture, a colour strip for gradients, or an "i" when
                // there is no picture, with the day number below.
                if (opened && d != null)
                {
                    Texture2D icon = Tex(d.Pic);
                    if (icon != null)
                        GUI.DrawTexture(new Rect(r.x + r.width * 0.18f, r.y + r.height * 0.12f, r.width * 0.64f, r.height * 0.64f), icon, ScaleMode.ScaleToFit, true);
                    else if (d.Type == "gradient")
                    {
                        string[] p = d.Payload.Split(',');
                        Color a1 = Hex(p[0]), b1 = Hex(p.Length > 1 ? p[1] : p[0]);
                        var sw = new Rect(r.x + 10, r.y + r.height * 0.3f, r.width - 20, r.height * 0.28f);
                        // Twelve strips blended with k / 11 so the first is exactly the start
                        // colour and the last exactly the end; each is 1 pixel wider so neighbours
                        // overlap.
                        for (int k = 0; k < 12; k++)
                            GameSkin.Box(new Rect(sw.x + sw.width * k / 12f, sw.y, sw.width / 12f + 1f, sw.height), Color.Lerp(a1, b1, k / 11f), 0, 0, 0);
                    }
                    else
                        GUI.Label(new Rect(r.x + r.width * 0.18f, r.y + r.height * 0.12f, r.width * 0.64f, r.height * 0.64f), "i", GameSkin.Text(Mathf.RoundToInt(dh * 0.35f), GameSkin.Dim, true, TextAnchor.MiddleCenter));
                    GUI.Label(new Rect(r.x, r.yMax - 22f, r.width, 18f), day.ToString(), GameSkin.Text(12, GameSkin.Dim, true, TextAnchor.MiddleCenter));
                }
                else
                    GUI.Label(r, day.ToString(), GameSkin.Text(Mathf.RoundToInt(Mathf.Clamp(dh * 0.38f, 14f, 34f)), avail ? Color.white : GameSkin.Line, true, TextAnchor.MiddleCenter));

                // The click is consumed even on a day without a door, so it does not reach the
                // game underneath.
                if (hover && e.type == EventType.MouseDown && e.button == 0)
                {
                    e.Use();
                    if (d == null) continue;
                    // Clicking an opened door selects it again without rewriting the file.
                    if (opened) { _sel = day; _hint = 0; continue; }
                    if (avail) { OpenDoor(d); _sel = day; _hint = 0; continue; }
                    // A click on a door whose day has not come starts the shake and switches the
                    // panel to the waiting note.
                    _shakeDay = day;
                    _shake = Time.unscaledTime + 0.35f;
                    _hint = day;
                }
            }

            // detail of the last selected opened door / blurb
            var panel = new Rect(box.x + 22f, box.yMax - 132f - 18f, w - 44f, 132f);
            GameSkin.Box(panel, GameSkin.Field, 12, 2);
            GUIStyle ps = GameSkin.Text(13, GameSkin.Line, false, TextAnchor.UpperLeft, true);
            // Only a locked-door click sets _hint, and opening or selecting a door clears it.
            if (_hint > 0)
            {
                // note about a door whose day has not come yet
                int need = _hint;
                GUI.Label(new Rect(panel.x + 14f, panel.y + 12f, panel.width - 28f, panel.height - 24f),
                    L.German
                        ? "Türchen " + need + " öffnet am " + need + ". Dezember. Geduld!"
                        : "Door " + need + " opens on December " + need + ". Patience!", ps);
                return;
            }
            Door shown = doors.FirstOrDefault(x => x.Day == _sel);
            // Nothing selected, or a selection from another state: the panel shows the general
            // description instead.
            if (shown == null || !IsOpen(year, shown.Day))
            {
                GUI.Label(new Rect(panel.x + 14f, panel.y + 12f, panel.width - 28f, panel.height - 24f),
                    L.German
                        ? "Jeden Tag bis Heiligabend ein Türchen: Sticker für den Chat, Bilder für die Tafel, Namensfarben und Tipps. Verpasste Türchen kannst du den ganzen Dezember nachholen."
                        : "A door every day until Christmas Eve: stickers for the chat, pictures for the board, name colours and tips. Missed doors can be opened all through December.", ps);
                return;
            }

            float tx = panel.x + 14f;
            Texture2D big = Tex(shown.Pic);
            // With a picture, the title and text move right to leave room for the 96-pixel
            // preview.
            if (big != null)
            {
                GUI.DrawTexture(new Rect(panel.x + 12f, panel.y + 12f, 96f, 96f), big, ScaleMode.ScaleToFit, true);
                tx = panel.x + 122f;
            }
            GUI.Label(new Rect(tx, panel.y + 10f, panel.xMax - tx - 14f, 24f), shown.Day + ".  " + shown.Title,
                GameSkin.Text(16, GameSkin.Line, true));
            GUI.Label(new Rect(tx, panel.y + 36f, panel.xMax - tx - 14f, 56f), shown.Text, ps);
            float by = panel.yMax - 40f;
            if (shown.Type == "gradient")
            {
                if (GameSkin.Button(new Rect(tx, by, 220f, 30f), L.T("Use this name colour"), GameSkin.Green, GameSkin.GreenHi, GameSkin.Line, 13, true))
                    Game.Say(UseGradient(shown) ? (L.German ? "Namensfarbe übernommen." : "Name colour set.") : "Turn \"Status\" on in the Features tab first.", 3.2f);
            }
            else if (shown.Type == "sticker")
            {
                if (GameSkin.Button(new Rect(tx, by, 200f, 30f), L.T("Open sticker folder"), GameSkin.Card, GameSkin.Field, GameSkin.Line, 13, true))
                {
                    // Granted again before opening the folder, so a deleted file is restored from
                    // the embedded picture.
                    Grant(shown);
                    StickerFeature.OpenFolder();
                }
            }
            else if (shown.Type == "board")
            {
                if (GameSkin.Button(new Rect(tx, by, 200f, 30f), L.T("Open picture folder"), GameSkin.Card, GameSkin.Field, GameSkin.Line, 13, true))
                {
                    Grant(shown);
                    BoardImage.OpenFolder();
                }
            }
        }

        /// <summary>
        /// One parsed line of a year's resource; TEn/TDe are the English and German titles and
        /// XEn/XDe the matching texts.
        /// </summary>
        public sealed class Door
        {
            public int Day;
            public string Type;     // sticker / board / gradient / tip
            public string Payload;  // "picture|target name" for sticker or board, or "#hex,#hex"
            public string TEn, TDe, XEn, XDe;
            public string Title { get { return L.German ? TDe : TEn; } }
            public string Text { get { return L.German ? XDe : XEn; } }
            /// <summary>
            /// Only sticker and board doors have a picture; it is the part of the payload before
            /// "|".
            /// </summary>
            public string Pic { get { return Type == "sticker" || Type == "board" ? Payload.Split('|')[0] : null; } }
            /// <summary>
            /// The part after "|", or the whole payload when there is no "|".
            /// </summary>
            public string Target { get { string[] p = Payload.Split('|'); return p.Length > 1 ? p[1] : p[0]; } }
        }
    }
}
