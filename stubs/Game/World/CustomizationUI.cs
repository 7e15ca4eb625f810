// Stand-in for the game's customization screen (not the game's code): CustomizationUIController
// opens with its key (C) and shows the worn style's number, the name field and a preview camera;
// V opens the style chooser (a list of one button per saved style, built from the player data's
// style names) and a style button (or digit 1-9) wears that style. While the screen is open, H, T,
// P and O change hair, top, bottom and hat, which is saved into the worn style.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;

public class CustomizationUIController : MonoBehaviour
{
    internal const KeyCode StyleDropdownKey = KeyCode.V;

    private GameObject _customizationPanel;
    private TMP_Text _styleNumText;
    private GameObject _styleDropdownPanel;
    private List<TextMeshProUGUI> _styleTexts = new List<TextMeshProUGUI>();
    private List<GameObject> _styleSelectedBgs = new List<GameObject>();
    private Transform _cameraTransform;

    internal Camera PreviewCamera => _cameraTransform != null ? _cameraTransform.GetComponent<Camera>() : null;

    public TMP_InputField NameInputField;

    /// <summary>True while the customization screen is open.</summary>
    public bool IsAnyCustomize;

    /// <summary>Builds the (closed) screen: a screen canvas of its own (the world destroys it on Exit).</summary>
    internal static CustomizationUIController Build()
    {
        var go = new GameObject("CustomizationUI", typeof(RectTransform));
        go.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var ui = go.AddComponent<CustomizationUIController>();

        var panel = UiChild(go, "CustomizationPanel", new Vector2(0f, 0f), new Vector2(600f, 500f));
        ui._customizationPanel = panel;
        var num = UiChild(panel, "StyleNumText", new Vector2(-200f, 200f), new Vector2(160f, 40f));
        ui._styleNumText = num.AddComponent<TextMeshProUGUI>();
        var nameField = UiChild(panel, "NameInputField", new Vector2(0f, -200f), new Vector2(300f, 40f));
        ui.NameInputField = nameField.AddComponent<TMP_InputField>();
        var nameText = UiChild(nameField, "Text", Vector2.zero, new Vector2(300f, 40f));
        ui.NameInputField.textComponent = nameText.AddComponent<TextMeshProUGUI>();

        // The style list: three rows, each a button with its name and its "worn" highlight.
        var dropdown = UiChild(panel, "StyleDropdownPanel", new Vector2(-200f, 60f), new Vector2(180f, 240f));
        ui._styleDropdownPanel = dropdown;
        var content = UiChild(dropdown, "Content", Vector2.zero, new Vector2(180f, 120f));
        content.AddComponent<VerticalLayoutGroup>();
        for (int i = 0; i < 3; i++)
        {
            var row = UiChild(content, "StyleButton_" + (i + 1), new Vector2(0f, -40f * i), new Vector2(180f, 40f));
            var button = row.AddComponent<Button>();
            var bg = UiChild(row, "SelectedBg", Vector2.zero, new Vector2(180f, 40f));
            bg.SetActive(false);
            var label = UiChild(row, "Text", Vector2.zero, new Vector2(180f, 40f));
            ui._styleTexts.Add(label.AddComponent<TextMeshProUGUI>());
            ui._styleSelectedBgs.Add(bg);
            int idx = i;
            button.onClick.AddListener(() => ui.ButtonSelectStyle(idx));
        }
        dropdown.SetActive(false);

        var cam = new GameObject("PreviewCamera");
        cam.transform.SetParent(go.transform, false);
        cam.transform.localPosition = new Vector3(0f, 1.2f, -3f);
        var c = cam.AddComponent<Camera>();
        c.enabled = false;
        ui._cameraTransform = cam.transform;

        panel.SetActive(false);
        return ui;
    }

    private static GameObject UiChild(GameObject parent, string name, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        var rt = (RectTransform)go.transform;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return go;
    }

    private static PlayerDataZip Zip
    {
        get { return MonoSingleton<DataManager>.HasInstance ? MonoSingleton<DataManager>.I.PlayerDataZip : null; }
    }

