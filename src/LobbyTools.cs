/*
 * Adds three lobby-screen modals: an editor where a host writes opening hours, rules and info; an
 * overview shown before joining a lobby that carries that text; and a name colour picker. The
 * editor saves to the feature's config, and CreateInfoPatch packs those values into the room
 * property "tpinfo" just before a room is created. When a player joins or asks to join, the two
 * Harmony prefixes call Intercept, which finds the lobby's list item and reads its properties. If
 * packed info is found, the call is held back and the overview shows it. The overview's Join
 * button calls the same game method again with _bypass set, so the prefix lets it through. Draw
 * runs every OnGUI, reads private menu fields by reflection to place its buttons, and _mode
 * decides which modal is drawn.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PurrLobby;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TogetherPlus
{
    /// <summary>
    /// The join screen:
    ///
    ///  - Editor: a host who creates a lobby writes opening hours and rules. Optional, stored with the
    ///    lobby, never required.
    ///  - Overview: anybody joining sees that information before he goes in, then decides.
    ///  - Name colour: the host picks a colour or gradient for the session name.
    ///
    /// A lobby with no information behaves exactly as before.
    /// </summary>
    internal static class LobbyUi
    {
        /// <summary>
        /// Room property name that Intercept reads; CreateInfoPatch writes the same string as a
        /// literal, so the two must stay equal.
        /// </summary>
        private const string Key = "tpinfo";

        /// <summary>
        /// None means no modal is open, and only then are the search box and the create-tab buttons
        /// drawn.
        /// </summary>
        private enum Mode { None, Editor, Overview, NameColour }

        /// <summary>
        /// Cached menu controller plus the earliest unscaled time for the next search, so
        /// FindObjectOfType runs at most once a second while no menu is found.
        /// </summary>
        private static MainMenuUIController _menu;
        private static float _nextFind;

        /// <summary>
        /// Overview state filled by Intercept: lobby id, display name, whether the held call was a
        /// join request, and the scroll position.
        /// </summary>
        private static Mode _mode;
        private static string _id, _name;
        /// <summary>
        /// _bypass is true only while the overview re-invokes the game's join, so the prefixes pass
        /// that call through instead of intercepting it again.
        /// </summary>
        private static bool _ask, _bypass;
        private static UnityEngine.Vector2 _scroll;

        /// <summary>
        /// Reflection handles to private fields of the game's menu; Get turns any failure to read
        /// them into null, so Draw simply skips that part.
        /// </summary>
        private static readonly FieldInfo F_Panel  = AccessTools.Field(typeof(MainMenuUIController), "_lobbyPanel");
        private static readonly FieldInfo F_All    = AccessTools.Field(typeof(MainMenuUIController), "_panelJoinAll");
        private static readonly FieldInfo F_Filter = AccessTools.Field(typeof(MainMenuUIController), "_filtersButton");
        private static readonly FieldInfo F_JoinBtn = AccessTools.Field(typeof(MainMenuUIController), "_joinSessionButton");
        private static readonly FieldInfo F_CreateBtn = AccessTools.Field(typeof(MainMenuUIController), "_createSessionButton");
        private static readonly FieldInfo F_CreateName = AccessTools.Field(typeof(MainMenuUIController), "_createSessionNameInputField");
        /// <summary>
        /// Name input captured when the colour picker opens, used only for its live preview.
        /// </summary>
        private static TMP_InputField _nameField;
        /// <summary>
        /// Hex text being typed in the picker; null means reload it from config on the next frame.
        /// </summary>
        private static string _hexA, _hexB;

        private static readonly FieldInfo F_Info = AccessTools.Field(typeof(LobbyItemController), "_lobbyInfo");
        /// <summary>
        /// Shared by two modals: the host's unsaved editor draft, or the info of the lobby being
        /// joined after Intercept. Whichever opens last overwrites them.
        /// </summary>
        private static string _hours = "", _rules = "", _info = "";

        /// <summary>
        /// Each part is trimmed and percent-escaped, which encodes any '&amp;' inside the text, so
        /// '&amp;' can join the three parts without ambiguity. Example: "19-23", "", "a&amp;b"
        /// gives "19-23&amp;&amp;a%26b". If all three are blank it returns "", meaning no info.
        /// </summary>
        public static string Pack(string hours, string rules, string info)
        {
            Func<string, string> e = s => Uri.EscapeDataString((s ?? "").Trim());
            return string.IsNullOrEmpty((hours ?? "").Trim()) && string.IsNullOrEmpty((rules ?? "").Trim())
                && string.IsNullOrEmpty((info ?? "").Trim())
                ? ""
                : e(hours) + "&" + e(rules) + "&" + e(info);
        }

        /// <summary>
        /// Reverses Pack. Missing parts stay "" and parts past the third are ignored. Returns false
        /// for null or empty input, when unescaping throws, or when all three parts are empty.
        /// </summary>
        public static bool Unpack(string v, out string hours, out string rules, out string info)
        {
            hours = rules = info = "";
            if (string.IsNullOrEmpty(v)) return false;
            try
            {
                string[] p = v.Split('&');
                if (p.Length > 0) hours = Uri.UnescapeDataString(p[0]);
                if (p.Length > 1) rules = Uri.UnescapeDataString(p[1]);
                if (p.Length > 2) info = Uri.UnescapeDataString(p[2]);
            }
            catch { return false; }
            return hours.Length + rules.Length + info.Length > 0;
        }

        private static MainMenuUIController Menu()
        {
            // Unity's overloaded null check also treats a destroyed controller as null, so a new
            // menu is found again after a scene change.
            if (_menu == null && Time.unscaledTime >= _nextFind)
            {
                _nextFind = Time.unscaledTime + 1f;
                _menu = UnityEngine.Object.FindObjectOfType<MainMenuUIController>();
            }
            return _menu;
        }

        /// <summary>
        /// Returns null on any exception, including a null FieldInfo, and when the value is not a
        /// T.
        /// </summary>
        private static T Get<T>(FieldInfo f, object o) where T : class
        {
            try { return f.GetValue(o) as T; } catch { return null; }
        }

        private static bool Rect_(Component c, out Rect r)
        {
            r = new Rect();
            // False for a null component; otherwise the result of GameSkin.ScreenRect on its
            // RectTransform.
            return c != null && GameSkin.ScreenRect(c.GetComponent<RectTransform>(), out r);
        }

        /// <summary>Called from the feature's OnGUI while the lobby screen is open.</summary>
        public static void Draw(SocialFeature so)
        {
            // During a running network session, as server or client, nothing is drawn and any open
            // modal is closed. If this check throws, drawing continues as if offline.
            try
            {
                var nm = PurrNet.NetworkManager.main;
                if (nm != null && (nm.isServer || nm.isClient)) { _mode = Mode.None; return; }
            }
            catch { }

            var menu = Menu();
            // Each early return resets _mode, so a modal never stays open once the lobby panel is
            // gone.
            if (menu == null) { _mode = Mode.None; return; }

            var panel = Get<GameObject>(F_Panel, menu);
            if (panel == null || !panel.activeInHierarchy) { _mode = Mode.None; return; }

            var all   = Get<GameObject>(F_All, menu);
            var filter = Get<Button>(F_Filter, menu);
            var joinB = Get<Button>(F_JoinBtn, menu);
            var cName = Get<TMP_InputField>(F_CreateName, menu);
            var cBtn  = Get<Button>(F_CreateBtn, menu);

            // The search box sits between the FILTER button and the JOIN button, which is free space.
            // Only while the lobby list is showing, not on the create tab.
            bool browsing = all == null || all.activeInHierarchy;
            // A null join-all panel counts as browsing. The box is hidden while any modal is open.
            if (browsing && Rect_(filter, out Rect f) && Rect_(joinB, out Rect j) && _mode == Mode.None)
            {
                // Fills the gap between the two buttons, inset by 30% of the button height on each
                // side. Example: filter xMax 300 and height 50, join xMin 700: inset 15, width
                // 700-300-30=370, never below 80.
                float inset = f.height * 0.3f;
                var sr = new Rect(f.xMax + inset, f.y, Mathf.Max(80, j.xMin - f.xMax - 2 * inset), f.height);
                so.Query = GameSkin.Input(sr, so.Query, 40, "Search lobby by name");
            }

            // On the create tab the button sits above the name box, inset a little from its right edge.
            if (Rect_(cBtn, out Rect cb) && Rect_(cName, out Rect cr) && _mode == Mode.None)
            {
                // Scale factor relative to a 57 px high name box. At s=1 the button is 190x44,
                // right-aligned to the create button, with its top 73 px above the name box.
                float s = cr.height / 57f;
                var b = new Rect(cb.xMax - 190 * s, cr.y - 33 * s - 40 * s, 190 * s, 44 * s);
                // The check mark shows when any saved field is non-blank, the same test Pack uses
                // to decide whether anything is attached.
                bool has = !string.IsNullOrEmpty(Pack(so.LobbyHours.Value, so.LobbyRules.Value, so.LobbyInfo.Value));
                if (GameSkin.Button(b, has ? "Lobby info  ✓" : "Lobby info", GameSkin.Card, GameSkin.Field, GameSkin.Line,
                        Mathf.RoundToInt(15 * Mathf.Max(0.8f, s))))
                {
                    // The draft is copied from config on opening, so Cancel or closing the window
                    // leaves the saved values untouched.
                    _hours = so.LobbyHours.Value; _rules = so.LobbyRules.Value; _info = so.LobbyInfo.Value;
                    _mode = Mode.Editor;
                }

                // The name colour button sits just left of lobby info, on the same line.
                var nb = new Rect(b.x - 200 * s, b.y, 190 * s, b.height);
                // A null style counts as "Off".
                bool nOn = (so.LobbyNameStyle.Value ?? "Off") != "Off";
                if (GameSkin.Button(nb, nOn ? "Name colour  ✓" : "Name colour", GameSkin.Card, GameSkin.Field, GameSkin.Line,
                        Mathf.RoundToInt(15 * Mathf.Max(0.8f, s))))
                {
                    _nameField = cName; _mode = Mode.NameColour;
                }

                // The styled name, live, right under the input. Only while a style is actually on,
                // so nothing changes for anybody who never uses the feature.
                if (nOn && cName != null && !string.IsNullOrEmpty(cName.text))
                {
                    // Drawn just under the name box, only while a style is on and a name has been
                    // typed.
                    GUI.Label(new Rect(cr.x + 14f * s, cr.yMax + 2f, cr.width, 20 * s),
                        SocialFeature.PreviewRich(so.StyledLobbyName(cName.text)),
                        Rich(Mathf.RoundToInt(14 * Mathf.Max(0.8f, s))));
                }
            }

            // Modals are dispatched after the buttons. Opening one also hides the buttons and
            // search box from the next frame on.
            if (_mode == Mode.Editor) DrawEditor(so);
            else if (_mode == Mode.Overview) DrawOverview();
            else if (_mode == Mode.NameColour) DrawNameColour(so);
        }

        /// <summary>
        /// One rich-text style per font size, built once and reused instead of being made again
        /// each frame.
        /// </summary>
        private static readonly Dictionary<int, GUIStyle> _rich = new Dictionary<int, GUIStyle>();

        private static GUIStyle Rich(int size)
        {
            if (_rich.TryGetValue(size, out GUIStyle s)) return s;
            s = new GUIStyle(GameSkin.Text(size, GameSkin.Line, true, TextAnchor.MiddleLeft, false, false)) { richText = true };
            _rich[size] = s;
            return s;
        }

        /// <summary>Sixteen swatches, drawn as boxes so there is no texture to ship.</summary>
        private static readonly string[] Swatches =
        {
            "FF5E5E", "FF8FB1", "FF9F43", "FFD166", "F6E58D", "A3E048", "4CD07D", "2ED4C6",
            "5EC8FF", "4D8DFF", "8C7BFF", "C77DFF", "FF6FD8", "FFFFFF", "C8B6A6", "6B4F57"
        };

        /// <summary>
        /// Lays the sixteen swatches out in 8 columns, so two rows, each at most 34 px with 6 px
        /// gaps. Example: area width 512 gives (512-42)/8=58.75, capped to 34. Returns the clicked
        /// hex or null; the one matching current, ignoring case, gets a highlighted border.
        /// </summary>
        private static string SwatchRow(Rect area, string current)
        {
            const int cols = 8;
            float size = Mathf.Min(34f, (area.width - 6 * (cols - 1)) / cols);
            for (int i = 0; i < Swatches.Length; i++)
            {
                var r = new Rect(area.x + (i % cols) * (size + 6f), area.y + (i / cols) * (size + 6f), size, size);
                ColorUtility.TryParseHtmlString("#" + Swatches[i], out Color col);
                bool sel = string.Equals(current, Swatches[i], StringComparison.OrdinalIgnoreCase);
                GameSkin.Box(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), sel ? GameSkin.Line : GameSkin.Card, 8, 0);
                GameSkin.Box(r, col, 7, 0);
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) return Swatches[i];
            }
            return null;
        }

        private static void DrawNameColour(SocialFeature so)
        {
            string cur = so.LobbyNameStyle.Value ?? "Off";
            bool grad = cur == "Gradient";
            bool usesColour = cur == "Colour" || grad;
            // Panel height grows with the rows shown: 300 for a style without colour, 450 with one
            // colour, 600 for Gradient, each capped to the screen height minus 40.
            float panH = 300 + (usesColour ? 150 : 0) + (grad ? 150 : 0);
            var p = Centered(Mathf.Min(560, Screen.width - 40), Mathf.Min(panH, Screen.height - 40));
            GameSkin.Box(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, 0.35f), 1, 0);
            UiBlock.Hover = true;
            if (GameSkin.Window(p, "Name colour", GameSkin.Green)) { _mode = Mode.None; return; }

            float x = p.x + 24, w = p.width - 48, y = p.y + 62;
            GUI.Label(new Rect(x, y, w, 40), "Colours the session name. Everybody sees it in the lobby list, also players without the mod.",
                GameSkin.Text(13, GameSkin.Dim, false, TextAnchor.UpperLeft, true, false));
            y += 44;

            // Each style button is a quarter of the width minus the 8 px gaps, so a row of four
            // fills the width exactly.
            float sw = (w - 24) / 4f;
            for (int i = 0; i < SocialFeature.NameStyles.Length; i++)
            {
                string s = SocialFeature.NameStyles[i];
                bool sel = s == cur;
                if (GameSkin.Button(new Rect(x + i * (sw + 8), y, sw, 40), s, sel ? GameSkin.Green : GameSkin.Card,
                        sel ? GameSkin.GreenHi : GameSkin.Field, GameSkin.Line, 15)) so.LobbyNameStyle.Value = s;
            }
            y += 54;

            if (usesColour)
            {
                GUI.Label(new Rect(x, y, w, 22), grad ? "Start colour" : "Colour", GameSkin.Text(15, GameSkin.Line, true));
                y += 26;
                string a = SwatchRow(new Rect(x, y, w, 80), so.LobbyNameColorA.Value);
                // A swatch click writes config at once and clears the hex draft, so the box below
                // shows the new value on the next frame.
                if (a != null) { so.LobbyNameColorA.Value = a; _hexA = null; }
                y += 82;
                if (_hexA == null) _hexA = so.LobbyNameColorA.Value;
                _hexA = GameSkin.Input(new Rect(x, y, 160, 34), _hexA, 7, "Hex, e.g. FF8FB1", "tp_hexA");
                // Typed text applies only as exactly six hex digits after trimming and removing
                // '#', and only when it differs from the stored value ignoring case. It is stored
                // in upper case, so "#ff8fb1" becomes "FF8FB1". Partial input stays only in _hexA.
                string ha = (_hexA ?? "").Trim().TrimStart('#');
                if (System.Text.RegularExpressions.Regex.IsMatch(ha, "^[0-9A-Fa-f]{6}$")
                    && !string.Equals(ha, so.LobbyNameColorA.Value, StringComparison.OrdinalIgnoreCase))
                    so.LobbyNameColorA.Value = ha.ToUpperInvariant();
                y += 44;
            }

            if (grad)
            {
                GUI.Label(new Rect(x, y, w, 22), "End colour", GameSkin.Text(15, GameSkin.Line, true));
                y += 26;
                string b = SwatchRow(new Rect(x, y, w, 80), so.LobbyNameColorB.Value);
                // Same flow as the start colour, for the gradient's end colour.
                if (b != null) { so.LobbyNameColorB.Value = b; _hexB = null; }
                y += 82;
                if (_hexB == null) _hexB = so.LobbyNameColorB.Value;
                _hexB = GameSkin.Input(new Rect(x, y, 160, 34), _hexB, 7, "Hex, e.g. 8FD3FF", "tp_hexB");
                string h = (_hexB ?? "").Trim().TrimStart('#');
                if (System.Text.RegularExpressions.Regex.IsMatch(h, "^[0-9A-Fa-f]{6}$")
                    && !string.Equals(h, so.LobbyNameColorB.Value, StringComparison.OrdinalIgnoreCase))
                    so.LobbyNameColorB.Value = h.ToUpperInvariant();
                y += 44;
            }

            // Live preview of the name as it will look
            string shown = _nameField != null && !string.IsNullOrEmpty(_nameField.text) ? _nameField.text : "My cozy lobby";
            GameSkin.Box(new Rect(x, y, w, 46), GameSkin.Card, 9, 2);
            GUI.Label(new Rect(x + 14, y, w - 28, 46), SocialFeature.PreviewRich(so.StyledLobbyName(shown)), Rich(19));

            float by = p.yMax - 62;
            if (GameSkin.Button(new Rect(p.xMax - 24 - 150, by, 150, 44), "Done", GameSkin.Green, GameSkin.GreenHi, GameSkin.Line, 15))
            {
                _mode = Mode.None;
                // Clearing the drafts makes the next opening reload both hex boxes from config.
                _hexA = null; _hexB = null;
            }
        }

        private static Rect Centered(float w, float h) =>
            new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);

        /// <summary>
        /// Works only on the draft fields. Save writes them trimmed to config; Cancel or the
        /// window's close button leaves config as it was.
        /// </summary>
        private static void DrawEditor(SocialFeature so)
        {
            var p = Centered(Mathf.Min(560, Screen.width - 40), Mathf.Min(560, Screen.height - 40));
            GameSkin.Box(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, 0.35f), 1, 0);
            UiBlock.Hover = true;
            if (GameSkin.Window(p, "Lobby info", GameSkin.Green)) { _mode = Mode.None; return; }

            float x = p.x + 24, w = p.width - 48, y = p.y + 62;
            GUI.Label(new Rect(x, y, w, 40), "Players with TogetherPlus see this before they join your lobby. It is set when the lobby is created.",
                GameSkin.Text(13, GameSkin.Dim, false, TextAnchor.UpperLeft, true, false));
            y += 44;

            GUI.Label(new Rect(x, y, w, 22), "Opening hours", GameSkin.Text(15, GameSkin.Line, true)); y += 24;
            _hours = GameSkin.Input(new Rect(x, y, w, 38), _hours, 80, "e.g. every evening 19:00 - 23:00"); y += 48;

            GUI.Label(new Rect(x, y, w, 22), "Rules", GameSkin.Text(15, GameSkin.Line, true)); y += 24;
            _rules = GameSkin.Input(new Rect(x, y, w, 96), _rules, 300, "e.g. be kind, no spam, English or German", null, true); y += 106;

            GUI.Label(new Rect(x, y, w, 22), "Info", GameSkin.Text(15, GameSkin.Line, true)); y += 24;
            _info = GameSkin.Input(new Rect(x, y, w, 96), _info, 300, "e.g. cozy study lobby, voice chat optional", null, true);

            float by = p.yMax - 62;
            if (GameSkin.Button(new Rect(x, by, 150, 44), "Cancel", GameSkin.Salmon, GameSkin.SalmonHi, Color.white, 15))
                _mode = Mode.None;
            if (GameSkin.Button(new Rect(p.xMax - 24 - 150, by, 150, 44), "Save", GameSkin.Green, GameSkin.GreenHi, GameSkin.Line, 15))
            {
                so.LobbyHours.Value = (_hours ?? "").Trim();
                so.LobbyRules.Value = (_rules ?? "").Trim();
                so.LobbyInfo.Value = (_info ?? "").Trim();
                Game.Say("Lobby info saved - it is attached when you create the lobby.", 3.2f);
                _mode = Mode.None;
            }
        }

        private static void DrawOverview()
        {
            var p = Centered(Mathf.Min(560, Screen.width - 40), Mathf.Min(520, Screen.height - 40));
            GameSkin.Box(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, 0.35f), 1, 0);
            UiBlock.Hover = true;
            if (GameSkin.Window(p, "Before you join", GameSkin.Green)) { _mode = Mode.None; return; }

            float x = p.x + 24, w = p.width - 48, y = p.y + 62;
            GUI.Label(new Rect(x, y, w, 34), string.IsNullOrEmpty(_name) ? "Lobby" : Game.Strip(_name),
                GameSkin.Text(22, GameSkin.Line, true));
            y += 42;

            float bottom = p.yMax - 74;
            var scrollRect = new Rect(x, y, w, bottom - y);

            float need = 0f;
            // Section height: 24 px for the heading area, the wrapped text measured at w-24, and
            // 24 px of padding. Each section adds 8 px of spacing to the content height.
            Func<string, string, float> hOf = (t, v) => 24 + GameSkin.Text(15, GameSkin.Line, false, TextAnchor.UpperLeft, true, false)
                .CalcHeight(new GUIContent(v), w - 24) + 24;
            var sections = new List<KeyValuePair<string, string>>();
            // Empty parts get no box at all.
            if (_hours.Length > 0) sections.Add(new KeyValuePair<string, string>("Opening hours", _hours));
            if (_rules.Length > 0) sections.Add(new KeyValuePair<string, string>("Rules", _rules));
            if (_info.Length > 0) sections.Add(new KeyValuePair<string, string>("Info", _info));
            foreach (var s in sections) need += hOf(s.Key, s.Value) + 8;

            // When the content is taller than the visible area, 14 px are kept free on the right
            // for scrolling, both in the content rect and in each box.
            _scroll = GUI.BeginScrollView(scrollRect, _scroll, new Rect(0, 0, w - (need > scrollRect.height ? 14 : 0), need),
                false, false, GUIStyle.none, GUIStyle.none);
            float cy = 0f;
            foreach (var s in sections)
            {
                float h = hOf(s.Key, s.Value);
                var box = new Rect(0, cy, w - (need > scrollRect.height ? 14 : 0), h);
                GameSkin.Box(box, GameSkin.Card, 9, 2);
                GUI.Label(new Rect(box.x + 12, box.y + 6, box.width - 24, 22), s.Key, GameSkin.Text(14, GameSkin.Dim, true));
                GUI.Label(new Rect(box.x + 12, box.y + 28, box.width - 24, h - 32), s.Value,
                    GameSkin.Text(15, GameSkin.Line, false, TextAnchor.UpperLeft, true, false));
                cy += h + 8;
            }
            GUI.EndScrollView();

            float by = p.yMax - 62;
            if (GameSkin.Button(new Rect(x, by, 150, 44), "Back", GameSkin.Salmon, GameSkin.SalmonHi, Color.white, 15))
                _mode = Mode.None;
            // The button label and the call depend on which game method was intercepted.
            if (GameSkin.Button(new Rect(p.xMax - 24 - 190, by, 190, 44), _ask ? "Ask to join" : "Join", GameSkin.Green, GameSkin.GreenHi, GameSkin.Line, 15))
            {
                _mode = Mode.None;
                // Set around the re-invoked call so the matching prefix returns true. A failure is
                // logged and the flag is still reset afterwards.
                _bypass = true;
                try
                {
                    if (_ask) MonoSingleton<LobbyRequestManager>.I.RequestToJoin(_id);
                    else MonoSingleton<SteamLobbyManager>.I.CheckLobby(_id);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Join failed: " + e.Message); }
                _bypass = false;
            }
        }

        /// <summary>Returns false when the game's own join should be held back and the overview shown instead.</summary>
        public static bool Intercept(string lobbyId, bool ask)
        {
            // Returning true lets the game's own method run. This happens while bypassing, for an
            // empty id, when no list item matches, when the lobby has no "tpinfo" property or it
            // unpacks to nothing, and on any exception.
            if (_bypass || string.IsNullOrEmpty(lobbyId)) return true;
            try
            {
                // The lobby info type is read by reflection through its fields lobbyId, Properties
                // and Name. The first list item whose id matches decides the result.
                foreach (var c in UnityEngine.Object.FindObjectsOfType<LobbyItemController>())
                {
                    if (c == null || F_Info == null) continue;
                    object info = F_Info.GetValue(c);
                    if (info == null) continue;
                    var t = info.GetType();
                    var id = t.GetField("lobbyId");
                    if (id == null || id.GetValue(info) as string != lobbyId) continue;
                    // If the Properties field is absent, the null dereference is caught below and
                    // the join goes ahead.
                    var props = t.GetField("Properties").GetValue(info)
                        as System.Collections.Generic.Dictionary<string, string>;
                    if (props == null || !props.TryGetValue(Key, out string raw)) return true;
                    if (!Unpack(raw, out string h, out string rl, out string inf)) return true;
                    // Fills the shared overview state and resets the scroll, then returns false so
                    // the game's join is skipped until the overview's button runs it again.
                    _id = lobbyId; _ask = ask; _hours = h; _rules = rl; _info = inf;
                    _scroll = Vector2.zero;
                    _name = t.GetField("Name").GetValue(info) as string;
                    _mode = Mode.Overview;
                    return false;
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Lobby overview: " + e.Message); }
            return true;
        }
    }

    /// <summary>
    /// A prefix returning false makes Harmony skip the original method. Harmony matches the
    /// parameter by name, so lobbyId here and lobbyID below must keep the spelling of each game
    /// method.
    /// </summary>
    [HarmonyPatch(typeof(SteamLobbyManager), "CheckLobby")]
    internal static class JoinOverviewPatch
    {
        static bool Prefix(string lobbyId) => LobbyUi.Intercept(lobbyId, false);
    }

    [HarmonyPatch(typeof(LobbyRequestManager), "RequestToJoin")]
    internal static class AskOverviewPatch
    {
        static bool Prefix(string lobbyID) => LobbyUi.Intercept(lobbyID, true);
    }

    /// <summary>
    /// Runs before CreateRoom(string) and rewrites the room properties of the pending create
    /// arguments. Nothing changes when the feature is missing or disabled, or when the properties
    /// are null.
    /// </summary>
    [HarmonyPatch(typeof(LobbyManager), "CreateRoom", typeof(string))]
    internal static class CreateInfoPatch
    {
        static void Prefix(LobbyManager __instance)
        {
            try
            {
                var so = Plugin.Get<SocialFeature>();
                if (so == null || !so.Enabled.Value) return;
                string packed = LobbyUi.Pack(so.LobbyHours.Value, so.LobbyRules.Value, so.LobbyInfo.Value);
                var props = __instance.createRoomArgs.roomProperties;
                if (props == null) return;
                var d = props.ToDictionary() ?? new System.Collections.Generic.Dictionary<string, string>();
                // With no info, any "tpinfo" entry already in the properties is removed, so the
                // new room carries none.
                if (packed.Length > 0) d["tpinfo"] = packed; else d.Remove("tpinfo");
                props.FromDictionary(d);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Lobby info attach: " + e.Message); }
        }
    }
}
