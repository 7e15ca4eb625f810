// Stand-in for the game's PlayerPanelController (not the game's code): the lobby's players, kept
// as parallel lists (network id, Steam id, name card, body, controller, status), and the host's id.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PurrNet;
using UnityEngine;
using UnityEngine.StandIn;

public class PlayerPanelController : NetworkSingleton<PlayerPanelController>
{
    public List<PlayerID> PlayerIDs = new List<PlayerID>();
    public List<string> PlayerSteamIDs = new List<string>();
    public List<PlayerIDInfo> IDInfos = new List<PlayerIDInfo>();
    public List<Transform> PlayerTransforms = new List<Transform>();
    public List<PlayerController> PlayerControllers = new List<PlayerController>();
    public List<PlayerStatus> PlayerStatuses = new List<PlayerStatus>();

    // The Steam id of the lobby's host.
    public string HostId = string.Empty;
    // This client's network id, once connected.
    public PlayerID? localPlayer;

    /// <summary>Adds a player (or updates one already listed) with its card and body.</summary>
    public void AddPlayer(PlayerID id, string steamId, PlayerIDInfo info, PlayerController controller)
    {
        int i = PlayerIDs.IndexOf(id);
        if (i < 0)
        {
            PlayerIDs.Add(id);
            PlayerSteamIDs.Add(steamId ?? string.Empty);
            IDInfos.Add(info);
            PlayerControllers.Add(controller);
            PlayerTransforms.Add(controller != null ? controller.transform : null);
            PlayerStatuses.Add(PlayerStatus.None);
            return;
        }
        if (!string.IsNullOrEmpty(steamId)) PlayerSteamIDs[i] = steamId;
        if (string.IsNullOrEmpty(info.SteamId)) info.SteamId = PlayerSteamIDs[i];
        IDInfos[i] = info;
        if (controller != null)
        {
            PlayerControllers[i] = controller;
            PlayerTransforms[i] = controller.transform;
        }
    }

    /// <summary>Gives a listed player its body once the world has spawned it.</summary>
    public void SetController(PlayerID id, PlayerController controller)
    {
        int i = PlayerIDs.IndexOf(id);
        if (i < 0 || controller == null) return;
        Pair(i, controller);
    }

    private void Pair(int i, PlayerController pc)
    {
        PlayerControllers[i] = pc;
        PlayerTransforms[i] = pc.transform;
        // The speech bubble, keyed by its player so every instance finds the same one.
        var bubble = pc.GetComponent<TextBubbleController>();
        if (bubble == null) bubble = pc.gameObject.AddComponent<TextBubbleController>();
        bubble.GiveOwnership(PlayerIDs[i]);
        bubble.networkKey = "TextBubbleController#" + PlayerIDs[i].id;
        if (IDInfos[i].Name != null && IDInfos[i].Name.Length > 0) pc.SetName(IDInfos[i].NameText);
    }

    /// <summary>Takes a player who left off every list.</summary>
    public void RemovePlayer(PlayerID id)
    {
        int i = PlayerIDs.IndexOf(id);
        if (i < 0) return;
        PlayerIDs.RemoveAt(i);
        PlayerSteamIDs.RemoveAt(i);
        IDInfos.RemoveAt(i);
        PlayerControllers.RemoveAt(i);
        PlayerTransforms.RemoveAt(i);
        PlayerStatuses.RemoveAt(i);
    }

    public void Clear()
    {
        PlayerIDs.Clear();
        PlayerSteamIDs.Clear();
        IDInfos.Clear();
        PlayerControllers.Clear();
        PlayerTransforms.Clear();
        PlayerStatuses.Clear();
    }

    /// <summary>The status of a player, shown beside the name (RPC: everyone sees it).</summary>
    [ObserversRpc(requireServer: false)]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerStatusHost(PlayerID player, PlayerStatus status, RPCInfo info = default(RPCInfo))
    {
        SendRpc(nameof(SetPlayerStatusHost), 0, player, status);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerStatusHost_Original_0(PlayerID player, PlayerStatus status, RPCInfo info = default(RPCInfo))
    {
        int i = PlayerIDs.IndexOf(player);
        if (i < 0 || PlayerStatuses[i] == status) return;
        PlayerStatuses[i] = status;
        Engine.Print("[notice] " + IDInfos[i].NameText + " is " + (status == PlayerStatus.None ? "back" : status.ToString().ToLowerInvariant()));
    }

    /// <summary>Sends this player's name card to everyone (RPC).</summary>
    [ObserversRpc(requireServer: false)]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendIDInfo(PlayerIDInfo info, RPCInfo rpc = default(RPCInfo))
    {
        SendRpc(nameof(SendIDInfo), 1, info);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendIDInfo_Original_1(PlayerIDInfo info, RPCInfo rpc = default(RPCInfo))
    {
        SetIDInfo(rpc.sender, info);
    }

    /// <summary>Stores a player's name card (from the card RPC or the player's customisation).</summary>
    public void SetIDInfo(PlayerID id, PlayerIDInfo info)
    {
        int i = PlayerIDs.IndexOf(id);
        if (i < 0) return;
        if (string.IsNullOrEmpty(info.SteamId)) info.SteamId = PlayerSteamIDs[i];
        IDInfos[i] = info;
        // The name plate shows the card's name.
        if (PlayerControllers[i] != null) PlayerControllers[i].SetName(info.NameText);
    }

    // Bodies spawned by the world are matched to their players by owner.
    private void Update()
    {
        for (int i = 0; i < PlayerIDs.Count; i++)
        {
            if (PlayerControllers[i] != null) continue;
            PlayerController pc = StandInWorld.FindPlayer(PlayerIDs[i]);
            if (pc != null) Pair(i, pc);
        }
    }

    /// <summary>The players as text: one line each, the host and this player marked.</summary>
    public string Describe()
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < PlayerIDs.Count; i++)
        {
            sb.Append(IDInfos[i].NameText).Append(" (").Append(PlayerSteamIDs[i]).Append(')');
            if (PlayerSteamIDs[i] == HostId) sb.Append(" [host]");
            if (localPlayer.HasValue && PlayerIDs[i] == localPlayer.Value) sb.Append(" [you]");
            if (PlayerStatuses[i] != PlayerStatus.None) sb.Append(" [").Append(PlayerStatuses[i]).Append(']');
            sb.Append('\n');
        }
        return sb.ToString();
    }
}
