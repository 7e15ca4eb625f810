// Stand-in for the game's character looks (not the game's code): CustomizationData (a shape and
// colours per body part and outfit piece), its saved id form CustomizationDataIDs3 (and the plain
// "part -> [shape, colours...]" dictionary both are made from), CustomizationSettings (the options
// and the level each needs) and PlayerCustomizationController (the looks on a body, sent to the
// other players, the player's name card and the game's own join notice).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PurrNet;
using UnityEngine;

public enum AppearanceType
{
    Skin,
    Face,
    Hair,
    Eyes
}

public enum OutfitType
{
    Top,
    Bottom,
    Shoes,
    Hat
}

[Serializable]
public class ShapeAndColors
{
    public int ShapeIndex;
    public List<int> ColorIndexes = new List<int>();
}

/// <summary>A whole look: a shape and colours for every body part and outfit piece.</summary>
[Serializable]
public class CustomizationData
{
    public Dictionary<AppearanceType, ShapeAndColors> AppearanceToShapeAndColors = new Dictionary<AppearanceType, ShapeAndColors>();
    public Dictionary<OutfitType, ShapeAndColors> OutfitToShapeAndColors = new Dictionary<OutfitType, ShapeAndColors>();

    /// <summary>The starting look: shape 0, colour 0 everywhere.</summary>
    public CustomizationData()
    {
        foreach (AppearanceType a in Enum.GetValues(typeof(AppearanceType)))
            AppearanceToShapeAndColors[a] = new ShapeAndColors { ColorIndexes = new List<int> { 0 } };
        foreach (OutfitType o in Enum.GetValues(typeof(OutfitType)))
            OutfitToShapeAndColors[o] = new ShapeAndColors { ColorIndexes = new List<int> { 0 } };
    }

    /// <summary>
    /// A look from its id dictionary: "Hair" / "Top" (the part's name) -> [shape, colours...].
    /// Parts missing from it keep the starting look.
    /// </summary>
    public CustomizationData(Dictionary<string, List<int>> ids) : this()
    {
        if (ids == null) return;
        foreach (var kv in ids)
        {
            if (kv.Value == null || kv.Value.Count == 0) continue;
            var sc = new ShapeAndColors { ShapeIndex = kv.Value[0], ColorIndexes = kv.Value.GetRange(1, kv.Value.Count - 1) };
            AppearanceType a;
            OutfitType o;
            if (Enum.TryParse(kv.Key, out a)) AppearanceToShapeAndColors[a] = sc;
            else if (Enum.TryParse(kv.Key, out o)) OutfitToShapeAndColors[o] = sc;
        }
    }

    /// <summary>The id dictionary of this look (see the constructor).</summary>
    public Dictionary<string, List<int>> ToIDsDict()
    {
        var d = new Dictionary<string, List<int>>();
        foreach (var kv in AppearanceToShapeAndColors) d[kv.Key.ToString()] = Ids(kv.Value);
        foreach (var kv in OutfitToShapeAndColors) d[kv.Key.ToString()] = Ids(kv.Value);
        return d;
    }

    private static List<int> Ids(ShapeAndColors sc)
    {
        var l = new List<int> { sc != null ? sc.ShapeIndex : 0 };
        if (sc != null && sc.ColorIndexes != null) l.AddRange(sc.ColorIndexes);
        return l;
    }

    /// <summary>A short text of the look, e.g. "Hair 2, Top 1".</summary>
    public override string ToString()
    {
        var parts = new List<string>();
        foreach (var kv in AppearanceToShapeAndColors) parts.Add(kv.Key + " " + (kv.Value != null ? kv.Value.ShapeIndex : 0));
        foreach (var kv in OutfitToShapeAndColors) parts.Add(kv.Key + " " + (kv.Value != null ? kv.Value.ShapeIndex : 0));
        return string.Join(", ", parts);
    }
}

/// <summary>A look as saved in a style slot: its id dictionary.</summary>
[Serializable]
public class CustomizationDataIDs3
{
    public Dictionary<string, List<int>> IDs = new Dictionary<string, List<int>>();

    public CustomizationDataIDs3()
    {
    }

    public CustomizationDataIDs3(CustomizationData data)
    {
        IDs = (data ?? new CustomizationData()).ToIDsDict();
    }

