/*
 * Carries control payloads between mod clients over the game's chat RPC. Payloads are wrapped in
 * Marker and Tail, then either sent through GtMesh when it is active or queued in Outbox. Pump
 * drains the queue at a throttled rate, so it must be called regularly for queued items to leave.
 * Visible chat lines share the queue and are flagged by a leading character code 2. On receipt,
 * ChatReceivePatch spots the marker, resolves the sender's Steam id and passes the stripped
 * payload to Dispatch, which routes it to a feature by its first field. On the host,
 * ChatRelayPatch reads each chat RPC before it is relayed and decides which control frames and
 * ordinary lines pass on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;

namespace TogetherPlus
{
    // Hidden control channel. Payloads travel as ordinary chat lines wrapped in a zero sized tag
    // and sent from a far off position; receivers recognise the marker and dispatch them instead
    // of showing them.
    internal static class GtNet
    {
        /// <summary>
        /// Receivers match this string with an ordinal StartsWith, so it must stay identical on
        /// every client.
        /// </summary>
        public const string Marker = "<size=0>GT1|";
        private const string Tail = "</size>";

        /// <summary>
        /// Holds both control payloads and visible lines; a visible line is stored with a leading
        /// character code 2, which Pump checks to tell the two apart.
        /// </summary>
        private static readonly Queue<string> Outbox = new Queue<string>();
        /// <summary>
        /// Earliest unscaled time at which Pump may send its next item over chat.
        /// </summary>
        private static float _next;

        public static void Send(string payload)
        {
            // Payloads are cut to 200 characters, which can drop trailing '|' fields that
            // receivers expect.
            if (payload.Length > 200) payload = payload.Substring(0, 200);
            Outbox.Enqueue(payload);
        }

        // Sends a normal, visible chat line as the local player.
        public static void SendVisible(string text)
        {
            // The gap timer restarts even when chat is unavailable and nothing is sent.
            _lastVisible = Time.unscaledTime;
            var cm = Game.Chat;
            if (cm == null || cm.MainPlayer == null) return;
            try
            {
                // The player id is read by reflection and falls back to empty when the field was
                // not found.
                string pid = F_PlayerId != null ? F_PlayerId.GetValue(cm) as string : string.Empty;
                cm.SendMessageAsync(Encoding.Unicode.GetBytes(text),
                    Encoding.Unicode.GetBytes(cm.UserName ?? string.Empty),
                    false, cm.MainPlayer.position, pid ?? string.Empty, default(RPCInfo));
            }
            catch (Exception ex) { Plugin.Log.LogDebug("SendVisible failed: " + ex.Message); }
        }

        // Queued visible lines wait their turn behind the control messages.
        public static void SendVisibleQueued(string text)
        {
            Outbox.Enqueue("\u0002" + text);
        }

        public static void SendNow(string payload)
        {
            // Bypasses the queue and the throttle. When chat is unavailable, it falls back to
            // queuing the payload through Send.
            if (GtMesh.Active)
            {
                if (payload.Length > 200) payload = payload.Substring(0, 200);
                GtMesh.Send(payload);
                return;
            }
            var cm = Game.Chat;
            if (cm == null || cm.MainPlayer == null) { Send(payload); return; }
            try
            {
                string pid = F_PlayerId != null ? F_PlayerId.GetValue(cm) as string : string.Empty;
                cm.SendMessageAsync(Encoding.Unicode.GetBytes(Marker + payload + Tail),
                    Encoding.Unicode.GetBytes(cm.UserName ?? string.Empty),
                    true, new Vector3(99999f, 99999f, 99999f), pid ?? string.Empty, default(RPCInfo));
            }
            catch (Exception ex) { Plugin.Log.LogDebug("GtNet send failed: " + ex.Message); }
        }

        public static void Pump()
        {
            // The mesh is ticked first so that Active reflects its state for the rest of this
            // call.
            try { GtMesh.Tick(); } catch (Exception ex) { Plugin.Log.LogDebug("Lobby network: " + ex.Message); }
            if (GtMesh.Active)
            {
                int sent = 0;
                // While the mesh is active, up to 20 control payloads per call leave through it.
                // The loop stops at the first visible line so queue order is kept, because visible
                // lines always go through chat.
                while (Outbox.Count > 0 && sent < 20)
                {
                    var head = Outbox.Peek();
                    if (head.Length > 0 && head[0] == 2) break;
                    GtMesh.Send(Outbox.Dequeue());
                    sent++;
                }
            }

            // The chat path sends at most one item per call, with items at least 0.45 s apart.
            if (Outbox.Count == 0 || Time.unscaledTime < _next) return;
            var cm = Game.Chat;
            if (cm == null || cm.MainPlayer == null) return;

            // A visible line keeps a gap after the last visible one.
            if (Outbox.Peek().Length > 0 && Outbox.Peek()[0] == 2 && Time.unscaledTime < _lastVisible + 2.6f)
            {
                // Example: the last visible line went out at 10.0 and it is now 11.0, so _next
                // becomes 12.6. The line stays at the head, and every control item behind it waits
                // as well.
                _next = _lastVisible + 2.6f;
                return;
            }

            _next = Time.unscaledTime + 0.45f;
            string item = Outbox.Dequeue();
            // A visible line is sent as normal chat without its flag character, and its send time
            // feeds the 2.6 s gap check above.
            if (item.Length > 0 && item[0] == 2)
            {
                _lastVisible = Time.unscaledTime;
                SendVisible(item.Substring(1));
                return;
            }
            // With the mesh active, a control item only gets here after the loop above has stopped
            // at its limit of 20; it still goes through the mesh.
            if (GtMesh.Active) { GtMesh.Send(item); return; }
            try
            {
                byte[] text = Encoding.Unicode.GetBytes(Marker + item + Tail);
                byte[] name = Encoding.Unicode.GetBytes(cm.UserName ?? string.Empty);
                string pid = F_PlayerId != null ? F_PlayerId.GetValue(cm) as string : string.Empty;
                cm.SendMessageAsync(text, name, true, new Vector3(99999f, 99999f, 99999f), pid ?? string.Empty, default(RPCInfo));
            }
            catch (Exception ex) { Plugin.Log.LogDebug("GtNet send failed: " + ex.Message); }
        }

        /// <summary>
        /// Null if the field is not found. The send methods then pass an empty player id.
        /// </summary>
        private static readonly System.Reflection.FieldInfo F_PlayerId =
            AccessTools.Field(typeof(TextChannelManager), "_playerId");

        /// <summary>
        /// Starts at -10 so the first visible line is not held back by the 2.6 s gap.
        /// </summary>
        private static float _lastVisible = -10f;

        // Steam ids of players seen sending control messages.
        public static readonly HashSet<string> ModUsers = new HashSet<string>();

        // ---------------------------------------------------------------- host / identity helpers
        public static bool IsHost
        {
            // False when there is no network manager or the lookup throws.
            get { try { var mgr = PurrNet.NetworkManager.main; return mgr != null && mgr.isServer; } catch { return false; } }
        }
        public static string HostSteamId
        {
            // Null when there is no panel or the lookup throws.
            get { try { var panel = Game.Panel; return panel != null ? panel.HostId : null; } catch { return null; } }
        }
        public static string SelfSteamId()
        {
            // Null when no listed player is flagged as self.
            foreach (var p in Game.Players()) if (p.IsSelf) return p.SteamId;
            return null;
        }
        /// <summary>
        /// Treats PlayerIDs and PlayerSteamIDs as parallel lists. It finds info.sender in the first
        /// list and returns the Steam id at the same index, or null when there is no match or the
        /// second list is shorter.
        /// </summary>
        public static string SenderSteamId(RPCInfo info)
        {
            try
            {
                var panel = Game.Panel;
                if (panel == null) return null;
                for (int i = 0; i < panel.PlayerIDs.Count; i++)
                    if (panel.PlayerIDs[i] == info.sender)
                        return i < panel.PlayerSteamIDs.Count ? panel.PlayerSteamIDs[i] : null;
            }
            catch { }
            return null;
        }

        // ---------------------------------------------------------------- dispatch
        public static void Dispatch(string sender, string payload)
        {
            // The first '|' field selects the handler, and each handler gets the whole split
            // array. The sender is recorded in ModUsers before routing, even when no handler takes
            // the payload.
            var p = payload.Split('|');
            if (p.Length == 0) return;
            if (!string.IsNullOrEmpty(sender)) ModUsers.Add(sender);
            // A case that returns consumes the payload. A case that breaks, and any unknown code,
            // falls through to moderation below. Feature handlers run only when the feature exists
            // and is enabled.
            switch (p[0])
            {
                case "P":
                    { var f = Plugin.Get<MessagesFeature>(); if (f != null && f.Enabled.Value) f.OnPm(sender, p); return; }
                case "H":
                    { var f = Plugin.Get<MessagesFeature>(); if (f != null && f.Enabled.Value) f.OnAnnouncement(sender, p); return; }
                case "D":
                    { var f = Plugin.Get<StatusFeature>(); if (f != null && f.Enabled.Value) f.OnDecoration(sender, p); return; }
                case "X":
                    // Moderation's rules are X|C|count and X|index|line; the tree sends X|x.xx|y.yy|z.zz, or X alone when removed.
                    if (p.Length > 2 && (p[1] == "C" || int.TryParse(p[1], out _))) break;
                    if (sender == HostSteamId && !IsHost)
                    { var f = Plugin.Get<XmasTreeFeature>(); if (f != null && f.Enabled.Value) f.OnRemote(p); }
                    return;
                case "Z":
                    ChatDelete.OnRemote(sender, p);
                    return;
                case "B":
                    BoardTools.OnRemoteColour(sender, p);
                    return;
                case "E":
                    VersionCheck.OnRemote(sender, p);
                    return;
                // These codes are swallowed and never reach moderation.
                case "W": // ignored
                case "T": // ignored
                case "V": // ignored
                    return;
                case "G":
                    Handover.OnRemote(sender, p);
                    return;
                case "SD": case "SQ":
                    { var f = Plugin.Get<StickerFeature>(); if (f != null && f.Enabled.Value) f.OnRemote(sender, p); return; }
                case "F":
                    { var f = Plugin.Get<BoardFeature>(); if (f != null && f.Enabled.Value) BoardResync.OnRemote(sender, p); return; }
                case "J":
                    LobbyWho.OnRemote(sender, p);
                    return;
                case "Q":
                    // Q with M, U, B or K as its second field belongs to moderation; every other Q
                    // payload goes to the study feature.
                    if (p.Length > 1 && (p[1] == "M" || p[1] == "U" || p[1] == "B" || p[1] == "K")) break;
                    { var f = Plugin.Get<StudyFeature>(); if (f != null && f.Enabled.Value) f.OnRemote(sender, p); return; }
                case "A":
                    { var f = Plugin.Get<SeasonFeature>(); if (f != null && f.Enabled.Value) f.OnAngel(sender, p); return; }
                case "O":
                    { var f = Plugin.Get<SocialFeature>(); if (f != null && f.Enabled.Value) f.OnRemote(sender, p); return; }
                case "L":
                    // Moderation's chat lock is L|0 / L|1; any other text is the host's lobby info.
                    if (p.Length == 2 && (p[1] == "0" || p[1] == "1")) break;
                    { var f = Plugin.Get<SocialFeature>(); if (f != null && f.Enabled.Value) f.OnInfo(sender, p); return; }
                case "Y":
                    { var f = Plugin.Get<ChatPlusFeature>(); if (f != null && f.Enabled.Value) f.OnTyping(sender); return; }
                case "C":
                    { var f = Plugin.Get<CampFeature>(); if (f != null && f.Enabled.Value) f.OnRemote(sender, p); return; }
            }
            // Moderation receives the unsplit payload string, not the array.
            var mod = Plugin.Get<ModerationFeature>();
            if (mod != null && mod.Enabled.Value) mod.HandleControl(sender, payload);
        }

        public static string StripControl(string text)
        {
            // The caller must already know that text starts with Marker, because the first
            // Marker.Length characters are removed unchecked.
            string inner = text.Substring(Marker.Length);
            if (inner.EndsWith(Tail, StringComparison.Ordinal)) inner = inner.Substring(0, inner.Length - Tail.Length);
            return inner;
        }
    }

    // Local client: control frames are dispatched and never shown; other lines pass the
    // moderation check.
    [HarmonyPatch(typeof(TextChannelManager), "SendMessageAsync_Original_0")]
    internal static class ChatReceivePatch
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips the original method, which is how control
        /// frames stay out of chat. Any exception lets the line through unchanged.
        /// </summary>
        static bool Prefix(byte[] textBytes, bool isLocal, string playerID, RPCInfo info)
        {
            try
            {
                string text = Encoding.Unicode.GetString(textBytes);
                // Prefer the id PurrNet authenticated for this packet.
                string sid = GtNet.SenderSteamId(info);
                // Falls back to the id carried in the packet when the sender is not found in the
                // panel.
                if (string.IsNullOrEmpty(sid)) sid = playerID;
                if (text.StartsWith(GtNet.Marker, StringComparison.Ordinal))
                {
                    GtNet.Dispatch(sid, GtNet.StripControl(text));
                    return false;
                }
                var mod = Plugin.Get<ModerationFeature>();
                if (mod != null && mod.Enabled.Value) return mod.AllowMessage(sid, isLocal);
            }
            catch (Exception ex) { Plugin.Log.LogDebug("receive patch: " + ex.Message); }
            return true;
        }
    }

    // Host side relay filter. ValidateIncomingRPC is patched for RPCPacket so channel messages
    // can be checked on the host before they are relayed.
    internal static class ChatRelayPatch
    {
        private static bool _warned;

        /// <summary>
        /// ValidateIncomingRPC is generic, so the patch is applied to its RPCPacket instantiation.
        /// If this fails, it is logged and no host filter runs.
        /// </summary>
        public static void Apply(Harmony h)
        {
            try
            {
                var original = AccessTools.Method(typeof(NetworkIdentity), "ValidateIncomingRPC");
                if (original == null) { Plugin.Log.LogWarning("Relay filter: ValidateIncomingRPC not found."); return; }
                var gm = original.MakeGenericMethod(typeof(RPCPacket));
                h.Patch(gm,
                    prefix: new HarmonyMethod(typeof(ChatRelayPatch).GetMethod("Prefix", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                Plugin.Log.LogInfo("Host-side chat filter installed.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Relay filter could not be installed: " + ex.Message); }
        }

        private static bool Prefix(object __instance, RPCInfo info, PurrNet.RPCSignature signature, RPCPacket data, bool asServer)
        {
            try
            {
                // Only server-side validation of TextChannelManager's SendMessageAsync is
                // filtered, and only on the host with moderation enabled; everything else passes.
                if (!asServer) return true;
                if (!(__instance is TextChannelManager)) return true;
                if (signature.rpcName != "SendMessageAsync") return true;

                if (!GtNet.IsHost) return true;

                var mod = Plugin.Get<ModerationFeature>();
                if (mod == null || !mod.Enabled.Value) return true;

                string text; bool isLocal;
                if (!TryRead(data, out text, out isLocal)) return true;

                string sid = GtNet.SenderSteamId(info);
                if (string.IsNullOrEmpty(sid)) return true; // unknown sender: fail open

                if (text.StartsWith(GtNet.Marker, StringComparison.Ordinal))
                {
                    string inner = GtNet.StripControl(text);
                    // The host's own frames pass unless they are Q. For everyone else, the listed
                    // prefixes are relayed, and O passes except O|S. Any other frame, such as
                    // "H|hi" from a guest, is dropped. Q frames are handled by moderation on the
                    // host and are not relayed.
                    if (sid == GtNet.HostSteamId && !inner.StartsWith("Q|", StringComparison.Ordinal)) return true;
                    if (inner.StartsWith("D|", StringComparison.Ordinal)) return true;
                    if (inner.StartsWith("C|", StringComparison.Ordinal)) return true;
                    if (inner.StartsWith("Y|", StringComparison.Ordinal)) return true;
                    if (inner.StartsWith("Z|", StringComparison.Ordinal)) return true;
                    if (inner.StartsWith("B|", StringComparison.Ordinal)) return true;
                    if (inner.StartsWith("P|", StringComparison.Ordinal)) return true;
                    if (inner.StartsWith("O|", StringComparison.Ordinal) && !inner.StartsWith("O|S|", StringComparison.Ordinal)) return true;
                    if (inner.StartsWith("Q|", StringComparison.Ordinal)) mod.HandleControl(sid, inner); // consumed unseen
                    return false;
                }

                // A rules command still goes through AllowRelayed afterwards, so the line itself
                // may or may not be relayed.
                if (ModerationFeature.IsRulesCommand(text)) mod.AnswerRules();

                return mod.AllowRelayed(sid, isLocal);
            }
            catch (Exception ex)
            {
                // Only the first error is logged, so a recurring failure does not flood the log.
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("Relay filter error (messages are let through): " + ex.Message); }
            }
            return true;
        }

        // Packet layout: text bytes, name bytes, isLocal, position, player id.
        // The read position is restored afterwards.
        private static bool TryRead(RPCPacket pkt, out string text, out bool isLocal)
        {
            // The fields must be read in the same order as the SendMessageAsync arguments, or
            // every later read is misaligned.
            text = null; isLocal = false;
            var packer = pkt.data.packer;
            // The start position is saved so the finally block can rewind it, letting the real RPC
            // handler read the packet from the beginning.
            int start = packer.positionInBits;
            try
            {
                byte[] raw = null;
                byte[] name = null;
                bool local = false;
                UnityEngine.Vector3 pos = default(UnityEngine.Vector3);
                string pid = null;
                Packer<byte[]>.Read(packer, ref raw);
                Packer<byte[]>.Read(packer, ref name);
                Packer<bool>.Read(packer, ref local);
                Packer<UnityEngine.Vector3>.Read(packer, ref pos);
                Packer<string>.Read(packer, ref pid);

                // Rejects null text, more than 4000 bytes (2000 UTF-16 characters), and odd
                // lengths, since each UTF-16 unit is 2 bytes. On a false result, the caller lets
                // the message through.
                if (raw == null || raw.Length > 4000 || (raw.Length & 1) != 0) return false;
                text = Encoding.Unicode.GetString(raw);
                isLocal = local;
                return true;
            }
            catch { return false; }
            finally { try { packer.SetBitPosition(start); } catch { } }
        }
    }
}
