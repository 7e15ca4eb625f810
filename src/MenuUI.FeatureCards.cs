/*
 * Draws the add-on's settings cards as immediate-mode Unity GUI that is rebuilt on every GUI
 * event: camp placement and saved sets, study time, lobby checks, the chat-channel lobby post,
 * automatic replies, achievements and host statistics. Each Draw method looks up its feature
 * through Plugin.Get and returns early, or shows a reduced card, when the feature is missing or
 * switched off. Controls read feature state and config entries directly and write back only when a
 * button is pressed or a value actually changes. The panel keeps little state of its own: the set
 * name text, the achievement list toggle and a cached centred label style. Every BeginHorizontal
 * or BeginVertical is paired with its End inside the same card body, and an early return inside a
 * Card lambda ends only that card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace TogetherPlus
{
    internal sealed partial class MenuUI
    {
        /// <summary>
        /// With no CampFeature it still draws the tree and decoration cards, and with the feature
        /// off it adds a hint to enable it. Only when the feature is enabled does it show the
        /// placement buttons, set management and the Camp config section.
        /// </summary>
        private void DrawCamp()
        {
            var f = Plugin.Get<CampFeature>();
            if (f == null) { DrawTreeCard(); DrawDecoCard(); return; }
            if (!f.Enabled.Value)
            {
                DrawTreeCard(); DrawDecoCard();
                GL("Turn the Camp feature on in the Features tab for campfires, tents and more.", _hint);
                return;
            }
            GL("Place in front of you (camp)", _section);
            Card(() =>
            {
                GUILayout.BeginHorizontal();
                // The character passed to PlaceInFront selects the object kind, one code per
                // button, so adding an object means a new button with the code PlaceInFront
                // expects.
                if (Btn("Campfire", 0, null)) f.PlaceInFront('f');
                if (Btn("Street lamp", 0, null)) f.PlaceInFront('l');
                if (Btn("Tent", 0, null)) f.PlaceInFront('t');
                if (Btn("Log seat", 0, null)) f.PlaceInFront('k');
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (Btn("Remove nearest", 0, null)) f.RemoveNearest();
                if (Btn("Remove all of mine", 0, _btnDanger)) f.ClearMine();
                GUILayout.EndHorizontal();
                GL("Focus next to a fire with the game's own Focus key. TogetherPlus adds no focus mode of its own.", _hint);
            });
            DrawTreeCard();
            DrawDecoCard();
            GL("Sets", _section);
            Card(() =>
            {
                // Built-in preset names and the player's own set names come from separate lists.
                // Only custom sets get a Delete button, and the "Your sets" block is skipped
                // entirely when there are none.
                var names = f.PresetNames(); var customs = f.CustomNames();
                GL("Built-in", _bold);
                GUILayout.BeginHorizontal();
                foreach (var n in names) if (Btn(n, 0, null)) f.ApplySet(n);
                GUILayout.EndHorizontal();
                if (customs.Count > 0)
                {
                    Space(4); GL("Your sets", _bold);
                    foreach (var n in customs)
                    {
                        GUILayout.BeginHorizontal();
                        if (Btn(n, 0, null)) f.ApplySet(n);
                        if (Btn("Delete", 80, _btnDanger)) f.DeleteSet(n);
                        GUILayout.EndHorizontal();
                    }
                }
                Space(6); GL("Save everything you placed nearby as a new set:", _hint);
                GUILayout.BeginHorizontal();
                // TextField caps the name at 24 characters, and _setName lives on the partial
                // class so the typed text survives redraws.
                _setName = GUILayout.TextField(_setName, 24, GUILayout.Width(240));
                // The field is cleared right after SaveSet is called, whatever SaveSet did with
                // the name, so blank or repeated names are left to SaveSet to handle.
                if (Btn("Save set", 100, _btnOn)) { f.SaveSet(_setName); _setName = string.Empty; }
                GUILayout.EndHorizontal();
            });
            Space(4);
            GL("Camp options", _section);
            // The remaining camp settings are drawn generically from the config section named
            // "Camp".
            DrawSection(Plugin.Sec("Camp"));
        }

        /// <summary>
        /// Draws the study card only when StudyFeature exists and is enabled: summary figures, a
        /// progress bar against the daily goal, goal controls, a seven-day bar chart and a lobby
        /// ranking.
        /// </summary>
        private void DrawStudy()
        {
            var s = Plugin.Get<StudyFeature>();
            if (s == null || !s.Enabled.Value) return;
            GL("Study time", _section);
            Card(() =>
            {
                // Big numbers
                GUILayout.BeginHorizontal();
                // Each pair becomes a fixed 140-wide column with the caption above the bold value.
                // The streak is a count with a localized day word, and the other three are
                // durations formatted by StudyFeature.Fmt.
                foreach (var kv in new[]
                {
                    new KeyValuePair<string, string>("Today", StudyFeature.Fmt(s.Today)),
                    new KeyValuePair<string, string>("This week", StudyFeature.Fmt(s.Week)),
                    new KeyValuePair<string, string>("Streak", s.Streak + (L.German ? " Tage" : " days")),
                    new KeyValuePair<string, string>("Total", StudyFeature.Fmt(s.Total)),
                })
                {
                    GUILayout.BeginVertical(GUILayout.Width(140));
                    GL(kv.Key, _hint);
                    GL("<b>" + kv.Value + "</b>", _richS);
                    GUILayout.EndVertical();
                }
                GUILayout.EndHorizontal();
                // Daily goal progress bar
                int goal = s.DailyGoal.Value;
                if (goal > 0)
                {
                    // DailyGoal is in minutes while Today is in the unit Fmt takes, so the goal is
                    // multiplied by 60 before dividing. For example, goal 60 and Today 1800 give p
                    // = 0.5 and "(50%)", and Clamp01 keeps an overshoot at a full bar.
                    float p = Mathf.Clamp01(s.Today / (goal * 60f));
                    Rect r = GUILayoutUtility.GetRect(10, 14, GUILayout.ExpandWidth(true));
                    GameSkin.Box(r, new Color(0.85f, 0.80f, 0.74f), 6);
                    // The fill is drawn only above 1 percent and is at least 12 wide, so a tiny
                    // nonzero share still shows as a rounded bar rather than a sliver.
                    if (p > 0.01f) GameSkin.Box(new Rect(r.x, r.y, Mathf.Max(12, r.width * p), r.height), GameSkin.Green, 6);
                    GL((L.German ? "Tagesziel: " : "Daily goal: ") + StudyFeature.Fmt(goal * 60) + "  (" + Mathf.RoundToInt(p * 100) + "%)", _hint);
                }
                // Goal
                GUILayout.BeginHorizontal();
                GL("Daily goal", _label, GUILayout.Width(110));
                // cur is read once, so every button in this row compares against the same value
                // even if one of them changes DailyGoal during this frame.
                int cur = s.DailyGoal.Value;
                // The steps keep the goal between 0 and 960 minutes. From 10, "-15" gives 0, which
                // means no goal and hides the progress bar.
                if (Btn("-15", 50, null)) s.DailyGoal.Value = Mathf.Max(0, cur - 15);
                GL(cur == 0 ? L.T("no goal") : StudyFeature.Fmt(cur * 60), _bold, GUILayout.Width(80));
                if (Btn("+15", 50, null)) s.DailyGoal.Value = Mathf.Min(960, cur + 15);
                GUILayout.Space(10);
                // A preset button is highlighted only when the goal equals it exactly, so a value
                // reached by the 15-minute steps, such as 45, leaves none highlighted.
                foreach (int mins in new[] { 30, 60, 120, 180, 240 })
                    if (Btn(StudyFeature.Fmt(mins * 60), 62, cur == mins ? _btnOn : _btn)) s.DailyGoal.Value = mins;
                if (Btn("Off", 54, cur == 0 ? _btnOn : _btn)) s.DailyGoal.Value = 0;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                // Week chart
                Space(4); GL("Last 7 days", _hint);
                Rect a = GUILayoutUtility.GetRect(10, 70, GUILayout.ExpandWidth(true));
                // vals runs from six days ago at index 0 to today at index 6, using the live Today
                // value for the last slot. mx starts at 60 so light days are not stretched to full
                // height.
                int[] vals = new int[7]; int mx = 60;
                for (int i = 0; i < 7; i++) { vals[i] = i == 6 ? s.Today : s.Day(DateTime.Now.AddDays(i - 6)); mx = Mathf.Max(mx, vals[i]); }
                float bw = a.width / 7f;
                for (int i = 0; i < 7; i++)
                {
                    // Bar height scales against the largest day, with 18 units reserved below for
                    // the weekday label. For example, with mx 120 a day of 60 gets half of the
                    // remaining height, and Max(2, h) keeps empty days as a thin line.
                    float h = (a.height - 18) * vals[i] / mx;
                    Rect b = new Rect(a.x + i * bw + bw * 0.2f, a.y + a.height - 18 - h, bw * 0.6f, Mathf.Max(2, h));
                    // The boxes are painted only during the Repaint event, while the labels go
                    // through GUI.Label on every event.
                    if (Event.current.type == EventType.Repaint) GameSkin.Box(b, (i == 6) ? GameSkin.Green : new Color(0.72f, 0.64f, 0.58f), 4);
                    DateTime d = DateTime.Now.AddDays(i - 6);
                    Rect lb = new Rect(a.x + i * bw, a.y + a.height - 16, bw, 16);
                    // The integer value of DayOfWeek indexes the abbreviation arrays, which is why
                    // both arrays start with Sunday.
                    string day = (L.German ? new[] { "So", "Mo", "Di", "Mi", "Do", "Fr", "Sa" } : new[] { "Su", "Mo", "Tu", "We", "Th", "Fr", "Sa" })[(int)d.DayOfWeek];
                    // The centred hint style is created on first use, cached in _hintC and reused
                    // on every later frame.
                    GUI.Label(lb, day, _hintC ?? (_hintC = new GUIStyle(_hint) { alignment = TextAnchor.MiddleCenter }));
                }
                // Ranking among mod players in this lobby
                var rank = s.Ranking();
                // The ranking appears only when more than one player is in it, and at most the
                // first eight entries are listed, in the order Ranking returns them.
                if (rank.Count > 1)
                {
                    Space(4);
                    GL("Today in this lobby (players with the mod)", _hint);
                    int rnk = 1;
                    foreach (var kv in rank.Take(8))
                        GL((rnk++) + ".  " + kv.Key + "   <b>" + StudyFeature.Fmt(kv.Value) + "</b>", _richS);
                }
                GL("Counts while you sit in focus mode (desk, bench ...). Also with /study.", _hint);
            });
        }

        /// <summary>
        /// Draws a switch with a label beside it. The config entry is assigned only when the switch
        /// result differs from the stored value, so ordinary frames never write to it.
        /// </summary>
        private void ToggleRow(string label, ConfigEntry<bool> e)
        {
            GUILayout.BeginHorizontal();
            bool v = Switch(e.Value, 46f);
            if (v != e.Value) e.Value = v;
            GUILayout.Space(8);
            GL(label, _label);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws the lobby-check card, split into host-side sharing options and options for the
        /// local player's own visibility. Callers must pass a non-null SocialFeature, since its
        /// entries are read directly.
        /// </summary>
        private void DrawLobbyCheck(SocialFeature so)
        {
            GL("Lobby check", _section);
            Card(() =>
            {
                GL("In the lobby list you see if someone from your block list or a friend is in a lobby - without joining. Only for lobbies whose host has TogetherPlus.", _hint);
                Space(4);
                GL("As host", _bold);
                ToggleRow("Share who is in my lobby (as private codes, no names)", so.ShareLobbyCheck);
                ToggleRow("Also list names (only players who allow it)", so.ShowMemberNames);
                Space(4);
                GL("For me", _bold);
                ToggleRow("Hosts may show my name in their lobby info", so.ShowMyName);
                ToggleRow("Leave me out of lobby checks completely", so.HideFromChecks);
                GL("Players without the mod are only counted, never named.", _hint);
            });
        }

        /// <summary>
        /// Shown only while DiscordPostFeature is enabled. The webhook row is always drawn, but
        /// post content, language, close behaviour and ranking options appear only once a webhook
        /// URL is set.
        /// </summary>
        private void DrawDiscordPost()
        {
            var d = Plugin.Get<DiscordPostFeature>();
            if (d == null || !d.Enabled.Value) return;
            GL("Discord lobby post", _section);
            Card(() =>
            {
                GL("When you host, your lobby is posted into a Discord channel with the player count, and marked closed when it ends. In Discord: Channel settings > Integrations > Webhooks > New webhook > Copy URL.", _hint);
                GUILayout.BeginHorizontal();
                GL("Webhook", _label, GUILayout.Width(110));
                // When a URL is set and the feature's State text is not empty, that text is shown
                // localized in parentheses after the status.
                GL(d.HasUrl ? "<color=#4f9a5b><b>" + L.T("set") + "</b></color>" + (d.State.Length > 0 ? "  <color=#9a8f90>(" + L.T(d.State) + ")</color>" : string.Empty)
                            : "<color=#9a8f90>" + L.T("not set") + "</color>", _richS, GUILayout.Width(200));
                if (Btn("Paste link", 110, _btnOn))
                {
                    var cb = (GUIUtility.systemCopyBuffer ?? string.Empty).Trim();
                    if (cb.StartsWith("https://") && cb.Contains("/api/webhooks/"))
                    { d.WebhookUrl.Value = cb; Game.Say("Webhook saved.", 3.2f); }
                    else Game.Say("Copy the webhook link in Discord first.", 3.2f);
                }
                if (d.HasUrl && Btn("Test", 70, null)) d.Test();
                if (d.HasUrl && Btn("Remove", 90, _btnDanger)) d.WebhookUrl.Value = string.Empty;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GL("Everybody can enter their own webhook - it is only used while you are the host of a lobby.", _hint);
                // Returning here ends only this card body, hiding all remaining options until a
                // webhook is set.
                if (!d.HasUrl) return;
                Space(4);
                GL("In the post (the same info players see before they join)", _bold);
                bool changed;
                string t;
                var so = Plugin.Get<SocialFeature>();
                // The opening hours, rules and info rows edit SocialFeature's lobby fields, the
                // same info players see before joining, so they are skipped when that feature is
                // absent.
                if (so != null)
                {
                    // TextRow keys each field by its id string and reports through changed whether
                    // the user edited it this frame. The value is written back only then.
                    t = TextRow("dc_hours", "Opening hours", so.LobbyHours.Value, 380f, out changed);
                    if (changed) so.LobbyHours.Value = t;
                    t = TextRow("dc_rules", "Rules", so.LobbyRules.Value, 380f, out changed);
                    if (changed) so.LobbyRules.Value = t;
                    t = TextRow("dc_info", "Info", so.LobbyInfo.Value, 380f, out changed);
                    if (changed) so.LobbyInfo.Value = t;
                }
                t = TextRow("dc_note", "Extra line", d.Note.Value, 380f, out changed);
                if (changed) d.Note.Value = t;
                GL("Also in the post: lobby name, players (live), host and since when it is open.", _hint);
                ToggleRow("Show who is in the lobby (names only of players who allow it)", d.ShowWho);
                t = TextRow("dc_ping", "Ping (optional)", d.Mention.Value, 200f, out changed);
                if (changed) d.Mention.Value = t;
                GL("Ping: @here, or a role as <@&role id>. Empty = no ping.", _hint);
                ToggleRow("Keep the player count up to date", d.UpdateCount);
                Space(4);
                GUILayout.BeginHorizontal();
                GL("Post language", _label, GUILayout.Width(150));
                foreach (var lang in new[] { "Auto", "English", "Deutsch" })
                    if (Btn(lang == "Auto" ? "Auto (mod)" : lang, 110, d.PostLanguage.Value == lang ? _btnOn : _btn)) d.PostLanguage.Value = lang;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GL("When the lobby ends", _label, GUILayout.Width(150));
                // The two buttons work as a radio pair over one boolean, each highlighted when
                // DeleteOnClose matches it.
                if (Btn("Delete the post", 170, d.DeleteOnClose.Value ? _btnOn : _btn)) d.DeleteOnClose.Value = true;
                if (Btn("Keep it as 'closed'", 190, !d.DeleteOnClose.Value ? _btnOn : _btn)) d.DeleteOnClose.Value = false;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GL(d.DeleteOnClose.Value ? "The post disappears when your lobby ends." : "The post stays, with who hosted and the date and time.", _hint);
                Space(4);
                ToggleRow("Host ranking in the channel (week / month / all time)", d.Ranking);
                // Without the ranking option, the ranking target choice and the ranking webhook
                // are hidden.
                if (!d.Ranking.Value) return;
                GUILayout.BeginHorizontal();
                GL("Ranking goes to", _label, GUILayout.Width(150));
                // The buttons write RankingTarget as "Same" or "Other", while their highlight and
                // the extra webhook row follow RankingOwn.
                if (Btn("The same webhook", 170, !d.RankingOwn ? _btnOn : _btn)) d.RankingTarget.Value = "Same";
                if (Btn("Another webhook", 170, d.RankingOwn ? _btnOn : _btn)) d.RankingTarget.Value = "Other";
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                if (d.RankingOwn)
                {
                    GUILayout.BeginHorizontal();
                    GL("Ranking webhook", _label, GUILayout.Width(150));
                    GL(d.HasRankingUrl ? "<color=#4f9a5b><b>" + L.T("set") + "</b></color>" : "<color=#9a8f90>" + L.T("not set") + "</color>", _richS, GUILayout.Width(160));
                    if (Btn("Paste link", 110, _btnOn))
                    {
                        var cb = (GUIUtility.systemCopyBuffer ?? string.Empty).Trim();
                        // This uses the same clipboard check as the lobby webhook, but stores the
                        // link in RankingWebhookUrl.
                        if (cb.StartsWith("https://") && cb.Contains("/api/webhooks/"))
                        { d.RankingWebhookUrl.Value = cb; Game.Say("Webhook saved.", 3.2f); }
                        else Game.Say("Copy the webhook link in Discord first.", 3.2f);
                    }
                    if (d.HasRankingUrl && Btn("Test", 70, null)) d.TestRanking();
                    if (d.HasRankingUrl && Btn("Remove", 90, _btnDanger)) d.RankingWebhookUrl.Value = string.Empty;
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    GL("E.g. a separate leaderboard channel. Lobby posts keep using the first webhook. The ranking counts per webhook: a new one starts at zero.", _hint);
                }
                GUILayout.BeginHorizontal();
                // The manual button passes true to PostRanking.
                if (Btn("Post / update ranking now", 230, null)) d.PostRanking(true);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GL("One ranking message for everybody who hosts with this webhook - it is updated after every lobby (5 minutes or longer). Needs the friends mailbox.", _hint);
            });
        }

        /// <summary>
        /// Shown only while MessagesFeature is enabled. The mode toggles and the reply texts appear
        /// only while the automatic answer is on.
        /// </summary>
        private void DrawAutoReply()
        {
            var m = Plugin.Get<MessagesFeature>();
            if (m == null || !m.Enabled.Value) return;
            GL("Automatic answer", _section);
            Card(() =>
            {
                GL("Answers private messages (/msg) and friend messages by itself while you are away. Every person gets it at most every 10 minutes.", _hint);
                ToggleRow("Automatic answer on", m.AutoReply);
                if (!m.AutoReply.Value) return;
                ToggleRow("While AFK / BRB", m.AutoReplyAfk);
                ToggleRow("While do not disturb", m.AutoReplyDnd);
                string t;
                // The same rb flag serves both text rows, and each TextRow call overwrites it
                // before it is checked.
                t = TextRow("ar_afk", "AFK / BRB text", m.AutoReplyText.Value, 380f, out bool rb);
                if (rb) m.AutoReplyText.Value = t;
                t = TextRow("ar_dnd", "Do not disturb text", m.AutoReplyDndText.Value, 380f, out rb);
                if (rb) m.AutoReplyDndText.Value = t;
                // AutoReply.Away returns null when the player counts as present; otherwise it
                // returns a status text that is inserted into the sentence.
                string now = AutoReply.Away();
                GL(now == null ? L.T("Right now you are here - nothing is sent.") : L.T("Right now you are ") + now + L.T(" - messages get the answer."), _hint);
            });
        }

        /// <summary>
        /// Returns an empty string when the achievements feature is missing or off. The local
        /// player's badge honours ShowBadge, while other players are looked up by SteamId and get
        /// nothing without one.
        /// </summary>
        private static string BadgeFor(PlayerInfo pl)
        {
            var f = Plugin.Get<AchievementsFeature>();
            if (f == null || !f.Enabled.Value) return string.Empty;
            if (pl.IsSelf) return f.ShowBadge.Value ? f.OwnBadgeText() : string.Empty;
            return string.IsNullOrEmpty(pl.SteamId) ? string.Empty : AchievementsFeature.BadgeOf(pl.SteamId);
        }

        /// <summary>
        /// Draws the achievements header with unlocked and total counts and the own badge row with
        /// its visibility switch. While _achOpen is set, it also draws the full list with badge
        /// choices.
        /// </summary>
        private void DrawAchievements()
        {
            var f = Plugin.Get<AchievementsFeature>();
            if (f == null || !f.Enabled.Value) return;
            // Unlocked maps achievement ids to the date each was unlocked, and its count and keys
            // drive the header and the state of each row.
            var got = AchievementsFeature.Unlocked;
            GL(L.T("Achievements") + "  (" + got.Count + " / " + AchievementsFeature.All.Count + ")", _section);
            Card(() =>
            {
                GUILayout.BeginHorizontal();
                GL("Your badge", _label, GUILayout.Width(130));
                string cur = f.OwnBadgeText();
                GL(cur.Length > 0 ? cur : "<color=#9a8f90>" + L.T("none yet") + "</color>", _richS, GUILayout.Width(200));
                bool v = Switch(f.ShowBadge.Value, 46f);
                if (v != f.ShowBadge.Value) f.ShowBadge.Value = v;
                GUILayout.Space(6);
                GL("Others see it", _label);
                GUILayout.FlexibleSpace();
                if (Btn(_achOpen ? "Hide list" : "Show all", 120, null)) _achOpen = !_achOpen;
                GUILayout.EndHorizontal();
                GL("Click an unlocked achievement to show it as your badge. \"Auto\" shows your best one.", _hint);
                if (!_achOpen) return;
                GUILayout.BeginHorizontal();
                // Badge holds "auto", "none" or an achievement id, and each button is highlighted
                // when Badge equals its value.
                if (Btn("Auto", 80, f.Badge.Value == "auto" ? _btnOn : _btn)) f.Badge.Value = "auto";
                if (Btn("No badge", 110, f.Badge.Value == "none" ? _btnOn : _btn)) f.Badge.Value = "none";
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                foreach (var a in AchievementsFeature.All)
                {
                    bool have = got.ContainsKey(a.Id);
                    GUILayout.BeginHorizontal();
                    string nm = have ? "<color=#d4a017><b>" + a.Icon + "  " + a.Name + "</b></color>" : "<color=#9a8f90>" + a.Icon + "  " + a.Name + "</color>";
                    GL(nm, _richS, GUILayout.Width(220));
                    // Unlocked rows show a check mark and the unlock date in day.month.year form
                    // before the description.
                    GL((have ? "<color=#4f9a5b>\u2713 " + got[a.Id].ToString("dd.MM.yyyy") + "</color>  " : string.Empty) + a.How, _richS);
                    GUILayout.FlexibleSpace();
                    // Only unlocked achievements get a button to choose them as the badge.
                    if (have && Btn(f.Badge.Value == a.Id ? "Badge \u2713" : "As badge", 110, f.Badge.Value == a.Id ? _btnOn : _btn)) f.Badge.Value = a.Id;
                    GUILayout.EndHorizontal();
                }
            });
        }

        /// <summary>
        /// Shown only while HostStatsFeature is enabled: a live line while hosting, four lifetime
        /// totals, the most recent lobbies and two summary toggles.
        /// </summary>
        private void DrawHostStats()
        {
            var f = Plugin.Get<HostStatsFeature>();
            if (f == null || !f.Enabled.Value) return;
            GL("Host statistics", _section);
            Card(() =>
            {
                // The live line uses the current session's Since, Peak and Visitors and appears
                // only while Hosting is true.
                if (f.Hosting)
                    GL("<b>" + L.T("Hosting right now: ") + "</b>" + HostStatsFeature.Dur(DateTime.Now - f.Since) + "  ·  " + L.T("most players at once: ") + f.Peak + "  ·  " + L.T("visitors: ") + f.Visitors, _richS);
                GUILayout.BeginHorizontal();
                // Hours are formatted with invariant culture and one decimal, so the separator is
                // always a dot whatever the system locale.
                foreach (var kv in new[]
                {
                    new KeyValuePair<string, string>("Lobbies hosted", HostStatsFeature.LobbiesHosted.ToString()),
                    new KeyValuePair<string, string>("Hours hosted", HostStatsFeature.HoursHosted.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)),
                    new KeyValuePair<string, string>("Most at once", HostStatsFeature.BestPeak.ToString()),
                    new KeyValuePair<string, string>("Visitors", HostStatsFeature.AllVisitors.ToString()),
                })
                {
                    GUILayout.BeginVertical(GUILayout.Width(140));
                    GL(kv.Key, _hint);
                    GL("<b>" + kv.Value + "</b>", _richS);
                    GUILayout.EndVertical();
                }
                GUILayout.EndHorizontal();
                // Reversing History and taking five shows the last five stored records with the
                // last one first, without changing History itself.
                var rec = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.Reverse(System.Linq.Enumerable.AsEnumerable(HostStatsFeature.History)), 5));
                if (rec.Count > 0)
                {
                    Space(4);
                    GL("Last lobbies", _hint);
                    // Each record line shows its start time, its name in bold when it has one, and
                    // the summary from HostStatsFeature.Line.
                    foreach (var r in rec)
                        GL(r.Start.ToString("dd.MM. HH:mm") + "   " + (string.IsNullOrEmpty(r.Name) ? string.Empty : "<b>" + r.Name + "</b>   ") + HostStatsFeature.Line(r), _richS);
                }
                else GL("No hosted lobbies yet. The numbers are counted while you host.", _hint);
                ToggleRow("Summary when a lobby ends", f.ShowSummary);
                ToggleRow("Numbers in the closed Discord post", f.InDiscordPost);
            });
        }
    }
}
