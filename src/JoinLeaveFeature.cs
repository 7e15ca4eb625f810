/*
 * Polls the player list once a second, tracks which peers are present by SteamID (or by slot index
 * when none is known), and posts a coloured chat line, with an optional sound, when a peer appears
 * or disappears. A new peer waits in a pending table until its name resolves or 3 seconds pass.
 * For the first 6 seconds in a lobby, arrivals are recorded silently unless ShowExisting is on.
 * Mode and friend status filter each announcement; friends match by SteamID through the friends
 * feature or FriendSteamIds, or by name, and the add and remove methods keep those lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Join/leave alerts: per player, both directions, with optional sound, own colours and
    /// friend alerts (friends are stored by name and by SteamID, so renames keep working).
    /// </summary>
    internal sealed class JoinLeaveFeature : Feature
    {
        public ConfigEntry<string> Mode, Friends, FriendIds;
        public ConfigEntry<bool> Sound, ShowExisting, Symbols;
        public ConfigEntry<float> Volume;
        public ConfigEntry<string> JoinText, LeaveText, FriendColor, JoinColor, LeaveColor,
                                  FriendJoinText, FriendLeaveText;

        public override string Id { get { return "JoinLeave"; } }
        public override string Title { get { return "Join / Leave alerts"; } }
        public override string Description { get { return "Chat line + sound when players join or leave; friends get a special alert."; } }

        protected override void BindSettings(ConfigFile cfg)
        {
            // AcceptableValueList limits Mode to All, FriendsOnly or Off.
            Mode = cfg.Bind(Plugin.Sec(Title), "Mode", "All",
                new ConfigDescription("Who triggers an alert.",
                    new AcceptableValueList<string>("All", "FriendsOnly", "Off")));
            Sound = Bind(cfg, "Sound", true, "Play a sound with the alert.");
            Volume = BindRange(cfg, "Volume", 0.3f, 0f, 1f, "Alert volume.");
            ShowExisting = Bind(cfg, "ShowExistingOnEntry", false,
                "List everyone who is already there when you enter a lobby.");
            JoinText = Bind(cfg, "JoinText", "{name} joined",
                "Text for a join. Placeholders: {name}, {count} (players now), {time}.");
            LeaveText = Bind(cfg, "LeaveText", "{name} left",
                "Text for a leave. Placeholders: {name}, {count} (players now), {time}.");
            FriendJoinText = Bind(cfg, "FriendJoinText", "",
                "Own text when a friend joins (empty = the normal join text).");
            FriendLeaveText = Bind(cfg, "FriendLeaveText", "",
                "Own text when a friend leaves (empty = the normal leave text).");
            JoinColor = Bind(cfg, "JoinColor", "81C995", "Hex colour (RRGGBB) of join lines.");
            LeaveColor = Bind(cfg, "LeaveColor", "F28B82", "Hex colour (RRGGBB) of leave lines.");
            FriendColor = Bind(cfg, "FriendColor", "FFD54F", "Hex colour (RRGGBB) used for friends.");
            Symbols = Bind(cfg, "Symbols", true, "Show the arrow in front and the star behind friends.");
            Friends = Bind(cfg, "Friends", "", "Friend names, comma separated. Use /friend add <name> in the chat.");
            FriendIds = Bind(cfg, "FriendSteamIds", "", "Optional: friend Steam IDs, comma separated (more reliable than names).");
        }

        public List<string> FriendNames
        {
            get
            {
                // Parsed fresh on each read, so callers get a new list; changes reach the config
                // only when written back, as AddFriend does.
                return (Friends.Value ?? "").Split(',').Select(s => s.Trim())
                                            .Where(s => s.Length > 0).ToList();
            }
        }

        public void AddFriend(string name)
        {
            // Names are deduplicated ignoring case; a SteamID is stored only when the player is
            // found in the current lobby.
            var names = FriendNames;
            if (!names.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
                names.Add(name);
            Friends.Value = string.Join(",", names.ToArray());
            var p = Game.FindPlayer(name, false);
            if (p.HasValue && !string.IsNullOrEmpty(p.Value.SteamId))
            {
                var ids = (FriendIds.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
                if (!ids.Contains(p.Value.SteamId)) ids.Add(p.Value.SteamId);
                FriendIds.Value = string.Join(",", ids.ToArray());
            }
        }

        public void RemoveFriend(string name)
        {
            // The name is always removed; the SteamID list changes only when the player is
            // currently found.
            Friends.Value = string.Join(",", FriendNames
                .Where(x => !string.Equals(x, name, StringComparison.OrdinalIgnoreCase)).ToArray());
            var p = Game.FindPlayer(name, false);
            if (p.HasValue && !string.IsNullOrEmpty(p.Value.SteamId))
                FriendIds.Value = string.Join(",", (FriendIds.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).Where(s => s != p.Value.SteamId).ToArray());
        }

        public bool IsFriend(string name, string steamId)
        {
            // SteamID checks come first (the friends feature, then FriendSteamIds), then a name
            // match ignoring case; an empty ID skips the ID checks.
            if (FriendsFeature.IsFriendId(steamId)) return true;
            if (!string.IsNullOrEmpty(steamId))
            {
                var ids = (FriendIds.Value ?? "").Split(',').Select(s => s.Trim());
                if (ids.Contains(steamId)) return true;
            }
            return !string.IsNullOrEmpty(name) &&
                   FriendNames.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        }

        private float _next;
        /// <summary>
        /// _known maps a peer key to its last good name; _pending maps keys not yet announced to
        /// the time they were first seen.
        /// </summary>
        private readonly Dictionary<string, string> _known = new Dictionary<string, string>();
        private float _baseline = -1f;   // lobby-join time; the first seconds announce nothing
        // Newly seen peers announce only once their Steam name has resolved, or as "Someone"
        // after a short grace period.

        private static bool NameReady(string n) { return !string.IsNullOrEmpty(n); }

        private readonly Dictionary<string, float> _pending = new Dictionary<string, float>();

        /// <summary>
        /// Resetting the baseline gives the next lobby a fresh silent settling window.
        /// </summary>
        public override void OnDisabled() { _known.Clear(); _pending.Clear(); _baseline = -1f; }

        public override void Tick()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;

            var peers = Game.Players().Where(p => !p.IsSelf).ToList();
            var all = Game.Players();   // INCLUDING self - an empty list means we are not in a lobby
            // Leaving the lobby clears all tracking without announcing any leaves.
            if (all.Count == 0) { _known.Clear(); _pending.Clear(); _baseline = -1f; return; }
            if (_baseline < 0f) _baseline = Time.unscaledTime;
            // Settling lasts 6 s from the first tick in a lobby; peers seen then are recorded but
            // not announced, unless ShowExisting is on.
            bool settling = Time.unscaledTime - _baseline < 6f && !ShowExisting.Value;

            var present = new HashSet<string>();
            foreach (var p in peers)
            {
                // A peer without a SteamID is keyed by slot, e.g. idx2.
                string key = string.IsNullOrEmpty(p.SteamId) ? "idx" + p.Index : p.SteamId;
                present.Add(key);
                // Known peers only refresh their stored name, so a later leave uses the latest
                // resolved name.
                if (_known.ContainsKey(key)) { if (NameReady(p.Name)) _known[key] = p.Name; continue; }

                // Name not known yet - it usually resolves within a second.
                float since;
                if (!_pending.TryGetValue(key, out since)) { since = Time.unscaledTime; _pending[key] = since; }
                // Announce once the real Steam name is known; "Someone" only after a grace period.
                if (!NameReady(p.Name) && Time.unscaledTime - since < 3f) continue;
                _pending.Remove(key);
                _known[key] = NameReady(p.Name) ? p.Name : "Someone";
                if (!settling) Announce(true, _known[key], p.SteamId);
            }
            // Any known key absent this tick is announced as a leave, even while settling; the key
            // goes in as the SteamID, so slot keys reach IsFriend as e.g. idx2.
            foreach (var k in _known.Keys.ToArray())
            {
                if (present.Contains(k)) continue;
                string nm = _known[k]; _known.Remove(k);
                Announce(false, nm, k);
            }
            // Pending peers that vanish before being announced are dropped silently.
            foreach (var k in _pending.Keys.ToArray()) if (!present.Contains(k)) _pending.Remove(k);
        }

        public string Line(bool join, bool friend, string name, int count)
        {
            // A non-empty friend text replaces the normal one for friends; an empty result falls
            // back to the default, swapped for German only when it is exactly the English default.
            string fmt = join ? JoinText.Value : LeaveText.Value;
            string special = join ? FriendJoinText.Value : FriendLeaveText.Value;
            if (friend && !string.IsNullOrEmpty(special)) fmt = special;
            if (string.IsNullOrEmpty(fmt)) fmt = join ? "{name} joined" : "{name} left";
            if (L.German && fmt == "{name} joined") fmt = "{name} ist beigetreten";
            if (L.German && fmt == "{name} left") fmt = "{name} ist gegangen";
            // Example: a non-friend Ann joining with default text and symbols on gives
            // <color=#81C995>▶ <b>Ann</b> joined</color>; {count} is whatever Announce passes.
            string text = fmt.Replace("{name}", "<b>" + name + "</b>")
                             .Replace("{count}", count.ToString())
                             .Replace("{time}", DateTime.Now.ToString("HH:mm"));
            string col = friend ? ChatFeature.CleanHex(FriendColor.Value, "FFD54F")
                       : join ? ChatFeature.CleanHex(JoinColor.Value, "81C995")
                              : ChatFeature.CleanHex(LeaveColor.Value, "F28B82");
            bool sym = Symbols.Value;
            return "<color=#" + col + ">" + (sym ? (join ? "▶ " : "◀ ") : "") + text
                 + (friend && sym ? " ★" : "") + "</color>";
        }
        private void Announce(bool join, string name, string steamId)
        {
            string mode = Mode.Value;
            if (mode == "Off") return;
            bool friend = IsFriend(name, steamId);
            if (mode == "FriendsOnly" && !friend) return;
            // The count is the full player list at announce time, which includes yourself.
            Game.Notify(Line(join, friend, name, Game.Players().Count));
            // A friend joining gets the friend sound; a friend leaving gets the normal leave
            // sound.
            if (Sound.Value) Sfx.Play(friend && join ? "friend" : (join ? "join" : "leave"), Volume.Value);
        }
    }
}
