// Stand-in for Steam's backend and the game's lobby/relay service (not Valve's or PurrNet's code):
// players with Steam ids and names, lobbies with data and member data, the RPC relay through
// the lobby's host, and messages between players. Compiled into the server and, for offline
// play, into the Steamworks stand-in (one player alone, in-process).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace StandIn.Backend
{
    /// <summary>One connected player's way back: the hub calls Send with each message for them.</summary>
    internal interface IHubClient
    {
        void Send(JsonObject message);
    }

    /// <summary>
    /// All state of the backend. Every message from a client goes through Handle (thread-safe).
    /// Changes are followed by a "world" snapshot to every client, then the reply.
    /// </summary>
    internal sealed class Hub
    {
        private sealed class Player
        {
            public ulong Id;
            public string Name;
            public IHubClient Client;
            public ulong Lobby;
        }

        private sealed class Member
        {
            public ulong Id;
            public int Pid;
            public Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        private sealed class LobbyRec
        {
            public ulong Id;
            public string Name;
            public string Code;
            public int Max;
            public ulong Owner;
            public Dictionary<string, string> Data = new Dictionary<string, string>();
            public List<Member> Members = new List<Member>();
            public int NextPid = 1;
        }

        public const ulong SteamIdBase = 76561197960265728UL;
        private const ulong LobbyIdBase = 109775240917000000UL;

        private readonly object _lock = new object();
        private readonly Dictionary<IHubClient, Player> _players = new Dictionary<IHubClient, Player>();
        private readonly Dictionary<ulong, LobbyRec> _lobbies = new Dictionary<ulong, LobbyRec>();
        private readonly Random _rng = new Random();
        private ulong _nextLobby;

        /// <summary>Printed lines (connects, lobbies); the server writes them to its console.</summary>
        public Action<string> Log = s => { };

        public Hub()
        {
            _nextLobby = LobbyIdBase + (ulong)_rng.Next(1000, 900000) * 100UL;
        }

        /// <summary>The Steam id a name gets: the same name always gets the same id.</summary>
        public static ulong IdForName(string name)
        {
            uint h = 2166136261;
            foreach (char c in (name ?? string.Empty).ToLowerInvariant())
            {
                h ^= c;
                h *= 16777619;
            }
            return SteamIdBase + (h & 0x7FFFFFFF);
        }

        public void Handle(IHubClient client, JsonObject m)
        {
            lock (_lock)
            {
                string t = (string)m["t"];
                JsonObject reply = new JsonObject();
                bool changed = false;
                Player me;
                _players.TryGetValue(client, out me);
                if (t != "hello" && me == null)
                {
                    reply["error"] = "say hello first";
                }
                else
                {
                    try
                    {
                        changed = Do(client, me, t, m, reply);
                    }
                    catch (Exception e)
                    {
                        reply["error"] = e.Message;
                    }
                }
                if (changed) BroadcastWorld();
                if (m["rid"] != null)
                {
                    reply["t"] = "reply";
                    reply["rid"] = m["rid"].DeepClone();
                    client.Send(reply);
                }
            }
        }

        /// <summary>A client went away: it leaves its lobby and the player list.</summary>
        public void Disconnected(IHubClient client)
        {
            lock (_lock)
            {
                Player p;
                if (!_players.TryGetValue(client, out p)) return;
                LeaveLobby(p, "left");
                _players.Remove(client);
                Log(p.Name + " (" + p.Id + ") disconnected");
                BroadcastWorld();
            }
        }

        // Runs one request; returns true when the world changed.
        private bool Do(IHubClient client, Player me, string t, JsonObject m, JsonObject reply)
        {
            switch (t)
            {
                case "hello":
                    {
                        string name = ((string)m["name"] ?? "Player").Trim();
                        if (name.Length == 0) name = "Player";
                        ulong id = IdForName(name);
                        while (_players.Values.Any(p => p.Id == id)) id++;
                        if (me != null) LeaveLobby(me, "left");
                        _players[client] = new Player { Id = id, Name = name, Client = client };
                        reply["id"] = id.ToString();
                        reply["name"] = name;
                        Log(name + " connected as " + id);
                        return true;
                    }
                case "create":
                    {
                        LeaveLobby(me, "left");
                        var l = new LobbyRec
                        {
                            Id = _nextLobby++,
                            Name = (string)m["name"] ?? string.Empty,
                            Max = Math.Max(1, (int?)m["max"] ?? 8),
                            Owner = me.Id,
                        };
                        string code = (string)m["code"];
                        l.Code = string.IsNullOrEmpty(code) ? NewCode() : code;
                        if (m["data"] is JsonObject d)
                            foreach (var kv in d) l.Data[kv.Key] = (string)kv.Value ?? string.Empty;
                        _lobbies[l.Id] = l;
                        AddMember(l, me);
                        reply["lobby"] = l.Id.ToString();
                        Log(me.Name + " created lobby " + l.Id + " \"" + l.Name + "\" (code " + l.Code + ", max " + l.Max + ")");
                        return true;
                    }
                case "join":
                    {
                        LobbyRec l = FindLobby((string)m["lobby"]);
                        if (l == null) { reply["error"] = "no such lobby"; return false; }
                        if (me.Lobby == l.Id) { reply["lobby"] = l.Id.ToString(); return false; }
                        if (l.Members.Count >= l.Max) { reply["error"] = "lobby is full"; return false; }
                        LeaveLobby(me, "left");
                        AddMember(l, me);
                        reply["lobby"] = l.Id.ToString();
                        Log(me.Name + " joined lobby " + l.Id);
                        return true;
                    }
                case "leave":
                    return LeaveLobby(me, "left");
                case "list":
                    {
                        var arr = new JsonArray();
                        foreach (var l in _lobbies.Values) arr.Add(LobbyJson(l));
                        reply["lobbies"] = arr;
                        return false;
                    }
                case "setdata":
                    {
                        LobbyRec l = Lobby(m);
                        if (l == null || l.Owner != me.Id) { reply["error"] = "not the lobby owner"; return false; }
                        Set(l.Data, (string)m["key"], (string)m["value"]);
                        return true;
                    }
                case "setmember":
                    {
                        LobbyRec l = Lobby(m);
                        Member mem = l?.Members.FirstOrDefault(x => x.Id == me.Id);
                        if (mem == null) { reply["error"] = "not a member"; return false; }
                        Set(mem.Data, (string)m["key"], (string)m["value"]);
                        return true;
                    }
                case "p2p":
                    {
                        ulong to;
                        ulong.TryParse((string)m["to"], out to);
                        Player target = _players.Values.FirstOrDefault(p => p.Id == to);
                        if (target == null) { reply["error"] = "no such player"; return false; }
                        var fwd = new JsonObject
                        {
                            ["t"] = "p2p",
                            ["from"] = me.Id.ToString(),
                            ["ch"] = (int?)m["ch"] ?? 0,
                            ["data"] = (string)m["data"],
                        };
                        target.Client.Send(fwd);
                        return false;
                    }
                case "rpc":
                    {
                        // A player's RPC goes to the host of their lobby.
                        LobbyRec l;
                        if (!_lobbies.TryGetValue(me.Lobby, out l)) { reply["error"] = "not in a lobby"; return false; }
                        Member mem = l.Members.First(x => x.Id == me.Id);
                        Player host = _players.Values.FirstOrDefault(p => p.Id == l.Owner);
                        if (host == null) return false;
                        var fwd = (JsonObject)m.DeepClone();
                        fwd.Remove("rid");
                        fwd["t"] = "rpc.in";
                        fwd["pid"] = mem.Pid;
                        fwd["from"] = me.Id.ToString();
                        host.Client.Send(fwd);
                        return false;
                    }
                case "rpc.out":
                    {
                        // The host sends a checked RPC out to everyone (or to the targets).
                        LobbyRec l;
                        if (!_lobbies.TryGetValue(me.Lobby, out l) || l.Owner != me.Id) { reply["error"] = "not the host"; return false; }
                        HashSet<int> targets = null;
                        if (m["targets"] is JsonArray ta) targets = new HashSet<int>(ta.Select(x => (int)x));
                        var fwd = (JsonObject)m.DeepClone();
                        fwd.Remove("rid");
                        fwd.Remove("targets");
                        fwd["t"] = "rpc.exec";
                        foreach (var mem in l.Members.ToList())
                        {
                            if (targets != null && !targets.Contains(mem.Pid)) continue;
                            Player p = _players.Values.FirstOrDefault(x => x.Id == mem.Id);
                            if (p != null) p.Client.Send((JsonObject)fwd.DeepClone());
                        }
                        return false;
                    }
                case "kick":
                    {
                        LobbyRec l;
                        if (!_lobbies.TryGetValue(me.Lobby, out l) || l.Owner != me.Id) { reply["error"] = "not the host"; return false; }
                        int pid = (int?)m["pid"] ?? -1;
                        Member mem = l.Members.FirstOrDefault(x => x.Pid == pid);
                        if (mem == null || mem.Id == me.Id) { reply["error"] = "no such player"; return false; }
                        Player p = _players.Values.First(x => x.Id == mem.Id);
                        Log(me.Name + " closed the connection of " + p.Name);
                        return LeaveLobby(p, "kicked");
                    }
            }
            reply["error"] = "unknown request " + t;
            return false;
        }

        private LobbyRec Lobby(JsonObject m)
        {
            ulong id;
            LobbyRec l;
            return ulong.TryParse((string)m["lobby"], out id) && _lobbies.TryGetValue(id, out l) ? l : null;
        }

        // By id, then code, then name (case-insensitive).
        private LobbyRec FindLobby(string key)
        {
            key = (key ?? string.Empty).Trim();
            ulong id;
            LobbyRec l;
            if (ulong.TryParse(key, out id) && _lobbies.TryGetValue(id, out l)) return l;
            return _lobbies.Values.FirstOrDefault(x => string.Equals(x.Code, key, StringComparison.OrdinalIgnoreCase))
                ?? _lobbies.Values.FirstOrDefault(x => string.Equals(x.Name, key, StringComparison.OrdinalIgnoreCase));
        }

        private string NewCode()
        {
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            while (true)
            {
                var c = new char[6];
                for (int i = 0; i < c.Length; i++) c[i] = chars[_rng.Next(chars.Length)];
                string code = new string(c);
                if (!_lobbies.Values.Any(x => x.Code == code)) return code;
            }
        }

        private static void Set(Dictionary<string, string> d, string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return;
            if (string.IsNullOrEmpty(value)) d.Remove(key); else d[key] = value;
        }

        private void AddMember(LobbyRec l, Player p)
        {
            l.Members.Add(new Member { Id = p.Id, Pid = l.NextPid++ });
            p.Lobby = l.Id;
        }

        // Takes the player out of their lobby; when the owner leaves, the lobby closes.
        private bool LeaveLobby(Player p, string reason)
        {
            LobbyRec l;
            if (p == null || p.Lobby == 0 || !_lobbies.TryGetValue(p.Lobby, out l)) return false;
            l.Members.RemoveAll(x => x.Id == p.Id);
            p.Lobby = 0;
            p.Client.Send(new JsonObject { ["t"] = "left", ["lobby"] = l.Id.ToString(), ["reason"] = reason });
            if (l.Owner == p.Id)
            {
                _lobbies.Remove(l.Id);
                Log("lobby " + l.Id + " closed");
                foreach (var mem in l.Members)
                {
                    Player o = _players.Values.FirstOrDefault(x => x.Id == mem.Id);
                    if (o == null) continue;
                    o.Lobby = 0;
                    o.Client.Send(new JsonObject { ["t"] = "left", ["lobby"] = l.Id.ToString(), ["reason"] = "closed" });
                }
                l.Members.Clear();
            }
            return true;
        }

        private static JsonObject Dict(Dictionary<string, string> d)
        {
            var o = new JsonObject();
            foreach (var kv in d) o[kv.Key] = kv.Value;
            return o;
        }

        private JsonObject LobbyJson(LobbyRec l)
        {
            var members = new JsonArray();
            foreach (var mem in l.Members)
                members.Add(new JsonObject { ["id"] = mem.Id.ToString(), ["pid"] = mem.Pid, ["data"] = Dict(mem.Data) });
            return new JsonObject
            {
                ["id"] = l.Id.ToString(),
                ["name"] = l.Name,
                ["code"] = l.Code,
                ["max"] = l.Max,
                ["owner"] = l.Owner.ToString(),
                ["data"] = Dict(l.Data),
                ["members"] = members,
            };
        }

        private void BroadcastWorld()
        {
            var players = new JsonArray();
            foreach (var p in _players.Values)
                players.Add(new JsonObject { ["id"] = p.Id.ToString(), ["name"] = p.Name, ["lobby"] = p.Lobby.ToString() });
            var lobbies = new JsonArray();
            foreach (var l in _lobbies.Values) lobbies.Add(LobbyJson(l));
            var world = new JsonObject { ["t"] = "world", ["players"] = players, ["lobbies"] = lobbies };
            foreach (var p in _players.Values) p.Client.Send((JsonObject)world.DeepClone());
        }
    }
}
