// Start, menu, commands, settings and overlays, with their checks by use, run as the
// player runs them: typed lines through the start, reading what is printed, the IMGUI pass, files
// and the scene.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using UnityEngine.StandIn;
using Xunit;

namespace TogetherPlus.Tests
{
    [Collection("Player")]
    public class MenuTests
    {
        readonly Player _p;
        public MenuTests(Player p) { _p = p; }

        string Screen() { return _p.Type("!screen"); }
        static bool MenuShown(string screen) { return screen.Contains("[Window]"); }

        // Opens the menu on a tab, with the scroll view back at its top.
        void OpenTab(string tab)
        {
            if (!MenuShown(Screen())) _p.Type("!key PageUp");
            var (x, y, w, h) = At(Screen(), @"\[Button\] " + tab + "(?= @)");
            _p.Type($"!clickat {x + w / 2} {y + h / 2}", "!mouse 500 500", "!scroll 100");
        }

        void CloseMenu()
        {
            for (int i = 0; i < 3 && MenuShown(Screen()); i++) _p.Type("!key Escape");
            Assert.False(MenuShown(Screen()));
        }

        // Scrolls the menu down until a line of the pass matches.
        string ScrollTo(string pattern)
        {
            string s = "";
            for (int i = 0; i < 40; i++)
            {
                s = Screen();
                if (Regex.IsMatch(s, pattern)) return s;
                _p.Type("!mouse 500 500", "!scroll -3");
            }
            throw new Exception("not in the menu: " + pattern + "\n" + s);
        }

        static (float x, float y, float w, float h) At(string screen, string pattern)
        {
            Match m = Regex.Match(screen, pattern + @"[^\n]*? @(-?\d+),(-?\d+),(\d+),(\d+)");
            Assert.True(m.Success, pattern + " in:\n" + screen);
            int n = m.Groups.Count;
            return (float.Parse(m.Groups[n - 4].Value), float.Parse(m.Groups[n - 3].Value),
                float.Parse(m.Groups[n - 2].Value), float.Parse(m.Groups[n - 1].Value));
        }

        // The value /get shows in its (newest) toast.
        string Get(string key)
        {
            string s = _p.Type("/get " + key, "!screen");
            MatchCollection m = Regex.Matches(s, @"\[Label\] (" + key + " = [^@\n]*) @");
            return m.Count > 0 ? m[m.Count - 1].Groups[1].Value.Trim() : s;
        }

        string SettingInFile(string key)
        {
            string cfg = File.ReadAllText(_p.File("game/BepInEx/TogetherPlus/TogetherPlus-settings.cfg.tpdata"));
            return Regex.Match(cfg, "^" + key + " = .*$", RegexOptions.Multiline).Value.Trim();
        }

        // Types lines until the last one's output matches (the web answers in real time).
        static string Until(Proc p, string pattern, params string[] lines)
        {
            for (int i = 0; ; i++)
            {
                string s = p.Type(lines.Concat(new[] { "!mark" }).ToArray()).WaitFor("unknown command: !mark");
                if (Regex.IsMatch(s, pattern)) return s;
                if (i > 40) throw new Exception("no \"" + pattern + "\" in:\n" + s);
            }
        }

        [Fact]
        public void StartWritesNumberedSettingsAndBindsEveryFeature()
        {
            int features = int.Parse(Regex.Match(_p.StartOutput, @"TogetherPlus 1\.5\.3 loaded with (\d+) features").Groups[1].Value);
            string cfg = File.ReadAllText(_p.File("game/BepInEx/TogetherPlus/TogetherPlus-settings.cfg.tpdata"));
            Assert.Contains("[01 General]", cfg);
            Assert.Empty(Regex.Matches(cfg, @"^\[(?!\d\d )", RegexOptions.Multiline));
            string sec = cfg.Substring(cfg.IndexOf("[02 Features]")).Split("\n[")[0];
            Assert.Equal(features, Regex.Matches(sec, @"^\w+ = (true|false)", RegexOptions.Multiline).Count);
            // BepInEx's own cfg keeps only the Info entry.
            string old = File.ReadAllText(_p.File("game/BepInEx/config/de.solbevik.togetherplus.cfg"));
            Assert.Equal(new[] { "[Info]" }, Regex.Matches(old, @"^\[.*\]", RegexOptions.Multiline).Select(m => m.Value).ToArray());
        }

