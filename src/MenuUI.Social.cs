/*
 * Draws the Social tab of the overlay menu with Unity's immediate-mode GUI, so this code runs on
 * every GUI event and rebuilds all controls from scratch each time. DrawSocial builds the page in
 * order: the session planner and the other section drawers, then (only while the social feature is
 * enabled) the shared to-do list, lobby name colour, announcement and lobby info cards, and after
 * that the hidden-words filter and static help text. Feature objects come from Plugin.Get on each
 * pass and are skipped when missing or disabled. Text being edited is kept in MenuUI fields such
 * as _sesTitle, _announceBuf, _lobbyInfoBuf and _filterNew so it survives between passes, and it
 * reaches the feature settings only when a button is pressed.
 */
using System.Linq;
using UnityEngine;

namespace TogetherPlus
{
    internal sealed partial class MenuUI
    {
        private void DrawSessions()
        {
            var se = Plugin.Get<SessionsFeature>();
            if (se == null || !se.Enabled.Value) return;
            // A negative _sesHour means the form has not been set up yet, so the first draw starts
            // it one hour from now on the full hour, e.g. at 18:40 it shows 19:00.
            if (_sesHour < 0) { var nx = System.DateTime.Now.AddHours(1); _sesHour = nx.Hour; _sesMin = 0; _sesDay = (nx.Date - System.DateTime.Today).Days; }
            GL("Planned sessions", _section);
            Card(delegate
            {
                var list = se.Upcoming;
                if (list.Count == 0) GL("No planned sessions.", _hint);
                foreach (var x in list)
                {
                    GUILayout.BeginHorizontal();
                    // Your own sessions show only the bold title, while other players' sessions
                    // also name the host after it.
                    GL((x.Mine ? "<b>" + x.Title + "</b>" : "<b>" + x.Title + "</b>  <color=#9a8f90>" + (L.German ? "von " : "by ") + x.Host + "</color>") + "\n<size=12>" + SessionsFeature.When(x) + (string.IsNullOrEmpty(x.Note) ? string.Empty : "  ·  " + x.Note) + "</size>", _richS);
                    GUILayout.FlexibleSpace();
                    // ExitGUI ends this GUI pass at once, so the foreach does not go on over a
                    // list that Cancel may have changed and the open horizontal group does not
                    // have to be closed by hand.
                    if (x.Mine && Btn("Cancel", 100f, _btnDanger)) { se.Cancel(x); GUIUtility.ExitGUI(); }
                    GUILayout.EndHorizontal();
                }
                Space(6f);
                GL("Plan a session", _bold);
                GUILayout.BeginHorizontal(); GL("Title", _label, GUILayout.Width(90f)); _sesTitle = GUILayout.TextField(_sesTitle ?? string.Empty, 60, GUILayout.Width(300f)); GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal(); GL("Day", _label, GUILayout.Width(90f));
                var gc = L.German ? new System.Globalization.CultureInfo("de-DE") : new System.Globalization.CultureInfo("en-GB");
                // _sesDay holds an offset of 0 to 6 days from today. The first two buttons say
                // Today and Tomorrow and are wider, and the rest show the short weekday in the
                // chosen culture, so on a Monday d = 2 shows Wed in English.
                for (var d = 0; d < 7; d++)
                {
                    var lb = d == 0 ? L.T("Today") : d == 1 ? L.T("Tomorrow") : System.DateTime.Today.AddDays(d).ToString("ddd", gc);
                    if (Btn(lb, d < 2 ? 80 : 50, _sesDay == d ? _btnOn : _btn)) _sesDay = d;
                }
                GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal(); GL("Time", _label, GUILayout.Width(90f));
                // Adding 23 instead of subtracting 1 keeps the left side of % non-negative, so 0
                // wraps to 23. In C# a negative left side would give a negative result.
                if (Btn("-1h", 50f)) _sesHour = (_sesHour + 23) % 24;
                // Minutes wrap into the hour and change only the hour, never _sesDay: 19:00
                // becomes 18:45, and 00:00 becomes 23:45 on the same chosen day.
                if (Btn("-15", 50f)) { _sesMin -= 15; if (_sesMin < 0) { _sesMin += 60; _sesHour = (_sesHour + 23) % 24; } }
                GL("<b>" + _sesHour.ToString("00") + ":" + _sesMin.ToString("00") + "</b>", _richS, GUILayout.Width(60f));
                // 23:45 plus 15 becomes 00:00, again without moving the day.
                if (Btn("+15", 50f)) { _sesMin += 15; if (_sesMin >= 60) { _sesMin -= 60; _sesHour = (_sesHour + 1) % 24; } }
                if (Btn("+1h", 50f)) _sesHour = (_sesHour + 1) % 24;
                GUILayout.Space(16f);
                GL("Length", _label, GUILayout.Width(70f));
                // Length moves in 30-minute steps and stays between 30 and 720 minutes, so
                // pressing -30 at 30 leaves it at 30.
                if (Btn("-30", 50f)) _sesLen = Mathf.Max(30, _sesLen - 30);
                GL("<b>" + HostStatsFeature.Dur(System.TimeSpan.FromMinutes(_sesLen)) + "</b>", _richS, GUILayout.Width(70f));
                if (Btn("+30", 50f)) _sesLen = Mathf.Min(720, _sesLen + 30);
                GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal(); GL("Note", _label, GUILayout.Width(90f)); _sesNote = GUILayout.TextField(_sesNote ?? string.Empty, 200, GUILayout.Width(300f)); GUILayout.FlexibleSpace();
                if (Btn("Plan session", 150f, _btnOn))
                {
                    // Start time is midnight of the chosen day plus hour and minute, e.g. _sesDay
                    // 1 at 19:45 gives tomorrow 19:45. Only title and note are cleared afterwards,
                    // so day, time and length stay for the next plan.
                    se.Plan(_sesTitle, System.DateTime.Today.AddDays(_sesDay).AddHours(_sesHour).AddMinutes(_sesMin), _sesLen, _sesNote);
                    _sesTitle = string.Empty; _sesNote = string.Empty;
                }
                GUILayout.EndHorizontal();
                GL("Your friends with the mod see it and get a reminder; with the Discord lobby post webhook it is announced in your channel too.", _hint);
                GUILayout.BeginHorizontal();
                ToggleCell(se.ShareWithFriends, "Share with friends"); ToggleCell(se.PostToDiscord, "Announce in Discord"); ToggleCell(se.FriendReminders, "Reminders for friends' sessions");
                GUILayout.EndHorizontal();
            });
        }
        /// <summary>
        /// Static, so code outside the menu can call it: it asks for tab 7 through _wantTab and
        /// opens the menu only if it is closed, because calling Toggle on an open menu would close
        /// it.
        /// </summary>
        public static void OpenSessions() { _wantTab = 7; if (!_open) Toggle(); }

