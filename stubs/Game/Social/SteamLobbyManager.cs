// Stand-in for the game's SteamLobbyManager (not the game's code): lists the open Steam lobbies
// for the menu and checks a lobby before joining it (still open, not full).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Steamworks;
using UnityEngine;
using UnityEngine.StandIn;

public class SteamLobbyManager : MonoSingleton<SteamLobbyManager>
{
    /// <summary>The open lobbies as the server lists them now; hideFull leaves out full ones.</summary>
    public List<LobbyListing> ListLobbies(bool hideFull)
    {
        var list = new List<LobbyListing>();
        if (!StandInLink.IsConnected) return list;
        foreach (WorldLobby l in StandInLink.World.Lobbies)
        {
            if (hideFull && l.Members.Count >= l.Max) continue;
            list.Add(Listing(l));
        }
        return list;
    }

    /// <summary>One lobby by Steam id, code or name; null when there is none.</summary>
    public LobbyListing FindLobby(string key)
    {
        if (!StandInLink.IsConnected || string.IsNullOrEmpty(key)) return null;
        key = key.Trim();
        foreach (WorldLobby l in StandInLink.World.Lobbies)
            if (l.Id.ToString() == key) return Listing(l);
        foreach (WorldLobby l in StandInLink.World.Lobbies)
            if (string.Equals(l.Code, key, System.StringComparison.OrdinalIgnoreCase)) return Listing(l);
        foreach (WorldLobby l in StandInLink.World.Lobbies)
            if (string.Equals(l.Name, key, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(System.Text.RegularExpressions.Regex.Replace(l.Name ?? "", "<[^>]+>", ""), key, System.StringComparison.OrdinalIgnoreCase))
                return Listing(l);
        return null;
    }

    private static LobbyListing Listing(WorldLobby l)
    {
        return new LobbyListing
        {
            lobbyId = l.Id.ToString(),
            Name = l.Name,
            Properties = new Dictionary<string, string>(l.Data),
            MemberCount = l.Members.Count,
            MaxPlayers = l.Max,
            OwnerId = l.Owner.ToString()
        };
    }

    /// <summary>Checks the lobby and joins it when it is still open and has room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckLobby(string lobbyId)
    {
        LobbyListing lobby = FindLobby(lobbyId);
        if (lobby == null)
        {
            Engine.Print("[notice] This lobby does not exist any more.");
            return;
        }
        if (lobby.MemberCount >= lobby.MaxPlayers)
        {
            Engine.Print("[notice] This lobby is full.");
            return;
        }
        var mp = MultiplayerManager.I;
        if (mp != null) mp.JoinLobby(lobby.lobbyId);
    }
}
