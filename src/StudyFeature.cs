/*
 * Counts focused seconds and stores them as a total per calendar day. Each Tick adds unscaled
 * frame time to a float buffer while the local player is focused. Whole seconds from that buffer
 * are moved into a dictionary of date keys, which is read once from a shared file and rewritten
 * only when it has changed. Today, Week, Total and Streak combine the stored days with the whole
 * seconds still buffered. Tick also checks for new milestones, sends the lobby this player's
 * seconds for today and this week, and drops lobby entries not refreshed for 200 seconds; OnRemote
 * fills the table that Ranking merges with the player's own row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PurrNet;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TogetherPlus
{
    // Lernzeit - wie lange jemand im eigenen Fokus-Modus ist, Tag für Tag gespeichert.
    internal sealed class StudyFeature : Feature
    {
        public override string Id       { get { return "Study"; } }
        public override string Title    { get { return "Study time"; } }
        public override string Description
        {
            get { return "Counts the time you spend in focus mode: today, this week, streak and a ranking of the lobby (/study)."; }
        }

        public ConfigEntry<bool> ShareWithLobby;
        public ConfigEntry<bool> ShowWhileFocused;
        public ConfigEntry<int>  DailyGoal;

        protected override void BindSettings(ConfigFile cfg)
        {
            ShareWithLobby  = Bind(cfg, "ShareWithLobby",  true,  "Players with the mod see your study time of today in their ranking.");
            ShowWhileFocused = Bind(cfg, "ShowWhileFocused", true, "Small timer at the top while you are in focus mode.");
            DailyGoal        = cfg.Bind(Plugin.Sec(Title), "DailyGoalMinutes", 120, new ConfigDescription(
                "Your goal per day in minutes (0 = no goal).", new AcceptableValueRange<int>(0, 960)));
        }

        //   Gemeinsamer Ordner / togetherplus-studytime
        //   Zeilen "YYYY-MM-DD Sekunden".
        private static string File_ { get { return Plugin.SharedFile("togetherplus-studytime"); } }

        /// <summary>
        /// Maps "yyyy-MM-dd" keys to seconds. _loaded makes Load run only once, and _dirty lets
        /// Save skip writing when nothing changed.
        /// </summary>
        private readonly Dictionary<string, int> _days = new Dictionary<string, int>();
        private bool _loaded, _dirty;

        // Zählung über die ungeskalierte Spielzeit.
        private float _lastTick = -1f, _acc;
        private bool _focus;
        private float _sessionStart;
        private float _nextSave, _nextShare, _nextNews;
        private string _goalDay = string.Empty;

        private static string Key(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Runs until the file has been read (or found missing); a failed read is tried again. A
        /// line is skipped unless it splits into exactly two parts with an integer second, and a
        /// date that appears twice keeps the later line's value.
        /// </summary>
        private void Load()
        {
            if (_loaded) return;
            try
            {
                if (!System.IO.File.Exists(File_)) { _loaded = true; return; }
                string[] lines = System.IO.File.ReadAllLines(File_);
                _loaded = true;
                foreach (string raw in lines)
                {
                    string[] p = raw.Split(' ');
                    int s;
                    if (p.Length == 2 && int.TryParse(p[1], out s)) _days[p[0]] = s;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Study time: " + ex.Message); }
        }

        private void Save()
        {
            // _dirty is cleared before the write, so a failed write is only logged; it is not
            // retried until another Flush marks the data dirty. Nothing is written before the file
            // has been read.
            if (!_dirty || !_loaded) return;
            _dirty = false;
            try
            {
                // Sorting the yyyy-MM-dd keys as text puts the lines in date order.
                System.IO.File.WriteAllLines(File_, _days.OrderBy(k => k.Key).Select(k => k.Key + " " + k.Value).ToArray());
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Study time: " + ex.Message); }
        }

        /// <summary>
        /// A day with no entry counts as 0 seconds.
        /// </summary>
        public int Day(DateTime d) { Load(); int s; return _days.TryGetValue(Key(d), out s) ? s : 0; }

        /// <summary>
        /// Adding the buffered whole seconds keeps the figure current between flushes.
        /// </summary>
        public int Today { get { return Day(DateTime.Now) + Mathf.FloorToInt(_acc); } }

        // Woche beginnt montags.
        public int Week
        {
            get
            {
                DateTime d = DateTime.Now.Date;
                // DayOfWeek is 0 on Sunday, so on a Sunday (0+6)%7 = 6 and seven days back to
                // Monday are summed; on a Monday (1+6)%7 = 0 and only today is summed.
                int off = ((int)d.DayOfWeek + 6) % 7;
                int sum = 0;
                for (int i = 0; i <= off; i++) sum += Day(d.AddDays(-i));
                return sum + Mathf.FloorToInt(_acc);
            }
        }

        public int Total { get { Load(); return _days.Values.Sum() + Mathf.FloorToInt(_acc); } }

        // Aufeinanderfolgend bis heute oder gestern - wer heute noch nicht gelernt hat,
        // verliert die Serie nicht sofort.
        public int Streak
        {
            get
            {
                DateTime d = DateTime.Now.Date;
                int n = 0;
                // A day counts toward the streak with at least 60 seconds, and only today gets
                // _acc added. Example: today 30 s, yesterday 100 s, the day before 0 s gives a
                // start at yesterday and a streak of 1.
                if (Today < 60) d = d.AddDays(-1);
                while (Day(d) + (d == DateTime.Now.Date ? Mathf.FloorToInt(_acc) : 0) >= 60) { n++; d = d.AddDays(-1); }
                return n;
            }
        }

        public bool Focused { get { return _focus; } }
        /// <summary>
        /// Measured from _sessionStart, which Tick sets on the tick where focus begins.
        /// </summary>
        public float SessionSeconds { get { return _focus ? Time.unscaledTime - _sessionStart : 0f; } }

        // Neu erreichte Ziele und Meilensteine gehen in die Aktivität.
        private void News()
        {
            // The first call only records baselines, so milestones already reached are not
            // announced at start. Later calls announce the goal once per date, a streak when it
            // rises onto a StreakSteps value, and every HourSteps value crossed since the last
            // call.
            string today = Key(DateTime.Now);
            int goal = DailyGoal.Value;
            int streak = Streak;
            int hours = Total / 3600;
            // The goal is in minutes and Today is in seconds, so the goal is multiplied by 60.
            bool goalNow = goal > 0 && Today >= goal * 60;
            if (!_newsInit)
            {
                _newsInit = true;
                _lastStreak = streak; _lastHours = hours;
                if (goalNow) _goalDay = today;
                return;
            }
            if (goalNow && _goalDay != today)
            {
                _goalDay = today;
                FriendActivity.Announce("goal", goal.ToString());
            }
            if (streak > _lastStreak && StreakSteps.Contains(streak)) FriendActivity.Announce("streak", streak.ToString());
            _lastStreak = streak;
            foreach (int step in HourSteps) if (_lastHours < step && hours >= step) FriendActivity.Announce("hours", step.ToString());
            _lastHours = hours;
        }
        private static readonly int[] StreakSteps = { 3, 5, 7, 14, 21, 30, 50, 75, 100, 150, 200, 365 };
        private static readonly int[] HourSteps   = { 5, 10, 25, 50, 75, 100, 150, 200, 300, 500, 750, 1000 };
        private bool _newsInit;
        private int _lastStreak, _lastHours;

        public static string Fmt(int sec)
        {
            // Example: 3725 gives h = 1 and m = 2, so "1h 02m"; 59 gives "0m".
            int h = sec / 3600, m = (sec % 3600) / 60;
            return h > 0 ? h + "h " + m.ToString("00") + "m" : m + "m";
        }

        private static bool MeFocused()
        {
            try
            {
                // Uses the first player marked as self that has a controller. An exception, or no
                // such player, counts as not focused.
                foreach (PlayerInfo p in Game.Players())
                {
                    if (!p.IsSelf || p.Controller == null) continue;
                    PlayerFocusController f = p.Controller.GetComponent<PlayerFocusController>();
                    return f != null && f.IsFocus;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Flushing before saving writes the whole buffered seconds; less than one second stays in
        /// _acc.
        /// </summary>
        public override void OnDisabled() { Flush(); Save(); _focus = false; }

        private void Flush()
        {
            // Only whole seconds move, and they go to the date at the moment of the flush.
            int whole = Mathf.FloorToInt(_acc);
            if (whole <= 0) return;
            _acc -= whole;
            string k = Key(DateTime.Now);
            int cur; _days.TryGetValue(k, out cur);
            _days[k] = cur + whole;
            _dirty = true;
        }

        public override void Tick()
        {
            Load();
            float now = Time.unscaledTime;
            // On the first tick dt becomes 0.
            if (_lastTick < 0f) _lastTick = now;
            // Nach einem Laden oder nach dem Lobby-Wechsel ward man Hunderte Sekunden 'weg'.
            float dt = Mathf.Min(now - _lastTick, 5f);
            _lastTick = now;

            bool f = MeFocused();
            if (f && !_focus) _sessionStart = now;
            // When focus ends, the session is flushed and saved right away instead of waiting for
            // the 60-second save.
            if (!f && _focus) { Flush(); Save(); }
            _focus = f;

            if (f) _acc += dt;
            // Flushing every 30 buffered seconds keeps _acc small, but the file is written only by
            // the saves below.
            if (_acc >= 30f) Flush();
            // _nextSave starts at 0, so the first tick already flushes and saves.
            if (now > _nextSave) { _nextSave = now + 60f; Flush(); Save(); }
            if (now > _nextNews) { _nextNews = now + 10f; News(); }

            // Sent only when another player is present; the message carries today's and this
            // week's seconds.
            if (ShareWithLobby.Value && now > _nextShare && Game.Players().Count > 1)
            {
                _nextShare = now + 60f;
                GtNet.Send("Q|" + Today + "|" + Week);
            }

            // ToList copies the stale ids first, because a dictionary cannot change while it is
            // being enumerated.
            foreach (string id in LobbySeen.Where(kv => now - kv.Value > 200f).Select(kv => kv.Key).ToList())
            { LobbySeen.Remove(id); Lobby.Remove(id); }
        }

        // Q|heute|woche
        public void OnRemote(string sender, string[] p)
        {
            int s;
            // Only p[1], today's seconds, is read; the week value is ignored.
            if (string.IsNullOrEmpty(sender) || p.Length < 2 || !int.TryParse(p[1], out s)) return;
            // Falls back to the sender id when no player in the lobby matches it.
            string name = sender;
            foreach (PlayerInfo pl in Game.Players()) if (pl.SteamId == sender) name = Game.Strip(pl.Name);
            // Clamped to 0..86400, the number of seconds in one day.
            Lobby[sender] = new KeyValuePair<string, int>(name, Mathf.Clamp(s, 0, 86400));
            LobbySeen[sender] = Time.unscaledTime;
        }
        /// <summary>
        /// Keyed by sender id. Being static, the table is shared by every instance, and LobbySeen
        /// holds when each entry was last refreshed.
        /// </summary>
        public static readonly Dictionary<string, KeyValuePair<string, int>> Lobby = new Dictionary<string, KeyValuePair<string, int>>();
        private static readonly Dictionary<string, float> LobbySeen = new Dictionary<string, float>();

        public List<KeyValuePair<string, int>> Ranking()
        {
            List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>();
            list.Add(new KeyValuePair<string, int>(Game.SelfName() + (L.German ? " (du)" : " (you)"), Today));
            foreach (KeyValuePair<string, KeyValuePair<string, int>> kv in Lobby)
                if (kv.Key != GtNet.SelfSteamId()) list.Add(kv.Value);
            // The own row uses the local Today. LINQ sorting is stable, so on a tie the own row
            // stays first.
            return list.OrderByDescending(x => x.Value).ToList();
        }

        public override void DrawHUD()
        {
            if (!ShowWhileFocused.Value || !_focus || ScreenshotFeature.Active) return;
            float s = Hud.S;
            string label = (L.German ? "Lernzeit  " : "Study time  ") + Fmt(Mathf.FloorToInt(SessionSeconds)) +
                           (L.German ? "  ·  heute " : "  ·  today ") + Fmt(Today);
            int goal = DailyGoal.Value;
            // Example: Today 5400 s with a goal of 120 minutes gives 5400*100/7200 = 75%; the
            // value is capped at 100.
            if (goal > 0) label += "  ·  " + Mathf.Min(100, Mathf.RoundToInt(Today * 100f / (goal * 60f))) + "%";

            GUIStyle st = GameSkin.Text(Hud.F(13), GameSkin.Line, true, TextAnchor.MiddleCenter);
            // The label width gets 26 unscaled pixels of padding, while the height scales with
            // Hud.S.
            float w = st.CalcSize(new GUIContent(label)).x + 26f, h = 26f * s;
            Rect r = new Rect((Screen.width - w) / 2f, Hud.TakeTop(h), w, h);
            GameSkin.Box(r, new Color(0.86f, 0.92f, 0.98f, 0.95f), 10, 2, 0);
            GUI.Label(r, label, st);
        }

        public static void RegisterCommands()
        {
            Commands.Add(new Command
            {
                Name = "study", Aliases = new[] { "lernzeit" }, Usage = "/study",
                Description = "Your study time: today, this week, streak and the lobby ranking.",
                Run = delegate(string[] a)
                {
                    StudyFeature me = Plugin.Get<StudyFeature>();
                    // The command reports nothing unless the feature is enabled.
                    if (me == null || !me.Enabled.Value)
                    { Game.Say("Turn \"Study time\" on in the Features tab first.", 3.2f); return; }
                    Game.Notify("<color=#8ab4f8>[TP]</color> <b>" + (L.German ? "Lernzeit" : "Study time") + "</b> - " +
                        (L.German ? "heute " : "today ") + "<b>" + Fmt(me.Today) + "</b>");
                    Game.Notify("   " + (L.German ? "Diese Woche " : "This week ") + Fmt(me.Week) + " - " +
                        (L.German ? "Gesamt " : "Total ") + Fmt(me.Total));
                    Game.Notify("   " + (L.German ? "Serie " : "Streak ") + me.Streak +
                        (L.German ? (me.Streak == 1 ? " Tag" : " Tage") : (me.Streak == 1 ? " day" : " days")));
                    int n = 1;
                    List<KeyValuePair<string, int>> rank = me.Ranking();
                    // Ranking lines appear only when someone besides the player is listed, and at
                    // most the top five are shown.
                    if (rank.Count > 1) foreach (KeyValuePair<string, int> row in rank.Take(5))
                        Game.Notify("   " + (n++) + ". " + row.Key + "  " + Fmt(row.Value));
                }
            });
        }
    }
}
