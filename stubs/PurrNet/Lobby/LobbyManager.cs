// Stand-in for PurrNet's PurrLobby (not PurrNet's code): LobbyManager creating, joining, leaving
// and listing lobbies on the stand-in server, the Lobby and LobbyUser it reports, and the
// room arguments (member limit, properties) CreateRoom sends.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PurrNet;
using UnityEngine;

namespace PurrLobby
{
    public struct LobbyUser
    {
        /// <summary>The member's Steam id as text.</summary>
        public string Id;
        public string DisplayName;
        public PlayerID PlayerId;
        public bool IsOwner;
        /// <summary>The member's own lobby data (Steam lobby member data).</summary>
        public Dictionary<string, string> Data;
    }

    public struct Lobby
    {
        public string Name;
        /// <summary>The Steam lobby id as text.</summary>
        public string LobbyId;
        /// <summary>A short join code.</summary>
        public string Code;
        public int MaxPlayers;
        public string OwnerId;
        public bool IsOwner;
        public bool IsValid;
        public Dictionary<string, string> Properties;
        public List<LobbyUser> Members;
    }

    /// <summary>A dictionary kept as two lists, as a Unity-serialised field would be.</summary>
    [Serializable]
    public class SerializableDictionary<TKey, TValue>
    {
        private List<TKey> keys = new List<TKey>();
        private List<TValue> values = new List<TValue>();

        public int Count => keys.Count;

        public Dictionary<TKey, TValue> ToDictionary()
        {
            var d = new Dictionary<TKey, TValue>();
            for (int i = 0; i < keys.Count && i < values.Count; i++) d[keys[i]] = values[i];
            return d;
        }

        public void FromDictionary(Dictionary<TKey, TValue> d)
        {
            keys.Clear();
            values.Clear();
            if (d == null) return;
            foreach (var kv in d)
            {
                keys.Add(kv.Key);
                values.Add(kv.Value);
            }
        }

        public void Set(TKey key, TValue value)
        {
            int i = keys.IndexOf(key);
            if (i >= 0) values[i] = value;
            else
            {
                keys.Add(key);
                values.Add(value);
            }
        }
    }

    [Serializable]
    public class CreateRoomArgs
    {
        public int maxPlayers = 8;
        public SerializableDictionary<string, string> roomProperties = new SerializableDictionary<string, string>();
    }

    public class LobbyManager : MonoBehaviour
    {
        public CreateRoomArgs createRoomArgs = new CreateRoomArgs();

        /// <summary>The lobby this player is in (IsValid false when none).</summary>
        public Lobby CurrentLobby => StandInNet.CurrentLobby ?? default(Lobby);

        /// <summary>The message of the last failed create or join.</summary>
        public string LastError => StandInNet.LastError;

        /// <summary>Creates a lobby named roomName with createRoomArgs; this player hosts it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateRoom(string roomName)
        {
            Dictionary<string, string> props = createRoomArgs.roomProperties != null
                ? createRoomArgs.roomProperties.ToDictionary()
                : new Dictionary<string, string>();
            StandInNet.Host(roomName, createRoomArgs.maxPlayers, props);
        }

        /// <summary>Joins by lobby id, code or name.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool JoinLobby(string lobbyId)
        {
            return StandInNet.Join(lobbyId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LeaveLobby()
        {
            StandInNet.Leave();
        }
    }
}

namespace PurrNet.Steam
{
    /// <summary>Steam ids of the session's players (the Steam transport's view).</summary>
    public static class SteamPlayers
    {
        public static ulong SteamIdOf(PlayerID player) => StandInNet.SteamIdOf(player);
        public static PlayerID? PlayerOf(ulong steamId) => StandInNet.PlayerOf(steamId);
    }
}

namespace PurrNetLobbySetup
{
    /// <summary>The lobby whose session this player is in.</summary>
    public static class LobbySession
    {
        public static PurrLobby.Lobby? Current => StandInNet.CurrentLobby;
        public static bool InLobby => StandInNet.InSession;
    }
}
