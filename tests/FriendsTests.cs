// Status, friends (requests, presence, messages, groups, invites, mailbox), friend
// activity, the shared to-do list. Two-player jobs run the server and two instances (Players).
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace TogetherPlus.Tests
{
    [Collection("Player")]
    public class FriendsTests
    {
        readonly Player _p;
        public FriendsTests(Player p) { _p = p; }

        // ------------------------------------------------------------------ helpers

        /// <summary>The last IMGUI pass of a player, as "!screen" prints it.</summary>
        static string Screen(Proc p, string expect)
        {
            for (int i = 0; ; i++)
            {
                try { return p.Type("!screen").WaitFor(expect, 2); }
                catch (Exception) when (i < 20) { p.Type("!wait 0.5"); }
            }
        }

        /// <summary>A screen pass showing <paramref name="expect"/>, taken again while the list
        /// updates still on their way show <paramref name="gone"/>.</summary>
        static string Settled(Proc p, string expect, string gone)
        {
            string pass = Screen(p, expect);
            for (int i = 0; i < 20 && pass.Contains(gone); i++) { p.Type("!wait 0.5"); pass = Screen(p, expect); }
            return pass;
        }

        /// <summary>Clicks the centre of the first control whose whole text is <paramref name="text"/>
        /// (the typed "!click" takes any control that contains the text).</summary>
        static void ClickExact(Proc p, string text)
        {
            string pass = Screen(p, @"\] " + Regex.Escape(text) + @" @");
            Match m = Regex.Match(pass, @"\] " + Regex.Escape(text) + @" @(\d+),(\d+),(\d+),(\d+)");
            int x = int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[3].Value) / 2;
            int y = int.Parse(m.Groups[2].Value) + int.Parse(m.Groups[4].Value) / 2;
            p.Type("!clickat " + x + " " + y, "!wait 0.5");
        }

        /// <summary>Alpha sends a friend request from the Players tab; Beta accepts it on the notice card.</summary>
        static void Befriend(Players two)
        {
            two.Beta.Type();
            two.Alpha.Type("!key PageUp", "!click Players", "!click Add friend", "!key PageUp");
            two.Beta.WaitFor("Alpha sent you a friend request");
            ClickExact(two.Beta, "Accept");
            two.Alpha.WaitFor("Beta accepted your friend request");
        }

        /// <summary>Waits until each player's Players tab shows the other with the TogetherPlus tag,
        /// that is, until the lobby's peers found each other and control messages reach them.</summary>
        internal static void MeshReady(Players two)
        {
            foreach (var (p, other) in new[] { (two.Alpha, "Beta"), (two.Beta, "Alpha") })
            {
                p.Type("!key PageUp", "!click Players");
                Screen(p, @"\] " + other + @"[^@\n]*/ TP \d");
                p.Type("!key PageUp");
            }
        }

        /// <summary>A player's start with a data folder of its own (a new install).</summary>
        static Proc StartIn(Players two, string name, string folder)
        {
            var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string root = here.Parent.Parent.Parent.Parent.FullName;
            string dll = Path.Combine(root, "example", "bin", here.Parent.Name, here.Name, "TogetherPlus.Example.dll");
            var p = new Proc(dll, "--name " + name + " --data \"" + Path.Combine(two.Data, folder) + "\" --server 127.0.0.1:" + two.Port, two.Data, two.Port);
            p.WaitFor("loaded with");
            return p;
        }

        // ------------------------------------------------------------------ status

        [Fact]
        public void StatusDecorationReachesTheOtherPlayer()
        {
            using (var two = new Players())
            {
                MeshReady(two);
                two.Beta.Type();
                // The decoration goes out some seconds after a change (and a join). The name "Alf"
                // reaches Beta's name tag of Alpha only through the D| decoration.
                two.Alpha.Type("/setname Alf", "/afk", "/status eating", "!wait 8");
                for (int i = 0; ; i++)
                {
                    try { two.Beta.Type("!wait 1", "!scene").WaitFor(@"TextMeshPro ""[^""]*Alf <color=#F6C177>\[AFK", 3); break; }
                    catch (Exception) when (i < 20) { }
                }
                // Then a line shows under that name at both players.
                two.Alpha.Type("hello").WaitFor(@"\[chat\].*Alf.*\[AFK - eating\].*: hello");
                two.Beta.WaitFor(@"\[chat\].*Alf.*\[AFK - eating\].*: hello");
            }
        }

        [Fact]
        public void IdleTimeSetsAfkAndInputEndsIt()
        {
            try
            {
                string idle = _p.Type("/afktimer 1", "!wait 65");
                Assert.Contains("Alpha is away", idle);
                Assert.Contains("Alpha is back", _p.Type("!key W"));
            }
            finally { _p.Type("/afktimer 5"); }
        }

        // ------------------------------------------------------------------ friend requests

        [Fact]
        public void FriendRequestAcceptedShowsPresenceOnlineAndOffline()
        {
            using (var two = new Players())
            {
                Befriend(two);
                two.Alpha.Type("!key F10");
                Screen(two.Alpha, @"\] Beta\s+online - in your lobby");
                two.Beta.Type("!quit");
                two.Alpha.Type("!wait 1");
                Screen(two.Alpha, @"\] Beta\s+offline");
                // The main menu's Friends button opens the same window.
                two.Alpha.Type("!key F10", "!leave", "!click Friends");
                Screen(two.Alpha, @"F10 or Esc closes");
                // Beta starts again and stays at the main menu: named, not "You".
                using (var again = two.Start("Beta"))
                    Screen(two.Alpha, @"\] Beta\s+online - main menu");
            }
        }

        [Fact]
        public void DeclinedBlockedUnblockedAndRemovedFriendRequests()
        {
            using (var two = new Players())
            {
                string[] request = { "!key PageUp", "!click Players", "!click Add friend", "!key PageUp" };
                two.Beta.Type();
                two.Alpha.Type(request);
                two.Beta.WaitFor("Alpha sent you a friend request");
                ClickExact(two.Beta, "Decline");
                two.Alpha.WaitFor("Beta declined your friend request");

                // Blocked: a new request is refused at once and never shows at Beta.
                two.Beta.Type();
                two.Alpha.Type(request);
                two.Beta.WaitFor("Alpha sent you a friend request");
                two.Beta.Type("!key F10");
                ClickExact(two.Beta, "Block");
                Screen(two.Beta, "Alpha is blocked");
                two.Beta.Type("!key F10");
                two.Alpha.Type("!key PageUp", "!click Players");
                ClickExact(two.Alpha, "Request sent");
                two.Alpha.Type("!click Add friend", "!key PageUp").WaitFor("Beta does not take friend requests at the moment");
                Assert.Equal(2, Regex.Matches(two.Beta.All, "Alpha sent you a friend request").Count);

                // Unblocked: the next request arrives; accepted, then removed on both sides.
                two.Beta.Type("!key F10", "!mouse 500 500", "!scroll -60");
                ClickExact(two.Beta, "Unblock");
                two.Beta.Type("!key F10");
                two.Alpha.Type(request);
                two.Beta.WaitFor("Alpha sent you a friend request");
                ClickExact(two.Beta, "Accept");
                two.Alpha.WaitFor("Beta accepted your friend request");
                two.Alpha.Type("!key F10", "!click Profile", "!click Remove");
                two.Beta.Type("!key F10");
                Screen(two.Beta, "No friends yet");
            }
        }

        // ------------------------------------------------------------------ friend messages

        [Fact]
        public void FriendMessageIsDeliveredAndReadAndGroupChatWorks()
        {
            using (var two = new Players())
            {
                Befriend(two);
                two.Beta.Type();
                two.Alpha.Type("/fmsg Beta hi there").WaitFor(@"\[To Beta\]</color> hi there");
                two.Beta.WaitFor(@"\[From Alpha\]</color> hi there");
                two.Alpha.Type("!key F10", "!click Chat", "!wait 1");
                Screen(two.Alpha, @"You: hi there  ✓ @");
                two.Beta.Type("!key F10", "!click Chat", "!wait 1");
                two.Alpha.Type("!wait 1");
                Screen(two.Alpha, @"You: hi there  ✓✓ read");

                // A group with Beta: name, Beta's switch, create; a line; Beta leaves.
                string pass = two.Alpha.Type("!click New group", "!screen").WaitFor(@"\[Button\] Create group");
                Match sw = Regex.Match(pass, @"\[Image\]  @(\d+),(\d+),53,28\s*\n(?:\[Image\][^\n]*\n)*\[Label\] Beta @");
                Assert.True(sw.Success, pass);
                two.Alpha.Type("!field 4 Crew", "!clickat " + (int.Parse(sw.Groups[1].Value) + 26) + " " + (int.Parse(sw.Groups[2].Value) + 14), "!click Create group");
                two.Beta.WaitFor(@"Alpha added you to the group ""Crew""");
                two.Alpha.Type("!field 4 hello crew", "!click Send 2");
                two.Beta.WaitFor(@"\[Crew\] Alpha:</color> hello crew");
                // Enter in the group's field, with the friend chat open above it, goes to the group.
                two.Alpha.Type("!field 4 second line", "!key Return");
                two.Beta.WaitFor(@"\[Crew\] Alpha:</color> second line");
                Assert.DoesNotContain(@"[From Alpha]</color> second line", two.Beta.All);
                ClickExact(two.Beta, "Leave");
                two.Alpha.WaitFor(@"\[Crew\]</color> Beta left the group");
            }
        }

        // ------------------------------------------------------------------ invite

        [Fact]
        public void InviteBringsTheFriendIntoTheLobby()
        {
            using (var two = new Players())
            {
                Befriend(two);
                two.Beta.Type("!leave").WaitFor("You left the lobby");
                two.Alpha.Type("/invite Beta");
                // Outside a world the invite is a toast and a notice card.
                Screen(two.Beta, @"Alpha invites you to ""Test""");
                int joined = Regex.Matches(two.Beta.All, "Joined lobby").Count;
                ClickExact(two.Beta, "Join");
                // Where the "before you join" overview comes first, its Join joins.
                if (Regex.Matches(two.Beta.All, "Joined lobby").Count == joined && Screen(two.Beta, @"Before you join|\[Label\]").Contains("Before you join"))
                    ClickExact(two.Beta, "Join");
                for (int i = 0; i < 100 && Regex.Matches(two.Beta.All, @"Joined lobby ""Test""").Count == joined; i++) System.Threading.Thread.Sleep(100);
                Assert.True(Regex.Matches(two.Beta.All, @"Joined lobby ""Test""").Count > joined, two.Beta.All);
            }
        }

        // ------------------------------------------------------------------ mailbox

        [Fact]
        public void MailboxCarriesFriendCodeAndOfflineMessage()
        {
            using (var two = new Players())
            {
                // The consent prompt shows some seconds after start; Enable says yes.
                Screen(two.Alpha, @"\] Enable @");
                ClickExact(two.Alpha, "Enable");
                string code = Regex.Match(two.Alpha.WaitFor(@"friend code is TP-\w+"), @"TP-\w+").Value;
                two.Alpha.Type("/friendcode");
                Screen(two.Alpha, "Your friend code: " + code);
                ClickExact(two.Beta, "Enable");
                two.Beta.WaitFor("mailbox ok");
                two.Alpha.Type();
                two.Beta.Type("/friendcode " + code);
                two.Alpha.WaitFor("Beta sent you a friend request");
                ClickExact(two.Alpha, "Accept");
                two.Beta.WaitFor("Alpha accepted your friend request");

                // Beta goes; a message waits in the mailbox and arrives when Beta starts again.
                two.Beta.Type("!quit");
                two.Alpha.Type("!key F10");
                Screen(two.Alpha, @"\] Beta\s+offline");
                two.Alpha.Type("!key F10", "/fmsg Beta while you were away").WaitFor("in the mailbox");
                using (var again = two.Start("Beta"))
                {
                    again.Type("!wait 3", "!key F10", "!click Chat", "!wait 1");
                    Screen(again, "Alpha: while you were away");
                }
            }
        }

        [Fact]
        public void MailboxBackupRestoresFriendsOnNewInstallAndDeletesData()
        {
            using (var two = new Players())
            {
                Befriend(two);
                Screen(two.Beta, @"\] Enable @");
                ClickExact(two.Beta, "Enable");
                string code = Regex.Match(two.Beta.WaitFor(@"Restore code: [A-Z0-9-]+"), @"Restore code: ([A-Z0-9-]+)").Groups[1].Value;
                two.Beta.Type("!quit");

                using (var fresh = StartIn(two, "Beta", "BetaNew"))
                {
                    Screen(fresh, @"\] Enable @");
                    ClickExact(fresh, "Enable");
                    fresh.WaitFor("another key");
                    fresh.Type("!key F10");
                    Screen(fresh, "Get your friends back");
                    fresh.Type("!field 2 " + code);
                    ClickExact(fresh, "Restore");
                    Screen(fresh, "Friend list restored: 1 friends added");
                    fresh.Type("!mouse 500 500", "!scroll -60", "!click Delete my data on the server").WaitFor("delete my data on the server - done");
                }
            }
        }

        // ------------------------------------------------------------------ activity

        [Fact]
        public void StudyMilestoneReachesFriendWhoCongratulatesAndBirthdayAndTimeTogether()
        {
            using (var two = new Players())
            {
                Befriend(two);
                two.Beta.Type();
                // The bench's focus spot is 6 m along +x and 1 m ahead of the spawn point: walk there, sit, study a minute.
                two.Alpha.Type("/set DailyGoalMinutes 1", "!key D 2.4", "!key W 0.4", "!key F").WaitFor("You sit down");
                two.Alpha.Type("!wait 70");
                two.Beta.WaitFor(@"Alpha reached the daily goal \(1m\)");
                two.Alpha.Type();
                two.Beta.Type("!key F10");
                ClickExact(two.Beta, "Congratulate");
                two.Alpha.WaitFor(@"\[From Beta\]</color> Congrats on reaching your daily goal!");

                // Beta notes Alpha's birthday as today.
                two.Beta.Type("!click Profile", "!field 4 " + DateTime.Today.ToString("dd.MM"), "!click Save 2", "!wait 61")
                    .WaitFor("Today is Alpha's birthday!");
                Screen(two.Beta, @"together \d+ min");
            }
        }

        // ------------------------------------------------------------------ to-do

        [Fact]
        public void HostsTodoListReachesTheOtherPlayer()
        {
            using (var two = new Players())
            {
                MeshReady(two);
                two.Alpha.Type("/todo add buy milk", "/todo add paint fence", "/todo add old item", "/todo del 3", "/todo done 1", "!wait 2");
                two.Beta.Type("!wait 2", "!key F2");
                string pass = Settled(two.Beta, @"\] paint fence @", "old item");
                Assert.Contains("] buy milk @", pass);
                Assert.DoesNotContain("old item", pass);
                // A list longer than one snapshot packet stays whole at Beta after the next snapshot.
                string item = new string('x', 50);
                two.Alpha.Type("/todo add " + item + "1", "/todo add " + item + "2", "/todo add " + item + "3", "/todo add " + item + "4", "!wait 46", "/todo done 6", "!screen")
                    .WaitFor("6. " + item + "4");
                two.Beta.Type("!wait 2");
                Screen(two.Beta, @"\] " + item + @"4 @");
                two.Alpha.Type("/todo clear", "!wait 2");
                two.Beta.Type("!wait 2");
                Assert.DoesNotContain("buy milk", Settled(two.Beta, "Lobby To-Do List", "buy milk"));
            }
        }
    }
}
