// Stand-in for PurrNet's session over the stand-in server (not PurrNet's code): the lobby this
// player is in is its network session (the lobby owner hosts it), its members are the players.
// RPCs go to the host, are checked there by ValidateIncomingRPC and run on every player.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using PurrLobby;
using PurrNet.Packing;
using Steamworks;

namespace PurrNet
{
    public static class StandInNet
    {
        private sealed class Member
        {
            public PlayerID Id;
            public ulong SteamId;
            public string Name;
        }

        private static bool _init;
        private static ulong _lobby;
        private static WorldLobby _rec;
        private static readonly List<Member> Members = new List<Member>();
        private static string _leftReason;

        /// <summary>This player joined a lobby (hosted or joined); fired before PlayerJoined for its members.</summary>
        public static event Action<Lobby> LobbyJoined;
        /// <summary>This player is out of its lobby: reason "left", "closed" (the host left) or "kicked".</summary>
        public static event Action<string> LobbyLeft;
        /// <summary>Lobby data or member data changed.</summary>
        public static event Action<Lobby> LobbyUpdated;
        /// <summary>A player (also this one, and those already there when joining) is in the session.</summary>
        public static event Action<PlayerID, ulong, string> PlayerJoined;
        /// <summary>A player left the session.</summary>
        public static event Action<PlayerID, ulong, string> PlayerLeft;

        /// <summary>The message of the last failed Host/Join.</summary>
        public static string LastError { get; private set; }

        public static bool InSession
        {
            get { Init(); return _lobby != 0; }
        }

        public static bool IsHost
        {
            get { Init(); return _rec != null && _rec.Owner == StandInLink.MySteamId; }
        }

        public static PlayerID? LocalPlayer
        {
            get { Init(); return Members.Where(m => m.SteamId == StandInLink.MySteamId).Select(m => (PlayerID?)m.Id).FirstOrDefault(); }
        }

        public static PlayerID? HostPlayer
        {
            get { Init(); return _rec == null ? null : Members.Where(m => m.SteamId == _rec.Owner).Select(m => (PlayerID?)m.Id).FirstOrDefault(); }
        }

        /// <summary>The session's players in join order.</summary>
        public static List<PlayerID> Players
        {
            get { Init(); return Members.Select(m => m.Id).ToList(); }
        }

        public static ulong SteamIdOf(PlayerID player)
        {
            Init();
            return Members.Where(m => m.Id == player).Select(m => m.SteamId).FirstOrDefault();
        }

        public static string NameOf(PlayerID player)
        {
            Init();
            return Members.Where(m => m.Id == player).Select(m => m.Name).FirstOrDefault();
        }

        public static PlayerID? PlayerOf(ulong steamId)
        {
            Init();
            return Members.Where(m => m.SteamId == steamId).Select(m => (PlayerID?)m.Id).FirstOrDefault();
        }

        /// <summary>The lobby this player is in, or null.</summary>
        public static Lobby? CurrentLobby
        {
            get { Init(); return _rec != null ? ToLobby(_rec) : (Lobby?)null; }
        }

        /// <summary>Creates a lobby and hosts its session; returns the lobby id, or null (LastError).</summary>
        public static string Host(string lobbyName, int maxPlayers, Dictionary<string, string> properties = null, string code = null)
        {
            Init();
            var data = new JsonObject();
            if (properties != null) foreach (var kv in properties) data[kv.Key] = kv.Value;
            try
            {
                JsonObject r = StandInLink.Request(new JsonObject
                {
                    ["t"] = "create",
                    ["name"] = lobbyName ?? string.Empty,
                    ["max"] = maxPlayers,
                    ["code"] = code,
                    ["data"] = data,
                });
                LastError = null;
                StandInLink.Pump();
                return (string)r["lobby"];
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return null;
            }
        }

