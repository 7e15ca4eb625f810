// Stand-in for the game's TextChannelManager (not the game's code): the lobby chat. Enter in the
// chat box sends the line as the networked SendMessageAsync RPC; its body (_Original_0) runs on
// every player, drops local lines from too far away and shows the line in the chat panel through
// OnChannelMessageReceived and AddMessageUI.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;

public class TextChannelManager : NetworkSingleton<TextChannelManager>
{
    public const int MaxLines = 50;
    // Local chat reaches players within this distance of the speaker.
    public const float LocalRange = 25f;

    // The local player's name and Steam id as sent with every line.
    public string UserName = string.Empty;
    private string _playerId = string.Empty;

    // The local player's body and its controllers (found once the world has spawned it).
    public Transform MainPlayer;
    public PlayerController MainPlayerController;
    public PlayerMovementController MainMovementController;
    public PlayerCustomizationController MainCustomizationController;

    // The channel written to: local (nearby) or global (whole lobby).
    public bool Islocal;
    // True while the chat box is open for typing.
    public bool IsInputEntered;

    // The line objects shown in each channel's container, oldest first.
    private List<GameObject> _messageObjectsLocal = new List<GameObject>();
    private List<GameObject> _messageObjectsGlobal = new List<GameObject>();

    // Sender details of the line being received, read by OnChannelMessageReceived.
    private struct Incoming
    {
        public string UserName;
        public bool IsLocal;
        public int SenderIndex;
        public bool SendByPlayer;
    }
    private Incoming? _incoming;

    /// <summary>Who this player is in the chat.</summary>
    public void SetLocalUser(string userName, string playerId)
    {
        UserName = userName ?? string.Empty;
        _playerId = playerId ?? string.Empty;
    }

    private void Update()
    {
        if (MainPlayerController == null) FindMainPlayer();

        var ui = UIManager.I;
        if (ui != null && ui.MessageInput != null) IsInputEntered = ui.MessageInput.isFocused;
        // The box opens only in a lobby, where the player has a body.
        if (MainPlayerController != null && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) OnEnterPressed();
    }

    // The local player's body is the one the world made for this player.
    private void FindMainPlayer()
    {
        foreach (var pc in FindObjectsOfType<PlayerController>())
        {
            if (pc == null || !pc.IsLocalBody) continue;
            MainPlayerController = pc;
            MainPlayer = pc.transform;
            MainMovementController = pc.GetComponentInChildren<PlayerMovementController>();
            MainCustomizationController = pc.GetComponentInChildren<PlayerCustomizationController>();
            return;
        }
    }

    // ---- sending ---------------------------------------------------------------------------

    /// <summary>
    /// Enter in the chat: an empty closed box opens for typing; a typed line is sent to the
    /// channel shown and the box is emptied and closed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnterPressed()
    {
        var ui = UIManager.I;
        if (ui == null || ui.MessageInput == null) return;
        var input = ui.MessageInput;
        string text = (input.text ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            if (!IsInputEntered)
            {
                input.ActivateInputField();
                IsInputEntered = true;
            }
            else
            {
                input.DeactivateInputField();
                IsInputEntered = false;
            }
            return;
        }

        Vector3 pos = MainPlayer != null ? MainPlayer.position : Vector3.zero;
        byte[] textBytes = Encoding.Unicode.GetBytes(text);
        SendMessageAsync(textBytes, Encoding.Unicode.GetBytes(UserName ?? string.Empty), Islocal, pos, _playerId);

        // The bubble over the speaker's head.
        if (MainPlayer != null)
        {
            var bubble = MainPlayer.GetComponentInChildren<TextBubbleController>();
            if (bubble != null) bubble.ShowTextBubble(textBytes);
        }

        input.text = string.Empty;
        input.DeactivateInputField();
        IsInputEntered = false;
    }

    /// <summary>
    /// The chat RPC: carried to the lobby's host, checked there and run on every player as
    /// SendMessageAsync_Original_0.
    /// </summary>
    [ObserversRpc(requireServer: false)]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendMessageAsync(byte[] textBytes, byte[] userName, bool isLocal, Vector3 position, string playerID, RPCInfo info = default(RPCInfo))
    {
        SendRpc(nameof(SendMessageAsync), 0, textBytes, userName, isLocal, position, playerID);
    }

