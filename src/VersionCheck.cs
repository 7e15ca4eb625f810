/*
 * Tracks which version of this mod each other lobby member runs, keyed by an id string, and turns
 * that into notices and per-player labels. Versions arrive from GtMesh.Peers, polled on every
 * Tick, or as E messages passed to OnRemote. Without an active mesh, Tick also broadcasts the
 * local version 5 seconds after entering a lobby and then every 120 seconds. Switching lobby
 * clears Versions and Told. Newest merges the local, lobby and LatestOnline versions and is the
 * yardstick for both the host notice and Tag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Which TogetherPlus version the other players in the lobby run: versions are swapped between
    /// players, you are told once when yours is older, and the host hears who is behind.
    /// </summary>
    static class VersionCheck
    {
        public static string LatestOnline;          // newest version seen on Thunderstore
        /// <summary>
        /// It is set once and not cleared on lobby change, so the "yours is older" notice appears
        /// at most once while the process runs.
        /// </summary>
        static bool _toldMe;
        static float _next;
        public static readonly Dictionary<string, string> Versions = new Dictionary<string, string>();  // steam id -> their version
        /// <summary>
        /// These are the senders the host has already been warned about in the current lobby.
        /// </summary>
        static readonly HashSet<string> Told = new HashSet<string>();
        /// <summary>
        /// An empty value means no lobby; Tick returns early while CurrentLobby gives an empty
        /// string.
        /// </summary>
        static string _lobby = string.Empty;

        // ------------------------------------------------------------ semantic versions
        public static Version Parse(string v)
        {
            try
            {
                string[] parts = (v ?? string.Empty).Split('.');
                return new Version(int.Parse(parts[0]), parts.Length > 1 ? int.Parse(parts[1]) : 0,
                    parts.Length > 2 ? int.Parse(parts[2]) : 0);
            }
            catch { return null; }
        }

        /// <summary>
        /// If either side fails to parse, the result is false, so an unparseable version never
        /// counts as older or newer.
        /// </summary>
        static bool Older(string a, string b)
        {
            Version x = Parse(a), y = Parse(b);
            return x != null && y != null && x < y;
        }

        /// <summary>The newest version this person knows about - theirs, the lobby's, or Thunderstore's.</summary>
        public static string Newest()
        {
            string best = Plugin.Version;
            // Example: own 1.4.5, lobby versions 1.4.9 and 1.5.0, and online 1.5.1 give 1.5.1.
            foreach (string s in Versions.Values) if (Older(best, s)) best = s;
            if (LatestOnline != null && Older(best, LatestOnline)) best = LatestOnline;
            return best;
        }

        // ------------------------------------------------------------ exchange
        public static void Tick()
        {
            float now = Time.unscaledTime;
            string lobby = FriendsFeature.CurrentLobby();
            if (lobby != _lobby)
            {
                _lobby = lobby;
                Versions.Clear();
                Told.Clear();
                // The first broadcast in a new lobby is delayed by 5 seconds.
                _next = now + 5f;
            }
            if (lobby.Length == 0) return;

            foreach (KeyValuePair<ulong, string> peer in GtMesh.Peers)
            {
                string id = peer.Key.ToString();
                // A "?" marks a peer whose version is not known yet.
                if (peer.Value == "?") continue;
                string known;
                // OnRemote runs only for new or changed versions, so its notices are not
                // re-evaluated on every call.
                if (!Versions.TryGetValue(id, out known) || known != peer.Value)
                    OnRemote(id, new[] { "E", peer.Value });
            }

            if (now < _next) return;
            _next = now + 120f;
            // The broadcast only happens without an active mesh and when someone else is present.
            if (!GtMesh.Active && Game.Players().Count > 1) GtNet.Send("E|" + Plugin.Version);
        }

        public static void OnRemote(string sender, string[] p)
        {
            // An unparseable version is dropped before it is stored, so Versions only holds
            // comparable values.
            if (string.IsNullOrEmpty(sender) || p.Length < 2 || Parse(p[1]) == null) return;
            bool first = !Versions.ContainsKey(sender);
            Versions[sender] = p[1];
            // A newcomer gets the local version within 3 seconds instead of waiting up to 120.
            if (first && !GtMesh.Active) _next = Mathf.Min(_next, Time.unscaledTime + 3f);   // answer a newcomer soon

            if (!_toldMe && Older(Plugin.Version, p[1]))
            {
                _toldMe = true;
                Game.Notify("<color=#f6c177>[TP]</color> " + L.T("Someone in this lobby uses TogetherPlus ") + p[1] + L.T(" - you have ")
                    + Plugin.Version + L.T(". Update in r2modman so every feature works with them."));
            }

            // Only the host is told, and only once per sender per lobby. For example, a sender on
            // 1.4.5 triggers the notice when Newest is 1.5.0.
            if (GtNet.IsHost && !Told.Contains(sender) && Older(p[1], Newest()))
            {
                Told.Add(sender);
                string who = sender;
                // If no player matches the id, the raw id is shown.
                foreach (PlayerInfo pl in Game.Players())
                    if (pl.SteamId == sender) who = Game.Strip(pl.Name);
                Game.Notify("<color=#9aa0a6>[TP] " + who + L.T(" uses an older TogetherPlus (") + p[1] + L.T(", newest ") + Newest()
                    + L.T(") - some features may not work for them.") + "</color>");
            }
        }

        /// <summary>Small version label for a player row.</summary>
        public static string Tag(PlayerInfo p)
        {
            string v = p.IsSelf ? Plugin.Version : null;
            if (v == null && !string.IsNullOrEmpty(p.SteamId)) Versions.TryGetValue(p.SteamId, out v);
            // A known mod user whose version never arrived gets the older-than-1.4.5 label.
            if (v == null && !string.IsNullOrEmpty(p.SteamId) && GtNet.ModUsers.Contains(p.SteamId))
                return "<size=11><color=#c0392b>TP " + L.T("older than 1.4.5") + "</color></size>";
            if (v == null)
                return "<size=11><color=#9a8f90>" + L.T("no TogetherPlus seen") + "</color></size>";
            // The label turns red when v is below Newest; an unparseable v keeps it green.
            bool old = Older(v, Newest());
            return "<size=11><color=#" + (old ? "c0392b" : "4f9a5b") + ">TP " + v + (old ? "  " + L.T("(old)") : string.Empty) + "</color></size>";
        }
    }
}
