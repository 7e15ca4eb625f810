/*
 * Moves the whole group to a new lobby after the host picks a player who has the mod. Messages
 * travel two ways. The offer and the new lobby id go to single players through
 * FriendsFeature.SendTo and arrive in OnOffer and OnNewLobby. The accept, decline and go messages
 * are broadcast with GtNet.Send and arrive in OnRemote. One _step value drives every role: host,
 * chosen player and bystanders. Tick enforces each step's deadline and, on the chosen player's
 * side, walks from Leaving through Creating to Created: quit the session, fill the lobby form from
 * the encoded settings, create the lobby, then send its id to the players remembered at go. Each
 * client runs at most one handover at a time, because Busy blocks both new offers and incoming
 * offers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using PurrNet;
using Steamworks;

namespace TogetherPlus
{
    #region Handing the lobby over to a player who has the mod
    /// <summary>
    /// The host offers the lobby to one player with the mod and waits for the answer.
    /// On "accept" the host tells everybody who the new host is; the new host leaves,
    /// creates a new lobby with the settings of the old one and then sends its id to
    /// the players with the mod, who join it on their own.
    /// </summary>
    internal static class Handover
    {
        /// <summary>
        /// The host goes None, OfferSent, then Waiting after an accept; the chosen player goes
        /// Offered, Leaving, Creating, Created, None; every other player with the mod goes Waiting,
        /// then None.
        /// </summary>
        private enum Step { None, OfferSent, Offered, Waiting, Leaving, Creating, Created }
        private static Step _step = Step.None;
        private static string _peer = string.Empty;   // the player with the mod
        private static string _peerName = string.Empty;
        /// <summary>
        /// Base64 of the newline-separated key=value lines built in Offer; the chosen player keeps
        /// it for Settings.
        /// </summary>
        private static string _payload = string.Empty;
        private static string _lobbyName = string.Empty;
        /// <summary>
        /// Steam ids that receive the new lobby id, collected when go arrives.
        /// </summary>
        private static readonly List<ulong> _notify = new List<ulong>();
        /// <summary>
        /// Lets the Created step tell the new lobby apart from the one being left.
        /// </summary>
        private static string _oldLobby = string.Empty;
        /// <summary>
        /// _until is the deadline of the current step and _at is when the current sub-step began,
        /// both in unscaled seconds.
        /// </summary>
        private static float _until;
        private static float _at;

        /// <summary>
        /// Null when the payload carried no tpinfo line.
        /// </summary>
        public static string PendingInfo;              // the tpinfo of the old lobby, for the new one

        // MARK: Messages

        private static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? string.Empty)); }
        /// <summary>
        /// Malformed Base64 or null input decodes to an empty string instead of throwing.
        /// </summary>
        private static string UnB64(string s)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(s ?? string.Empty)); }
            catch { return string.Empty; }
        }
        /// <summary>
        /// After Game.Strip, removes any remaining &lt;...&gt; tags and trims the result.
        /// </summary>
        private static string Plain(string s) { return Regex.Replace(Game.Strip(s ?? string.Empty), "<[^>]+>", string.Empty).Trim(); }
        /// <summary>
        /// Cut("abcdef", 4) gives "abcd"; shorter input is returned whole, and null becomes empty.
        /// </summary>
        private static string Cut(string s, int n) { s = s ?? string.Empty; return s.Length > n ? s.Substring(0, n) : s; }
        /// <summary>
        /// Falls back to the raw Steam id when no current player matches.
        /// </summary>
        private static string NameOf(string steamId)
        {
            foreach (var p in Game.Players()) if (p.SteamId == steamId) return Game.Strip(p.Name ?? string.Empty);
            return steamId;
        }

        /// <summary>Whoever the message came from has to be the host of the current lobby.</summary>
        private static bool SenderIsHost(string sender)
        {
            // Any failure, including not being in a lobby, counts as not the host.
            try
            {
                ulong lobby;
                if (!ulong.TryParse(FriendsFeature.CurrentLobby(), out lobby)) return false;
                var owner = SteamMatchmaking.GetLobbyOwner(new CSteamID(lobby));
                return owner.m_SteamID.ToString() == sender;
            }
            catch { return false; }
        }

        // MARK: Host: offer

        public static bool Busy { get { return _step != Step.None; } }
        /// <summary>
        /// Repeats Offer's checks except the Friends feature check, and shows no messages.
        /// </summary>
        public static bool CanOffer(PlayerInfo p)
        {
            return !p.IsSelf && GtNet.IsHost && !string.IsNullOrEmpty(p.SteamId) && GtNet.ModUsers.Contains(p.SteamId) && !Busy;
        }
        /// <summary>
        /// Each failed check gets its own message, except self, a missing Steam id and an
        /// unparsable lobby id, which return silently.
        /// </summary>
        public static void Offer(PlayerInfo p)
        {
            if (!GtNet.IsHost) { Game.Say("Only the host can hand over the lobby.", 3.2f); return; }
            if (p.IsSelf || string.IsNullOrEmpty(p.SteamId)) return;
            if (!GtNet.ModUsers.Contains(p.SteamId ?? string.Empty))
            {
                Game.Say("That player does not have TogetherPlus - the lobby can only be handed to a player with the mod.", 3.2f);
                return;
            }
            var fr = Plugin.Get<FriendsFeature>();
            if (fr == null || !fr.Enabled.Value) { Game.Say("The handover needs the Friends feature (it tells everybody the new lobby).", 3.2f); return; }
            if (Busy) { Game.Say("A handover is already running.", 3.2f); return; }

            ulong steamLobby;
            var lobby = FriendsFeature.CurrentLobby();
            if (!ulong.TryParse(lobby, out steamLobby)) return;
            var id = new CSteamID(steamLobby);
            var sb = new StringBuilder();
            // Values are copied exactly as Steam stores them. When the lobby is created, Tick
            // reads count as a number, "f" as friends-only for public, and "t" as on for voice and
            // request.
            foreach (var key in new[] { "count", "public", "voice", "request" })
                sb.Append(key).Append('=').Append(SteamMatchmaking.GetLobbyData(id, key)).Append('\n');
            sb.Append("tags=").Append(TagString(id)).Append('\n');
            // tpinfo and name are Base64-encoded on their own so that newlines inside them cannot
            // break the line format; the whole block is encoded again below.
            sb.Append("tpinfo=").Append(B64(SteamMatchmaking.GetLobbyData(id, "tpinfo"))).Append('\n');
            var mine = MonoSingleton<MultiplayerManager>.I;
            _lobbyName = Plain(mine != null ? mine.LobbyName : string.Empty);
            // An empty name after cleaning falls back to a fixed default.
            if (_lobbyName.Length == 0) _lobbyName = "On-Together";
            sb.Append("name=").Append(B64(_lobbyName)).Append('\n');

            _payload = B64(sb.ToString());
            _peer = p.SteamId;
            _peerName = Game.Strip(p.Name ?? string.Empty);
            _step = Step.OfferSent;
            // Tick ends the offer with a message if no answer comes within 60 seconds.
            _until = Time.unscaledTime + 60f;

            ulong peer;
            // If the id does not parse, nothing is sent, but the state still waits until the
            // deadline.
            if (ulong.TryParse(_peer, out peer)) fr.SendTo(peer, new string[] { "ho", _payload });
            Game.Say(L.T("Handover offered to ") + _peerName + L.T(" - waiting for the answer (1 minute)."), 3.2f);
        }

        // Filter tags are stored as "t" under each tag name; the names come from the
        // game's own list in a fixed order, so a mask of 1s and 0s is enough.
        private static List<string> TagKeys()
        {
            try
            {
                // Reads the private list by reflection. A missing field, instance or wrong type
                // yields an empty list, which makes the tag mask empty.
                var field = AccessTools.Field(typeof(MultiplayerManager), "_socialTagStrings");
                var v = field != null ? field.GetValue(MonoSingleton<MultiplayerManager>.I) as List<string> : null;
                return v ?? new List<string>();
            }
            catch { return new List<string>(); }
        }
        private static string TagString(CSteamID id)
        {
            var sb = new StringBuilder();
            // Example: with three tags where only the second is stored as "t", the mask is "010".
            foreach (var tag in TagKeys()) sb.Append(SteamMatchmaking.GetLobbyData(id, tag) == "t" ? '1' : '0');
            return sb.ToString();
        }

        // MARK: Messages

        /// <summary>accept/decline from the offered player, go from the host.</summary>
        public static void OnRemote(string sender, string[] p)
        {
            // As used here, p[1] is the action and p[2] a Steam id.
            if (p.Length < 3) return;
            string me = GtNet.SelfSteamId();
            switch (p[1])
            {
                case "accept":  // the accepter to the host
                case "decline":
                    // Ignored unless this client is the host waiting on exactly this player and
                    // the answer names this client, so stray or late answers change nothing.
                    if (_step != Step.OfferSent || sender != _peer || p[2] != me) return;
                    if (p[1] == "decline") { Game.Say(_peerName + L.T(" declined the handover."), 3.2f); _step = Step.None; return; }
                    // Tell everybody with the mod who the new host is, and everybody
                    // else in the chat where the lobby goes.
                    GtNet.Send("G|go|" + _peer + "|" + B64(Cut(_peerName, 24)) + "|" + B64(Cut(_lobbyName, 40)));
                    GtNet.SendVisibleQueued(L.German
                        ? "Die Lobby zieht um: " + _peerName + " hostet jetzt \"" + _lobbyName + "\" - such sie in der Lobby-Liste."
                        : "The lobby is moving: " + _peerName + " now hosts \"" + _lobbyName + "\" - search for it in the lobby list.");
                    // The host also waits for the new lobby id; the new host adds the sender of go
                    // to _notify, so the old host is told as well.
                    Wait(_peer, _peerName);
                    break;
                case "go":     // host to everybody with the mod
                    // A go needs at least five parts and must come from the current lobby owner.
                    if (p.Length < 5 || !SenderIsHost(sender)) return;
                    if (p[2] == me)
                    {
                        if (_step != Step.Offered && _step != Step.Leaving) return;   // an offer that was never accepted is no order
                        _notify.Clear();
                        foreach (var pl in Game.Players())
                        {
                            ulong s;
                            // Remembers the other mod users plus the old host as of this moment;
                            // players who join later get no direct message.
                            if (!pl.IsSelf && ulong.TryParse(pl.SteamId, out s) && (GtNet.ModUsers.Contains(pl.SteamId) || pl.SteamId == sender)) _notify.Add(s);
                        }
                        _oldLobby = FriendsFeature.CurrentLobby();
                        _step = Step.Leaving;
                        _at = Time.unscaledTime;
                        // The 120-second deadline covers quitting, creating and announcing
                        // together.
                        _until = Time.unscaledTime + 120f;
                        Game.Say("You are the new host - the new lobby is being made...", 3.2f);
                    }
                    else
                        Wait(p[2], UnB64(p[3]));
                    break;
            }
        }

        public static void OnOffer(ulong from, string payload)
        {
            var sender = from.ToString();
            // Offers are taken only from the current lobby owner, only while idle and only with a
            // payload. The payload is stored as is and decoded only when the lobby is created.
            if (!SenderIsHost(sender) || Busy || string.IsNullOrEmpty(payload)) return;
            _peer = sender;
            _peerName = NameOf(sender);
            _payload = payload;
            _step = Step.Offered;
            _until = Time.unscaledTime + 60f;
            Notices.Show("handover", L.T("Lobby handover"),
                _peerName + L.T(" wants to hand the lobby over to you. You become the host of a new lobby with the same settings, everybody with TogetherPlus moves along."), 60f,
                new Notices.Button(L.T("Accept"), Accept, true),
                new Notices.Button(L.T("Decline"), Decline));
        }

        /// <summary>
        /// The step stays Offered after answering, so only a go from the host moves things on, and
        /// the deadline becomes 30 seconds from now.
        /// </summary>
        private static void Accept()
        {
            if (_step != Step.Offered) return;
            GtNet.Send("G|accept|" + _peer);
            Notices.Dismiss("handover");
            Game.Say("Handover accepted - waiting for the host...", 3.2f);
            _until = Time.unscaledTime + 30f;
        }
        private static void Decline()
        {
            if (_step != Step.Offered) return;
            GtNet.Send("G|decline|" + _peer);
            Notices.Dismiss("handover");
            _step = Step.None;
        }
        /// <summary>
        /// Used by the old host and by every bystander. It allows 150 seconds, more than the new
        /// host's 120-second limit for making the lobby. "Stay here" resets the step, so a later id
        /// is ignored.
        /// </summary>
        private static void Wait(string newHost, string name)
        {
            _peer = newHost;
            _peerName = name;
            _step = Step.Waiting;
            _until = Time.unscaledTime + 150f;
            Notices.Show("handover", L.T("Lobby handover"),
                L.T("The lobby moves to ") + name + L.T(". You join the new lobby by yourself in a moment."), 150f,
                new Notices.Button(L.T("Stay here"), () => { _step = Step.None; Notices.Dismiss("handover"); }));
        }

        /// <summary>
        /// Only the announced new host may send the id, and only while this client is waiting. The
        /// step is cleared before joining, so a repeated message does nothing.
        /// </summary>
        public static void OnNewLobby(ulong from, string lobbyId)
        {
            if (_step != Step.Waiting || from.ToString() != _peer || string.IsNullOrEmpty(lobbyId)) return;
            _step = Step.None;
            Notices.Dismiss("handover");
            var fr = Plugin.Get<FriendsFeature>();
            if (fr == null) return;
            Game.Say(L.T("Joining the new lobby of ") + _peerName + "...", 3.2f);
            // The follower agreed to come along (it had "Stay here"), so the join passes the "Before
            // you join" overview, as the overview's own Join does.
            LobbyUi._bypass = true;
            try { fr.JoinLobby(lobbyId, _peerName); }
            finally { LobbyUi._bypass = false; }
        }

        // MARK: New host

        private static Dictionary<string, string> Settings()
        {
            // Splits each line at its first '=', which keeps the '=' padding of Base64 values
            // intact. Lines without a key are skipped, and a later duplicate key wins; e.g.
            // "count=4" maps count to "4".
            var d = new Dictionary<string, string>();
            foreach (var line in UnB64(_payload).Split('\n'))
            {
                int i = line.IndexOf('=');
                if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1);
            }
            return d;
        }

        public static void Tick()
        {
            if (_step == Step.None) return;
            float now = Time.unscaledTime;
            // The deadline check runs first and applies to every step, so a stuck sub-step ends
            // with a message; an unanswered Offered ends silently.
            if (now > _until)
            {
                if (_step == Step.OfferSent) Game.Say(_peerName + L.T(" did not answer - no handover."), 3.2f);
                else if (_step == Step.Waiting) Game.Say(L.T("The new lobby did not come - you stay here."), 3.2f);
                else if (_step == Step.Leaving || _step == Step.Creating || _step == Step.Created) Game.Say("The new lobby could not be made. Create one in the menu as usual.", 3.2f);
                _step = Step.None;
                Notices.Dismiss("handover");
                return;
            }
            try
            {
                switch (_step)
                {
                    case Step.Leaving:
                        if (now - _at < 2f) return;               // the messages still go out
                        _step = Step.Creating;
                        _at = now;
                        var main = MonoSingleton<MainSceneManager>.I;
                        // Uses the main scene's quit button when it exists; otherwise it quits the
                        // session directly.
                        if (main != null) main.ButtonQuit(); else MonoSingleton<MultiplayerManager>.I.QuitSession();
                        break;
                    case Step.Creating:
                        if (now - _at < 4f) return;               // give the disconnect a moment
                        var menu = MonoSingleton<MainMenuUIController>.I;
                        var mp = MonoSingleton<MultiplayerManager>.I;
                        // Each tick returns here until the menu and its name field exist, no
                        // connection is in progress and the old lobby is gone; the 120-second
                        // deadline still applies.
                        if (menu == null || mp == null || mp.IsConnecting || menu.CreateSessionNameInputField == null) return;
                        if (FriendsFeature.CurrentLobby().Length > 0) return;
                        var s = Settings();
                        int count;
                        // Example: count "4" sets the player filter to 3; a missing count, or one
                        // of 1 or less, leaves the filter unchanged.
                        if (s.TryGetValue("count", out var v) && int.TryParse(v, out count) && count > 1) mp.FilterPlayerValue = count - 1;
                        if (s.TryGetValue("public", out v)) mp.FilterTypeValue = v == "f" ? FilterType.Friends : FilterType.Public;
                        if (s.TryGetValue("voice", out v)) mp.FilterIsVoiceChat = v == "t";
                        if (s.TryGetValue("request", out v)) mp.FilterIsRequestToJoin = v == "t";
                        if (s.TryGetValue("tags", out v) && mp.FilterSocialTags != null)
                            for (int i = 0; i < v.Length && i < mp.FilterSocialTags.Count; i++) mp.FilterSocialTags[i] = v[i] == '1';
                        PendingInfo = s.TryGetValue("tpinfo", out v) ? UnB64(v) : null;
                        var name = s.TryGetValue("name", out v) ? UnB64(v) : string.Empty;
                        // A missing or empty name becomes the player's own name plus "'s lobby".
                        if (name.Length == 0) name = Game.SelfName() + "'s lobby";
                        menu.CreateSessionNameInputField.text = name;
                        // The step advances before CreateLobby, so if that call throws, the step
                        // is still Created and still bounded by the deadline.
                        _step = Step.Created;
                        _at = now;
                        mp.CreateLobby();
                        break;
                    case Step.Created:
                        var cur = FriendsFeature.CurrentLobby();
                        // Waits until this client is in a lobby other than the old one and is its
                        // host, and until 3 seconds have passed since CreateLobby was called.
                        if (cur.Length == 0 || cur == _oldLobby || !GtNet.IsHost) return;
                        if (now - _at < 3f) return;              // the host state has to be there
                        var fr = Plugin.Get<FriendsFeature>();
                        // Sends action "h" with the new lobby id to everyone remembered at go,
                        // including the old host.
                        if (fr != null) foreach (var pid in _notify) fr.SendTo(pid, new string[] { "h", cur });
                        _step = Step.None;
                        Game.Say(L.T("Your new lobby is open - everybody with TogetherPlus is on the way."), 3.2f);
                        break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Lobby handover: " + e.Message); }
        }

        public static void RegisterCommands()
        {
            Commands.Add(new Command
            {
                Name = "handover", Usage = "/handover <player>",
                Description = "Host: hand the lobby over to a player with TogetherPlus (a new lobby with the same settings, everybody with the mod moves along).",
                Run = a =>
                {
                    // With no arguments, the command only prints its usage.
                    if (a.Length == 0) { Game.Say("Usage: /handover <player>", 3.2f); return; }
                    var q = string.Join(" ", a).ToLowerInvariant();
                    // Joins all arguments into one lowercase query and matches it as a substring
                    // of other players' stripped names, e.g. "ann" matches "Anna".
                    var hits = Game.Players().Where(x => !x.IsSelf && Game.Strip(x.Name ?? string.Empty).ToLowerInvariant().Contains(q)).ToList();
                    if (hits.Count == 0) { Game.Say("Player not found.", 3.2f); return; }
                    // When several players match, the first one in Game.Players order gets the
                    // offer.
                    var pl = hits[0];
                    Offer(pl);
                }
            });
        }
    }
    #endregion
}