        [Fact]
        public void OldSettingsAreMigratedAndNumbered()
        {
            // A settings file of an older version in BepInEx's config folder, unnumbered sections.
            using (var solo = new Solo(seed: data =>
            {
                string dir = Path.Combine(data, "game", "BepInEx", "config");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "de.solbevik.togetherplus.cfg"),
                    "[General]\nMenuKey = F1\n\n[Chat]\nTimestamps = false\n");
            }))
            {
                string cfg = File.ReadAllText(Path.Combine(solo.Data, "game", "BepInEx", "TogetherPlus", "TogetherPlus-settings.cfg.tpdata"));
                Assert.Matches(@"\[01 General\][^\[]*MenuKey = F1", cfg);
                Assert.Matches(@"\[09 Chat\][^\[]*Timestamps = false", cfg);
                Assert.DoesNotContain("[General]", cfg);
                Assert.DoesNotContain("MenuKey", File.ReadAllText(Path.Combine(solo.Data, "game", "BepInEx", "config", "de.solbevik.togetherplus.cfg")));
            }
        }

        [Fact]
        public void FeatureSwitchedOffInFeaturesTabGetsOnDisabled()
        {
            Assert.Contains("TP_Ambience", _p.Type("!scene"));
            OpenTab("Features");
            var (x, y, _, _) = At(ScrollTo(@"\[Label\] Ambience @"), @"\[Label\] Ambience");
            _p.Type($"!clickat {x - 40} {y + 12}");
            Assert.DoesNotContain("TP_Ambience", _p.Type("!scene"));
            Assert.Equal("Ambience = false", SettingInFile("Ambience"));
            var (x2, y2, _, _) = At(ScrollTo(@"\[Label\] Ambience @"), @"\[Label\] Ambience");
            _p.Type($"!clickat {x2 - 40} {y2 + 12}", "!wait 0.5");
            Assert.Contains("TP_Ambience", _p.Type("!scene"));
            CloseMenu();
        }

        [Fact]
        public void MenuOpensAndClosesByKeyBannerCommandEscAndLogo()
        {
            CloseMenu();
            Assert.True(MenuShown(_p.Type("!key PageUp", "!screen")));
            Assert.False(MenuShown(_p.Type("!key PageUp", "!screen")));
            // The strip under the game's button row in a world.
            var (x, y, w, h) = At(Screen(), @"\[Label\] TogetherPlus(?= @\d+,9)");
            Assert.True(MenuShown(_p.Type($"!clickat {x + w / 2} {y + h / 2}", "!screen")));
            Assert.False(MenuShown(_p.Type("!key Escape", "!screen")));
            Assert.True(MenuShown(_p.Type("/menu", "!screen")));
            Assert.False(MenuShown(_p.Type("!key Escape", "!screen")));
            // Outside a world the corner logo (72 px, 12 px from the bottom-right corner).
            _p.Type("!leave");
            try { Assert.True(MenuShown(_p.Type("!clickat 1872 1032", "!screen"))); }
            finally { _p.Type("!key Escape", "!host Test"); }
            CloseMenu();
        }

        [Fact]
        public void FeaturesTabEditsAFeatureSetting()
        {
            OpenTab("Features");
            _p.Type("!click Settings  v 2");
            try
            {
                Assert.Contains("[TextField 1] {name} joined", Screen());
                _p.Type("!field 1 {name} arrived");
                var (x, y, w, h) = At(Screen(), @"\[Button\] Set(?= @)");
                _p.Type($"!clickat {x + w / 2} {y + h / 2}", "!key Escape");
                Assert.Equal("JoinText = {name} arrived", Get("JoinText"));
            }
            finally
            {
                _p.Type("/set JoinText {name} joined");
                OpenTab("Features");
                _p.Type("!click Settings  ^");
                CloseMenu();
            }
        }

        [Fact]
        public void JoinLeaveCardShowsItsEightKeysOnce()
        {
            OpenTab("Features");
            _p.Type("!click Settings  v 2");
            try
            {
                string seen = "";
                for (int i = 0; i < 12; i++) { seen += Screen(); _p.Type("!mouse 500 500", "!scroll -3"); }
                Assert.Contains("[Label] Volume", seen);     // the card's own section was reached
                foreach (string k in new[] { "JoinText", "LeaveText", "FriendJoinText", "FriendLeaveText", "JoinColor", "LeaveColor", "FriendColor", "Symbols" })
                    Assert.DoesNotContain("[Label] " + k + " @", seen);
                Assert.Contains("[Label] Arrow and star", seen);
            }
            finally
            {
                OpenTab("Features");
                _p.Type("!click Settings  ^");
                CloseMenu();
            }
        }

        [Fact]
        public void NameGradientPresetSetsBothColours()
        {
            string before = Get("GradientStart") + Get("GradientEnd") + Get("UseGradient");
            OpenTab("Name");
            ScrollTo(@"\[Button\] Ocean @");
            _p.Type("!click Ocean");
            CloseMenu();
            try
            {
                Assert.Contains("GradientStart = 3EC6FF", Get("GradientStart"));
                Assert.Contains("GradientEnd = 6A5CFF", Get("GradientEnd"));
            }
            finally
            {
                foreach (string k in new[] { "GradientStart", "GradientEnd", "UseGradient" })
                    _p.Type("/set " + k + " " + Regex.Match(before, k + @" = (\w+)").Groups[1].Value);
            }
        }

        [Fact]
        public void PlayersTabListsTheLobby()
        {
            OpenTab("Players");
            string s = Screen();
            CloseMenu();
            Assert.Contains("Players in this lobby (1)", s);
            Assert.Contains("Alpha  (you) / TP 1.5.3", s);
            Assert.Contains("Role: Host", s);
        }

        [Fact]
        public void PlayersTabOffersTheOtherPlayersButtons()
        {
            using (var two = new Players())
            {
                two.Beta.Type("!key PageUp", "!click Players", "!screen");
                string s = two.Beta.WaitFor(@"Players in this lobby \(2\)[\s\S]*Role: Player");
                Assert.Matches(@"Alpha / TP 1\.5\.3[\s\S]*\[Button\] Teleport[\s\S]*\[Button\] Favorite[\s\S]*\[Button\] Add friend", s);
                two.Beta.Type("!click Favorite", "!screen").WaitFor("Favorites: Alpha");
                // The console's unique name prefix: /tp Al finds Alpha (away from the spawn point, which
                // counts as not loaded).
                two.Alpha.Type("!key W 1", "!mark").WaitFor("unknown command: !mark");
                two.Beta.Type("!key Escape", "!wait 1", "/tp Al", "!screen").WaitFor(@"Teleported to Alpha\.");
            }
        }

        [Fact]
        public void SettingsTabSizesGroupsAndSearch()
        {
            OpenTab("Settings");
            try
            {
                string s = Screen();
                Assert.Contains("[Label] 115 %", s);          // the menu's size
                _p.Type("!click 100 %");
                Assert.Equal("MenuScale = 1", Get("MenuScale"));
                _p.Type("!field 1 ShortcutsKey");
                s = Screen();
                Assert.Contains("ShortcutsKey", s);
                Assert.DoesNotContain("[Label] MenuKey", s);
                _p.Type("!field 1 ");
                // A group shows only its own settings.
                _p.Type("!click Group: All settings");
                var (x, y, w, h) = At(Screen(), @"\[Button\] Update check(?= @)");
                s = _p.Type($"!clickat {x + w / 2} {y + h / 2}", "!screen");
                Assert.Contains("[Label] ThunderstoreOwner", s);
                Assert.DoesNotContain("[Label] Menu language", s);
            }
            finally
            {
                _p.Type("!click Group: ");
                var (x, y, w, h) = At(Screen(), @"\[Button\] All settings(?= @)");
                _p.Type($"!clickat {x + w / 2} {y + h / 2}");
                _p.Type("/set MenuScale 1.15");
                CloseMenu();
            }
        }

        [Fact]
        public void SettingsCodeAndFileRoundTrip()
        {
            string copied = _p.Type("/settings copy");
            Assert.Contains("[clipboard] TPSET1:", copied);
            _p.Type("/set ChatTextScale 1.5", "/settings import");
            Assert.Equal("ChatTextScale = 1", Get("ChatTextScale"));
            _p.Type("/settings save");
            Assert.True(File.Exists(_p.File("game/BepInEx/TogetherPlus/TogetherPlus-settings-export.txt")));
            _p.Type("/set ChatTextScale 1.5", "/settings load");
            Assert.Equal("ChatTextScale = 1", Get("ChatTextScale"));
        }

        [Fact]
        public void ProfilesAndReport()
        {
            _p.Type("/profile save jtest");
            Assert.Contains("jtest", _p.Type("/profile list", "!screen"));
            _p.Type("/set ChatTextScale 1.5", "/profile load jtest");
            Assert.Equal("ChatTextScale = 1", Get("ChatTextScale"));
            // The menu's profiles card lists it; its Delete removes it.
            OpenTab("Settings");
            string card = ScrollTo(@"\[Label\] jtest @");
            string row = card.Substring(card.IndexOf("[Label] jtest @"));
            var (x, y, w, h) = At(row, @"\[Button\] Delete(?= @)");
            _p.Type($"!clickat {x + w / 2} {y + h / 2}");
            CloseMenu();
            Assert.DoesNotContain("jtest", _p.Type("/profile list", "!wait 4", "/profile list", "!screen"));
            _p.Type("/report");
            string report = Directory.GetFiles(_p.File("game/BepInEx"), "TogetherPlus-report-*.txt").Single();
            try
            {
                string text = File.ReadAllText(report);
                Assert.Contains("TogetherPlus: 1.5.3", text);
                Assert.Contains("RankingWebhookUrl = (hidden)", text);      // secrets stay out
            }
            finally { File.Delete(report); }
        }

        [Fact]
        public void ChatCommandConsole()
        {
            string said = _p.Type("/xyz hello");
            Assert.Contains("Alpha: /xyz hello", said);                  // unknown: goes out as chat
            Assert.DoesNotContain("/features", _p.Type("/features"));    // a command is not sent
            Assert.Contains("DiscordPost: on", _p.Type("/features", "!screen"));
            _p.Type("/toggle Ambience off");
            Assert.DoesNotContain("TP_Ambience", _p.Type("!scene"));
            _p.Type("/toggle Ambience on", "!wait 0.3");
            Assert.Contains("TP_Ambience", _p.Type("!scene"));
            Assert.Contains("[url] https://togetherplus.example", _p.Type("/website"));
            Assert.Contains("[url] https://discord", _p.Type("/discord"));
            Assert.Contains("Players (1): Alpha", _p.Type("/players", "!screen"));
            // Tab completes a command name in the focused chat box.
            _p.Type("!type /featu", "!key Tab");
            Assert.Equal("/features", UIManager.I.MessageInput.text.Trim());
            _p.Type("!key Return");
            Assert.Equal("", UIManager.I.MessageInput.text);
        }

        [Fact]
        public void SetAndGetRefuseUnknownKeysAndBadValues()
        {
            Assert.Contains("Unknown or ambiguous setting.", _p.Type("/get NoSuchKey", "!screen"));
            Assert.Contains("Unknown or ambiguous setting.", _p.Type("/get Ambience", "!screen"));   // a key in two sections
            Assert.Contains("Invalid value:", _p.Type("/set ChatTextScale big", "!screen"));
            Assert.Equal("ChatTextScale = 1", Get("ChatTextScale"));
        }

        [Fact]
        public void ImportOfABrokenCodeChangesNothing()
        {
            string cfg = File.ReadAllText(_p.File("game/BepInEx/TogetherPlus/TogetherPlus-settings.cfg.tpdata"));
            UnityEngine.GUIUtility.systemCopyBuffer = "TPSET1:not-a-code";
            string s = _p.Type("/settings import", "!screen");
            Assert.Contains("That is no TogetherPlus settings code.", s);
            Assert.Equal(cfg, File.ReadAllText(_p.File("game/BepInEx/TogetherPlus/TogetherPlus-settings.cfg.tpdata")));
        }

        [Fact]
        public void TabWithSeveralMatchesInsertsTheirSharedPrefix()
        {
            _p.Type("!key Return");
            TypedInput.TypeText("/af");              // afk, afkfish, afktimer
            _p.Type("!wait 0.1", "!key Tab");
            try { Assert.Equal("/afk", UIManager.I.MessageInput.text.Trim()); }
            finally
            {
                UIManager.I.MessageInput.text = "";
                _p.Type("!key Return");
            }
        }

        [Fact]
        public void GermanMenu()
        {
            OpenTab("Settings");
            try
            {
                _p.Type("!click English  v", "!click Deutsch");
                string s = Screen();
                foreach (string de in new[] { "[Button] Funktionen", "[Button] Spieler", "[Button] Einstellungen", "[Label] Menüsprache", "[Label] Größen", "[Button] Neuigkeiten" })
                    Assert.Contains(de, s);
                Assert.DoesNotContain("[Button] Features", s);
            }
            finally
            {
                _p.Type("/set Language English");
                CloseMenu();
            }
        }

        [Fact]
        public void ToastAndNoticeCardWithButtons()
        {
            Assert.Contains("Players (1): Alpha", _p.Type("/players", "!screen"));   // a toast (Game.Say)
            using (var solo = new Solo())
            {
                // The December reminder is a notice card with Open and Later.
                solo.Alpha.Type("!host Test", "!wait 26", "!screen").WaitFor(@"\[Label\] Advent calendar @[\s\S]*\[Label\] Open @");
                solo.Alpha.Type("!click Open", "!screen").WaitFor(@"Advent calendar 20\d\d");
            }
        }

        [Fact]
        public void KeyListOverlay()
        {
            string s = _p.Type("!key F11", "!screen");
            _p.Type("!key F11");
            Assert.Contains("[Label] Screenshot mode", s);
            Assert.Contains("Turns screenshot mode on / off.", s);
            Assert.DoesNotContain("Turns screenshot mode on / off.", Screen());
            OpenTab("Features");
            s = _p.Type("!click Keys (F11)", "!screen");
            CloseMenu();
            _p.Type("!key F11");
            Assert.Contains("Toggles the free camera.", s);
        }

        [Fact]
        public void WhatsNewOnceAfterStartAndFromTheMenu()
        {
            using (var solo = new Solo())
            {
                Until(solo.Alpha, @"What's new in TogetherPlus 1\.5\.3[\s\S]*Automatic answer", "!wait 1", "!screen");
                string closed = solo.Alpha.Type("!click Got it", "!wait 5", "!screen", "!mark").WaitFor("unknown command: !mark");
                Assert.DoesNotContain("What's new in", closed);
                solo.Alpha.Type("!key PageUp", "!click What's new", "!key PageUp");
                Until(solo.Alpha, @"What's new in TogetherPlus 1\.5\.3", "!wait 0.5", "!screen");
            }
        }

        [Fact]
        public void ScreenshotModeHidesAndRestoresCanvases()
        {
            string on = _p.Type("!key F8", "!scene", "!screen");
            Assert.Contains("UIManager @(960.00, 540.00, 0.00) [RectTransform, UIManager, Canvas (disabled)", on);
            Assert.Contains("F8: show the interface again", on);
            Assert.Contains("[RectTransform, UIManager, Canvas, GraphicRaycaster", _p.Type("!key F8", "!scene"));
            Assert.Contains("Canvas (disabled)", _p.Type("/screenshot", "!scene"));
            Assert.Contains("[RectTransform, UIManager, Canvas, GraphicRaycaster", _p.Type("/screenshot", "!scene"));
        }

        [Fact]
        public void UpdateCheckToastsANewerVersionOnce()
        {
            string pk = Path.Combine(Path.GetTempPath(), "tp-pk-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(pk, "{\"packages\":[{\"owner\":\"SolbeVik\",\"name\":\"TogetherPlus\",\"versions\":[\"1.6.0\",\"1.5.3\"]}," +
                "{\"owner\":\"BepInEx\",\"name\":\"BepInExPack\",\"versions\":[\"5.4.2100\"]}]}");
            try
            {
                using (var solo = new Solo("--packages \"" + pk + "\""))
                {
                    solo.Alpha.Type("!host Test", "!wait 25");
                    string s = Until(solo.Alpha, @"A new TogetherPlus version is available: 1\.6\.0 \(you have 1\.5\.3\)", "!wait 0.5", "!screen");
                    Assert.DoesNotContain("BepInExPack", s);
                    Assert.DoesNotContain("available", solo.Alpha.Type("!wait 30", "!screen", "!mark").WaitFor("unknown command: !mark"));
                }
            }
            finally { File.Delete(pk); }
        }

        [Fact]
        public void UpdateCheckStaysQuietWhenTheSiteHasNothingNewer()
        {
            using (var solo = new Solo())     // the site's data file lists 1.5.3 as the newest
            {
                solo.Server.Type();
                solo.Alpha.Type("!host Test", "!wait 26");
                solo.Server.WaitFor("BepInExPack/ -> 200");          // both answers are in
                string s = Until(solo.Alpha, "Lobby To-Do", "!wait 1", "!screen");
                Assert.DoesNotContain("version is available", s);
                Assert.DoesNotContain("BepInExPack is available", s);
            }
        }

        [Fact]
        public void AnotherVersionInTheLobbyGetsANotice()
        {
            using (var two = new Players())
            {
                // The control line a player on 1.6.0 sends (the host's reach everyone).
                two.Alpha.Type("<size=0>GT1|E|1.6.0</size>");
                two.Beta.WaitFor(@"\[notice\].*Someone in this lobby uses TogetherPlus 1\.6\.0 - you have 1\.5\.3");
            }
        }

        [Fact]
        public void UiBlockAndFocusGuard()
        {
            using (var two = new Players())
            {
                Proc a = two.Alpha, b = two.Beta;
                // What's new and the mailbox question cover the screen until they are answered.
                void Answer(Proc p)
                {
                    var (dx, dy, dw, dh) = At(Until(p, @"Got it[\s\S]*\[Label\] Disable @", "!wait 1", "!screen"), @"\[Label\] Disable(?= @)");
                    p.Type("!click Got it", "!clickat " + (dx + dw / 2) + " " + (dy + dh / 2));
                }
                Answer(a);
                // Over the menu strip the game's raycaster is off, away from it on again.
                var (x, y, w, h) = At(Until(a, @"\[Label\] TogetherPlus @\d+,9", "!screen"), @"\[Label\] TogetherPlus(?= @\d+,9)");
                Assert.Contains("GraphicRaycaster (disabled)", Until(a, "UIManager @", "!mouse " + (x + w / 2) + " " + (y + h / 2), "!scene"));
                Assert.Contains("Canvas, GraphicRaycaster]", Until(a, "UIManager @", "!mouse 300 300", "!scene"));
                // A mod seat in reach is listed; after walking away it is dropped.
                a.Type("/camp seat", "!key W 0.5");
                Assert.Contains("areas in reach=[TP_FocusSeat(mod)", Until(a, "Focus key", "!key F", "!wait 1"));
                a.Type("!key F", "!wait 1", "!key S 3", "!wait 1");
                Assert.Contains("areas in reach=[]", Until(a, "Focus key", "!key F", "!wait 1"));
                // A click on an empty part of the open menu over the lobby list joins nothing; with the menu closed the card's Join takes it.
                b.Type("!leave");
                Answer(b);
                b.Type("!lobbies", "!key PageUp", "!clickat 985 280");
                Until(b, @"\[Window\]", "!screen");
                System.Threading.Thread.Sleep(3000);
                Assert.Single(Regex.Matches(b.All, "Joined lobby"));
                b.Type("!key PageUp", "!clickat 985 280").WaitFor("Joined lobby");
            }
        }
    }

    /// <summary>One player alone on its own stand-in server (offline lobby), as its own process.</summary>
    sealed class Solo : IDisposable
    {
        public readonly Proc Server, Alpha;
        readonly string _data = Path.Combine(Path.GetTempPath(), "tp-solo-" + Guid.NewGuid().ToString("N"));

        public string Data { get { return Path.Combine(_data, "Alpha"); } }

        public Solo(string serverArgs = "", Action<string> seed = null)
        {
            seed?.Invoke(Path.Combine(_data, "Alpha"));
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Server = new Proc(Built("stubs/Server", "StandInServer"), "--port " + port + " " + serverArgs, Path.Combine(_data, "server"), port);
            Server.WaitFor("listening");
            Alpha = new Proc(Built("example", "TogetherPlus.Example"),
                "--name Alpha --data \"" + Path.Combine(_data, "Alpha") + "\" --server 127.0.0.1:" + port, _data, port);
            Alpha.WaitFor("loaded with");
        }

        static string Built(string project, string assembly)
        {
            var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string root = here.Parent.Parent.Parent.Parent.FullName;
            return Path.Combine(root, project, "bin", here.Parent.Name, here.Name, assembly + ".dll");
        }

        public void Dispose()
        {
            Alpha.Dispose();
            Server.Dispose();
        }
    }
}
