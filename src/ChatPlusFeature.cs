/*
 * Adds chat extras that run from three entry points: OnLine for each line sent from the chat box,
 * Tick every frame, and DrawHUD in the IMGUI pass. OnLine stores history and turns emoji back into
 * text codes before the line goes out. Tick puts back text the box loses after a popup pick, moves
 * the caret, steps through history and limits how often typing notices are sent. DrawHUD draws the
 * emoji and sticker picker, the @ name list and the typing line. The popups and Tick share
 * _caretTo, _draft, _guardText and _guardUntil: a pick writes its new text into all of them, so
 * the next Tick can restore that text and place the caret at its end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace TogetherPlus
{
    // Chat extras: each one on its own.
    //   - Up / Down in the chat box gives back what you wrote before.
    //   - :emoji: codes and :) <3 are shown as emoji.
    //   - Links in chat can be clicked (opens the browser, shift+click copies).
    //   - Word filter.
    //   - Who is writing right now (a line with moving dots below the chat box).
    internal sealed class ChatPlusFeature : Feature
    {
        public override string Id { get { return "ChatPlus"; } }
        public override string Title { get { return "Chat plus"; } }
        public override string Description { get { return "Arrow-up history, :emoji: codes, clickable links, word filter, typing indicator."; } }

        public ConfigEntry<bool> History;
        public ConfigEntry<bool> Emoji;
        public ConfigEntry<bool> Links;
        public ConfigEntry<bool> TypingShow;
        public ConfigEntry<bool> TypingSend;
        /// <summary>
        /// Comma-separated list. IsBanned and /filter both split it on commas and trim each word,
        /// so spaces around commas don't matter and a single word can never contain a comma.
        /// </summary>
        public ConfigEntry<string> Banned;

        /// <summary>
        /// These fields stay null until this binds them, and OnLine, Tick and DrawHUD read them
        /// without null checks.
        /// </summary>
        protected override void BindSettings(ConfigFile cfg)
        {
            History = Bind(cfg, "InputHistory", true, "Arrow up in the chat box brings back what you wrote before (arrow down clears the box).");
            Emoji = Bind(cfg, "EmojiCodes", true, "Shows :smile: :heart: :fire: ... and :) <3 as emoji. They are sent as these codes, so players without the mod read the code. Type /emoji for the list.");
            Links = Bind(cfg, "ClickableLinks", true, "Links in the chat are underlined: click opens the browser, Shift+click copies.");
            Banned = Bind(cfg, "BannedWords", string.Empty, "Messages that contain one of these words are not shown (comma separated). Also /filter.");
            TypingShow = Bind(cfg, "ShowTyping", true, "Show who is currently writing in the chat.");
            TypingSend = Bind(cfg, "SendTyping", true, "Let others with the mod see that you are writing.");
        }

        public override void OnEnabled()
        {
            // OnLine is hooked here and unhooked in OnDisabled, so history and code rewriting only
            // happen while the feature is enabled. EmojiSprites.Init is called on every enable.
            Commands.EnterHooks.Add(OnLine);
            EmojiSprites.Init();
            // Installs the emoji font once; later enables return at once.
            EmojiFont.TryInstall();
        }
        public override void OnDisabled() { Commands.EnterHooks.Remove(OnLine); }

        // --- history ---
        readonly List<string> _sent = new List<string>();
        /// <summary>
        /// -1 means the player is not browsing history. Otherwise it is the index into _sent of the
        /// line shown in the box.
        /// </summary>
        int _histIdx = -1;
        /// <summary>
        /// Copy of the focused box text, taken every Tick. Popup clicks fall back to it when the
        /// box has already emptied.
        /// </summary>
        internal string _draft = string.Empty;
        /// <summary>
        /// Caret position to apply on the next Tick where the box is focused. -1 means no move is
        /// pending, and the value is clamped to the text length when applied.
        /// </summary>
        int _caretTo = -1;

        // Called for every line the player sends from the chat box.
        bool OnLine(string text)
        {
            // Blank lines leave history, the guard and the draft untouched.
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (History.Value)
            {
                // Only repeats of the newest entry are skipped: sending a, a, b, a stores a, b, a.
                // Past 40 entries the oldest is dropped.
                if (_sent.Count == 0 || _sent[_sent.Count - 1] != text)
                {
                    _sent.Add(text);
                    if (_sent.Count > 40) _sent.RemoveAt(0);
                }
            }
            // Resetting _histIdx makes the next Up start from the newest line again. Setting
            // _lastLen to 0 lets the next keystroke count as a change for the typing notice.
            _histIdx = -1;
            _lastLen = 0;
            _guardUntil = 0f;   // the line is sent, we can stop watching
            // Send emoji as their codes, so a player without the mod still sees :fire: instead of a box.
            if (Emoji.Value && !text.StartsWith("/"))
            {
                // Lines starting with / are left as typed. The box text is only rewritten when
                // ToCodes actually changed something.
                string coded = ToCodes(text);
                if (coded != text)
                {
                    var ui = Game.UI;
                    if (ui != null && ui.MessageInput != null) ui.MessageInput.text = coded;
                }
            }
            // Clearing _draft keeps a later popup pick on an empty box from bringing back the line
            // that was just sent.
            _draft = string.Empty;
            return false;
        }

        // --- emoji codes ---
        public static readonly Dictionary<string, string> Codes = new Dictionary<string, string>
        {
            { ":)", "☺" }, { ":-)", "☺" }, { ":D", "😄" }, { ":(", "☹" }, { ";)", "😉" }, { "<3", "❤" },
            { ":smile:", "😄" }, { ":grin:", "😁" }, { ":joy:", "😂" }, { ":wink:", "😉" },
            { ":heart:", "❤" }, { ":sad:", "😢" }, { ":sob:", "😭" }, { ":angry:", "😠" }, { ":cool:", "😎" },
            { ":thumbsup:", "👍" }, { ":-1:", "👎" }, { ":clap:", "👏" }, { ":wave:", "👋" },
            { ":fire:", "🔥" }, { ":star:", "⭐" }, { ":sun:", "☀" }, { ":moon:", "🌙" }, { ":snow:", "❄" },
            { ":cloud:", "☁" }, { ":fish:", "🐟" }, { ":cat:", "🐱" }, { ":pumpkin:", "🎃" }, { ":tree:", "🎄" },
            { ":gift:", "🎁" }, { ":party:", "🎉" }, { ":sleepy:", "😴" }, { ":think:", "🤔" },
            { ":shrug:", "🤷" }, { ":ok:", "👌" }, { ":pray:", "🙏" }, { ":eyes:", "👀" },
            { ":100:", "💯" }, { ":coffee:", "☕" }, { ":music:", "🎵" }, { ":flower:", "🌸" },
            { ":kiss:", "😘" }, { ":hug:", "🤗" }, { ":laugh:", "😆" }, { ":skull:", "💀" }, { ":ghost:", "👻" },
            { ":rain:", "🌧" }, { ":zzz:", "💤" }, { ":check:", "✅" }
        };

        /// <summary>
        /// Matches http or https up to the first whitespace, angle bracket or double quote, so a
        /// URL that already sits inside a quoted tag attribute stops at the quote.
        /// </summary>
        static readonly Regex UrlRx = new Regex(@"(https?://[^\s<>""]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Emoji that the sprite sheet can't draw would show up as little boxes. They are
        // left out, except single symbols that the emoji font can draw.
        static readonly Regex OtherEmoji = new Regex(
            @"(?:[\uD83C-\uD83F][\uDC00-\uDFFF]|[\u2600-\u27BF\u2B00-\u2BFF\u2300-\u23FF]|\uFE0F|\u200D|\u20E3)", RegexOptions.Compiled);

        /// <summary>
        /// Works in three passes: text codes, then raw emoji characters, then any leftover
        /// emoji-range characters. The first two passes skip codes and characters that have no
        /// sprite. Example: ':fire: hi' becomes the sprite tag for 🔥 followed by ' hi' when the
        /// sheet has 🔥.
        /// </summary>
        public static string Replace(string s)
        {
            // Until the sprites are ready the text is returned unchanged, so codes stay as typed
            // and raw emoji are not stripped.
            if (string.IsNullOrEmpty(s) || !EmojiSprites.Ready) return s;
            foreach (var kv in Codes)
            {
                // The match ignores case, so :FIRE: also matches. This IndexOf is a cheap check
                // that skips the regex when the code is absent.
                if (s.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) < 0) continue;
                int idx = EmojiSprites.IndexOf(kv.Value);
                if (idx < 0) continue;
                // Regex.Escape is needed because codes such as ':)' and ':-)' contain regex
                // metacharacters.
                s = Regex.Replace(s, Regex.Escape(kv.Key), EmojiSprites.Tag(idx), RegexOptions.IgnoreCase);
            }
            // The emoji character itself, with or without the variation selector.
            for (int i = 0; i < EmojiSprites.Count; i++)
            {
                string e = EmojiSprites.EmojiAt(i);
                if (s.IndexOf(e, StringComparison.Ordinal) < 0) continue;
                // The form followed by the U+FE0F variation selector is replaced first. Replacing
                // the bare character first would leave a stray FE0F after the tag.
                s = s.Replace(e + "\uFE0F", EmojiSprites.Tag(i)).Replace(e, EmojiSprites.Tag(i));
            }
            // Leftover emoji-plane surrogate pairs, joiners, keycap marks and variation selectors are removed.
            // A lone char is kept only if it lies in 0x2300..0x2BFF and EmojiFont.Can accepts it.
            // Sprite tags are plain ASCII, so this pass never touches them.
            return OtherEmoji.Replace(s, m =>
                m.Value.Length == 1 && m.Value[0] >= 0x2300 && m.Value[0] <= 0x2BFF && EmojiFont.Can(m.Value) ? m.Value : string.Empty);
        }

        /// <summary>
        /// Reverse map from emoji character to the text code to send. It is built on the first
        /// ToCodes call and kept after that.
        /// </summary>
        static Dictionary<string, string> _back;
        public static string ToCodes(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Two passes decide which code wins when several map to the same emoji. The first pass
            // takes keys that don't start with ':' or are at most three chars long, and the second
            // fills in the rest. So ☺ goes out as ':)', 😄 as ':D', ❤ as '<3' and 🔥 as ':fire:'.
            if (_back == null)
            {
                _back = new Dictionary<string, string>();
                foreach (var kv in Codes)
                    if (!kv.Key.StartsWith(":") || kv.Key.Length <= 3)
                        if (!_back.ContainsKey(kv.Value)) _back[kv.Value] = kv.Key;
                foreach (var kv in Codes) if (!_back.ContainsKey(kv.Value)) _back[kv.Value] = kv.Key;
            }
            // Sprite tags made by Replace are mapped back through the sprite index in group 1. A
            // tag whose emoji has no code is dropped entirely.
            if (s.IndexOf("<sprite", StringComparison.Ordinal) >= 0)
                s = EmojiSprites.TagRx.Replace(s, m =>
                {
                    string e = EmojiSprites.EmojiAt(int.Parse(m.Groups[1].Value));
                    string code;
                    return e != null && _back.TryGetValue(e, out code) ? code : string.Empty;
                });
            // Raw emoji characters left in the text are swapped for their codes with ordinal
            // replacement. Any variation selectors left beside them are then stripped.
            foreach (var kv in _back)
                if (s.Contains(kv.Key)) s = s.Replace(kv.Key, kv.Value);
            return s.Replace("\uFE0F", string.Empty);
        }

        /// <summary>
        /// Box text length at the previous focused Tick. A typing notice is only considered when
        /// the length changes.
        /// </summary>
        int _lastLen;
        float _guardUntil;     // for about a second after a pick from a popup, puts back text the box loses
        /// <summary>
        /// Last non-empty text seen while the guard window was open. It is written back if the box
        /// goes empty.
        /// </summary>
        string _guardText = string.Empty;

        /// <summary>
        /// The guard restore runs first, so the caret move and the _draft copy below see the
        /// restored text instead of an empty box.
        /// </summary>
        public override void Tick()
        {
            var ui = Game.UI;
            TMP_InputField input = ui != null ? ui.MessageInput : null;

            // Right after a pick from a popup the box can lose its text for a moment. Put it back.
            if (input != null && _guardUntil > Time.unscaledTime)
            {
                // Enter empties the box on purpose, so the guard is dropped instead of restoring
                // the line being sent.
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    _guardUntil = 0f;   // the line is being sent, stop watching
                }
                else
                {
                    string now = input.text ?? string.Empty;
                    // An empty box while saved text exists means the text was lost: write it back,
                    // ask for the caret at its end and refocus. Any non-empty text refreshes the
                    // saved copy, so typing during the window is kept too.
                    if (now.Length == 0 && _guardText.Length > 0)
                    {
                        input.text = _guardText;
                        _caretTo = _guardText.Length;
                        try { input.ActivateInputField(); } catch { }
                    }
                    else if (now.Length > 0) _guardText = now;
                }
            }

            if (input != null && input.isFocused)
            {
                // A pending caret move waits until the field has focus, is applied once and is
                // then cleared. All four positions are set so no selection remains. Example:
                // picking :fire: into 'hi ' sets _caretTo to 9, and the caret lands after the
                // code.
                if (_caretTo >= 0)
                {
                    int at = Mathf.Min(_caretTo, (input.text ?? string.Empty).Length);
                    _caretTo = -1;
                    try { input.caretPosition = at; input.stringPosition = at; input.selectionAnchorPosition = at; input.selectionFocusPosition = at; }
                    catch { }
                }
                // _draft follows the box every focused frame, so it still holds the text from just
                // before a click took focus away.
                _draft = input.text ?? string.Empty;
                if (History.Value)
                {
                    if (Input.GetKeyDown(KeyCode.UpArrow) && _sent.Count > 0)
                    {
                        // The first Up shows the newest line, and each further Up steps one older,
                        // stopping at index 0. Example with 3 stored lines: -1, 2, 1, 0, 0.
                        _histIdx = _histIdx < 0 ? _sent.Count - 1 : Mathf.Max(0, _histIdx - 1);
                        input.text = _sent[_histIdx];
                        input.caretPosition = input.text.Length;
                        input.stringPosition = input.text.Length;
                    }
                    else if (Input.GetKeyDown(KeyCode.DownArrow))
                    {
                        // Down does not step forward through history. It leaves history mode and
                        // empties the box.
                        _histIdx = -1;
                        input.text = string.Empty;
                    }
                }
                if (TypingSend.Value)
                {
                    // A notice goes out at most once every 3 seconds, and only when the text is
                    // non-empty, isn't a command and changed length since last frame. Example:
                    // typing steadily for 7 seconds sends at about 0, 3 and 6 s.
                    int len = (input.text ?? string.Empty).Length;
                    bool cmd = (input.text ?? string.Empty).StartsWith("/");
                    if (len > 0 && !cmd && len != _lastLen && Time.unscaledTime - _lastTypingSent > 3f)
                    {
                        _lastTypingSent = Time.unscaledTime;
                        GtNet.Send("Y|1");
                    }
                    // Updated on every focused frame, even when nothing is sent, so only a real
                    // change in length counts.
                    _lastLen = len;
                }
            }

            // Links: a plain click on a web link opens the browser, shift+click copies it.
            if (Links.Value && Input.GetMouseButtonDown(0)) TryClickLink();
        }

        /// <summary>
        /// Searches the active text components under both chat content roots and acts on the first
        /// web link under the mouse. The return afterwards keeps one click from firing twice where
        /// texts overlap.
        /// </summary>
        void TryClickLink()
        {
            var ui = Game.UI;
            if (ui == null) return;
            Transform[] roots = { ui.TextContentGlobalTransform, ui.TextContentLocalTransform };
            foreach (var root in roots)
            {
                if (root == null) continue;
                TMP_Text[] texts = root.GetComponentsInChildren<TMP_Text>(false);
                foreach (var t in texts)
                {
                    // Texts without links are skipped before the hit test.
                    if (t.textInfo == null || t.textInfo.linkCount == 0) continue;
                    int hit = -1;
                    // The first try passes no camera, which suits overlay canvases. The second
                    // uses the canvas world camera for camera-space and world canvases. An
                    // exception counts as no hit.
                    try { hit = TMP_TextUtilities.FindIntersectingLink(t, Input.mousePosition, null); } catch { }
                    if (hit < 0)
                    {
                        try
                        {
                            Camera cam = t.canvas != null ? t.canvas.worldCamera : null;
                            hit = TMP_TextUtilities.FindIntersectingLink(t, Input.mousePosition, cam);
                        }
                        catch { }
                    }
                    if (hit < 0) continue;
                    string id = t.textInfo.linkInfo[hit].GetLinkID();
                    if (string.IsNullOrEmpty(id) || (!id.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !id.StartsWith("https://", StringComparison.OrdinalIgnoreCase))) continue;
                    if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    {
                        GUIUtility.systemCopyBuffer = id;
                        Game.Say("Link copied.", 3.2f);
                    }
                    else
                    {
                        Application.OpenURL(id);
                        Game.Say("Opening link in your browser.", 3.2f);
                    }
                    return;
                }
            }
        }

        // --- word filter ---
        public bool IsBanned(string text)
        {
            // The setting is split on every call, so /filter edits apply at once. Any substring
            // matches, ignoring case: with 'cat' banned, 'concatenate' is hidden too.
            if (string.IsNullOrEmpty(text)) return false;
            string[] words = (Banned.Value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var w0 in words)
            {
                string w = w0.Trim();
                if (w.Length > 0 && text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Wraps each URL in a TMP link whose id is the URL itself, which TryClickLink reads back,
        /// and underlines it in light blue. Emoji are handled separately by Replace.
        /// </summary>
        public string Decorate(string line)
        {
            if (Links.Value) line = UrlRx.Replace(line, m => "<link=\"" + m.Value + "\"><u><color=#8ab4f8>" + m.Value + "</color></u></link>");
            return line;
        }

        // --- typing ---
        readonly Dictionary<string, float> _typing = new Dictionary<string, float>();
        /// <summary>
        /// Time the last typing notice was sent. It starts at 0, so a keystroke more than 3 s after
        /// startup can send at once.
        /// </summary>
        float _lastTypingSent;
        /// <summary>
        /// Each notice marks the sender as typing for 4.5 s. Senders repeat every 3 s while typing,
        /// so the name stays up without gaps. Entries are looked up by SteamId in DrawHUD and are
        /// never removed, only left to go stale.
        /// </summary>
        public void OnTyping(string sender) { _typing[sender] = Time.unscaledTime + 4.5f; }

        // A little smiley button to the right of the chat box. The cursor still types
        // into the same box; the picked code is added to it on the spot.
        bool _pick;
        /// <summary>
        /// Styles are created on first draw, because GUI.skin can only be read during OnGUI.
        /// </summary>
        GUIStyle _eb;
        /// <summary>
        /// A larger copy of _eb that uses an OS emoji font when one loads.
        /// </summary>
        GUIStyle _ebEmoji;
        /// <summary>
        /// Scroll offset of the sticker grid, kept across frames.
        /// </summary>
        Vector2 _stickerScroll;

        void DrawEmojiButton()
        {
            if (!Emoji.Value) { _pick = false; return; }
            if (OutfitSlots.EditorOpen) { _pick = false; return; }     // avoid stacking on the outfit editor
            var ui = Game.UI;
            TMP_InputField input = ui != null ? ui.MessageInput : null;
            // The picker closes whenever the chat box is hidden, so it doesn't come back already
            // open.
            if (input == null || !input.gameObject.activeInHierarchy) { _pick = false; return; }
            RectTransform rt = input.GetComponent<RectTransform>();
            if (rt == null) return;
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Canvas c = input.GetComponentInParent<Canvas>();
            Camera cam = (c != null && c.renderMode != RenderMode.ScreenSpaceOverlay) ? c.worldCamera : null;
            // World corners 0 and 2 are bottom-left and top-right. For an overlay canvas the
            // camera passed must be null.
            Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            Vector2 tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
            // The button is square and as tall as the box, kept between 22 and 40 px. IMGUI
            // measures y from the top, so screen y is flipped with Screen.height.
            float side = Mathf.Clamp(tr.y - bl.y, 22f, 40f);
            float top = Screen.height - tr.y;
            // Sits 6 px right of the box, centred vertically, and is pulled left if it would leave
            // the screen. Example: a 20 px box gets a 22 px button that overhangs 1 px at the top
            // and bottom.
            Rect btn = new Rect(Mathf.Min(tr.x + 6f, Screen.width - side - 6f), top + (tr.y - bl.y - side) * 0.5f, side, side);
            if (_eb == null) _eb = new GUIStyle(GUI.skin.button) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
            if (_ebEmoji == null)
            {
                _ebEmoji = new GUIStyle(_eb) { fontSize = 20 };
                try
                {
                    // Tries each OS font name in order. If loading fails, the default font stays.
                    Font ef = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI Emoji", "Segoe UI Symbol", "Noto Color Emoji", "Apple Color Emoji" }, 24);
                    if (ef != null) _ebEmoji.font = ef;
                }
                catch { }
            }
            // Once sprites are ready the button label is empty and the smile sprite is drawn over
            // it. Until then a plain ☺ is shown.
            if (GUI.Button(btn, EmojiSprites.Ready ? string.Empty : "☺", _eb)) _pick = !_pick;
            EmojiSprites.Draw(new Rect(btn.x + 4, btn.y + 4, btn.width - 8, btn.height - 8), EmojiSprites.IndexOf("😄"));
            if (!_pick) return;

            // The client font only has so many emoji, so the picker only lists codes that really draw.
            var codes = new List<KeyValuePair<string, string>>();
            // Only :word: codes longer than three chars that have a sprite are listed, so short
            // forms such as ':)' are not offered.
            foreach (var kv in Codes)
                if (kv.Key.StartsWith(":") && kv.Key.Length > 3 && EmojiSprites.IndexOf(kv.Value) >= 0) codes.Add(kv);
            // Eight per row, rounded up: 45 codes give 6 rows.
            int rows = (codes.Count + 8 - 1) / 8;
            StickerFeature sf = Plugin.Get<StickerFeature>();
            bool showStickers = sf != null && sf.Enabled.Value;
            // cols is the number of visible lines of six stickers, from 1 to 3. For example, 7
            // stickers give 2 lines, and 20 give 3 with scrolling.
            int cols = showStickers ? Mathf.Max(1, Mathf.Min(3, (StickerFeature.Mine.Count + 5) / 6)) : 0;
            float stripH = showStickers ? 26f + cols * 52f + 6f : 0f;
            // Always 342 px wide.
            float w0 = Mathf.Max(288f, 330f) + 12f;   // emoji row/column + border padding
            float ph = rows * 36f + 12f + stripH;
            Rect pop;
            Rect frame;
            // With a known chat frame, the popup goes right of the frame, else left of it, else
            // above the button. Its bottom lines up with the button where that stays on screen.
            if (ChatSize.FrameRect(out frame))
            {
                float col = Mathf.Clamp(btn.yMax - ph, 6f, Screen.height - ph - 6f);
                if (frame.xMax + 10f + w0 <= Screen.width - 6f) pop = new Rect(frame.xMax + 10f, col, w0, ph);
                else if (frame.x - 10f - w0 >= 6f) pop = new Rect(frame.x - 10f - w0, col, w0, ph);
                else pop = new Rect(Mathf.Clamp(btn.xMax - w0, 6f, Screen.width - w0 - 6f), Mathf.Max(6f, btn.y - ph - 6f), w0, ph);
            }
            else pop = new Rect(Mathf.Clamp(btn.xMax + 10f, 6f, Screen.width - w0 - 6f), Mathf.Clamp(btn.yMax - ph, 6f, Screen.height - ph - 6f), w0, ph);
            GUI.Box(pop, GUIContent.none);
            for (int i = 0; i < codes.Count; i++)
            {
                // Cells are 34 px with a 36 px pitch. The tooltip is the code, shown in the bubble
                // at the end.
                Rect er = new Rect(pop.x + 6 + (i % 8) * 36, pop.y + 6 + (i / 8) * 36, 34, 34);
                bool click = GUI.Button(er, new GUIContent(string.Empty, codes[i].Key), _ebEmoji);
                EmojiSprites.Draw(new Rect(er.x + 4, er.y + 4, er.width - 8, er.height - 8), EmojiSprites.IndexOf(codes[i].Value));
                if (click)
                {
                    // Keep what was already written in the box, even if we picked up the
                    // unfocusing another frame too late.
                    string cur = input.text ?? string.Empty;
                    // Fallbacks in order: the box text, then _draft from the last focused frame,
                    // then _guardText while a recent pick is still guarded.
                    if (cur.Length == 0 && !string.IsNullOrEmpty(_draft)) cur = _draft;
                    if (_guardUntil > Time.unscaledTime && cur.Length == 0 && _guardText.Length > 0) cur = _guardText;
                    string ins = codes[i].Key;
                    // The code is appended at the end, not inserted at the caret.
                    string next = cur + ins;
                    _pick = false;
                    _caretTo = next.Length;
                    _draft = next;
                    _guardText = next;
                    // Setting the caret target, draft and guard together lets Tick restore this
                    // text for 1.2 s if the box drops it while focus returns.
                    _guardUntil = Time.unscaledTime + 1.2f;
                    input.text = next;
                    // onFocusSelectAll is turned off so refocusing doesn't select the whole text,
                    // which the next key would then overwrite.
                    try { input.onFocusSelectAll = false; input.ActivateInputField(); } catch { }
                }
            }
            if (showStickers)
            {
                float sy = pop.y + 6f + rows * 36 + 4f;
                GUI.Label(new Rect(pop.x + 8, sy, 120, 22), L.T("Stickers"));
                if (GUI.Button(new Rect(pop.xMax - 96, sy, 90, 22), L.T("Folder"))) StickerFeature.OpenFolder();
                if (GUI.Button(new Rect(pop.xMax - 172, sy, 72, 22), L.T("Reload"))) sf.Scan(true);
                sy += 26f;
                if (StickerFeature.Mine.Count == 0)
                    GUI.Label(new Rect(pop.x + 8, sy, pop.width - 16, 52), L.T("Put PNG or JPG pictures into the sticker folder (button \"Folder\"), then click \"Reload\"."));
                // Long column: show it through a scroll area, but only draw the rows that are shown.
                int sRows = (StickerFeature.Mine.Count + 5) / 6;
                // Scrolling is only used when there are more sticker lines than visible ones.
                // Otherwise a plain group clips the grid.
                bool scrollS = sRows > cols;
                Rect sView = new Rect(pop.x + 4, sy, pop.width - 8, cols * 52);
                // 314 px wide: six 52 px cells plus the 2 px left margin.
                Rect sCont = new Rect(0, 0, 314, sRows * 52);
                if (scrollS) _stickerScroll = GUI.BeginScrollView(sView, _stickerScroll, sCont, false, true);
                else GUI.BeginGroup(sView);
                for (int i = 0; i < StickerFeature.Mine.Count; i++)
                {
                    var s = StickerFeature.Mine[i];
                    Rect sr = new Rect(2 + (i % 6) * 52, (i / 6) * 52, 50, 50);
                    // When scrolling, cells outside the visible band are skipped, so a large
                    // sticker folder only costs the buttons on screen.
                    if (scrollS && (sr.yMax < _stickerScroll.y || sr.y > _stickerScroll.y + sView.height)) continue;
                    bool click = GUI.Button(sr, new GUIContent(string.Empty, s.Name), _eb);
                    if (s.Tex != null)
                    {
                        // Fits the texture inside a 42 px square and keeps its aspect ratio.
                        // Example: a 200x100 image gets k = 0.21 and is drawn 42x21, centred in
                        // the cell.
                        float k = Mathf.Min((sr.width - 8f) / s.Tex.width, (sr.height - 8f) / s.Tex.height);
                        float dw = s.Tex.width * k, dh = s.Tex.height * k;
                        GUI.DrawTexture(new Rect(sr.center.x - dw / 2f, sr.center.y - dh / 2f, dw, dh), s.Tex, ScaleMode.ScaleToFit, true);
                    }
                    if (click)
                    {
                        string cur = input.text ?? string.Empty;
                        if (cur.Length == 0 && !string.IsNullOrEmpty(_draft)) cur = _draft;
                        // A space goes before the sticker text unless the box is empty or already
                        // ends in a space.
                        string next = (cur.Length > 0 && !cur.EndsWith(" ") ? cur + " " : cur) + "[Sticker: " + s.Name + "]";
                        _pick = false;
                        _caretTo = next.Length;
                        _draft = next;
                        _guardText = next;
                        _guardUntil = Time.unscaledTime + 1.2f;
                        input.text = next;
                        try { input.onFocusSelectAll = false; input.ActivateInputField(); } catch { }
                    }
                }
                if (scrollS) GUI.EndScrollView(); else GUI.EndGroup();
            }
            // GUI.tooltip holds the tooltip of the control under the mouse this frame, a code or
            // sticker name. It is shown in a bubble just above the popup.
            if (!string.IsNullOrEmpty(GUI.tooltip))
            {
                Rect bubble = new Rect(pop.x, pop.y - 24, 140, 22);
                GUI.Box(bubble, GUI.tooltip);
            }
        }

        // Screen rect of the chat box in GUI coordinates.
        static bool InputRect(out Rect r)
        {
            // Returns false when the box is missing, narrower than 20 px, or throws, leaving r
            // empty. Callers then skip drawing or use their own position.
            r = new Rect();
            try
            {
                var ui = Game.UI;
                TMP_InputField input = ui != null ? ui.MessageInput : null;
                if (input == null) return false;
                RectTransform rt = input.GetComponent<RectTransform>();
                if (rt == null) return false;
                Vector3[] corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                Canvas c = input.GetComponentInParent<Canvas>();
                Camera cam = (c != null && c.renderMode != RenderMode.ScreenSpaceOverlay) ? c.worldCamera : null;
                Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                Vector2 tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                if (tr.x - bl.x < 20f) return false;
                // Converts to GUI space, where y grows downward, by flipping both edges with
                // Screen.height.
                r = Rect.MinMaxRect(bl.x, Screen.height - tr.y, tr.x, Screen.height - bl.y);
                return true;
            }
            catch { return false; }
        }

        // A name as it shows in the ranking and the list: plain, or painted when it has a gradient decoration.
        static string RichName(PlayerInfo p)
        {
            // Markup is stripped first. A gradient decoration is painted using the current time,
            // so it animates; any other case or any error falls back to the plain name.
            string raw = Game.Strip(p.Name ?? string.Empty).Trim();
            try
            {
                StatusFeature status = Plugin.Get<StatusFeature>();
                StatusFeature.Deco d = status != null ? status.DecoFor(p.SteamId) : null;
                if (d != null && d.Gradient) return StatusFeature.ImguiName(raw, d, Time.unscaledTime);
            }
            catch { }
            return raw;
        }

        // After an @ in the live message: the matching names of the other players in the match.
        static List<string> MentionMatches(string text, out int at)
        {
            // AtRx only matches an @ at the very end, after the start or whitespace, with no space
            // or @ after it. So 'hi @bo' matches with part 'bo', but 'hi @bo ' and 'mail@x' do
            // not.
            at = -1;
            var result = new List<string>();
            if (string.IsNullOrEmpty(text)) return result;
            var m = AtRx.Match(text);
            if (!m.Success) return result;
            // Group 2 starts right after the @, so subtracting 1 gives its index. For 'hi @bo',
            // group 2 is at 4, so at = 3.
            at = m.Groups[2].Index - 1;
            string part = m.Groups[2].Value;
            // Names are stripped and trimmed, the local player is left out, and duplicates
            // collapse into one.
            var names = Game.Players().Where(p => !p.IsSelf && !string.IsNullOrEmpty(p.Name))
                .Select(p => Game.Strip(p.Name).Trim()).Distinct().ToList();
            // Names that start with the part come first, then names that only contain it, each
            // sorted ignoring case. At most six are kept. A bare @ has an empty part, which every
            // name starts with.
            result.AddRange(names.Where(n => n.StartsWith(part, StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
            result.AddRange(names.Where(n => !n.StartsWith(part, StringComparison.OrdinalIgnoreCase) && n.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
            return result.Take(6).ToList();
        }

        // Tab ready-made text for the end of the message.
        public static string CompleteMention(string text)
        {
            // Returns null when there is nothing to complete. Otherwise it returns the text up to
            // the @, plus the first match and a space. Example: 'hi @bo' with player Bob gives 'hi
            // @Bob '.
            int at;
            var list = MentionMatches(text, out at);
            if (at < 0 || list.Count == 0) return null;
            return text.Substring(0, at) + "@" + list[0] + " ";
        }

        static readonly Regex AtRx = new Regex(@"(^|\s)@([^\s@]*)$", RegexOptions.Compiled);
        GUIStyle _atRow;

        void DrawMentionList()
        {
            var ui = Game.UI;
            TMP_InputField input = ui != null ? ui.MessageInput : null;
            // Shown while the box is focused, or during the guard window after a pick when focus
            // may briefly be gone. It is hidden while the emoji picker is open.
            if (input == null || !input.gameObject.activeInHierarchy || (!input.isFocused && _guardUntil < Time.unscaledTime) || _pick) return;
            string text = input.text ?? string.Empty;
            if (text.StartsWith("/")) return;
            int at;
            var matches = MentionMatches(text, out at);
            if (at < 0 || matches.Count == 0) return;
            Rect outer;
            if (!InputRect(out outer)) return;
            if (_atRow == null) _atRow = new GUIStyle(GameSkin.Text(14, GameSkin.Line)) { padding = new RectOffset(10, 6, 0, 0), richText = true };
            float rowH = 28, w = 240;
            float ph = matches.Count * rowH + 8;
            // Opens above the chat box, aligned to its left edge, with 28 px per row.
            Rect pop = new Rect(outer.x, outer.y - ph - 6, w, ph);
            GameSkin.Box(pop, GameSkin.Cream, 10, 2);
            if (pop.Contains(Event.current.mousePosition)) UiBlock.Hover = true;
            for (int i = 0; i < matches.Count; i++)
            {
                Rect r = new Rect(pop.x + 4, pop.y + 4 + i * rowH, w - 8, rowH);
                bool hover = r.Contains(Event.current.mousePosition);
                // The first row is always highlighted because it is the one Tab completes.
                if (hover || i == 0) GameSkin.Box(r, hover ? GameSkin.Green : GameSkin.Card, 7);
                GUI.Label(r, "@" + matches[i] + (i == 0 ? "   <size=11>Tab</size>" : string.Empty), _atRow);
                // The click is handled on MouseDown and consumed, so the same event doesn't reach
                // controls below.
                if (hover && Event.current.type == EventType.MouseDown && Event.current.button == 0)
                {
                    // Same result as CompleteMention, but with the clicked row instead of the
                    // first.
                    string next = text.Substring(0, at) + "@" + matches[i] + " ";
                    _caretTo = next.Length;
                    _draft = next;
                    _guardText = next;
                    _guardUntil = Time.unscaledTime + 1.2f;
                    input.text = next;
                    try { input.onFocusSelectAll = false; input.ActivateInputField(); } catch { }
                    Event.current.Use();
                }
            }
        }

        static Texture2D _px;
        GUIStyle _typeSt;
        /// <summary>
        /// Draws a solid rect by tinting one shared white 1x1 texture through GUI.color. The old
        /// color is restored so later IMGUI drawing isn't tinted.
        /// </summary>
        static void Fill(Rect r, Color c)
        {
            if (_px == null) { _px = new Texture2D(1, 1); _px.SetPixel(0, 0, Color.white); _px.Apply(); }
            Color old = GUI.color; GUI.color = c; GUI.DrawTexture(r, _px); GUI.color = old;
        }

        public override void DrawHUD()
        {
            // The button and the mention list are drawn before the typing check, so they still
            // show when no one is typing.
            DrawEmojiButton();
            DrawMentionList();
            if (!TypingShow.Value || _typing.Count == 0) return;
            var names = new List<string>();
            foreach (var p in Game.Players())
                if (!p.IsSelf && p.SteamId != null && _typing.TryGetValue(p.SteamId, out float until) && until > Time.unscaledTime)
                    names.Add(RichName(p));
            if (names.Count == 0) return;
            // Three or more names collapse to a count, for example 'Ann is typing', 'Ann and Bo
            // are typing', '3 people are typing'.
            string line = names.Count == 1 ? names[0] + " is typing"
                : names.Count == 2 ? names[0] + " and " + names[1] + " are typing"
                : names.Count + " people are typing";
            if (_typeSt == null) _typeSt = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, richText = true, wordWrap = false };
            _typeSt.normal.textColor = new Color(0.96f, 0.93f, 0.88f);
            // Always takes however wide it has to be. If the line is cut off, the player doesn't know who is writing.
            float textW = _typeSt.CalcSize(new GUIContent(line)).x;
            float w = textW + 16 + 34;      // +34: the little moving dots after the text
            const float h = 26;
            float x = 24, y = Screen.height - 60;
            Rect box;
            // Defaults to the bottom-left corner. When the chat box is known, the line sits 16 px
            // below it, and it is then kept on screen.
            if (InputRect(out box)) { x = box.x + 4; y = box.yMax + 16; }
            y = Mathf.Min(y, Screen.height - h - 4);
            x = Mathf.Clamp(x, 4, Screen.width - w - 4);
            var r = new Rect(x, y, w, h);
            Fill(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), new Color(0.96f, 0.7f, 0.42f, 0.95f));
            Fill(r, new Color(0.14f, 0.10f, 0.10f, 0.92f));
            // Plain text + three dots that move on their own. Same idea as "..." on a phone.
            GUI.Label(new Rect(r.x + 8, r.y, textW + 4, h), line, _typeSt);
            float t = Time.unscaledTime * 3f;
            for (int d = 0; d < 3; d++)
            {
                // Each dot follows a sine lagged 0.9 rad behind the one before, so brightness
                // moves left to right. Alpha stays within 0.35..1, and a dot above 0.8 lifts by
                // one pixel.
                float a = 0.35f + 0.65f * Mathf.Clamp01(Mathf.Sin(t - d * 0.9f) * 0.5f + 0.5f);
                Fill(new Rect(r.xMax - 28 + d * 9, r.y + h * 0.5f - 2.5f + (a > 0.8f ? -1f : 0f), 5, 5), new Color(0.96f, 0.80f, 0.55f, a));
            }
        }

        // --- chat commands: /emoji, /filter ---
        public static void RegisterCommands()
        {
            // /filter reads the saved list, edits it and always writes it back, even for list, so
            // the stored setting ends up trimmed and without blanks.
            Commands.Add(new Command
            {
                Name = "filter",
                Usage = "/filter add|remove <word> | list | clear",
                Description = "Hide chat messages that contain a word.",
                Complete = a => a.Length <= 1 ? new[] { "add", "remove", "list", "clear" } : new string[0],
                Run = a =>
                {
                    var cp = Plugin.Get<ChatPlusFeature>(); if (cp == null) return;
                    var words = (cp.Banned.Value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                    // A missing or unknown subcommand lists the words. So does add or remove with
                    // no word.
                    string sub = a.Length > 0 ? a[0].ToLowerInvariant() : "list";
                    // Everything after the subcommand forms one entry, joined with spaces and with
                    // commas removed so it can't split the stored list. Example: '/filter add bad
                    // word' stores 'bad word'.
                    string rest = a.Length > 1 ? string.Join(" ", a.Skip(1).ToArray()).Replace(",", string.Empty) : string.Empty;
                    if (sub == "add" && rest.Length > 0)
                    {
                        // Add ignores case when checking for duplicates, and remove drops every
                        // casing of the word.
                        if (!words.Contains(rest, StringComparer.OrdinalIgnoreCase)) words.Add(rest);
                        Game.Say("Filter: \"" + rest + "\" added.", 3.2f);
                    }
                    else if (sub == "remove" && rest.Length > 0)
                    {
                        words.RemoveAll(x => string.Equals(x, rest, StringComparison.OrdinalIgnoreCase));
                        Game.Say("Filter: \"" + rest + "\" removed.", 3.2f);
                    }
                    else if (sub == "clear") { words.Clear(); Game.Say("Filter cleared.", 3.2f); }
                    else Game.Say(words.Count == 0 ? "No filtered words. /filter add <word>" : "Filtered: " + string.Join(", ", words.ToArray()), 3.2f);
                    cp.Banned.Value = string.Join(",", words.ToArray());   // changed values are saved on their own
                }
            });
            Commands.Add(new Command
            {
                Name = "emoji", Usage = "/emoji", Description = "Lists the :emoji: codes you can type in chat.",
                Run = a => { Game.Say(string.Join("  ", Codes.Where(k => k.Key.StartsWith(":") && k.Key.Length > 3 && EmojiSprites.IndexOf(k.Value) >= 0).Select(k => k.Key).ToArray()), 3.2f); }
            });
        }
    }
}
