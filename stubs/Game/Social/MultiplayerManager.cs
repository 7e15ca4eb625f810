// Stand-in for the game's MultiplayerManager (not the game's code): the create form's settings
// (players, public/friends, voice, request to join, social tags), creating, joining and leaving
// lobbies through PurrLobby's LobbyManager, and the session objects (chat, player panel, world)
// made when this player enters a lobby and removed when it leaves.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PurrLobby;
using PurrNet;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.StandIn;

public class MultiplayerManager : MonoSingleton<MultiplayerManager>
{
    // The game's own range for the players stepper (lobby size = value + 1).
    public const int MinFilterPlayer = 1;
    public const int MaxFilterPlayer = 15;

    // The create form.
    public int FilterPlayerValue = 7;
    public FilterType FilterTypeValue = FilterType.Public;
    public bool FilterIsVoiceChat;
    public bool FilterIsRequestToJoin;
    public List<bool> FilterSocialTags = new List<bool>();
    private List<string> _socialTagStrings = new List<string> { "Chill", "Study", "Music", "Art", "Chat", "Games" };

    // The lobby this player is in (Steam lobby id as text; empty when none).
    public string LobbyName = string.Empty;
    public string LobbyCode = string.Empty;
    public bool IsConnecting;

    private GameObject _chatObject;
    private GameObject _panelObject;
    private bool _inWorld;

    public bool IsInSession => _chatObject != null;
    public bool IsHost => StandInNet.IsHost;

    protected override void Awake()
    {
        base.Awake();
        while (FilterSocialTags.Count < _socialTagStrings.Count) FilterSocialTags.Add(false);
        StandInNet.LobbyJoined += OnLobbyJoined;
        StandInNet.LobbyLeft += OnLobbyLeft;
        StandInNet.PlayerJoined += OnPlayerJoined;
        StandInNet.PlayerLeft += OnPlayerLeft;
        MenuChat();
    }

    protected override void OnDestroy()
    {
        StandInNet.LobbyJoined -= OnLobbyJoined;
        StandInNet.LobbyLeft -= OnLobbyLeft;
        StandInNet.PlayerJoined -= OnPlayerJoined;
        StandInNet.PlayerLeft -= OnPlayerLeft;
        base.OnDestroy();
    }

    private static LobbyManager Lobbies
    {
        get
        {
            var lm = FindObjectOfType<LobbyManager>();
            if (lm == null) lm = new GameObject("LobbyManager").AddComponent<LobbyManager>();
            return lm;
        }
    }

    // ---- the create form ------------------------------------------------------------------

    /// <summary>The players stepper: 1 = one more, anything else = one less (wrapping around).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int ChangeFilterPlayer(int value)
    {
        if (value == 1) FilterPlayerValue = FilterPlayerValue >= MaxFilterPlayer ? MinFilterPlayer : FilterPlayerValue + 1;
        else FilterPlayerValue = FilterPlayerValue <= MinFilterPlayer ? MaxFilterPlayer : FilterPlayerValue - 1;
        return FilterPlayerValue;
    }

    /// <summary>Creates a lobby from the create form; this player hosts it.</summary>
    public void CreateLobby()
    {
        var menu = MainMenuUIController.I;
        string name = menu != null && menu.CreateSessionNameInputField != null ? menu.CreateSessionNameInputField.text : string.Empty;
        if (string.IsNullOrWhiteSpace(name)) name = (DataManager.I != null ? DataManager.I.PlayerData.Name : "Player") + "'s lobby";

        // The form goes along as the lobby's data, as the lobby list shows it.
        var props = new Dictionary<string, string>
        {
            ["count"] = (FilterPlayerValue + 1).ToString(),
            ["public"] = FilterTypeValue == FilterType.Friends ? "f" : "t",
            ["voice"] = FilterIsVoiceChat ? "t" : "f",
            ["request"] = FilterIsRequestToJoin ? "t" : "f",
        };
        for (int i = 0; i < _socialTagStrings.Count && i < FilterSocialTags.Count; i++)
            if (FilterSocialTags[i]) props[_socialTagStrings[i]] = "t";

        var lm = Lobbies;
        lm.createRoomArgs.maxPlayers = FilterPlayerValue + 1;
        lm.createRoomArgs.roomProperties.FromDictionary(props);
        IsConnecting = true;
        try
        {
            lm.CreateRoom(name);
        }
        finally
        {
            IsConnecting = false;
        }
        if (!IsInSession) Engine.Print("[notice] The lobby could not be created" + (lm.LastError != null ? ": " + lm.LastError : "."));
    }

    /// <summary>Joins a lobby (by Steam lobby id, code or name).</summary>
    public void JoinLobby(string lobbyId)
    {
        var lm = Lobbies;
        IsConnecting = true;
        bool ok;
        try
        {
            ok = lm.JoinLobby(lobbyId);
        }
        finally
        {
            IsConnecting = false;
        }
        if (!ok) Engine.Print("[notice] Could not join the lobby" + (lm.LastError != null ? ": " + lm.LastError : "."));
    }

    /// <summary>Leaves the lobby (the host's leaving closes it) and goes back to the main menu.</summary>
    public void QuitSession()
    {
        if (StandInNet.InSession) Lobbies.LeaveLobby();
        if (IsInSession) EndSession("left");
    }

