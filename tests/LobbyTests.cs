using System;
using System.Threading;
using Xunit;

namespace TogetherPlus.Tests
{
    /// <summary>Jobs J40-J46: lobby info, the lobby screen, badges, handover, host statistics, sessions, voice.</summary>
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

        // J40: the host's lobby info, its alias, the newcomer's greeting line; only the host sets it.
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
                    gamma.Type("!wait 1", "/rules", "!screen").WaitFor(@"\[Label\] Lobby info: Be kind, no spam");
                }
                two.Alpha.Type("/lobbyinfo clear", "/lobbyinfo", "!screen").WaitFor("No lobby info set");
            }
        }

        // J41: the search box, the lobby info and name colour editors of the create form, the
        // "before you join" overview with who is here.
        [Fact]
        public void LobbyScreenSearchEditorsAndOverview()
        {
            using (var two = new Players())
            {
                Settle(two.Alpha);
                Settle(two.Beta);
                two.Alpha.Type("!leave", "!click Lobby info", "!field 1 every evening", "!field 2 be kind",
                    "!field 3 cozy study lobby", "!click Save", "!click Name colour", "!click Colour 3",
                    "!field 1 4CD07D", "!click Done", "!host Test").WaitFor("Hosting lobby \"<color=#4CD07D>Test</color>\"");
                two.Alpha.Type("!wait 7", "!click (end)").WaitFor("\\(end\\)");
                two.Beta.Type("!wait 1", "!lobbies").WaitFor("<color=#4CD07D>Test</color>  1/8");
                two.Beta.Type("!field 1 zzz", "!wait 1.5", "!scene").WaitFor(@"- LobbyItem \(inactive\)");
                two.Beta.Type("!field 1 tes", "!wait 1.5", "!scene").WaitFor(@"- LobbyItem @");
                two.Beta.Type("!join Test", "!screen").WaitFor(
                    @"Before you join[\s\S]*Who is here[\s\S]*1 player with TogetherPlus[\s\S]*every evening[\s\S]*be kind[\s\S]*cozy study lobby");
                two.Beta.Type("!click Join 2").WaitFor("Joined lobby");
            }
        }

        // J46: a player whose voice chat sends (the microphone sets PlayerVoice.IsSpeaking) is listed
        // at the top right with bars, and drops off once quiet.
        [Fact]
        public void SpeakingPlayerIsListedAtTheTopRight()
        {
            PlayerController me = TextChannelManager.I.MainPlayerController;
            Assert.NotNull(me);
            string talking;
            try
            {
                me.PlayerVoice.IsSpeaking = true;
                talking = _p.Type("!wait 0.5", "!screen");
            }
            finally { me.PlayerVoice.IsSpeaking = false; }
            Assert.Matches(@"\[Label\] Alpha \(you\) @1[5-9]\d\d,", talking);
            Assert.DoesNotContain("Alpha (you)", _p.Type("!wait 1", "!screen"));
        }
    }
}
