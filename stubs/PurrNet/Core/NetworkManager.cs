// Stand-in for PurrNet's NetworkManager, its players module and transport connections (not
// PurrNet's code): the session state of StandInNet seen through PurrNet's API; the host can
// close a player's connection.
using System.Collections.Generic;
using PurrNet.Modules;
using PurrNet.Transports;
using UnityEngine;

namespace PurrNet
{
    public sealed class NetworkManager : MonoBehaviour
    {
        private static NetworkManager _main;
        private readonly PlayersManager _players = new PlayersManager();

        /// <summary>The manager of this player (made on first use, kept across scenes).</summary>
        public static NetworkManager main
        {
            get
            {
                if (_main == null)
                {
                    var go = new GameObject("NetworkManager");
                    DontDestroyOnLoad(go);
                    _main = go.AddComponent<NetworkManager>();
                }
                return _main;
            }
        }

        /// <summary>Hosting the session (the lobby's owner).</summary>
        public bool isServer => StandInNet.IsHost;
        /// <summary>In a session (the host is a client too).</summary>
        public bool isClient => StandInNet.InSession;
        public bool isHost => StandInNet.IsHost;

        public PlayersManager playerModule => _players;
        public PlayerID? localPlayer => StandInNet.LocalPlayer;

        /// <summary>Host only: disconnects that player from the session.</summary>
        public void CloseConnection(Connection conn)
        {
            if (!conn.isValid || !isServer) return;
            PlayerID player;
            if (_players.TryGetPlayer(conn, out player)) StandInNet.Kick(player);
        }
    }
}

namespace PurrNet.Modules
{
    /// <summary>The players of the session and their connections (as the host sees them).</summary>
    public sealed class PlayersManager
    {
        public List<PlayerID> players => StandInNet.Players;

        public bool TryGetConnection(PlayerID player, out Connection conn)
        {
            conn = default(Connection);
            if (!StandInNet.Players.Contains(player)) return false;
            conn = new Connection(player.id);
            return true;
        }

        public bool TryGetPlayer(Connection conn, out PlayerID player)
        {
            player = new PlayerID((ushort)conn.connectionId);
            return conn.isValid && StandInNet.Players.Contains(player);
        }
    }
}

namespace PurrNet.Transports
{
    /// <summary>A player's connection to the host.</summary>
    public struct Connection : System.IEquatable<Connection>
    {
        public int connectionId;

        public Connection(int id)
        {
            connectionId = id;
        }

        public bool isValid => connectionId > 0;

        public bool Equals(Connection other) => connectionId == other.connectionId;
        public override bool Equals(object obj) => obj is Connection c && Equals(c);
        public override int GetHashCode() => connectionId;
        public override string ToString() => "Connection:" + connectionId;

        public static bool operator ==(Connection a, Connection b) => a.connectionId == b.connectionId;
        public static bool operator !=(Connection a, Connection b) => a.connectionId != b.connectionId;
    }
}