    // ---- the session ------------------------------------------------------------------------

    private void OnLobbyJoined(Lobby lobby)
    {
        LobbyCode = lobby.LobbyId ?? string.Empty;
        LobbyName = lobby.Name ?? string.Empty;
        StartSession(lobby);
    }

    private void OnLobbyLeft(string reason)
    {
        if (IsInSession) EndSession(reason);
    }

    private void StartSession(Lobby lobby)
    {
        if (IsInSession) EndSession("left");
        var dm = DataManager.I;
        string steamId = Steamworks.StandInLink.IsConnected ? Steamworks.StandInLink.MySteamId.ToString() : string.Empty;
        // The profile carries the Steam persona name and id.
        if (dm != null && Steamworks.StandInLink.IsConnected)
        {
            dm.PlayerData.Name = Steamworks.StandInLink.MyName;
            dm.PlayerData.SteamId = steamId;
        }
        string self = dm != null ? dm.PlayerData.Name : "Player";
        // The main menu's chat, and a panel a session ended in this frame still holds until the
        // frame's end, go now, so the new ones take the singleton places.
        if (TextChannelManager.HasInstance) DestroyImmediate(TextChannelManager.I.gameObject);
        if (PlayerPanelController.HasInstance) DestroyImmediate(PlayerPanelController.I.gameObject);

        _panelObject = new GameObject("PlayerPanelController");
        var panel = _panelObject.AddComponent<PlayerPanelController>();
        panel.HostId = lobby.OwnerId ?? string.Empty;
        panel.localPlayer = StandInNet.LocalPlayer;

        _chatObject = new GameObject("TextChannelManager");
        var chat = _chatObject.AddComponent<TextChannelManager>();
        chat.SetLocalUser(self, steamId);

        var menu = MainMenuUIController.I;
        if (menu != null) menu.Show(false);
        var ui = UIManager.I;
        if (ui != null) ui.PlayerText.text = self;

        StandInWorld.Enter(self, lobby.Members.Count);
        _inWorld = true;
        Engine.Print("[notice] " + (lobby.IsOwner ? "Hosting" : "Joined") + " lobby \"" + LobbyName + "\" (" + LobbyCode + ", code " + lobby.Code + ")");
    }

    private void EndSession(string reason)
    {
        if (_inWorld) StandInWorld.Exit();
        _inWorld = false;
        if (_chatObject != null) DestroyImmediate(_chatObject);
        if (_panelObject != null) Destroy(_panelObject);
        _chatObject = null;
        _panelObject = null;
        LobbyCode = string.Empty;
        LobbyName = string.Empty;
        MenuChat();

        var ui = UIManager.I;
        if (ui != null) ui.PlayerText.text = string.Empty;
        var menu = MainMenuUIController.I;
        if (menu != null) menu.Show(true);
        Engine.Print("[notice] " + (reason == "kicked" ? "You were removed from the lobby."
            : reason == "closed" ? "The host closed the lobby." : "You left the lobby."));
    }

    // The chat manager is there at the main menu too: it holds the player's Steam name and has no
    // main player, so its box does not open there.
    private static void MenuChat()
    {
        var dm = DataManager.I;
        bool steam = Steamworks.StandInLink.IsConnected;
        var chat = new GameObject("TextChannelManager").AddComponent<TextChannelManager>();
        chat.SetLocalUser(steam ? Steamworks.StandInLink.MyName : dm != null ? dm.PlayerData.Name : "Player",
            steam ? Steamworks.StandInLink.MySteamId.ToString() : string.Empty);
    }

    private void OnPlayerJoined(PlayerID id, ulong steamId, string name)
    {
        if (!PlayerPanelController.HasInstance) return;
        var panel = PlayerPanelController.I;

        // The host turns banned players away.
        var dm = DataManager.I;
        if (StandInNet.IsHost && dm != null && dm.IsBanned(steamId.ToString()) && StandInNet.LocalPlayer != id)
        {
            Connection conn;
            if (NetworkManager.main.playerModule.TryGetConnection(id, out conn)) NetworkManager.main.CloseConnection(conn);
            Engine.Print("[notice] " + name + " is banned and was turned away.");
            return;
        }

        if (Steamworks.StandInLink.IsConnected && steamId == Steamworks.StandInLink.MySteamId) panel.localPlayer = id;
        var info = new PlayerIDInfo { Name = System.Text.Encoding.Unicode.GetBytes(name ?? string.Empty), SteamId = steamId.ToString() };
        // Another player gets a body in the world; this player's own is already there.
        PlayerController body = StandInNet.LocalPlayer == id ? StandInWorld.LocalPlayer : StandInWorld.AddPlayer(id, name);
        panel.AddPlayer(id, steamId.ToString(), info, null);
        if (body != null && body.owner.HasValue && body.owner.Value == id) panel.SetController(id, body);
        // Everyone sends their own card again, so the newcomer gets all of them.
        if (dm != null) panel.SendIDInfo(dm.PlayerData.GetPlayerIdInfo());
    }

    private void OnPlayerLeft(PlayerID id, ulong steamId, string name)
    {
        if (PlayerPanelController.HasInstance) PlayerPanelController.I.RemovePlayer(id);
        StandInWorld.RemovePlayer(id);
    }
}
