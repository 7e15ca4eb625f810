// Stand-in for the game's lobby cards (not the game's code): LobbyListing is one open lobby as the
// list shows it, LobbyItemController the card with its name, players and join button.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>One open lobby: its Steam id, name, lobby data and how full it is.</summary>
public class LobbyListing
{
    public string lobbyId;
    public string Name;
    public Dictionary<string, string> Properties = new Dictionary<string, string>();
    public int MemberCount;
    public int MaxPlayers;
    public string OwnerId;

    public bool IsRequestToJoin => Properties.TryGetValue("request", out var v) && v == "t";
    public bool IsFriendsOnly => Properties.TryGetValue("public", out var v) && v == "f";
}

public class LobbyItemController : MonoBehaviour
{
    private LobbyListing _lobbyInfo;
    private TMP_Text _sessionNameText;
    private TMP_Text _playerCountText;
    private Button _joinButton;
    private MainMenuUIController _menu;

    public LobbyListing LobbyInfo => _lobbyInfo;

    public void Setup(LobbyListing info, MainMenuUIController menu)
    {
        _lobbyInfo = info;
        _menu = menu;
        var rt = GetComponent<RectTransform>();

        var nameGo = new GameObject("SessionNameText", typeof(RectTransform));
        nameGo.transform.SetParent(transform, false);
        var nameRect = (RectTransform)nameGo.transform;
        nameRect.anchorMin = nameRect.anchorMax = nameRect.pivot = Vector2.zero;
        nameRect.anchoredPosition = new Vector2(20f, 20f);
        nameRect.sizeDelta = new Vector2(600f, 40f);
        _sessionNameText = nameGo.AddComponent<TextMeshProUGUI>();
        _sessionNameText.richText = true;
        _sessionNameText.text = info.Name;

        var countGo = new GameObject("PlayerCountText", typeof(RectTransform));
        countGo.transform.SetParent(transform, false);
        var countRect = (RectTransform)countGo.transform;
        countRect.anchorMin = countRect.anchorMax = countRect.pivot = Vector2.zero;
        countRect.anchoredPosition = new Vector2(640f, 20f);
        countRect.sizeDelta = new Vector2(140f, 40f);
        _playerCountText = countGo.AddComponent<TextMeshProUGUI>();
        _playerCountText.text = info.MemberCount + "/" + info.MaxPlayers;

        _joinButton = MainMenuUIController.MakeButton("JoinButton", info.IsRequestToJoin ? "Ask" : "Join", transform,
            new Vector2(800f, 10f), new Vector2(140f, 60f));
        _joinButton.onClick.AddListener(ButtonJoin);
    }

    /// <summary>A press of the card's Join button.</summary>
    public void ClickJoin()
    {
        _joinButton.onClick.Invoke();
    }

    /// <summary>Join: straight in, or a request to the host when the lobby asks for one.</summary>
    public void ButtonJoin()
    {
        if (_lobbyInfo == null) return;
        if (_menu != null) _menu.Select(this);
        if (_lobbyInfo.IsRequestToJoin)
        {
            var rm = LobbyRequestManager.I;
            if (rm != null) rm.RequestToJoin(_lobbyInfo.lobbyId);
        }
        else
        {
            var lm = SteamLobbyManager.I;
            if (lm != null) lm.CheckLobby(_lobbyInfo.lobbyId);
        }
    }

    public string Describe()
    {
        string flags = (_lobbyInfo.IsFriendsOnly ? " [friends]" : string.Empty) + (_lobbyInfo.IsRequestToJoin ? " [ask to join]" : string.Empty);
        return (_sessionNameText != null ? _sessionNameText.text : _lobbyInfo.Name) + "  " + _lobbyInfo.MemberCount + "/" + _lobbyInfo.MaxPlayers
            + flags + "  (" + _lobbyInfo.lobbyId + ")";
    }
}
