/*
 * Keeps an in-game friend list, with pending requests, blocked players, group chats and chat
 * history, in one tab-separated text file. It exchanges presence, requests, invites and chat lines
 * with other players through Steam networking messages, and uses an HTTP mailbox to reach friends
 * who are offline. Tick drives the work: it loads the file once, sets up networking, drains
 * incoming messages into Handle, starts at most one mailbox step through MailTick, and sends
 * presence when the lobby or status changes or a minute has passed. Signals fetched from the
 * mailbox are fed into the same Handle dispatch as live messages, so a late request, answer or
 * removal takes the same path. Save rewrites the whole file and schedules a backup upload when the
 * friends, blocks or groups have changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Configuration;
using Steamworks;
using UnityEngine;

namespace TogetherPlus
{
    // In-game friends: friend requests, which lobby your friends are in, inviting and joining,
    // messages and group chats, nicknames, favourites, birthdays and a backup of the list.
    //
    // Everything that crosses the wire is a Steamworks networking message on channel 7.
    //
    // Friends who are offline are reached through the TogetherPlus mailbox: it keeps messages,
    // requests and answers until the friend's plugin starts, and it hands out friend codes.
    // The mailbox is optional (setting "UseMailbox").
    internal sealed class FriendsFeature : Feature
    {
        /// <summary>
        /// Bound in BindSettings; every use below reads .Value at that moment, so a changed setting
        /// applies on the next call without rebinding.
        /// </summary>
        public ConfigEntry<bool> RequestPopup, AllowRequests, OnlineNotice, OnlineNoticeFavorites, UseMailbox, ReadReceipts, InvitePopup, AutoBackup, BirthdayNotice;
        public ConfigEntry<string> MailboxUrl;
        public ConfigEntry<string> StatusText;
        public ConfigEntry<KeyCode> WindowKey;

        /// <summary>
        /// Persisted as "F" lines in file order; Find and the command completion return the first
        /// match in this order.
        /// </summary>
        public readonly List<Friend> Friends = new List<Friend>();
        /// <summary>
        /// Pending requests others sent you, keyed by Steam ID; the value is the sender's name as
        /// it came with the request and is used as the friend's name on accept.
        /// </summary>
        public readonly Dictionary<ulong, string> Incoming = new Dictionary<ulong, string>();
        /// <summary>
        /// Requests you sent, keyed by Steam ID; the value is the target's name, or the upper-cased
        /// friend code when the request went out through PostCode, until an "a" answer brings the
        /// real name.
        /// </summary>
        public readonly Dictionary<ulong, string> Outgoing = new Dictionary<ulong, string>();
        /// <summary>
        /// Value is the player's name, or the numeric ID as text when no name was known; Handle
        /// drops everything from these IDs except that it answers a request with "n" "off".
        /// </summary>
        public readonly Dictionary<ulong, string> Blocked = new Dictionary<ulong, string>();
        public readonly List<Group> Groups = new List<Group>();
        /// <summary>
        /// Direct lines carry the friend's ID and an empty Group; group lines carry the group ID in
        /// Group and keep Id at 0 as created by GroupMessage and GotGroup. Keep caps each
        /// conversation.
        /// </summary>
        private readonly List<Line> _history = new List<Line>();
        /// <summary>
        /// Starts with a value that differs from the empty lobby code, so the first Tick sees a
        /// lobby change and sends presence to every friend.
        /// </summary>
        private string _lastLobby = "~";
        private string _lastStatus = "";
        /// <summary>
        /// Unscaled-time deadlines: the next forced presence round and the earliest next throttled
        /// save of last-online data.
        /// </summary>
        private float _nextPresence, _nextLastOnlineSave;
        /// <summary>
        /// Time of the last Send to each peer that did not throw; Handle answers a presence only
        /// when nothing went to that peer for 20 seconds, so two clients do not reply to each
        /// other's presence endlessly.
        /// </summary>
        private readonly Dictionary<ulong, float> _lastSentTo = new Dictionary<ulong, float>();
        /// <summary>
        /// _dirtyLastOnline marks data that Save writes but that changes too often to save at once
        /// (last online, time together); Tick saves it at most once a minute.
        /// </summary>
        private bool _loaded, _netReady, _dirtyLastOnline;

        /// <summary>
        /// _lastBackup holds the backup text computed by the last Save; _backupAt is the unscaled
        /// time when the automatic upload is due, with -1 meaning nothing is due.
        /// </summary>
        private string _lastBackup = ""; private float _backupAt = -1f;
        private const int Channel = 7;
        private const string Tag = "TPF1";
        /// <summary>
        /// Receive fetches at most 16 message pointers per call; more waiting messages stay queued
        /// for the next Tick.
        /// </summary>
        private readonly IntPtr[] _buf = new IntPtr[16];
        private Callback<SteamNetworkingMessagesSessionRequest_t> _sessionCb;
        /// <summary>
        /// Friends for whom the online toast was already shown; entries are removed when the friend
        /// goes offline or sends "b", so the next presence shows the toast again.
        /// </summary>
        private readonly HashSet<ulong> _announced = new HashSet<ulong>();
        private const string GroupMark = "§g:";                 // marks group lines sent through the mailbox
        private float _nextTogether;
        private float _nextBday;
        /// <summary>
        /// Restore-file state: _restoreLoaded makes LoadRestoreFile read the file once, _keyLost is
        /// set by a 403 from the mailbox hello, and _restoring blocks a second restore while one
        /// runs.
        /// </summary>
        private string _restoreCode; private DateTime _backupTime; private bool _keyLost, _restoring, _restoreLoaded;
        private string _mbKey;
        /// <summary>
        /// Sorted, comma-joined friend IDs that the mailbox last accepted; MailTick compares the
        /// current list with it, and an empty value forces a new sync.
        /// </summary>
        private string _mbFriendsSig = "";

        /// <summary>
        /// Dates are written and parsed with the invariant culture so the file reads back the same
        /// on any system locale.
        /// </summary>
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        public FriendsFeature() : base()
        {
        }

        public override string Id
        {
            get { return "Friends"; }
        }

        public override string Title
        {
            get { return "Friends"; }
        }

        public override string Description
        {
            get
            {
                return "In-game friends: requests and friend codes, which lobby they are in, join / invite, "
                     + "messages and group chats across lobbies (also offline), favourites, nicknames, status, blocking.";
            }
        }

        // Bind the settings for friends.
        protected override void BindSettings(ConfigFile cfg)
        {
            WindowKey = Bind(cfg, "WindowKey", KeyCode.F10, "Opens / closes the friends window.");
            RequestPopup = Bind(cfg, "FriendRequestPopup", true, "Pop-up when somebody sends you a friend request.");
            InvitePopup = Bind(cfg, "InvitePopup", true, "Pop-up when a friend invites you to their lobby.");
            AllowRequests = Bind(cfg, "AllowFriendRequests", true, "Off: friend requests are turned down automatically, the sender gets a short note.");
            OnlineNotice = Bind(cfg, "FriendOnlineNotice", true, "Short note when a friend comes online.");
            OnlineNoticeFavorites = Bind(cfg, "OnlineNoticeOnlyFavorites", false, "The online note only for favourite friends (star).");
            ReadReceipts = Bind(cfg, "ReadReceipts", true, "Tell your friends when you have read their messages (and see when they read yours).");
            StatusText = Bind(cfg, "FriendStatus", "", "Short status your friends see in their list (e.g. \"Focus until 6 pm\").");
            UseMailbox = Bind(cfg, "UseMailbox", true,
                    "Messages, requests and answers for friends who are offline are kept in the TogetherPlus mailbox "
                    + "(mailbox.example) until they come online. Also needed for friend codes. Off: messages wait on your PC instead.");
            AutoBackup = Bind(cfg, "BackupFriendList", true,
                    "Back up your friend list (friends, nicknames, birthdays, groups, blocked players) in the mailbox, "
                    + "so it comes back after a new install with your restore code.");
            BirthdayNotice = Bind(cfg, "BirthdayNotice", true, "Note on the birthday of a friend (you enter the birthdays yourself).");
            MailboxUrl = Bind(cfg, "MailboxUrl", "https://mailbox.example/api/tp", "Address of the mailbox.");
            // Old configs: the former mailbox address is replaced by the default.
            if (MailboxUrl.Value.IndexOf("old-mailbox.example", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                MailboxUrl.Value = (string)MailboxUrl.DefaultValue;
            }
        }

        private static string FileName
        {
            get { return Plugin.SharedFile("togetherplus-friends.txt"); }
        }
        /// <summary>
        /// Any exception while asking Steam counts as not ready, so callers can test this before
        /// Steam is up without a try block of their own.
        /// </summary>
        public static bool SteamReady
        {
            get { try { return SteamManager.Initialized; } catch { return false; } }
        }
        /// <summary>
        /// Returns 0 when the Steam user is unavailable; Send refuses ID 0, and MailTick does
        /// nothing while this is 0.
        /// </summary>
        private static ulong Me
        {
            get { try { return SteamUser.GetSteamID().m_SteamID; } catch { return 0; } }
        }
        public static ulong MyId
        {
            get { return Me; }
        }

        /// <summary>
        /// Tabs and line breaks become spaces so a value cannot add a field or a record to the
        /// tab-separated file or to the newline-separated backup.
        /// </summary>
        private static string Esc(string s)
        {
            return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        }
        /// <summary>
        /// Also removes ';', ':' and '|', which separate group member entries ("id:name;id:name")
        /// and the parts of a network message.
        /// </summary>
        private static string EscM(string s)
        {
            return Esc(s).Replace(";", " ").Replace(":", " ").Replace("|", " ");
        }

        /// <summary>
        /// Reads the file once per session; _loaded is set before reading, so a file that fails
        /// halfway is not read again and the lists keep what was parsed up to the error. Each line
        /// has a kind letter in field 0; optional fields are read only when present, so lines with
        /// fewer fields load with defaults.
        /// </summary>
        private void Load()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!File.Exists(FileName)) return;
                foreach (string raw in File.ReadAllLines(FileName))
                {
                    string[] f = raw.Split('\t');
                    // A record needs at least kind, ID and name; shorter lines, including the
                    // empty line after the final newline, are skipped.
                    if (f.Length < 3) continue;
                    // Group lines are handled before the numeric parse because their field 1 is a
                    // group ID made of hex text, not a Steam ID.
                    if (f[0] == "G") { LoadGroup(f); continue; }
                    ulong id;
                    if (!ulong.TryParse(f[1], out id)) continue;
                    switch (f[0])
                    {
                        case "F":
                            // A failed parse leaves DateTime.MinValue, which Save writes back as
                            // an empty field for last online and last met, so an empty field
                            // round-trips as "unknown".
                            DateTime since; DateTime.TryParse(f.Length > 3 ? f[3] : "", CI, DateTimeStyles.None, out since);
                            DateTime lastSeen; DateTime.TryParse(f.Length > 6 ? f[6] : "", CI, DateTimeStyles.None, out lastSeen);
                            int bYear; int.TryParse(f.Length > 8 ? f[8] : "", out bYear);
                            int tMin; DateTime lMet;
                            DateTime.TryParse(f.Length > 10 ? f[10] : "", CI, DateTimeStyles.None, out lMet);
                            int.TryParse(f.Length > 11 ? f[11] : "", out tMin);
                            Friends.Add(new Friend { Id = id, Name = f[2], Since = since, Nick = f.Length > 4 ? f[4] : "", Fav = f.Length > 5 && f[5] == "1", LastOnline = lastSeen,
                                Birthday = f.Length > 7 ? f[7] : "", BdayYear = bYear, Grad = f.Length > 9 ? f[9] : "", LastMet = lMet, TogetherMin = tMin });
                            break;
                        case "I": Incoming[id] = f[2]; break;
                        case "O": Outgoing[id] = f[2]; break;
                        case "B": Blocked[id] = f[2]; break;
                        // A history line needs seven fields: kind, ID, mine flag, time text,
                        // waiting flag, message ID and text; read flags, group ID and sender
                        // follow only when present.
                        case "H":
                            if (f.Length < 7) break;
                            Line hl = new Line { Id = id, Mine = f[2] == "1", Time = f[3], Waiting = f[4] == "1", MsgId = f[5], Text = f[6] };
                            if (f.Length > 7) hl.Read = f[7] == "1";
                            if (f.Length > 8) hl.ReadSent = f[8] == "1";
                            if (f.Length > 9) hl.Group = f[9];
                            ulong fromId; if (f.Length > 10 && ulong.TryParse(f[10], out fromId)) hl.From = fromId;
                            _history.Add(hl);
                            break;
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Friends: could not read the list: " + ex.Message); }
        }

        // Groups == chat rooms of the cross-lobby chat: an owner, a name, members
        // (SteamID -> name), chat lines in the shared history, a little unread counter.
        private void LoadGroup(string[] f)
        {
            // Expects kind, group ID, name, owner and member list; an owner that does not parse
            // becomes 0. Member entries whose ID is not a number are dropped, an entry without
            // ":name" gets its ID as name, and a repeated ID keeps the last name. A new Group is
            // always appended, even if one with the same ID exists; MergeBackup and Handle check
            // for that themselves.
            if (f.Length < 5) return;
            ulong owner; ulong.TryParse(f[3], out owner);
            Group g = new Group { Id = f[1], Name = f[2], Owner = owner };
            foreach (string m in f[4].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = m.Split(':');
                ulong mid;
                if (kv.Length >= 1 && ulong.TryParse(kv[0], out mid)) g.Members[mid] = kv.Length > 1 ? kv[1] : mid.ToString();
            }
            Groups.Add(g);
        }

        private static string MembersWire(Group g)
        {
            // Example: members {1: "Ann", 2: "Bo"} give "1:Ann;2:Bo"; EscM strips separators from
            // names so LoadGroup can split the text again.
            return string.Join(";", g.Members.Select(kv => kv.Key + ":" + EscM(kv.Value)).ToArray());
        }

        /// <summary>
        /// Rebuilds the whole file from memory on each call, in the order friends, incoming,
        /// outgoing, blocked, groups, history, and replaces the file in one write.
        /// </summary>
        private void Save()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (Friend f in Friends)
                    sb.Append("F\t").Append(f.Id).Append('\t').Append(Esc(f.Name)).Append('\t')
                      .Append(f.Since.ToString("yyyy-MM-dd", CI)).Append('\t').Append(Esc(f.Nick)).Append('\t')
                      .Append(f.Fav ? "1" : "0").Append('\t')
                      .Append(f.LastOnline == DateTime.MinValue ? "" : f.LastOnline.ToString("yyyy-MM-dd HH:mm", CI)).Append('\t')
                      .Append(Esc(f.Birthday)).Append('\t').Append(f.BdayYear).Append('\t').Append(Esc(f.Grad)).Append('\t')
                      .Append(f.LastMet == DateTime.MinValue ? "" : f.LastMet.ToString("yyyy-MM-dd HH:mm", CI)).Append('\t')
                      .Append(f.TogetherMin).Append('\n');
                foreach (var kv in Incoming) sb.Append("I\t").Append(kv.Key).Append('\t').Append(Esc(kv.Value)).Append('\n');
                foreach (var kv in Outgoing) sb.Append("O\t").Append(kv.Key).Append('\t').Append(Esc(kv.Value)).Append('\n');
                foreach (var kv in Blocked) sb.Append("B\t").Append(kv.Key).Append('\t').Append(Esc(kv.Value)).Append('\n');
                foreach (Group g in Groups)
                    sb.Append("G\t").Append(g.Id).Append('\t').Append(Esc(g.Name)).Append('\t').Append(g.Owner).Append('\t').Append(MembersWire(g)).Append('\n');
                foreach (Line h in _history)
                    sb.Append("H\t").Append(h.Id).Append('\t').Append(h.Mine ? "1" : "0").Append('\t').Append(Esc(h.Time)).Append('\t')
                      .Append(h.Waiting ? "1" : "0").Append('\t').Append(Esc(h.MsgId)).Append('\t').Append(Esc(h.Text)).Append('\t')
                      .Append(h.Read ? "1" : "0").Append('\t').Append(h.ReadSent ? "1" : "0").Append('\t')
                      .Append(Esc(h.Group)).Append('\t').Append(h.From).Append('\n');
                File.WriteAllText(FileName, sb.ToString());
                // The full write includes last online and time together, so nothing is left for
                // the throttled save in Tick.
                _dirtyLastOnline = false;
                // The bit the mailbox may keep for a restore: friends, nicknames, birthdays, groups,
                // blocked players - not the conversation history. Any change counts as a backup that is due.
                string bk = string.Join("\n", sb.ToString().Split('\n').Where(x => x.StartsWith("F\t") || x.StartsWith("B\t") || x.StartsWith("G\t")).Select(x => BackupLine(x)).ToArray());
                // Every Save with a changed backup text moves the due time to 20 seconds from now,
                // so a burst of edits leads to one upload; an empty backup schedules nothing.
                if (bk != _lastBackup && bk.Length > 0) { _lastBackup = bk; _backupAt = Time.unscaledTime + 20f; }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Friends: could not save the list: " + ex.Message); }
        }

        /// <summary>
        /// Calls Load itself, so lookups from the UI or commands work before the first Tick; linear
        /// search over the list.
        /// </summary>
        public Friend Get(ulong id)
        {
            Load();
            return Friends.FirstOrDefault(f => f.Id == id);
        }

        // Looks through the groups as well (chat rooms of the cross-lobby chat).
        public Group GetGroup(string gid)
        {
            Load();
            return Groups.FirstOrDefault(g => g.Id == gid);
        }

        public Friend Find(string name)
        {
            Load();
            Func<Friend, string, bool> eq = (f, n) => string.Equals(f.Name, n, StringComparison.OrdinalIgnoreCase) || string.Equals(f.Nick, n, StringComparison.OrdinalIgnoreCase);
            // An exact case-insensitive match on name or nickname wins before any prefix match.
            // Example: with "Annabel" listed before "Anna", "anna" returns Anna, while "annab"
            // returns Annabel through the prefix search.
            return Friends.FirstOrDefault(f => eq(f, name)) ?? Friends.FirstOrDefault(f => (f.Name ?? "").StartsWith(name ?? "~", StringComparison.OrdinalIgnoreCase) || (f.Nick ?? "").StartsWith(name ?? "~", StringComparison.OrdinalIgnoreCase));
        }

        // Is this SteamID in the friend list? (Used e.g. by the colour effect "friends".)
        public static bool IsFriendId(string steamId)
        {
            // False whenever the feature is missing or turned off, even if the ID is in the saved
            // list.
            FriendsFeature f = Plugin.Get<FriendsFeature>();
            if (f == null || !f.Enabled.Value) return false;
            ulong id;
            return ulong.TryParse(steamId, out id) && f.Get(id) != null;
        }

        // The chat of one friend / of a group, oldest first.
        public List<Line> Chat(ulong id)
        {
            // Only direct lines: group lines are kept out by their non-empty Group.
            return _history.Where(h => h.Id == id && string.IsNullOrEmpty(h.Group)).ToList();
        }
        public List<Line> GroupChat(string gid)
        {
            return _history.Where(h => h.Group == gid).ToList();
        }
        public int Unread
        {
            // Sum of friend and group counters, which are runtime values and start at 0 after each
            // start.
            get { return Friends.Sum(f => f.Unread) + Groups.Sum(g => g.Unread); }
        }
        public int OnlineCount
        {
            get { return Friends.Count(f => f.Online); }
        }
        // Messages you sent and that have not arrived yet (for display in the window).
        public int WaitingFor(ulong id)
        {
            // Counts your own direct lines to this friend that have neither been acknowledged with
            // "k" or "s" nor accepted by the mailbox.
            return _history.Count(h => h.Id == id && string.IsNullOrEmpty(h.Group) && h.Mine && h.Waiting);
        }

        // Own friend code (for the menu).
        public string MyCode { get; private set; }
        private string NameOf(ulong id)
        {
            // Falls back to the name stored in any group's member list, then to the numeric ID, so
            // senders in group chats who are not your friends still get a readable name.
            Friend f = Get(id);
            if (f != null) return f.Display;
            foreach (Group g in Groups) { string nm; if (g.Members.TryGetValue(id, out nm)) return nm; }
            return id.ToString();
        }

        // A line in the chat while you are in a lobby, otherwise a toast.
        private static void Note(string rich)
        {
            bool inLobby = false;
            // Uses the same in-game test as CurrentLobby; any exception while probing counts as
            // not in a lobby and the note becomes a toast.
            try { inLobby = Game.Chat != null && Game.Chat.MainMovementController != null; } catch { }
            if (inLobby) Game.Notify(rich);
            else Toast.Push(rich, 5f);
        }

        // =====================================================================
        // Actions (friends window and /invite, /fmsg, /friendcode)
        // =====================================================================

        // Send a friend request.
        public void SendRequest(string steamId, string name)
        {
            // Your own ID and IDs that do not parse are ignored; a player who already sent you a
            // request is accepted instead of getting a second request.
            Load();
            ulong id;
            if (!ulong.TryParse(steamId, out id) || id == Me) return;
            if (Get(id) != null)
            {
                Game.Say(name + " is already your friend.", 3.2f);
                return;
            }
            if (Incoming.ContainsKey(id))
            {
                AcceptRequest(id);
                return;
            }
            // A block is lifted first, because Handle drops every message from a blocked ID except
            // requests and would therefore ignore the answer to this request.
            Blocked.Remove(id);
            Outgoing[id] = name;
            Save();
            Signal(id, "r", Game.SelfName());
            Game.Say("Friend request sent to " + name + ".", 3.2f);
        }

        public void CancelRequest(ulong id)
        {
            // "c" makes the other side remove the request from its incoming list; nothing is sent
            // when no request was pending.
            if (Outgoing.Remove(id))
            {
                Signal(id, "c", "");
                Save();
            }
        }

        public void AcceptRequest(ulong id)
        {
            string nm;
            // AddFriend removes the entry from every pending list and saves; "a" goes live and
            // into the mailbox, and the presence follows at once so the new friend sees your lobby
            // without waiting for the minute round.
            if (!Incoming.TryGetValue(id, out nm)) return;
            Incoming.Remove(id);
            AddFriend(id, nm);
            Signal(id, "a", Game.SelfName());
            SendPresence(id);
            Game.Say("You and " + nm + " are friends now.", 3.2f);
        }

        public void DeclineRequest(ulong id)
        {
            // The reason "declined" makes the sender's Handle show "declined" rather than the
            // "does not take requests" text reserved for "off".
            if (Incoming.Remove(id))
            {
                Signal(id, "n", "declined");
                Save();
            }
        }

        public void Remove(ulong id)
        {
            Friend f = Get(id);
            if (f == null) return;
            Friends.Remove(f);
            // Only the direct chat is deleted; group lines stay, and "x" makes the other side
            // remove you as well.
            _history.RemoveAll(h => h.Id == id && string.IsNullOrEmpty(h.Group));
            Signal(id, "x", "");
            Save();
            Game.Say(f.Display + " was removed from your friends.", 3.2f);
        }

        public void Block(ulong id, string name)
        {
            Friend f = Get(id);
            // For a friend, the stored name replaces the passed one and the friendship is ended
            // with "x" before the block is recorded.
            if (f != null) { Friends.Remove(f); _history.RemoveAll(h => h.Id == id && string.IsNullOrEmpty(h.Group)); Signal(id, "x", ""); name = f.Name; }
            Incoming.Remove(id);
            Outgoing.Remove(id);
            Blocked[id] = string.IsNullOrEmpty(name) ? id.ToString() : name;
            Save();
            Game.Say(Blocked[id] + " is blocked: no requests, messages or invites from them any more.", 3.2f);
        }

        public void Unblock(ulong id)
        {
            if (Blocked.Remove(id)) Save();
        }

        public void SetNick(Friend f, string nick)
        {
            // Trimmed and cut to 24 characters; an empty nickname makes Display fall back to the
            // Steam name.
            f.Nick = (nick ?? "").Trim();
            if (f.Nick.Length > 24) f.Nick = f.Nick.Substring(0, 24);
            Save();
        }

        public void ToggleFav(Friend f)
        {
            f.Fav = !f.Fav;
            Save();
        }

        private void AddFriend(ulong id, string name)
        {
            // Does nothing for an existing friend; otherwise an empty name becomes the numeric ID,
            // Since is set to now, and the ID leaves the outgoing, incoming and blocked lists
            // before the save.
            if (Get(id) != null) return;
            Friends.Add(new Friend { Id = id, Name = string.IsNullOrEmpty(name) ? id.ToString() : name, Since = DateTime.Now });
            Outgoing.Remove(id);
            Incoming.Remove(id);
            Blocked.Remove(id);
            Save();
        }

        // A request signal also goes into the mailbox (when it is on), so an offline friend
        // finds it when their plugin starts.
        private void Signal(ulong to, string kind, string arg)
        {
            // The live send is tried in every case; Send itself returns without sending while
            // networking is not ready. The mailbox post runs as a coroutine and finishes later.
            Send(to, kind, arg);
            if (MailboxOn && Plugin.Instance != null) Plugin.Instance.StartCoroutine(PostSignal(to, kind, arg));
        }

        // A message to a friend. Online: straight over the network message, with a delivery note.
        // Offline: into the mailbox (when used), so it arrives whenever that friend comes online.
        public void Message(ulong id, string text)
        {
            Friend f = Get(id);
            if (f == null) return;
            // The line is kept as Waiting before any send, so it survives a failed send; it stops
            // waiting on a "k" or "s" answer or when the mailbox accepts it, and Handle resends
            // waiting lines when the friend's presence arrives.
            text = CleanText(text);
            if (text.Length == 0) return;
            Line l = new Line { Id = id, From = Me, Mine = true, Time = DateTime.Now.ToString("dd.MM. HH:mm"), Text = text, Waiting = true, MsgId = NewId() };
            Keep(l);
            // With the friend offline and no mailbox the line only stays waiting on this PC; with
            // the mailbox, MailPost prints the note once the post has an answer, so this method
            // returns early.
            if (f.Online) Send(id, "m", l.MsgId, text);
            else if (MailboxOn) { MailSend(f.Id, f.Display, l, l.Text, true); return; }
            Note("<color=#7fc7a4>[To " + f.Display + "]</color> " + text + (f.Online ? "" : "  <color=#9aa0a6>(offline - delivered when you are both online)</color>"));
        }

        // Chat text: no separators or line breaks, at most 280 characters.
        private static string CleanText(string text)
        {
            // '|' becomes '/' because '|' separates network message parts; cutting happens after
            // trimming. Example: " a|b " gives "a/b".
            text = (text ?? "").Replace("|", "/").Replace("\n", " ").Replace("\t", " ").Trim();
            return text.Length > 280 ? text.Substring(0, 280) : text;
        }

        private static string NewId()
        {
            // Random.Range excludes the upper bound, so the hex text always has six digits. Got
            // and GotGroup treat a repeated ID from the same sender as already shown.
            return UnityEngine.Random.Range(1048576, 16777215).ToString("x6");
        }

        // Mark all of a friend's messages as read (plus a read receipt to the friend, if turned on).
        public void MarkRead(ulong id)
        {
            Friend f = Get(id);
            if (f == null) return;
            // The counter is cleared even with receipts off; receipts are sent only while the
            // friend is online, otherwise the loop ends at once and Handle sends them on the
            // friend's next presence.
            f.Unread = 0;
            if (!ReadReceipts.Value) return;
            bool saved = false;
            foreach (Line l in _history.Where(h => h.Id == id && string.IsNullOrEmpty(h.Group) && !h.Mine && !h.ReadSent))
            {
                if (!f.Online) break;
                Send(id, "s", l.MsgId);
                l.ReadSent = true;
                saved = true;
            }
            if (saved) Save();
        }

        public void MarkGroupRead(Group g)
        {
            // Group chats have no read receipts; only the local counter is cleared.
            if (g != null) g.Unread = 0;
        }

        // Incoming message from a friend (live network message or from the mailbox);
        // group lines from the mailbox go on to GotGroup.
        private void Got(ulong from, string msgId, string body, DateTime when)
        {
            if (Blocked.ContainsKey(from)) return;
            // Mailbox group lines look like "§g:<group id>:<text>"; example "§g:a1b2c3d4:hi" gives
            // group "a1b2c3d4" and text "hi". An empty group ID (colon at index 0) drops the line.
            if (body.StartsWith(GroupMark, StringComparison.Ordinal))
            {
                string rest = body.Substring(GroupMark.Length);
                int colon = rest.IndexOf(':');
                if (colon > 0) GotGroup(from, rest.Substring(0, colon), msgId, rest.Substring(colon + 1), when);
                return;
            }
            Friend f = Get(from);
            if (f == null) return;
            // The same message can arrive live and from the mailbox, or twice after a resend; a
            // second copy with the same sender and message ID is dropped.
            if (_history.Any(h => h.Id == f.Id && string.IsNullOrEmpty(h.Group) && !h.Mine && h.MsgId == msgId)) return;   // already shown
            Keep(new Line { Id = f.Id, From = f.Id, Mine = false, Time = when.ToString("dd.MM. HH:mm"), Text = body, MsgId = msgId });
            f.Unread++;
            // Seen is called only for friends already online, so a mailbox message from someone
            // offline does not mark them online.
            if (f.Online) Seen(f);
            Note("<color=#7fc7a4>[From " + f.Display + "]</color> " + body + "  <color=#9aa0a6>(answer in the friends window - F10 - or /fmsg)</color>");
            if (!DndFeature.Active) Sfx.Play("mention", 0.45f);
        }

        // Adds a line to the history; each conversation keeps its last 50 lines (waiting ones always).
        private void Keep(Line l)
        {
            // Each conversation (same Id and Group) keeps its last 50 lines, but waiting lines are
            // never dropped. Example: 52 lines with the oldest two being one waiting and one sent
            // line remove only the sent one, leaving 51. The file is saved after every line.
            _history.Add(l);
            List<Line> conv = _history.Where(h => h.Id == l.Id && h.Group == l.Group).ToList();
            foreach (Line old in conv.Take(Math.Max(0, conv.Count - 50)).Where(h => !h.Waiting).ToList()) _history.Remove(old);
            Save();
        }

        // ---------------------------------------------------------------------
        // Group chats: one member sends, the recipients get it through the
        // network message (online) or the mailbox (offline).
        // ---------------------------------------------------------------------

        public Group CreateGroup(string name, IEnumerable<ulong> members)
        {
            // The name is stripped of separators, falls back to "Group" when empty and is cut to
            // 30 characters; the ID is eight hex characters from two random IDs.
            name = EscM(name).Trim();
            if (name.Length == 0) name = "Group";
            if (name.Length > 30) name = name.Substring(0, 30);
            Group g = new Group { Id = NewId() + NewId().Substring(0, 2), Name = name, Owner = Me };
            g.Members[Me] = EscM(Game.SelfName());
            // Only IDs that are in your friend list are added; with none of them, the group would
            // hold only you and is rejected.
            foreach (ulong id in members) { Friend f = Get(id); if (f != null) g.Members[id] = EscM(f.Name); }
            if (g.Members.Count < 2) { Game.Say("Pick at least one friend for the group.", 3.2f); return null; }
            Groups.Add(g);
            Save();
            ShareGroup(g, null);
            return g;
        }

        public void AddToGroup(Group g, ulong id)
        {
            Friend f = Get(id);
            // Only the owner can add, only friends can be added, and an existing member is left as
            // is.
            if (g == null || f == null || g.Owner != Me || g.Members.ContainsKey(id)) return;
            g.Members[id] = EscM(f.Name);
            Save();
            ShareGroup(g, null);
        }

        public void RemoveFromGroup(Group g, ulong id)
        {
            // The owner cannot remove themselves; the removed member still gets the new list, and
            // their Handle deletes the group because they are no longer in it.
            if (g == null || g.Owner != Me || id == Me || !g.Members.Remove(id)) return;
            Save();
            ShareGroup(g, id);                                  // also told: list without them
        }

        public void LeaveGroup(Group g)
        {
            if (g == null) return;
            // The "gl" notice goes out through Send only, then the group and all its lines are
            // deleted locally.
            foreach (ulong id in g.Members.Keys.Where(k => k != Me)) Send(id, "gl", g.Id);
            Groups.Remove(g);
            _history.RemoveAll(h => h.Group == g.Id);
            Save();
        }

        // Push (changed) group data to the members; also again to a removed member, so they notice.
        private void ShareGroup(Group g, ulong? removed)
        {
            // Every member except you gets the full group data as "gi"; the receiver rebuilds its
            // member list from it.
            string members = MembersWire(g);
            foreach (ulong id in g.Members.Keys.Where(k => k != Me))
                Send(id, "gi", g.Id, g.Name, g.Owner.ToString(), members);
            if (removed.HasValue) Send(removed.Value, "gi", g.Id, g.Name, g.Owner.ToString(), members);
        }

        public void GroupMessage(Group g, string text)
        {
            if (g == null) return;
            text = CleanText(text);
            if (text.Length == 0) return;
            // Group lines are never marked Waiting, so Keep may trim them and MailPost leaves them
            // alone.
            Line l = new Line { Group = g.Id, From = Me, Mine = true, Time = DateTime.Now.ToString("dd.MM. HH:mm"), Text = text, MsgId = NewId() };
            Keep(l);
            foreach (ulong id in g.Members.Keys.Where(k => k != Me))
            {
                Friend f = Get(id);
                // Offline friends get the line through the mailbox with the group mark; online
                // friends, members who are not your friends and everyone while the mailbox is down
                // get the live "gm".
                if (f != null && !f.Online && MailboxOn) MailSend(id, f.Display, l, GroupMark + g.Id + ":" + text, false);
                else Send(id, "gm", g.Id, l.MsgId, text);
            }
        }

        // Incoming group chat line (live network message or from the mailbox).
        private void GotGroup(ulong from, string gid, string msgId, string body, DateTime when)
        {
            Group g = GetGroup(gid);
            // Lines are taken only for a group you know, from someone in its member list and not
            // blocked.
            if (g == null || !g.Members.ContainsKey(from) || Blocked.ContainsKey(from)) return;   // unknown group: ignored
            if (_history.Any(h => h.Group == gid && h.From == from && h.MsgId == msgId)) return;  // already shown
            Keep(new Line { Group = gid, From = from, Time = when.ToString("dd.MM. HH:mm"), Text = body, MsgId = msgId });
            g.Unread++;
            // NameOf also finds members who are not your friends through the group's member list.
            Note("<color=#7fc7a4>[" + g.Name + "] " + NameOf(from) + ":</color> " + body);
            if (!DndFeature.Active) Sfx.Play("mention", 0.35f);
        }

        // =====================================================================
        // Lobby invite, join
        // =====================================================================

        // Invite a friend who is online to your lobby (a direct message with the lobby code).
        public void InviteToLobby(Friend f)
        {
            string lid = CurrentLobby();
            // Invites need you inside a game lobby and the friend online; they go only as live
            // messages, never through the mailbox.
            if (f == null || lid.Length == 0) { Game.Say("You are not in a lobby.", 3.2f); return; }
            if (!f.Online) { Game.Say(f.Display + " is offline.", 3.2f); return; }
            Send(f.Id, "i", lid, CurrentLobbyName(), Game.SelfName());
            Game.Say("Invitation sent to " + f.Display + ".", 3.2f);
        }

        // Invite every member of a group to your lobby (a direct invitation each).
        public void InviteGroup(Group g)
        {
            string lid = CurrentLobby();
            if (g == null || lid.Length == 0) { Game.Say("You are not in a lobby.", 3.2f); return; }
            // The group ID is sent as an extra part so members who are not the receiver's friends
            // pass Handle's check; offline members do not get the invite.
            foreach (ulong id in g.Members.Keys.Where(k => k != Me))
                Send(id, "i", lid, CurrentLobbyName(), Game.SelfName(), g.Id);
            Game.Say("Invitation sent to the group \"" + g.Name + "\".", 3.2f);
        }

        // Join a lobby - the click on "Join" in the menu and the matching invite answer.
        public void JoinLobby(string lobbyId, string who)
        {
            if (string.IsNullOrEmpty(lobbyId)) return;
            // Compares the code with your own lobby, so clicking Join for a friend in your lobby
            // only shows a note.
            if (lobbyId == CurrentLobby())
            {
                Game.Say("You are already in this lobby.", 3.2f);
                return;
            }
            try
            {
                // Closes the menu before handing the code to the game's lobby manager; any
                // exception from the join becomes a note and a log warning.
                SteamLobbyManager mgr = SteamLobbyManager.I;
                if (mgr == null)
                {
                    Game.Say("Joining is not possible right now.", 3.2f);
                    return;
                }
                MenuUI.Close();
                mgr.CheckLobby(lobbyId);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Join friend: " + ex.Message);
                Game.Say("Could not join " + who + "'s lobby.", 3.2f);
            }
        }

        public void Join(Friend f)
        {
            if (f != null) JoinLobby(f.LobbyId, f.Display);
        }

        // =====================================================================
        // Birthday (entered by you), together-time counter, backup
        // =====================================================================

        // "15.8." - day and month only. Empty text clears it.
        public bool SetBirthday(Friend f, string text)
        {
            // Trailing dots are removed and year 2000 is appended, a leap year, so "29.2" is
            // accepted. Example: "15.8." becomes "15.8.2000" and is stored as "15.08". Clearing
            // the notice year lets the note appear this year.
            text = (text ?? "").Trim().TrimEnd('.');
            if (text.Length == 0) { f.Birthday = ""; Save(); return true; }
            DateTime d;
            if (!DateTime.TryParseExact(text + ".2000", new[] { "d.M.yyyy", "dd.MM.yyyy" }, CI, DateTimeStyles.None, out d)) return false;
            f.Birthday = d.ToString("dd.MM", CI);
            f.BdayYear = 0;
            Save();
            return true;
        }

        // 0 = today; -1 if unknown. (29 February falls on 28 February in other years.)
        public static int DaysToBirthday(Friend f)
        {
            // Tries this year and then next year; the day is clamped to the month length, so a 29
            // February birthday counts on 28 February in other years. A birthday earlier this year
            // gives the number of days to next year's date.
            if (string.IsNullOrEmpty(f.Birthday)) return -1;
            string[] p = f.Birthday.Split('.');
            int day, month;
            if (p.Length < 2 || !int.TryParse(p[0], out day) || !int.TryParse(p[1], out month)) return -1;
            DateTime today = DateTime.Today;
            for (int y = today.Year; y <= today.Year + 1; y++)
            {
                int d = Math.Min(day, DateTime.DaysInMonth(y, month));
                DateTime b = new DateTime(y, month, d);
                if (b >= today) return (int)(b - today).TotalDays;
            }
            return -1;
        }

        // Count one minute together for every friend in your lobby.
        private void TogetherTick()
        {
            // Runs at most once a minute; each friend listed among the lobby's players gains one
            // minute and a new last-met time, compared by Steam ID text.
            if (Time.unscaledTime < _nextTogether) return;
            _nextTogether = Time.unscaledTime + 60f;
            string lid = CurrentLobby();
            if (lid.Length == 0) return;
            HashSet<string> ids = new HashSet<string>(Game.Players().Where(x => !x.IsSelf).Select(x => x.SteamId ?? ""));
            bool saved = false;
            foreach (Friend f in Friends)
            {
                if (!ids.Contains(f.Id.ToString())) continue;
                f.LastMet = DateTime.Now;
                f.TogetherMin++;
                saved = true;
            }
            // Written later by the throttled save in Tick rather than at once.
            if (saved) _dirtyLastOnline = true;
        }

        // A note on a friend's birthday (once per year).
        private void BirthdayTick()
        {
            // BdayYear stores the year the note was shown, so each birthday gives one note per
            // year even across restarts, since it is saved at once.
            if (!BirthdayNotice.Value || Time.unscaledTime < _nextBday) return;
            _nextBday = Time.unscaledTime + 60f;
            foreach (Friend f in Friends)
            {
                if (DaysToBirthday(f) != 0 || f.BdayYear == DateTime.Today.Year) continue;
                f.BdayYear = DateTime.Today.Year;
                Save();
                Note("<color=#f6c177>[Friends]</color> Today is " + f.Display + "'s birthday!"
                     + (f.Online ? " " + f.Display + " is online - say happy birthday in the friends window (F10)." : ""));
                if (!DndFeature.Active) Sfx.Play("ping", 0.4f);
            }
        }

        public bool KeyLost { get { return _keyLost; } }
        /// <summary>
        /// Both properties read the restore file lazily on first use.
        /// </summary>
        public string RestoreCode { get { LoadRestoreFile(); return _restoreCode; } }
        public string BackupState
        {
            get { LoadRestoreFile(); return _backupTime == DateTime.MinValue ? "not backed up yet" : "last backup " + Ago(_backupTime); }
        }
        private static string RestoreFile { get { return Plugin.SharedFile("togetherplus-restore.txt"); } }
        private void LoadRestoreFile()
        {
            // The first line holds the restore code and the second the time of the last backup;
            // read once, with a missing or broken file leaving both unset.
            if (_restoreLoaded) return;
            _restoreLoaded = true;
            try
            {
                if (!File.Exists(RestoreFile)) return;
                string[] f = File.ReadAllLines(RestoreFile);
                if (f.Length > 0 && f[0].Trim().Length > 0) _restoreCode = f[0].Trim();
                if (f.Length > 1) DateTime.TryParse(f[1], CI, DateTimeStyles.None, out _backupTime);
            }
            catch { }
        }
        private void SaveRestoreFile()
        {
            // Writes the same two lines LoadRestoreFile reads; an unset time is written as an
            // empty line.
            try { File.WriteAllText(RestoreFile, (_restoreCode ?? "") + "\n" + (_backupTime == DateTime.MinValue ? "" : _backupTime.ToString("yyyy-MM-dd HH:mm:ss", CI)) + "\n"); }
            catch { }
        }

        // The part of the friend list the mailbox keeps for a restore: the same line format, but
        // without last online, birthday year, gradient, last met and time together.
        private static string BackupLine(string l)
        {
            // Blanks the fields at index 6, 8 and 9 to 11 instead of removing them, so the field
            // positions MergeBackup reads (name, since, nick, favourite, birthday) stay the same.
            // Blocked and group lines pass unchanged.
            if (!l.StartsWith("F\t")) return l;
            string[] f = l.Split('\t');
            if (f.Length > 6) f[6] = "";                        // last online
            if (f.Length > 8) f[8] = "";                        // birthday year
            for (int i = 9; i < f.Length && i <= 11; i++) f[i] = "";   // gradient / last met / time together
            return string.Join("\t", f);
        }

        // Send the backup to the mailbox now (newCode: ask for a new restore code).
        public void BackupNow(bool newCode)
        {
            // Runs only with the mailbox connected; otherwise tells the player the mailbox state.
            if (MailboxOn && Plugin.Instance != null) Plugin.Instance.StartCoroutine(PostBackup(newCode));
            else Game.Say("The backup needs the mailbox (it is " + MailboxState + ").", 3.2f);
        }

        private System.Collections.IEnumerator PostBackup(bool newCode)
        {
            // The due time is cleared first, so MailTick does not start a second upload while this
            // one runs.
            _backupAt = -1f;
            string data = _lastBackup;                          // the backup part of the last save
            // Uploads the text Save computed last; nothing is sent while nothing has been saved
            // yet.
            if (data.Length == 0) yield break;
            using (var r = Req("/backup", "{\"data\":" + J(data) + (newCode ? ",\"newCode\":true" : "") + "}"))
            {
                yield return r.SendWebRequest();
                if (!Ok(r))
                {
                    Plugin.Log.LogWarning("Friends: backup failed (" + r.responseCode + " " + Text(r) + ").");
                    // A failed upload is due again in 600 seconds unless a new Save schedules it
                    // sooner.
                    _backupAt = Time.unscaledTime + 600f;       // once more in ten minutes
                    yield break;
                }
                LoadRestoreFile();
                // The answer is split at spaces and its second word is taken as the restore code;
                // it is shown only when the answer contains one.
                string[] parts = Text(r).Split(' ');
                if (parts.Length > 1) { _restoreCode = parts[1]; Note("<color=#7fc7a4>[Friends]</color> Your friend list is backed up. Restore code: " + _restoreCode + " - keep it, it brings your friends back after a new install (friends window, F10)."); }
                _backupTime = DateTime.Now;
                SaveRestoreFile();
            }
        }

        // Enter a restore code (after a new install): your friends come back from the mailbox.
        public void Restore(string code)
        {
            // Codes shorter than eight characters after trimming are rejected before any request,
            // and a restore already running blocks another.
            if (_restoring || Plugin.Instance == null) return;
            if ((code ?? "").Trim().Length < 8) { Game.Say("Enter your restore code (like ABCD-EFGH-JKLM-NPQR).", 3.2f); return; }
            if (!UseMailbox.Value) { Game.Say("Turn the mailbox on first.", 3.2f); return; }
            Plugin.Instance.StartCoroutine(PostRestore(code.Trim()));
        }

        private System.Collections.IEnumerator PostRestore(string code)
        {
            _restoring = true;
            using (var r = Req("/restore", "{\"code\":" + J(code) + "}"))
            {
                yield return r.SendWebRequest();
                _restoring = false;
                string t = Text(r);
                // Known answer texts become specific notes; any other failure shows the answer
                // text or the request error.
                if (!Ok(r)) { Game.Say(t == "wrong code" ? "That restore code is wrong." : t == "no backup" ? "There is no backup for your Steam account." : t == "too many tries" ? "Too many tries, wait an hour." : "Restore failed (" + (t.Length > 0 ? t : r.error) + ").", 3.2f); yield break; }
                int added = MergeBackup(t);
                // The code you typed is kept upper-cased as your restore code.
                LoadRestoreFile(); _restoreCode = code.ToUpperInvariant(); SaveRestoreFile();
                // Clearing these makes MailTick send a new hello at once and then sync the friend
                // list again.
                _keyLost = false; _mbReady = false; _mbFailed = false; _nextHello = 0f; _mbFriendsSig = "";   // reconnect now
                Game.Say("Friend list restored: " + added + " friends added.", 3.2f);
            }
        }

        // Merge a backup into the current list: keep what is already there (newer data), add the rest.
        private int MergeBackup(string data)
        {
            // Existing entries win: a friend, blocked player or group already present is kept
            // unchanged, your own ID is skipped, and a player is added to the blocked list only
            // when neither blocked nor a friend. Returns the number of friends added.
            int add = 0;
            foreach (string raw in (data ?? "").Split('\n'))
            {
                string[] f = raw.Split('\t');
                if (f.Length < 3) continue;
                if (f[0] == "G") { if (f.Length > 1 && GetGroup(f[1]) == null) LoadGroup(f); continue; }
                ulong id; if (!ulong.TryParse(f[1], out id) || id == Me) continue;
                if (f[0] == "B") { if (!Blocked.ContainsKey(id) && Get(id) == null) Blocked[id] = f[2]; continue; }
                if (f[0] != "F" || Get(id) != null) continue;
                DateTime since; DateTime.TryParse(f.Length > 3 ? f[3] : "", CI, DateTimeStyles.None, out since);
                Friends.Add(new Friend { Id = id, Name = f[2], Since = since, Nick = f.Length > 4 ? f[4] : "",
                    Fav = f.Length > 5 && f[5] == "1", Birthday = f.Length > 7 ? f[7] : "" });
                // A friend from the backup also leaves the blocked list, in case a later blocked
                // line was added earlier in the loop.
                Blocked.Remove(id);
                add++;
            }
            Save();
            return add;
        }

        // =====================================================================
        // Presence / helpers
        // =====================================================================

        // A short line for the window.
        public static string StateText(Friend f, string myLobby)
        {
            // Checks in order: offline, in the main menu (state "m" or no lobby), in your own
            // lobby, then a named lobby with an optional do-not-disturb mark.
            if (!f.Online) return "offline" + (f.LastOnline > DateTime.MinValue ? " - last online " + Ago(f.LastOnline) : "");
            if (f.State == "m" || string.IsNullOrEmpty(f.LobbyId)) return "online - main menu";
            if (f.LobbyId == myLobby) return "online - in your lobby";
            string s = "online - in " + (string.IsNullOrEmpty(f.LobbyName) ? "a lobby" : "\"" + f.LobbyName + "\"");
            if (f.State == "d") s += " (do not disturb)";
            return s;
        }

        public static string Ago(DateTime t)
        {
            // Example: 90 minutes give "1 h ago", 36 hours give "yesterday", 45 days give the date
            // itself.
            TimeSpan d = DateTime.Now - t;
            if (d.TotalMinutes < 2) return "just now";
            if (d.TotalMinutes < 60) return (int)d.TotalMinutes + " min ago";
            if (d.TotalHours < 24) return (int)d.TotalHours + " h ago";
            if (d.TotalDays < 2) return "yesterday";
            if (d.TotalDays < 30) return (int)d.TotalDays + " days ago";
            return t.ToString("dd.MM.yyyy", CI);
        }

        // Call when activity from the friend arrives (also the first "online").
        private void Seen(Friend f)
        {
            // LastSeen alone drives Online; LastOnline is marked for saving only when more than
            // two minutes old, so a stream of messages does not trigger a save each time.
            f.LastSeen = Time.unscaledTime;
            if ((DateTime.Now - f.LastOnline).TotalMinutes > 2)
            {
                f.LastOnline = DateTime.Now;
                _dirtyLastOnline = true;
            }
        }

        // Lobby code of the player's own lobby, "" if you are not in a lobby.
        public static string CurrentLobby()
        {
            try
            {
                // Returns "" outside a game scene even if the lobby manager still has a code.
                if (Game.Chat == null || Game.Chat.MainMovementController == null) return "";
                MultiplayerManager m = MultiplayerManager.I;
                return m != null ? (m.LobbyCode ?? "") : "";
            }
            catch { return ""; }
        }

        private static string CurrentLobbyName()
        {
            try
            {
                MultiplayerManager m = MultiplayerManager.I;
                // The lobby name goes through Game.Strip before it is sent in a presence.
                return m != null ? Game.Strip(m.LobbyName ?? "") : "";
            }
            catch { return ""; }
        }

        // =====================================================================
        // Steam network channel
        // =====================================================================

        private void InitNet()
        {
            // Retried on every Tick until Steam is ready; a failure only logs and leaves
            // networking off, and Tick then does nothing else.
            if (_netReady || !SteamReady) return;
            try
            {
                SteamNetworkingUtils.InitRelayNetworkAccess();
                // The callback object is kept in a field for the lifetime of the feature.
                _sessionCb = Callback<SteamNetworkingMessagesSessionRequest_t>.Create(r =>
                {
                    // Messages only get through once a session is accepted - accept automatically.
                    try { SteamNetworkingIdentity id = r.m_identityRemote; SteamNetworkingMessages.AcceptSessionWithUser(ref id); } catch { }
                });
                _netReady = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Friends: Steam networking is not available: " + ex.Message);
            }
        }

        // Network without the mailbox: the parts are sent as one message.
        private void Send(ulong to, params string[] parts)
        {
            if (!_netReady || to == 0 || to == Me) return;
            try
            {
                SteamNetworkingIdentity id = new SteamNetworkingIdentity();
                id.SetSteamID(new CSteamID(to));
                // Wire format "TPF1|kind|part|part..." with '|' inside parts turned into '/'.
                // Example: Send(id, "m", "a1b2c3", "hi") sends "TPF1|m|a1b2c3|hi".
                byte[] data = Encoding.UTF8.GetBytes(Tag + "|" + string.Join("|", parts.Select(p => (p ?? "").Replace("|", "/")).ToArray()));
                // The byte array is pinned so its address stays valid for the native call, and is
                // freed in finally even if the send throws.
                GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);
                try
                {
                    SteamNetworkingMessages.SendMessageToUser(ref id, h.AddrOfPinnedObject(), (uint)data.Length,
                        Constants.k_nSteamNetworkingSend_Reliable | Constants.k_nSteamNetworkingSend_AutoRestartBrokenSession, Channel);
                }
                finally { h.Free(); }
                // Updated only when the send did not throw; Handle uses it to decide whether to
                // answer a presence.
                _lastSentTo[to] = Time.unscaledTime;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Friends send: " + ex.Message);
            }
        }

        // Tell a friend where you are and what you can accept.
        private void SendPresence(ulong to)
        {
            string lid = CurrentLobby();
            // State "m" means main menu, "d" a lobby with do-not-disturb, "w" any other lobby;
            // StateText on the friend's side reads these.
            string state = lid.Length == 0 ? "m" : (DndFeature.Active ? "d" : "w");
            // Part order name, lobby code, lobby name, state, status, gradient matches the indexes
            // Handle reads for "p" (2 to 7).
            Send(to, "p", Game.SelfName(), lid, lid.Length > 0 ? CurrentLobbyName() : "", state, (StatusText.Value ?? "").Trim(),
                GradWire());
        }

        // "from,to,rainbow" of your status gradient (the friend's mod draws your name like it does its own).
        private static string GradWire()
        {
            try
            {
                StatusFeature f = Plugin.Get<StatusFeature>();
                // Empty when the status feature is missing, off or has no gradient; any exception
                // also gives empty.
                if (f == null || !f.Enabled.Value) return "";
                StatusFeature.Deco d = f.OwnDeco();
                return d.Gradient ? d.Start + "," + d.End + "," + (d.Rainbow ? "1" : "0") : "";
            }
            catch { return ""; }
        }

        // Draws a name with the friend's announced gradient; without one the text stays as it is.
        public static string RichName(Friend f, string text)
        {
            // Expects the "from,to,flag" text Handle accepted; anything with fewer than three
            // parts leaves the text unchanged.
            string[] parts = (f.Grad ?? "").Split(',');
            if (parts.Length < 3) return text;
            StatusFeature.Deco d = new StatusFeature.Deco { Gradient = true, Start = parts[0], End = parts[1], Rainbow = parts[2] == "1" };
            return StatusFeature.ImguiName(text, d);
        }

        private void Receive()
        {
            if (!_netReady) return;
            int n;
            // An exception from the receive call skips this round entirely.
            try { n = SteamNetworkingMessages.ReceiveMessagesOnChannel(Channel, _buf, _buf.Length); }
            catch { return; }
            for (int i = 0; i < n; i++)
            {
                try
                {
                    SteamNetworkingMessage_t m = (SteamNetworkingMessage_t)Marshal.PtrToStructure(_buf[i], typeof(SteamNetworkingMessage_t));
                    ulong from = m.m_identityPeer.GetSteamID().m_SteamID;
                    // At most 8192 bytes of a message are read and decoded as UTF-8.
                    byte[] data = new byte[Math.Min(m.m_cbSize, 8192)];
                    Marshal.Copy(m.m_pData, data, 0, data.Length);
                    Handle(from, Encoding.UTF8.GetString(data), true);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug("Friends receive: " + ex.Message);
                }
                finally
                {
                    // Each message is released whether or not handling succeeded.
                    try { SteamNetworkingMessage_t.Release(_buf[i]); } catch { }
                }
            }
        }

        /// <summary>
        /// live is true for Steam messages and false for signals replayed from the mailbox; only
        /// live messages mark the sender as seen, and only live invites are shown.
        /// </summary>
        private void Handle(ulong from, string text, bool live)
        {
            string[] p = text.Split('|');
            // Messages without the tag, with no kind, from ID 0 or from yourself are dropped.
            if (p.Length < 2 || p[0] != Tag || from == 0 || from == Me) return;
            if (Blocked.ContainsKey(from))
            {
                if (p[1] == "r") Send(from, "n", "off");         // blocked: turn the request down, say why
                return;
            }
            Friend f = Get(from);
            if (f != null && live) Seen(f);
            switch (p[1])
            {
                case "p":
                    if (f == null) return;
                    // The online toast is decided before anything else changes, since the friend
                    // joins _announced below.
                    bool first = !_announced.Contains(f.Id);
                    if (p.Length > 2 && p[2].Length > 0) f.Name = Game.Strip(p[2]);
                    f.LobbyId = p.Length > 3 ? p[3] : "";
                    f.LobbyName = p.Length > 4 ? p[4] : "";
                    f.State = p.Length > 5 ? p[5] : "";
                    f.Status = p.Length > 6 ? Game.Strip(p[6]) : "";
                    // The gradient is kept only when empty or of the form six hex digits, comma,
                    // six hex digits, comma, 0 or 1; anything else clears it.
                    if (p.Length > 7) f.Grad = System.Text.RegularExpressions.Regex.IsMatch(p[7], "^([0-9A-Fa-f]{6},[0-9A-Fa-f]{6},[01])?$") ? p[7] : ""; // their own status deco
                    // Answers with your own presence unless something was sent to this friend
                    // within 20 seconds.
                    if (!_lastSentTo.TryGetValue(from, out float last) || Time.unscaledTime - last > 20f) SendPresence(from);
                    // The friend is online now: send waiting messages at once.
                    foreach (Line l in _history.Where(h => h.Id == from && string.IsNullOrEmpty(h.Group) && h.Mine && h.Waiting))
                        Send(from, "m", l.MsgId, l.Text);
                    // Receipts are sent only when nothing from this friend is unread, that is
                    // after MarkRead; the list is copied first and each line is flagged so it is
                    // not sent again.
                    if (ReadReceipts.Value && f.Unread == 0)
                        foreach (Line l in _history.ToList().Where(h => h.Id == from && string.IsNullOrEmpty(h.Group) && !h.Mine && !h.ReadSent))
                        { Send(from, "s", l.MsgId); l.ReadSent = true; }
                    // Group chats you own: send the friend the group data.
                    foreach (Group g in Groups.Where(g2 => g2.Owner == Me && g2.Members.ContainsKey(from)))
                        Send(from, "gi", g.Id, g.Name, g.Owner.ToString(), MembersWire(g));
                    if (first)
                    {
                        _announced.Add(f.Id);
                        // The toast is skipped under do-not-disturb, and with the favourites-only
                        // setting it is shown for starred friends only.
                        if (OnlineNotice.Value && !DndFeature.Active && (f.Fav || !OnlineNoticeFavorites.Value))
                        {
                            Toast.Push(f.Display + " is online", 3.2f);
                        }
                    }
                    break;
                case "r":
                    // A request from a current friend is answered with "a" and presence, so a side
                    // that lost its friend entry finishes the handshake.
                    if (f != null)
                    {
                        Send(from, "a", Game.SelfName());          // already friends: confirm, so their side is done too
                        SendPresence(from);
                        return;
                    }
                    if (!AllowRequests.Value)
                    {
                        // Turned down through Signal, so the answer also reaches a sender who has
                        // gone offline.
                        Signal(from, "n", "off");
                        return;
                    }
                    string nm = p.Length > 2 && p[2].Length > 0 ? Game.Strip(p[2]) : from.ToString();
                    // Both sides sent requests to each other, so the friendship is made at once.
                    if (Outgoing.ContainsKey(from))
                    {
                        AddFriend(from, nm);                       // they sent at the same time
                        Signal(from, "a", Game.SelfName());
                        SendPresence(from);
                        Game.Say("You and " + nm + " are friends now.", 3.2f);
                        return;
                    }
                    // A repeated request updates the stored name and saves, but shows no second
                    // note or popup.
                    bool fresh = !Incoming.ContainsKey(from);
                    Incoming[from] = nm;
                    Save();
                    if (fresh)
                    {
                        Note("<color=#7fc7a4>[Friends]</color> " + nm + " sent you a friend request. Answer in the friends window (F10).");
                        if (RequestPopup.Value)
                        {
                            ulong rid = from;
                            string rnm = nm;
                            // The popup key "fr" plus the Steam ID lets a later popup for the same
                            // sender replace it; it stays for 300 seconds.
                            Notices.Show("fr" + from, "Friend request", nm + " wants to be your friend.", 300f,
                                new Notices.Button("Accept", () => AcceptRequest(rid), true),
                                new Notices.Button("Decline", () => DeclineRequest(rid)),
                                new Notices.Button("Block", () => Block(rid, rnm), false, true));
                        }
                    }
                    break;
                case "c":
                    if (Incoming.Remove(from)) Save();
                    break;
                case "a":
                    // Accepted only when you actually sent a request to this player and they are
                    // not yet a friend; the name from the answer wins over the stored one.
                    if (f != null || !Outgoing.ContainsKey(from)) return;
                    string accName = p.Length > 2 && p[2].Length > 0 ? Game.Strip(p[2]) : Outgoing[from];
                    AddFriend(from, accName);
                    SendPresence(from);
                    Note("<color=#7fc7a4>[Friends]</color> " + accName + " accepted your friend request.");
                    if (!DndFeature.Active) Sfx.Play("ping", 0.35f);
                    break;
                case "n":
                    string outName;
                    // Only a pending outgoing request is closed; the "off" reason gives a
                    // different note than a plain decline.
                    if (!Outgoing.TryGetValue(from, out outName)) return;
                    Outgoing.Remove(from);
                    Save();
                    Note("<color=#7fc7a4>[Friends]</color> " + outName + (p.Length > 2 && p[2] == "off" ? " does not take friend requests at the moment." : " declined your friend request."));
                    break;
                case "x":
                    // The other side ended the friendship: the friend and the direct chat are
                    // removed without a note.
                    if (f != null)
                    {
                        Friends.Remove(f);
                        _history.RemoveAll(h => h.Id == from && string.IsNullOrEmpty(h.Group));
                        Save();
                    }
                    break;
                case "b":                                          // the friend is going offline
                    if (f != null)
                    {
                        // -1000 puts LastSeen far enough back that Online is false at once instead
                        // of after the 150-second window.
                        f.LastSeen = -1000f;
                        _announced.Remove(f.Id);
                    }
                    break;
                case "m":                                          // chat message: id, text
                    if (f == null || p.Length < 4) return;
                    // "k" is sent before Got, so even a duplicate that Got drops stops the
                    // sender's resends; the text parts are rejoined with '/'.
                    Send(from, "k", p[2]);                         // delivered - the sender stops asking
                    Got(from, p[2], string.Join("/", p.Skip(3).ToArray()), DateTime.Now);
                    break;
                case "k":
                    if (p.Length < 3) return;
                    // Any of your direct or group lines to this sender with that message ID stop
                    // waiting.
                    foreach (Line l in _history.Where(h => h.Id == from && h.Mine && h.MsgId == p[2])) l.Waiting = false;
                    Save();
                    break;
                case "s":
                    if (p.Length < 3) return;
                    // A read receipt also counts as delivery.
                    foreach (Line l in _history.Where(h => h.Id == from && h.Mine && h.MsgId == p[2])) { l.Read = true; l.Waiting = false; }
                    Save();
                    break;
                case "i":
                    if (p.Length < 3 || !live) return;
                    Group ig = p.Length > 5 ? GetGroup(p[5]) : null;
                    // Strangers may invite only when the invite names a group you hold and lists
                    // them as a member.
                    if (f == null && (ig == null || !ig.Members.ContainsKey(from))) return;   // invites from strangers: ignored
                    if (p[2] == CurrentLobby()) return;                  // already in this lobby
                    string who = NameOf(from);
                    string lobbyId = p[2];
                    string asked = p.Length > 3 && p[3].Length > 0 ? "\"" + p[3] + "\"" : "their lobby";
                    string body = who + " invites " + (ig != null ? "the group \"" + ig.Name + "\"" : "you") + " to " + asked + ".";
                    Note("<color=#7fc7a4>[Friends]</color> " + body);
                    if (InvitePopup.Value)
                    {
                        // Keyed by the sender so a newer invite from the same player replaces the
                        // older popup; shown for 120 seconds.
                        Notices.Show("inv" + from, "Lobby invite", body, 120f,
                            new Notices.Button("Join", () => JoinLobby(lobbyId, who), true),
                            new Notices.Button("Ignore"));
                    }
                    break;
                case "gi":                                         // group data: id, name, owner, "id:name;..."
                {
                    // Parts are group ID, name, owner and member list; data is accepted only when
                    // the sender is the owner it names.
                    if (p.Length < 6) return;
                    ulong owner;
                    if (!ulong.TryParse(p[4], out owner) || owner != from) return;   // only the owner manages the data
                    Group g = GetGroup(p[2]);
                    // You are a member when an entry starts with your own Steam ID and ':'.
                    bool invited = p[5].Split(';').Any(m => m.StartsWith(Me + ":", StringComparison.Ordinal));
                    if (!invited)
                    {
                        // Missing from the list of a group you hold from this owner means you were
                        // removed: the group and its lines are deleted.
                        if (g != null && g.Owner == from) { Groups.Remove(g); _history.RemoveAll(h => h.Group == p[2]); Save();
                            Note("<color=#7fc7a4>[Friends]</color> You were removed from the group \"" + g.Name + "\".");
                        }
                        return;
                    }
                    if (g == null)
                    {
                        // A group unknown so far is created only when the owner is your friend.
                        if (f == null) return;                       // you can only join through your own friend
                        g = new Group { Id = p[2], Owner = owner };
                        Groups.Add(g);
                        Note("<color=#7fc7a4>[Friends]</color> " + f.Display + " added you to the group \"" + p[3] + "\".");
                    }
                    else if (g.Owner != from) return;
                    // The name is stripped of separators and the member list is replaced wholesale
                    // by the owner's list.
                    g.Name = EscM(p[3]);
                    g.Members.Clear();
                    LoadGroup(new[] { "G", g.Id, g.Name, owner.ToString(), p[5] });
                    // (LoadGroup appended a new entry - put its members into our object)
                    Group tmp = Groups[Groups.Count - 1];
                    Groups.RemoveAt(Groups.Count - 1);
                    foreach (var kv in tmp.Members) g.Members[kv.Key] = kv.Value;
                    Save();
                    break;
                }
                case "gm":                                         // group message: id, msg, text
                    // Parts are group ID, message ID and text; the text parts are rejoined with
                    // '/'.
                    if (p.Length < 5) return;
                    GotGroup(from, p[2], p[3], string.Join("/", p.Skip(4).ToArray()), DateTime.Now);
                    break;
                case "gl":                                         // one member left
                {
                    if (p.Length < 3) return;
                    Group g = GetGroup(p[2]);
                    // Only a listed member can leave; an owner who leaves leaves the group with
                    // owner 0, so no one can add or remove members after that.
                    if (g == null || !g.Members.Remove(from)) return;
                    if (g.Owner == from) g.Owner = 0;
                    Save();
                    Note("<color=#7fc7a4>[" + g.Name + "]</color> " + NameOf(from) + " left the group.");
                    // When you own the group, the other members get the updated list.
                    if (g.Owner == Me) ShareGroup(g, null);          // tell the others
                    break;
                }
            }
        }

        // =====================================================================
        // TogetherPlus mailbox - a server keeps offline messages, requests and
        // answers until the friend's plugin starts. Requests carry the Steam ID
        // and a random key kept in togetherplus-mailbox.key (created on first
        // use). Without the mailbox only friends who are online are reached.
        // =====================================================================

        // "Use the mailbox" and the connection is up.
        public bool MailboxOn { get { return UseMailbox.Value && _mbReady; } }
        public string MailboxState
        {
            // Checked in order: setting off, connected, key refused, last hello failed, otherwise
            // still connecting.
            get { return !UseMailbox.Value ? "off" : _mbReady ? "connected" : _keyLost ? "this install is new - restore with your restore code" : _mbFailed ? "not reachable" : "connecting"; }
        }

        // Proper JSON string value (control characters escaped).
        private static string J(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        // -- auth ------------------------------------------------------------

        private string Key()
        {
            // Read from the key file once and cached; a missing key or one shorter than 32
            // characters is replaced by 24 random bytes as 48 lowercase hex characters and written
            // back, with write errors ignored.
            if (_mbKey != null) return _mbKey;
            string path = Plugin.SharedFile("togetherplus-mailbox.key");
            try { if (File.Exists(path)) _mbKey = File.ReadAllText(path).Trim(); } catch { }
            if (string.IsNullOrEmpty(_mbKey) || _mbKey.Length < 32)
            {
                byte[] b = new byte[24];
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(b);
                _mbKey = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
                try { File.WriteAllText(path, _mbKey); } catch { }
            }
            return _mbKey;
        }

        private UnityEngine.Networking.UnityWebRequest Req(string path, string json)
        {
            // Trailing slashes of the address are removed before the path is appended; a null body
            // makes a GET, anything else a JSON POST.
            string url = (MailboxUrl.Value ?? "").TrimEnd('/') + path;
            var r = new UnityEngine.Networking.UnityWebRequest(url, json == null ? "GET" : "POST");
            r.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
            r.timeout = 10;
            if (json != null)
            {
                r.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                r.SetRequestHeader("Content-Type", "application/json");
            }
            // Every request carries your Steam ID and the local key; callers dispose the request
            // through their using block.
            r.SetRequestHeader("X-TP-Id", Me.ToString());
            r.SetRequestHeader("X-TP-Key", Key());
            return r;
        }

        private static bool Ok(UnityEngine.Networking.UnityWebRequest r)
        {
            // Both a successful transfer and status 200 are needed; any other status counts as
            // failure.
            return r.result == UnityEngine.Networking.UnityWebRequest.Result.Success && r.responseCode == 200;
        }

        private static string Text(UnityEngine.Networking.UnityWebRequest r)
        {
            return r.downloadHandler != null ? (r.downloadHandler.text ?? "").Trim() : "";
        }

        // -- protocol ---------------------------------------------------------

        private bool _mbReady, _mbBusy, _mbFailed;
        private float _nextInbox, _nextHello;
        private void MailTick()
        {
            // Hello, SyncFriends and Inbox set _mbBusy, so only one of them runs at a time. The
            // order is: hello every 300 seconds while not connected, then a friend sync when the
            // list changed, then the inbox every 90 seconds, then a due backup; each branch
            // returns, so one step starts per call.
            if (!UseMailbox.Value || _mbBusy || Me == 0 || Plugin.Instance == null) return;
            if (!_mbReady) { if (Time.unscaledTime >= _nextHello) { _nextHello = Time.unscaledTime + 300f; Plugin.Instance.StartCoroutine(Hello()); } return; }
            // The IDs are sorted as text, so a change in list order alone does not trigger a sync.
            string sig = string.Join(",", Friends.Select(f => f.Id.ToString()).OrderBy(x => x).ToArray());
            if (sig != _mbFriendsSig) { Plugin.Instance.StartCoroutine(SyncFriends(sig)); return; }
            if (Time.unscaledTime >= _nextInbox)
            { _nextInbox = Time.unscaledTime + 90f; Plugin.Instance.StartCoroutine(Inbox()); return; }
            // Automatic backup: shortly after the last change (no backup while nothing changed).
            if (AutoBackup.Value && _backupAt > 0f && Time.unscaledTime >= _backupAt)
                Plugin.Instance.StartCoroutine(PostBackup(false));
        }

        /// <summary>
        /// A good answer marks the mailbox ready and makes the inbox due at once; a six-character
        /// second word becomes your friend code with "TP-" in front.
        /// </summary>
        private System.Collections.IEnumerator Hello()
        {
            _mbBusy = true;
            using (var r = Req("/hello", "{\"name\":" + J(Game.SelfName()) + "}"))
            {
                yield return r.SendWebRequest();
                _mbBusy = false;
                if (Ok(r))
                {
                    _mbReady = true; _mbFailed = false; _nextInbox = 0f;
                    string[] parts = Text(r).Split(' ');
                    if (parts.Length > 1 && parts[1].Length == 6) MyCode = "TP-" + parts[1];
                    Plugin.Log.LogInfo("Friends: mailbox " + parts[0] + (MyCode != null ? ", your friend code is " + MyCode : "") + ".");
                }
                else
                {
                    _mbFailed = true;
                    Plugin.Log.LogWarning("Friends: mailbox not reachable (" + r.responseCode + " " + r.error + " " + Text(r) + ").");
                    // A 403 marks this install's key as refused, which MailboxState reports and a
                    // restore clears.
                    if (r.responseCode == 403) _keyLost = true;
                    if (r.responseCode == 403) Plugin.Log.LogWarning("Friends: the mailbox knows your Steam ID with another key (togetherplus-mailbox.key was deleted or copied). Offline messages wait on your PC instead.");
                }
            }
        }

        private System.Collections.IEnumerator SyncFriends(string sig)
        {
            _mbBusy = true;
            // All friend IDs are sent as JSON strings.
            string ids = string.Join(",", Friends.Select(f => "\"" + f.Id + "\"").ToArray());
            using (var r = Req("/friends", "{\"ids\":[" + ids + "]}"))
            {
                yield return r.SendWebRequest();
                _mbBusy = false;
                // A failed sync marks the mailbox not ready and brings the next hello forward to
                // 120 seconds.
                if (!Ok(r)) { _mbReady = false; _nextHello = Time.unscaledTime + 120f; yield break; }
                _mbFriendsSig = sig;
            }
            // Messages still waiting for offline friends go into the mailbox now.
            foreach (Line l in _history.ToList().Where(h => h.Mine && h.Waiting && string.IsNullOrEmpty(h.Group)))
            {
                Friend f = Get(l.Id);
                // Waiting direct lines for offline friends are posted one after another, each post
                // awaited before the next.
                if (f != null && !f.Online) yield return Plugin.Instance.StartCoroutine(MailPost(f.Id, f.Display, l, l.Text, false));
            }
        }

        // Post a message to the mailbox.
        private void MailSend(ulong to, string name, Line line, string body, bool say)
        {
            // Runs the post as a coroutine; the note for the player, if asked for, appears when
            // the answer comes back.
            Plugin.Instance.StartCoroutine(MailPost(to, name, line, body, say));
        }

        private System.Collections.IEnumerator MailPost(ulong to, string name, Line line, string body, bool say)
        {
            using (var r = Req("/send", "{\"to\":" + J(to.ToString()) + ",\"msgId\":" + J(line.MsgId) + ",\"name\":" + J(Game.SelfName()) + ",\"body\":" + J(body) + "}"))
            {
                yield return r.SendWebRequest();
                bool ok = Ok(r);
                // An accepted post ends waiting for direct lines only; the file is saved so the
                // state survives a restart.
                if (ok && string.IsNullOrEmpty(line.Group)) { line.Waiting = false; Save(); }
                if (!say) yield break;
                // The answer "not friends" gets its own note; any other failure is reported as the
                // mailbox being unreachable, and the line stays waiting.
                if (ok) Note("<color=#7fc7a4>[To " + name + "]</color> " + line.Text + "  <color=#9aa0a6>(offline - in the mailbox, " + name + " gets it on the next start)</color>");
                else Note("<color=#7fc7a4>[To " + name + "]</color> " + line.Text + "  <color=#9aa0a6>(offline - " + (Text(r) == "not friends" ? name + " has not used the mailbox yet, so the message" : "mailbox not reachable, the message") + " waits on your PC until you are both online)</color>");
            }
        }

        private System.Collections.IEnumerator PostSignal(ulong to, string kind, string arg)
        {
            // The signal is posted and its result is not checked.
            string json = "{\"to\":" + J(to.ToString()) + ",\"kind\":" + J(kind) + ",\"name\":" + J(Game.SelfName()) + ",\"data\":" + J(arg) + "}";
            using (var r = Req("/signal", json)) yield return r.SendWebRequest();
        }

        public void AddByCode(string code)
        {
            code = (code ?? "").Trim();
            // Codes shorter than six characters after trimming are rejected before any request.
            if (code.Length < 6) { Game.Say("Enter a friend code like TP-7F3K2Q.", 3.2f); return; }
            if (!MailboxOn) { Game.Say("Friend codes need the mailbox (friends window: Mailbox), it is " + MailboxState + ".", 3.2f); return; }
            Plugin.Instance.StartCoroutine(PostCode(code));
        }

        private System.Collections.IEnumerator PostCode(string code)
        {
            using (var r = Req("/addcode", "{\"code\":" + J(code) + ",\"name\":" + J(Game.SelfName()) + "}"))
            {
                yield return r.SendWebRequest();
                string t = Text(r); ulong id;
                // Success is the answer "sent " followed by the Steam ID behind the code; it then
                // follows SendRequest's rules, with the code kept as the name until an answer
                // brings one.
                if (Ok(r) && t.StartsWith("sent ") && ulong.TryParse(t.Substring(5), out id))
                {
                    if (Get(id) != null) { Game.Say("This player is already your friend.", 3.2f); yield break; }
                    if (Incoming.ContainsKey(id)) { AcceptRequest(id); yield break; }
                    Blocked.Remove(id);
                    Outgoing[id] = code.ToUpperInvariant();
                    Save();
                    Send(id, "r", Game.SelfName());
                    Game.Say("Friend request sent (" + code.ToUpperInvariant() + ").", 3.2f);
                }
                else Game.Say(t == "unknown code" ? "Nobody has the code " + code.ToUpperInvariant() + "." : t == "that is you" ? "That is your own code." : "The request could not be sent (" + (t.Length > 0 ? t : r.error) + ").", 3.2f);
            }
        }

        private System.Collections.IEnumerator Inbox()
        {
            _mbBusy = true;
            List<string> acks = new List<string>();
            using (var r = Req("/inbox", null))                               // offline messages
            {
                yield return r.SendWebRequest();
                if (Ok(r))
                {
                    foreach (string line in Text(r).Split('\n'))
                    {
                        string[] f = line.Split('\t');
                        ulong from;
                        // Inbox lines are tab-separated: field 0 is the entry ID used for the ack,
                        // 1 the sender, 3 the message ID, 4 Unix seconds, and from 5 the text,
                        // rejoined with spaces.
                        if (f.Length < 6 || !ulong.TryParse(f[1], out from)) continue;
                        // Every parsed entry is acknowledged, including ones Got drops for blocked
                        // or unknown senders.
                        acks.Add(f[0]);
                        long ts; long.TryParse(f[4], out ts);
                        // A missing or zero timestamp shows the time of fetching instead.
                        DateTime when = ts > 0 ? DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime : DateTime.Now;
                        Got(from, f[3], string.Join(" ", f.Skip(5).ToArray()), when);
                    }
                }
            }
            if (acks.Count > 0)
            {
                using (var r = Req("/ack", "{\"ids\":[" + string.Join(",", acks.ToArray()) + "]}")) yield return r.SendWebRequest();
            }
            using (var r = Req("/signals", null))                             // missed requests, answers, removals
            {
                yield return r.SendWebRequest();
                if (Ok(r))
                {
                    foreach (string line in Text(r).Split('\n'))
                    {
                        string[] f = line.Split('\t');
                        ulong from;
                        if (f.Length < 6 || !ulong.TryParse(f[1], out from)) continue;
                        // For signals field 3 is the kind; a decline carries its reason in field
                        // 5, every other kind uses field 2 as data.
                        string kind = f[3], data = kind == "n" ? f[5] : f[2];
                        if (kind == "i") continue;                             // an invitation from days ago is not shown again
                        // Replayed with live false, so it does not mark the sender online.
                        Handle(from, Tag + "|" + kind + "|" + data, false);
                    }
                }
            }
            _mbBusy = false;
        }

        // =====================================================================
        // Lifecycle
        // =====================================================================

        public override void Tick()
        {
            // Load and InitNet come first; until networking is ready nothing else runs, not even
            // the mailbox steps.
            Load();
            InitNet();
            if (!_netReady) return;
            if (!hooked_quit) HookQuit();
            Receive();
            MailTick();
            string now = CurrentLobby();
            string status = (StatusText.Value ?? "").Trim();
            // Presence goes to every friend on a lobby change, a status change, or once a minute,
            // which keeps each friend's 150-second online window open.
            if (now != _lastLobby || status != _lastStatus || Time.unscaledTime >= _nextPresence)
            {
                _lastLobby = now;
                _lastStatus = status;
                _nextPresence = Time.unscaledTime + 60f;            // keeps friends' lastseen fresh
                foreach (Friend f in Friends) SendPresence(f.Id);
            }
            // Throttled save of last-online and together-time data, at most once a minute.
            if (_dirtyLastOnline && Time.unscaledTime >= _nextLastOnlineSave)
            {
                _nextLastOnlineSave = Time.unscaledTime + 60f;
                Save();
            }
            BirthdayTick();
            TogetherTick();
            // Friends who went offline are announced again when they come back.
            foreach (Friend f in Friends)
                if (!f.Online) _announced.Remove(f.Id);
        }

        bool hooked_quit;
        /// <summary>
        /// Subscribes once; on quit, online friends get "b" so they show you offline at once, and
        /// pending last-online data is saved.
        /// </summary>
        void HookQuit()
        {
            if (hooked_quit) return;
            hooked_quit = true;

            Application.quitting += () =>
            {
                foreach (Friend f in Friends.Where(x => x.Online)) Send(f.Id, "b");
                if (_dirtyLastOnline) Save();
            };
        }

        public override void OnDisabled()
        {
            // Online friends get "b" too, and popups keyed by a friend's ID are dismissed.
            foreach (Friend f in Friends.Where(x => x.Online)) Send(f.Id, "b");
            foreach (Friend f in Friends)
            {
                Notices.Dismiss("fr" + f.Id);
                Notices.Dismiss("inv" + f.Id);
            }
        }

        // Hidden while a screenshot is taken.
        public override void DrawHUD()
        {
            if (ScreenshotFeature.Active) return;
            MenuButton();
        }

        // The "Friends" button in the main menu, beside the logo.
        private void MenuButton()
        {
            // The button shows only in the main menu, with the menu window closed and Steam ready.
            bool inGame;
            try { inGame = Game.Chat != null && Game.Chat.MainMovementController != null; }
            catch { inGame = false; }
            if (inGame || MenuUI.IsOpen || !SteamReady) return;
            float logo = Plugin.LogoSize != null ? Plugin.LogoSize.Value : 72f;
            const float margin = 12f;
            float btnW = 158f * Hud.S, btnH = 32f * Hud.S;
            string corner = Plugin.LogoCorner != null ? (Plugin.LogoCorner.Value ?? "BottomRight") : "BottomRight";
            bool right = !corner.EndsWith("Left");
            bool top = corner.StartsWith("Top");
            // Next to the logo, or at the screen edge when the logo is hidden.
            float logoSpace = Plugin.ShowLogo != null && Plugin.ShowLogo.Value ? (logo + 8f) : 0f;
            // Example with scale 1 on a 1920 × 1080 screen, logo 72 shown in the bottom-right
            // corner: x = 1920 - 12 - 80 - 158 = 1670 and y = 1080 - 12 - 36 - 16 = 1016.
            float x = right ? Screen.width - margin - logoSpace - btnW : margin + logoSpace;
            // Vertically centred on the logo.
            float y = top ? margin + (logo - btnH) / 2f : Screen.height - margin - logo / 2f - btnH / 2f;
            Rect r = new Rect(x, y, btnW, btnH);
            int unread = Unread;
            string label = "Friends  ·  " + OnlineCount + " online";
            // Unread messages turn the button salmon with white text; otherwise it uses the cream
            // colours.
            if (GameSkin.Button(r, label, unread > 0 ? GameSkin.Salmon : GameSkin.Cream, unread > 0 ? GameSkin.SalmonHi : GameSkin.Field,
                                unread > 0 ? Color.white : GameSkin.Line, Hud.F(13)))
            {
                MenuUI.OpenFriends();
            }
            if (unread > 0)
            {
                // The badge sits over the button's top-right corner and shows the unread count.
                Rect badge = new Rect(r.xMax - 12, r.y - 8, 22, 20);
                GameSkin.Box(badge, new Color(0.88f, 0.30f, 0.40f), 9);
                GUI.Label(badge, unread.ToString(), GameSkin.Text(11, Color.white, true, TextAnchor.MiddleCenter));
            }
            if (r.Contains(Event.current.mousePosition)) UiBlock.Hover = true;
        }

        // =====================================================================
        // Commands
        // =====================================================================

        public static void RegisterCommands()
        {
            // Each command looks the feature up on every run, so it works after the feature is
            // turned on later; /fmsg names the friend with the first word only and joins the rest
            // as text.
            Commands.Add(new Command
            {
                Name = "fmsg",
                Usage = "/fmsg <friend> <text>",
                Description = "Message to a friend in another lobby (also when they are offline).",
                Complete = a => a.Length <= 1 && Plugin.Get<FriendsFeature>() != null
                    ? Plugin.Get<FriendsFeature>().Friends.Select(x => x.Display) : null,
                Run = a =>
                {
                    FriendsFeature f = Plugin.Get<FriendsFeature>();
                    if (f == null || !f.Enabled.Value) { Game.Say("Turn \"Friends\" on in the Features tab first.", 3.2f); return; }
                    if (a.Length < 2) { Game.Say("Usage: /fmsg <friend> <text>", 3.2f); return; }
                    Friend fr = f.Find(a[0]);
                    if (fr == null) { Game.Say("\"" + a[0] + "\" is not in your friend list.", 3.2f); return; }
                    f.Message(fr.Id, string.Join(" ", a.Skip(1).ToArray()));
                }
            });
            // With no argument it shows your friend code; with one it sends a request to that
            // code.
            Commands.Add(new Command
            {
                Name = "friendcode",
                Usage = "/friendcode [code]",
                Description = "Shows your friend code, or sends a friend request to a code.",
                Run = a =>
                {
                    FriendsFeature f = Plugin.Get<FriendsFeature>();
                    if (f == null || !f.Enabled.Value) return;
                    if (a.Length == 0) Game.Say(f.MyCode != null ? "Your friend code: " + f.MyCode : "Your friend code is not there yet (mailbox: " + f.MailboxState + ").", 3.2f);
                    else f.AddByCode(a[0]);
                }
            });
            // Completion offers only friends who are online, since InviteToLobby refuses offline
            // ones.
            Commands.Add(new Command
            {
                Name = "invite",
                Usage = "/invite <friend>",
                Description = "Invite a friend to your lobby.",
                Complete = a => a.Length <= 1 && Plugin.Get<FriendsFeature>() != null
                    ? Plugin.Get<FriendsFeature>().Friends.Where(x => x.Online).Select(x => x.Display) : null,
                Run = a =>
                {
                    FriendsFeature f = Plugin.Get<FriendsFeature>();
                    if (f == null || !f.Enabled.Value || a.Length == 0) return;
                    Friend fr = f.Find(a[0]);
                    if (fr == null) { Game.Say("\"" + a[0] + "\" is not in your friend list.", 3.2f); return; }
                    f.InviteToLobby(fr);
                }
            });
        }

        /// <summary>
        /// Id, Name, Since, Nick, Fav, LastOnline, Birthday, BdayYear, Grad, LastMet and
        /// TogetherMin are saved; Unread, Status, LastSeen and the lobby fields live only for the
        /// session.
        /// </summary>
        internal sealed class Friend
        {
            public ulong Id;
            public string Name;
            public bool Fav;
            public DateTime Since;
            public DateTime LastOnline;
            public DateTime LastMet;
            public int BdayYear;
            public int TogetherMin;
            public int Unread;
            public string Nick = "";
            public string Birthday = "";
            public string Grad = "";
            public string Status = "";
            /// <summary>
            /// Starting far in the past makes every friend offline until a live message arrives.
            /// </summary>
            public float LastSeen = -1000f;
            public string LobbyId = "";
            public string LobbyName = "";
            public string State = "";

            // Online while a message from them came in within the last 150 seconds.
            public bool Online
            {
                // Presence arrives every 60 seconds, so one lost presence still keeps a friend
                // online within the 150-second window.
                get { return Time.unscaledTime - LastSeen < 150f; }
            }

            public string Display
            {
                get { return string.IsNullOrEmpty(Nick) ? Name : Nick; }
            }
        }

        internal sealed class Line
        {
            /// <summary>
            /// The friend's Steam ID for direct lines; group lines keep 0 here and use Group
            /// instead.
            /// </summary>
            public ulong Id;
            public ulong From;
            public bool Mine;
            /// <summary>
            /// Display text only ("dd.MM. HH:mm"); it is never parsed back.
            /// </summary>
            public string Time;
            public string Text;
            /// <summary>
            /// True until the line was acknowledged, read, or accepted by the mailbox.
            /// </summary>
            public bool Waiting;
            public bool Read;
            public bool ReadSent;
            public string MsgId;
            public string Group = "";
        }

        internal sealed class Group
        {
            public string Id;
            public string Name;
            /// <summary>
            /// 0 after the owner left the group; only the owner may change members.
            /// </summary>
            public ulong Owner;
            public int Unread;
            public readonly Dictionary<ulong, string> Members = new Dictionary<ulong, string>();
        }
    }
}
