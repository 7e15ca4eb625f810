// Join/leave notices and friends, private messages, the host's announcement, do not
// disturb, chat size, stickers, the Discord lobby post.
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TogetherPlus.Tests
{
    [Collection("Player")]
    public class ChatExtrasTests
    {
        readonly Player _p;
        public ChatExtrasTests(Player p) { _p = p; }

        // A friend's leave and join give the host a coloured notice with its sound; the
        // friend list follows /friend add, remove and list.
        [Fact]
        public void FriendJoiningAndLeavingGivesNoticeWithSound()
        {
            using (var two = new Players())
            {
                Players.Settle();
                two.Alpha.Type("/friend add Beta", "!screen").WaitFor(@"Friend added: Beta");
                two.Alpha.Type("!wait 1");
                two.Beta.Type("!leave");
                two.Alpha.WaitFor(@"\[notice\] .*◀ <b>Beta</b> left ★.*\r?\n\[sound\] gt_leave");
                two.Alpha.Type("!wait 1");
                two.Beta.Type("!join Test").WaitFor("Joined lobby");
                two.Alpha.WaitFor(@"\[notice\] .*▶ <b>Beta</b> joined ★.*\r?\n\[sound\] gt_friend");
                two.Alpha.Type("/friend list", "!screen").WaitFor(@"Friends: Beta");
                two.Alpha.Type("/friend remove Beta", "/friend list", "!screen").WaitFor(@"No friends yet");
            }
        }

        // /msg reaches only its player, /r answers the last sender, and while AFK the
        // automatic answer goes back by itself.
        [Fact]
        public void PrivateMessageReplyAndAutoReply()
        {
            using (var two = new Players())
            {
                two.Beta.Type("/msg Alpha hi from Beta");
                two.Alpha.WaitFor(@"\[From Beta\]</color> hi from Beta");
                two.Alpha.Type("/r hello back");
                two.Beta.WaitFor(@"\[From Alpha\]</color> hello back");
                two.Alpha.Type("/afk").WaitFor("Alpha is away");
                two.Beta.Type("/msg Alpha are you there");
                two.Beta.WaitFor(@"\[From Alpha\]</color> I'm away right now");
            }
        }

        // The rules of private messages and the announcement: the automatic answer goes to a person once in 10 minutes, a
        // /msg to nobody in the lobby is refused, and only the host can set an announcement.
        [Fact]
        public void AutoReplyOncePerPersonAndHostOnlyAnnouncement()
        {
            using (var two = new Players())
            {
                Players.Settle();
                two.Alpha.Type("/dnd 30").WaitFor("Do not disturb is on");
                two.Beta.Type("/msg Alpha first");
                two.Beta.WaitFor(@"\[From Alpha\]</color> I'm focusing right now");
                two.Beta.Type("/msg Alpha second");
                two.Alpha.WaitFor(@"\[From Beta\]</color> second");
                System.Threading.Thread.Sleep(3000);                      // time for a second answer to come
                Assert.Single(Regex.Matches(two.Beta.All, @"\[From Alpha\]"));
                two.Beta.Type("/msg Nobody hi", "!screen").WaitFor("Player \"Nobody\" not found.");
                two.Beta.Type("/announce Beta rules", "!screen").WaitFor("Only the host can set the lobby announcement.");
            }
        }

        // The host's announcement is a banner at the others, closable, shown to a newcomer
        // on joining, and gone after /announce off.
        [Fact]
        public void AnnouncementBannerClosesAndReachesNewcomers()
        {
            using (var two = new Players())
            {
                Players.Settle();
                two.Alpha.Type("/announce Welcome to the camp", "!wait 1");
                Poll(two.Beta, @"\[Label\] Announcement @[\s\S]*\[Label\] camp @");
                string closed = two.Beta.Type("!click x", "!wait 1", "!screen").WaitFor(@"\[Label\] TogetherPlus @");
                Assert.DoesNotContain("[Label] Announcement @", closed);
                using (var gamma = two.Start("Gamma"))
                {
                    gamma.Type("!join Test").WaitFor("Joined lobby");
                    // The host sends it when it sees the newcomer, and again every minute for
                    // anyone whose lobby network was not ready for the first one.
                    Players.Settle();
                    two.Alpha.Type("!wait 61");
                    Poll(gamma, @"\[Label\] Announcement @[\s\S]*\[Label\] camp @");
                    two.Alpha.Type("/announce off", "!wait 1");
                    Poll(gamma, @"^(?![\s\S]*\[Label\] Announcement @)");
                    // A banner does not carry over: Gamma leaves with one, comes back to none.
                    two.Alpha.Type("/announce Back soon", "!wait 1");
                    Poll(gamma, @"\[Label\] Announcement @[\s\S]*\[Label\] soon @");
                    gamma.Type("!leave", "!wait 1").WaitFor("You left the lobby");
                    two.Alpha.Type("/announce off", "!wait 1");
                    gamma.Type("!join Test", "!wait 3").WaitFor("Joined lobby");
                    Poll(gamma, @"^(?![\s\S]*\[Label\] Announcement @)");
                }
            }
        }

        // /dnd shows the pill, toasts become chat notices and the mod's sounds stop; /dnd
        // off brings them back.
        [Fact]
        public void DoNotDisturbShowsPillAndMutes()
        {
            try
            {
                string on = _p.Type("/dnd 5", "/friend list", "!wait 3", "!screen");
                Assert.Contains("Do not disturb is on for 5 min", on);
                Assert.Contains("[Label] Do not disturb  ·  5 min @", on);
                Assert.Matches(@"\[notice\] .*\[TP\]</color> (Friends:|No friends yet)", on);
                Assert.DoesNotMatch(@"\[Label\] (Friends:|No friends yet)", on);
                Assert.DoesNotContain("[sound]", on);
                string off = _p.Type("/dnd off", "!wait 3", "!screen");
                Assert.Contains("Do not disturb is off", off);
                Assert.DoesNotContain("Do not disturb  ·", off);
                Assert.Contains("[sound] TP_Wind", off);   // the ambience plays again
            }
            finally { _p.Type("/dnd off"); }
        }

        // The window and text scale settings and the drag grip scale the chat panel.
        [Fact]
        public void ChatScaleAndGripResizeTheChatPanel()
        {
            RectTransform parent = UiField("_messagePanelParent"), frame = UiField("_messagePanelTransform");
            try
            {
                _p.Type("size check line");
                var ui = UIManager.I;
                TMP_Text line = ui.TextContentGlobalTransform.GetChild(ui.TextContentGlobalTransform.childCount - 1).GetComponent<TMP_Text>();
                float baseSize = line.fontSize;
                _p.Type("/set ChatWindowScale 1.5", "/set ChatTextScale 1.2", "!wait 1");
                Assert.Equal(1.5f, parent.localScale.x, 3);
                Assert.Equal(baseSize * 1.2f, line.fontSize, 2);

                _p.Type("/set ChatWindowScale 1", "!wait 1");
                Assert.Equal(1f, parent.localScale.x, 3);
                var c = new Vector3[4];
                frame.GetWorldCorners(c);
                var grip = new Vector2(c[2].x - 2f, c[2].y - 2f);      // screen pixels, bottom-left origin
                var bl = new Vector2(c[0].x, c[0].y);
                var to = bl + (grip - bl) * 1.5f;
                _p.Type(Mouse(grip), "!wait 0.2");
                TypedInput.PressKey(KeyCode.Mouse0, 1f);                // pressed on the grip, held while the mouse moves
                _p.Type("!wait 0.2", Mouse(to), "!wait 1");
                Assert.Equal(1.5f, parent.localScale.x, 1);
                Assert.Contains("ChatWindowScale = 1.5", _p.Type("/get ChatWindowScale", "!screen"));
            }
            finally { _p.Type("/set ChatWindowScale 1", "/set ChatTextScale 1", "!mouse 960 540", "!wait 1"); }
        }

        // A picture in Alpha's sticker folder, sent as [Sticker: cat], shows at Beta as the
        // same sprite once its pieces arrived.
        [Fact]
        public void StickerPictureTravelsAndShowsAsSprite()
        {
            using (var two = new Players())
            {
                string dir = Path.Combine(two.Data, "Alpha", "persistent", "TogetherPlus", "Stickers");
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(Path.Combine(dir, "cat.png"), Png(16, 16));
                FriendsTests.MeshReady(two);
                two.Alpha.Type("!wait 11", "[Sticker: cat]", "!wait 1", "!chat");
                string own = two.Alpha.WaitFor(@"<sprite name=""tps_[0-9a-f]{12}"">");
                string sprite = Regex.Match(own, @"tps_[0-9a-f]{12}").Value;
                Poll(two.Beta, @"<sprite name=""" + sprite + @""">", "!chat");
            }
        }

        // Hosting with a webhook opens the post, a player leaving edits it, the menu's Test
        // button posts, the ranking button posts the host ranking, and leaving deletes the post.
        [Fact]
        public void DiscordLobbyPostFollowsTheLobby()
        {
            using (var two = new Players())
            {
                two.Alpha.Type("/set WebhookUrl https://discord.com/api/webhooks/123456/abcDEF", "!wait 12");
                string posted = two.Server.WaitFor(@"message (\d+) posted: 🟢 Test is open \| Players: 2 / 8 \| Host: Alpha");
                string id = Regex.Match(posted, @"message (\d+) posted").Groups[1].Value;
                two.Beta.Type("!leave");
                two.Alpha.Type("!wait 20");
                two.Server.WaitFor(@"message " + id + @" edited: 🟢 Test is open \| Players: 1 / 8");
                two.Alpha.Type("!key PageUp", "!click Social", "!mouse 500 400");
                Poll(two.Alpha, @"\[Button\] Test @", "!scroll -10");
                two.Alpha.Type("!click Test", "!wait 2", "!screen").WaitFor("Test post sent to Discord.");
                two.Server.WaitFor(@"posted: ✅ TogetherPlus is connected");
                // The host ranking needs the mailbox: its consent card's Enable, then the button.
                string screen = two.Alpha.Type("!screen").WaitFor(@"\[Label\] TogetherPlus @");
                Match en = Regex.Matches(screen, @"\[Label\] Enable @(\d+),(\d+),(\d+),(\d+)").Last();
                int ex = int.Parse(en.Groups[1].Value) + int.Parse(en.Groups[3].Value) / 2, ey = int.Parse(en.Groups[2].Value) + int.Parse(en.Groups[4].Value) / 2;
                two.Alpha.Type("!clickat " + ex + " " + ey, "!wait 1");
                Poll(two.Alpha, @"\[Button\] Post / update ranking now @", "!mouse 500 400", "!scroll -3");
                two.Alpha.Type("!click Post / update ranking now", "!wait 3", "!screen").WaitFor("Host ranking posted.");
                two.Server.WaitFor(@"posted: 🏆 Host ranking");
                two.Alpha.Type("!key Escape", "!leave", "!wait 8");
                two.Server.WaitFor(@"message " + id + " deleted");
            }
        }

        // ---- helpers ----

        // Types the lines (and !screen) again until the output matches, for things that come a
        // little later or need scrolling to.
        static void Poll(Proc p, string pattern, params string[] lines)
        {
            for (int i = 0; ; i++)
            {
                if (i > 0) System.Threading.Thread.Sleep(1000);
                p.Type(lines.Concat(new[] { "!wait 1", "!screen" }).ToArray());
                try { p.WaitFor(pattern + "|" + @"\[Label\] TogetherPlus @", 20); }
                catch when (i < 14) { continue; }
                if (Regex.IsMatch(p.WaitFor(@"\[Label\] TogetherPlus @"), pattern)) return;
                if (i >= 14) throw new Exception("no \"" + pattern + "\" in:\n" + p.All);
            }
        }

        static string Mouse(Vector2 screen)
        {
            return string.Format(CultureInfo.InvariantCulture, "!mouse {0:F1} {1:F1}", screen.x, Screen.height - screen.y);
        }

        static RectTransform UiField(string name)
        {
            return (RectTransform)typeof(UIManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(UIManager.I);
        }

        // A small RGBA PNG with a colour gradient.
        static byte[] Png(int w, int h)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < h; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) raw.Write(new[] { (byte)(x * 15), (byte)(y * 15), (byte)128, (byte)255 }, 0, 4);
            }
            var z = new MemoryStream();
            using (var zl = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zl);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            Chunk(png, "IHDR", Be(w).Concat(Be(h)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static byte[] Be(int v) { return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(Be(data.Length), 0, 4);
            s.Write(t, 0, 4);
            s.Write(data, 0, data.Length);
            s.Write(Be((int)Crc(t.Concat(data).ToArray())), 0, 4);
        }

        static uint Crc(byte[] b)
        {
            uint c = 0xFFFFFFFF;
            foreach (byte x in b)
            {
                c ^= x;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            return ~c;
        }
    }
}
