/*
 * Tracks the local player's idle time to switch between online, BRB and AFK. It builds rich-text
 * name lines from a Deco (name override, gradient, bracketed status, clock) and writes them to the
 * HUD name, the identity card field, our own name tag, other players' tags and recent chat lines.
 * Tick drives it all: idle detection, a throttled ApplyTag for our own HUD and tag,
 * ShareAndApplyOthers to send our Deco as a pipe-separated "D|..." payload and apply received
 * ones, then chat animation and mesh painting. On tags the gradient is not written as colour tags;
 * TagText records the name's character range in _fx and Paint recolours the mesh vertices, since
 * the game rewrites those texts. OnEnabled starts the idle clock and hooks text events; OnDisabled
 * undoes the tag, HUD, overlay and game status changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// AFK / BRB status, a custom status text, a colour-gradient name tag and a
    /// more readable player info HUD.
    ///
    /// AFK / BRB can also be set through the game's own Away / Busy status so
    /// everyone sees it; the free text status, clock and gradient are shared
    /// with other TogetherPlus players.
    /// </summary>
    internal sealed class StatusFeature : Feature
    {
        /// <summary>
        /// Idle thresholds in minutes, 0 to 120, where 0 turns one off; Tick picks BRB only when it
        /// is below AFK or AFK is off.
        /// </summary>
        public ConfigEntry<float> AfkMinutes;
        public ConfigEntry<float> BrbMinutes;
        public ConfigEntry<float> GradientSpeed;
        public ConfigEntry<bool> ShowOwnTag;
        public ConfigEntry<bool> ShowClock;
        public ConfigEntry<bool> ShowOthersClock;
        public ConfigEntry<bool> Clock24h;
        public ConfigEntry<bool> UseGradient;
        public ConfigEntry<bool> GradientRainbow;
        public ConfigEntry<bool> GradientScroll;
        public ConfigEntry<bool> SetGameStatus;
        public ConfigEntry<bool> ShowInChat;
        public ConfigEntry<bool> ShowOthers;
        public ConfigEntry<bool> NameForEveryone;
        /// <summary>
        /// Hex colour strings as the user typed them; Parse and Hex accept them with or without a
        /// leading '#' and fall back to fixed colours when they are unusable.
        /// </summary>
        public ConfigEntry<string> GradientStart;
        public ConfigEntry<string> GradientEnd;
        public ConfigEntry<string> Brackets;
        public ConfigEntry<string> DisplayNameOverride;
        public ConfigEntry<string> CustomStatus;
        public ConfigEntry<string> ClockHex;
        public ConfigEntry<string> StatusHex;

        /// <summary>
        /// Default clock and status colours, also the fallback Hex returns for a setting that is
        /// not six characters long.
        /// </summary>
        public const string ClockColor = "8FD3FF";
        public const string StatusColor = "F6C177";

        /// <summary>
        /// Private PlayerController field read by reflection to reach a player's name tag text; if
        /// the field is not found this is null and the tag paths are skipped.
        /// </summary>
        static readonly FieldInfo NameTextField = AccessTools.Field(typeof(PlayerController), "_playerNameText");
        /// <summary>
        /// Decorations received from other players, keyed by sender Steam id; written by
        /// OnDecoration, read by ShareAndApplyOthers and DecoFor.
        /// </summary>
        public static readonly Dictionary<string, Deco> Others = new Dictionary<string, Deco>();

        /// <summary>
        /// Marks a state that Tick set from idle time; only such a state is cleared by input, while
        /// a manual AFK or BRB stays until toggled.
        /// </summary>
        bool _auto;
        /// <summary>
        /// Unscaled time of the last detected input; idle minutes are measured from here.
        /// </summary>
        float _lastActive;
        Vector3 _lastMouse;
        /// <summary>
        /// Earliest time ApplyTag may run again; SetState sets it to zero so a state change shows
        /// on the next Tick.
        /// </summary>
        float _nextApply;
        /// <summary>
        /// True while the HUD or tag shows something other than the plain name; lets ApplyTag skip
        /// work when nothing is decorated and nothing needs undoing.
        /// </summary>
        bool _applied;
        /// <summary>
        /// _idOver is the overlay drawn over the identity card name field; _info is the extra clock
        /// and status line above the HUD name.
        /// </summary>
        TMP_Text _idOver;
        TMP_Text _info;
        State _state = State.Online;
        /// <summary>
        /// Text given with a manual AFK or BRB; while non-empty it replaces the custom status in
        /// OwnDeco and StatusLine.
        /// </summary>
        string _stateText = "";

        enum State { Online, Brb, Afk }

        /// <summary>
        /// Everything needed to render one player's name: gradient settings, name override, status,
        /// bracket pair, an optional clock with its UTC offset in minutes, and the clock and status
        /// colours. Used both for our own settings (OwnDeco) and for values received from others.
        /// </summary>
        internal sealed class Deco
        {
            public bool Gradient;
            public bool Scroll;
            public bool Rainbow;
            public bool HasClock;
            public int OffsetMin;
            public string Start = "FF5EDF";
            public string End = "5EC8FF";
            public string Name = "";
            public string Status = "";
            public float Speed = 0.4f;
            public string Brackets = "[]";
            public string ClockCol = ClockColor;
            public string StatusCol = StatusColor;

            /// <summary>
            /// True when nothing would change the plain name. Payload sends "D|-" in this case and
            /// DecoFor returns null. Rainbow, scroll and colours are not checked because Compose
            /// uses them only together with a gradient, status or clock.
            /// </summary>
            public bool IsDefault
            {
                get { return !Gradient && !HasClock && string.IsNullOrEmpty(Name) && string.IsNullOrEmpty(Status); }
            }

            /// <summary>
            /// Shallow copy; every field is a value type or a string, so the copy can be changed
            /// without touching the source.
            /// </summary>
            public Deco Copy() { return (Deco)MemberwiseClone(); }
        }

        public override string Id { get { return "Status"; } }
        public override string Title { get { return "Status & name tag"; } }
        public override string Description { get { return "Auto AFK/BRB, custom status text, name override and colour gradient."; } }

        /// <summary>
        /// The key strings are what appears in the BepInEx config file, so renaming one loses the
        /// value users saved under it.
        /// </summary>
        protected override void BindSettings(ConfigFile cfg)
        {
            AfkMinutes = BindRange(cfg, "AfkAfterMinutes", 5f, 0f, 120f, "Minutes without input before you are set to AFK (0 = off).");
            BrbMinutes = BindRange(cfg, "BrbAfterMinutes", 2f, 0f, 120f, "Minutes without input before you are set to BRB (0 = off). Must be smaller than AFK.");
            SetGameStatus = Bind(cfg, "SetGameStatus", true, "Also set the game's own Away / Busy status so everyone sees it.");
            CustomStatus = Bind(cfg, "CustomStatus", "", "Text shown in brackets after your name (on your screen).");
            Brackets = Bind(cfg, "Brackets", "[]", "Two characters used around the status text.");
            DisplayNameOverride = Bind(cfg, "NameOverride", "", "Name shown on your own name tag (empty = your normal name).");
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

        /// <summary>
        /// Starts the idle clock at enable time, so time spent disabled does not trigger AFK at
        /// once. Hooks TMP's text-changed event so tags the game rewrites are repainted right away.
        /// </summary>
        public override void OnEnabled()
        {
            _lastActive = Time.unscaledTime;
            _lastMouse = Input.mousePosition;
            // A failure to hook is ignored; painting then comes only from PaintTags in Tick.
            try { TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged); } catch { }
        }

        /// <summary>
        /// Order matters: the own-tag preview is undone first and the gradient jobs are cleared so
        /// nothing recolours the restored text. The state returns to online, which also resets the
        /// game status when SetGameStatus is on, and ApplyTag(true) writes the plain name back.
        /// </summary>
        public override void OnDisabled()
        {
            OwnTagRestore();
            try { TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged); } catch { }
            _fx.Clear();
            SetState(State.Online, "", false);
            ApplyTag(true);
            // Hides the identity card overlay and switches the card's own name text component on
            // again.
            try { if (_idOver != null) _idOver.gameObject.SetActive(false);
                if (_idUi != null && _idUi.NameInputField != null && _idUi.NameInputField.textComponent != null)
                    _idUi.NameInputField.textComponent.enabled = true;
            } catch { }
        }

        /// <summary>
        /// Public entry points for manual AFK and BRB; passing the current state a second time
        /// turns it off.
        /// </summary>
        public void ToggleAfk(string text) { Toggle(State.Afk, text); }
        public void ToggleBrb(string text) { Toggle(State.Brb, text); }

        /// <summary>
        /// Toggling the state you are already in goes back online; otherwise it switches to the
        /// given state and text. Manual toggles pass auto=false, so input does not clear them.
        /// </summary>
        void Toggle(State s, string text)
        {
            if (_state == s) { SetState(State.Online, "", false); Game.Say("Back online.", 3.2f); }
            else { SetState(s, text, false); Game.Say((s == State.Afk ? "AFK" : "BRB") + (string.IsNullOrEmpty(text) ? "" : ": " + text), 3.2f); }
        }

        public void SetCustomStatus(string text)
        {
            // Stored in config, so it persists; OwnDeco reads it on the next render.
            CustomStatus.Value = text ?? "";
            Game.Say(string.IsNullOrEmpty(text) ? "Status cleared." : "Status: " + text, 3.2f);
        }

        public void SetDisplayName(string name)
        {
            // Rich-text tags are stripped and the result trimmed, e.g. "<b>Max</b> " becomes
            // "Max". An empty result makes OwnDeco fall back to the real name.
            DisplayNameOverride.Value = Regex.Replace(name ?? "", "<[^>]*>", "").Trim();
            Game.Say(string.IsNullOrEmpty(name) ? "Name reset." : "Name tag: " + name, 3.2f);
        }

        /// <summary>
        /// Central state change: records state, auto flag and text. When SetGameStatus is on it
        /// mirrors AFK to the game's Away and BRB to Busy. It also forces the next Tick to reapply
        /// the tag.
        /// </summary>
        void SetState(State s, string text, bool auto)
        {
            _state = s; _auto = auto; _stateText = text ?? "";
            if (SetGameStatus.Value)
            {
                try
                {
                    var panel = Game.Panel;
                    // Only possible once the panel knows the local player; otherwise the game
                    // status is left as it was and only our own state changes.
                    if (panel != null && panel.localPlayer.HasValue)
                        panel.SetPlayerStatusHost(panel.localPlayer.Value,
                            s == State.Afk ? PlayerStatus.Away : (s == State.Brb ? PlayerStatus.Busy : PlayerStatus.Online));
                }
                catch (Exception e) { Plugin.Log.LogDebug("SetPlayerStatusHost failed: " + e.Message); }
            }
            _nextApply = 0f;
        }

        /// <summary>
        /// Counts as activity: any key held, any scroll wheel movement, or mouse movement of more
        /// than 2 pixels since the previous call (4 is the squared distance). _lastMouse is updated
        /// on every call.
        /// </summary>
        bool ActivityNow()
        {
            Vector3 m = Input.mousePosition;
            bool moved = (m - _lastMouse).sqrMagnitude > 4f;
            _lastMouse = m;
            return moved || Input.anyKey || Mathf.Abs(Input.mouseScrollDelta.y) > 0.01f;
        }

        // ------------------------------ identity card -----------------------

        CustomizationUIController _idUi;
        /// <summary>
        /// Next time FindObjectOfType may look for the customization UI; while it is not found the
        /// search runs at most every 1.5 seconds.
        /// </summary>
        float _idFind;

        /// <summary>
        /// The game shows the name you type in its read-only input field. While
        /// that field has no keyboard focus, draw the decorated version on top
        /// of it (colours, gradient, status). The moment the player focuses
        /// the field, it shows their real text again and everything is editable.
        /// </summary>
        void IdCardTick()
        {
            TMP_InputField fld = null;
            if (_idUi == null && Time.unscaledTime >= _idFind)
            {
                _idFind = Time.unscaledTime + 1.5f;
                _idUi = UnityEngine.Object.FindObjectOfType<CustomizationUIController>();
            }
            // Reading the input field is guarded; any exception leaves fld null and the overlay
            // hidden.
            if (_idUi != null) { try { fld = _idUi.NameInputField; } catch { fld = null; } }
            var txt = fld != null ? fld.textComponent : null;
            // The card counts as open only when the field and its text exist and the field is
            // active in the hierarchy.
            bool open = fld != null && txt != null && fld.gameObject.activeInHierarchy;
            Deco d = OwnDeco();
            // Nothing to draw: no gradient, no status, online and no name override. The clock is
            // not checked because the card is composed with clock=false below.
            bool noneDeco = !d.Gradient && string.IsNullOrEmpty(d.Status) && _state == State.Online && string.IsNullOrEmpty(d.Name);

            // Hide the overlay and show the field's own text when the card is closed, there is
            // nothing to draw, the player is typing in the field, or the feature is off.
            if (!open || noneDeco || fld.isFocused || !Enabled.Value) { IdCardHide(txt); return; }

            // The overlay is built once and reused; it is parented next to the original text so it
            // follows the same layout.
            if (_idOver == null)
            {
                // Not hit-testable, so clicks still reach the field below.
                var go = new GameObject("TP_IdName", typeof(RectTransform));
                var r = (RectTransform)go.transform;
                r.SetParent(txt.transform.parent, false);
                // Same size / anchor / pivot as the original text, so the
                // decorated text sits exactly where the original text was.
                var src = txt.rectTransform;
                r.anchorMin = src.anchorMin; r.anchorMax = src.anchorMax; r.pivot = src.pivot;
                r.offsetMin = src.offsetMin; r.offsetMax = src.offsetMax;
                r.anchoredPosition = src.anchoredPosition; r.sizeDelta = src.sizeDelta;
                r.localScale = src.localScale; r.localRotation = src.localRotation;
                // ignoreLayout keeps a layout group on the parent from moving or resizing the
                // overlay.
                var le = go.AddComponent<UnityEngine.UI.LayoutElement>();
                le.ignoreLayout = true;
                // Font, size, auto-size range, alignment, margin and colour are copied from the
                // hidden text so both line up; long names end in an ellipsis instead of wrapping.
                var t = go.AddComponent<TextMeshProUGUI>();
                t.font = txt.font; t.fontSharedMaterial = txt.fontSharedMaterial;
                t.fontSize = txt.fontSize; t.fontStyle = txt.fontStyle;
                t.enableAutoSizing = txt.enableAutoSizing; t.fontSizeMin = txt.fontSizeMin; t.fontSizeMax = txt.fontSizeMax;
                t.alignment = txt.alignment; t.margin = txt.margin; t.color = txt.color;
                t.richText = true; t.raycastTarget = false;
                t.enableWordWrapping = false; t.overflowMode = TextOverflowModes.Ellipsis;
                // Placed right after the original text among its siblings, so it renders on top of
                // it.
                go.transform.SetSiblingIndex(txt.transform.GetSiblingIndex() + 1);
                _idOver = t;
            }

            string baseName = Game.SelfName();
            // Shows AFK or BRB plus the custom status, without the clock.
            string line = Compose(baseName, d, Time.unscaledTime, _state == State.Afk ? "AFK" : (_state == State.Brb ? "BRB" : ""), txt, Clock24h.Value, false);
            // Assigned only on change, since setting TMP text triggers a new layout.
            if (_idOver.text != line) _idOver.text = line;
            _idOver.gameObject.SetActive(true);
            // The original text is faded to alpha 0 rather than disabled, so the input field keeps
            // working; IdCardHide sets it back to 1.
            txt.canvasRenderer.SetAlpha(0f);
        }

        void IdCardHide(TMP_Text src)
        {
            // Hides the overlay and makes the field's own text visible again; src may be null when
            // the card is gone.
            if (_idOver != null && _idOver.gameObject.activeSelf) _idOver.gameObject.SetActive(false);
            if (src != null) { try { src.canvasRenderer.SetAlpha(1f); } catch { } }
        }

        public override void Tick()
        {
            // Card errors are swallowed so they cannot stop idle detection and tag updates below.
            try { IdCardTick(); } catch { }
            // Input resets the idle clock and ends an automatic AFK or BRB; a manual state is
            // kept.
            if (ActivityNow())
            {
                _lastActive = Time.unscaledTime;
                if (_state != State.Online && _auto) { SetState(State.Online, "", false); Game.Say("Welcome back.", 3.2f); }
            }
            else if (_state == State.Online)
            {
                // Idle minutes since the last input. With AFK 5 and BRB 2: after 2 idle minutes
                // the state becomes BRB, and the branch below upgrades it to AFK at 5. With BRB 5
                // and AFK 3, BRB is never chosen and AFK comes at 3.
                float idle = (Time.unscaledTime - _lastActive) / 60f;
                float afk = AfkMinutes.Value, brb = BrbMinutes.Value;
                // AFK is checked first, so an idle time past both thresholds goes straight to AFK.
                if (afk > 0 && idle >= afk) { SetState(State.Afk, "", true); Game.Say("Auto AFK after " + afk + " min.", 3.2f); }
                else if (brb > 0 && idle >= brb && (afk <= 0 || brb < afk)) { SetState(State.Brb, "", true); Game.Say("Auto BRB after " + brb + " min.", 3.2f); }
            }
            else if (_state == State.Brb && _auto)
            {
                // An automatic BRB is raised to AFK once the AFK threshold passes; a manual BRB is
                // left alone.
                float idle = (Time.unscaledTime - _lastActive) / 60f;
                if (AfkMinutes.Value > 0 && idle >= AfkMinutes.Value) SetState(State.Afk, "", true);
            }

            // Our tag is rewritten every 0.08 s while our own gradient scrolls, otherwise every
            // 0.2 s.
            float refresh = UseGradient.Value && GradientScroll.Value ? 0.08f : 0.20f;
            // _nextApply moves forward before ApplyTag runs, so an exception in it does not retry
            // on every frame.
            if (Time.unscaledTime >= _nextApply) { _nextApply = Time.unscaledTime + refresh; ApplyTag(false); }

            ShareAndApplyOthers();
            // How your name is announced in chat changes with the options and
            // with the name itself (renaming) - keep the game's label in sync.
            if (Time.frameCount % 30 == 0) TagWireTick();
            // Painting comes after the text updates of this Tick, so Paint sees the text ApplyTag
            // and ShareAndApplyOthers just wrote and its range matches.
            AnimateLines();
            PaintTags();
            OwnTagTick();
        }

        /// <summary>
        /// _ownTag is the tag currently revealed; _nextOwn limits OwnTagTick to twice a second.
        /// </summary>
        TMP_Text _ownTag;
        float _nextOwn;

        /// <summary>
        /// Preview your own name tag above your head (ShowOwnNameTag, off by
        /// default). Re-activates the tag's hidden parents, disabled canvases /
        /// texts and faded canvas groups, and remembers what it changed so it
        /// can be undone. Purely local: nobody else sees it.
        /// </summary>
        void OwnTagTick()
        {
            if (Time.unscaledTime < _nextOwn) return;
            _nextOwn = Time.unscaledTime + 0.5f;
            var pc = Game.SelfController();
            // Null when the option is off, there is no local controller or the field is missing. A
            // different tag object, or null, first undoes the previous reveal.
            var tag = ShowOwnTag.Value && pc != null && NameTextField != null ? NameTextField.GetValue(pc) as TMP_Text : null;
            if (tag != _ownTag) OwnTagRestore();
            if (tag == null) return;
            _ownTag = tag;
            try
            {
                // Reveal the whole parent chain (show / alpha / mesh / canvas)…
                for (var tr = tag.transform; tr != null && tr != pc.transform; tr = tr.parent)
                {
                    // Every change made while walking from the tag up to, but not including, the
                    // player root is recorded in _ownHidden, _ownDisabled or _ownGroups, so
                    // OwnTagRestore undoes exactly those.
                    if (!tr.gameObject.activeSelf) { tr.gameObject.SetActive(true); _ownHidden.Add(tr.gameObject); }
                    // Only disabled Canvas and TMP_Text components are switched on; other
                    // behaviours are left as they are.
                    foreach (var b in tr.GetComponents<Behaviour>())
                        if (!b.enabled && (b is Canvas || b is TMP_Text)) { b.enabled = true; _ownDisabled.Add(b); }
                    var grp = tr.GetComponent<CanvasGroup>();
                    // Groups faded below 0.99 are set fully opaque, and the old alpha is stored
                    // with the group.
                    if (grp != null && grp.alpha < 0.99f) { _ownGroups.Add(new KeyValuePair<CanvasGroup, float>(grp, grp.alpha)); grp.alpha = 1f; }
                }
                // …and put the tag on the same layer as another player's tag,
                // remembering the original layer for the restore.
                if (_ownLayer < 0)
                {
                    // Runs until a layer change is made (_ownLayer stays -1 until then). Because
                    // of the break only the first other player with a controller is checked; if
                    // that tag is missing or already on the same layer, nothing changes and the
                    // check repeats next time.
                    foreach (var oi in Game.Players())
                    {
                        if (oi.IsSelf || oi.Controller == null) continue;
                        var other = NameTextField.GetValue(oi.Controller) as TMP_Text;
                        if (other != null && other.gameObject.layer != tag.gameObject.layer)
                        { _ownLayer = tag.gameObject.layer; tag.gameObject.layer = other.gameObject.layer; }
                        break;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Own name tag: " + e.Message); }
        }

        /// <summary>
        /// Reverses the recorded changes: hides the objects again, disables the components,
        /// restores alphas and the layer. Destroyed objects are skipped by the null checks. The
        /// lists and the layer are reset even if restoring throws.
        /// </summary>
        void OwnTagRestore()
        {
            try
            {
                foreach (var g in _ownHidden) if (g != null) g.SetActive(false);
                foreach (var b in _ownDisabled) if (b != null) b.enabled = false;
                foreach (var kv in _ownGroups) if (kv.Key != null) kv.Key.alpha = kv.Value;
                if (_ownTag != null && _ownLayer >= 0) _ownTag.gameObject.layer = _ownLayer;
            }
            catch { }
            _ownHidden.Clear(); _ownDisabled.Clear(); _ownGroups.Clear(); _ownTag = null; _ownLayer = -1;
        }

        /// <summary>
        /// Undo records filled by OwnTagTick; _ownLayer holds the tag's original layer, or -1 when
        /// it was not changed.
        /// </summary>
        readonly List<GameObject> _ownHidden = new List<GameObject>();
        readonly List<Behaviour> _ownDisabled = new List<Behaviour>();
        readonly List<KeyValuePair<CanvasGroup, float>> _ownGroups = new List<KeyValuePair<CanvasGroup, float>>();
        int _ownLayer = -1;

        /// <summary>
        /// Tag text without the gradient colour tags; when the decoration has a
        /// gradient, the name's character range is remembered so the mod can
        /// recolour the mesh directly (the game rewrites its own tag text
        /// regularly).
        /// </summary>
        string TagText(string key, TMP_Text tmp, string baseName, Deco d, string extraState, bool clock)
        {
            // The text is composed without gradient colour tags, so the string on the tag holds
            // the plain name; Paint adds the gradient on the mesh.
            Deco d2 = d.Copy(); d2.Gradient = false;
            string line = Compose(baseName, d2, Time.unscaledTime, extraState, tmp, Clock24h.Value, clock);

            string name = string.IsNullOrEmpty(d.Name) ? baseName : d.Name;
            if (d.Gradient && tmp != null && !string.IsNullOrEmpty(name))
            {
                // The index is searched in the tag-free string because TMP character info counts
                // shown characters, not markup. E.g. "<color=#8FD3FF>[14:05]</color> Max" becomes
                // "[14:05] Max", so name "Max" starts at 8 with length 3.
                string plain = Regex.Replace(line, "<[^>]*>", "");
                int idx = plain.IndexOf(name, StringComparison.Ordinal);
                if (idx >= 0)
                {
                    // Stores tag, exact text, range and deco under the key ("self" or a Steam id);
                    // Paint acts only while the tag still shows this exact text.
                    _fx[key] = new TagFx { Tmp = tmp, Text = line, Start = idx, Len = name.Length, D = d };
                }
                else _fx.Remove(key);
            }
            else
            {
                // No gradient, or no tag or name, removes any earlier job, so Paint stops
                // recolouring that tag.
                _fx.Remove(key);
            }
            return line;
        }

        // ------------------------------ tag gradient -------------------------

        internal static Color GradColor(Deco d, int i, int n, float time)
        {
            // p runs from 0 to 1 across the n characters; e.g. n=5 gives 0, 0.25, 0.5, 0.75, 1,
            // and one character gets 0. Scrolling adds time*Speed.
            float p = n <= 1 ? 0f : (float)i / (n - 1);
            float shift = d.Scroll ? time * d.Speed : 0f;
            if (d.Rainbow)
                return Color.HSVToRGB(Mathf.Repeat(p * 0.85f + shift, 1f), 0.55f, 1f);
            if (d.Scroll)
                p = Mathf.PingPong(p + shift, 1f);
            // Unusable hex strings fall back to magenta and cyan.
            return Color.Lerp(Parse(d.Start, Color.magenta), Parse(d.End, Color.cyan), p);
        }

        /// <summary>
        /// One gradient job: the TMP text, the exact text it was composed as, the name's first
        /// character index and length, and the deco giving the colours.
        /// </summary>
        sealed class TagFx { public TMP_Text Tmp; public string Text; public int Start; public int Len; public Deco D; }
        /// <summary>
        /// Gradient jobs keyed by "self" or a sender's Steam id; _lastApplied keeps the last tag
        /// text written for each other player.
        /// </summary>
        readonly Dictionary<string, TagFx> _fx = new Dictionary<string, TagFx>();
        readonly Dictionary<string, string> _lastApplied = new Dictionary<string, string>();

        /// <summary>
        /// Recolours the four vertices of each visible name character directly in the mesh and
        /// pushes only the colour data, so the text itself stays plain. The alpha of the existing
        /// vertex is kept.
        /// </summary>
        static void Paint(TagFx fx, float time)
        {
            var tmp = fx.Tmp;
            // Skips when the game has replaced the text since TagText composed it, since the
            // stored range would then point at other characters.
            if (tmp == null || tmp.text != fx.Text || !tmp.isActiveAndEnabled) return;
            var info = tmp.textInfo;
            if (info == null || info.characterInfo == null || info.characterCount == 0) return;
            bool dirty = false;
            for (int i = 0; i < fx.Len; i++)
            {
                int ci = fx.Start + i;
                // Stops at the end of the laid-out characters. Invisible characters such as spaces
                // have no quad and are skipped, but still count for the gradient position i.
                if (ci >= info.characterCount || ci >= info.characterInfo.Length) break;
                var ch = info.characterInfo[ci];
                if (!ch.isVisible) continue;
                int mi = ch.materialReferenceIndex;
                int vi = ch.vertexIndex;
                if (mi < 0 || mi >= info.meshInfo.Length) continue;
                var cols = info.meshInfo[mi].colors32;
                // A character quad needs indices vi to vi+3 inside the colour array.
                if (cols == null || vi + 3 >= cols.Length) continue;
                Color32 c = GradColor(fx.D, i, fx.Len, time);
                c.a = cols[vi].a;
                cols[vi] = c; cols[vi + 1] = c; cols[vi + 2] = c; cols[vi + 3] = c;
                dirty = true;
            }
            if (dirty) { try { tmp.UpdateVertexData(TMP_VertexDataUpdateFlags.Colors32); } catch { } }
        }

        /// <summary>
        /// Repaints every job each Tick so scrolling gradients move and colours come back after
        /// mesh rebuilds. Jobs whose TMP object was destroyed are removed after the loop, because
        /// the dictionary cannot change while it is enumerated.
        /// </summary>
        void PaintTags()
        {
            if (_fx.Count == 0) return;
            float time = Time.unscaledTime;
            List<string> dead = null;
            foreach (var kv in _fx)
            {
                if (kv.Value.Tmp == null) { (dead ?? (dead = new List<string>())).Add(kv.Key); continue; }
                Paint(kv.Value, time);
            }
            if (dead != null) foreach (var k in dead) _fx.Remove(k);
        }

        /// <summary>
        /// TMP raises this for any text that changes; only texts that have a gradient job are
        /// repainted, so the gradient returns as soon as their mesh is rebuilt.
        /// </summary>
        void OnTextChanged(UnityEngine.Object obj)
        {
            try
            {
                foreach (var kv in _fx)
                    if (kv.Value.Tmp == obj) Paint(kv.Value, Time.unscaledTime);
            }
            catch { }
        }

        static Color Parse(string hex, Color fallback)
        {
            Color c;
            // Accepts values with or without '#'; null counts as empty and gives the fallback.
            return ColorUtility.TryParseHtmlString("#" + (hex ?? "").TrimStart('#'), out c) ? c : fallback;
        }

        /// <summary>A colour setting without a leading '#', or the fallback for any
        /// value that is not 6 characters long.</summary>
        static string Hex(string h, string fallback)
        {
            // E.g. "#8FD3FF" gives "8FD3FF", while "FFF" gives the fallback.
            h = (h ?? "").TrimStart('#');
            return h.Length == 6 ? h : fallback;
        }

        // ------------------------------ clock -------------------------------

        /// <summary>
        /// Current time at the given UTC offset, as "HH:mm" or "h:mm tt".
        /// </summary>
        public static string ClockText(int offsetMin, bool h24)
        {
            // The offset is reduced modulo 1440 minutes. E.g. offset 120 at 22:30 UTC gives
            // "00:30", or "12:30 AM" in 12-hour form. Invariant culture gives the same digits and
            // AM/PM marker on every machine.
            DateTime u = DateTime.UtcNow.AddMinutes(offsetMin % (24 * 60));
            return h24
                ? u.ToString("HH:mm", CultureInfo.InvariantCulture)
                : u.ToString("h:mm tt", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rich text for a name: gradient (if on), state / status in brackets
        /// and, when requested, the clock in front.
        /// </summary>
        public static string Compose(string baseName, Deco d, float time, string extraState, TMP_Text fontRef = null,
            bool h24 = true, bool clock = false)
        {
            // The override name replaces the real name when it is set.
            string name = string.IsNullOrEmpty(d.Name) ? baseName : d.Name;
            if (d.Gradient && !string.IsNullOrEmpty(name))
            {
                Color a = Parse(d.Start, Color.magenta), b = Parse(d.End, Color.cyan);
                float shift = d.Scroll ? time * d.Speed : 0f;
                var sb = new StringBuilder();
                // Each character gets its own <color> tag, with the same position and colour rules
                // as GradColor. E.g. "Max" from FF0000 to 0000FF gives red, a purple halfway mix,
                // then blue.
                for (int i = 0; i < name.Length; i++)
                {
                    float p = name.Length <= 1 ? 0f : (float)i / (name.Length - 1);
                    Color c;
                    if (d.Rainbow)
                        c = Color.HSVToRGB(Mathf.Repeat(p * 0.85f + shift, 1f), 0.55f, 1f);
                    else
                    {
                        if (d.Scroll) p = Mathf.PingPong(p + shift, 1f);
                        c = Color.Lerp(a, b, p);
                    }
                    sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(c)).Append('>')
                      .Append(name[i]).Append("</color>");
                }
                name = sb.ToString();
            }

            // The first two characters of the setting are the brackets; one character gives only a
            // left bracket, an empty string none. E.g. "()" with state AFK and status "lunch"
            // gives "Name (AFK - lunch)", the bracket part in the status colour.
            string brk = d.Brackets ?? "[]";
            string lb = brk.Length > 0 ? brk.Substring(0, 1) : "";
            string rb = brk.Length > 1 ? brk.Substring(1, 1) : "";
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(extraState)) parts.Add(extraState);
            if (!string.IsNullOrEmpty(d.Status)) parts.Add(d.Status);
            string line = parts.Count > 0
                ? name + " <color=#" + Hex(d.StatusCol, StatusColor) + ">" + lb + string.Join(" - ", parts.ToArray()) + rb + "</color>"
                : name;
            // The clock is added only when the caller asks for it and the deco has one; it goes in
            // front with the same brackets, e.g. "[14:05] Name".
            if (clock && d.HasClock)
                line = "<color=#" + Hex(d.ClockCol, ClockColor) + ">" + lb + ClockText(d.OffsetMin, h24) + rb + "</color> " + line;
            return line;
        }

        // --------------------------- status line ---------------------------

        string BuildHudInfo()
        {
            // The line above the HUD name: the clock when ShowClock is on, and AFK/BRB plus
            // status, each bracketed in its colour and joined by a grey bar. It is empty when
            // neither applies, which hides the line.
            Deco d = OwnDeco();
            string extra = _state == State.Afk ? "AFK" : (_state == State.Brb ? "BRB" : "");
            var parts = new List<string>();
            string brk = d.Brackets ?? "[]";
            string lb = brk.Length > 0 ? brk.Substring(0, 1) : "";
            string rb = brk.Length > 1 ? brk.Substring(1, 1) : "";
            if (d.HasClock && ShowClock.Value) parts.Add("<color=#" + Hex(d.ClockCol, ClockColor) + ">" + lb + ClockText(d.OffsetMin, Clock24h.Value) + rb + "</color>");
            string statusLine = string.Join(" - ", new[] { extra, d.Status }.Where(x => !string.IsNullOrEmpty(x)).ToArray());
            if (statusLine.Length > 0) parts.Add("<color=#" + Hex(d.StatusCol, StatusColor) + ">" + lb + statusLine + rb + "</color>");
            return string.Join("  <color=#9a8a80>|</color>  ", parts.ToArray());
        }

        /// <summary>Plain name with the slot's colour gradient.</summary>
        string BuildHud(TMPro.TMP_Text fontRef)
        {
            Deco d = OwnDeco();
            // OwnDeco returns a new object, so clearing these fields affects nothing else.
            d.HasClock = false; d.Status = ""; // the HUD slot shows only the gradient name
            return Compose(Game.SelfName(), d, Time.unscaledTime, "", fontRef, true, false);
        }

        /// <summary>
        /// Clock / status as its own line above the HUD name, in the HUD's font.
        /// Created on first use and hidden while the text is empty.
        /// </summary>
        void SetInfo(TMPro.TMP_Text hud, string text)
        {
            // Without a HUD text nothing is drawn, and the info object is not created until there
            // is text to show.
            if (hud == null) return;
            if (_info == null)
            {
                if (string.IsNullOrEmpty(text)) return;
                var go = new GameObject("TogetherPlus_Info", typeof(RectTransform));
                go.transform.SetParent(hud.transform, false);
                var r = (RectTransform)go.transform;
                // Anchored to the top edge of the HUD text with its pivot at the bottom, so it
                // sits just above it. Height is 70% of the HUD font size but at least 14, font
                // size 62% but at least 8; e.g. a font of 30 gives height 21 and size 18.6.
                r.anchorMin = new Vector2(0f, 1f);
                r.anchorMax = new Vector2(1f, 1f);
                r.pivot = new Vector2(0.5f, 0f);
                r.anchoredPosition = new Vector2(0f, -1f);
                r.sizeDelta = new Vector2(0f, Mathf.Max(14f, hud.fontSize * 0.7f));
                var t = go.AddComponent<TextMeshProUGUI>();
                t.font = hud.font; t.fontSharedMaterial = hud.fontSharedMaterial;
                t.fontSize = Mathf.Max(8f, hud.fontSize * 0.62f);
                t.richText = true;
                t.raycastTarget = false;
                t.enableWordWrapping = false;
                t.overflowMode = TextOverflowModes.Overflow;
                t.horizontalAlignment = hud.horizontalAlignment;
                t.verticalAlignment = VerticalAlignmentOptions.Bottom;
                t.color = hud.color;
                _info = t;
            }
            if (_info.text != text) _info.text = text;
            _info.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        string BuildTag(TMPro.TMP_Text fontRef)
        {
            Deco d = OwnDeco();
            string extra = _state == State.Afk ? "AFK" : (_state == State.Brb ? "BRB" : "");
            // Used by ApplyTag only when there is no HUD text; its result then only decides
            // whether anything counts as decorated.
            return Compose(Game.SelfName(), d, Time.unscaledTime, extra, fontRef, Clock24h.Value, true);
        }

        /// <summary>
        /// Writes our decoration to the HUD name, the info line and our own name tag. With
        /// restore=true it writes the plain name and an empty info line instead.
        /// </summary>
        void ApplyTag(bool restore)
        {
            string baseName = Game.SelfName();
            TMPro.TMP_Text hud = null;
            // The UI manager may not exist yet; any error leaves hud null and only the tag is
            // handled.
            try { hud = MonoSingleton<UIManager>.I != null ? MonoSingleton<UIManager>.I.PlayerText : null; } catch { }
            var pc = Game.SelfController();
            TMP_Text tag = pc != null && NameTextField != null ? NameTextField.GetValue(pc) as TMP_Text : null;
            string line = restore ? baseName : (hud != null ? BuildHud(hud) : BuildTag(tag));
            string info = restore ? "" : BuildHudInfo();

            // Leaves early when nothing is decorated now and nothing was before, so plain names
            // are not rewritten on every Tick.
            if (!restore && !_applied && line == baseName && info.Length == 0) return;
            try { SetInfo(hud, info); } catch { }
            try { if (hud != null && hud.text != line) hud.text = line; } catch { }
            if (tag != null)
            {
                string show = baseName;
                // Restoring drops the "self" gradient job, so Paint stops recolouring the plain
                // name.
                if (restore) _fx.Remove("self");
                else show = TagText("self", tag, baseName, OwnDeco(),
                    _state == State.Afk ? "AFK" : (_state == State.Brb ? "BRB" : ""), true);
                if (tag.text != show) tag.text = show;
            }
            // Remembers whether a decoration is on screen now, for the early exit check next time.
            _applied = !restore && (line != baseName || info.Length > 0);
        }

        // ------------------------------ network -----------------------------

        string _lastSig = "";
        /// <summary>
        /// Send timing: _nextScan checks once per second. _nextSend keeps 3 s between sends, and
        /// _resendAt delays the send after a join by 5 s. _nextPeriodic repeats a non-default
        /// payload every 30 s, the first time at 20 s. _everSent allows a "D|-" only after a real
        /// payload went out.
        /// </summary>
        float _nextSend;
        float _nextOthers;
        float _nextScan;
        int _lastCount;
        bool _pendingSend;
        bool _everSent;
        float _resendAt = -1f;
        float _nextPeriodic = 20f;

        /// <summary>
        /// '|' separates payload fields and '&lt;' '&gt;' would open rich-text tags, so '|' becomes
        /// '/' and the brackets are removed; null becomes empty. E.g. "a|b&lt;i&gt;" gives "a/bi".
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace("|", "/").Replace("<", "").Replace(">", ""); }

        /// <summary>
        /// Field order, which OnDecoration reads by index: 1 gradient, 2 start, 3 end, 4 scroll, 5
        /// speed, 6 name, 7 status, 8 brackets, 9 rainbow, 10 clock offset or empty, 11 clock
        /// colour, 12 status colour.
        /// </summary>
        string Payload()
        {
            Deco d = OwnDeco();
            // status line for others: shown in chat next to our name and on our tag
            d.Status = StatusLine();
            // A default deco is sent as "D|-", which tells receivers to drop our entry.
            if (d.IsDefault) return "D|-";
            return "D|"
                + (d.Gradient ? "1" : "0") + "|"
                + Clean(d.Start) + "|" + Clean(d.End) + "|"
                + (d.Scroll ? "1" : "0") + "|"
                + d.Speed.ToString("0.##", CultureInfo.InvariantCulture) + "|"
                + Clean(d.Name) + "|"
                + Clean(d.Status) + "|"
                + Clean(d.Brackets) + "|"
                + (d.Rainbow ? "1" : "0") + "|"
                + (d.HasClock ? d.OffsetMin.ToString(CultureInfo.InvariantCulture) : "") + "|"
                + Clean(d.ClockCol) + "|"
                + Clean(d.StatusCol);
        }

        /// <summary>Another player's decoration message ("D|..." or "D|-" to clear it).</summary>
        public void OnDecoration(string sender, string[] p)
        {
            // Ignores an empty sender and our own message coming back.
            if (string.IsNullOrEmpty(sender) || sender == GtNet.SelfSteamId()) return;
            if (p.Length < 2 || p[1] == "-")
            {
                Others.Remove(sender);
                return;
            }
            // Fields 1 to 8 are required; 9 to 12 are optional, so a shorter message still parses
            // and keeps the defaults for the rest.
            if (p.Length < 9) return;
            float speed;
            // If parsing fails, speed is 0; that and any non-positive value become 0.4.
            float.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out speed);
            Others[sender] = new Deco
            {
                Gradient = p[1] == "1",
                Start = Clean(p[2]), End = Clean(p[3]),
                Scroll = p[4] == "1",
                Speed = speed <= 0f ? 0.4f : speed,
                Name = Clean(p[6]), Status = Clean(p[7]), Brackets = Clean(p[8]),
                Rainbow = p.Length > 9 && p[9] == "1"
            };
            // The colours are taken only when both are present; otherwise Deco's defaults stay.
            if (p.Length > 12) { Others[sender].ClockCol = Clean(p[11]); Others[sender].StatusCol = Clean(p[12]); }
            int off;
            // An empty or non-numeric field 10 means the sender shares no clock.
            if (p.Length > 10 && int.TryParse(p[10], NumberStyles.Integer, CultureInfo.InvariantCulture, out off))
            {
                var d = Others[sender];
                d.HasClock = true;
                d.OffsetMin = off;
            }
        }

        /// <summary>
        /// Send our decoration whenever it changes (plus a slow periodic repeat),
        /// and regularly refresh other TogetherPlus players' tags so their
        /// gradient can scroll.
        /// </summary>
        void ShareAndApplyOthers()
        {
            // Once per second: compare the current payload with the last one and decide whether a
            // send is due.
            if (Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + 1f;
                string sig = Payload();
                int count = Game.Players().Count;
                if (sig != _lastSig) { _lastSig = sig; _pendingSend = true; }
                if (sig != "D|-" && Time.unscaledTime >= _nextPeriodic)
                {
                    _nextPeriodic = Time.unscaledTime + 30f;
                    _pendingSend = true;
                }
                // a new player joined: resend so they see you
                if (count > _lastCount) { _pendingSend = true; _resendAt = Time.unscaledTime + 5f; }
                _lastCount = count;
                // Sends only when someone else is in the session (count above 1), at most every 3
                // s, and after any join delay. "D|-" goes out only if a real payload was sent
                // before, so a player who never decorated sends nothing.
                if (_pendingSend && count > 1 && Time.unscaledTime >= _nextSend)
                {
                    if (_resendAt < 0 || Time.unscaledTime >= _resendAt)
                    {
                        if (sig != "D|-" || _everSent)
                        {
                            GtNet.Send(sig);
                            _everSent = sig != "D|-";
                        }
                        // The pending flag is cleared even when a "D|-" is skipped.
                        _pendingSend = false; _resendAt = -1f;
                        _nextSend = Time.unscaledTime + 3f;
                    }
                }
            }

            // Others' tags refresh every 0.1 s when any received gradient scrolls, otherwise every
            // 0.5 s.
            bool hasScroll = false;
            foreach (var d in Others.Values) if (d.Gradient && d.Scroll) { hasScroll = true; break; }
            if (!ShowOthers.Value || Time.unscaledTime < _nextOthers) return;
            _nextOthers = Time.unscaledTime + (hasScroll ? 0.10f : 0.5f);

            foreach (var info in Game.Players())
            {
                // Players are matched to received decos by Steam id; a player with no id or no
                // received deco keeps the game's own tag.
                if (info.IsSelf || info.Controller == null || string.IsNullOrEmpty(info.SteamId)) continue;
                Deco d;
                if (!Others.TryGetValue(info.SteamId, out d)) continue;
                var tag = NameTextField != null ? NameTextField.GetValue(info.Controller) as TMP_Text : null;
                if (tag == null) continue;
                // ShowOthersClock allows the clock, and the received deco's HasClock decides
                // whether one exists.
                string line = TagText(info.SteamId, tag, info.Name, d, "", ShowOthersClock.Value);
                if (tag.text != line) tag.text = line;
                _lastApplied[info.SteamId] = line;
            }
        }

        /// <summary>
        /// Deco for chat rendering. It is null when chat decoration is off, the id is empty, our
        /// own deco is default, or nothing was received from that player. Our own status here
        /// includes AFK, BRB or DND via StatusLine.
        /// </summary>
        public Deco DecoFor(string steamId)
        {
            if (!ShowInChat.Value || string.IsNullOrEmpty(steamId)) return null;
            if (steamId == GtNet.SelfSteamId())
            {
                Deco d = OwnDeco();
                d.Status = StatusLine();
                return d.IsDefault ? null : d;
            }
            Deco o;
            return Others.TryGetValue(steamId, out o) ? o : null;
        }

        public string ChatName(string steamId, string name)
        {
            Deco d = DecoFor(steamId);
            // No font and clock=false, so chat names never carry the clock; the state is already
            // inside d.Status.
            return d == null ? name : Compose(name, d, Time.unscaledTime, "", null);
        }

        /// <summary>
        /// A chat text holding a decorated name: Cur is the name as currently written in it, Base
        /// the plain name used to compose it again.
        /// </summary>
        sealed class ChatLine { public TMP_Text Tmp; public string Cur; public string Base; public string SteamId; }
        readonly List<ChatLine> _lines = new List<ChatLine>();
        float _nextLines;

        public void RegisterLine(TMP_Text tmp, string current, string baseName, string steamId)
        {
            _lines.Add(new ChatLine { Tmp = tmp, Cur = current, Base = baseName, SteamId = steamId });
            // Only the 25 newest lines are tracked; the oldest is dropped.
            if (_lines.Count > 25) _lines.RemoveAt(0);
        }

        /// <summary>
        /// Re-renders the names in recent chat lines whose sender has a
        /// scrolling gradient; lines whose name can no longer be found are
        /// dropped.
        /// </summary>
        void AnimateLines()
        {
            // Runs every 0.1 s; the loop goes backwards so RemoveAt does not skip entries.
            if (_lines.Count == 0 || Time.unscaledTime < _nextLines) return;
            _nextLines = Time.unscaledTime + 0.1f;
            for (int i = _lines.Count - 1; i >= 0; i--)
            {
                var cl = _lines[i];
                if (cl.Tmp == null) { _lines.RemoveAt(i); continue; }
                Deco d = DecoFor(cl.SteamId);
                if (d == null || !d.Gradient || !d.Scroll) continue;
                string now = ChatName(cl.SteamId, cl.Base);
                if (now == cl.Cur) continue;
                string text = cl.Tmp.text;
                // The old name string is found and replaced in place, keeping the rest of the
                // message. If it is no longer in the text, the line stops being tracked.
                int idx = text.IndexOf(cl.Cur, StringComparison.Ordinal);
                if (idx < 0) { _lines.RemoveAt(i); continue; }
                cl.Tmp.text = text.Substring(0, idx) + now + text.Substring(idx + cl.Cur.Length);
                cl.Cur = now;
            }
        }

        // ------------------- let everyone else see our name/status -------------------

        string _lastTagWire;
        float _tagWireAt = -1f;

        /// <summary>
        /// Rich-text variant of our real name (static gradient + status line)
        /// for players without the mod. null = nothing to add, or the name
        /// itself contains rich-text brackets, or the result is too long.
        /// </summary>
        public string WireName(string realName)
        {
            // Names that already hold '<' or '>' are left alone, so the added tags cannot mix with
            // them.
            if (!Enabled.Value || !NameForEveryone.Value || string.IsNullOrEmpty(realName)
                || realName.IndexOf('<') >= 0 || realName.IndexOf('>') >= 0) return null;
            Deco d = OwnDeco();
            string line = StatusLine();
            if (!d.Gradient && line.Length == 0) return null;

            var sb = new StringBuilder();
            for (int i = 0, n = realName.Length; i < n; i++)
            {
                // Without a gradient the name is appended once and the loop ends; only the status
                // part is added.
                if (!d.Gradient) { sb.Append(realName); break; }
                // No time shift: this text is sent once and is not animated.
                float p = n <= 1 ? 0f : (float)i / (n - 1);
                Color c = d.Rainbow
                    ? Color.HSVToRGB(Mathf.Repeat(p * 0.85f, 1f), 0.55f, 1f)
                    : Color.Lerp(Parse(d.Start, Color.magenta), Parse(d.End, Color.cyan), p);
                // Uses the short <#RRGGBB> form, closed after each character.
                sb.Append("<#").Append(ColorUtility.ToHtmlStringRGB(c)).Append('>').Append(realName[i]).Append("</color>");
            }
            if (line.Length > 0)
            {
                string brk = d.Brackets ?? "[]";
                string lb = brk.Length > 0 ? brk.Substring(0, 1) : "";
                string rb = brk.Length > 1 ? brk.Substring(1, 1) : "";
                sb.Append(" <#").Append(Hex(d.StatusCol, StatusColor)).Append('>').Append(lb).Append(line).Append(rb).Append("</color>");
            }
            // Each coloured letter costs 18 characters, so a 20-letter name takes 360 and leaves
            // room for the status; anything over 600 returns null.
            return sb.Length > 600 ? null : sb.ToString();
        }

        /// <summary>
        /// Static gradient over a plain text (spaces left uncoloured).
        /// null = gradient off or the result is too long.
        /// </summary>
        public string TagWire(string plain)
        {
            // Unlike WireName, this needs the gradient on; a status alone gives null.
            if (!Enabled.Value || !NameForEveryone.Value || !UseGradient.Value || string.IsNullOrEmpty(plain)) return null;
            Deco d = OwnDeco();
            var sb = new StringBuilder();
            for (int i = 0, n = plain.Length; i < n; i++)
            {
                float p = n <= 1 ? 0f : (float)i / (n - 1);
                Color c = d.Rainbow
                    ? Color.HSVToRGB(Mathf.Repeat(p * 0.85f, 1f), 0.55f, 1f)
                    : Color.Lerp(Parse(d.Start, Color.magenta), Parse(d.End, Color.cyan), p);
                // Spaces get no tag, but they still count for the position p. Other characters
                // open a new <#RRGGBB> tag without closing the last, so each colour runs until the
                // next one. E.g. "Al B" gives <#..>A<#..>l <#..>B.
                if (plain[i] == ' ') sb.Append(' ');
                else sb.Append("<#").Append(ColorUtility.ToHtmlStringRGB(c)).Append('>').Append(plain[i]);
            }
            // Each letter costs 10 characters, so 30 letters give about 300; anything over 900
            // returns null.
            return sb.Length > 900 ? null : sb.ToString();
        }

        /// <summary>Gradient name for IMGUI labels (spaces left uncoloured).</summary>
        public static string ImguiName(string plain, Deco d, float time)
        {
            // Returns the text unchanged when no gradient applies; otherwise colours each
            // non-space character through GradColor, including scrolling at the given time.
            if (d == null || !d.Gradient || string.IsNullOrEmpty(plain)) return plain;
            var sb = new StringBuilder();
            for (int i = 0, n = plain.Length; i < n; i++)
            {
                if (plain[i] == ' ') sb.Append(' ');
                else sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(GradColor(d, i, n, time))).Append('>').Append(plain[i]).Append("</color>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// When our gradient name changes, push our player info to the game
        /// again a moment later so its own label picks up the change.
        /// </summary>
        void TagWireTick()
        {
            try
            {
                // Builds the gradient from the game's stored player name and compares it with the
                // last one seen. The first call only records it, so nothing is pushed at startup.
                var data = MonoSingleton<DataManager>.I;
                if (data == null || data.PlayerData == null) return;
                string wire = TagWire(Game.Strip(data.PlayerData.Name ?? "").Trim()) ?? "";
                if (_lastTagWire == null) { _lastTagWire = wire; return; }
                // A change arms a push 2.5 s later; another change in that window moves it back
                // again.
                if (wire != _lastTagWire) { _lastTagWire = wire; _tagWireAt = Time.unscaledTime + 2.5f; }
                if (_tagWireAt > 0f && Time.unscaledTime >= _tagWireAt)
                {
                    _tagWireAt = -1f;
                    var chat = Game.Chat;
                    var cust = chat != null ? chat.MainCustomizationController : null;
                    // Asks the game to send our player info again with a default RPCInfo, so its
                    // label is rebuilt with the current name.
                    if (cust != null) cust.UpdatePlayerInfo(data.PlayerData.GetPlayerIdInfo(), default(PurrNet.RPCInfo));
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Tag wire: " + e.Message); }
        }

        /// <summary>State label as it goes to the others (AFK / BRB / DND).</summary>
        public string StateLabel()
        {
            // AFK and BRB come before DND; DND is reported only when the DND feature is active and
            // its ShowStatus option is on.
            if (_state == State.Afk) return "AFK";
            if (_state == State.Brb) return "BRB";
            var d = Plugin.Get<DndFeature>();
            return DndFeature.Active && d != null && d.ShowStatus.Value ? "DND" : "";
        }

        string StatusLine()
        {
            // Joins the state label and the text with " - ", skipping empty parts; a manual
            // AFK/BRB text replaces the custom status. E.g. BRB with "coffee" gives "BRB -
            // coffee", and online with status "busy|work" gives "busy/work".
            return string.Join(" - ", new[] { StateLabel(), Clean(string.IsNullOrEmpty(_stateText) ? (CustomStatus.Value ?? "") : _stateText).Trim() }
                .Where(x => !string.IsNullOrEmpty(x)).ToArray());
        }

        public Deco OwnDeco()
        {
            // Built new from config on every call, so callers may change the returned object.
            Deco d = new Deco
            {
                Gradient = UseGradient.Value,
                Rainbow = GradientRainbow.Value,
                Scroll = GradientScroll.Value,
                Speed = GradientSpeed.Value,
                Start = GradientStart.Value,
                End = GradientEnd.Value,
                Brackets = Brackets.Value,
                HasClock = ShowClock.Value,
                OffsetMin = LocalOffsetMin(),
                ClockCol = ClockHex.Value,
                StatusCol = StatusHex.Value,
                Name = DisplayNameOverride.Value ?? "",
                Status = string.IsNullOrEmpty(_stateText) ? (CustomStatus.Value ?? "") : _stateText
            };
            return d;
        }

        static int LocalOffsetMin()
        {
            try
            {
                // Offset of the local time zone at this moment, so daylight saving counts; e.g.
                // UTC+5:30 gives 330. Any error gives 0, which shows UTC.
                var o = System.TimeZoneInfo.Local.GetUtcOffset(System.DateTime.Now);
                return (int)o.TotalMinutes;
            }
            catch { return 0; }
        }
    }
}
