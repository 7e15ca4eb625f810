/*
 * Draws the mod's two IMGUI windows, the tabbed main menu and a separate friends window, with a
 * themed skin built from rounded textures generated at runtime. Tick runs every frame to handle
 * the hotkeys and to refresh the cached player list once per second while the menu is open. Draw
 * runs in the GUI pass: it builds the styles on demand, applies the menu scale, and opens the
 * windows, whose callbacks hand off to one drawing method per tab. The tab methods read and write
 * config entries on features fetched with Plugin.Get, through shared controls (Switch, Slider,
 * NumberRow, TextRow, ColorEditor, DrawEntry). Text still being typed is kept in _buffers, keyed
 * by string, until it is applied. The open flags and colours are static, so Toggle, OpenFriends
 * and Close work without an instance, and a theme change clears the cached skin so it is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace TogetherPlus
{
    internal sealed class MenuUI
    {
        /// <summary>
        /// Static open flags for the main menu and the friends window. IsOpen is true if either is
        /// set; Tick, the static toggles and the window close buttons change them.
        /// </summary>
        private static bool _open;
        private static bool _friendsOpen;
        /// <summary>
        /// Index into _tabs. DrawWindow's switch maps 0 to 9 in the same order as the _tabs array,
        /// so both must change together.
        /// </summary>
        private int _tab;
        private Vector2 _scroll;
        /// <summary>
        /// Unscaled time after which Tick may call Game.Players again. This limits the refresh to
        /// once per second and keeps working while the game's time scale is paused.
        /// </summary>
        private float _nextPlayers;
        /// <summary>
        /// Host's rules edit buffer. Null means "not loaded yet", and DrawRules then fills it from
        /// RulesText. _rulesDirty marks unsaved edits.
        /// </summary>
        private string _rulesBuf;
        private bool _rulesDirty;

        /// <summary>
        /// Palette shared by all styles. ApplyTheme fills it and EnsureStyles turns it into
        /// textures. Because these are static, every instance draws with the same colours.
        /// </summary>
        private static Color CWin;
        private static Color CCard;
        private static Color CField;
        private static Color CFieldFocus;
        private static Color CLine;
        private static Color CText;
        private static Color CDim;
        private static Color CTab;
        private static Color CTabHi;
        private static Color CCardHi;
        private static Color CGreen;
        private static Color CGreenHi;
        private static Color CDanger;
        private static Color COffPill;

        /// <summary>
        /// Which palette was last applied, and whether one has been applied at all. ApplyTheme
        /// compares against these to skip work on most frames.
        /// </summary>
        private bool _themeHalloween;
        private bool _themeSet;
        /// <summary>
        /// Cloned GUISkin used while the windows draw. Setting it to null, as ApplyTheme does,
        /// makes EnsureStyles rebuild every style on the next Draw.
        /// </summary>
        private GUISkin _skin;
        private GUIStyle _richS;
        private GUIStyle _halloS;
        private GUIStyle _title;
        private GUIStyle _hint;
        private GUIStyle _section;
        private GUIStyle _label;
        private GUIStyle _bold;
        private GUIStyle _tabBtn;
        private GUIStyle _tabSel;
        private GUIStyle _btn;
        private GUIStyle _btnOn;
        private GUIStyle _btnDanger;
        private GUIStyle _rich;
        private GUIStyle _card;
        private GUIStyle _sliderTrack;
        private GUIStyle _sliderFill;
        private Texture2D _pillOn;
        private Texture2D _pillOff;
        private Texture2D _knob;
        private Texture2D _thumb;
        /// <summary>
        /// Tab request that can be set without an instance. A value of zero or more becomes the
        /// current tab at the start of the next DrawWindow, which also resets the scroll, and is
        /// then set back to -1.
        /// </summary>
        private static int _wantTab = -1;
        private Vector2 _fscroll;

        /// <summary>
        /// Gradient presets for the Name tab. Each row holds a button label, the start hex colour
        /// and the end hex colour, in that order. DrawName reads indexes 0, 1 and 2.
        /// </summary>
        private static readonly string[][] Presets =
        {
            new[] { "Sunset", "FF8A5E", "FF3D81" },
            new[] { "Ocean", "3EC6FF", "6A5CFF" },
            new[] { "Candy", "FF5EDF", "5EC8FF" },
            new[] { "Mint", "7CFFB2", "3EC6FF" },
            new[] { "Gold", "FFD36B", "FF8A3D" },
            new[] { "Berry", "C77DFF", "FF5E8A" }
        };

        private string _lobbyInfoBuf;
        private bool _emojiOpen;
        private GUIStyle _hintC;
        private string _filterSaved;
        private GUIStyle _profName;
        private GUIStyle _profText;
        private bool _showRestore;
        private ulong _chatWith;
        private ulong _moreFor;
        private string _statusIn;
        private string _groupOpen;
        private bool _newGroup;
        private GUIStyle _star;
        private GUIStyle _richDark;
        /// <summary>
        /// Width of the rich preview rectangle, measured on the last Repaint. RichPreview uses it
        /// to measure wrapped text height before layout has given it a real width.
        /// </summary>
        private float _cardWidth;
        private string _announceBuf;
        private bool _langOpen;
        private bool _setDrop;

        /// <summary>
        /// Join/leave config keys that DrawJoinLeave edits with its own controls. DrawSection skips
        /// them so they do not appear twice in the Features settings.
        /// </summary>
        private static readonly HashSet<string> Custom = new HashSet<string>
        {
            "JoinText",
            "LeaveText",
            "FriendJoinText",
            "FriendLeaveText",
            "JoinColor",
            "LeaveColor",
            "FriendColor",
            "Symbols"
        };

        /// <summary>
        /// Starting rectangles of the friends window and the main window. Draw clamps their size
        /// and position every frame, and GUI.Window writes back any position the user drags to.
        /// </summary>
        private Rect _frect = new Rect(80f, 60f, 720f, 560f);
        private Rect _rect = new Rect(40f, 40f, 700f, 560f);
        /// <summary>
        /// Tab captions, translated through L.T when drawn. Their order must match the case numbers
        /// in DrawWindow's switch.
        /// </summary>
        private readonly string[] _tabs = { "Features", "Players", "Name", "Moderation", "Rules", "Weather", "Decor", "Social", "Commands", "Settings" };
        /// <summary>
        /// Typed but unapplied text for all editors in this file. Keys used here are TextRow ids
        /// ("st", "nm", "jl_*"), "num:" plus section/key for NumberRow fields, and section/key for
        /// DrawEntry text fields.
        /// </summary>
        private readonly Dictionary<string, string> _buffers = new Dictionary<string, string>();
        private List<PlayerInfo> _players = new List<PlayerInfo>();
        private string _reason = "";
        private string _muteMin = "10";
        private string _setName = "";
        private string _profileName = "";
        private string _lastReport = "";
        /// <summary>
        /// Ids of features whose settings panel is expanded in the Features tab. Clicking the
        /// Settings button adds or removes an id.
        /// </summary>
        private readonly HashSet<string> _openFeatures = new HashSet<string>();
        /// <summary>
        /// Cache of generated rounded textures, keyed by every argument of Round, so repeated calls
        /// with the same shape and colours reuse one texture.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();
        private float _decoSize = 1f;
        private string _decoMsg = "";
        private string _decoPath = "";
        private string _todoNew = "";
        private string _outfitBuf = "";
        private string _filterNew = "";
        private string _cmdFilter = "";
        private string _friendFilter = "";
        private string _restoreIn = "";
        private string _bdayIn = "";
        private string _chatText = "";
        private string _groupText = "";
        private bool _groupInput;
        private string _codeIn = "";
        private string _nickIn = "";
        private string _groupName = "";
        /// <summary>
        /// Friend ids ticked while a new group is being composed. It is cleared whenever "New
        /// group" or "Cancel" is clicked.
        /// </summary>
        private readonly HashSet<ulong> _groupPick = new HashSet<ulong>();
        private string _setSec = "";
        private string _setSearch = "";

        public static bool IsOpen
        {
            get { return _open || _friendsOpen; }
        }

        public static bool FriendsOpen
        {
            get { return _friendsOpen; }
        }

        /// <summary>
        /// Parses the mute-length field with a comma accepted as the decimal point. An unparsable
        /// value or one below 1 gives the 10-minute default, and large values are capped at 100000.
        /// For example, "2,5" gives 2.5, "0.5" gives 10 and "abc" gives 10.
        /// </summary>
        private float MuteMinutes()
        {
            float minutes;
            return float.TryParse((_muteMin ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out minutes) && minutes >= 1f
                ? Mathf.Min(minutes, 100000f)
                : 10f;
        }

        private void MuteField()
        {
            GUILayout.BeginHorizontal();
            GL("Mute length (minutes)", _label, GUILayout.Width(150f));
            // The field holds at most 6 characters. The raw text stays in _muteMin, and
            // MuteMinutes interprets it each time a mute button is drawn or clicked.
            _muteMin = GUILayout.TextField(_muteMin ?? "", 6, GUILayout.Width(70f));
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Chooses the palette from Season.Halloween and returns at once unless this is the first
        /// call or the flag has flipped. After switching, it clears the skin, the title style and
        /// the Halloween style so EnsureStyles and DrawWindow rebuild them with the new colours.
        /// New colours also produce new cache keys in Round, so new textures are generated.
        /// </summary>
        private void ApplyTheme()
        {
            bool halloween = Season.Halloween;
            if (_themeSet && halloween == _themeHalloween)
                return;
            _themeSet = true;
            _themeHalloween = halloween;
            if (halloween)
            {
                CWin = new Color(0.984f, 0.918f, 0.835f);
                CCard = new Color(0.961f, 0.812f, 0.635f);
                CCardHi = new Color(0.984f, 0.875f, 0.737f);
                CField = new Color(1f, 0.965f, 0.918f);
                CFieldFocus = Color.white;
                CLine = new Color(0.243f, 0.133f, 0.267f);
                // Body text shares the outline colour in both palettes.
                CText = CLine;
                CDim = new Color(0.494f, 0.388f, 0.51f);
                CTab = new Color(0.91f, 0.451f, 0.11f);
                CTabHi = new Color(0.957f, 0.553f, 0.208f);
                CGreen = new Color(0.639f, 0.839f, 0.357f);
                CGreenHi = new Color(0.71f, 0.89f, 0.424f);
                CDanger = new Color(0.78f, 0.25f, 0.3f);
                COffPill = new Color(0.851f, 0.706f, 0.549f);
            }
            else
            {
                CWin = new Color(0.965f, 0.93f, 0.875f);
                CCard = new Color(0.925f, 0.865f, 0.795f);
                CCardHi = new Color(0.96f, 0.88f, 0.8f);
                CField = new Color(0.985f, 0.965f, 0.93f);
                CFieldFocus = Color.white;
                CLine = new Color(0.43f, 0.32f, 0.35f);
                CText = CLine;
                CDim = new Color(0.6f, 0.5f, 0.52f);
                CTab = new Color(0.91f, 0.5f, 0.42f);
                CTabHi = new Color(0.95f, 0.58f, 0.5f);
                CGreen = new Color(0.66f, 0.79f, 0.46f);
                CGreenHi = new Color(0.72f, 0.85f, 0.52f);
                CDanger = new Color(0.82f, 0.42f, 0.38f);
                COffPill = new Color(0.8f, 0.72f, 0.66f);
            }
            // Clearing _skin and _title is what triggers EnsureStyles' rebuild. _halloS is cleared
            // separately because DrawWindow creates it lazily.
            _skin = null;
            _title = null;
            _halloS = null;
        }

        public static void Toggle()
        {
            _open = !_open;
        }

        public static void OpenFriends()
        {
            _friendsOpen = true;
        }

        public static void ToggleFriends()
        {
            _friendsOpen = !_friendsOpen;
        }

        public static void Close()
        {
            _open = false;
            _friendsOpen = false;
        }

        /// <summary>
        /// The menu key toggles the main window only while the player is not typing in a game text
        /// field. Escape is checked only when the menu key was not pressed this frame, and it
        /// closes the friends window first, then the main window on the next press. The friends
        /// window key is checked independently and only when that feature is enabled and a key is
        /// bound.
        /// </summary>
        public void Tick()
        {
            if (!Game.IsTyping() && Input.GetKeyDown(Plugin.MenuKey.Value))
            {
                _open = !_open;
            }
            else if ((_open || _friendsOpen) && Input.GetKeyDown(KeyCode.Escape) && !Game.IsTyping())
            {
                if (_friendsOpen)
                    _friendsOpen = false;
                else
                    _open = false;
            }

            FriendsFeature friends = Plugin.Get<FriendsFeature>();
            if (friends != null && friends.Enabled.Value && friends.WindowKey.Value != KeyCode.None && !Game.IsTyping() && Input.GetKeyDown(friends.WindowKey.Value))
                _friendsOpen = !_friendsOpen;

            // The player list only refreshes while the main window is open, at most once per
            // second. DrawPlayers and DrawModeration both read this cached list.
            if (_open && Time.unscaledTime >= _nextPlayers)
            {
                _nextPlayers = Time.unscaledTime + 1f;
                _players = Game.Players();
            }
        }

        /// <summary>
        /// Builds an antialiased rounded rectangle using a signed distance per pixel. Each pixel
        /// centre is clamped into the inner rectangle inset by radius, so the distance is negative
        /// inside and positive outside. The alpha fades across one pixel, and the outline occupies
        /// lineW pixels inside the edge. Example for 24x24, radius 8, lineW 2 at row 12: x=0 gives
        /// dist -0.5 (outline), x=1 gives -1.5 (outline), x=2 gives -2.5 (fill, inner=1). The
        /// corner pixel (0,0) gives dist about 2.6, so alpha is 0 and it is transparent.
        /// </summary>
        private Texture2D Round(int w, int h, int radius, Color fill, Color line, int lineW)
        {
            // The cache key joins every argument, including the colours' string forms, so a
            // palette change yields different keys.
            string key = string.Concat(w, "x", h, "r", radius, fill, line, lineW);
            Texture2D tex;
            if (_tex.TryGetValue(key, out tex) && tex != null)
                return tex;

            // HideAndDontSave keeps the generated texture out of the scene and out of Unity's
            // unused-asset cleanup. Clamp wrapping stops the edges from bleeding into the opposite
            // side when the texture is sliced.
            tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float px = x + 0.5f;
                    float py = y + 0.5f;
                    float cx = Mathf.Clamp(px, radius, w - radius);
                    float cy = Mathf.Clamp(py, radius, h - radius);
                    float dist = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy)) - radius;
                    // inner uses the distance shifted by lineW, so it reaches 1 only lineW pixels
                    // inside the edge. Lerp from line to fill therefore draws the outline band.
                    // With lineW 0 the fill is used everywhere.
                    float alpha = Mathf.Clamp01(0.5f - dist);
                    float inner = Mathf.Clamp01(0.5f - (dist + lineW));
                    Color color = lineW > 0 ? Color.Lerp(line, fill, inner) : fill;
                    color.a *= alpha;
                    tex.SetPixel(x, y, color);
                }
            }
            // Apply uploads the SetPixel changes to the GPU. Without it the texture would draw
            // blank.
            tex.Apply();
            _tex[key] = tex;
            return tex;
        }

        /// <summary>
        /// Wraps a texture as a nine-sliced style. The border equals the corner radius, so the
        /// corners stay unstretched while the middle scales to any size. The same background is
        /// used for every state, so the style has no hover or press feedback.
        /// </summary>
        private GUIStyle Slice(Texture2D bg, int radius)
        {
            return new GUIStyle
            {
                normal = { background = bg },
                hover = { background = bg },
                active = { background = bg },
                focused = { background = bg },
                border = new RectOffset(radius, radius, radius, radius)
            };
        }

        /// <summary>
        /// Button style based on the current GUI.skin label. EnsureStyles only calls it while
        /// GUI.skin is the themed clone, so the text settings come from the themed label. Each
        /// state uses a 24x24 texture with radius 8 and a 2-pixel outline, sliced with an 8-pixel
        /// border to match the radius.
        /// </summary>
        private GUIStyle Button(Color fill, Color hover, Color text, int size, bool bold)
        {
            var style = new GUIStyle(GUI.skin.label);
            style.normal.background = Round(24, 24, 8, fill, CLine, 2);
            style.hover.background = Round(24, 24, 8, hover, CLine, 2);
            style.active.background = Round(24, 24, 8, hover, CLine, 2);
            style.border = new RectOffset(8, 8, 8, 8);
            style.normal.textColor = text;
            style.hover.textColor = text;
            style.active.textColor = text;
            style.fontSize = size;
            style.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            style.alignment = TextAnchor.MiddleCenter;
            style.padding = new RectOffset(10, 10, 4, 4);
            style.margin = new RectOffset(3, 3, 3, 3);
            return style;
        }

        /// <summary>
        /// Calls ApplyTheme first, so a theme flip that cleared _skin leads straight into a
        /// rebuild. Otherwise it returns once both the skin and the title style exist. It clones
        /// the active skin rather than editing it, so the game's own skin is left untouched.
        /// GUI.skin is switched to the clone while styles are created and restored at the end.
        /// </summary>
        private void EnsureStyles()
        {
            ApplyTheme();
            if (_skin != null && _title != null)
                return;

            // Instantiate gives an independent copy, so changing its window, label and field
            // styles below affects only these menus.
            _skin = UnityEngine.Object.Instantiate(GUI.skin);
            _skin.hideFlags = HideFlags.HideAndDontSave;
            GUISkin previous = GUI.skin;
            GUI.skin = _skin;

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

            // Editing the clone's textField style in place changes every text field drawn under
            // _skin. The focused state gets a white fill with a tab-coloured outline.
            GUIStyle field = _skin.textField;
            field.normal.background = Round(24, 24, 8, CField, CLine, 2);
            field.hover.background = field.normal.background;
            field.focused.background = Round(24, 24, 8, CFieldFocus, CTab, 2);
            field.active.background = field.focused.background;
            field.border = new RectOffset(8, 8, 8, 8);
            field.normal.textColor = CText;
            field.hover.textColor = CText;
            field.focused.textColor = CText;
            field.active.textColor = CText;
            field.fontSize = 14;
            field.padding = new RectOffset(9, 9, 5, 5);
            field.alignment = TextAnchor.MiddleLeft;
            field.clipping = TextClipping.Clip;
            // The text area copies the finished field style and only adds word wrap and top-left
            // alignment. It must be created after the field settings above.
            _skin.textArea = new GUIStyle(field) { wordWrap = true, alignment = TextAnchor.UpperLeft };

            _skin.verticalScrollbar.normal.background = Round(10, 10, 5, CCard, CCard, 0);
            _skin.verticalScrollbar.fixedWidth = 10f;
            _skin.verticalScrollbar.border = new RectOffset(5, 5, 5, 5);
            _skin.verticalScrollbarThumb.normal.background = Round(10, 10, 5, CLine, CLine, 0);
            _skin.verticalScrollbarThumb.fixedWidth = 10f;
            _skin.verticalScrollbarThumb.border = new RectOffset(5, 5, 5, 5);
            _skin.verticalScrollbarUpButton.fixedHeight = 0f;
            _skin.verticalScrollbarDownButton.fixedHeight = 0f;

            // Derived label styles. Each is copied from the themed label and changes only size,
            // weight or colour. _hint uses the dim colour and wraps text.
            _title = new GUIStyle(_skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
            _hint = new GUIStyle(_skin.label) { fontSize = 12, wordWrap = true, alignment = TextAnchor.UpperLeft };
            _hint.normal.textColor = CDim;
            _section = new GUIStyle(_skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
            _label = new GUIStyle(_skin.label);
            _bold = new GUIStyle(_skin.label) { fontStyle = FontStyle.Bold, fontSize = 14 };
            _rich = new GUIStyle(_skin.label) { fontSize = 20, richText = true };
            _richS = new GUIStyle(_skin.label) { richText = true, wordWrap = true };

            // The tab and action button variants differ only in fill, hover fill and text colour.
            // The danger button's hover colour is a fixed constant rather than a palette entry.
            _tabBtn = Button(CCard, CCardHi, CText, 13, true);
            _tabSel = Button(CTab, CTabHi, Color.white, 13, true);
            _btn = Button(CField, Color.white, CText, 13, false);
            _btnOn = Button(CGreen, CGreenHi, CText, 13, true);
            _btnDanger = Button(CDanger, new Color(0.88f, 0.5f, 0.45f), Color.white, 13, true);

            _card = Slice(Round(32, 32, 10, CCard, CCard, 0), 10);
            _card.padding = new RectOffset(14, 14, 10, 10);
            _card.margin = new RectOffset(0, 0, 4, 4);

            // Textures for the custom Switch and Slider controls. Pills are 46x24 with a
            // full-height radius of 12, and knobs and thumbs are 18-pixel circles.
            _sliderTrack = Slice(Round(12, 12, 6, CField, CLine, 2), 6);
            _sliderFill = Slice(Round(12, 12, 6, CGreen, CLine, 2), 6);
            _pillOn = Round(46, 24, 12, CGreen, CLine, 2);
            _pillOff = Round(46, 24, 12, COffPill, CLine, 2);
            _knob = Round(18, 18, 9, Color.white, CLine, 2);
            _thumb = Round(18, 18, 9, CTab, CLine, 2);

            // Restores the skin that was active before the rebuild. Draw sets _skin itself for the
            // duration of the windows.
            GUI.skin = previous;
        }

        /// <summary>
        /// Toggle drawn as a pill with a knob. The pill and knob are painted only on Repaint, and a
        /// MouseDown inside the rect is consumed and reported as the flipped value. The caller is
        /// responsible for writing the result back. The knob sits 3 pixels from the left edge when
        /// off, and 21 pixels from the right edge (its 18-pixel width plus 3) when on.
        /// </summary>
        private bool Switch(bool value, float width = 46f)
        {
            Rect rect = GUILayoutUtility.GetRect(46f, 24f, GUILayout.Width(46f), GUILayout.Height(24f));
            Event evt = Event.current;
            if (evt.type == EventType.Repaint)
            {
                GUI.DrawTexture(rect, value ? _pillOn : _pillOff);
                GUI.DrawTexture(new Rect(value ? rect.xMax - 21f : rect.x + 3f, rect.y + 3f, 18f, 18f), _knob);
            }
            if (evt.type == EventType.MouseDown && rect.Contains(evt.mousePosition))
            {
                evt.Use();
                return !value;
            }
            return value;
        }

        /// <summary>
        /// Horizontal slider with its own control id. MouseDown inside the rect takes hotControl,
        /// so later MouseDrag events keep moving the value even when the pointer leaves the rect,
        /// and MouseUp releases it. The usable track is the width minus 18 pixels, leaving half a
        /// thumb at each end. Example: width 190 gives a track of 172, and a click 95 pixels in
        /// maps to (95-9)/172 = 0.5, so range 0..10 gives 5.
        /// </summary>
        private float Slider(float v, float min, float max, float width = 0f)
        {
            Rect rect = width > 0f
                ? GUILayoutUtility.GetRect(width, 24f, GUILayout.Width(width), GUILayout.Height(24f))
                : GUILayoutUtility.GetRect(60f, 24f, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event evt = Event.current;
            // At least 1, so a very narrow rect cannot cause a divide by zero when mapping the
            // mouse position.
            float track = Mathf.Max(1f, rect.width - 18f);

            switch (evt.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (rect.Contains(evt.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        v = min + Mathf.Clamp01((evt.mousePosition.x - rect.x - 9f) / track) * (max - min);
                        evt.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        v = min + Mathf.Clamp01((evt.mousePosition.x - rect.x - 9f) / track) * (max - min);
                        evt.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        evt.Use();
                    }
                    break;
                case EventType.Repaint:
                {
                    // Guards the min == max case, which would divide by zero. The thumb is then
                    // drawn at the left end.
                    float t = Mathf.Clamp01(Mathf.Approximately(max, min) ? 0f : (v - min) / (max - min));
                    float midY = rect.y + rect.height * 0.5f;
                    var trackRect = new Rect(rect.x + 9f - 3f, midY - 6f, track + 6f, 12f);
                    _sliderTrack.Draw(trackRect, false, false, false, false);
                    // The fill is at least 12 pixels wide so its rounded end shows even at the
                    // minimum. It is capped at the track width.
                    float fill = Mathf.Max(12f, track * t + 6f);
                    _sliderFill.Draw(new Rect(trackRect.x, trackRect.y, Mathf.Min(fill, trackRect.width), trackRect.height), false, false, false, false);
                    GUI.DrawTexture(new Rect(rect.x + 9f + track * t - 9f, midY - 9f, 18f, 18f), _thumb);
                    break;
                }
            }
            // The incoming value is clamped too, so an out-of-range config value is pulled into
            // range as soon as the slider draws.
            return Mathf.Clamp(v, min, max);
        }

        /// <summary>
        /// Translates the caption and uses a fixed height of 28. A width of 0 lets layout size the
        /// button, and a null style falls back to the plain button.
        /// </summary>
        private bool Btn(string text, float width = 0f, GUIStyle style = null)
        {
            text = L.T(text);
            return width > 0f
                ? GUILayout.Button(text, style ?? _btn, GUILayout.Width(width), GUILayout.Height(28f))
                : GUILayout.Button(text, style ?? _btn, GUILayout.Height(28f));
        }

        /// <summary>
        /// Label helpers that route all static text through the L.T translation lookup.
        /// </summary>
        private static void GL(string text, GUIStyle style, params GUILayoutOption[] opts)
        {
            GUILayout.Label(L.T(text), style, opts);
        }

        private static void GL(string text, params GUILayoutOption[] opts)
        {
            GUILayout.Label(L.T(text), opts);
        }

        private void Space(float h)
        {
            GUILayout.Space(h);
        }

        /// <summary>
        /// Runs the body inside a vertical group with the card background. Because the group is
        /// closed after body() returns, an early return inside a lambda body still leaves the
        /// layout balanced.
        /// </summary>
        private void Card(Action body)
        {
            GUILayout.BeginVertical(_card);
            body();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Draws nothing while both windows are closed. Otherwise it builds the styles, swaps in
        /// the themed skin and a uniform scale matrix, then restores both afterwards so other GUI
        /// code is unaffected. Screen sizes are divided by the scale to work in scaled layout
        /// units. Example: a 1280-pixel-wide screen at scale 1.6 gives 800 units, so the width is
        /// min(820, 776) = 776.
        /// </summary>
        public void Draw()
        {
            if (!_open && !_friendsOpen)
                return;

            EnsureStyles();
            GUISkin previousSkin = GUI.skin;
            Matrix4x4 previousMatrix = GUI.matrix;
            GUI.skin = _skin;
            // The user scale setting is held between 0.7 and 1.8 before it is used in the matrix.
            float scale = Mathf.Clamp(Plugin.MenuScale.Value, 0.7f, 1.8f);
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));

            if (_open)
            {
                _rect.width = Mathf.Min(820f, Screen.width / scale - 24f);
                _rect.height = Mathf.Min(580f, Screen.height / scale - 20f);
                // The position clamp keeps the window's left edge at least 200 units from the
                // right screen edge and its top at least 60 units from the bottom, so a
                // dragged-away window stays reachable.
                _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, Screen.width / scale - 200f));
                _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, Screen.height / scale - 60f));
                // Each window has its own fixed id so the two can be open together. The returned
                // rect carries any drag done inside the callback.
                _rect = GUI.Window(1734898548, _rect, DrawWindow, GUIContent.none);
            }
            if (_friendsOpen)
            {
                _frect.width = Mathf.Min(760f, Screen.width / scale - 24f);
                _frect.height = Mathf.Min(600f, Screen.height / scale - 20f);
                _frect.x = Mathf.Clamp(_frect.x, 0f, Mathf.Max(0f, Screen.width / scale - 200f));
                _frect.y = Mathf.Clamp(_frect.y, 0f, Mathf.Max(0f, Screen.height / scale - 60f));
                _frect = GUI.Window(1734898549, _frect, DrawFriendsWindow, GUIContent.none);
            }

            GUI.matrix = previousMatrix;
            GUI.skin = previousSkin;
        }

        /// <summary>
        /// Friends window body: a header with the online count, unread count, close hint and close
        /// button, then DrawFriends inside its own scroll view. The online and unread part is shown
        /// only when the friends feature is enabled.
        /// </summary>
        private void DrawFriendsWindow(int id)
        {
            FriendsFeature friends = Plugin.Get<FriendsFeature>();
            GUILayout.BeginHorizontal();
            Season.TitleIcon();
            GL("Friends", _title);
            if (friends != null && friends.Enabled.Value)
            {
                GL("<color=#4f9a5b>" + friends.OnlineCount + " online</color>" + (friends.Unread > 0 ? "   <color=#e0607e><b>" + friends.Unread + " new</b></color>" : ""), _richS, GUILayout.Width(220f));
            }
            GUILayout.FlexibleSpace();
            KeyCode key = friends != null ? friends.WindowKey.Value : KeyCode.None;
            // The close hint names the friends window key only when one is bound. The Escape
            // handling in Tick always applies.
            GL((key != KeyCode.None ? key + " or " : "") + "Esc closes", _hint, GUILayout.Width(150f));
            if (GUILayout.Button("x", _btn, GUILayout.Width(32f), GUILayout.Height(26f)))
                _friendsOpen = false;
            GUILayout.EndHorizontal();
            Space(6f);
            _fscroll = GUILayout.BeginScrollView(_fscroll, false, false, GUILayout.ExpandHeight(true));
            DrawFriends();
            GUILayout.EndScrollView();
            Season.WindowDeco(_frect, 1);
            // The drag area is the top 40 units at full width. It is registered after the other
            // controls, so the header buttons still get their clicks.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 40f));
        }

        /// <summary>
        /// Main window body in fixed order: the header buttons, any pending _wantTab request, the
        /// tab bar, the settings navigation bar (only on tab 9, outside the scroll view so it stays
        /// put), the scrolling tab content and the footer.
        /// </summary>
        private void DrawWindow(int id)
        {
            GUILayout.BeginHorizontal();
            Season.TitleIcon();
            GL("TogetherPlus", _title);
            GUILayout.FlexibleSpace();
            FriendsFeature friends = Plugin.Get<FriendsFeature>();
            if (friends != null && friends.Enabled.Value)
            {
                if (GUILayout.Button(L.T("Friends") + (friends.Unread > 0 ? " (" + friends.Unread + ")" : ""), _btn, GUILayout.Width(100f), GUILayout.Height(24f)))
                    ToggleFriends();
            }
            if (GUILayout.Button(L.T("What's new"), _btn, GUILayout.Width(110f), GUILayout.Height(24f)))
                WhatsNew.Show();
            if (GUILayout.Button(L.T("Keys") + " (" + Plugin.ShortcutsKey.Value + ")", _btn, GUILayout.Width(100f), GUILayout.Height(24f)))
                Shortcuts.Open = !Shortcuts.Open;
            if (GUILayout.Button(L.T("Website"), _btn, GUILayout.Width(90f), GUILayout.Height(24f)))
            {
                // Any exception from launching the browser is swallowed, so a failure does not
                // break the rest of this frame's window.
                try
                {
                    Application.OpenURL("https://togetherplus.example");
                }
                catch
                {
                }
            }
            if (GUILayout.Button(L.T("Support Discord"), _btnOn, GUILayout.Width(140f), GUILayout.Height(24f)))
            {
                try
                {
                    Application.OpenURL("https://discord.example/togetherplus");
                }
                catch
                {
                }
            }
            GUILayout.EndHorizontal();
            Space(4f);

            // Applies a tab requested through the static _wantTab, and resets the scroll so the
            // new tab starts at the top.
            if (_wantTab >= 0)
            {
                _tab = _wantTab;
                _wantTab = -1;
                _scroll = Vector2.zero;
            }

            GUILayout.BeginHorizontal();
            for (int i = 0; i < _tabs.Length; i++)
            {
                // Clicking any tab, including the current one, also resets the scroll position.
                if (GUILayout.Button(L.T(_tabs[i]), i == _tab ? _tabSel : _tabBtn, GUILayout.Height(32f)))
                {
                    _tab = i;
                    _scroll = Vector2.zero;
                }
            }
            GUILayout.EndHorizontal();
            Space(6f);

            // Drawn before BeginScrollView, so the search box and group dropdown stay visible
            // while the settings list scrolls.
            if (_tab == 9)
                DrawSettingsNav();

            _scroll = GUILayout.BeginScrollView(_scroll, false, false, GUILayout.ExpandHeight(true));
            switch (_tab)
            {
                case 0: DrawFeatures(); break;
                case 1: DrawPlayers(); break;
                case 2: DrawName(); break;
                case 3: DrawModeration(); break;
                case 4: DrawRules(); break;
                case 5: DrawWeather(); break;
                case 6: DrawCamp(); break;
                case 7: DrawSocial(); break;
                case 8: DrawCommands(); break;
                case 9: DrawSettings(); break;
            }
            GUILayout.EndScrollView();
            Space(4f);

            GUILayout.BeginHorizontal();
            if (Season.Halloween)
            {
                // The Halloween label style is created on first use. ApplyTheme clears it when the
                // theme changes.
                GUIStyle halloStyle = _halloS ?? (_halloS = new GUIStyle(_richS) { wordWrap = false });
                GL("<color=#e8731c><b>Happy Halloween!</b></color>", halloStyle, GUILayout.Width(150f));
            }
            GL("Tip: the Commands tab lists all chat commands.", _hint);
            GL("v1.4.4  |  " + Plugin.MenuKey.Value + " or Esc closes", _hint, GUILayout.Width(215f));
            GUILayout.EndHorizontal();
            Season.WindowDeco(_rect, 0);
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 40f));
        }

        /// <summary>
        /// One card per registered feature, with an on/off switch, a title and description, and an
        /// optional expandable settings panel. A settings button appears only when some config key
        /// lives in the section Plugin.Sec returns for the feature's title. An expanded join/leave
        /// feature gets its dedicated editor first, and the Custom set keeps DrawSection from
        /// repeating those keys.
        /// </summary>
        private void DrawFeatures()
        {
            foreach (Feature feature in Plugin.Features)
            {
                // Copied into a local so the card lambda refers to this feature.
                Feature f = feature;
                Card(() =>
                {
                    GUILayout.BeginHorizontal();
                    bool enabled = Switch(f.Enabled.Value);
                    // The config entry is written only when the switch actually flipped, so the
                    // setting is not reassigned every frame.
                    if (enabled != f.Enabled.Value)
                        f.Enabled.Value = enabled;
                    GUILayout.BeginVertical();
                    GL(f.Title, _bold);
                    GL(f.Description, _hint);
                    GUILayout.EndVertical();
                    GUILayout.FlexibleSpace();
                    bool isOpen = _openFeatures.Contains(f.Id);
                    bool hasSettings = Plugin.Settings.Keys.Any(k => k.Section == Plugin.Sec(f.Title));
                    if (hasSettings && Btn(isOpen ? "Settings  ^" : "Settings  v", 100f))
                    {
                        if (isOpen)
                            _openFeatures.Remove(f.Id);
                        else
                            _openFeatures.Add(f.Id);
                    }
                    GUILayout.EndHorizontal();
                    if (hasSettings && _openFeatures.Contains(f.Id))
                    {
                        Space(4f);
                        var joinLeave = f as JoinLeaveFeature;
                        if (joinLeave != null)
                            DrawJoinLeave(joinLeave);
                        DrawSection(Plugin.Sec(f.Title));
                    }
                });
            }

            // Quick-action buttons, each shown only when its feature exists and is enabled. The
            // captions reflect the current on/off state of each action.
            Space(8f);
            GUILayout.BeginHorizontal();
            CameraFeature camera = Plugin.Get<CameraFeature>();
            if (camera != null && camera.Enabled.Value && Btn(camera.FreecamActive ? "Exit freecam" : "Start freecam"))
                camera.ToggleFreecam();
            TeleportFeature teleport = Plugin.Get<TeleportFeature>();
            if (teleport != null && teleport.Enabled.Value && Btn("Back to last position"))
                teleport.Back();
            ScreenshotFeature screenshot = Plugin.Get<ScreenshotFeature>();
            if (screenshot != null && screenshot.Enabled.Value && Btn(ScreenshotFeature.Active ? "Leave screenshot mode" : "Screenshot mode"))
                screenshot.Toggle();
            FirstPersonFeature firstPerson = Plugin.Get<FirstPersonFeature>();
            if (firstPerson != null && firstPerson.Enabled.Value && Btn(FirstPersonFeature.Active ? "Leave first person" : "First person"))
                firstPerson.Toggle();
            FishingFeature fishing = Plugin.Get<FishingFeature>();
            if (fishing != null && fishing.Enabled.Value && Btn(fishing.IsOn ? "Stop AFK fishing" : "Start AFK fishing"))
                fishing.Toggle();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Lists the cached _players snapshot from Tick, one card per player, with teleport,
        /// favourite, friend and moderation actions. An empty list shows a hint and returns before
        /// anything else. The kick/ban reason and mute length fields appear only for players whose
        /// moderation rank is above 0.
        /// </summary>
        private void DrawPlayers()
        {
            TeleportFeature tp = Plugin.Get<TeleportFeature>();
            JoinLeaveFeature joinLeave = Plugin.Get<JoinLeaveFeature>();
            if (_players.Count == 0)
            {
                GL("Nobody here (join a lobby first).", _hint);
                return;
            }
            GL("Players in this lobby (" + _players.Count + ")", _section);

            ModerationFeature moderation = Plugin.Get<ModerationFeature>();
            if (moderation != null && moderation.Enabled.Value && moderation.MyRank > 0)
            {
                GUILayout.BeginHorizontal();
                GL("Reason (kick / ban)", _label, GUILayout.Width(150f));
                _reason = GUILayout.TextField(_reason ?? "", 100, GUILayout.Width(380f));
                GUILayout.EndHorizontal();
                MuteField();
            }

            foreach (PlayerInfo player in _players)
            {
                PlayerInfo pl = player;
                Card(() =>
                {
                    GUILayout.BeginHorizontal();
                    string name = string.IsNullOrEmpty(pl.Name) ? "(unknown)" : pl.Name;
                    GL(pl.IsSelf ? name + "  <color=#c9bfae>(you)</color>" : name, _bold, GUILayout.Width(210f));
                    if (!pl.IsSelf)
                    {
                        // With teleport missing or disabled, GUI.enabled is false and the two
                        // buttons return false, so tp is never dereferenced through them.
                        // GUI.enabled is set back to true before the friend buttons.
                        GUI.enabled = tp != null && tp.Enabled.Value;
                        if (Btn("Teleport", 84f))
                            tp.TeleportTo(pl);
                        bool favorite = tp != null && tp.IsFavorite(pl.Name);
                        if (Btn(favorite ? "Favorite: yes" : "Favorite", 112f) && tp != null && !string.IsNullOrEmpty(pl.Name))
                            tp.ToggleFavorite(pl.Name);
                        GUI.enabled = true;

                        FriendsFeature friends = Plugin.Get<FriendsFeature>();
                        ulong steamId;
                        // TryParse leaves steamId at 0 when the id is missing or not numeric, and
                        // the check below then hides every friend button for that player.
                        ulong.TryParse(pl.SteamId, out steamId);
                        if (friends != null && friends.Enabled.Value && steamId != 0UL)
                        {
                            // Checked in priority order: already a friend shows a static label, a
                            // pending outgoing request can be cancelled, a pending incoming
                            // request can be accepted, and otherwise a request can be sent.
                            if (friends.Get(steamId) != null)
                            {
                                GUILayout.Label("Friend", _btnOn, GUILayout.Width(96f));
                            }
                            else if (friends.Outgoing.ContainsKey(steamId))
                            {
                                if (Btn("Request sent", 120f))
                                    friends.CancelRequest(steamId);
                            }
                            else if (friends.Incoming.ContainsKey(steamId))
                            {
                                if (Btn("Accept friend", 120f, _btnOn))
                                    friends.AcceptRequest(steamId);
                            }
                            else if (Btn("Add friend", 110f))
                            {
                                friends.SendRequest(pl.SteamId, pl.Name);
                            }
                        }
                    }
                    GUILayout.EndHorizontal();

                    // Moderation line. It shows the role and a history summary for others, plus
                    // action buttons when the viewer has rank 1 or more.
                    ModerationFeature mod = Plugin.Get<ModerationFeature>();
                    if (mod != null && mod.Enabled.Value)
                    {
                        int theirRank = mod.RankOf(pl.SteamId);
                        int myRank = mod.MyRank;
                        string history = pl.IsSelf ? null : ModLog.History(pl.SteamId);
                        GL("Role: <b>" + ModerationFeature.RoleLabel(pl.IsSelf ? myRank : theirRank) + "</b>"
                           + (history != null ? "   <color=#e08a7a>History: " + history + "</color>" : (pl.IsSelf ? "" : "   History: clean")), _hint);
                        if (myRank > 0)
                        {
                            bool muted = mod.IsMuted(pl.SteamId);
                            // Acting needs a strictly higher rank than the target's, and the
                            // target must be below rank 3. Example: my rank 2 against their rank 1
                            // allows it, and rank 2 against rank 2 does not. Each button adds its
                            // own CanMute, CanKick or CanBan check on top.
                            bool canAct = !pl.IsSelf && myRank > theirRank && theirRank < 3;
                            GUILayout.BeginHorizontal();
                            GUI.enabled = canAct && mod.CanMute(myRank);
                            // The caption shows the current mute length rounded to whole minutes.
                            // The click uses the unrounded MuteMinutes value.
                            if (Btn(muted ? "Unmute" : "Mute " + Mathf.RoundToInt(MuteMinutes()) + "m", 90f))
                            {
                                if (muted)
                                    mod.Unmute(pl);
                                else
                                    mod.Mute(pl, MuteMinutes());
                            }
                            GUI.enabled = canAct && mod.CanKick(myRank);
                            if (Btn("Kick", 60f, _btnDanger))
                                mod.Kick(pl, false, _reason);
                            GUI.enabled = canAct && mod.CanKick(myRank) && mod.CanBan(myRank);
                            if (Btn("Ban", 56f, _btnDanger))
                                mod.Kick(pl, true, _reason);
                            GUI.enabled = mod.IsHostSelf && !pl.IsSelf;
                            // Only the host can change roles, and each click cycles the rank
                            // through (rank+1) % 3: 0 to 1, 1 to 2, 2 back to 0.
                            if (Btn("Role: " + ModerationFeature.RoleLabel(theirRank) + " >", 130f))
                                mod.SetRole(pl, (theirRank + 1) % 3);
                            GUI.enabled = true;
                            GUILayout.EndHorizontal();
                        }
                    }
                });
            }

            if (tp != null)
            {
                Space(6f);
                // Favourites are shown by name, or a dash when there are none.
                GL("Favorites: " + (tp.Favorites.Count == 0 ? "-" : string.Join(", ", tp.Favorites.ToArray())), _hint);
            }
        }

        /// <summary>
        /// Single-line editor whose text lives in _buffers under key until Set is clicked. It
        /// starts from current when no buffer exists, and Set is highlighted while the text differs
        /// from current. On apply the buffer is dropped, so the next frame shows the config value
        /// again. The method only returns the text and the apply flag; the caller writes the
        /// setting.
        /// </summary>
        private string TextRow(string key, string label, string current, float fieldWidth, out bool apply)
        {
            string buffer;
            if (!_buffers.TryGetValue(key, out buffer))
                buffer = current;
            GUILayout.BeginHorizontal();
            GL(label, _label, GUILayout.Width(120f));
            // The field holds at most 60 characters.
            string text = GUILayout.TextField(buffer, 60, GUILayout.Width(fieldWidth));
            _buffers[key] = text;
            apply = Btn("Set", 60f, text != current ? _btnOn : _btn);
            GUILayout.EndHorizontal();
            if (apply)
                _buffers.Remove(key);
            return text;
        }

        /// <summary>
        /// Strips any leading '#' and adds exactly one, so "ff0000", "#ff0000" and null all reach
        /// TryParseHtmlString in a uniform form. A null or invalid value gives the fallback colour.
        /// </summary>
        private Color HexColor(string hex, Color fallback)
        {
            Color color;
            return ColorUtility.TryParseHtmlString("#" + (hex ?? "").TrimStart('#'), out color) ? color : fallback;
        }

        /// <summary>
        /// Step size from the width of a float range: 20 or more gives 1, 4 or more gives 0.1, and
        /// anything smaller gives 0.05. Examples: 0..100 gives 1, 0..10 gives 0.1, 0..1 gives 0.05.
        /// </summary>
        private static float StepFor(float min, float max)
        {
            float range = max - min;
            return range >= 20f ? 1f : (range >= 4f ? 0.1f : 0.05f);
        }

        /// <summary>
        /// Rounds to the nearest step counted from min, then rounds to the step's decimal places to
        /// remove float noise, then clamps. Example with min 0 and step 0.05: 0.337/0.05 = 6.74,
        /// which rounds to 7, giving 0.35000001 and then 0.35 after two-decimal rounding.
        /// </summary>
        private static float Snap(float v, float min, float max, float step)
        {
            v = Mathf.Round((v - min) / step) * step + min;
            v = (float)Math.Round(v, step >= 1f ? 0 : (step >= 0.1f ? 1 : 2));
            return Mathf.Clamp(v, min, max);
        }

        /// <summary>
        /// Numeric editor made of a minus button, slider, plus button and text box, all bound to
        /// the same value. Every button or slider change snaps to the step and drops the typed
        /// buffer, so the box shows the new value. The typed text is kept only while the box has
        /// focus; otherwise the box shows v formatted to the step's decimals.
        /// </summary>
        private float NumberRow(string key, float v, float min, float max, float step)
        {
            string format = step >= 1f ? "0" : (step >= 0.1f ? "0.0" : "0.00");
            if (Btn("-", 28f))
            {
                v = Snap(v - step, min, max, step);
                _buffers.Remove("num:" + key);
            }
            float slid = Slider(v, min, max, 190f);
            // The slider returns the input clamped, so this test only passes after a real drag or
            // click. Approximately avoids re-snapping on float noise.
            if (!Mathf.Approximately(slid, v))
            {
                v = Snap(slid, min, max, step);
                _buffers.Remove("num:" + key);
            }
            if (Btn("+", 28f))
            {
                v = Snap(v + step, min, max, step);
                _buffers.Remove("num:" + key);
            }

            // The control name lets the code tell whether this particular box has keyboard focus.
            // Keys are unique per setting, so two number rows never share a name.
            string control = "num:" + key;
            string shown;
            bool focused = GUI.GetNameOfFocusedControl() == control;
            if (!focused || !_buffers.TryGetValue(control, out shown))
                shown = v.ToString(format, CultureInfo.InvariantCulture);
            GUI.SetNextControlName(control);
            string typed = GUILayout.TextField(shown, 8, GUILayout.Width(62f));
            if (focused)
                _buffers[control] = typed;
            float parsed;
            // A typed value is used only when the text changed and parses, with a comma accepted
            // as the decimal point. It is rounded to 0 or 2 decimals and clamped but not snapped
            // to the step. Example on range 0..10 with step 0.1: "3,456" gives 3.46.
            if (typed != shown && float.TryParse(typed.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                v = Mathf.Clamp((float)Math.Round(parsed, step >= 1f ? 0 : 2), min, max);
            return v;
        }

        /// <summary>
        /// Labelled slider row with the value printed using fmt. ColorEditor uses it for the R, G
        /// and B channels.
        /// </summary>
        private float SliderRow(string label, float v, float min, float max, string fmt)
        {
            GUILayout.BeginHorizontal();
            GL(label, _label, GUILayout.Width(22f));
            v = Slider(v, min, max);
            GL(v.ToString(fmt, CultureInfo.InvariantCulture), _label, GUILayout.Width(40f));
            GUILayout.EndHorizontal();
            return v;
        }

        /// <summary>
        /// Hex colour editor: a swatch, the hex text, and 0..255 sliders for R, G and B. An
        /// unparsable hex starts from white, and alpha is dropped. It returns the input string
        /// unchanged unless the slider values produce a different RGB hex. The callers' string
        /// compares therefore write only after a real edit, and the input's original spelling, such
        /// as lowercase or a '#' prefix, survives untouched.
        /// </summary>
        private string ColorEditor(string title, string hex)
        {
            Color color = HexColor(hex, Color.white);
            GUILayout.BeginHorizontal();
            GL(title, _label, GUILayout.Width(60f));
            Rect swatch = GUILayoutUtility.GetRect(44f, 24f, GUILayout.Width(44f), GUILayout.Height(24f));
            Color previous = GUI.color;
            GUI.color = color;
            // A white rounded texture tinted through GUI.color gives a swatch of any colour from
            // one cached texture. GUI.color is restored right after.
            GUI.DrawTexture(swatch, Round(16, 16, 4, Color.white, Color.white, 0));
            GUI.color = previous;
            GL("#" + ColorUtility.ToHtmlStringRGB(color), _hint, GUILayout.Width(70f));
            GUILayout.EndHorizontal();

            float r = color.r * 255f;
            float g = color.g * 255f;
            float b = color.b * 255f;
            r = SliderRow("R", r, 0f, 255f, "0");
            g = SliderRow("G", g, 0f, 255f, "0");
            b = SliderRow("B", b, 0f, 255f, "0");
            // Channels are rounded to whole 0..255 steps before converting back, so the hex
            // compare below is not upset by fractional slider positions.
            var edited = new Color(Mathf.Round(r) / 255f, Mathf.Round(g) / 255f, Mathf.Round(b) / 255f);
            string result = ColorUtility.ToHtmlStringRGB(edited);
            return result == ColorUtility.ToHtmlStringRGB(color) ? hex : result;
        }

        /// <summary>
        /// Name tab: live previews, status buttons and text, clock and status colours, chat
        /// timestamp options, and the name gradient. It draws nothing when the status feature is
        /// missing and only a hint when it is disabled.
        /// </summary>
        private void DrawName()
        {
            StatusFeature st = Plugin.Get<StatusFeature>();
            if (st == null)
                return;
            if (!st.Enabled.Value)
            {
                GL("Turn \"Status & name tag\" on in the Features tab first.", _hint);
                return;
            }

            GL("Preview", _section);
            Card(() =>
            {
                StatusFeature.Deco deco = st.OwnDeco();
                string self = Game.SelfName();
                ChatFeature chat = Plugin.Get<ChatFeature>();
                // A timestamp is prefixed to the first preview only when the chat feature is
                // enabled and timestamps are on.
                string stamp = chat != null && chat.Enabled.Value && chat.Timestamps.Value ? chat.Stamp(DateTime.Now) + " " : "";
                PreviewRow("With TogetherPlus", stamp + (st.ShowInChat.Value ? StatusFeature.Compose(self, deco, Time.unscaledTime, "", null, true, false) : self) + "<color=#d9d2d3>: hello!</color>");
                string wire = st.WireName(self);
                // Rewrites "<#RRGGBB>" tags in the wire name into IMGUI "<color=#RRGGBB>" tags so
                // the preview label can render them. A null wire name falls back to the plain self
                // name.
                PreviewRow("Chat without the mod", (wire != null ? Regex.Replace(wire, "<#([0-9A-Fa-f]{6})>", "<color=#$1>") : self) + "<color=#d9d2d3>: hello!</color>");
                string tag = st.TagWire(self);
                PreviewRow("Name tag (everybody)", tag != null ? SocialFeature.PreviewRich(tag) : self);
                Space(4f);
                GUILayout.BeginHorizontal();
                bool showOwn = Switch(st.ShowOwnTag.Value);
                if (showOwn != st.ShowOwnTag.Value)
                    st.ShowOwnTag.Value = showOwn;
                GL("Show my own name tag above my head (only on my screen)", _label);
                GUILayout.EndHorizontal();
            });

            GL("Status and name", _section);
            Card(() =>
            {
                GUILayout.BeginHorizontal();
                if (Btn("Away (AFK)"))
                    st.ToggleAfk("");
                if (Btn("Be right back (BRB)"))
                    st.ToggleBrb("");
                DndFeature dnd = Plugin.Get<DndFeature>();
                if (dnd != null && dnd.Enabled.Value)
                {
                    if (Btn(DndFeature.Active ? "Do not disturb: " + Mathf.CeilToInt(DndFeature.MinutesLeft) + " min (end)" : "Do not disturb", 0f, DndFeature.Active ? _btnOn : null))
                        dnd.Toggle();
                }
                GUILayout.EndHorizontal();

                bool apply;
                string status = TextRow("st", "Status text", st.CustomStatus.Value, 330f, out apply);
                if (apply)
                    st.CustomStatus.Value = status;
                // The override is shown with every angle-bracket tag stripped, so the user edits
                // plain text even if the stored value contains markup.
                string name = TextRow("nm", "Name override", Regex.Replace(st.DisplayNameOverride.Value ?? "", "<[^>]*>", ""), 330f, out apply);
                if (apply)
                    st.DisplayNameOverride.Value = name;

                GUILayout.BeginHorizontal();
                GUILayout.Space(124f);
                if (Btn("Clear status", 120f))
                {
                    st.CustomStatus.Value = "";
                    // Clearing a value also drops its TextRow buffer. Otherwise the field would
                    // keep showing the old typed text.
                    _buffers.Remove("st");
                }
                if (Btn("Reset name", 120f))
                {
                    // Resetting the name also turns the gradient off.
                    st.DisplayNameOverride.Value = "";
                    st.UseGradient.Value = false;
                    _buffers.Remove("nm");
                }
                GUILayout.EndHorizontal();
                GL("Also works with /status <text> and /setname <name>.", _hint);
            });

            GL("Clock and status colour", _section);
            Card(() =>
            {
                GUILayout.BeginHorizontal();
                GUILayout.BeginVertical(GUILayout.Width(300f));
                string clock = ColorEditor("Clock", st.ClockHex.Value);
                if (clock != st.ClockHex.Value)
                    st.ClockHex.Value = clock;
                GUILayout.EndVertical();
                GUILayout.Space(14f);
                GUILayout.BeginVertical(GUILayout.Width(300f));
                string statusColor = ColorEditor("Status", st.StatusHex.Value);
                if (statusColor != st.StatusHex.Value)
                    st.StatusHex.Value = statusColor;
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
                // Writes fixed default hex strings for both colours.
                if (Btn("Reset colours", 140f))
                {
                    st.ClockHex.Value = "8FD3FF";
                    st.StatusHex.Value = "F6C177";
                }
            });

            // Timestamp card, shown whenever the chat feature exists. A return inside the card
            // lambda only ends the lambda, and Card still closes its group.
            ChatFeature ch = Plugin.Get<ChatFeature>();
            if (ch != null)
            {
                GL("Chat timestamp", _section);
                Card(() =>
                {
                    if (!ch.Enabled.Value)
                    {
                        GL("Turn \"Chat\" on in the Features tab first.", _hint);
                        return;
                    }
                    GUILayout.BeginHorizontal();
                    GL("Show time", _label, GUILayout.Width(120f));
                    bool show = Switch(ch.Timestamps.Value);
                    if (show != ch.Timestamps.Value)
                        ch.Timestamps.Value = show;
                    GUILayout.EndHorizontal();
                    if (!ch.Timestamps.Value)
                        return;

                    GUILayout.BeginHorizontal();
                    GL("Format", _label, GUILayout.Width(120f));
                    string format = ch.TimestampFormat.Value ?? "HH:mm";
                    // The format strings are .NET DateTime patterns: "HH:mm", "HH:mm:ss", or
                    // 12-hour "h:mm tt" with the AM/PM designator. The current one is highlighted.
                    // A null format is treated as "HH:mm" for highlighting.
                    if (Btn("24h", 70f, format == "HH:mm" ? _btnOn : _btn))
                        ch.TimestampFormat.Value = "HH:mm";
                    if (Btn("24h + sec", 100f, format == "HH:mm:ss" ? _btnOn : _btn))
                        ch.TimestampFormat.Value = "HH:mm:ss";
                    if (Btn("12h", 70f, format == "h:mm tt" ? _btnOn : _btn))
                        ch.TimestampFormat.Value = "h:mm tt";
                    GUILayout.EndHorizontal();

                    GUILayout.BeginHorizontal();
                    GL("Brackets", _label, GUILayout.Width(120f));
                    string brackets = ch.TimestampBrackets.Value ?? "";
                    // The empty option means no brackets and is labelled "none" on a wider button.
                    // Each other option is the pair of bracket characters.
                    foreach (string option in new[] { "", "[]", "()", "<>", "{}" })
                    {
                        if (Btn(option.Length == 0 ? "none" : option, option.Length == 0 ? 70 : 50, brackets == option ? _btnOn : _btn))
                            ch.TimestampBrackets.Value = option;
                    }
                    GUILayout.EndHorizontal();

                    GUILayout.BeginHorizontal();
                    GUILayout.BeginVertical(GUILayout.Width(300f));
                    string color = ColorEditor("Colour", ch.TimestampColor.Value);
                    if (color != ch.TimestampColor.Value)
                        ch.TimestampColor.Value = color;
                    GUILayout.EndVertical();
                    GUILayout.Space(14f);
                    GUILayout.BeginVertical();
                    if (Btn("Same as clock", 150f))
                        ch.TimestampColor.Value = st.ClockHex.Value;
                    if (Btn("Grey (default)", 150f))
                        ch.TimestampColor.Value = "9AA0A6";
                    GUILayout.EndVertical();
                    GUILayout.EndHorizontal();
                    PreviewRow("Chat", ch.Stamp(DateTime.Now) + " " + Game.SelfName() + "<color=#d9d2d3>: hello!</color>");
                });
            }

            GL("Colour gradient", _section);
            Card(() =>
            {
                GUILayout.BeginHorizontal();
                GL("Gradient", _label, GUILayout.Width(120f));
                // These three switches assign their result straight back to the config entry.
                st.UseGradient.Value = Switch(st.UseGradient.Value);
                GUILayout.Space(20f);
                GL("Rainbow", _label, GUILayout.Width(70f));
                st.GradientRainbow.Value = Switch(st.GradientRainbow.Value);
                GUILayout.Space(20f);
                GL("Animated", _label, GUILayout.Width(80f));
                st.GradientScroll.Value = Switch(st.GradientScroll.Value);
                GUILayout.EndHorizontal();

                // The speed slider appears only for the animated gradient, with a range of 0.05 to
                // 3.
                if (st.GradientScroll.Value)
                {
                    GUILayout.BeginHorizontal();
                    GL("Speed", _label, GUILayout.Width(120f));
                    st.GradientSpeed.Value = Slider(st.GradientSpeed.Value, 0.05f, 3f, 300f);
                    GL(st.GradientSpeed.Value.ToString("0.00", CultureInfo.InvariantCulture), _label, GUILayout.Width(44f));
                    GUILayout.EndHorizontal();
                }

                Space(4f);
                GL("Presets", _hint);
                GUILayout.BeginHorizontal();
                // A preset writes both hex colours from its row and also turns the gradient on.
                foreach (string[] preset in Presets)
                {
                    if (Btn(preset[0]))
                    {
                        st.GradientStart.Value = preset[1];
                        st.GradientEnd.Value = preset[2];
                        st.UseGradient.Value = true;
                    }
                }
                GUILayout.EndHorizontal();
                Space(4f);

                // In rainbow mode the lambda returns early, hiding the start and end colour
                // editors.
                if (st.GradientRainbow.Value)
                {
                    GL("Rainbow uses all colours, start / end colour are not needed.", _hint);
                    return;
                }

                GUILayout.BeginHorizontal();
                GUILayout.BeginVertical(GUILayout.Width(300f));
                string start = ColorEditor("Start", st.GradientStart.Value);
                if (start != st.GradientStart.Value)
                    st.GradientStart.Value = start;
                GUILayout.EndVertical();
                GUILayout.Space(14f);
                GUILayout.BeginVertical(GUILayout.Width(300f));
                string end = ColorEditor("End", st.GradientEnd.Value);
                if (end != st.GradientEnd.Value)
                    st.GradientEnd.Value = end;
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
            });
        }

        /// <summary>
        /// Moderation tab. A status card shows the role and the global chat lock, with a toggle for
        /// the host. Below it come the reason and mute inputs, one action card per other player,
        /// the ban list (host only) and the recent audit log.
        /// </summary>
        private void DrawModeration()
        {
            ModerationFeature m = Plugin.Get<ModerationFeature>();
            if (m == null || !m.Enabled.Value)
            {
                GL("Turn the Moderation feature on in the Features tab first.", _hint);
                return;
            }
            bool host = m.IsHostSelf;
            int rank = m.MyRank;

            Card(() =>
            {
                GL("Your role: " + ModerationFeature.RoleName(rank) + (host ? "  (you are the host)" : ""), _bold);
                GL("The host's game blocks locked / muted messages, so it works for players without the mod too. The host must run TogetherPlus.", _hint);
                Space(4f);
                if (host)
                {
                    GUILayout.BeginHorizontal();
                    bool locked = Switch(m.LockActive);
                    if (locked != m.LockActive)
                        m.SetLock(locked);
                    GL("Global chat locked (only you can write there)", _label);
                    GUILayout.EndHorizontal();
                }
                else
                {
                    GL("Global chat: " + (m.LockActive ? "<color=#e08a7a>LOCKED by the host</color>" : "open"), _label);
                }
            });

            GL("Players", _section);
            GUILayout.BeginHorizontal();
            GL("Reason (kick / ban)", _label, GUILayout.Width(150f));
            _reason = GUILayout.TextField(_reason ?? "", 100, GUILayout.Width(380f));
            GUILayout.EndHorizontal();
            MuteField();

            // The local player is skipped. Rank and mute state are read once per player before the
            // card, and the lambda uses those values.
            foreach (PlayerInfo player in _players)
            {
                if (player.IsSelf)
                    continue;
                PlayerInfo pl = player;
                int pr = m.RankOf(pl.SteamId);
                bool muted = m.IsMuted(pl.SteamId);
                Card(() =>
                {
                    GUILayout.BeginHorizontal();
                    GL((string.IsNullOrEmpty(pl.Name) ? "(unknown)" : pl.Name)
                       + (pr > 0 ? "  <color=#d6a06a>[" + ModerationFeature.RoleName(pr) + "]</color>" : "")
                       + (muted ? "  <color=#e08a7a>(muted)</color>" : ""), _bold, GUILayout.Width(200f));
                    // The same rank rule as the Players tab: a strictly higher rank than the
                    // target and a target rank below 3.
                    bool canAct = rank > pr && pr < 3;
                    GUI.enabled = canAct && m.CanMute(rank);
                    if (Btn(muted ? "Unmute" : "Mute " + Mathf.RoundToInt(MuteMinutes()) + "m", 90f))
                    {
                        if (muted)
                            m.Unmute(pl);
                        else
                            m.Mute(pl, MuteMinutes());
                    }
                    GUI.enabled = canAct && m.CanKick(rank);
                    if (Btn("Kick", 56f, _btnDanger))
                        m.Kick(pl, false, _reason);
                    GUI.enabled = canAct && m.CanKick(rank) && m.CanBan(rank);
                    if (Btn("Ban", 52f, _btnDanger))
                        m.Kick(pl, true, _reason);
                    GUI.enabled = host;
                    // Host only. Cycles the role through (rank+1) % 3.
                    if (Btn("Role: " + ModerationFeature.RoleName(pr), 100f))
                        m.SetRole(pl, (pr + 1) % 3);
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                });
            }

            if (host)
            {
                Space(6f);
                GL("Ban list (" + m.Bans.Count + ")", _section);
                if (m.Bans.Count == 0)
                    GL("Nobody is banned.", _hint);
                // Iterates over a copied list, so the loop is not enumerating Bans itself while
                // Unban runs from a click.
                foreach (ModerationFeature.BanEntry entry in m.Bans.ToList())
                {
                    ModerationFeature.BanEntry be = entry;
                    Card(() =>
                    {
                        GUILayout.BeginHorizontal();
                        GUILayout.BeginVertical();
                        GL(be.Name + "  <color=#9a8286>" + be.Id + "</color>", _bold);
                        GL("Reason: " + be.Reason + "   |   by " + be.By + ", " + be.Date, _hint);
                        GUILayout.EndVertical();
                        if (Btn("Unban", 70f))
                            m.Unban(be.Id);
                        GUILayout.EndHorizontal();
                    });
                }
            }

            Space(6f);
            GL("Audit log (" + ModLog.Count + " entries, saved across lobbies)", _section);
            // Shows at most the 60 entries that ModLog.Recent returns, while the heading shows the
            // full count.
            List<ModLog.Entry> recent = ModLog.Recent(60);
            if (recent.Count == 0)
                GL("Nothing yet. The host's game records every mute, kick, ban, role change and chat lock here.", _hint);
            foreach (ModLog.Entry entry in recent)
                GL("<color=#9a8286>" + entry.Time + "</color>   " + ModLog.Pretty(entry), _label);
            Space(4f);
            GL("Chat commands: /lockglobal  /role  /mute  /unmute  /mutes  /kick  /ban  /bans  /unban", _hint);
        }

        /// <summary>
        /// Rules tab. The host edits a multi-line buffer and can save and send it, show it in chat,
        /// or undo. Other players see the numbered list read from the moderation feature. Both
        /// paths need the moderation feature enabled.
        /// </summary>
        private void DrawRules()
        {
            ModerationFeature m = Plugin.Get<ModerationFeature>();
            if (m == null || !m.Enabled.Value)
            {
                GL("Turn the Moderation feature on in the Features tab first.", _hint);
                return;
            }

            if (m.IsHostSelf)
            {
                Card(() =>
                {
                    GL("Lobby rules", _bold);
                    GL("One rule per line (max 15). Everybody who runs the mod can show them with /rules, players without the mod get them when they type !rules in the chat.", _hint);
                    // The buffer loads lazily from the saved rules on first draw and then persists
                    // across frames until it is saved or undone.
                    if (_rulesBuf == null)
                        _rulesBuf = m.RulesText;
                    // The text area holds at most 1500 characters. Any change marks the buffer
                    // dirty, which highlights Save and shows Undo.
                    string text = GUILayout.TextArea(_rulesBuf, 1500, GUILayout.MinHeight(170f));
                    if (text != _rulesBuf)
                    {
                        _rulesBuf = text;
                        _rulesDirty = true;
                    }
                    GUILayout.BeginHorizontal();
                    if (Btn("Save and send to everybody", 230f, _rulesDirty ? _btnOn : _btn))
                    {
                        // After saving, the buffer is reloaded from RulesText, so the editor shows
                        // the stored form of the rules rather than the raw typed text.
                        m.SaveRules(_rulesBuf);
                        _rulesBuf = m.RulesText;
                        _rulesDirty = false;
                    }
                    if (Btn("Show in chat", 120f))
                        m.ShowRules();
                    if (_rulesDirty && Btn("Undo changes", 120f))
                    {
                        _rulesBuf = m.RulesText;
                        _rulesDirty = false;
                    }
                    GUILayout.EndHorizontal();
                });
                Card(() =>
                {
                    GUILayout.BeginHorizontal();
                    m.AnswerRulesInChat.Value = Switch(m.AnswerRulesInChat.Value);
                    GL("Answer !rules typed in the chat (also for players without the mod)", _label);
                    GUILayout.EndHorizontal();
                });
            }
            else
            {
                // Read once before the card, and the lambda uses this list.
                List<string> lines = m.RulesLines;
                Card(() =>
                {
                    GL("Rules of this lobby", _bold);
                    if (lines.Count == 0)
                        GL("The host has not set any rules (or does not run TogetherPlus).", _hint);
                    for (int i = 0; i < lines.Count; i++)
                        GL((i + 1) + ".  " + lines[i], _label);
                });
                if (Btn("Show in chat", 140f))
                    m.ShowRules();
            }
        }

        /// <summary>
        /// Weather tab: season and time-of-day pickers, the seasons detail settings, and the
        /// ambience toggle with its own settings while it is enabled. It draws nothing without the
        /// seasons feature and only a hint when that feature is disabled.
        /// </summary>
        private void DrawWeather()
        {
            SeasonFeature s = Plugin.Get<SeasonFeature>();
            if (s == null)
                return;
            if (!s.Enabled.Value)
            {
                GL("Turn the Seasons feature on in the Features tab first.", _hint);
                return;
            }

            GL("Season", _section);
            Card(() =>
            {
                GL("Selected: <b>" + s.Season.Value + "</b>   (showing: " + s.CurrentName + ")", _label);
                GUILayout.BeginHorizontal();
                foreach (string name in SeasonFeature.Names)
                {
                    // Season and time names are used as button captions without translation. The
                    // selected one gets the highlighted tab style.
                    if (GUILayout.Button(name, name == s.Season.Value ? _tabSel : _btn, GUILayout.Height(30f)))
                        s.Choose(name);
                }
                GUILayout.EndHorizontal();
            });

            GL("Time of day", _section);
            Card(() =>
            {
                GL("Selected: <b>" + s.TimeOfDay.Value + "</b>   (showing: " + s.TimeName + ")", _label);
                GUILayout.BeginHorizontal();
                foreach (string name in SeasonFeature.TimeNames)
                {
                    if (GUILayout.Button(name, name == s.TimeOfDay.Value ? _tabSel : _btn, GUILayout.Height(30f)))
                        s.ChooseTime(name);
                }
                GUILayout.EndHorizontal();
                GL("Only on your screen: nobody else is affected, also not when you are the host.", _hint);
            });

            Space(4f);
            GL("Details", _section);
            DrawSection(Plugin.Sec("Seasons"));

            AmbienceFeature amb = Plugin.Get<AmbienceFeature>();
            if (amb != null)
            {
                Space(8f);
                GL("Ambience sounds", _section);
                Card(() =>
                {
                    GUILayout.BeginHorizontal();
                    bool enabled = Switch(amb.Enabled.Value);
                    if (enabled != amb.Enabled.Value)
                        amb.Enabled.Value = enabled;
                    GL("Birds, crickets, waves, wind and soft music that follow time of day, season and weather.", _hint);
                    GUILayout.EndHorizontal();
                });
                if (amb.Enabled.Value)
                    DrawSection(Plugin.Sec("Ambience"));
            }
        }

        /// <summary>
        /// Card for placing the player's own snowmen and pumpkins. It is drawn even when Seasons is
        /// disabled, with a hint that placed items show only while that feature is on.
        /// </summary>
        private void DrawDecoCard()
        {
            SeasonFeature se = Plugin.Get<SeasonFeature>();
            if (se == null)
                return;
            GL("Own snowmen and pumpkins", _section);
            if (!se.Enabled.Value)
                GL("Turn the Seasons feature on in the Features tab so they show up in the world.", _hint);

            Card(() =>
            {
                GL("Place them yourself, exactly where you want. Once you have placed some, only yours are shown (winter: snowmen, autumn: pumpkins) and the random ones are gone. They are saved with exact coordinates and are there every time you enter a world. Each player has their own layout.", _hint);
                GUILayout.BeginHorizontal();
                GL("Size", _bold, GUILayout.Width(50f));
                // Rounds the slider to 0.05 steps by scaling by 20, rounding and dividing back.
                // Example: 1.234 × 20 = 24.68, which rounds to 25, giving 1.25. The range is 0.5
                // to 2.
                _decoSize = Mathf.Round(GUILayout.HorizontalSlider(_decoSize, 0.5f, 2f, GUILayout.Width(200f)) * 20f) / 20f;
                GL(_decoSize.ToString("0.00") + "x", _hint, GUILayout.Width(60f));
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                if (Btn("Place snowman", 0f, _btnOn))
                    se.PlaceDeco("snowman", _decoSize);
                if (Btn("Place pumpkin", 0f, _btnOn))
                    se.PlaceDeco("pumpkin", _decoSize);
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                if (Btn("Turn nearest 45°"))
                    se.RotateNearestDeco();
                if (Btn("Remove nearest", 0f, _btnDanger))
                    se.RemoveNearestDeco();
                GUILayout.EndHorizontal();

                GL("Remove nearest also works on the random ones (within 6 m); they stay gone.", _hint);
                if (Btn("Bring removed random ones back"))
                    se.RestoreRemovedDeco();

                GUILayout.BeginHorizontal();
                if (Btn("Remove all snowmen", 0f, _btnDanger))
                    se.ClearDeco("snowman");
                if (Btn("Remove all pumpkins", 0f, _btnDanger))
                    se.ClearDeco("pumpkin");
                GUILayout.EndHorizontal();

                GL("Yours: " + se.DecoCount("snowman") + " snowmen, " + se.DecoCount("pumpkin") + " pumpkins", _bold);
                Space(4f);

                GUILayout.BeginHorizontal();
                if (Btn("Export (file + clipboard)"))
                    _decoMsg = se.ExportDeco();
                // An empty path passed to ImportDeco reads from the clipboard, per the button
                // caption. The file button passes the typed path.
                if (Btn("Import from clipboard"))
                    _decoMsg = se.ImportDeco("");
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                _decoPath = GUILayout.TextField(_decoPath, 200, GUILayout.Width(330f));
                if (Btn("Import file", 120f))
                    _decoMsg = se.ImportDeco(_decoPath);
                GUILayout.EndHorizontal();

                GL("Files live in BepInEx/config (TogetherPlus-decor.json is your layout). A file named decor-default.json next to the mod's dll is used for players who have no layout of their own.", _hint);
                // The message from the last export or import stays visible until another one
                // replaces it.
                if (_decoMsg.Length > 0)
                    GL(_decoMsg, _rich);
            });
        }

        /// <summary>
        /// Christmas tree card, drawn only when that feature exists and is enabled.
        /// </summary>
        private void DrawTreeCard()
        {
            XmasTreeFeature xt = Plugin.Get<XmasTreeFeature>();
            if (xt == null || !xt.Enabled.Value)
                return;
            GL("Christmas tree", _section);
            Card(() =>
            {
                GL("Stand where the tree should be (e.g. the hill near the library). The host's spot is shared with everybody who has the mod.", _hint);
                GUILayout.BeginHorizontal();
                if (Btn("Place in front of me", 0f, _btnOn))
                    xt.PlaceHere();
                if (Btn("Remove", 100f, _btnDanger))
                    xt.Remove();
                GUILayout.EndHorizontal();
            });
        }

        /// <summary>
        /// Decor tab. The tree and deco cards are shown even when the camp feature is missing or
        /// disabled; the camp placement, sets and options need the camp feature to be enabled.
        /// </summary>
        private void DrawCamp()
        {
            CampFeature c = Plugin.Get<CampFeature>();
            if (c == null)
            {
                DrawTreeCard();
                DrawDecoCard();
                return;
            }
            if (!c.Enabled.Value)
            {
                DrawTreeCard();
                DrawDecoCard();
                GL("Turn the Camp feature on in the Features tab for campfires, tents and more.", _hint);
                return;
            }

            GL("Place in front of you (camp)", _section);
            Card(() =>
            {
                GUILayout.BeginHorizontal();
                // Each button passes its own single-character item code and a rotation of 0 to
                // PlaceInFront.
                if (Btn("Campfire"))
                    c.PlaceInFront('f', 0f);
                if (Btn("Street lamp"))
                    c.PlaceInFront('l', 0f);
                if (Btn("Tent"))
                    c.PlaceInFront('t', 0f);
                if (Btn("Log seat"))
                    c.PlaceInFront('k', 0f);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (Btn("Remove nearest"))
                    c.RemoveNearest();
                if (Btn("Remove all of mine", 0f, _btnDanger))
                    c.ClearMine();
                GUILayout.EndHorizontal();
                GL("Focus next to a fire with the game's own Focus key. TogetherPlus adds no focus mode of its own.", _hint);
            });

            DrawTreeCard();
            DrawDecoCard();

            GL("Sets", _section);
            Card(() =>
            {
                List<string> presets = c.PresetNames();
                List<string> custom = c.CustomNames();
                GL("Built-in", _bold);
                GUILayout.BeginHorizontal();
                foreach (string name in presets)
                {
                    if (Btn(name))
                        c.ApplySet(name);
                }
                GUILayout.EndHorizontal();

                if (custom.Count > 0)
                {
                    Space(4f);
                    GL("Your sets", _bold);
                    foreach (string name in custom)
                    {
                        GUILayout.BeginHorizontal();
                        if (Btn(name))
                            c.ApplySet(name);
                        if (Btn("Delete", 80f, _btnDanger))
                            c.DeleteSet(name);
                        GUILayout.EndHorizontal();
                    }
                }

                Space(6f);
                GL("Save everything you placed nearby as a new set:", _hint);
                GUILayout.BeginHorizontal();
                // The set name holds at most 24 characters and is cleared after Save is clicked.
                _setName = GUILayout.TextField(_setName, 24, GUILayout.Width(240f));
                if (Btn("Save set", 100f, _btnOn))
                {
                    c.SaveSet(_setName);
                    _setName = "";
                }
                GUILayout.EndHorizontal();
            });

            Space(4f);
            GL("Camp options", _section);
            DrawSection(Plugin.Sec("Camp"));
        }

        /// <summary>
        /// Study statistics card: four totals, a progress bar toward the daily goal, a seven-day
        /// bar chart, and a lobby ranking. Nothing is drawn unless the study feature exists and is
        /// enabled.
        /// </summary>
        private void DrawStudy()
        {
            StudyFeature sf = Plugin.Get<StudyFeature>();
            if (sf == null || !sf.Enabled.Value)
                return;

            GL("Study time", _section);
            Card(() =>
            {
                GUILayout.BeginHorizontal();
                var stats = new[]
                {
                    new KeyValuePair<string, string>("Today", StudyFeature.Fmt(sf.Today)),
                    new KeyValuePair<string, string>("This week", StudyFeature.Fmt(sf.Week)),
                    new KeyValuePair<string, string>("Streak", sf.Streak + (L.German ? " Tage" : " days")),
                    new KeyValuePair<string, string>("Total", StudyFeature.Fmt(sf.Total))
                };
                foreach (KeyValuePair<string, string> stat in stats)
                {
                    GUILayout.BeginVertical(GUILayout.Width(140f));
                    GL(stat.Key, _hint);
                    GL("<b>" + stat.Value + "</b>", _richS);
                    GUILayout.EndVertical();
                }
                GUILayout.EndHorizontal();

                int goal = sf.DailyGoal.Value;
                if (goal > 0)
                {
                    // DailyGoal is multiplied by 60 to match the unit of Today. Example: goal 30
                    // gives 1800, and a Today value of 900 gives 0.5, shown as 50%. A goal of 0
                    // hides the bar.
                    float progress = Mathf.Clamp01(sf.Today / (goal * 60f));
                    Rect bar = GUILayoutUtility.GetRect(10f, 14f, GUILayout.ExpandWidth(true));
                    GameSkin.Box(bar, new Color(0.85f, 0.8f, 0.74f, 1f), 6, 0, 0);
                    // The fill is drawn only past 1% and is at least 12 pixels wide, so its
                    // rounded ends still render.
                    if (progress > 0.01f)
                        GameSkin.Box(new Rect(bar.x, bar.y, Mathf.Max(12f, bar.width * progress), bar.height), GameSkin.Green, 6, 0, 0);
                    GL((L.German ? "Tagesziel: " : "Daily goal: ") + StudyFeature.Fmt(goal * 60) + "  (" + Mathf.RoundToInt(progress * 100f) + "%)", _hint);
                }

                Space(4f);
                GL("Last 7 days", _hint);
                Rect chart = GUILayoutUtility.GetRect(10f, 70f, GUILayout.ExpandWidth(true));
                int[] days = new int[7];
                // The chart scale starts at 60, so days with small values do not fill the chart.
                // The maximum only grows if a day exceeds it.
                int most = 60;
                for (int i = 0; i < 7; i++)
                {
                    // Index 6 is today and uses the live Today value. Indexes 0 to 5 are the six
                    // earlier days from Day().
                    days[i] = i == 6 ? sf.Today : sf.Day(DateTime.Now.AddDays(i - 6));
                    most = Mathf.Max(most, days[i]);
                }
                float column = chart.width / 7f;
                for (int i = 0; i < 7; i++)
                {
                    // The bottom 18 pixels are kept for day labels. Example: chart height 70 with
                    // a scale of 120 gives a 60 value a bar of 52 × 60/120 = 26 pixels. Every bar
                    // is at least 2 pixels tall.
                    float barHeight = (chart.height - 18f) * days[i] / most;
                    var barRect = new Rect(chart.x + i * column + column * 0.2f, chart.y + chart.height - 18f - barHeight, column * 0.6f, Mathf.Max(2f, barHeight));
                    // Bars are painted only on Repaint because GameSkin.Box draws directly. The
                    // labels go through GUI.Label, which handles every event itself.
                    if (Event.current.type == EventType.Repaint)
                        GameSkin.Box(barRect, i == 6 ? GameSkin.Green : new Color(0.72f, 0.64f, 0.58f, 1f), 4, 0, 0);
                    DateTime day = DateTime.Now.AddDays(i - 6);
                    var labelRect = new Rect(chart.x + i * column, chart.y + chart.height - 16f, column, 16f);
                    // Both arrays start at Sunday so they line up with DayOfWeek, where Sunday is
                    // 0.
                    string dayName = (L.German
                        ? new[] { "So", "Mo", "Di", "Mi", "Do", "Fr", "Sa" }
                        : new[] { "Su", "Mo", "Tu", "We", "Th", "Fr", "Sa" })[(int)day.DayOfWeek];
                    GUIStyle centered = _hintC ?? (_hintC = new GUIStyle(_hint) { alignment = TextAnchor.MiddleCenter });
                    GUI.Label(labelRect, dayName, centered);
                }

                // The ranking appears only when there is more than one entry and lists at most the
                // top 8, numbered from 1.
                List<KeyValuePair<string, int>> ranking = sf.Ranking();
                if (ranking.Count > 1)
                {
                    Space(4f);
                    GL("Today in this lobby (players with the mod)", _hint);
                    int place = 1;
                    foreach (KeyValuePair<string, int> entry in ranking.Take(8))
                    {
                        GL((place++) + ".  " + entry.Key + "   <b>" + StudyFeature.Fmt(entry.Value) + "</b>", _richS);
                    }
                }
                GL("Counts while you sit in focus mode (desk, bench ...). Also with /study.", _hint);
            });
        }

        /// <summary>
        /// Social tab: the study card, then the shared to-do list, lobby name colour, announcement,
        /// lobby info (these need the social feature enabled), the hidden-words filter, the boards
        /// note, and the Friends section settings.
        /// </summary>
        private void DrawSocial()
        {
            DrawStudy();
            SocialFeature so = Plugin.Get<SocialFeature>();
            if (so != null && so.Enabled.Value)
            {
                GL("Shared to-do list", _section);
                Card(() =>
                {
                    // After a removal the row's horizontal group is closed before breaking out.
                    // This keeps Begin/End calls balanced, and the shortened list is redrawn in
                    // full next frame.
                    for (int i = 0; i < so.TodoCount; i++)
                    {
                        int index = i;
                        GUILayout.BeginHorizontal();
                        bool done = so.TodoDone(i);
                        if (Btn(done ? "[x]" : "[ ]", 46f, done ? _btnOn : null))
                            so.TodoToggle(index);
                        GL(done ? "<color=#7a9a52>" + so.TodoText(i) + "</color>" : so.TodoText(i), _rich);
                        GUILayout.FlexibleSpace();
                        if (Btn("x", 36f, _btnDanger))
                        {
                            so.TodoRemove(index);
                            GUILayout.EndHorizontal();
                            break;
                        }
                        GUILayout.EndHorizontal();
                    }
                    if (so.TodoCount == 0)
                        GL("Nothing on the list yet. Everyone with the mod can add and tick items.", _hint);

                    GUILayout.BeginHorizontal();
                    _todoNew = GUILayout.TextField(_todoNew, 60, GUILayout.Width(300f));
                    // Blank or whitespace-only text is not added. The field is cleared only after
                    // an item is added.
                    if (Btn("Add", 80f, _btnOn) && _todoNew.Trim().Length > 0)
                    {
                        so.TodoAdd(_todoNew);
                        _todoNew = "";
                    }
                    if (so.TodoCount > 0 && Btn("Clear all", 100f, _btnDanger))
                        so.TodoClear();
                    GUILayout.EndHorizontal();

                    bool showTodo = Switch(so.ShowTodo.Value);
                    if (showTodo != so.ShowTodo.Value)
                        so.ShowTodo.Value = showTodo;
                    GL("Show the list on screen", _hint);
                });

                GL("Lobby name colour", _section);
                Card(() =>
                {
                    GL("Colours the name of lobbies you create. Everybody sees it in the lobby list, also without the mod. Also right in the Create Game panel (button Name colour).", _hint);
                    GUILayout.BeginHorizontal();
                    foreach (string style in SocialFeature.NameStyles)
                    {
                        if (Btn(style, 100f, so.LobbyNameStyle.Value == style ? _btnOn : null))
                            so.LobbyNameStyle.Value = style;
                    }
                    GUILayout.EndHorizontal();

                    string current = so.LobbyNameStyle.Value;
                    // Colour editors appear only for the "Colour" and "Gradient" styles. The end
                    // colour is shown for a gradient only.
                    if (current == "Colour" || current == "Gradient")
                    {
                        GUILayout.BeginHorizontal();
                        GUILayout.BeginVertical(GUILayout.Width(300f));
                        string colorA = ColorEditor(current == "Colour" ? "Colour" : "Start", so.LobbyNameColorA.Value);
                        if (colorA != so.LobbyNameColorA.Value)
                            so.LobbyNameColorA.Value = colorA;
                        GUILayout.EndVertical();
                        if (current == "Gradient")
                        {
                            GUILayout.Space(14f);
                            GUILayout.BeginVertical(GUILayout.Width(300f));
                            string colorB = ColorEditor("End", so.LobbyNameColorB.Value);
                            if (colorB != so.LobbyNameColorB.Value)
                                so.LobbyNameColorB.Value = colorB;
                            GUILayout.EndVertical();
                        }
                        GUILayout.EndHorizontal();
                    }
                    if (current != "Off")
                        GL(SocialFeature.PreviewRich(so.StyledLobbyName("[GER] Cozy Lobby")), _rich, GUILayout.Height(28f));
                });

                MessagesFeature msf = Plugin.Get<MessagesFeature>();
                if (msf != null && msf.Enabled.Value)
                {
                    Card(() =>
                    {
                        GL("Lobby announcement", _bold);
                        if (GtNet.IsHost)
                        {
                            GL("A banner at the top of the screen for everybody with the mod (emoji as pictures); players without the mod get it as a chat line, emoji as codes like :fire:.", _hint);
                            // The host's announcement buffer loads lazily from config. After "Show
                            // for everybody" it is reloaded from the stored value.
                            if (_announceBuf == null)
                                _announceBuf = msf.Announcement.Value ?? "";
                            _announceBuf = GUILayout.TextArea(_announceBuf, 200, GUILayout.MinHeight(90f));
                            // The preview is rendered with emoji only when the text is not blank.
                            if (_announceBuf.Trim().Length > 0)
                                RichPreview(_announceBuf);
                            GUILayout.BeginHorizontal();
                            if (Btn("Show for everybody", 180f, _btnOn))
                            {
                                msf.SetAnnouncement(_announceBuf);
                                _announceBuf = msf.Announcement.Value;
                            }
                            if (!string.IsNullOrEmpty(msf.Announcement.Value) && Btn("Remove", 100f, _btnDanger))
                            {
                                msf.SetAnnouncement("");
                                _announceBuf = "";
                            }
                            GUILayout.EndHorizontal();
                        }
                        else if (string.IsNullOrEmpty(msf.Current))
                        {
                            GL("The host has not set an announcement.", _hint);
                        }
                        else
                        {
                            RichPreview(msf.Current);
                        }
                        GL("Private messages: /msg <player> <text>, answer with /r <text>.", _hint);
                    });
                }

                Card(() =>
                {
                    GL("Lobby info", _bold);
                    // The buffer loads once, even for non-hosts who never edit it, so a later
                    // switch to host starts from the saved text.
                    if (_lobbyInfoBuf == null)
                        _lobbyInfoBuf = so.LobbyInfo.Value ?? "";
                    if (GtNet.IsHost)
                    {
                        GL("Rules, how long the lobby stays open, closing time ... New players see a line with this in the chat (also without the mod).", _hint);
                        _lobbyInfoBuf = GUILayout.TextArea(_lobbyInfoBuf, 200, GUILayout.MinHeight(90f));
                        GUILayout.BeginHorizontal();
                        bool changed = _lobbyInfoBuf != (so.LobbyInfo.Value ?? "");
                        if (Btn("Save", 120f, changed ? _btnOn : _btn))
                        {
                            // Line breaks are flattened to two spaces and the result is trimmed
                            // before saving, so the info is stored as a single line.
                            so.SetInfo(_lobbyInfoBuf.Replace("\r", "").Replace("\n", "  ").Trim());
                            _lobbyInfoBuf = so.LobbyInfo.Value;
                        }
                        if (changed && Btn("Undo changes", 120f))
                            _lobbyInfoBuf = so.LobbyInfo.Value ?? "";
                        GUILayout.EndHorizontal();
                    }
                    else
                    {
                        GL(string.IsNullOrEmpty(so.CurrentInfo) ? "The host has not set any lobby info." : so.CurrentInfo, _rich);
                    }
                });

                if (GtNet.IsHost)
                {
                    Card(() =>
                    {
                        GUILayout.BeginHorizontal();
                        bool announce = Switch(so.AnnounceInfo.Value);
                        if (announce != so.AnnounceInfo.Value)
                            so.AnnounceInfo.Value = announce;
                        GL("Post the lobby info in the chat when someone joins", _label);
                        GUILayout.EndHorizontal();
                    });
                }
            }

            ChatPlusFeature cp = Plugin.Get<ChatPlusFeature>();
            if (cp != null && cp.Enabled.Value)
            {
                Card(() =>
                {
                    GL("Hidden words", _bold);
                    GL("One word per line (or separated by commas). Chat messages containing one of them are not shown to you.", _hint);
                    // The stored filter is a comma list. Here it is normalised to one trimmed word
                    // per line, and the edit buffer is resynced whenever that normalised form
                    // changes, for example after a config change made elsewhere.
                    string saved = string.Join("\n", (cp.Banned.Value ?? "")
                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(w => w.Trim())
                        .Where(w => w.Length > 0)
                        .ToArray());
                    if (_filterNew == null || _filterSaved != saved)
                    {
                        _filterNew = saved;
                        _filterSaved = saved;
                    }
                    _filterNew = GUILayout.TextArea(_filterNew, 1500, GUILayout.MinHeight(110f));
                    GUILayout.BeginHorizontal();
                    bool changed = _filterNew != saved;
                    if (Btn("Save", 120f, changed ? _btnOn : _btn))
                    {
                        // Save splits on both newlines and commas, trims, drops empties and
                        // removes exact duplicates, then stores a comma list. Example: "cat,
                        // dog\ncat" is stored as "cat,dog".
                        string[] words = _filterNew.Replace("\r", "")
                            .Split(new[] { '\n', ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(w => w.Trim())
                            .Where(w => w.Length > 0)
                            .Distinct()
                            .ToArray();
                        cp.Banned.Value = string.Join(",", words);
                    }
                    if (changed && Btn("Undo changes", 120f))
                        _filterNew = saved;
                    GUILayout.EndHorizontal();
                    GL("Emoji: use the smiley button next to the chat box.", _hint);
                });
            }

            GL("Boards", _section);
            Card(() =>
            {
                GL("Draw on a board and the mod panels appear next to the chalk bar: 48 extra colours, pen thickness, line / box / oval / text tools, sponges and Clear board. Colours beyond the game's own are only seen by players with the mod.", _hint);
            });

            GL("Friends", _section);
            // The Friends heading is followed by the generic settings of the Social section, drawn
            // when the social feature exists.
            if (so != null)
                DrawSection(Plugin.Sec("Social"));
        }

        /// <summary>
        /// Friends window content: a restore prompt when the key is lost, the own code and status,
        /// requests, the friends list with inline chat and profile, group chats, notification
        /// toggles, mailbox/backup, and the blocked list. When the feature is missing or disabled
        /// it shows only a hint.
        /// </summary>
        private void DrawFriends()
        {
            FriendsFeature fr = Plugin.Get<FriendsFeature>();
            if (fr == null || !fr.Enabled.Value)
            {
                Card(() =>
                {
                    GL("Turn \"Friends\" on in the Features tab.", _hint);
                });
                return;
            }

            // The current lobby id is read once per draw. The Join, Invite and state texts compare
            // each friend's lobby against it, and an empty value means the player is not in a
            // lobby.
            string myLobby = FriendsFeature.CurrentLobby();
            if (fr.KeyLost)
                RestoreCard(fr, true);

            Card(() =>
            {
                GUILayout.BeginHorizontal();
                GL("Your friend code:", _label, GUILayout.Width(130f));
                // Shows the friend code in bold when it is known, or the mailbox state text while
                // there is no code.
                GL(fr.MyCode != null ? "<b>" + fr.MyCode + "</b>" : "<color=#9a8f90>(mailbox " + fr.MailboxState + ")</color>", _richS, GUILayout.Width(120f));
                if (fr.MyCode != null && Btn("Copy", 70f))
                {
                    GUIUtility.systemCopyBuffer = fr.MyCode;
                    Game.Say("Friend code copied.", 3.2f);
                }
                GUILayout.Space(20f);
                // The code field holds at most 12 characters. A non-blank code is passed to
                // AddByCode as typed, and the field is cleared.
                _codeIn = GUILayout.TextField(_codeIn ?? "", 12, GUILayout.Width(110f));
                if (Btn("Add by code", 120f, _btnOn) && _codeIn.Trim().Length > 0)
                {
                    fr.AddByCode(_codeIn);
                    _codeIn = "";
                }
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GL("Your status:", _label, GUILayout.Width(130f));
                // The status buffer loads lazily. Save appears only while the buffer differs from
                // the stored status, and the saved text is trimmed.
                if (_statusIn == null)
                    _statusIn = fr.StatusText.Value ?? "";
                _statusIn = GUILayout.TextField(_statusIn, 60, GUILayout.Width(330f));
                if (_statusIn != (fr.StatusText.Value ?? "") && Btn("Save", 80f, _btnOn))
                    fr.StatusText.Value = _statusIn.Trim();
                GUILayout.EndHorizontal();
                GL("Share your code so others can add you without meeting in a lobby. Your status is shown in your friends' lists.", _hint);
            });

            if (fr.Incoming.Count > 0 || fr.Outgoing.Count > 0)
            {
                Card(() =>
                {
                    GL("Friend requests", _bold);
                    // Incoming and Outgoing are copied to arrays first, so the loops do not
                    // enumerate them while Accept, Decline, Block or Cancel run.
                    foreach (KeyValuePair<ulong, string> request in fr.Incoming.ToArray())
                    {
                        GUILayout.BeginHorizontal();
                        GL(request.Value + "  <color=#9a8f90>wants to be your friend</color>", _richS, GUILayout.Width(340f));
                        if (Btn("Accept", 90f, _btnOn))
                            fr.AcceptRequest(request.Key);
                        if (Btn("Decline", 90f))
                            fr.DeclineRequest(request.Key);
                        if (Btn("Block", 80f, _btnDanger))
                            fr.Block(request.Key, request.Value);
                        GUILayout.EndHorizontal();
                    }
                    foreach (KeyValuePair<ulong, string> request in fr.Outgoing.ToArray())
                    {
                        GUILayout.BeginHorizontal();
                        GL(request.Value + "  <color=#9a8f90>request sent, waiting</color>", _richS, GUILayout.Width(340f));
                        if (Btn("Cancel", 90f))
                            fr.CancelRequest(request.Key);
                        GUILayout.EndHorizontal();
                    }
                });
            }

            Card(() =>
            {
                if (fr.Friends.Count == 0)
                {
                    GL("No friends yet. Add them with \"Add friend\" in the Players tab or with a friend code.", _hint);
                    return;
                }

                // Sort order: favourites first, then online friends, then by display name ignoring
                // case.
                List<FriendsFeature.Friend> sorted = fr.Friends
                    .OrderByDescending(x => x.Fav)
                    .ThenByDescending(x => x.Online)
                    .ThenBy(x => x.Display, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                foreach (FriendsFeature.Friend f in sorted)
                {
                    GUILayout.BeginHorizontal();
                    GUIStyle starStyle = _star ?? (_star = new GUIStyle(_label)
                    {
                        fontSize = 18,
                        alignment = TextAnchor.MiddleCenter,
                        normal = { textColor = new Color(0.9f, 0.62f, 0.15f) }
                    });
                    if (GUILayout.Button(f.Fav ? "★" : "☆", starStyle, GUILayout.Width(26f), GUILayout.Height(26f)))
                        fr.ToggleFav(f);

                    string stateColor = f.Online ? "#4f9a5b" : "#9a8f90";
                    int waiting = fr.WaitingFor(f.Id);
                    // When a nickname is set, Display is shown in bold with the account name after
                    // it in grey.
                    string name = "<b>" + f.Display + "</b>" + (f.Nick.Length > 0 ? " <color=#9a8f90>(" + f.Name + ")</color>" : "");
                    GL(name
                       + (f.Unread > 0 ? "  <color=#e0607e><b>" + f.Unread + " new</b></color>" : "")
                       + "  <color=" + stateColor + ">" + FriendsFeature.StateText(f, myLobby) + "</color>"
                       + (waiting > 0 ? "  <color=#c58af9>(" + waiting + " waiting)</color>" : "")
                       + BirthdayText(f)
                       + (f.Online && f.Status.Length > 0 ? "\n<i><color=#7d6f71>" + f.Status + "</color></i>" : ""), _richS, GUILayout.Width(440f));

                    // Join needs the friend online, in a known lobby, and not in the viewer's
                    // lobby. Invite needs the viewer in a lobby and the friend online elsewhere.
                    if (f.Online && !string.IsNullOrEmpty(f.LobbyId) && f.LobbyId != myLobby && Btn("Join", 70f, _btnOn))
                        fr.Join(f);
                    if (f.Online && myLobby.Length > 0 && f.LobbyId != myLobby && Btn("Invite", 76f))
                        fr.InviteToLobby(f);
                    // The inline chat and the profile panel can each be open for one friend at a
                    // time. Opening a chat clears the draft and closes any profile; opening a
                    // profile loads the nickname and birthday fields.
                    if (Btn(_chatWith == f.Id ? "Close" : "Chat", 70f))
                    {
                        _chatWith = _chatWith == f.Id ? 0UL : f.Id;
                        _chatText = "";
                        _moreFor = 0UL;
                    }
                    if (Btn(_moreFor == f.Id ? "Close" : "Profile", 76f))
                    {
                        _moreFor = _moreFor == f.Id ? 0UL : f.Id;
                        _nickIn = f.Nick;
                        _bdayIn = f.Birthday;
                    }
                    GUILayout.EndHorizontal();

                    if (_moreFor == f.Id)
                    {
                        ProfileCard(fr, f, myLobby);
                        GUILayout.BeginHorizontal();
                        GUILayout.Space(30f);
                        GL("Nickname", _label, GUILayout.Width(80f));
                        _nickIn = GUILayout.TextField(_nickIn ?? "", 24, GUILayout.Width(170f));
                        if (Btn("Save", 70f, _btnOn))
                            fr.SetNick(f, _nickIn);
                        GUILayout.Space(20f);
                        if (Btn("Remove", 90f))
                        {
                            fr.Remove(f.Id);
                            _moreFor = 0UL;
                            // After removing or blocking, the row group is closed and the loop
                            // stops for this frame. The rest of the list is drawn again on the
                            // next frame.
                            GUILayout.EndHorizontal();
                            break;
                        }
                        if (Btn("Block", 80f, _btnDanger))
                        {
                            fr.Block(f.Id, f.Name);
                            _moreFor = 0UL;
                            GUILayout.EndHorizontal();
                            break;
                        }
                        GUILayout.EndHorizontal();

                        GUILayout.BeginHorizontal();
                        GUILayout.Space(30f);
                        GL("Birthday", _label, GUILayout.Width(80f));
                        _bdayIn = GUILayout.TextField(_bdayIn ?? "", 6, GUILayout.Width(70f));
                        GL("DD.MM", _hint, GUILayout.Width(60f));
                        // The birthday field holds up to 6 characters in DD.MM form. A value
                        // SetBirthday rejects shows a format reminder.
                        if (Btn("Save", 70f, _btnOn) && !fr.SetBirthday(f, _bdayIn))
                            Game.Say("Enter the birthday like 24.12", 3.2f);
                        GUILayout.EndHorizontal();
                        GL("Friends since " + f.Since.ToString("dd.MM.yyyy"), _hint);
                    }

                    // Only the friend whose chat is open gets the message history and input below
                    // their row.
                    if (_chatWith != f.Id)
                        continue;

                    // Called on every frame while the chat is open, so messages arriving while it
                    // is visible are marked read at once.
                    fr.MarkRead(f.Id);
                    List<FriendsFeature.Line> lines = fr.Chat(f.Id);
                    // Shows only the last 10 lines of the conversation.
                    foreach (FriendsFeature.Line line in lines.Skip(Math.Max(0, lines.Count - 10)))
                    {
                        // Receipts are shown on the player's own lines only. "Waiting" takes
                        // precedence, then a double check for read, otherwise a single check.
                        string receipt = line.Mine
                            ? (line.Waiting
                                ? "  <color=#c58af9>(waiting)</color>"
                                : (line.Read ? "  <color=#4f9a5b>✓✓ read</color>" : "  <color=#9a8f90>✓</color>"))
                            : "";
                        GL("<color=#9a8f90>" + line.Time + "</color>  <b>" + (line.Mine ? "You" : f.Display) + ":</b> " + line.Text + receipt, _richS);
                    }
                    FriendsFeature.Friend target = f;
                    ChatInput(t => fr.Message(target.Id, t));
                    if (!f.Online)
                    {
                        GL(fr.MailboxOn
                            ? "Offline: the message goes to the mailbox, " + f.Display + " gets it on the next start."
                            : "Offline: the message waits on your PC and is delivered as soon as you are both online.", _hint);
                    }
                    Space(6f);
                }
            });

            // Group chats card: a composer for new groups, then each group with its unread count
            // and members, and for an open group its history, input, invite button and, for the
            // owner, member editing.
            Card(() =>
            {
                GUILayout.BeginHorizontal();
                GL("Group chats", _bold, GUILayout.Width(200f));
                if (Btn(_newGroup ? "Cancel" : "New group", 120f))
                {
                    _newGroup = !_newGroup;
                    _groupPick.Clear();
                    _groupName = "";
                }
                GUILayout.EndHorizontal();

                if (_newGroup)
                {
                    GUILayout.BeginHorizontal();
                    GL("Name", _label, GUILayout.Width(60f));
                    _groupName = GUILayout.TextField(_groupName ?? "", 30, GUILayout.Width(220f));
                    GUILayout.EndHorizontal();
                    foreach (FriendsFeature.Friend friend in fr.Friends.OrderBy(x => x.Display, StringComparer.OrdinalIgnoreCase))
                    {
                        GUILayout.BeginHorizontal();
                        // One switch per friend, mirrored into _groupPick on every frame.
                        bool picked = Switch(_groupPick.Contains(friend.Id));
                        if (picked)
                            _groupPick.Add(friend.Id);
                        else
                            _groupPick.Remove(friend.Id);
                        GL(friend.Display, _label);
                        GUILayout.EndHorizontal();
                    }
                    if (Btn("Create group", 140f, _btnOn))
                    {
                        FriendsFeature.Group created = fr.CreateGroup(_groupName, _groupPick);
                        // If CreateGroup returns null, composing stays open with the current
                        // picks. On success the new group opens.
                        if (created != null)
                        {
                            _newGroup = false;
                            _groupOpen = created.Id;
                        }
                    }
                }

                if (fr.Groups.Count == 0 && !_newGroup)
                    GL("Chat with several friends at once, also across lobbies.", _hint);

                // Iterates over a copy of Groups, and the loop stops after Leave, so a group
                // removed mid-frame is not drawn further.
                foreach (FriendsFeature.Group g in fr.Groups.ToList())
                {
                    GUILayout.BeginHorizontal();
                    // Member entries with key 0 are left out of the member list text.
                    string members = string.Join(", ", g.Members.Where(kv => kv.Key != 0UL).Select(kv => kv.Value).ToArray());
                    GL("<b>" + g.Name + "</b>" + (g.Unread > 0 ? "  <color=#e0607e><b>" + g.Unread + " new</b></color>" : "") + "  <color=#9a8f90>" + members + "</color>", _richS, GUILayout.Width(470f));
                    if (Btn(_groupOpen == g.Id ? "Close" : "Open", 76f))
                        _groupOpen = _groupOpen == g.Id ? null : g.Id;
                    if (Btn("Leave", 76f, _btnDanger))
                    {
                        fr.LeaveGroup(g);
                        if (_groupOpen == g.Id)
                            _groupOpen = null;
                        GUILayout.EndHorizontal();
                        break;
                    }
                    GUILayout.EndHorizontal();

                    if (_groupOpen != g.Id)
                        continue;

                    fr.MarkGroupRead(g);
                    List<FriendsFeature.Line> lines = fr.GroupChat(g.Id);
                    foreach (FriendsFeature.Line line in lines.Skip(Math.Max(0, lines.Count - 10)))
                    {
                        // Sender label: "You" for the player's own lines, otherwise the name
                        // stored in the group. An unknown sender falls back to the numeric id, and
                        // a sender who is a friend is shown by their display name.
                        string sender = line.Mine ? "You" : (g.Members.ContainsKey(line.From) ? g.Members[line.From] : line.From.ToString());
                        FriendsFeature.Friend known = fr.Get(line.From);
                        if (known != null && !line.Mine)
                            sender = known.Display;
                        GL("<color=#9a8f90>" + line.Time + "</color>  <b>" + sender + ":</b> " + line.Text, _richS);
                    }
                    FriendsFeature.Group group = g;
                    // ChatInput reads this flag to pick the group draft and control name. It is
                    // reset right after, so the friend chat input keeps its own draft.
                    _groupInput = true;
                    ChatInput(t => fr.GroupMessage(group, t));
                    _groupInput = false;
                    if (myLobby.Length > 0 && Btn("Invite the group to my lobby", 240f, _btnOn))
                        fr.InviteGroup(g);

                    // Owner only. Offers up to six friends who are not yet members as add buttons,
                    // and up to six members other than the player as remove buttons.
                    if (g.Owner == FriendsFeature.MyId)
                    {
                        GUILayout.BeginHorizontal();
                        GL("Add:", _hint, GUILayout.Width(40f));
                        foreach (FriendsFeature.Friend candidate in fr.Friends.Where(x => !group.Members.ContainsKey(x.Id)).Take(6).ToList())
                        {
                            if (Btn("+ " + candidate.Display))
                                fr.AddToGroup(g, candidate.Id);
                        }
                        GUILayout.EndHorizontal();

                        GUILayout.BeginHorizontal();
                        GL("Remove:", _hint, GUILayout.Width(60f));
                        foreach (KeyValuePair<ulong, string> member in g.Members.Where(kv => kv.Key != FriendsFeature.MyId).Take(6).ToList())
                        {
                            if (Btn("- " + member.Value))
                                fr.RemoveFromGroup(g, member.Key);
                        }
                        GUILayout.EndHorizontal();
                    }
                    GL("Members who are offline and not your friends do not get the message.", _hint);
                    Space(6f);
                }
            });

            Card(() =>
            {
                GL("Notes and pop-ups", _bold);
                GUILayout.BeginHorizontal();
                ToggleCell(fr.AllowRequests, "Accept friend requests");
                ToggleCell(fr.RequestPopup, "Pop-up for requests");
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                ToggleCell(fr.InvitePopup, "Pop-up for lobby invites");
                ToggleCell(fr.ReadReceipts, "Read receipts");
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                ToggleCell(fr.OnlineNotice, "Note when a friend comes online");
                ToggleCell(fr.OnlineNoticeFavorites, "... only for favourites");
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                ToggleCell(fr.BirthdayNotice, "Birthday notes");
                GUILayout.EndHorizontal();
            });

            Card(() =>
            {
                GL("Mailbox and backup", _bold);
                GUILayout.BeginHorizontal();
                ToggleCell(fr.UseMailbox, "Mailbox for offline messages");
                GL(fr.MailboxState, _hint, GUILayout.Width(300f));
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                ToggleCell(fr.AutoBackup, "Back up my friend list");
                GL(fr.BackupState, _hint, GUILayout.Width(300f));
                GUILayout.EndHorizontal();
                if (!fr.KeyLost)
                {
                    Space(4f);
                    RestoreCard(fr, false);
                }
            });

            if (fr.Blocked.Count > 0)
            {
                Card(() =>
                {
                    GL("Blocked players", _bold);
                    foreach (KeyValuePair<ulong, string> blocked in fr.Blocked.ToArray())
                    {
                        GUILayout.BeginHorizontal();
                        GL(blocked.Value, _label, GUILayout.Width(300f));
                        if (Btn("Unblock", 100f))
                            fr.Unblock(blocked.Key);
                        GUILayout.EndHorizontal();
                    }
                });
            }
        }

        /// <summary>
        /// A config bool shown as a switch with a label in a fixed 330-wide cell. It writes back
        /// only when the value flipped, so two cells fit side by side per row.
        /// </summary>
        private void ToggleCell(ConfigEntry<bool> e, string label)
        {
            GUILayout.BeginHorizontal(GUILayout.Width(330f));
            bool value = Switch(e.Value);
            if (value != e.Value)
                e.Value = value;
            GL(label, _label);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Dark profile panel drawn at fixed offsets inside a 96-pixel rectangle taken from layout.
        /// The name, state, details and optional group lines sit at y offsets 6, 38, 58 and 76. The
        /// background is offset 26 pixels to line up with the indented rows below it.
        /// </summary>
        private void ProfileCard(FriendsFeature fr, FriendsFeature.Friend f, string myLobby)
        {
            Rect area = GUILayoutUtility.GetRect(10f, 96f, GUILayout.ExpandWidth(true));
            // The box is painted only on Repaint. The labels use GUI.Label and so handle every
            // event themselves.
            if (Event.current.type == EventType.Repaint)
                GameSkin.Box(new Rect(area.x + 26f, area.y, area.width - 30f, area.height), new Color(0.2f, 0.17f, 0.18f, 0.94f), 10, 0, 0);

            GUIStyle nameStyle = _profName ?? (_profName = new GUIStyle(_rich)
            {
                fontSize = 22,
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white }
            });
            GUIStyle textStyle = _profText ?? (_profText = new GUIStyle(_rich)
            {
                fontSize = 13,
                normal = { textColor = new Color(0.86f, 0.82f, 0.8f) }
            });

            float left = area.x + 40f;
            GUI.Label(new Rect(left, area.y + 6f, area.width - 60f, 30f),
                FriendsFeature.RichName(f, f.Name) + (f.Nick.Length > 0 ? "  <size=14><color=#b8aeb0>(" + f.Nick + ")</color></size>" : ""), nameStyle);

            string status = f.Online && f.Status.Length > 0 ? "<i>\"" + f.Status + "\"</i>   " : "";
            GUI.Label(new Rect(left, area.y + 38f, area.width - 60f, 20f),
                status + "<color=" + (f.Online ? "#8fd19e" : "#b8aeb0") + ">" + FriendsFeature.StateText(f, myLobby) + "</color>", textStyle);

            string[] groups = fr.Groups.Where(g => g.Members.ContainsKey(f.Id)).Select(g => g.Name).ToArray();
            // Time together is shown in hours and minutes from 60 minutes upward. Example: 135
            // gives "2 h 15 min" and 45 gives "45 min". Parts for an unknown last meeting, no
            // shared time, or no birthday are replaced or left out.
            string details = "Friends since " + f.Since.ToString("dd.MM.yyyy")
                + "   •   " + (f.LastMet > DateTime.MinValue ? "last met " + FriendsFeature.Ago(f.LastMet) : "not met in a lobby yet")
                + (f.TogetherMin > 0
                    ? "   •   together " + (f.TogetherMin >= 60 ? f.TogetherMin / 60 + " h " + f.TogetherMin % 60 + " min" : f.TogetherMin + " min")
                    : "")
                + (f.Birthday.Length > 0 ? "   •   birthday " + f.Birthday : "");
            GUI.Label(new Rect(left, area.y + 58f, area.width - 60f, 18f), details, textStyle);
            if (groups.Length > 0)
                GUI.Label(new Rect(left, area.y + 76f, area.width - 60f, 18f), "Groups: " + string.Join(", ", groups), textStyle);
            Space(4f);
        }

        /// <summary>
        /// Birthday suffix for a friend row: a highlighted note when the day count is 0, "in N
        /// days" for 1 to 7, and nothing for any other value, including negatives.
        /// </summary>
        private string BirthdayText(FriendsFeature.Friend f)
        {
            int days = FriendsFeature.DaysToBirthday(f);
            if (days == 0)
                return "  <color=#e08a2e><b>Birthday today!</b></color>";
            if (days > 0 && days <= 7)
                return "  <color=#c9a067>birthday in " + days + (days == 1 ? " day" : " days") + "</color>";
            return "";
        }

        /// <summary>
        /// Restore controls in two forms. The prominent card (for a lost key) offers only the
        /// restore field. The inline form shows the own restore code, masked until Show is clicked,
        /// with copy, new-code or first-backup buttons, then the restore field.
        /// </summary>
        private void RestoreCard(FriendsFeature fr, bool prominent)
        {
            if (prominent)
            {
                Card(() =>
                {
                    GL("Get your friends back", _bold);
                    GL("This install is new for the mailbox (togetherplus-mailbox.key is missing). Enter your restore code to get your friend list back - then the mailbox works again.", _hint);
                    GUILayout.BeginHorizontal();
                    _restoreIn = GUILayout.TextField(_restoreIn ?? "", 24, GUILayout.Width(240f));
                    if (Btn("Restore", 110f, _btnOn))
                        fr.Restore(_restoreIn);
                    GUILayout.EndHorizontal();
                });
                return;
            }

            GUILayout.BeginHorizontal();
            GL("Restore code:", _label, GUILayout.Width(110f));
            string code = fr.RestoreCode;
            if (code != null)
            {
                GL(_showRestore ? "<b>" + code + "</b>" : "••••-••••-••••-••••", _richS, GUILayout.Width(200f));
                if (Btn(_showRestore ? "Hide" : "Show", 70f))
                    _showRestore = !_showRestore;
                if (Btn("Copy", 70f))
                {
                    GUIUtility.systemCopyBuffer = code;
                    Game.Say("Restore code copied - keep it somewhere safe.", 3.2f);
                }
                // "New code" calls BackupNow(true). "Back up now", offered while no code exists
                // and the mailbox is on, calls BackupNow(false).
                if (Btn("New code", 100f))
                    fr.BackupNow(true);
            }
            else
            {
                GL("<color=#9a8f90>comes with the first backup</color>", _richS, GUILayout.Width(200f));
                if (fr.MailboxOn && Btn("Back up now", 120f))
                    fr.BackupNow(false);
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GL("Restore:", _label, GUILayout.Width(110f));
            _restoreIn = GUILayout.TextField(_restoreIn ?? "", 24, GUILayout.Width(200f));
            if (Btn("Restore", 100f))
                fr.Restore(_restoreIn);
            GUILayout.EndHorizontal();
            GL("Keep the restore code: with it a new install gets your friends, nicknames, birthdays, groups and blocked players back.", _hint);
        }

        /// <summary>
        /// Shared chat input for friend and group chats. _groupInput selects which draft string and
        /// control name are used. Enter sends only while this named field has focus, and the key
        /// event is consumed after sending. Blank text is never sent, and the draft is cleared
        /// after a send.
        /// </summary>
        private void ChatInput(Action<string> send)
        {
            GUILayout.BeginHorizontal();
            string control = _groupInput ? "tp_gchat" : "tp_fchat";
            GUI.SetNextControlName(control);
            // Drafts are limited to 280 characters.
            string text = GUILayout.TextField((_groupInput ? _groupText : _chatText) ?? "", 280, GUILayout.Width(470f));
            if (_groupInput)
                _groupText = text;
            else
                _chatText = text;
            bool enter = Event.current.type == EventType.KeyDown
                         && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)
                         && GUI.GetNameOfFocusedControl() == control;
            if ((Btn("Send", 90f, _btnOn) || enter) && text.Trim().Length > 0)
            {
                send(text);
                if (_groupInput)
                    _groupText = "";
                else
                    _chatText = "";
                if (enter)
                    Event.current.Use();
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Label plus a dark rounded box holding rich text in white. It is used for name, chat and
        /// join/leave previews.
        /// </summary>
        private void PreviewRow(string label, string rich)
        {
            GUILayout.BeginHorizontal();
            GL(label, _hint, GUILayout.Width(170f), GUILayout.Height(28f));
            Rect box = GUILayoutUtility.GetRect(10f, 28f, GUILayout.ExpandWidth(true));
            GameSkin.Box(box, new Color(0.2f, 0.17f, 0.18f, 0.92f), 8, 0, 0);
            var textRect = new Rect(box.x + 10f, box.y, box.width - 14f, box.height);
            GUIStyle style = _richDark ?? (_richDark = new GUIStyle(_rich)
            {
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false,
                normal = { textColor = Color.white }
            });
            GUI.Label(textRect, rich, style);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Renders rich text with emoji in two passes. The first RichLine call, with its last
        /// argument false, measures the height at the width remembered from the last Repaint (600
        /// before the first measurement, never below 200). Layout space is then reserved, and the
        /// second call with true paints into it.
        /// </summary>
        private void RichPreview(string text)
        {
            float width = Mathf.Max(200f, _cardWidth > 0f ? _cardWidth : 600f);
            float height = EmojiSprites.RichLine(new Rect(0f, 0f, width, 100f), text, _label, false);
            Rect rect = GUILayoutUtility.GetRect(width, height + 6f, GUILayout.ExpandWidth(true));
            if (Event.current.type == EventType.Repaint)
                _cardWidth = rect.width;
            EmojiSprites.RichLine(new Rect(rect.x, rect.y + 3f, rect.width, height), text, _label, true);
        }

        /// <summary>
        /// Commands tab: every registered command sorted by name, filtered by a case-insensitive
        /// substring match on the name or description. Usage is shown when present, otherwise "/"
        /// plus the name.
        /// </summary>
        private void DrawCommands()
        {
            GL("Chat commands (Tab completes them while you type)", _section);
            GUILayout.BeginHorizontal();
            GL("Search", _label, GUILayout.Width(70f));
            _cmdFilter = GUILayout.TextField(_cmdFilter, 30, GUILayout.Width(240f));
            GUILayout.EndHorizontal();

            string filter = (_cmdFilter ?? "").Trim().ToLowerInvariant();
            foreach (Command command in Commands.List.OrderBy(x => x.Name))
            {
                if (filter.Length > 0
                    && !command.Name.ToLowerInvariant().Contains(filter)
                    && !(command.Description ?? "").ToLowerInvariant().Contains(filter))
                    continue;
                Command cc = command;
                Card(() =>
                {
                    GL(cc.Usage ?? "/" + cc.Name, _bold);
                    GL(cc.Description ?? "", _hint);
                });
            }
        }

        /// <summary>
        /// Drops a leading all-digit prefix and its space from a section name. Example: "03 Camp"
        /// gives "Camp". Names without a space, or starting with a space, are returned unchanged.
        /// </summary>
        private static string SecName(string section)
        {
            int space = section.IndexOf(' ');
            if (space > 0 && section.Substring(0, space).All(char.IsDigit))
                return section.Substring(space + 1);
            return section;
        }

        /// <summary>
        /// Bar above the settings list with a group dropdown and a search box. Sections exclude
        /// Features and are sorted by translated display name. The dropdown lists "All settings"
        /// plus each section, four per row, with button width taken from the window. Example: a
        /// window width of 700 gives (700-70)/4 = 157.5.
        /// </summary>
        private void DrawSettingsNav()
        {
            List<string> sections = Plugin.Settings.Keys
                .Select(k => k.Section)
                .Where(sc => sc != Plugin.Sec("Features"))
                .Distinct()
                .OrderBy(sc => L.T(SecName(sc)))
                .ToList();

            GUILayout.BeginHorizontal();
            string current = _setSec.Length == 0 ? L.T("All settings") : L.T(SecName(_setSec));
            if (GUILayout.Button(L.T("Group") + ": " + current + (_setDrop ? "  ^" : "  v"), _setDrop ? _btnOn : _btn, GUILayout.Width(260f), GUILayout.Height(26f)))
                _setDrop = !_setDrop;
            GUILayout.Space(10f);
            GL("Search", _label, GUILayout.Width(60f));
            string search = GUILayout.TextField(_setSearch ?? "", 40, GUILayout.Width(220f), GUILayout.Height(26f));
            // A changed search resets the scroll and closes the dropdown. The search then
            // overrides the group choice in DrawSettings.
            if (search != _setSearch)
            {
                _setSearch = search;
                _scroll = Vector2.zero;
                _setDrop = false;
            }
            if (_setSearch.Length > 0 && Btn("x", 30f))
            {
                _setSearch = "";
                // Clearing also drops keyboard focus, so the search field picks up the emptied
                // value.
                GUI.FocusControl("");
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            if (_setDrop)
            {
                var options = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("", "All settings") };
                foreach (string section in sections)
                    options.Add(new KeyValuePair<string, string>(section, SecName(section)));

                float buttonWidth = Mathf.Max(120f, (_rect.width - 70f) / 4f);
                GUILayout.BeginVertical(_card);
                for (int row = 0; row < options.Count; row += 4)
                {
                    GUILayout.BeginHorizontal();
                    for (int i = row; i < row + 4 && i < options.Count; i++)
                    {
                        KeyValuePair<string, string> option = options[i];
                        bool selected = _setSec == option.Key;
                        if (GUILayout.Button(L.T(option.Value), selected ? _btnOn : _btn, GUILayout.Width(buttonWidth), GUILayout.Height(22f)))
                        {
                            // Picking a group clears the search, so the list filters by section
                            // alone.
                            _setSec = option.Key;
                            _setSearch = "";
                            _setDrop = false;
                            _scroll = Vector2.zero;
                            GUI.FocusControl("");
                        }
                    }
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndVertical();
            }
            Space(4f);
        }

        /// <summary>
        /// True for an empty query. Otherwise a case-insensitive substring test against the key and
        /// section name, both raw and translated.
        /// </summary>
        private bool Matches(ConfigDefinition k, string q)
        {
            q = q.Trim();
            if (q.Length == 0)
                return true;
            Func<string, bool> hit = t => !string.IsNullOrEmpty(t) && t.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
            return hit(k.Key) || hit(L.T(k.Key)) || hit(SecName(k.Section)) || hit(L.T(SecName(k.Section)));
        }

        /// <summary>
        /// Settings tab. When a search or group is active, it lists only the matching entries under
        /// section headings, or "Nothing found". Otherwise it shows the language, support, tools
        /// and profile cards, then every entry outside the Features section.
        /// </summary>
        private void DrawSettings()
        {
            ConfigFile config = Plugin.Settings;
            if (_setSearch.Length > 0 || _setSec.Length > 0)
            {
                string lastSection = null;
                int shown = 0;
                foreach (ConfigDefinition def in config.Keys
                             .Where(k => k.Section != Plugin.Sec("Features"))
                             .OrderBy(k => k.Section)
                             .ThenBy(k => SortKey(k.Key)))
                {
                    // A search takes precedence over the chosen group. With an empty search, only
                    // entries of the selected section pass.
                    if (_setSearch.Length > 0 ? !Matches(def, _setSearch) : def.Section != _setSec)
                        continue;
                    if (def.Section != lastSection)
                    {
                        if (lastSection != null)
                            Space(10f);
                        GL(SecName(def.Section), _section);
                        lastSection = def.Section;
                    }
                    DrawEntry(config[def.Section, def.Key]);
                    shown++;
                }
                if (shown == 0)
                    GL("Nothing found.", _hint);
                return;
            }

            GL("Language", _section);
            Card(() =>
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(L.T("Menu language"), _label, GUILayout.Width(150f));
                if (GUILayout.Button(Plugin.Language.Value + (_langOpen ? "  ^" : "  v"), _btn, GUILayout.Width(160f), GUILayout.Height(28f)))
                    _langOpen = !_langOpen;
                GUILayout.EndHorizontal();
                if (_langOpen)
                {
                    foreach (string language in L.Names)
                    {
                        if (GUILayout.Button(language, language == Plugin.Language.Value ? _btnOn : _btn, GUILayout.Width(160f), GUILayout.Height(28f)))
                        {
                            Plugin.Language.Value = language;
                            _langOpen = false;
                        }
                    }
                }
            });

            GL("Support", _section);
            Card(() =>
            {
                GL("Questions, bugs or ideas? Join the support Discord:", _hint);
                GUILayout.BeginHorizontal();
                if (Btn("Support Discord", 160f, _btnOn))
                {
                    try
                    {
                        Application.OpenURL("https://discord.example/togetherplus");
                    }
                    catch
                    {
                    }
                }
                GL("https://discord.example/togetherplus", _hint);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (Btn("Website", 160f))
                {
                    try
                    {
                        Application.OpenURL("https://togetherplus.example");
                    }
                    catch
                    {
                    }
                }
                GL("https://togetherplus.example", _hint);
                GUILayout.EndHorizontal();
            });

            GL("Tools", _section);
            Card(() =>
            {
                GUILayout.BeginHorizontal();
                if (Btn("Create bug report", 0f, _btnOn))
                {
                    try
                    {
                        // Report failures are caught and shown below the button, so an exception
                        // does not interrupt the window.
                        _lastReport = Tools.CreateReport();
                        Game.Say("Report saved: " + _lastReport, 3.2f);
                    }
                    catch (Exception ex)
                    {
                        _lastReport = "failed: " + ex.Message;
                    }
                }
                GUILayout.EndHorizontal();
                if (_lastReport.Length > 0)
                    GL(_lastReport, _hint);
                GL("The report holds versions, settings and the last log lines (no Steam IDs, roles or rules). Check it before you share it.", _hint);
            });

            GL("Profiles", _section);
            Card(() =>
            {
                GL("Save the current settings under a name and switch back later (e.g. Host mode, Relaxed).", _hint);
                GUILayout.BeginHorizontal();
                _profileName = GUILayout.TextField(_profileName, 24, GUILayout.Width(240f));
                // The name field is cleared only when SaveProfile reports success.
                if (Btn("Save profile", 120f, _btnOn) && Tools.SaveProfile(_profileName))
                    _profileName = "";
                GUILayout.EndHorizontal();
                foreach (string profile in Tools.ProfileNames())
                {
                    GUILayout.BeginHorizontal();
                    GL(profile, _bold);
                    GUILayout.FlexibleSpace();
                    if (Btn("Load", 80f))
                        Tools.LoadProfile(profile);
                    if (Btn("Delete", 80f, _btnDanger))
                        Tools.DeleteProfile(profile);
                    GUILayout.EndHorizontal();
                }
            });

            GL("All settings", _section);
            string section = null;
            foreach (ConfigDefinition def in config.Keys
                         .Where(k => k.Section != Plugin.Sec("Features"))
                         .OrderBy(k => k.Section)
                         .ThenBy(k => SortKey(k.Key)))
            {
                if (def.Section != section)
                {
                    Space(10f);
                    GL(SecName(def.Section), _section);
                    section = def.Section;
                }
                DrawEntry(config[def.Section, def.Key]);
            }
        }

        /// <summary>
        /// Draws every entry of one config section except the keys in Custom, ordered by SortKey.
        /// </summary>
        private void DrawSection(string section)
        {
            ConfigFile config = Plugin.Settings;
            foreach (ConfigDefinition def in config.Keys
                         .Where(k => k.Section == section && !Custom.Contains(k.Key))
                         .OrderBy(k => SortKey(k.Key)))
            {
                DrawEntry(config[def.Section, def.Key]);
            }
        }

        /// <summary>
        /// Replaces "MasterVolume" with a one-character control string, which orders ahead of the
        /// ordinary key names. That entry is therefore listed first in its section.
        /// </summary>
        private static string SortKey(string key)
        {
            return key == "MasterVolume" ? "\u0001" : key;
        }

        /// <summary>
        /// Join/leave editor: four text rows, a symbols switch, three colour editors, four previews
        /// and a reset. The previews use the current lobby size but at least 2, with leaves shown
        /// one lower.
        /// </summary>
        private void DrawJoinLeave(JoinLeaveFeature jl)
        {
            Card(() =>
            {
                GL("Join / leave lines", _bold);
                GL("Placeholders: {name} = player, {count} = players in the lobby, {time} = time. Empty friend text = normal text.", _hint);
                bool apply;
                string text = TextRow("jl_join", "Join text", jl.JoinText.Value, 330f, out apply);
                if (apply)
                    jl.JoinText.Value = text;
                text = TextRow("jl_leave", "Leave text", jl.LeaveText.Value, 330f, out apply);
                if (apply)
                    jl.LeaveText.Value = text;
                text = TextRow("jl_fjoin", "Friend joins", jl.FriendJoinText.Value, 330f, out apply);
                if (apply)
                    jl.FriendJoinText.Value = text;
                text = TextRow("jl_fleave", "Friend leaves", jl.FriendLeaveText.Value, 330f, out apply);
                if (apply)
                    jl.FriendLeaveText.Value = text;

                GUILayout.BeginHorizontal();
                GL("Arrow and star", _label, GUILayout.Width(120f));
                bool symbols = Switch(jl.Symbols.Value);
                if (symbols != jl.Symbols.Value)
                    jl.Symbols.Value = symbols;
                GUILayout.EndHorizontal();
                Space(4f);

                GUILayout.BeginHorizontal();
                GUILayout.BeginVertical(GUILayout.Width(210f));
                string joinColor = ColorEditor("Join", jl.JoinColor.Value);
                if (joinColor != jl.JoinColor.Value)
                    jl.JoinColor.Value = joinColor;
                GUILayout.EndVertical();
                GUILayout.Space(10f);
                GUILayout.BeginVertical(GUILayout.Width(210f));
                string leaveColor = ColorEditor("Leave", jl.LeaveColor.Value);
                if (leaveColor != jl.LeaveColor.Value)
                    jl.LeaveColor.Value = leaveColor;
                GUILayout.EndVertical();
                GUILayout.Space(10f);
                GUILayout.BeginVertical(GUILayout.Width(210f));
                string friendColor = ColorEditor("Friend", jl.FriendColor.Value);
                if (friendColor != jl.FriendColor.Value)
                    jl.FriendColor.Value = friendColor;
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
                Space(4f);

                int count = Math.Max(2, Game.Players().Count);
                PreviewRow("Player joins", jl.Line(true, false, "Asher", count));
                PreviewRow("Player leaves", jl.Line(false, false, "Asher", count - 1));
                PreviewRow("Friend joins", jl.Line(true, true, "Mia", count));
                PreviewRow("Friend leaves", jl.Line(false, true, "Mia", count - 1));

                // Reset writes fixed defaults to every join/leave entry and drops the four TextRow
                // buffers, so the fields show the reset values at once.
                if (Btn("Reset", 90f))
                {
                    jl.JoinText.Value = "{name} joined";
                    jl.LeaveText.Value = "{name} left";
                    jl.FriendJoinText.Value = "";
                    jl.FriendLeaveText.Value = "";
                    jl.JoinColor.Value = "81C995";
                    jl.LeaveColor.Value = "F28B82";
                    jl.FriendColor.Value = "FFD54F";
                    jl.Symbols.Value = true;
                    foreach (string key in new[] { "jl_join", "jl_leave", "jl_fjoin", "jl_fleave" })
                        _buffers.Remove(key);
                }
            });
        }

        /// <summary>
        /// Draws one config entry with a control chosen by type. Bools get a switch, and ranged
        /// floats and ints get NumberRow. A string with an acceptable-values list gets a button
        /// that cycles through the list. Anything else is edited as serialized text and applied
        /// with an explicit button.
        /// </summary>
        private void DrawEntry(ConfigEntryBase e)
        {
            GUILayout.BeginHorizontal();
            GL(e.Definition.Key, _label, GUILayout.Width(200f));
            Type type = e.SettingType;
            string key = e.Definition.Section + "/" + e.Definition.Key;

            if (type == typeof(bool))
            {
                var entry = (ConfigEntry<bool>)e;
                bool value = Switch(entry.Value);
                if (value != entry.Value)
                    entry.Value = value;
            }
            else if (type == typeof(float) && e.Description.AcceptableValues is AcceptableValueRange<float>)
            {
                var entry = (ConfigEntry<float>)e;
                var range = (AcceptableValueRange<float>)e.Description.AcceptableValues;
                // The float step comes from the range width through StepFor. The entry is written
                // only when the value moved beyond Approximately.
                float value = NumberRow(key, entry.Value, range.MinValue, range.MaxValue, StepFor(range.MinValue, range.MaxValue));
                if (!Mathf.Approximately(value, entry.Value))
                    entry.Value = value;
            }
            else if (type == typeof(int) && e.Description.AcceptableValues is AcceptableValueRange<int>)
            {
                var entry = (ConfigEntry<int>)e;
                var range = (AcceptableValueRange<int>)e.Description.AcceptableValues;
                // Ints use a step of 1, and NumberRow's float result is rounded back to an int
                // before comparing.
                int value = Mathf.RoundToInt(NumberRow(key, entry.Value, range.MinValue, range.MaxValue, 1f));
                if (value != entry.Value)
                    entry.Value = value;
            }
            else if (type == typeof(string) && e.Description.AcceptableValues is AcceptableValueList<string>)
            {
                var entry = (ConfigEntry<string>)e;
                string[] values = ((AcceptableValueList<string>)e.Description.AcceptableValues).AcceptableValues;
                // Each click advances to the next allowed value and wraps at the end. A value not
                // in the list gives IndexOf -1, so the click moves to the first item. Example:
                // list [A, B, C] with current C gives index (2+1) % 3 = 0, which is A.
                if (Btn(L.T(entry.Value) + "  >", 170f))
                    entry.Value = values[(Array.IndexOf(values, entry.Value) + 1) % values.Length];
            }
            else
            {
                string serialized = e.GetSerializedValue();
                // Keys containing "oauth", in any case, are edited in a masked password field.
                bool secret = e.Definition.Key.IndexOf("oauth", StringComparison.OrdinalIgnoreCase) >= 0;
                string buffer;
                if (!_buffers.TryGetValue(key, out buffer))
                    buffer = serialized;
                string typed = secret
                    ? GUILayout.PasswordField(buffer, '•', GUILayout.Width(250f))
                    : GUILayout.TextField(buffer, GUILayout.Width(250f));
                _buffers[key] = typed;
                // Apply appears only while the typed text differs from the stored serialized form.
                // A parse failure in SetSerializedValue is caught and shown as a message. The
                // buffer is dropped either way, so the field goes back to the stored value.
                if (typed != serialized && Btn("Apply", 60f, _btnOn))
                {
                    try
                    {
                        e.SetSerializedValue(typed);
                    }
                    catch
                    {
                        Game.Say("<color=#f28b82>Invalid value for " + e.Definition.Key + "</color>", 3.2f);
                    }
                    _buffers.Remove(key);
                }
            }
            GUILayout.EndHorizontal();
        }
    }
}
