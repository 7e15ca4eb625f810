/*
 * Checks every two seconds whether the player hosts a lobby. While they do, it tracks the
 * session's start time, highest player count and the set of distinct other players seen. When
 * hosting stops, the lobby changes or the feature is disabled, End turns the session into a Rec,
 * adds it to a shared history and saves it, and may show a summary notice. That history is loaded
 * lazily from a tab-separated file. Static totals over the history, and the Live fields, let other
 * code read the numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace TogetherPlus
{
    // Counts, for the lobby you are currently hosting, how long it has run, the
    // most players on it at once and how many different players came by. When you
    // leave or the lobby (and with it your hosting) ends, each reasonably long
    // visit is remembered and totalled up.
    internal sealed class HostStatsFeature : Feature
    {
        public override string Id { get { return "HostStats"; } }
        public override string Title { get { return "Host statistics"; } }
        public override string Description { get { return "Counts duration, most players at once and visitors of the lobbies you host, with a short summary at the end."; } }

        /// <summary>
        /// Read in End to decide whether the summary card appears.
        /// </summary>
        public ConfigEntry<bool> ShowSummary;
        public ConfigEntry<bool> InDiscordPost;

        protected override void BindSettings(BepInEx.Configuration.ConfigFile cfg)
        {
            ShowSummary = Bind(cfg, "ShowSummary", true, "A short summary when a lobby you hosted ends.");
            InDiscordPost = Bind(cfg, "InDiscordPost", true, "Most players at once and visitors in the \"closed\" Discord lobby post.");
        }

        /// <summary>
        /// Set once Load has read the file (or found none), so the file is read at most once per
        /// run.
        /// </summary>
        private static bool _loaded;

        private static string FileName { get { return Plugin.SharedFile("togetherplus-hoststats.txt"); } }

        private bool _on;
        private string _lobby = string.Empty;
        private DateTime _start;
        private int _peak;
        /// <summary>
        /// Keys are Steam ids, or "n:" plus the name when a player has none, so each distinct
        /// player counts once per session.
        /// </summary>
        private readonly HashSet<string> _visitors = new HashSet<string>();
        private string _name = string.Empty;

        public bool Hosting { get { return _on; } }
        public DateTime Since { get { return _start; } }
        public int Peak { get { return _peak; } }
        public int Visitors { get { return _visitors.Count; } }

        public sealed class Rec
        {
            public DateTime Start;
            public DateTime End;
            public int Peak;
            public int Visitors;
            public string Name;
            public TimeSpan Length { get { return End - Start; } }
        }

        private static readonly List<Rec> _hist = new List<Rec>();

        public static List<Rec> History { get { Load(); return _hist; } }

        /// <summary>
        /// Counts only records of five minutes or more, although End keeps any of a minute or more.
        /// A four-minute session adds to HoursHosted and AllVisitors but not here.
        /// </summary>
        public static int LobbiesHosted { get { return History.Count(r => r.Length.TotalMinutes >= 5); } }
        public static double HoursHosted { get { return History.Sum(r => r.Length.TotalHours); } }
        /// <summary>
        /// An empty history gives 0 instead of letting Max throw.
        /// </summary>
        public static int BestPeak { get { return History.Count == 0 ? 0 : History.Max(r => r.Peak); } }
        public static int AllVisitors { get { return History.Sum(r => r.Visitors); } }

        private static void Load()
        {
            if (_loaded) return;
            try
            {
                if (!File.Exists(FileName)) { _loaded = true; return; }
                string[] lines = File.ReadAllLines(FileName);
                _loaded = true;
                int at = 0;
                foreach (string ln in lines)
                {
                    // start, end, peak, visitors, name - separated by tabs
                    string[] f = ln.Split('\t');
                    long a, b; int p, v;
                    // Lines with fewer than four fields or any unparsable number are skipped. The
                    // name is an optional fifth field, and times are stored as DateTime ticks.
                    if (f.Length < 4 || !long.TryParse(f[0], out a) || !long.TryParse(f[1], out b)
                        || !int.TryParse(f[2], out p) || !int.TryParse(f[3], out v)) continue;
                    _hist.Insert(at++, new Rec { Start = new DateTime(a), End = new DateTime(b), Peak = p, Visitors = v,
                        Name = f.Length > 4 ? f[4] : string.Empty });
                }
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Host stats: " + ex.Message); }
        }

        private static void Save()
        {
            if (!_loaded) return;
            try
            {
                // Only the newest 500 records are written; with 520 in memory, the first 20 are
                // skipped. The in-memory list itself is not trimmed.
                IEnumerable<Rec> rows = _hist.Skip(Math.Max(0, _hist.Count - 500));
                // Tabs in the name become spaces so each line still splits into the expected
                // fields on load.
                File.WriteAllLines(FileName, rows.Select(r =>
                    r.Start.Ticks + "\t" + r.End.Ticks + "\t" + r.Peak + "\t" + r.Visitors + "\t" + (r.Name ?? string.Empty).Replace("\t", " ")).ToArray());
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Host stats: " + ex.Message); }
        }

        private float _next;

        public override void Tick()
        {
            // Throttles the check to once every two unscaled seconds.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 2f;

            string lobby = FriendsFeature.CurrentLobby() ?? string.Empty;
            bool hosting = lobby.Length > 0 && GtNet.IsHost;

            if (hosting)
            {
                // Moving straight to another hosted lobby closes the old session before starting a
                // fresh one.
                if (!_on || lobby != _lobby) { if (_on) End(); Begin(lobby); }
                List<PlayerInfo> now = Game.Players();
                // Peak only grows, and the count includes the host, which is why Begin starts it
                // at 1.
                _peak = Mathf.Max(_peak, now.Count);
                foreach (PlayerInfo p in now)
                {
                    if (p.IsSelf) continue;
                    _visitors.Add(string.IsNullOrEmpty(p.SteamId) ? "n:" + p.Name : p.SteamId);
                }
                // The lobby name is refreshed each tick, so the record keeps the last name seen;
                // any failure here is ignored.
                try { MultiplayerManager mp = MultiplayerManager.I; if (mp != null && !string.IsNullOrEmpty(mp.LobbyName)) _name = Game.Strip(mp.LobbyName); } catch { }

                LivePeak = _peak;
                LiveVisitors = _visitors.Count;
            }
            else if (_on)
            {
                End();
            }
        }

        public override void OnDisabled()
        {
            if (_on) End();
        }

        private void Begin(string lobby)
        {
            _on = true;
            _lobby = lobby;
            _start = DateTime.Now;
            // Starts at 1 for the host alone, with visitors at 0, until the first count arrives.
            _peak = 1;
            _visitors.Clear();
            _name = string.Empty;
            LivePeak = 1;
            LiveVisitors = 0;
        }

        private void End()
        {
            _on = false;
            var r = new Rec { Start = _start, End = DateTime.Now, Peak = _peak, Visitors = _visitors.Count, Name = _name };
            // _on is cleared before this check, so a session shorter than a minute still ends
            // hosting but leaves no record or summary.
            if (r.Length.TotalMinutes < 1) return;          // under a minute isn't worth summarising

            // Loading first keeps the earlier records from the file; saving without it would
            // overwrite the file with only this session.
            Load();
            _hist.Add(r);
            Save();

            if (ShowSummary.Value)
                Notices.Show("hoststats", L.T("Your lobby ended"), Line(r), 25f,
                    new Notices.Button(L.T("OK"), null, true));

            AchievementsFeature.CheckSoon();
        }

        public static string Dur(TimeSpan t)
        {
            // For example, 1 h 5 min gives "1h 05m" and 45 min gives "45m". Seconds are dropped,
            // and negative spans show as 0m.
            return t.TotalHours >= 1
                ? (int)t.TotalHours + "h " + t.Minutes.ToString("00") + "m"
                : Math.Max(0, t.Minutes) + "m";
        }

        public static string Line(Rec r)
        {
            return Dur(r.Length) + "  ·  " + L.T("most players at once: ") + r.Peak + "  ·  " + L.T("visitors: ") + r.Visitors;
        }

        // The live values the lobby panel reads while you are hosting.
        public static int LivePeak;
        public static int LiveVisitors;
    }
}
