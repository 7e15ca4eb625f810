using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TogetherPlus.Tests
{
    [Collection("Player")]
    public class ModerationTests
    {
        readonly Player _p;
        public ModerationTests(Player p) { _p = p; }

        [Fact]
        public void LockGlobalForcesBetaLocalAndOpensAgain()
        {
            using (var two = new Players())
            {
                Players.Settle();
                two.Alpha.Type("/lockglobal on");
                two.Beta.WaitFor(@"Alpha: \[Host\] The global chat is now locked");
                two.Beta.Type("!wait 1", "only near you");
                two.Alpha.WaitFor(@"\(local\) .*Beta: only near you");
                two.Alpha.Type("/lockglobal off");
                two.Beta.Until("Global chat is open again", "!wait 0.3", "!screen");
            }
        }

        [Fact]
        public void GlobalLineIsRefusedWhileLockedWhenNotForcedLocal()
        {
            using (var two = new Players())
            {
                Players.Settle();
                two.Beta.Type("/set ForceLocalChat false");
                two.Alpha.Type("/lockglobal on");
                two.Beta.WaitFor(@"Alpha: \[Host\] The global chat is now locked");
                two.Beta.Type("!wait 1", "still global", "!wait 2");
                System.Threading.Thread.Sleep(2000);
                two.Alpha.Type("/lockglobal off");
                two.Beta.WaitFor(@"Alpha: \[Host\] The global chat is now unlocked");
                two.Beta.Type("!wait 1", "open line");
                two.Alpha.WaitFor(@"\[chat\] <color[^\n]*Beta: open line");
                Assert.DoesNotContain("still global", two.Alpha.All);
                Assert.DoesNotContain("Beta: still global", two.Beta.All);   // refused before it was sent
            }
        }

        [Fact]
        public void RoleTravelsToBetaAndIsRemoved()
        {
            using (var two = new Players())
            {
                Players.Settle();
                two.Alpha.Until(@"Players \(2\)", "/players", "!screen");   // Alpha knows Beta by name
                two.Beta.Type("!key PageUp", "!click Moderation");
                for (int i = 0; ; i++)   // the first control lines may go out before Beta's end is listening
                {
                    two.Alpha.Type("/role add Beta mod");
                    try { two.Beta.Until("Your role: Mod", "!wait 0.3", "!screen"); break; }
                    catch (Exception) when (i < 3) { }
                }
                two.Alpha.Until("Beta: Mod", "/role list", "!screen");
                two.Alpha.Type("/role remove Beta");
                two.Beta.Until("Your role: -", "!wait 0.3", "!screen");
                two.Alpha.Until("No roles", "/role list", "!screen");
            }
        }

        [Fact]
        public void MutedBetaIsDroppedUntilUnmuted()
        {
            using (var two = new Players())
            {
                Players.Settle();
                two.Alpha.Until(@"Players \(2\)", "/players", "!screen");   // Alpha knows Beta by name
                two.Alpha.Type("/mute Beta 5");
                two.Alpha.Until(@"Beta \(5 min left\)", "/mutes", "!screen");
                two.Beta.Type("muted line", "!wait 2");
                System.Threading.Thread.Sleep(2000);
                two.Alpha.Type("/unmute Beta");
                two.Alpha.Until("Nobody is muted", "/mutes", "!screen");
                System.Threading.Thread.Sleep(1500);
                two.Beta.Type("free line");
                string seen = two.Alpha.WaitFor("Beta: free line");
                Assert.DoesNotContain("muted line", two.Alpha.All);
                // Minutes that are not a number give the default length, not a permanent mute.
                two.Alpha.Type("/mute Beta 5x");
                two.Alpha.Until(@"Beta \(10 min left\)", "/mutes", "!screen");
            }
        }

        [Fact]
        public void KickThenBanKeepsBetaOutUntilUnbanned()
        {
            using (var two = new Players())
            {
                Players.Settle();
                two.Alpha.Until(@"Players \(2\)", "/players", "!screen");   // Alpha knows Beta by name
                two.Alpha.Type("/kick Beta");
                two.Beta.WaitFor("You were removed from the lobby");
                two.Beta.Type("!join Test").WaitFor("Joined lobby");
                System.Threading.Thread.Sleep(1500);
                two.Alpha.Type("/ban Beta spamming");
                two.Beta.WaitFor("You were removed from the lobby");
                two.Alpha.Type("/bans").WaitFor(@"Beta</color> \(\d+\) - spamming");
                two.Alpha.Type("!wait 1");
                two.Beta.Type("!join Test");
                two.Alpha.WaitFor("Beta is banned and was turned away");
                string alpha = Path.Combine(two.Data, "Alpha");
                Assert.Contains("Beta", File.ReadAllText(Path.Combine(alpha, "persistent", "BanData.json")));
                Assert.Matches(@"Alpha\tban\t\d+\tBeta\tspamming", File.ReadAllText(Path.Combine(alpha, "game/BepInEx/TogetherPlus/togetherplus-audit.txt.tpdata")));
                two.Alpha.Until("Beta was removed from the ban list", "/unban Beta", "!screen");
                Assert.DoesNotContain("Beta", File.ReadAllText(Path.Combine(alpha, "persistent", "BanData.json")));
                two.Beta.Type("!join Test").WaitFor("Joined lobby");
                two.Beta.Type("!wait 1");
                System.Threading.Thread.Sleep(5000);     // the ban list is checked every 3 s
                Assert.DoesNotContain("removed", two.Beta.WaitFor("")); 
            }
        }

        [Fact]
        public void RulesFromTheRulesTabReachBetaAndAnswerBang()
        {
            using (var two = new Players())
            {
                Players.Settle();
                two.Beta.Type("!leave").WaitFor("left the lobby");
                two.Alpha.Type("!wait 15");               // the host answers "!rules" at most every 15 s
                two.Alpha.Type("!key PageUp", "!click Rules", "!field 1 Be kind", "!click Save and send", "!key PageUp");
                two.Beta.Type("!join Test").WaitFor(@"1\.</color> Be kind");
                // A line starting with "!" is the start's own; the space in front makes it a chat line.
                two.Beta.Type(" !rules").WaitFor(@"Alpha: 1\. Be kind");
                two.Beta.Type("/rules", "!screen").WaitFor(@"Lobby rules[\s\S]*1\.</color> Be kind");
            }
        }

        [Fact]
        public void PlayerStepperGoesPastSixteenUpToMaxPlayers()
        {
            var mp = MultiplayerManager.I;
            int value = mp.FilterPlayerValue;
            try
            {
                Assert.Contains("now goes up to 20", _p.Type("/maxplayers 20", "!screen"));
                _p.Type("!leave");
                mp.FilterPlayerValue = 15;
                _p.Type("!clickat 1690 490");             // the create form's ">" button
                Assert.Equal(16, mp.FilterPlayerValue);   // past the game's 15
                TypedInput.PressKey(KeyCode.LeftShift, 0.2f);
                _p.Type("!clickat 1690 490");
                Assert.Equal(20, mp.FilterPlayerValue);   // Shift: 10 more, held at MaxPlayers
                _p.Type("!clickat 1690 490");
                Assert.Equal(1, mp.FilterPlayerValue);    // then round to 1
                TypedInput.PressKey(KeyCode.LeftControl, 0.2f);
                _p.Type("!clickat 1250 490");             // "<" with Ctrl: round to the top
                Assert.Equal(20, mp.FilterPlayerValue);
                TypedInput.PressKey(KeyCode.LeftControl, 0.2f);
                _p.Type("!clickat 1250 490");
                Assert.Equal(1, mp.FilterPlayerValue);    // 50 less, held at 1
                Assert.Contains("goes up to 64", _p.Type("!host Test", "/maxplayers 64", "!screen"));
            }
            finally
            {
                mp.FilterPlayerValue = value;
                if (!mp.IsInSession) _p.Type("!host Test");
                _p.Type("/maxplayers 128");               // the setting's default
            }
        }
    }
}