    // ---- receiving -------------------------------------------------------------------------

    /// <summary>The body of the chat RPC, run on every player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendMessageAsync_Original_0(byte[] textBytes, byte[] userName, bool isLocal, Vector3 position, string playerID, RPCInfo info = default(RPCInfo))
    {
        if (textBytes == null) return;
        string text = Encoding.Unicode.GetString(textBytes);
        string name = userName != null ? Encoding.Unicode.GetString(userName).Trim('\0') : string.Empty;

        // Local lines reach only the players near the speaker.
        if (isLocal && MainPlayer != null && Vector3.Distance(MainPlayer.position, position) > LocalRange) return;

        bool byPlayer = !string.IsNullOrEmpty(playerID) && playerID == _playerId;
        int index = -1;
        var panel = PlayerPanelController.HasInstance ? PlayerPanelController.I : null;
        if (panel != null) index = panel.PlayerSteamIDs.IndexOf(playerID);

        _incoming = new Incoming { UserName = name, IsLocal = isLocal, SenderIndex = index, SendByPlayer = byPlayer };
        try
        {
            OnChannelMessageReceived(text);
        }
        finally
        {
            _incoming = null;
        }
    }

    /// <summary>A message arrived on the channel: it is shown in the chat panel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnChannelMessageReceived(string message)
    {
        Incoming from = _incoming ?? new Incoming { UserName = string.Empty, IsLocal = false, SenderIndex = -1 };
        var list = from.IsLocal ? _messageObjectsLocal : _messageObjectsGlobal;
        GameObject last = list.Count > 0 ? list[list.Count - 1] : null;
        AddMessageUI(from.UserName, message, from.IsLocal, from.SenderIndex, from.SendByPlayer);
        // A new line (not one vetoed by a patch) is printed as it is shown.
        GameObject added = list.Count > 0 ? list[list.Count - 1] : null;
        if (added != null && !ReferenceEquals(added, last))
        {
            var label = added.GetComponent<TMP_Text>();
            Engine.Print("[chat] " + (from.IsLocal ? "(local) " : string.Empty) + (label != null ? label.text : message));
        }
    }

    /// <summary>Builds one chat line in the channel's container.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddMessageUI(string userName, string text, bool isLocal, int senderIndex, bool sendByPlayer)
    {
        string shown = string.IsNullOrEmpty(userName) ? text : userName + ": " + text;
        AddLine(shown, isLocal);
    }

    /// <summary>A game notice in the chat panel (no sender).</summary>
    public void AddNotification(string text)
    {
        AddLine("<i>" + text + "</i>", Islocal);
        Engine.Print("[notice] " + text);
    }

    private GameObject AddLine(string shown, bool isLocal)
    {
        var ui = UIManager.I;
        var list = isLocal ? _messageObjectsLocal : _messageObjectsGlobal;
        Transform parent = ui != null ? (isLocal ? ui.TextContentLocalTransform : ui.TextContentGlobalTransform) : null;

        var go = new GameObject("Message", typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent, false);
        var label = go.AddComponent<TextMeshProUGUI>();
        label.richText = true;
        label.fontSize = 22f;
        label.text = shown;
        list.Add(go);
        Relayout(list);

        while (list.Count > MaxLines)
        {
            if (list[0] != null) Destroy(list[0]);
            list.RemoveAt(0);
        }
        return go;
    }

    // Newest line at the bottom of the container, the older ones stacked above it.
    private static void Relayout(List<GameObject> list)
    {
        float y = 0f;
        for (int i = list.Count - 1; i >= 0; i--)
        {
            if (list[i] == null) continue;
            var rt = list[i].GetComponent<RectTransform>();
            if (rt == null) continue;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.sizeDelta = new Vector2(500f, 28f);
            rt.anchoredPosition = new Vector2(0f, y);
            y += 28f;
        }
    }

    /// <summary>The texts of a channel's lines, oldest first.</summary>
    public List<string> LineTexts(bool isLocal)
    {
        var texts = new List<string>();
        foreach (var go in isLocal ? _messageObjectsLocal : _messageObjectsGlobal)
        {
            if (go == null) continue;
            var label = go.GetComponent<TMP_Text>();
            if (label != null) texts.Add(label.text);
        }
        return texts;
    }
}
