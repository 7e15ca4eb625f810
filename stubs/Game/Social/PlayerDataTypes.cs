// Stand-in for the game's player data records (not the game's code): PlayerIDInfo (the name card
// sent to other players), PlayerData, BanData and the small enums of the lobby and player panel.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

/// <summary>What a player shows to others: the name as UTF-16 bytes, and the Steam id.</summary>
public struct PlayerIDInfo
{
    public byte[] Name;
    public string SteamId;

    public string NameText => Name == null ? string.Empty : Encoding.Unicode.GetString(Name).Trim('\0');
}

/// <summary>The local player's own profile.</summary>
public class PlayerData
{
    public string Name = string.Empty;
    public string SteamId = string.Empty;

    /// <summary>The card sent to the other players when joining.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerIDInfo GetPlayerIdInfo()
    {
        return new PlayerIDInfo
        {
            Name = Encoding.Unicode.GetBytes(Name ?? string.Empty),
            SteamId = SteamId ?? string.Empty
        };
    }
}

/// <summary>The host's list of banned players (Steam ids and the names they had).</summary>
public class BanData
{
    public List<string> BanServerPlayers = new List<string>();
    public List<string> BanServerPlayerNicks = new List<string>();
}

/// <summary>The status shown beside a player in the player panel.</summary>
public enum PlayerStatus
{
    None,
    Away,
    Busy
}

/// <summary>Who may find a lobby in the list.</summary>
public enum FilterType
{
    Public,
    Friends
}
