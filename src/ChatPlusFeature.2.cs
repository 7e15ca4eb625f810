/*
 * Extends the game's chat box: OnLine runs on Enter through Commands.EnterHooks, and Tick and
 * DrawHUD run every frame. OnLine stores each sent line in a short history and rewrites the box to
 * emoji codes before the game sends it; Replace turns codes and raw emoji into sprite tags for
 * display, and ToCodes reverses that. Tick reads the focused box for arrow-key history, caret
 * placement, throttled "Y|1" typing packets and restoring text the game wipes. DrawHUD draws the
 * emoji palette button, an @name list and the typing bar fed by OnTyping. The palette, the @name
 * list and Tick share _draft, _caretTo, _guardText and _guardUntil, which carry picked text across
 * the frames after it is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TogetherPlus
{
    // The chat box: recall earlier messages with the up arrow, use emoji codes,
    // clickable links, filter words, and see "X is typing".
    internal sealed class ChatPlusFeature : Feature
    {
        public override string Id { get { return "ChatPlus"; } }
        public override string Title { get { return "Chat plus"; } }
        public override string Description { get { return "Arrow-up history, :emoji: codes, clickable links, word filter, typing indicator."; } }

        /// <summary>
        /// These settings are bound in BindSettings and read through .Value on every call or frame,
        /// so changing one takes effect without re-enabling the feature.
        /// </summary>
        public ConfigEntry<bool> History;
        public ConfigEntry<bool> Emoji;
        public ConfigEntry<bool> Links;
        public ConfigEntry<bool> TypingShow;
        public ConfigEntry<bool> TypingSend;
        public ConfigEntry<string> Banned;

        protected override void BindSettings(ConfigFile cfg)
        {
            History = Bind(cfg, "InputHistory", true, "Arrow up in the chat box brings back what you wrote before (arrow down clears the box).");
            Emoji = Bind(cfg, "EmojiCodes", true,
                "Shows :smile: :heart: :fire: ... and :) <3 as emoji. They are sent as these codes, so players without the mod read the code. Type /emoji for the list.");
            Links = Bind(cfg, "ClickableLinks", true, "Links in the chat are underlined: click opens the browser, Shift+click copies.");
            Banned = Bind(cfg, "BannedWords", "", "Messages that contain one of these words are not shown (comma separated). Also /filter.");
            TypingShow = Bind(cfg, "ShowTyping", true, "Show who is currently writing in the chat.");
            TypingSend = Bind(cfg, "SendTyping", true, "Let others with the mod see that you are writing.");
        }

        public override void OnEnabled()
        {
            // OnLine returns false in every case, so it only records and rewrites the line and
            // never takes over the send.
            Commands.EnterHooks.Add(OnLine);
            // Replace and the palette use EmojiSprites only once it reports Ready; until then
            // Replace returns its input unchanged.
            EmojiSprites.Init();
        }

        public override void OnDisabled()
        {
            // The same instance method on the same object makes an equal delegate, so Remove finds
            // the hook added in OnEnabled.
            Commands.EnterHooks.Remove(OnLine);
        }

        /// <summary>
        /// Sent lines, newest last, capped at 40, with no two equal lines in a row.
        /// </summary>
        private readonly List<string> _sent = new List<string>();
        /// <summary>
        /// -1 means the player is not browsing the history; otherwise it is an index into _sent.
        /// </summary>
        private int _histIdx = -1;
        /// <summary>
        /// Unscaled time until which each sender counts as typing; expired entries stay and are
        /// ignored by DrawHUD.
        /// </summary>
        private readonly Dictionary<string, float> _typing = new Dictionary<string, float>(); // steam -> until
        private float _lastTypingSent;
        /// <summary>
        /// Input length in the previous focused frame, so a typing packet goes out only when the
        /// length changes.
        /// </summary>
        private int _lastLen;

        private bool OnLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;

            if (History.Value)
            {
                // Sending "hi" twice in a row stores it once, so the up arrow doesn't step through
                // repeats.
                if (_sent.Count == 0 || _sent[_sent.Count - 1] != text)
                {
                    _sent.Add(text);
                    // Dropping index 0 removes the oldest line, keeping the list at 40.
                    if (_sent.Count > 40) _sent.RemoveAt(0);
                }
            }
            // Reset so the next up arrow starts again at the newest line and the next keystroke
            // counts as a change.
            _histIdx = -1;
            _lastLen = 0;
            _guardUntil = 0f;              // the box was just cleared legitimately
            // Slash commands are left as typed so their arguments reach the command unchanged.
            if (Emoji.Value && !text.StartsWith("/"))
            {
                string codes = ToCodes(text);
                // The box is written only when ToCodes changed something, so the text the game
                // sends carries codes instead of sprite tags or raw emoji.
                if (codes != text)
                {
                    UIManager ui2 = Game.UI;
                    if (ui2 != null && ui2.MessageInput != null)
                        ui2.MessageInput.text = codes;
                }
            }
            // Cleared so the palette doesn't prepend a message that was already sent.
            _draft = "";
            return false;                  // let the game send it as normal
        }

        // ---- emoji: codes and raw emoji become sprite tags the chat can draw ----

        public static readonly Dictionary<string, string> Codes = new Dictionary<string, string>
        {
            { ":)", "☺" }, { ":-)", "☺" }, { ":D", "\U0001F604" }, { ":(", "☹" }, { ";)", "\U0001F609" }, { "<3", "❤" },
            { ":smile:","\U0001F604" }, { ":grin:","\U0001F601" }, { ":joy:","\U0001F602" }, { ":wink:","\U0001F609" },
            { ":heart:","❤" }, { ":sad:","\U0001F622" }, { ":sob:","\U0001F62D" }, { ":angry:","\U0001F620" }, { ":cool:","\U0001F60E" },
            { ":thumbsup:","\U0001F44D" }, { ":-1:","\U0001F44E" }, { ":clap:","\U0001F44F" }, { ":wave:","\U0001F44B" },
            { ":fire:","\U0001F525" }, { ":star:","⭐" }, { ":sun:","☀" }, { ":moon:","\U0001F319" }, { ":snow:","❄" }, { ":cloud:","☁" },
            { ":fish:","\U0001F41F" }, { ":cat:","\U0001F431" }, { ":pumpkin:","\U0001F383" }, { ":tree:","\U0001F384" }, { ":gift:","\U0001F381" },
            { ":party:","\U0001F389" }, { ":sleepy:","\U0001F634" }, { ":think:","\U0001F914" }, { ":shrug:","\U0001F937" },
            { ":ok:","\U0001F44C" }, { ":pray:","\U0001F64F" }, { ":eyes:","\U0001F440" }, { ":100:","\U0001F4AF" },
            { ":coffee:","☕" }, { ":music:","\U0001F3B5" }, { ":flower:","\U0001F338" }, { ":kiss:","\U0001F618" }, { ":hug:","\U0001F917" },
            { ":laugh:","\U0001F606" }, { ":skull:","\U0001F480" }, { ":ghost:","\U0001F47B" }, { ":rain:","\U0001F327" }, { ":zzz:","\U0001F4A4" },
            { ":check:","✅" }
        };
        /// <summary>
        /// Matches any surrogate pair whose high half lies in D83C-DBFF, one symbol from the
        /// 2300-23FF, 2600-27BF or 2B00-2BFF blocks, or a lone FE0F, 200D or 20E3 mark; Replace
        /// deletes these unless the font can draw them.
        /// </summary>
        private static readonly Regex OtherEmoji = new Regex(
            @"(?:[\uD83C-\uDBFF][\uDC00-\uDFFF]|[\u2600-\u27BF\u2B00-\u2BFF\u2300-\u23FF]|\uFE0F|\u200D|\u20E3)",
            RegexOptions.Compiled);

        /// <summary>
        /// Lazily built reverse map from emoji to the code ToCodes sends for it.
        /// </summary>
        private static Dictionary<string, string> _back;

        // Resolve emoji codes and raw emoji to sprite tags.
        public static string Replace(string s)
        {
            // Without sprites the text is left as typed, so codes stay readable instead of being
            // dropped in step c.
            if (string.IsNullOrEmpty(s) || !EmojiSprites.Ready) return s;

            // a) :codes: and :) <3
            foreach (var kv in Codes)
            {
                // A cheap case-insensitive scan skips the regex for codes that don't occur.
                if (s.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // A code whose emoji has no sprite stays as plain text.
                int i = EmojiSprites.IndexOf(kv.Value);
                if (i < 0) continue;
                // Regex.Escape is needed because keys such as ":)" and ":(" hold regex
                // metacharacters; IgnoreCase lets ":FIRE:" match ":fire:".
                s = Regex.Replace(s, Regex.Escape(kv.Key), EmojiSprites.Tag(i), RegexOptions.IgnoreCase);
            }
            // b) the emoji themselves; a trailing variation selector goes with them
            for (int i = 0; i < EmojiSprites.Count; i++)
            {
                // Step b checks every sprite's glyph, so emoji pasted or received raw are drawn as
                // sprites too.
                string g = EmojiSprites.EmojiAt(i);
                if (s.IndexOf(g, StringComparison.Ordinal) < 0) continue;
                // The glyph with FE0F is replaced first so the selector is consumed with it; the
                // bare glyph is replaced second.
                s = s.Replace(g + "\uFE0F", EmojiSprites.Tag(i)).Replace(g, EmojiSprites.Tag(i));
            }

            // c) emoji without a sprite are dropped instead of showing as boxes;
            //    only single symbols from 2300-2BFF that the font can draw stay.
            return OtherEmoji.Replace(s,
                m => m.Value.Length == 1 && m.Value[0] >= 0x2300 && m.Value[0] <= 0x2BFF
                        && EmojiFont.Can(m.Value) ? m.Value : "");
        }

        // What we send: send the codes, the other clients look them up.
        public static string ToCodes(string s)
        {
            // Null and empty input come back unchanged.
            if (string.IsNullOrEmpty(s)) return s;
            // Short codes (":)", "<3", ":D" and anything up to three characters) win the first
            // pass, so an emoji shared by ":D" and ":smile:" is sent as ":D"; the second pass
            // gives every other emoji its first long code.
            if (_back == null)
            {
                _back = new Dictionary<string, string>();
                foreach (var kv in Codes)
                    if (!kv.Key.StartsWith(":") || kv.Key.Length <= 3)
                        if (!_back.ContainsKey(kv.Value)) _back[kv.Value] = kv.Key;
                foreach (var kv in Codes)
                    if (!_back.ContainsKey(kv.Value)) _back[kv.Value] = kv.Key;
            }
            // sprite tags back to their emoji, then to the code
            if (s.IndexOf("<sprite", StringComparison.Ordinal) >= 0)
                s = EmojiSprites.TagRx.Replace(s, m =>
                {
                    // Group 1 of TagRx is the sprite index; a tag whose emoji has no code is
                    // removed rather than sent as markup.
                    string g = EmojiSprites.EmojiAt(int.Parse(m.Groups[1].Value));
                    string code;
                    return g != null && _back.TryGetValue(g, out code) ? code : "";
                });
            // Raw emoji are swapped for their codes; for example text holding the :heart: emoji,
            // with or without FE0F, is sent as "<3" once the leftover selector is stripped below.
            foreach (var kv in _back)
                if (s.Contains(kv.Key)) s = s.Replace(kv.Key, kv.Value);
            return s.Replace("\uFE0F", "");
        }

        // ---- input history + typing indicator ----

        private string _draft = ""; // what we typed, for emoji insertion
        /// <summary>
        /// Caret position for Tick to apply on the next focused frame; -1 means none is pending.
        /// </summary>
        private int _caretTo = -1;

        public override void Tick()
        {
            UIManager ui = Game.UI;
            TMP_InputField input = ui != null ? ui.MessageInput : null;
            // shortly after we set the text ourselves the game may wipe the box: put it back
            if (input != null && _guardUntil > Time.unscaledTime)
            {
                // Enter during the guard window is a real send, so an empty box is expected and
                // must not be refilled.
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                    _guardUntil = 0f;      // a real send: accepted, nothing to restore
                else
                {
                    // An empty box is refilled with the guarded text and the caret set to its end;
                    // non-empty text updates _guardText, so later typing in the window is what
                    // gets restored.
                    string now = input.text ?? "";
                    if (now.Length == 0 && _guardText.Length > 0)
                    {
                        input.text = _guardText;
                        _caretTo = _guardText.Length;
                        try { input.ActivateInputField(); } catch { }
                    }
                    else if (now.Length > 0)
                        _guardText = now;
                }
            }
            // History keys, caret fixes, the draft copy and typing packets only run while the box
            // has focus.
            if (input != null && input.isFocused)
            {
                // put the caret at the end of text we set, instead of a selection
                if (_caretTo >= 0)
                {
                    // Clamped because the text may be shorter than the recorded position.
                    int c = Mathf.Min(_caretTo, (input.text ?? "").Length);
                    _caretTo = -1;
                    // Setting caret, string position and both selection ends to one index
                    // collapses any selection left by focusing.
                    try { input.caretPosition = c; input.stringPosition = c;
                          input.selectionAnchorPosition = c; input.selectionFocusPosition = c; }
                    catch { }
                }
                // keep our own copy, exactly what the player typed
                _draft = input.text ?? "";
                if (History.Value)
                {
                    if (Input.GetKeyDown(KeyCode.UpArrow) && _sent.Count > 0)
                    {
                        // The first press goes to the newest line and each further press one
                        // older, stopping at index 0; with three lines the presses show indices 2,
                        // 1, 0, 0.
                        _histIdx = _histIdx < 0 ? _sent.Count - 1 : Mathf.Max(0, _histIdx - 1);
                        input.text = _sent[_histIdx];
                        input.caretPosition = input.text.Length;
                        input.stringPosition = input.text.Length;
                    }
                    else if (Input.GetKeyDown(KeyCode.DownArrow))
                    {
                        // Down does not step forward through the history; it clears the box and
                        // ends browsing.
                        _histIdx = -1;
                        input.text = "";
                    }
                }

                if (TypingSend.Value)
                {
                    int len = (input.text ?? "").Length;
                    bool cmd = (input.text ?? "").StartsWith("/");
                    // A packet goes out only for non-empty, non-command text whose length changed
                    // since last frame, at most once every 3 seconds; receivers keep a sender for
                    // 4.5 seconds, so steady typing keeps the indicator on.
                    if (len > 0 && !cmd && len != _lastLen && Time.unscaledTime - _lastTypingSent > 3f)
                    {
                        _lastTypingSent = Time.unscaledTime;
                        GtNet.Send("Y|1");
                    }
                    // Updated every focused frame, even when nothing was sent, so only a real
                    // change counts next time.
                    _lastLen = len;
                }
            }

            // Runs on any left click, focused box or not, since chat links sit outside the input.
            if (Links.Value && Input.GetMouseButtonDown(0)) TryClickLink();
        }

        // Right-side button next to the chat box that opens a palette of emoji.
        private bool _pick;
        private GUIStyle _eb;
        private GUIStyle _ebEmoji;
        /// <summary>
        /// The pickers set this to 1.2 seconds ahead; OnLine and a Tick that sees Enter set it to
        /// 0.
        /// </summary>
        private float _guardUntil;      // the game wipes the box after some sends: keep our text
        private string _guardText = "";
        /// <summary>
        /// The palette is a grid of 8 columns of 36-pixel cells.
        /// </summary>
        private const int PerRow = 8;
        private const float Cell = 36f;

        // Sits against the chat box's right edge; hidden while the outfit editor is open.
        private void DrawEmojiButton()
        {
            if (!Emoji.Value) return;
            // The palette is closed, not just hidden, so it doesn't reappear when the editor
            // closes.
            if (OutfitSlots.EditorOpen) { _pick = false; return; }
            UIManager ui = Game.UI;
            TMP_InputField input = ui != null ? ui.MessageInput : null;
            if (input == null || !input.gameObject.activeInHierarchy) { _pick = false; return; }

            RectTransform rt = input.GetComponent<RectTransform>();
            if (rt == null) return;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);                 // bottom-left, top-left, top-right, bottom-right
            Canvas c = input.GetComponentInParent<Canvas>();
            // A null camera is what RectTransformUtility expects for overlay canvases; other modes
            // use the canvas camera.
            Camera cam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;

            Vector2 bottomLeft = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            Vector2 topRight = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
            // The button is square, as tall as the box but kept within 22 to 40 pixels.
            float bh = Mathf.Clamp(topRight.y - bottomLeft.y, 22f, 40f);
            float imgY = Screen.height - topRight.y;   // screen y mirror
            // Placed 6 pixels right of the box but kept on screen, and centred on it: a 50-pixel
            // box gives a 40-pixel button offset (50 - 40) * 0.5 = 5 pixels down.
            var btn = new Rect(Mathf.Min(topRight.x + 6f, Screen.width - bh - 6f), imgY + (topRight.y - bottomLeft.y - bh) * 0.5f, bh, bh);

            // Styles are made lazily here because GUI.skin is only usable during GUI drawing.
            if (_eb == null)
                _eb = new GUIStyle(GUI.skin.button) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
            if (_ebEmoji == null)
            {
                _ebEmoji = new GUIStyle(_eb) { fontSize = 20 };
                // Any failure to load an OS font is ignored and the style keeps the skin's font.
                try { var f = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI Emoji", "Segoe UI Symbol", "Noto Color Emoji", "Apple Color Emoji" }, 24); if (f != null) _ebEmoji.font = f; } catch { }
            }
            // A text smiley stands in on the button until the sprites are ready; after that the
            // face is the sprite drawn next.
            if (GUI.Button(btn, EmojiSprites.Ready ? "" : "☺", _eb)) _pick = !_pick;
            EmojiSprites.Draw(new Rect(btn.x + 4, btn.y + 4, btn.width - 8, btn.height - 8), EmojiSprites.IndexOf("😄"));

            if (!_pick) return;

            // Only long ":name:" codes with a sprite are offered, the same set /emoji lists.
            var names = new List<KeyValuePair<string, string>>();
            foreach (var kv in Codes)
                if (kv.Key.StartsWith(":") && kv.Key.Length > 3 && EmojiSprites.IndexOf(kv.Value) >= 0)
                    names.Add(new KeyValuePair<string, string>(kv.Key, kv.Value));
            // Rows round up: 20 names give (20 + 7) / 8 = 3 rows and a height of 3 * 36 + 12 =
            // 120.
            int rows = (names.Count + PerRow - 1) / PerRow;
            float w = 300f, h = rows * Cell + 12f;
            // The panel is right-aligned with the button, kept inside the screen sideways, and
            // sits above the button but never above y = 6.
            var panel = new Rect(Mathf.Clamp(btn.xMax - w, 6f, Screen.width - w - 6f), Mathf.Max(6f, btn.y - h - 6f), w, h);
            GUI.Box(panel, GUIContent.none);

            for (int i = 0; i < names.Count; i++)
            {
                var r = new Rect(panel.x + 6 + (i % PerRow) * Cell, panel.y + 6 + (i / PerRow) * Cell, Cell - 2, Cell - 2);
                // The code is passed as tooltip so hovering shows it below.
                bool clicked = GUI.Button(r, new GUIContent("", names[i].Key), _ebEmoji);
                EmojiSprites.Draw(new Rect(r.x + 4, r.y + 4, r.width - 8, r.height - 8), EmojiSprites.IndexOf(names[i].Value));
                if (clicked)
                {
                    // The base text is the box, or the last draft if the box was emptied, or
                    // during the guard window the guarded text, so picking two emoji quickly keeps
                    // the first.
                    string cur = input.text ?? "";
                    if (cur.Length == 0 && !string.IsNullOrEmpty(_draft)) cur = _draft;
                    if (_guardUntil > Time.unscaledTime && cur.Length == 0 && _guardText.Length > 0)
                        cur = _guardText;                       // the first emoji was wiped just before this
                    string code = names[i].Key;
                    // The code, not the glyph, is appended, so what is sent is the code.
                    string v = cur + code;
                    _pick = false;
                    _caretTo = v.Length;
                    _draft = v;
                    _guardText = v;
                    // Opens a 1.2-second window in which Tick puts this text back if the game
                    // clears the box.
                    _guardUntil = Time.unscaledTime + 1.2f;
                    input.text = v;
                    // With onFocusSelectAll off, activating the field doesn't select the new text,
                    // and Tick then moves the caret to _caretTo.
                    try { input.onFocusSelectAll = false; input.ActivateInputField(); } catch { }
                }
            }
            // tooltip: hover shows the code
            if (!string.IsNullOrEmpty(GUI.tooltip))
            {
                var tip = new Rect(panel.x, panel.y - 24, 140, 22);
                GUI.Box(tip, GUI.tooltip);
            }
        }

        // Screen rect of the chat box (mirrored into IMGUI space), or false.
        private static bool InputRect(out Rect r)
        {
            // The out value must be set on every path, including the failing ones.
            r = new Rect();
            try
            {
                UIManager ui = Game.UI;
                TMP_InputField input = ui != null ? ui.MessageInput : null;
                if (input == null) return false;
                RectTransform rt = input.GetComponent<RectTransform>();
                if (rt == null) return false;
                var corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                Canvas c = input.GetComponentInParent<Canvas>();
                Camera cam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
                Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                Vector2 tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                // A box under 20 pixels wide is treated as not laid out and gives false.
                if (tr.x - bl.x < 20) return false;
                // Unity screen y grows upward and IMGUI y downward: on a 1080-pixel screen a box
                // from y 40 to 80 becomes y 1000 to 1040.
                r = Rect.MinMaxRect(bl.x, Screen.height - tr.y, tr.x, Screen.height - bl.y);
                return true;
            }
            catch { return false; }
        }

        private static Texture2D _px;

        /// <summary>
        /// Draws a solid rectangle by tinting a cached 1x1 white texture with GUI.color, then
        /// restores the previous colour.
        /// </summary>
        private static void Fill(Rect r, Color c)
        {
            if (_px == null)
            {
                _px = new Texture2D(1, 1);
                _px.SetPixel(0, 0, Color.white);
                _px.Apply();
            }
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _px);
            GUI.color = old;
        }

        // The player's name, with its gradient decoration when it has one.
        private static string RichName(PlayerInfo p)
        {
            // The name goes through Game.Strip and is trimmed before use.
            string name = Game.Strip(p.Name ?? "").Trim();
            try
            {
                // The gradient form is used only when the player has a Deco with Gradient set; any
                // exception falls back to the plain name.
                StatusFeature status = Plugin.Get<StatusFeature>();
                StatusFeature.Deco deco = status != null ? status.DecoFor(p.SteamId) : null;
                if (deco != null && deco.Gradient)
                    return StatusFeature.ImguiName(name, deco, Time.unscaledTime);
            }
            catch { }
            return name;
        }

        // A list of @names while writing @, on top of the chat box.
        private GUIStyle _atRow;
        private static readonly Regex AtRx = new Regex(@"(^|\s)@([^\s@]*)$", RegexOptions.Compiled);
        private void DrawMentionList()
        {
            UIManager ui = Game.UI;
            TMP_InputField input = ui != null ? ui.MessageInput : null;
            // The list shows while the box is focused or during the guard window, and never with
            // the palette open.
            if (input == null || !input.gameObject.activeInHierarchy || (!input.isFocused && _guardUntil < Time.unscaledTime) || _pick) return;
            string text = input.text ?? "";
            if (text.StartsWith("/")) return;
            Match m = AtRx.Match(text);
            if (!m.Success) return;
            int at = m.Groups[2].Index - 1;       // index of the @
            string part = m.Groups[2].Value;

            // Candidates are other players only, names stripped and trimmed, duplicates removed.
            var names = Game.Players().Where(p => !p.IsSelf && !string.IsNullOrEmpty(p.Name)).Select(p => Game.Strip(p.Name).Trim()).Distinct().ToList();
            var matches = new List<string>();
            // Prefix matches come first and then names that merely contain the part, each sorted
            // ignoring case; a bare "@" matches every name as a prefix.
            matches.AddRange(names.Where(n => n.StartsWith(part, StringComparison.OrdinalIgnoreCase)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
            matches.AddRange(names.Where(n => !n.StartsWith(part, StringComparison.OrdinalIgnoreCase) && n.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
            if (matches.Count > 6) matches = matches.Take(6).ToList();
            if (matches.Count == 0 || at < 0) return;

            Rect box;
            if (!InputRect(out box)) return;
            if (_atRow == null)
                _atRow = new GUIStyle(GameSkin.Text(14, GameSkin.Line)) { padding = new RectOffset(10, 6, 0, 0), richText = true };
            const float row = 28f, w = 240f;
            float h = matches.Count * row + 8;
            var panel = new Rect(box.x, box.y - h - 6, w, h);
            GameSkin.Box(panel, GameSkin.Cream, 10, 2);
            if (panel.Contains(Event.current.mousePosition)) UiBlock.Hover = true;
            for (int i = 0; i < matches.Count; i++)
            {
                var r = new Rect(panel.x + 4, panel.y + 4 + i * row, w - 8, row);
                bool hover = r.Contains(Event.current.mousePosition);
                // Row 0 is always highlighted because it is what Tab inserts through
                // CompleteMention.
                if (hover || i == 0) GameSkin.Box(r, hover ? GameSkin.Green : GameSkin.Card, 7);
                GUI.Label(r, "@" + matches[i] + (i == 0 ? "   <size=11>Tab</size>" : ""), _atRow);
                if (hover && Event.current.type == EventType.MouseDown && Event.current.button == 0)
                {
                    // Everything from the @ to the end is replaced by the full name and a space,
                    // ready for the next word.
                    string chosen = text.Substring(0, at) + "@" + matches[i] + " ";
                    _caretTo = chosen.Length; _draft = chosen; _guardText = chosen; _guardUntil = Time.unscaledTime + 1.2f;
                    input.text = chosen;
                    try { input.onFocusSelectAll = false; input.ActivateInputField(); } catch { }
                    // The click is consumed so nothing else drawn this frame reacts to it.
                    Event.current.Use();
                }
            }
        }

        // Tab fills in the highlighted name, ready for your next word.
        public static string CompleteMention(string text)
        {
            int at; var ms = MentionMatches(text, out at);
            if (at < 0 || ms.Count == 0) return null;
            return text.Substring(0, at) + "@" + ms[0] + " ";
        }

        /// <summary>
        /// Ranks names exactly as DrawMentionList does, so the top row and CompleteMention agree.
        /// </summary>
        private static List<string> MentionMatches(string text, out int at)
        {
            at = -1;
            var out2 = new List<string>();
            Match m = AtRx.Match(text ?? "");
            if (!m.Success) return out2;
            at = m.Groups[2].Index - 1;
            string part = m.Groups[2].Value;
            var names = Game.Players().Where(p => !p.IsSelf && !string.IsNullOrEmpty(p.Name)).Select(p => Game.Strip(p.Name).Trim()).Distinct().ToList();
            out2.AddRange(names.Where(n => n.StartsWith(part, StringComparison.OrdinalIgnoreCase)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
            out2.AddRange(names.Where(n => !n.StartsWith(part, StringComparison.OrdinalIgnoreCase) && n.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
            return out2.Take(6).ToList();
        }

        private void TryClickLink()
        {
            UIManager ui = Game.UI;
            if (ui == null) return;
            // Both chat text containers are searched; the first link under the mouse is handled
            // and the method returns.
            foreach (Transform root in new[] { ui.TextContentGlobalTransform, ui.TextContentLocalTransform })
            {
                if (root == null) continue;
                // The false argument leaves inactive text objects out of the search.
                foreach (var tmp in root.GetComponentsInChildren<TMP_Text>(false))
                {
                    if (tmp.textInfo == null || tmp.textInfo.linkCount == 0) continue;
                    // first without a camera (overlay canvas), then with the canvas camera
                    int idx = -1;
                    try { idx = TMP_TextUtilities.FindIntersectingLink(tmp, Input.mousePosition, null); } catch { }
                    if (idx < 0)
                        try
                        {
                            Camera cam = tmp.canvas != null ? tmp.canvas.worldCamera : null;
                            idx = TMP_TextUtilities.FindIntersectingLink(tmp, Input.mousePosition, cam);
                        }
                        catch { }
                    if (idx < 0) continue;
                    string url = tmp.textInfo.linkInfo[idx].GetLinkID();
                    // Link IDs that aren't http or https URLs are skipped.
                    if (string.IsNullOrEmpty(url) || (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))) continue;
                    // Shift held copies the URL; otherwise it opens in the browser.
                    if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    {
                        GUIUtility.systemCopyBuffer = url;
                        Game.Say("Link copied.");
                    }
                    else
                    {
                        Application.OpenURL(url);
                        Game.Say("Opening link in your browser.");
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Each comma-separated word is trimmed and looked for as a case-insensitive substring:
        /// with "foo, bar", "Football" is banned.
        /// </summary>
        public bool IsBanned(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (string w in (Banned.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string ww = w.Trim();
                if (ww.Length > 0 && text.IndexOf(ww, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // Turned into links when the message is shown.
        private static readonly Regex UrlRx = new Regex(@"(https?://[^\s<>""]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Each URL is wrapped in a TMP link whose ID is the URL itself, which TryClickLink reads
        /// back through GetLinkID; the pattern stops at whitespace, angle brackets and quotes, so
        /// the URL ends before those characters.
        /// </summary>
        public string Decorate(string line)
        {
            if (Links.Value)
                line = UrlRx.Replace(line, m =>
                    "<link=\"" + m.Value + "\"><u><color=#8ab4f8>" + m.Value + "</color></u></link>");
            return line;
        }

        // ---- typing indicator ----

        public void OnTyping(string sender)
        {
            _typing[sender] = Time.unscaledTime + 4.5f;
        }

        private GUIStyle _typeSt;

        public override void DrawHUD()
        {
            DrawEmojiButton();
            DrawMentionList();
            // The emoji button and @name list are drawn even when the typing bar is off or empty.
            if (!TypingShow.Value || _typing.Count == 0) return;

            var names = new List<string>();
            foreach (PlayerInfo p in Game.Players())
            {
                float until;
                // Only players currently listed, not the local player and still inside their
                // window, are named.
                if (!p.IsSelf && p.SteamId != null && _typing.TryGetValue(p.SteamId, out until) && until > Time.unscaledTime)
                    names.Add(RichName(p));
            }
            if (names.Count == 0) return;

            // One or two names are written out; three or more become a count, such as "3 people
            // are typing".
            string label = names.Count == 1 ? names[0] + " is typing"
                : names.Count == 2 ? names[0] + " and " + names[1] + " are typing"
                : names.Count + " people are typing";
            if (_typeSt == null)
                _typeSt = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, richText = true, wordWrap = false };
            _typeSt.normal.textColor = new Color(0.96f, 0.93f, 0.88f, 1f);

            float textW = _typeSt.CalcSize(new GUIContent(label)).x;
            // Width is the label plus 16 pixels of padding and 34 pixels for the dots.
            float w = textW + 16f + 34f, h = 26f;
            // Without a chat box the bar sits near the bottom-left; with one it sits 16 pixels
            // below the box.
            float x = 24f, y = Screen.height - 60f;
            Rect box;
            if (InputRect(out box))
            {
                x = box.x + 4f;
                y = box.yMax + 16f;
            }
            y = Mathf.Min(y, Screen.height - h - 4f);
            x = Mathf.Clamp(x, 4f, Screen.width - w - 4f);

            var bar = new Rect(x, y, w, h);
            // A 1-pixel border is drawn first and the dark fill over it.
            Fill(new Rect(bar.x - 1, bar.y - 1, bar.width + 2, bar.height + 2), new Color(0.96f, 0.7f, 0.42f, 0.95f));
            Fill(bar, new Color(0.14f, 0.1f, 0.1f, 0.92f));
            GUI.Label(new Rect(bar.x + 8f, bar.y, textW + 4f, h), label, _typeSt);

            // three pulsing dots
            float t = Time.unscaledTime * 3f;
            for (int i = 0; i < 3; i++)
            {
                // Alpha runs from 0.35 to 1 along a sine shifted 0.9 radians per dot, so the pulse
                // moves left to right; a dot above 0.8 is raised by one pixel.
                float a = 0.35f + 0.65f * Mathf.Clamp01(Mathf.Sin(t - i * 0.9f) * 0.5f + 0.5f);
                Fill(new Rect(bar.xMax - 28f + i * 9f, bar.y + h * 0.5f - 2.5f + (a > 0.8f ? -1f : 0f), 5f, 5f), new Color(0.96f, 0.8f, 0.55f, a));
            }
        }

        // ---- chat commands ----

        public static void RegisterCommands()
        {
            // The commands are static and find the live feature through Plugin.Get, doing nothing
            // when it is absent.
            Commands.Add(new Command
            {
                Name = "filter",
                Usage = "/filter add|remove <word> | list | clear",
                Description = "Hide chat messages that contain a word.",
                Complete = a => a.Length <= 1 ? new[] { "add", "remove", "list", "clear" } : new string[0],
                Run = a =>
                {
                    ChatPlusFeature f = Plugin.Get<ChatPlusFeature>();
                    if (f == null) return;
                    List<string> words = (f.Banned.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                    // No arguments means "list".
                    string op = a.Length > 0 ? a[0].ToLowerInvariant() : "list";
                    // All remaining arguments make one phrase with commas removed, since commas
                    // separate stored words: "/filter add bad word" adds "bad word".
                    string w = a.Length > 1 ? string.Join(" ", a.Skip(1).ToArray()).Replace(",", "") : "";
                    if (op == "add" && w.Length > 0)
                    {
                        // Matching ignores case, so "Foo" is not added beside "foo".
                        if (!words.Contains(w, StringComparer.OrdinalIgnoreCase)) words.Add(w);
                        Game.Say("Filter: \"" + w + "\" added.", 3.2f);
                    }
                    else if (op == "remove" && w.Length > 0)
                    {
                        words.RemoveAll(x => string.Equals(x, w, StringComparison.OrdinalIgnoreCase));
                        Game.Say("Filter: \"" + w + "\" removed.", 3.2f);
                    }
                    else if (op == "clear")
                    {
                        words.Clear();
                        Game.Say("Filter cleared.", 3.2f);
                    }
                    else
                    {
                        // Unknown operations and add or remove without a word also land here and
                        // show the list.
                        Game.Say(words.Count == 0 ? "No filtered words. /filter add <word>" : "Filtered: " + string.Join(", ", words.ToArray()), 3.2f);
                    }
                    // The list is written back on every run, so stored words end up trimmed and
                    // without empty entries.
                    f.Banned.Value = string.Join(",", words.ToArray());
                }
            });
            Commands.Add(new Command
            {
                Name = "emoji",
                Usage = "/emoji",
                Description = "Lists the :emoji: codes you can type in chat.",
                Run = a =>
                {
                    // Lists the long codes that have a sprite, the same ones the palette shows.
                    Game.Say(string.Join("  ", Codes
                        .Where(k => k.Key.StartsWith(":") && k.Key.Length > 3 && EmojiSprites.IndexOf(k.Value) >= 0)
                        .Select(k => k.Key).ToArray()), 3.2f);
                }
            });
        }
    }
}
