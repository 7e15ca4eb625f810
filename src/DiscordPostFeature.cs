/*
 * Keeps one Discord webhook message in step with the lobby the local player hosts: Tick polls
 * every 5 seconds, posts an "open" message once hosting has lasted 8 seconds, edits it when its
 * content changes, and closes it when hosting stops or the lobby id changes. Closing either
 * deletes the message or edits it into a "closed" summary. All web calls share one in-flight slot
 * (_req and its _done callback) that Tick drains, so only one request runs at a time and public
 * actions return while one is pending. The open message's id and details go to a shared file, so a
 * post left from an earlier run is closed first. Each close reports the session to the friends
 * mailbox site, whose reply becomes a ranking message that is edited in place or posted again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;

namespace TogetherPlus
{
    // Lobbies are invisible to people outside On-Together: the list only exists while
    // Steam says so. The host optionally keeps a message in a Discord channel with a
    // webhook - opened, updated with the player count, closed when the lobby ends -
    // so the link to share lives where people already are.
    //
    // The webhook URL is a secret: anyone with it can post into that channel - it
    // lives only in this client's config.
    sealed class DiscordPostFeature : Feature
    {
        public override string Id { get { return "DiscordPost"; } }
        public override string Title { get { return "Discord lobby post"; } }
        public override string Description
        {
            get
            {
                return "Host: posts your lobby into a Discord channel (webhook) with the player count, "
                    + "and marks it closed when the lobby ends.";
            }
        }
        public ConfigEntry<string> WebhookUrl;
        public ConfigEntry<string> Mention;
        public ConfigEntry<string> Note;
        public ConfigEntry<string> PostLanguage;
        public ConfigEntry<string> RankingTarget;
        public ConfigEntry<string> RankingWebhookUrl;
        public ConfigEntry<bool> UpdateCount;
        public ConfigEntry<bool> DeleteOnClose;
        public ConfigEntry<bool> ShowWho;
        public ConfigEntry<bool> Ranking;
        /// <summary>
        /// Short status text written only by request callbacks: "posted", "closed", "closed
        /// (deleted)", "error (no id)" or "error " plus the HTTP code; empty until the first
        /// request finishes.
        /// </summary>
        public string State = string.Empty;

        /// <summary>
        /// _msgId is the Discord id of the open post, null when none is open. _postedLobby is the
        /// lobby id it was posted for, empty after a restart. _lastBody is the last JSON that
        /// Discord accepted, compared against new bodies to skip edits that change nothing.
        /// </summary>
        string _msgId, _postedLobby, _lastBody;
        /// <summary>
        /// The one request in flight. Tick polls it, runs _done once it is done, then disposes it.
        /// Senders overwrite both fields, so callers check _req == null first.
        /// </summary>
        UnityWebRequest _req;
        Action<UnityWebRequest> _done;
        /// <summary>
        /// _next paces Tick's main work (5 s, or 60 s after a failed post). _nextEdit keeps edits
        /// at least 15 s apart. _openSince is the unscaled time hosting was first seen, 0 while not
        /// hosting.
        /// </summary>
        float _next, _nextEdit, _openSince;
        /// <summary>
        /// Wall-clock start of hosting, shown as "since HH:mm" in the open post; MinValue while not
        /// hosting.
        /// </summary>
        DateTime _openedAt = DateTime.MinValue;
        /// <summary>
        /// Makes Tick read the restart file only once for this instance.
        /// </summary>
        bool _staleChecked;
        /// <summary>
        /// Snapshot taken when the post is sent, so the closed summary and the ranking report use
        /// the name, host and start of that post even if they change later.
        /// </summary>
        string _postedName, _postedHost;
        /// <summary>
        /// _closedAt is set only while closing a post found in the restart file; it is the file's
        /// last write time, used as the end instead of now.
        /// </summary>
        DateTime _postedAt = DateTime.MinValue, _closedAt = DateTime.MinValue;
        /// <summary>
        /// Next time the restart file is rewritten while the post is open, so its write time tracks
        /// when the lobby was last seen.
        /// </summary>
        float _nextAlive;
        /// <summary>
        /// A mailbox request built but not sent yet; Tick sends it on a later frame when the slot
        /// is free and ignores its reply.
        /// </summary>
        UnityWebRequest _queued;
        /// <summary>
        /// Time of the last edit attempt, used for the 5-minute rule on edits where only the
        /// running time moved.
        /// </summary>
        float _lastEditAt;

        /// <summary>
        /// PostLanguage and RankingTarget are bound directly on the ConfigFile so they can carry an
        /// AcceptableValueList, which limits them to the listed values.
        /// </summary>
        protected override void BindSettings(ConfigFile cfg)
        {
            WebhookUrl = Bind(cfg, "WebhookUrl", string.Empty,
                "Discord webhook link (Channel settings > Integrations > Webhooks > Copy URL). "
                + "Empty = off. Keep it secret.");
            Mention = Bind(cfg, "Mention", string.Empty,
                "Optional ping in the post, e.g. @here or a role like <@&123456789>. Empty = no ping.");
            Note = Bind(cfg, "Note", string.Empty,
                "Optional extra line in the post, e.g. 'Voice chat on, everybody welcome'.");
            UpdateCount = Bind(cfg, "UpdateCount", true, "Keep the player count in the post up to date.");
            PostLanguage = cfg.Bind(Plugin.Sec(Title), "PostLanguage", "Auto",
                new ConfigDescription(
                    "Language of the Discord posts. Auto = the language of the mod.",
                    new AcceptableValueList<string>("Auto", "English", "Deutsch")));
            Ranking = Bind(cfg, "HostRanking", true,
                "Keep a host ranking in the channel (most lobbies hosted this week / month / all time). "
                + "Counts lobbies open 5 minutes or longer. Needs the friends mailbox.");
            RankingTarget = cfg.Bind(Plugin.Sec(Title), "RankingTarget", "Same",
                new ConfigDescription("Where the host ranking goes: Same = the lobby webhook, Other = its own "
                    + "webhook (RankingWebhookUrl), e.g. a separate leaderboard channel.",
                    new AcceptableValueList<string>("Same", "Other")));
            RankingWebhookUrl = Bind(cfg, "RankingWebhookUrl", string.Empty,
                "Second Discord webhook just for the host ranking (only used when RankingTarget = Other). Keep it secret.");
            ShowWho = Bind(cfg, "ShowWho", true,
                "Show who is in the lobby - names only of players who allow it (Lobby check settings), the others as a number.");
            DeleteOnClose = Bind(cfg, "DeleteOnClose", true,
                "Delete the post when the lobby ends. Off (or if deleting fails): the post is changed to 'closed' "
                + "with host, date and time.");
        }

        /// <summary>
        /// Accepts only https on discord.com or discordapp.com (optionally with a ptb. or canary.
        /// prefix), then /api/webhooks/, a numeric id, and a token of word characters or hyphens
        /// with nothing after it. A trailing slash or query string fails the match.
        /// </summary>
        static readonly Regex Hook =
            new Regex(@"^https://(ptb\.|canary\.)?discord(app)?\.com/api/webhooks/\d+/[\w-]+$");

        /// <summary>
        /// Both trim before testing. Url returns the trimmed text even when it is not a webhook, so
        /// callers test HasUrl first.
        /// </summary>
        public bool HasUrl { get { return Hook.IsMatch((WebhookUrl.Value ?? string.Empty).Trim()); } }
        string Url { get { return (WebhookUrl.Value ?? string.Empty).Trim(); } }

        public bool RankingOwn { get { return RankingTarget.Value == "Other"; } }
        public bool HasRankingUrl { get { return Hook.IsMatch((RankingWebhookUrl.Value ?? string.Empty).Trim()); } }
        /// <summary>
        /// When "Other" is chosen but the second URL is not a webhook, RankUrl falls back to the
        /// lobby webhook, while HasRankUrl reports false, so PostRanking stops before using it.
        /// </summary>
        string RankUrl { get { return RankingOwn && HasRankingUrl ? (RankingWebhookUrl.Value ?? string.Empty).Trim() : Url; } }
        bool HasRankUrl { get { return RankingOwn ? HasRankingUrl : HasUrl; } }

        /// <summary>
        /// Restart file written by SaveId and read once by Tick.
        /// </summary>
        static string IdFile { get { return Plugin.SharedFile("togetherplus-discord-post"); } }

        // ---------- payloads ----------

        static string J(string s)
        {
            // Builds a quoted JSON string literal: quotes and backslashes are escaped, newlines
            // become \n, carriage returns are dropped, and tabs and other control characters below
            // 32 become a space. Null becomes "". Example: He said "hi" then a tab then ok gives
            // "He said \"hi\" ok".
            var o = new StringBuilder("\"");
            string t = s ?? string.Empty;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                switch (c)
                {
                    case '"': o.Append("\\\""); break;
                    case '\\': o.Append("\\\\"); break;
                    case '\n': o.Append("\\n"); break;
                    case '\r': break;
                    case '\t': o.Append(' '); break;
                    default: if (c < 32) o.Append(' '); else o.Append(c); break;
                }
            }
            return o.Append('"').ToString();
        }

        /// <summary>
        /// Runs Game.Strip, then removes any text between angle brackets and trims. Null becomes an
        /// empty string.
        /// </summary>
        static string Plain(string s)
        {
            return Regex.Replace(Game.Strip(s ?? string.Empty), "<[^>]+>", string.Empty).Trim();
        }

        /// <summary>
        /// "Deutsch" forces German and "English" forces English; "Auto", null or any other value
        /// follows L.German.
        /// </summary>
        public bool De
        {
            get
            {
                string v = PostLanguage.Value ?? "Auto";
                return v == "Deutsch" || (v != "English" && L.German);
            }
        }

        /// <summary>
        /// Returns an empty string unless HostStatsFeature exists, is enabled, has InDiscordPost on
        /// and LivePeak is above 0. Otherwise it returns one newline-terminated line with peak and
        /// visitors. Only the closed summary uses it.
        /// </summary>
        static string StatsLine(bool de)
        {
            HostStatsFeature s = Plugin.Get<HostStatsFeature>();
            if (s == null || !s.Enabled.Value || !s.InDiscordPost.Value || HostStatsFeature.LivePeak <= 0) return string.Empty;
            return "👥 " + (de ? "Max. gleichzeitig: " : "Most at once: ") + HostStatsFeature.LivePeak
                + "  ·  " + (de ? "Besucher: " : "Visitors: ") + HostStatsFeature.LiveVisitors + "\n";
        }

        /// <summary>
        /// Builds the whole webhook JSON by hand. With open true it builds the "is open" embed with
        /// fields from the live lobby. With open false it builds the closed summary from the
        /// snapshot fields. The mention block, footer and timestamp are shared.
        /// </summary>
        string Body(bool open, string lobby)
        {
            MultiplayerManager mgr = MonoSingleton<MultiplayerManager>.I;
            string name = Plain(mgr != null ? mgr.LobbyName : null);
            if (name.Length == 0) name = "On-Together";
            // max stays 0 when the lobby id is not a number or the Steam call throws; then the
            // field shows "3" instead of "3 / 8".
            int players = Game.Players().Count;
            int max = 0;
            try
            {
                ulong id;
                if (ulong.TryParse(lobby, out id)) max = SteamMatchmaking.GetLobbyMemberLimit(new CSteamID(id));
            }
            catch { }
            SocialFeature social = Plugin.Get<SocialFeature>();

            bool de = De;
            var sb = new StringBuilder("{");
            // The ping goes only into open posts. "everyone" enters the parse list only when the
            // ping contains @here or @everyone, and a role id from <@&id> is listed under roles.
            // Example: "<@&42> hi" gives parse [] and roles ["42"]. Closed edits send empty
            // content and an empty parse list.
            string ping = (Mention.Value ?? string.Empty).Trim();
            sb.Append("\"content\":").Append(J(open && ping.Length > 0 ? ping : string.Empty)).Append(',');
            sb.Append("\"allowed_mentions\":{\"parse\":[")
              .Append(open && (ping.Contains("@here") || ping.Contains("@everyone")) ? "\"everyone\"" : "").Append("]");
            Match role = Regex.Match(ping, @"<@&(\d+)>");
            if (open && role.Success) sb.Append(",\"roles\":[").Append(J(role.Groups[1].Value)).Append("]");
            sb.Append("},");

            sb.Append("\"embeds\":[{");
            if (open)
            {
                sb.Append("\"title\":").Append(J("🟢 " + name + (de ? " ist offen" : " is open"))).Append(',');
                var desc = new StringBuilder();
                if (!string.IsNullOrEmpty(Note.Value)) desc.Append(Plain(Note.Value)).Append("\n\n");
                if (social != null && !string.IsNullOrEmpty(social.LobbyInfo.Value))
                    desc.Append(Plain(social.LobbyInfo.Value)).Append("\n\n");
                desc.Append(de
                    ? "Beitreten: On-Together → Spiel beitreten → nach **" + name + "** suchen"
                    : "Join: On-Together → Join Game → search for **" + name + "**");
                sb.Append("\"description\":").Append(J(desc.ToString())).Append(',');
                sb.Append("\"color\":15233820,");
                sb.Append("\"fields\":[");
                sb.Append("{\"name\":").Append(J(de ? "Spieler" : "Players")).Append(",\"value\":")
                  .Append(J(players + (max > 0 ? " / " + max : ""))).Append(",\"inline\":true},");
                sb.Append("{\"name\":").Append(J(de ? "Host" : "Host")).Append(",\"value\":").Append(J(Plain(Game.SelfName()))).Append(",\"inline\":true},");
                // Example: opened 20:10, now 21:15 gives "since 20:10 (1h 05m)"; after 40 minutes,
                // "(40m)". Duration later blanks this bracket when bodies are compared.
                DateTime opened = _openedAt == DateTime.MinValue ? DateTime.Now : _openedAt;
                TimeSpan running = DateTime.Now - opened;
                string since = (de ? "seit " : "since ") + opened.ToString("HH:mm")
                    + " (" + (running.TotalHours >= 1 ? (int)running.TotalHours + "h " + running.Minutes.ToString("00") + "m" : running.Minutes + "m") + ")";
                sb.Append("{\"name\":").Append(J(de ? "Offen" : "Open")).Append(",\"value\":")
                  .Append(J(since)).Append(",\"inline\":true}");
                // Joins the names from LobbyWho.Summary, then the weiter and ohneTP counts with
                // their labels, separated by " + ". The field is left out when all are empty, and
                // its value is cut to 1000 characters.
                if (social != null && ShowWho.Value)
                {
                    List<string> names;
                    int weiter, ohneTP;
                    LobbyWho.Summary(social, out names, out weiter, out ohneTP);
                    var who = new StringBuilder();
                    if (names.Count > 0) who.Append(Plain(string.Join(", ", names.ToArray())));
                    if (weiter > 0) who.Append(who.Length > 0 ? " + " : "").Append(weiter).Append(de ? " weitere" : " more");
                    if (ohneTP > 0) who.Append(who.Length > 0 ? " + " : "").Append(ohneTP).Append(de ? " ohne TogetherPlus" : " without TogetherPlus");
                    if (who.Length > 0)
                        sb.Append(",{\"name\":").Append(J(de ? "Wer ist hier" : "Who is here")).Append(",\"value\":").Append(J(who.Length > 1000 ? who.ToString().Substring(0, 1000) : who.ToString())).Append(",\"inline\":false}");
                }
                if (social != null && !string.IsNullOrEmpty(social.LobbyHours.Value))
                    sb.Append(",{\"name\":").Append(J(de ? "Öffnungszeiten" : "Opening hours"))
                      .Append(",\"value\":").Append(J(Plain(social.LobbyHours.Value))).Append(",\"inline\":false}");
                if (social != null && !string.IsNullOrEmpty(social.LobbyRules.Value))
                    sb.Append(",{\"name\":").Append(J(de ? "Regeln" : "Rules"))
                      .Append(",\"value\":").Append(J(Plain(social.LobbyRules.Value))).Append(",\"inline\":false}");
                // Closes the fields array; the trailing comma leads into the shared footer.
                sb.Append("],");
            }
            else
            {
                // Without a snapshot (for example a restart file with fewer than five parts), the
                // current lobby name, own name and now are used instead.
                string nm = string.IsNullOrEmpty(_postedName) ? name : _postedName;
                string host = string.IsNullOrEmpty(_postedHost) ? Plain(Game.SelfName()) : _postedHost;
                DateTime opened = _postedAt == DateTime.MinValue ? DateTime.Now : _postedAt;
                DateTime end = _closedAt != DateTime.MinValue ? _closedAt : DateTime.Now;
                TimeSpan len = end - opened;
                // Example: 19:00 to 21:07 gives "2h 07m". A span under an hour shows minutes,
                // clamped at 0 if the end is before the start.
                string length = len.TotalHours >= 1 ? (int)len.TotalHours + "h " + len.Minutes.ToString("00") + "m" : Math.Max(0, len.Minutes) + "m";
                // Unix seconds go into Discord <t:…:D> and <t:…:t> tags, which Discord shows in
                // each reader's own time zone.
                long a = Unix(opened), z = Unix(end);
                string line = (de ? "Gehostet von **" : "Hosted by **") + host + "**\n"
                    + "📅 <t:" + a + ":D>\n"
                    + "🕒 <t:" + a + ":t> – <t:" + z + ":t>  (" + length + ")"
                    + "\n" + StatsLine(de)
                    + "\n" + (de ? "Die Lobby ist beendet. Bis zum nächsten Mal!" : "The lobby has ended. See you next time!");
                sb.Append("\"title\":").Append(J("⚫ " + nm + (de ? " ist geschlossen" : " is closed"))).Append(',');
                sb.Append("\"description\":").Append(J(line)).Append(',');
                sb.Append("\"color\":9539985,");
            }
            // The footer shows local time and the timestamp is UTC; Strip removes both before
            // comparing bodies, because they differ on every build.
            sb.Append("\"footer\":{\"text\":").Append(J("TogetherPlus · " + (de ? "aktualisiert " : "updated ") + DateTime.Now.ToString("HH:mm"))).Append("},");
            sb.Append("\"timestamp\":").Append(J(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)));
            sb.Append("}]}");
            return sb.ToString();
        }

        // ---------- web ----------

        void Send(string method, string url, string json, Action<UnityWebRequest> done)
        {
            // Expects the slot to be free: it replaces _req and _done, so a request already in
            // flight would lose its callback. A body is attached only when json is given (DELETE
            // sends none). The response is always buffered, because POST with ?wait=true returns
            // the message JSON whose id is read. The request times out after 15 s.
            _req = new UnityWebRequest(url, method);
            if (json != null)
            {
                _req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                _req.SetRequestHeader("Content-Type", "application/json");
            }
            _req.downloadHandler = new DownloadHandlerBuffer();
            _req.SetRequestHeader("User-Agent", "TogetherPlus/1.5.3");
            _req.timeout = 15;
            _done = done;
            _req.SendWebRequest();
        }

        /// <summary>
        /// Sends a request built elsewhere (the mailbox site) through the same slot; null is
        /// ignored and no callback runs.
        /// </summary>
        void SendReq(UnityWebRequest r, Action<UnityWebRequest> done)
        {
            if (r == null) return;
            _req = r;
            _done = done;
            _req.SendWebRequest();
        }

        /// <summary>
        /// Needs both a transport success and a 2xx status; a 404 therefore counts as a failure
        /// here.
        /// </summary>
        bool Ok(UnityWebRequest r) { return r.result == UnityWebRequest.Result.Success && r.responseCode >= 200 && r.responseCode < 300; }

        /// <summary>
        /// Converts local time to UTC and counts whole seconds since 1970-01-01 UTC; 00:00:10 UTC
        /// on that day gives 10.
        /// </summary>
        static long Unix(DateTime local) { return (long)(local.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        /// <summary>
        /// Keeps user text from breaking the one-line, |-separated restart file.
        /// </summary>
        static string Safe(string s) { return (s ?? string.Empty).Replace("|", "/").Replace("\n", " "); }

        // Remembered across restarts: after a crash the post is still there on
        // Discord while the mod starts with _msgId == null, and writing a second
        // post before finding the stale one would leave two open posts around.
        void SaveId(string id)
        {
            try
            {
                // Format: hash of the webhook URL | message id | name | start ticks | host. Null
                // deletes the file; file errors are ignored.
                if (id == null) File.Delete(IdFile);
                else File.WriteAllText(IdFile, Url.GetHashCode() + "|" + id + "|" + Safe(_postedName) + "|" + _postedAt.Ticks + "|" + Safe(_postedHost));
            }
            catch { }
        }

        /// <summary>
        /// Start and end are captured before any request is sent. after is wrapped so Report runs
        /// after the caller's callback on every path that finishes the close. With DeleteOnClose,
        /// DELETE is tried first: a 404 counts as already deleted, and any other failure falls back
        /// to the PATCH. The PATCH path clears the restart file even when it fails, so a close is
        /// never retried.
        /// </summary>
        void Close(string id, Action after)
        {
            DateTime start = _postedAt;
            DateTime end = _closedAt != DateTime.MinValue ? _closedAt : DateTime.Now;
            Action inner = after;
            after = delegate
            {
                if (inner != null) inner();
                Report(start, end);
            };
            Action edit = delegate
            {
                Send("PATCH", Url + "/messages/" + id, Body(false, _postedLobby ?? string.Empty), delegate(UnityWebRequest r)
                {
                    State = Ok(r) ? "closed" : "error " + r.responseCode;
                    SaveId(null);
                    if (after != null) after();
                });
            };
            if (!DeleteOnClose.Value) { edit(); return; }
            Send("DELETE", Url + "/messages/" + id, null, delegate(UnityWebRequest r)
            {
                if (Ok(r) || r.responseCode == 404)
                {
                    State = "closed (deleted)";
                    SaveId(null);
                    if (after != null) after();
                }
                else edit();
            });
        }

        // ---------- host ranking ----------

        string Board
        {
            get
            {
                // First 32 hex characters, lower case, of SHA-256 over "tpboard|" plus the ranking
                // webhook URL. The same webhook gives the same board key on every client, and the
                // site receives only this key, never the URL.
                using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("tpboard|" + RankUrl))).Replace("-", "").Substring(0, 32).ToLowerInvariant();
            }
        }

        FriendsFeature Mail
        {
            // Null unless the Friends feature exists, is enabled and has its mailbox on; every
            // ranking step stops on null.
            get { FriendsFeature f = Plugin.Get<FriendsFeature>(); return f != null && f.Enabled.Value && f.MailboxOn ? f : null; }
        }

        void Report(DateTime start, DateTime end)
        {
            // Skips when ranking is off, no start is known, or the session lasted under 5 minutes;
            // 19:00 to 19:04:59 is not counted.
            if (!Ranking.Value || start == DateTime.MinValue || (end - start).TotalMinutes < 5) return;
            FriendsFeature mail = Mail;
            if (mail == null) return;
            // Sends board key, host name and Unix start/end to /hosted; on a 200 reply the ranking
            // post is refreshed without chat messages.
            string body = "{\"board\":" + J(Board) + ",\"name\":" + J(_postedHost ?? Plain(Game.SelfName()))
                + ",\"start\":" + Unix(start) + ",\"end\":" + Unix(end) + "}";
            SendReq(mail.SiteRequest("/hosted", body), delegate(UnityWebRequest r)
            {
                if (r.responseCode == 200) PostRanking(false);
            });
        }

        // Replaces the channel's ranking post with the current top-5 table. One message
        // per board is remembered on the mailbox site so it gets edited, not repeated.
        public void PostRanking(bool say)
        {
            // say controls the chat feedback; Report passes false. The call returns quietly while
            // another request is in flight.
            FriendsFeature mail = Mail;
            if (mail == null) { if (say) Game.Say("The host ranking needs the friends mailbox (Friends feature, mailbox on).", 3.2f); return; }
            if (!HasRankUrl) { if (say) Game.Say(RankingOwn ? "Paste the second webhook for the ranking first." : "That is not a Discord webhook link.", 3.2f); return; }
            if (_req != null) return;
            // Local UTC offset in minutes, e.g. 120 for UTC+2, passed to the site as tz.
            int offset = (int)Math.Round(TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes);
            SendReq(mail.SiteRequest("/board/" + Board + "?tz=" + offset, null), delegate(UnityWebRequest r)
            {
                if (r.responseCode != 200) { if (say) Game.Say("The ranking could not be loaded (" + r.responseCode + ").", 3.2f); return; }
                string json = r.downloadHandler.text ?? string.Empty;
                // The site's reply can hold the board's remembered message id under "msg"; empty
                // or missing means a new message is posted.
                Match pm = Regex.Match(json, "\"msg\"\\s*:\\s*\"(\\d*)\"");
                string existing = pm.Success ? pm.Groups[1].Value : string.Empty;
                string body = RankingBody(json);
                Action post = delegate
                {
                    // ?wait=true makes Discord return the created message, whose id is stored on
                    // the site through _queued so later refreshes edit it.
                    Send("POST", RankUrl + "?wait=true", body, delegate(UnityWebRequest p)
                    {
                        Match im = Regex.Match(p.downloadHandler.text ?? string.Empty, "\"id\"\\s*:\\s*\"(\\d+)\"");
                        if (!Ok(p) || !im.Success) { if (say) Game.Say("Discord did not accept the webhook (" + p.responseCode + ").", 3.2f); return; }
                        FriendsFeature m2 = Mail;
                        if (m2 != null) _queued = m2.SiteRequest("/board/" + Board + "/msg", "{\"id\":" + J(im.Groups[1].Value) + "}");
                        if (say) Game.Say("Host ranking posted.", 3.2f);
                    });
                };
                if (existing.Length == 0) { post(); return; }
                // The existing message is edited; a 404 (deleted in Discord) posts a new one, and
                // other failures are dropped silently.
                Send("PATCH", RankUrl + "/messages/" + existing, body, delegate(UnityWebRequest p)
                {
                    if (Ok(p)) { if (say) Game.Say("Host ranking updated.", 3.2f); return; }
                    if (p.responseCode == 404) post();
                });
            });
        }

        /// <summary>
        /// Reads the first "key": digits pair anywhere in obj; a missing key or a number too big
        /// for int gives 0. Example: {"lobbies":3,"minutes":95} gives 3 for lobbies.
        /// </summary>
        static int Num(string obj, string key)
        {
            Match m = Regex.Match(obj, "\"" + key + "\"\\s*:\\s*(\\d+)");
            int v; return m.Success && int.TryParse(m.Groups[1].Value, out v) ? v : 0;
        }
        static string Str(string obj, string key)
        {
            // Captures a quoted value with backslash escapes and unescapes it with Regex.Unescape;
            // missing gives an empty string.
            Match m = Regex.Match(obj, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : string.Empty;
        }

        /// <summary>
        /// For week, month and life, finds the array up to its first "]" outside quoted strings and
        /// reads each brace pair in it, with no nesting, as one row. At most 5 rows are kept, and "Nobody yet" is shown
        /// when none are found.
        /// </summary>
        string RankingBody(string json)
        {
            bool de = De;
            var sb = new StringBuilder("{\"content\":\"\",\"allowed_mentions\":{\"parse\":[]},\"embeds\":[{");
            sb.Append("\"title\":").Append(J(de ? "🏆 Host-Rangliste" : "🏆 Host ranking")).Append(',');
            sb.Append("\"description\":").Append(J(de
                ? "Wer hat die meisten Lobbys gehostet? Es zählen Lobbys ab 5 Minuten."
                : "Who hosted the most lobbies? Lobbies of 5 minutes or longer count.")).Append(',');
            sb.Append("\"color\":16761088,\"fields\":[");
            string[][] cols = { new[] { "week", de ? "Diese Woche" : "This week" }, new[] { "month", de ? "Dieser Monat" : "This month" }, new[] { "life", de ? "Gesamt" : "All time" } };
            for (int c = 0; c < cols.Length; c++)
            {
                Match arr = Regex.Match(json, "\"" + cols[c][0] + "\"\\s*:\\s*\\[((?:[^\\]\"]|\"(?:[^\"\\\\]|\\\\.)*\")*)\\]");
                var rows = new StringBuilder();
                int rank = 0;
                if (arr.Success)
                {
                    foreach (Match ent in Regex.Matches(arr.Groups[1].Value, @"\{(?:[^}""]|""(?:[^""\\]|\\.)*"")*\}"))
                    {
                        if (rank >= 5) break;
                        // Example: first row with lobbies 3 and minutes 95 gives "🥇 **Name** – 3
                        // lobbies · 1h 35m". Asterisks are removed from names so the bold markup
                        // stays intact.
                        string medal = rank == 0 ? "🥇" : rank == 1 ? "🥈" : rank == 2 ? "🥉" : (rank + 1) + ".";
                        int lobbies = Num(ent.Value, "lobbies");
                        int minutes = Num(ent.Value, "minutes");
                        string spent = minutes >= 60 ? (minutes / 60) + "h " + (minutes % 60).ToString("00") + "m" : minutes + "m";
                        rows.Append(medal).Append(" **").Append(Plain(Str(ent.Value, "name")).Replace("*", "")).Append("** – ")
                            .Append(lobbies).Append(de ? (lobbies == 1 ? " Lobby" : " Lobbys") : (lobbies == 1 ? " lobby" : " lobbies"))
                            .Append(" · ").Append(spent).Append('\n');
                        rank++;
                    }
                }
                if (rank == 0) rows.Append(de ? "Noch niemand" : "Nobody yet");
                if (c > 0) sb.Append(',');
                sb.Append("{\"name\":").Append(J(cols[c][1])).Append(",\"value\":").Append(J(rows.ToString().TrimEnd())).Append(",\"inline\":true}");
            }
            sb.Append("],\"footer\":{\"text\":").Append(J("TogetherPlus · " + (de ? "aktualisiert " : "updated ") + DateTime.Now.ToString(de ? "dd.MM.yyyy HH:mm" : "yyyy-MM-dd HH:mm"))).Append("}}]}");
            return sb.ToString();
        }

        // Checks that Discord accepts the URL as a webhook and lets it post, without
        // needing a real lobby. Nothing else is touched.
        public void TestRanking()
        {
            // Uses RankingWebhookUrl directly, whatever RankingTarget says; the empty parse list
            // means the test pings nobody.
            if (!HasRankingUrl) { Game.Say("That is not a Discord webhook link.", 3.2f); return; }
            if (_req != null) return;
            Send("POST", RankingWebhookUrl.Value.Trim() + "?wait=true",
                "{\"content\":" + J(De ? "✅ TogetherPlus ist verbunden - hier erscheint die Host-Rangliste."
                    : "✅ TogetherPlus is connected - the host ranking will show up here.") + ",\"allowed_mentions\":{\"parse\":[]}}",
                delegate(UnityWebRequest r) { Game.Say(Ok(r) ? "Test post sent to Discord." : "Discord did not accept the webhook (" + r.responseCode + ").", 3.2f); });
        }

        public void Test()
        {
            // Same test for the lobby webhook; it only posts a message and changes no state apart
            // from the request slot.
            if (!HasUrl) { Game.Say("That is not a Discord webhook link.", 3.2f); return; }
            if (_req != null) return;
            Send("POST", Url + "?wait=true",
                "{\"content\":" + J(De ? "✅ TogetherPlus ist verbunden - hier erscheinen deine Lobbys."
                    : "✅ TogetherPlus is connected - your lobbies will show up here.") + ",\"allowed_mentions\":{\"parse\":[]}}",
                delegate(UnityWebRequest r) { Game.Say(Ok(r) ? "Test post sent to Discord." : "Discord did not accept the webhook (" + r.responseCode + ").", 3.2f); });
        }

        public override void OnDisabled()
        {
            // Toggling off while hosting: try to close the post we opened.
            if (_msgId != null && _req == null && HasUrl)
            {
                // _msgId is cleared before Close so nothing treats the post as still open while it
                // is being closed.
                string id = _msgId;
                _msgId = null;
                Close(id, null);
            }
        }

        public override void Tick()
        {
            // Each frame does at most one step: finish the pending request, send a queued one, or
            // the 5-second work. Callback exceptions are logged, and the request is disposed in
            // every case.
            if (_req != null)
            {
                if (!_req.isDone) return;
                UnityWebRequest r = _req;
                _req = null;
                try { if (_done != null) _done(r); }
                catch (Exception e) { Plugin.Log.LogDebug("Discord post: " + e.Message); }
                r.Dispose();
                return;
            }
            if (_queued != null)
            {
                UnityWebRequest q = _queued;
                _queued = null;
                SendReq(q, delegate(UnityWebRequest r) { });
                return;
            }

            float now = Time.unscaledTime;
            // Without a valid webhook nothing runs, including the restart-file check.
            if (now < _next || !HasUrl) return;
            _next = now + 5f;

            // On the first due tick, a restart file is honoured only if its URL hash matches the
            // current webhook and no post is open. It is closed with the file's last write time as
            // the end, and _closedAt is reset afterwards so later closes use now. Any other file
            // is deleted.
            if (!_staleChecked)
            {
                _staleChecked = true;
                try
                {
                    if (File.Exists(IdFile))
                    {
                        string[] kept = File.ReadAllText(IdFile).Split('|');
                        if (kept.Length >= 2 && kept[0] == Url.GetHashCode().ToString() && _msgId == null)
                        {
                            _postedLobby = string.Empty;   // unknown after a restart
                            if (kept.Length >= 5)
                            {
                                _postedName = kept[2];
                                long t;
                                _postedAt = long.TryParse(kept[3], out t) && t > 0 ? new DateTime(t) : DateTime.MinValue;
                                _postedHost = kept[4];
                            }
                            try { _closedAt = File.GetLastWriteTime(IdFile); } catch { _closedAt = DateTime.MinValue; }
                            Close(kept[1], delegate { _closedAt = DateTime.MinValue; });
                            return;
                        }
                        SaveId(null);   // not ours, or already handled
                    }
                }
                catch { }
            }

            // Losing host status or moving to another lobby closes the post. The return makes a
            // new post wait at least for the next tick.
            string lobby = FriendsFeature.CurrentLobby();
            bool hosting = GtNet.IsHost && lobby.Length > 0;
            if (_msgId != null && (!hosting || lobby != _postedLobby))
            {
                string id = _msgId;
                _msgId = null;
                Close(id, null);
                return;
            }
            // Resetting here means a later session waits 8 s again and gets a fresh start time.
            if (!hosting)
            {
                _openSince = 0f;     // restart the 8 s settle for the next session
                _openedAt = DateTime.MinValue;
                return;
            }
            if (_openSince == 0f) { _openSince = now; _openedAt = DateTime.Now; }

            if (_msgId == null)
            {
                // With the 5-second pacing, the first post comes on the first tick at or after 8
                // s, e.g. at 10 s.
                if (now - _openSince < 8f) return;   // let the lobby settle before announcing it
                string body = Body(true, lobby);
                // The lobby id is captured so the post is tied to the lobby it was built for. The
                // snapshot fields are set before the request; after a failed post they are
                // overwritten on the next try.
                string room = lobby;
                MultiplayerManager mgr = MonoSingleton<MultiplayerManager>.I;
                _postedName = Plain(mgr != null ? mgr.LobbyName : null);
                if (_postedName.Length == 0) _postedName = "On-Together";
                _postedHost = Plain(Game.SelfName());
                _postedAt = _openedAt == DateTime.MinValue ? DateTime.Now : _openedAt;
                Send("POST", Url + "?wait=true", body, delegate(UnityWebRequest r)
                {
                    if (!Ok(r))
                    {
                        State = "error " + r.responseCode;
                        // A failed post retries after 60 s. A reply without an id leaves _msgId
                        // null, so the next tick tries again after 5 s.
                        _next = Time.unscaledTime + 60f;
                        Plugin.Log.LogWarning("Discord post failed: " + r.responseCode + " " + r.error);
                        return;
                    }
                    Match m = Regex.Match(r.downloadHandler.text ?? string.Empty, "\"id\"\\s*:\\s*\"(\\d+)\"");
                    if (!m.Success) { State = "error (no id)"; return; }
                    _msgId = m.Groups[1].Value;
                    _postedLobby = room;
                    _lastBody = body;
                    State = "posted";
                    SaveId(_msgId);
                });
            }
            else
            {
                // Rewriting every 60 s keeps the file's last write time within about a minute of
                // when the lobby was last seen, which becomes the end time after a crash.
                if (now >= _nextAlive) { _nextAlive = now + 60f; SaveId(_msgId); }  // keep the restart file fresh
                if (!UpdateCount.Value || now < _nextEdit) return;
                string body = Body(true, lobby);
                // The running time changes every minute. Edits wait at least 15 s, and
                // when only the running time moved, 5 minutes since the last edit.
                bool timeOnly = Strip(Duration(body)) == Strip(Duration(_lastBody));
                // Example: only "(12m)" became "(13m)", so the edit waits until 300 s have passed
                // since the last one; a player count going from 3 to 4 is sent once 15 s have
                // passed. _lastBody changes only on success, so a failed edit is tried again.
                if (Strip(body) == Strip(_lastBody) || (timeOnly && now - _lastEditAt < 300f)) return;
                _lastEditAt = now;
                _nextEdit = now + 15f;
                Send("PATCH", Url + "/messages/" + _msgId, body, delegate(UnityWebRequest r)
                {
                    if (Ok(r)) { _lastBody = body; State = "posted"; }
                    else State = "error " + r.responseCode;
                });
            }
        }

        // Running times like (4h 05m) and the footer/timestamp always differ, so they
        // are removed before comparing the body to the one already posted.
        static string Duration(string body) { return Regex.Replace(body ?? string.Empty, @"\((\d+h )?\d+m\)", "()"); }
        /// <summary>
        /// Removes the "footer" object and the "timestamp" string, which change on every build. The
        /// comma left behind is the same in both bodies, so the comparison is not affected.
        /// </summary>
        static string Strip(string body)
        {
            return Regex.Replace(body ?? string.Empty, @"""(footer|timestamp)"":(\{[^}]*\}|""[^""]*"")", string.Empty);
        }
    }
}