        /// <summary>Joins a lobby by id, code or name; false when it failed (LastError).</summary>
        public static bool Join(string lobby)
        {
            Init();
            try
            {
                StandInLink.Request(new JsonObject { ["t"] = "join", ["lobby"] = lobby ?? string.Empty });
                LastError = null;
                StandInLink.Pump();
                return true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return false;
            }
        }

        /// <summary>Leaves the lobby (a host leaving closes it for everyone).</summary>
        public static void Leave()
        {
            Init();
            if (!StandInLink.IsConnected) return;
            StandInLink.Request(new JsonObject { ["t"] = "leave" });
            StandInLink.Pump();
        }

        /// <summary>Host only: closes a player's connection (they leave the lobby, reason "kicked").</summary>
        public static bool Kick(PlayerID player)
        {
            Init();
            if (!IsHost) return false;
            try
            {
                StandInLink.Request(new JsonObject { ["t"] = "kick", ["pid"] = (int)player.id });
                StandInLink.Pump();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static Lobby ToLobby(WorldLobby l)
        {
            World w = StandInLink.World;
            var lobby = new Lobby
            {
                Name = l.Name,
                LobbyId = l.Id.ToString(),
                Code = l.Code,
                MaxPlayers = l.Max,
                OwnerId = l.Owner.ToString(),
                IsOwner = l.Owner == StandInLink.MySteamId,
                IsValid = true,
                Properties = new Dictionary<string, string>(l.Data),
                Members = new List<LobbyUser>(),
            };
            foreach (var m in l.Members)
            {
                var p = w.Player(m.Id);
                lobby.Members.Add(new LobbyUser
                {
                    Id = m.Id.ToString(),
                    DisplayName = p != null ? p.Name : m.Id.ToString(),
                    PlayerId = new PlayerID((ushort)m.Pid),
                    IsOwner = m.Id == l.Owner,
                    Data = new Dictionary<string, string>(m.Data),
                });
            }
            return lobby;
        }

        // ------------------------------------------------------------ session from the snapshots

        private static void Init()
        {
            if (_init) return;
            _init = true;
            StandInLink.WorldChanged += OnWorld;
            StandInLink.On("left", m => _leftReason = (string)m["reason"]);
            StandInLink.On("rpc.in", OnRpcIn);
            StandInLink.On("rpc.exec", OnRpcExec);
            if (StandInLink.IsConnected) OnWorld(StandInLink.World);
        }

        private static void OnWorld(World w)
        {
            ulong me = StandInLink.MySteamId;
            WorldPlayer self = w.Player(me);
            ulong lobby = self != null ? self.Lobby : 0;
            WorldLobby rec = lobby != 0 ? w.Lobby(lobby) : null;
            if (rec == null) lobby = 0;

            if (lobby != _lobby)
            {
                if (_lobby != 0)
                {
                    string reason = _leftReason ?? "left";
                    _lobby = 0;
                    _rec = null;
                    Members.Clear();
                    LobbyLeft?.Invoke(reason);
                }
                _leftReason = null;
                if (lobby == 0) return;
                _lobby = lobby;
                _rec = rec;
                LobbyJoined?.Invoke(ToLobby(rec));
            }
            else if (lobby == 0)
            {
                return;
            }

            bool dataChanged = !SameData(_rec, rec);
            _rec = rec;
            foreach (var gone in Members.Where(m => !rec.Members.Any(x => x.Id == m.SteamId)).ToList())
            {
                Members.Remove(gone);
                PlayerLeft?.Invoke(gone.Id, gone.SteamId, gone.Name);
            }
            foreach (var wm in rec.Members.OrderBy(x => x.Pid))
            {
                if (Members.Any(m => m.SteamId == wm.Id)) continue;
                var p = w.Player(wm.Id);
                var m = new Member { Id = new PlayerID((ushort)wm.Pid), SteamId = wm.Id, Name = p != null ? p.Name : wm.Id.ToString() };
                Members.Add(m);
                PlayerJoined?.Invoke(m.Id, m.SteamId, m.Name);
            }
            if (dataChanged) LobbyUpdated?.Invoke(ToLobby(rec));
        }

        private static bool SameData(WorldLobby a, WorldLobby b)
        {
            if (a == null || b == null) return a == b;
            if (!Same(a.Data, b.Data) || a.Members.Count != b.Members.Count) return false;
            for (int i = 0; i < a.Members.Count; i++)
                if (a.Members[i].Id != b.Members[i].Id || !Same(a.Members[i].Data, b.Members[i].Data)) return false;
            return true;
        }

        private static bool Same(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            return a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && v == kv.Value);
        }

        // ------------------------------------------------------------ RPCs

        internal static void SendRpc(NetworkIdentity ni, RPCSignature sig, object[] args)
        {
            Init();
            MethodInfo body = ni.Body(sig.rpcName, sig.rpcIndex);
            ParameterInfo[] ps = body.GetParameters();
            int n = ArgCount(ps);
            var packer = new BitPacker();
            for (int i = 0; i < n; i++)
            {
                Type t = ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType() : ps[i].ParameterType;
                object v = i < args.Length ? args[i] : (ps[i].HasDefaultValue ? ps[i].DefaultValue : (t.IsValueType ? Activator.CreateInstance(t) : null));
                Packer.Write(packer, t, v);
            }
            byte[] bytes = packer.ToByteArray();
            int bits = packer.lengthInBits;
            string key = ni.networkKey;
            PlayerID me = LocalPlayer ?? default(PlayerID);

            if (sig.runLocally) Run(ni, body, new BitPacker(bytes, bits), new RPCInfo { sender = me, asServer = false });

            if (!InSession || !StandInLink.IsConnected)
            {
                // Alone, outside a session: this player is its own host.
                var pkt = Packet(key, sig, me, bytes, bits);
                if (!ni.ValidateIncomingRPC<RPCPacket>(new RPCInfo { sender = me, asServer = true }, sig, pkt, true)) return;
                if (sig.runLocally) return;
                if (sig.type == RPCType.TargetRPC && sig.target != me) return;
                Run(ni, body, new BitPacker(bytes, bits), new RPCInfo { sender = me, asServer = sig.type == RPCType.ServerRPC });
                return;
            }

            var msg = new JsonObject
            {
                ["t"] = "rpc",
                ["key"] = key,
                ["data"] = Convert.ToBase64String(bytes),
                ["bits"] = bits,
            };
            WriteSig(msg, sig);
            StandInLink.Send(msg);
        }

        // Host: a player's RPC arrives; check it, then run it here or send it out.
        private static void OnRpcIn(JsonObject m)
        {
            if (!IsHost) return;
            RPCSignature sig = ReadSig(m);
            var sender = new PlayerID((ushort)(int)m["pid"]);
            NetworkIdentity ni = Target(m, sig, out string key, out byte[] bytes, out int bits);
            if (ni == null) return;
            RPCPacket pkt = Packet(key, sig, sender, bytes, bits);
            bool ok;
            try { ok = ni.ValidateIncomingRPC<RPCPacket>(new RPCInfo { sender = sender, asServer = true }, sig, pkt, true); }
            catch (Exception e) { UnityEngine.Debug.LogError("[net] ValidateIncomingRPC failed: " + e.Message); ok = false; }
            if (!ok) return;

            if (sig.type == RPCType.ServerRPC)
            {
                if (sig.runLocally && sender == LocalPlayer) return;
                Run(ni, ni.Body(sig.rpcName, sig.rpcIndex), new BitPacker(bytes, bits), new RPCInfo { sender = sender, asServer = true });
                return;
            }
            var fwd = new JsonObject
            {
                ["t"] = "rpc.out",
                ["key"] = key,
                ["data"] = (string)m["data"],
                ["bits"] = bits,
                ["pid"] = (int)sender.id,
            };
            WriteSig(fwd, sig);
            var targets = new JsonArray();
            foreach (var mem in Members)
            {
                if (sig.type == RPCType.TargetRPC && mem.Id != sig.target) continue;
                if (sig.excludeOwner && ni.owner.HasValue && mem.Id == ni.owner.Value) continue;
                targets.Add((int)mem.Id.id);
            }
            fwd["targets"] = targets;
            StandInLink.Send(fwd);
        }

        // An RPC message's object, data and bit count; an unknown object is logged and gives null.
        private static NetworkIdentity Target(JsonObject m, RPCSignature sig, out string key, out byte[] bytes, out int bits)
        {
            key = (string)m["key"];
            bytes = Convert.FromBase64String((string)m["data"]);
            bits = (int)m["bits"];
            NetworkIdentity ni = NetworkIdentity.Find(key);
            if (ni == null) UnityEngine.Debug.LogWarning("[net] RPC " + sig.rpcName + " for unknown object " + key + " dropped");
            return ni;
        }

        // Every player: the host relays a checked RPC.
        private static void OnRpcExec(JsonObject m)
        {
            if (!InSession) return;
            RPCSignature sig = ReadSig(m);
            var sender = new PlayerID((ushort)(int)m["pid"]);
            if (sig.runLocally && LocalPlayer.HasValue && sender == LocalPlayer.Value) return;
            NetworkIdentity ni = Target(m, sig, out string key, out byte[] bytes, out int bits);
            if (ni == null) return;
            var info = new RPCInfo { sender = sender, asServer = false };
            if (!ni.ValidateIncomingRPC<RPCPacket>(info, sig, Packet(key, sig, sender, bytes, bits), false)) return;
            Run(ni, ni.Body(sig.rpcName, sig.rpcIndex), new BitPacker(bytes, bits), info);
        }

        private static RPCPacket Packet(string key, RPCSignature sig, PlayerID sender, byte[] bytes, int bits)
        {
            return new RPCPacket
            {
                networkKey = key,
                rpcName = sig.rpcName,
                rpcIndex = sig.rpcIndex,
                senderId = sender,
                data = new RPCData { packer = new BitPacker(bytes, bits) },
            };
        }

        private static int ArgCount(ParameterInfo[] ps)
        {
            return ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(RPCInfo) ? ps.Length - 1 : ps.Length;
        }

        // Unpacks the arguments and runs the body, with the RPCInfo last when it takes one.
        private static void Run(NetworkIdentity ni, MethodInfo body, BitPacker packer, RPCInfo info)
        {
            ParameterInfo[] ps = body.GetParameters();
            int n = ArgCount(ps);
            var call = new object[ps.Length];
            try
            {
                for (int i = 0; i < n; i++) call[i] = Packer.Read(packer, ps[i].ParameterType);
                if (n < ps.Length) call[n] = info;
                body.Invoke(ni, call);
            }
            catch (TargetInvocationException e)
            {
                UnityEngine.Debug.LogError("[net] RPC " + body.Name + " threw: " + e.InnerException);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("[net] RPC " + body.Name + " could not run: " + e.Message);
            }
        }

        private static void WriteSig(JsonObject m, RPCSignature sig)
        {
            m["name"] = sig.rpcName;
            m["idx"] = sig.rpcIndex;
            m["type"] = (int)sig.type;
            m["own"] = sig.requireOwnership;
            m["srv"] = sig.requireServer;
            m["local"] = sig.runLocally;
            m["exo"] = sig.excludeOwner;
            m["target"] = (int)sig.target.id;
        }

        private static RPCSignature ReadSig(JsonObject m)
        {
            return new RPCSignature
            {
                rpcName = (string)m["name"],
                rpcIndex = (int)m["idx"],
                type = (RPCType)(int)m["type"],
                requireOwnership = (bool)m["own"],
                requireServer = (bool)m["srv"],
                runLocally = (bool)m["local"],
                excludeOwner = (bool)m["exo"],
                target = new PlayerID((ushort)(int)m["target"]),
            };
        }
    }
}
