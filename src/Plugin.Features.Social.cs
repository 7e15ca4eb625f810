/*
 * Adds lobby tools to the HUD and chat: a shared to-do list, host-posted lobby info, a name filter
 * for the lobby list, a notice when a Steam friend hosts, and coloured names for lobbies you
 * create. A to-do change made here goes through Do, which applies it with Apply and sends it as
 * "O|op|arg". OnRemote applies the changes other players send and drops echoes of our own. The
 * host also sends the whole list as a snapshot every 45 seconds. Tick drives all timed work from
 * unscaled time: the lobby-list filter, newcomer announcements, snapshots and friend checks.
 * DrawHUD draws the button and window from the state those ticks and edits leave behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace TogetherPlus
{
    // Lobby tools: a shared to-do list, the host's lobby info, a notice when
    // a friend hosts a lobby and the colours of your own lobby name.
    //
    // To-Do list: one shared list. Every change applies locally and goes out
    // to the others; the host now and then repeats the whole list.
    internal sealed class SocialFeature : Feature
    {
        /// <summary>
        /// Settings bound in BindSettings and read live on each tick or draw, so changes to them
        /// take effect without a restart.
        /// </summary>
        public ConfigEntry<bool> FriendNotice, ShowTodo, AnnounceInfo, TodoButton;
        public ConfigEntry<string> TodoButtonPos;
        public ConfigEntry<KeyCode> TodoKey;
        public ConfigEntry<string> LobbyInfo, LobbyHours, LobbyRules;
        public ConfigEntry<bool> ShareLobbyCheck, ShowMemberNames, ShowMyName, HideFromChecks;
        public ConfigEntry<string> LobbyNameStyle, LobbyNameColorA, LobbyNameColorB;
        /// <summary>
        /// Lobby info last received from the host through OnInfo; CurrentInfo returns it on every
        /// machine except the host.
        /// </summary>
        private string _hostInfo = string.Empty;

        public override string Id { get { return "Social"; } }
        public override string Title { get { return "Social"; } }
        public override string Description
        {
            get { return "Shared to-do list (/todo) and a notice when a friend opens a lobby."; }
        }

        /// <summary>
        /// Most entries go through the Bind helper. LobbyNameStyle is bound with cfg.Bind directly
        /// so it can carry an AcceptableValueList, which limits it to the four NameStyles.
        /// </summary>
        protected override void BindSettings(ConfigFile cfg)
        {
            ShareLobbyCheck = Bind(cfg, "ShareLobbyCheck", true,
                "Host: share who is in your lobby as private codes, so players with the mod see in the lobby list if a blocked player or a friend is inside. No names.");
            ShowMemberNames = Bind(cfg, "ShowMemberNames", false,
                "Host: also list the names of the players in the lobby info - only players who allowed it (ShowMyName). Players without the mod are only counted.");
            ShowMyName = Bind(cfg, "ShowMyName", false,
                "Allow hosts to show your name in their lobby info, so others see you are there before they join.");
            HideFromChecks = Bind(cfg, "HideFromLobbyChecks", false,
                "Leave you out of the lobby check completely. Then nobody's blocked / friend note sees you either.");
            FriendNotice = Bind(cfg, "FriendLobbyNotice", true,
                "Message in the chat when a Steam friend has an On-Together lobby open.");

            LobbyInfo = Bind(cfg, "LobbyInfo", string.Empty,
                "Host: rules, how long the lobby stays open, closing time ... Players with the mod can read it with /lobbyinfo; everybody sees a short line in the chat when they join (see AnnounceInfo).");
            LobbyHours = Bind(cfg, "LobbyHours", string.Empty,
                "Host: opening hours shown to players before they join (needs the mod on both sides).");
            LobbyRules = Bind(cfg, "LobbyRules", string.Empty,
                "Host: rules shown to players before they join (needs the mod on both sides).");
            AnnounceInfo = Bind(cfg, "AnnounceInfo", true,
                "Host: write the lobby info into the global chat when someone new joins, so players without the mod see it too.");

            TodoButton = Bind(cfg, "TodoButton", true,
                "Small To-Do button on the screen that shows / hides the shared list.");
            TodoButtonPos = Bind(cfg, "TodoButtonPosition", string.Empty,
                "Where you dragged the Lobby To-Do button (share of the screen, x,y). Empty = default. Drag the button to move it, right-click puts it back.");
            TodoKey = Bind(cfg, "TodoKey", KeyCode.F2,
                "Key that shows / hides the shared to-do list.");
            ShowTodo = Bind(cfg, "ShowTodoOnScreen", false,
                "Show the shared to-do list window (also /todo show).");
            LobbyNameStyle = cfg.Bind(Plugin.Sec(Title), "LobbyNameStyle", "Off",
                new ConfigDescription("Colour of the name of lobbies you create (seen by everybody in the lobby list, also without the mod): Off, Colour, Gradient or Rainbow.",
                    new AcceptableValueList<string>(NameStyles)));
            LobbyNameColorA = Bind(cfg, "LobbyNameColour", "FF8FB1", "Lobby name: the colour (Colour) or the start colour (Gradient), hex like FF8FB1.");
            LobbyNameColorB = Bind(cfg, "LobbyNameColourEnd", "8FD3FF", "Lobby name: end colour of the gradient, hex like 8FD3FF.");
        }

        // ---------------- shared to-do -------------------------------------
        private class Item { public string Text; public bool Done; }
        /// <summary>
        /// Allowed LobbyNameStyle values; StyledLobbyName compares against these exact strings.
        /// </summary>
        public static readonly string[] NameStyles = { "Off", "Colour", "Gradient", "Rainbow" };
        /// <summary>
        /// Ids of players InfoTick has already seen: the Steam id, or the name when the id is null.
        /// Cleared when the player list is empty.
        /// </summary>
        private readonly HashSet<string> _greeted = new HashSet<string>();
        /// <summary>
        /// Negative means no baseline yet. Otherwise it holds the unscaled time at which InfoTick
        /// first saw players after an empty list.
        /// </summary>
        private float _infoBaseline = -1f;

        /// <summary>
        /// Ordered list of items. The "d" and "r" operations carry positions, so every peer must
        /// hold the same order for a toggle or delete to hit the same item.
        /// </summary>
        private readonly List<Item> _todo = new List<Item>();
        /// <summary>
        /// Friends already announced as hosting. CheckFriends keeps only those still hosting.
        /// </summary>
        private readonly HashSet<ulong> _announced = new HashSet<ulong>();
        /// <summary>
        /// Next due times in unscaled seconds. They start at zero, so each timed job runs on the
        /// first Tick.
        /// </summary>
        private float _nextInfoScan, _nextFriends, _nextSnap;
        /// <summary>
        /// Key "op|arg" and time of the last local change. OnRemote uses them to swallow the
        /// network echo of that change.
        /// </summary>
        private string _lastLocal;
        private float _lastLocalT;

        /// <summary>
        /// Private name label of a lobby row, read by reflection. When the field is missing this is
        /// null, and any non-empty query then hides every row.
        /// </summary>
        private static readonly System.Reflection.FieldInfo F_Name = AccessTools.Field(typeof(LobbyItemController), "_sessionNameText");
        private string _query = string.Empty;
        /// <summary>
        /// Lobby rows found so far. Destroyed rows are pruned on each rescan.
        /// </summary>
        private readonly List<LobbyItemController> _lobbies = new List<LobbyItemController>();
        private float _nextLobbyScan, _nextApply;

        /// <summary>
        /// Null is stored as an empty string, which LobbyTick treats as no filter.
        /// </summary>
        public string Query { get { return _query; } set { _query = value ?? string.Empty; } }
        /// <summary>
        /// (-1, -1) means not yet placed; the first draw puts the window near the top-right corner.
        /// </summary>
        private Vector2 _todoPos = new Vector2(-1f, -1f);
        private Vector2 _todoScroll;
        private Vector2 _dragOff;
        private bool _dragging;
        private bool _adding;
        /// <summary>
        /// Button press state: whether a left press is held, and whether it has moved far enough to
        /// count as a drag.
        /// </summary>
        private bool _btnDown, _btnMoved;
        /// <summary>
        /// Grab offset from the button corner, and the point where the press began.
        /// </summary>
        private Vector2 _btnGrab, _btnStart;
        private string _newTask = string.Empty;

        /// <summary>
        /// Height grows with the rows shown, capped at 8. With 3 items: 102 + 3×44 + 8 + 70 = 312.
        /// With none: 102 + 0 + 36 + 70 = 208, where the 36 leaves room for the empty-list note.
        /// </summary>
        private void DrawTodoWindow()
        {
            float rows = Mathf.Min(_todo.Count, 8);
            float w = 380f, h = 102f + rows * 44f + (_todo.Count == 0 ? 36f : 8f) + 70f;
            if (_todoPos.x < 0f) _todoPos = new Vector2(Screen.width - w - 24f, 90f);
            // The clamps keep the whole window on screen. Max(0, …) keeps the range valid when the
            // screen is smaller than the window.
            _todoPos.x = Mathf.Clamp(_todoPos.x, 0f, Mathf.Max(0f, Screen.width - w));
            _todoPos.y = Mathf.Clamp(_todoPos.y, 0f, Mathf.Max(0f, Screen.height - h));

            Rect r = new Rect(_todoPos.x, _todoPos.y, w, h);
            // When the window call returns true, the list is switched off and nothing more is
            // drawn this frame.
            if (GameSkin.Window(r, "Lobby To-Do List", GameSkin.Green)) { ShowTodo.Value = false; return; }

            // drag by title bar
            Event ev = Event.current;
            // The drag strip is the 46-pixel title bar minus its right 50 pixels.
            Rect title = new Rect(r.x, r.y, r.width - 50f, 46f);
            if (ev.type == EventType.MouseDown && ev.button == 0 && title.Contains(ev.mousePosition))
            { _dragging = true; _dragOff = ev.mousePosition - _todoPos; ev.Use(); }
            // Subtracting the grab offset keeps the point first clicked under the cursor.
            if (_dragging && ev.type == EventType.MouseDrag) { _todoPos = ev.mousePosition - _dragOff; ev.Use(); }
            // Any mouse-up ends the drag, even one outside the window.
            if (ev.type == EventType.MouseUp) _dragging = false;

            // Content starts below the 46-pixel title bar.
            float y = r.y + 46f + 12f;
            float x = r.x + 18f, ww = w - 36f;

            GUI.Label(new Rect(x, y, ww, 24f), "Shared with everyone in this lobby", GameSkin.Text(16, GameSkin.Line, bold: true));
            y += 32f;

            if (_todo.Count == 0)
            {
                GUI.Label(new Rect(x, y, ww, 26f), "Nothing to do yet.", GameSkin.Text(14, GameSkin.Dim, italic: true));
                y += 36f;
            }

            // list (scrolls after 8 rows so the window doesn't outgrow the game)
            float listH = rows * 44f;
            Rect box = new Rect(x, y, ww, listH);
            // The content height is count × 44, so it scrolls once there are more than 8 rows. The
            // view is 14 pixels narrower then. Both scroll bars use GUIStyle.none.
            Rect view = new Rect(0f, 0f, ww - (_todo.Count > 8 ? 14f : 0f), _todo.Count * 44f);
            _todoScroll = GUI.BeginScrollView(box, _todoScroll, view, false, false, GUIStyle.none, GUIStyle.none);
            for (int i = 0; i < _todo.Count; i++)
            {
                // Each row is 38 pixels tall on a 44-pixel pitch, which leaves a 6-pixel gap.
                Rect row = new Rect(0f, i * 44f, view.width, 38f);
                GameSkin.Box(row, GameSkin.Card, 9);

                Rect check = new Rect(row.x + 10f, row.y + 8f, 22f, 22f);
                GameSkin.Box(check, _todo[i].Done ? GameSkin.Green : GameSkin.Cream, 11, 2);
                if (_todo[i].Done) GUI.Label(check, "✓", GameSkin.Text(15, Color.white, true, TextAnchor.MiddleCenter));

                string txt = _todo[i].Text;
                Rect textR = new Rect(row.x + 42f, row.y, row.width - 80f, row.height);
                GUI.Label(textR, txt, GameSkin.Text(15, _todo[i].Done ? GameSkin.Dim : GameSkin.Line));
                if (_todo[i].Done)
                {
                    // Strike-through: the text width is measured and a 2-pixel line is drawn at
                    // mid-height, never wider than the text area.
                    float tw = GameSkin.Text(15, Color.black).CalcSize(new GUIContent(txt)).x;
                    GUI.DrawTexture(new Rect(textR.x, textR.y + textR.height / 2f, Mathf.Min(textR.width, tw), 2f),
                                    Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, GameSkin.Dim, 0f, 0f);
                }

                Rect xr = new Rect(row.xMax - 32f, row.y + 6f, 26f, 26f);
                // Inside the scroll view the mouse position is in view coordinates, so it lines up
                // with these row rectangles.
                bool overX = xr.Contains(ev.mousePosition);
                GUI.Label(xr, "x", GameSkin.Text(18, overX ? GameSkin.Salmon : GameSkin.Dim, true, TextAnchor.MiddleCenter));

                if (ev.type == EventType.MouseDown && ev.button == 0)
                {
                    // The loop stops after an edit, because a remove shifts later indices and the
                    // list has changed during iteration.
                    if (overX) { TodoRemove(i); ev.Use(); break; }
                    if (check.Contains(ev.mousePosition) || textR.Contains(ev.mousePosition))
                    { TodoToggle(i); ev.Use(); break; }
                }
            }
            GUI.EndScrollView();
            y += listH + 12f;

            Rect addRect = new Rect(x, y, ww, 42f);
            if (_adding)
            {
                // Pressing Enter works the same as clicking Add.
                bool enter = ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter);
                Rect fieldR = new Rect(addRect.x, addRect.y, addRect.width - 78f, addRect.height);
                _newTask = GameSkin.Input(fieldR, _newTask, 60, "New task", "tp_todo_new");
                if (GameSkin.Button(new Rect(addRect.xMax - 72f, addRect.y, 72f, addRect.height), "Add", GameSkin.Green, GameSkin.GreenHi, GameSkin.Line, 15, true) || enter)
                {
                    // Blank input adds nothing, but the field is still emptied.
                    if (_newTask.Trim().Length > 0) TodoAdd(_newTask);
                    _newTask = string.Empty;
                    // After Enter the field stays open and gets focus again for the next task.
                    // After a click on Add it closes.
                    _adding = enter;
                    if (enter) { GUI.FocusControl("tp_todo_new"); ev.Use(); }
                }
            }
            else
            {
                bool over = addRect.Contains(ev.mousePosition);
                if (over) UiBlock.Hover = true;
                GameSkin.Box(addRect, over ? GameSkin.Card : GameSkin.Cream, 9, 2);
                GUI.Label(addRect, "+ Add New Task", GameSkin.Text(15, GameSkin.Dim, false, TextAnchor.MiddleCenter));
                if (over && ev.type == EventType.MouseDown && ev.button == 0)
                { _adding = true; ev.Use(); GUI.FocusControl("tp_todo_new"); }
            }
        }

        // position of the small To-Do button: the dragged share of the screen, or the default
        private Vector2 ButtonPos(float w, float h)
        {
            string[] p = (TodoButtonPos.Value ?? string.Empty).Split(',');
            float a, b;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (p.Length == 2 && float.TryParse(p[0], System.Globalization.NumberStyles.Float, inv, out a)
                              && float.TryParse(p[1], System.Globalization.NumberStyles.Float, inv, out b))
                return new Vector2(Mathf.Clamp(a * Screen.width, 0f, Screen.width - w),
                                   Mathf.Clamp(b * Screen.height, 0f, Screen.height - h));
            return new Vector2(16f, 148f);
        }

        /// <summary>
        /// Press, move and release handling. A press that moves more than 6 pixels drags the button
        /// and saves the new spot; a shorter press toggles the list.
        /// </summary>
        private void DrawTodoButton()
        {
            if (!TodoButton.Value) return;
            // The button is wider while the list is open to fit the arrow.
            float w = ShowTodo.Value ? 140f : 132f, h = 32f;
            Event ev = Event.current;
            // Input.mousePosition counts from the bottom-left, so y is flipped to match GUI
            // coordinates.
            Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            Vector2 pos = ButtonPos(w, h);
            if (_btnDown && _btnMoved) pos = new Vector2(Mathf.Clamp(m.x - _btnGrab.x, 0f, Screen.width - w),
                                                         Mathf.Clamp(m.y - _btnGrab.y, 0f, Screen.height - h));
            Rect r = new Rect(pos.x, pos.y, w, h);

            if (ev.type == EventType.MouseDown && r.Contains(ev.mousePosition))
            {
                // A right-click clears the saved position, so ButtonPos falls back to the default.
                if (ev.button == 1) { TodoButtonPos.Value = string.Empty; ev.Use(); return; }
                if (ev.button == 0) { _btnDown = true; _btnMoved = false; _btnGrab = ev.mousePosition - pos; _btnStart = ev.mousePosition; ev.Use(); }
            }
            if (_btnDown)
            {
                UiBlock.Hover = true;
                // 36 is 6 pixels squared.
                if (!_btnMoved && (m - _btnStart).sqrMagnitude > 36f) _btnMoved = true;
                // Release is seen either by polling the button or by the raw MouseUp type, which
                // still reports the event after another control has used it.
                if (!Input.GetMouseButton(0) || ev.rawType == EventType.MouseUp)
                {
                    _btnDown = false;
                    // The position is saved as a share of the screen with up to four decimals.
                    // Example: x = 480 on a 1920-wide screen gives "0.25". Max(1, …) avoids
                    // dividing by zero.
                    if (_btnMoved)
                        TodoButtonPos.Value = (r.x / Mathf.Max(1, Screen.width)).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + ","
                                              + (r.y / Mathf.Max(1, Screen.height)).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
                    else ShowTodo.Value = !ShowTodo.Value; // a plain click toggles the list
                    _btnMoved = false;
                }
            }

            // The item count is added only while the list is hidden.
            string label = (ShowTodo.Value ? "Lobby To-Do  ▾" : "Lobby To-Do") + (_todo.Count > 0 && !ShowTodo.Value ? "  " + _todo.Count : string.Empty);
            GameSkin.Button(r, label, ShowTodo.Value ? GameSkin.Green : GameSkin.Cream,
                            ShowTodo.Value ? GameSkin.GreenHi : GameSkin.Card, ShowTodo.Value ? Color.white : GameSkin.Line, 14, true);
        }

        /// <summary>
        /// LobbyUi draws on every call; the rest only in the world. The button hides behind menus,
        /// the board, screenshots and the outfit card, but the window hides only behind the outfit
        /// card.
        /// </summary>
        public override void DrawHUD()
        {
            LobbyUi.Draw(this);
            if (!InWorld()) return;
            bool drawing = false;
            // If reading the board state fails, the board is treated as not drawing.
            try { var mgr = BoardFeature.Mgr; drawing = mgr != null && mgr.IsActive; } catch { }
            if (!MenuUI.IsOpen && !OutfitSlots.CardOpen && !drawing && !ScreenshotFeature.Active) DrawTodoButton();
            if (ShowTodo.Value && !OutfitSlots.CardOpen) DrawTodoWindow();
        }

        /// <summary>
        /// Expands the "&lt;#RRGGBB&gt;c" shorthand into "&lt;color=#RRGGBB&gt;c&lt;/color&gt;" for
        /// each character. Example: "&lt;#FF0000&gt;a&lt;#00FF00&gt;b&lt;/color&gt;" becomes
        /// "&lt;color=#FF0000&gt;a&lt;/color&gt;&lt;color=#00FF00&gt;b&lt;/color&gt;&lt;/color&gt;".
        /// The one leftover 8-character "&lt;/color&gt;" is then cut off.
        /// </summary>
        public static string PreviewRich(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf("<#", System.StringComparison.Ordinal) < 0) return s;
            s = System.Text.RegularExpressions.Regex.Replace(s, "<#([0-9A-Fa-f]{6})>(.)", "<color=#$1>$2</color>");
            return s.EndsWith("</color></color>") ? s.Substring(0, s.Length - 8) : s; // <#hex> is closed by the next one
        }
        /// <summary>
        /// Accepts six hex digits with an optional leading '#' and returns them in upper case,
        /// otherwise the fallback. Example: " #ff8fb1 " gives "FF8FB1".
        /// </summary>
        private static string Hex6(string h, string fb)
        {
            h = (h ?? string.Empty).Trim().TrimStart('#');
            return Regex.IsMatch(h, "^[0-9A-Fa-f]{6}$") ? h.ToUpperInvariant() : fb;
        }
        /// <summary>
        /// A colour that fails to parse becomes white.
        /// </summary>
        private static Color HexCol(string h) { Color c; return ColorUtility.TryParseHtmlString("#" + h, out c) ? c : Color.white; }

        /// <summary>
        /// Names that already contain angle brackets are returned as they are. Gradient and Rainbow
        /// give each non-space character its own "&lt;#RRGGBB&gt;" tag, the compact form
        /// PreviewRich expands, and close it with one "&lt;/color&gt;" at the end.
        /// </summary>
        public string StyledLobbyName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOf('<') >= 0 || name.IndexOf('>') >= 0) return name;
            string style = LobbyNameStyle.Value ?? "Off";
            if (style == "Off") return name;
            string a = Hex6(LobbyNameColorA.Value, "FF8FB1"), b = Hex6(LobbyNameColorB.Value, "8FD3FF");
            if (style == "Colour") return "<color=#" + a + ">" + name + "</color>";
            var sb = new System.Text.StringBuilder();
            Color ca = HexCol(a), cb = HexCol(b);
            int n = name.Length;
            for (int i = 0; i < n; i++)
            {
                // t runs evenly from 0 to 1 over the positions. For 5 characters it is 0, 0.25,
                // 0.5, 0.75, 1. A one-character name uses 0, which avoids dividing by zero.
                float t = n <= 1 ? 0f : (float)i / (n - 1);
                // Rainbow hue goes from 0 to 0.85 of the colour wheel, at saturation 0.55 and full
                // brightness. Gradient mixes colour A into colour B.
                Color c = style == "Rainbow" ? Color.HSVToRGB(Mathf.Repeat(t * 0.85f, 1f), 0.55f, 1f)
                                             : Color.Lerp(ca, cb, t);
                // Spaces get no tag but still take up a position in t, so the colours stay spread
                // over the whole name.
                if (name[i] == ' ') { sb.Append(' '); continue; }
                sb.Append("<#").Append(ColorUtility.ToHtmlStringRGB(c)).Append('>').Append(name[i]);
            }
            sb.Append("</color>");
            // Each coloured character costs 10 characters, and the closing tag 8. A name with 40
            // non-space characters comes to 408, over the 400 limit, so it falls back to the
            // single-colour form.
            return sb.Length > 400 ? "<color=#" + a + ">" + name + "</color>" : sb.ToString();
        }

        /// <summary>
        /// Looks for rows about once a second and applies the filter every 0.4 seconds. It uses
        /// unscaled time so that a time scale of zero doesn't stop either.
        /// </summary>
        private void LobbyTick()
        {
            if (Time.unscaledTime >= _nextLobbyScan)
            {
                _nextLobbyScan = Time.unscaledTime + 1f;
                try
                {
                    // Unity's == reports destroyed objects as null, so rows removed with the list
                    // are dropped here.
                    _lobbies.RemoveAll(l => l == null);
                    foreach (LobbyItemController l in UnityEngine.Object.FindObjectsOfType<LobbyItemController>())
                        if (!_lobbies.Contains(l)) _lobbies.Add(l);
                }
                catch { }
            }
            if (_lobbies.Count == 0 || Time.unscaledTime < _nextApply) return;
            _nextApply = Time.unscaledTime + 0.4f;
            string q = (_query ?? string.Empty).Trim();
            foreach (LobbyItemController l in _lobbies)
            {
                if (l == null) continue;
                TMPro.TMP_Text nameText = F_Name != null ? F_Name.GetValue(l) as TMPro.TMP_Text : null;
                // Case-insensitive substring match on the label text after Game.Strip. For
                // example, "fun" matches "Fun Lobby".
                bool show = q.Length == 0 || (nameText != null && Game.Strip(nameText.text).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
                // SetActive is called only when visibility actually changes.
                if (l.gameObject.activeSelf != show) l.gameObject.SetActive(show);
            }
        }

        /// <summary>
        /// True when the chat manager exists and has a movement controller. Any exception counts as
        /// not in the world.
        /// </summary>
        private static bool InWorld()
        {
            try
            {
                TextChannelManager c = Game.Chat;
                return c != null && c.MainMovementController != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Applies one operation: "a" adds text (at most 30 items, cut to 60 characters), "d" flips
        /// done, "r" removes, "c" clears, "S" replaces the list. Bad or out-of-range indices are
        /// silently ignored.
        /// </summary>
        public void Apply(string op, string arg)
        {
            int i;
            switch (op)
            {
                case "a": if (arg.Length > 0 && _todo.Count < 30) _todo.Add(new Item { Text = arg.Length > 60 ? arg.Substring(0, 60) : arg }); break;
                case "d": if (int.TryParse(arg, out i) && i >= 0 && i < _todo.Count) _todo[i].Done = !_todo[i].Done; break;
                case "r": if (int.TryParse(arg, out i) && i >= 0 && i < _todo.Count) _todo.RemoveAt(i); break;
                case "c": _todo.Clear(); break;
                case "S":
                    if (GtNet.IsHost) break; // the host's own list is authoritative
                    _todo.Clear();
                    // Snapshot format: a '0' or '1' flag followed by the text, each item ending in
                    // '~'. "1Buy fish~0Cook~" gives a done "Buy fish" and an open "Cook". The
                    // empty piece after the last '~' fails the length check.
                    foreach (string item in arg.Split('~'))
                        if (item.Length > 1) _todo.Add(new Item { Done = item[0] == '1', Text = item.Substring(1) });
                    break;
            }
        }

        /// <summary>
        /// p[1] is the operation and p[2] its argument, if any. Messages with fewer than two parts
        /// are ignored.
        /// </summary>
        public void OnRemote(string sender, string[] p)
        {
            if (p.Length < 2) return;
            // Only the host may overwrite us with a full list.
            if (p[1] == "S" && sender != GtNet.HostSteamId) return;
            string self = GtNet.SelfSteamId();
            // Our own messages coming back are dropped, because Do has already applied them.
            if (sender != null && self != null && sender == self) return;
            string key = p[1] + "|" + (p.Length > 2 ? p[2] : string.Empty);
            // When the sender can't be compared, the same key within 1.5 seconds of a local change
            // is taken as its echo and dropped once. Clearing _lastLocal lets a second identical
            // message through.
            if ((sender == null || self == null) && key == _lastLocal && Time.unscaledTime - _lastLocalT < 1.5f) { _lastLocal = null; return; }
            Apply(p[1], p.Length > 2 ? p[2] : string.Empty);
        }

        public int TodoCount { get { return _todo.Count; } }
        public string TodoText(int i) { return _todo[i].Text; }
        public bool TodoDone(int i) { return _todo[i].Done; }
        public void TodoAdd(string t)
        {
            // Clean swaps out the separator characters first, so text can't split the message or
            // the snapshot.
            t = Clean(t);
            if (t.Length > 0) Do("a", t);
        }
        public void TodoToggle(int i) { Do("d", i.ToString()); }
        public void TodoRemove(int i) { Do("r", i.ToString()); }
        public void TodoClear() { Do("c", string.Empty); }

        // A change applies here and goes out to the others.
        private void Do(string op, string arg)
        {
            _lastLocal = op + "|" + arg;
            _lastLocalT = Time.unscaledTime;
            Apply(op, arg);
            GtNet.Send("O|" + op + "|" + arg);
        }

        private void Snapshot()
        {
            var sb = new StringBuilder();
            foreach (Item it in _todo)
            {
                string piece = (it.Done ? "1" : "0") + it.Text + "~";
                // An item is at most 62 characters with its flag and '~', so at least two full
                // items always fit in 170.
                if (sb.Length + piece.Length > 170) return; // a partial list would replace the full one elsewhere
                sb.Append(piece);
            }
            GtNet.Send("O|S|" + sb);
        }

        private void Print()
        {
            if (_todo.Count == 0) { Game.Say("To-do list is empty. /todo add <text>"); return; }
            for (int i = 0; i < _todo.Count; i++)
                Game.Say((i + 1) + ". " + (_todo[i].Done ? ("<color=#81c995><s>" + _todo[i].Text + "</s></color>") : _todo[i].Text));
        }

        /// <summary>
        /// The raw text always goes into the config, but only the host sends it, and only in
        /// cleaned form.
        /// </summary>
        public void SetInfo(string text)
        {
            LobbyInfo.Value = text ?? string.Empty;
            if (GtNet.IsHost) GtNet.Send("L|" + Clean(LobbyInfo.Value));
        }
        public void OnInfo(string sender, string[] p)
        {
            // Info is taken only from the current host; the host keeps its own config value.
            if (sender != GtNet.HostSteamId || GtNet.IsHost) return;
            _hostInfo = p.Length > 1 ? p[1] : string.Empty;
        }
        /// <summary>
        /// Runs every 2 seconds on a host with info set. Players seen at the first scan, and during
        /// the next 8 seconds, are recorded without an announcement. Example: first players seen at
        /// t = 0, silent scans at 2, 4 and 6, and from t = 8 any new id triggers the announcement.
        /// </summary>
        private void InfoTick()
        {
            if (!GtNet.IsHost || string.IsNullOrEmpty(LobbyInfo.Value) || Time.unscaledTime < _nextInfoScan) return;
            _nextInfoScan = Time.unscaledTime + 2f;
            List<PlayerInfo> players = Game.Players();
            // An empty player list resets the baseline, so the next group counts as already
            // present.
            if (players.Count == 0) { _infoBaseline = -1f; _greeted.Clear(); return; }
            if (_infoBaseline < 0f)
            {
                _infoBaseline = Time.unscaledTime;
                foreach (PlayerInfo p in players) _greeted.Add(p.SteamId ?? p.Name);
                return;
            }
            if (Time.unscaledTime - _infoBaseline < 8f)
            {
                foreach (PlayerInfo p in players) _greeted.Add(p.SteamId ?? p.Name);
                return;
            }
            bool newcomer = false;
            foreach (PlayerInfo p in players)
                if (!p.IsSelf && _greeted.Add(p.SteamId ?? p.Name)) newcomer = true;
            if (newcomer && AnnounceInfo.Value)
            {
                // A plain chat line, so players without the mod see the info too.
                GtNet.SendVisibleQueued("Lobby info: " + LobbyInfo.Value + "  (via TogetherPlus)");
                GtNet.Send("L|" + Clean(LobbyInfo.Value)); // covers players who only joined shortly before
            }
        }

        public string CurrentInfo { get { return GtNet.IsHost ? LobbyInfo.Value : _hostInfo; } }

        public override void Tick()
        {
            // The hotkey works only in the world, with no menu open and while not typing in chat.
            if (InWorld() && !Game.IsTyping() && !MenuUI.IsOpen && Input.GetKeyDown(TodoKey.Value)) ShowTodo.Value = !ShowTodo.Value;

            LobbyTick();
            InfoTick();
            LobbyWho.Tick(this);
            VersionCheck.Tick();

            // Once in a while the host repeats the whole list, so a player who
            // joined a bit later or lost a packet is back in sync.
            if (GtNet.IsHost && Time.unscaledTime >= _nextSnap)
            {
                _nextSnap = Time.unscaledTime + 45f;
                // The 45-second timer restarts even when the list is empty, but an empty list
                // sends no snapshot.
                if (_todo.Count > 0) Snapshot();
            }

            if (FriendNotice.Value && Time.unscaledTime >= _nextFriends)
            {
                _nextFriends = Time.unscaledTime + 25f;
                // Any Steam error is swallowed, and the check runs again 25 seconds later.
                try { CheckFriends(); } catch { }
            }
        }

        // Steam tells us what friends are playing; here we look at friends' current game,
        // which also works for a lobby somebody opened earlier.
        private void CheckFriends()
        {
            if (!SteamManager.Initialized) return;
            int n = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
            var wanted = new HashSet<ulong>();
            for (int i = 0; i < n; i++)
            {
                CSteamID f = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
                FriendGameInfo_t info;
                // Friends with no game info are skipped.
                if (!SteamFriends.GetFriendGamePlayed(f, out info)) continue;
                if (info.m_gameID.AppID() != SteamUtils.GetAppID()) continue;   // not our game
                if (!info.m_steamIDLobby.IsValid()) continue;                   // not in a multiplayer lobby
                SteamMatchmaking.RequestLobbyData(info.m_steamIDLobby);
                // Only a friend who owns the lobby counts, not one who just joined it.
                CSteamID host = SteamMatchmaking.GetLobbyOwner(info.m_steamIDLobby);
                if (!host.IsValid() || host != f) continue;                     // hosting it, not just joined
                wanted.Add(f.m_SteamID);
                if (_announced.Add(f.m_SteamID))
                    Game.Say("<color=#81c995>" + SteamFriends.GetFriendPersonaName(f) + "</color> is hosting a lobby - join via the Steam friends list.", 10f);
            }
            _announced.IntersectWith(wanted); // a friend who leaves and comes back gets announced again
        }

        // ============================ /commands =============================
        public static void RegisterCommands()
        {
            Commands.Add(new Command
            {
                Name = "lobbyinfo",
                Usage = "/lobbyinfo [set <text> | clear]",
                Description = "Lobby description: rules, how long it stays open ... Host sets it; new players see it in the chat.",
                Complete = a => a.Length <= 1 ? new[] { "set", "clear" } : new string[0],
                Run = a =>
                {
                    SocialFeature f = Plugin.Get<SocialFeature>(); if (f == null) return;
                    string sub = a.Length > 0 ? a[0].ToLowerInvariant() : string.Empty;
                    if (sub == "set" || sub == "clear")
                    {
                        if (!GtNet.IsHost) { Game.Say("Only the host can set the lobby info."); return; }
                        // The words after "set" are joined with single spaces; "clear" stores an
                        // empty string.
                        f.SetInfo(sub == "clear" ? string.Empty : string.Join(" ", a.Skip(1).ToArray()));
                        Game.Say(sub == "clear" ? "Lobby info cleared." : "Lobby info saved. New players will see it.");
                    }
                    else Game.Say(string.IsNullOrEmpty(f.CurrentInfo) ? "No lobby info set." : "Lobby info: " + f.CurrentInfo);
                }
            });

            Commands.Add(new Command
            {
                Name = "todo", Usage = "/todo [add <text> | done <n> | del <n> | clear | show]",
                Description = "Shared to-do list for everyone with the mod.",
                Complete = a => a.Length <= 1 ? new[] { "add", "done", "del", "clear", "show" } : new string[0],
                Run = a =>
                {
                    SocialFeature f = Plugin.Get<SocialFeature>(); if (f == null) return;
                    string sub = a.Length > 0 ? a[0].ToLowerInvariant() : string.Empty;
                    string rest = Clean(string.Join(" ", a.Skip(1).ToArray()));
                    int n;
                    if (sub == "add" && rest.Length > 0) f.Do("a", rest);
                    else if (sub == "done" && int.TryParse(rest, out n)) f.Do("d", (n - 1).ToString());
                    else if (sub == "del" && int.TryParse(rest, out n)) f.Do("r", (n - 1).ToString());
                    else if (sub == "clear") f.Do("c", string.Empty);
                    else if (sub == "show") { f.ShowTodo.Value = !f.ShowTodo.Value; return; }
                    f.Print();
                }
            });
        }

        /// <summary>
        /// '|' separates message fields and '~' separates snapshot items, so both are replaced;
        /// newlines become spaces. Example: " a|b~c " becomes "a/b-c".
        /// </summary>
        private static string Clean(string s) { return (s ?? string.Empty).Replace("|", "/").Replace("~", "-").Replace("\n", " ").Trim(); }
    }
}
