using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;

namespace TogetherPlus
{
    // Shared to-do list (synced to every client) and a chat line when a Steam
    // friend has an On-Together lobby open.
    internal sealed class SocialFeature : Feature
    {
        /// <summary>
        /// StyledLobbyName compares against these exact strings: "Off" returns the name unchanged,
        /// "Colour" uses one tag, "Rainbow" uses hues, and any other value gets the gradient.
        /// </summary>
        public static readonly string[] NameStyles = { "Off", "Colour", "Gradient", "Rainbow" };

        public override string Id { get { return "Social"; } }
        public override string Title { get { return "Social"; } }
        public override string Description { get { return "Shared to-do list (/todo) and a notice when a friend opens a lobby."; } }

        public ConfigEntry<bool> FriendNotice;
        public ConfigEntry<bool> ShowTodo;
        public ConfigEntry<bool>   AnnounceInfo;   // also write it into the global chat for everybody
        public ConfigEntry<bool>   TodoButton;
        /// <summary>
        /// Stored as two invariant-culture fractions of the screen, such as "0.5,0.25". ButtonPos
        /// reads the value and DrawTodoButton writes it.
        /// </summary>
        public ConfigEntry<string> TodoButtonPos;   // where the player dragged the button (empty = default)
        public ConfigEntry<KeyCode> TodoKey;
        public ConfigEntry<string> LobbyInfo;      // the host's description of the lobby
        public ConfigEntry<string> LobbyHours;
        public ConfigEntry<string> LobbyRules;
        public ConfigEntry<string> LobbyNameStyle;     // Off/Colour/Gradient/Rainbow
        public ConfigEntry<string> LobbyNameColorA;    // hex FF8FB1
        public ConfigEntry<string> LobbyNameColorB;    // hex8FD3FF

        /// <summary>
        /// Next unscaled time at which InfoTick may scan the player list, so scans run at most
        /// every 2 seconds.
        /// </summary>
        private float _nextInfoScan;
        private string _hostInfo = "";                          // what the host announces to newcomers
        /// <summary>
        /// Keys are Steam IDs, or the player name when the ID is null. The set is emptied whenever
        /// a scan finds no players.
        /// </summary>
        private readonly HashSet<string> _greeted = new HashSet<string>();  // players already shown the info
        /// <summary>
        /// -1 means no baseline yet. The first non-empty scan sets it to the current time.
        /// </summary>
        private float _infoBaseline = -1f;                       // a join flood when we enter a lobby stays silent

        /// <summary>
        /// Most entries go through the base Bind helper. LobbyNameStyle is bound directly on the
        /// ConfigFile, under the section from Plugin.Sec(Title), so it can carry an
        /// AcceptableValueList that limits it to NameStyles.
        /// </summary>
        protected override void BindSettings(ConfigFile cfg)
        {
            FriendNotice = Bind(cfg, "FriendLobbyNotice", true,
                "Message in the chat when a Steam friend has an On-Together lobby open.");
            LobbyInfo = Bind(cfg, "LobbyInfo", "",
                "Host: rules, how long the lobby stays open, closing time ... Players with the mod can read it with /lobbyinfo; everybody sees a short line in the chat when they join (see AnnounceInfo).");
            LobbyHours = Bind(cfg, "LobbyHours", "",
                "Host: opening hours shown to players before they join (needs the mod on both sides).");
            LobbyRules = Bind(cfg, "LobbyRules", "",
                "Host: rules shown to players before they join (needs the mod on both sides).");
            AnnounceInfo = Bind(cfg, "AnnounceInfo", true,
                "Host: write the lobby info into the global chat when someone new joins, so players without the mod see it too.");
            TodoButton = Bind(cfg, "TodoButton", true,
                "Small To-Do button on the screen that shows / hides the shared list.");
            TodoButtonPos = Bind(cfg, "TodoButtonPosition", "",
                "Where you dragged the Lobby To-Do button (share of the screen, x,y). Empty = default. Drag the button to move it, right-click puts it back.");
            TodoKey = Bind(cfg, "TodoKey", KeyCode.F7,
                "Key that shows / hides the shared to-do list.");
            ShowTodo = Bind(cfg, "ShowTodoOnScreen", false,
                "Show the shared to-do list window (also /todo show).");
            LobbyNameStyle = cfg.Bind(Plugin.Sec(Title), "LobbyNameStyle", "Off",
                new ConfigDescription("Colour of the name of lobbies you create (seen by everybody in the lobby list, also without the mod): Off, Colour, Gradient or Rainbow.",
                    new AcceptableValueList<string>(NameStyles)));
            LobbyNameColorA = Bind(cfg, "LobbyNameColour", "FF8FB1",
                "Lobby name: the colour (Colour) or the start colour (Gradient), hex like FF8FB1.");
            LobbyNameColorB = Bind(cfg, "LobbyNameColourEnd", "8FD3FF",
                "Lobby name: end colour of the gradient, hex like 8FD3FF.");
        }

