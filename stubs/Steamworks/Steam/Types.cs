// Stand-in for Steamworks.NET's value types (not Valve's or Steamworks.NET's code): Steam ids,
// app and game ids, friend flags, result codes and the send flag constants the plug-in uses.
using System;

namespace Steamworks
{
    [Serializable]
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID(0);

        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }

        public bool IsValid() => m_SteamID != 0;

        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID c && Equals(c);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();

        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
        public static explicit operator ulong(CSteamID id) => id.m_SteamID;
        public static explicit operator CSteamID(ulong id) => new CSteamID(id);
    }

    [Serializable]
    public struct AppId_t : IEquatable<AppId_t>
    {
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public bool Equals(AppId_t other) => m_AppId == other.m_AppId;
        public override bool Equals(object obj) => obj is AppId_t a && Equals(a);
        public override int GetHashCode() => m_AppId.GetHashCode();
        public override string ToString() => m_AppId.ToString();

        public static bool operator ==(AppId_t a, AppId_t b) => a.m_AppId == b.m_AppId;
        public static bool operator !=(AppId_t a, AppId_t b) => a.m_AppId != b.m_AppId;
    }

    /// <summary>A game id; for a plain Steam game it is just the app id.</summary>
    [Serializable]
    public struct CGameID
    {
        public ulong m_GameID;

        public CGameID(AppId_t app)
        {
            m_GameID = app.m_AppId;
        }

        public AppId_t AppID() => new AppId_t((uint)(m_GameID & 0xFFFFFF));
        public override string ToString() => m_GameID.ToString();
    }

    /// <summary>What a friend is playing: the game and the lobby they are in.</summary>
    public struct FriendGameInfo_t
    {
        public CGameID m_gameID;
        public CSteamID m_steamIDLobby;
    }

    [Flags]
    public enum EFriendFlags
    {
        k_EFriendFlagNone = 0x00,
        k_EFriendFlagImmediate = 0x04,
        k_EFriendFlagAll = 0xFFFF,
    }

    public enum EResult
    {
        k_EResultNone = 0,
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultNoConnection = 3,
        k_EResultInvalidParam = 8,
    }

    public static class Constants
    {
        public const int k_nSteamNetworkingSend_Reliable = 8;
        public const int k_nSteamNetworkingSend_AutoRestartBrokenSession = 32;
    }
}
