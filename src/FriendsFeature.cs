/*
 * Keeps a self-built friend list with requests, presence, lobby invites, one-to-one and group
 * chats. It persists everything in a tab-separated local file and talks to friends as
 * "TPF1|kind|args" text messages over Steam networking messages on one channel. Tick drives the
 * runtime each frame: it lazily loads the file, sets up networking, drains incoming messages into
 * Handle, runs one optional mailbox step, rebroadcasts presence on a lobby or status change or
 * every 60 s, and flushes timestamps at most once a minute. Friends, the request dictionaries,
 * Groups and _history are changed both by UI calls and by incoming messages, and nearly every
 * change ends in Save, which rewrites the whole file and may schedule a backup. Mailbox work runs
 * as coroutines on Plugin.Instance and needs a stored "yes" consent plus the UseMailbox switch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;
using Steamworks;

namespace TogetherPlus
{
    // Friends "inside the game": a friend list you build yourself (requests / accept / the
    // "TP" tag in the player list), which lobby each friend is in, jump or invite them with one
    // click, and a message channel. Everyone keeps their list and messages in a local file,
    // reachable players talk over Steam networking directly, friends who are offline receive
    // waiting messages the next time you are both online - or, with the mailbox turned on
    // (UseMailbox, only after you said yes), through the TogetherPlus server until they come online.
    internal sealed class FriendsFeature : Feature
    {
        /// <summary>
        /// Bound in BindSettings; UseMailbox and AutoBackup are pushed back to false by their
        /// SettingChanged handlers whenever they are switched on without a stored "yes" consent.
        /// </summary>
        public ConfigEntry<bool> RequestPopup, AllowRequests, OnlineNotice, OnlineNoticeFavorites, UseMailbox,
            ReadReceipts, InvitePopup, AutoBackup, BirthdayNotice;
        public 
        ConfigEntry<string> MailboxUrl, StatusText;
        public ConfigEntry<KeyCode> WindowKey;
        public ConfigEntry<bool> ShareActivity, ActivityNotes;

        /// <summary>
        /// One friend as stored in an "F" line, plus live fields (LastSeen, LobbyId, LobbyName,
        /// State, Status, Unread) that Save never writes and that presence messages refresh.
        /// </summary>
        internal sealed class Friend
        {
            public ulong Id;
            public string Name, Nick = "", Birthday = "", Grad = "";
            public bool Fav;
            public DateTime Since, LastOnline, LastMet;
            public int BdayYear, TogetherMin;
            public int Unread;
            public string Status = "";
            /// <summary>
            /// Starting at -1000 makes Online false at launch: with unscaledTime at 0, 0 - (-1000)
            /// = 1000 is not below 150.
            /// </summary>
            public float LastSeen = -1000f;
            public string LobbyId = "", LobbyName = "", State = "";
            /// <summary>
            /// A friend counts as online for 150 s after the last live message from them; presence
            /// arrives every 60 s, so two missed rounds still leave them online, and a "b" goodbye
            /// ends it at once.
            /// </summary>
            public bool Online { get { return Time.unscaledTime - LastSeen < 150f; } }
            public string Display { get { return string.IsNullOrEmpty(Nick) ? Name : Nick; } }
        }
        /// <summary>
        /// One chat entry. For one-to-one lines Id is the friend; group lines leave Id at 0 and are
        /// keyed by Group. Waiting means an own line not yet acknowledged by "k", "s" or a
        /// successful mailbox post.
        /// </summary>
        internal sealed class Line
        {
            public ulong Id;
            public ulong From;
            public bool Mine;
            public string Time, Text;
            public bool Waiting, Read, ReadSent;
            /// <summary>
            /// Short hex id from NewId, used to drop duplicates and to match delivery and read
            /// receipts.
            /// </summary>
            public string MsgId;
            public string Group = ""; // empty with friends, otherwise the group id
        }
        /// <summary>
        /// A group chat; Members includes the local player, and Owner becomes 0 once the owner
        /// leaves, after which nobody can change the member list.
        /// </summary>
        internal sealed class Group
        {
            public string Id, Name;
            public ulong Owner;
            public readonly Dictionary<ulong, string> Members = new Dictionary<ulong, string>();
            public int Unread;
        }
        public readonly List<Friend> Friends = new List<Friend>();
        /// <summary>
        /// Incoming, Outgoing and Blocked map a Steam ID to the name shown for it; for requests
        /// sent by friend code the Outgoing value is the code until the answer brings a real name.
        /// </summary>
        public readonly Dictionary<ulong, string> Incoming = new Dictionary<ulong, string>();
        public readonly Dictionary<ulong, string> Outgoing = new Dictionary<ulong, string>();
        public readonly Dictionary<ulong, string> Blocked = new Dictionary<ulong, string>();
        public readonly List<Group> Groups = new List<Group>();
        readonly List<Line> _history = new List<Line>();
        /// <summary>
        /// "~" makes the first Tick always see a lobby change, so presence goes out right after
        /// start.
        /// </summary>
        string _lastLobby = "~", _lastStatus = string.Empty;
        /// <summary>
        /// Time of the last Send per peer; Handle uses it to answer presence at most once every 20
        /// s.
        /// </summary>
        readonly Dictionary<ulong, float> _lastSentTo = new Dictionary<ulong, float>();
        float _nextPresence, _nextTogether, _nextBday;
        /// <summary>
        /// _lastBackup is the backup payload Save built last; _backupAt is when MailTick should
        /// post it, -1 meaning nothing is scheduled.
        /// </summary>
        string _lastBackup = string.Empty, _restoreCode;
        DateTime _backupTime;
        float _backupAt = -1f;
        /// <summary>
        /// _keyLost is set when hello answers 403 and cleared by a successful restore.
        /// </summary>
        bool _keyLost, _restoring, _restoreLoaded;
        string _mbKey;
        /// <summary>
        /// _mbBusy stops MailTick from starting another hello, sync or inbox coroutine while one is
        /// running.
        /// </summary>
        bool _mbReady, _mbBusy, _mbFailed;
        float _nextInbox, _nextHello;
        string _consent;
        float _nextLastOnlineSave;
        /// <summary>
        /// _dirtyLastOnline marks timestamp or counter changes that Tick writes out at most once a
        /// minute instead of saving each time.
        /// </summary>
        bool _loaded, _netReady, _dirtyLastOnline;
        /// <summary>
        /// Receive takes at most 16 messages per call; more stay queued for the next frame.
        /// </summary>
        readonly IntPtr[] _buf = new IntPtr[16];
        /// <summary>
        /// Friends already announced with the online toast; Tick removes them once they go offline,
        /// so the toast shows again when they come back.
        /// </summary>
        readonly HashSet<ulong> _announced = new HashSet<ulong>();
        /// <summary>
        /// Sorted comma list of the friend IDs the server last accepted; any difference from the
        /// current list makes MailTick run SyncFriends.
        /// </summary>
        string _mbFriendsSig = string.Empty;
        /// <summary>
        /// Kept in a field so the session-request registration lives as long as the feature.
        /// </summary>
        Callback<SteamNetworkingMessagesSessionRequest_t> _sessionCb;
        const int Channel = 7;
        /// <summary>
        /// Handle drops every message whose first part is not this tag.
        /// </summary>
        const string Tag = "TPF1";

        public override string Id { get { return "Friends"; } }
        public override string Title { get { return "Friends"; } }
        public override string Description { get { return "In-game friends: requests and friend codes, which lobby they are in, join / invite, messages and group chats across lobbies (also offline), favourites, nicknames, status, blocking."; } }

        /// <summary>
        /// Binds every setting and wires the two consent guards; MailboxUrl is bound after the
        /// handlers.
        /// </summary>
        protected override void BindSettings(ConfigFile cfg)
        {
            ShareActivity = Bind(cfg, "ShareActivity", true, "Tell your friends when you reach your daily goal, a study streak or a number of study hours.");
            ActivityNotes = Bind(cfg, "ActivityNotes", true, "Note in the chat when a friend reaches something (also in the friends window).");
            WindowKey = Bind(cfg, "WindowKey", KeyCode.F10, "Opens / closes the friends window.");
            RequestPopup = Bind(cfg, "FriendRequestPopup", true, "Pop-up when somebody sends you a friend request.");
            InvitePopup = Bind(cfg, "InvitePopup", true, "Pop-up when a friend invites you to their lobby.");
            AllowRequests = Bind(cfg, "AllowFriendRequests", true, "Off: friend requests are turned down automatically, the sender gets a short note.");
            OnlineNotice = Bind(cfg, "FriendOnlineNotice", true, "Short note when a friend comes online.");
            OnlineNoticeFavorites = Bind(cfg, "OnlineNoticeOnlyFavorites", false, "The online note only for favourite friends (star).");
            ReadReceipts = Bind(cfg, "ReadReceipts", true, "Tell your friends when you have read their messages (and see when they read yours).");
            StatusText = Bind(cfg, "FriendStatus", string.Empty, "Short status your friends see in their list (e.g. \"Focus until 6 pm\").");
            UseMailbox = Bind(cfg, "UseMailbox", false, "Only after you said yes to \"Enable Friends Mailbox?\". Messages, requests and answers for friends who are offline are kept in the TogetherPlus mailbox (togetherplus.bravitro.de) until they come online. Also needed for friend codes. Off: messages wait on your PC instead.");
            AutoBackup = Bind(cfg, "BackupFriendList", false, "Back up your friend list (friends, nicknames, birthdays, groups, blocked players) in the mailbox, so it comes back after a new install with your restore code.");
            BirthdayNotice = Bind(cfg, "BirthdayNotice", true, "Note on the birthday of a friend (you enter the birthdays yourself).");
            // Turning the mailbox on without a stored "yes" flips it straight back and asks the
            // consent question again; the same rule applies to AutoBackup below.
            UseMailbox.SettingChanged += (s2, e2) => { if (UseMailbox.Value && Consent != "yes") { UseMailbox.Value = false; MailboxConsentUi.AskAgain = true; } };
            AutoBackup.SettingChanged += (s2, e2) => { if (AutoBackup.Value && Consent != "yes") { AutoBackup.Value = false; MailboxConsentUi.AskAgain = true; } };
            MailboxUrl = Bind(cfg, "MailboxUrl", "https://togetherplus.bravitro.de/api/tp", "Address of the mailbox.");
            // A stored address containing the host checked here is replaced by the default value.
            if (MailboxUrl.Value.IndexOf("tealight.bravitro.de", StringComparison.OrdinalIgnoreCase) >= 0)
                MailboxUrl.Value = (string)MailboxUrl.DefaultValue;
        }

        /// <summary>
        /// Path comes from Plugin.SharedFile, like the restore, key and consent files below.
        /// </summary>
        static string FileName { get { return Plugin.SharedFile("togetherplus-friends.txt"); } }

        /// <summary>
        /// Both properties swallow Steam errors; Me returns 0 when Steam is not ready, and Send,
        /// DeleteServerData and MailTick treat 0 as "no identity yet".
        /// </summary>
        public static bool SteamReady { get { try { return SteamManager.Initialized; } catch { return false; } } }
        public static ulong Me { get { try { return SteamUser.GetSteamID().m_SteamID; } catch { return 0; } } }
        public static ulong MyId { get { return Me; } }

        /// <summary>
        /// Tabs and line breaks become spaces so a value can never split a record or a column of
        /// the file.
        /// </summary>
        static string Esc(string s) { return (s ?? string.Empty).Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }
        /// <summary>
        /// Also removes the ';', ':' and '|' used by the member list and the message wire, so names
        /// fit inside both.
        /// </summary>
        static string EscM(string s) { return Esc(s).Replace(";", " ").Replace(":", " ").Replace("|", " "); }
        static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;

        void Load()
        {
            // The flag is set before reading; a failed read clears the lists and the flag, so the
            // next call reads again and Save does not write until a read has worked.
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!File.Exists(FileName)) return;
                foreach (var line in File.ReadAllLines(FileName))
                {
                    var f = line.Split('\t');
                    // Skips blank and broken lines, including the empty line after the final
                    // newline.
                    if (f.Length < 3) continue;
                    // Group lines are handled before the ID parse because their second column is a
                    // hex group id, not a number.
                    if (f[0] == "G") { LoadGroup(f); continue; }
                    ulong id; if (!ulong.TryParse(f[1], out id)) continue;
                    switch (f[0])
                    {
                        case "F":
                            // A missing or unparsable date leaves the value at DateTime.MinValue,
                            // which Save writes back as an empty column.
                            DateTime since; DateTime.TryParse(f.Length > 3 ? f[3] : string.Empty, CI, System.Globalization.DateTimeStyles.None, out since);
                            DateTime lo; DateTime.TryParse(f.Length > 6 ? f[6] : string.Empty, CI, System.Globalization.DateTimeStyles.None, out lo);
                            int by; int.TryParse(f.Length > 8 ? f[8] : string.Empty, out by);
                            // Columns 10 and 11 hold LastMet and TogetherMin, in the same order
                            // Save writes them.
                            int ti; DateTime lm; DateTime.TryParse(f.Length > 10 ? f[10] : string.Empty, CI, System.Globalization.DateTimeStyles.None, out lm);
                            int.TryParse(f.Length > 11 ? f[11] : string.Empty, out ti);
                            Friends.Add(new Friend { Id = id, Name = f[2], Since = since,
                                Nick = f.Length > 4 ? f[4] : string.Empty, Fav = f.Length > 5 && f[5] == "1", LastOnline = lo,
                                Birthday = f.Length > 7 ? f[7] : string.Empty, BdayYear = by, Grad = f.Length > 9 ? f[9] : string.Empty,
                                LastMet = lm, TogetherMin = ti });
                            break;
                        case "I": Incoming[id] = f[2]; break;
                        case "O": Outgoing[id] = f[2]; break;
                        case "B": Blocked[id] = f[2]; break;
                        case "H":
                            // History lines need seven columns; columns 7 to 10 are optional, so
                            // shorter lines still load with defaults.
                            if (f.Length < 7) break;
                            var h = new Line { Id = id, Mine = f[2] == "1", Time = f[3], Waiting = f[4] == "1", MsgId = f[5], Text = f[6] };
                            if (f.Length > 7) h.Read = f[7] == "1";
                            if (f.Length > 8) h.ReadSent = f[8] == "1";
                            if (f.Length > 9) h.Group = f[9];
                            // From stays 0 when the column is absent or not a number.
                            ulong from; if (f.Length > 10 && ulong.TryParse(f[10], out from)) h.From = from;
                            _history.Add(h);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Friends: could not read the list: " + e.Message);
                Friends.Clear(); Incoming.Clear(); Outgoing.Clear(); Blocked.Clear(); Groups.Clear(); _history.Clear();
                _loaded = false;
            }
        }

        // Mitglieder als "id:name", durch Semikolon getrennt
        static string MembersWire(Group g)
        {
            // Example: members 5 and 9 with names "Ann" and "Bo" become "5:Ann;9:Bo"; names pass
            // through EscM so they cannot contain ';' or ':'.
            return string.Join(";", g.Members.Select(kv => kv.Key + ":" + EscM(kv.Value)).ToArray());
        }

        /// <summary>
        /// Parses a G row (G, id, name, owner, members) and appends the group to Groups; Load,
        /// MergeBackup and the "gi" handler all use it.
        /// </summary>
        void LoadGroup(string[] f)
        {
            if (f.Length < 5) return;
            // An unparsable owner leaves 0, the same value that marks a group whose owner left.
            ulong owner; ulong.TryParse(f[3], out owner);
            var g = new Group { Id = f[1], Name = f[2], Owner = owner };
            foreach (var m in f[4].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = m.Split(':');
                ulong mid;
                // A member entry without a name part shows its numeric ID as the name; entries
                // whose ID is not a number are skipped.
                if (p.Length >= 1 && ulong.TryParse(p[0], out mid)) g.Members[mid] = p.Length > 1 ? p[1] : mid.ToString();
            }
            Groups.Add(g);
        }

        /// <summary>
        /// Rewrites the whole file from memory on every call, in the column order Load expects,
        /// then rebuilds the backup payload.
        /// </summary>
        void Save()
        {
            if (!_loaded) return;
            try
            {
                var sb = new StringBuilder();
                foreach (var f in Friends)
                    sb.Append("F\t").Append(f.Id).Append('\t').Append(Esc(f.Name)).Append('\t').Append(f.Since.ToString("yyyy-MM-dd", CI))
                      .Append('\t').Append(Esc(f.Nick)).Append('\t').Append(f.Fav ? "1" : "0")
                      .Append('\t').Append(f.LastOnline == DateTime.MinValue ? string.Empty : f.LastOnline.ToString("yyyy-MM-dd HH:mm", CI))
                      .Append('\t').Append(Esc(f.Birthday)).Append('\t').Append(f.BdayYear).Append('\t').Append(Esc(f.Grad))
                      .Append('\t').Append(f.LastMet == DateTime.MinValue ? string.Empty : f.LastMet.ToString("yyyy-MM-dd HH:mm", CI))
                      .Append('\t').Append(f.TogetherMin).Append('\n');
                foreach (var kv in Incoming) sb.Append("I\t").Append(kv.Key).Append('\t').Append(Esc(kv.Value)).Append('\n');
                foreach (var kv in Outgoing) sb.Append("O\t").Append(kv.Key).Append('\t').Append(Esc(kv.Value)).Append('\n');
                foreach (var kv in Blocked) sb.Append("B\t").Append(kv.Key).Append('\t').Append(Esc(kv.Value)).Append('\n');
                foreach (var g in Groups)
                    sb.Append("G\t").Append(g.Id).Append('\t').Append(Esc(g.Name)).Append('\t').Append(g.Owner).Append('\t').Append(MembersWire(g)).Append('\n');
                foreach (var h in _history)
                    sb.Append("H\t").Append(h.Id).Append('\t').Append(h.Mine ? "1" : "0").Append('\t').Append(Esc(h.Time)).Append('\t')
                      .Append(h.Waiting ? "1" : "0").Append('\t').Append(Esc(h.MsgId)).Append('\t').Append(Esc(h.Text)).Append('\t')
                      .Append(h.Read ? "1" : "0").Append('\t').Append(h.ReadSent ? "1" : "0").Append('\t').Append(Esc(h.Group))
                      .Append('\t').Append(h.From).Append('\n');
                File.WriteAllText(FileName, sb.ToString());
                // The full write already holds the latest timestamps, so the pending once-a-minute
                // flush is no longer needed.
                _dirtyLastOnline = false;
                // Sicherung der Freundesliste in der Mailbox - nur geplant, wenn sie sich geaendert hat.
                var backup = string.Join("\n", sb.ToString().Split('\n').Where(x => x.StartsWith("F\t") || x.StartsWith("B\t") || x.StartsWith("G\t")).Select(BackupLine).ToArray());
                // A changed, non-empty payload is posted 20 s later, so a burst of saves leads to
                // one backup; MailTick posts it only while AutoBackup is on.
                if (backup != _lastBackup && backup.Length > 0)
                {
                    _lastBackup = backup;
                    _backupAt = Time.unscaledTime + 20f;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Friends: could not save the list: " + e.Message); }
        }

        /// <summary>
        /// Load makes the first lookup of a session read the file; the search is a linear scan.
        /// </summary>
        public Friend Get(ulong id) { Load(); return Friends.FirstOrDefault(f => f.Id == id); }

        public Group GetGroup(string gid) { Load(); return Groups.FirstOrDefault(g => g.Id == gid); }

        /// <summary>
        /// Looks for an exact, case-insensitive match on name or nickname first, then for the first
        /// friend in list order whose name or nickname starts with the input; a null input is
        /// compared as "~" instead of failing.
        /// </summary>
        public Friend Find(string name)
        {
            Load();
            Func<Friend, string, bool> eq = (f, n) => string.Equals(f.Name, n, StringComparison.OrdinalIgnoreCase)
                || string.Equals(f.Nick, n, StringComparison.OrdinalIgnoreCase);
            return Friends.FirstOrDefault(f => eq(f, name))
                ?? Friends.FirstOrDefault(f => (f.Name ?? string.Empty).StartsWith(name ?? "~", StringComparison.OrdinalIgnoreCase)
                    || (f.Nick ?? string.Empty).StartsWith(name ?? "~", StringComparison.OrdinalIgnoreCase));
        }

        // is this on-lobby-list player one of my friends? (the "TP" tag in the list)
        public static bool IsFriendId(string steamId)
        {
            // Returns false when the feature is absent or disabled, or the string is not a number.
            var f = Plugin.Get<FriendsFeature>();
            ulong id;
            return f != null && f.Enabled.Value && ulong.TryParse(steamId, out id) && f.Get(id) != null;
        }

        // chat with one friend (loaded)
        public List<Line> Chat(ulong id) { return _history.Where(h => h.Id == id && string.IsNullOrEmpty(h.Group)).ToList(); }

        // chat of one group (loaded)
        public List<Line> GroupChat(string gid) { return _history.Where(h => h.Group == gid).ToList(); }

        /// <summary>
        /// Total unread count across friend and group chats, shown on the menu button badge.
        /// </summary>
        public int Unread { get { return Friends.Sum(f => f.Unread) + Groups.Sum(g => g.Unread); } }

        public int OnlineCount { get { return Friends.Count(f => f.Online); } }

        /// <summary>
        /// Own one-to-one lines to this friend that are still waiting for a receipt.
        /// </summary>
        public int WaitingFor(ulong id) { return _history.Count(h => h.Id == id && string.IsNullOrEmpty(h.Group) && h.Mine && h.Waiting); }

        // Freundescode des Spielers (TP-XXXXXX) - leer, bis die Mailbox geantwortet hat.
        public string MyCode { get; private set; }

        /// <summary>
        /// Prefers the friend's display name, then the name stored in any group's member list, then
        /// the bare ID.
        /// </summary>
        string NameOf(ulong id)
        {
            var f = Get(id);
            if (f != null) return f.Display;
            foreach (var g in Groups) { string n; if (g.Members.TryGetValue(id, out n)) return n; }
            return id.ToString();
        }

        // the game chat only lives in a lobby - in the main menu a toast shows up instead
        static void Note(string rich)
        {
            // Uses the same in-game test as CurrentLobby and MenuButton.
            bool inGame = false;
            try { inGame = Game.Chat != null && Game.Chat.MainMovementController != null; } catch { }
            if (inGame) Game.Notify(rich); else Toast.Push(rich, 5f);
        }

        // ---------------------------------------------------------------- friend requests

        public void SendRequest(string steamId, string name)
        {
            // Ignores unparsable IDs and the player's own ID.
            Load();
            ulong id; if (!ulong.TryParse(steamId, out id) || id == Me) return;
            if (Get(id) != null) { Game.Say(name + " is already your friend.", 3.2f); return; }
            // A request to someone who already asked turns straight into acceptance.
            if (Incoming.ContainsKey(id)) { AcceptRequest(id); return; } // they asked first: friends now
            // Sending a request lifts a block on that player.
            Blocked.Remove(id);
            Outgoing[id] = name;
            Save();
            Signal(id, "r", Game.SelfName());
            Game.Say("Friend request sent to " + name + ".", 3.2f);
        }

        /// <summary>
        /// Sends "c" only when there really was an outgoing request.
        /// </summary>
        public void CancelRequest(ulong id) { if (Outgoing.Remove(id)) { Signal(id, "c", string.Empty); Save(); } }

        /// <summary>
        /// AddFriend saves the list; presence goes out at once so the new friend sees this player's
        /// lobby without waiting for the next round.
        /// </summary>
        public void AcceptRequest(ulong id)
        {
            string name;
            if (!Incoming.TryGetValue(id, out name)) return;
            Incoming.Remove(id);
            AddFriend(id, name);
            Signal(id, "a", Game.SelfName());
            SendPresence(id);
            Game.Say("You and " + name + " are friends now.", 3.2f);
        }

        /// <summary>
        /// The "declined" argument makes the sender show "declined" rather than the "off" message.
        /// </summary>
        public void DeclineRequest(ulong id) { if (Incoming.Remove(id)) { Signal(id, "n", "declined"); Save(); } }

        // remove a friend from the list - also on their side
        public void Remove(ulong id)
        {
            // Only one-to-one history is deleted; group lines from this player stay. The "x"
            // signal makes the other side drop this player too.
            var f = Get(id);
            if (f == null) return;
            Friends.Remove(f);
            _history.RemoveAll(h => h.Id == id && string.IsNullOrEmpty(h.Group));
            Signal(id, "x", string.Empty);
            Save();
            Game.Say(f.Display + " was removed from your friends.", 3.2f);
        }

        /// <summary>
        /// Blocking removes the friend (keeping their stored name), drops pending requests both
        /// ways and records the block; group memberships are left as they are.
        /// </summary>
        public void Block(ulong id, string name)
        {
            var f = Get(id);
            if (f != null) { Friends.Remove(f); _history.RemoveAll(h => h.Id == id && string.IsNullOrEmpty(h.Group)); Signal(id, "x", string.Empty); name = f.Name; }
            Incoming.Remove(id); Outgoing.Remove(id);
            // With no name given, the numeric ID is stored as the label.
            Blocked[id] = string.IsNullOrEmpty(name) ? id.ToString() : name;
            Save();
            Game.Say(Blocked[id] + " is blocked: no requests, messages or invites from them any more.", 3.2f);
        }

        public void Unblock(ulong id) { if (Blocked.Remove(id)) Save(); }

        public void SetNick(Friend f, string nick)
        {
            // An empty nickname makes Display fall back to the Steam name; longer input is cut to
            // 24 characters.
            f.Nick = (nick ?? string.Empty).Trim();
            if (f.Nick.Length > 24) f.Nick = f.Nick.Substring(0, 24);
            Save();
        }

        public void ToggleFav(Friend f) { f.Fav = !f.Fav; Save(); }

        void AddFriend(ulong id, string name)
        {
            // Does nothing, not even a save, when the player is already a friend.
            if (Get(id) != null) return;
            Friends.Add(new Friend { Id = id, Name = string.IsNullOrEmpty(name) ? id.ToString() : name, Since = DateTime.Now });
            // Becoming friends clears every pending request and any block for that player.
            Outgoing.Remove(id); Incoming.Remove(id); Blocked.Remove(id);
            Save();
        }

        // send a signal - live and (if the mailbox is on) through the server: the pending
        // request of somebody asleep still waits at the next connect
        void Signal(ulong to, string kind, string arg)
        {
            Send(to, kind, arg);
            if (MailboxOn && Plugin.Instance != null) Plugin.Instance.StartCoroutine(PostSignal(to, kind, arg));
        }

        // ---------------------------------------------------------------- messages

        // a message to one friend: live when they are online, otherwise through the mailbox
        // or waiting on this PC
        public void Message(ulong id, string text)
        {
            var f = Get(id);
            if (f == null) return;
            text = CleanText(text);
            if (text.Length == 0) return;
            // The time text has no year and is only shown, never compared.
            var l = new Line { Id = id, From = Me, Mine = true, Time = DateTime.Now.ToString("dd.MM. HH:mm"), Text = text, Waiting = true, MsgId = NewId() };
            Keep(l);
            if (f.Online) Send(id, "m", l.MsgId, text);
            else if (MailboxOn) { MailSend(f.Id, f.Display, l, l.Text, true); return; }
            Note("<color=#7fc7a4>[To " + f.Display + "]</color> " + text + (f.Online ? string.Empty : "  <color=#9aa0a6>(offline - delivered when you are both online)</color>"));
        }

        // a message like the rest of the game speaks - world texts may not contain the
        // channel separator
        static string CleanText(string text)
        {
            text = (text ?? string.Empty).Replace("|", "/").Replace("\n", " ").Replace("\t", " ").Trim();
            return text.Length > 280 ? text.Substring(0, 280) : text;
        }

        /// <summary>
        /// Range is max-exclusive for ints, so results run from 0x100000 up to 0xFFFFFD and always
        /// print as six hex digits; the ids are random and are only compared within one chat.
        /// </summary>
        static string NewId() { return UnityEngine.Random.Range(1 << 20, (1 << 24) - 1).ToString("x6"); }

        // the friend has read your messages / you see they have not
        public void MarkRead(ulong id)
        {
            var f = Get(id); if (f == null) return;
            f.Unread = 0;
            if (!ReadReceipts.Value) return; // privacy: no read receipts are sent
            bool changed = false;
            foreach (var h in _history.Where(h => h.Id == id && string.IsNullOrEmpty(h.Group) && !h.Mine && !h.ReadSent))
            {
                if (!f.Online) break;
                Send(id, "s", h.MsgId);
                h.ReadSent = true;
                changed = true;
            }
            if (changed) Save();
        }

        /// <summary>
        /// Group chats have no read receipts, so only the local counter is reset.
        /// </summary>
        public void MarkGroupRead(Group g)
        {
            if (g == null) return;
            g.Unread = 0;
        }

        /// <summary>
        /// Shared by live "m" messages and mailbox inbox lines. Example: the body "§g:a1b2c3d4:hi"
        /// yields group "a1b2c3d4" and text "hi"; the colon must come after at least one character
        /// of group id.
        /// </summary>
        void Got(ulong from, string msgId, string body, DateTime when)
        {
            if (Blocked.ContainsKey(from)) return;
            if (body.StartsWith(GroupMark, StringComparison.Ordinal))
            {
                // groups only between members
                var rest = body.Substring(GroupMark.Length);
                var c = rest.IndexOf(':');
                if (c > 0) GotGroup(from, rest.Substring(0, c), msgId, rest.Substring(c + 1), when);
                return;
            }
            var f = Get(from);
            if (f == null) return; // friends only
            // The same MsgId from one friend is shown once, so a message arriving both live and
            // through the mailbox does not appear twice.
            if (_history.Any(h => h.Id == f.Id && string.IsNullOrEmpty(h.Group) && !h.Mine && h.MsgId == msgId)) return; // dupe
            Keep(new Line { Id = f.Id, From = f.Id, Mine = false, Time = when.ToString("dd.MM. HH:mm"), Text = body, MsgId = msgId });
            f.Unread++;
            // Live messages were already marked as seen in Handle; inbox deliveries (handled
            // while _mbBusy is set) do not refresh LastSeen or LastOnline.
            if (!_mbBusy) Seen(f);
            Note("<color=#7fc7a4>[From " + f.Display + "]</color> " + body + "  <color=#9aa0a6>(answer in the friends window - F10 - or /fmsg)</color>");
            if (!DndFeature.Active) Sfx.Play("mention", 0.45f);
        }

        // Kennzeichen fuer Gruppennachrichten, die ueber die Mailbox laufen: "§g:<gruppe>:<text>"
        const string GroupMark = "§g:";

        // keep the history of each chat short (the file would grow forever otherwise)
        void Keep(Line l)
        {
            _history.Add(l);
            var chat = _history.Where(h => h.Id == l.Id && h.Group == l.Group).ToList();
            foreach (var old in chat.Take(Math.Max(0, chat.Count - 50)).Where(h => !h.Waiting).ToList())
                _history.Remove(old); // the oldest messages that are not waiting any more
            Save();
        }

        // a new group only takes your friends as members
        public Group CreateGroup(string name, IEnumerable<ulong> members)
        {
            name = EscM(name).Trim();
            if (name.Length == 0) name = "Group";
            if (name.Length > 30) name = name.Substring(0, 30);
            var g = new Group { Id = NewId() + NewId().Substring(0, 2), Name = name, Owner = Me };
            // The creator is always a member; passed IDs that are not friends are skipped
            // silently.
            g.Members[Me] = EscM(Game.SelfName());
            foreach (var id in members)
            {
                var f = Get(id);
                if (f != null) g.Members[id] = EscM(f.Name);
            }
            // Two members means the creator plus at least one friend; otherwise nothing is stored.
            if (g.Members.Count < 2) { Game.Say("Pick at least one friend for the group.", 3.2f); return null; }
            Groups.Add(g);
            Save();
            ShareGroup(g, null);
            return g;
        }

        /// <summary>
        /// Only the owner can add, only friends can be added, and existing members are ignored;
        /// every member then gets the new list.
        /// </summary>
        public void AddToGroup(Group g, ulong id)
        {
            var f = Get(id);
            if (g == null || f == null || g.Owner != Me || g.Members.ContainsKey(id)) return;
            g.Members[id] = EscM(f.Name);
            Save();
            ShareGroup(g, null);
        }

        public void RemoveFromGroup(Group g, ulong id)
        {
            // The owner cannot remove themselves; the removed member also gets the new list, which
            // no longer names them, and the "gi" handler then drops the group on their side.
            if (g == null || g.Owner != Me || id == Me || !g.Members.Remove(id)) return;
            Save();
            ShareGroup(g, id);
        }

        /// <summary>
        /// Each other member gets "gl" live; if the owner leaves, the others set the owner to 0.
        /// The group and its history disappear locally whatever the replies.
        /// </summary>
        public void LeaveGroup(Group g)
        {
            if (g == null) return;
            foreach (var id in g.Members.Keys.Where(k => k != Me)) Send(id, "gl", g.Id);
            Groups.Remove(g);
            _history.RemoveAll(h => h.Group == g.Id);
            Save();
        }

        // owner's member list to every member (and to the one who is removed last)
        void ShareGroup(Group g, ulong? removed)
        {
            var list = MembersWire(g);
            foreach (var id in g.Members.Keys.Where(k => k != Me))
                Send(id, "gi", g.Id, g.Name, g.Owner.ToString(), list);
            if (removed != null) Send(removed.Value, "gi", g.Id, g.Name, g.Owner.ToString(), list);
        }

        /// <summary>
        /// Group lines are never marked Waiting. An offline friend gets the message through the
        /// mailbox when it is on, wrapped with the group mark; every other member, including those
        /// who are not friends, gets a live "gm" send.
        /// </summary>
        public void GroupMessage(Group g, string text)
        {
            if (g == null) return;
            text = CleanText(text);
            if (text.Length == 0) return;
            var l = new Line { Group = g.Id, From = Me, Mine = true, Time = DateTime.Now.ToString("dd.MM. HH:mm"), Text = text, MsgId = NewId() };
            Keep(l);
            foreach (var id in g.Members.Keys.Where(k => k != Me))
            {
                var target = Get(id);
                if (target != null && !target.Online && MailboxOn)
                    MailSend(id, target.Display, l, GroupMark + g.Id + ":" + text, false);
                else
                    Send(id, "gm", g.Id, l.MsgId, text);
            }
        }

        /// <summary>
        /// Accepts only known groups, senders listed as members and senders who are not blocked;
        /// the same sender and MsgId in one group is shown once.
        /// </summary>
        void GotGroup(ulong from, string gid, string msgId, string body, DateTime when)
        {
            var g = GetGroup(gid);
            if (g == null || !g.Members.ContainsKey(from) || Blocked.ContainsKey(from)) return;
            if (_history.Any(h => h.Group == gid && h.From == from && h.MsgId == msgId)) return;
            Keep(new Line { Group = gid, From = from, Time = when.ToString("dd.MM. HH:mm"), Text = body, MsgId = msgId });
            g.Unread++;
            Note("<color=#7fc7a4>[" + g.Name + "] " + NameOf(from) + ":</color> " + body);
            if (!DndFeature.Active) Sfx.Play("mention", 0.35f);
        }

        // ---------------------------------------------------------------- lobby

        public void InviteToLobby(Friend f)
        {
            var lobby = CurrentLobby();
            if (f == null || lobby.Length == 0) { Game.Say("You are not in a lobby.", 3.2f); return; }
            if (!f.Online) { Game.Say(f.Display + " is offline.", 3.2f); return; }
            Send(f.Id, "i", lobby, CurrentLobbyName(), Game.SelfName());
            Game.Say("Invitation sent to " + f.Display + ".", 3.2f);
        }

        /// <summary>
        /// The group id as the sixth part lets members who are not friends accept the invite; it
        /// goes to every member whatever their online state.
        /// </summary>
        public void InviteGroup(Group g)
        {
            var lobby = CurrentLobby();
            if (g == null || lobby.Length == 0) { Game.Say("You are not in a lobby.", 3.2f); return; }
            foreach (var id in g.Members.Keys.Where(k => k != Me))
                Send(id, "i", lobby, CurrentLobbyName(), Game.SelfName(), g.Id);
            Game.Say("Invitation sent to the group \"" + g.Name + "\".", 3.2f);
        }

        /// <summary>
        /// Skips the current lobby, closes the menu and hands the code to the game's lobby manager;
        /// errors are logged and reported.
        /// </summary>
        public void JoinLobby(string lobbyId, string who)
        {
            if (string.IsNullOrEmpty(lobbyId)) return;
            if (lobbyId == CurrentLobby()) { Game.Say("You are already in this lobby.", 3.2f); return; }
            try
            {
                var lm = MonoSingleton<SteamLobbyManager>.I;
                if (lm == null) { Game.Say("Joining is not possible right now.", 3.2f); return; }
                MenuUI.Close();
                lm.CheckLobby(lobbyId);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Join friend: " + ex.Message); Game.Say("Could not join " + who + "'s lobby.", 3.2f); }
        }

        public void Join(Friend f) { if (f != null) JoinLobby(f.LobbyId, f.Display); }

        // ---------------------------------------------------------------- birthdays

        public bool SetBirthday(Friend f, string text)
        {
            text = (text ?? string.Empty).Trim().TrimEnd('.');
            if (text.Length == 0) { f.Birthday = string.Empty; Save(); return true; }
            var d = DateTime.TryParseExact(text + ".2000", new[] { "d.M.yyyy", "dd.MM.yyyy" }, CI, System.Globalization.DateTimeStyles.None, out var dt);
            if (!d) return false;
            // Resetting BdayYear lets a newly set date be announced this year.
            f.Birthday = dt.ToString("dd.MM", CI); f.BdayYear = 0; Save();
            return true;
        }

        /// <summary>
        /// Returns days until the next birthday, from 0 upward, or -1 when none is set or it cannot
        /// be parsed. Example: on 10 December, "05.01" has passed this year, so next year's 5
        /// January gives 26. A 29 February birthday falls on 28 February in other years.
        /// </summary>
        public static int DaysToBirthday(Friend f)
        {
            if (string.IsNullOrEmpty(f.Birthday)) return -1;
            var p = f.Birthday.Split('.');
            int d, m;
            if (p.Length < 2 || !int.TryParse(p[0], out d) || !int.TryParse(p[1], out m)) return -1;
            var today = DateTime.Today;
            for (int y = today.Year; y <= today.Year + 1; y++)
            {
                var dim = Math.Min(d, DateTime.DaysInMonth(y, m));
                var day = new DateTime(y, m, dim);
                if (day >= today) return (int)(day - today).TotalDays;
            }
            return -1;
        }

        // counts the minutes you spend in the same lobby with each friend
        void TogetherTick()
        {
            if (Time.unscaledTime < _nextTogether) return;
            _nextTogether = Time.unscaledTime + 60f;
            var lobby = CurrentLobby();
            if (lobby.Length == 0) return;
            var here = new HashSet<string>(Game.Players().Where(x => !x.IsSelf).Select(x => x.SteamId ?? string.Empty));
            bool changed = false;
            foreach (var f in Friends) if (here.Contains(f.Id.ToString()))
            {
                f.LastMet = DateTime.Now; f.TogetherMin++; changed = true;
            }
            if (changed) _dirtyLastOnline = true;
        }

        // birthday of a friend today: one note per year
        void BirthdayTick()
        {
            if (!BirthdayNotice.Value || Time.unscaledTime < _nextBday) return;
            _nextBday = Time.unscaledTime + 60f;
            foreach (var f in Friends)
            {
                if (DaysToBirthday(f) != 0 || f.BdayYear == DateTime.Today.Year) continue;
                // Saved straight away so a restart on the same day does not announce again.
                f.BdayYear = DateTime.Today.Year; Save();
                Note("<color=#f6c177>[Friends]</color> Today is " + f.Display + "'s birthday!"
                    + (f.Online ? " " + f.Display + " is online - say happy birthday in the friends window (F10)." : string.Empty));
                if (!DndFeature.Active) Sfx.Play("ping", 0.4f);
            }
        }

        // ---------------------------------------------------------------- restore

        public bool KeyLost { get { return _keyLost; } }
        /// <summary>
        /// Both properties read the restore file lazily on first use.
        /// </summary>
        public string RestoreCode { get { LoadRestoreFile(); return _restoreCode; } }
        public string BackupState
        {
            get
            {
                LoadRestoreFile();
                return _backupTime == DateTime.MinValue ? "not backed up yet" : "last backup " + Ago(_backupTime);
            }
        }

        /// <summary>
        /// First line holds the restore code, second line the backup time.
        /// </summary>
        static string RestoreFile { get { return Plugin.SharedFile("togetherplus-restore.txt"); } }

        void LoadRestoreFile()
        {
            if (_restoreLoaded) return;
            _restoreLoaded = true;
            try
            {
                if (!File.Exists(RestoreFile)) return;
                var lines = File.ReadAllLines(RestoreFile);
                if (lines.Length > 0 && lines[0].Trim().Length > 0) _restoreCode = lines[0].Trim();
                // A failed parse leaves _backupTime at DateTime.MinValue, shown as "not backed up
                // yet".
                if (lines.Length > 1) DateTime.TryParse(lines[1], CI, System.Globalization.DateTimeStyles.None, out _backupTime);
            }
            catch { }
        }

        /// <summary>
        /// A null code is written as an empty line, which LoadRestoreFile reads back as no code.
        /// </summary>
        void SaveRestoreFile()
        {
            try { File.WriteAllText(RestoreFile, (_restoreCode ?? string.Empty) + "\n" + (_backupTime == DateTime.MinValue ? string.Empty : _backupTime.ToString("yyyy-MM-dd HH:mm:ss", CI)) + "\n"); } catch { }
        }

        // nicknames and birthdays belong into the backup, the rest of the local data does not
        static string BackupLine(string l)
        {
            if (!l.StartsWith("F\t")) return l;
            var p = l.Split('\t');
            if (p.Length > 6) p[6] = string.Empty; // zuletzt online
            if (p.Length > 8) p[8] = string.Empty; // Jahr des letzten Glueckwunsches
            for (int i = 9; i < p.Length && i <= 11; i++) p[i] = string.Empty; // Namensfarben, letztes Treffen, gemeinsame Minuten
            return string.Join("\t", p);
        }

        // the settings screen can force a backup right away
        public void BackupNow(bool newCode)
        {
            if (MailboxOn && Plugin.Instance != null) Plugin.Instance.StartCoroutine(PostBackup(newCode));
            else Game.Say("The backup needs the mailbox (it is " + MailboxState + ").", 3.2f);
        }

        /// <summary>
        /// Clears the schedule first, then posts the last payload Save built. A failure reschedules
        /// it ten minutes later; on success the second word of the answer, when present, becomes
        /// the restore code.
        /// </summary>
        IEnumerator PostBackup(bool newCode)
        {
            _backupAt = -1f;
            string data = _lastBackup;
            // Nothing is sent until Save has run at least once this session, since Load alone
            // never fills _lastBackup.
            if (data.Length == 0) yield break;
            using (var r = Req("/backup", "{\"data\":" + J(data) + (newCode ? ",\"newCode\":true" : string.Empty) + "}"))
            {
                yield return r.SendWebRequest();
                if (!Ok(r)) { Plugin.Log.LogWarning("Friends: backup failed (" + r.responseCode + " " + Text(r) + ")."); _backupAt = Time.unscaledTime + 600f; yield break; }
                LoadRestoreFile();
                var parts = Text(r).Split(' ');
                if (parts.Length > 1) { _restoreCode = parts[1]; Note("<color=#7fc7a4>[Friends]</color> Your friend list is backed up. Restore code: " + _restoreCode + " - keep it, it brings your friends back after a new install (friends window, F10)."); }
                _backupTime = DateTime.Now;
                SaveRestoreFile();
            }
        }

        // a new install / an empty friend list: paste the code, friends and birthdays come back
        public void Restore(string code)
        {
            if (_restoring || Plugin.Instance == null) return;
            if ((code ?? string.Empty).Trim().Length < 8) { Game.Say("Enter your restore code (like ABCD-EFGH-JKLM-NPQR).", 3.2f); return; }
            if (!MailboxAllowed) { MailboxConsentUi.AskAgain = true; Game.Say("The restore needs the mailbox - please answer the question first.", 3.2f); return; }
            Plugin.Instance.StartCoroutine(PostRestore(code.Trim()));
        }

        /// <summary>
        /// Known server errors get their own message. After a merge the code is stored uppercased
        /// and the mailbox state is reset, so the next MailTick says hello again and resyncs the
        /// friend list.
        /// </summary>
        IEnumerator PostRestore(string code)
        {
            _restoring = true;
            using (var r = Req("/restore", "{\"code\":" + J(code) + "}"))
            {
                yield return r.SendWebRequest();
                _restoring = false;
                var t = Text(r);
                if (!Ok(r)) { Game.Say(t == "wrong code" ? "That restore code is wrong." : t == "no backup" ? "There is no backup for your Steam account." : t == "too many tries" ? "Too many tries, wait an hour." : "Restore failed (" + (t.Length > 0 ? t : r.error) + ").", 3.2f); yield break; }
                int added = MergeBackup(t);
                LoadRestoreFile(); _restoreCode = code.ToUpperInvariant(); SaveRestoreFile();
                _keyLost = false; _mbReady = false; _mbFailed = false; _nextHello = 0f; _mbFriendsSig = string.Empty;
                Game.Say("Friend list restored: " + added + " friends added.", 3.2f);
            }
        }

        // friends, nicknames, birthdays, groups and blocked players - everyone who is already on this PC keeps their chats
        int MergeBackup(string data)
        {
            int added = 0;
            foreach (var line in (data ?? string.Empty).Split('\n'))
            {
                var f = line.Split('\t');
                if (f.Length < 3) continue;
                if (f[0] == "G") { if (f.Length > 1 && GetGroup(f[1]) == null) LoadGroup(f); continue; }
                ulong id; if (!ulong.TryParse(f[1], out id) || id == Me) continue;
                if (f[0] == "B") { if (!Blocked.ContainsKey(id) && Get(id) == null) Blocked[id] = f[2]; continue; }
                if (f[0] != "F" || Get(id) != null) continue;
                DateTime since; DateTime.TryParse(f.Length > 3 ? f[3] : string.Empty, CI, System.Globalization.DateTimeStyles.None, out since);
                Friends.Add(new Friend { Id = id, Name = f[2], Since = since, Nick = f.Length > 4 ? f[4] : string.Empty,
                    Fav = f.Length > 5 && f[5] == "1", Birthday = f.Length > 7 ? f[7] : string.Empty });
                // A restored friend cannot stay blocked.
                Blocked.Remove(id);
                added++;
            }
            Save();
            return added;
        }

        // what a friend is doing - for tooltips and the friends window
        public static string StateText(Friend f, string myLobby)
        {
            if (!f.Online) return "offline" + (f.LastOnline > DateTime.MinValue ? " - last online " + Ago(f.LastOnline) : string.Empty);
            if (f.State == "m" || string.IsNullOrEmpty(f.LobbyId)) return "online - main menu";
            if (f.LobbyId == myLobby) return "online - in your lobby";
            string where = "online - in " + (string.IsNullOrEmpty(f.LobbyName) ? "a lobby" : "\"" + f.LobbyName + "\"");
            if (f.State == "d") where += " (do not disturb)";
            return where;
        }

        /// <summary>
        /// Example: 90 minutes gives "1 h ago", 30 hours gives "yesterday", 40 days gives the plain
        /// date.
        /// </summary>
        public static string Ago(DateTime t)
        {
            var span = DateTime.Now - t;
            if (span.TotalMinutes < 2) return "just now";
            if (span.TotalMinutes < 60) return (int)span.TotalMinutes + " min ago";
            if (span.TotalHours < 24) return (int)span.TotalHours + " h ago";
            if (span.TotalDays < 2) return "yesterday";
            if (span.TotalDays < 30) return (int)span.TotalDays + " days ago";
            return t.ToString("dd.MM.yyyy", CI);
        }

        /// <summary>
        /// LastOnline moves only when it is more than two minutes old, so steady traffic marks the
        /// file dirty at most about once every two minutes.
        /// </summary>
        void Seen(Friend f)
        {
            f.LastSeen = Time.unscaledTime;
            if ((DateTime.Now - f.LastOnline).TotalMinutes > 2) { f.LastOnline = DateTime.Now; _dirtyLastOnline = true; }
        }

        // ---------------------------------------------------------------- peer-to-peer

        public static string CurrentLobby()
        {
            try
            {
                if (Game.Chat == null || Game.Chat.MainMovementController == null) return string.Empty;
                var mm = MonoSingleton<MultiplayerManager>.I;
                return mm != null ? mm.LobbyCode ?? string.Empty : string.Empty;
            }
            catch { return string.Empty; }
        }

        static string CurrentLobbyName()
        {
            try { var mm = MonoSingleton<MultiplayerManager>.I; return mm != null ? Game.Strip(mm.LobbyName ?? string.Empty) : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Runs once Steam is ready. The session callback accepts every peer; filtering happens
        /// later in Handle by tag, block list and friendship.
        /// </summary>
        void InitNet()
        {
            if (_netReady || !SteamReady) return;
            try
            {
                SteamNetworkingUtils.InitRelayNetworkAccess();
                _sessionCb = Callback<SteamNetworkingMessagesSessionRequest_t>.Create(r =>
                {
                    try { var id = r.m_identityRemote; SteamNetworkingMessages.AcceptSessionWithUser(ref id); } catch { }
                });
                _netReady = true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Friends: Steam networking is not available: " + ex.Message); }
        }

        // public wrappers for the other features - same wire format
        public void SendTo(ulong to, params string[] parts) { Send(to, parts); }
        /// <summary>
        /// The online friends are copied first, so sends cannot disturb the loop over Friends.
        /// </summary>
        public void SendToOnline(params string[] parts) { foreach (var f in Friends.Where(x => x.Online).ToList()) Send(f.Id, parts); }

        /// <summary>
        /// Sends nothing before networking is ready, to ID 0 or to self. Each part has '|' replaced
        /// by '/', so parts ("m", "ab12cd", "a|b") become "TPF1|m|ab12cd|a/b" and the receiver's
        /// split stays aligned.
        /// </summary>
        void Send(ulong to, params string[] parts)
        {
            if (!_netReady || to == 0 || to == Me) return;
            try
            {
                var id = new SteamNetworkingIdentity();
                id.SetSteamID(new CSteamID(to));
                var bytes = Encoding.UTF8.GetBytes("TPF1|" + string.Join("|", parts.Select(p => (p ?? string.Empty).Replace("|", "/")).ToArray()));
                // The byte array is pinned so the native send can read it through a raw pointer,
                // and it is released right after the call.
                var h = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                try { SteamNetworkingMessages.SendMessageToUser(ref id, h.AddrOfPinnedObject(), (uint)bytes.Length, 8 | 32, Channel); } // reliable | auto-restart broken session
                finally { h.Free(); }
                // Records the send time for the 20 s presence-reply throttle.
                _lastSentTo[to] = Time.unscaledTime;
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Friends send: " + ex.Message); }
        }

        /// <summary>
        /// Part order is p, name, lobby, lobby name, state, status, colours, which Handle reads
        /// back as p[2] to p[7].
        /// </summary>
        void SendPresence(ulong to)
        {
            string lobby = CurrentLobby();
            string state = lobby.Length == 0 ? "m" : DndFeature.Active ? "d" : "w"; // m = main menu, w = in a lobby, d = do not disturb
            Send(to, "p", Game.SelfName(), lobby, lobby.Length > 0 ? CurrentLobbyName() : string.Empty, state,
                (StatusText.Value ?? string.Empty).Trim(), GradWire());
        }

        // own name colours for the presence signal (<color> may not go into the channel)
        static string GradWire()
        {
            try
            {
                var s = Plugin.Get<StatusFeature>();
                if (s == null || !s.Enabled.Value) return string.Empty;
                var d = s.OwnDeco();
                return d.Gradient ? d.Start + "," + d.End + "," + (d.Rainbow ? "1" : "0") : string.Empty;
            }
            catch { return string.Empty; }
        }

        // friend name in their colours (the player list is drawn with the game's own styles)
        public static string RichName(Friend f, string text)
        {
            var p = (f.Grad ?? string.Empty).Split(',');
            if (p.Length < 3) return text;
            return StatusFeature.ImguiName(text, new StatusFeature.Deco { Gradient = true, Start = p[0], End = p[1], Rainbow = p[2] == "1" }, 0f);
        }

        /// <summary>
        /// Copies each payload, capped at 256 KiB, into managed bytes and hands it to Handle as
        /// live; every message is released in finally, even when parsing fails.
        /// </summary>
        void Receive()
        {
            if (!_netReady) return;
            int c;
            try { c = SteamNetworkingMessages.ReceiveMessagesOnChannel(Channel, _buf, _buf.Length); }
            catch { return; }
            for (int i = 0; i < c; i++)
            {
                try
                {
                    var m = (SteamNetworkingMessage_t)Marshal.PtrToStructure(_buf[i], typeof(SteamNetworkingMessage_t));
                    ulong from = m.m_identityPeer.GetSteamID().m_SteamID;
                    var bytes = new byte[Math.Min(m.m_cbSize, 256 * 1024)];
                    Marshal.Copy(m.m_pData, bytes, 0, bytes.Length);
                    Handle(from, Encoding.UTF8.GetString(bytes), true);
                }
                catch (Exception ex) { Plugin.Log.LogDebug("Friends receive: " + ex.Message); }
                finally { try { SteamNetworkingMessage_t.Release(_buf[i]); } catch { } }
            }
        }

        /// <summary>
        /// Single entry point for live messages and mailbox signals (live false). Blocked senders
        /// get no reply except a refusal for requests. Seen runs only for live traffic, and the h,
        /// ho and bx kinds are passed on to other features before any friendship check.
        /// </summary>
        void Handle(ulong from, string text, bool live)
        {
            var p = text.Split('|');
            if (p.Length < 2 || p[0] != Tag || from == 0 || from == Me) return;
            if (Blocked.ContainsKey(from))
            {
                if (p[1] == "r") Send(from, "n", "off"); // blocked: say no without a word right away
                return;
            }
            var f = Get(from);
            if (f != null && live) Seen(f);
            if (p[1] == "h" && p.Length > 2) { Handover.OnNewLobby(from, p[2]); return; }
            if (p[1] == "ho" && p.Length > 2) { Handover.OnOffer(from, p[2]); return; }
            if (p[1] == "bx") { BoardResync.OnData(from, p); return; }
            switch (p[1])
            {
                // Only friends' presence is taken. The reply is limited to one every 20 s, so when
                // A's presence reaches B, B answers, and A, having just sent, does not answer
                // back. The same message also flushes waiting lines, read receipts and owned group
                // lists.
                case "p":
                    if (f == null) return;
                    bool news = !_announced.Contains(f.Id);
                    if (p.Length > 2 && p[2].Length > 0) f.Name = Game.Strip(p[2]);
                    f.LobbyId = p.Length > 3 ? p[3] : string.Empty;
                    f.LobbyName = p.Length > 4 ? p[4] : string.Empty;
                    f.State = p.Length > 5 ? p[5] : string.Empty;
                    f.Status = p.Length > 6 ? Game.Strip(p[6]) : string.Empty;
                    // Colours are kept only if they are empty or two six-digit hex colours plus a
                    // 0 or 1 flag.
                    if (p.Length > 7) f.Grad = System.Text.RegularExpressions.Regex.IsMatch(p[7], "^([0-9A-Fa-f]{6},[0-9A-Fa-f]{6},[01])?$") ? p[7] : string.Empty;
                    float last; // answer unasked so you see each other (but not in a loop)
                    if (!_lastSentTo.TryGetValue(from, out last) || Time.unscaledTime - last > 20f) SendPresence(from);
                    // Waiting lines are resent on every presence until a receipt clears them; the
                    // receiver drops repeats by MsgId.
                    foreach (var h in _history.Where(h => h.Id == from && string.IsNullOrEmpty(h.Group) && h.Mine && h.Waiting)) Send(from, "m", h.MsgId, h.Text);
                    // Receipts are sent only once every message from this friend has been read.
                    if (ReadReceipts.Value && f.Unread == 0)
                        foreach (var h in _history.Where(h => h.Id == from && string.IsNullOrEmpty(h.Group) && !h.Mine && !h.ReadSent).ToList()) { Send(from, "s", h.MsgId); h.ReadSent = true; }
                    foreach (var og in Groups.Where(x => x.Owner == Me && x.Members.ContainsKey(from)))
                        Send(from, "gi", og.Id, og.Name, og.Owner.ToString(), MembersWire(og));
                    if (news)
                    {
                        _announced.Add(f.Id);
                        if (OnlineNotice.Value && !DndFeature.Active && (f.Fav || !OnlineNoticeFavorites.Value)) Toast.Push(f.Display + " is online", 3.2f);
                    }
                    break;
                // An existing friend gets acceptance again; with requests switched off the refusal
                // also goes through the mailbox; crossed requests become a friendship.
                case "r":
                    if (f != null) { Send(from, "a", Game.SelfName()); SendPresence(from); break; } // already friends: verified again
                    if (!AllowRequests.Value) { Signal(from, "n", "off"); break; }
                    string nm = p.Length > 2 && p[2].Length > 0 ? Game.Strip(p[2]) : from.ToString();
                    if (Outgoing.ContainsKey(from)) // they answer my request: friends now
                    { AddFriend(from, nm); Signal(from, "a", Game.SelfName()); SendPresence(from); Game.Say("You and " + nm + " are friends now.", 3.2f); break; }
                    {
                        // True when this sender has no request stored yet, so a repeated request
                        // updates the name without a second note or pop-up.
                        bool asked = !Incoming.ContainsKey(from);
                        Incoming[from] = nm; Save();
                        if (asked)
                        {
                            Note("<color=#7fc7a4>[Friends]</color> " + nm + " sent you a friend request. Answer in the friends window (F10).");
                            if (RequestPopup.Value)
                            {
                                ulong rid = from;
                                string rnm = nm;
                                // The notice id "fr" plus the ID lets OnDisabled dismiss it; rid
                                // and rnm are copied for the button callbacks.
                                Notices.Show("fr" + from, "Friend request", nm + " wants to be your friend.", 300f,
                                    new Notices.Button("Accept", () => AcceptRequest(rid), true),
                                    new Notices.Button("Decline", () => DeclineRequest(rid)),
                                    new Notices.Button("Block", () => Block(rid, rnm), false, true));
                            }
                        }
                    }
                    break;
                case "c":
                    if (Incoming.Remove(from)) Save();
                    break;
                // Acceptance counts only for a request this player actually sent; the name falls
                // back to the stored outgoing label.
                case "a":
                    if (f != null || !Outgoing.ContainsKey(from)) break;
                    string an = p.Length > 2 && p[2].Length > 0 ? Game.Strip(p[2]) : Outgoing[from];
                    AddFriend(from, an);
                    SendPresence(from);
                    Note("<color=#7fc7a4>[Friends]</color> " + an + " accepted your friend request.");
                    if (!DndFeature.Active) Sfx.Play("ping", 0.35f);
                    break;
                case "n":
                    string rn;
                    if (!Outgoing.TryGetValue(from, out rn)) break;
                    Outgoing.Remove(from); Save();
                    // The "off" argument comes from a receiver who has requests switched off or
                    // has blocked the sender; anything else reads as declined.
                    Note("<color=#7fc7a4>[Friends]</color> " + rn + (p.Length > 2 && p[2] == "off" ? " does not take friend requests at the moment." : " declined your friend request."));
                    break;
                case "e":
                    if (f != null && p.Length > 3) FriendActivity.OnRemote(this, from, p[2], p[3]);
                    break;
                case "ss":
                case "sx":
                    var ss = Plugin.Get<SessionsFeature>();
                    if (f != null && ss != null && ss.Enabled.Value) ss.OnRemote(this, from, p);
                    break;
                // Mirrors Remove on the other side, deleting the friend and their one-to-one
                // history without a note.
                case "x":
                    if (f != null) { Friends.Remove(f); _history.RemoveAll(h => h.Id == from && string.IsNullOrEmpty(h.Group)); Save(); }
                    break;
                // p[2] is the MsgId; the rest is joined back with '/', matching the replacement
                // Send made.
                case "m":
                    if (f == null || p.Length < 4) break;
                    Send(from, "k", p[2]); // delivered - every time, the first receipt may have been lost
                    string mtxt = string.Join("/", p.Skip(3).ToArray());
                    Got(from, p[2], mtxt, DateTime.Now);
                    string reply = AutoReply.For("fr:" + from, mtxt);
                    // An auto-reply goes out through Message, so it is stored and delivered like a
                    // typed message.
                    if (reply != null) Message(from, reply);
                    break;
                // Delivery receipt; group lines have Id 0, so they never match a friend's ID here.
                case "k":
                    if (p.Length < 3) break;
                    foreach (var h in _history.Where(h => h.Id == from && h.Mine && h.MsgId == p[2])) h.Waiting = false;
                    Save();
                    break;
                // A read receipt also counts as delivery.
                case "s":
                    if (p.Length < 3) break;
                    foreach (var h in _history.Where(h => h.Id == from && h.Mine && h.MsgId == p[2])) { h.Read = true; h.Waiting = false; }
                    Save();
                    break;
                // Accepted from a friend, or from a member of the group named in p[5]; an invite
                // to the lobby this player is already in is ignored.
                case "i":
                    if (p.Length < 3 || !live) break; // offline: no pop-up from yesterday
                    var ig = p.Length > 5 ? GetGroup(p[5]) : null;
                    if (f == null && !(ig != null && ig.Members.ContainsKey(from))) break;
                    if (p[2] == CurrentLobby()) break;
                    var who = NameOf(from);
                    var lobbyId = p[2];
                    var inv = who + " invites " + (ig != null ? "the group \"" + ig.Name + "\"" : "you") + " to " + (p.Length > 3 && p[3].Length > 0 ? "\"" + p[3] + "\"" : "their lobby") + ".";
                    Note("<color=#7fc7a4>[Friends]</color> " + inv);
                    if (InvitePopup.Value) Notices.Show("inv" + from, "Lobby invite", inv, 120f,
                        new Notices.Button("Join", () => JoinLobby(lobbyId, who), true), new Notices.Button("Ignore", null));
                    break;
                // Wire parts are gi, group id, name, owner, members, and only the owner named in
                // the message may send them. If the list no longer names this player, the sender's
                // group is dropped; a new group is taken only from a friend.
                case "gi":
                    if (p.Length < 6) break;
                    ulong gOwner;
                    if (!ulong.TryParse(p[4], out gOwner) || gOwner != from) break; // nur der Besitzer der Gruppe redet
                    var g = GetGroup(p[2]);
                    bool mine2 = p[5].Split(';').Any(m => m.StartsWith(Me + ":", StringComparison.Ordinal));
                    if (!mine2)
                    {
                        if (g != null && g.Owner == from) { Groups.Remove(g); _history.RemoveAll(h => h.Group == g.Id); Save();
                            Note("<color=#7fc7a4>[Friends]</color> You were removed from the group \"" + g.Name + "\"."); }
                        break;
                    }
                    if (g == null)
                    {
                        if (f == null) break; // neue Gruppe von Unbekannten nehme ich nicht an
                        g = new Group { Id = p[2], Owner = gOwner };
                        Groups.Add(g);
                        Note("<color=#7fc7a4>[Friends]</color> " + f.Display + " added you to the group \"" + p[3] + "\".");
                    }
                    else if (g.Owner != from) break; // bestehende Gruppe nur vom Besitzer aendern
                    // The member list is rebuilt by parsing it with LoadGroup into a temporary
                    // group appended to Groups, removing that entry again and copying its members.
                    g.Name = EscM(p[3]);
                    g.Members.Clear();
                    LoadGroup(new[] { "G", g.Id, g.Name, gOwner.ToString(), p[5] });
                    var parsed = Groups[Groups.Count - 1]; Groups.RemoveAt(Groups.Count - 1);
                    foreach (var kv in parsed.Members) g.Members[kv.Key] = kv.Value;
                    Save();
                    break;
                case "gm":
                    if (p.Length < 5) break;
                    GotGroup(from, p[2], p[3], string.Join("/", p.Skip(4).ToArray()), DateTime.Now);
                    break;
                // The leaver is removed only if listed. When the owner leaves, Owner becomes 0,
                // and from then on AddToGroup and "gi" updates are refused for everyone.
                case "gl":
                    if (p.Length < 3) break;
                    var g2 = GetGroup(p[2]);
                    if (g2 == null || !g2.Members.Remove(from)) break;
                    if (g2.Owner == from) g2.Owner = 0;
                    Save();
                    Note("<color=#7fc7a4>[" + g2.Name + "]</color> " + NameOf(from) + " left the group.");
                    if (g2.Owner == Me) ShareGroup(g2, null); // my group: the others get the new member list
                    break;
                // A goodbye makes the friend offline at once and lets the online toast fire again
                // next time.
                case "b":
                    if (f != null) { f.LastSeen = -1000f; _announced.Remove(f.Id); }
                    break;
            }
        }

        // ---------------------------------------------------------------- mailbox (optional)

        // only active when you opted in in the settings - the server keeps your messages until
        // the recipient is online
        public bool MailboxOn { get { return MailboxAllowed && _mbReady; } }
        /// <summary>
        /// Checks run in this order, so with consent and the switch on, a 403 hello shows the
        /// new-install hint before "not reachable".
        /// </summary>
        public string MailboxState
        {
            get { return Consent == "ask" ? "waiting for your answer" : !MailboxAllowed ? "off" : _mbReady ? "connected" : _keyLost ? "this install is new - restore with your restore code"
                : _mbFailed ? "not reachable" : "connecting"; }
        }

        static string J(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? string.Empty)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        static string ConsentFile { get { return Plugin.SharedFile("togetherplus-mailbox-consent.txt"); } }

        // the yes / no is stored in a shared file next to the key
        public string Consent
        {
            // Read once and cached; a missing file, a read error or any content other than "yes"
            // or "no" gives "ask".
            get
            {
                if (_consent == null)
                {
                    try { _consent = File.Exists(ConsentFile) ? File.ReadAllText(ConsentFile).Trim() : "ask"; }
                    catch { _consent = "ask"; }
                    if (_consent != "yes" && _consent != "no") _consent = "ask";
                }
                return _consent;
            }
        }

        public bool MailboxAllowed { get { return Consent == "yes" && UseMailbox.Value; } }

        // from the question box (or the settings page)
        public void SetConsent(bool yes)
        {
            bool had = _mbReady || File.Exists(Plugin.SharedFile("togetherplus-mailbox.key"));
            _consent = yes ? "yes" : "no";
            try { File.WriteAllText(ConsentFile, _consent); } catch { }
            if (yes)
            {
                UseMailbox.Value = true;
                AutoBackup.Value = true; // who opts into the mailbox gets their friend list back after a reinstall
                _mbFailed = false; _nextHello = 0f;
                Plugin.Log.LogInfo("Friends: mailbox turned on (you said yes).");
            }
            else
            {
                UseMailbox.Value = false; AutoBackup.Value = false;
                if (had) DeleteServerData(false); // said no later: remove what is already stored
                _mbReady = false; MyCode = null;
                Plugin.Log.LogInfo("Friends: mailbox turned off (you said no).");
            }
        }

        // tells the server to forget you (inbox, friend codes, profile, backup) - the request
        // carries your Steam ID and install key
        public void DeleteServerData(bool say)
        {
            if (Plugin.Instance == null || Me == 0) { if (say) Game.Say("Steam is not ready yet - try again in a moment.", 3.2f); return; }
            Plugin.Instance.StartCoroutine(DeleteAccount(say));
        }

        /// <summary>
        /// A null body makes Req build a GET, so the method is overwritten here. On success the
        /// local restore code and backup time are cleared too.
        /// </summary>
        IEnumerator DeleteAccount(bool say)
        {
            var r = Req("/account", null);
            r.method = "DELETE";
            using (r)
            {
                yield return r.SendWebRequest();
                // 401 is counted as deleted, alongside a plain success.
                bool ok = Ok(r) || r.responseCode == 401; // not there any more counts as deleted
                if (ok)
                {
                    _mbReady = false; MyCode = null; _mbFriendsSig = string.Empty;
                    _restoreCode = null; _backupTime = DateTime.MinValue; SaveRestoreFile();
                    if (UseMailbox.Value) { UseMailbox.Value = false; AutoBackup.Value = false; } // kept switches would switch the service on again
                }
                Plugin.Log.LogInfo("Friends: delete my data on the server - " + (ok ? "done" : "failed (" + r.responseCode + ")") + ".");
                if (say) Game.Say(ok ? "Your data on the TogetherPlus server was deleted. The mailbox is off now." : "The server could not be reached - nothing was deleted. Please try again later.", 3.2f);
            }
        }

        // 24 random bytes per install, only your own PC has it - the server calls it a key
        string Key()
        {
            if (_mbKey != null) return _mbKey;
            string path = Plugin.SharedFile("togetherplus-mailbox.key");
            try { if (File.Exists(path)) _mbKey = File.ReadAllText(path).Trim(); } catch { }
            if (string.IsNullOrEmpty(_mbKey) || _mbKey.Length < 32)
            {
                var rnd = new byte[24];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(rnd);
                _mbKey = BitConverter.ToString(rnd).Replace("-", string.Empty).ToLowerInvariant();
                try { File.WriteAllText(path, _mbKey); } catch { }
            }
            return _mbKey;
        }

        // a request to the mailbox server for other features - only with consent
        public UnityWebRequest SiteRequest(string path, string json) { return MailboxAllowed ? Req(path, json) : null; }

        /// <summary>
        /// The base address loses trailing slashes before the path is added, so a base ending in
        /// '/' plus "/inbox" keeps a single slash. A null body means GET, otherwise POST with JSON;
        /// every request carries the Steam ID and install key headers and a 10 s timeout.
        /// </summary>
        UnityWebRequest Req(string path, string json)
        {
            string url = (MailboxUrl.Value ?? string.Empty).TrimEnd('/') + path;
            var r = new UnityWebRequest(url, json == null ? "GET" : "POST");
            r.downloadHandler = new DownloadHandlerBuffer();
            r.timeout = 10;
            if (json != null)
            {
                r.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                r.SetRequestHeader("Content-Type", "application/json");
            }
            r.SetRequestHeader("X-TP-Id", Me.ToString());
            r.SetRequestHeader("X-TP-Key", Key());
            return r;
        }

        /// <summary>
        /// Only a completed request with status exactly 200 counts as success.
        /// </summary>
        static bool Ok(UnityWebRequest r) { return r.result == UnityWebRequest.Result.Success && r.responseCode == 200; }

        static string Text(UnityWebRequest r) { return r.downloadHandler != null ? (r.downloadHandler.text ?? string.Empty).Trim() : string.Empty; }

        /// <summary>
        /// Starts at most one mailbox coroutine per call, in priority order: hello every five
        /// minutes until ready, friend sync when the list changed, inbox every 90 s, then a due
        /// backup.
        /// </summary>
        void MailTick()
        {
            if (!MailboxAllowed || _mbBusy || Me == 0 || Plugin.Instance == null) return;
            if (!_mbReady) { if (Time.unscaledTime >= _nextHello) { _nextHello = Time.unscaledTime + 300f; Plugin.Instance.StartCoroutine(Hello()); } return; }
            // the server's friend list has to match mine - new, deleted or answered friends included
            string sig = string.Join(",", Friends.Select(f => f.Id.ToString()).OrderBy(x => x).ToArray());
            if (sig != _mbFriendsSig) { Plugin.Instance.StartCoroutine(SyncFriends(sig)); return; }
            // fetch the inbox and the waiting signals
            if (Time.unscaledTime >= _nextInbox) { _nextInbox = Time.unscaledTime + 90f; Plugin.Instance.StartCoroutine(Inbox()); return; }
            // PostBackup clears _backupAt as it starts, so the next frame does not start it again
            // even though it does not set _mbBusy.
            if (AutoBackup.Value && _backupAt > 0f && Time.unscaledTime >= _backupAt) Plugin.Instance.StartCoroutine(PostBackup(false));
        }

        /// <summary>
        /// The answer's second word, when six characters long, becomes the friend code with the
        /// "TP-" prefix. A 403 marks the key as lost, so the state text points to a restore.
        /// </summary>
        IEnumerator Hello()
        {
            _mbBusy = true;
            using (var r = Req("/hello", "{\"name\":" + J(Game.SelfName()) + "}"))
            {
                yield return r.SendWebRequest();
                _mbBusy = false;
                if (Ok(r))
                {
                    _mbReady = true; _mbFailed = false; _nextInbox = 0f;
                    var p = Text(r).Split(' ');
                    if (p.Length > 1 && p[1].Length == 6) MyCode = "TP-" + p[1];
                    Plugin.Log.LogInfo("Friends: mailbox " + p[0] + (MyCode != null ? ", your friend code is " + MyCode : string.Empty) + ".");
                }
                else
                {
                    _mbFailed = true;
                    Plugin.Log.LogWarning("Friends: mailbox not reachable (" + r.responseCode + " " + (r.error ?? string.Empty) + " " + Text(r) + ").");
                    if (r.responseCode == 403) _keyLost = true; // this install is new - restore instead of talking to a wall
                    if (r.responseCode == 403) Plugin.Log.LogWarning("Friends: the mailbox knows your Steam ID with another key (togetherplus-mailbox.key was deleted or copied). Offline messages wait on your PC instead.");
                }
            }
        }

        /// <summary>
        /// Posts the IDs as JSON strings. A failure marks the mailbox not ready and schedules hello
        /// in 120 s. On success it posts the waiting one-to-one lines of offline friends one after
        /// another, after _mbBusy is already cleared.
        /// </summary>
        IEnumerator SyncFriends(string sig)
        {
            _mbBusy = true;
            string ids = string.Join(",", Friends.Select(f => "\"" + f.Id + "\"").ToArray());
            using (var r = Req("/friends", "{\"ids\":[" + ids + "]}")) { yield return r.SendWebRequest(); _mbBusy = false;
                if (!Ok(r)) { _mbReady = false; _nextHello = Time.unscaledTime + 120f; yield break; } _mbFriendsSig = sig; }
            // messages written while the friend was offline - these wait for the mailbox
            foreach (var l in _history.Where(h => h.Mine && h.Waiting && string.IsNullOrEmpty(h.Group)).ToList())
            {
                var target = Get(l.Id);
                if (target != null && !target.Online) yield return Plugin.Instance.StartCoroutine(MailPost(target.Id, target.Display, l, l.Text, false));
            }
        }

        /// <summary>
        /// Runs on Plugin.Instance, so it needs the plugin to exist.
        /// </summary>
        void MailSend(ulong to, string name, Line line, string body, bool say)
        {
            Plugin.Instance.StartCoroutine(MailPost(to, name, line, body, say));
        }

        // one message to its inbox - group messages carry their channel prefix in the body
        IEnumerator MailPost(ulong to, string name, Line line, string body, bool say)
        {
            using (var r = Req("/send", "{\"to\":" + J(to.ToString()) + ",\"msgId\":" + J(line.MsgId) + ",\"name\":" + J(Game.SelfName()) + ",\"body\":" + J(body) + "}"))
            {
                yield return r.SendWebRequest();
                bool ok = Ok(r);
                if (ok && string.IsNullOrEmpty(line.Group)) { line.Waiting = false; Save(); }
                if (!say) yield break;
                if (ok)
                    Note("<color=#7fc7a4>[To " + name + "]</color> " + line.Text + "  <color=#9aa0a6>(offline - in the mailbox, " + name + " gets it on the next start)" + "</color>");
                else
                    Note("<color=#7fc7a4>[To " + name + "]</color> " + line.Text + "  <color=#9aa0a6>(offline - " + (Text(r) == "not friends" ? name + " has not used the mailbox yet, so the message" : "mailbox not reachable, the message") + " waits on your PC until you are both online)" + "</color>");
            }
        }

        /// <summary>
        /// Fire-and-forget: the answer is not checked.
        /// </summary>
        IEnumerator PostSignal(ulong to, string kind, string arg)
        {
            string json = "{\"to\":" + J(to.ToString()) + ",\"kind\":" + J(kind) + ",\"name\":" + J(Game.SelfName()) + ",\"data\":" + J(arg) + "}";
            using (var r = Req("/signal", json)) yield return r.SendWebRequest();
        }

        // add a friend by the code of their install. The server sends a signal to that player:
        // they see the request at their next connect and answer it in the friends window.
        public void AddByCode(string code)
        {
            code = (code ?? string.Empty).Trim();
            if (code.Length < 6) { Game.Say("Enter a friend code like TP-7F3K2Q.", 3.2f); return; }
            if (!MailboxOn) { Game.Say("Friend codes need the mailbox (friends window: Mailbox), it is " + MailboxState + ".", 3.2f); return; }
            Plugin.Instance.StartCoroutine(PostCode(code));
        }

        /// <summary>
        /// The server answers "sent " plus the Steam ID behind the code and has already queued the
        /// request there, so only a live send follows. The uppercased code stays as the outgoing
        /// label until acceptance brings the name.
        /// </summary>
        IEnumerator PostCode(string code)
        {
            using (var r = Req("/addcode", "{\"code\":" + J(code) + ",\"name\":" + J(Game.SelfName()) + "}"))
            {
                yield return r.SendWebRequest();
                var t = Text(r);
                ulong id;
                if (Ok(r) && t.StartsWith("sent ") && ulong.TryParse(t.Substring(5), out id))
                {
                    if (Get(id) != null) { Game.Say("This player is already your friend.", 3.2f); yield break; }
                    if (Incoming.ContainsKey(id)) { AcceptRequest(id); yield break; } // they asked first: friends now
                    Blocked.Remove(id); Outgoing[id] = code.ToUpperInvariant(); Save();
                    Send(id, "r", Game.SelfName()); // if they are online right now the request arrives live too
                    Game.Say("Friend request sent (" + code.ToUpperInvariant() + ").", 3.2f);
                }
                else Game.Say(t == "unknown code" ? "Nobody has the code " + code.ToUpperInvariant() + "."
                    : t == "that is you" ? "That is your own code."
                    : "The request could not be sent (" + (t.Length > 0 ? t : r.error) + ").", 3.2f);
            }
        }

        /// <summary>
        /// Inbox lines are tab-separated: column 0 is the server id used for the acknowledgement, 1
        /// the sender, 3 the MsgId, 4 the send time in Unix seconds, and 5 onward the body rejoined
        /// with spaces. Acknowledgements are posted only after every line has been handled.
        /// </summary>
        IEnumerator Inbox()
        {
            _mbBusy = true;
            var acks = new List<string>();
            using (var r = Req("/inbox", null))
            {
                yield return r.SendWebRequest();
                if (Ok(r))
                {
                    foreach (var l in Text(r).Split('\n'))
                    {
                        var f = l.Split('\t');
                        ulong from;
                        if (f.Length < 6 || !ulong.TryParse(f[1], out from)) continue;
                        acks.Add(f[0]);
                        long sent; long.TryParse(f[4], out sent);
                        // A missing or zero send time falls back to the current time.
                        Got(from, f[3], string.Join(" ", f.Skip(5).ToArray()), sent > 0 ? DateTimeOffset.FromUnixTimeSeconds(sent).LocalDateTime : DateTime.Now);
                    }
                }
            }
            if (acks.Count > 0)
                using (var r = Req("/ack", "{\"ids\":[" + string.Join(",", acks.ToArray()) + "]}"))
                    yield return r.SendWebRequest();
            // Signals are replayed through Handle as not live. For "n" the data column carries
            // "off" or "declined"; other kinds pass column 2, which Handle reads as the sender's
            // name for "r" and "a". Signals get no acknowledgement here.
            using (var r = Req("/signals", null))
            {
                yield return r.SendWebRequest();
                if (Ok(r)) foreach (var l in Text(r).Split('\n'))
                {
                    var f = l.Split('\t');
                    ulong from;
                    if (f.Length < 6 || !ulong.TryParse(f[1], out from)) continue;
                    string kind = f[3];
                    if (kind == "i") continue; // lobby invites are live only
                    string extra = kind == "n" ? f[5] : f[2];
                    Handle(from, Tag + "|" + kind + "|" + extra, false);
                }
            }
            _mbBusy = false;
        }

        // ---------------------------------------------------------------- runtime

        bool _hooked;

        /// <summary>
        /// Load and networking come first; until Steam networking is ready nothing else runs,
        /// mailbox included. Presence then goes to every friend, online or not, and offline friends
        /// leave the announced set at the end.
        /// </summary>
        public override void Tick()
        {
            Load();
            InitNet();
            if (!_netReady) return;
            if (!_hooked)
            {
                _hooked = true;
                // quitting the game should mean offline for the friends right away
                Application.quitting += () => { foreach (var f in Friends.Where(x => x.Online)) Send(f.Id, "b"); if (_dirtyLastOnline) Save(); };
            }
            Receive();
            MailTick();
            string lobby = CurrentLobby();
            string status = (StatusText.Value ?? string.Empty).Trim();
            if (lobby != _lastLobby || status != _lastStatus || Time.unscaledTime >= _nextPresence)
            {
                _lastLobby = lobby; _lastStatus = status; _nextPresence = Time.unscaledTime + 60f;
                foreach (var f in Friends) SendPresence(f.Id);
            }
            if (_dirtyLastOnline && Time.unscaledTime >= _nextLastOnlineSave)
            {
                _nextLastOnlineSave = Time.unscaledTime + 60f;
                Save(); // remember when you were online last (at most once a minute)
            }
            BirthdayTick();
            TogetherTick();
            foreach (var f in Friends) if (!f.Online) _announced.Remove(f.Id);
        }

        /// <summary>
        /// Sends goodbyes and dismisses open request and invite pop-ups; nothing is saved here.
        /// </summary>
        public override void OnDisabled()
        {
            foreach (var f in Friends.Where(x => x.Online)) Send(f.Id, "b");
            foreach (var f in Friends) { Notices.Dismiss("fr" + f.Id); Notices.Dismiss("inv" + f.Id); }
            foreach (var id in Incoming.Keys) Notices.Dismiss("fr" + id);
            foreach (var g in Groups) foreach (var id in g.Members.Keys) Notices.Dismiss("inv" + id);
        }

        public override void DrawHUD()
        {
            if (ScreenshotFeature.Active) return;
            MenuButton();
        }

        // the light friends button next to the TogetherPlus logo - MenuUI.OpenFriends() opens the window
        void MenuButton()
        {
            bool inGame = false;
            try { inGame = Game.Chat != null && Game.Chat.MainMovementController != null; } catch { }
            if (inGame || MenuUI.IsOpen || !SteamReady) return; // shown on the main menu with the other TogetherPlus buttons
            float size = Plugin.LogoSize != null ? Plugin.LogoSize.Value : 72f, gap = 12f;
            float w = 158f * Hud.S, h = 32f * Hud.S;
            string corner = Plugin.LogoCorner != null ? Plugin.LogoCorner.Value ?? "BottomRight" : "BottomRight";
            bool right = !corner.EndsWith("Left"), isTop = corner.StartsWith("Top");
            float above = Plugin.ShowLogo != null && Plugin.ShowLogo.Value ? size + 8f : 0f;
            float x = right ? Screen.width - gap - above - w : gap + above;
            float y = isTop ? gap + (size - h) / 2f : Screen.height - gap - size / 2f - h / 2f;
            var rect = new Rect(x, y, w, h);
            int unread = Unread;
            string text = "Friends  ·  " + OnlineCount + " online";
            if (GameSkin.Button(rect, text, unread > 0 ? GameSkin.Salmon : GameSkin.Cream,
                unread > 0 ? GameSkin.SalmonHi : GameSkin.Field, unread > 0 ? Color.white : GameSkin.Line, Hud.F(13), true))
                MenuUI.OpenFriends();
            // Badge with the unread count over the button's top-right corner.
            if (unread > 0)
            {
                var badge = new Rect(rect.xMax - 12, rect.y - 8, 22, 20);
                GameSkin.Box(badge, new Color(0.88f, 0.30f, 0.40f));
                GUI.Label(badge, unread.ToString(), GameSkin.Text(11, Color.white));
            }
            // Marks the pointer as over this UI for the rest of the frame.
            if (rect.Contains(Event.current.mousePosition)) UiBlock.Hover = true;
        }

        /// <summary>
        /// Each command looks the feature up when it runs; completion offers friend names only for
        /// the first argument.
        /// </summary>
        public static void RegisterCommands()
        {
            Commands.Add(new Command
            {
                Name = "fmsg", Usage = "/fmsg <friend> <text>", Description = "Message to a friend in another lobby (also when they are offline).",
                Complete = a => { var f = Plugin.Get<FriendsFeature>(); return a.Length <= 1 && f != null ? f.Friends.Select(x => x.Display) : null; },
                Run = a =>
                {
                    var f = Plugin.Get<FriendsFeature>();
                    if (f == null || !f.Enabled.Value) { Game.Say("Turn \"Friends\" on in the Features tab first.", 3.2f); return; }
                    if (a.Length < 2) { Game.Say("Usage: /fmsg <friend> <text>", 3.2f); return; }
                    var fr = f.Find(a[0]);
                    if (fr == null) { Game.Say("\"" + a[0] + "\" is not in your friend list.", 3.2f); return; }
                    // Everything after the friend name is joined back into the message text.
                    f.Message(fr.Id, string.Join(" ", a.Skip(1).ToArray()));
                },
            });
            Commands.Add(new Command
            {
                Name = "friendcode", Usage = "/friendcode [code]", Description = "Shows your friend code, or sends a friend request to a code.",
                Run = a =>
                {
                    var f = Plugin.Get<FriendsFeature>();
                    if (f == null || !f.Enabled.Value) return;
                    // Without an argument it shows the own code, which exists only after a
                    // successful hello.
                    if (a.Length == 0) Game.Say(f.MyCode != null ? "Your friend code: " + f.MyCode : "Your friend code is not there yet (mailbox: " + f.MailboxState + ").", 3.2f);
                    else f.AddByCode(a[0]);
                },
            });
            Commands.Add(new Command
            {
                Name = "invite", Usage = "/invite <friend>", Description = "Invite a friend to your lobby.",
                Complete = a => { var f = Plugin.Get<FriendsFeature>(); return a.Length <= 1 && f != null ? f.Friends.Where(x => x.Online).Select(x => x.Display) : null; },
                Run = a => { var f = Plugin.Get<FriendsFeature>(); if (f == null || !f.Enabled.Value || a.Length == 0) return;
                    // The friend is matched like /fmsg; InviteToLobby then checks the lobby and
                    // the friend's online state.
                    var fr = f.Find(a[0]); if (fr == null) Game.Say("\"" + a[0] + "\" is not in your friend list.", 3.2f); else f.InviteToLobby(fr); },
            });
        }
    }
}