        // ---------------------------------------------------------- shared to-do

        private class Item { public string Text; public bool Done; }
        /// <summary>
        /// The local copy of the list. The 'd' and 'r' ops carry 0-based positions into it, so
        /// clients only point at the same entries while they have applied the same ops in the same
        /// order.
        /// </summary>
        private readonly List<Item> _todo = new List<Item>();
        /// <summary>
        /// Friend Steam IDs already reported by CheckFriends, so each hosted lobby is announced
        /// once while it stays open.
        /// </summary>
        private readonly HashSet<ulong> _announced = new HashSet<ulong>();
        /// <summary>
        /// Key "op|arg" and time of the last op made here. OnRemote uses them to drop that op's
        /// echo when a sender or own ID is missing.
        /// </summary>
        private string _lastLocal;
        private float _lastLocalT;
        /// <summary>
        /// Next unscaled times for the friend check (every 25 s) and the host snapshot (every 45
        /// s).
        /// </summary>
        private float _nextFriends;
        private float _nextSnap;

        /// <summary>
        /// Removes characters that would break the wire format: '|' splits message fields, '~'
        /// splits snapshot entries, and newlines become spaces. For example, " a|b~c " becomes
        /// "a/b-c", and null becomes "".
        /// </summary>
        private static string Clean(string s)
        {
            return (s ?? "").Replace("|", "/").Replace("~", "-").Replace("\n", " ").Trim();
        }

        // list entries are plain text; a zero-width space after '<' keeps chat rich text from reading tags in them
        private static string Plain(string s)
        {
            // Example: an entry "<b>x" prints literally, because chat never sees a tag name
            // directly after '<'.
            return (s ?? "").Replace("<", "<\u200B");
        }

