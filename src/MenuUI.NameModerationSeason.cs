/*
 * Draws the name, moderation, lobby-rules, weather and decoration tabs of the settings window.
 * Each drawer fetches its feature with Plugin.Get, shows a hint and stops if the feature is
 * missing or switched off, and otherwise builds IMGUI rows inside Card lambdas. Those rows either
 * write config entries or call the feature's own methods. The drawers run on every IMGUI pass, so
 * anything that must outlive one pass is kept in fields such as _buffers, _reason, _rulesBuf,
 * _rulesDirty, _decoSize, _decoPath and _decoMsg. Every Begin call is matched by an End call
 * within the same lambda, and GUI.enabled is set back to true before a row ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace TogetherPlus
{
    internal sealed partial class MenuUI
    {
        /// <summary>
        /// Draws the status and name tab: live previews first, then the editors for status text,
        /// name, colours, chat timestamp and gradient, all bound to StatusFeature and ChatFeature
        /// config entries.
        /// </summary>
        void DrawName()
        {
            var st = Plugin.Get<StatusFeature>();
            // When the feature is not registered, nothing is drawn at all; when it is only
            // disabled, a hint is shown instead.
            if (st == null) return;
            if (!st.Enabled.Value)
            {
                GL("Turn \"Status & name tag\" on in the Features tab first.", _hint);
                return;
            }

            GL("Preview", _section);
            Card(() =>
            {
                // The previews are rebuilt on every pass from the current settings, so an edit
                // further down the tab shows up here on the next frame.
                var own = st.OwnDeco();
                string self = Game.SelfName();
                var chat = Plugin.Get<ChatFeature>();
                // The timestamp prefix is added only when the chat feature exists, is enabled and
                // has timestamps on; in every other case the preview starts directly with the
                // name.
                string stamp = chat != null && chat.Enabled.Value && chat.Timestamps.Value
                    ? chat.Stamp(DateTime.Now) + " " : string.Empty;
                // Time.unscaledTime ignores Unity's time scale, so the composed name can keep
                // changing while the game is paused or slowed.
                PreviewRow("With TogetherPlus", stamp
                    + (st.ShowInChat.Value ? StatusFeature.Compose(self, own, Time.unscaledTime, "") : self)
                    + "<color=#d9d2d3>: hello!</color>");
                string wire = st.WireName(self);
                // Turns short colour tags into IMGUI rich-text tags so the preview can render
                // them, for example "<#FF0000>Bob" becomes "<color=#FF0000>Bob". When WireName
                // returns null, the plain name is shown.
                PreviewRow("Chat without the mod", (wire != null
                        ? System.Text.RegularExpressions.Regex.Replace(wire, "<#([0-9A-Fa-f]{6})>", "<color=#$1>") : self)
                    + "<color=#d9d2d3>: hello!</color>");
                string tag = st.TagWire(self);
                // The tag preview falls back to the plain name when TagWire returns null.
                PreviewRow("Name tag (everybody)", tag != null ? SocialFeature.PreviewRich(tag) : self);
                Space(4);
                GUILayout.BeginHorizontal();
                bool ownTag = Switch(st.ShowOwnTag.Value);
                // This runs on every pass, so the entry is written only when the switch really
                // flips, not once per frame.
                if (ownTag != st.ShowOwnTag.Value) st.ShowOwnTag.Value = ownTag;
                GL("Show my own name tag above my head (only on my screen)", _label);
                GUILayout.EndHorizontal();
            });

            GL("Status and name", _section);
            Card(() =>
            {
                GUILayout.BeginHorizontal();
                if (Btn("Away (AFK)")) st.ToggleAfk(string.Empty);
                if (Btn("Be right back (BRB)")) st.ToggleBrb(string.Empty);
                var dnd = Plugin.Get<DndFeature>();
                if (dnd != null && dnd.Enabled.Value)
                {
                    // The label rounds the remaining minutes up, so 2.1 minutes shows as "3 min".
                    // The button uses the _btnOn style while the mode is active, and the same
                    // click calls Toggle to end it.
                    if (Btn(DndFeature.Active
                            ? "Do not disturb: " + Mathf.CeilToInt(DndFeature.MinutesLeft) + " min (end)"
                            : "Do not disturb", 0, DndFeature.Active ? _btnOn : null))
                        dnd.Toggle();
                }
                GUILayout.EndHorizontal();

                // TextRow reports through c whether the user edited the field on this pass. The
                // value is saved only then, so the stored text is not rewritten every frame.
                bool c; string status = TextRow("st", "Status text", st.CustomStatus.Value, 330, out c);
                if (c) st.CustomStatus.Value = status;
                string name = TextRow("nm", "Name override",
                    System.Text.RegularExpressions.Regex.Replace(st.DisplayNameOverride.Value ?? "", "<[^>]*>", ""), 330, out c);
                if (c) st.DisplayNameOverride.Value = name;
                GUILayout.BeginHorizontal();
                GUILayout.Space(124);
                // Removes the edit buffer kept under the same key that TextRow receives, so the
                // field shows the cleared value instead of the old typed text.
                if (Btn("Clear status", 120)) { st.CustomStatus.Value = string.Empty; _buffers.Remove("st"); }
                // Resetting the name also turns the gradient off, so no gradient is left on the
                // player's own name afterwards.
                if (Btn("Reset name", 120)) { st.DisplayNameOverride.Value = string.Empty; st.UseGradient.Value = false; _buffers.Remove("nm"); }
                GUILayout.EndHorizontal();
                GL("Also works with /status <text> and /setname <name>.", _hint);
            });

            GL("Clock and status colour", _section);
            Card(() =>
            {
                GUILayout.BeginHorizontal();
                GUILayout.BeginVertical(GUILayout.Width(300));
                string c2 = ColorEditor("Clock", st.ClockHex.Value);
                if (c2 != st.ClockHex.Value) st.ClockHex.Value = c2;
                GUILayout.EndVertical();
                GUILayout.Space(14);
                GUILayout.BeginVertical(GUILayout.Width(300));
                string s2 = ColorEditor("Status", st.StatusHex.Value);
                if (s2 != st.StatusHex.Value) st.StatusHex.Value = s2;
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
                // Puts both colours back to fixed hex defaults in a single click.
                if (Btn("Reset colours", 140)) { st.ClockHex.Value = "8FD3FF"; st.StatusHex.Value = "F6C177"; }
            });

            // Chat timestamps.
            var ch = Plugin.Get<ChatFeature>();
            // The timestamp section is left out entirely when the chat feature is not registered.
            if (ch != null)
            {
                GL("Chat timestamp", _section);
                Card(() =>
                {
                    // This return only leaves the card's lambda, so the sections after it are
                    // still drawn.
                    if (!ch.Enabled.Value) { GL("Turn \"Chat\" on in the Features tab first.", _hint); return; }
                    GUILayout.BeginHorizontal();
                    GL("Show time", _label, GUILayout.Width(120));
                    bool tsOn = Switch(ch.Timestamps.Value);
                    if (tsOn != ch.Timestamps.Value) ch.Timestamps.Value = tsOn;
                    GUILayout.EndHorizontal();
                    // Format, bracket and colour options stay hidden while timestamps are off.
                    if (!ch.Timestamps.Value) return;
                    GUILayout.BeginHorizontal();
                    GL("Format", _label, GUILayout.Width(120));
                    // A null format falls back to "HH:mm", so the 24h button still lights up.
                    // These strings are .NET custom date/time patterns, and "tt" adds the AM/PM
                    // designator.
                    string tfmt = ch.TimestampFormat.Value ?? "HH:mm";
                    if (Btn("24h", 70, tfmt == "HH:mm" ? _btnOn : _btn)) ch.TimestampFormat.Value = "HH:mm";
                    if (Btn("24h + sec", 100, tfmt == "HH:mm:ss" ? _btnOn : _btn)) ch.TimestampFormat.Value = "HH:mm:ss";
                    if (Btn("12h", 70, tfmt == "h:mm tt" ? _btnOn : _btn)) ch.TimestampFormat.Value = "h:mm tt";
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    GL("Brackets", _label, GUILayout.Width(120));
                    string brk = ch.TimestampBrackets.Value ?? string.Empty;
                    // The empty string stands for no brackets. It gets the label "none" and a
                    // wider 70-pixel button, while the bracket pairs get 50 pixels each.
                    foreach (var b in new[] { "", "[]", "()", "<>", "{}" })
                        if (Btn(b.Length == 0 ? "none" : b, b.Length == 0 ? 70 : 50, brk == b ? _btnOn : _btn))
                            ch.TimestampBrackets.Value = b;
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    GUILayout.BeginVertical(GUILayout.Width(300));
                    string tc = ColorEditor("Colour", ch.TimestampColor.Value);
                    if (tc != ch.TimestampColor.Value) ch.TimestampColor.Value = tc;
                    GUILayout.EndVertical();
                    GUILayout.Space(14);
                    GUILayout.BeginVertical();
                    // Copies the clock colour once, when the button is clicked; changing the clock
                    // colour later does not change the timestamp colour.
                    if (Btn("Same as clock", 150)) ch.TimestampColor.Value = st.ClockHex.Value;
                    if (Btn("Grey (default)", 150)) ch.TimestampColor.Value = "9AA0A6";
                    GUILayout.EndVertical();
                    GUILayout.EndHorizontal();
                    PreviewRow("Chat", ch.Stamp(DateTime.Now) + " " + Game.SelfName() + "<color=#d9d2d3>: hello!</color>");
                });
            }

            // Colour gradient on the name.
            GL("Colour gradient", _section);
            Card(() =>
            {
                GUILayout.BeginHorizontal();
                GL("Gradient", _label, GUILayout.Width(120));
                // Unlike the switches above, these three assign the switch result straight back on
                // every pass.
                st.UseGradient.Value = Switch(st.UseGradient.Value);
                GUILayout.Space(20);
                GL("Rainbow", _label, GUILayout.Width(70));
                st.GradientRainbow.Value = Switch(st.GradientRainbow.Value);
                GUILayout.Space(20);
                GL("Animated", _label, GUILayout.Width(80));
                st.GradientScroll.Value = Switch(st.GradientScroll.Value);
                GUILayout.EndHorizontal();
                if (st.GradientScroll.Value)
                {
                    GUILayout.BeginHorizontal();
                    GL("Speed", _label, GUILayout.Width(120));
                    // The speed slider only appears for the animated gradient and covers 0.05 to
                    // 3. The label uses invariant culture, so 1.5 always reads "1.50".
                    st.GradientSpeed.Value = Slider(st.GradientSpeed.Value, 0.05f, 3f);
                    GL(st.GradientSpeed.Value.ToString("0.00", CultureInfo.InvariantCulture), _label, GUILayout.Width(44));
                    GUILayout.EndHorizontal();
                }
                Space(4);
                GL("Presets", _hint);
                GUILayout.BeginHorizontal();
                // Each preset is a string array: p[0] is the button label, p[1] the start colour
                // and p[2] the end colour. Choosing a preset also switches the gradient on.
                foreach (var p in Presets)
                {
                    if (Btn(p[0]))
                    { st.GradientStart.Value = p[1]; st.GradientEnd.Value = p[2]; st.UseGradient.Value = true; }
                }
                GUILayout.EndHorizontal();
                Space(4);
                // In rainbow mode the start and end editors are skipped, because the lambda
                // returns here.
                if (st.GradientRainbow.Value)
                {
                    GL("Rainbow uses all colours, start / end colour are not needed.", _hint);
                    return;
                }
                GUILayout.BeginHorizontal();
                GUILayout.BeginVertical(GUILayout.Width(300));
                string gs = ColorEditor("Start", st.GradientStart.Value);
                if (gs != st.GradientStart.Value) st.GradientStart.Value = gs;
                GUILayout.EndVertical();
                GUILayout.Space(14);
                GUILayout.BeginVertical(GUILayout.Width(300));
                string ge = ColorEditor("End", st.GradientEnd.Value);
                if (ge != st.GradientEnd.Value) st.GradientEnd.Value = ge;
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
            });
        }

        /// <summary>
        /// Draws the moderation tab: the player's own role and the chat lock, then one card per
        /// other player with rank-gated actions. The host also gets the ban list. Everyone sees the
        /// audit log.
        /// </summary>
        void DrawModeration()
        {
            var mod = Plugin.Get<ModerationFeature>();
            if (mod == null || !mod.Enabled.Value)
            { GL("Turn the Moderation feature on in the Features tab first.", _hint); return; }
            // The host flag and own rank are read once, before the lambdas that capture them run.
            bool host = mod.IsHostSelf;
            int rank = mod.MyRank;

            Card(() =>
            {
                GL("Your role: " + ModerationFeature.RoleName(rank) + (host ? "  (you are the host)" : string.Empty), _bold);
                GL("The host's game blocks locked / muted messages, so it works for players without the mod too. The host must run TogetherPlus.", _hint);
                Space(4);
                if (host)
                {
                    GUILayout.BeginHorizontal();
                    // The host's switch goes through SetLock instead of writing a config entry
                    // directly.
                    bool lo = Switch(mod.LockActive);
                    if (lo != mod.LockActive) mod.SetLock(lo);
                    GL("Global chat locked (only you can write there)", _label);
                    GUILayout.EndHorizontal();
                }
                else
                    GL("Global chat: " + (mod.LockActive ? "<color=#e08a7a>LOCKED by the host</color>" : "open"), _label);
            });

            GL("Players", _section);
            GUILayout.BeginHorizontal();
            GL("Reason (kick / ban)", _label, GUILayout.Width(150));
            // Keeps at most 100 characters, and a null reason becomes empty. The reason persists
            // between passes and is shared by every Kick and Ban button below.
            _reason = GUILayout.TextField(_reason ?? string.Empty, 100, GUILayout.Width(380));
            GUILayout.EndHorizontal();
            MuteField();
            foreach (var pIt in _players)
            {
                if (pIt.IsSelf) continue;
                // The player's rank and mute state are read here, and the Card lambda captures
                // these locals.
                var p = pIt;
                int pr = mod.RankOf(p.SteamId);
                bool muted = mod.IsMuted(p.SteamId);
                Card(() =>
                {
                    GUILayout.BeginHorizontal();
                    GL((string.IsNullOrEmpty(p.Name) ? "(unknown)" : p.Name)
                       + (pr > 0 ? "  <color=#d6a06a>[" + ModerationFeature.RoleName(pr) + "]</color>" : string.Empty)
                       + (muted ? "  <color=#e08a7a>(muted)</color>" : string.Empty), _bold, GUILayout.Width(200));
                    // Actions are possible only against a strictly lower rank below 3. For
                    // example, rank 2 against rank 1 is allowed, but rank 1 against rank 1 is not.
                    // Each button also needs its own permission check.
                    bool outranks = rank > pr && pr < 3;
                    GUI.enabled = outranks && mod.CanMute(rank);
                    // A muted player shows "Unmute". Otherwise the label reads "Mute " plus
                    // MuteMinutes rounded, for example "Mute 10m", and that same value is passed
                    // to Mute.
                    if (Btn(muted ? "Unmute" : "Mute " + Mathf.RoundToInt(MuteMinutes()) + "m", 90))
                    { if (muted) mod.Unmute(p); else mod.Mute(p, MuteMinutes()); }
                    GUI.enabled = outranks && mod.CanKick(rank);
                    if (Btn("Kick", 56, _btnDanger)) mod.Kick(p, false, _reason);
                    // Banning needs both the kick and the ban permission; both buttons call Kick,
                    // and the second argument marks a ban.
                    GUI.enabled = outranks && mod.CanKick(rank) && mod.CanBan(rank);
                    if (Btn("Ban", 52, _btnDanger)) mod.Kick(p, true, _reason);
                    GUI.enabled = host;
                    // Only the host can click here. Each click advances the role with (pr + 1) %
                    // 3, so 0 becomes 1, 1 becomes 2 and 2 wraps back to 0.
                    if (Btn("Role: " + ModerationFeature.RoleName(pr), 100)) mod.SetRole(p, (pr + 1) % 3);
                    // Enabled is restored here so that later controls are not left greyed out.
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                });
            }
            if (host)
            {
                Space(6);
                GL("Ban list (" + mod.Bans.Count + ")", _section);
                if (mod.Bans.Count == 0) GL("Nobody is banned.", _hint);
                // Loops over a copy of the ban list, so a change to Bans, such as one made through
                // Unban, does not disturb the loop.
                foreach (var be in mod.Bans.ToList())
                {
                    var ban = be;
                    Card(() =>
                    {
                        GUILayout.BeginHorizontal();
                        GUILayout.BeginVertical();
                        GL(ban.Name + "  <color=#9a8286>" + ban.Id + "</color>", _bold);
                        GL("Reason: " + ban.Reason + "   |   by " + ban.By + ", " + ban.Date, _hint);
                        GUILayout.EndVertical();
                        if (Btn("Unban", 70)) mod.Unban(ban.Id);
                        GUILayout.EndHorizontal();
                    });
                }
            }
            Space(6);
            GL("Audit log (" + ModLog.Count + " entries, saved across lobbies)", _section);
            // The header shows the total number of log entries, but only the list returned by
            // Recent(60) is printed.
            var log = ModLog.Recent(60);
            if (log.Count == 0) GL("Nothing yet. The host's game records every mute, kick, ban, role change and chat lock here.", _hint);
            foreach (var e in log)
                GL("<color=#9a8286>" + e.Time + "</color>   " + ModLog.Pretty(e), _label);
            Space(4);
            GL("Chat commands: /lockglobal  /role  /mute  /unmute  /mutes  /kick  /ban  /bans  /unban",
               _hint);
        }

        // Lobby rules: a short list, shown with /rules in the chat of whoever has the mod, and (when
        // Moderation is on) to everybody who writes !rules, including players without the mod.
        void DrawRules()
        {
            var mod = Plugin.Get<ModerationFeature>();
            if (mod == null || !mod.Enabled.Value)
            { GL("Turn the Moderation feature on in the Features tab first.", _hint); return; }

            // The host edits the rules text, while everyone else sees the lines as a read-only
            // numbered list.
            if (mod.IsHostSelf)
            {
                Card(() =>
                {
                    GL("Lobby rules", _bold);
                    GL("One rule per line (max 15). Everybody who runs the mod can show them with /rules, "
                       + "players without the mod get them when they type !rules in the chat.", _hint);
                    // The buffer is filled from RulesText only when it is null. After that it
                    // holds unsaved edits across passes until they are saved or undone.
                    if (_rulesBuf == null) _rulesBuf = mod.RulesText;
                    // The text area allows up to 1500 characters. Any change marks the buffer
                    // dirty, and the save button then uses the highlighted style.
                    string edited = GUILayout.TextArea(_rulesBuf, 1500, GUILayout.MinHeight(170));
                    if (edited != _rulesBuf) { _rulesBuf = edited; _rulesDirty = true; }
                    GUILayout.BeginHorizontal();
                    if (Btn("Save and send to everybody", 230, _rulesDirty ? _btnOn : _btn))
                    { mod.SaveRules(_rulesBuf); _rulesBuf = mod.RulesText; _rulesDirty = false; }
                    if (Btn("Show in chat", 120)) mod.ShowRules();
                    // The undo button appears only while there are unsaved edits, and it discards
                    // them by reloading RulesText.
                    if (_rulesDirty && Btn("Undo changes", 120)) { _rulesBuf = mod.RulesText; _rulesDirty = false; }
                    GUILayout.EndHorizontal();
                });
                Card(() =>
                {
                    GUILayout.BeginHorizontal();
                    mod.AnswerRulesInChat.Value = Switch(mod.AnswerRulesInChat.Value);
                    GL("Answer !rules typed in the chat (also for players without the mod)", _label);
                    GUILayout.EndHorizontal();
                });
            }
            else
            {
                var lines = mod.RulesLines;
                Card(() =>
                {
                    GL("Rules of this lobby", _bold);
                    if (lines.Count == 0) GL("The host has not set any rules (or does not run TogetherPlus).", _hint);
                    // Numbering starts at 1, so the first entry reads "1.  " followed by its text.
                    for (int i = 0; i < lines.Count; i++) GL((i + 1) + ".  " + lines[i], _label);
                });
                if (Btn("Show in chat", 140)) mod.ShowRules();
            }
        }

        /// <summary>
        /// Draws the season and time-of-day pickers, the generic Seasons settings and, when that
        /// feature exists, the ambience switch and its settings.
        /// </summary>
        void DrawWeather()
        {
            var e = Plugin.Get<SeasonFeature>();
            if (e == null) return;
            if (!e.Enabled.Value) { GL("Turn the Seasons feature on in the Features tab first.", _hint); return; }
            GL("Season", _section);
            Card(() =>
            {
                // Shows both the selected setting and the CurrentName value side by side.
                GL("Selected: <b>" + e.Season.Value + "</b>   (showing: " + e.CurrentName + ")", _label);
                GUILayout.BeginHorizontal();
                foreach (string s in SeasonFeature.Names)
                    if (GUILayout.Button(s, s == e.Season.Value ? _tabSel : _btn, GUILayout.Height(30)))
                        e.Choose(s);
                GUILayout.EndHorizontal();
            });
            GL("Time of day", _section);
            Card(() =>
            {
                GL("Selected: <b>" + e.TimeOfDay.Value + "</b>   (showing: " + e.TimeName + ")", _label);
                GUILayout.BeginHorizontal();
                foreach (string s in SeasonFeature.TimeNames)
                    if (GUILayout.Button(s, s == e.TimeOfDay.Value ? _tabSel : _btn, GUILayout.Height(30)))
                        e.ChooseTime(s);
                GUILayout.EndHorizontal();
                GL("Only on your screen: nobody else is affected, also not when you are the host.", _hint);
            });
            Space(4);
            GL("Details", _section);
            // The remaining Seasons options are drawn by the shared section drawer.
            DrawSection(Plugin.Sec("Seasons"));
            var amb = Plugin.Get<AmbienceFeature>();
            if (amb != null)
            {
                Space(8);
                GL("Ambience sounds", _section);
                Card(() =>
                {
                    GUILayout.BeginHorizontal();
                    bool ambOn = Switch(amb.Enabled.Value);
                    if (ambOn != amb.Enabled.Value) amb.Enabled.Value = ambOn;
                    GL("Birds, crickets, waves, wind and soft music that follow time of day, season and weather.",
                       _hint);
                    GUILayout.EndHorizontal();
                });
                // The ambience detail section is drawn only while ambience is on.
                if (amb.Enabled.Value) DrawSection(Plugin.Sec("Ambience"));
            }
        }

        /// <summary>
        /// Draws the card for the player's own snowmen and pumpkins. The card is drawn even while
        /// Seasons is off; only a hint is added in that case.
        /// </summary>
        void DrawDecoCard()
        {
            var se = Plugin.Get<SeasonFeature>();
            if (se == null) return;
            GL("Own snowmen and pumpkins", _section);
            if (!se.Enabled.Value) GL("Turn the Seasons feature on in the Features tab so they show up in the world.", _hint);
            Card(() =>
            {
                GL("Place them yourself, exactly where you want. Once you have placed some, only yours are shown "
                   + "(winter: snowmen, autumn: pumpkins) and the random ones are gone. They are saved with exact "
                   + "coordinates and are there every time you enter a world. Each player has their own layout.", _hint);
                GUILayout.BeginHorizontal();
                GL("Size", _bold, GUILayout.Width(50));
                // Snaps the slider to steps of 0.05 between 0.5 and 2. For example, 1.237 × 20 =
                // 24.74, which rounds to 25, and 25 / 20 = 1.25.
                _decoSize = Mathf.Round(GUILayout.HorizontalSlider(_decoSize, 0.5f, 2f, GUILayout.Width(200)) * 20f) / 20f;
                GL(_decoSize.ToString("0.00") + "x", _hint, GUILayout.Width(60));
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (Btn("Place snowman", 0, _btnOn)) se.PlaceDeco("snowman", _decoSize);
                if (Btn("Place pumpkin", 0, _btnOn)) se.PlaceDeco("pumpkin", _decoSize);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (Btn("Turn nearest 45°")) se.RotateNearestDeco();
                if (Btn("Remove nearest", 0, _btnDanger)) se.RemoveNearestDeco();
                GUILayout.EndHorizontal();
                GL("Remove nearest also works on the random ones (within 6 m); they stay gone.", _hint);
                if (Btn("Bring removed random ones back")) se.RestoreRemovedDeco();
                GUILayout.BeginHorizontal();
                if (Btn("Remove all snowmen", 0, _btnDanger)) se.ClearDeco("snowman");
                if (Btn("Remove all pumpkins", 0, _btnDanger)) se.ClearDeco("pumpkin");
                GUILayout.EndHorizontal();
                GL("Yours: " + se.DecoCount("snowman") + " snowmen, " + se.DecoCount("pumpkin") + " pumpkins", _bold);
                Space(4);
                GUILayout.BeginHorizontal();
                // Export and import both return a message. It is stored in _decoMsg and stays
                // visible below the card until another action replaces it.
                if (Btn("Export (file + clipboard)")) _decoMsg = se.ExportDeco();
                if (Btn("Import from clipboard")) _decoMsg = se.ImportDeco(string.Empty);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                // The path field keeps its text between passes and accepts at most 200 characters.
                _decoPath = GUILayout.TextField(_decoPath, 200, GUILayout.Width(330));
                if (Btn("Import file", 120)) _decoMsg = se.ImportDeco(_decoPath);
                GUILayout.EndHorizontal();
                GL("Files live in BepInEx/config (TogetherPlus-decor.json is your layout). A file named "
                   + "decor-default.json next to the mod's dll is used for players who have no layout of their own.",
                   _hint);
                if (_decoMsg.Length > 0) GL(_decoMsg, _rich);
            });
        }

        /// <summary>
        /// Draws the Christmas tree card, and draws nothing at all when the feature is missing or
        /// disabled.
        /// </summary>
        void DrawTreeCard()
        {
            var xt = Plugin.Get<XmasTreeFeature>();
            if (xt == null || !xt.Enabled.Value) return;
            GL("Christmas tree", _section);
            Card(() =>
            {
                GL("Stand where the tree should be (e.g. the hill near the library). The host's spot is shared with everybody who has the mod.",
                   _hint);
                GUILayout.BeginHorizontal();
                if (Btn("Place in front of me", 0, _btnOn)) xt.PlaceHere();
                if (Btn("Remove", 100, _btnDanger)) xt.Remove();
                GUILayout.EndHorizontal();
            });
        }
    }
}
