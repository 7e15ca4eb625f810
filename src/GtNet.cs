using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Rides on the game's chat channel.
    ///
    /// A control message is sent as a normal chat line whose text starts
    /// with a zero sized marker, so it doesn't show on screen. Every side
    /// that has the mod sees the marker, takes the rest of the line out,
    /// and does the job instead of posting it.
    /// </summary>
    static class GtNet
    {
        public const string Marker = "<size=0>GT1|";
        const string Tail = "</size>";

        static readonly Queue<string> Outbox = new Queue<string>();
        static float _next;
        static readonly FieldInfo F_PlayerId =
            HarmonyLib.AccessTools.Field(typeof(TextChannelManager), "_playerId");

        /// <summary>Queues a payload, cut to 200 characters.</summary>
        public static void Send(string payload)
        {
            if (payload.Length > 200) payload = payload.Substring(0, 200);
            Outbox.Enqueue(payload);
        }
        static float _lastVisible = -10f;
        public static readonly HashSet<string> ModUsers = new HashSet<string>();

        /// <summary>Posts a normal, visible chat line right away.</summary>
        public static void SendVisible(string text)
        {
            _lastVisible = Time.unscaledTime;
            var ch = Game.Chat;
            if (ch == null || ch.MainPlayer == null) return;
            try
            {
                var sig = F_PlayerId != null ? F_PlayerId.GetValue(ch) as string : "";
                ch.SendMessageAsync(System.Text.Encoding.Unicode.GetBytes(text),
                    System.Text.Encoding.Unicode.GetBytes(ch.UserName ?? ""), false,
                    ch.MainPlayer.position, sig ?? "", default(PurrNet.RPCInfo));
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("SendVisible failed: " + e.Message); }
        }

        /// <summary>Visible message that waits its turn with GtNet sends.</summary>
        public static void SendVisibleQueued(string text)
        {
            Outbox.Enqueue("\x02" + text);
        }

        /// <summary>Sends right away, past the queue; queues it instead while chat isn't ready.</summary>
        public static void SendNow(string payload)
        {
            var ch = Game.Chat;
            if (ch == null || ch.MainPlayer == null) { Send(payload); return; }
            try
            {
                var playerId = F_PlayerId != null ? F_PlayerId.GetValue(ch) as string : "";
                ch.SendMessageAsync(
                    System.Text.Encoding.Unicode.GetBytes(Marker + payload + Tail),
                    System.Text.Encoding.Unicode.GetBytes(ch.UserName ?? ""),
                    true,
                    new Vector3(99999f, 99999f, 99999f),
                    playerId ?? "",
                    default(PurrNet.RPCInfo));
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("GtNet send failed: " + e.Message); }
        }

        public static void Pump()
        {
            if (Outbox.Count == 0 || Time.unscaledTime < _next) return;
            var ch = Game.Chat;
            if (ch == null || ch.MainPlayer == null) return;

            // visible lines keep a longer gap between each other
            if (Outbox.Peek().Length > 0 && Outbox.Peek()[0] == 2
                && Time.unscaledTime < _lastVisible + 2.6f)
            { _next = _lastVisible + 2.6f; return; }

            _next = Time.unscaledTime + 0.45f;
            string payload = Outbox.Dequeue();

            if (payload.Length > 0 && payload[0] == 2)
            {
                _lastVisible = Time.unscaledTime;
                SendVisible(payload.Substring(1));
                return;
            }

            try
            {
                byte[] textBytes = System.Text.Encoding.Unicode.GetBytes(Marker + payload + Tail);
                byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes(ch.UserName ?? "");
                var playerId = F_PlayerId != null ? F_PlayerId.GetValue(ch) as string : "";
                ch.SendMessageAsync(textBytes, nameBytes, true,
                    new Vector3(99999f, 99999f, 99999f), playerId ?? "",
                    default(PurrNet.RPCInfo));
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("GtNet send failed: " + e.Message); }
        }

        // ---------- receiving ----------

        public static bool IsHost
        {
            get
            {
                try
                {
                    var m = PurrNet.NetworkManager.main;
                    return m != null && m.isServer;
                }
                catch { return false; }
            }
        }

        public static string HostSteamId
        {
            get
            {
                try
                {
                    var panel = Game.Panel;
                    return panel != null ? panel.HostId : null;
                }
                catch { return null; }
            }
        }

        public static string SelfSteamId()
        {
            foreach (var p in Game.Players())
                if (p.IsSelf) return p.SteamId;
            return null;
        }

        /// <summary>playerID on the packet is a signature, not who sent it, so look it up properly.</summary>
        public static string SenderSteamId(PurrNet.RPCInfo info)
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

        public static void Dispatch(string sender, string payload)
        {
            var f = payload.Split('|');
            if (f.Length == 0) return;
            // anything at all from here means this player is on the mod
            if (!string.IsNullOrEmpty(sender)) ModUsers.Add(sender);
            switch (f[0])
            {
                case "P":
                    { var m = Plugin.Get<MessagesFeature>(); if (m != null && m.Enabled.Value) m.OnPm(sender, f); }
                    break;

                case "H":
                    { var m = Plugin.Get<MessagesFeature>(); if (m != null && m.Enabled.Value) m.OnAnnouncement(sender, f); }
                    break;

                case "D":
                    { var s = Plugin.Get<StatusFeature>(); if (s != null && s.Enabled.Value) s.OnDecoration(sender, f); }
                    break;

                case "X":
                    // only the host controls the tree, so a random player
                    // can't change everyone's game by claiming the message
                    if (sender == HostSteamId && !IsHost)
                    { var x = Plugin.Get<XmasTreeFeature>(); if (x != null && x.Enabled.Value) x.OnRemote(f); }
                    break;
                case "Z":
                    ChatDelete.OnRemote(sender, f);
                    break;
                case "B":
                    BoardTools.OnRemoteColour(sender, f);
                    break;

                case "Q":
                    { var q = Plugin.Get<StudyFeature>(); if (q != null && q.Enabled.Value) q.OnRemote(sender, f); }
                    break;

                case "A":
                    { var a = Plugin.Get<SeasonFeature>(); if (a != null && a.Enabled.Value) a.OnAngel(sender, f); }
                    break;

                case "O":
                    { var o = Plugin.Get<SocialFeature>(); if (o != null && o.Enabled.Value) o.OnRemote(sender, f); }
                    break;
                case "L":
                    { var j = Plugin.Get<SocialFeature>(); if (j != null && j.Enabled.Value) j.OnInfo(sender, f); }
                    break;

                case "Y":
                    { var t = Plugin.Get<ChatPlusFeature>(); if (t != null && t.Enabled.Value) t.OnTyping(sender); }
                    break;

                case "C":
                    { var c = Plugin.Get<CampFeature>(); if (c != null && c.Enabled.Value) c.OnRemote(sender, f); }
                    break;

                case "W":
                case "T":
                    // ignored on purpose
                    break;

                case "V":
                    break;

                default:
                    { var m = Plugin.Get<ModerationFeature>(); if (m != null && m.Enabled.Value) m.HandleControl(sender, payload); }
                    break;
            }
        }

        /// <summary>Takes the marker and the closing tag off a control line.</summary>
        public static string StripControl(string text)
        {
            string body = text.Substring(Marker.Length);
            if (body.EndsWith(Tail, System.StringComparison.Ordinal))
                body = body.Substring(0, body.Length - Tail.Length);
            return body;
        }
    }

    /// <summary>
    /// Runs for every incoming chat line. A marker line is one of ours:
    /// do the job and swallow it. Normal lines get the block and mute check.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(TextChannelManager), "SendMessageAsync_Original_0")]
    static class ChatReceivePatch
    {
        static bool Prefix(byte[] textBytes, bool isLocal, string playerID, PurrNet.RPCInfo info)
        {
            try
            {
                string text = System.Text.Encoding.Unicode.GetString(textBytes);
                string sender = GtNet.SenderSteamId(info);
                if (string.IsNullOrEmpty(sender)) sender = playerID; // offline / editor

                if (text.StartsWith(GtNet.Marker, System.StringComparison.Ordinal))
                {
                    GtNet.Dispatch(sender, GtNet.StripControl(text));
                    return false;
                }

                var mod = Plugin.Get<ModerationFeature>();
                if (mod != null && mod.Enabled.Value)
                    return mod.AllowMessage(sender, isLocal);
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("receive patch: " + e.Message); }
            return true;
        }
    }

    /// <summary>
    /// Host only. For every incoming "SendMessageAsync", work out who sent it,
    /// judge it, and return whether the server should let it through.
    /// </summary>
    internal static class ChatRelayPatch
    {
        static bool _warned;

        /// <summary>Patches the RPC check the server runs on incoming packets.</summary>
        public static void Apply(HarmonyLib.Harmony h)
        {
            try
            {
                var gen = HarmonyLib.AccessTools.Method(typeof(PurrNet.NetworkIdentity),
                    "ValidateIncomingRPC", null, null);
                if (gen == null) { Plugin.Log.LogWarning("Relay filter: ValidateIncomingRPC not found."); return; }
                var m = gen.MakeGenericMethod(typeof(PurrNet.RPCPacket));
                h.Patch(m, prefix: new HarmonyLib.HarmonyMethod(
                    typeof(ChatRelayPatch).GetMethod("Prefix",
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                Plugin.Log.LogInfo("Host-side chat filter installed.");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Relay filter could not be installed: " + e.Message);
            }
        }

        static bool Prefix(object __instance, PurrNet.RPCInfo info,
            PurrNet.RPCSignature signature, PurrNet.RPCPacket data, bool asServer)
        {
            try
            {
                // only this method, only as the server, only chat
                if (!asServer) return true;
                if (!(__instance is TextChannelManager)) return true;
                if (signature.rpcName != "SendMessageAsync") return true;
                if (!GtNet.IsHost) return true;

                var mod = Plugin.Get<ModerationFeature>();
                if (mod == null || !mod.Enabled.Value) return true;

                if (!TryRead(data, out string text, out bool isLocal)) return true;
                string sender = GtNet.SenderSteamId(info);
                if (string.IsNullOrEmpty(sender)) return true;

                if (text.StartsWith(GtNet.Marker, System.StringComparison.Ordinal))
                {
                    string body = GtNet.StripControl(text);
                    // the host's own control lines go out, all but Q
                    if (sender == GtNet.HostSteamId
                        && !body.StartsWith("Q|", System.StringComparison.Ordinal)) return true;
                    // safe to let through: nothing for anyone to act on
                    if (body.StartsWith("D|", System.StringComparison.Ordinal)) return true;
                    if (body.StartsWith("C|", System.StringComparison.Ordinal)) return true;
                    if (body.StartsWith("Y|", System.StringComparison.Ordinal)) return true;
                    if (body.StartsWith("Z|", System.StringComparison.Ordinal)) return true;
                    if (body.StartsWith("B|", System.StringComparison.Ordinal)) return true;
                    if (body.StartsWith("P|", System.StringComparison.Ordinal)) return true;
                    if (body.StartsWith("O|", System.StringComparison.Ordinal)
                        && !body.StartsWith("O|S|", System.StringComparison.Ordinal)) return true;
                    // everything else is stopped here; Q lines are handled by the host first
                    if (body.StartsWith("Q|", System.StringComparison.Ordinal)) mod.HandleControl(sender, body);
                    return false;
                }

                // normal line: the sender's own check can be patched out,
                // so ask again here where it can't be bypassed
                if (ModerationFeature.IsRulesCommand(text)) mod.AnswerRules();
                if (!mod.AllowRelayed(sender, isLocal)) return false;
                return true;
            }
            catch (System.Exception e)
            {
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("Relay filter error (messages are let through): " + e.Message); }
                return true; // never let our bug kill chat
            }
        }

        // Reads the arguments of a chat RPCPacket, then puts the packer
        // back where it was so the game can read them again.
        static bool TryRead(PurrNet.RPCPacket pkt, out string text, out bool isLocal)
        {
            text = null; isLocal = false;
            var p = pkt.data.packer;
            int mark = p.positionInBits;
            try
            {
                byte[] textBytes = null;
                byte[] nameBytes = null;
                bool local = false;
                Vector3 pos = default(Vector3);
                string playerId = null;

                // order has to match SendMessageAsync's writes
                PurrNet.Packing.Packer<byte[]>.Read(p, ref textBytes);
                PurrNet.Packing.Packer<byte[]>.Read(p, ref nameBytes);
                PurrNet.Packing.Packer<bool>.Read(p, ref local);
                PurrNet.Packing.Packer<Vector3>.Read(p, ref pos);
                PurrNet.Packing.Packer<string>.Read(p, ref playerId);

                if (textBytes == null)
                    return false;
                // decode exactly as the receiving side does, whatever the size,
                // so every line that reaches the players gets judged here
                text = System.Text.Encoding.Unicode.GetString(textBytes);
                isLocal = local;
                return true;
            }
            catch { return false; }
            finally { try { p.SetBitPosition(mark); } catch { } }
        }
    }
}
