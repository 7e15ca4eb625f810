/*
 * Draws the friends page of the in-game menu, rebuilt from scratch on every IMGUI event. Each call
 * reads FriendsFeature state and lays out a fixed sequence of cards, and button presses call
 * straight back into the feature. Short-lived input lives in MenuUI fields that survive between
 * frames: the typed code, the status draft, the open chat, the open profile and the group draft.
 * Lasting options are BepInEx config entries switched in place through ToggleCell. Every Begin
 * call must meet its End on each path, so loops that break close their horizontal group first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TogetherPlus
{
    sealed partial class MenuUI
    {
        void DrawFriends()
        {
            FriendsFeature fr = Plugin.Get<FriendsFeature>();
            // A missing or disabled feature shows only the hint card, and nothing else on the page
            // is drawn.
            if (fr == null || !fr.Enabled.Value)
            {
                Card(() => GL("Turn \"Friends\" on in the Features tab.", _hint));
                return;
            }
            // The lobby is read once per draw and shared by every row. An empty string means "not
            // in a lobby", which hides Invite buttons, so the value must not be null.
            string myLobby = FriendsFeature.CurrentLobby();
            // The restore card appears in exactly one place per frame: here at the top when the
            // key is lost, otherwise at the end of the mailbox card.
            if (fr.KeyLost) RestoreCard(fr, true);

            Card(() =>
            {
                GUILayout.BeginHorizontal();
                GL("Your friend code:", _label, GUILayout.Width(130));
                // Without a code, the mailbox state is shown in its place and the Copy button is
                // hidden.
                GL(fr.MyCode != null ? "<b>" + fr.MyCode + "</b>" : "<color=#9a8f90>(mailbox " + fr.MailboxState + ")</color>",
                    _richS, GUILayout.Width(120));
                if (fr.MyCode != null && Btn("Copy", 70f)) { GUIUtility.systemCopyBuffer = fr.MyCode; Game.Say("Friend code copied.", 3.2f); }
                GUILayout.Space(20);
                // Input is capped at 12 characters, and the null check covers the first draw
                // before the field has a value.
                _codeIn = GUILayout.TextField(_codeIn ?? string.Empty, 12, GUILayout.Width(110));
                // Btn runs first so the button is always drawn. Whitespace-only input is ignored,
                // but the untrimmed text is what gets passed on, and the field is cleared after
                // sending.
                if (Btn("Add by code", 120f, _btnOn) && _codeIn.Trim().Length > 0) { fr.AddByCode(_codeIn); _codeIn = string.Empty; }
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GL("Your status:", _label, GUILayout.Width(130));
                // The draft is seeded from config only once. After that it keeps the player's
                // edits across frames instead of being reset each draw.
                if (_statusIn == null) _statusIn = fr.StatusText.Value ?? string.Empty;
                _statusIn = GUILayout.TextField(_statusIn, 60, GUILayout.Width(330));
                // Thanks to short-circuiting, the Save button exists only while the draft differs
                // from the stored status, and the saved value is trimmed.
                if (_statusIn != (fr.StatusText.Value ?? string.Empty) && Btn("Save", 80f, _btnOn)) { fr.StatusText.Value = _statusIn.Trim(); _statusIn = fr.StatusText.Value ?? string.Empty; }
                GUILayout.EndHorizontal();
                GL("Share your code so others can add you without meeting in a lobby. Your status is shown in your friends' lists.", _hint);
            });

            if (fr.Incoming.Count > 0 || fr.Outgoing.Count > 0)
                Card(() =>
                {
                    GL("Friend requests", _bold);
                    // Loops over a snapshot, so Accept, Decline or Block can change the collection
                    // without breaking the enumeration.
                    foreach (var kv in fr.Incoming.ToArray())
                    {
                        GUILayout.BeginHorizontal();
                        GL(kv.Value + "  <color=#9a8f90>wants to be your friend</color>", _richS, GUILayout.Width(340));
                        if (Btn("Accept", 90f, _btnOn)) fr.AcceptRequest(kv.Key);
                        if (Btn("Decline", 90f)) fr.DeclineRequest(kv.Key);
                        if (Btn("Block", 80f, _btnDanger)) fr.Block(kv.Key, kv.Value);
                        GUILayout.EndHorizontal();
                    }
                    foreach (var kv in fr.Outgoing.ToArray())
                    {
                        GUILayout.BeginHorizontal();
                        GL(kv.Value + "  <color=#9a8f90>request sent, waiting</color>", _richS, GUILayout.Width(340));
                        if (Btn("Cancel", 90f)) fr.CancelRequest(kv.Key);
                        GUILayout.EndHorizontal();
                    }
                });

            // Asks for at most six recent items, and the whole card is skipped when there are
            // none.
            List<FriendActivity.Item> feed = FriendActivity.Recent(6);
            if (feed.Count > 0)
                Card(() =>
                {
                    GL("Friend activity", _bold);
                    foreach (FriendActivity.Item it in feed)
                    {
                        GUILayout.BeginHorizontal();
                        GL(FriendActivity.Text(fr, it) + "  <color=#9a8f90>" + FriendActivity.Ago(it.When) + "</color>",
                            _richS, GUILayout.Width(440));
                        // An item already congratulated shows a label instead of the button.
                        if (it.Congratulated)
                            GL("<color=#4f9a5b>" + L.T("congratulated") + "</color>", _richS, GUILayout.Width(130));
                        else if (Btn("Congratulate", 130f, _btnOn))
                            FriendActivity.Congratulate(fr, it);
                        GUILayout.EndHorizontal();
                    }
                    GL(fr.ShareActivity.Value ? "Your friends see when you reach your daily goal, a streak or study hours (setting ShareActivity)." :
                        "You do not share your own activity (setting ShareActivity).", _hint);
                });

            Card(() =>
            {
                if (fr.Friends.Count == 0)
                {
                    GL("No friends yet. Add them with \"Add friend\" in the Players tab or with a friend code.", _hint);
                    return;
                }
                // Favourites come first, then online friends, then names ignoring case. A
                // favourite who is offline therefore sits above a non-favourite who is online.
                // ToList takes a snapshot because Remove and Block change the list mid-loop.
                foreach (FriendsFeature.Friend f in fr.Friends.OrderByDescending(x => x.Fav).ThenByDescending(x => x.Online)
                    .ThenBy(x => x.Display, StringComparer.OrdinalIgnoreCase).ToList())
                {
                    GUILayout.BeginHorizontal();
                    // The star style is built once on first use and cached in _star.
                    if (GUILayout.Button(f.Fav ? "★" : "☆", _star ?? (_star = new GUIStyle(_label) { fontSize = 18, alignment = TextAnchor.MiddleCenter,
                        normal = { textColor = new Color(0.9f, 0.62f, 0.15f) } }), GUILayout.Width(26), GUILayout.Height(26)))
                        fr.ToggleFav(f);
                    string st = f.Online ? "#4f9a5b" : "#9a8f90";
                    int waitingf = fr.WaitingFor(f.Id);
                    // With a nickname set, the display name is followed by the real name in
                    // brackets.
                    string nm = "<b>" + f.Display + "</b>" + (f.Nick.Length > 0 ? " <color=#9a8f90>(" + f.Name + ")</color>" : string.Empty);
                    GL(nm + (f.Unread > 0 ? "  <color=#e0607e><b>" + f.Unread + " new</b></color>" : string.Empty)
                        + "  <color=" + st + ">" + FriendsFeature.StateText(f, myLobby) + "</color>"
                        + (waitingf > 0 ? "  <color=#c58af9>(" + waitingf + " waiting)</color>" : string.Empty)
                        + BirthdayText(f)
                        + (f.Online && f.Status.Length > 0 ? "\n<i><color=#7d6f71>" + f.Status + "</color></i>" : string.Empty),
                        _richS, GUILayout.Width(440));
                    // Join needs the friend online with a lobby that is not ours.
                    if (f.Online && !string.IsNullOrEmpty(f.LobbyId) && f.LobbyId != myLobby && Btn("Join", 70f, _btnOn)) fr.Join(f);
                    // Invite needs us to be in a lobby and the friend not already in it.
                    if (f.Online && myLobby.Length > 0 && f.LobbyId != myLobby && Btn("Invite", 76f)) fr.InviteToLobby(f);
                    // A single field means only one chat is open at a time, with 0 meaning none.
                    // Opening or closing a chat also closes any open profile and clears the typed
                    // message.
                    if (Btn(_chatWith == f.Id ? "Close" : "Chat", 70f)) { _chatWith = _chatWith == f.Id ? 0UL : f.Id; _chatText = string.Empty; _moreFor = 0UL; }
                    // Toggling the profile reloads the inputs from the stored nickname and
                    // birthday, discarding unsaved edits.
                    if (Btn(_moreFor == f.Id ? "Close" : "Profile", 76f)) { _moreFor = _moreFor == f.Id ? 0UL : f.Id; _nickIn = f.Nick; _bdayIn = f.Birthday; }
                    GUILayout.EndHorizontal();
                    if (_moreFor == f.Id)
                    {
                        ProfileCard(fr, f, myLobby);
                        GUILayout.BeginHorizontal();
                        GUILayout.Space(30);
                        GL("Nickname", _label, GUILayout.Width(80));
                        _nickIn = GUILayout.TextField(_nickIn ?? string.Empty, 24, GUILayout.Width(170));
                        if (Btn("Save", 70f, _btnOn)) fr.SetNick(f, _nickIn);
                        GUILayout.Space(20);
                        // The horizontal group is closed before breaking to keep layout balanced.
                        // The break stops walking a list whose friend is gone, so later rows are
                        // skipped for this frame only.
                        if (Btn("Remove", 90f)) { fr.Remove(f.Id); _moreFor = 0UL; GUILayout.EndHorizontal(); break; }
                        if (Btn("Block", 80f, _btnDanger)) { fr.Block(f.Id, f.Name); _moreFor = 0UL; GUILayout.EndHorizontal(); break; }
                        GUILayout.EndHorizontal();
                        GUILayout.BeginHorizontal();
                        GUILayout.Space(30);
                        GL("Birthday", _label, GUILayout.Width(80));
                        // Six characters is enough for the DD.MM form.
                        _bdayIn = GUILayout.TextField(_bdayIn ?? string.Empty, 6, GUILayout.Width(70));
                        GL("DD.MM", _hint, GUILayout.Width(60));
                        // SetBirthday returns false for input it rejects, and the player then gets
                        // a format hint.
                        if (Btn("Save", 70f, _btnOn) && !fr.SetBirthday(f, _bdayIn)) Game.Say("Enter the birthday like 24.12", 3.2f);
                        GUILayout.EndHorizontal();
                        GL("Friends since " + f.Since.ToString("dd.MM.yyyy"), _hint);
                    }
                    if (_chatWith == f.Id)
                    {
                        // The chat is marked read on every draw while it is open, so new lines
                        // arriving meanwhile never count as unread.
                        fr.MarkRead(f.Id);
                        List<FriendsFeature.Line> lines = fr.Chat(f.Id);
                        // Shows the last ten lines, and Math.Max keeps the skip count from going
                        // negative. With 25 lines it skips 15; with 4 it skips 0.
                        foreach (FriendsFeature.Line l in lines.Skip(Math.Max(0, lines.Count - 10)))
                            GL("<color=#9a8f90>" + l.Time + "</color>  <b>" + (l.Mine ? "You" : f.Display) + ":</b> "
                                + l.Text + (l.Mine ? (l.Waiting ? "  <color=#c58af9>(waiting)</color>"
                                    : (l.Read ? "  <color=#4f9a5b>✓✓ read</color>" : "  <color=#9a8f90>✓</color>")) : string.Empty), _richS);
                        ChatInput(t => fr.Message(f.Id, t));
                        // Which offline note appears depends on whether the mailbox is on.
                        if (!f.Online) GL(fr.MailboxOn ? "Offline: the message goes to the mailbox, " + f.Display + " gets it on the next start."
                            : "Offline: the message waits on your PC and is delivered as soon as you are both online.", _hint);
                        Space(6);
                    }
                }
            });

            Card(() =>
            {
                GUILayout.BeginHorizontal();
                GL("Group chats", _bold, GUILayout.Width(200));
                // Both opening and cancelling the draft clear the picked members and the name.
                if (Btn(_newGroup ? "Cancel" : "New group", 120f)) { _newGroup = !_newGroup; _groupPick.Clear(); _groupName = string.Empty; }
                GUILayout.EndHorizontal();
                if (_newGroup)
                {
                    GUILayout.BeginHorizontal();
                    GL("Name", _label, GUILayout.Width(60));
                    _groupName = GUILayout.TextField(_groupName ?? string.Empty, 30, GUILayout.Width(220));
                    GUILayout.EndHorizontal();
                    foreach (FriendsFeature.Friend f in fr.Friends.OrderBy(x => x.Display, StringComparer.OrdinalIgnoreCase))
                    {
                        GUILayout.BeginHorizontal();
                        // Switch returns this frame's state, and the pick set is kept in step with
                        // it on every draw.
                        bool on = Switch(_groupPick.Contains(f.Id), 46f);
                        if (on) _groupPick.Add(f.Id); else _groupPick.Remove(f.Id);
                        GL(f.Display, _label);
                        GUILayout.EndHorizontal();
                    }
                    if (Btn("Create group", 140f, _btnOn))
                    {
                        // A null result leaves the draft open so it can be corrected. On success
                        // the draft closes and the new group's chat opens.
                        FriendsFeature.Group g = fr.CreateGroup(_groupName, _groupPick);
                        if (g != null) { _newGroup = false; _groupOpen = g.Id; }
                    }
                }
                if (fr.Groups.Count == 0 && !_newGroup) GL("Chat with several friends at once, also across lobbies.", _hint);
                // Loops over a snapshot because Leave removes the group from the list.
                foreach (FriendsFeature.Group g in fr.Groups.ToList())
                {
                    GUILayout.BeginHorizontal();
                    // Members with key 0 are left out of the names shown.
                    string who = string.Join(", ", g.Members.Where(kv => kv.Key != 0).Select(kv => kv.Value).ToArray());
                    GL("<b>" + g.Name + "</b>" + (g.Unread > 0 ? "  <color=#e0607e><b>" + g.Unread + " new</b></color>" : string.Empty) + "  <color=#9a8f90>" + who + "</color>", _richS, GUILayout.Width(470));
                    // _groupOpen holds one group id, or null when none is open.
                    if (Btn(_groupOpen == g.Id ? "Close" : "Open", 76f)) _groupOpen = _groupOpen == g.Id ? null : g.Id;
                    // If the group being left was open, its chat is closed too. The row is then
                    // ended before breaking so begin/end calls stay balanced.
                    if (Btn("Leave", 76f, _btnDanger)) { fr.LeaveGroup(g); if (_groupOpen == g.Id) _groupOpen = null; GUILayout.EndHorizontal(); break; }
                    GUILayout.EndHorizontal();
                    // Everything below is drawn only for the open group.
                    if (_groupOpen != g.Id) continue;
                    fr.MarkGroupRead(g);
                    List<FriendsFeature.Line> gl = fr.GroupChat(g.Id);
                    foreach (FriendsFeature.Line l in gl.Skip(Math.Max(0, gl.Count - 10)))
                    {
                        // The sender name is "You" for your own lines, otherwise the name stored
                        // in the group, falling back to the raw id. The next line swaps in the
                        // friend's display name when the sender is a friend.
                        string who2 = l.Mine ? "You" : (g.Members.ContainsKey(l.From) ? g.Members[l.From] : l.From.ToString());
                        var fr2 = fr.Get(l.From); if (fr2 != null && !l.Mine) who2 = fr2.Display;
                        GL("<color=#9a8f90>" + l.Time + "</color>  <b>" + who2 + ":</b> " + l.Text, _richS);
                    }
                    ChatInput(t => fr.GroupMessage(g, t), true);
                    if (myLobby.Length > 0 && Btn("Invite the group to my lobby", 240f, _btnOn)) fr.InviteGroup(g);
                    // Only the group's owner gets the add and remove controls.
                    if (g.Owner == FriendsFeature.MyId)
                    {
                        GUILayout.BeginHorizontal();
                        GL("Add:", _hint, GUILayout.Width(40));
                        // At most six friends who are not yet members are offered.
                        foreach (FriendsFeature.Friend f in fr.Friends.Where(x => !g.Members.ContainsKey(x.Id)).Take(6).ToList())
                            if (Btn("+ " + f.Display)) fr.AddToGroup(g, f.Id);
                        GUILayout.EndHorizontal();
                        GUILayout.BeginHorizontal();
                        GL("Remove:", _hint, GUILayout.Width(60));
                        // At most six members are offered for removal, and you are never among
                        // them.
                        foreach (var kv in g.Members.Where(kv => kv.Key != FriendsFeature.MyId).Take(6).ToList())
                            if (Btn("- " + kv.Value)) fr.RemoveFromGroup(g, kv.Key);
                        GUILayout.EndHorizontal();
                    }
                    GL("Members who are offline and not your friends do not get the message.", _hint);
                    Space(6);
                }
            });

            Card(() =>
            {
                GL("Notes and pop-ups", _bold);
                // Each row holds two fixed-width cells, so the switches line up in columns.
                GUILayout.BeginHorizontal(); ToggleCell(fr.AllowRequests, "Accept friend requests"); ToggleCell(fr.RequestPopup, "Pop-up for requests"); GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal(); ToggleCell(fr.InvitePopup, "Pop-up for lobby invites"); ToggleCell(fr.ReadReceipts, "Read receipts"); GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal(); ToggleCell(fr.OnlineNotice, "Note when a friend comes online"); ToggleCell(fr.OnlineNoticeFavorites, "... only for favourites"); GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal(); ToggleCell(fr.BirthdayNotice, "Birthday notes"); GUILayout.EndHorizontal();
            });

            Card(() =>
            {
                GL("Mailbox and backup", _bold);
                GUILayout.BeginHorizontal(); ToggleCell(fr.UseMailbox, "Mailbox for offline messages"); GL(fr.MailboxState, _hint, GUILayout.Width(300)); GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal(); ToggleCell(fr.AutoBackup, "Back up my friend list"); GL(fr.BackupState, _hint, GUILayout.Width(300)); GUILayout.EndHorizontal();
                GL("Stored on friends-mailbox.example: your Steam ID and name, your friends' Steam IDs, the backup and waiting messages - only with your yes, deleted 30 days after your last use.", _hint);
                GUILayout.BeginHorizontal();
                // Consent must be exactly the string "yes" for this button to disappear. Pressing
                // it only sets the static AskAgain flag on MailboxConsentUi.
                if (fr.Consent != "yes" && Btn("Turn the mailbox on…", 200f, _btnOn)) MailboxConsentUi.AskAgain = true;
                if (Btn("Delete my data on the server", 250f, _btnDanger)) fr.DeleteServerData(true);
                // Any failure to open the browser is swallowed so that the rest of the card still
                // draws.
                if (Btn("Privacy policy", 140f)) { try { Application.OpenURL("https://friends-mailbox.example/privacy/"); } catch { } }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                // The restore card is drawn here only when it was not already shown at the top of
                // the page.
                if (!fr.KeyLost) { Space(4); RestoreCard(fr, false); }
            });

            if (fr.Blocked.Count > 0)
                Card(() =>
                {
                    GL("Blocked players", _bold);
                    // Loops over a snapshot because Unblock removes the entry being drawn.
                    foreach (var kv in fr.Blocked.ToArray())
                    {
                        GUILayout.BeginHorizontal();
                        GL(kv.Value, _label, GUILayout.Width(300));
                        if (Btn("Unblock", 100f)) fr.Unblock(kv.Key);
                        GUILayout.EndHorizontal();
                    }
                });
        }

        /// <summary>
        /// The config entry is written only when the switch actually changes, not on every frame.
        /// The fixed 330 width lets two cells share a row.
        /// </summary>
        void ToggleCell(BepInEx.Configuration.ConfigEntry<bool> e, string label)
        {
            GUILayout.BeginHorizontal(GUILayout.Width(330));
            bool on = Switch(e.Value, 46f);
            if (on != e.Value) e.Value = on;
            GL(label, _label);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Reserves a 96-pixel-high layout rect, then places labels inside it by absolute offsets.
        /// The offsets at 6, 38, 58 and 76 must stay within that height.
        /// </summary>
        void ProfileCard(FriendsFeature fr, FriendsFeature.Friend f, string myLobby)
        {
            Rect ar = GUILayoutUtility.GetRect(10f, 96f, GUILayout.ExpandWidth(true));
            // The background box is painted only during Repaint, since layout passes just measure.
            if (Event.current.type == EventType.Repaint)
                GameSkin.Box(new Rect(ar.x + 26f, ar.y, ar.width - 30f, ar.height), new Color(0.2f, 0.17f, 0.18f, 0.94f));
            // Both styles are created on first use and reused afterwards.
            _profName = _profName ?? new GUIStyle(_rich) { fontSize = 22, fontStyle = FontStyle.Bold, normal = { textColor = Color.white } };
            _profText = _profText ?? new GUIStyle(_rich) { fontSize = 13, normal = { textColor = new Color(0.86f, 0.82f, 0.8f) } };
            // Text starts 40 pixels in, which is inside the box that begins 26 pixels in.
            float x = ar.x + 40f;
            GUI.Label(new Rect(x, ar.y + 6f, ar.width - 60f, 30f),
                FriendsFeature.RichName(f, f.Name) + (f.Nick.Length > 0 ? "  <size=14><color=#b8aeb0>(" + f.Nick + ")</color></size>" : string.Empty), _profName);
            string stLine = f.Online && f.Status.Length > 0 ? "<i>\"" + f.Status + "\"</i>   " : string.Empty;
            GUI.Label(new Rect(x, ar.y + 38f, ar.width - 60f, 20f),
                stLine + "<color=" + (f.Online ? "#8fd19e" : "#b8aeb0") + ">" + FriendsFeature.StateText(f, myLobby) + "</color>", _profText);
            // Lists the names of your groups that contain this friend.
            string[] grps = fr.Groups.Where(g => g.Members.ContainsKey(f.Id)).Select(g => g.Name).ToArray();
            string line3 = "Friends since " + f.Since.ToString("dd.MM.yyyy") + "   •   "
                + (f.LastMet > DateTime.MinValue ? "last met " + FriendsFeature.Ago(f.LastMet) : "not met in a lobby yet")
                + (f.TogetherMin > 0 ? "   •   together " + (f.TogetherMin >= 60 ? (f.TogetherMin / 60) + " h " + (f.TogetherMin % 60) + " min" : f.TogetherMin + " min") : string.Empty)
                + (f.Birthday.Length > 0 ? "   •   birthday " + f.Birthday : string.Empty);
            GUI.Label(new Rect(x, ar.y + 58f, ar.width - 60f, 18f), line3, _profText);
            if (grps.Length > 0) GUI.Label(new Rect(x, ar.y + 76f, ar.width - 60f, 18f), "Groups: " + string.Join(", ", grps), _profText);
            // Adds a small gap below the reserved rect before the nickname row.
            Space(4);
        }

        string BirthdayText(FriendsFeature.Friend f)
        {
            // A result of 0 means today, and 1 to 7 gives a countdown. Anything else, including
            // negative values, adds nothing: d=1 reads "1 day", d=3 reads "3 days".
            int d = FriendsFeature.DaysToBirthday(f);
            if (d == 0) return "  <color=#e08a2e><b>Birthday today!</b></color>";
            if (d > 0 && d <= 7) return "  <color=#c9a067>birthday in " + d + (d == 1 ? " day" : " days") + "</color>";
            return string.Empty;
        }
    }
}
