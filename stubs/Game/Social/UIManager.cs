// Stand-in for the game's UIManager (not the game's code): the in-game canvas with the chat panel
// (a frame holding the global and local line containers), the chat input box, the bottom button
// row and the player's name text.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class UIManager : MonoSingleton<UIManager>
{
    // The chat input box (typed lines go out on Enter, see TextChannelManager.OnEnterPressed).
    public TMP_InputField MessageInput;
    // Containers of the chat lines, one per channel; each line is a child with a TMP_Text.
    public RectTransform TextContentGlobalTransform;
    public RectTransform TextContentLocalTransform;
    // The player's name in the HUD.
    public TMP_Text PlayerText;

    // The draggable chat panel: the parent that moves, the framed panel inside it.
    private RectTransform _messagePanelParent;
    private RectTransform _messagePanelTransform;
    private bool _isMessagePanelExpended;
    private bool _isMessagePanelHidden;
    private bool _isMessageDrag;
    // Where the panel may be dragged to (anchored position of the parent).
    private float _messageLimitMinX;
    private float _messageLimitMinY;
    private float _messageLimitMaxX;
    private float _messageLimitMaxY;
    private Vector2 _dragOffset;
    // The round buttons along the bottom of the screen.
    private List<RectTransform> _bottomButtonTransforms = new List<RectTransform>();
    private GameObject _channelLabel;

    public bool IsMessagePanelHidden => _isMessagePanelHidden;

    protected override void Awake()
    {
        base.Awake();
        Build();
    }

    // Builds the canvas: the chat panel bottom left, the name top left, the buttons bottom centre.
    private void Build()
    {
        if (GetComponent<Canvas>() == null) gameObject.AddComponent<Canvas>();
        // The game's canvas takes clicks through its raycaster.
        if (GetComponent<UnityEngine.UI.GraphicRaycaster>() == null) gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
        var root = GetComponent<RectTransform>();
        if (root == null) root = gameObject.AddComponent<RectTransform>();
        root.sizeDelta = new Vector2(Screen.width, Screen.height);

        _messagePanelParent = Rect("MessagePanelParent", root, new Vector2(20f, 100f), new Vector2(520f, 380f));
        _messagePanelTransform = Rect("MessagePanel", _messagePanelParent, new Vector2(0f, 60f), new Vector2(520f, 320f));
        TextContentGlobalTransform = Rect("TextContentGlobal", _messagePanelTransform, new Vector2(10f, 10f), new Vector2(500f, 300f));
        TextContentLocalTransform = Rect("TextContentLocal", _messagePanelTransform, new Vector2(10f, 10f), new Vector2(500f, 300f));
        TextContentLocalTransform.gameObject.SetActive(false);

        var input = Rect("MessageInput", _messagePanelParent, new Vector2(0f, 0f), new Vector2(520f, 50f));
        MessageInput = input.gameObject.AddComponent<TMP_InputField>();
        MessageInput.characterLimit = 200;

        var name = Rect("PlayerText", root, new Vector2(20f, Screen.height - 60f), new Vector2(400f, 40f));
        PlayerText = name.gameObject.AddComponent<TextMeshProUGUI>();
        PlayerText.text = string.Empty;

        string[] buttons = { "ButtonCustomize", "ButtonInventory", "ButtonSettings", "ButtonQuit" };
        float x = Screen.width * 0.5f - buttons.Length * 50f;
        foreach (string b in buttons)
        {
            _bottomButtonTransforms.Add(Rect(b, root, new Vector2(x, 20f), new Vector2(80f, 80f)));
            x += 100f;
        }

        // The panel may be dragged anywhere its whole frame stays on screen.
        _messageLimitMinX = 0f;
        _messageLimitMinY = 0f;
        _messageLimitMaxX = Screen.width - 520f;
        _messageLimitMaxY = Screen.height - 380f;
    }

    // A child rect anchored and pivoted at its parent's bottom-left corner (the main menu's helper).
    private static RectTransform Rect(string name, Transform parent, Vector2 pos, Vector2 size)
    {
        return MainMenuUIController.Rect(name, parent, pos, size);
    }

    // ---- channel buttons -------------------------------------------------------------------

    /// <summary>Switches the chat to the local channel (players nearby).</summary>
    public void ButtonLocal()
    {
        SetChannel(true);
    }

    private void SetChannel(bool local)
    {
        if (TextChannelManager.HasInstance) TextChannelManager.I.Islocal = local;
        TextContentLocalTransform.gameObject.SetActive(local);
        TextContentGlobalTransform.gameObject.SetActive(!local);
    }

    // ---- dragging the chat panel ----------------------------------------------------------

    /// <summary>Starts a drag of the chat panel at the mouse; the limits keep the frame on screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginDragMessage()
    {
        _isMessageDrag = true;
        Vector2 mouse = Input.mousePosition;
        _dragOffset = _messagePanelParent.anchoredPosition - mouse;
        Vector2 size = _messagePanelParent.sizeDelta;
        _messageLimitMinX = 0f;
        _messageLimitMinY = 0f;
        _messageLimitMaxX = Screen.width - size.x;
        _messageLimitMaxY = Screen.height - size.y;
    }

    public void EndDragMessage()
    {
        _isMessageDrag = false;
    }

    private void Update()
    {
        if (!_isMessageDrag) return;
        if (!Input.GetMouseButton(0))
        {
            EndDragMessage();
            return;
        }
        Vector2 mouse = Input.mousePosition;
        Vector2 p = mouse + _dragOffset;
        p.x = Mathf.Clamp(p.x, _messageLimitMinX, _messageLimitMaxX);
        p.y = Mathf.Clamp(p.y, _messageLimitMinY, _messageLimitMaxY);
        _messagePanelParent.anchoredPosition = p;
    }
}
