/*
 * Lets players see a lobby's notes and known occupants before a join or a join request goes
 * through, and lets hosts attach notes and a name colour when creating one. Prefixes on the game's
 * join and request methods look up the matching lobby card. If its properties carry decodable
 * "tpinfo" notes or a useful "tpwho" entry, the original call is cancelled and an overview opens,
 * whose button reissues the call with a bypass flag set. A creation prefix packs the host's saved
 * notes into the room properties. Draw runs once per GUI pass, finds the menu through cached
 * reflection and dispatches on one static mode, and every panel shares the same static text
 * buffers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PurrNet;
using PurrLobby;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TogetherPlus
{
    // A few small things on Steam's lobby screen.
    //
    // A badge on each card shows who TogetherPlus spotted inside the lobby, and next to the
    // create-session name a "Lobby info" button opens an editor for the owner, letting them write
    // opening hours, rules and any free text. A "Name colour" button styles the session name.
    // Players joining a lobby that carries any of this see it first and then join from there.
    //
    // The notes travel in the lobby property "tpinfo", written when the lobby is created.

    // ---- overview before joining -----------------------------------------------------------------
    [HarmonyPatch(typeof(SteamLobbyManager), "CheckLobby")]
    internal static class JoinOverviewPatch
    {
        /// <summary>
        /// Returning false skips the game's CheckLobby; Intercept returns false only after it has
        /// opened the overview for this lobby.
        /// </summary>
        private static bool Prefix(string lobbyId)
        {
            return LobbyUi.Intercept(lobbyId, false);
        }
    }

    /// <summary>
    /// Same interception for a join request; passing true makes the overview's button read "Ask to
    /// join" and reissue RequestToJoin instead of CheckLobby.
    /// </summary>
    [HarmonyPatch(typeof(LobbyRequestManager), "RequestToJoin")]
    internal static class AskOverviewPatch
    {
        private static bool Prefix(string lobbyID)
        {
            return LobbyUi.Intercept(lobbyID, true);
        }
    }

    // ---- lobby information -----------------------------------------------------------------------
    /// <summary>Attaches the owner's notes to the session at creation; it rides along as a lobby property for free.</summary>
    [HarmonyPatch(typeof(LobbyManager), "CreateRoom", new Type[] { typeof(string) })]
    internal static class CreateInfoPatch
    {
        // As a prefix this runs before the original CreateRoom body, so the properties edited here
        // are already in createRoomArgs when that body runs.
        private static void Prefix(LobbyManager __instance)
        {
            try
            {
                SocialFeature so = Plugin.Get<SocialFeature>();
                // With the feature absent or switched off, the room properties are left untouched.
                if (so == null || !so.Enabled.Value) return;

                // Pack yields an empty string when hours, rules and info are all blank after
                // trimming.
                string packed = LobbyUi.Pack(so.LobbyHours.Value, so.LobbyRules.Value, so.LobbyInfo.Value);
                // notes handed over from elsewhere take the place of the saved ones, once
                if (Handover.PendingInfo != null) { packed = Handover.PendingInfo; Handover.PendingInfo = null; }

                // If the args carry no property dictionary, the notes are dropped rather than a
                // dictionary being created.
                SerializableDictionary<string, string> roomProperties = __instance.createRoomArgs.roomProperties;
                if (roomProperties == null) return;

                // Round-tripping through a plain dictionary keeps every other property; only the
                // tpinfo key changes.
                Dictionary<string, string> merged = roomProperties.ToDictionary() ??
                    new Dictionary<string, string>();

                // Removing the key when there is nothing to send stops a tpinfo value already in
                // these reused args from going out with the new lobby.
                if (packed.Length > 0) merged["tpinfo"] = packed; else merged.Remove("tpinfo");

                roomProperties.FromDictionary(merged);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Lobby info attach: " + e.Message); }
        }
    }

    /// <summary>Everything TogetherPlus draws on and around Steam's lobby screen: who a lobby has in it, the
    /// owner's notes editor, the name colour editor and the overview shown before joining.</summary>
    internal static class LobbyUi
    {
        /// <summary>
        /// AccessTools.Field gives null for a missing field name, and Get then returns null through
        /// its catch, so a renamed field only hides the matching control.
        /// </summary>
        private static readonly FieldInfo F_Panel = AccessTools.Field(typeof(MainMenuUIController), "_lobbyPanel");
        private static readonly FieldInfo F_All = AccessTools.Field(typeof(MainMenuUIController), "_panelJoinAll");
        private static readonly FieldInfo F_Filter = AccessTools.Field(typeof(MainMenuUIController), "_filtersButton");
        private static readonly FieldInfo F_JoinBtn = AccessTools.Field(typeof(MainMenuUIController), "_joinSessionButton");
        private static readonly FieldInfo F_CreateBtn = AccessTools.Field(typeof(MainMenuUIController), "_createSessionButton");
        private static readonly FieldInfo F_CreateName = AccessTools.Field(typeof(MainMenuUIController), "_createSessionNameInputField");
        /// <summary>
        /// Holds the card's lobby record; ItemData and Intercept read its lobbyId, Properties and
        /// Name fields by name.
        /// </summary>
        private static readonly FieldInfo F_Info = AccessTools.Field(typeof(LobbyItemController), "_lobbyInfo");

        /// <summary>
        /// Property name of the packed notes; CreateInfoPatch writes the same literal.
        /// </summary>
        private const string Key = "tpinfo";

        private static MainMenuUIController _menu;
        /// <summary>
        /// Earliest time for the next search while the controller has not been found.
        /// </summary>
        private static float _nextFind;

        /// <summary>
        /// Shared buffers: the editor edits hours, rules and info, and the overview shows them
        /// together with _who. Opening either panel refills them, so neither panel ever sees the
        /// other's text.
        /// </summary>
        private static string _hours = string.Empty, _rules = string.Empty, _info = string.Empty, _who = string.Empty;
        private static LobbyItemController[] _items = new LobbyItemController[0];
        /// <summary>
        /// Time of the next card rescan, half a second after the last one.
        /// </summary>
        private static float _nextItems;
        /// <summary>
        /// Keeps one rich-text style per font size so the draw calls made every frame do not
        /// allocate new styles.
        /// </summary>
        private static readonly Dictionary<int, GUIStyle> _rich = new Dictionary<int, GUIStyle>();

        /// <summary>
        /// Sixteen six-digit hex codes without '#', stored as they are into the colour settings and
        /// laid out by SwatchRow in two rows of eight.
        /// </summary>
        private static readonly string[] Swatches =
        {
            "FF5E5E","FF8FB1","FF9F43","FFD166","F6E58D","A3E048","4CD07D","2ED4C6",
            "5EC8FF","4D8DFF","8C7BFF","C77DFF","FF6FD8","FFFFFF","C8B6A6","6B4F57"
        };

        // Which panel is on screen.
        private enum Mode { None, Editor, Overview, NameColour }
        /// <summary>
        /// A single mode means at most one panel is open; only in None are the search box, host
        /// buttons and badges active.
        /// </summary>
        private static Mode _mode = Mode.None;

        /// <summary>
        /// _name and _id identify the lobby picked in Intercept. _ask chooses which call Join
        /// reissues. _bypass is true only during that reissue or a handover follower's join
        /// (Handover.OnNewLobby), so the prefixes let it through.
        /// </summary>
        private static string _name, _id;
        private static bool _ask;
        internal static bool _bypass;
        private static Vector2 _scroll;

        /// <summary>
        /// The create-session name field, captured when the colour panel opens and used for its
        /// live preview.
        /// </summary>
        private static TMP_InputField _nameField;
        /// <summary>
        /// Text of the two hex boxes; null means reload from the saved setting on the next draw.
        /// </summary>
        private static string _hexA, _hexB;

        // Pack is escaped rather than delimited, so anything a host types still arrives intact
        public static string Pack(string hours, string rules, string info)
        {
            // EscapeDataString turns '&' into %26, so the separator never occurs inside a field;
            // for example, "7 & 9" becomes "7%20%26%209".
            Func<string, string> E = s => Uri.EscapeDataString((s ?? string.Empty).Trim());
            // Empty when all three are blank; CreateInfoPatch then removes the key, and Draw shows
            // no tick.
            if (string.IsNullOrEmpty((hours ?? string.Empty).Trim()) && string.IsNullOrEmpty((rules ?? string.Empty).Trim()) &&
                string.IsNullOrEmpty((info ?? string.Empty).Trim())) return string.Empty;
            // Always three fields, including empty ones: blank hours, rules "no spam" and blank
            // info pack to "&no%20spam&".
            return E(hours) + "&" + E(rules) + "&" + E(info);
        }

        public static bool Unpack(string v, out string hours, out string rules, out string info)
        {
            hours = rules = info = string.Empty;
            // Null or empty input gives three empty outputs and false.
            if (string.IsNullOrEmpty(v)) return false;
            try
            {
                // Parts beyond the third are ignored, and missing parts stay empty.
                string[] parts = v.Split('&');
                if (parts.Length > 0) hours = Uri.UnescapeDataString(parts[0]);
                if (parts.Length > 1) rules = Uri.UnescapeDataString(parts[1]);
                if (parts.Length > 2) info = Uri.UnescapeDataString(parts[2]);
            }
            catch { return false; }
            // True only when something decodes to a non-empty string, so "&&" counts as no notes.
            return hours.Length + rules.Length + info.Length > 0;
        }

        // ---- finding Steam's screen ------------------------------------------------------------

        private static MainMenuUIController Menu()
        {
            // Searches at most once a second while nothing is found. Unity's == treats a destroyed
            // controller as null, so a new search starts after the menu is destroyed.
            if (_menu == null && Time.unscaledTime >= _nextFind)
            {
                _nextFind = Time.unscaledTime + 1f;
                _menu = UnityEngine.Object.FindObjectOfType<MainMenuUIController>();
            }
            return _menu;
        }

        private static T Get<T>(FieldInfo f, object o) where T : class
        {
            // Any failure, such as a null FieldInfo or a field of another type, gives null.
            try { return f.GetValue(o) as T; } catch { return null; }
        }

        private static bool Rect_(Component c, out Rect r)
        {
            r = default(Rect);
            // False when the component is null or ScreenRect cannot place it.
            return c != null && GameSkin.ScreenRect(c.GetComponent<RectTransform>(), out r);
        }

        // ---- the lobby list ---------------------------------------------------------------------

        private static bool ItemData(LobbyItemController it, out string id, out Dictionary<string, string> props, out string name)
        {
            // All outputs start null, so a false return leaves them that way.
            id = name = null; props = null;
            if (it == null || F_Info == null) return false;
            object info = F_Info.GetValue(it); if (info == null) return false;
            Type t = info.GetType();
            // GetField without flags finds only public instance fields; a record without a public
            // lobbyId is rejected.
            FieldInfo fid = t.GetField("lobbyId"); if (fid == null) return false;
            id = fid.GetValue(info) as string;
            FieldInfo fp = t.GetField("Properties");
            props = fp != null ? fp.GetValue(info) as Dictionary<string, string> : null;
            FieldInfo fn = t.GetField("Name");
            name = fn != null ? fn.GetValue(info) as string : null;
            // Only the id is required; props and name may still be null on a true return.
            return !string.IsNullOrEmpty(id);
        }

        /// <summary>
        /// A badge on each lobby card naming who TogetherPlus spotted inside. Recounted twice a second
        /// because LobbyItemController cards are rebuilt wholesale by the game.
        /// </summary>
        private static void DrawBadges()
        {
            // Rescanning is throttled, and between rescans the cached array can hold destroyed
            // cards; the null check below skips them through Unity's ==.
            if (Time.unscaledTime >= _nextItems)
            {
                _nextItems = Time.unscaledTime + 0.5f;
                try { _items = UnityEngine.Object.FindObjectsOfType<LobbyItemController>(); }
                catch { _items = new LobbyItemController[0]; }
            }

            foreach (LobbyItemController it in _items)
            {
                try
                {
                    if (it == null || !it.gameObject.activeInHierarchy) continue;
                    string id; Dictionary<string, string> props; string name; string who;
                    // Only cards whose properties carry a "tpwho" entry get a badge.
                    if (!ItemData(it, out id, out props, out name) || props == null || !props.TryGetValue("tpwho", out who)) continue;

                    string txt = LobbyWho.Badge(LobbyWho.Read(id, who));
                    // An empty badge text means there is nothing to show for this lobby.
                    if (txt.Length == 0) continue;

                    Rect r;
                    if (!GameSkin.ScreenRect(it.GetComponent<RectTransform>(), out r)) continue;

                    // Scales to a 70px card and is clamped to 0.7–1.6; for example, a 91px card
                    // gives s = 1.3 and a font of RoundToInt(16.9) = 17.
                    float s = Mathf.Clamp(r.height / 70f, 0.7f, 1.6f);
                    GUIStyle item = Rich(Mathf.RoundToInt(13 * s));

                    float badgeW = item.CalcSize(new GUIContent(txt)).x + 18f * s;
                    float badgeH = 22f * s;
                    // Right-aligned 10*s in from the card's right edge and raised so 45% of the
                    // badge sits above the card's top edge.
                    Rect badge = new Rect(r.xMax - badgeW - 10f * s, r.y - badgeH * 0.45f, badgeW, badgeH);
                    GameSkin.Box(badge, GameSkin.Cream, Mathf.RoundToInt(8 * s), 2, 0);
                    GUI.Label(new Rect(badge.x + 9f * s, badge.y, badge.width - 12f * s, badge.height), txt, item);
                }
                catch { /* item being torn down - the game does this constantly */ }
            }
        }

        private static GUIStyle Rich(int size)
        {
            // Styles are created once per size and then reused.
            if (_rich.TryGetValue(size, out GUIStyle s)) return s;
            s = new GUIStyle(GameSkin.Text(size, GameSkin.Line, bold: true)) { richText = true };
            _rich[size] = s;
            return s;
        }

        /// <summary>The 16 swatches, eight to a row; returns the hex when one is clicked.</summary>
        private static string SwatchRow(Rect area, string current)
        {
            // Eight swatches and seven 6px gaps must fit, so the size is (width - 42) / 8, capped
            // at 34; for example, a width of 300 gives 32.25.
            float sw = Mathf.Min(34f, (area.width - 42) / 8f);
            for (int i = 0; i < Swatches.Length; i++)
            {
                // i % 8 is the column and i / 8 the row, so index 9 is column 1 of row 1.
                Rect r = new Rect(area.x + (i % 8) * (sw + 6), area.y + (i / 8) * (sw + 6), sw, sw);
                // TryParseHtmlString needs the leading '#', which the table leaves out.
                Color c; ColorUtility.TryParseHtmlString("#" + Swatches[i], out c);
                // The current swatch is framed in the line colour; the match ignores case.
                bool on = string.Equals(current, Swatches[i], StringComparison.OrdinalIgnoreCase);
                GameSkin.Box(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), on ? GameSkin.Line : GameSkin.Card, 8);
                GameSkin.Box(r, c, 7);
                // An invisible button covers each swatch. The first click returns at once, so the
                // later swatches are not drawn in that pass.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) return Swatches[i];
            }
            return null;
        }

        // ---- name colour editor -----------------------------------------------------------------
        private static void DrawNameColour(SocialFeature so)
        {
            // A null style counts as Off.
            string style = so.LobbyNameStyle.Value ?? "Off";
            bool gradient = style == "Gradient";
            // Gradient also sets single, because a gradient needs a start colour as well.
            bool single = style == "Colour" || gradient;

            // 300 plus 150 for each colour section: Off is 300, Colour 450, Gradient 600, each
            // capped at screen height minus 40.
            float h = 300 + (single ? 150 : 0) + (gradient ? 150 : 0);
            Rect r = Centered(Mathf.Min(560, Screen.width - 40), Mathf.Min(h, Screen.height - 40));

            GameSkin.Box(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, 0.35f));
            UiBlock.Hover = true;
            // Closing with the window's control only changes the mode; settings chosen so far are
            // already saved.
            if (GameSkin.Window(r, "Name colour", GameSkin.Green))
            {
                _mode = Mode.None; return;
            }

            float x = r.x + 24, w = r.width - 48, y = r.y + 62;
            GUI.Label(new Rect(x, y, w, 40),
                "Colours the session name. Everybody sees it in the lobby list, also players without the mod.",
                GameSkin.Text(13, GameSkin.Dim, false, TextAnchor.UpperLeft, true));
            y += 44;

            // the styles side by side in one row, a quarter of the width each
            const float G = 8f;
            // Room for four buttons and three 8px gaps; for example, w = 512 gives bw = 122.
            float bw = (w - 24) / 4f;
            for (int i = 0; i < SocialFeature.NameStyles.Length; i++)
            {
                string s = SocialFeature.NameStyles[i];
                bool on = s == style;
                // A click saves the style at once, and the colour sections appear or disappear on
                // the next draw.
                if (GameSkin.Button(new Rect(x + i * (bw + G), y, bw, 40), s,
                    on ? GameSkin.Green : GameSkin.Card, on ? GameSkin.GreenHi : GameSkin.Field, GameSkin.Line, size: 15))
                    so.LobbyNameStyle.Value = s;
            }
            y += 54;

            if (single)
            {
                GUI.Label(new Rect(x, y, w, 22), gradient ? "Start colour" : "Colour", GameSkin.Text(15, GameSkin.Line, bold: true));
                y += 26;
                string a = SwatchRow(new Rect(x, y, w, 80), so.LobbyNameColorA.Value);
                // A picked swatch clears the hex buffer so the box below reloads the new value.
                if (a != null) { so.LobbyNameColorA.Value = a; _hexA = null; }
                y += 82;
                if (_hexA == null) _hexA = so.LobbyNameColorA.Value;
                // Seven characters allow an optional leading '#'.
                _hexA = GameSkin.Input(new Rect(x, y, 160, 34), _hexA, 7, "Hex, e.g. FF8FB1", control: "tp_hexA");
                string ha = (_hexA ?? string.Empty).Trim().TrimStart('#');
                // Only a complete six-digit hex is saved, uppercased. Partial typing leaves the
                // setting alone, and comparing first avoids rewriting an equal value every frame.
                if (System.Text.RegularExpressions.Regex.IsMatch(ha, "^[0-9A-Fa-f]{6}$") &&
                    !string.Equals(ha, so.LobbyNameColorA.Value, StringComparison.OrdinalIgnoreCase))
                    so.LobbyNameColorA.Value = ha.ToUpperInvariant();
                y += 44;
            }
            if (gradient)
            {
                GUI.Label(new Rect(x, y, w, 22), "End colour", GameSkin.Text(15, GameSkin.Line, bold: true));
                y += 26;
                string b = SwatchRow(new Rect(x, y, w, 80), so.LobbyNameColorB.Value);
                // Same handling for the end colour: a swatch click saves it and forces the hex box
                // to reload.
                if (b != null) { so.LobbyNameColorB.Value = b; _hexB = null; }
                y += 82;
                if (_hexB == null) _hexB = so.LobbyNameColorB.Value;
                _hexB = GameSkin.Input(new Rect(x, y, 160, 34), _hexB, 7, "Hex, e.g. 8FD3FF", control: "tp_hexB");
                string hb = (_hexB ?? string.Empty).Trim().TrimStart('#');
                // Same rule as the start colour: only a full six-digit hex that differs is saved.
                if (System.Text.RegularExpressions.Regex.IsMatch(hb, "^[0-9A-Fa-f]{6}$") &&
                    !string.Equals(hb, so.LobbyNameColorB.Value, StringComparison.OrdinalIgnoreCase))
                    so.LobbyNameColorB.Value = hb.ToUpperInvariant();
                y += 44;
            }

            // preview of the live name field, so the effect is visible before Done
            string preview = _nameField != null && !string.IsNullOrEmpty(_nameField.text) ? _nameField.text : "My cozy lobby";
            GameSkin.Box(new Rect(x, y, w, 46), GameSkin.Card, 9, 2, 0);
            // Falls back to "My cozy lobby" when no name field was captured or it is empty.
            GUI.Label(new Rect(x + 14, y, w - 28, 46), SocialFeature.PreviewRich(so.StyledLobbyName(preview)), Rich(19));

            // Buttons sit 62px above the window's bottom edge; the editor and overview use the
            // same spot.
            float py = r.yMax - 62;
            // Done clears both hex buffers so the next opening reloads them from the settings.
            if (GameSkin.Button(new Rect(r.xMax - 24 - 150, py, 150, 44), "Done", GameSkin.Green, GameSkin.GreenHi, GameSkin.Line, size: 15))
            { _mode = Mode.None; _hexB = null; _hexA = null; }
        }

        private static Rect Centered(float w, float h)
        {
            // Centres a w × h rectangle on the screen.
            return new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
        }

        // ---- the editor and the notes panel -----------------------------------------------------

        private static void DrawEditor(SocialFeature so)
        {
            Rect r = Centered(Mathf.Min(560, Screen.width - 40), Mathf.Min(560, Screen.height - 40)); // inside the viewport on every device

            GameSkin.Box(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, 0.35f));
            UiBlock.Hover = true;

            // Closing here discards edits, because the buffers reach the settings only on Save.
            if (GameSkin.Window(r, "Lobby info", GameSkin.Green)) { _mode = Mode.None; return; }

            float x = r.x + 24, w = r.width - 48, y = r.y + 62;

            GUI.Label(new Rect(x, y, w, 40), "Players with TogetherPlus see this before they join your lobby. It is set when the lobby is created.",
                GameSkin.Text(13, GameSkin.Dim, false, TextAnchor.UpperLeft, true));
            y += 44;

            GUI.Label(new Rect(x, y, w, 22), "Opening hours", GameSkin.Text(15, GameSkin.Line, bold: true));
            y += 24;
            _hours = GameSkin.Input(new Rect(x, y, w, 38), _hours, 80, "e.g. every evening 19:00 - 23:00");
            y += 48;

            GUI.Label(new Rect(x, y, w, 22), "Rules", GameSkin.Text(15, GameSkin.Line, bold: true));
            y += 24;
            _rules = GameSkin.Input(new Rect(x, y, w, 96), _rules, 300, "e.g. be kind, no spam, English or German", area: true);
            y += 106;

            GUI.Label(new Rect(x, y, w, 22), "Info", GameSkin.Text(15, GameSkin.Line, bold: true));
            y += 24;
            _info = GameSkin.Input(new Rect(x, y, w, 96), _info, 300, "e.g. cozy study lobby, voice chat optional", area: true);

            float py = r.yMax - 62;
            // Cancel discards edits; the buffers are refilled from the settings whenever the
            // button reopens the editor.
            if (GameSkin.Button(new Rect(x, py, 150, 44), "Cancel", GameSkin.Salmon, GameSkin.SalmonHi, Color.white, size: 15))
                _mode = Mode.None;
            if (GameSkin.Button(new Rect(r.xMax - 24 - 150, py, 150, 44), "Save", GameSkin.Green, GameSkin.GreenHi, GameSkin.Line, size: 15))
            {
                // Saved values are used only at the next CreateRoom, when CreateInfoPatch packs
                // them; a lobby already created keeps its old notes.
                so.LobbyHours.Value = (_hours ?? string.Empty).Trim();
                so.LobbyRules.Value = (_rules ?? string.Empty).Trim();
                so.LobbyInfo.Value = (_info ?? string.Empty).Trim();
                Game.Say("Lobby info saved - it is attached when you create the lobby."); _mode = Mode.None;
            }
        }

        /// <summary>Everybody else's entry point. Back goes back exactly where they were - the lobby list.</summary>
        private static void DrawOverview()
        {
            Rect r = Centered(Mathf.Min(560, Screen.width - 40), Mathf.Min(520, Screen.height - 40)); // inside the viewport on every device
            GameSkin.Box(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, 0.35f));
            UiBlock.Hover = true;
            if (GameSkin.Window(r, "Before you join", GameSkin.Green)) { _mode = Mode.None; return; }
            float x = r.x + 24, w = r.width - 48, y = r.y + 62;
            // Game.Strip is applied to the lobby name, and "Lobby" is shown when it has none.
            GUI.Label(new Rect(x, y, w, 34), string.IsNullOrEmpty(_name) ? "Lobby" : Game.Strip(_name),
                GameSkin.Text(22, GameSkin.Line, bold: true));
            y += 42;

            GUIStyle boxStyle = new GUIStyle(GameSkin.Text(15, GameSkin.Line, false, TextAnchor.UpperLeft, true));
            boxStyle.richText = true;

            // A box's height is a 24px top band for the title, the text height at the inner width
            // (w - 24), and a 24px bottom margin.
            System.Func<string, string, float, float> height = (title, text, width) =>
            {
                float th = boxStyle.CalcHeight(new GUIContent(text), width - 24);
                return 24 + th + 24;
            };

            // everything that can grow, in the order it will be drawn
            List<KeyValuePair<string, string>> boxes = new List<KeyValuePair<string, string>>();
            // Sections are drawn in a fixed order (who, hours, rules, info), and empty ones are
            // left out.
            if (_who.Length > 0) boxes.Add(new KeyValuePair<string, string>("Who is here", _who));
            if (_hours.Length > 0) boxes.Add(new KeyValuePair<string, string>("Opening hours", _hours));
            if (_rules.Length > 0) boxes.Add(new KeyValuePair<string, string>("Rules", _rules));
            if (_info.Length > 0) boxes.Add(new KeyValuePair<string, string>("Info", _info));

            float total = 0;
            // Total content height includes an 8px gap after each box; for example, two 100px
            // boxes give 216.
            foreach (KeyValuePair<string, string> kv in boxes) total += height(kv.Key, kv.Value, w) + 8;

            // The viewport runs from below the title to 74px above the window's bottom edge,
            // leaving room for the buttons.
            Rect viewport = new Rect(x, y, w, (r.yMax - 74) - y);
            // When content is taller than the viewport, its width shrinks by 14px; both scrollbars
            // are given no style.
            _scroll = GUI.BeginScrollView(viewport, _scroll, new Rect(0, 0, w - (total > viewport.height ? 14 : 0), total),
                false, false, GUIStyle.none, GUIStyle.none);
            float cy = 0;
            foreach (KeyValuePair<string, string> kv in boxes)
            {
                float bh = height(kv.Key, kv.Value, w);
                // The same 14px reduction keeps each box inside the narrowed content width.
                Rect b = new Rect(0, cy, w - (total > viewport.height ? 14 : 0), bh);
                GameSkin.Box(b, GameSkin.Card, 9, 2, 0);
                GUI.Label(new Rect(b.x + 12, b.y + 6, b.width - 24, 22), kv.Key, GameSkin.Text(14, GameSkin.Dim, bold: true));
                boxStyle = new GUIStyle(GameSkin.Text(15, GameSkin.Line, false, TextAnchor.UpperLeft, true)) { richText = true };
                GUI.Label(new Rect(b.x + 12, b.y + 28, b.width - 24, bh - 32), kv.Value, boxStyle);
                cy += bh + 8;
            }
            GUI.EndScrollView();

            float py = r.yMax - 62;
            if (GameSkin.Button(new Rect(x, py, 150, 44), "Back", GameSkin.Salmon, GameSkin.SalmonHi, Color.white, size: 15))
                _mode = Mode.None;

            if (GameSkin.Button(new Rect(r.xMax - 24 - 190, py, 190, 44), _ask ? "Ask to join" : "Join",
                GameSkin.Green, GameSkin.GreenHi, GameSkin.Line, size: 15))
            {
                // The mode is cleared first so the panel closes even if the call throws; _bypass
                // makes the reissued call's prefix return true.
                _mode = Mode.None; _bypass = true;
                try
                {
                    if (_ask) MonoSingleton<LobbyRequestManager>.I.RequestToJoin(_id);
                    else MonoSingleton<SteamLobbyManager>.I.CheckLobby(_id);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Join failed: " + e.Message); }
                // Reset after the call, and after any caught exception, so the next click is
                // intercepted again.
                _bypass = false;
            }
        }

        /// <summary>
        /// True lets the game's method run, and false means the overview was opened instead.
        /// </summary>
        public static bool Intercept(string lobbyId, bool ask)
        {
            // A reissue from the overview, or an empty id, passes straight through.
            if (_bypass || string.IsNullOrEmpty(lobbyId)) return true;
            try
            {
                // Live cards are searched on every call; if no card matches, the loop ends and the
                // join proceeds.
                foreach (LobbyItemController it in UnityEngine.Object.FindObjectsOfType<LobbyItemController>())
                {
                    if (it == null || F_Info == null) continue;
                    object info = F_Info.GetValue(it); if (info == null) continue;
                    Type t = info.GetType();
                    FieldInfo fid = t.GetField("lobbyId");
                    if (fid == null || fid.GetValue(info) as string != lobbyId) continue;

                    Dictionary<string, string> props = t.GetField("Properties").GetValue(info) as Dictionary<string, string>;
                    if (props == null) return true; // not loaded yet - let Steam take the join

                    string packed; string hours = string.Empty, rules = string.Empty, noteInfo = string.Empty;
                    // hasInfo needs the key to be present and at least one field to decode to
                    // non-empty text.
                    bool hasInfo = props.TryGetValue(Key, out packed) && Unpack(packed, out hours, out rules, out noteInfo);

                    // who is in the lobby: friends, blocked players and names TogetherPlus knows
                    LobbyWho.Info who = props.TryGetValue("tpwho", out string wp) ? LobbyWho.Read(lobbyId, wp) : null;
                    // A who-record counts only when it has a blocked player, a friend or a known
                    // name.
                    bool hasWho = who != null && (who.Blocked > 0 || who.Friends > 0 || who.Names.Count > 0);

                    // Nothing to inform = straight through.
                    if (!hasInfo && !hasWho) return true;

                    // LobbyWho.Describe turns the record into the text of the "Who is here" box.
                    _who = who != null ? LobbyWho.Describe(who) : string.Empty;

                    // These overwrite the editor's buffers, which is harmless because the editor
                    // reloads them from the settings when it opens; the scroll is reset so the
                    // overview starts at the top.
                    _id = lobbyId; _ask = ask; _hours = hours; _rules = rules; _info = noteInfo; _scroll = Vector2.zero;
                    _name = t.GetField("Name").GetValue(info) as string;
                    // The panel is drawn from the next Draw call, and returning false cancels the
                    // game's method.
                    _mode = Mode.Overview;
                    return false;
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Lobby overview: " + e.Message); }
            // Errors and unmatched ids fall through to the game's own join.
            return true;
        }

        /// <summary>Draws the search box, the host's buttons, the badges and whichever panel is open.</summary>
        public static void Draw(SocialFeature so)
        {
            // While a session is hosted or joined, Steam's lobby screen is not what is on the screen.
            try
            {
                // Any hosted or joined session closes the panels; a failure in this check is
                // ignored and drawing continues.
                NetworkManager nm = NetworkManager.main;
                if (nm != null && (nm.isServer || nm.isClient)) { _mode = Mode.None; return; }
            }
            catch { }

            // Panels also close whenever the menu or lobby panel is not showing, so an overview
            // left open is dropped rather than shown later.
            MainMenuUIController m = Menu(); if (m == null) { _mode = Mode.None; return; }
            GameObject panel = Get<GameObject>(F_Panel, m);
            if (panel == null || !panel.activeInHierarchy) { _mode = Mode.None; return; }

            GameObject all = Get<GameObject>(F_All, m);
            Rect boxRect = default(Rect), joinRect = default(Rect);
            Rect createRect, inputRect;
            TMP_InputField nameInput = Get<TMP_InputField>(F_CreateName, m);
            // The search box appears only when the join-all panel is active or absent and both
            // neighbouring buttons can be placed.
            if ((all == null || all.activeInHierarchy) && Rect_(Get<Button>(F_Filter, m), out boxRect) &&
                Rect_(Get<Button>(F_JoinBtn, m), out joinRect))
            {
                // the find box sits between the filters button and the join button
                if (_mode == Mode.None)
                {
                    // The gap is 30% of the filter button's height on each side; the box ends
                    // that gap before the join button's left edge but is never narrower than 80.
                    // For example, a 50px button gives a 15px gap.
                    float h = boxRect.height * 0.30f;
                    Rect box = new Rect(boxRect.xMax + h, boxRect.y,
                        Mathf.Max(80, joinRect.xMin - boxRect.xMax - 2 * h), boxRect.height);
                    // The box is drawn only while no panel is open.
                    so.Query = GameSkin.Input(box, so.Query, 40, "Search lobby by name");
                }
            }

            if (Rect_(Get<Button>(F_CreateBtn, m), out createRect) && Rect_(nameInput, out inputRect) &&
                _mode == Mode.None)
            {
            // Scales to a 57px name field, where s = 1.
            float s = inputRect.height / 57f;
            // Right-aligned with the create button and placed 73*s above the name field's top; at
            // s = 1 it is 190 × 44.
            Rect b = new Rect(createRect.xMax - 190 * s, inputRect.y - 33 * s - 40 * s,
                190 * s, 44 * s);
            // The tick uses the same blank test as Pack, so whitespace-only notes show none.
            bool on = !string.IsNullOrEmpty(Pack(so.LobbyHours.Value, so.LobbyRules.Value, so.LobbyInfo.Value));

            // The label font is 15 * max(0.8, s), so it never drops below 12.
            if (GameSkin.Button(b, on ? "Lobby info  ✓" : "Lobby info", GameSkin.Card, GameSkin.Field,
                GameSkin.Line, Mathf.RoundToInt(15 * Mathf.Max(0.8f, s)), true))
            {
                // The editor opens on the saved values, replacing whatever an overview left in the
                // shared buffers.
                _hours = so.LobbyHours.Value;
                _rules = so.LobbyRules.Value;
                _info = so.LobbyInfo.Value;
                _mode = Mode.Editor;
            }

            // Same placement as the notes button, one further left. Off is the normal state, so
            // the button shows no tick unless a colour is actually set.
            bool set = (so.LobbyNameStyle.Value ?? "Off") != "Off";
            // Shifted 200*s left: the 190*s width plus a 10*s gap.
            Rect bc = new Rect(b.x - 200 * s, b.y, 190 * s, b.height);
            if (GameSkin.Button(bc, set ? "Name colour  ✓" : "Name colour", GameSkin.Card, GameSkin.Field,
                GameSkin.Line, Mathf.RoundToInt(15 * Mathf.Max(0.8f, s)), true))
            {
                // The name field is kept so the colour panel can preview the text typed so far.
                _nameField = nameInput;
                _mode = Mode.NameColour;
            }

            // the styled name right under the name field
            if (set && nameInput != null && !string.IsNullOrEmpty(nameInput.text))
                GUI.Label(new Rect(inputRect.x + 14 * s, inputRect.yMax + 2, inputRect.width, 20 * s),
                    SocialFeature.PreviewRich(so.StyledLobbyName(nameInput.text)), Rich(Mathf.RoundToInt(14 * Mathf.Max(0.8f, s))));
            }

            // Badges are hidden while a panel is open and drawn only when the join-all panel is
            // active or absent.
            if (_mode == Mode.None && (all == null || all.activeInHierarchy)) DrawBadges();

            // Exactly one panel at most is drawn, chosen by the mode.
            if (_mode == Mode.Editor) DrawEditor(so);
            else if (_mode == Mode.Overview) DrawOverview();
            else if (_mode == Mode.NameColour) DrawNameColour(so);
        }
    }
}