    private void Update()
    {
        var input = MonoSingleton<InputManager>.I;
        if (input == null) return;
        if (IsAnyCustomize && Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
        if (input.KeyDown(InputManager.CustomizeKey))
        {
            if (IsAnyCustomize) Close();
            else Open();
            return;
        }
        if (!IsAnyCustomize) return;
        if (input.KeyDown(StyleDropdownKey))
        {
            if (_styleDropdownPanel.activeSelf) _styleDropdownPanel.SetActive(false);
            else ButtonOpenStyleDropdown();
            return;
        }
        if (_styleDropdownPanel.activeSelf)
        {
            for (int i = 0; i < 9 && i < _styleTexts.Count; i++)
                if (input.KeyDown(KeyCode.Alpha1 + i)) { ButtonSelectStyle(i); return; }
            if (_styleTexts.Count >= 10 && input.KeyDown(KeyCode.Alpha0)) { ButtonSelectStyle(9); return; }
        }
        if (input.KeyDown(KeyCode.H)) NextShape(AppearanceType.Hair, null);
        if (input.KeyDown(KeyCode.T)) NextShape(null, OutfitType.Top);
        if (input.KeyDown(KeyCode.P)) NextShape(null, OutfitType.Bottom);
        if (input.KeyDown(KeyCode.O)) NextShape(null, OutfitType.Hat);
    }

    private void Open()
    {
        IsAnyCustomize = true;
        _customizationPanel.SetActive(true);
        var dm = MonoSingleton<DataManager>.I;
        if (dm != null && dm.PlayerData != null) NameInputField.text = dm.PlayerData.Name;
        ShowStyleNum();
        Engine.Print("[notice] Customization open: V styles, H/T/P/O change hair/top/bottom/hat, C closes.");
    }

    private void Close()
    {
        IsAnyCustomize = false;
        _styleDropdownPanel.SetActive(false);
        _customizationPanel.SetActive(false);
        var dm = MonoSingleton<DataManager>.I;
        if (dm != null) dm.SavePlayerData();
        Engine.Print("[notice] Customization closed.");
    }

    private void ShowStyleNum()
    {
        var z = Zip;
        _styleNumText.text = "Style " + ((z != null ? z.SelectedStyleIndex : 0) + 1);
    }

    /// <summary>Opens the style chooser.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonOpenStyleDropdown()
    {
        InitStyleDropdown();
        _styleDropdownPanel.SetActive(true);
    }

    /// <summary>Fills the style rows from the saved style names and marks the worn one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitStyleDropdown()
    {
        var z = Zip;
        int count = z != null && z.StyleNames != null ? z.StyleNames.Count : 0;
        int worn = z != null ? z.SelectedStyleIndex : 0;
        for (int i = 0; i < _styleTexts.Count; i++)
        {
            var text = _styleTexts[i];
            GameObject row = text != null ? (text.GetComponentInParent<Button>() != null ? text.GetComponentInParent<Button>().gameObject : text.transform.parent.gameObject) : null;
            if (row != null) row.SetActive(i < count);
            if (text != null && i < count) text.text = "- " + z.StyleNames[i];
            if (i < _styleSelectedBgs.Count && _styleSelectedBgs[i] != null) _styleSelectedBgs[i].SetActive(i == worn);
        }
    }

    /// <summary>Wears the style of that row.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonSelectStyle(int index)
    {
        var z = Zip;
        if (z == null || index < 0) return;
        z.SelectedStyleIndex = index;
        CustomizationDataIDs3 ids = z.CurrentCustomizationDataIDs;
        CustomizationData data = ids != null ? ids.ToCustomizationData() : new CustomizationData();
        var body = StandInWorld.LocalPlayer;
        var pcc = body != null ? body.GetComponent<PlayerCustomizationController>() : null;
        if (pcc != null) pcc.ApplyCustomization(data);
        ShowStyleNum();
        InitStyleDropdown();
        _styleDropdownPanel.SetActive(false);
        string name = z.StyleNames != null && index < z.StyleNames.Count ? z.StyleNames[index] : "Style " + (index + 1);
        Engine.Print("[notice] Wearing " + name + ": " + data);
    }

    // The next shape of a part (only shapes the player's level unlocks), saved into the worn style.
    private void NextShape(AppearanceType? appearance, OutfitType? outfit)
    {
        var z = Zip;
        if (z == null) return;
        CustomizationDataIDs3 ids = z.CurrentCustomizationDataIDs;
        CustomizationData data = ids != null ? ids.ToCustomizationData() : new CustomizationData();
        var cs = ScriptableSingleton<CustomizationSettings>.I;
        List<CustomizationOption> opts = appearance.HasValue ? cs.GetAppearanceOptions(appearance.Value) : cs.GetOutfitOptions(outfit.Value);
        ShapeAndColors sc = appearance.HasValue ? data.AppearanceToShapeAndColors[appearance.Value] : data.OutfitToShapeAndColors[outfit.Value];
        int next = sc.ShapeIndex;
        for (int step = 1; step <= opts.Count; step++)
        {
            int cand = (sc.ShapeIndex + step) % opts.Count;
            if (opts[cand].LevelCap <= z.Level) { next = cand; break; }
        }
        sc.ShapeIndex = next;
        z.CurrentCustomizationDataIDs = new CustomizationDataIDs3(data);
        var body = StandInWorld.LocalPlayer;
        var pcc = body != null ? body.GetComponent<PlayerCustomizationController>() : null;
        if (pcc != null) pcc.ApplyCustomization(data);
        Engine.Print("[notice] " + (appearance.HasValue ? appearance.Value.ToString() : outfit.Value.ToString()) + " shape " + next + ": " + data);
    }
}
