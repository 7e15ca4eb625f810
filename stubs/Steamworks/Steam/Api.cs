// Stand-in for Steamworks.NET's SteamAPI, SteamUser, SteamFriends, SteamMatchmaking, SteamUtils
// and the game's SteamManager (not Valve's or Steamworks.NET's code), answered from the stand-in
// server's snapshot (StandInLink.World); changes go to the server and wait for its answer.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Steamworks
{
    public static class SteamAPI
    {
        public static bool Init() => StandInLink.IsConnected;

        /// <summary>Delivers what arrived from the server and fires queued callbacks.</summary>
        public static void RunCallbacks()
        {
            if (StandInLink.IsConnected) StandInLink.Pump();
        }
    }

    /// <summary>Whether Steam is up: true once StandInLink.Connect ran.</summary>
    public static class SteamManager
    {
        public static bool Initialized => StandInLink.IsConnected;
    }

    public static class SteamUtils
    {
        /// <summary>The game's Steam app id (the same for every player of the stand-in).</summary>
        public const uint StandInAppId = 480;

        public static AppId_t GetAppID()
        {
            StandInLink.Require();
            return new AppId_t(StandInAppId);
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID()
        {
            StandInLink.Require();
            return new CSteamID(StandInLink.MySteamId);
        }
    }

    /// <summary>Friends: every other player known to the server, all playing the game.</summary>
    public static class SteamFriends
    {
        private static List<WorldPlayer> Others()
        {
            StandInLink.Require();
            return StandInLink.World.Players.Where(p => p.Id != StandInLink.MySteamId).OrderBy(p => p.Id).ToList();
        }

        public static int GetFriendCount(EFriendFlags flags) => Others().Count;

        public static CSteamID GetFriendByIndex(int index, EFriendFlags flags)
        {
            var o = Others();
            return index >= 0 && index < o.Count ? new CSteamID(o[index].Id) : CSteamID.Nil;
        }

        public static string GetFriendPersonaName(CSteamID friend)
        {
            StandInLink.Require();
            if (friend.m_SteamID == StandInLink.MySteamId) return StandInLink.MyName;
            var p = StandInLink.World.Player(friend.m_SteamID);
            return p != null ? p.Name : "[unknown]";
        }

        /// <summary>True while the friend is online (in the game); the lobby is Nil when in none.</summary>
        public static bool GetFriendGamePlayed(CSteamID friend, out FriendGameInfo_t info)
        {
            StandInLink.Require();
            info = default(FriendGameInfo_t);
            var p = StandInLink.World.Player(friend.m_SteamID);
            if (p == null) return false;
            info.m_gameID = new CGameID(new AppId_t(SteamUtils.StandInAppId));
            info.m_steamIDLobby = new CSteamID(p.Lobby);
            return true;
        }
    }

    public static class SteamMatchmaking
    {
        private static WorldLobby Lobby(CSteamID id)
        {
            StandInLink.Require();
            return StandInLink.World.Lobby(id.m_SteamID);
        }

        /// <summary>The snapshot already holds every lobby's data; true when the lobby exists.</summary>
        public static bool RequestLobbyData(CSteamID lobby) => Lobby(lobby) != null;

        public static CSteamID GetLobbyOwner(CSteamID lobby)
        {
            var l = Lobby(lobby);
            return l != null ? new CSteamID(l.Owner) : CSteamID.Nil;
        }

        public static int GetLobbyMemberLimit(CSteamID lobby)
        {
            var l = Lobby(lobby);
            return l != null ? l.Max : 0;
        }

        /// <summary>Members are only listed to a member of the lobby, as on Steam.</summary>
        public static int GetNumLobbyMembers(CSteamID lobby)
        {
            var l = Lobby(lobby);
            if (l == null || l.Member(StandInLink.MySteamId) == null) return 0;
            return l.Members.Count;
        }

        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index)
        {
            var l = Lobby(lobby);
            if (l == null || l.Member(StandInLink.MySteamId) == null || index < 0 || index >= l.Members.Count) return CSteamID.Nil;
            return new CSteamID(l.Members[index].Id);
        }

        public static string GetLobbyData(CSteamID lobby, string key)
        {
            var l = Lobby(lobby);
            string v;
            return l != null && key != null && l.Data.TryGetValue(key, out v) ? v : string.Empty;
        }

        /// <summary>Only the owner may set lobby data.</summary>
        public static bool SetLobbyData(CSteamID lobby, string key, string value)
        {
            var l = Lobby(lobby);
            if (l == null || l.Owner != StandInLink.MySteamId) return false;
            StandInLink.Request(new JsonObject { ["t"] = "setdata", ["lobby"] = lobby.ToString(), ["key"] = key, ["value"] = value ?? string.Empty });
            return true;
        }

        public static string GetLobbyMemberData(CSteamID lobby, CSteamID user, string key)
        {
            var l = Lobby(lobby);
            var m = l?.Member(user.m_SteamID);
            string v;
            return m != null && key != null && m.Data.TryGetValue(key, out v) ? v : string.Empty;
        }

        /// <summary>Sets this player's own data in a lobby they are in.</summary>
        public static void SetLobbyMemberData(CSteamID lobby, string key, string value)
        {
            var l = Lobby(lobby);
            if (l == null || l.Member(StandInLink.MySteamId) == null) return;
            StandInLink.Request(new JsonObject { ["t"] = "setmember", ["lobby"] = lobby.ToString(), ["key"] = key, ["value"] = value ?? string.Empty });
        }
    }
}