        /// <summary>
        /// Applies one list op. 'a' adds text cut to 60 chars, ignored when empty or when the list
        /// already holds 30 entries. 'd' flips Done, 'r' removes, 'c' clears, and 'S' replaces the
        /// list from a snapshot. Indexes that don't parse or fall out of range are ignored, and
        /// unknown ops do nothing. Local edits through Do and remote ones through OnRemote both end
        /// here.
        /// </summary>
        public void Apply(string op, string arg)
        {
            switch (op)
            {
                case "a":
                    if (arg.Length > 0 && _todo.Count < 30)
                        _todo.Add(new Item { Text = arg.Length > 60 ? arg.Substring(0, 60) : arg });
                    break;
                case "d":
                    if (int.TryParse(arg, out var di) && di >= 0 && di < _todo.Count) _todo[di].Done = !_todo[di].Done;
                    break;
                case "r":
                    if (int.TryParse(arg, out var ri) && ri >= 0 && ri < _todo.Count) _todo.RemoveAt(ri);
                    break;
                case "c":
                    _todo.Clear();
                    break;
                case "S": // full snapshot from the host
                    // Only the host sends snapshots, so it ignores 'S' and keeps its own list.
                    if (GtNet.IsHost) break;
                    _todo.Clear();
                    // Each entry is a '0' or '1' done flag followed by the text, and entries end
                    // in '~'. The empty piece after the trailing '~' is dropped by
                    // RemoveEmptyEntries.
                    foreach (var part in arg.Split(new[] { '~' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (_todo.Count >= 30) break;
                        // A one-character piece holds only the flag and no text, so it is skipped.
                        if (part.Length > 1)
                            _todo.Add(new Item { Done = part[0] == '1', Text = part.Length > 61 ? part.Substring(1, 60) : part.Substring(1) });
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles an incoming "O" message, where p[1] is the op and p[2] the optional argument.
        /// Snapshots count only when they come from the host's Steam ID. Messages carrying our own
        /// ID are dropped because Do has already applied them.
        /// </summary>
        public void OnRemote(string sender, string[] p)
        {
            if (p.Length < 2) return;
            if (p[1] == "S" && sender != GtNet.HostSteamId) return;   // only the host syncs the list
            // skip our own messages and the echo of an op we just applied locally
            var self = GtNet.SelfSteamId();
            if (sender != null && self != null && sender == self) return;
            var key = p[1] + "|" + (p.Length > 2 ? p[2] : "");
            // When either ID is missing, an identical op within 1.5 s of our own is treated as its
            // echo and dropped once. Clearing _lastLocal means a second identical message is still
            // applied.
            if ((sender == null || self == null) && key == _lastLocal && Time.unscaledTime - _lastLocalT < 1.5f) { _lastLocal = null; return; }
            Apply(p[1], p.Length > 2 ? p[2] : "");
        }

        public int TodoCount { get { return _todo.Count; } }
        public string TodoText(int i) { return _todo[i].Text; }
        public bool TodoDone(int i) { return _todo[i].Done; }
        /// <summary>
        /// Edit entry points take 0-based indexes, and the window passes its row indexes straight
        /// in. Added text is cleaned first, and text that is empty after cleaning is not sent.
        /// </summary>
        public void TodoAdd(string t) { t = Clean(t); if (t.Length > 0) Do("a", t); }
        public void TodoToggle(int i) { Do("d", i.ToString()); }
        public void TodoRemove(int i) { Do("r", i.ToString()); }
        public void TodoClear() { Do("c", ""); }

        /// <summary>
        /// Local edit path. It records the op key and time, applies the op at once so the window
        /// updates without waiting for the network, then broadcasts it for every other client's
        /// Apply.
        /// </summary>
        private void Do(string op, string arg)
        {
            _lastLocal = op + "|" + arg;
            _lastLocalT = Time.unscaledTime;
            Apply(op, arg);
            GtNet.Send("O|" + op + "|" + arg);
        }

        /// <summary>
        /// Host heartbeat that writes each entry as flag + text + "~". Example: [Buy milk (done),
        /// Mop] becomes "O|S|1Buy milk~0Mop~". If the payload would pass 170 chars, nothing is sent
        /// at all.
        /// </summary>
        private void Snapshot()
        {
            var sb = new StringBuilder();
            foreach (var it in _todo)
            {
                var e = (it.Done ? "1" : "0") + it.Text + "~";
                if (sb.Length + e.Length > 170) return;       // datagram limit; a partial list would replace the full one elsewhere
                sb.Append(e);
            }
            GtNet.Send("O|S|" + sb);
        }

        private void Print()
        {
            if (_todo.Count == 0) { Game.Say("To-do list is empty. /todo add <text>", 3.2f); return; }
            for (int i = 0; i < _todo.Count; i++)
                Game.Say((i + 1) + ". " + (_todo[i].Done ? "<color=#81c995><s>" + Plain(_todo[i].Text) + "</s></color>" : Plain(_todo[i].Text)), 3.2f);
        }

        // description of the lobby: the host's text, keep it short (it goes into chat and a datagram)
        // --------------------------------------------------------- lobby info

        private string _newTask = "";

        /// <summary>
        /// Saves the text to config on any client, but only the host broadcasts it as an "L"
        /// message. The broadcast is cleaned, while the stored value keeps the raw text.
        /// </summary>
        public void SetInfo(string text)
        {
            LobbyInfo.Value = text ?? "";
            if (GtNet.IsHost) GtNet.Send("L|" + Clean(LobbyInfo.Value));
        }

        /// <summary>
        /// Accepts "L" only from the host and never on the host itself, whose text lives in
        /// LobbyInfo. A message without a payload sets the info to empty.
        /// </summary>
        public void OnInfo(string sender, string[] p)
        {
            if (sender != GtNet.HostSteamId || GtNet.IsHost) return;
            _hostInfo = p.Length > 1 ? p[1] : "";
        }

        // host: when someone joins (seen in the player list), put the info into the global chat
        // so even players without the mod see it; everyone with the mod reads it locally too.
        private void InfoTick()
        {
            // Runs only on a host with info set. Every 2 s it compares the player list with
            // _greeted. The first non-empty scan and the following 8 s only record players, so
            // entering a full lobby stays silent. After that, any unseen player other than
            // ourselves triggers one chat post and one "L" resend, even if several arrived in the
            // same scan.
            if (!GtNet.IsHost || string.IsNullOrEmpty(LobbyInfo.Value)) return;
            if (Time.unscaledTime < _nextInfoScan) return;
            _nextInfoScan = Time.unscaledTime + 2f;
            var list = Game.Players();
            if (list.Count == 0) { _infoBaseline = -1f; _greeted.Clear(); return; }   // left the lobby / scene
            if (_infoBaseline < 0f) { _infoBaseline = Time.unscaledTime; foreach (var pl in list) _greeted.Add(pl.SteamId ?? pl.Name); return; }
            if (Time.unscaledTime - _infoBaseline < 8f) { foreach (var pl in list) _greeted.Add(pl.SteamId ?? pl.Name); return; }   // existing players join flood
            bool newOne = false;
            foreach (var pl in list)
            {
                if (pl.IsSelf) continue;
                // HashSet.Add returns true only for a key not seen before, which marks a newcomer.
                if (_greeted.Add(pl.SteamId ?? pl.Name)) newOne = true;
            }
            if (newOne && AnnounceInfo.Value)
            {
                GtNet.SendVisibleQueued("Lobby info: " + LobbyInfo.Value + "  (via TogetherPlus)");
                GtNet.Send("L|" + Clean(LobbyInfo.Value));    // catch up someone still loading
            }
        }

        /// <summary>
        /// The host reads its own config. Others read the last text received from the host, which
        /// is empty until one arrives.
        /// </summary>
        public string CurrentInfo { get { return GtNet.IsHost ? LobbyInfo.Value : _hostInfo; } }

        /// <summary>
        /// Per-frame driver. Each timed job compares its own next-run time with unscaled time, so
        /// time scaling does not slow them.
        /// </summary>
        public override void Tick()
        {
            // The hotkey only toggles the list in the world, and not while chat is being typed or
            // the menu is open.
            if (InWorld() && !Game.IsTyping() && !MenuUI.IsOpen && Input.GetKeyDown(TodoKey.Value))
                ShowTodo.Value = !ShowTodo.Value;

            // lobby list: rows that don't match the search text are hidden
            LobbyTick();

            InfoTick();

            if (GtNet.IsHost && Time.unscaledTime >= _nextSnap)
            {
                _nextSnap = Time.unscaledTime + 45f;      // late joiners get the list on the next heartbeat anyway
                // An empty list is never snapshotted, so a clear reaches other clients only
                // through the 'c' op.
                if (_todo.Count > 0) Snapshot();
            }

            if (FriendNotice.Value && Time.unscaledTime >= _nextFriends)
            {
                _nextFriends = Time.unscaledTime + 25f;
                // Any exception from the Steam calls is caught here, so the rest of Tick still
                // runs, and the check runs again 25 s later.
                try { CheckFriends(); } catch { }
            }
        }

        /// <summary>
        /// Walks the immediate friends list and keeps friends who play this same app inside a valid
        /// lobby they own. Each newly seen host gets one chat line. The final intersect forgets IDs
        /// no longer hosting, so a friend who closes and later reopens a lobby is announced again.
        /// </summary>
        private void CheckFriends()
        {
            if (!SteamManager.Initialized) return;
            var n = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
            var now = new HashSet<ulong>();
            for (int i = 0; i < n; i++)
            {
                var f = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
                if (!SteamFriends.GetFriendGamePlayed(f, out var info)) continue;
                if (info.m_gameID.AppID() != SteamUtils.GetAppID()) continue;
                if (!info.m_steamIDLobby.IsValid()) continue;
                SteamMatchmaking.RequestLobbyData(info.m_steamIDLobby);
                var owner = SteamMatchmaking.GetLobbyOwner(info.m_steamIDLobby);
                // If the owner isn't valid on this pass, the friend is simply checked again on the
                // next 25 s pass.
                if (!owner.IsValid() || owner != f) continue;     // not hosting their own lobby
                now.Add(f.m_SteamID);
                if (_announced.Add(f.m_SteamID))
                    Game.Say("<color=#81c995>" + SteamFriends.GetFriendPersonaName(f) + "</color> is hosting a lobby - join via the Steam friends list.", 10f);
            }
            _announced.IntersectWith(now);                        // forget closed lobbies / players leaving
        }

        // --------------------------------------------------------- lobby names (cosmetic)

        private static string Hex6(string h, string fb)
        {
            // Trims spaces and leading '#', then accepts exactly six hex digits, returned
            // upper-case; anything else yields fb. Example: " #ff8fb1" gives "FF8FB1", while "F8B"
            // gives the fallback.
            h = (h ?? "").Trim().TrimStart('#');
            return Regex.IsMatch(h, @"^[0-9A-Fa-f]{6}$") ? h.ToUpperInvariant() : fb;
        }
        /// <summary>
        /// The input has already passed Hex6. White is only the result if parsing still fails.
        /// </summary>
        private static Color HexCol(string h) { return ColorUtility.TryParseHtmlString("#" + h, out var c) ? c : Color.white; }

        /// <summary>Gradient / Rainbow / Colour for the local lobby name - letters only (spaces and
        /// existing tags are left alone), capped so a long name can't blow up the datagram.</summary>
        public string StyledLobbyName(string name)
        {
            // Names already containing '<' or '>' come back untouched, so existing tags aren't
            // wrapped. "Colour" wraps the whole name in one tag. "Rainbow" and the gradient give
            // each letter its own short <#RRGGBB> tag, with one closing </color> at the end.
            if (string.IsNullOrEmpty(name) || name.IndexOf('<') >= 0 || name.IndexOf('>') >= 0) return name;
            var style = LobbyNameStyle.Value ?? "Off";
            if (style == "Off") return name;
            var ca = Hex6(LobbyNameColorA.Value, "FF8FB1");
            var cb = Hex6(LobbyNameColorB.Value, "8FD3FF");
            if (style == "Colour") return "<color=#" + ca + ">" + name + "</color>";
            var sb = new StringBuilder();
            var a = HexCol(ca);
            var b = HexCol(cb);
            var len = name.Length;
            for (int i = 0; i < len; i++)
            {
                // t runs from 0 at the first letter to 1 at the last. Example: "Hi!" has len 3, so
                // t is 0, 0.5 and 1, and a gradient gives colour A, the midpoint, then colour B.
                var t = len <= 1 ? 0f : (float)i / (len - 1);
                // Rainbow maps t to hues 0 to 0.85 rather than a full circle, so the last letter
                // doesn't wrap back to the first letter's hue.
                var col = style == "Rainbow" ? Color.HSVToRGB(Mathf.Repeat(t * 0.85f, 1f), 0.55f, 1f) : Color.Lerp(a, b, t);
                if (name[i] == ' ') { sb.Append(' '); continue; }       // no underline-looking spaces
                sb.Append("<#").Append(ColorUtility.ToHtmlStringRGB(col)).Append('>').Append(name[i]);
            }
            sb.Append("</color>");
            // Each coloured letter costs 10 characters and the closing tag 8. A name of 40 letters
            // without spaces therefore reaches 408 and falls back to the single-colour form.
            return sb.Length > 400 ? "<color=#" + ca + ">" + name + "</color>" : sb.ToString();
        }

        /// <summary>Turns the short per-letter colour tags into full <c>color</c> tags so the
        /// name can be previewed with IMGUI rich text.</summary>
        public static string PreviewRich(string s)
        {
            // Example: "<#FF0000>H<#00FF00>i</color>" becomes
            // "<color=#FF0000>H</color><color=#00FF00>i</color></color>". The extra final
            // "</color>" (8 characters) is then cut off. Strings without "<#" are returned as they
            // are.
            if (string.IsNullOrEmpty(s) || s.IndexOf("<#", StringComparison.Ordinal) < 0) return s;
            s = Regex.Replace(s, @"<#([0-9A-Fa-f]{6})>(.)", "<color=#$1>$2</color>");
            return s.EndsWith("</color></color>") ? s.Substring(0, s.Length - 8) : s;
        }

        /// <summary>
        /// Looked up once by reflection. If the field isn't found, LobbyTick gets no text and hides
        /// every row while a search is active.
        /// </summary>
        private static readonly FieldInfo F_Name = AccessTools.Field(typeof(LobbyItemController), "_sessionNameText");
        /// <summary>
        /// Rows found by the scans. Destroyed rows compare equal to null through Unity's overloaded
        /// ==, and each scan prunes them.
        /// </summary>
        private readonly List<LobbyItemController> _lobbies = new List<LobbyItemController>();
        private float _nextLobbyScan;
        private float _nextApply;
        /// <summary>
        /// Set through Query. Empty shows every row.
        /// </summary>
        private string _query = "";

        /// <summary>One scene scan per second tracks the rows; every 0.4 s rows whose name doesn't
        /// contain the current search text are hidden. Row name = <c>_sessionNameText</c>.</summary>
        private void LobbyTick()
        {
            if (Time.unscaledTime >= _nextLobbyScan)
            {
                _nextLobbyScan = Time.unscaledTime + 1f;
                try
                {
                    // Drops destroyed rows before adding new ones. The Contains check keeps a row
                    // from being listed twice.
                    _lobbies.RemoveAll(l => l == null);
                    foreach (var l in UnityEngine.Object.FindObjectsOfType<LobbyItemController>())
                        if (!_lobbies.Contains(l)) _lobbies.Add(l);
                }
                catch { }
            }
            if (_lobbies.Count == 0 || Time.unscaledTime < _nextApply) return;
            _nextApply = Time.unscaledTime + 0.4f;

            var q = (_query ?? "").Trim();
            foreach (var l in _lobbies)
            {
                if (l == null) continue;
                var txt = F_Name != null ? F_Name.GetValue(l) as TMP_Text : null;
                // The match is case-insensitive and runs on Game.Strip of the row text rather than
                // the raw text. An empty query shows every row.
                var show = q.Length == 0 || (txt != null && Game.Strip(txt.text).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
                // SetActive is only called when visibility actually changes.
                if (l.gameObject.activeSelf != show) l.gameObject.SetActive(show);
            }
        }

        private static bool InWorld()
        {
            // Being in the world means the chat has a movement controller. Any exception while
            // reaching it counts as not in the world.
            try { return Game.Chat != null && Game.Chat.MainMovementController != null; } catch { return false; }
        }

        /// <summary>
        /// Assigning null stores "", so LobbyTick never sees null.
        /// </summary>
        public string Query { get { return _query; } set { _query = value ?? ""; } }

        /// <summary>
        /// (-1,-1) means not placed yet. The window then opens 24 px from the right edge and 90 px
        /// down.
        /// </summary>
        private Vector2 _todoPos = new Vector2(-1f, -1f);
        private Vector2 _todoScroll;
        private Vector2 _dragOff;
        private bool _dragging;
        /// <summary>
        /// Whether the add row shows the text field instead of the "+ Add New Task" prompt.
        /// </summary>
        private bool _adding;

        /// <summary>
        /// Up to 8 rows of 44 px are shown before scrolling. The height is 102 for the header, plus
        /// the list, plus 36 for the empty message or 8 of spacing, plus 70 for the add row.
        /// Example: 3 items give 102+132+8+70 = 312. The position is clamped every frame, so a
        /// resized screen or a drag can't push the 380-wide window off-screen.
        /// </summary>
        private void DrawTodoWindow()
        {
            float listH = Mathf.Min(_todo.Count, 8) * 44f;
            float h = 102f + listH + (_todo.Count == 0 ? 36f : 8f) + 70f;
            if (_todoPos.x < 0f) _todoPos = new Vector2(Screen.width - 380f - 24f, 90f);
            _todoPos.x = Mathf.Clamp(_todoPos.x, 0f, Mathf.Max(0f, Screen.width - 380f));
            _todoPos.y = Mathf.Clamp(_todoPos.y, 0f, Mathf.Max(0f, Screen.height - h));
            var rect = new Rect(_todoPos.x, _todoPos.y, 380f, h);
            // When GameSkin.Window returns true, ShowTodo is switched off and nothing more is
            // drawn this frame.
            if (GameSkin.Window(rect, "Lobby To-Do List", GameSkin.Green, 46f))
            { ShowTodo.Value = false; return; }

            // drag the window by its top bar
            var e = Event.current;
            // The right 50 px of the top bar are left out, so presses there don't start a drag.
            var bar = new Rect(rect.x, rect.y, rect.width - 50f, 46f);
            if (e.type == EventType.MouseDown && e.button == 0 && bar.Contains(e.mousePosition))
            { _dragging = true; _dragOff = e.mousePosition - _todoPos; e.Use(); }
            if (_dragging && e.type == EventType.MouseDrag) { _todoPos = e.mousePosition - _dragOff; e.Use(); }
            // Any mouse-up ends a drag, even one released away from the bar.
            if (e.type == EventType.MouseUp) _dragging = false;

            float x = rect.x + 18f, w = 344f;
            float y = rect.y + 46f + 12f;
            GUI.Label(new Rect(x, y, w, 24f), "Shared with everyone in this lobby", GameSkin.Text(16, GameSkin.Line, bold: true));
            y += 32f;
            if (_todo.Count == 0)
            {
                GUI.Label(new Rect(x, y, w, 26f), "Nothing to do yet.", GameSkin.Text(14, GameSkin.Dim, italic: true));
                y += 36f;
            }

            var listRect = new Rect(x, y, w, listH);
            // The view spans every row, while listRect shows at most 8, so further rows are
            // reached by scrolling. The view is 14 px narrower once there are more than 8 rows.
            var viewRect = new Rect(0f, 0f, w - (_todo.Count > 8 ? 14f : 0f), _todo.Count * 44f);
            _todoScroll = GUI.BeginScrollView(listRect, _todoScroll, viewRect, false, false, GUIStyle.none, GUIStyle.none);
            for (int i = 0; i < _todo.Count; i++)
            {
                float ry = i * 44f;
                var row = new Rect(0f, ry, viewRect.width, 38f);
                GameSkin.Box(row, GameSkin.Card, 9);

                // checkbox
                var box = new Rect(row.x + 10f, row.y + 8f, 22f, 22f);
                GameSkin.Box(box, _todo[i].Done ? GameSkin.Green : GameSkin.Cream, 11);
                if (_todo[i].Done) GUI.Label(box, "✓", GameSkin.Text(15, Color.white, bold: true, anchor: TextAnchor.MiddleCenter));

                var label = _todo[i].Text;
                var textRect = new Rect(row.x + 42f, row.y, row.width - 80f, row.height);
                GUI.Label(textRect, label, GameSkin.Text(15, _todo[i].Done ? GameSkin.Dim : GameSkin.Line, wrap: false));
                if (_todo[i].Done)
                {   // struck-through
                    // The strike line is as wide as the measured text, capped at the label width,
                    // and drawn at mid-height in the dim colour.
                    GUI.DrawTexture(new Rect(textRect.x, textRect.y + textRect.height / 2f,
                        Mathf.Min(textRect.width, GameSkin.Text(15, Color.black).CalcSize(new GUIContent(label)).x), 2f),
                        Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, GameSkin.Dim, 0f, 0f);
                }

                // x remove
                var del = new Rect(row.xMax - 32f, row.y + 6f, 26f, 26f);
                var delHover = del.Contains(e.mousePosition);
                GUI.Label(del, "x", GameSkin.Text(18, delHover ? GameSkin.Salmon : GameSkin.Dim, bold: true, anchor: TextAnchor.MiddleCenter));

                if (e.type == EventType.MouseDown && e.button == 0)
                {
                    // Only one change is made per click, then the loop stops, since a removal
                    // shifts the indexes of the later rows.
                    if (delHover) { TodoRemove(i); e.Use(); break; }
                    if (box.Contains(e.mousePosition) || textRect.Contains(e.mousePosition))
                    { TodoToggle(i); e.Use(); break; }
                }
            }
            GUI.EndScrollView();
            y += listH + 12f;

            // add new task
            var addRow = new Rect(x, y, w, 42f);
            if (_adding)
            {
                bool enter = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
                var inputRect = new Rect(addRow.x, addRow.y, addRow.width - 78f, addRow.height);
                _newTask = GameSkin.Input(inputRect, _newTask, 60, "New task", "tp_todo_new");
                var addRect = new Rect(addRow.xMax - 72f, addRow.y, 72f, addRow.height);
                if (GameSkin.Button(addRect, "Add", GameSkin.Green, GameSkin.GreenHi, GameSkin.Line, 15) || enter)
                {
                    if (_newTask.Trim().Length > 0) TodoAdd(_newTask);
                    _newTask = ""; _adding = enter;     // Enter keeps the box open for the next task
                    if (enter) { GUI.FocusControl("tp_todo_new"); e.Use(); }
                }
            }
            else
            {
                bool hover = addRow.Contains(e.mousePosition);
                // While the pointer is over the add row, UiBlock.Hover is raised.
                if (hover) UiBlock.Hover = true;
                GameSkin.Box(addRow, hover ? GameSkin.Card : GameSkin.Cream, 9);
                GUI.Label(addRow, "+ Add New Task", GameSkin.Text(15, GameSkin.Dim, anchor: TextAnchor.MiddleCenter));
                if (hover && e.type == EventType.MouseDown && e.button == 0)
                { _adding = true; e.Use(); GUI.FocusControl("tp_todo_new"); }
            }
        }

        private bool _btnDown;
        private bool _btnMoved;
        private Vector2 _btnGrab;
        private Vector2 _btnStart;

        // the button itself: corner position (dragged) or default; right-click = back to default
        private Vector2 ButtonPos(float w, float h)
        {
            // Reads the saved "x,y" screen fractions, scales them to the current screen and clamps
            // them so the w by h button stays fully visible. Example: "0.5,0.25" on 1920x1080
            // gives (960, 270). An empty value, or anything that isn't two invariant numbers, uses
            // the default spot.
            var parts = (TodoButtonPos.Value ?? "").Split(',');
            if (parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var px)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var py))
                return new Vector2(Mathf.Clamp(px * Screen.width, 0f, Screen.width - w), Mathf.Clamp(py * Screen.height, 0f, Screen.height - h));
            return new Vector2(16f, 148f);      // below the screenshot menu button
        }

        private void DrawTodoButton()
        {
            if (!TodoButton.Value) return;
            float w = ShowTodo.Value ? 140f : 132f, h = 32f;
            var e = Event.current;
            // GUI space here is already +y-down (screen space); only the raw mouse / Screen.height need flipping
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            var pos = ButtonPos(w, h);
            // While dragging, the button follows the mouse minus the grab offset and stays clamped
            // to the screen.
            if (_btnDown && _btnMoved)
                pos = new Vector2(Mathf.Clamp(mouse.x - _btnGrab.x, 0f, Screen.width - w), Mathf.Clamp(mouse.y - _btnGrab.y, 0f, Screen.height - h));
            var rect = new Rect(pos.x, pos.y, w, h);

            // click toggles, drag moves, right-click resets the place; swallowed on the press itself
            // so a press while the window is open doesn't also close it underneath
            if (e.type == EventType.MouseDown && rect.Contains(e.mousePosition))
            {
                // Right-click clears the saved place, so ButtonPos returns the default from the
                // next frame on.
                if (e.button == 1) { TodoButtonPos.Value = ""; e.Use(); return; }
                // A left press starts either a click or a drag, so it stores the grab offset and
                // the press point.
                if (e.button == 0)
                { _btnDown = true; _btnMoved = false; _btnGrab = e.mousePosition - pos; _btnStart = e.mousePosition; e.Use(); }
            }
            if (_btnDown)
            {
                UiBlock.Hover = true;
                // Moving more than 6 px (36 is 6 squared) turns the press into a drag; smaller
                // wobbles still count as a click.
                if (!_btnMoved && (mouse - _btnStart).sqrMagnitude > 36f) _btnMoved = true;
                // the press / its release can land off the window or outside a dropdown - never stick
                if (!Input.GetMouseButton(0) || e.rawType == EventType.MouseUp)
                {
                    _btnDown = false;
                    // A drag saves the position as screen fractions with up to 4 decimals, so it
                    // follows resolution changes. A press without movement toggles the window
                    // instead.
                    if (_btnMoved)
                        TodoButtonPos.Value = (rect.x / Mathf.Max(1, Screen.width)).ToString("0.####", CultureInfo.InvariantCulture) + ","
                                            + (rect.y / Mathf.Max(1, Screen.height)).ToString("0.####", CultureInfo.InvariantCulture);
                    else ShowTodo.Value = !ShowTodo.Value;
                    _btnMoved = false;
                }
            }

            var std = ShowTodo.Value ? "Lobby To-Do  ▾" : "Lobby To-Do";
            // While the window is closed, the entry count is appended, giving for example "Lobby
            // To-Do  3".
            if (_todo.Count > 0 && !ShowTodo.Value) std += "  " + _todo.Count;
            GameSkin.Button(rect, std, ShowTodo.Value ? GameSkin.Green : GameSkin.Cream,
                ShowTodo.Value ? GameSkin.GreenHi : GameSkin.Card, ShowTodo.Value ? Color.white : GameSkin.Line, 14);
        }

        /// <summary>
        /// LobbyUi is drawn in every scene, and the to-do parts only in the world. The button hides
        /// while the menu, outfit card, drawing board or screenshot mode is active, but the window
        /// only yields to the outfit card.
        /// </summary>
        public override void DrawHUD()
        {
            LobbyUi.Draw(this);

            if (!InWorld()) return;
            // hidden while something bigger is open / active - those need the whole screen
            bool drawingActive = false;
            // An exception while reading the board state counts as not active.
            try { var b = BoardFeature.Mgr; drawingActive = b != null && b.IsActive; } catch { }
            if (!MenuUI.IsOpen && !OutfitSlots.CardOpen && !drawingActive && !ScreenshotFeature.Active)
                DrawTodoButton();
            if (ShowTodo.Value && !OutfitSlots.CardOpen)
                DrawTodoWindow();
        }

        // ----------------------------------------------------------------- commands

        public static void RegisterCommands()
        {
            // "set" and "clear" are host-only. Any other or missing subcommand prints the current
            // info, which is the host's own or the last text received.
            Commands.Add(new Command
            {
                Name = "lobbyinfo", Aliases = new[] { "rules" },
                Usage = "/lobbyinfo [set <text> | clear]",
                Description = "Lobby description: rules, how long it stays open ... Host sets it; new players see it in the chat.",
                Complete = a => a.Length <= 1 ? new[] { "set", "clear" } : new string[0],
                Run = a =>
                {
                    var feat = Plugin.Get<SocialFeature>(); if (feat == null) return;
                    var sub = a.Length > 0 ? a[0].ToLowerInvariant() : "";
                    if (sub == "set" || sub == "clear")
                    {
                        if (!GtNet.IsHost) { Game.Say("Only the host can set the lobby info.", 3.2f); return; }
                        // Everything after "set" is joined with spaces, so "/lobbyinfo set open
                        // till ten" stores "open till ten".
                        feat.SetInfo(sub == "clear" ? "" : string.Join(" ", a.Skip(1).ToArray()));
                        Game.Say(sub == "clear" ? "Lobby info cleared." : "Lobby info saved. New players will see it.", 3.2f);
                    }
                    else Game.Say(string.IsNullOrEmpty(feat.CurrentInfo) ? "No lobby info set." : "Lobby info: " + feat.CurrentInfo, 3.2f);
                }
            });

            Commands.Add(new Command
            {
                Name = "todo", Usage = "/todo [add <text> | done <n> | del <n> | clear | show]",
                Description = "Shared to-do list for everyone with the mod.",
                Complete = a => a.Length <= 1 ? new[] { "add", "done", "del", "clear", "show" } : new string[0],
                Run = a =>
                {
                    var feat = Plugin.Get<SocialFeature>(); if (feat == null) return;
                    var sub = a.Length > 0 ? a[0].ToLowerInvariant() : "";
                    // The rest of the line, cleaned. For done and del it must parse as an integer,
                    // or the command just prints the list.
                    var arg = Clean(string.Join(" ", a.Skip(1).ToArray()));
                    if (sub == "add" && arg.Length > 0) feat.Do("a", arg);
                    else if (sub == "done" && int.TryParse(arg, out var d)) feat.Do("d", (d - 1).ToString());
                    else if (sub == "del" && int.TryParse(arg, out var r)) feat.Do("r", (r - 1).ToString());
                    else if (sub == "clear") feat.Do("c", "");
                    else if (sub == "show") { feat.ShowTodo.Value = !feat.ShowTodo.Value; return; }
                    feat.Print();
                }
            });
        }
    }
}
