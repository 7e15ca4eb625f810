using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace TogetherPlus.Tests
{
    // Seasons, decor, Christmas tree, advent calendar, ambience, map lamps, menu look.
    [Collection("Player")]
    public class SeasonTests
    {
        readonly Player _p;
        public SeasonTests(Player p) { _p = p; }

        string Scene() { return _p.Type("!scene"); }
        string Screen(params string[] lines) { return _p.Type(lines.Concat(new[] { "!screen" }).ToArray()); }

        static Light Sun()
        {
            return UnityEngine.Object.FindObjectsOfType<Light>().First(l => l.type == LightType.Directional);
        }

        void CloseMenu()
        {
            if (Screen("!wait 0.2").Contains("Keys (F11)")) _p.Type("!key PageUp", "!wait 0.3");
        }

        // Seasons off again and both pickers back at their defaults, as the shared player started.
        void SeasonsBack()
        {
            _p.Type("/season auto", "/timeofday off", "/toggle Seasons off", "!wait 2");
        }

        [Fact]
        public void WinterSnowsTintsAndPlacesSnowmen_OffRestores_WeatherTabPicks()
        {
            Color amb = RenderSettings.ambientLight, sun = Sun().color;
            bool fog = RenderSettings.fog;
            try
            {
                string said = Screen("/season winter", "!wait 3");
                Assert.Contains("Season set to Winter", said);
                string scene = Scene();
                Assert.Contains("GT_snow", scene);
                Assert.Contains("TP_Snowman", scene);
                Assert.NotEqual(amb, RenderSettings.ambientLight);
                Assert.NotEqual(sun, Sun().color);

                Color winterAmb = RenderSettings.ambientLight;
                Assert.Contains("Time of day set to Night", Screen("/timeofday night", "!wait 3"));
                Assert.True(RenderSettings.ambientLight.grayscale < winterAmb.grayscale, "night is darker");
                Assert.True(RenderSettings.fog && RenderSettings.fogDensity == 0.0045f, "night brings its fog");
                _p.Type("/timeofday off", "!wait 2");
                Assert.Equal(fog, RenderSettings.fog);

                _p.Type("/season off", "!wait 3");
                scene = Scene();
                Assert.DoesNotContain("GT_snow", scene);
                Assert.DoesNotContain("TP_Snowman", scene);
                Assert.Equal(amb, RenderSettings.ambientLight);
                Assert.Equal(sun, Sun().color);

                // The Weather tab's season picker does the same.
                string tab = Screen("!key PageUp", "!wait 0.3", "!click Weather", "!wait 0.3");
                Assert.Contains("Selected: Off ", tab);
                _p.Type("!click Winter", "!wait 3");
                Assert.Contains("GT_snow", Scene());
                Assert.Contains("Selected: Winter ", Screen("!wait 0.2"));
                _p.Type("!click Off", "!wait 3");
                Assert.DoesNotContain("GT_snow", Scene());
                Assert.Equal(amb, RenderSettings.ambientLight);
            }
            finally
            {
                CloseMenu();
                SeasonsBack();
            }
        }

        [Fact]
        public void DecorTabPlacesTurnsRemovesClearsExportsAndImports()
        {
            string layout = _p.File("game/BepInEx/TogetherPlus/TogetherPlus-decor.json.tpdata");
            string export = _p.File("game/BepInEx/TogetherPlus-decor-export.json");
            Vector3 me = GameObject.Find("Player_Alpha").transform.position;
            try
            {
                _p.Type("!key PageUp", "!wait 0.3", "!click Decor", "!wait 0.3", "!mouse 500 400", "!scroll -10", "!wait 0.3");
                string said = Screen("!click Place snowman", "!wait 0.3");
                Assert.Contains("Snowman placed (1).", said);
                var item = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(layout))["items"][0];
                Assert.Equal("snowman", (string)item["k"]);
                Assert.Equal(1.8f, Vector3.Distance(me, new Vector3((float)item["x"], (float)item["y"], (float)item["z"])), 2);
                float yaw = (float)item["yaw"];

                _p.Type("!click Turn nearest", "!wait 0.3");
                Assert.Equal(yaw + 45f, (float)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(layout))["items"][0]["yaw"]);

                string exported = _p.Type("!click Export", "!wait 0.3");
                Assert.Contains("[clipboard]", exported);
                Assert.Contains("\"snowman\"", File.ReadAllText(export));
                Assert.Contains("\"snowman\"", GUIUtility.systemCopyBuffer);

                Assert.Contains("Yours: 0 snowmen", Screen("!click Remove nearest", "!wait 0.3"));
                Assert.Contains("Removed pumpkins and snowmen are back.", Screen("!click Bring removed", "!wait 0.3"));
                Assert.Contains("Yours: 1 snowmen", Screen("!click Import from clipboard", "!wait 0.3"));
                Assert.Contains("Yours: 0 snowmen", Screen("!click Remove all snowmen", "!wait 0.3"));
                Assert.Contains("Yours: 0 snowmen, 1 pumpkins", Screen("!click Place pumpkin", "!wait 0.3"));
                // Importing a file replaces the layout (the pumpkin goes, the exported snowman comes).
                Assert.Contains("Yours: 1 snowmen, 0 pumpkins", Screen("!scroll -10", "!wait 0.3", "!field 1 TogetherPlus-decor-export.json", "!click Import file", "!wait 0.3"));
                Assert.Contains("Yours: 0 snowmen, 0 pumpkins", Screen("!click Remove all snowmen", "!click Remove all pumpkins", "!wait 0.3"));
                Assert.Contains("\"items\": []", File.ReadAllText(layout));
            }
            finally
            {
                _p.Type("!click Remove all snowmen", "!click Remove all pumpkins", "!wait 0.3");
                CloseMenu();
            }
        }

        [Fact]
        public void XmasTreeHereInWinterRemoveAndTheHostsSpotReachesBeta()
        {
            using (var two = new Players())
            {
                // No falling snow: the tree does not need it, and it is the slow part of winter here.
                two.Alpha.Type("/set Particles false");
                two.Beta.Type("/set Particles false", "/season winter", "!wait 2").WaitFor("Model m_snowman|TP_|\\[sound\\]", 20);
                two.Alpha.Type("/season winter", "/xmastree here", "!wait 2", "!scene");
                string spot = Regex.Match(two.Alpha.WaitFor(@"TP_XmasTree @\([^)]*\)"), @"TP_XmasTree @\([^)]*\)").Value;
                two.Beta.Until(Regex.Escape(spot), "!wait 1.5", "!scene");

                string gone = two.Alpha.Type("/xmastree remove", "!wait 2", "!scene").WaitFor("DontDestroyOnLoad:");
                Assert.DoesNotContain("TP_XmasTree", gone);
                two.Beta.Until(@"(?m)^Scene:(?:(?!TP_XmasTree)[\s\S])*?^DontDestroyOnLoad:", "!wait 1.5", "!scene");

                // The Decor tab's card does the same.
                two.Alpha.Type("!key PageUp", "!wait 0.3", "!click Decor", "!wait 0.3", "!click Place in front of me", "!wait 2", "!scene")
                    .WaitFor(Regex.Escape(spot));
                string pass = two.Alpha.Type("!screen").WaitFor(@"\] Remove @\d+,\d+,\d+,\d+");
                gone = two.Alpha.Type(At(pass, "Remove"), "!wait 2", "!scene").WaitFor("DontDestroyOnLoad:");
                Assert.DoesNotContain("TP_XmasTree", gone);
            }
        }

        // The centre of the control whose text is exactly `text` in an IMGUI pass.
        static string At(string pass, string text)
        {
            Match m = Regex.Match(pass, @"\] " + Regex.Escape(text) + @" @(-?\d+),(-?\d+),(\d+),(\d+)");
            Assert.True(m.Success, "no " + text + " in:\n" + pass);
            Func<int, int> g = k => int.Parse(m.Groups[k].Value);
            return "!clickat " + (g(1) + g(3) / 2) + " " + (g(2) + g(4) / 2);
        }

        string Setting(string key)
        {
            if (key == "Status" || key == "DoNotDisturb")    // the feature switch: its key is not unique, so read it from the file
                return Regex.Match(File.ReadAllText(_p.File("game/BepInEx/TogetherPlus/TogetherPlus-settings.cfg.tpdata")),
                    @"Features\][^\[]*?\n" + key + @" = (\w+)").Groups[1].Value;
            Match m = Regex.Match(Screen("/get " + key, "!wait 0.1"), Regex.Escape(key) + @" = (\S*) @");
            Assert.True(m.Success, key);
            return m.Groups[1].Value;
        }

        [Fact]
        public void AdventOpensInDecemberDoorsGiveTheirRewardAndAreKept()
        {
            int day = DateTime.Now.Day;
            Assert.Equal(12, DateTime.Now.Month);
            string[] keys = { "Status", "UseGradient", "GradientRainbow", "GradientStart", "GradientEnd" };
            string[] was = keys.Select(Setting).ToArray();
            try
            {
                string cal = Screen("/advent", "!wait 0.2");
                Assert.Contains("Advent calendar " + DateTime.Now.Year, cal);
                int before = int.Parse(Regex.Match(cal, @"Opened: (\d+) / 24").Groups[1].Value);
                // Today's door (the 18th of 2026 holds the cocoa sticker).
                string opened = Screen(At(cal, day.ToString()), "!wait 0.2");
                Assert.Contains(day + ".  ", opened);
                Assert.Contains("Opened: " + (IsOpenBefore(cal, day) ? before : before + 1) + " / 24", opened);
                Assert.Contains(DateTime.Now.Year + "|" + day, File.ReadAllText(_p.File("persistent/TogetherPlus/togetherplus-advent.txt.tpdata")));
                if (day == 18) Assert.True(File.Exists(_p.File("persistent/TogetherPlus/Stickers/cocoa.png")));
                // A board picture door (14) and a name colour door (15), both before today.
                string board = Screen(At(opened, "14"), "!wait 0.2");
                Assert.Contains("14.  Bell picture", board);
                Assert.NotEmpty(Directory.GetFiles(_p.Data, "advent-bell.png", SearchOption.AllDirectories));
                string grad = Screen(At(board, "15"), "!wait 0.2");
                Assert.Contains("15.  Fresh snow", grad);
                Assert.Contains("Name colour set.", Screen(At(grad, "Use this name colour"), "!wait 0.2"));
                Assert.Equal("FFFFFF", Setting("GradientStart"));
                Assert.Equal("8FD3FF", Setting("GradientEnd"));
                Assert.Equal("true", Setting("UseGradient"), ignoreCase: true);
                // A door whose day has not come stays shut.
                if (day < 24)
                    Assert.Contains("Door 24 opens on December 24", Screen(At(grad, "24"), "!wait 0.2"));
                Assert.DoesNotContain("Advent calendar 2026", Screen("/advent", "!wait 0.2"));

                // The menu's button opens it too.
                string menu = Screen("!key PageUp", "!wait 0.3");
                Assert.Matches(@"\[Button\] Advent \(\d+\)", menu);
                string shown = Screen("!click Advent (", "!wait 0.3");     // the menu button, not the reminder card
                Assert.True(shown.Contains("Advent calendar " + DateTime.Now.Year), menu + "\n----\n" + shown);
            }
            finally
            {
                CloseMenu();
                if (Screen("!wait 0.1").Contains("Advent calendar 2026")) _p.Type("/advent", "!wait 0.2");
                for (int i = 1; i < keys.Length; i++) _p.Type("/set " + keys[i] + " " + was[i]);
                _p.Type("/toggle Status " + (was[0].Equals("true", StringComparison.OrdinalIgnoreCase) ? "on" : "off"), "!wait 0.2");
            }
        }

        static bool IsOpenBefore(string pass, int day)
        {
            return !Regex.IsMatch(pass, @"\] " + day + " @");
        }

        [Fact]
        public void DecemberReminderNoticeAfterStart()
        {
            var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string dll = Path.Combine(here.Parent.Parent.Parent.Parent.FullName, "example", "bin", here.Parent.Name, here.Name, "TogetherPlus.Example.dll");
            string data = Path.Combine(Path.GetTempPath(), "tp-advent-" + Guid.NewGuid().ToString("N"));
            using (var p = new Proc(dll, "--name Gamma --data \"" + data + "\"", data, 0))
            {
                p.WaitFor("loaded with");
                p.Type("!host Test", "!wait 27", "!screen").WaitFor(@"\d+ doors? (are|is) waiting for you");
            }
        }

        static AudioSource Layer(string name)
        {
            return GameObject.Find("TP_Ambience").transform.Find(name).GetComponent<AudioSource>();
        }

        static float Vol(string name)
        {
            AudioSource a = Layer(name);
            return a.isPlaying ? a.volume : 0f;
        }

        [Fact]
        public void AmbiencePlaysByTimeOfDayQuieterIndoorsSilentUnderDnd()
        {
            string dnd = Setting("DoNotDisturb");
            GameObject roof = null;
            try
            {
                _p.Type("/season summer", "/timeofday morning", "!wait 4");
                Assert.NotNull(Layer("birds").clip);
                Assert.True(Layer("birds").clip.length > 0f);
                Assert.True(Vol("birds") > 0f, "birds in the morning");
                Assert.Equal(0f, Vol("crickets"));

                _p.Type("/timeofday night", "!wait 4");
                float outside = Vol("crickets");
                Assert.True(outside > 0f, "crickets at night");
                Assert.Equal(0f, Vol("birds"));

                // A roof above the player: indoors.
                Vector3 me = GameObject.Find("Player_Alpha").transform.position;
                roof = new GameObject("Roof");
                roof.transform.position = me + Vector3.up * 4f;
                roof.AddComponent<BoxCollider>().size = new Vector3(10f, 0.5f, 10f);
                _p.Type("!wait 4");
                float inside = Vol("crickets");
                Assert.True(inside > 0f && inside < outside * 0.5f, "quieter indoors: " + inside + " vs " + outside);
                UnityEngine.Object.Destroy(roof);
                roof = null;

                _p.Type("/toggle DoNotDisturb on", "/dnd 30", "!wait 4");
                foreach (string l in new[] { "birds", "crickets", "waves", "wind", "music" })
                    Assert.Equal(0f, Vol(l));
                _p.Type("/dnd off", "!wait 4");
                Assert.True(Vol("crickets") > 0f, "back after DND");
            }
            finally
            {
                if (roof != null) UnityEngine.Object.Destroy(roof);
                _p.Type("/dnd off", "/toggle DoNotDisturb " + (dnd.Equals("true", StringComparison.OrdinalIgnoreCase) ? "on" : "off"));
                SeasonsBack();
            }
        }

        [Fact]
        public void MapLampsGlowAndLightAtNightAndAreRestoredByDay()
        {
            Light bulb = GameObject.Find("StreetLamp_1").transform.Find("Bulb").GetComponent<Light>();
            // By day whatever the clock says: the lamp as the map has it.
            _p.Type("/season off", "/timeofday morning", "!wait 8");
            float intensity = bulb.intensity, range = bulb.range;
            bool on = bulb.enabled;
            try
            {
                _p.Type("/season off", "/timeofday night", "!wait 25");
                string scene = Scene();
                Assert.Matches(@"TP_MapLamps[^\n]*\n(\s+- (Light|Glow)[^\n]*\n){12}", scene);
                Assert.Matches(@"- Glow @\(-4\.00, 3\.06, -6\.00\)", scene);     // on top of StreetLamp_1
                Assert.True(bulb.enabled && bulb.intensity >= 2.2f * 0.95f && bulb.range >= 11f,
                    "the lamp's own light is brighter: " + bulb.intensity + " " + bulb.range);

                _p.Type("/timeofday morning", "!wait 8");
                scene = Scene();
                Assert.DoesNotMatch(@"- Glow @", scene);
                Assert.Contains("- Glow (inactive)", scene);
                Assert.Equal(intensity, bulb.intensity);
                Assert.Equal(range, bulb.range);
                Assert.Equal(on, bulb.enabled);
            }
            finally
            {
                SeasonsBack();
            }
        }

        [Fact]
        public void MenuIconGreetingAndCornersFollowSeasonAndMenuTheme()
        {
            string theme = Setting("MenuTheme");
            try
            {
                // Auto in December: winter.
                _p.Type("/set MenuTheme Auto");
                string menu = Screen("!key PageUp", "!wait 0.3");
                Assert.Matches(@"\[Image\]  @\d+,\d+,3\d,3\d\n\[Label\] TogetherPlus @", menu);       // the title icon
                Assert.Contains("Cozy winter!", menu);
                Assert.Matches(@"\[Image\]  @56,677,25,25\n\[Image\]  @953,677,25,25", menu);        // snowflakes in both corners

                menu = Screen("/set MenuTheme Halloween", "!wait 0.3");
                Assert.Matches(@"\[Image\]  @\d+,\d+,3\d,3\d\n\[Label\] TogetherPlus @", menu);
                Assert.Contains("Happy Halloween!", menu);
                Assert.DoesNotContain("Cozy winter!", menu);
                Assert.Matches(@"\[Image\]  @46,612,101,101\n\[Image\]  @888,612,101,101", menu);   // the webs

                menu = Screen("/set MenuTheme Classic", "!wait 0.3");
                Assert.DoesNotMatch(@"\[Image\]  @\d+,\d+,3\d,3\d\n\[Label\] TogetherPlus @", menu);
                Assert.DoesNotContain("Happy Halloween!", menu);
                Assert.DoesNotContain("Cozy winter!", menu);
                Assert.DoesNotContain(",101,101", menu);
                Assert.DoesNotContain(",25,25", menu);
            }
            finally
            {
                CloseMenu();
                _p.Type("/set MenuTheme " + theme);
            }
        }

        // The refusals the jobs rest on: unknown names, clipboard text that is no layout, the tree
        // outside winter, the calendar with its feature off.
        [Fact]
        public void RefusalsLeaveEverythingAsItWas()
        {
            string layout = _p.File("game/BepInEx/TogetherPlus/TogetherPlus-decor.json.tpdata");
            string clip = GUIUtility.systemCopyBuffer;
            try
            {
                Assert.Contains("Unknown season.", Screen("/season monsoon", "!wait 0.2"));
                Assert.Contains("Unknown. Use: off, auto, morning, evening, night.", Screen("/timeofday teatime", "!wait 0.2"));

                _p.Type("!key PageUp", "!wait 0.3", "!click Decor", "!wait 0.3", "!mouse 500 400", "!scroll -10", "!wait 0.3", "!click Place pumpkin", "!wait 0.3");
                GUIUtility.systemCopyBuffer = "{\"items\":[{\"k\":\"reindeer\",\"x\":1}]}";
                Assert.Contains("No snowmen or pumpkins found in that clipboard text.", Screen("!click Import from clipboard", "!wait 0.3", "!scroll -10", "!wait 0.3"));
                GUIUtility.systemCopyBuffer = "hello";
                Assert.Contains("Import failed:", Screen("!click Import from clipboard", "!wait 0.3"));
                Assert.Contains("\"pumpkin\"", File.ReadAllText(layout));
                // Scrolled back up a little: where the page ends depends on the messages shown.
                _p.Type("!scroll 5", "!wait 0.3", "!click Remove all pumpkins", "!wait 0.3");
                CloseMenu();

                Assert.Contains("Christmas tree placed.", Screen("/season summer", "/xmastree here", "!wait 2"));
                Assert.DoesNotContain("TP_XmasTree", Scene());
                _p.Type("/xmastree remove");

                Assert.Contains("Turn \"Advent calendar\" on in the Features tab first.", Screen("/toggle Advent off", "/advent", "!wait 0.2"));
                Assert.DoesNotContain("Opened:", Screen("!wait 0.2"));
            }
            finally
            {
                GUIUtility.systemCopyBuffer = clip;
                CloseMenu();
                _p.Type("/toggle Advent on", "/xmastree remove");
                SeasonsBack();
            }
        }
    }
}
