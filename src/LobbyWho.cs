/*
 * Shares and reads a per-lobby summary of which players run the add-on. Non-host members regularly
 * send their name and hide choices as a message, which OnRemote stores in Prefs with a timestamp.
 * The host's Tick calls Publish, which combines those choices with the player list and writes one
 * pipe-separated value under Key in the lobby metadata. Browsing clients decode that value with
 * Read, which matches hashed player codes against their own friend and blocked lists. Badge and
 * Describe then turn the result into display text. Prefs, the send timers and the last written
 * value are reset whenever the current lobby id changes.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using PurrNet;
using PurrNetLobbySetup;
using Steamworks;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Who plays TogetherPlus: members keep a code in lobby metadata (different lobbies give
    /// different codes), the host groups them and shares a short summary the browser displays.
    /// Also lets members opt out (show me as 'with TogetherPlus', keep my name hidden).
    /// Members send their choices as a message; players who send none count as playing without the mod.
    /// </summary>
    internal static class LobbyWho
    {
        /// <summary>
        /// Lobby metadata key that Publish writes; the browser passes the value stored under it to
        /// Read.
        /// </summary>
        public const string Key = "tpwho";

        /// <summary>
        /// One hasher is shared by every call, so Code locks on it because a single SHA256 instance
        /// cannot compute two hashes at the same time.
        /// </summary>
        static readonly SHA256 Sha = SHA256.Create();
        /// <summary>
        /// Choices received from other members, keyed by the sender string given to OnRemote; an
        /// entry counts as a live add-on user for 200 seconds after its Seen time.
        /// </summary>
        static readonly Dictionary<string, Pref> Prefs = new Dictionary<string, Pref>();
        /// <summary>
        /// Unscaled time at which this member may next send its own choices; the host uses
        /// _nextHost for its next Publish.
        /// </summary>
        static float _nextPref;
        static float _nextHost;
        /// <summary>
        /// Value last written to lobby data; null makes the next Publish write even an empty value.
        /// </summary>
        static string _last = null;
        static string _lastLobby = string.Empty;
        static string _myLobby = string.Empty;

        sealed class Pref
        {
            public bool ShowName;
            public bool Hide;
            public string Name;
            public float Seen;
        }

        /// <summary>Per-person code for a lobby; new when they move to a different lobby.</summary>
        public static string Code(string lobbyId, ulong steamId)
        {
            byte[] h;
            // Hashes the text tpwho1|lobby|steamId with SHA-256, so one player gets unrelated
            // codes in different lobbies and a code can only be matched by someone who already
            // knows both ids.
            lock (Sha) h = Sha.ComputeHash(Encoding.UTF8.GetBytes("tpwho1|" + lobbyId + "|" + steamId));
            // Six bytes encode to exactly 8 Base64 characters with no padding; + and / become -
            // and _.
            return Convert.ToBase64String(h, 0, 6).Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Expects fields such as "J|1|0": p[1] is ShowName and p[2] is Hide, and any value other
        /// than "1" means false; a repeat from the same sender overwrites the entry and refreshes
        /// Seen.
        /// </summary>
        public static void OnRemote(string sender, string[] p)
        {
            if (string.IsNullOrEmpty(sender) || p.Length < 3) return;
            Pref pr;
            if (!Prefs.TryGetValue(sender, out pr)) { pr = new Pref(); Prefs[sender] = pr; }
            pr.ShowName = p[1] == "1";
            pr.Hide = p[2] == "1";
            pr.Seen = Time.unscaledTime;
        }

        public static void Tick(SocialFeature so)
        {
            float now = Time.unscaledTime;
            string lobby = FriendsFeature.CurrentLobby();
            // A changed lobby id drops every choice gathered for the old lobby.
            if (lobby != _myLobby) { _myLobby = lobby; Reset(); }
            // Only non-hosts with company send, once a minute; with the 200-second window a member
            // stays counted through up to three missed sends.
            if (now >= _nextPref && Game.Players().Count > 1 && !GtNet.IsHost)
            {
                _nextPref = now + 60f;
                GtNet.Send("J|" + (so.ShowMyName.Value ? "1" : "0") + "|" + (so.HideFromChecks.Value ? "1" : "0"));
            }
            if (GtNet.IsHost && now >= _nextHost)
            {
                _nextHost = now + 6f;
                // The host republishes every 6 seconds; a failure is logged at debug level and
                // retried at the next slot.
                try { Publish(so); }
                catch (Exception ex) { Plugin.Log.LogDebug("Lobby check: " + ex.Message); }
            }
        }

        public static void Reset()
        {
            // Holds the first choices message back 4 seconds after the change, and clearing _last
            // makes the next Publish write unconditionally.
            _nextPref = Time.unscaledTime + 4f;
            Prefs.Clear();
            _last = null;
        }

        static void Publish(SocialFeature so)
        {
            string lobby = FriendsFeature.CurrentLobby();
            ulong lobbyU;
            // The lobby id must parse as a 64-bit number to build the CSteamID; otherwise nothing
            // is written.
            if (string.IsNullOrEmpty(lobby) || !ulong.TryParse(lobby, out lobbyU)) return;
            // Clearing _last on a new lobby makes sure it receives the value even when it equals
            // the one written to the previous lobby.
            if (lobby != _lastLobby) { _lastLobby = lobby; _last = null; }

            // With sharing turned off the value stays empty, so the key is blanked once and then
            // left alone.
            string value = string.Empty;
            if (so.ShareLobbyCheck.Value)
            {
                List<string> codes = new List<string>();
                List<string> named = new List<string>();
                int total = 0, unchecked_ = 0, hiddenMod = 0;
                string me = GtNet.SelfSteamId();
                foreach (PlayerInfo p in Game.Players())
                {
                    total++;
                    ulong sid;
                    // A player without a numeric Steam id gets no code and counts as unchecked.
                    if (!ulong.TryParse(p.SteamId, out sid)) { unchecked_++; continue; }
                    Pref pr = null;
                    bool ours = p.IsSelf || p.SteamId == me || (Prefs.TryGetValue(p.SteamId, out pr) && Time.unscaledTime - pr.Seen < 200f);
                    // The local player uses its own settings; others use their last stored choice,
                    // or false when none arrived.
                    bool hide = p.IsSelf ? so.HideFromChecks.Value : (pr != null && pr.Hide);
                    bool sho = p.IsSelf ? so.ShowMyName.Value : (pr != null && pr.ShowName);
                    // Every non-hiding player contributes a code, including those without the
                    // add-on, so browsers can still flag friends and blocked players among them.
                    if (!hide) codes.Add(Code(lobby, sid));
                    if (!ours) { unchecked_++; continue; }
                    // A name is listed only when the host allows names and the member opted in;
                    // other add-on users only raise hiddenMod.
                    if (so.ShowMemberNames.Value && sho)
                        named.Add(Game.Strip(p.Name ?? string.Empty).Replace("|", "/").Replace("\t", " "));
                    else hiddenMod++;
                }
                // Names are tab-separated inside a pipe-separated value, which is why | and tab
                // were replaced in each name; the cut at 2500 characters may end mid-name.
                string names = string.Join("\t", named.ToArray());
                if (names.Length > 2500) names = names.Substring(0, 2500);
                // Example: three players, self shown as Ann, one member hiding its name, one
                // without the add-on, gives "1|3|1|1|c1,c2,c3|Ann".
                value = "1|" + total + "|" + unchecked_ + "|" + hiddenMod + "|" + string.Join(",", codes.ToArray()) + "|" + names;
            }

            // Skips the metadata call when nothing changed since the last write.
            if (value == _last) return;
            _last = value;
            SteamMatchmaking.SetLobbyData(new CSteamID(lobbyU), Key, value);
        }

        /// <summary>Names and counts of the players with and without TogetherPlus.</summary>
        public static void Summary(SocialFeature so, out List<string> names, out int withMod, out int noMod)
        {
            names = new List<string>();
            withMod = 0;
            noMod = 0;
            string me = GtNet.SelfSteamId();
            foreach (PlayerInfo p in Game.Players())
            {
                Pref pr = null;
                // Same membership test as Publish, but a player with an empty Steam id who is not
                // the local player counts as without the add-on.
                bool mod = p.IsSelf || p.SteamId == me || (!string.IsNullOrEmpty(p.SteamId)
                    && Prefs.TryGetValue(p.SteamId, out pr) && Time.unscaledTime - pr.Seen < 200f);
                if (!mod) { noMod++; continue; }
                // Named members go only into names, so withMod counts just the add-on users whose
                // names stay hidden.
                bool showName = so.ShowMemberNames.Value && (p.IsSelf ? so.ShowMyName.Value : (pr != null && pr.ShowName));
                if (showName) names.Add(Game.Strip(p.Name ?? string.Empty));
                else withMod++;
            }
        }

        /// <summary>Whose codes a lobby carries, decoded with this lobby's ids.</summary>
        public sealed class Info
        {
            /// <summary>
            /// Counts copied from the published value; Blocked and Friends are computed locally
            /// against this client's lists.
            /// </summary>
            public int Total, NoMod, Hidden;
            public List<string> Names = new List<string>();
            public int Blocked, Friends;
            public List<string> BlockedNames = new List<string>(), FriendNames = new List<string>();
        }

        /// <summary>
        /// Decoded lobbies keyed by lobby id together with the raw value they came from; failed
        /// decodes are stored as null so they are not parsed again.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<string, Info>> Cache = new Dictionary<string, KeyValuePair<string, Info>>();

        public static Info Read(string lobbyId, string value)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(lobbyId)) return null;
            KeyValuePair<string, Info> cached;
            // A cached entry is reused only while the lobby's value is unchanged.
            if (Cache.TryGetValue(lobbyId, out cached) && cached.Key == value) return cached.Value;
            Info info = null;
            try
            {
                string[] p = value.Split('|');
                // Only version "1" with at least six fields is decoded; anything else leaves info
                // null, and that null is cached too.
                if (p.Length >= 6 && p[0] == "1")
                {
                    info = new Info();
                    // Counts that fail to parse stay 0.
                    int.TryParse(p[1], out info.Total);
                    int.TryParse(p[2], out info.NoMod);
                    int.TryParse(p[3], out info.Hidden);
                    HashSet<string> codes = new HashSet<string>(p[4].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                    if (p[5].Length > 0) info.Names.AddRange(p[5].Split('\t'));
                    FriendsFeature fr = Plugin.Get<FriendsFeature>();
                    // Codes cannot be reversed, so each blocked and friend id is hashed with this
                    // lobby's id and looked up in the set.
                    if (fr != null && codes.Count > 0)
                    {
                        fr.Get(0);
                        foreach (KeyValuePair<ulong, string> b in fr.Blocked)
                            if (codes.Contains(Code(lobbyId, b.Key))) { info.Blocked++; info.BlockedNames.Add(b.Value); }
                        foreach (FriendsFeature.Friend f in fr.Friends)
                            if (codes.Contains(Code(lobbyId, f.Id))) { info.Friends++; info.FriendNames.Add(string.IsNullOrEmpty(f.Nick) ? f.Name : f.Nick); }
                    }
                }
            }
            catch { info = null; }
            // Past 300 lobbies the cache is emptied wholesale rather than trimmed.
            if (Cache.Count > 300) Cache.Clear();
            Cache[lobbyId] = new KeyValuePair<string, Info>(value, info);
            return info;
        }

        /// <summary>Badge line for the browser.</summary>
        public static string Badge(Info i)
        {
            // Covers only blocked players and friends, joined by two spaces; returns an empty
            // string when neither is present.
            if (i == null) return string.Empty;
            List<string> bits = new List<string>();
            if (i.Blocked > 0) bits.Add("<color=#c0392b>⚠ " + (i.Blocked == 1 ? L.T("1 blocked player") : i.Blocked + " " + L.T("blocked players")) + "</color>");
            if (i.Friends > 0) bits.Add("<color=#3f7d2c>♥ " + (i.Friends == 1 ? L.T("1 friend") : i.Friends + " " + L.T("friends")) + "</color>");
            return string.Join("  ", bits.ToArray());
        }

        /// <summary>Hover text from the same decoded data.</summary>
        public static string Describe(Info i)
        {
            if (i == null) return string.Empty;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (i.Blocked > 0) sb.Append("<color=#c0392b><b>⚠ ").Append(L.T("Blocked by you: ")).Append(string.Join(", ", i.BlockedNames.ToArray())).Append("</b></color>\n");
            if (i.Friends > 0) sb.Append("<color=#3f7d2c><b>♥ ").Append(L.T("Your friends: ")).Append(string.Join(", ", i.FriendNames.ToArray())).Append("</b></color>\n");
            if (i.Names.Count > 0) sb.Append(string.Join(", ", i.Names.ToArray())).Append('\n');
            List<string> more = new List<string>();
            // A "+" is added only after earlier content: Names A, B with Hidden 1, NoMod 3 and
            // Total 6 gives "A, B", then "+1 player with TogetherPlus  ·  +3 without
            // TogetherPlus", then "6 players in total".
            if (i.Hidden > 0) more.Add((i.Names.Count > 0 ? "+" : string.Empty) + i.Hidden + " " + L.T(i.Hidden == 1 ? "player with TogetherPlus" : "players with TogetherPlus"));
            if (i.NoMod > 0) more.Add((i.Names.Count > 0 || i.Hidden > 0 ? "+" : string.Empty) + i.NoMod + " " + L.T("without TogetherPlus"));
            if (more.Count > 0) sb.Append(string.Join("  ·  ", more.ToArray())).Append('\n');
            sb.Append("<size=12>").Append(i.Total).Append(' ').Append(L.T(i.Total == 1 ? "player in total" : "players in total")).Append("</size>");
            return sb.ToString();
        }
    }
}
