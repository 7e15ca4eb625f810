/*
 * Tracks the local player's presence and decorates player names. Each Tick first updates the ID
 * card overlay. It then uses real mouse, key and scroll input to switch between online, BRB and
 * AFK, and rewrites the own HUD name and name tag. It announces the own decoration to other mod
 * users as a pipe-separated "D|..." payload and applies their received decorations to their name
 * tags. Last, it animates chat lines and repaints gradients. Gradients on name tags are not
 * written as markup: they are painted into TextMeshPro vertex colours through the _fx registry,
 * which OnTextChanged refreshes after every mesh rebuild.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Away / BRB status, a custom status line and a coloured name.
    /// </summary>
    internal sealed class StatusFeature : Feature
    {
        /// <summary>One decoration. Every part of it is optional.</summary>
        internal sealed class Deco
        {
            /// <summary>
            /// Scroll animates the gradient over time, and Rainbow replaces the start/end blend
            /// with a hue sweep. HasClock decides whether OffsetMin is shown as a clock.
            /// </summary>
            public bool Gradient, Scroll, Rainbow, HasClock;
            public int OffsetMin;                          // UTC offset in minutes, sent with the clock
            /// <summary>
            /// Start and End are hex colours without '#'; Parse falls back to magenta and cyan when
            /// they don't parse. An empty Name means the player's real name is used.
            /// </summary>
            public string Start = "FF5EDF", End = "5EC8FF", Name = string.Empty, Status = string.Empty;
            public float Speed = 0.4f;
            /// <summary>
            /// Only the first character is used as the opening bracket and the second as the
            /// closing one. Further characters are ignored, and an empty string means no brackets.
            /// </summary>
            public string Brackets = "[]";
            public string ClockCol = ClockColor, StatusCol = StatusColor;

            /// <summary>
            /// True when nothing would change the name: no gradient, no clock, no name override and
            /// no status. Rainbow, Scroll and the colours alone don't count, since Compose only
            /// uses them together with a gradient.
            /// </summary>
            public bool IsDefault { get { return !Gradient && !HasClock && string.IsNullOrEmpty(Name) && string.IsNullOrEmpty(Status); } }
            /// <summary>
            /// MemberwiseClone gives a shallow copy, and all fields are value types or strings, so
            /// changing a field of the copy never changes the original.
            /// </summary>
            public Deco Copy() { return (Deco)MemberwiseClone(); }
        }

        /// <summary>
        /// Online is the default; in SetState, Brb maps to the game's Busy status and Afk to Away.
        /// </summary>
        private enum State { Online, Brb, Afk }

        /// <summary>
        /// Defaults used by Hex whenever a configured or received colour is not six characters
        /// long.
        /// </summary>
        public const string ClockColor = "8FD3FF", StatusColor = "F6C177";

        public BepInEx.Configuration.ConfigEntry<float> AfkMinutes, BrbMinutes, GradientSpeed;
        public BepInEx.Configuration.ConfigEntry<bool> ShowOwnTag, ShowClock, ShowOthersClock, Clock24h, UseGradient, GradientRainbow, GradientScroll, SetGameStatus, ShowInChat, ShowOthers, NameForEveryone;
        public BepInEx.Configuration.ConfigEntry<string> GradientStart, GradientEnd, Brackets, DisplayNameOverride, CustomStatus, ClockHex, StatusHex;

        /// <summary>
        /// Decorations received from other mod users, keyed by sender Steam id. OnDecoration fills
        /// it, and removes the entry when a sender announces the default.
        /// </summary>
        public static readonly Dictionary<string, Deco> Others = new Dictionary<string, Deco>();

        /// <summary>
        /// _state and _stateText form the current presence. _auto marks a state that was set by
        /// idle time, so only such a state is ended by new input.
        /// </summary>
        private State _state = State.Online;
        private string _stateText = string.Empty;
        private bool _auto;
        /// <summary>
        /// Unscaled time of the last real input; idle minutes are measured from it.
        /// </summary>
        private float _lastActive;
        private Vector3 _lastMouse;
        /// <summary>
        /// Next time ApplyTag may run. SetState resets it to 0 so a state change shows on the next
        /// tick.
        /// </summary>
        private float _nextApply;
        /// <summary>
        /// Whether the HUD currently shows a decorated text. ApplyTag leaves the game's own text
        /// alone until something is decorated, and still writes the plain name back once
        /// afterwards.
        /// </summary>
        private bool _applied;

        // ----- the ID card panel, where the player designs their name -----
        private static readonly FieldInfo NameTextField = AccessTools.Field(typeof(PlayerController), "_playerNameText");
        /// <summary>
        /// _idOver is the overlay text created once next to the ID card input text. _idFind
        /// throttles the FindObjectOfType search to every 1.5 seconds while no controller is known.
        /// </summary>
        private TMP_Text _idOver;
        private CustomizationUIController _idUi;
        private float _idFind;

        /// <summary>Overlay the ID card name field: same font / position as the input.</summary>
        private void IdCardTick()
        {
            TMP_InputField field = null;
            // The search runs only while no controller is cached. A destroyed controller compares
            // equal to null in Unity, which starts the search again.
            if (_idUi == null && Time.unscaledTime >= _idFind)
            {
                _idFind = Time.unscaledTime + 1.5f;
                _idUi = UnityEngine.Object.FindObjectOfType<CustomizationUIController>();
            }
            // Any exception while reading the input field counts as no field.
            if (_idUi != null) { try { field = _idUi.NameInputField; } catch { field = null; } }
            TMP_Text src = field != null ? field.textComponent : null;
            bool visible = field != null && src != null && field.gameObject.activeInHierarchy;
            Deco d0 = OwnDeco();
            // The overlay is only shown when something would differ from the plain name: a
            // gradient, a status, a non-online state or a name override.
            bool effect = d0.Gradient || !string.IsNullOrEmpty(d0.Status) || _state != State.Online || !string.IsNullOrEmpty(d0.Name);
            // While the field is focused the real input text must stay visible, so the overlay is
            // hidden then, as well as when the feature is off.
            if (!visible || !effect || field.isFocused || !Enabled.Value)
            {
                IdCardHide(src);
                return;
            }

            // Built once as a sibling of the input's text component, with the same anchors,
            // offsets, scale and font settings, so the decorated name sits exactly over the typed
            // one.
            if (_idOver == null)
            {
                GameObject go = new GameObject("TP_IdName", typeof(RectTransform));
                RectTransform rt = (RectTransform)go.transform;
                rt.SetParent(src.transform.parent, false);
                RectTransform srt = src.rectTransform;
                rt.anchorMin = srt.anchorMin; rt.anchorMax = srt.anchorMax; rt.pivot = srt.pivot;
                rt.offsetMin = srt.offsetMin; rt.offsetMax = srt.offsetMax;
                rt.anchoredPosition = srt.anchoredPosition; rt.sizeDelta = srt.sizeDelta;
                rt.localScale = srt.localScale; rt.localRotation = srt.localRotation;
                var le = go.AddComponent<UnityEngine.UI.LayoutElement>();   // not moved by a layout group
                le.ignoreLayout = true;
                TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
                t.font = src.font; t.fontSharedMaterial = src.fontSharedMaterial;
                t.fontSize = src.fontSize; t.fontStyle = src.fontStyle;
                t.enableAutoSizing = src.enableAutoSizing; t.fontSizeMin = src.fontSizeMin; t.fontSizeMax = src.fontSizeMax;
                t.alignment = src.alignment; t.margin = src.margin;
                t.color = src.color; t.richText = true; t.raycastTarget = false;
                t.enableWordWrapping = false; t.overflowMode = TextOverflowModes.Ellipsis;
                // Placed right after the source text in sibling order so it draws on top of it.
                go.transform.SetSiblingIndex(src.transform.GetSiblingIndex() + 1);
                _idOver = t;
            }

            string name = Game.SelfName();
            string extra = _state == State.Afk ? "AFK" : _state == State.Brb ? "BRB" : string.Empty;
            // Clock is false here, so the ID card shows name, gradient and state/status but never
            // the clock. Unlike the name tags, the gradient here is written as markup instead of
            // mesh painting.
            string txt = Compose(name, d0, Time.unscaledTime, extra, src, Clock24h.Value, false);
            // The text is assigned only when it changed, which avoids a TMP rebuild every tick.
            if (_idOver.text != txt) _idOver.text = txt;
            _idOver.gameObject.SetActive(true);
            // The original text is hidden through its canvas renderer alpha, not disabled.
            // IdCardHide sets the alpha back to 1.
            src.canvasRenderer.SetAlpha(0f);
        }

        private void IdCardHide(TMP_Text src)
        {
            if (_idOver != null && _idOver.gameObject.activeSelf) _idOver.gameObject.SetActive(false);
            // The source may already be destroyed; errors are swallowed so hiding can always
            // finish.
            if (src != null) { try { src.canvasRenderer.SetAlpha(1f); } catch { } }
        }

        // the own name tag, made visible on demand
        private readonly List<GameObject> _ownHidden = new List<GameObject>();
        /// <summary>
        /// _ownHidden, _ownDisabled and _ownGroups record exactly what OwnTagTick changed, so
        /// OwnTagRestore undoes only those changes. _ownLayer is -1 while the tag's layer is
        /// untouched.
        /// </summary>
        private readonly List<Behaviour> _ownDisabled = new List<Behaviour>();
        private readonly List<KeyValuePair<CanvasGroup, float>> _ownGroups = new List<KeyValuePair<CanvasGroup, float>>();
        private TMP_Text _ownTag;
        /// <summary>
        /// Throttles OwnTagTick to once every half second.
        /// </summary>
        private float _nextOwn;
        private int _ownLayer = -1;

        // steamId (or "self") -> mesh colouring state, and the last text written per player
        private readonly Dictionary<string, TagFx> _fx = new Dictionary<string, TagFx>();
        /// <summary>
        /// _fx maps a key ("self" or a Steam id) to the text whose name part is painted every
        /// frame. _lastApplied keeps the last tag text written for each other player.
        /// </summary>
        private readonly Dictionary<string, string> _lastApplied = new Dictionary<string, string>();

        // re-push the player info when the chat name rendering changes
        private string _lastTagWire;
        /// <summary>
        /// _lastTagWire stays null until the first TagWireTick, which only records the value.
        /// _tagWireAt is the pending push time, or -1 when no push is pending.
        /// </summary>
        private float _tagWireAt = -1f;

        /// <summary>
        /// Info line next to the HUD name, created lazily by SetInfo.
        /// </summary>
        private TMP_Text _info;

        /// <summary>
        /// The last payload seen by the once-a-second scan; a different one marks a pending send.
        /// </summary>
        private string _lastSig = string.Empty;
        private float _nextSend, _nextOthers, _nextScan;
        /// <summary>
        /// A send is held until this time after a player joined; -1 when no join delay is active.
        /// </summary>
        private float _resendAt = -1f;
        /// <summary>
        /// Player count at the previous scan, used to detect joins.
        /// </summary>
        private int _lastCount;
        /// <summary>
        /// _everSent becomes true after a non-default payload went out. A later switch back to
        /// default is then still announced once as "D|-"; while it is false, the default is never
        /// sent.
        /// </summary>
        private bool _pendingSend, _everSent;
        private float _nextPeriodic = 20f;          // first periodic announce after 20s, then every 60/120s

        // lines that are still animating in the chat
        private readonly List<ChatLine> _lines = new List<ChatLine>();
        /// <summary>
        /// Throttles AnimateLines; _lines holds at most the 25 most recent decorated chat lines.
        /// </summary>
        private float _nextLines;

        public StatusFeature() { }
        public override string Id { get { return "Status"; } }
        public override string Title { get { return "Status & name tag"; } }
        public override string Description { get { return "Auto AFK/BRB, custom status text, name override and colour gradient."; } }

        protected override void BindSettings(BepInEx.Configuration.ConfigFile cfg)
        {
            AfkMinutes = BindRange(cfg, "AfkAfterMinutes", 5f, 0, 120, "Minutes without input before you are set to AFK (0 = off).");
            // BRB only triggers when it is shorter than AFK or AFK is off. Tick checks this; the
            // setting itself does not enforce it.
            BrbMinutes = BindRange(cfg, "BrbAfterMinutes", 2f, 0, 120, "Minutes without input before you are set to BRB (0 = off). Must be smaller than AFK.");
            SetGameStatus = Bind(cfg, "SetGameStatus", true, "Also set the game's own Away / Busy status so everyone sees it.");
            CustomStatus = Bind(cfg, "CustomStatus", string.Empty, "Text shown in brackets after your name (on your screen).");
            Brackets = Bind(cfg, "Brackets", "[]", "Two characters used around the status text.");
            DisplayNameOverride = Bind(cfg, "NameOverride", string.Empty, "Name shown on your own name tag (empty = your normal name).");
            ShowInChat = Bind(cfg, "ShowInChat", true, "Show status / gradient / name in chat messages (yours and those of other TogetherPlus players).");
            ShowOwnTag = Bind(cfg, "ShowOwnNameTag", false, "Show your own name tag above your head (only on your screen), to check how your name and colours look.");
            NameForEveryone = Bind(cfg, "ChatNameForEveryone", true, "Your gradient and status are written into your chat messages, so players WITHOUT the mod see them in the chat too (not animated, your real name).");
            ShowOthers = Bind(cfg, "ShowOthers", true, "Show the status / gradient of other TogetherPlus players on their name tags.");
            ShowClock = Bind(cfg, "ShowClock", true, "Show your local time with a sun / moon in front of your name and share it with other TogetherPlus players (each sees it in their own time zone logic: yours, not theirs).");
            ShowOthersClock = Bind(cfg, "ShowOthersClock", true, "Show the local time of other TogetherPlus players in front of their names.");
            Clock24h = Bind(cfg, "Clock24h", true, "24-hour clock (false = 12-hour with AM/PM).");
            ClockHex = Bind(cfg, "ClockColorHex", ClockColor, "Colour of the clock (RRGGBB).");
            StatusHex = Bind(cfg, "StatusColorHex", StatusColor, "Colour of the status text (RRGGBB).");
            UseGradient = Bind(cfg, "UseGradient", false, "Colour your name with a gradient.");
            GradientStart = Bind(cfg, "GradientStart", "FF5EDF", "Gradient start colour (RRGGBB).");
            GradientEnd = Bind(cfg, "GradientEnd", "5EC8FF", "Gradient end colour (RRGGBB).");
            GradientRainbow = Bind(cfg, "GradientRainbow", false, "Use all rainbow colours instead of start/end.");
            GradientScroll = Bind(cfg, "GradientScroll", false, "Animate the gradient.");
            GradientSpeed = BindRange(cfg, "GradientSpeed", 0.4f, 0.05f, 3f, "Speed of the animated gradient.");
        }

        public override void OnEnabled()
        {
            // Starting the idle timer and the mouse reference here keeps time spent while disabled
            // from counting as idle. It also stops the first movement check from seeing a jump.
            _lastActive = Time.unscaledTime;
            _lastMouse = Input.mousePosition;
            // Hooks OnTextChanged so painted gradients are reapplied whenever TMP regenerates a
            // mesh; OnDisabled removes the hook again.
            try { TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged); } catch { }
        }

        public override void OnDisabled()
        {
            // Order matters. First the own tag is restored and painting stops. Then the state goes
            // back online, which also resets the game status when SetGameStatus is on, and
            // ApplyTag(true) writes the plain name into the HUD and the tag.
            OwnTagRestore();
            try { RestoreOthers(); } catch { }
            try { TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged); } catch { }
            _fx.Clear();
            SetState(State.Online, string.Empty, false);
            ApplyTag(true);  // put the game's own name back

            // hand the ID card name field back: hide the overlay and enable the original text again
            try
            {
                if (_idOver != null) _idOver.gameObject.SetActive(false);
                if (_idUi != null && _idUi.NameInputField != null && _idUi.NameInputField.textComponent != null)
                    _idUi.NameInputField.textComponent.enabled = true;
            }
            catch { }
        }

        /// <summary>Toggle from chat. Same state used again turns it off.</summary>
        public void ToggleAfk(string text) { Toggle(State.Afk, text); }
        public void ToggleBrb(string text) { Toggle(State.Brb, text); }

        private void Toggle(State s, string text)
        {
            // Calling with the state already active returns to online, whatever the text;
            // otherwise the new state replaces any other one. Chat-set states have auto false, so
            // input does not end them.
            if (_state == s) { SetState(State.Online, string.Empty, false); Game.Say("Back online.", 3.2f); }
            else { SetState(s, text, false); Game.Say((s == State.Afk ? "AFK" : "BRB") + (string.IsNullOrEmpty(text) ? string.Empty : ": " + text), 3.2f); }
        }

        /// <summary>
        /// A null text is stored as empty, which clears the status.
        /// </summary>
        public void SetCustomStatus(string text) { CustomStatus.Value = text ?? string.Empty; Game.Say(string.IsNullOrEmpty(text) ? "Status cleared." : "Status: " + text, 3.2f); }
        /// <summary>
        /// Anything between angle brackets is stripped so the override carries no rich-text tags.
        /// The confirmation message shows the argument as given.
        /// </summary>
        public void SetDisplayName(string name) { DisplayNameOverride.Value = System.Text.RegularExpressions.Regex.Replace(name ?? string.Empty, "<[^>]*>", string.Empty).Trim(); Game.Say(string.IsNullOrEmpty(name) ? "Name reset." : "Name tag: " + name, 3.2f); }

        /// <summary>Set the state and, if enabled, the game's own Away / Busy status.</summary>
        private void SetState(State s, string text, bool auto)
        {
            // The game status is set through the host call on the local player: Afk becomes Away,
            // Brb becomes Busy and Online becomes None. A failure is only logged, and the local
            // state stays changed.
            _state = s;
            _auto = auto;
            _stateText = text ?? string.Empty;
            if (SetGameStatus.Value)
            {
                try
                {
                    PlayerPanelController p = Game.Panel;
                    if (p != null && p.localPlayer.HasValue)
                        p.SetPlayerStatusHost(p.localPlayer.Value, s == State.Afk ? PlayerStatus.Away : s == State.Brb ? PlayerStatus.Busy : PlayerStatus.None);
                }
                catch (Exception e) { Plugin.Log.LogDebug("SetPlayerStatusHost failed: " + e.Message); }
            }
            // Forces ApplyTag on the next Tick so the new state appears at once.
            _nextApply = 0f;
        }

        // ------------------------------------------------------------------ timing

        /// <summary>Real input only: mouse movement, a key, a scroll.</summary>
        private bool ActivityNow()
        {
            Vector3 m = Input.mousePosition;
            // A squared distance over 4 means more than 2 pixels of movement, which ignores tiny
            // jitter. The new position is stored either way.
            bool moved = (m - _lastMouse).sqrMagnitude > 4f;
            _lastMouse = m;
            return moved || Input.anyKey || Mathf.Abs(Input.mouseScrollDelta.y) > 0.01f;
        }

        // ------------------------------------------------------------------ loop

        public override void Tick()
        {
            try { IdCardTick(); } catch { }

            // Any input resets the idle timer. Only an automatic away state is ended by it; a
            // state set from chat stays until it is toggled.
            if (ActivityNow()) { _lastActive = Time.unscaledTime; if (_state != State.Online && _auto) { SetState(State.Online, string.Empty, false); Game.Say("Welcome back.", 3.2f); } }
            else if (_state == State.Online)
            {
                // Example with AFK 5 and BRB 2 minutes. After 2 idle minutes the AFK test fails (2
                // < 5) and BRB is set; at 5 minutes the Brb branch below turns it into AFK. With
                // BRB 6 and AFK 5, AFK fires first and the brb < afk test keeps BRB from ever
                // applying.
                float mins = (Time.unscaledTime - _lastActive) / 60f;
                float afk = AfkMinutes.Value, brb = BrbMinutes.Value;
                if (afk > 0 && mins >= afk) { SetState(State.Afk, string.Empty, true); Game.Say("Auto AFK after " + afk + " min.", 3.2f); }
                else if (brb > 0 && mins >= brb && (afk <= 0 || brb < afk)) { SetState(State.Brb, string.Empty, true); Game.Say("Auto BRB after " + brb + " min.", 3.2f); }
            }
            else if (_state == State.Brb && _auto)
            {
                // an automatic BRB turns into AFK once the AFK time has passed
                float mins = (Time.unscaledTime - _lastActive) / 60f;
                // mins is measured from the same _lastActive, so the total idle time counts, not
                // the time since BRB began. A manual BRB is never upgraded.
                if (AfkMinutes.Value > 0 && mins >= AfkMinutes.Value) SetState(State.Afk, string.Empty, true);
            }

            // A scrolling gradient needs the text refreshed about 12 times a second; static
            // decorations are refreshed every 0.2 s.
            float tag = UseGradient.Value && GradientScroll.Value ? 0.08f : 0.2f;
            if (Time.unscaledTime >= _nextApply) { _nextApply = Time.unscaledTime + tag; ApplyTag(false); }

            ShareAndApplyOthers();
            if (Time.frameCount % 30 == 0) TagWireTick();      // once every 30 frames
            AnimateLines();
            PaintTags();
            OwnTagTick();
        }

        /// <summary>
        /// Show the game's own name tag over the player's own head: activate hidden parents, enable
        /// disabled canvases / texts, raise faded canvas groups and move the tag to the layer of the
        /// other players' tags. All of it is restored when turned off.
        /// </summary>
        private void OwnTagTick()
        {
            if (Time.unscaledTime < _nextOwn) return;
            _nextOwn = Time.unscaledTime + 0.5f;

            PlayerController self = Game.SelfController();
            // The tag is read through reflection from the controller's name text field. With the
            // option off this yields null.
            TMP_Text tag = ShowOwnTag.Value && self != null && NameTextField != null ? NameTextField.GetValue(self) as TMP_Text : null;
            // A different tag, for example a new controller or the option turned off, first undoes
            // every change made to the previous one.
            if (tag != _ownTag) OwnTagRestore();
            if (tag == null) return;
            _ownTag = tag;
            try
            {
                // Walks from the tag up to, but not including, the player root, turning on
                // anything that hides it: inactive objects, disabled canvases or texts, and canvas
                // groups below full alpha. Each change is recorded once, since a recorded item is
                // no longer off on later ticks.
                for (Transform cur = tag.transform; cur != null && cur != self.transform; cur = cur.parent)
                {
                    if (!cur.gameObject.activeSelf) { cur.gameObject.SetActive(true); _ownHidden.Add(cur.gameObject); }
                    foreach (Behaviour bh in cur.GetComponents<Behaviour>())
                        if (!bh.enabled && (bh is Canvas || bh is TMP_Text)) { bh.enabled = true; _ownDisabled.Add(bh); }
                    CanvasGroup cg = cur.GetComponent<CanvasGroup>();
                    if (cg != null && cg.alpha < 0.99f) { _ownGroups.Add(new KeyValuePair<CanvasGroup, float>(cg, cg.alpha)); cg.alpha = 1f; }
                }
                // The layer is taken from the first other player that has a controller, and the
                // original layer is kept for the restore. If that player's tag is missing or
                // already on the same layer, nothing is recorded and the check repeats on later
                // ticks.
                if (_ownLayer < 0)
                {
                    foreach (PlayerInfo p in Game.Players())
                    {
                        if (p.IsSelf || p.Controller == null) continue;
                        TMP_Text other = NameTextField.GetValue(p.Controller) as TMP_Text;
                        if (other != null && other.gameObject.layer != tag.gameObject.layer) { _ownLayer = tag.gameObject.layer; tag.gameObject.layer = other.gameObject.layer; }
                        break;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Own name tag: " + e.Message); }
        }

        /// <summary>Puts the game's name back on one other player's tag that was decorated.</summary>
        private void RestoreOther(PlayerInfo p)
        {
            string last;
            if (!_lastApplied.TryGetValue(p.SteamId, out last)) return;
            _lastApplied.Remove(p.SteamId);
            _fx.Remove(p.SteamId);
            TMP_Text tag = NameTextField != null && p.Controller != null ? NameTextField.GetValue(p.Controller) as TMP_Text : null;
            if (tag == null) return;
            if (tag.text == last) tag.text = p.Name;
            tag.ForceMeshUpdate();
        }

        /// <summary>Puts the game's names back on all other players' decorated tags.</summary>
        private void RestoreOthers()
        {
            if (_lastApplied.Count == 0) return;
            foreach (PlayerInfo p in Game.Players())
                if (!p.IsSelf && !string.IsNullOrEmpty(p.SteamId)) RestoreOther(p);
            foreach (string k in _lastApplied.Keys) _fx.Remove(k);
            _lastApplied.Clear();
        }

        private void OwnTagRestore()
        {
            try
            {
                // Each recorded change is undone the same way it was made: deactivate, disable,
                // reset alpha, reset layer. Destroyed objects are skipped.
                foreach (GameObject go in _ownHidden) if (go != null) go.SetActive(false);
                foreach (Behaviour bh in _ownDisabled) if (bh != null) bh.enabled = false;
                foreach (KeyValuePair<CanvasGroup, float> kv in _ownGroups) if (kv.Key != null) kv.Key.alpha = kv.Value;
                if (_ownTag != null && _ownLayer >= 0) _ownTag.gameObject.layer = _ownLayer;
            }
            catch { }
            // The lists are cleared even if a restore step threw, so nothing is undone twice.
            _ownHidden.Clear(); _ownDisabled.Clear(); _ownGroups.Clear(); _ownTag = null; _ownLayer = -1;
        }

        // ------------------------------------------------------------------ apply to the UI

        /// <summary>The tag text without gradient markup; a gradient on the name is painted into the mesh via _fx.</summary>
        private string TagText(string key, TMP_Text tmp, string baseName, Deco d, string extraState, bool clock)
        {
            // The text is composed without gradient markup because the gradient is painted into
            // the mesh instead. This keeps character indices equal to those of the visible text.
            Deco flat = d.Copy(); flat.Gradient = false;
            string txt = Compose(baseName, flat, Time.unscaledTime, extraState, tmp, Clock24h.Value, clock);
            string vis = string.IsNullOrEmpty(d.Name) ? baseName : d.Name;
            if (d.Gradient && tmp != null && !string.IsNullOrEmpty(vis))
            {
                // The name is searched in the text with tags removed, since TMP character indices
                // count only visible characters. Example: with a clock, the plain text "[14:05]
                // Alice [AFK]" gives a name start of 8 and a length of 5.
                string plain = Regex.Replace(txt, "<[^>]*>", string.Empty);
                int image = plain.IndexOf(vis, StringComparison.Ordinal);
                // Registering the composed text lets Paint skip the tag once something else has
                // changed its text.
                if (image >= 0) _fx[key] = new TagFx { Tmp = tmp, Text = txt, Start = image, Len = vis.Length, D = d };
                else _fx.Remove(key);
            }
            else _fx.Remove(key);
            return txt;
        }

        internal static Color GradColor(Deco d, int i, int n, float time)
        {
            // k runs from 0 at the first character to 1 at the last. Example: 5 characters give k
            // = 0, 0.25, 0.5, 0.75 and 1; a single character gets 0.
            float k = n <= 1 ? 0f : (float)i / (n - 1);
            float shift = d.Scroll ? time * d.Speed : 0f;
            // Rainbow spreads 85% of the hue circle across the name, and scrolling shifts the hue,
            // wrapping around with Repeat.
            if (d.Rainbow) return Color.HSVToRGB(Mathf.Repeat(k * 0.85f + shift, 1f), 0.55f, 1f);
            // Without rainbow, scrolling moves the blend back and forth between the two colours
            // with PingPong, so the colours never jump.
            if (d.Scroll) k = Mathf.PingPong(k + shift, 1f);
            return Color.Lerp(Parse(d.Start, Color.magenta), Parse(d.End, Color.cyan), k);
        }

        // ------------------------------------------------------------------ per-character mesh colouring

        private sealed class TagFx
        {
            /// <summary>
            /// Start and Len are visible-character indices of the name within Text, the exact
            /// string written to Tmp.
            /// </summary>
            public TMP_Text Tmp; public string Text; public int Start, Len; public Deco D;
        }

        private sealed class ChatLine
        {
            /// <summary>
            /// Cur is the name markup now in the line, and Base is the plain name it was built
            /// from.
            /// </summary>
            public TMP_Text Tmp; public string Cur, Base, SteamId;
        }

        /// <summary>
        /// Write a per-character gradient straight into a TMP's mesh vertex colours.
        /// </summary>
        private static void Paint(TagFx fx, float time)
        {
            TMP_Text tmp = fx.Tmp;
            // Paints only while the text is still the one registered; otherwise the indices may
            // not match.
            if (tmp == null || tmp.text != fx.Text || !tmp.isActiveAndEnabled) return;
            TMP_TextInfo info = tmp.textInfo;
            // textInfo stays empty until TMP has generated the mesh.
            if (info == null || info.characterInfo == null || info.characterCount == 0) return;

            bool changed = false;
            for (int i = 0; i < fx.Len; i++)
            {
                int ci = fx.Start + i;
                if (ci >= info.characterCount || ci >= info.characterInfo.Length) break;
                TMP_CharacterInfo cinfo = info.characterInfo[ci];
                if (!cinfo.isVisible) continue;

                // Each visible character owns four vertices, starting at vertexIndex in the mesh
                // of its material. All four get the same colour, so the gradient steps once per
                // character.
                int m = cinfo.materialReferenceIndex;
                int v = cinfo.vertexIndex;
                if (m < 0 || m >= info.meshInfo.Length) continue;
                Color32[] cols = info.meshInfo[m].colors32;
                if (cols == null || v + 3 >= cols.Length) continue;

                Color32 c32 = GradColor(fx.D, i, fx.Len, time);
                // The existing alpha is kept, so fades of the tag still apply.
                c32.a = cols[v].a;
                cols[v] = c32; cols[v + 1] = c32; cols[v + 2] = c32; cols[v + 3] = c32;
                changed = true;
            }

            // Only the colour stream is uploaded; the geometry is left as it is.
            if (changed) { try { tmp.UpdateVertexData(TMP_VertexDataUpdateFlags.Colors32); } catch { } }
        }

        /// <summary>Paint every registered name, dropping texts that are gone.</summary>
        private void PaintTags()
        {
            if (_fx.Count == 0) return;
            float time = Time.unscaledTime;
            // Destroyed texts are collected first and removed after the loop, since the dictionary
            // can't change while it is enumerated.
            List<string> dead = new List<string>();
            foreach (KeyValuePair<string, TagFx> kv in _fx)
            {
                if (kv.Value.Tmp == null) { dead.Add(kv.Key); continue; }
                Paint(kv.Value, time);
            }
            foreach (string k in dead) _fx.Remove(k);
        }

        /// <summary>TMPro fires this whenever its data changed. Re-colouring on it keeps the colours after a rebuild.</summary>
        private void OnTextChanged(UnityEngine.Object obj)
        {
            // A TMP rebuild resets vertex colours, so the matching entries are painted again right
            // after it. Exceptions are swallowed because this runs inside TMP's event.
            try
            {
                foreach (TagFx fx in _fx.Values)
                    if (fx.Tmp == obj) Paint(fx, Time.unscaledTime);
            }
            catch { }
        }

        private static Color Parse(string hex, Color fallback)
        {
            Color c;
            // A leading '#' in the stored value is optional; anything TryParseHtmlString rejects
            // gives the fallback colour.
            return ColorUtility.TryParseHtmlString("#" + (hex ?? string.Empty).TrimStart('#'), out c) ? c : fallback;
        }

        private static string Hex(string h, string fallback)
        {
            h = (h ?? string.Empty).TrimStart('#');
            // Only strings of exactly six characters pass, so a three-digit colour or one with
            // alpha falls back. The characters themselves are not checked.
            return h.Length == 6 ? h : fallback;
        }

        /// <summary>The time at the given UTC offset.</summary>
        public static string ClockText(int offsetMin, bool h24)
        {
            // The sender's local time is rebuilt from UTC plus their offset, so every viewer sees
            // the same clock. Example: offset 120 at 10:30 UTC gives "12:30", or "12:30 PM" in
            // 12-hour form.
            DateTime utc = DateTime.UtcNow.AddMinutes(offsetMin % (24 * 60));
            return h24 ? utc.ToString("HH:mm", CultureInfo.InvariantCulture) : utc.ToString("h:mm tt", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Name, then " [STATUS]" attached to it and optionally "[CLOCK] " in front. Every part optional,
        /// clock and status each in their own colour.
        /// </summary>
        public static string Compose(string baseName, Deco d, float time, string extraState, TMP_Text fontRef = null, bool h24 = true, bool clock = false)
        {
            // The override name takes priority over the base name.
            string name = string.IsNullOrEmpty(d.Name) ? baseName : d.Name;
            // Each character gets its own colour tag, using the same colour rule as GradColor.
            // This markup form is used wherever mesh painting isn't.
            if (d.Gradient && !string.IsNullOrEmpty(name))
            {
                Color a = Parse(d.Start, Color.magenta), b = Parse(d.End, Color.cyan);
                float shift = d.Scroll ? time * d.Speed : 0f;
                StringBuilder sb = new StringBuilder();
                int n = name.Length;
                for (int i = 0; i < n; i++)
                {
                    float k = n <= 1 ? 0f : (float)i / (n - 1);
                    Color col;
                    if (d.Rainbow) col = Color.HSVToRGB(Mathf.Repeat(k * 0.85f + shift, 1f), 0.55f, 1f);
                    else { if (d.Scroll) k = Mathf.PingPong(k + shift, 1f); col = Color.Lerp(a, b, k); }
                    // ToHtmlStringRGB gives six hex digits without alpha.
                    sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(col)).Append('>').Append(name[i]).Append("</color>");
                }
                name = sb.ToString();
            }

            // A null Brackets falls back to square brackets.
            string br = d.Brackets ?? "[]";
            string open = br.Length > 0 ? br.Substring(0, 1) : string.Empty;
            string close = br.Length > 1 ? br.Substring(1, 1) : string.Empty;

            List<string> parts = new List<string>();
            if (!string.IsNullOrEmpty(extraState)) parts.Add(extraState);
            if (!string.IsNullOrEmpty(d.Status)) parts.Add(d.Status);
            // The status parts are the extra state and the status text joined by " - ". Example:
            // AFK plus status "eating" with "[]" gives "Name [AFK - eating]". With neither part,
            // only the name is returned.
            string text = parts.Count > 0 ? name + " <color=#" + Hex(d.StatusCol, StatusColor) + ">" + open + string.Join(" - ", parts.ToArray()) + close + "</color>" : name;
            // The clock is put in front only when the caller asks for it and the decoration has
            // one.
            if (clock && d.HasClock) text = "<color=#" + Hex(d.ClockCol, ClockColor) + ">" + open + ClockText(d.OffsetMin, h24) + close + "</color> " + text;
            return text;
        }

        /// <summary>
        /// My real name with gradient and status as rich text, for players without the mod.
        /// Returns null if it should not be touched. Capped at 600 characters.
        /// </summary>
        public string WireName(string realName)
        {
            // Null tells the caller to keep the name as it is.
            if (!Enabled.Value || !NameForEveryone.Value || string.IsNullOrEmpty(realName)) return null;
            if (realName.IndexOf('<') >= 0 || realName.IndexOf('>') >= 0) return null;   // already carries other markup
            Deco d = OwnDeco();
            // StatusLine combines the state label and the status text, so a DND state alone also
            // counts.
            string status = StatusLine();
            if (!d.Gradient && status.Length == 0) return null;

            StringBuilder sb = new StringBuilder();
            int n = realName.Length;
            for (int i = 0; i < n; i++)
            {
                // Without a gradient, the whole name is appended once and the loop ends.
                if (!d.Gradient) { sb.Append(realName); break; }
                float k = n <= 1 ? 0f : (float)i / (n - 1);
                // Unlike Compose there is no scroll shift, so the name sent to others is static.
                // The short <#RRGGBB> tag form is used here.
                Color c = d.Rainbow ? Color.HSVToRGB(Mathf.Repeat(k * 0.85f, 1f), 0.55f, 1f) : Color.Lerp(Parse(d.Start, Color.magenta), Parse(d.End, Color.cyan), k);
                sb.Append("<#").Append(ColorUtility.ToHtmlStringRGB(c)).Append('>').Append(realName[i]).Append("</color>");
            }

            if (status.Length > 0)
            {
                string br = d.Brackets ?? "[]";
                string open = br.Length > 0 ? br.Substring(0, 1) : string.Empty;
                string close = br.Length > 1 ? br.Substring(1, 1) : string.Empty;
                sb.Append(" <#").Append(Hex(d.StatusCol, StatusColor)).Append('>').Append(open).Append(status).Append(close).Append("</color>");
            }
            // Over 600 characters the decoration is dropped entirely rather than cut.
            return sb.Length > 600 ? null : sb.ToString();
        }

        /// <summary>
        /// The name with one colour tag in front of every character and no closing tags (spaces stay plain),
        /// or null when the gradient is off. Capped at 900 characters.
        /// </summary>
        public string TagWire(string plain)
        {
            if (!Enabled.Value || !NameForEveryone.Value || !UseGradient.Value || string.IsNullOrEmpty(plain)) return null;
            Deco d = OwnDeco();

            StringBuilder sb = new StringBuilder();
            int n = plain.Length;
            for (int i = 0; i < n; i++)
            {
                float k = n <= 1 ? 0f : (float)i / (n - 1);
                Color c = d.Rainbow ? Color.HSVToRGB(Mathf.Repeat(k * 0.85f, 1f), 0.55f, 1f) : Color.Lerp(Parse(d.Start, Color.magenta), Parse(d.End, Color.cyan), k);
                // Spaces get no tag but still advance i, so the colour spacing matches WireName.
                // Since no tag is closed, each colour lasts until the next tag.
                if (plain[i] == ' ') { sb.Append(' '); continue; }
                sb.Append("<#").Append(ColorUtility.ToHtmlStringRGB(c)).Append('>').Append(plain[i]);
            }
            return sb.Length > 900 ? null : sb.ToString();
        }

        /// <summary>The gradient name with <color=#...> tags, for IMGUI.</summary>
        public static string ImguiName(string plain, Deco d, float time)
        {
            // Without a gradient the plain name is returned unchanged.
            if (d == null || !d.Gradient || string.IsNullOrEmpty(plain)) return plain;
            StringBuilder sb = new StringBuilder();
            int n = plain.Length;
            for (int i = 0; i < n; i++)
            {
                if (plain[i] == ' ') { sb.Append(' '); continue; }
                // GradColor applies scrolling, so calling this again with the current time
                // animates the name.
                sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(GradColor(d, i, n, time))).Append('>').Append(plain[i]).Append("</color>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// When my chat tag rendering changes, push the player info through the main customization
        /// controller once, after a settle delay of 2.5 seconds.
        /// </summary>
        private void TagWireTick()
        {
            try
            {
                DataManager dm = MonoSingleton<DataManager>.I;
                if (dm == null || dm.PlayerData == null) return;
                // The saved name is stripped and trimmed before the tag string is built; an empty
                // result means no gradient.
                string wire = TagWire(Game.Strip(dm.PlayerData.Name ?? string.Empty).Trim()) ?? string.Empty;
                // The first call only records the current value, so enabling the feature doesn't
                // trigger a push at once.
                if (_lastTagWire == null) { _lastTagWire = wire; return; }
                // Every new change moves the push 2.5 s further out, so several quick edits cause
                // a single push.
                if (wire != _lastTagWire) { _lastTagWire = wire; _tagWireAt = Time.unscaledTime + 2.5f; }
                if (_tagWireAt > 0f && Time.unscaledTime >= _tagWireAt)
                {
                    _tagWireAt = -1f;
                    TextChannelManager cm = Game.Chat;
                    PlayerCustomizationController cc = cm != null ? cm.MainCustomizationController : null;
                    // The player's id info goes through the chat's main customization controller.
                    // If that controller is missing the push is dropped, because _tagWireAt was
                    // already reset.
                    if (cc != null) cc.UpdatePlayerInfo(dm.PlayerData.GetPlayerIdInfo(), default(PurrNet.RPCInfo));
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Tag wire: " + e.Message); }
        }

        /// <summary>The state label only (AFK / BRB / DND).</summary>
        public string StateLabel()
        {
            if (_state == State.Afk) return "AFK";
            if (_state == State.Brb) return "BRB";
            // DND comes from another feature and only shows when that feature is active and its
            // ShowStatus option is on.
            DndFeature dnd = Plugin.Get<DndFeature>();
            return DndFeature.Active && dnd != null && dnd.ShowStatus.Value ? "DND" : string.Empty;
        }

        /// <summary>AFK / BRB / free status text: what the brackets next to the name contain.</summary>
        private string StatusLine()
        {
            // Text given with AFK/BRB replaces the custom status while it is set.
            string state = !string.IsNullOrEmpty(_stateText) ? _stateText : CustomStatus.Value ?? string.Empty;
            // Empty parts are dropped. Example: BRB with "phone" gives "BRB - phone"; online with
            // custom status "busy" gives "busy"; online with no status gives an empty string.
            return string.Join(" - ", new[] { StateLabel(), Clean(state).Trim() }.Where(x => !string.IsNullOrEmpty(x)).ToArray());
        }

        /// <summary>My decoration, built from the settings.</summary>
        public Deco OwnDeco()
        {
            // Returns a fresh object on each call, so callers can change it freely, as BuildHud
            // and Payload do.
            return new Deco
            {
                Gradient = UseGradient.Value, Rainbow = GradientRainbow.Value, Scroll = GradientScroll.Value, Speed = GradientSpeed.Value,
                Start = GradientStart.Value, End = GradientEnd.Value, Brackets = Brackets.Value,
                HasClock = ShowClock.Value, OffsetMin = LocalOffsetMin(), ClockCol = ClockHex.Value, StatusCol = StatusHex.Value,
                Name = DisplayNameOverride.Value ?? string.Empty, Status = _stateText.Length > 0 ? _stateText : CustomStatus.Value ?? string.Empty
            };
        }

        /// <summary>The local UTC offset in minutes.</summary>
        private static int LocalOffsetMin()
        {
            // The offset for the current moment, so daylight saving time is included; any failure
            // gives 0.
            try { TimeSpan off = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now); return (int)off.TotalMinutes; } catch { return 0; }
        }

        // ------------------------------------------------------------------ own decorated texts

        /// <summary>
        /// Clock and state / status as a separate info line under my HUD name, each part in its own colour.
        /// </summary>
        private string BuildHudInfo()
        {
            Deco d = OwnDeco();
            string state = _state == State.Afk ? "AFK" : _state == State.Brb ? "BRB" : string.Empty;

            List<string> parts = new List<string>();
            string br = d.Brackets ?? "[]";
            string open = br.Length > 0 ? br.Substring(0, 1) : string.Empty;
            string close = br.Length > 1 ? br.Substring(1, 1) : string.Empty;
            // Example: clock 14:05, BRB and status "phone" with "[]" give "[14:05]  |  [BRB -
            // phone]", each part in its own colour.
            if (d.HasClock && ShowClock.Value) parts.Add("<color=#" + Hex(d.ClockCol, ClockColor) + ">" + open + ClockText(d.OffsetMin, Clock24h.Value) + close + "</color>");
            string rest = string.Join(" - ", new[] { state, d.Status }.Where(x => !string.IsNullOrEmpty(x)).ToArray());
            if (rest.Length > 0) parts.Add("<color=#" + Hex(d.StatusCol, StatusColor) + ">" + open + rest + close + "</color>");
            return string.Join("  <color=#9a8a80>|</color>  ", parts.ToArray());
        }

        /// <summary>
        /// My HUD name: the name with its gradient, without clock and status (those go into the info line).
        /// </summary>
        private string BuildHud(TMP_Text fontRef)
        {
            Deco d = OwnDeco();
            d.HasClock = false;       // the clock is in the info line
            d.Status = string.Empty;  // the status is in the info line
            // No clock is requested, so the 24-hour flag makes no difference here.
            return Compose(Game.SelfName(), d, Time.unscaledTime, string.Empty, fontRef, true, false);
        }

        /// <summary>
        /// The info line under the HUD name, created on first use and hidden while empty.
        /// </summary>
        private void SetInfo(TMP_Text hud, string text)
        {
            // Nothing is created while there is no HUD text or, on first use, no text to show.
            if (hud == null) return;
            if (_info == null)
            {
                if (string.IsNullOrEmpty(text)) return;
                GameObject go = new GameObject("TogetherPlus_Info", typeof(RectTransform));
                go.transform.SetParent(hud.transform, false);
                RectTransform rt = (RectTransform)go.transform;
                // Anchored across the top edge of the HUD text with a bottom pivot, so the line's
                // bottom sits 1 unit below that edge and it extends upward. Its height and font
                // size scale with the HUD font, with minimums.
                rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.anchoredPosition = new Vector2(0f, -1f);
                rt.sizeDelta = new Vector2(0f, Mathf.Max(14f, hud.fontSize * 0.7f));
                _info = go.AddComponent<TextMeshProUGUI>();
                _info.font = hud.font;
                _info.fontSharedMaterial = hud.fontSharedMaterial;
                _info.fontSize = Mathf.Max(8f, hud.fontSize * 0.62f);
                _info.richText = true;
                _info.raycastTarget = false;
                _info.enableWordWrapping = false;
                _info.overflowMode = TextOverflowModes.Overflow;
                _info.horizontalAlignment = hud.horizontalAlignment;
                _info.verticalAlignment = VerticalAlignmentOptions.Bottom;
                _info.color = hud.color;
            }
            if (_info.text != text) _info.text = text;
            // An empty text hides the line instead of destroying it.
            _info.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        private string BuildTag(TMP_Text fontRef)
        {
            string extra = _state == State.Afk ? "AFK" : _state == State.Brb ? "BRB" : string.Empty;
            return Compose(Game.SelfName(), OwnDeco(), Time.unscaledTime, extra, fontRef, Clock24h.Value, true);
        }

        /// <summary>Write my name into the lobby HUD and the name tag (they use separate text components). restore = back to the game's own text.</summary>
        private void ApplyTag(bool restore)
        {
            string name = Game.SelfName();

            TMP_Text hud = null;
            try { hud = MonoSingleton<UIManager>.I != null ? MonoSingleton<UIManager>.I.PlayerText : null; } catch { }
            PlayerController self = Game.SelfController();
            TMP_Text tag = self != null && NameTextField != null ? NameTextField.GetValue(self) as TMP_Text : null;

            // With a HUD text, the name and the info line are built separately. Without one, the
            // full tag text (clock and state included) is used only as the comparison value for
            // the early return and for _applied.
            string hudText = restore ? name : hud != null ? BuildHud(hud) : BuildTag(tag);
            string infoText = restore ? string.Empty : BuildHudInfo();
            // Until something has been decorated, an undecorated state returns here, so the game's
            // own texts are not overwritten. Once _applied is set, one more pass writes the plain
            // name back and clears it.
            if (!restore && !_applied && hudText == name && infoText.Length == 0) return;   // nothing decorated, game left alone

            try { SetInfo(hud, infoText); } catch { }
            try { if (hud != null && hud.text != hudText) hud.text = hudText; } catch { }

            if (tag != null)
            {
                string tagVisible = name;
                // Restoring stops the mesh painting of the own tag before the plain name goes
                // back.
                if (restore) _fx.Remove("self");
                else
                {
                    string extra = _state == State.Afk ? "AFK" : _state == State.Brb ? "BRB" : string.Empty;
                    // The own tag always asks for the clock, and its gradient is registered for
                    // painting rather than written as markup.
                    tagVisible = TagText("self", tag, name, OwnDeco(), extra, true);
                }
                if (tag.text != tagVisible) tag.text = tagVisible;
            }
            _applied = !restore && (hudText != name || infoText.Length > 0);
        }

        /// <summary>
        /// '|' is the payload separator, so it is turned into '/' to keep a field from shifting the
        /// others. Angle brackets are removed so no rich text passes through.
        /// </summary>
        private static string Clean(string s) { return (s ?? string.Empty).Replace("|", "/").Replace("<", string.Empty).Replace(">", string.Empty); }

        private string Payload()
        {
            Deco d = OwnDeco();
            d.Status = StatusLine();
            // A default decoration is sent as the short "D|-", which makes receivers drop the
            // sender's entry.
            if (d.IsDefault) return "D|-";
            // Field order: 1 gradient, 2 start, 3 end, 4 scroll, 5 speed, 6 name, 7 status, 8
            // brackets, 9 rainbow, 10 clock offset (empty without a clock), 11 clock colour, 12
            // status colour. The status is the full StatusLine, so the state label travels inside
            // it. A speed of 0.4 is written as "0.4".
            return "D|" + (d.Gradient ? "1" : "0") + "|" + Clean(d.Start) + "|" + Clean(d.End) + "|" +
                   (d.Scroll ? "1" : "0") + "|" + d.Speed.ToString("0.##", CultureInfo.InvariantCulture) + "|" + Clean(d.Name) + "|" + Clean(d.Status) + "|" + Clean(d.Brackets) + "|" +
                   (d.Rainbow ? "1" : "0") + "|" + (d.HasClock ? d.OffsetMin.ToString(CultureInfo.InvariantCulture) : string.Empty) + "|" + Clean(d.ClockCol) + "|" + Clean(d.StatusCol);
        }

        /// <summary>Called for every incoming "D|..." message.</summary>
        public void OnDecoration(string sender, string[] p)
        {
            // Own messages that come back are ignored.
            if (string.IsNullOrEmpty(sender) || sender == GtNet.SelfSteamId()) return;
            // A missing or "-" field 1 removes the sender's entry. A message with fewer than 9
            // parts is ignored, and the old entry is kept.
            if (p.Length < 2 || p[1] == "-") { Others.Remove(sender); return; }
            if (p.Length < 9) return;
            // An unparsable speed leaves 0, which, like any value at or below 0, becomes the
            // default 0.4.
            float speed; float.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out speed);
            Others[sender] = new Deco { Gradient = p[1] == "1", Start = Clean(p[2]), End = Clean(p[3]), Scroll = p[4] == "1", Speed = speed <= 0f ? 0.4f : speed, Name = Clean(p[6]), Status = Clean(p[7]), Brackets = Clean(p[8]), Rainbow = p.Length > 9 && p[9] == "1" };
            // The colours need all 13 parts; with fewer, the Deco defaults remain.
            if (p.Length > 12) { Others[sender].ClockCol = Clean(p[11]); Others[sender].StatusCol = Clean(p[12]); }
            int off;
            // The clock only appears when field 10 is an integer. An empty field, sent when the
            // sender's clock is off, leaves HasClock false.
            if (p.Length > 10 && int.TryParse(p[10], NumberStyles.Integer, CultureInfo.InvariantCulture, out off)) { Deco d = Others[sender]; d.HasClock = true; d.OffsetMin = off; }
        }

        /// <summary>Announce my decoration when it changes, periodically and when someone joins; apply the others' decorations to their tags.</summary>
        private void ShareAndApplyOthers()
        {
            // Every second: look for changes and for new players.
            if (Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + 1f;
                string sig = Payload();
                int count = Game.Players().Count;

                // Every change is announced; sending itself is throttled to once per 3s.
                if (sig != _lastSig) { _lastSig = sig; _pendingSend = true; }

                // Re-announce a non-default decoration every 60s while the mesh is active, otherwise every 120s.
                if (sig != "D|-" && Time.unscaledTime >= _nextPeriodic)
                {
                    _nextPeriodic = Time.unscaledTime + (GtMesh.Active ? 60f : 120f);
                    _pendingSend = true;
                }

                if (count > _lastCount) { _pendingSend = true; _resendAt = Time.unscaledTime + 5f; }   // someone new: send 5s later
                _lastCount = count;

                // Nothing is sent while the player is alone (count 1), and at most once every 3 s;
                // a pending join delay also holds the send.
                if (_pendingSend && count > 1 && Time.unscaledTime >= _nextSend)
                {
                    if (_resendAt < 0f || Time.unscaledTime >= _resendAt)
                    {
                        // A default payload is only sent when a non-default one went out before,
                        // to clear it at the others. _everSent then turns false, so the default
                        // goes out once per change; a join-triggered send of the default is simply
                        // cleared.
                        if (sig != "D|-" || _everSent) { GtNet.Send(sig); _everSent = sig != "D|-"; }
                        _pendingSend = false; _resendAt = -1f; _nextSend = Time.unscaledTime + 3f;
                    }
                }
            }

            // Scrolling gradients of others need a refresh every 0.1 s; otherwise every 0.5 s is
            // enough.
            bool animState = false;
            foreach (Deco d in Others.Values) if (d.Gradient && d.Scroll) animState = true;
            if (!ShowOthers.Value) { RestoreOthers(); return; }
            if (Time.unscaledTime < _nextOthers) return;
            _nextOthers = Time.unscaledTime + (animState ? 0.1f : 0.5f);

            foreach (PlayerInfo p in Game.Players())
            {
                // Only players with a controller, a Steam id and a received decoration are
                // touched; other tags keep the game's text.
                if (p.IsSelf || p.Controller == null || string.IsNullOrEmpty(p.SteamId)) continue;
                Deco d;
                if (!Others.TryGetValue(p.SteamId, out d)) { RestoreOther(p); continue; }
                TMP_Text tag = NameTextField != null ? NameTextField.GetValue(p.Controller) as TMP_Text : null;
                if (tag == null) continue;

                // Other players' states already travel in their status field, so no extra state is
                // passed.
                string txt = TagText(p.SteamId, tag, p.Name, d, string.Empty, ShowOthersClock.Value);
                if (tag.text != txt) tag.text = txt;
                _lastApplied[p.SteamId] = txt;
            }
        }

        // ------------------------------------------------------------------ chat tags

        /// <summary>
        /// The decoration that belongs to a player, or null. For yourself there is one when it is not
        /// the default, for other players only if they run this mod as well.
        /// </summary>
        public Deco DecoFor(string steamId)
        {
            if (!ShowInChat.Value || string.IsNullOrEmpty(steamId)) return null;
            if (steamId == GtNet.SelfSteamId())
            {
                Deco d = OwnDeco();
                d.Status = StatusLine();
                // The own decoration uses StatusLine as its status, so DND, AFK and BRB also make
                // it non-default.
                return d.IsDefault ? null : d;
            }
            Deco o;
            return Others.TryGetValue(steamId, out o) ? o : null;
        }

        /// <summary>The name as it is written into chat, with gradient and status but without the clock.</summary>
        public string ChatName(string steamId, string name)
        {
            Deco d = DecoFor(steamId);
            // A null font reference and no clock: chat names never show the clock.
            return d == null ? name : Compose(name, d, Time.unscaledTime, string.Empty, null, true, false);
        }

        /// <summary>Remember a chat line so it can be animated while the gradient scrolls.</summary>
        public void RegisterLine(TMP_Text tmp, string current, string baseName, string steamId)
        {
            _lines.Add(new ChatLine { Tmp = tmp, Cur = current, Base = baseName, SteamId = steamId });
            // Only the last 25 lines are kept, and the oldest is dropped first.
            if (_lines.Count > 25) _lines.RemoveAt(0);
        }

        private void AnimateLines()
        {
            if (_lines.Count == 0 || Time.unscaledTime < _nextLines) return;
            _nextLines = Time.unscaledTime + 0.1f;   // 10 fps is plenty for a sliding gradient

            // Runs backwards so entries can be removed during the loop.
            for (int i = _lines.Count - 1; i >= 0; i--)
            {
                ChatLine ln = _lines[i];
                if (ln.Tmp == null) { _lines.RemoveAt(i); continue; }

                Deco d = DecoFor(ln.SteamId);
                // Lines without a scrolling gradient are left as they are but stay in the list.
                if (d == null || !d.Gradient || !d.Scroll) continue;

                string next = ChatName(ln.SteamId, ln.Base);
                if (next == ln.Cur) continue;

                string txt = ln.Tmp.text;
                // The old name markup is found by ordinal search and swapped for the new one. If
                // it is gone, the line is dropped.
                int pos = txt.IndexOf(ln.Cur, StringComparison.Ordinal);
                if (pos < 0) { _lines.RemoveAt(i); continue; }   // the line got trimmed off

                ln.Tmp.text = txt.Substring(0, pos) + next + txt.Substring(pos + ln.Cur.Length);
                ln.Cur = next;
            }
        }
    }
}
