/*
 * Runs host-controlled chat moderation: a global-chat lock, Helper and Mod roles, timed or
 * permanent mutes, kicks and bans, and lobby rules, all shared with other mod users over a text
 * control channel. The host is the only authority. Clients apply local enforcement and send
 * "Q|..." requests, which the host re-checks by rank in HandleRequest and then carries out with
 * DoMute, DoUnmute or DoKick. After each change the host broadcasts "M", "U", "L", "N" or "X"
 * messages, which HandleControl accepts only from the host's Steam ID. Tick runs once per frame:
 * it detects joiners and sends them a snapshot, forces non-host players into local chat while the
 * lock is on, and through BanTick kicks anyone on the ban file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using PurrNet;
using PurrNet.Modules;
using PurrNet.Transports;
using TMPro;
using UnityEngine;
using Steamworks;

namespace TogetherPlus
{
    internal sealed class ModerationFeature : Feature
    {
        public override string Id { get { return "Moderation"; } }
        public override string Title { get { return "Moderation"; } }
        public override string Description { get { return "Host can lock the global chat, give roles (Helper/Mod) that may mute and kick."; } }

        /// <summary>
        /// Set directly on the host by SetLock and on clients by the "S" and "L" control messages;
        /// AllowMessage, AllowRelayed, OnEnterLine and Tick all read it.
        /// </summary>
        public bool LockActive { get; private set; }

        public ConfigEntry<bool> ForceLocalWhenLocked;
        public ConfigEntry<bool> HelperCanMute;
        public ConfigEntry<bool> HelperCanKick;
        public ConfigEntry<bool> HelperCanBan;
        public ConfigEntry<bool> ModCanMute;
        public ConfigEntry<bool> ModCanKick;
        public ConfigEntry<bool> ModCanBan;
        public ConfigEntry<bool> AnnounceLock;
        public ConfigEntry<string> RolesStore;
        public ConfigEntry<bool> ChatDeleteButton;
        public ConfigEntry<float> DefaultMuteMinutes;

        /// <summary>
        /// Steam ID to rank, where 1 is Helper and 2 is Mod; the host fills it from RolesStore, and
        /// each client rebuilds it from the host's snapshot.
        /// </summary>
        public readonly Dictionary<string, int> Roles = new Dictionary<string, int>();
        /// <summary>
        /// Steam ID to the Time.unscaledTime at which the mute ends; a permanent mute is stored as
        /// float.PositiveInfinity so it never runs down.
        /// </summary>
        private readonly Dictionary<string, float> _mutes = new Dictionary<string, float>();
        /// <summary>
        /// Last display name seen per Steam ID, so players who have left still show a name in lists
        /// and notices.
        /// </summary>
        private readonly Dictionary<string, string> _names = new Dictionary<string, string>();
        private bool _rolesLoaded;
        private bool _wasHost;
        /// <summary>
        /// A value of -1 means no snapshot is pending; otherwise it holds the time at which Tick
        /// sends one.
        /// </summary>
        private float _syncAt = -1f;
        /// <summary>
        /// Steam IDs from the previous once-per-second player scan; Tick compares against it to
        /// notice joiners.
        /// </summary>
        private HashSet<string> _seen = new HashSet<string>();
        private float _nextScan;
        private float _nextForce;
        /// <summary>
        /// Shared throttle for the "you are muted" and "chat is locked" hints, so the two cannot
        /// alternate rapidly.
        /// </summary>
        private float _lastNotice;
        private float _lastAnnounce;
        /// <summary>
        /// Static, so the enter hook is added only once per process even if OnEnabled runs again.
        /// </summary>
        private static bool _hooked;

        protected override void BindSettings(ConfigFile cfg)
        {
            ForceLocalWhenLocked = Bind(cfg, "ForceLocalChat", true, "While the global chat is locked, switch everybody (except the host) to the local chat.");
            // Clamped between 1 and 600 minutes.
            DefaultMuteMinutes = BindRange(cfg, "DefaultMuteMinutes", 10f, 1f, 600f, "Mute length when none is given.");
            HelperCanMute = Bind(cfg, "HelperCanMute", true, "Role Helper may mute players.");
            HelperCanKick = Bind(cfg, "HelperCanKick", false, "Role Helper may kick players.");
            ModCanMute = Bind(cfg, "ModCanMute", true, "Role Mod may mute players.");
            ModCanKick = Bind(cfg, "ModCanKick", true, "Role Mod may kick players.");
            HelperCanBan = Bind(cfg, "HelperCanBan", false, "Role Helper may use /kick <player> ban (also needs HelperCanKick).");
            ModCanBan = Bind(cfg, "ModCanBan", false, "Role Mod may use /kick <player> ban (also needs ModCanKick).");
            ChatDeleteButton = Bind(cfg, "ChatDeleteButton", true, "A red X in front of every chat line. Staff and the author delete a line for everybody with the mod; other players hide it only for themselves.");
            AnnounceLock = Bind(cfg, "AnnounceLock", true, "As host: post a short note in the global chat when it gets locked, and now and then when a message is blocked, so players without the mod understand why.");
            // Stored as "steamId=helper" or "steamId=mod" entries joined by ';', written by
            // SaveRoles and read by LoadRoles.
            RolesStore = Bind(cfg, "Roles", "", "Roles you gave as host: steamId=helper|mod;... (edit with /role).");
            // Adds the rule settings to the same config section.
            BindExtra(cfg);
        }

        public override void OnEnabled()
        {
            if (_hooked) return;
            _hooked = true;
            Commands.EnterHooks.Add(OnEnterLine);
        }

        public bool IsHostSelf { get { return GtNet.IsHost; } }

        /// <summary>
        /// Ranks are plain ints: 0 player, 1 Helper, 2 Mod, 3 host. The host's ID yields 3 whatever
        /// Roles holds, and a null or empty ID yields 0.
        /// </summary>
        public int RankOf(string steamId)
        {
            if (string.IsNullOrEmpty(steamId)) return 0;
            if (steamId == GtNet.HostSteamId) return 3;
            int r;
            return Roles.TryGetValue(steamId, out r) ? r : 0;
        }

        /// <summary>
        /// The host takes rank 3 from IsHostSelf without any ID lookup; everyone else is looked up
        /// by their own Steam ID.
        /// </summary>
        public int MyRank { get { return IsHostSelf ? 3 : RankOf(GtNet.SelfSteamId()); } }

        /// <summary>
        /// Rank 3 and above may always mute; Mod and Helper follow their config switches; rank 0
        /// never may.
        /// </summary>
        public bool CanMute(int rank)
        {
            if (rank >= 3) return true;
            if (rank == 2) return ModCanMute.Value;
            if (rank == 1) return HelperCanMute.Value;
            return false;
        }

        /// <summary>
        /// A ban needs both the kick and the ban switch, so with ModCanKick off and ModCanBan on a
        /// Mod still cannot ban.
        /// </summary>
        public bool CanBan(int rank)
        {
            if (rank >= 3) return true;
            if (rank == 2) return ModCanKick.Value && ModCanBan.Value;
            if (rank == 1) return HelperCanKick.Value && HelperCanBan.Value;
            return false;
        }

        public bool CanKick(int rank)
        {
            if (rank >= 3) return true;
            if (rank == 2) return ModCanKick.Value;
            if (rank == 1) return HelperCanKick.Value;
            return false;
        }

        /// <summary>
        /// RoleName shows "-" for rank 0 in lists and the log, while RoleLabel shows "Player"
        /// instead.
        /// </summary>
        public static string RoleName(int r) { return r >= 3 ? "Host" : (r == 2 ? "Mod" : (r == 1 ? "Helper" : "-")); }
        public static string RoleLabel(int r) { return r >= 3 ? "Host" : (r == 2 ? "Mod" : (r == 1 ? "Helper" : "Player")); }

        // ---------------------------------------------------------------- state
        public bool IsMuted(string steamId)
        {
            float until;
            if (string.IsNullOrEmpty(steamId) || !_mutes.TryGetValue(steamId, out until)) return false;
            // Expired entries are removed on lookup, so nothing else has to clean up temporary
            // mutes.
            if (Time.unscaledTime > until) { _mutes.Remove(steamId); return false; }  // temporary mutes run down
            return true;
        }

        /// <summary>
        /// Returns a copied list, so callers can iterate it while IsMuted removes entries.
        /// </summary>
        public IEnumerable<KeyValuePair<string, float>> Mutes { get { return _mutes.ToList(); } }

        /// <summary>
        /// Prefers a live name from the player list and caches it; otherwise it falls back to the
        /// cached name, then the raw ID, then "?" for a null ID.
        /// </summary>
        public string NameOf(string steamId)
        {
            foreach (PlayerInfo p in Game.Players())
                if (p.SteamId == steamId && !string.IsNullOrEmpty(p.Name)) { _names[steamId] = p.Name; return p.Name; }
            string n;
            return _names.TryGetValue(steamId ?? "", out n) ? n : (steamId ?? "?");
        }

        // ---------------------------------------- enforcement on the sender
        public bool AllowMessage(string sender, bool isLocal)
        {
            // The mute check comes before the lock check, so a muted player is blocked in local
            // chat as well.
            if (IsMuted(sender))
            {
                // The hint appears only on the muted player's own machine, at most every 20
                // seconds.
                if (sender == GtNet.SelfSteamId() && Time.unscaledTime - _lastNotice > 20f)
                { _lastNotice = Time.unscaledTime; Game.Say("You are muted - your messages are not delivered.", 3.2f); }
                return false;
            }
            // Local-chat messages and the host's own messages pass the lock.
            if (LockActive && !isLocal && sender != GtNet.HostSteamId)
            {
                if (sender == GtNet.SelfSteamId() && Time.unscaledTime - _lastNotice > 8f)
                { _lastNotice = Time.unscaledTime; Game.Say("Global chat is locked by the host - use the local chat.", 3.2f); }
                return false;
            }
            return true;
        }

        // ---------------------------------------- enforcement on the relay (host)
        public bool AllowRelayed(string sender, bool isLocal)
        {
            // The host is exempt here even if its ID is in _mutes.
            if (sender == GtNet.HostSteamId) return true;
            if (IsMuted(sender)) return false;
            if (LockActive && !isLocal)
            {
                // A visible chat line reaches players without the mod too, so it is throttled to
                // once every 45 seconds.
                if (AnnounceLock.Value && Time.unscaledTime - _lastAnnounce > 45f)
                {
                    _lastAnnounce = Time.unscaledTime;
                    GtNet.SendVisible("[Host] The global chat is locked. Please use the local chat.");
                }
                return false;
            }
            return true;
        }

        // ---------------------------------------------------------- control channel
        public void HandleControl(string sender, string payload)
        {
            // The payload is '|'-separated, with the message kind in the first field and its
            // arguments in the rest.
            string[] p = payload.Split('|');
            if (p.Length == 0) return;
            // Every kind except "Q" is obeyed only when it comes from the current host's Steam ID.
            bool fromHost = !string.IsNullOrEmpty(sender) && sender == GtNet.HostSteamId;
            switch (p[0])
            {
                // "Q" is a staff request, which only the host processes.
                case "Q":
                    if (IsHostSelf) HandleRequest(sender, p);
                    break;
                case "S":
                    if (!fromHost) break;
                    // "S" opens a snapshot: clients clear their roles and mutes so the "R" and "M"
                    // chunks that follow rebuild them from scratch, while the host keeps its own
                    // state.
                    SetLockLocal(p.Length > 1 && p[1] == "1");
                    if (!IsHostSelf) { Roles.Clear(); _mutes.Clear(); }
                    break;
                case "R":
                    if (!fromHost || IsHostSelf || p.Length < 2) break;
                    // Each entry is "steamId:rank"; entries that are malformed or have a
                    // non-numeric rank are skipped.
                    foreach (string e in p[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] kv = e.Split(':');
                        int r;
                        if (kv.Length == 2 && int.TryParse(kv[1], out r)) Roles[kv[0]] = r;
                    }
                    break;
                case "M":
                    if (!fromHost || p.Length < 2) break;
                    // The number after ':' is seconds remaining, or -1 for permanent; for example
                    // "id:300" sets the end to local time + 300, and the notice reads "5 min".
                    foreach (string e in p[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] kv = e.Split(':');
                        float minutes;
                        if (kv.Length != 2 || !float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out minutes)) continue;
                        // The host already holds the mute, so only clients store it, but the muted
                        // player still gets the notice even on the host.
                        if (!IsHostSelf) _mutes[kv[0]] = minutes < 0 ? float.PositiveInfinity : Time.unscaledTime + minutes;
                        if (kv[0] == GtNet.SelfSteamId()) Game.Say("You were muted" + (minutes < 0 ? "." : " for " + Mathf.CeilToInt(minutes / 60f) + " min."), 3.2f);
                    }
                    break;
                case "U":
                    if (!fromHost || p.Length < 2) break;
                    if (!IsHostSelf) _mutes.Remove(p[1]);
                    break;
                case "X":
                    if (!fromHost) break;
                    HandleRules(p);
                    break;
                case "L":
                    if (!fromHost) break;
                    SetLockLocal(p.Length > 1 && p[1] == "1");
                    break;
                case "N":
                    if (!fromHost || p.Length < 2) break;
                    // The notice text may itself contain '|', so every field after the kind is
                    // joined back together.
                    Toast.Push(string.Join("|", p.Skip(1).ToArray()), 3.2f);
                    break;
            }
        }

        private void SetLockLocal(bool on)
        {
            // Notices appear only when the state actually changes; the host never sees the
            // "locked" notice because SetLock already told it.
            if (on && !LockActive && !IsHostSelf) Game.Say("The host locked the global chat. Everybody has to use the local chat.", 3.2f);
            if (!on && LockActive) Game.Say("Global chat is open again.", 3.2f);
            LockActive = on;
        }

        // host: a staff member's request
        private void HandleRequest(string actorId, string[] p)
        {
            // The request layout is Q|action|target|argument, so p[1] is the action and p[2] the
            // target.
            if (p.Length < 3 || string.IsNullOrEmpty(actorId)) return;
            int actorRank = RankOf(actorId);
            string target = p[2];
            // The target must rank strictly below the actor; a Mod (2) can act on Helpers and
            // players but not on another Mod, and a rank-0 actor never gets past this check.
            if (target == GtNet.HostSteamId || RankOf(target) >= actorRank) return;  // never the host, never higher or equal
            string by = NameOf(actorId);
            switch (p[1])
            {
                case "M":
                    if (!CanMute(actorRank)) return;
                    float minutes;
                    // A missing or unparseable length falls back to DefaultMuteMinutes; the
                    // request carries minutes, not seconds.
                    if (p.Length < 4 || !float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out minutes)) minutes = DefaultMuteMinutes.Value;
                    DoMute(target, minutes, by);
                    break;
                case "U":
                    if (!CanMute(actorRank)) return;
                    DoUnmute(target, by);
                    break;
                case "K":
                    if (!CanKick(actorRank)) return;
                    DoKick(target, false, by, p.Length > 3 ? p[3] : "");
                    break;
                case "B":
                    if (!CanBan(actorRank)) return;
                    DoKick(target, true, by, p.Length > 3 ? p[3] : "");
                    break;
            }
        }

        /// <summary>
        /// Invariant culture with up to two decimals, so 2.5 becomes "2.5" and 10 becomes "10" on
        /// every locale; receivers parse with the invariant culture as well.
        /// </summary>
        private string Fmt(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        private void DoMute(string target, float minutes, string by)
        {
            // Zero or negative minutes means permanent (-1); otherwise the value is converted to
            // seconds, so 10 minutes becomes 600.
            float seconds = minutes <= 0f ? -1f : minutes * 60f;
            _mutes[target] = seconds < 0 ? float.PositiveInfinity : Time.unscaledTime + seconds;
            // The wire carries seconds, which matches how the "M" handler adds the value to its
            // own clock.
            GtNet.Send("M|" + target + ":" + Fmt(seconds));
            GtNet.Send("N|" + NameOf(target) + " was muted by " + by + (seconds < 0 ? "." : " (" + Fmt(minutes) + " min)."));
            ModLog.Add(by, "mute", target, NameOf(target), seconds < 0 ? "permanent" : Fmt(minutes) + " min");
            if (target == GtNet.SelfSteamId()) Game.Say("You were muted.", 3.2f);
        }
        private void DoUnmute(string target, string by)
        {
            _mutes.Remove(target);
            GtNet.Send("U|" + target);
            GtNet.Send("N|" + NameOf(target) + " was unmuted by " + by + ".");
            ModLog.Add(by, "unmute", target, NameOf(target), "");
        }
        private void DoKick(string target, bool ban, string by, string reason = "")
        {
            // PlayerSteamIDs and PlayerIDs are used as parallel lists, so the Steam ID's index
            // selects the network player ID.
            PlayerPanelController panel = Game.Panel;
            if (panel == null) return;
            int i = panel.PlayerSteamIDs.IndexOf(target);
            if (i < 0 || i >= panel.PlayerIDs.Count) { Game.Say("Player not found.", 3.2f); return; }
            string name = NameOf(target);
            try
            {
                NetworkManager nm = NetworkManager.main;
                Connection conn;
                if (nm == null || !nm.playerModule.TryGetConnection(panel.PlayerIDs[i], out conn))
                { Game.Say("Could not find the connection of " + name + ".", 3.2f); return; }
                if (ban)
                {
                    BanData bans = MonoSingleton<DataManager>.I.BanData;
                    // The game's ban list keeps IDs and nicknames in parallel lists, so both are
                    // appended together, and only for an ID that is not already present.
                    if (!bans.BanServerPlayers.Contains(target)) { bans.BanServerPlayers.Add(target); bans.BanServerPlayerNicks.Add(name); }
                    // A failure to save the game's ban data is ignored; the mod's own ban file is
                    // still written by AddBan.
                    try { MonoSingleton<DataManager>.I.SaveBanData(); } catch { }
                    AddBan(target, name, reason, by);
                }
                // '|' is replaced so the reason cannot split the "N" message into extra fields.
                string rs = string.IsNullOrWhiteSpace(reason) ? "" : " Reason: " + reason.Trim().Replace("|", "/");
                // The notice and log entry are sent before the connection is closed.
                GtNet.Send("N|" + name + " was " + (ban ? "banned" : "kicked") + " by " + by + "." + rs);
                ModLog.Add(by, ban ? "ban" : "kick", target, name, (reason ?? "").Trim());
                nm.CloseConnection(conn);
            }
            catch (Exception ex)
            {
                Game.Say("Kick failed: " + ex.Message, 3.2f);
                Plugin.Log.LogWarning("Kick failed: " + ex);
            }
        }

        // ------------------------------------------------- menu/command entry points
        public bool Mute(PlayerInfo p, float minutes)
        {
            // Mute requests against yourself or against players without a Steam ID are refused.
            if (string.IsNullOrEmpty(p.SteamId) || p.IsSelf) return false;
            if (IsHostSelf) { DoMute(p.SteamId, minutes, Game.SelfName()); return true; }
            // This mirrors the host's check only to give quick feedback; the host checks again in
            // HandleRequest.
            if (!CanMute(MyRank) || RankOf(p.SteamId) >= MyRank) { Game.Say("You are not allowed to mute " + p.Name + ".", 3.2f); return false; }
            GtNet.Send("Q|M|" + p.SteamId + "|" + Fmt(minutes));
            Game.Say("Mute request sent to the host.", 3.2f);
            return true;
        }

        public bool Unmute(PlayerInfo p)
        {
            if (string.IsNullOrEmpty(p.SteamId)) return false;
            // Unmute checks only the permission here, not the target's rank; the host applies the
            // rank rule when the request arrives.
            if (IsHostSelf) { DoUnmute(p.SteamId, Game.SelfName()); return true; }
            if (!CanMute(MyRank)) { Game.Say("You are not allowed to unmute.", 3.2f); return false; }
            GtNet.Send("Q|U|" + p.SteamId);
            Game.Say("Unmute request sent to the host.", 3.2f);
            return true;
        }

        public bool Kick(PlayerInfo p, bool ban, string reason = "")
        {
            if (string.IsNullOrEmpty(p.SteamId) || p.IsSelf) return false;
            // '|' is replaced and the reason cut to 100 characters because it travels as a
            // '|'-separated field.
            reason = (reason ?? "").Replace("|", "/");
            if (reason.Length > 100) reason = reason.Substring(0, 100);
            if (IsHostSelf) { DoKick(p.SteamId, ban, Game.SelfName(), reason); return true; }
            bool allowed = ban ? CanBan(MyRank) : CanKick(MyRank);
            if (!allowed || RankOf(p.SteamId) >= MyRank) { Game.Say("You are not allowed to " + (ban ? "ban " : "kick ") + p.Name + ".", 3.2f); return false; }
            // The request is sent as "Q|B|id|reason" for a ban or "Q|K|id|reason" for a kick.
            GtNet.Send("Q|" + (ban ? "B" : "K") + "|" + p.SteamId + "|" + reason);
            Game.Say((ban ? "Ban" : "Kick") + " request sent to the host.", 3.2f);
            return true;
        }

        public void SetLock(bool on)
        {
            if (!IsHostSelf) { Game.Say("Only the host can lock the global chat.", 3.2f); return; }
            LockActive = on;
            ModLog.Add(Game.SelfName(), on ? "lock" : "unlock", "", "global chat", "");
            GtNet.Send("L|" + (on ? "1" : "0"));
            // The queued visible line reaches players without the mod, who do not handle the "L"
            // control message.
            if (AnnounceLock.Value) GtNet.SendVisibleQueued(on ? "[Host] The global chat is now locked. Please use the local chat." : "[Host] The global chat is now unlocked. You can use the global chat again.");
            Game.Say("Global chat " + (on ? "locked - everybody (with the mod) has to use the local chat." : "unlocked."), 3.2f);
        }

        public void SetRole(PlayerInfo p, int rank)
        {
            if (!IsHostSelf) { Game.Say("Only the host can give roles.", 3.2f); return; }
            if (string.IsNullOrEmpty(p.SteamId) || p.IsSelf) return;
            // A rank of zero or below removes the role entirely instead of storing 0.
            if (rank <= 0) Roles.Remove(p.SteamId); else Roles[p.SteamId] = rank;
            SaveRoles();
            _names[p.SteamId] = p.Name;
            ModLog.Add(Game.SelfName(), "role", p.SteamId, p.Name, RoleName(rank));
            // A full snapshot is sent, so on clients the "S" step also clears roles that were
            // removed.
            SendSnapshot();
            Game.Say(p.Name + ": " + (rank <= 0 ? "role removed" : "role " + RoleName(rank)), 3.2f);
        }

        private void SaveRoles()
        {
            // Any rank of 2 or more is saved as "mod" and everything else as "helper", so a rank-3
            // entry would reload as Mod.
            RolesStore.Value = string.Join(";", Roles.Select(kv => kv.Key + "=" + (kv.Value >= 2 ? "mod" : "helper")).ToArray());
        }

        private void LoadRoles()
        {
            Roles.Clear();
            foreach (string e in (RolesStore.Value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = e.Split('=');
                // Only "mod" (in any case) becomes 2; every other value becomes Helper (1).
                if (kv.Length == 2) Roles[kv[0].Trim()] = kv[1].Trim().ToLowerInvariant() == "mod" ? 2 : 1;
            }
        }

        // host -> new joiners and anyone who asked: lock, roles, mutes
        public void SendSnapshot()
        {
            if (!IsHostSelf) return;
            // "S" has to go first because it clears the roles and mutes on clients before the "R"
            // and "M" chunks arrive.
            GtNet.Send("S|" + (LockActive ? "1" : "0"));
            SendChunks("R", Roles.Select(kv => kv.Key + ":" + kv.Value));
            float now = Time.unscaledTime;
            // Only mutes still running are sent, as remaining seconds; a mute ending at 700 with
            // the clock at 400 goes out as "id:300", and a permanent one as "-1".
            SendChunks("M", _mutes.Where(kv => kv.Value > now).Select(kv => kv.Key + ":" + (float.IsInfinity(kv.Value) ? "-1" : Fmt(kv.Value - now))));
            SendRules();
            // The season state rides along with the snapshot only when that feature is enabled and
            // set to broadcast.
            SeasonFeature season = Plugin.Get<SeasonFeature>();
            if (season != null && season.Enabled.Value && season.BroadcastToLobby.Value)
            {
                GtNet.Send("W|" + season.CurrentName);
                GtNet.Send("T|" + season.TimeName);
                GtNet.Send("V|" + season.WeatherName);
            }
        }

        /// <summary>
        /// Items are sent in batches of five per message, so 12 roles produce three messages
        /// carrying 5, 5 and 2 entries.
        /// </summary>
        private static void SendChunks(string kind, IEnumerable<string> items)
        {
            List<string> buf = new List<string>();
            foreach (string it in items)
            {
                buf.Add(it);
                if (buf.Count >= 5) { GtNet.Send(kind + "|" + string.Join(",", buf.ToArray())); buf.Clear(); }
            }
            if (buf.Count > 0) GtNet.Send(kind + "|" + string.Join(",", buf.ToArray()));
        }

        // ---------------------------------------------------------------- tick
        public override void Tick()
        {
            bool host = IsHostSelf;
            // BanTick runs on every tick, and it returns at once on clients.
            BanTick();
            // Roles load once per hosting session; the flag resets while not hosting, so becoming
            // host again reloads them.
            if (host && !_rolesLoaded) { _rolesLoaded = true; LoadRoles(); }
            if (!host) _rolesLoaded = false;

            if (Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + 1f;
                List<PlayerInfo> players = Game.Players();
                HashSet<string> now = new HashSet<string>(players.Where(x => !string.IsNullOrEmpty(x.SteamId)).Select(x => x.SteamId));
                // A joiner is an ID not present in the previous scan; the very first scan, with an
                // empty _seen, never counts as a join.
                if (host && _seen.Count > 0 && now.Any(id => !_seen.Contains(id)))
                {
                    // A snapshot is scheduled only if there is something to send.
                    bool hasState = LockActive || Roles.Count > 0 || _mutes.Count > 0 || RulesLines.Count > 0;
                    SeasonFeature season = Plugin.Get<SeasonFeature>();
                    if (season != null && season.Enabled.Value && season.BroadcastToLobby.Value && season.CurrentName != "off") hasState = true;
                    // Several joiners within five seconds push the time back, so they share a
                    // single snapshot.
                    if (hasState) _syncAt = Time.unscaledTime + 5f;
                }
                _seen = now;
            }
            if (_syncAt > 0f && Time.unscaledTime >= _syncAt) { _syncAt = -1f; SendSnapshot(); }

            // While locked, clients are pushed back to local chat at most every half second if
            // they switch to global.
            if (LockActive && ForceLocalWhenLocked.Value && !host && Time.unscaledTime >= _nextForce)
            {
                _nextForce = Time.unscaledTime + 0.5f;
                TextChannelManager chat = Game.Chat;
                UIManager ui = Game.UI;
                if (chat != null && ui != null && !chat.Islocal && M_ButtonLocal != null)
                {
                    // This calls the UI's local-chat button method through reflection; failures
                    // are ignored, and the next half-second check retries.
                    try { M_ButtonLocal.Invoke(ui, null); } catch { }
                }
            }
        }

        /// <summary>
        /// Acts only on clients while the lock is active, and returns true only when the line was
        /// typed into the global channel.
        /// </summary>
        private bool OnEnterLine(string text)
        {
            if (!Enabled.Value || !LockActive || IsHostSelf || string.IsNullOrWhiteSpace(text)) return false;
            // Slash commands still pass through so they keep working under the lock.
            if (text.StartsWith("/")) return false;
            TextChannelManager chat = Game.Chat;
            if (chat != null && !chat.Islocal)
            {
                Game.Say("Global chat is locked - use the local chat.", 3.2f);
                return true;
            }
            return false;
        }

        // ---------------------------------------------------------------- commands
        private static PlayerInfo? Find(string q) { return Game.FindPlayer(q, false); }

        private static IEnumerable<string> PlayerNames(string[] a)
        {
            // The argument array is ignored; the list offers every named player except yourself.
            return Game.Players().Where(p => !p.IsSelf && !string.IsNullOrEmpty(p.Name)).Select(p => p.Name);
        }

        public static void RegisterCommands()
        {
            Commands.Add(new Command
            {
                Name = "lockglobal", Aliases = new[] { "lockchat" }, Usage = "/lockglobal [on|off]",
                Description = "Host only: only the host may write in the global chat, everybody else must use the local chat.",
                Run = a =>
                {
                    ModerationFeature mod = Plugin.Get<ModerationFeature>();
                    if (mod == null || !mod.Enabled.Value) { Game.Say("Moderation is off.", 3.2f); return; }
                    // With no argument the lock toggles; any argument other than "on", "1" or
                    // "true" turns it off.
                    bool on = a.Length == 0 ? !mod.LockActive : (a[0] == "on" || a[0] == "1" || a[0] == "true");
                    mod.SetLock(on);
                },
                Complete = a => a.Length == 1 ? new[] { "on", "off" } : null,
            });

            Commands.Add(new Command
            {
                Name = "role", Usage = "/role add <player> helper|mod  |  /role remove <player>  |  /role list",
                Description = "Host only: give players a role that may mute (Helper) or mute + kick (Mod).",
                Run = a =>
                {
                    ModerationFeature mod = Plugin.Get<ModerationFeature>();
                    if (mod == null || !mod.Enabled.Value) { Game.Say("Moderation is off.", 3.2f); return; }
                    // With no argument the command lists roles.
                    string sub = a.Length > 0 ? a[0].ToLowerInvariant() : "list";
                    if (sub == "list")
                    {
                        if (mod.Roles.Count == 0) { Game.Say("No roles.", 3.2f); return; }
                        foreach (KeyValuePair<string, int> kv in mod.Roles) Game.Say(mod.NameOf(kv.Key) + ": " + RoleName(kv.Value), 3.2f);
                        return;
                    }
                    if (a.Length < 2) { Game.Say("Usage: /role add <player> helper|mod | /role remove <player>", 3.2f); return; }
                    PlayerInfo? p = Find(a[1]);
                    if (p == null) { Game.Say("Player not found.", 3.2f); return; }
                    // A third argument starting with "m" gives Mod; anything else, or none at all,
                    // gives Helper.
                    if (sub == "add") mod.SetRole(p.Value, a.Length > 2 && a[2].ToLowerInvariant().StartsWith("m") ? 2 : 1);
                    else if (sub == "remove") mod.SetRole(p.Value, 0);
                },
                Complete = a => a.Length == 1 ? new[] { "add", "remove", "list" } : (a.Length == 2 ? PlayerNames(a) : (a.Length == 3 ? new[] { "helper", "mod" } : null)),
            });

            Commands.Add(new Command
            {
                Name = "mute", Usage = "/mute <player> [minutes]   (0 = permanent)",
                Description = "Mute a player's chat for everybody who runs the mod (host, Helper and Mod roles).",
                Run = a =>
                {
                    ModerationFeature mod = Plugin.Get<ModerationFeature>();
                    if (mod == null || !mod.Enabled.Value) { Game.Say("Moderation is off.", 3.2f); return; }
                    if (a.Length == 0) { Game.Say("Usage: /mute <player> [minutes]", 3.2f); return; }
                    PlayerInfo? p = Find(a[0]);
                    if (p == null) { Game.Say("Player not found.", 3.2f); return; }
                    float minutes = mod.DefaultMuteMinutes.Value;
                    // A failed parse leaves minutes at zero, which would mean permanent, so the
                    // default is restored; an explicit 0 still parses and stays permanent.
                    if (a.Length > 1 && !float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out minutes)) minutes = mod.DefaultMuteMinutes.Value;
                    mod.Mute(p.Value, minutes);
                },
                Complete = a => a.Length == 1 ? PlayerNames(a) : null,
            });

            Commands.Add(new Command
            {
                Name = "unmute", Usage = "/unmute <player>", Description = "Remove a mute.",
                Run = a =>
                {
                    ModerationFeature mod = Plugin.Get<ModerationFeature>();
                    if (mod == null || !mod.Enabled.Value) { Game.Say("Moderation is off.", 3.2f); return; }
                    if (a.Length == 0) { Game.Say("Usage: /unmute <player>", 3.2f); return; }
                    PlayerInfo? p = Find(a[0]);
                    if (p == null) { Game.Say("Player not found.", 3.2f); return; }
                    mod.Unmute(p.Value);
                },
                Complete = a => a.Length == 1 ? PlayerNames(a) : null,
            });

            Commands.Add(new Command
            {
                Name = "mutes", Usage = "/mutes", Description = "List muted players.",
                Run = a =>
                {
                    ModerationFeature mod = Plugin.Get<ModerationFeature>();
                    if (mod == null) return;
                    List<KeyValuePair<string, float>> list = mod.Mutes.Where(kv => kv.Value > Time.unscaledTime).ToList();
                    if (list.Count == 0) { Game.Say("Nobody is muted.", 3.2f); return; }
                    foreach (KeyValuePair<string, float> kv in list)
                        Game.Say(mod.NameOf(kv.Key) + (float.IsInfinity(kv.Value) ? " (permanent)" : " (" + Mathf.CeilToInt((kv.Value - Time.unscaledTime) / 60f) + " min left)"), 3.2f);
                },
            });

            Commands.Add(new Command
            {
                Name = "kick", Usage = "/kick <player> [ban] [reason]",
                Description = "Kick a player from the lobby (host, or Mod role through the host). 'ban' also adds them to the game's ban list (host, or roles with the ban permission).",
                Run = a =>
                {
                    ModerationFeature mod = Plugin.Get<ModerationFeature>();
                    if (mod == null || !mod.Enabled.Value) { Game.Say("Moderation is off.", 3.2f); return; }
                    if (a.Length == 0) { Game.Say("Usage: /kick <player> [ban]", 3.2f); return; }
                    PlayerInfo? p = Find(a[0]);
                    if (p == null) { Game.Say("Player not found.", 3.2f); return; }
                    // "ban" as the second word makes this a ban, and the reason then starts after
                    // it.
                    bool ban = a.Length > 1 && a[1].ToLowerInvariant() == "ban";
                    mod.Kick(p.Value, ban, string.Join(" ", a.Skip(ban ? 2 : 1).ToArray()));
                },
                Complete = a => a.Length == 1 ? PlayerNames(a) : (a.Length == 2 ? new[] { "ban" } : null),
            });

            RegisterExtraCommands();
        }

        // =========================================================== lobby rules
        public ConfigEntry<string> RulesStore;
        public ConfigEntry<bool> ShowRulesOnJoin;
        public ConfigEntry<bool> AnswerRulesInChat;
        private float _lastRulesAnswer;
        private readonly List<string> _rules = new List<string>();
        /// <summary>
        /// A value of -1 means no rules count has been received yet.
        /// </summary>
        private int _rulesExpected = -1;

        private void BindExtra(ConfigFile cfg)
        {
            RulesStore = Bind(cfg, "Rules", "", "Lobby rules you set as host, lines separated by || (edit them in the menu, tab Rules).");
            ShowRulesOnJoin = Bind(cfg, "ShowRulesOnJoin", true, "Show the host's rules once when you join (and when the host changes them).");
            AnswerRulesInChat = Bind(cfg, "AnswerRulesInChat", true, "As host: answer \"!rules\" or \"/rules\" typed in the chat, also for players without the mod.");
        }

        /// <summary>
        /// Converts the stored "||" separators into line breaks for display.
        /// </summary>
        public string RulesText { get { return (RulesStore.Value ?? "").Replace("||", "\n"); } }

        /// <summary>Current rules (from the store as host, from the host message otherwise).</summary>
        public List<string> RulesLines
        {
            get
            {
                // The host reads its store: at most 15 trimmed, non-empty lines.
                if (IsHostSelf)
                    return (RulesStore.Value ?? "").Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim()).Where(x => x.Length > 0).Take(15).ToList();
                return _rules;
            }
        }

        public void SaveRules(string text)
        {
            if (!IsHostSelf) { Game.Say("Only the host can change the rules.", 3.2f); return; }
            // '|' becomes '/' so no line can contain the "||" separator or break the control
            // message; at most 15 lines are kept, each cut to 150 characters.
            IEnumerable<string> lines = (text ?? "").Replace("\r", "").Split('\n')
                .Select(x => x.Trim().Replace("|", "/")).Where(x => x.Length > 0).Take(15)
                .Select(x => x.Length > 150 ? x.Substring(0, 150) : x);
            RulesStore.Value = string.Join("||", lines.ToArray());
            SendRules();
            Game.Say("Rules saved" + (RulesLines.Count > 0 ? " and sent to everybody who runs the mod." : " (empty)."), 3.2f);
        }

        public void ShowRules()
        {
            List<string> lines = RulesLines;
            if (lines.Count == 0) { Game.Say("There are no rules set" + (IsHostSelf ? " (menu, tab Rules)." : " by the host."), 3.2f); return; }
            Game.Notify("<color=#f6c177>Lobby rules</color>");
            for (int i = 0; i < lines.Count; i++) Game.Notify("<color=#f6c177>" + (i + 1) + ".</color> " + lines[i]);
        }

        public void SendRules()
        {
            if (!IsHostSelf) return;
            List<string> lines = RulesLines;
            // The count message "X|C|n" comes first so receivers know which index completes the
            // set, then one "X|i|text" message per line.
            GtNet.Send("X|C|" + lines.Count);
            for (int i = 0; i < lines.Count; i++) GtNet.Send("X|" + i + "|" + lines[i]);
        }

        private string _rulesShownSig = "";

        private void HandleRules(string[] p)
        {
            // A count message resets the buffer; a count of zero also clears the shown signature,
            // so the next rules set counts as the first.
            if (IsHostSelf || p.Length < 3) return;
            if (p[1] == "C")
            {
                int count;
                if (!int.TryParse(p[2], out count)) return;
                _rules.Clear();
                _rulesExpected = count;
                if (count == 0) _rulesShownSig = "";
                return;
            }
            int index;
            // Indexes outside 0 to 20 are dropped; the list is padded with empty lines, so
            // out-of-order arrivals still land in the right slot.
            if (!int.TryParse(p[1], out index) || index < 0 || index > 20) return;
            // The line text may contain '|', so all remaining fields are joined back together.
            string text = string.Join("|", p.Skip(2).ToArray());
            while (_rules.Count <= index) _rules.Add("");
            _rules[index] = text;
            // The set counts as complete when the last expected index arrives; with a count of 3,
            // the message for index 2 triggers it.
            if (_rulesExpected > 0 && _rules.Count >= _rulesExpected && index == _rulesExpected - 1)
            {
                string sig = string.Join("\n", _rules.ToArray());
                // The joined text is compared so identical resends are not shown again, and only a
                // later change says "changed".
                if (sig != _rulesShownSig)
                {
                    bool first = _rulesShownSig == "";
                    _rulesShownSig = sig;
                    if (ShowRulesOnJoin.Value)
                    {
                        if (!first) Game.Say("The host changed the rules.", 3.2f);
                        ShowRules();
                    }
                }
            }
        }

        /// <summary>Host relays the rules into the global chat (so non-modders see them too).</summary>
        public void AnswerRules()
        {
            // Answers at most once every 15 seconds, and only when rules exist.
            if (!AnswerRulesInChat.Value || Time.unscaledTime - _lastRulesAnswer < 15f) return;
            List<string> lines = RulesLines;
            if (lines.Count == 0) return;
            _lastRulesAnswer = Time.unscaledTime;
            GtNet.SendVisibleQueued("[Rules]");
            for (int i = 0; i < lines.Count; i++) GtNet.SendVisibleQueued((i + 1) + ". " + lines[i]);
        }

        /// <summary>True if the text wants the rules: "!rules", "/rules", "!regeln" or "/regeln".</summary>
        public static bool IsRulesCommand(string text)
        {
            // Trims and lowercases the text before comparing, so " !Rules " also matches.
            string t = (text ?? "").Trim().ToLowerInvariant();
            return t == "!rules" || t == "/rules" || t == "!regeln" || t == "/regeln";
        }

        // =========================================================== bans
        public sealed class BanEntry { public string Id, Name, Reason, By, Date; }
        /// <summary>
        /// The mod's own ban list, which the host loads from BanFile and persists there.
        /// </summary>
        public readonly List<BanEntry> Bans = new List<BanEntry>();
        private bool _bansLoaded;
        private float _nextBanScan;
        private bool _bansSynced;
        /// <summary>
        /// Steam ID to the time it was last kicked by BanTick, used to space out repeat kicks.
        /// </summary>
        private readonly Dictionary<string, float> _banKicked = new Dictionary<string, float>();

        private static string BanFile { get { return Plugin.DataFile("togetherplus-bans.txt"); } }

        /// <summary>
        /// Tabs and line breaks become spaces, so each entry stays one line with exactly five
        /// tab-separated fields.
        /// </summary>
        private static string Esc(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }

        private void LoadBans()
        {
            Bans.Clear();
            try
            {
                if (!File.Exists(BanFile)) return;
                foreach (string line in File.ReadAllLines(BanFile))
                {
                    string[] p = line.Split('\t');
                    // Lines with fewer than five fields or an empty ID are skipped.
                    if (p.Length >= 5 && p[0].Length > 0) Bans.Add(new BanEntry { Id = p[0], Name = p[1], Reason = p[2], By = p[3], Date = p[4] });
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not read the ban list: " + ex.Message); }
        }

        private void SaveBans()
        {
            try { File.WriteAllLines(BanFile, Bans.Select(b => Esc(b.Id) + "\t" + Esc(b.Name) + "\t" + Esc(b.Reason) + "\t" + Esc(b.By) + "\t" + Esc(b.Date)).ToArray()); }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not save the ban list: " + ex.Message); }
        }

        private void AddBan(string id, string name, string reason, string by)
        {
            // An earlier entry for the same ID is replaced rather than duplicated.
            Bans.RemoveAll(b => b.Id == id);
            Bans.Add(new BanEntry { Id = id, Name = name, Reason = string.IsNullOrWhiteSpace(reason) ? "-" : reason.Trim(), By = by, Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm") });
            SaveBans();
        }

        public bool Unban(string query)
        {
            if (!IsHostSelf) { Game.Say("Only the host can unban.", 3.2f); return false; }
            string q = (query ?? "").Trim().ToLowerInvariant();
            // The query is lowercased, then matched against the exact ID or exact name first, and
            // only then against part of a name.
            BanEntry b = Bans.FirstOrDefault(x => x.Id == q || (x.Name ?? "").ToLowerInvariant() == q)
                      ?? Bans.FirstOrDefault(x => (x.Name ?? "").ToLowerInvariant().Contains(q));
            if (b == null) { Game.Say("Nobody with that name or ID is on the ban list.", 3.2f); return false; }
            Bans.Remove(b);
            SaveBans();
            ModLog.Add(Game.SelfName(), "unban", b.Id, b.Name, "");
            try
            {
                BanData data = MonoSingleton<DataManager>.I.BanData;
                // The game's ID and nickname lists are removed at the same index to keep them
                // aligned.
                int i = data.BanServerPlayers.IndexOf(b.Id);
                if (i >= 0)
                {
                    data.BanServerPlayers.RemoveAt(i);
                    if (i < data.BanServerPlayerNicks.Count) data.BanServerPlayerNicks.RemoveAt(i);
                    MonoSingleton<DataManager>.I.SaveBanData();
                }
            }
            catch { }
            Game.Say(b.Name + " was removed from the ban list.", 3.2f);
            return true;
        }

        private void SyncGameBans()
        {
            // The flag is set before the attempt, and any failure resets it so the next ban scan
            // retries.
            _bansSynced = true;
            try
            {
                BanData data = MonoSingleton<DataManager>.I.BanData;
                if (data == null || data.BanServerPlayers == null) { _bansSynced = false; return; }
                bool changed = false;
                foreach (BanEntry b in Bans)
                {
                    if (string.IsNullOrEmpty(b.Id) || data.BanServerPlayers.Contains(b.Id)) continue;
                    data.BanServerPlayers.Add(b.Id);
                    if (data.BanServerPlayerNicks != null)
                    {
                        while (data.BanServerPlayerNicks.Count < data.BanServerPlayers.Count - 1) data.BanServerPlayerNicks.Add("");
                        data.BanServerPlayerNicks.Add(b.Name ?? "");
                    }
                    changed = true;
                }
                if (changed) { MonoSingleton<DataManager>.I.SaveBanData(); Plugin.Log.LogInfo("Bans: the game's ban list was brought up to date."); }
            }
            catch (Exception ex) { _bansSynced = false; Plugin.Log.LogDebug("Ban sync: " + ex.Message); }
        }

        /// <summary>Host: players on the list are kicked (rechecked every few seconds).</summary>
        private void BanTick()
        {
            // Leaving the host role clears the loaded flag, so the file reloads and the game's
            // list is synced again on the next hosting session.
            if (!IsHostSelf) { _bansLoaded = false; return; }
            if (!_bansLoaded) { _bansLoaded = true; LoadBans(); _bansSynced = false; }
            // Nothing is scanned while the list is empty; otherwise the scan runs every 3 seconds.
            if (Bans.Count == 0 || Time.unscaledTime < _nextBanScan) return;
            _nextBanScan = Time.unscaledTime + 3f;
            if (!_bansSynced) SyncGameBans();
            foreach (PlayerInfo p in Game.Players())
            {
                if (p.IsSelf || string.IsNullOrEmpty(p.SteamId)) continue;
                BanEntry b = Bans.FirstOrDefault(x => x.Id == p.SteamId);
                if (b == null) continue;
                float last;
                // The same player is kicked at most once every 20 seconds while the close is still
                // in progress.
                if (_banKicked.TryGetValue(p.SteamId, out last) && Time.unscaledTime - last < 20f) continue;
                _banKicked[p.SteamId] = Time.unscaledTime;
                // A plain kick is used here, because the player is already on the list.
                DoKick(p.SteamId, false, "the ban list", "banned: " + b.Reason);
            }
        }

        private static void RegisterExtraCommands()
        {
            Commands.Add(new Command
            {
                Name = "rules", Aliases = new[] { "regeln" }, Usage = "/rules", Description = "Show the lobby rules the host has set.",
                Run = a => { ModerationFeature f = Plugin.Get<ModerationFeature>(); if (f != null) f.ShowRules(); },
            });

            Commands.Add(new Command
            {
                Name = "ban", Usage = "/ban <player> [reason]", Description = "Ban a player (host, or a role with the ban permission) and remember the reason.",
                Run = a =>
                {
                    ModerationFeature mod = Plugin.Get<ModerationFeature>();
                    if (mod == null || !mod.Enabled.Value) { Game.Say("Moderation is off.", 3.2f); return; }
                    if (a.Length == 0) { Game.Say("Usage: /ban <player> [reason]", 3.2f); return; }
                    PlayerInfo? p = Game.FindPlayer(a[0], false);
                    if (p == null) { Game.Say("Player not found.", 3.2f); return; }
                    // Same path as /kick with ban set, with every word after the name forming the
                    // reason.
                    mod.Kick(p.Value, true, string.Join(" ", a.Skip(1).ToArray()));
                },
                Complete = a => a.Length == 1 ? Game.Players().Where(p => !p.IsSelf && !string.IsNullOrEmpty(p.Name)).Select(p => p.Name) : null,
            });

            Commands.Add(new Command
            {
                Name = "bans", Usage = "/bans", Description = "Host: list the banned players with the reason.",
                Run = a =>
                {
                    ModerationFeature mod = Plugin.Get<ModerationFeature>();
                    if (mod == null) return;
                    if (!mod.IsHostSelf) { Game.Say("Only the host can see the ban list.", 3.2f); return; }
                    // The file is loaded here as well, so /bans works before BanTick has run.
                    if (!mod._bansLoaded) { mod._bansLoaded = true; mod.LoadBans(); }
                    if (mod.Bans.Count == 0) { Game.Say("The ban list is empty.", 3.2f); return; }
                    foreach (BanEntry b in mod.Bans)
                        Game.Notify("<color=#e08a7a>" + b.Name + "</color> (" + b.Id + ") - " + b.Reason + "  <color=#9a8f86>by " + b.By + ", " + b.Date + "</color>");
                },
            });

            Commands.Add(new Command
            {
                Name = "unban", Usage = "/unban <name or Steam ID>", Description = "Host: remove a player from the ban list.",
                Run = a =>
                {
                    ModerationFeature mod = Plugin.Get<ModerationFeature>();
                    if (mod == null) return;
                    if (a.Length == 0) { Game.Say("Usage: /unban <name or Steam ID>", 3.2f); return; }
                    // All the arguments are joined back together, so names containing spaces still
                    // match.
                    mod.Unban(string.Join(" ", a));
                },
                Complete = a => a.Length == 1 ? Plugin.Get<ModerationFeature>().Bans.Select(b => b.Name) : null,
            });
        }

        // ----------------------------------------------------- reflection helpers
        private static readonly MethodInfo M_ButtonLocal = AccessTools.Method(typeof(UIManager), "ButtonLocal");
    }
}
