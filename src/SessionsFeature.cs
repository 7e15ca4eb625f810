/*
 * Keeps one list of planned play sessions, both the local player's own and those friends sent. The
 * list is read lazily from a tab-separated text file on first use and the whole file is rewritten
 * after every change. Plan creates a session, saves it, sends it to online friends and can post it
 * to Discord through a webhook; Cancel undoes each of those steps. OnRemote merges friends' "ss"
 * (add or update) and "sx" (remove) messages, matched by host id and session id. Tick runs every
 * five seconds: it re-sends own sessions, shows reminders and join offers, and deletes the Discord
 * post once a session is over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;

namespace TogetherPlus
{
    /// <summary>
    /// Planned sessions: the host picks a time (e.g. "tonight 20:00, 90 min").
    /// Friends with the mod receive it, and it can optionally be announced in
    /// a Discord channel. Friends get a reminder before it starts; once the
    /// lobby actually exists the reminder offers a one-click join.
    /// </summary>
    internal sealed class SessionsFeature : Feature
    {
        /// <summary>
        /// One planned session, own when Mine is true. Reminded and Started are one-shot flags so
        /// each notice appears only once. MsgId holds the Discord message id of the announcement
        /// and is empty when there is none.
        /// </summary>
        public sealed class Session
        {
            public string Id;
            public string Title;
            public string Note;
            public string Host;
            public ulong HostId;
            /// <summary>
            /// Stored in UTC so the same moment is meant on every PC; Start converts it back to
            /// local time for display.
            /// </summary>
            public DateTime StartUtc;
            public int Minutes;
            public bool Mine;
            public bool Reminded;
            public bool Started;
            public string MsgId = string.Empty;

            public DateTime Start { get { return StartUtc.ToLocalTime(); } }
            /// <summary>
            /// For example, a start of 20:00 UTC with Minutes 90 gives 21:30 UTC. List filtering,
            /// reminders and post cleanup all compare against this end.
            /// </summary>
            public DateTime EndUtc { get { return StartUtc.AddMinutes(Minutes); } }
            /// <summary>
            /// Seconds since the Unix epoch, used for the Discord timestamp tags in Announce;
            /// 1970-01-01 00:01:00 UTC gives 60.
            /// </summary>
            public long Unix { get { return (long)(StartUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }
        }

        public ConfigEntry<int> RemindMinutes;
        public ConfigEntry<bool> ShareWithFriends;
        public ConfigEntry<bool> PostToDiscord;
        public ConfigEntry<bool> FriendReminders;

        /// <summary>
        /// _loaded makes Load read the file only once per run, because Load appends to this list.
        /// </summary>
        private readonly List<Session> _list = new List<Session>();
        private bool _loaded;
        /// <summary>
        /// Deadlines in Time.unscaledTime for Tick; the first round of sharing waits until 20
        /// seconds of unscaled time have passed.
        /// </summary>
        private float _next;
        private float _nextShare = 20f;

        public SessionsFeature()
        {
        }

        public override string Id { get { return "Sessions"; } }

        public override string Title { get { return "Planned sessions"; } }

        public override string Description
        {
            get { return "Plan a lobby for later: your friends get it with a reminder, and it can be announced in Discord."; }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            // Bound with an acceptable range of 1 to 120 minutes, so the reminder window in Tick
            // stays within that span.
            RemindMinutes = cfg.Bind(Plugin.Sec(Title), "RemindMinutes", 10, new ConfigDescription(
                "Minutes before a session starts that the reminder comes.",
                new AcceptableValueRange<int>(1, 120)));
            ShareWithFriends = Bind(cfg, "ShareWithFriends", true,
                "Your friends with the mod see your planned sessions and get a reminder.");
            PostToDiscord = Bind(cfg, "PostToDiscord", true,
                "Announce planned sessions in your Discord channel (needs the lobby post webhook).");
            FriendReminders = Bind(cfg, "FriendReminders", true, "Reminders for sessions your friends planned.");
        }

        private static string FileName { get { return Plugin.SharedFile("togetherplus-sessions.txt"); } }

        /// <summary>
        /// Holds sessions whose end is still ahead, ordered by start, in a new list. A session that
        /// began 10 minutes ago and lasts 90 is still included.
        /// </summary>
        public List<Session> Upcoming
        {
            get
            {
                Load();
                return _list.Where(s => s.EndUtc > DateTime.UtcNow).OrderBy(s => s.StartUtc).ToList();
            }
        }

        /// <summary>
        /// Turns tabs, line breaks and '|' into spaces, trims the text and cuts it to max
        /// characters; null becomes empty. No tab or newline can then break the
        /// one-line-per-session file format. For example, "a\tb " gives "a b".
        /// </summary>
        private static string Clean(string s, int max)
        {
            s = Regex.Replace(s ?? string.Empty, @"[\t\r\n|]", " ").Trim();
            return s.Length > max ? s.Substring(0, max) : s;
        }

        // ------------------------------------------------------------------
        // Persistence
        // ------------------------------------------------------------------

        private void Load()
        {
            if (_loaded)
            {
                return;
            }

            // Set once the file has been read (or found missing), so a read that fails is tried
            // again and Save does not write before it worked.
            try
            {
                if (!File.Exists(FileName))
                {
                    _loaded = true;
                    return;
                }

                string[] lines = File.ReadAllLines(FileName);
                _loaded = true;

                // Each line needs at least nine tab-separated fields: id, title, note, start
                // ticks, minutes, host, host id, mine flag and message id. A tenth Reminded flag
                // is optional. Lines that are short or have unparseable numbers are skipped.
                // Started is not stored, so a join offer can appear again after a restart.
                foreach (string line in lines)
                {
                    string[] p = line.Split('\t');
                    long ticks;
                    int minutes;
                    ulong hostId;
                    if (p.Length < 9 || !long.TryParse(p[3], out ticks) || !int.TryParse(p[4], out minutes) || !ulong.TryParse(p[6], out hostId))
                    {
                        continue;
                    }

                    _list.Add(new Session
                    {
                        Id = p[0],
                        Title = p[1],
                        Note = p[2],
                        StartUtc = new DateTime(ticks, DateTimeKind.Utc),
                        Minutes = minutes,
                        Host = p[5],
                        HostId = hostId,
                        Mine = p[7] == "1",
                        MsgId = p[8],
                        Reminded = p.Length > 9 && p[9] == "1"
                    });
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Sessions: " + e.Message);
            }
        }

        private void Save()
        {
            if (!_loaded)
            {
                return;
            }

            try
            {
                // Drops sessions that ended more than a day ago, but only if they have no Discord
                // post id left. A session whose post still has to be deleted is therefore kept.
                _list.RemoveAll(s => s.EndUtc < DateTime.UtcNow.AddDays(-1) && string.IsNullOrEmpty(s.MsgId));
                // Field order must match the indexes Load parses.
                File.WriteAllLines(FileName, _list.Select(s => string.Join("\t", new string[]
                {
                    s.Id,
                    s.Title,
                    s.Note,
                    s.StartUtc.Ticks.ToString(),
                    s.Minutes.ToString(),
                    s.Host,
                    s.HostId.ToString(),
                    s.Mine ? "1" : "0",
                    s.MsgId ?? string.Empty,
                    s.Reminded ? "1" : "0"
                })).ToArray());
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Sessions: " + e.Message);
            }
        }

        private static FriendsFeature Fr
        {
            get
            {
                FriendsFeature f = Plugin.Get<FriendsFeature>();
                // Null unless the friends feature exists and is enabled; every caller checks for
                // null.
                return f != null && f.Enabled.Value ? f : null;
            }
        }

        // ------------------------------------------------------------------
        // Plan / cancel
        // ------------------------------------------------------------------

        /// <summary>localStart is the time picked on this PC.</summary>
        public void Plan(string title, DateTime localStart, int minutes, string note)
        {
            // Load runs first so the sessions from the file are in the list before the limit is
            // counted and the file is rewritten.
            Load();
            title = Clean(title, 60);
            note = Clean(note, 200);
            if (title.Length == 0)
            {
                title = L.German ? "Lernsession" : "Study session";
            }

            // Compared in local time: the start must be at least one minute after now.
            if (localStart < DateTime.Now.AddMinutes(1))
            {
                Game.Say("Pick a time in the future.", 3.2f);
                return;
            }

            // Only own sessions that have not yet ended count toward the limit of 10.
            int mine = _list.Count(x => x.Mine && x.EndUtc > DateTime.UtcNow);
            if (mine >= 10)
            {
                Game.Say("You can plan up to 10 sessions.", 3.2f);
                return;
            }

            // The id is the first 10 hex digits of a new GUID. Minutes are clamped to 15 to 720,
            // so 5 becomes 15 and 1000 becomes 720.
            Session s = new Session
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 10),
                Title = title,
                Note = note,
                StartUtc = localStart.ToUniversalTime(),
                Minutes = Mathf.Clamp(minutes, 15, 720),
                Host = Game.Strip(Game.SelfName()),
                Mine = true
            };
            s.HostId = FriendsFeature.Me;
            _list.Add(s);
            // Saved before sharing and announcing; Announce saves again once Discord returns the
            // message id.
            Save();
            Share(s);
            if (PostToDiscord.Value)
            {
                Announce(s);
            }

            Game.Say(L.T("Session planned: ") + title + " - " + When(s), 3.2f);
        }

        public void Cancel(Session s)
        {
            // Only own sessions can be cancelled. Friends get "sx" with the id so they drop their
            // copy, and a recorded Discord post is deleted.
            if (s == null || !s.Mine)
            {
                return;
            }

            _list.Remove(s);
            Save();
            FriendsFeature fr = Fr;
            if (fr != null && ShareWithFriends.Value)
            {
                fr.SendToOnline("sx", s.Id);
            }

            if (!string.IsNullOrEmpty(s.MsgId))
            {
                DeletePost(s.MsgId);
            }

            Game.Say(L.T("Session cancelled: ") + s.Title, 3.2f);
        }

        /// <summary>
        /// Builds a label such as "today 20:00 (in 1h 05m)" followed by "·" and the duration.
        /// Trace: a start 65 minutes from now gives TotalHours of about 1.08, so "in 1h 05m". Under
        /// an hour it shows minutes, at least 1. From 24 hours ahead there is no hint, and once the
        /// start has passed it shows "running". Days other than today and tomorrow use the short
        /// weekday and dd.MM. in the chosen culture.
        /// </summary>
        public static string When(Session s)
        {
            System.Globalization.CultureInfo ci = L.German
                ? new System.Globalization.CultureInfo("de-DE")
                : new System.Globalization.CultureInfo("en-GB");
            DateTime local = s.Start;
            string day = local.Date == DateTime.Today ? L.T("today") : local.Date == DateTime.Today.AddDays(1) ? L.T("tomorrow") : local.ToString("ddd dd.MM.", ci);
            TimeSpan until = local - DateTime.Now;
            string soon = until.TotalMinutes <= 0 ? L.T("running") : until.TotalHours >= 24 ? string.Empty : until.TotalHours >= 1 ? "in " + (int)until.TotalHours + "h " + until.Minutes.ToString("00") + "m" : "in " + Math.Max(1, until.Minutes) + "m";
            return day + " " + local.ToString("HH:mm") + (soon.Length > 0 ? " (" + soon + ")" : string.Empty) + "  ·  " + HostStatsFeature.Dur(TimeSpan.FromMinutes(s.Minutes));
        }

        // ------------------------------------------------------------------
        // Friends
        // ------------------------------------------------------------------

        private void Share(Session s)
        {
            FriendsFeature fr = Fr;
            // Nothing is sent when the friends feature is unavailable, sharing is off or the
            // session has ended.
            if (fr == null || !ShareWithFriends.Value || s.EndUtc < DateTime.UtcNow)
            {
                return;
            }

            // Sends the id, title, start ticks, minutes and note; OnRemote reads these back as
            // p[2] through p[6].
            fr.SendToOnline("ss", s.Id, s.Title, s.StartUtc.Ticks.ToString(), s.Minutes.ToString(), s.Note ?? string.Empty);
        }

        public void OnRemote(FriendsFeature fr, ulong from, string[] p)
        {
            Load();
            // p[1] is the message kind; p[0] is not read here.
            if (p.Length < 2)
            {
                return;
            }

            if (p[1] == "sx")
            {
                if (p.Length > 2)
                {
                    // Removes only a friend's session with the sender's host id and this id, never
                    // an own session.
                    _list.RemoveAll(x => !x.Mine && x.HostId == from && x.Id == p[2]);
                    Save();
                }

                return;
            }

            long ticks;
            int minutes;
            // An "ss" message needs fields up to p[6], with start ticks in p[4] and minutes in
            // p[5].
            if (p.Length < 7 || !long.TryParse(p[4], out ticks) || !int.TryParse(p[5], out minutes))
            {
                return;
            }

            DateTime startU = new DateTime(ticks, DateTimeKind.Utc);
            // Rejects sessions that start more than 60 days ahead or are already over.
            if (startU > DateTime.UtcNow.AddDays(60) || startU.AddMinutes(minutes) < DateTime.UtcNow)
            {
                return;
            }

            // Only senders known to the friends feature are accepted.
            FriendsFeature.Friend f = fr.Get(from);
            if (f == null)
            {
                return;
            }

            // The id is cleaned and cut to 16 characters, and the same value is both the match key
            // and the stored id.
            string id = Clean(p[2], 16);
            Session s = _list.FirstOrDefault(x => !x.Mine && x.HostId == from && x.Id == id);
            bool fresh = s == null;
            if (fresh)
            {
                // Each friend can have at most 10 stored sessions. New ones beyond that are
                // ignored, but updates to existing ones still apply.
                if (_list.Count(x => !x.Mine && x.HostId == from) >= 10)
                {
                    return;
                }

                s = new Session
                {
                    Id = id,
                    HostId = from
                };
                _list.Add(s);
            }

            // An existing session is updated in place and keeps its Reminded and Started flags, so
            // the re-sends every three minutes do not repeat notices.
            s.Title = Clean(p[3], 60);
            s.StartUtc = startU;
            s.Minutes = Mathf.Clamp(minutes, 15, 720);
            s.Note = Clean(p[6], 200);
            s.Host = f.Display;
            Save();
            // Only the first receipt of a session shows a notice.
            if (fresh && FriendReminders.Value)
            {
                Notices.Show("ses-" + id, L.T("Planned session"), f.Display + ": " + s.Title + "\n" + When(s), 15f, new Notices.Button(L.T("OK"), delegate
                {
                }, true, false));
            }
        }

        // ------------------------------------------------------------------
        // Tick: reminders, join offer, removing the post after the session
        // ------------------------------------------------------------------

        public override void Tick()
        {
            // Unscaled time keeps the five-second throttle running independent of the game's time
            // scale.
            float now = Time.unscaledTime;
            if (now < _next)
            {
                return;
            }

            _next = now + 5f;
            Load();

            if (now >= _nextShare)
            {
                // Own sessions are re-sent every 180 seconds so friends who come online later
                // still receive them. Share skips sessions that have ended.
                _nextShare = now + 180f;
                foreach (Session s in _list.Where(x => x.Mine))
                {
                    Share(s);
                }
            }

            bool changed = false;
            DateTime utc = DateTime.UtcNow;
            foreach (Session s in _list.ToList())
            {
                // The reminder window runs from RemindMinutes before the start until the end. With
                // 10 minutes and a 20:00 start, the first tick at or after 19:50 fires it.
                // Reminded is set and saved even when FriendReminders is off, so the check is not
                // repeated.
                if (!s.Reminded && utc >= s.StartUtc.AddMinutes(-RemindMinutes.Value) && utc < s.EndUtc)
                {
                    s.Reminded = true;
                    changed = true;
                    if (s.Mine)
                    {
                        Notices.Show("ses-r-" + s.Id, L.T("Your session starts soon"), s.Title + "\n" + When(s) + "\n" + L.T("Create your lobby so your friends can join."), 60f, new Notices.Button(L.T("OK"), delegate
                        {
                        }, true, false));
                    }
                    else if (FriendReminders.Value)
                    {
                        Notices.Show("ses-r-" + s.Id, L.T("Session starts soon"), s.Host + ": " + s.Title + "\n" + When(s), 60f, new Notices.Button(L.T("OK"), delegate
                        {
                        }, true, false));
                    }
                }

                // When the host's lobby is actually up, offer the join.
                if (!s.Mine && !s.Started && FriendReminders.Value && utc >= s.StartUtc.AddMinutes(-5) && utc < s.EndUtc)
                {
                    FriendsFeature fr = Fr;
                    FriendsFeature.Friend f = fr != null ? fr.Get(s.HostId) : null;
                    if (f != null && f.Online && !string.IsNullOrEmpty(f.LobbyId) && f.LobbyId != FriendsFeature.CurrentLobby())
                    {
                        s.Started = true;
                        // The lobby id and name are captured when the notice is shown. The friends
                        // feature is looked up again when Join is clicked, in case it was disabled
                        // meanwhile.
                        string lid = f.LobbyId;
                        string who = f.Display;
                        Notices.Show("ses-j-" + s.Id, L.T("Session started"), who + ": " + s.Title, 300f,
                            new Notices.Button(L.T("Join"), delegate
                            {
                                FriendsFeature g = Fr;
                                if (g != null)
                                {
                                    g.JoinLobby(lid, who);
                                }
                            }, true, false),
                            new Notices.Button(L.T("Later"), delegate
                            {
                            }, false, false));
                    }
                }

                // The Discord post is no longer needed once the session is over.
                if (s.Mine && utc > s.EndUtc && !string.IsNullOrEmpty(s.MsgId))
                {
                    // MsgId is cleared right after the delete is started, whatever the result, so
                    // the post is deleted only once. Save can then drop the session a day after it
                    // ends.
                    DeletePost(s.MsgId);
                    s.MsgId = string.Empty;
                    changed = true;
                }
            }

            if (changed)
            {
                Save();
            }
        }

        // ------------------------------------------------------------------
        // Discord post (webhook, shared with the lobby post)
        // ------------------------------------------------------------------

        private static DiscordPostFeature Dp
        {
            get
            {
                DiscordPostFeature d = Plugin.Get<DiscordPostFeature>();
                // Null unless the Discord post feature exists, is enabled and has a webhook URL.
                return d != null && d.Enabled.Value && d.HasUrl ? d : null;
            }
        }

        private static string J(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            string src = s ?? string.Empty;
            for (int j = 0; j < src.Length; j++)
            {
                char c = src[j];
                if (c == '"' || c == '\\')
                {
                    sb.Append('\\').Append(c);
                }
                else if (c < 32)
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                }
                else
                {
                    sb.Append(c);
                }
            }

            return sb.Append('"').ToString();
        }

        private void Announce(Session s)
        {
            DiscordPostFeature dp = Dp;
            if (dp == null || Plugin.Instance == null)
            {
                return;
            }

            // The session has no lobby yet, so Discord gets the planned time
            // (which also renders as "in 2 hours" in the client) and the host's
            // lobby name to look for once it is up.
            bool de = dp.De;
            StringBuilder body = new StringBuilder();
            // Discord renders the <t:unix:F> and <t:unix:R> tags as a full date and a relative
            // time, each in the reader's own time zone.
            body.Append("📅 <t:").Append(s.Unix).Append(":F>  (<t:").Append(s.Unix).Append(":R>)\n");
            body.Append(de ? "⏱️ Dauer: " : "⏱️ Length: ").Append(HostStatsFeature.Dur(TimeSpan.FromMinutes(s.Minutes))).Append('\n');
            body.Append(de ? "👤 Host: **" : "👤 Host: **").Append(s.Host).Append("**\n");
            if (!string.IsNullOrEmpty(s.Note))
            {
                body.Append('\n').Append(s.Note).Append('\n');
            }

            body.Append('\n').Append(de
                ? "Beitreten: On-Together → Spiel beitreten → nach der Lobby von **" + s.Host + "** suchen"
                : "Join: On-Together → Join Game → look for **" + s.Host + "**'s lobby");

            // An empty parse list in allowed_mentions means mentions inside titles or notes do not
            // ping anyone. Only the title and description are user text, and both go through J.
            string json = "{" +
                "\"content\":\"\"," +
                "\"allowed_mentions\":{\"parse\":[]}," +
                "\"embeds\":[{" +
                "\"title\":" + J("🗓️ " + (de ? "Geplant: " : "Planned: ") + s.Title) + "," +
                "\"description\":" + J(body.ToString()) + "," +
                "\"color\":6855155," +
                "\"footer\":{\"text\":\"TogetherPlus\"}" +
                "}]}";

            // ?wait=true makes Discord return the created message. The first "id" field holding
            // digits is stored as MsgId for later deletion; if no such id arrives, MsgId stays
            // empty and nothing is saved.
            Plugin.Instance.StartCoroutine(Web("POST", dp.WebhookUrl.Value.Trim() + "?wait=true", json, delegate(string reply)
            {
                Match m = Regex.Match(reply ?? string.Empty, "\"id\"\\s*:\\s*\"(\\d+)\"");
                if (m.Success)
                {
                    s.MsgId = m.Groups[1].Value;
                    Save();
                }
            }));
        }

        private void DeletePost(string msgId)
        {
            DiscordPostFeature dp = Dp;
            if (dp == null || Plugin.Instance == null || string.IsNullOrEmpty(msgId))
            {
                return;
            }

            // Sends DELETE to the webhook's message path; the reply is ignored.
            Plugin.Instance.StartCoroutine(Web("DELETE", dp.WebhookUrl.Value.Trim() + "/messages/" + msgId, null, delegate
            {
            }));
        }

        private static IEnumerator Web(string method, string url, string json, Action<string> done)
        {
            // A generic request coroutine with a 15-second timeout. A body is attached as UTF-8
            // JSON only when json is not null.
            UnityWebRequest r = new UnityWebRequest(url, method)
            {
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 15
            };
            using (r)
            {
                if (json != null)
                {
                    r.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                    r.SetRequestHeader("Content-Type", "application/json");
                }

                yield return r.SendWebRequest();
                // A failure is logged with its response code, but done is still called with
                // whatever body arrived; exceptions from done are swallowed.
                if (r.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogDebug("Sessions Discord: " + r.responseCode);
                }

                try
                {
                    done(r.downloadHandler != null ? r.downloadHandler.text : string.Empty);
                }
                catch
                {
                }
            }
        }
    }
}
