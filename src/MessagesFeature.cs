/*
 * Carries private messages and the host announcement over GtNet as pipe-separated text:
 * P|target|text for a message and H|text for the announcement. SendPm and SetAnnouncement build
 * these messages. OnPm and OnAnnouncement receive them already split into fields and keep only the
 * ones meant for this player or sent by the host. On the host, Tick resends the announcement every
 * 60 seconds and again whenever its player scan finds someone new; on other players it only drops
 * the received text when there is no chat. DrawHUD shows Current, the host's own config value on
 * the host and the received copy everywhere else, unless the player closed that exact text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace TogetherPlus
{
    // Private messages and the host's lobby announcement.
    // /msg <player> <text> sends a message to one player who has the mod, and /r <text> replies to whoever
    // wrote last. The host's /announce text appears as a banner at the top of every screen. Each player can
    // close the banner on their own screen with its x. The host sends the announcement again now and then,
    // and whenever somebody joins. /announce off removes the announcement.
    internal sealed class MessagesFeature : Feature
    {
        public override string Id { get { return "Messages"; } }
        public override string Title { get { return "Messages"; } }
        public override string Description { get { return "Private messages (/msg) and the host's lobby announcement."; } }

        public ConfigEntry<bool> PmSound;
        public ConfigEntry<bool> ShowBanner;
        public ConfigEntry<bool> AnnounceToAll;   // host: also post /announce in the chat (when it changes and when somebody joins) so it reaches players without the mod
        public ConfigEntry<string> Announcement;  // host's side, also editable in the config file

        static string PmColour = "c58af9";

        string _hostText = "";     // received announcement, for everyone
        string _lastFrom;          // last person we got a message from, for /r
        float _nextHostSend;       // host re-sends now and then so somebody who joins later gets it
        string _dismissed = "";    // announcement the local player has closed with the x (that text only)

        protected override void BindSettings(ConfigFile cfg)
        {
            PmSound = Bind(cfg, "PrivateMessageSound", true, "Play a sound when you get a private message.");
            ShowBanner = Bind(cfg, "ShowAnnouncement", true, "Show the host's announcement as a banner at the top of the screen.");
            Announcement = Bind(cfg, "Announcement", "", "Host: announcement shown at the top for everybody with the mod (also /announce).");
            AnnounceToAll = Bind(cfg, "AnnouncementInChat", true, "Host: also post the announcement in the chat when it changes and when somebody joins, so players without the mod read it.");
        }

        // "|" is our wire field separator, never let it through in free text
        static string Clean(string s) { return (s ?? "").Replace("|", "/").Replace("\n", " ").Replace("\r", " ").Trim(); }

        public void SendPm(PlayerInfo to, string text)
        {
            // Text is cleaned before the length checks, so a message of only spaces or line breaks
            // sends nothing. Longer text is cut to 150 characters.
            text = Clean(text);
            if (text.Length == 0) { return; }
            if (text.Length > 150) { text = text.Substring(0, 150); }
            // The SteamId is the wire target, so a player entry without one cannot be addressed.
            if (string.IsNullOrEmpty(to.SteamId)) { Game.Say("Player not found."); return; }
            GtNet.SendNow("P|" + to.SteamId + "|" + text);
            Game.Notify("<color=#" + PmColour + ">[To " + to.Name + "]</color> " + text);
            // The message is sent anyway. ModUsers only covers players seen so far, so this line
            // is a warning and does not block the message.
            if (!GtNet.ModUsers.Contains(to.SteamId))
            {
                Game.Notify("<color=#9aa0a6>(" + to.Name + " has not been seen with TogetherPlus yet - the message only arrives if they run the mod.)</color>");
            }
        }

        public void OnPm(string sender, string[] p)
        {
            // p[0] is the tag, p[1] the target id and everything after that the text.
            if (p.Length < 3 || string.IsNullOrEmpty(sender)) { return; }
            string me = GtNet.SelfSteamId();
            // Each client keeps only messages addressed to its own id and drops its own echo.
            if (me == null || p[1] != me || sender == me) { return; }
            // The fields after the target are joined with /, the same character Clean puts in
            // place of |.
            string text = string.Join("/", p.Skip(2).ToArray());
            string name = sender;
            // The raw id is shown when the sender is not in the current player list.
            foreach (PlayerInfo pl in Game.Players()) { if (pl.SteamId == sender) { name = pl.Name; break; } }
            _lastFrom = sender;
            Game.Notify("<color=#" + PmColour + ">[From " + name + "]</color> " + text + "  <color=#9aa0a6>(/r to answer)</color>");
            // The sound is skipped while do not disturb is active.
            if (PmSound.Value && !DndFeature.Active) { Sfx.Play("mention", 0.45f); }
        }

        public void Reply(string text)
        {
            if (string.IsNullOrEmpty(_lastFrom)) { Game.Say("Nobody has sent you a private message yet."); return; }
            // The last sender is looked up again by id, so a reply fails once that player has left
            // the lobby.
            foreach (PlayerInfo pl in Game.Players())
            {
                if (pl.SteamId == _lastFrom) { SendPm(pl, text); return; }
            }
            Game.Say("That player is not in the lobby any more.");
        }

        public string Current { get { return GtNet.IsHost ? (Announcement.Value ?? "") : _hostText; } }

        public void SetAnnouncement(string text)
        {
            if (!GtNet.IsHost) { Game.Say("Only the host can set the lobby announcement."); return; }
            // The 200-character cut is applied after ToCodes, so it limits the stored form of the
            // text.
            Announcement.Value = ChatPlusFeature.ToCodes(Clean(text));
            if (Announcement.Value.Length > 200) { Announcement.Value = Announcement.Value.Substring(0, 200); }
            _dismissed = "";   // a fresh announcement (or /announce off) shows again for everyone who closed it
            // The value goes out at once, even when it is empty, which is how clients learn that
            // the announcement was removed. Restarting the 60 s timer keeps Tick from sending a
            // duplicate right away.
            GtNet.Send("H|" + Announcement.Value);
            _nextHostSend = Time.unscaledTime + 60f;
            if (Announcement.Value.Length > 0 && AnnounceToAll.Value)
            {
                // The chat line is sent only for a non-empty announcement, so /announce off posts
                // nothing in chat.
                GtNet.SendVisibleQueued("Announcement: " + Announcement.Value);
            }
            Game.Say(Announcement.Value.Length > 0 ? "Announcement set." : "Announcement removed.");
        }

        public void OnAnnouncement(string sender, string[] p)
        {
            // Only messages from the host count. The host itself ignores them because it reads its
            // own config value.
            if (GtNet.IsHost || sender != GtNet.HostSteamId) { return; }
            string t = p.Length > 1 ? string.Join("/", p.Skip(1).ToArray()) : "";
            // A new non-empty text clears the local dismissal, so the banner shows again and pings
            // once. Periodic resends of the same text change nothing.
            if (t != _hostText && t.Length > 0) { _dismissed = ""; if (!DndFeature.Active) { Sfx.Play("ping", 0.3f); } }
            _hostText = t;
        }

        public override void Tick()
        {
            if (!GtNet.IsHost)
            {
                if (Game.Chat == null) { _hostText = ""; }   // a new lobby: old notice is gone with it
                return;
            }
            string text = Announcement.Value ?? "";
            // With no announcement there are no resends and no join scan.
            if (text.Length == 0) { return; }
            if (Time.unscaledTime >= _nextHostSend)
            {
                _nextHostSend = Time.unscaledTime + 60f;
                GtNet.Send("H|" + text);
            }
            // The player scan runs at most once every 3 seconds.
            if (Time.unscaledTime < _nextScan) { return; }
            _nextScan = Time.unscaledTime + 3f;
            List<PlayerInfo> list = Game.Players();
            // An empty player list resets the scan, so the next lobby starts with a fresh
            // baseline.
            if (list.Count == 0) { _baseline = -1f; _seen.Clear(); return; }
            // The first scan only records who is present, so players already in the lobby do not
            // count as newcomers. If A and B are recorded here, C turning up at a later scan
            // causes a resend.
            if (_baseline < 0f)
            {
                _baseline = Time.unscaledTime;
                // A player without a SteamId is keyed by name instead.
                foreach (PlayerInfo p in list) { _seen.Add(p.SteamId ?? p.Name); }
                return;
            }
            bool newcomer = false;
            foreach (PlayerInfo p in list)
            {
                // HashSet.Add returns true only for a key it has not seen. Entries are never
                // removed, so someone who leaves and rejoins does not trigger another send.
                if (!p.IsSelf && _seen.Add(p.SteamId ?? p.Name)) { newcomer = true; }
            }
            if (newcomer)
            {
                GtNet.Send("H|" + text);
                // For a newcomer within 8 seconds of the baseline, only the mod message goes out.
                // After that, the chat line is also sent when AnnounceToAll is on.
                if (AnnounceToAll.Value && Time.unscaledTime - _baseline > 8f) { GtNet.SendVisibleQueued("Announcement: " + text); }
            }
        }

        /// <summary>
        /// This is the host-only join-scan state: ids seen since the baseline, the baseline time
        /// (below zero means it has not been taken yet) and the time of the next scan.
        /// </summary>
        readonly HashSet<string> _seen = new HashSet<string>();
        float _baseline = -1f;
        float _nextScan;

        static GUIStyle _oneLine;   // measures the unwrapped width of the current text/size

        public override void DrawHUD()
        {
            if (!ShowBanner.Value || ScreenshotFeature.Active || MenuUI.IsOpen) { return; }
            string text = Current;
            // The banner stays hidden when this exact text was closed with the x, or when the chat
            // or its movement controller is missing.
            if (string.IsNullOrEmpty(text) || text == _dismissed || Game.Chat == null || Game.Chat.MainMovementController == null) { return; }
            GUIStyle st = GameSkin.Text(Hud.F(15), GameSkin.Line, true, TextAnchor.MiddleLeft, true, false);
            // The banner is as wide as the single-line text plus 160 px for the tag and the x, at
            // least 260 px and at most 60% of the screen. On a 1920 px screen, a 500 px text gives
            // 660 px. A 1500 px text is capped at 1152 px, which leaves 992 px for the text to
            // wrap in.
            float textW = Width(text, st);
            const float xText = 160f;
            float w = Mathf.Min(Screen.width * 0.60f, Mathf.Max(260f, textW + xText));
            float textMax = w - xText;
            // Only the returned height is used from this call with false. The later call with
            // true, at the real position, is the one that draws.
            float textH = EmojiSprites.RichLine(new Rect(0, 0, textMax, 100), text, st, false);
            // The height is the wrapped text plus 16 scaled px of padding, but never less than 40
            // scaled px.
            float h = Mathf.Max(40f * Hud.S, textH + 16f * Hud.S);
            Rect bar = new Rect((Screen.width - w) / 2f, Hud.TakeTop(h), w, h);
            GameSkin.Box(bar, GameSkin.Cream, 12, 2, 0);
            Rect tag = new Rect(bar.x + 8f, bar.y + (h - 26f) / 2f, 104f, 26f);
            GameSkin.Box(tag, GameSkin.Salmon, 9, 0, 0);
            GUI.Label(tag, "Announcement", GameSkin.Text(12, Color.white, true, TextAnchor.MiddleCenter, false, false));
            EmojiSprites.RichLine(new Rect(tag.xMax + 10f, bar.y + (h - textH) / 2f, textMax, textH), text, st, true);
            Rect x = new Rect(bar.xMax - 30f, bar.y + (h - 24f) / 2f, 24f, 24f);
            if (bar.Contains(Event.current.mousePosition)) { UiBlock.Hover = true; }
            // Closing stores the current text, so only that announcement stays hidden and a
            // different one shows again.
            if (GameSkin.Button(x, "x", GameSkin.Card, GameSkin.Field, GameSkin.Line, 13, true)) { _dismissed = text; }
        }

        static float Width(string s, GUIStyle st)
        {
            // One copy of the style without wrapping is cached and rebuilt only when the font size
            // changes.
            if (_oneLine == null || _oneLine.fontSize != st.fontSize) { _oneLine = new GUIStyle(st) { wordWrap = false }; }
            // Each match of TagRx, found after ChatPlusFeature.Replace, is measured as if it were
            // two M characters.
            return _oneLine.CalcSize(new GUIContent(EmojiSprites.TagRx.Replace(ChatPlusFeature.Replace(s), "MM"))).x;
        }

        public static void RegisterCommands()
        {
            Func<string[], IEnumerable<string>> players = delegate(string[] a)
            {
                // Player names are offered only for the first argument, and the local player is
                // left out.
                return a.Length <= 1 ? Game.Players().Where(p => !p.IsSelf).Select(p => p.Name) : null;
            };
            Action<string[]> msg = delegate(string[] a)
            {
                MessagesFeature f = Plugin.Get<MessagesFeature>();
                if (f == null || !f.Enabled.Value) { Game.Say("Turn \"Messages\" on in the Features tab first."); return; }
                if (a.Length < 2) { Game.Say("Usage: /msg <player> <text>"); return; }
                // Only the first word is used as the player name. All remaining words are joined
                // to form the text.
                PlayerInfo? to = Game.FindPlayer(a[0], false);
                if (!to.HasValue || to.Value.IsSelf) { Game.Say("Player \"" + a[0] + "\" not found."); return; }
                f.SendPm(to.Value, string.Join(" ", a.Skip(1).ToArray()));
            };
            Commands.Add(new Command { Name = "msg", Aliases = new[] { "pm", "w" }, Usage = "/msg <player> <text>", Description = "Private message to one player (both need TogetherPlus).", Complete = players, Run = msg });
            // /r sends all words as the text and quietly does nothing while the feature is off.
            Commands.Add(new Command
            {
                Name = "r", Usage = "/r <text>", Description = "Answer the last private message.",
                Run = a => { MessagesFeature f = Plugin.Get<MessagesFeature>(); if (f != null && f.Enabled.Value) { f.Reply(string.Join(" ", a)); } }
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
                    // With no argument the current announcement is shown and nothing changes.
                    if (a.Length == 0)
                    {
                        Game.Say(string.IsNullOrEmpty(f.Current) ? "No announcement. /announce <text>" : "Announcement: " + f.Current);
                        return;
                    }
                    // Only a lone off removes the announcement. Off followed by more words is set
                    // as announcement text.
                    f.SetAnnouncement(a.Length == 1 && a[0].Equals("off", StringComparison.OrdinalIgnoreCase) ? "" : string.Join(" ", a));
                }
            });
        }
    }
}
