/*
 * Focus-mode time is collected as fractional seconds in the _acc buffer and moved as whole seconds
 * into a per-date dictionary, which is saved as "date seconds" lines. Tick drives everything, once
 * per frame. It loads the file lazily and measures time capped at 5 s a step. It detects focus
 * through the local player's focus controller. It flushes and saves on leaving focus, at 30
 * buffered seconds and once a minute, and broadcasts today's and this week's totals. OnRemote
 * fills the static Lobby table that Ranking merges with the local player. Today, Week, Total and
 * Streak all add the still-unflushed buffer.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Configuration;

namespace TogetherPlus
{
    // Counts how long the local player spends in focus mode ("study time"): today, this week, total,
    // and a streak of the days with real time put in. Today's time is shared to the lobby so the other
    // players see a ranking (/study).
    internal sealed class StudyFeature : Feature
    {
        public ConfigEntry<bool> ShareWithLobby, ShowWhileFocused;
        public ConfigEntry<int> DailyGoal;

        public override string Id => "Study";
        public override string Title => "Study time";
        public override string Description => "Counts the time you spend in focus mode: today, this week, streak and a ranking of the lobby (/study).";

        // date (yyyy-MM-dd) -> seconds spent focused
        private readonly Dictionary<string, int> _days = new Dictionary<string, int>();
        private static string File_ => Plugin.SharedFile("togetherplus-studytime");

        protected override void BindSettings(ConfigFile cfg)
        {
            ShareWithLobby   = Bind(cfg, "ShareWithLobby", true, "Players with the mod see your study time of today in their ranking.");
            ShowWhileFocused = Bind(cfg, "ShowWhileFocused", true, "Small timer at the top while you are in focus mode.");
            // Bound with cfg.Bind directly so that an acceptable range of 0 to 960 minutes (16 h)
            // applies; 0 turns off the percentage in DrawHUD.
            DailyGoal = cfg.Bind(Plugin.Sec(Title), "DailyGoalMinutes", 120,
                new ConfigDescription("Your goal per day in minutes (0 = no goal).", new AcceptableValueRange<int>(0, 960)));
        }

        /// <summary>
        /// The invariant culture keeps keys identical whatever the system locale, so dates written
        /// by Save match on the next Load; the day itself is the local date.
        /// </summary>
        private static string Key(System.DateTime d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Runs once per instance because _loaded is set before reading, so a failed read is only
        /// logged and the days stay empty. Lines that are not exactly two space-separated fields
        /// with an integer are skipped, and a repeated date keeps its last value.
        /// </summary>
        private void Load()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!System.IO.File.Exists(File_)) return;
                foreach (string line in System.IO.File.ReadAllLines(File_))
                {
                    string[] f = line.Split(' ');
                    if (f.Length == 2 && int.TryParse(f[1], out int sec)) _days[f[0]] = sec;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Study time: " + e.Message); }
        }

        /// <summary>
        /// Writes only after Flush marked new data; the flag is cleared first, so a failed write is
        /// logged and not retried until the next flush. Sorting yyyy-MM-dd keys as text gives
        /// chronological order.
        /// </summary>
        private void Save()
        {
            if (!_dirty) return;
            _dirty = false;
            try
            {
                System.IO.File.WriteAllLines(File_, _days.OrderBy(k => k.Key).Select(k => k.Key + " " + k.Value).ToArray());
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Study time: " + e.Message); }
        }

        private bool _loaded, _dirty;
        private bool _focus;
        private float _sessionStart;

        /// <summary>
        /// Stored seconds only, 0 for a day never recorded; every public total goes through here or
        /// Load, so the file is read before any value is used.
        /// </summary>
        public int Day(System.DateTime d) { Load(); return _days.TryGetValue(Key(d), out int s) ? s : 0; }
        /// <summary>
        /// Adds the unflushed buffer (usually under 30 s) so the displayed time does not lag
        /// behind.
        /// </summary>
        public int Today => Day(System.DateTime.Now) + Mathf.FloorToInt(_acc);

        public int Week
        {
            get
            {
                System.DateTime today = System.DateTime.Now.Date;
                // DayOfWeek counts Sunday as 0; shifting by 6 mod 7 makes Monday 0 and Sunday 6.
                // On a Wednesday (3) this gives 2, so the loop sums Wednesday, Tuesday and Monday.
                int dow = ((int)today.DayOfWeek + 6) % 7;          // Monday = 0
                int total = 0;
                for (int i = 0; i <= dow; i++) total += Day(today.AddDays(-i));
                return total + Mathf.FloorToInt(_acc);
            }
        }

        /// <summary>
        /// Load is called directly here because this getter reads _days without going through Day.
        /// </summary>
        public int Total { get { Load(); return _days.Values.Sum() + Mathf.FloorToInt(_acc); } }

        public int Streak
        {
            get
            {
                // days in a row with at least a minute of focus
                System.DateTime d = System.DateTime.Now.Date;
                // A fixed 60-second threshold, independent of DailyGoal.
                int goal = 60;
                int streak = 0;
                // A day still below a minute does not break the streak; counting starts at
                // yesterday. Example: today 40 s, yesterday 300 s, the day before 0 gives a streak
                // of 1.
                if (Today < goal) d = d.AddDays(-1);              // a day that is not over yet
                while (Day(d) + (d == System.DateTime.Now.Date ? Mathf.FloorToInt(_acc) : 0) >= goal)
                {
                    streak++;
                    d = d.AddDays(-1);
                }
                return streak;
            }
        }

        public bool Focused => _focus;
        /// <summary>
        /// Measured from the moment Tick saw focus begin, in unscaled time; 0 outside focus.
        /// </summary>
        public float SessionSeconds => _focus ? Time.unscaledTime - _sessionStart : 0;

        // 2h 14m, 37m
        public static string Fmt(int sec)
        {
            // Seconds are dropped, not rounded. 8040 s gives h=2, m=14 and "2h 14m"; 2220 s gives
            // "37m", padded to two digits only when hours are shown.
            int h = sec / 3600, m = (sec % 3600) / 60;
            return h > 0 ? h + "h " + m.ToString("00") + "m" : m + "m";
        }

        // --- accumulate while the local player is in focus mode -----------------------------------------

        private static bool MeFocused()
        {
            try
            {
                foreach (PlayerInfo p in Game.Players())
                {
                    // Returns on the first self entry that has a controller; an exception while
                    // looking counts as not focused.
                    if (!p.IsSelf || p.Controller == null) continue;
                    PlayerFocusController f = p.Controller.GetComponent<PlayerFocusController>();
                    return f != null && f.IsFocus;
                }
            }
            catch { }
            return false;
        }

        public override void OnDisabled()
        {
            // Flush first so the buffered seconds reach the file; clearing _focus makes the next
            // Tick start a new session.
            Flush();
            Save();
            _focus = false;
        }

        /// <summary>
        /// Moves only whole seconds and keeps the fraction in _acc. They are credited to the date
        /// at flush time, so seconds buffered across midnight count for the new day.
        /// </summary>
        private void Flush()
        {
            int whole = Mathf.FloorToInt(_acc);
            if (whole <= 0) return;
            _acc -= whole;
            string k = Key(System.DateTime.Now);
            _days.TryGetValue(k, out int cur);
            _days[k] = cur + whole;
            _dirty = true;
        }

        /// <summary>
        /// -1 marks that no frame has been seen; _nextSave and _nextShare start at 0, so the first
        /// Tick already saves (if dirty) and shares.
        /// </summary>
        private float _lastTick = -1, _acc, _nextSave, _nextShare;

        public override void Tick()
        {
            Load();
            float now = Time.unscaledTime;
            if (_lastTick < 0) _lastTick = now;
            // Example: a 12-second hitch adds only 5 s.
            float dt = Mathf.Min(now - _lastTick, 5f);          // a long pause/load does not count
            _lastTick = now;

            bool focus = MeFocused();
            // Only the transition into focus restarts the session clock.
            if (focus && !_focus) _sessionStart = now;
            if (!focus && _focus)
            {
                // Leaving focus writes the finished session to disk at once.
                Flush();
                Save();
            }
            _focus = focus;

            if (focus) _acc += dt;
            if (_acc >= 30f) Flush();                            // do not lose much on a crash
            if (now > _nextSave) { _nextSave = now + 60f; Flush(); Save(); }

            // Sent once a minute, and only when someone else is present; OnRemote on the other
            // side reads field 1 as today's seconds.
            if (ShareWithLobby.Value && now > _nextShare && Game.Players().Count > 1)
            {
                _nextShare = now + 60f;
                GtNet.Send("Q|" + Today + "|" + Week);
            }

            // the ranking shows only who is actually here (peers leave without saying goodbye sometimes)
            foreach (string dead in LobbySeen.Where(kv => now - kv.Value > 200f).Select(kv => kv.Key).ToList())
            {
                // The stale keys were copied with ToList first, since removing from LobbySeen
                // while enumerating it would throw; the matching Lobby row goes too.
                LobbySeen.Remove(dead);
                Lobby.Remove(dead);
            }
        }

        public void OnRemote(string sender, string[] p)
        {
            // Messages without a sender, with fewer than two fields or with a non-integer today
            // are ignored.
            if (string.IsNullOrEmpty(sender) || p.Length < 2) return;
            if (!int.TryParse(p[1], out int today)) return;
            string name = sender;
            // Falls back to the raw steam id when the sender is not in the player list.
            foreach (PlayerInfo pi in Game.Players()) if (pi.SteamId == sender) name = Game.Strip(pi.Name);
            // Clamped to 0..86400, one day's seconds.
            Lobby[sender] = new KeyValuePair<string, int>(name, Mathf.Clamp(today, 0, 86400));
            LobbySeen[sender] = Time.unscaledTime;
        }

        // steam id -> (name, study seconds today); the local player is added by the caller.
        public static readonly Dictionary<string, KeyValuePair<string, int>> Lobby = new Dictionary<string, KeyValuePair<string, int>>();
        /// <summary>
        /// Steam id -&gt; unscaled time of the last report; Tick drops senders silent for over 200
        /// s.
        /// </summary>
        private static readonly Dictionary<string, float> LobbySeen = new Dictionary<string, float>();

        // The ranking of the whole lobby, most first.
        public List<KeyValuePair<string, int>> Ranking()
        {
            List<KeyValuePair<string, int>> all = new List<KeyValuePair<string, int>>();
            // The local row uses the live Today, and the loop skips any Lobby entry under the own
            // steam id, so the local player is never listed twice.
            all.Add(new KeyValuePair<string, int>(Game.SelfName() + (L.German ? " (du)" : " (you)"), Today));
            foreach (KeyValuePair<string, KeyValuePair<string, int>> kv in Lobby)
                if (kv.Key != GtNet.SelfSteamId()) all.Add(kv.Value);
            // OrderByDescending is stable, so on a tie the local player stays first.
            return all.OrderByDescending(x => x.Value).ToList();
        }

        public override void DrawHUD()
        {
            if (!ShowWhileFocused.Value || !_focus || ScreenshotFeature.Active) return;
            string txt = (L.German ? "Lernzeit  " : "Study time  ") + Fmt((int)SessionSeconds) + (L.German ? "  ·  heute " : "  ·  today ") + Fmt(Today);
            int goal = DailyGoal.Value;
            // Capped at 100. Example: goal 120 min = 7200 s, today 5400 s gives 75%.
            if (goal > 0) txt += "  ·  " + Mathf.Min(100, Mathf.RoundToInt(Today * 100f / (goal * 60))) + "%";

            GUIStyle st = GameSkin.Text(Hud.F(13), GameSkin.Line, true, TextAnchor.MiddleCenter);
            float w = st.CalcSize(new GUIContent(txt)).x + 26;
            float h = 26 * Hud.S;
            // stacked right under the mode pill, so two active toggles never overlap
            Rect box = new Rect((Screen.width - w) / 2, Hud.TakeTop(h), w, h);
            GameSkin.Box(box, new Color(0.86f, 0.92f, 0.98f, 0.95f), 10, 2, 0);
            GUI.Label(box, txt, st);
        }

        public static void RegisterCommands()
        {
            Commands.Add(new Command
            {
                Name = "study",
                Aliases = new[] { "lernzeit" },
                Usage = "/study",
                Description = "Your study time: today, this week, streak and the lobby ranking.",
                Run = _ =>
                {
                    StudyFeature sf = Plugin.Get<StudyFeature>();
                    // Nothing is reported while the feature is off, even though stored data may
                    // exist.
                    if (sf == null || !sf.Enabled.Value) { Game.Say("Turn \"Study time\" on in the Features tab first.", 3.2f); return; }
                    Game.Notify("<color=#8ab4f8>[TP]</color> <b>" + (L.German ? "Lernzeit" : "Study time") + "</b> - " + (L.German ? "heute " : "today ") + "<b>" + Fmt(sf.Today) + "</b>");
                    Game.Notify("   " + (L.German ? "Diese Woche " : "This week ") + Fmt(sf.Week) + " - " + (L.German ? "Gesamt " : "Total ") + Fmt(sf.Total));
                    Game.Notify("   " + (L.German ? "Serie " : "Streak ") + sf.Streak + (L.German ? (sf.Streak == 1 ? " Tag" : " Tage") : (sf.Streak == 1 ? " day" : " days")));
                    int rank = 1;
                    List<KeyValuePair<string, int>> rows = sf.Ranking();
                    // The ranking is printed only when another player has reported, and only its
                    // top five.
                    if (rows.Count > 1)
                        foreach (KeyValuePair<string, int> x in rows.Take(5)) Game.Notify("   " + (rank++) + ". " + x.Key + "  " + Fmt(x.Value));
                },
            });
        }
    }
}
