// Stand-in for the game's LobbyRequestManager (not the game's code): "ask to join" lobbies. The
// request goes to the lobby's owner as a Steam message; the owner's game lets the player in when
// they are not banned and there is room, and the answer makes the asking player join.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Steamworks;
using UnityEngine;
using UnityEngine.StandIn;

public class LobbyRequestManager : MonoSingleton<LobbyRequestManager>
{
    // The game's own Steam message channel for join requests.
    public const int Channel = 3;
    private readonly IntPtr[] _buffer = new IntPtr[16];
    private Callback<SteamNetworkingMessagesSessionRequest_t> _sessionRequest;

    /// <summary>Asks the owner of the lobby to let this player in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestToJoin(string lobbyID)
    {
        var lm = SteamLobbyManager.I;
        LobbyListing lobby = lm != null ? lm.FindLobby(lobbyID) : null;
        if (lobby == null)
        {
            Engine.Print("[notice] This lobby does not exist any more.");
            return;
        }
        ulong owner;
        if (!ulong.TryParse(lobby.OwnerId, out owner)) return;
        Send(owner, "REQ|" + lobby.lobbyId);
        Engine.Print("[notice] Request to join \"" + lobby.Name + "\" sent.");
    }

    private void Update()
    {
        if (!StandInLink.IsConnected) return;
        // Players who ask to join have no session with us yet: accept them.
        if (_sessionRequest == null)
            _sessionRequest = Callback<SteamNetworkingMessagesSessionRequest_t>.Create(r =>
            {
                var who = r.m_identityRemote;
                SteamNetworkingMessages.AcceptSessionWithUser(ref who);
            });
        int n;
        try { n = SteamNetworkingMessages.ReceiveMessagesOnChannel(Channel, _buffer, _buffer.Length); }
        catch { return; }
        for (int i = 0; i < n; i++)
        {
            var msg = Marshal.PtrToStructure<SteamNetworkingMessage_t>(_buffer[i]);
            byte[] data = new byte[msg.m_cbSize];
            Marshal.Copy(msg.m_pData, data, 0, msg.m_cbSize);
            SteamNetworkingMessage_t.Release(_buffer[i]);
            Handle(msg.m_identityPeer.GetSteamID().m_SteamID, Encoding.UTF8.GetString(data));
        }
    }

    private void Handle(ulong from, string text)
    {
        string[] p = text.Split('|');
        if (p.Length < 2) return;
        var mp = MultiplayerManager.I;
        string name = SteamFriends.GetFriendPersonaName(new CSteamID(from));
        if (p[0] == "REQ")
        {
            // Only the owner of that lobby answers.
            if (mp == null || mp.LobbyCode != p[1] || !mp.IsHost) return;
            var dm = DataManager.I;
            bool banned = dm != null && dm.IsBanned(from.ToString());
            Send(from, (banned ? "DENY|" : "OK|") + p[1]);
            Engine.Print("[notice] " + name + (banned ? " asked to join and was refused (banned)." : " asked to join and was let in."));
        }
        else if (p[0] == "OK")
        {
            Engine.Print("[notice] " + name + " let you in.");
            if (mp != null) mp.JoinLobby(p[1]);
        }
        else if (p[0] == "DENY")
        {
            Engine.Print("[notice] " + name + " did not let you in.");
        }
    }

    private static void Send(ulong to, string text)
    {
        var id = new SteamNetworkingIdentity();
        id.SetSteamID(new CSteamID(to));
        byte[] data = Encoding.UTF8.GetBytes(text);
        IntPtr ptr = Marshal.AllocHGlobal(data.Length);
        try
        {
            Marshal.Copy(data, 0, ptr, data.Length);
            SteamNetworkingMessages.SendMessageToUser(ref id, ptr, (uint)data.Length, Constants.k_nSteamNetworkingSend_Reliable, Channel);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }
}
