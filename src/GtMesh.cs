/*
 * Finds the other players in the current Steam lobby who run the mod, and passes short text
 * messages to and from them over Steam networking messages. Tick drives everything. It starts
 * Steam networking once, resets all state when the lobby id changes, rescans the lobby roster
 * every two seconds, reads incoming messages and then replays this player's own sends locally. The
 * scan does two jobs: it announces this player's member data (the version under Key plus anything
 * given to SetMine), and it rebuilds Peers from the members who announce that key. Send talks only
 * to those peers, and Receive only accepts lobby members. Every received or looped-back message
 * ends up in GtNet.Dispatch, with the sender's Steam id as text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using PurrNet;
using PurrNet.Transports;
using PurrNet.Modules;
using PurrNet.Steam;
using Steamworks;
using Newtonsoft.Json;

namespace TogetherPlus
{
    #region Lobby network between players with the mod
    internal static class GtMesh
    {
        public const string Key = "tp";
        /// <summary>
        /// Send and Receive must both use this channel; Receive reads only messages on it.
        /// </summary>
        private const int Channel = 8;
        private const string Head = "GT1|";        // lets us tell G+T's own packets on the channel apart

        /// <summary>
        /// Turns true once Init succeeds and stays true from then on.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// The lobby id that all the state below belongs to; empty when not in a lobby.
        /// </summary>
        private static string _lobby = string.Empty;
        /// <summary>
        /// The lobby the member data was last written for; clearing it forces a rewrite at the next
        /// allowed scan.
        /// </summary>
        private static string _markedFor = string.Empty;
        private static Callback<SteamNetworkingMessagesSessionRequest_t> _sessionCb;
        /// <summary>
        /// Earliest unscaled times for the next roster scan and the next member data write; zero
        /// means as soon as possible.
        /// </summary>
        private static float _nextScan;
        private static float _nextMark;

        // Filled by the scan: who is in the lobby right now, and whether I am one of them.
        private static readonly HashSet<ulong> Members = new HashSet<ulong>();
        /// <summary>
        /// True only when Steam networking has started and the last scan listed this player as a
        /// member; any scan exception sets it false.
        /// </summary>
        public static bool Active { get { return _ready && _lobbyOk; } }
        private static bool _lobbyOk;

        /// <summary>
        /// Members other than this player who announce a non-empty value under Key, mapped to that
        /// value cut to 16 characters, or to "?" when a message arrived before a scan saw their
        /// data.
        /// </summary>
        public static readonly Dictionary<ulong, string> Peers = new Dictionary<ulong, string>(); // peer -> version
        /// <summary>
        /// Payloads this player sent, held so Tick can pass them to Dispatch as if they came from
        /// this player.
        /// </summary>
        private static readonly Queue<string> Loop = new Queue<string>();
        // Everything I announce as my own lobby member data.
        private static readonly Dictionary<string, string> Mine = new Dictionary<string, string>();
        /// <summary>
        /// Own Steam id, read once in Init; 0 until then.
        /// </summary>
        private static ulong _me;

        /// <summary>
        /// Called at the start of every Tick until it succeeds; when Steam is not ready, or when
        /// any step throws, _ready stays false and the next Tick tries again.
        /// </summary>
        private static void Init()
        {
            if (_ready || !FriendsFeature.SteamReady) return;
            try
            {
                SteamNetworkingUtils.InitRelayNetworkAccess();
                // Session requests are accepted from anyone; Receive is where messages from
                // non-members are dropped.
                _sessionCb = Callback<SteamNetworkingMessagesSessionRequest_t>.Create(r =>
                {
                    try { var id = r.m_identityRemote; SteamNetworkingMessages.AcceptSessionWithUser(ref id); } catch { }
                });
                _me = SteamUser.GetSteamID().m_SteamID;
                _ready = true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Lobby network: Steam networking is not available: " + e.Message); }
        }

        /// <summary>
        /// The order matters: the lobby check clears stale peers before Scan rebuilds them, and
        /// Receive runs after Scan so senders are checked against a fresh member set.
        /// </summary>
        public static void Tick()
        {
            Init();
            if (!_ready) return;
            var now = Time.unscaledTime;

            // Moving to another lobby is a fresh start - nothing from the old one can count.
            var lobby = FriendsFeature.CurrentLobby() ?? string.Empty;
            if (lobby != _lobby)
            {
                _lobby = lobby;
                _markedFor = string.Empty;
                Members.Clear();
                Peers.Clear();
                _lobbyOk = false;
                // Zeroing both timers makes the first scan and the first member data write for the
                // new lobby happen on this same tick.
                _nextScan = 0f;
                _nextMark = 0f;
            }

            // Example: a scan at 10.0 sets the next one for 12.0, so ticks at 10.5 and 11.9 only
            // receive messages.
            if (now >= _nextScan) { _nextScan = now + 2f; Scan(); }
            Receive();
            // My own G+T call is heard by me as well.
            while (Loop.Count > 0) GtNet.Dispatch(_me.ToString(), Loop.Dequeue());
        }

        private static void Scan()
        {
            ulong id;
            // An empty or non-numeric lobby id means not in a Steam lobby, so nothing is announced
            // or scanned.
            if (_lobby.Length == 0 || !ulong.TryParse(_lobby, out id)) { _lobbyOk = false; return; }
            var lobby = new CSteamID(id);
            try
            {
                // My version under G+T's key, and everything else I announce. Set again
                // (at most every 10 seconds) whenever it is missing or the lobby changed.
                if ((SteamMatchmaking.GetLobbyMemberData(lobby, new CSteamID(_me), Key) ?? string.Empty) != "1.5.3"
                    || _markedFor != _lobby)
                {
                    // Rewrites are rate-limited: if Steam still shows the data missing after a
                    // write at 0, the next write cannot come before 10.
                    if (Time.unscaledTime >= _nextMark)
                    {
                        _nextMark = Time.unscaledTime + 10f;
                        SteamMatchmaking.SetLobbyMemberData(lobby, Key, "1.5.3");
                        // All SetMine values are written along with the version, so a lobby change
                        // re-announces everything.
                        foreach (var kv in Mine) SteamMatchmaking.SetLobbyMemberData(lobby, kv.Key, kv.Value);
                        _markedFor = _lobby;
                    }
                }

                // Ask Steam who is in the lobby right now.
                int count = SteamMatchmaking.GetNumLobbyMembers(lobby);
                // A non-positive member count is treated as not being in the lobby.
                if (count <= 0) { _lobbyOk = false; return; }
                Members.Clear();
                var seen = new HashSet<ulong>();
                for (int i = 0; i < count; i++)
                {
                    var cid = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
                    var sid = cid.m_SteamID;
                    Members.Add(sid);
                    // Self and zero ids are recorded as members but never become peers.
                    if (sid == _me || sid == 0) continue;
                    var has = SteamMatchmaking.GetLobbyMemberData(lobby, cid, Key) ?? string.Empty;
                    if (has.Length == 0) continue;
                    seen.Add(sid);
                    // Players are added to GtNet.ModUsers only on first sighting, here or in
                    // Receive.
                    if (!Peers.ContainsKey(sid)) GtNet.ModUsers.Add(sid.ToString());
                    // Longer values are cut, e.g. a 20-character value keeps its first 16
                    // characters.
                    Peers[sid] = has.Length > 16 ? has.Substring(0, 16) : has;
                }
                // Loops over a copy of the keys so entries can be removed from Peers during the
                // loop. Peers that left or stopped announcing drop out here but stay in ModUsers.
                foreach (var p in new List<ulong>(Peers.Keys)) if (!seen.Contains(p)) Peers.Remove(p);
                _lobbyOk = Members.Contains(_me);
            }
            catch (Exception e) { _lobbyOk = false; Plugin.Log.LogDebug("Lobby network scan: " + e.Message); }
        }

        // Further member data of my own, announced in the lobby under its own key.
        public static void SetMine(string key, string value)
        {
            // Null is stored as empty; an unchanged value returns early and so triggers no
            // rewrite.
            value = value ?? string.Empty;
            if (Mine.TryGetValue(key, out var current) && current == value) return;
            Mine[key] = value;
            // Announce it again on the next scan.
            _markedFor = string.Empty; _nextMark = 0f;
        }
        /// <summary>
        /// Reads any member data key of a member of the current lobby straight from Steam, capped
        /// at 40 characters. Returns empty for a bad id, for no lobby or on a Steam error.
        /// </summary>
        public static string ValueOf(string steamId, string key)
        {
            ulong id, lobby;
            if (!ulong.TryParse(steamId, out id) || !ulong.TryParse(_lobby, out lobby)) return string.Empty;
            try
            {
                var v = SteamMatchmaking.GetLobbyMemberData(new CSteamID(lobby), new CSteamID(id), key) ?? string.Empty;
                return v.Length > 40 ? v.Substring(0, 40) : v;
            }
            catch { return string.Empty; }
        }
        /// <summary>
        /// Answers from the Peers built by the last scan, not from Steam, so it is empty for
        /// members who are not peers.
        /// </summary>
        public static string VersionOf(string steamId)
        {
            ulong id;
            return ulong.TryParse(steamId, out id) && Peers.TryGetValue(id, out var v) ? v : string.Empty;
        }

        public static void Send(string payload)
        {
            // Queued for loopback even when there are no peers, so the sender's own handler sees
            // each payload once, through Tick.
            Loop.Enqueue(payload);
            if (Peers.Count == 0) return;
            // The Head prefix exists only on the wire; loopback and Dispatch both see the bare
            // payload.
            var bytes = Encoding.UTF8.GetBytes(Head + payload);
            // The array is pinned once for the whole loop so Steam can be given a raw pointer; the
            // finally block releases the pin even if a send throws.
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                foreach (var peer in Peers.Keys)
                {
                    try
                    {
                        var id = new SteamNetworkingIdentity();
                        id.SetSteamID(new CSteamID(peer));
                        // Uses reliable delivery with automatic session restart. A failure for one
                        // peer is logged, and the loop goes on to the rest.
                        SteamNetworkingMessages.SendMessageToUser(ref id, handle.AddrOfPinnedObject(),
                            (uint)bytes.Length, (int)(Constants.k_nSteamNetworkingSend_Reliable | Constants.k_nSteamNetworkingSend_AutoRestartBrokenSession), Channel);
                    }
                    catch (Exception e) { Plugin.Log.LogDebug("Lobby network send: " + e.Message); }
                }
            }
            finally { handle.Free(); }
        }

        /// <summary>
        /// Up to 32 messages are taken per Receive; any more stay with Steam until the next tick.
        /// </summary>
        private static readonly IntPtr[] Buf = new IntPtr[32];
        private static void Receive()
        {
            int n;
            try { n = SteamNetworkingMessages.ReceiveMessagesOnChannel(Channel, Buf, Buf.Length); }
            catch { return; }
            for (int i = 0; i < n; i++)
            {
                try
                {
                    var m = (SteamNetworkingMessage_t)Marshal.PtrToStructure(Buf[i], typeof(SteamNetworkingMessage_t));
                    ulong who = m.m_identityPeer.GetSteamID().m_SteamID;
                    if (who == 0 || who == _me) continue;
                    // A sender not yet in Members triggers one immediate rescan, in case they
                    // joined since the last scan.
                    if (!Members.Contains(who)) { Scan(); if (!Members.Contains(who)) continue; } // nothing from people not in my lobby
                    // At most 4096 bytes are copied, so a longer message arrives truncated.
                    var bytes = new byte[Math.Min((long)m.m_cbSize, 4096)];
                    Marshal.Copy(m.m_pData, bytes, 0, bytes.Length);
                    var s = Encoding.UTF8.GetString(bytes);
                    if (!s.StartsWith(Head, StringComparison.Ordinal)) continue;
                    // A member who sends a correctly prefixed message counts as a peer at once,
                    // with version "?". The next scan either replaces that version or removes the
                    // peer if they announce nothing under Key.
                    if (!Peers.ContainsKey(who)) { Peers[who] = "?"; GtNet.ModUsers.Add(who.ToString()); }
                    GtNet.Dispatch(who.ToString(), s.Substring(Head.Length));
                }
                catch (Exception e) { Plugin.Log.LogDebug("Lobby network receive: " + e.Message); }
                finally { try { SteamNetworkingMessage_t.Release(Buf[i]); } catch { } }
            }
        }
    }
    #endregion
}
