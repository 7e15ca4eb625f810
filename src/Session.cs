/*
 * Provides four pieces of in-game behaviour that share helpers such as Game, GtNet and the config
 * entries: rows in the settings menu that edit config values, a timed do-not-disturb switch,
 * private messages with a host announcement banner, and a moderation log kept in a text file. Each
 * Feature binds its settings once, is polled through Tick every frame, and draws through DrawHUD
 * during OnGUI. Messages travel as '|'-separated strings over GtNet, with a leading "P" for
 * private messages and "H" for the announcement. Receivers split these strings and filter them by
 * Steam id. Do-not-disturb keeps its end time in a static field, so the message code can read
 * DndFeature.Active to mute its sounds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using PurrNet;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TogetherPlus
{
    // ---------------------------------------------------------------------
    // Menu: one settings row per config entry.
    // ---------------------------------------------------------------------
    internal sealed partial class MenuUI
    {
        /// <summary>
        /// Draws one settings row and writes the value back only when the user changed it. The
        /// control depends on the entry's type and its acceptable values: a switch for bool, a
        /// ranged number row for float or int, a cycling button for a string list, and a text field
        /// with an Apply button for anything else.
        /// </summary>
        private void DrawEntry(ConfigEntryBase e)
        {
            GUILayout.BeginHorizontal();
            GL(e.Definition.Key, _label, GUILayout.Width(200f));
            Type t = e.SettingType;
            // Section plus key identifies the row for NumberRow and for the text buffers. Two
            // entries with the same key in different sections therefore keep separate state.
            string key = e.Definition.Section + "/" + e.Definition.Key;
            if (t == typeof(bool))
            {
                ConfigEntry<bool> c = (ConfigEntry<bool>)e;
                bool v = Switch(c.Value);
                // The value is assigned only on a change, so the entry is not set again on every
                // frame the menu is drawn.
                if (v != c.Value) { c.Value = v; }
            }
            else if (t == typeof(float) && e.Description.AcceptableValues is AcceptableValueRange<float> fr)
            {
                ConfigEntry<float> c = (ConfigEntry<float>)e;
                float v = NumberRow(key, c.Value, fr.MinValue, fr.MaxValue, StepFor(fr.MinValue, fr.MaxValue));
                // Approximately stops float noise from the slider from counting as an edit, so a
                // value that did not really move is not written back.
                if (!Mathf.Approximately(v, c.Value)) { c.Value = v; }
            }
            else if (t == typeof(int) && e.Description.AcceptableValues is AcceptableValueRange<int> ir)
            {
                ConfigEntry<int> c = (ConfigEntry<int>)e;
                // NumberRow works in floats, so the result is rounded back to an int with step 1.
                // For example, 7.6 becomes 8.
                int v = Mathf.RoundToInt(NumberRow(key, c.Value, ir.MinValue, ir.MaxValue, 1f));
                if (v != c.Value) { c.Value = v; }
            }
            else if (t == typeof(string) && e.Description.AcceptableValues is AcceptableValueList<string> sl)
            {
                ConfigEntry<string> c = (ConfigEntry<string>)e;
                string[] opts = sl.AcceptableValues;
                if (Btn(L.T(c.Value) + "  >", 170f))
                {
                    // Moves to the next option and wraps at the end. With three options and the
                    // current one at index 2, (2+1)%3 gives 0. If the current value is not in the
                    // list, IndexOf returns -1 and the button jumps to the first option.
                    c.Value = opts[(Array.IndexOf(opts, c.Value) + 1) % opts.Length];
                }
            }
            else
            {
                string cur = e.GetSerializedValue();
                // Keys that contain "oauth" or "webhook", in any case, are drawn as a masked
                // password field instead of plain text.
                bool secret = e.Definition.Key.IndexOf("oauth", StringComparison.OrdinalIgnoreCase) >= 0
                              || e.Definition.Key.IndexOf("webhook", StringComparison.OrdinalIgnoreCase) >= 0;
                string b;
                // The buffer holds the text being edited across frames. Without it, the field
                // would reset to the stored value every frame and typing would be lost.
                if (!_buffers.TryGetValue(key, out b)) { b = cur; }
                string nb = secret ? GUILayout.PasswordField(b, '\u2022', GUILayout.Width(250f)) : GUILayout.TextField(b, GUILayout.Width(250f));
                _buffers[key] = nb;
                // Apply appears only while the edited text differs from the serialized value.
                if (nb != cur && Btn("Apply", 60f, _btnOn))
                {
                    // SetSerializedValue may reject text it cannot parse. In that case a short
                    // error is shown instead of letting the exception end the GUI pass.
                    try { e.SetSerializedValue(nb); }
                    catch { Game.Say("<color=#f28b82>Invalid value for " + e.Definition.Key + "</color>", 3.2f); }
                    // The buffer is dropped whether or not the apply worked, so the next frame
                    // shows the stored value again.
                    _buffers.Remove(key);
                }
            }
            GUILayout.EndHorizontal();
        }
    }

    // ---------------------------------------------------------------------
    // Do not disturb - mod sounds and pop-ups off for a while, and
    // "DND" shown as status until it wears off or is switched off.
    // ---------------------------------------------------------------------
    internal sealed class DndFeature : Feature
    {
        /// <summary>
        /// Minutes is the default length. ShowStatus and Key are the other settings. _wasActive
        /// holds last frame's state, which Tick uses to spot a natural expiry.
        /// </summary>
        public ConfigEntry<float> Minutes;
        public ConfigEntry<bool> ShowStatus;
        public ConfigEntry<KeyCode> Key;
        private bool _wasActive;
        /// <summary>
        /// Static end time in unscaled seconds, with -1 meaning off. Active and MinutesLeft read it
        /// without an instance, so other features can check do-not-disturb directly.
        /// </summary>
        private static float _until = -1f;

        public override string Id { get { return "DoNotDisturb"; } }
        public override string Title { get { return "Do not disturb"; } }
        public override string Description { get { return "All mod sounds muted (ambience, campfire, alerts) and no pop-ups for a while, \"DND\" is shown as your status."; } }

        /// <summary>
        /// Uses unscaledTime, so a paused or slowed time scale does not stretch the duration.
        /// </summary>
        public static bool Active { get { return _until > 0f && Time.unscaledTime < _until; } }

        /// <summary>
        /// With _until 1800 seconds ahead of now, this gives 30. When the mode is inactive it is
        /// always 0.
        /// </summary>
        public static float MinutesLeft { get { return Active ? (_until - Time.unscaledTime) / 60f : 0f; } }

        protected override void BindSettings(ConfigFile cfg)
        {
            Minutes = BindRange(cfg, "Minutes", 60f, 5f, 480f, "How long do not disturb stays on before it ends by itself.");
            ShowStatus = Bind(cfg, "ShowAsStatus", true, "Show \"DND\" as your status while it is on (also in the chat of players without the mod).");
            Key = Bind(cfg, "Key", KeyCode.None, "Key that switches do not disturb on / off (None = only /dnd and the menu).");
        }

        /// <summary>
        /// A positive minutes argument overrides the configured length. For example, Set(true, 90)
        /// puts _until at now + 5400 seconds. Turning on again while active restarts the timer.
        /// </summary>
        public void Set(bool on, float minutes = -1f)
        {
            if (on)
            {
                _until = Time.unscaledTime + 60f * (minutes > 0f ? minutes : Minutes.Value);
                Game.Notify("<color=#c58af9>[TP]</color> Do not disturb is on for " + Mathf.RoundToInt(MinutesLeft) + " min. /dnd off ends it.");
            }
            else
            {
                // Turning off prints a notice only when the mode was actually running, so /dnd off
                // while already off stays quiet.
                bool was = Active;
                _until = -1f;
                if (was)
                {
                    Game.Notify("<color=#c58af9>[TP]</color> Do not disturb is off.");
                }
            }
        }

        public void Toggle() { Set(!Active); }

        public override void OnDisabled() { _until = -1f; }

        public override void Tick()
        {
            // The hotkey is ignored while typing in chat or while the menu is open, so the key can
            // still be typed as text.
            if (Key.Value != KeyCode.None && !Game.IsTyping() && !MenuUI.IsOpen && Input.GetKeyDown(Key.Value))
            {
                Toggle();
            }
            // A natural expiry is the only case where Active drops while _until is still positive,
            // because Set(false) and OnDisabled set _until to -1. Those two paths therefore never
            // produce this second notice.
            if (_wasActive && !Active && _until > 0f)
            {
                // Wears off on its own.
                _until = -1f;
                Game.Notify("<color=#c58af9>[TP]</color> Do not disturb has ended.");
            }
            _wasActive = Active;
        }

        /// <summary>
        /// Draws a clickable pill at the right edge while the mode is active, hidden during
        /// screenshots. Its width is the measured text plus 26 units of padding. The y position
        /// comes from Hud.TakeRight.
        /// </summary>
        public override void DrawHUD()
        {
            if (!Active || ScreenshotFeature.Active) { return; }
            // CeilToInt rounds up, so 0.2 minutes left still shows as 1 min instead of 0.
            string s = L.T("Do not disturb  \u00b7  ") + Mathf.CeilToInt(MinutesLeft) + " min";
            GUIStyle st = GameSkin.Text(Hud.F(13), GameSkin.Line, true, TextAnchor.MiddleCenter);
            float w = st.CalcSize(new GUIContent(s)).x + 26f;
            float h = 26f * Hud.S;
            Rect r = new Rect(Screen.width - w - 16f, Hud.TakeRight(h), w, h);
            GameSkin.Box(r, new Color(0.86f, 0.78f, 0.95f, 0.95f), 10);
            GUI.Label(r, s, st);
            if (r.Contains(Event.current.mousePosition))
            {
                UiBlock.Hover = true;
                // A left click on the pill turns the mode off. The event is consumed so nothing
                // drawn after this receives the same click.
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0)
                {
                    Set(false);
                    Event.current.Use();
                }
            }
        }

        // ---------------------------------------------------------------
        // /dnd
        // ---------------------------------------------------------------
        public static void RegisterCommands()
        {
            // The /dnd command accepts "off", a number of minutes, or nothing. Any argument that
            // is neither "off" nor a number falls through to a toggle.
            Commands.Add(new Command
            {
                Name = "dnd",
                Usage = "/dnd [minutes|off]",
                Description = "Do not disturb: no sounds and no pop-ups, \"DND\" as status.",
                Complete = a => a.Length <= 1 ? new[] { "off", "30", "60", "120" } : null,
                Run = a =>
                {
                    DndFeature f = Plugin.Get<DndFeature>();
                    // The command does nothing except print a hint unless the feature is enabled
                    // in the menu.
                    if (f == null || !f.Enabled.Value) { Game.Say("Turn \"Do not disturb\" on in the Features tab first.", 3.2f); return; }
                    if (a.Length > 0 && a[0].Equals("off", StringComparison.OrdinalIgnoreCase)) { f.Set(false); return; }
                    float m;
                    // A comma is turned into a dot and the text is parsed with the invariant
                    // culture, so "0,5" and "0.5" both read as 0.5.
                    if (a.Length > 0 && float.TryParse(a[0].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out m))
                    {
                        // The clamp here is 1 to 1440 minutes, which is wider than the 5 to 480
                        // range of the setting. For example, "0,5" becomes 1 minute.
                        f.Set(true, Mathf.Clamp(m, 1f, 1440f));
                        return;
                    }
                    f.Toggle();
                },
            });
        }
    }

    // ---------------------------------------------------------------------
    // Private messages (/msg, /r) and the host's announcement banner.
    // ---------------------------------------------------------------------
    internal sealed class MessagesFeature : Feature
    {
        /// <summary>
        /// The ConfigEntry fields are user settings. _lastFrom is the Steam id that /r answers.
        /// _hostText is the last announcement received from the host, and _dismissed is the text
        /// the user closed.
        /// </summary>
        public ConfigEntry<bool> PmSound;
        public ConfigEntry<bool> ShowBanner;
        public ConfigEntry<bool> AnnounceToAll;
        public ConfigEntry<bool> AutoReply;
        public ConfigEntry<bool> AutoReplyAfk, AutoReplyDnd;
        public ConfigEntry<string> Announcement;
        public ConfigEntry<string> AutoReplyText, AutoReplyDndText;
        private string _lastFrom;
        private string _hostText = string.Empty;
        private string _dismissed = string.Empty;
        /// <summary>
        /// Times in unscaled seconds for the host's next periodic resend and its next join scan.
        /// </summary>
        private float _nextHostSend, _nextScan;
        /// <summary>
        /// _seen and _baseline track which players the host has already counted, so that new
        /// joiners can be detected. _baseline &lt; 0 means no scan has happened since the lobby was
        /// last empty.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>();
        private float _baseline = -1f;
        private static GUIStyle _oneLine;

        public override string Id { get { return "Messages"; } }
        public override string Title { get { return "Messages"; } }
        public override string Description { get { return "Private messages (/msg) and the host's lobby announcement."; } }

        protected override void BindSettings(ConfigFile cfg)
        {
            PmSound = Bind(cfg, "PrivateMessageSound", true, "Play a sound when you get a private message.");
            ShowBanner = Bind(cfg, "ShowAnnouncement", true, "Show the host's announcement as a banner at the top of the screen.");
            Announcement = Bind(cfg, "Announcement", string.Empty, "Host: announcement shown at the top for everybody with the mod (also /announce).");
            AutoReply = Bind(cfg, "AutoReply", true, "Answer private messages and friend messages automatically while you are away (each person at most every 10 minutes).");
            AutoReplyAfk = Bind(cfg, "AutoReplyWhenAfk", true, "Automatic answer while you are AFK or BRB.");
            AutoReplyDnd = Bind(cfg, "AutoReplyWhenDnd", true, "Automatic answer while do not disturb is on.");
            AutoReplyText = Bind(cfg, "AutoReplyText", "I'm away right now - I'll answer when I'm back.", "Answer while you are AFK / BRB.");
            AutoReplyDndText = Bind(cfg, "AutoReplyDndText", "I'm focusing right now (do not disturb) - I'll answer later.", "Answer while do not disturb is on.");
            AnnounceToAll = Bind(cfg, "AnnouncementInChat", true,
                "Host: also post the announcement in the chat when it changes and when somebody joins, so players without the mod read it.");
        }

        /// <summary>
        /// '|' is the field separator of the wire messages, so it is replaced with '/'. Line breaks
        /// become spaces so the text stays on one chat line. Null becomes empty.
        /// </summary>
        private static string Clean(string s) { return (s ?? string.Empty).Replace("|", "/").Replace("\n", " ").Replace("\r", " ").Trim(); }

        // ---------------------------------------------------------------
        // Private messages
        // ---------------------------------------------------------------
        public void SendPm(PlayerInfo to, string text)
        {
            text = Clean(text);
            if (text.Length == 0) { return; }
            // Text is cut to 150 characters after cleaning. An empty result sends nothing.
            if (text.Length > 150) { text = text.Substring(0, 150); }
            string targetSid = to.SteamId;
            if (string.IsNullOrEmpty(targetSid))
            {
                Game.Say("Player not found.", 3.2f);
                return;
            }
            // Wire format P|targetSteamId|text. Receivers drop it unless the second field is their
            // own id.
            GtNet.SendNow("P|" + targetSid + "|" + text);
            Game.Notify("<color=#" + PmColour + ">[To " + to.Name + "]</color> " + text);
            // The message is still sent when the target is unknown to ModUsers, but the sender
            // gets a warning that it may not arrive.
            if (!GtNet.ModUsers.Contains(to.SteamId))
            {
                Game.Notify("<color=#9aa0a6>(" + to.Name + " has not been seen with TogetherPlus yet - the message only arrives if they run the mod.)</color>");
            }
        }

        /// <summary>
        /// p is the split wire message: p[0] is the tag, p[1] the target id, and the rest is the
        /// text. Anything shorter than three parts, or with no sender, is ignored.
        /// </summary>
        public void OnPm(string sender, string[] p)
        {
            if (p.Length < 3 || string.IsNullOrEmpty(sender)) { return; }
            string me = GtNet.SelfSteamId();
            if (me == null || p[1] != me || sender == me) { return; } // not for me (our own echo)
            // Any further pieces are joined with '/', the same character Clean puts in place of
            // '|'.
            string text = string.Join("/", p.Skip(2).ToArray());
            string from = sender;
            // Shows the player's name when the sender is in the lobby, and otherwise the raw Steam
            // id.
            foreach (PlayerInfo pl in Game.Players())
            {
                if (pl.SteamId == sender) { from = pl.Name; break; }
            }
            // Remembered even if no auto reply follows, so /r always answers the latest sender.
            _lastFrom = sender;
            Game.Notify("<color=#" + PmColour + ">[From " + from + "]</color> " + text + "  <color=#9aa0a6>(/r to answer)</color>");
            if (PmSound.Value && !DndFeature.Active) { Sfx.Play("mention", 0.45f); }
            // AutoReply.For returns null when no answer should go out. A reply goes back as a
            // normal PM, and only if the sender is still in the player list.
            string reply = TogetherPlus.AutoReply.For("pm:" + sender, text);
            if (reply != null)
            {
                foreach (PlayerInfo pl in Game.Players())
                {
                    if (pl.SteamId == sender) { SendPm(pl, reply); break; }
                }
            }
        }

        /// <summary>
        /// Looks up the last sender by Steam id, so a player who left since then gets a message
        /// instead of a PM.
        /// </summary>
        public void Reply(string text)
        {
            if (string.IsNullOrEmpty(_lastFrom))
            {
                Game.Say("Nobody has sent you a private message yet.", 3.2f);
                return;
            }
            foreach (PlayerInfo pl in Game.Players())
            {
                if (pl.SteamId == _lastFrom) { SendPm(pl, text); return; }
            }
            Game.Say("That player is not in the lobby any more.", 3.2f);
        }

        // ---------------------------------------------------------------
        // Announcement
        // ---------------------------------------------------------------
        public string Current { get { return GtNet.IsHost ? (Announcement.Value ?? string.Empty) : _hostText; } }

        public void SetAnnouncement(string text)
        {
            if (!GtNet.IsHost)
            {
                Game.Say("Only the host can set the lobby announcement.", 3.2f);
                return;
            }
            // The text is cleaned, converted by ChatPlusFeature.ToCodes, then cut to 200
            // characters. Empty text clears the announcement.
            Announcement.Value = ChatPlusFeature.ToCodes(Clean(text));
            if (Announcement.Value.Length > 200) { Announcement.Value = Announcement.Value.Substring(0, 200); }
            // Clearing _dismissed brings the banner back even if the user had closed an earlier
            // one with the same text.
            _dismissed = string.Empty;
            // Sent right away, even when empty, so clients receive an empty text and hide the
            // banner. The periodic resend timer is pushed 60 seconds out so the text is not sent
            // twice at once.
            GtNet.Send("H|" + Announcement.Value);
            _nextHostSend = Time.unscaledTime + 60f;
            // Also visible to players without the mod.
            if (Announcement.Value.Length > 0 && AnnounceToAll.Value)
            {
                GtNet.SendVisibleQueued("Announcement: " + Announcement.Value);
            }
            Game.Say(Announcement.Value.Length > 0 ? "Announcement set." : "Announcement removed.", 3.2f);
        }

        /// <summary>
        /// Only packets from the current host are accepted, and the host ignores its own. The text
        /// is everything after the tag, or empty if there is none.
        /// </summary>
        public void OnAnnouncement(string sender, string[] p)
        {
            if (GtNet.IsHost || sender != GtNet.HostSteamId) { return; }
            string t = p.Length > 1 ? string.Join("/", p.Skip(1).ToArray()) : string.Empty;
            // Only new non-empty text un-dismisses the banner and plays a ping. The ping is muted
            // while do-not-disturb is on, and the unchanged 60-second resends stay silent.
            if (t != _hostText && t.Length > 0)
            {
                _dismissed = string.Empty;
                if (!DndFeature.Active) { Sfx.Play("ping", 0.3f); }
            }
            _hostText = t;
        }

        public override void Tick()
        {
            if (!GtNet.IsHost)
            {
                // A client clears its copy of the announcement outside a lobby (no chat, or a chat
                // without a main player, as at the main menu), so a stale banner does not carry over.
                if (Game.Chat == null || Game.Chat.MainMovementController == null) { _hostText = string.Empty; }
                return;
            }
            string cur = Announcement.Value ?? string.Empty;
            if (cur.Length == 0) { return; }

            // The host resends the announcement every 60 seconds, so clients that missed the first
            // send still get it.
            if (Time.unscaledTime >= _nextHostSend)
            {
                _nextHostSend = Time.unscaledTime + 60f;
                GtNet.Send("H|" + cur);
            }

            // Somebody joining: resend so the new player sees the banner right away.
            if (Time.unscaledTime < _nextScan) { return; }
            // The player list is scanned at most every 3 seconds.
            _nextScan = Time.unscaledTime + 3f;
            List<PlayerInfo> now = Game.Players();
            // When the player list is empty, the baseline and the seen set are reset, so the next
            // non-empty list is treated as the starting state again.
            if (now.Count == 0) // left the lobby - start fresh next time
            {
                _baseline = -1f;
                _seen.Clear();
                return;
            }
            // The first scan only records who is already present, and treats none of them as
            // newcomers.
            if (_baseline < 0f)
            {
                _baseline = Time.unscaledTime;
                foreach (PlayerInfo pl in now) { _seen.Add(pl.SteamId ?? pl.Name); }
                return;
            }
            bool newcomer = false;
            foreach (PlayerInfo pl in now)
            {
                if (pl.IsSelf) { continue; }
                // Players are identified by Steam id, or by name when the id is null. _seen is
                // never pruned while the lobby has players, so someone who leaves and rejoins is
                // not counted again.
                if (_seen.Add(pl.SteamId ?? pl.Name)) { newcomer = true; }
            }
            if (newcomer)
            {
                GtNet.Send("H|" + cur);
                // A newcomer always triggers a resend to mod users. The chat line for players
                // without the mod goes out only once more than 8 seconds have passed since the
                // baseline.
                if (AnnounceToAll.Value && Time.unscaledTime - _baseline > 8f) // not while the lobby fills up at the start
                {
                    GtNet.SendVisibleQueued("Announcement: " + cur);
                }
            }
        }

        /// <summary>
        /// The banner is hidden when the setting is off, during screenshots, with the menu open,
        /// when there is no text, after the user dismissed this exact text, or when there is no
        /// chat or movement controller.
        /// </summary>
        public override void DrawHUD()
        {
            if (!ShowBanner.Value || ScreenshotFeature.Active || MenuUI.IsOpen) { return; }
            string text = Current;
            if (string.IsNullOrEmpty(text) || text == _dismissed || Game.Chat == null || Game.Chat.MainMovementController == null) { return; }

            GUIStyle txt = GameSkin.Text(Hud.F(15), GameSkin.Line, true, TextAnchor.MiddleLeft, wrap: true);
            float textW = Width(text, txt);
            // The width is the single-line text width plus 160 units, at least 260 and at most 60%
            // of the screen. innerW leaves room for the label pill on the left and the close
            // button on the right. For example, text 300 wide gives w = 460 and innerW = 300.
            float w = Mathf.Min(Screen.width * 0.6f, Mathf.Max(260f, textW + 160f));
            float innerW = w - 160f;
            // This first RichLine call, with drawing off, only measures the wrapped text height.
            // The banner height is then sized from that result before the second call draws the
            // text.
            float textH = EmojiSprites.RichLine(new Rect(0f, 0f, innerW, 100f), text, txt, false);
            float h = Mathf.Max(40f * Hud.S, textH + 16f * Hud.S);
            Rect r = new Rect((Screen.width - w) / 2f, Hud.TakeTop(h), w, h);
            GameSkin.Box(r, GameSkin.Cream, 12);
            Rect pill = new Rect(r.x + 8f, r.y + (h - 26f) / 2f, 104f, 26f);
            GameSkin.Box(pill, GameSkin.Salmon, 9, 0);
            GUI.Label(pill, "Announcement", GameSkin.Text(12, Color.white, true, TextAnchor.MiddleCenter));
            EmojiSprites.RichLine(new Rect(pill.xMax + 10f, r.y + (h - textH) / 2f, innerW, textH), text, txt, true);
            Rect x = new Rect(r.xMax - 30f, r.y + (h - 24f) / 2f, 24f, 24f);
            // Marks the UI as hovered over the whole banner, not just the button.
            if (r.Contains(Event.current.mousePosition)) { UiBlock.Hover = true; }
            if (GameSkin.Button(x, "x", GameSkin.Card, GameSkin.Field, GameSkin.Line, 13))
            {
                // Stores the dismissed text, so the banner stays hidden until the announcement
                // changes or SetAnnouncement resets it.
                _dismissed = text;
            }
        }

        // Sprite tags count as two glyphs so the banner width matches what is drawn.
        private static float Width(string a, GUIStyle st)
        {
            // A cached non-wrapping copy of the style, rebuilt only when the font size changes, so
            // the measured width is that of one unbroken line.
            if (_oneLine == null || _oneLine.fontSize != st.fontSize) { _oneLine = new GUIStyle(st) { wordWrap = false }; }
            return _oneLine.CalcSize(new GUIContent(EmojiSprites.TagRx.Replace(ChatPlusFeature.Replace(a), "MM"))).x;
        }

        // ---------------------------------------------------------------
        // Commands
        // ---------------------------------------------------------------
        public static void RegisterCommands()
        {
            // Completion offers the names of other players, only while the first argument is being
            // typed.
            Func<string[], IEnumerable<string>> names = a => a.Length <= 1 ? Game.Players().Where(p => !p.IsSelf).Select(p => p.Name) : null;
            Commands.Add(new Command
            {
                Name = "msg",
                Aliases = new[] { "pm", "w" },
                Usage = "/msg <player> <text>",
                Description = "Private message to one player (both need TogetherPlus).",
                Complete = names,
                Run = a =>
                {
                    MessagesFeature f = Plugin.Get<MessagesFeature>();
                    if (f == null || !f.Enabled.Value) { Game.Say("Turn \"Messages\" on in the Features tab first.", 3.2f); return; }
                    if (a.Length < 2) { Game.Say("Usage: /msg <player> <text>", 3.2f); return; }
                    // Rejects unknown names and the user's own name. All arguments after the first
                    // form the message.
                    PlayerInfo? to = Game.FindPlayer(a[0]);
                    if (to == null || to.Value.IsSelf) { Game.Say("Player \"" + a[0] + "\" not found.", 3.2f); return; }
                    f.SendPm(to.Value, string.Join(" ", a.Skip(1).ToArray()));
                },
            });
            Commands.Add(new Command
            {
                Name = "r",
                Usage = "/r <text>",
                Description = "Answer the last private message.",
                Run = a =>
                {
                    MessagesFeature f = Plugin.Get<MessagesFeature>();
                    // When the feature is off, /r does nothing and prints no hint.
                    if (f != null && f.Enabled.Value) { f.Reply(string.Join(" ", a)); }
                },
            });
            Commands.Add(new Command
            {
                Name = "announce",
                Usage = "/announce <text> | off",
                Description = "Host: announcement banner at the top for everybody (chat line for players without the mod).",
                Complete = a => a.Length <= 1 ? new[] { "off" } : null,
                Run = a =>
                {
                    MessagesFeature f = Plugin.Get<MessagesFeature>();
                    if (f == null || !f.Enabled.Value) { return; }
                    // With no arguments, prints the current announcement instead of changing it.
                    if (a.Length == 0) { Game.Say(string.IsNullOrEmpty(f.Current) ? "No announcement. /announce <text>" : "Announcement: " + f.Current, 3.2f); return; }
                    // A single "off" clears the announcement. Anything else, including "off"
                    // followed by more words, becomes the new text.
                    f.SetAnnouncement(a.Length == 1 && a[0].Equals("off", StringComparison.OrdinalIgnoreCase) ? string.Empty : string.Join(" ", a));
                },
            });
        }

        /// <summary>
        /// Colour code shared by the sent and received private message lines.
        /// </summary>
        private static string PmColour = "c58af9";
    }

    // ---------------------------------------------------------------------
    // Persistent moderation log in the data folder.
    // ---------------------------------------------------------------------
    internal static class ModLog
    {
        /// <summary>
        /// One log row. Time is stored as a formatted string, and the other fields are cleaned by
        /// Esc before being stored.
        /// </summary>
        public sealed class Entry
        {
            public string Time, Actor, Action, TargetId, TargetName, Detail;
        }

        /// <summary>
        /// In-memory copy of the log, filled from the file on first use by Load.
        /// </summary>
        private static readonly List<Entry> All = new List<Entry>();
        private static bool _loaded;

        private static string FileName { get { return Plugin.DataFile("togetherplus-audit.txt"); } }

        /// <summary>
        /// Tabs separate the fields and newlines separate the rows, so both are replaced with
        /// spaces to keep each entry on one line with six fields.
        /// </summary>
        private static string Esc(string s) { return (s ?? string.Empty).Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }

        private static void Load()
        {
            if (_loaded) { return; }
            // The flag is set before reading, so a failed read is not retried and the list then
            // starts empty.
            _loaded = true;
            try
            {
                if (!File.Exists(FileName)) { return; }
                foreach (string line in File.ReadAllLines(FileName))
                {
                    string[] p = line.Split('\t');
                    // Lines with fewer than six tab-separated fields are skipped. Any extra fields
                    // are ignored.
                    if (p.Length >= 6) { All.Add(new Entry { Time = p[0], Actor = p[1], Action = p[2], TargetId = p[3], TargetName = p[4], Detail = p[5] }); }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read the audit log: " + e.Message); }
        }

        public static void Add(string actor, string action, string targetId, string targetName, string detail = "")
        {
            Load();
            Entry e = new Entry { Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), Actor = Esc(actor), Action = Esc(action), TargetId = Esc(targetId), TargetName = Esc(targetName), Detail = Esc(detail) };
            All.Add(e);
            // Only the in-memory list is capped at the newest 3000 entries. The file still gets
            // every entry appended.
            if (All.Count > 3000) { All.RemoveRange(0, All.Count - 3000); }
            try
            {
                File.AppendAllText(FileName, string.Join("\t", new[] { e.Time, e.Actor, e.Action, e.TargetId, e.TargetName, e.Detail }) + "\n");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not write the audit log: " + ex.Message); }
        }

        public static List<Entry> Recent(int n)
        {
            Load();
            // Returns up to n newest entries, newest first. For example, with 10 entries and n =
            // 3, it returns entries 9, 8 and 7.
            return All.Skip(Math.Max(0, All.Count - n)).Reverse().ToList();
        }

        public static int Count { get { Load(); return All.Count; } }

        // Short history line for one player ("kicked 2x, muted 1x  (last: ...)").
        public static string History(string steamId)
        {
            Load();
            if (string.IsNullOrEmpty(steamId)) { return null; }
            // Counts only the kick, ban and mute entries for this Steam id. It returns null for an
            // empty id or when there are none of these, which also means the Last call below
            // always finds a match.
            List<Entry> rows = All.Where(e => e.TargetId == steamId).ToList();
            int kicks = rows.Count(e => e.Action == "kick"), bans = rows.Count(e => e.Action == "ban"), mutes = rows.Count(e => e.Action == "mute");
            if (kicks + bans + mutes == 0) { return null; }
            List<string> bits = new List<string>();
            if (kicks > 0) { bits.Add("kicked " + kicks + "x"); }
            if (bans > 0) { bits.Add("banned " + bans + "x"); }
            if (mutes > 0) { bits.Add("muted " + mutes + "x"); }
            Entry last = rows.Last(e => e.Action == "kick" || e.Action == "ban" || e.Action == "mute");
            return string.Join(", ", bits.ToArray()) + "  (last: " + last.Time + ")";
        }

        public static string Pretty(Entry e)
        {
            // Most actions get a past tense by adding "d" or "ed": "mute" becomes "muted" and
            // "kick" becomes "kicked". "role", "unmute" and "unban" have fixed phrases. A detail,
            // if there is one, is appended in parentheses.
            return (e.Actor + " " + (e.Action == "role" ? "set role of" : e.Action == "unmute" ? "unmuted" : e.Action == "unban" ? "unbanned" : e.Action == "ban" ? "banned" : e.Action + (e.Action.EndsWith("e") ? "d" : "ed")) + " " + e.TargetName + (string.IsNullOrEmpty(e.Detail) ? string.Empty : "  (" + e.Detail + ")"));
        }
    }
}
