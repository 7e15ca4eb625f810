using System;
using System.Threading;
using Xunit;

namespace TogetherPlus.Tests
{
    /// <summary>Lobby info, the lobby screen, badges, handover, host statistics, sessions, voice.</summary>
    [Collection("Player")]
    public class LobbyTests
    {
        readonly Player _p;
        public LobbyTests(Player p) { _p = p; }

        /// <summary>A fresh player's first-start windows (what's new, mailbox consent) come after a few
        /// real seconds and sit over everything; they are answered before the player clicks around.</summary>
        static void Settle(Proc p)
        {
            var until = DateTime.UtcNow.AddSeconds(40);
            bool news = false, mailbox = false;
            while (!(news && mailbox))
            {
                if (DateTime.UtcNow > until) throw new Exception("first-start windows not seen: " + news + " " + mailbox);
                string seen = p.Type("!wait 0.2", "!screen", "!click (end)").WaitFor("nothing to click: \\(end\\)");
                if (seen.Contains("What's new in TogetherPlus")) { p.Type("!click Got it", "!click (end)").WaitFor("\\(end\\)"); news = true; }
                else if (seen.Contains("Enable Friends Mailbox?")) { p.Type("!click Disable 2", "!click (end)").WaitFor("\\(end\\)"); mailbox = true; }
                else Thread.Sleep(300);
            }
        }

