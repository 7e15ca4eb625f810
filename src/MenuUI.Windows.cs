/*
 * Draws the overlay's windows with Unity's immediate-mode GUI, so every method here runs on each
 * GUI event and rebuilds its layout from current state instead of keeping widgets. DrawWindow lays
 * out the header buttons, tab strip and footer, then gives the scroll area to the one tab drawer
 * chosen by _tab; DrawFriendsWindow does the same for the separate friends window. Tab drawers
 * read features through Plugin.Get and write back through their config entries or methods. Text
 * being typed lives between frames in the shared _buffers dictionary under a per-row key. The row
 * helpers at the end return the edited value, and the caller stores it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using TMPro;

namespace TogetherPlus
{
    /// <summary>Immediate‑mode menu (IMGUI) with tabs and sliders.</summary>
    internal sealed partial class MenuUI
    {
        /// <summary>
        /// The online and unread counts appear only when the friends feature exists and is enabled.
        /// The unread part is added only when the count is above zero.
        /// </summary>
        private void DrawFriendsWindow(int id)
        {
            var f = Plugin.Get<FriendsFeature>();
            GUILayout.BeginHorizontal();
            Season.TitleIcon();
            GL("Friends", _title);
            if (f != null && f.Enabled.Value)
                GL("<color=#4f9a5b>" + f.OnlineCount + " online</color>" +
                   (f.Unread > 0 ? "   <color=#e0607e><b>" + f.Unread + " new</b></color>" : ""), _richS, GUILayout.Width(220f));
            GUILayout.FlexibleSpace();
            // A missing feature yields KeyCode.None, so the hint reads just "Esc closes" and names
            // no key.
            var fk = f != null ? f.WindowKey.Value : KeyCode.None;
            GL((fk != KeyCode.None ? fk + " or " : "") + "Esc closes", _hint, GUILayout.Width(150f));
            if (GUILayout.Button("x", _btn, GUILayout.Width(32f), GUILayout.Height(26f))) _friendsOpen = false;
            GUILayout.EndHorizontal();
            Space(6f);
            // The scroll position is kept in _fscroll across frames, and ExpandHeight lets the
            // list take all height left below the header.
            _fscroll = GUILayout.BeginScrollView(_fscroll, false, false, GUILayout.ExpandHeight(true));
            DrawFriends();
            GUILayout.EndScrollView();
            Season.WindowDeco(_frect, 1);
            // Only the top 40 px band drags the window, and the huge width covers any window size.
            // It is called after the header buttons so that they still get their clicks.
            GUI.DragWindow(new Rect(0, 0, 10000, 40));
        }

        private void DrawWindow(int id)
        {
            var fr = Plugin.Get<FriendsFeature>();
            var snp = Plugin.Get<SessionsFeature>();
            // right side buttons first, and keep the title on one single line
            var head = new List<KeyValuePair<string, Action>>();
            if (fr != null && fr.Enabled.Value)
                head.Add(new KeyValuePair<string, Action>(L.T("Friends") + (fr.Unread > 0 ? " (" + fr.Unread + ")" : ""), ToggleFriends));
            if (snp != null && snp.Enabled.Value)
                head.Add(new KeyValuePair<string, Action>(L.T("Sessions"), OpenSessions));
            AdventFeature adv = Plugin.Get<AdventFeature>();
            // The advent button is shown only while the feature is enabled and InSeason holds, and
            // it carries ReadyCount when that is positive.
            if (adv != null && adv.Enabled.Value && adv.InSeason)
            {
                int open = adv.ReadyCount;
                head.Add(new KeyValuePair<string, Action>(L.T("Advent") + (open > 0 ? " (" + open + ")" : ""), AdventFeature.Toggle));
            }
            head.Add(new KeyValuePair<string, Action>(L.T("What's new"), WhatsNew.Show));
            head.Add(new KeyValuePair<string, Action>(L.T("Keys") + " (" + Plugin.ShortcutsKey.Value + ")",
                () => { Shortcuts.Open = !Shortcuts.Open; }));
            // OpenURL is wrapped in an empty catch so that a failure to open the page cannot abort
            // the rest of the GUI pass.
            head.Add(new KeyValuePair<string, Action>(L.T("Website"), () => { try { Application.OpenURL("https://togetherplus.example"); } catch {} }));
            head.Add(new KeyValuePair<string, Action>(L.T("Support Discord"), () => { try { Application.OpenURL("https://discord.gg/EXAMPLE"); } catch {} }));
            // The width available to the title and the header buttons is the window width less a
            // 34 px margin.
            float budget = _rect.width - 34f;
            // The title's measured width gets an extra 10 px in the "classic" season and 44 px
            // otherwise.
            float titleW = _title.CalcSize(new GUIContent("TogetherPlus")).x + (Season.Current == "classic" ? 10f : 44f);
            // headW sums each label's width in the given style plus 14 px per button, which covers
            // the 12 px added to each button at drawing time and a little spacing.
            Func<GUIStyle, float> headW = st0 => {
                float t = 0;
                foreach (var h in head)
                    t += st0.CalcSize(new GUIContent(h.Key)).x + 14f;
                return t;
            };
            // For example, a 800 px window gives a budget of 766; a 200 px title plus 600 px of
            // buttons is 800, so the Website entry is removed. It is matched by the same L.T label
            // it was added with.
            if (titleW + headW(_btn) > budget) // nothing fits besides the smallest title: drop the least important button
                head.RemoveAll(h => h.Key == L.T("Website"));
            // The smaller styles are built once, 2 points under the normal ones but never below
            // 10, so 14 becomes 12 and 11 becomes 10.
            if (_btnSmall == null || _btnSmallOn == null)
            {
                _btnSmall = new GUIStyle(_btn) { fontSize = Mathf.Max(10, _btn.fontSize - 2) };
                _btnSmallOn = new GUIStyle(_btnOn) { fontSize = Mathf.Max(10, _btnOn.fontSize - 2) };
            }
            // This is measured again after the removal. If the buttons still overflow, every
            // header button switches to the small styles, although the check still measures with
            // _btn.
            bool drop = titleW + headW(_btn) > budget;
            // title block on the left, header buttons on the right
            GUILayout.BeginHorizontal();
            Season.TitleIcon();
            GUILayout.BeginVertical();
            GUILayout.Space(2f);
            GL("TogetherPlus", _title);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.BeginVertical();
            GUILayout.Space(5f);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < head.Count; i++)
            {
                var h = head[i];
                // The last header button always uses the highlighted "on" style, in its small form
                // when drop is set.
                GUIStyle hs = i == head.Count - 1 ? (drop ? _btnSmallOn : _btnOn) : (drop ? _btnSmall : _btn);
                // Each button is sized to its own label plus 12 px, and its action runs right away
                // inside the GUI pass.
                if (GUILayout.Button(h.Key, hs, GUILayout.Width(hs.CalcSize(new GUIContent(h.Key)).x + 12f), GUILayout.Height(24f))) h.Value();
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            Space(4f);
            // A pending tab request in _wantTab (-1 means none) is applied once, before the strip
            // is drawn. Scroll is reset so that the new tab opens at its top.
            if (_wantTab >= 0) { _tab = _wantTab; _wantTab = -1; _scroll = Vector2.zero; }
            GUILayout.BeginHorizontal();
            for (int i = 0; i < _tabs.Length; i++)
            {
                if (GUILayout.Button(L.T(_tabs[i]), i == _tab ? _tabSel : _tabBtn, GUILayout.Height(32f)))
                {
                    _tab = i;
                    _scroll = Vector2.zero;
                }
            }
            GUILayout.EndHorizontal();
            Space(6f);
            // Tab 9 draws its section navigation above the scroll view, so the navigation stays
            // fixed while the settings scroll. The indices in this check and in the switch must
            // match the order of _tabs.
            if (_tab == 9) DrawSettingsNav(); // settings subsections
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
            // bottom row: greeting / tip left, version & key right,
            // with room for the corner decoration
            GUILayout.BeginHorizontal();
            // The same CornerSpace padding at both ends of the footer keeps its text clear of the
            // corner decoration.
            if (Season.CornerSpace > 0f) GUILayout.Space(Season.CornerSpace);
            string farewell = Season.Greeting;
            if (farewell.Length > 0)
            {
                string fw = farewell;
                // The greeting style is created once from _richS with wrapping turned off and
                // cached in _halloS.
                GUIStyle fws = _halloS ?? (_halloS = new GUIStyle(_richS) { wordWrap = false });
                // The greeting is at least 150 px wide, or its measured width plus 10 px if that
                // is larger, so it stays on one line.
                GL(fw, fws, GUILayout.Width(Mathf.Max(150f, _richS.CalcSize(new GUIContent(farewell)).x + 10f)));
            }
            GL("Tip: the Commands tab lists all chat commands.", _hint);
            GL("v1.5.3  |  " + Plugin.MenuKey.Value + " or Esc closes", _hint, GUILayout.Width(215f));
            if (Season.CornerSpace > 0f) GUILayout.Space(Season.CornerSpace);
            GUILayout.EndHorizontal();
            Season.WindowDeco(_rect, 0);
            GUI.DragWindow(new Rect(0, 0, 10000, 40));
        }

        private void DrawFeatures()
        {
            foreach (Feature f in Plugin.Features)
            {
                // The local copy is what the card delegate captures for this feature.
                var fr = f;
                Card(delegate
                {
                    GUILayout.BeginHorizontal();
                    // The config is written only when the switch actually changes, not on every
                    // frame.
                    bool b = Switch(fr.Enabled.Value, 46f);
                    if (b != fr.Enabled.Value) fr.Enabled.Value = b;
                    // The text column fills the window minus 250 px but never shrinks below 220
                    // px.
                    GUILayout.BeginVertical(GUILayout.Width(Mathf.Max(220f, _rect.width - 250f)));
                    GL(fr.Title, _bold);
                    GL(fr.Description, _hint);
                    GUILayout.EndVertical();
                    GUILayout.FlexibleSpace();
                    bool open = _openFeatures.Contains(fr.Id);
                    // The Settings toggle exists only if some setting key's Section equals
                    // Plugin.Sec of this feature's title. Open cards are remembered by Id in
                    // _openFeatures, so they stay open across frames.
                    bool has = Plugin.Settings.Keys.Any(k => k.Section == Plugin.Sec(fr.Title));
                    if (has && Btn(open ? "Settings  ^" : "Settings  v", 100f))
                    {
                        if (open) _openFeatures.Remove(fr.Id);
                        else _openFeatures.Add(fr.Id);
                    }
                    GUILayout.EndHorizontal();

                    if (has && _openFeatures.Contains(fr.Id))
                    {
                        Space(4f);
                        // The join/leave feature gets its own editor drawn before the generic
                        // settings section.
                        if (fr is JoinLeaveFeature) DrawJoinLeave((JoinLeaveFeature)fr);
                        DrawSection(Plugin.Sec(fr.Title));
                    }
                });
            }

            // quick actions
            Space(8f);
            // Each quick action appears only for a feature that is present and enabled, and its
            // label shows the current state, so the same button starts or stops.
            GUILayout.BeginHorizontal();
            var cam = Plugin.Get<CameraFeature>();
            if (cam != null && cam.Enabled.Value)
                if (Btn(cam.FreecamActive ? "Exit freecam" : "Start freecam", 0f)) cam.ToggleFreecam();
            var tp = Plugin.Get<TeleportFeature>();
            if (tp != null && tp.Enabled.Value)
                if (Btn("Back to last position", 0f)) tp.Back();
            var shot = Plugin.Get<ScreenshotFeature>();
            if (shot != null && shot.Enabled.Value)
                if (Btn(ScreenshotFeature.Active ? "Leave screenshot mode" : "Screenshot mode", 0f)) shot.Toggle();
            var fp = Plugin.Get<FirstPersonFeature>();
            if (fp != null && fp.Enabled.Value)
                if (Btn(FirstPersonFeature.Active ? "Leave first person" : "First person", 0f)) fp.Toggle();
            var fish = Plugin.Get<FishingFeature>();
            if (fish != null && fish.Enabled.Value)
                if (Btn(fish.IsOn ? "Stop AFK fishing" : "Start AFK fishing", 0f)) fish.Toggle();
            GUILayout.EndHorizontal();
        }

        private void DrawPlayers()
        {
            TeleportFeature tp = Plugin.Get<TeleportFeature>();
            JoinLeaveFeature jl = Plugin.Get<JoinLeaveFeature>();
            // With no players the tab shows only a hint and returns, so no header, reason field or
            // favourites line is drawn.
            if (_players.Count == 0)
            {
                GL("Nobody here (join a lobby first).", _hint);
                return;
            }
            GL("Players in this lobby (" + _players.Count + ")", _section);
            ModerationFeature mod0 = Plugin.Get<ModerationFeature>();
            // The reason field and the mute control appear only for a rank above 0. The one
            // _reason string, capped at 100 characters, is used by the Kick and Ban buttons on
            // every card.
            if (mod0 != null && mod0.Enabled.Value && mod0.MyRank > 0)
            {
                GUILayout.BeginHorizontal();
                GL("Reason (kick / ban)", _label, GUILayout.Width(150f));
                _reason = GUILayout.TextField(_reason ?? "", 100, GUILayout.Width(380f));
                GUILayout.EndHorizontal();
                MuteField();
            }
            foreach (PlayerInfo p in _players)
            {
                // The local copy is what the card delegate captures for this player.
                PlayerInfo pl = p;
                Card(delegate
                {
                    GUILayout.BeginHorizontal();
                    string name = string.IsNullOrEmpty(pl.Name) ? "(unknown)" : pl.Name;
                    string badge = BadgeFor(pl);
                    GL((pl.IsSelf ? name + "  <color=#c9bfae>(you)</color>" : name) + "\n" + VersionCheck.Tag(pl) + (badge.Length > 0 ? "  <size=11>" + badge + "</size>" : ""),
                        _bold, GUILayout.Width(250f));
                    if (!pl.IsSelf)
                    {
                        // Teleport and Favorite are greyed out through GUI.enabled unless teleport
                        // is available. The flag is set back to true before the friend buttons.
                        GUI.enabled = tp != null && tp.Enabled.Value;
                        if (Btn("Teleport", 84f)) tp.TeleportTo(pl);
                        bool fav = tp != null && tp.IsFavorite(pl.Name);
                        if (Btn(fav ? "Favorite: yes" : "Favorite", 112f) && tp != null && !string.IsNullOrEmpty(pl.Name))
                            tp.ToggleFavorite(pl.Name);
                        GUI.enabled = true;
                        FriendsFeature friends = Plugin.Get<FriendsFeature>();
                        ulong sid;
                        // If parsing fails, sid stays 0, and such a player gets no friend
                        // controls.
                        ulong.TryParse(pl.SteamId, out sid);
                        if (friends != null && friends.Enabled.Value && sid != 0UL)
                        {
                            // States are checked in order: already a friend, outgoing request
                            // (clicking cancels it), incoming request (clicking accepts it), and
                            // otherwise a button that sends a request.
                            if (friends.Get(sid) != null)
                                GUILayout.Label("Friend", _btnOn, GUILayout.Width(96f));
                            else if (friends.Outgoing.ContainsKey(sid))
                            {
                                if (Btn("Request sent", 120f)) friends.CancelRequest(sid);
                            }
                            else if (friends.Incoming.ContainsKey(sid))
                            {
                                if (Btn("Accept friend", 120f, _btnOn)) friends.AcceptRequest(sid);
                            }
                            else if (Btn("Add friend", 110f))
                                friends.SendRequest(pl.SteamId, pl.Name);
                        }
                    }
                    if (Handover.CanOffer(pl) && Btn("Hand over lobby", 150f))
                        Handover.Offer(pl);
                    GUILayout.EndHorizontal();

                    ModerationFeature mod = Plugin.Get<ModerationFeature>();
                    if (mod != null && mod.Enabled.Value)
                    {
                        // Ranks are plain integers, and the comparisons below rely on a higher
                        // number meaning more authority.
                        int rank = mod.RankOf(pl.SteamId);
                        int myRank = mod.MyRank;
                        // No history is looked up for yourself. A null result means no entries,
                        // and it is shown as "clean".
                        string hist = pl.IsSelf ? null : ModLog.History(pl.SteamId);
                        GL("Role: <b>" + ModerationFeature.RoleLabel(pl.IsSelf ? myRank : rank) + "</b>" +
                            (hist != null ? "   <color=#e08a7a>History: " + hist + "</color>"
                                          : (pl.IsSelf ? "" : "   History: clean")), _hint);
                        if (myRank > 0)
                        {
                            bool muted = mod.IsMuted(pl.SteamId);
                            // You may act only on others whose rank is strictly below yours and
                            // below 3. Rank 2 against rank 1 qualifies; rank 2 against rank 2 does
                            // not.
                            bool canAct = !pl.IsSelf && myRank > rank && rank < 3;
                            GUILayout.BeginHorizontal();
                            GUI.enabled = canAct && mod.CanMute(myRank);
                            if (Btn(muted ? "Unmute" : "Mute " + Mathf.RoundToInt(MuteMinutes()) + "m", 90f))
                            {
                                if (muted) mod.Unmute(pl); else mod.Mute(pl, MuteMinutes());
                            }
                            GUI.enabled = canAct && mod.CanKick(myRank);
                            if (Btn("Kick", 60f, _btnDanger)) mod.Kick(pl, false, _reason);
                            // Ban needs both the kick and the ban permission, and it goes through
                            // Kick with true as the second argument.
                            GUI.enabled = canAct && mod.CanKick(myRank) && mod.CanBan(myRank);
                            if (Btn("Ban", 56f, _btnDanger)) mod.Kick(pl, true, _reason);
                            // cycle the role
                            GUI.enabled = mod.IsHostSelf && !pl.IsSelf;
                            if (Btn("Role: " + ModerationFeature.RoleLabel(rank) + " >", 130f))
                                mod.SetRole(pl, (rank + 1) % 3);
                            GUI.enabled = true;
                            GUILayout.EndHorizontal();
                        }
                    }
                });
            }
            if (tp != null)
            {
                Space(6f);
                // Favourites are joined with commas, and "-" is shown when the list is empty.
                GL("Favorites: " + (tp.Favorites.Count == 0 ? "-" : string.Join(", ", tp.Favorites.ToArray())), _hint);
            }
        }

        /// <summary>
        /// The field shows buffered text for key if there is any, and otherwise current. Every
        /// frame stores the edit in _buffers, so typing survives until Set is clicked. The button
        /// is highlighted while the text differs from current. On apply the buffer is dropped, so
        /// the next frame shows whatever value the caller stored.
        /// </summary>
        private string TextRow(string key, string label, string current, float fieldWidth, out bool apply)
        {
            string shown;
            if (!_buffers.TryGetValue(key, out shown)) shown = current;
            GUILayout.BeginHorizontal();
            GL(label, _label, GUILayout.Width(120f));
            string edited = GUILayout.TextField(shown, 60, GUILayout.Width(fieldWidth));
            _buffers[key] = edited;
            apply = Btn("Set", 60f, edited != current ? _btnOn : _btn);
            GUILayout.EndHorizontal();
            if (apply) _buffers.Remove(key);
            return edited;
        }

        private Color HexColor(string hex, Color fallback)
        {
            Color c;
            // Leading # signs are stripped and exactly one is added, so "ff8800" and "#ff8800"
            // parse alike. Null becomes empty, and any text that fails to parse returns fallback.
            return ColorUtility.TryParseHtmlString("#" + (hex ?? "").TrimStart('#'), out c) ? c : fallback;
        }

        // fine steps for small ranges, coarse for big ones; buttons move by one step
        private static float StepFor(float min, float max)
        {
            float span = max - min;
            // A range of 0–100 gives 1, a range of 0–5 gives 0.1, and a range of 0–2 gives 0.05.
            return span >= 20f ? 1f : span >= 4f ? 0.1f : 0.05f;
        }

        private static float Snap(float v, float min, float max, float step)
        {
            // The value is rounded to the nearest whole number of steps counted from min, then to
            // the step's decimals to remove float noise, then clamped. With min 0 and step 0.05,
            // 0.37 becomes 7.4 steps, rounds to 7, and gives 0.35.
            v = Mathf.Round((v - min) / step) * step + min;
            v = (float)Math.Round(v, step >= 1f ? 0 : step >= 0.1f ? 1 : 2);
            return Mathf.Clamp(v, min, max);
        }

        // - slider + button row with a typable field, returns the new value
        private float NumberRow(string key, float v, float min, float max, float step)
        {
            // The display format shows as many decimals as the step uses: 0 for 1, 1 for 0.1 and 2
            // for 0.05.
            string fmt = step >= 1f ? "0" : step >= 0.1f ? "0.0" : "0.00";
            // The buttons and the slider snap the value and drop the typed buffer, so the field
            // shows the new number at once.
            if (Btn("-", 28f)) { v = Snap(v - step, min, max, step); _buffers.Remove("num:" + key); }
            float dragged = Slider(v, min, max, 190f);
            // Approximately keeps float noise from counting as a drag, which would otherwise
            // resnap and clear the buffer every frame.
            if (!Mathf.Approximately(dragged, v)) { v = Snap(dragged, min, max, step); _buffers.Remove("num:" + key); }
            if (Btn("+", 28f)) { v = Snap(v + step, min, max, step); _buffers.Remove("num:" + key); }
            string ctrl = "num:" + key;
            string shown;
            bool focused = GUI.GetNameOfFocusedControl() == ctrl;
            // The buffer is used only while this named field has focus; otherwise the field shows
            // the formatted current value.
            if (!focused || !_buffers.TryGetValue(ctrl, out shown))
                shown = v.ToString(fmt, CultureInfo.InvariantCulture);
            GUI.SetNextControlName(ctrl);
            string edited = GUILayout.TextField(shown, 8, GUILayout.Width(62f));
            if (focused) _buffers[ctrl] = edited;
            float nv;
            // Typed text is applied only when it changed and parses, and a comma is accepted as
            // the decimal point. It is rounded to 0 or 2 decimals and clamped but not snapped, so
            // "1,25" stays 1.25 even with a step of 0.1.
            if (edited != shown && float.TryParse(edited.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out nv))
                v = Mathf.Clamp((float)Math.Round(nv, step >= 1f ? 0 : 2), min, max);
            return v;
        }

        // headline size with a 100 % default button
        private void SizeRow(string label, ConfigEntry<float> e, float min, float max)
        {
            GUILayout.BeginHorizontal();
            GL(label, _label, GUILayout.Width(170f));
            float v = Slider(e.Value, min, max, 260f);
            // The slider value is snapped to steps of 0.05, so 1.23 becomes 24.6, rounds to 25,
            // and gives 1.25.
            v = Mathf.Round(v * 20f) / 20f;
            // The entry is written only on a real change, not on every frame, and 1.25 is shown as
            // "125 %".
            if (Mathf.Abs(v - e.Value) > 0.001f) e.Value = v;
            GL(Mathf.RoundToInt(e.Value * 100f) + " %", _label, GUILayout.Width(60f));
            if (Btn("100 %", 70f)) e.Value = 1f;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        // labelled slider showing its value, used for the colour channels
        private float SliderRow(string label, float v, float min, float max, string fmt)
        {
            GUILayout.BeginHorizontal();
            GL(label, _label, GUILayout.Width(22f));
            v = Slider(v, min, max, 0f);
            GL(v.ToString(fmt, CultureInfo.InvariantCulture), _label, GUILayout.Width(40f));
            GUILayout.EndHorizontal();
            return v;
        }

        // colour configs: sliders for R/G/B plus a swatch; the hex is kept
        // as it was unless the colour changed
        private string ColorEditor(string title, string hex)
        {
            // Text that does not parse is shown as white.
            Color cur = HexColor(hex, Color.white);
            GUILayout.BeginHorizontal();
            GL(title, _label, GUILayout.Width(60f));
            Rect swatch = GUILayoutUtility.GetRect(44f, 24f, GUILayout.Width(44f), GUILayout.Height(24f));
            // A white texture tinted through GUI.color paints the swatch, and the previous colour
            // is restored so that later controls are not tinted.
            Color was = GUI.color;
            GUI.color = cur;
            GUI.DrawTexture(swatch, Round(16, 16, 4, Color.white, Color.white, 0));
            GUI.color = was;
            GL("#" + ColorUtility.ToHtmlStringRGB(cur), _hint, GUILayout.Width(70f));
            GUILayout.EndHorizontal();
            // The channels are edited on a 0–255 scale and rounded to whole values before the new
            // colour is built.
            float r = cur.r * 255f, g = cur.g * 255f, b = cur.b * 255f;
            r = SliderRow("R", r, 0f, 255f, "0");
            g = SliderRow("G", g, 0f, 255f, "0");
            b = SliderRow("B", b, 0f, 255f, "0");
            Color next = new Color(Mathf.Round(r) / 255f, Mathf.Round(g) / 255f, Mathf.Round(b) / 255f);
            string nextHex = ColorUtility.ToHtmlStringRGB(next);
            // If the rounded colour gives the same hex as before, the caller's original string is
            // returned unchanged, so its casing or alpha digits are not rewritten. Unparsed text
            // is kept until a slider actually moves.
            return nextHex == ColorUtility.ToHtmlStringRGB(cur) ? hex : nextHex;
        }
    }
}
