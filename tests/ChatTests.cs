// Chat: names, line decoration, word filter, emoji, chat box helpers, delete,
// replies, mention alert. One player in-process (Player), or two as processes (Players).
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TMPro;
using UnityEngine;
using Xunit;

namespace TogetherPlus.Tests
{
    [Collection("Player")]
    public class ChatTests
    {
        readonly Player _p;
        public ChatTests(Player p) { _p = p; }

        // The newest line of the chat panel (global channel).
        static TMP_Text NewestLine()
        {
            Transform c = UIManager.I.TextContentGlobalTransform;
            return c.GetChild(c.childCount - 1).GetComponent<TMP_Text>();
        }

        // A screen point over the text's first link, found by the stand-in's own hit test.
        static Vector3 LinkPoint(TMP_Text t)
        {
            var corners = new Vector3[4];
            t.rectTransform.GetWorldCorners(corners);
            for (float y = corners[1].y - 4f; y > corners[1].y - t.preferredHeight; y -= 6f)
                for (float x = corners[0].x; x < corners[2].x; x += 4f)
                    if (TMP_TextUtilities.FindIntersectingLink(t, new Vector3(x, y, 0f), null) == 0) return new Vector3(x + 2f, y, 0f);
            throw new Xunit.Sdk.XunitException("no link in " + t.text);
        }

        static string N(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        // The first-start windows (what's new, the mailbox question) hold the game's clicks: answer them.
        static void Calm(Proc p)
        {
            for (int i = 0; i < 60; i++)
            {
                string s = p.Type("!screen", "!chat").WaitFor(@"\[global chat\]");
                if (s.Contains("Enable Friends Mailbox?")) break;
                Thread.Sleep(200);
            }
            p.Type("!click Got it", "!click Disable 2", "!screen", "!chat").WaitFor(@"\[global chat\]");
        }

        // Clicks a child (TP_X / TP_Re) of the newest chat line, found in the scene dump; dx, dy from its pivot.
        static void ClickOnNewest(Proc p, string child, float dx, float dy)
        {
            Match m = null;
            for (int i = 0; m == null && i < 40; i++)
            {
                if (i > 0) Thread.Sleep(100);
                string scene = p.Type("!scene", "!chat").WaitFor(@"\[global chat\]");
                m = Regex.Matches(scene, child + @" @\(([-\d.]+), ([-\d.]+),").Cast<Match>().LastOrDefault();
            }
            Assert.NotNull(m);
            float x = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) + dx;
            float y = float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) + dy;
            p.Type("!clickat " + N(x) + " " + N(1080f - y));
        }

