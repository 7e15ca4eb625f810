// Stand-in for Steamworks.NET's SteamNetworkingMessages (not Valve's or Steamworks.NET's code):
// messages between two players through the stand-in server, with session requests; received
// messages are handed out as unmanaged SteamNetworkingMessage_t blocks that Release frees.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Steamworks
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SteamNetworkingIdentity
    {
        private ulong m_steamID64;

        public void SetSteamID(CSteamID id)
        {
            m_steamID64 = id.m_SteamID;
        }

        public CSteamID GetSteamID() => new CSteamID(m_steamID64);

        public override string ToString() => "steamid:" + m_steamID64;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SteamNetworkingMessage_t
    {
        public IntPtr m_pData;
        public int m_cbSize;
        public SteamNetworkingIdentity m_identityPeer;
        public int m_nChannel;
        public long m_nMessageNumber;

        /// <summary>Frees a message handed out by ReceiveMessagesOnChannel.</summary>
        public static void Release(IntPtr msg)
        {
            if (msg == IntPtr.Zero) return;
            var m = Marshal.PtrToStructure<SteamNetworkingMessage_t>(msg);
            if (m.m_pData != IntPtr.Zero) Marshal.FreeHGlobal(m.m_pData);
            Marshal.FreeHGlobal(msg);
        }
    }

    /// <summary>Posted when a player we have no session with sends us a message.</summary>
    public struct SteamNetworkingMessagesSessionRequest_t
    {
        public SteamNetworkingIdentity m_identityRemote;
    }

    public static class SteamNetworkingUtils
    {
        public static void InitRelayNetworkAccess()
        {
            StandInLink.Require();
        }
    }

    public static class SteamNetworkingMessages
    {
        private sealed class Msg
        {
            public ulong From;
            public int Channel;
            public byte[] Data;
        }

        // Per channel, messages from accepted peers, in arrival order.
        private static readonly Dictionary<int, Queue<Msg>> Inbox = new Dictionary<int, Queue<Msg>>();
        // Messages from peers without a session yet, held until accepted.
        private static readonly Dictionary<ulong, List<Msg>> Pending = new Dictionary<ulong, List<Msg>>();
        private static readonly HashSet<ulong> Sessions = new HashSet<ulong>();
        private static long _number;

        /// <summary>Sends to another player; sending opens our side of the session.</summary>
        public static EResult SendMessageToUser(ref SteamNetworkingIdentity identityRemote, IntPtr pubData, uint cubData, int nSendFlags, int nRemoteChannel)
        {
            StandInLink.Require();
            ulong to = identityRemote.GetSteamID().m_SteamID;
            if (to == 0) return EResult.k_EResultInvalidParam;
            var bytes = new byte[cubData];
            if (cubData > 0) Marshal.Copy(pubData, bytes, 0, (int)cubData);
            Sessions.Add(to);
            try
            {
                StandInLink.Send(new JsonObject
                {
                    ["t"] = "p2p",
                    ["to"] = to.ToString(),
                    ["ch"] = nRemoteChannel,
                    ["data"] = Convert.ToBase64String(bytes),
                });
            }
            catch (Exception)
            {
                return EResult.k_EResultNoConnection;
            }
            return EResult.k_EResultOK;
        }

        public static bool AcceptSessionWithUser(ref SteamNetworkingIdentity identityRemote)
        {
            ulong from = identityRemote.GetSteamID().m_SteamID;
            List<Msg> held;
            if (!Pending.TryGetValue(from, out held)) return Sessions.Contains(from);
            Pending.Remove(from);
            Sessions.Add(from);
            foreach (var m in held) Box(m.Channel).Enqueue(m);
            return true;
        }

        /// <summary>Hands out up to maxMessages messages of the channel; each must be Released.</summary>
        public static int ReceiveMessagesOnChannel(int nLocalChannel, IntPtr[] ppOutMessages, int nMaxMessages)
        {
            StandInLink.Require();
            var q = Box(nLocalChannel);
            int n = 0;
            while (n < nMaxMessages && n < ppOutMessages.Length && q.Count > 0)
            {
                Msg m = q.Dequeue();
                var s = new SteamNetworkingMessage_t
                {
                    m_pData = Marshal.AllocHGlobal(Math.Max(1, m.Data.Length)),
                    m_cbSize = m.Data.Length,
                    m_nChannel = m.Channel,
                    m_nMessageNumber = ++_number,
                };
                s.m_identityPeer.SetSteamID(new CSteamID(m.From));
                Marshal.Copy(m.Data, 0, s.m_pData, m.Data.Length);
                IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf<SteamNetworkingMessage_t>());
                Marshal.StructureToPtr(s, p, false);
                ppOutMessages[n++] = p;
            }
            return n;
        }

        // Main thread, from the link's pump.
        internal static void Arrive(JsonObject m)
        {
            var msg = new Msg
            {
                From = ulong.Parse((string)m["from"]),
                Channel = (int)m["ch"],
                Data = Convert.FromBase64String((string)m["data"] ?? string.Empty),
            };
            if (Sessions.Contains(msg.From))
            {
                Box(msg.Channel).Enqueue(msg);
                return;
            }
            List<Msg> held;
            bool first = !Pending.TryGetValue(msg.From, out held);
            if (first) Pending[msg.From] = held = new List<Msg>();
            held.Add(msg);
            if (first)
            {
                var req = new SteamNetworkingMessagesSessionRequest_t();
                req.m_identityRemote.SetSteamID(new CSteamID(msg.From));
                Callback<SteamNetworkingMessagesSessionRequest_t>.Post(req);
            }
        }

        internal static void Reset()
        {
            Inbox.Clear();
            Pending.Clear();
            Sessions.Clear();
        }

        private static Queue<Msg> Box(int channel)
        {
            Queue<Msg> q;
            if (!Inbox.TryGetValue(channel, out q)) Inbox[channel] = q = new Queue<Msg>();
            return q;
        }
    }
}
