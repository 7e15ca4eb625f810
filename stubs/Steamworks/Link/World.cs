// Stand-in for Steam's view of players and lobbies (not Valve's code): an immutable snapshot of
// what the stand-in server last reported, read by SteamFriends/SteamMatchmaking and by PurrNet.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Steamworks
{
    public sealed class WorldPlayer
    {
        public ulong Id;
        public string Name;
        /// <summary>The lobby the player is in, 0 for none.</summary>
        public ulong Lobby;
    }

    public sealed class WorldMember
    {
        public ulong Id;
        /// <summary>The member's number in the lobby's network session (PurrNet PlayerID).</summary>
        public int Pid;
        public Dictionary<string, string> Data = new Dictionary<string, string>();
    }

    public sealed class WorldLobby
    {
        public ulong Id;
        public string Name;
        public string Code;
        public int Max;
        public ulong Owner;
        public Dictionary<string, string> Data = new Dictionary<string, string>();
        public List<WorldMember> Members = new List<WorldMember>();

        public WorldMember Member(ulong id) => Members.FirstOrDefault(m => m.Id == id);
    }

    public sealed class World
    {
        public static readonly World Empty = new World();

        public readonly List<WorldPlayer> Players = new List<WorldPlayer>();
        public readonly List<WorldLobby> Lobbies = new List<WorldLobby>();

        public WorldPlayer Player(ulong id) => Players.FirstOrDefault(p => p.Id == id);
        public WorldLobby Lobby(ulong id) => Lobbies.FirstOrDefault(l => l.Id == id);

        internal static World Parse(JsonObject m)
        {
            var w = new World();
            foreach (var n in (JsonArray)m["players"])
            {
                w.Players.Add(new WorldPlayer
                {
                    Id = ulong.Parse((string)n["id"]),
                    Name = (string)n["name"],
                    Lobby = ulong.Parse((string)n["lobby"]),
                });
            }
            foreach (var n in (JsonArray)m["lobbies"]) w.Lobbies.Add(ParseLobby((JsonObject)n));
            return w;
        }

        public static WorldLobby ParseLobby(JsonObject n)
        {
            var l = new WorldLobby
            {
                Id = ulong.Parse((string)n["id"]),
                Name = (string)n["name"],
                Code = (string)n["code"],
                Max = (int)n["max"],
                Owner = ulong.Parse((string)n["owner"]),
                Data = Dict((JsonObject)n["data"]),
            };
            foreach (var mn in (JsonArray)n["members"])
            {
                l.Members.Add(new WorldMember
                {
                    Id = ulong.Parse((string)mn["id"]),
                    Pid = (int)mn["pid"],
                    Data = Dict((JsonObject)mn["data"]),
                });
            }
            return l;
        }

        private static Dictionary<string, string> Dict(JsonObject o)
        {
            var d = new Dictionary<string, string>();
            if (o != null) foreach (var kv in o) d[kv.Key] = (string)kv.Value;
            return d;
        }
    }
}