        // Repeats a look until it shows the pattern (for short-lived screens).
        static void Until(Proc p, string look, string pattern)
        {
            for (int i = 0; ; i++)
            {
                string s = p.Type(look, "!chat").WaitFor(@"\[global chat\]");
                if (Regex.IsMatch(s, pattern)) return;
                if (i > 40) Assert.Matches(pattern, s);
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void LinesShowUnderTheSendersStatusName()
        {
            using (var two = new Players())
            {
                // Alpha without the status feature (as a player without the mod) reads the name bytes Beta sent.
                two.Alpha.Type("/toggle Status off");
                two.Beta.Type("/status eating", "hi from beta", "<size=0>GT1|W|x</size>", "after the control line");
                string seen = two.Alpha.WaitFor("after the control line");
                Assert.Contains("[chat] <color=#9AA0A6>", seen);
                Assert.Matches(@"</color> Beta <#[0-9A-F]{6}>\[eating\]</color>: hi from beta", seen);
                Assert.DoesNotContain("GT1", seen);
                // With it, Alpha shows the line under Beta's status name.
                two.Alpha.Type("/toggle Status on");
                two.Beta.Type("hi again");
                Assert.Matches(@"\[chat\] .*Beta.{0,80}\[eating\].{0,30}: hi again", two.Alpha.WaitFor("hi again"));
            }
        }

        [Fact]
        public void ControlAndMarkupOnlyLinesNeverShowAsChatOrBubble()
        {
            string o = _p.Type("<size=0>GT1|W|x</size>", "<b></b>");
            Assert.DoesNotContain("[chat]", o);
            var bubble = StandInWorld.LocalPlayer.GetComponentInChildren<TextBubbleController>(true);
            Assert.True(bubble == null || bubble.Shown == string.Empty, bubble?.Shown);
            Assert.DoesNotContain("GT1", _p.Type("!chat"));
        }

        [Fact]
        public void NameCardCarriesTheGradientTag()
        {
            try
            {
                _p.Type("!wait 1.5", "/usegradient on", "!wait 4");   // the card goes out 2.5 s after a change
                string cards = string.Join("\n", PlayerPanelController.I.IDInfos.Select(i => i.NameText));
                Assert.Matches(@"(?m)^<#[0-9A-F]{6}>A<#[0-9A-F]{6}>l<#[0-9A-F]{6}>p", cards);
            }
            finally { _p.Type("/usegradient off", "!wait 4"); }
        }

        [Fact]
        public void StampInTheSetFormatAndAClickedLinkOpens()
        {
            try
            {
                string o = _p.Type("/set TimestampFormat HH:mm:ss", "see https://example.com/j19 now");
                Assert.Matches(@"\[chat\] <color=#9AA0A6>\d\d:\d\d:\d\d</color> Alpha: see <link=""https://example.com/j19""><u>", o);
                TMP_Text t = NewestLine();
                Assert.Equal(0.2f, t.outlineWidth);
                Vector3 at = LinkPoint(t);
                Assert.Contains("[url] https://example.com/j19", _p.Type("!clickat " + N(at.x) + " " + N(1080f - at.y)));
            }
            finally { _p.Type("/set TimestampFormat HH:mm"); }
        }

        [Fact]
        public void FilteredWordsNeverShow()
        {
            try
            {
                _p.Type("/filter add Zebra", "/filter add okapi");
                Assert.Contains("Filtered: Zebra, okapi", _p.Type("/filter list", "!screen"));
                string o = _p.Type("a ZEBRA here", "an okapi there", "a plain line j20");
                Assert.DoesNotContain("ZEBRA", o);
                Assert.DoesNotContain("okapi", o);
                Assert.Contains("a plain line j20", o);
                _p.Type("/filter remove zebra");
                Assert.Contains("a ZEBRA again", _p.Type("a ZEBRA again"));
                Assert.DoesNotContain("okapi", _p.Type("an okapi again"));
            }
            finally { _p.Type("/filter clear"); }
            Assert.Contains("an okapi at last", _p.Type("an okapi at last"));
        }

        [Fact]
        public void EmojiBecomeSpritesAndThePickerInsertsACode()
        {
            Assert.Contains(":fire:", _p.Type("/emoji", "!screen"));
            // The picker beside the chat box, right after the command: open it, pick a code, send the box.
            string screen = _p.Type("!screen");
            Match b = Regex.Match(screen, @"\[Button\]  @(\d+),(\d+),(\d+),(\d+)");
            Assert.True(b.Success, screen);
            float x = int.Parse(b.Groups[1].Value) + int.Parse(b.Groups[3].Value) / 2f;
            float y = int.Parse(b.Groups[2].Value) + int.Parse(b.Groups[4].Value) / 2f;
            _p.Type("!clickat " + N(x) + " " + N(y), "!click :star:");
            Assert.Equal(":star:", UIManager.I.MessageInput.text);
            Assert.Matches(@"\[chat\] .*Alpha: <sprite index=\d+>", _p.Type("!key Return"));
            string o = _p.Type("hi :) and \U0001F525");
            Assert.Contains("Alpha: hi <sprite index=0> and <sprite index=15>", o);
            Assert.Equal("TPEmoji", NewestLine().spriteAsset.spriteSheet.name);   // the sheet from the emoji resource
        }

        [Fact]
        public void HistoryNameCompletionAndTypingNotice()
        {
            using (var two = new Players())
            {
                // The line comes back with Up (the box changes: Beta sees Alpha typing), Tab completes the name.
                two.Alpha.Type("@Be");
                two.Beta.WaitFor("Alpha: @Be");
                two.Alpha.Type("!wait 3.5", "!key Return", "!key UpArrow");   // typing notices go out at most every 3 s
                Until(two.Beta, "!screen", @"\[Label\] Alpha is typing");
                two.Alpha.Type("!key Tab", "!key Return");
                two.Alpha.WaitFor(@"\[chat\] .*Alpha: @Beta");
                // Down leaves the history and empties the box: Enter then closes the empty box.
                two.Alpha.Type("!key Return", "!key UpArrow", "!key DownArrow", "!key Return", "after j22");
                string seen = two.Alpha.WaitFor("Alpha: after j22");
                Assert.DoesNotMatch(@"Alpha: @Beta", seen);
            }
        }

        [Fact]
        public void TheXHidesALineOrDeletesItForEveryone()
        {
            using (var two = new Players())
            {
                Calm(two.Alpha);
                Calm(two.Beta);
                // The host's X on Beta's line removes it at both players.
                two.Beta.Type("line from beta");
                two.Alpha.WaitFor("Beta: line from beta");
                ClickOnNewest(two.Alpha, "TP_X", 5f, -5f);
                two.Alpha.Type("!chat").WaitFor(@"This message was deleted");
                Until(two.Beta, "!wait 0.2", @"This message was deleted");
                // Beta (neither author nor staff) hides Alpha's line only for itself.
                two.Alpha.Type("line from alpha");
                two.Beta.WaitFor("Alpha: line from alpha");
                ClickOnNewest(two.Beta, "TP_X", 5f, -5f);
                two.Beta.Type("!chat").WaitFor(@"Message hidden \(only for you\)");
                string alpha = two.Alpha.Type("!wait 1", "!chat").WaitFor(@"\[global chat\]");
                Assert.Contains("Alpha: line from alpha", alpha.Substring(alpha.LastIndexOf("[global chat]")));
                // The author's X on its own line removes it for everyone.
                two.Beta.Type("oops from beta").WaitFor("Beta: oops from beta");
                two.Alpha.WaitFor("Beta: oops from beta");
                ClickOnNewest(two.Beta, "TP_X", 5f, -5f);
                Until(two.Alpha, "!wait 0.2", @"Alpha: line from alpha\s+<color=#ff3b3b>\[TP\] This message was deleted</color>\s+$");
            }
        }

        [Fact]
        public void AReplyShowsTheQuoteAtTheOtherPlayer()
        {
            using (var two = new Players())
            {
                Calm(two.Beta);
                two.Alpha.Type("question from alpha");
                two.Beta.WaitFor("Alpha: question from alpha");
                ClickOnNewest(two.Beta, "TP_Re", -8f, -5f);
                two.Beta.Type("!screen").WaitFor(@"Reply to Alpha: question from alpha");
                two.Beta.Type("sure thing");
                two.Alpha.WaitFor(@"» <b>Alpha</b>: question from alpha</color></size>\n.*Beta: sure thing");
            }
        }

        [Fact]
        public void NameAndExtraWordsAreHighlightedWithAChime()
        {
            using (var two = new Players())
            {
                two.Alpha.Type("/set ExtraWords captain");
                two.Beta.Type("hi alpha, captain!");
                string seen = two.Alpha.WaitFor(@"\[chat\] .*hi ");
                Assert.Contains("[sound] gt_mention", seen);
                Assert.Contains("<mark=#FFD54F33>", seen);
                Assert.Contains("<b><color=#FFD54F>alpha</color></b>, <b><color=#FFD54F>captain</color></b>!", seen);
                // A line without the name or the words stays plain.
                two.Beta.Type("nothing for you");
                Assert.Matches(@"\[chat\] <color=#9AA0A6>[\d:]+</color> Beta: nothing for you", two.Alpha.WaitFor(@"Beta: nothing for you"));
            }
        }
    }
}
