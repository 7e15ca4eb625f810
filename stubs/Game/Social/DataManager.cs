// Stand-in for the game's DataManager (not the game's code): the player's saved data (profile,
// styles, customisation) and the host's ban list, kept as JSON files in the player's data folder.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

public class DataManager : MonoSingleton<DataManager>
{
    public PlayerData PlayerData = new PlayerData();
    public PlayerDataZip PlayerDataZip = new PlayerDataZip();
    public BanData BanData = new BanData();

    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

    /// <summary>The look now worn: the selected style of the saved data.</summary>
    public CustomizationData CustomizationData
    {
        get { return PlayerDataZip.CurrentCustomizationData(); }
        set { PlayerDataZip.SetCurrentCustomizationData(value); }
    }

    private static string Folder => Application.persistentDataPath;
    private static string PlayerFile => Path.Combine(Folder, "PlayerData.json");
    private static string ZipFile => Path.Combine(Folder, "PlayerDataZip.json");
    private static string BanFile => Path.Combine(Folder, "BanData.json");

    protected override void Awake()
    {
        base.Awake();
        LoadPlayerData();
        LoadBanData();
    }

    /// <summary>Reads the profile and the style data (fresh ones when there are none yet).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadPlayerData()
    {
        PlayerData = Read<PlayerData>(PlayerFile) ?? PlayerData ?? new PlayerData();
        PlayerDataZip = Read<PlayerDataZip>(ZipFile) ?? PlayerDataZip ?? new PlayerDataZip();
        PlayerDataZip.Normalize();
    }

    /// <summary>Writes the profile and the style data.</summary>
    public void SavePlayerData()
    {
        Write(PlayerFile, PlayerData);
        SavePlayerZipData();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerZipData()
    {
        Write(ZipFile, PlayerDataZip);
    }

    public void LoadBanData()
    {
        BanData = Read<BanData>(BanFile) ?? new BanData();
    }

    public void SaveBanData()
    {
        Write(BanFile, BanData);
    }

    /// <summary>True when the host has banned this Steam id.</summary>
    public bool IsBanned(string steamId)
    {
        return !string.IsNullOrEmpty(steamId) && BanData.BanServerPlayers.Contains(steamId);
    }

    private static T Read<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
        }
        catch (Exception e)
        {
            Debug.LogWarning("DataManager: " + Path.GetFileName(path) + " could not be read: " + e.Message);
            return null;
        }
    }

    private static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonSerializer.Serialize(value, Json));
    }
}
