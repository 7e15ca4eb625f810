/*
 * Draws several parts of the mod's options menu with Unity's immediate-mode GUI, so each method
 * runs on every GUI event and rebuilds its controls from fields kept on the partial MenuUI. Text
 * typed in fields, the open or closed state of dropdowns, the scroll position and the measured
 * card width live in those fields between events. The settings page and its group and search bar
 * read the same fields. _setSec and _setSearch decide whether DrawSettings shows one filtered list
 * or the full page of cards followed by every config entry. Config entries are always listed
 * without the section returned by Plugin.Sec("Features"), ordered by raw section name and then by
 * SortKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TogetherPlus
{
    internal sealed partial class MenuUI
    {
        /// <summary>
        /// Built the first time PreviewRow runs, as a copy of _rich with left alignment, no
        /// wrapping and white text. It is then reused, so a new GUIStyle is not allocated on every
        /// GUI event.
        /// </summary>
        GUIStyle _richDark;

        /// <summary>
        /// With prominent set, draws a single card that holds only the code input and a Restore
        /// button, then returns. Otherwise it draws a row that shows the current code and a second
        /// row for restoring. Both layouts write to _restoreIn, so typed text is kept if the layout
        /// changes.
        /// </summary>
        void RestoreCard(FriendsFeature fr, bool prominent)
        {
            if (prominent)
            {
                Card(delegate
                {
                    GL("Get your friends back", _bold);
                    GL("This install is new for the mailbox (togetherplus-mailbox.key is missing). " +
                       "Enter your restore code to get your friend list back - then the mailbox works again.", _hint);
                    GUILayout.BeginHorizontal();
                    // The input is capped at 24 characters. The text is passed to fr.Restore
                    // untrimmed.
                    _restoreIn = GUILayout.TextField(_restoreIn ?? string.Empty, 24, GUILayout.Width(240f));
                    if (Btn("Restore", 110f, _btnOn)) fr.Restore(_restoreIn);
                    GUILayout.EndHorizontal();
                });
                return;
            }
            GUILayout.BeginHorizontal();
            GL("Restore code:", _label, GUILayout.Width(110f));
            string code = fr.RestoreCode;
            // A null RestoreCode means no backup exists yet. In that case only "Back up now" is
            // offered, and only while MailboxOn is true.
            if (code != null)
            {
                // While _showRestore is false, a fixed masked pattern is drawn instead of the
                // code. Copy still places the real code on the clipboard.
                GL(_showRestore ? "<b>" + code + "</b>" : "\u2022\u2022\u2022\u2022-\u2022\u2022\u2022\u2022-\u2022\u2022\u2022\u2022-\u2022\u2022\u2022\u2022", _richS, GUILayout.Width(200f));
                if (Btn(_showRestore ? "Hide" : "Show", 70f)) _showRestore = !_showRestore;
                if (Btn("Copy", 70f)) { UnityEngine.GUIUtility.systemCopyBuffer = code; Game.Say("Restore code copied - keep it somewhere safe.", 3.2f); }
                // Passes true here, while the first-backup button below passes false.
                if (Btn("New code", 100f)) fr.BackupNow(true);
            }
            else
            {
                GL("<color=#9a8f90>comes with the first backup</color>", _richS, GUILayout.Width(200f));
                if (fr.MailboxOn && Btn("Back up now", 120f)) fr.BackupNow(false);
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GL("Restore:", _label, GUILayout.Width(110f));
            _restoreIn = GUILayout.TextField(_restoreIn ?? string.Empty, 24, GUILayout.Width(200f));
            if (Btn("Restore", 100f)) fr.Restore(_restoreIn);
            GUILayout.EndHorizontal();
            GL("Keep the restore code: with it a new install gets your friends, nicknames, birthdays, groups and blocked players back.", _hint);
        }

        /// <summary>
        /// A message is sent either by the Send button or by Return or keypad Enter while the field
        /// named tp_fchat (tp_gchat for a group) has focus. Text that is empty or only whitespace is
        /// ignored and left in the field. Otherwise the untrimmed text goes to send and the field is
        /// cleared. The field accepts at most 280 characters. A group chat keeps its own text, so a
        /// friend chat open at the same time does not send it.
        /// </summary>
        void ChatInput(Action<string> send, bool group = false)
        {
            GUILayout.BeginHorizontal();
            // The name must be set right before the TextField so that it attaches to that field.
            // The focus check below compares against this name.
            string control = group ? "tp_gchat" : "tp_fchat";
            GUI.SetNextControlName(control);
            string text = GUILayout.TextField((group ? _groupText : _chatText) ?? string.Empty, 280, GUILayout.Width(470f));
            if (group) _groupText = text; else _chatText = text;
            bool enter = Event.current.type == EventType.KeyDown
                         && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)
                         && GUI.GetNameOfFocusedControl() == control;
            if (Btn("Send", 90f, _btnOn) || enter)
            {
                if (text.Trim().Length > 0)
                {
                    send(text);
                    if (group) _groupText = string.Empty; else _chatText = string.Empty;
                    // The Enter event is consumed only when a message was actually sent, so later
                    // controls do not also react to the same key press.
                    if (enter) Event.current.Use();
                }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Lays out a label column 170 wide and 28 high, then takes the rest of the row for a dark
        /// rounded box. The rich text is drawn inside that box, inset 10 pixels on the left and 4
        /// on the right, hence the width minus 14.
        /// </summary>
        void PreviewRow(string label, string rich)
        {
            GUILayout.BeginHorizontal();
            GL(label, _hint, GUILayout.Width(170f), GUILayout.Height(28f));
            Rect r = GUILayoutUtility.GetRect(10f, 28f, GUILayout.ExpandWidth(true));
            GameSkin.Box(r, new Color(0.20f, 0.17f, 0.18f, 0.92f), 8);
            GUI.Label(new Rect(r.x + 10f, r.y, r.width - 14f, r.height), rich,
                _richDark ?? (_richDark = new GUIStyle(_rich) { alignment = TextAnchor.MiddleLeft, wordWrap = false, normal = { textColor = Color.white } }));
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Works in two passes. The first RichLine call, with its last argument false, only
        /// supplies the height used to reserve the layout rect. The second call, with true, draws
        /// into the reserved rect, 3 pixels down so the line sits centred in the 6 extra pixels.
        /// </summary>
        void RichPreview(string text)
        {
            // The width comes from the last repaint. Before any repaint it falls back to 600, and
            // it is never below 200. For example, after a repaint gives r.width 520, the next
            // measurement uses 520.
            float w = Mathf.Max(200f, _cardWidth > 0f ? _cardWidth : 600f);
            float h = EmojiSprites.RichLine(new Rect(0f, 0f, w, 100f), text, _label, false);
            Rect r = GUILayoutUtility.GetRect(w, h + 6f, GUILayout.ExpandWidth(true));
            // The width is stored only on Repaint, because during the Layout event GetRect returns
            // a placeholder rect, not the final one.
            if (Event.current.type == EventType.Repaint) _cardWidth = r.width;
            EmojiSprites.RichLine(new Rect(r.x, r.y + 3f, r.width, h), text, _label, true);
        }

        /// <summary>
        /// Lists every command sorted by name on each draw. When the trimmed search text is empty,
        /// all commands show. Otherwise a command shows if its name or its description contains the
        /// text, compared in lower case.
        /// </summary>
        void DrawCommands()
        {
            GL("Chat commands (Tab completes them while you type)", _section);
            GUILayout.BeginHorizontal();
            GL("Search", _label, GUILayout.Width(70f));
            _cmdFilter = GUILayout.TextField(_cmdFilter, 30, GUILayout.Width(240f));
            GUILayout.EndHorizontal();
            string q = (_cmdFilter ?? string.Empty).Trim().ToLowerInvariant();
            foreach (Command c in Commands.List.OrderBy(x => x.Name))
            {
                if (q.Length > 0 && !c.Name.ToLowerInvariant().Contains(q)
                    && !(c.Description ?? string.Empty).ToLowerInvariant().Contains(q)) continue;
                // Gives the delegate its own variable for this iteration's command.
                Command cc = c;
                Card(delegate
                {
                    // Falls back to "/" plus the name when the command has no Usage text.
                    GL(cc.Usage ?? "/" + cc.Name, _bold);
                    GL(cc.Description ?? string.Empty, _hint);
                });
            }
        }

        /// <summary>
        /// Removes a leading all-digit prefix and the space after it, so "03 Chat" becomes "Chat".
        /// "Chat" has no space, and " Chat" and "v2 Chat" do not start with a run of digits, so
        /// they come back unchanged. Sorting by raw section names keeps the numeric order, while
        /// the stripped names are what users see.
        /// </summary>
        static string SecName(string section)
        {
            int i = section.IndexOf(' ');
            return i > 0 && section.Substring(0, i).All(char.IsDigit) ? section.Substring(i + 1) : section;
        }

        void DrawSettingsNav()
        {
            // Dropdown groups are ordered by their shown name, passed through L.T after SecName,
            // not by the numeric prefix.
            var secs = Plugin.Settings.Keys.Select(k => k.Section).Where(sc => sc != Plugin.Sec("Features")).Distinct().OrderBy(sc => L.T(SecName(sc))).ToList();
            GUILayout.BeginHorizontal();
            string cur = _setSec.Length == 0 ? L.T("All settings") : L.T(SecName(_setSec));
            if (GUILayout.Button(L.T("Group") + ": " + cur + (_setDrop ? "  ^" : "  v"), _setDrop ? _btnOn : _btn, GUILayout.Width(260f), GUILayout.Height(26f))) _setDrop = !_setDrop;
            GUILayout.Space(10f);
            GL("Search", _label, GUILayout.Width(60f));
            string ns = GUILayout.TextField(_setSearch ?? string.Empty, 40, GUILayout.Width(220f), GUILayout.Height(26f));
            // Any edit to the search resets the scroll position and closes the dropdown.
            if (ns != _setSearch) { _setSearch = ns; _scroll = Vector2.zero; _setDrop = false; }
            // Clearing also drops keyboard focus. A focused IMGUI text field keeps its own edit
            // text and would otherwise keep showing the old search.
            if (_setSearch.Length > 0 && Btn("x", 30f)) { _setSearch = string.Empty; GUI.FocusControl(string.Empty); }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            if (_setDrop)
            {
                // The empty key stands for "All settings". DrawSettings treats an empty _setSec as
                // having no group filter.
                var options = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(string.Empty, "All settings") };
                foreach (string sec in secs) options.Add(new KeyValuePair<string, string>(sec, SecName(sec)));
                // Puts four buttons in each row, (window width − 70) / 4 wide with a minimum of
                // 120. A 710-wide window gives 160 per button, while 500 would give 107.5, which
                // is raised to 120.
                float each = Mathf.Max(120f, (_rect.width - 70f) / 4f);
                GUILayout.BeginVertical(_card);
                for (int i = 0; i < options.Count; i += 4)
                {
                    GUILayout.BeginHorizontal();
                    for (int j = i; j < i + 4 && j < options.Count; j++)
                    {
                        KeyValuePair<string, string> o = options[j];
                        bool on = _setSec == o.Key;
                        if (GUILayout.Button(L.T(o.Value), on ? _btnOn : _btn, GUILayout.Width(each), GUILayout.Height(22f)))
                        {
                            // Choosing a group also clears the search, because in DrawSettings a
                            // search overrides the group.
                            _setSec = o.Key; _setSearch = string.Empty; _setDrop = false; _scroll = Vector2.zero;
                            GUI.FocusControl(string.Empty);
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
        /// Matches the query as an ordinal, case-insensitive substring against the raw key, L.T of
        /// the key, the stripped section name and L.T of that name. Null or empty candidates never
        /// match. A query that is empty after trimming matches everything, so a search of only
        /// spaces still takes the filtered branch of DrawSettings and lists every entry.
        /// </summary>
        bool Matches(BepInEx.Configuration.ConfigDefinition k, string q)
        {
            q = q.Trim();
            if (q.Length == 0) return true;
            Func<string, bool> has = t => !string.IsNullOrEmpty(t) && t.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
            return has(k.Key) || has(L.T(k.Key)) || has(SecName(k.Section)) || has(L.T(SecName(k.Section)));
        }

        /// <summary>
        /// Has two modes. A search or a chosen group shows only matching entries. Otherwise the
        /// full page is drawn: fixed cards for language, sizes, export, support, tools and
        /// profiles, then every entry grouped by section.
        /// </summary>
        void DrawSettings()
        {
            var cfg = Plugin.Settings;
            if (_setSearch.Length > 0 || _setSec.Length > 0)
            {
                // ONE group at a time, or a search: nothing else gets built
                string last = null; int shown = 0;
                foreach (var k in cfg.Keys.Where(k => k.Section != Plugin.Sec("Features"))
                                         .OrderBy(k => k.Section).ThenBy(k => SortKey(k.Key)))
                {
                    // While a search is active, the chosen group is ignored.
                    if (_setSearch.Length > 0 ? !Matches(k, _setSearch) : k.Section != _setSec) continue;
                    // A header is drawn whenever the section changes. Spacing is added only
                    // between groups, not before the first one.
                    if (k.Section != last) { if (last != null) Space(10f); GL(SecName(k.Section), _section); last = k.Section; }
                    DrawEntry(cfg[k.Section, k.Key]);
                    shown++;
                }
                if (shown == 0) GL("Nothing found.", _hint);
                return;
            }
            GL("Language", _section);
            Card(delegate
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(L.T("Menu language"), _label, GUILayout.Width(150f));
                // Toggles the language list open or closed. Choosing a language sets
                // Plugin.Language.Value and closes the list.
                if (GUILayout.Button(Plugin.Language.Value + (_langOpen ? "  ^" : "  v"), _btn, GUILayout.Width(160f), GUILayout.Height(28f))) _langOpen = !_langOpen;
                GUILayout.EndHorizontal();
                if (_langOpen)
                {
                    foreach (string name in L.Names)
                        if (GUILayout.Button(name, name == Plugin.Language.Value ? _btnOn : _btn, GUILayout.Width(160f), GUILayout.Height(28f)))
                        { Plugin.Language.Value = name; _langOpen = false; }
                }
            });
            GL("Sizes", _section);
            Card(delegate
            {
                // The last two arguments are the minimum and maximum of each size slider.
                SizeRow("Menu", Plugin.MenuScale, 0.7f, 1.8f);
                SizeRow("Notes and cards", Plugin.HudScale, 0.7f, 1.6f);
                SizeRow("Chat text", Plugin.ChatTextScale, 0.6f, 2f);
                SizeRow("Chat window", Plugin.ChatScale, 0.6f, 2f);
                GUILayout.BeginHorizontal();
                GL("Grip at the chat", _label, GUILayout.Width(170f));
                bool g = Switch(Plugin.ChatResize.Value, 46f);
                if (g != Plugin.ChatResize.Value) Plugin.ChatResize.Value = g;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GL("Drag the small grip at the top-right corner of the chat window to make it bigger or smaller.", _hint);
            });
            GL("Export / import settings", _section);
            Card(delegate
            {
                GL("All TogetherPlus settings as one code or file - to share your setup or take it to another PC. " +
                   "Webhook links and the mailbox are left out.", _hint);
                GUILayout.BeginHorizontal();
                if (Btn("Copy settings code", 190f, _btnOn)) SettingsIO.CopyCode();
                if (Btn("Import from clipboard", 200f)) SettingsIO.ImportClipboard();
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (Btn("Save as file", 190f)) SettingsIO.SaveFile();
                if (Btn("Load file", 200f)) SettingsIO.LoadFile();
                if (Btn("Open folder", 140f))
                {
                    // Opens the data folder through a file URL with forward slashes. Any exception
                    // is swallowed so the menu keeps drawing.
                    try { UnityEngine.Application.OpenURL("file:///" + Plugin.DataDir.Replace('\\', '/')); } catch { }
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GL(SettingsIO.FilePath, _hint);
            });
            GL("Support", _section);
            Card(delegate
            {
                GL("Questions, bugs or ideas? Join the support Discord:", _hint);
                GUILayout.BeginHorizontal();
                if (Btn("Support Discord", 160f, _btnOn))
                {
                    // Any exception from opening an external page is swallowed, as with the folder
                    // link.
                    try { UnityEngine.Application.OpenURL("https://discord.gg/example"); } catch { }
                }
                GL("https://discord.gg/example", _hint);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (Btn("Website", 160f))
                {
                    try { UnityEngine.Application.OpenURL("https://togetherplus.example"); } catch { }
                }
                GL("https://togetherplus.example", _hint);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (Btn("Donate", 160f, _btnOn))
                {
                    try { UnityEngine.Application.OpenURL("https://ko-fi.com/modmaker"); } catch { }
                }
                GL(L.T("Support TogetherPlus on Ko-fi") + "  -  https://ko-fi.com/modmaker", _hint);
                GUILayout.EndHorizontal();
            });
            GL("Tools", _section);
            Card(delegate
            {
                GUILayout.BeginHorizontal();
                if (Btn("Create bug report", 0f, _btnOn))
                {
                    // _lastReport holds either the saved report's name or "failed: " plus the
                    // error message, and is shown under the button until the next attempt.
                    try { _lastReport = Tools.CreateReport(); Game.Say("Report saved: " + _lastReport, 3.2f); }
                    catch (Exception e) { _lastReport = "failed: " + e.Message; }
                }
                GUILayout.EndHorizontal();
                if (_lastReport.Length > 0) GL(_lastReport, _hint);
                GL("The report holds versions, settings and the last log lines (no Steam IDs, roles or rules). Check it before you share it.", _hint);
            });
            GL("Profiles", _section);
            Card(delegate
            {
                GL("Save the current settings under a name and switch back later (e.g. Host mode, Relaxed).", _hint);
                GUILayout.BeginHorizontal();
                _profileName = GUILayout.TextField(_profileName, 24, GUILayout.Width(240f));
                // The name field is cleared only when SaveProfile returns true, so a rejected name
                // stays for editing.
                if (Btn("Save profile", 120f, _btnOn) && Tools.SaveProfile(_profileName)) _profileName = string.Empty;
                GUILayout.EndHorizontal();
                // The profile list is read again on every draw, so Save and Delete show up on the
                // next GUI event.
                foreach (string p in Tools.ProfileNames())
                {
                    GUILayout.BeginHorizontal();
                    GL(p, _bold);
                    GUILayout.FlexibleSpace();
                    if (Btn("Load", 80f)) Tools.LoadProfile(p);
                    if (Btn("Delete", 80f, _btnDanger)) Tools.DeleteProfile(p);
                    GUILayout.EndHorizontal();
                }
            });
            GL("All settings", _section);
            // Unlike the filtered mode, spacing is added before every section header here,
            // including the first.
            string lastSection = null;
            foreach (var k in cfg.Keys.Where(k => k.Section != Plugin.Sec("Features"))
                                     .OrderBy(k => k.Section).ThenBy(k => SortKey(k.Key)))
            {
                if (k.Section != lastSection)
                {
                    Space(10f);
                    GL(SecName(k.Section), _section);
                    lastSection = k.Section;
                }
                DrawEntry(cfg[k.Section, k.Key]);
            }
        }

        /// <summary>
        /// Draws one section's entries in SortKey order, with no header, skipping keys that Custom
        /// contains.
        /// </summary>
        void DrawSection(string section)
        {
            var cfg = Plugin.Settings;
            foreach (var k in cfg.Keys.Where(k => k.Section == section && !Custom.Contains(k.Key)).OrderBy(k => SortKey(k.Key)))
                DrawEntry(cfg[k.Section, k.Key]);
        }

        /// <summary>
        /// Replacing MasterVolume with a one-character control string makes it sort ahead of the
        /// ordinary key names in its section.
        /// </summary>
        static string SortKey(string key) { return key == "MasterVolume" ? "\x01" : key; }

        /// <summary>
        /// TextRow reports an edit through ch, and only then is the config value written. The ids
        /// passed to TextRow are the same keys that Reset later removes from _buffers.
        /// </summary>
        void DrawJoinLeave(JoinLeaveFeature jl)
        {
            Card(delegate
            {
                GL("Join / leave lines", _bold);
                GL("Placeholders: {name} = player, {count} = players in the lobby, {time} = time. Empty friend text = normal text.", _hint);
                bool ch; string s;
                s = TextRow("jl_join", "Join text", jl.JoinText.Value, 330f, out ch); if (ch) jl.JoinText.Value = s;
                s = TextRow("jl_leave", "Leave text", jl.LeaveText.Value, 330f, out ch); if (ch) jl.LeaveText.Value = s;
                s = TextRow("jl_fjoin", "Friend joins", jl.FriendJoinText.Value, 330f, out ch); if (ch) jl.FriendJoinText.Value = s;
                s = TextRow("jl_fleave", "Friend leaves", jl.FriendLeaveText.Value, 330f, out ch); if (ch) jl.FriendLeaveText.Value = s;
                GUILayout.BeginHorizontal();
                GL("Arrow and star", _label, GUILayout.Width(120f));
                bool sym = Switch(jl.Symbols.Value, 46f);
                if (sym != jl.Symbols.Value) jl.Symbols.Value = sym;
                GUILayout.EndHorizontal();
                Space(4f);
                GUILayout.BeginHorizontal();
                // The three colour editors sit side by side in columns 210 wide.
                GUILayout.BeginVertical(GUILayout.Width(210f));
                string c = ColorEditor("Join", jl.JoinColor.Value); if (c != jl.JoinColor.Value) jl.JoinColor.Value = c;
                GUILayout.EndVertical();
                GUILayout.Space(10f);
                GUILayout.BeginVertical(GUILayout.Width(210f));
                c = ColorEditor("Leave", jl.LeaveColor.Value); if (c != jl.LeaveColor.Value) jl.LeaveColor.Value = c;
                GUILayout.EndVertical();
                GUILayout.Space(10f);
                GUILayout.BeginVertical(GUILayout.Width(210f));
                c = ColorEditor("Friend", jl.FriendColor.Value); if (c != jl.FriendColor.Value) jl.FriendColor.Value = c;
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
                Space(4f);
                // The sample count is at least 2, and the leave previews use one less. When alone
                // in the lobby, join previews show 2 and leave previews show 1.
                int n = Math.Max(2, Game.Players().Count);
                // The first flag is true for join lines and the second for friend lines, with a
                // fixed sample name and the count.
                PreviewRow("Player joins", jl.Line(true, false, "Asher", n));
                PreviewRow("Player leaves", jl.Line(false, false, "Asher", n - 1));
                PreviewRow("Friend joins", jl.Line(true, true, "Mia", n));
                PreviewRow("Friend leaves", jl.Line(false, true, "Mia", n - 1));
                if (Btn("Reset", 90f))
                {
                    jl.JoinText.Value = "{name} joined"; jl.LeaveText.Value = "{name} left";
                    jl.FriendJoinText.Value = string.Empty; jl.FriendLeaveText.Value = string.Empty;
                    jl.JoinColor.Value = "81C995"; jl.LeaveColor.Value = "F28B82"; jl.FriendColor.Value = "FFD54F";
                    jl.Symbols.Value = true;
                    // Removes the _buffers entries stored under the four ids used by the TextRow
                    // calls above.
                    foreach (string b in new[] { "jl_join", "jl_leave", "jl_fjoin", "jl_fleave" }) _buffers.Remove(b);
                }
            });
        }
    }
}
