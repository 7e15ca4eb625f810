/*
 * Holds the state and drawing helpers for two IMGUI windows, a settings window and a friends
 * window. Their open flags are static so key handlers and other code can open or close them
 * without an instance. Tick runs each frame to read the keys and, while the settings window is
 * open, reloads the player list once a second. Draw then runs in the GUI pass, where EnsureStyles
 * rebuilds the skin only after ApplyTheme finds a new season. All colours live in static fields
 * that ApplyTheme overwrites, and every texture comes from Round, which caches by size and colour
 * so rebuilt styles reuse earlier textures. The control helpers read the styles EnsureStyles made,
 * so it must run first in the same pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Settings window, toggled with the menu key, plus the friends window.
    /// </summary>
    internal sealed partial class MenuUI
    {
        /// <summary>
        /// Static, like _friendsOpen, so Toggle, Close and IsOpen work without an instance, while
        /// Tick and Draw read the same flags.
        /// </summary>
        private static bool _open;
        private static bool _friendsOpen;
        private int _tab;
        private Vector2 _scroll;
        /// <summary>
        /// Unscaled time at which Tick may next reload _players. It starts at zero, so the first
        /// frame the window is open reloads at once.
        /// </summary>
        private float _nextPlayers;
        private string _rulesBuf;
        private bool _rulesDirty;
        // default palette: neutral beige and coral
        private static Color CWin = new Color(0.965f, 0.930f, 0.875f);
        /// <summary>
        /// Every colour is static and overwritten by ApplyTheme, so these initial values only
        /// matter until a season is applied. They match the default branch there.
        /// </summary>
        private static Color CCard = new Color(0.925f, 0.865f, 0.795f);
        private static Color CField = new Color(0.985f, 0.965f, 0.930f);
        private static Color CFieldFocus = Color.white;
        private static Color CLine = new Color(0.430f, 0.320f, 0.350f);
        /// <summary>
        /// Text uses the outline colour. Each palette in ApplyTheme reassigns this after CLine so
        /// the two stay equal.
        /// </summary>
        private static Color CText = CLine;
        private static Color CDim = new Color(0.600f, 0.500f, 0.520f);
        private static Color CTab = new Color(0.910f, 0.500f, 0.420f);
        private static Color CTabHi = new Color(0.950f, 0.580f, 0.500f);
        private static Color CCardHi = new Color(0.960f, 0.880f, 0.800f);
        private static Color CGreen = new Color(0.660f, 0.790f, 0.460f);
        private static Color CGreenHi = new Color(0.720f, 0.850f, 0.520f);
        private static Color CDanger = new Color(0.820f, 0.420f, 0.380f);
        private static Color COffPill = new Color(0.800f, 0.720f, 0.660f);
        /// <summary>
        /// The season last applied. Starting as null means the first ApplyTheme sets a palette,
        /// unless the season also reads null; in that case the initial colours stand.
        /// </summary>
        private string _theme;

        /// <summary>
        /// A copy of the engine skin restyled in the current palette. Null means EnsureStyles must
        /// rebuild it.
        /// </summary>
        private GUISkin _skin;
        private GUIStyle _btnSmall, _btnSmallOn;
        private GUIStyle _title, _hint, _section, _label, _bold, _tabBtn, _tabSel;
        private GUIStyle _btn, _btnOn, _btnDanger, _rich, _richS, _card, _sliderTrack, _sliderFill;
        /// <summary>
        /// Textures for the switch pill in its on and off states, and the round knobs of the switch
        /// and the slider.
        /// </summary>
        private Texture2D _pillOn, _pillOff, _knob, _thumb;
        private static int _wantTab = -1;
        /// <summary>
        /// Only the position survives between frames, because Draw recomputes the width and height
        /// each time from the screen size and scale.
        /// </summary>
        private Rect _rect = new Rect(40, 40, 700, 560);
        private readonly string[] _tabs =
            { "Features", "Players", "Name", "Moderation", "Rules", "Weather", "Decor", "Social", "Commands", "Settings" };

        private readonly Dictionary<string, string> _buffers = new Dictionary<string, string>();
        private List<PlayerInfo> _players = new List<PlayerInfo>();
        private string _reason = string.Empty;
        /// <summary>
        /// Raw text of the mute-length field. The default matches the ten-minute fallback in
        /// MuteMinutes.
        /// </summary>
        private string _muteMin = "10";
        /// <summary>
        /// Mute length in minutes, straight from its field. A comma counts as a decimal point; anything
        /// empty, unreadable or below one minute is ten minutes, and it is capped at 100000.
        /// </summary>
        private float MuteMinutes()
        {
            // Examples: "2,5" becomes 2.5 minutes, and "0.5" is below one so it yields 10.
            // "999999", the longest the six-character field allows, is capped to 100000. Null or
            // empty text fails to parse and yields 10.
            float m;
            return float.TryParse((_muteMin ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out m) && m >= 1f ? Mathf.Min(m, 100000f) : 10f;
        }

        private void MuteField()
        {
            GUILayout.BeginHorizontal();
            GL("Mute length (minutes)", _label, GUILayout.Width(150f));
            // Limits input to six characters and swaps null for empty, since the field needs a
            // string.
            _muteMin = GUILayout.TextField(_muteMin ?? string.Empty, 6, GUILayout.Width(70f));
            GUILayout.EndHorizontal();
        }

        // rounded textures, cached by their size and colours
        private readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();
        public MenuUI() { }
        private string _setName = string.Empty;
        private string _profileName = string.Empty;
        private string _lastReport = string.Empty;

        private readonly HashSet<string> _openFeatures = new HashSet<string>();

        private float _decoSize = 1f;
        private string _decoMsg = string.Empty;
        private string _decoPath = string.Empty;

        private string _todoNew = string.Empty;
        private string _outfitBuf = string.Empty;
        private string _filterNew = string.Empty;
        private string _sesTitle = string.Empty;
        private string _sesNote = string.Empty;
        private int _sesHour = -1;
        private int _sesLen = 120;
        private string _cmdFilter = string.Empty;
        private string _friendFilter = string.Empty;
        private string _restoreIn = string.Empty;
        private string _bdayIn = string.Empty;
        private string _chatText = string.Empty;
        private string _groupText = string.Empty;
        private string _codeIn = string.Empty;
        private bool _showRestore;
        private string _statusIn;
        private ulong _chatWith;
        private ulong _moreFor;
        private string _nickIn = string.Empty;
        private string _groupOpen;
        private string _groupName = string.Empty;
        private readonly HashSet<ulong> _groupPick = new HashSet<ulong>();
        private bool _newGroup;
        private GUIStyle _star;

        private string _lobbyInfoBuf;
        private bool _emojiOpen;
        private GUIStyle _hintC;

        private bool _achOpen;   // the achievements line, expanded or tucked away
        private int _sesDay;
        private int _sesMin;

        private string _filterSaved;

        private GUIStyle _profName, _profText;

        private string _announceBuf;
        private bool _langOpen;
        private bool _setDrop;
        private string _setSec = string.Empty;
        private string _setSearch = string.Empty;
        private static readonly HashSet<string> Custom = new HashSet<string>
        {
            "JoinText", "LeaveText", "FriendJoinText", "FriendLeaveText",
            "JoinColor", "LeaveColor", "FriendColor", "Symbols"
        };

        /// <summary>
        /// True when either window is showing, so callers can tell the menu is up whichever window
        /// it is.
        /// </summary>
        public static bool IsOpen { get { return _open || _friendsOpen; } }

        /// <summary>The friends page, which can be open on its own.</summary>
        public static bool FriendsOpen { get { return _friendsOpen; } }

        // the friends page's own window
        private Rect _frect = new Rect(80, 60, 720, 560);

        private float _cardWidth;

        private GUIStyle _halloS;

        private void ApplyTheme()
        {
            // Called on every GUI pass from EnsureStyles, but returns at once unless the season
            // string has changed since the last call.
            string s = Season.Current;
            if (s == _theme) return;
            _theme = s;
            // Each branch sets the same fourteen colour fields, so no value from an earlier season
            // is left behind. Any season not named here falls to the default palette.
            if (s == "winter")
            {
                CWin = new Color(0.955f, 0.970f, 0.990f); CCard = new Color(0.865f, 0.905f, 0.955f); CCardHi = new Color(0.905f, 0.935f, 0.975f);
                CField = new Color(0.985f, 0.990f, 1.000f); CFieldFocus = Color.white;
                CLine = new Color(0.200f, 0.290f, 0.450f); CText = CLine; CDim = new Color(0.450f, 0.530f, 0.660f);
                CTab = new Color(0.430f, 0.620f, 0.840f); CTabHi = new Color(0.530f, 0.710f, 0.900f);
                CGreen = new Color(0.470f, 0.720f, 0.580f); CGreenHi = new Color(0.550f, 0.790f, 0.650f);
                CDanger = new Color(0.800f, 0.320f, 0.360f); COffPill = new Color(0.720f, 0.780f, 0.860f);
            }
            else if (s == "spring")
            {
                CWin = new Color(0.990f, 0.960f, 0.965f); CCard = new Color(0.965f, 0.885f, 0.905f); CCardHi = new Color(0.985f, 0.925f, 0.940f);
                CField = new Color(1f, 0.985f, 0.988f); CFieldFocus = Color.white;
                CLine = new Color(0.400f, 0.260f, 0.360f); CText = CLine; CDim = new Color(0.620f, 0.480f, 0.570f);
                CTab = new Color(0.900f, 0.530f, 0.660f); CTabHi = new Color(0.940f, 0.630f, 0.740f);
                CGreen = new Color(0.620f, 0.820f, 0.480f); CGreenHi = new Color(0.690f, 0.880f, 0.550f);
                CDanger = new Color(0.820f, 0.380f, 0.400f); COffPill = new Color(0.850f, 0.740f, 0.780f);
            }
            else if (s == "summer")
            {
                CWin = new Color(0.995f, 0.965f, 0.880f); CCard = new Color(0.985f, 0.900f, 0.700f); CCardHi = new Color(0.995f, 0.935f, 0.790f);
                CField = new Color(1f, 0.985f, 0.940f); CFieldFocus = Color.white;
                CLine = new Color(0.420f, 0.300f, 0.180f); CText = CLine; CDim = new Color(0.620f, 0.500f, 0.360f);
                CTab = new Color(0.250f, 0.700f, 0.720f); CTabHi = new Color(0.350f, 0.780f, 0.800f);
                CGreen = new Color(0.680f, 0.840f, 0.380f); CGreenHi = new Color(0.750f, 0.900f, 0.450f);
                CDanger = new Color(0.860f, 0.400f, 0.300f); COffPill = new Color(0.880f, 0.780f, 0.580f);
            }
            else if (s == "autumn")
            {
                CWin = new Color(0.975f, 0.935f, 0.870f); CCard = new Color(0.935f, 0.840f, 0.720f); CCardHi = new Color(0.960f, 0.885f, 0.785f);
                CField = new Color(0.990f, 0.970f, 0.935f); CFieldFocus = Color.white;
                CLine = new Color(0.400f, 0.240f, 0.160f); CText = CLine; CDim = new Color(0.600f, 0.460f, 0.380f);
                CTab = new Color(0.800f, 0.420f, 0.180f); CTabHi = new Color(0.870f, 0.510f, 0.260f);
                CGreen = new Color(0.660f, 0.720f, 0.360f); CGreenHi = new Color(0.730f, 0.790f, 0.430f);
                CDanger = new Color(0.780f, 0.280f, 0.220f); COffPill = new Color(0.830f, 0.710f, 0.580f);
            }
            else if (s == "halloween")
            {
                CWin = new Color(0.984f, 0.918f, 0.835f); CCard = new Color(0.961f, 0.812f, 0.635f); CCardHi = new Color(0.984f, 0.875f, 0.737f);
                CField = new Color(1f, 0.965f, 0.918f); CFieldFocus = Color.white;
                CLine = new Color(0.243f, 0.133f, 0.267f); CText = CLine; CDim = new Color(0.494f, 0.388f, 0.510f);
                CTab = new Color(0.910f, 0.451f, 0.110f); CTabHi = new Color(0.957f, 0.553f, 0.208f);
                CGreen = new Color(0.639f, 0.839f, 0.357f); CGreenHi = new Color(0.710f, 0.890f, 0.424f);
                CDanger = new Color(0.780f, 0.250f, 0.300f); COffPill = new Color(0.851f, 0.706f, 0.549f);
            }
            else
            {
                // the default palette
                CWin = new Color(0.965f, 0.930f, 0.875f);
                CCard = new Color(0.925f, 0.865f, 0.795f);
                CCardHi = new Color(0.960f, 0.880f, 0.800f);
                CField = new Color(0.985f, 0.965f, 0.930f);
                CFieldFocus = Color.white;
                CLine = new Color(0.430f, 0.320f, 0.350f);
                CText = CLine;
                CDim = new Color(0.600f, 0.500f, 0.520f);
                CTab = new Color(0.910f, 0.500f, 0.420f);
                CTabHi = new Color(0.950f, 0.580f, 0.500f);
                CGreen = new Color(0.660f, 0.790f, 0.460f);
                CGreenHi = new Color(0.720f, 0.850f, 0.520f);
                CDanger = new Color(0.820f, 0.420f, 0.380f);
                COffPill = new Color(0.800f, 0.720f, 0.660f);
            }
            // Clearing _skin and _title makes the next EnsureStyles rebuild every style in the new
            // colours. The other styles cleared here are dropped so none is reused with the old
            // palette. Cached textures stay, since their keys include the colours.
            _skin = null;
            _title = null; _halloS = null; _btnSmall = null; _btnSmallOn = null;
        }

        public static void Toggle() { _open = !_open; }
        public static void OpenFriends() { _friendsOpen = true; }
        public static void ToggleFriends() { _friendsOpen = !_friendsOpen; }

        public static void Close() { _open = false; _friendsOpen = false; }

        public void Tick()
        {
            // never let the menu eat keystrokes while the player is typing
            if (!Game.IsTyping() && Input.GetKeyDown(Plugin.MenuKey.Value)) _open = !_open;
            else if ((_open || _friendsOpen) && Input.GetKeyDown(KeyCode.Escape) && !Game.IsTyping())
            {
                // Escape is only checked when the menu key was not pressed this frame. It closes
                // one window per press, the friends window first, so a second press closes the
                // settings window.
                if (_friendsOpen) _friendsOpen = false;
                else _open = false;
            }
            // The friends key works only while that feature is found, enabled and bound to a key
            // other than None, and never while typing.
            var fr = Plugin.Get<FriendsFeature>();
            if (fr != null && fr.Enabled.Value && fr.WindowKey.Value != KeyCode.None
                && !Game.IsTyping() && Input.GetKeyDown(fr.WindowKey.Value)) _friendsOpen = !_friendsOpen;
            // Unscaled time keeps the once-a-second reload going even when the game's time scale
            // is zero. The reload happens only while the settings window is open, not for the
            // friends window alone.
            if (_open && Time.unscaledTime >= _nextPlayers)
            {
                _nextPlayers = Time.unscaledTime + 1f;
                _players = Game.Players();
            }
        }

        // ---- drawing ------------------------------------------------------------------------

        // A rounded rectangle with an optional outline, cached by its size and colours.
        private Texture2D Round(int w, int h, int radius, Color fill, Color line, int lineW)
        {
            // The key joins size, radius, both colours and line width. A palette change therefore
            // produces new keys and new textures, while the old ones stay cached.
            string key = w + "x" + h + "r" + radius + fill + line + lineW;
            Texture2D cached;
            // The null test also catches a cached texture the engine has since destroyed, which is
            // then rebuilt under the same key.
            if (_tex.TryGetValue(key, out cached) && cached != null) return cached;
            // HideAndDontSave keeps the texture out of the scene and from being unloaded with it.
            // Clamp wrapping stops edge pixels bleeding in from the opposite side when stretched.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            cached = t;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    // Clamping the pixel centre into the inner rectangle gives the nearest point
                    // on it. That makes d the signed distance to the rounded edge: negative
                    // inside, positive outside.
                    float cx = Mathf.Clamp(px, radius, w - radius), cy = Mathf.Clamp(py, radius, h - radius);
                    // Example: for a 24 by 24 texture with radius 8, pixel (0,0) has centre
                    // (0.5,0.5) and nearest point (8,8). The distance is about 10.6, so d is about
                    // 2.6 and the pixel is transparent. Pixel (0,12) has d = 7.5 - 8 = -0.5, so it
                    // is opaque.
                    float d = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy)) - radius;
                    float a = Mathf.Clamp01(0.5f - d); // antialiased rim
                    // edge stays 0 within lineW pixels of the rim and reaches 1 further in. With
                    // lineW 2, pixel (0,12) gets edge = clamp01(0.5 - 1.5) = 0 and takes the
                    // outline colour, while the centre, at d = -8, gets the fill.
                    float edge = Mathf.Clamp01(0.5f - (d + lineW));
                    Color col = lineW > 0 ? Color.Lerp(line, fill, edge) : fill; // outline along the rim, fill inside it
                    // Multiplying keeps any alpha the colour itself already has.
                    col.a *= a;
                    t.SetPixel(x, y, col);
                }
            // Apply uploads the pixels set above; until then the texture draws with its previous
            // contents.
            t.Apply();
            _tex[key] = cached;
            return cached;
        }

        // A panel or button that stretches to any size while keeping its corners round, in every
        // state. Border tells the engine which inset is corner and which is stretched.
        private GUIStyle Slice(Texture2D bg, int radius)
        {
            // Every state shares one texture, so hovering or clicking leaves the look unchanged.
            // The border equals the corner radius, so corners draw at their native size and only
            // the middle stretches.
            return new GUIStyle { normal = { background = bg }, hover = { background = bg }, active = { background = bg }, focused = { background = bg }, border = new RectOffset(radius, radius, radius, radius) };
        }

        private GUIStyle Button(Color fill, Color hover, Color text, int size, bool bold)
        {
            // Starts from the current skin's label, so font and rich-text settings come from the
            // copy that EnsureStyles made current.
            var s = new GUIStyle(GUI.skin.label);
            // With 24 by 24 textures, radius 8 and an 8-pixel border, an 8-pixel middle band
            // stretches to any button size. Active reuses the hover texture, so a pressed button
            // looks the same as a hovered one.
            s.normal.background = Round(24, 24, 8, fill, CLine, 2);
            s.hover.background = Round(24, 24, 8, hover, CLine, 2);
            s.active.background = Round(24, 24, 8, hover, CLine, 2);
            s.border = new RectOffset(8, 8, 8, 8);
            s.normal.textColor = text; s.hover.textColor = text; s.active.textColor = text;
            s.fontSize = size; s.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            s.alignment = TextAnchor.MiddleCenter;
            s.padding = new RectOffset(10, 10, 4, 4);
            s.margin = new RectOffset(3, 3, 3, 3);
            return s;
        }

        private void EnsureStyles()
        {
            // ApplyTheme must run first: on a season change it nulls _skin and _title, so the
            // check below fails and the styles rebuild.
            ApplyTheme();
            if (_skin != null && _title != null) return;
            // Working on a copy leaves the engine's shared skin untouched for any other GUI code.
            _skin = UnityEngine.Object.Instantiate(GUI.skin);
            _skin.hideFlags = HideFlags.HideAndDontSave;
            var prev = GUI.skin;
            // Button reads GUI.skin.label, so the copy is made current while styles are built, and
            // the previous skin is put back at the end.
            GUI.skin = _skin;

            // The window, the fields and the scrollbars all use rounded textures in the current palette.
            _skin.window.normal.background = Round(48, 48, 16, CWin, CLine, 3);
            _skin.window.onNormal.background = _skin.window.normal.background;
            _skin.window.border = new RectOffset(16, 16, 16, 16);
            _skin.window.padding = new RectOffset(18, 18, 14, 14);
            _skin.window.normal.textColor = CText;
            _skin.label.normal.textColor = CText;
            _skin.label.fontSize = 14;
            _skin.label.richText = true;
            _skin.label.alignment = TextAnchor.MiddleLeft;
            _skin.label.wordWrap = false;
            _skin.textField.normal.background = Round(24, 24, 8, CField, CLine, 2);
            _skin.textField.hover.background = _skin.textField.normal.background;
            _skin.textField.focused.background = Round(24, 24, 8, CFieldFocus, CTab, 2);
            _skin.textField.active.background = _skin.textField.focused.background;
            _skin.textField.border = new RectOffset(8, 8, 8, 8);
            _skin.textField.normal.textColor = CText; _skin.textField.hover.textColor = CText;
            _skin.textField.focused.textColor = CText; _skin.textField.active.textColor = CText;
            _skin.textField.fontSize = 14;
            _skin.textField.padding = new RectOffset(9, 9, 5, 5);
            _skin.textField.alignment = TextAnchor.MiddleLeft;
            _skin.textField.clipping = TextClipping.Clip;
            // The text area copies the field's backgrounds and colours, changing only wrapping and
            // alignment for multi-line text.
            _skin.textArea = new GUIStyle(_skin.textField)
            {
                wordWrap = true,
                alignment = TextAnchor.UpperLeft
            };
            _skin.verticalScrollbar.normal.background = Round(10, 10, 5, CCard, CCard, 0);
            _skin.verticalScrollbar.fixedWidth = 10f;
            _skin.verticalScrollbar.border = new RectOffset(5, 5, 5, 5);
            _skin.verticalScrollbarThumb.normal.background = Round(10, 10, 5, CLine, CLine, 0);
            _skin.verticalScrollbarThumb.fixedWidth = 10f;
            _skin.verticalScrollbarThumb.border = new RectOffset(5, 5, 5, 5);
            // A zero height hides the scrollbar arrow buttons, leaving only the rounded track and
            // thumb.
            _skin.verticalScrollbarUpButton.fixedHeight = 0f;
            _skin.verticalScrollbarDownButton.fixedHeight = 0f;

            _title = new GUIStyle(_skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
            _hint = new GUIStyle(_skin.label) { fontSize = 12, wordWrap = true, alignment = TextAnchor.UpperLeft };
            _hint.normal.textColor = CDim;
            _section = new GUIStyle(_skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
            _label = new GUIStyle(_skin.label);
            _bold = new GUIStyle(_skin.label) { fontStyle = FontStyle.Bold, fontSize = 14 };
            _rich = new GUIStyle(_skin.label) { fontSize = 20, richText = true };
            _richS = new GUIStyle(_skin.label) { richText = true, wordWrap = true };

            _tabBtn = Button(CCard, CCardHi, CText, 13, true);
            _tabSel = Button(CTab, CTabHi, Color.white, 13, true);
            _btn = Button(CField, Color.white, CText, 13, false);
            _btnOn = Button(CGreen, CGreenHi, CText, 13, true);
            // The hover colour of the danger button is fixed and does not follow the season.
            _btnDanger = Button(CDanger, new Color(0.88f, 0.50f, 0.45f), Color.white, 13, true);
            // Using the same colour for fill and outline with line width 0 takes the fill-only
            // branch in Round, giving a plain rounded card with no border.
            _card = Slice(Round(32, 32, 10, CCard, CCard, 0), 10);
            _card.padding = new RectOffset(14, 14, 10, 10);
            _card.margin = new RectOffset(0, 0, 4, 4);

            _sliderTrack = Slice(Round(12, 12, 6, CField, CLine, 2), 6);
            _sliderFill = Slice(Round(12, 12, 6, CGreen, CLine, 2), 6);

            _pillOn = Round(46, 24, 12, CGreen, CLine, 2);
            _pillOff = Round(46, 24, 12, COffPill, CLine, 2);
            _knob = Round(18, 18, 9, Color.white, CLine, 2);
            _thumb = Round(18, 18, 9, CTab, CLine, 2);
            GUI.skin = prev;
        }

        // A switch in the same soft palette: a rounded pill with a circle that slides to one side.
        private bool Switch(bool value, float width = 46f)
        {
            // The switch is always 46 by 24, matching the size of the pill textures.
            const float W = 46f, H = 24f;
            var r = GUILayoutUtility.GetRect(W, H, GUILayout.Width(W), GUILayout.Height(H));
            var e = Event.current;
            // Drawing only on Repaint keeps layout and input events free of drawing. The knob sits
            // 3 pixels in from the left when off and at xMax - 21 when on, which leaves the same
            // 3-pixel gap on the right.
            if (e.type == EventType.Repaint)
            {
                GUI.DrawTexture(r, value ? _pillOn : _pillOff);
                GUI.DrawTexture(new Rect(value ? r.xMax - 21f : r.x + 3f, r.y + 3f, 18f, 18f), _knob);
            }
            if (e.type == EventType.MouseDown && r.Contains(e.mousePosition))
            {
                // Using the event stops other controls under the pointer from reacting to the same
                // click. The new value is only returned, so the caller must store it.
                e.Use();
                return !value;
            }
            return value;
        }

        private float Slider(float v, float min, float max, float width = 0f)
        {
            // With no width given, the control expands to fill the row and is at least 60 wide.
            Rect r = width > 0f ? GUILayoutUtility.GetRect(width, 24f, GUILayout.Width(width), GUILayout.Height(24f)) : GUILayoutUtility.GetRect(60f, 24f, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            const float knob = 18f;
            // A control ID lets the slider claim hotControl, so a drag keeps updating it after the
            // pointer leaves its rect.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            // usable is the distance the knob centre can travel. The floor of 1 avoids dividing by
            // zero on a very narrow rect.
            float usable = Mathf.Max(1f, r.width - knob);
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (r.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        // Example: with a width of 218, usable is 200. A click 109 pixels from the
                        // left gives (109 - 9) / 200 = 0.5, so on a 0 to 2 range v becomes 1.
                        v = min + Mathf.Clamp01((e.mousePosition.x - r.x - knob * 0.5f) / usable) * (max - min);
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        v = min + Mathf.Clamp01((e.mousePosition.x - r.x - knob * 0.5f) / usable) * (max - min);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    // Releasing hotControl on mouse up ends the drag, so later pointer moves stop
                    // changing the value.
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    // Equal min and max give t = 0 instead of a division by zero.
                    float t = Mathf.Clamp01(Mathf.Approximately(max, min) ? 0f : (v - min) / (max - min));
                    float cy = r.y + r.height * 0.5f;
                    // The track reaches 3 pixels past each end of the knob centre's travel, so its
                    // rounded ends sit under the knob.
                    var track = new Rect(r.x + knob * 0.5f - 3f, cy - 6f, usable + 6f, 12f);
                    _sliderTrack.Draw(track, false, false, false, false);
                    // The fill is at least 12 wide, the size of its texture, so at t = 0 it still
                    // shows rounded ends instead of collapsing.
                    float fillW = Mathf.Max(12f, usable * t + 6f);
                    _sliderFill.Draw(new Rect(track.x, track.y, Mathf.Min(fillW, track.width), track.height), false, false, false, false);
                    GUI.DrawTexture(new Rect(r.x + knob * 0.5f + usable * t - knob * 0.5f, cy - knob * 0.5f, knob, knob), _thumb);
                    break;
            }
            // Clamping the result also corrects a value passed in out of range, even when no event
            // changed it.
            return Mathf.Clamp(v, min, max);
        }

        private bool Btn(string text, float width = 0f, GUIStyle style = null)
        {
            // The width is measured after L.T is applied, so the text that is actually drawn is
            // what gets sized.
            text = L.T(text);
            var st = style ?? _btn;
            // A given width acts as a minimum: a label measuring 80 with width 60 gets 84, so it
            // is not cut off. The height is always 28.
            if (width > 0f) width = Mathf.Max(width, st.CalcSize(new GUIContent(text)).x + 4f);
            return width > 0f
                ? GUILayout.Button(text, st, GUILayout.Width(width), GUILayout.Height(28f))
                : GUILayout.Button(text, st, GUILayout.Height(28f));
        }

        // Labels go through the active language pack, so a pack translates every label drawn with
        // these; anything left untranslated simply stays English.
        private static void GL(string text, GUIStyle style, params GUILayoutOption[] opts)
        {
            GUILayout.Label(L.T(text), style, opts);
        }

        private static void GL(string text, params GUILayoutOption[] opts)
        {
            GUILayout.Label(L.T(text), opts);
        }

        private void Space(float h) { GUILayout.Space(h); }

        private void Card(Action body)
        {
            // body must close any layout groups it opens, or this group's EndVertical will not
            // pair with it.
            GUILayout.BeginVertical(_card);
            body();
            GUILayout.EndVertical();
        }

        public void Draw()
        {
            // Returns before any style work when both windows are closed.
            if (!_open && !_friendsOpen) return;
            EnsureStyles();
            var prevSkin = GUI.skin;
            var prevMatrix = GUI.matrix;
            // Skin and matrix are saved here and restored after both windows, so GUI drawn
            // afterwards is neither reskinned nor scaled.
            GUI.skin = _skin;

            // One shared scale for every window, so the slider can shrink or grow the whole interface
            // at once rather than each window by itself.
            float scale = Mathf.Clamp(Plugin.MenuScale.Value, 0.7f, 1.8f);
            // Scaling through GUI.matrix puts window rects in unscaled units, which is why the
            // limits below divide the screen size by scale.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));

            if (_open)
            {
                // Example: a 1280-wide screen at scale 1.6 is 800 units wide. The width becomes
                // min(820, 776) = 776, and x is held between 0 and 600 so at least 200 units of
                // the window stay on screen. y keeps 60 units visible the same way.
                _rect.width = Mathf.Min(820f, Screen.width / scale - 24f);
                _rect.height = Mathf.Min(580f, Screen.height / scale - 20f);
                _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, Screen.width / scale - 200f));
                _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, Screen.height / scale - 60f));
                // The rect returned by GUI.Window is stored so any move made inside the window is
                // kept. The two fixed IDs keep the two windows apart.
                _rect = GUI.Window(1734898548, _rect, DrawWindow, GUIContent.none);
            }
            if (_friendsOpen)
            {
                _frect.width = Mathf.Min(760f, Screen.width / scale - 24f);
                _frect.height = Mathf.Min(600f, Screen.height / scale - 20f);
                _frect.x = Mathf.Clamp(_frect.x, 0f, Mathf.Max(0f, Screen.width / scale - 200f));
                _frect.y = Mathf.Clamp(_frect.y, 0f, Mathf.Max(0f, Screen.height / scale - 60f));
                // The friends window is sized and held on screen the same way, with its own limits
                // and ID.
                _frect = GUI.Window(1734898549, _frect, DrawFriendsWindow, GUIContent.none);
            }
            // Like every mod panel, the windows keep the clicks over them from the game's buttons.
            Vector2 mouse = Event.current.mousePosition;
            if ((_open && _rect.Contains(mouse)) || (_friendsOpen && _frect.Contains(mouse))) UiBlock.Hover = true;

            GUI.matrix = prevMatrix;
            GUI.skin = prevSkin;
        }

        // ---- tabs ---------------------------------------------------------------------------

        private Vector2 _fscroll;

        /// <summary>
        /// Name-gradient presets: label, start colour and end colour (RRGGBB).
        /// </summary>
        private static readonly string[][] Presets = new[]
        {
            new[] { "Sunset", "FF8A5E", "FF3D81" },
            new[] { "Ocean", "3EC6FF", "6A5CFF" },
            new[] { "Candy", "FF5EDF", "5EC8FF" },
            new[] { "Mint", "7CFFB2", "3EC6FF" },
            new[] { "Gold", "FFD36B", "FF8A3D" },
            new[] { "Berry", "C77DFF", "FF5E8A" },
        };
    }
}
