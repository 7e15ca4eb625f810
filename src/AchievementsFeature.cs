/*
 * Keeps a fixed list of badge goals, each with a check that reads study, hosting, friend and
 * advent counters from other features, and unlocks them on a timer. Tick runs the checks at most
 * every 15 seconds, or sooner after CheckSoon. Newly met goals get the current time, the whole set
 * is rewritten to a tab-separated shared file, and a short notice may appear. The unlocked set is
 * read lazily from that file once and kept in static state. Every tick also publishes the chosen
 * badge id under the key "tpb", and BadgeOf reads that key back to build a gold label for another
 * player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace TogetherPlus
{
    /// <summary>Goal badges. The mod checks while the game is open which goals are met and keeps the unlocked ones in a small shared file. The shown badge is picked here and shared with other players who have the mod, so they see it next to your name.</summary>
    internal sealed class AchievementsFeature : Feature
    {
        /// <summary>
        /// One badge. Tier ranks badges for the automatic pick. Done is polled on each check, and
        /// an exception thrown from it counts as not met.
        /// </summary>
        public sealed class Def
        {
            public string Id, Icon, En, De, HowEn, HowDe;
            public int Tier;
            public Func<bool> Done;
            /// <summary>
            /// Name and How choose the language each time they are read, so a later language switch
            /// changes the text without rebuilding the list.
            /// </summary>
            public string Name { get { return L.German ? De : En; } }
            public string How { get { return L.German ? HowDe : HowEn; } }
        }

        public ConfigEntry<string> Badge;
        public ConfigEntry<bool> ShowBadge, Announce;

        public static readonly List<Def> All;

        /// <summary>
        /// List order matters to MyBadge: on equal tiers the earlier entry wins, because the
        /// comparison is strict. For example, study100 (tier 4) beats streak30 (tier 4).
        /// </summary>
        static AchievementsFeature()
        {
            var d = new List<Def>();
            d.Add(D("study1",   "\u270E", 1, "First hour", "Erste Stunde", "Study 1 hour in total", "Insgesamt 1 Stunde lernen", () => StudyHours >= 1));
            d.Add(D("study10",  "\u270E", 2, "Bookworm", "B\u00FCcherwurm", "Study 10 hours in total", "Insgesamt 10 Stunden lernen", () => StudyHours >= 10));
            d.Add(D("study50",  "\u270E", 3, "Scholar", "Gelehrt", "Study 50 hours in total", "Insgesamt 50 Stunden lernen", () => StudyHours >= 50));
            d.Add(D("study100", "\u270E", 4, "Centurion", "Hunderter", "Study 100 hours in total", "Insgesamt 100 Stunden lernen", () => StudyHours >= 100));
            d.Add(D("study250", "\u270E", 5, "Grand master", "Gro\u00DFmeister", "Study 250 hours in total", "Insgesamt 250 Stunden lernen", () => StudyHours >= 250));
            d.Add(D("goal",     "\u25CE", 1, "On target", "Ziel erreicht", "Reach your daily goal", "Dein Tagesziel erreichen", () => GoalToday));
            d.Add(D("streak3",  "\u2668", 1, "Warming up", "Warmgelaufen", "Study 3 days in a row", "3 Tage am St\u00FCck lernen", () => StreakDays >= 3));
            d.Add(D("streak7",  "\u2668", 2, "Full week", "Ganze Woche", "Study 7 days in a row", "7 Tage am St\u00FCck lernen", () => StreakDays >= 7));
            d.Add(D("streak30", "\u2668", 4, "Unstoppable", "Unaufhaltsam", "Study 30 days in a row", "30 Tage am St\u00FCck lernen", () => StreakDays >= 30));
            d.Add(D("host1",    "\u2302", 1, "Open doors", "Offene T\u00FCren", "Host a lobby (5 minutes or longer)", "Eine Lobby hosten (ab 5 Minuten)", () => HostStatsFeature.LobbiesHosted >= 1));
            d.Add(D("host10",   "\u2302", 2, "Regular host", "Stammhost", "Host 10 lobbies", "10 Lobbys hosten", () => HostStatsFeature.LobbiesHosted >= 10));
            d.Add(D("host50",   "\u2302", 4, "Landlord", "Hausherr", "Host 50 lobbies", "50 Lobbys hosten", () => HostStatsFeature.LobbiesHosted >= 50));
            d.Add(D("full10",   "\u2663", 3, "Full house", "Volles Haus", "Have 10 players at once in your lobby", "10 Spieler gleichzeitig in deiner Lobby", () => HostStatsFeature.BestPeak >= 10));
            d.Add(D("visit100", "\u2663", 3, "Popular place", "Beliebter Ort", "Welcome 100 visitors in your lobbies", "100 Besucher in deinen Lobbys", () => HostStatsFeature.AllVisitors >= 100));
            d.Add(D("friend1",  "\u2665", 1, "Not alone", "Nicht allein", "Add your first friend", "Deinen ersten Freund hinzuf\u00FCgen", () => FriendCount >= 1));
            d.Add(D("friend10", "\u2665", 3, "Social butterfly", "Geselliger Typ", "Have 10 friends", "10 Freunde haben", () => FriendCount >= 10));
            All = d;

            // One advent badge is appended per year, after the fixed entries, so these come last
            // in tier ties.
            foreach (int y in AdventFeature.Years())
            {
                // The year is copied into a local so each delegate keeps its own year.
                int yy = y;
                All.Add(D("advent" + yy, "\u2605", 4, "Advent calendar " + yy, "Adventskalender " + yy, "Open all 24 doors in " + yy, "Alle 24 T\u00FCrchen " + yy + " \u00F6ffnen",
                    () => AdventFeature.OpenedCount(yy) >= 24));
            }
        }

        public AchievementsFeature() { }
        public override string Id { get { return "Achievements"; } }
        public override string Title { get { return "Achievements"; } }
        public override string Description { get { return "Achievements for study time, streaks, hosting and friends - show one as a badge next to your name."; } }

        protected override void BindSettings(ConfigFile cfg)
        {
            // The value "auto" takes the best badge and "none" hides it. Any other id is used only
            // while it is unlocked.
            Badge = Bind(cfg, "Badge", "auto", "Which achievement is your badge (id, or auto = the best one).");
            ShowBadge = Bind(cfg, "ShowBadge", true, "Other players with the mod see your badge next to your name.");
            Announce = Bind(cfg, "Announce", true, "A short note when you unlock an achievement.");
        }

        private static StudyFeature Study
        {
            // Returns null when the feature is absent or switched off, so study goals read as zero
            // or false and cannot unlock.
            get { var s = Plugin.Get<StudyFeature>(); return s == null || !s.Enabled.Value ? null : s; }
        }
        private static int StudyHours
        {
            // Integer division truncates: a Total of 7199 gives 1 hour, so study10 needs a full
            // 36000.
            get { var s = Study; return s == null ? 0 : s.Total / 3600; }
        }
        private static int StreakDays
        {
            get { var s = Study; return s == null ? 0 : s.Streak; }
        }
        private static bool GoalToday
        {
            get
            {
                var s = Study;
                // The goal is multiplied by 60 before the comparison. A goal of 30 needs Today of
                // at least 1800. A goal of 0 never counts as reached.
                return s != null && s.DailyGoal.Value > 0 && s.Today >= s.DailyGoal.Value * 60;
            }
        }
        private static int FriendCount
        {
            get { var f = Plugin.Get<FriendsFeature>(); return f == null || !f.Enabled.Value ? 0 : f.Friends.Count; }
        }
        private static Def D(string id, string icon, int tier, string en, string de, string howEn, string howDe, Func<bool> done)
        {
            return new Def { Id = id, Icon = icon, Tier = tier, En = en, De = de, HowEn = howEn, HowDe = howDe, Done = done };
        }
        public static Def Get(string id)
        {
            // Unknown ids give null. Load, MyBadge and BadgeOf rely on this to drop ids they don't
            // know.
            return All.FirstOrDefault(x => x.Id == id);
        }

        private static string FileName { get { return Plugin.SharedFile("togetherplus-achievements.txt"); } }
        /// <summary>
        /// Maps each unlocked id to the local time it was first seen as met. This is static, so it
        /// is shared by every instance.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _got = new Dictionary<string, DateTime>();
        private static bool _loaded;
        /// <summary>
        /// The first check happens once unscaled time reaches 5 seconds.
        /// </summary>
        private static float _next = 5f;
        public static Dictionary<string, DateTime> Unlocked { get { Load(); return _got; } }
        public static bool Has(string id) { return Unlocked.ContainsKey(id); }

        private static void Load()
        {
            // The flag is set before reading and cleared again if the read fails, so a later call
            // retries. The set keeps whatever parsed before the error.
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!File.Exists(FileName)) return;
                foreach (string l in File.ReadAllLines(FileName))
                {
                    string[] p = l.Split('\t');
                    long t;
                    // A line needs an id, a tab and the ticks. Ids no longer in All, such as an
                    // advent year Years stops returning, are skipped, and the next Save writes the
                    // file without them.
                    if (p.Length >= 2 && long.TryParse(p[1], out t) && Get(p[0]) != null) _got[p[0]] = new DateTime(t);
                }
            }
            catch { _loaded = false; }
        }
        private static void Save()
        {
            // Rewrites the whole file from memory. If writing fails, the unlock stays in memory
            // and reaches the file on the next successful save. Nothing is written until the file
            // has been read.
            if (!_loaded) return;
            try { File.WriteAllLines(FileName, _got.Select(kv => kv.Key + "\t" + kv.Value.Ticks).ToArray()); }
            catch { }
        }
        /// <summary>Look again within a second instead of waiting for the next regular check.</summary>
        public static void CheckSoon()
        {
            // Min only moves the check earlier and never postpones one that is already due.
            _next = Mathf.Min(_next, Time.unscaledTime + 1f);
        }

        public override void Tick()
        {
            float now = Time.unscaledTime;
            if (now >= _next)
            {
                // The next check is scheduled before the goals are evaluated, so one pass runs at
                // most every 15 seconds unless CheckSoon moves it up.
                _next = now + 15f;
                Load();
                // the first time the file is empty would fire half the list at once - those are unlocks from earlier days, not just now, so do not announce them one by one
                bool silent = _got.Count == 0;
                var fresh = new List<Def>();
                foreach (var def in All)
                {
                    if (_got.ContainsKey(def.Id)) continue;
                    bool ok = false;
                    // A check that throws is treated as not met and tried again on the next pass.
                    try { ok = def.Done != null && def.Done(); } catch { }
                    if (!ok) continue;
                    _got[def.Id] = DateTime.Now;
                    fresh.Add(def);
                }
                if (fresh.Count > 0)
                {
                    Save();
                    // When the set was empty before this pass, notices appear only if at most two
                    // goals unlocked. Five at once show nothing. Otherwise at most three are
                    // shown, though all of them are saved.
                    if (Announce.Value && (!silent || fresh.Count <= 2))
                        foreach (var def in fresh.Take(3))
                            Notices.Show("ach-" + def.Id, L.T("Achievement unlocked"), def.Icon + "  " + def.Name + "  -  " + def.How, 12f,
                                new Notices.Button(L.T("Nice!"), delegate { }, true, false));
                }
            }

            // Runs every frame, not only on check passes. It publishes an empty value while
            // ShowBadge is off.
            GtMesh.SetMine("tpb", ShowBadge.Value ? MyBadge() : string.Empty);
        }

        public override void OnDisabled()
        {
            // Clears the published value when the feature is turned off.
            GtMesh.SetMine("tpb", string.Empty);
        }

        /// <summary>The id to ride out: the pinned one if you still have it, otherwise the highest tier you hold.</summary>
        public string MyBadge()
        {
            // Null becomes empty and surrounding spaces are trimmed. A pinned id that is unknown
            // or not yet unlocked falls through to the best-tier pick.
            string want = (Badge.Value ?? string.Empty).Trim();
            if (want == "none") return string.Empty;
            if (want != "auto" && Has(want)) return want;
            Def best = null;
            foreach (var d in All)
                if (Has(d.Id) && (best == null || d.Tier > best.Tier)) best = d;
            return best != null ? best.Id : string.Empty;
        }

        /// <summary>
        /// Returns nothing while this feature is off locally, even if the other player publishes an
        /// id. The name comes out in the local language.
        /// </summary>
        public static string BadgeOf(string steamId)
        {
            var a = Plugin.Get<AchievementsFeature>();
            if (a == null || !a.Enabled.Value) return string.Empty;
            Def d = Get(GtMesh.ValueOf(steamId, "tpb"));
            return d == null ? string.Empty : "<color=#d4a017>" + d.Icon + " " + d.Name + "</color>";
        }
        /// <summary>
        /// Builds the same gold label from MyBadge. ShowBadge is not consulted, so this text
        /// appears even when the badge is not published.
        /// </summary>
        public string OwnBadgeText()
        {
            Def d = Get(MyBadge());
            return d == null ? string.Empty : "<color=#d4a017>" + d.Icon + " " + d.Name + "</color>";
        }
    }
}