        private void DrawSocial()
        {
            DrawSessions();
            DrawStudy();
            DrawAchievements();
            DrawHostStats();
            var so = Plugin.Get<SocialFeature>();
            if (so != null && so.Enabled.Value) DrawLobbyCheck(so);
            DrawAutoReply();
            DrawDiscordPost();
            if (so != null && so.Enabled.Value)
            {
                GL("Shared to-do list", _section);
                Card(delegate
                {
                    for (var i = 0; i < so.TodoCount; i++)
                    {
                        var idx = i;
                        GUILayout.BeginHorizontal();
                        var ok = so.TodoDone(i);
                        if (Btn(ok ? "[x]" : "[ ]", 46f, ok ? _btnOn : null)) so.TodoToggle(idx);
                        GL(ok ? "<color=#7a9a52>" + so.TodoText(i) + "</color>" : so.TodoText(i), _rich);
                        GUILayout.FlexibleSpace();
                        // Removing an item moves later items down one index, so the row's
                        // horizontal group is closed here and the loop stops; the rest of the list
                        // is drawn on the next pass.
                        if (Btn("x", 36f, _btnDanger)) { so.TodoRemove(idx); GUILayout.EndHorizontal(); break; }
                        GUILayout.EndHorizontal();
                    }
                    if (so.TodoCount == 0) GL("Nothing on the list yet. Everyone with the mod can add and tick items.", _hint);
                    GUILayout.BeginHorizontal();
                    _todoNew = GUILayout.TextField(_todoNew, 60, GUILayout.Width(300f));
                    // Text that is only whitespace is ignored, but the text is passed on untrimmed
                    // when it has content.
                    if (Btn("Add", 80f, _btnOn) && _todoNew.Trim().Length > 0) { so.TodoAdd(_todoNew); _todoNew = string.Empty; }
                    if (so.TodoCount > 0 && Btn("Clear all", 100f, _btnDanger)) { so.TodoClear(); }
                    GUILayout.EndHorizontal();
                    // Switch returns the new state, and it is written back only when it differs,
                    // so the setting changes only on a real click and not on every GUI event.
                    var ov = Switch(so.ShowTodo.Value, 46f);
                    if (ov != so.ShowTodo.Value) so.ShowTodo.Value = ov;
                    GL("Show the list on screen", _hint);
                });

                GL("Lobby name colour", _section);
                Card(delegate
                {
                    GL("Colours the name of lobbies you create. Everybody sees it in the lobby list, also without the mod. Also right in the Create Game panel (button Name colour).", _hint);
                    GUILayout.BeginHorizontal();
                    // One button per name style, with the current style highlighted; a click
                    // stores that style's string as the setting.
                    foreach (var s in SocialFeature.NameStyles) if (Btn(s, 100f, so.LobbyNameStyle.Value == s ? _btnOn : null)) so.LobbyNameStyle.Value = s;
                    GUILayout.EndHorizontal();
                    var st = so.LobbyNameStyle.Value;
                    // Colour shows one editor for colour A, and Gradient adds a second editor for
                    // colour B as the end colour. Any other style shows no editor.
                    if (st == "Colour" || st == "Gradient")
                    {
                        GUILayout.BeginHorizontal();
                        GUILayout.BeginVertical(GUILayout.Width(300f));
                        var c1 = ColorEditor(st == "Colour" ? "Colour" : "Start", so.LobbyNameColorA.Value);
                        if (c1 != so.LobbyNameColorA.Value) so.LobbyNameColorA.Value = c1;
                        GUILayout.EndVertical();
                        if (st == "Gradient") { GUILayout.Space(14f); GUILayout.BeginVertical(GUILayout.Width(300f)); var c2 = ColorEditor("End", so.LobbyNameColorB.Value); if (c2 != so.LobbyNameColorB.Value) so.LobbyNameColorB.Value = c2; GUILayout.EndVertical(); }
                        GUILayout.EndHorizontal();
                    }
                    // A sample name shows the current style live whenever a style other than Off
                    // is chosen.
                    if (st != "Off") GL(SocialFeature.PreviewRich(so.StyledLobbyName("[GER] Cozy Lobby")), _rich, GUILayout.Height(28f));
                });

                var msf = Plugin.Get<MessagesFeature>();
                if (msf != null && msf.Enabled.Value)
                {
                    Card(delegate
                    {
                        GL("Lobby announcement", _bold);
                        if (GtNet.IsHost)
                        {
                            GL("A banner at the top of the screen for everybody with the mod (emoji as pictures); players without the mod get it as a chat line, emoji as codes like :fire:.", _hint);
                            // A null buffer means it has not been filled yet, so it is loaded from
                            // the saved announcement once and after that only holds the host's
                            // edits.
                            if (_announceBuf == null) _announceBuf = msf.Announcement.Value ?? string.Empty;
                            _announceBuf = GUILayout.TextArea(_announceBuf, 200, GUILayout.MinHeight(90f));
                            if (_announceBuf.Trim().Length > 0) RichPreview(_announceBuf);
                            GUILayout.BeginHorizontal();
                            // After saving, the buffer is read back from the setting so it shows
                            // exactly what SetAnnouncement stored.
                            if (Btn("Show for everybody", 180f, _btnOn)) { msf.SetAnnouncement(_announceBuf); _announceBuf = msf.Announcement.Value; }
                            if (!string.IsNullOrEmpty(msf.Announcement.Value) && Btn("Remove", 100f, _btnDanger)) { msf.SetAnnouncement(string.Empty); _announceBuf = string.Empty; }
                            GUILayout.EndHorizontal();
                        }
                        else if (string.IsNullOrEmpty(msf.Current)) GL("The host has not set an announcement.", _hint);
                        else RichPreview(msf.Current);
                        GL("Private messages: /msg <player> <text>, answer with /r <text>.", _hint);
                    });
                }

                Card(delegate
                {
                    GL("Lobby info", _bold);
                    // Filled once for everyone, but only the host gets the text area; other
                    // players see CurrentInfo.
                    if (_lobbyInfoBuf == null) _lobbyInfoBuf = so.LobbyInfo.Value ?? string.Empty;
                    if (GtNet.IsHost)
                    {
                        GL("Rules, how long the lobby stays open, closing time ... New players see a line with this in the chat (also without the mod).", _hint);
                        _lobbyInfoBuf = GUILayout.TextArea(_lobbyInfoBuf, 200, GUILayout.MinHeight(90f));
                        GUILayout.BeginHorizontal();
                        // A null saved value counts as empty, so an empty buffer with no saved
                        // info does not count as changed.
                        var dirty = _lobbyInfoBuf != (so.LobbyInfo.Value ?? string.Empty);
                        // Line breaks are flattened before saving: carriage returns are dropped
                        // and each newline becomes two spaces, then the text is trimmed, so "No
                        // spam\r\nBe nice" is stored as "No spam  Be nice". Reloading the buffer
                        // afterwards clears dirty.
                        if (Btn("Save", 120f, dirty ? _btnOn : _btn)) { so.SetInfo(_lobbyInfoBuf.Replace("\r", string.Empty).Replace("\n", "  ").Trim()); _lobbyInfoBuf = so.LobbyInfo.Value; }
                        if (dirty && Btn("Undo changes", 120f)) _lobbyInfoBuf = so.LobbyInfo.Value ?? string.Empty;
                        GUILayout.EndHorizontal();
                    }
                    else GL(string.IsNullOrEmpty(so.CurrentInfo) ? "The host has not set any lobby info." : so.CurrentInfo, _rich);
                });
                // Only the host sees this switch.
                if (GtNet.IsHost) Card(delegate
                {
                    GUILayout.BeginHorizontal();
                    var v = Switch(so.AnnounceInfo.Value, 46f);
                    if (v != so.AnnounceInfo.Value) so.AnnounceInfo.Value = v;
                    GL("Post the lobby info in the chat when someone joins", _label);
                    GUILayout.EndHorizontal();
                });
            }
            var cp = Plugin.Get<ChatPlusFeature>();
            if (cp != null && cp.Enabled.Value)
            {
                Card(delegate
                {
                    GL("Hidden words", _bold);
                    GL("One word per line (or separated by commas). Chat messages containing one of them are not shown to you.", _hint);
                    // The list is stored comma-separated and edited one word per line: "foo,
                    // bar,,baz" is shown as "foo\nbar\nbaz".
                    var cur = string.Join("\n", (cp.Banned.Value ?? string.Empty).Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim()).Where(w => w.Length > 0).ToArray());
                    // The buffer is reset only when the stored list differs from what was last
                    // loaded, so unsaved edits survive later passes, but a change made elsewhere
                    // or a save replaces them.
                    if (_filterNew == null || _filterSaved != cur) { _filterNew = cur; _filterSaved = cur; }
                    _filterNew = GUILayout.TextArea(_filterNew, 1500, GUILayout.MinHeight(110f));
                    GUILayout.BeginHorizontal();
                    var dirty = _filterNew != cur;
                    if (Btn("Save", 120f, dirty ? _btnOn : _btn))
                    {
                        // Newlines and commas both split words; entries are trimmed, and empty
                        // ones and exact duplicates are dropped, so "a\nb, a" is saved as "a,b".
                        // On the next pass the buffer shows this cleaned form.
                        var parts = _filterNew.Replace("\r", string.Empty).Split(new[] { '\n', ',' }, System.StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim()).Where(w => w.Length > 0).Distinct().ToArray();
                        cp.Banned.Value = string.Join(",", parts);
                    }
                    // Undo returns the buffer to the stored list.
                    if (dirty && Btn("Undo changes", 120f)) _filterNew = cur;
                    GUILayout.EndHorizontal();
                    GL("Emoji: use the smiley button next to the chat box.", _hint);
                });
            }
            GL("Boards", _section);
            Card(delegate { GL("Draw on a board and the mod panels appear next to the chalk bar: 48 extra colours, pen thickness, line / box / oval / text tools, sponges and Clear board. Colours beyond the game's own are only seen by players with the mod.", _hint); });
            GL("Friends", _section);
            // The Friends settings are drawn whenever the social feature exists, even while it is
            // disabled.
            if (so != null) DrawSection(Plugin.Sec("Social"));
        }
    }
}
