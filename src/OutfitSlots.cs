using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TogetherPlus
{
    // =====================================================================
    //  Outfit slots.
    //
    //  Widens the game's style list to Total entries. Slots from index 3 on
    //  are kept in a JSON file of their own; the getter and setter of the
    //  current customisation are told to use that list for them.
    // =====================================================================
    internal static class OutfitSlots
    {
        public const int Total   = 10;

        // Slots 4 to 10; the first three live in the game's own data.
        private static Dictionary<int, CustomizationDataIDs3> _extra;

        private static bool _built;
        private static UnityEngine.UI.ScrollRect _scroll;
        // True while the game's style chooser is on screen.
        public static bool EditorOpen;
        private static GameObject _previewLight;
        // The preview camera and the clear settings it had before the editor
        // opened, so they can be put back afterwards.
        private static Camera _pcam;
        private static CameraClearFlags _pcFlags;
        private static Color _pcBg;
        private static bool _pcSet, _pcLogged;

        // The player's ID card / customisation screens are open (see Poll).
        public static bool CardOpen;
        private static float _findAt;
        private static CustomizationUIController _ui;
        private static string _why;
        // Last result label on the back panel.
        private static string _msg = "";
        private static float _msgT;
        private static string _code = "";

        private static GUIStyle _box, _lbl, _field, _btn;
        // Last screen position of the back panel, kept so it can still be drawn
        // when the screen under it is no longer reporting a rectangle.
        private static Rect _lastRect;
        private static bool _haveRect;
        // Which slot is the one now being worn, written to SelectedPath so a
        // slot from 4 on can be put back after a restart.
        private static int _lastSelected = -2;

        private static string SelectedPath {
            get { return Plugin.DataFile("TogetherPlus-outfit-selected.txt"); }
        }

        public static void RememberSelected(int index) {
            if (index == _lastSelected) return;
            _lastSelected = index;
            try { File.WriteAllText(SelectedPath, index.ToString()); }
            catch (Exception e) { Plugin.Log.LogDebug("Outfit slot remember: " + e.Message); }
        }
        public static void RestoreSelected(PlayerDataZip z) {
            try {
                if (z == null || !File.Exists(SelectedPath)) return;
                int want;
                if (!int.TryParse(File.ReadAllText(SelectedPath).Trim(), out want) || want < 3 || want >= Total) return;
                // Never stamp over a slot the game really did save.
                if (z.SelectedStyleIndex != 0 || !Extra.ContainsKey(want)) return;
                z.SelectedStyleIndex = want;
                _lastSelected = want;
                Plugin.Log.LogInfo("Outfit slots: slot " + (want + 1) + " is worn again.");
            } catch (Exception e) { Plugin.Log.LogDebug("Outfit slot restore: " + e.Message); }
        }

        private static string FilePath {
            get { return Plugin.DataFile("TogetherPlus-outfit-slots.json"); }
        }

        public static Dictionary<int, CustomizationDataIDs3> Extra {
            get {
                if (_extra != null) return _extra;
                try {
                    if (File.Exists(FilePath))
                        _extra = JsonConvert.DeserializeObject<Dictionary<int, CustomizationDataIDs3>>(
                                    File.ReadAllText(FilePath));
                } catch (Exception e) {
                    Plugin.Log.LogWarning("Outfit slots could not be read: " + e.Message);
                }
                if (_extra == null) _extra = new Dictionary<int, CustomizationDataIDs3>();
                return _extra;
            }
        }

        public static void Save() {
            try {
                if (_extra == null) return;
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(_extra));
            } catch (Exception e) { Plugin.Log.LogDebug("Outfit slots save: " + e.Message); }
        }

        // Pads the game's style names up to Total.
        public static void EnsureNames(PlayerDataZip z) {
            if (z == null || z.StyleNames == null) return;
            while (z.StyleNames.Count < Total) z.StyleNames.Add("Style " + (z.StyleNames.Count + 1));
        }

        // A slot not stored yet starts from the current customisation.
        public static CustomizationDataIDs3 Slot(PlayerDataZip z, int idx) {
            CustomizationDataIDs3 v;
            if (!Extra.TryGetValue(idx, out v) || v == null) {
                v = new CustomizationDataIDs3(new CustomizationData(z.CustomizationDataIDsDict));
                Extra[idx] = v;
            }
            return v;
        }

        // ---------------------------------------------------------------
        //  Scrolling
        //
        //  The list is moved into a clipped viewport with a ScrollRect when it
        //  is taller than the room below its top edge.
        // ---------------------------------------------------------------
        private static void MakeScrollable(RectTransform content, float entryH) {
            if (content == null || content.parent == null
                || content.parent.name == "TP_StyleViewport") return;
            if (entryH < 10f) entryH = 40f;
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);

            Vector3[] wc = new Vector3[4];
            content.GetWorldCorners(wc);   // corners: 0 bottom-left, 1 top-left, 2 top-right
            float h     = content.rect.height;
            float width = content.rect.width;

            var canvas  = content.GetComponentInParent<Canvas>();
            canvas      = canvas != null ? canvas.rootCanvas : null;
            float scale = canvas != null ? Mathf.Max(0.1f, canvas.scaleFactor) : 1f;
            var  cam    = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                            ? canvas.worldCamera : null;
            float refY  = RectTransformUtility.WorldToScreenPoint(cam, wc[1]).y;

            // Room from the top of the list down to the bottom of the screen,
            // in canvas units, capped at a little over four rows.
            float room = refY / scale - 10f;
            float keep = Mathf.Max(entryH * 2.2f, Mathf.Min(h, Mathf.Min(room, entryH * 4.6f)));

            // Everything fits: nothing to cut.
            if (keep >= h - 1f) return;

            Transform area = content.parent;
            var vp     = new GameObject("TP_StyleViewport", typeof(RectTransform));
            vp.layer   = content.gameObject.layer;
            var vtr    = (RectTransform)vp.transform;
            vtr.SetParent(area, false);
            vtr.SetSiblingIndex(content.GetSiblingIndex());
            // Pinned at the canvas centre with its top-left at the measured corner.
            vtr.anchorMin = vtr.anchorMax = new Vector2(0.5f, 0.5f);
            vtr.pivot     = new Vector2(0f, 1f);
            vtr.sizeDelta = new Vector2(width, keep);
            vtr.position  = wc[1];

            vp.AddComponent<RectMask2D>();
            content.SetParent(vtr, false);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot     = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            // Without a fitter the list keeps its full height.
            if (content.GetComponent<ContentSizeFitter>() == null)
                content.sizeDelta = new Vector2(0f, h);
            else
                content.sizeDelta = new Vector2(0f, content.sizeDelta.y);

            var sr = vp.AddComponent<ScrollRect>();
            sr.content = content;
            sr.viewport = vtr;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            // The mouse wheel is handled in WheelScroll.
            sr.scrollSensitivity = 0f;
            sr.inertia = true;

            _scroll = sr;
            Plugin.Log.LogInfo("Outfit slots: list is scrollable ("
                               + Mathf.RoundToInt(keep) + " of " + Mathf.RoundToInt(h) + " px visible).");
        }

        public static void EnsureScroll(CustomizationUIController ui) {
            // Once only.
            if (_scroll != null) return;
            try {
                var t = Traverse.Create(ui);
                var texts = t.Field("_styleTexts").GetValue<List<TextMeshProUGUI>>();
                if (texts == null || texts.Count < Total) return;
                TextMeshProUGUI last = texts[Total - 1];
                if (last == null) return;
                var ownBtn = last.GetComponentInParent<Button>();
                GameObject btn = ownBtn != null ? ownBtn.gameObject : last.transform.parent.gameObject;
                if (btn == null || btn.transform.parent == null) return;
                var content = btn.transform.parent.GetComponent<RectTransform>();
                if (content == null) return;
                MakeScrollable(content, 40f);
            } catch (Exception e) {
                Plugin.Log.LogDebug("Outfit slot scroll: " + e.Message);
            }
        }

        public static void ScrollToSelected() {
            try {
                if (_scroll == null || _ui == null) return;
                int count = Mathf.Max(2, Total);
                int cur = MonoSingleton<DataManager>.I.PlayerDataZip.SelectedStyleIndex;
                _scroll.verticalNormalizedPosition = 1f - Mathf.Clamp01((float)cur / (count - 1));
            } catch { }
        }

        // ---------------------------------------------------------------
        //  Back panel, camera, light and mouse-wheel scroll
        // ---------------------------------------------------------------
        private static void Say(string m) { _msg = m; _msgT = Time.unscaledTime; }

        // The preview camera's transform, or null.
        static Transform CamOf(CustomizationUIController ui) {
            return ui == null ? null
                : Traverse.Create((object)ui).Field("_cameraTransform").GetValue<Transform>();
        }

        // Scrolls the list when the wheel turns over its viewport.
        private static void WheelScroll() {
            if (_scroll == null || _scroll.viewport == null) return;
            if (!_scroll.viewport.gameObject.activeInHierarchy) return;
            float dy = Input.mouseScrollDelta.y;
            if (Mathf.Abs(dy) < 0.01f) return;
            Canvas cc = _scroll.GetComponentInParent<Canvas>();
            var cam = cc != null && cc.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                        ? cc.rootCanvas.worldCamera : null;
            if (!RectTransformUtility.RectangleContainsScreenPoint(_scroll.viewport, Input.mousePosition, cam)) return;
            float excess = _scroll.content.rect.height - _scroll.viewport.rect.height;
            if (excess < 1f) return;
            _scroll.verticalNormalizedPosition = Mathf.Clamp01(
                _scroll.verticalNormalizedPosition + dy * 44f / excess);
        }

        // A point light above and in front of the preview camera while the
        // editor is open.
        private static void PreviewLight() {
            if (!EditorOpen) {
                if (_previewLight != null) UnityEngine.Object.Destroy(_previewLight);
                _previewLight = null;
                return;
            }
            var cam = CamOf(_ui);
            if (cam == null) return;
            if (_previewLight == null) {
                _previewLight = new GameObject("TP_PreviewLight");
                var l = _previewLight.AddComponent<Light>();
                l.type = LightType.Point; l.color = new Color(1f, 0.97f, 0.92f);
                l.range = 14f; l.intensity = 3.2f; l.shadows = LightShadows.None;
            }
            _previewLight.transform.position = cam.position + cam.forward * 0.5f + Vector3.up * 0.6f;
        }

        // A plain light-blue backdrop for the preview camera while the editor
        // is open; the camera's own settings are put back when it closes.
        private static void PreviewBackdrop() {
            try {
                if (!EditorOpen) {
                    if (_pcSet && _pcam != null) {
                        _pcam.clearFlags = _pcFlags;
                        _pcam.backgroundColor = _pcBg;
                    }
                    _pcSet = false; _pcam = null;
                    return;
                }
                if (_pcam == null) {
                    var cam = CamOf(_ui);
                    Camera c = null;
                    if (cam != null) {
                        c = cam.GetComponent<Camera>();
                        if (c == null) c = cam.GetComponentInChildren<Camera>(true);
                        if (c == null && cam.parent != null)
                            c = cam.parent.GetComponentInChildren<Camera>(true);
                    }
                    if (c == null) {
                        var msm = MonoSingleton<MainSceneManager>.I;
                        if (msm != null) c = msm.DeskCamera;
                    }
                    _pcam = c;
                    if (c != null && !_pcLogged) {
                        _pcLogged = true;
                        Plugin.Log.LogInfo("Preview camera: " + c.name + " flags=" + c.clearFlags
                            + " bg=" + c.backgroundColor + " rect=" + c.rect
                            + " mask=" + c.cullingMask + " depth=" + c.depth
                            + " target=" + (c.targetTexture != null));
                    }
                }
                if (_pcam == null) return;
                bool inset = _pcam.targetTexture != null
                             || _pcam.rect.width < 0.98f || _pcam.rect.height < 0.98f;
                if (!inset) return;
                if (!_pcSet) {
                    _pcFlags = _pcam.clearFlags;
                    _pcBg    = _pcam.backgroundColor;
                    _pcSet   = true;
                }
                _pcam.clearFlags     = CameraClearFlags.Color;
                _pcam.backgroundColor = new Color(0.8f, 0.87f, 0.93f, 1f);
            } catch { }
        }

        // ---------------------------------------------------------------
        //  Per-frame work
        // ---------------------------------------------------------------
        public static void Tick() {
            WheelScroll();
        }

        public static void Poll() {
            try {
                if (_ui == null && Time.unscaledTime >= _findAt) {
                    _findAt = Time.unscaledTime + 1.5f;
                    _ui = UnityEngine.Object.FindObjectOfType<CustomizationUIController>();
                }

                // The player's ID card / customisation screens.
                CardOpen = false;
                if (_ui != null && _ui.gameObject.activeInHierarchy) {
                    string w = null;
                    try { if (_ui.IsAnyCustomize) w = "IsAnyCustomize"; } catch { }
                    if (w == null) {
                        foreach (string f in new[] { "_customizationPanel", "_idCustomizationPanel",
                                                     "_playerCustomizationPanel", "_avatarPanel",
                                                     "_petPanel", "_deskPanel", "_paintPanel",
                                                     "_petCustomizePanel" }) {
                            var p = Traverse.Create(_ui).Field(f).GetValue<GameObject>();
                            if (p != null && p.activeInHierarchy) { w = f; break; }
                        }
                    }
                    if (w == null) {
                        var nm = _ui.NameInputField;
                        if (nm != null && nm.gameObject.activeInHierarchy) w = "NameInputField";
                    }
                    CardOpen = w != null;
                    if (w != _why) {
                        _why = w;
                        Plugin.Log.LogInfo("ID card / customization screen " + (w != null ? "open (" + w + ")" : "closed"));
                    }
                }

                if (_ui == null) { EditorOpen = false; return; }

                // The editor is open exactly when the game is showing the style
                // chooser.
                var label = Traverse.Create(_ui).Field("_styleNumText").GetValue<TMP_Text>();
                EditorOpen = label != null && label.gameObject.activeInHierarchy;
            } catch { EditorOpen = false; }
        }

        // ---------------------------------------------------------------
        //  The slot panel, drawn from OnGUI beside the style chooser
        // ---------------------------------------------------------------
        public static void DrawCodeBox() {
            if (_ui == null) return;
            if (!EditorOpen) { _haveRect = false; return; }

            float w = 400f, h = 76f;
            Rect li;
            var lab = Traverse.Create(_ui).Field("_styleNumText").GetValue<TMP_Text>();
            if (lab == null || !GameSkin.ScreenRect(lab.rectTransform, out li)) {
                if (_haveRect) DrawBoxAt(_lastRect);
                return;
            }
            float x = li.x - 8f, y = li.yMax + 14f;
            // With the dropdown open the panel goes to its right.
            GameObject dd = null;
            try { dd = Traverse.Create(_ui).Field("_styleDropdownPanel").GetValue<GameObject>(); } catch { }
            if (dd != null && dd.activeInHierarchy) {
                Rect di;
                var ddRT = dd.GetComponent<RectTransform>();
                if (ddRT != null && GameSkin.ScreenRect(ddRT, out di)) {
                    x = di.xMax + 12f; y = di.y;
                }
            }
            x = Mathf.Clamp(x, 6f, Screen.width - w - 6f);
            y = Mathf.Clamp(y, 6f, Screen.height - h - 6f);
            _lastRect = new Rect(x, y, w, h); _haveRect = true;
            DrawBoxAt(_lastRect);
        }

        static void DrawBoxAt(Rect r) {
            GameSkin.Box(r, GameSkin.Cream, 14);
            if (r.Contains(Event.current.mousePosition)) UiBlock.Hover = true;
            GUI.Label(new Rect(r.x + 14f, r.y + 6f, r.width - 28f, 22f), L.T("Outfit slots"), GameSkin.Text(15, GameSkin.Line, true));

            int cur = -1;
            try { cur = MonoSingleton<DataManager>.I.PlayerDataZip.SelectedStyleIndex; } catch { }

            // One button per slot.
            float gap = 4f, cw = (r.width - 28f - 9 * gap) / 10f;
            for (int i = 0; i < Total; i++) {
                var cr = new Rect(r.x + 14f + i * (cw + gap), r.y + 30f, cw, 32f);
                bool on = i == cur;
                if (GameSkin.Button(cr, (i + 1).ToString(),
                                    on ? GameSkin.Green : GameSkin.Card,
                                    on ? GameSkin.GreenHi : GameSkin.Field,
                                    on ? Color.white : GameSkin.Line, 14, true)) {
                    try { _ui.ButtonSelectStyle(i); }
                    catch (Exception e) { Plugin.Log.LogWarning("Style select failed: " + e.Message); }
                }
            }

            if (Time.unscaledTime - _msgT < 4f)
                GUI.Label(new Rect(r.x + 14f, r.yMax - 20f, r.width - 28f, 18f), _msg,
                          GameSkin.Text(12, GameSkin.Dim, false, TextAnchor.MiddleLeft, false, true));
        }

        // ---------------------------------------------------------------
        //  Cloning the list entries
        //
        //  The last row of the game's list is cloned up to Total, and its text
        //  and highlight are added to _styleTexts and _styleSelectedBgs.
        // ---------------------------------------------------------------
        public static void ExtendUi(CustomizationUIController ui) {
            var t = Traverse.Create(ui);
            _ui       = ui;
            var texts = t.Field("_styleTexts").GetValue<List<TextMeshProUGUI>>();
            var bgs   = t.Field("_styleSelectedBgs").GetValue<List<GameObject>>();
            if (texts == null || texts.Count == 0 || texts.Count >= Total) return;

            TextMeshProUGUI last = texts[texts.Count - 1];

            // The row is the button the label is under, or else the label's parent.
            var ownBtn = last.GetComponentInParent<Button>();
            GameObject btn = ownBtn != null
                ? ownBtn.gameObject
                : last.transform.parent.gameObject;
            Transform host = btn.transform.parent;   // where the list lives

            // The highlight may be inside the row; if so, keep its path to find
            // it again in each clone.
            List<int> bgPath = null;
            var bg0 = bgs != null && bgs.Count > 0 ? bgs[bgs.Count - 1] : null;
            if (bg0 != null && bg0.transform.IsChildOf(btn.transform) && bg0 != btn) {
                bgPath = new List<int>();
                for (Transform p = bg0.transform; p != btn.transform; p = p.parent)
                    bgPath.Insert(0, p.GetSiblingIndex());
            }

            // Path of the name text from the row's root.
            var txtPath = new List<int>();
            for (Transform p = last.transform; p != btn.transform && p != null; p = p.parent)
                txtPath.Insert(0, p.GetSiblingIndex());

            float dy = 0f;
            var b0 = btn.GetComponent<RectTransform>();
            bool grouped = host.GetComponent<LayoutGroup>() != null;
            if (b0 != null && !grouped && texts.Count >= 2) {
                var prev = texts[texts.Count - 2].GetComponentInParent<Button>();
                if (prev != null) dy = b0.anchoredPosition.y - prev.GetComponent<RectTransform>().anchoredPosition.y;
            }
            if (b0 != null && !grouped && Mathf.Abs(dy) < 1f) dy = -b0.rect.height;

            int start = texts.Count;
            for (int i = start; i < Total; i++) {
                var clone = UnityEngine.Object.Instantiate(btn, host, false);
                clone.name = btn.name + "_tp" + i;
                clone.SetActive(false);   // off until the game repaints the list
                var crt = clone.GetComponent<RectTransform>();
                if (crt != null && !grouped)
                    crt.anchoredPosition = b0.anchoredPosition + new Vector2(0f, dy * (i - (start - 1)));

                Transform pth = clone.transform;
                foreach (int ix in txtPath) pth = pth.GetChild(ix);
                TextMeshProUGUI realTxt = pth.GetComponent<TextMeshProUGUI>();
                texts.Add(realTxt);            // MUST match _styleTexts count
                GameObject bgGo = null;
                if (bgPath != null) {
                    Transform q = clone.transform;
                    foreach (int ix in bgPath) q = q.GetChild(ix);
                    bgGo = q.gameObject;
                }
                if (bgGo == null) { bgGo = new GameObject("tp_bg"); bgGo.transform.SetParent(clone.transform, false); }
                bgGo.SetActive(false);
                bgs.Add(bgGo);                 // MUST match _styleSelectedBgs count

                // The clone's click selects its own slot.
                var cb = clone.GetComponent<Button>()
                      ?? clone.GetComponentInChildren<Button>();
                if (cb != null) {
                    for (int p = 0; p < cb.onClick.GetPersistentEventCount(); p++)
                        cb.onClick.SetPersistentListenerState(p, UnityEngine.Events.UnityEventCallState.Off);
                    cb.onClick.RemoveAllListeners();
                    int idx = i;
                    var self = ui;
                    cb.onClick.AddListener(() => {
                        try { self.ButtonSelectStyle(idx); }
                        catch (Exception e) { Plugin.Log.LogWarning("Style select failed: " + e.Message); }
                    });
                }
                if (realTxt != null) realTxt.text = "- Style " + (i + 1);

                // The other text under this row gets the slot number.
                foreach (var r in clone.GetComponentsInChildren<TMP_Text>(true)) {
                    if (r == realTxt) continue;
                    r.text = (i + 1).ToString();
                    break;
                }
            }

            var dropdown = t.Field("_styleDropdownPanel").GetValue<GameObject>();

            if (!_built) {
                _built = true;
                Plugin.Log.LogInfo("Outfit slots: style list extended to " + Total
                                   + " (layout group: " + grouped + ").");
            }
        }

    }

    // ---- Redirect the current customisation for slots from 4 on -----------

    [HarmonyPatch(typeof(PlayerDataZip), "CurrentCustomizationDataIDs",
                  MethodType.Getter)]
    internal static class SlotGetPatch
    {
        static bool Prefix(PlayerDataZip __instance, ref CustomizationDataIDs3 __result) {
            if (__instance.SelectedStyleIndex < 3) return true;
            try {
                __result = OutfitSlots.Slot(__instance, __instance.SelectedStyleIndex);
                return false;
            } catch { return true; }
        }
    }
    [HarmonyPatch(typeof(PlayerDataZip), "CurrentCustomizationDataIDs",
                  MethodType.Setter)]
    internal static class SlotSetPatch
    {
        static bool Prefix(PlayerDataZip __instance, CustomizationDataIDs3 value) {
            if (__instance.SelectedStyleIndex < 3) return true;
            OutfitSlots.Extra[__instance.SelectedStyleIndex] = value;
            OutfitSlots.Save();
            return false;
        }
    }

    // ---- After load: put the remembered slot back ---------------------------
    [HarmonyPatch(typeof(DataManager), "LoadPlayerData")]
    internal static class SlotLoadPatch
    {
        static void Postfix(DataManager __instance) {
            try { OutfitSlots.RestoreSelected(__instance.PlayerDataZip); } catch { }
        }
    }

    // ---- Save ---------------------------------------------------------------
    // The game's save sees slot 1 while a slot from 4 on is worn; the index is
    // put back afterwards.
    [HarmonyPatch(typeof(DataManager), "SavePlayerZipData")]
    internal static class SlotSavePatch
    {
        static void Prefix(DataManager __instance, out int __state) {
            __state = -1;
            try {
                var z = __instance.PlayerDataZip;
                OutfitSlots.EnsureNames(z);
                if (z != null) OutfitSlots.RememberSelected(z.SelectedStyleIndex);
                if (z != null && z.SelectedStyleIndex >= 3) {
                    __state = z.SelectedStyleIndex;
                    z.SelectedStyleIndex = 0;   // save the lists as they are
                }
            } catch { }
        }
        static void Postfix(DataManager __instance, int __state) {
            try { if (__state >= 3) __instance.PlayerDataZip.SelectedStyleIndex = __state; } catch { }
            OutfitSlots.Save();
        }
    }

    internal sealed class OutfitCodeFeature : Feature
    {
        public override string Id    { get { return "OutfitCode"; } }
        public override string Title { get { return "Outfit slots"; } }
        public override string Description {
            get { return "10 outfit slots in the game's style list."; }
        }

        float _next;
        public override void Tick() {
            if (Time.unscaledTime >= _next) { _next = Time.unscaledTime + 0.3f; OutfitSlots.Poll(); }
            OutfitSlots.Tick();
        }

        // Nothing can be open with the mod switched off; Poll cannot clear it when
        // Tick is not running.
        public override void OnDisabled() { OutfitSlots.EditorOpen = false; }

        public override void DrawHUD() { OutfitSlots.DrawCodeBox(); }
    }

    // ---- Widening the game's style list -------------------------------------
    [HarmonyPatch(typeof(CustomizationUIController), "ButtonOpenStyleDropdown")]
    internal static class SlotOpenPatch
    {
        static void Prefix(CustomizationUIController __instance) {
            try { OutfitSlots.EnsureNames(MonoSingleton<DataManager>.I.PlayerDataZip);
                  OutfitSlots.ExtendUi(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Outfit slots UI (open): " + e.Message); }
        }
        static void Postfix(CustomizationUIController __instance) {
            try { OutfitSlots.EnsureScroll(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Outfit slots scroll: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(CustomizationUIController), "InitStyleDropdown")]
    internal static class SlotUiPatch
    {
        // InitStyleDropdown builds its lists from whatever is here, so widen first.
        static void Prefix(CustomizationUIController __instance) {
            try { OutfitSlots.EnsureNames(MonoSingleton<DataManager>.I.PlayerDataZip);
                  OutfitSlots.ExtendUi(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Outfit slots UI: " + e.Message); }
        }
    }
    [HarmonyPatch(typeof(CustomizationUIController), "ButtonSelectStyle")]
    internal static class SlotSelectPatch
    {
        static void Prefix() { OutfitSlots.Save(); }
        static void Postfix() { try {
            // Remembered for the restart case.
            OutfitSlots.RememberSelected(MonoSingleton<DataManager>.I.PlayerDataZip.SelectedStyleIndex);
        } catch { } }
    }
}
