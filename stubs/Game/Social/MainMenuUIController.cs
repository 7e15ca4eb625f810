// Stand-in for the game's MainMenuUIController (not the game's code): the main menu's lobby screen,
// with the list of open lobbies (one LobbyItemController card each, a filters and a join button
// above it) and the create form (session name, players stepper, create button).
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MainMenuUIController : MonoSingleton<MainMenuUIController>
{
    private GameObject _lobbyPanel;
    private GameObject _panelJoinAll;
    private Button _filtersButton;
    private Button _joinSessionButton;
    private Button _createSessionButton;
    private TMP_InputField _createSessionNameInputField;
    private TMP_Text _playerCountText;
    private Button _playerUpButton;
    private Button _playerDownButton;
    private RectTransform _lobbyListContent;
    private readonly List<LobbyItemController> _lobbyItems = new List<LobbyItemController>();
    private LobbyItemController _selected;
    // The filters button hides full lobbies.
    private bool _hideFull;
    // The list is rebuilt every few seconds while it is shown.
    public const float RefreshSeconds = 5f;
    private float _nextRefresh;

    public TMP_InputField CreateSessionNameInputField => _createSessionNameInputField;
    public IReadOnlyList<LobbyItemController> LobbyItems => _lobbyItems;

    protected override void Awake()
    {
        base.Awake();
        Build();
    }

    private void Build()
    {
        if (GetComponent<Canvas>() == null) gameObject.AddComponent<Canvas>();
        if (GetComponent<GraphicRaycaster>() == null) gameObject.AddComponent<GraphicRaycaster>();
        var root = GetComponent<RectTransform>();
        if (root == null) root = gameObject.AddComponent<RectTransform>();
        root.sizeDelta = new Vector2(Screen.width, Screen.height);

        var panel = Rect("LobbyPanel", root, new Vector2(160f, 120f), new Vector2(1600f, 840f));
        _lobbyPanel = panel.gameObject;

        // Left: the list of lobbies, with the filters and join buttons over it.
        var all = Rect("PanelJoinAll", panel, new Vector2(0f, 0f), new Vector2(1000f, 840f));
        _panelJoinAll = all.gameObject;
        _filtersButton = MakeButton("FiltersButton", "Filters", all, new Vector2(20f, 760f), new Vector2(160f, 60f));
        _joinSessionButton = MakeButton("JoinSessionButton", "Join", all, new Vector2(820f, 760f), new Vector2(160f, 60f));
        _lobbyListContent = Rect("LobbyListContent", all, new Vector2(20f, 20f), new Vector2(960f, 720f));
        _filtersButton.onClick.AddListener(ButtonFilters);
        _joinSessionButton.onClick.AddListener(ButtonJoinSession);

        // Right: the create form.
        var create = Rect("PanelCreate", panel, new Vector2(1040f, 0f), new Vector2(560f, 840f));
        var nameRect = Rect("CreateSessionNameInputField", create, new Vector2(20f, 560f), new Vector2(520f, 57f));
        _createSessionNameInputField = nameRect.gameObject.AddComponent<TMP_InputField>();
        _createSessionNameInputField.characterLimit = 40;
        _playerDownButton = MakeButton("PlayerDownButton", "<", create, new Vector2(20f, 440f), new Vector2(60f, 60f));
        var count = Rect("PlayerCountText", create, new Vector2(100f, 440f), new Vector2(340f, 60f));
        _playerCountText = count.gameObject.AddComponent<TextMeshProUGUI>();
        _playerUpButton = MakeButton("PlayerUpButton", ">", create, new Vector2(460f, 440f), new Vector2(60f, 60f));
        _createSessionButton = MakeButton("CreateSessionButton", "Create", create, new Vector2(20f, 40f), new Vector2(520f, 80f));
        _playerDownButton.onClick.AddListener(() => ButtonChangePlayers(-1));
        _playerUpButton.onClick.AddListener(() => ButtonChangePlayers(1));
        _createSessionButton.onClick.AddListener(ButtonCreateSession);
        ShowPlayerCount();
    }

    internal static RectTransform Rect(string name, Transform parent, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.zero;
        rt.pivot = Vector2.zero;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    internal static Button MakeButton(string name, string label, Transform parent, Vector2 pos, Vector2 size)
    {
        var rt = Rect(name, parent, pos, size);
        var button = rt.gameObject.AddComponent<Button>();
        var text = Rect("Text", rt, Vector2.zero, size);
        text.gameObject.AddComponent<TextMeshProUGUI>().text = label;
        return button;
    }

    // ---- the create form --------------------------------------------------------------------

    private void ShowPlayerCount()
    {
        var mp = MultiplayerManager.I;
        if (_playerCountText != null && mp != null) _playerCountText.text = "Players: " + (mp.FilterPlayerValue + 1);
    }

    /// <summary>The players stepper: one up (1) or down (-1).</summary>
    public void ButtonChangePlayers(int value)
    {
        var mp = MultiplayerManager.I;
        if (mp == null) return;
        mp.ChangeFilterPlayer(value);
        ShowPlayerCount();
    }

    /// <summary>A press of the Create button.</summary>
    public void ClickCreate()
    {
        _createSessionButton.onClick.Invoke();
    }

    /// <summary>Opens a lobby with the name typed (or the player's own name + "'s lobby").</summary>
    public void ButtonCreateSession()
    {
        var mp = MultiplayerManager.I;
        if (mp == null) return;
        if (string.IsNullOrWhiteSpace(_createSessionNameInputField.text))
            _createSessionNameInputField.text = DataManager.I != null ? DataManager.I.PlayerData.Name + "'s lobby" : "Lobby";
        mp.CreateLobby();
    }

    // ---- the lobby list -----------------------------------------------------------------------

    /// <summary>Filters: all lobbies, or only those with room.</summary>
    public void ButtonFilters()
    {
        _hideFull = !_hideFull;
        RefreshLobbyList();
    }

    /// <summary>Joins the lobby card last picked.</summary>
    public void ButtonJoinSession()
    {
        if (_selected != null) _selected.ButtonJoin();
    }

    public void Select(LobbyItemController item)
    {
        _selected = item;
    }

    /// <summary>Rebuilds the cards from the lobbies Steam lists now.</summary>
    public void RefreshLobbyList()
    {
        _nextRefresh = Time.unscaledTime + RefreshSeconds;
        foreach (var item in _lobbyItems) if (item != null) Destroy(item.gameObject);
        _lobbyItems.Clear();
        _selected = null;
        var lm = SteamLobbyManager.I;
        if (lm == null) return;
        float y = _lobbyListContent.sizeDelta.y - 90f;
        foreach (LobbyListing lobby in lm.ListLobbies(_hideFull))
        {
            var rt = Rect("LobbyItem", _lobbyListContent, new Vector2(0f, y), new Vector2(960f, 80f));
            var item = rt.gameObject.AddComponent<LobbyItemController>();
            item.Setup(lobby, this);
            _lobbyItems.Add(item);
            y -= 90f;
        }
    }

    private void Update()
    {
        if (_lobbyPanel.activeInHierarchy && Time.unscaledTime >= _nextRefresh) RefreshLobbyList();
    }

    public void Show(bool on)
    {
        _lobbyPanel.SetActive(on);
        if (on) RefreshLobbyList();
    }

    /// <summary>The cards as text, one lobby a line.</summary>
    public string Describe()
    {
        var sb = new StringBuilder();
        foreach (var item in _lobbyItems)
            if (item != null && item.gameObject.activeSelf) sb.Append(item.Describe()).Append('\n');
        return sb.ToString();
    }
}