        /// <summary>Looks at the player's screen until it shows the pattern; returns that screen.</summary>
        static string ScreenUntil(Proc p, string pattern, int seconds = 40)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                string seen = p.Type("!wait 0.3", "!screen", "!click (end)").WaitFor("nothing to click: \\(end\\)");
                if (System.Text.RegularExpressions.Regex.IsMatch(seen, pattern)) return seen;
                if (DateTime.UtcNow > until) throw new Exception("no \"" + pattern + "\" on the screen:\n" + seen);
                Thread.Sleep(300);
            }
        }

        /// <summary>Scrolls the open menu tab down, a little at a time, until the screen shows the pattern.</summary>
        static string ScrollUntil(Proc p, string pattern)
        {
            p.Type("!mouse 500 400");
            for (int i = 0; i < 40; i++)
            {
                string seen = p.Type("!scroll -3", "!wait 0.1", "!screen", "!click (end)").WaitFor("nothing to click: \\(end\\)");
                if (System.Text.RegularExpressions.Regex.IsMatch(seen, pattern)) return seen;
            }
            throw new Exception("no \"" + pattern + "\" in the tab");
        }

        // The host's lobby info, its alias, the newcomer's greeting line; only the host sets it.
        [Fact]
        public void LobbyInfoIsSetByTheHostAndGreetsANewcomer()
        {
            using (var two = new Players())
            {
                two.Alpha.Type("/lobbyinfo set Be kind, no spam", "!screen").WaitFor("Lobby info saved");
                two.Alpha.Type("!wait 10", "/lobbyinfo", "!screen").WaitFor(@"\[Label\] Lobby info: Be kind, no spam");
                two.Beta.Type("/lobbyinfo set mine", "!screen").WaitFor("Only the host can set the lobby info");
                using (var gamma = two.Start("Gamma"))
                {
                    gamma.Type("!join Test").WaitFor(@"\[chat\].*Alpha: Lobby info: Be kind, no spam");
                }
                two.Alpha.Type("/lobbyinfo clear", "/lobbyinfo", "!screen").WaitFor("No lobby info set");
            }
        }

        // The search box, the lobby info and name colour editors of the create form, the
        // friends badge on the lobby card and the "before you join" overview with who is here.
        [Fact]
        public void LobbyScreenSearchEditorsAndOverview()
        {
            using (var two = new Players())
            {
                Settle(two.Alpha);
                Settle(two.Beta);
                two.Alpha.Type("!key PageUp", "!click Players");
                ScreenUntil(two.Alpha, @"\[Button\] Add friend", 30);
                two.Alpha.Type("!click Add friend", "!key PageUp");
                ScreenUntil(two.Beta, "Alpha wants to be your friend");
                two.Beta.Type("!click Accept");
                ScreenUntil(two.Alpha, @"Beta accepted|Not alone");
                two.Alpha.Type("!leave", "!click Lobby info", "!field 1 every evening", "!field 2 be kind",
                    "!field 3 cozy study lobby", "!click Save", "!click Name colour", "!click Colour 3",
                    "!field 1 4CD07D", "!click Done", "!host Test").WaitFor("Hosting lobby \"<color=#4CD07D>Test</color>\"");
                two.Alpha.Type("!wait 7", "!click (end)").WaitFor("\\(end\\)");
                two.Beta.Type("!wait 1", "!lobbies").WaitFor("<color=#4CD07D>Test</color>  1/8");
                two.Beta.Type("!field 1 zzz", "!wait 1.5", "!scene").WaitFor(@"- LobbyItem \(inactive\)");
                two.Beta.Type("!field 1 tes", "!wait 1.5", "!scene").WaitFor(@"- LobbyItem @");
                ScreenUntil(two.Beta, "♥ 1 friend");
                two.Beta.Type("!join Test", "!screen").WaitFor(
                    @"Before you join[\s\S]*Who is here[\s\S]*Your friends: Alpha[\s\S]*1 player with TogetherPlus[\s\S]*every evening[\s\S]*be kind[\s\S]*cozy study lobby");
                two.Beta.Type("!click Join 2").WaitFor("Joined lobby");
            }
        }

        // A player who talks into the microphone (voice chat) is listed at the other player's
        // top right with bars, and drops off once quiet.
        [Fact]
        public void SpeakingPlayerIsListedAtTheTopRight()
        {
            using (var two = new Players())
            {
                Players.Settle();
                two.Beta.Type("!talk 3");
                ScreenUntil(two.Alpha, @"\[Label\] Beta @1[5-9]\d\d,", 10);
                ScreenUntil(two.Alpha, @"^(?![\s\S]*\[Label\] Beta @)", 10);
            }
        }

        // The host hands the lobby over from the Players tab; the chosen player accepts, opens
        // the new lobby and the old host follows, with chat there. The lobby's info goes along;
        // Gamma, back at the lobby list when the new lobby's id comes (as when the old host's
        // leaving closed the old lobby first), follows too, past the "before you join" overview.
        [Fact]
        public void HandoverMovesTheLobbyToTheChosenPlayer()
        {
            using (var two = new Players())
            using (var gamma = two.Start("Gamma"))
            {
                two.Alpha.Type("/handover Nobody", "!screen").WaitFor("Player not found");
                two.Alpha.Type("/lobbyinfo set Quiet please", "!host Test").WaitFor("Hosting lobby");
                foreach (var p in new[] { two.Beta, gamma }) p.Type("!join Test", "!click Join 2").WaitFor("Joined lobby");
                Players.Settle();
                two.Alpha.Type("!key PageUp", "!click Players");
                ScreenUntil(two.Alpha, @"\[Button\] Hand over lobby", 30);
                two.Alpha.Type("!click Hand over lobby", "!key PageUp", "!screen").WaitFor("Handover offered to Beta");
                ScreenUntil(two.Beta, "wants to hand the lobby over to you");
                two.Beta.Type("!click Accept").WaitFor("Hosting lobby \"Test\"", 60);
                gamma.Type("!leave", "!lobbies");
                two.Alpha.WaitFor("Joined lobby \"Test\"", 60);
                gamma.WaitFor("Joined lobby \"Test\"", 60);
                two.Alpha.Type("hello after move");
                two.Beta.Until("Alpha: hello after move", "!chat");
            }
        }

        // A goal met (a first friend) unlocks an achievement with a notice; /badges lists it
        // and the badge rides next to the name in the Players tab, also at the other player.
        [Fact]
        public void AchievementUnlocksAndItsBadgeShowsInThePlayersTab()
        {
            using (var two = new Players())
            {
                two.Alpha.Type("!key PageUp", "!click Players");
                ScreenUntil(two.Alpha, @"\[Button\] Add friend", 30);
                two.Alpha.Type("!click Add friend", "!key PageUp");
                ScreenUntil(two.Beta, "Alpha wants to be your friend");
                two.Beta.Type("!click Accept");
                ScreenUntil(two.Alpha, @"Achievement unlocked[\s\S]*Not alone");
                two.Alpha.Type("/badges").WaitFor(@"<b>Achievements</b> 1 / \d+[\s\S]*#d4a017>♥ Not alone</color> - Add your first friend");
                two.Beta.Type("!key PageUp", "!click Players");
                ScreenUntil(two.Beta, @"Alpha / TP 1\.5\.3  ♥ Not alone");
            }
        }

        // While hosting, the Social tab's card counts the most players at once and the
        // visitors; a lobby of a minute or more writes its record to the stats file when it ends,
        // with a notice, and the card lists it.
        [Fact]
        public void HostStatisticsCountWhileHostingAndAfter()
        {
            using (var two = new Players())
            {
                var start = DateTime.UtcNow;
                two.Alpha.Type("!key PageUp", "!click Social");
                ScrollUntil(two.Alpha, @"Hosting right now: 0m  ·  most players at once: 2  ·  visitors: 1");
                two.Alpha.Type("!key PageUp");
                // The record needs a lobby of a minute or more (on the real clock).
                TimeSpan rest = TimeSpan.FromSeconds(62) - (DateTime.UtcNow - start);
                if (rest > TimeSpan.Zero) Thread.Sleep(rest);
                two.Alpha.Type("!leave");
                ScreenUntil(two.Alpha, @"Your lobby ended[\s\S]*1m  ·  most players at once: 2  ·  visitors: 1");
                string file = System.IO.Path.Combine(two.Data, "Alpha", "persistent", "TogetherPlus", "togetherplus-hoststats.txt.tpdata");
                Assert.Matches(@"^\d+\t\d+\t2\t1\tTest", System.IO.File.ReadAllText(file));
                two.Alpha.Type("!key PageUp", "!click Social");
                ScrollUntil(two.Alpha, @"Last lobbies[\s\S]*Test   1m  ·  most players at once: 2  ·  visitors: 1");
            }
        }

        // A session planned in the Social tab reaches a friend with a notice and a reminder;
        // /sessions lists it; Cancel takes it back at the friend too.
        [Fact]
        public void PlannedSessionReachesAFriendAndIsCancelled()
        {
            using (var two = new Players())
            {
                two.Alpha.Type("!key PageUp", "!click Players");
                ScreenUntil(two.Alpha, @"\[Button\] Add friend", 30);
                two.Alpha.Type("!click Add friend", "!key PageUp");
                ScreenUntil(two.Beta, "Alpha wants to be your friend");
                two.Beta.Type("!click Accept", "/set RemindMinutes 120");
                ScreenUntil(two.Alpha, @"Beta accepted|Not alone");
                // The form starts on the next full hour (within the hour), inside Beta's reminder
                // time; from 23:00 that hour is 00:00, so the day is Tomorrow. Its Plan button sits
                // at the right of the tab, reached by scrolling sideways.
                two.Alpha.Type("!key PageUp", "!click Social", "!field 1 Math revision",
                    DateTime.Now.Hour == 23 ? "!click Tomorrow" : "!click Today",
                    "!mouse 500 400", "!scroll 0 100", "!click Plan session", "!screen")
                    .WaitFor("Session planned: Math revision");
                ScreenUntil(two.Beta, @"Session starts soon[\s\S]*Alpha: Math revision");
                two.Beta.Type("/sessions", "!key PageUp").WaitFor(@"<b>Math revision</b> \(Alpha\) - (today|tomorrow) \d\d:\d\d");
                two.Alpha.Type("!click Cancel", "!screen").WaitFor("Session cancelled: Math revision");
                two.Beta.Type("/sessions");
                ScreenUntil(two.Beta, @"No planned sessions", 20);
            }
        }
    }
}