    public CustomizationData ToCustomizationData()
    {
        return new CustomizationData(IDs);
    }
}

/// <summary>One choice for a part, and the level that unlocks it.</summary>
public class CustomizationOption
{
    public string Name;
    public int LevelCap;
}

/// <summary>The choices for each part (the higher shapes need a higher level).</summary>
public class CustomizationSettings : ScriptableSingleton<CustomizationSettings>
{
    private const int ShapesPerPart = 6;

    public List<CustomizationOption> GetAppearanceOptions(AppearanceType type)
    {
        return Options(type.ToString());
    }

    public List<CustomizationOption> GetOutfitOptions(OutfitType type)
    {
        return Options(type.ToString());
    }

    // Shapes 0-2 are free, then each needs 5 levels more: 3 -> 5, 4 -> 10, 5 -> 15.
    private static List<CustomizationOption> Options(string part)
    {
        var list = new List<CustomizationOption>();
        for (int i = 0; i < ShapesPerPart; i++)
            list.Add(new CustomizationOption { Name = part + " " + (i + 1), LevelCap = i < 3 ? 0 : (i - 2) * 5 });
        return list;
    }
}

/// <summary>The looks on a body; the owner sends them and its name card to the others.</summary>
public class PlayerCustomizationController : NetworkBehaviour
{
    internal CustomizationData Current = new CustomizationData();
    private bool _announced;
    private float _announceAt = -1f;

    /// <summary>Puts a look on this body (and on this body at the other players).</summary>
    public void ApplyCustomization(CustomizationData data)
    {
        Current = data ?? new CustomizationData();
        if (hasOwner && isOwner && isClient) SendLooksRPC(new CustomizationDataIDs3(Current).IDs);
    }

    private void Update()
    {
        var pc = GetComponent<PlayerController>();
        if (_announced || pc == null || !pc.IsLocalBody || !hasOwner || !isClient) return;
        // The owner's body came into the world: a moment later (the others make its body when
        // they hear of the player) everyone is told, and gets its looks.
        if (_announceAt < 0f) _announceAt = Time.unscaledTime + 1f;
        if (Time.unscaledTime < _announceAt) return;
        _announced = true;
        JoinServerNotificationRPC(pc.PlayerName);
        SendLooksRPC(new CustomizationDataIDs3(Current).IDs);
    }

    // ---- join notice ------------------------------------------------------------------------

    [ObserversRpc(requireServer: false)]
    internal void JoinServerNotificationRPC(string playerName, RPCInfo info = default(RPCInfo))
    {
        SendRpc(nameof(JoinServerNotificationRPC), 1, playerName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void JoinServerNotificationRPC_Original_1(string playerName, RPCInfo info)
    {
        if (TextChannelManager.HasInstance) TextChannelManager.I.AddNotification(playerName + " joined the world.");
    }

    // ---- name card --------------------------------------------------------------------------

    /// <summary>Sends this player's name card to everyone (name plate and player panel).</summary>
    [ObserversRpc(requireServer: false)]
    public void UpdatePlayerInfo(PlayerIDInfo playerIdInfo, RPCInfo info = default(RPCInfo))
    {
        SendRpc(nameof(UpdatePlayerInfo), 2, playerIdInfo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdatePlayerInfo_Original_2(PlayerIDInfo playerIdInfo, RPCInfo info)
    {
        var pc = GetComponent<PlayerController>();
        if (pc != null) pc.SetName(playerIdInfo.NameText);
        if (pc != null && owner.HasValue && PlayerPanelController.HasInstance)
            PlayerPanelController.I.AddPlayer(owner.Value, playerIdInfo.SteamId, playerIdInfo, pc);
    }

    // ---- looks ------------------------------------------------------------------------------

    [ObserversRpc(requireServer: false, excludeOwner: true)]
    internal void SendLooksRPC(Dictionary<string, List<int>> ids, RPCInfo info = default(RPCInfo))
    {
        SendRpc(nameof(SendLooksRPC), 3, ids);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SendLooksRPC_Original_3(Dictionary<string, List<int>> ids, RPCInfo info)
    {
        var pc = GetComponent<PlayerController>();
        if (pc != null && pc.IsLocalBody) return;
        Current = new CustomizationData(ids);
    }
}
