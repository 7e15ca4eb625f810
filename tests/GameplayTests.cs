// Camera, first person, movement, AFK fishing, teleport, camp, outfits and study time,
// run as a player runs them: typed lines through the start, read back from what is printed, the
// IMGUI pass (!screen), the scene (!scene), files and the stand-in game's state.
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace TogetherPlus.Tests
{
    [Collection("Player")]
    public class GameplayTests
    {
        readonly Player _p;
        public GameplayTests(Player p) { _p = p; }

        /// <summary>The last position the scene dump shows for that object.</summary>
        static Vector3 At(string scene, string name)
        {
            var ms = Regex.Matches(scene, "- " + Regex.Escape(name) + @"(?: \(inactive\))? @\((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
            Assert.True(ms.Count > 0, name + " not in:\n" + scene);
            var g = ms[ms.Count - 1].Groups;
            Func<int, float> f = i => float.Parse(g[i].Value, CultureInfo.InvariantCulture);
            return new Vector3(f(1), f(2), f(3));
        }

        static float Dist(Vector3 a, Vector3 b) { return (a - b).magnitude; }

        /// <summary>Puts the body back at the origin, where the shared player stands.</summary>
        void Home() { _p.Home(); }

        static float Field(string name)
        {
            return (float)typeof(GameSettings).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(ScriptableSingleton<GameSettings>.I);
        }

        // Wider zoom while on and the game's values back when off; F7 / Esc take and give back the camera.
        [Fact]
        public void CameraZoomAndFreecam()
        {
            Home();
            Assert.Equal(20f, Field("_zoomMax"), 2);
            Assert.Equal(1.5f, Field("_zoomSpeed"), 2);
            _p.Type("/toggle Camera off");
            Assert.Equal(10f, Field("_zoomMax"), 2);
            Assert.Equal(1f, Field("_zoomSpeed"), 2);
            _p.Type("/toggle Camera on");
            Assert.Equal(20f, Field("_zoomMax"), 2);

            Vector3 cam0 = At(_p.Type("!scene"), "Main Camera");
            string s = _p.Type("!key F7", "!key W 1", "!scene", "!screen");
            Assert.Contains("Main Camera @", s);
            Assert.Contains("CinemachineBrain (disabled)", s);
            Assert.Contains("Freecam", s);
            Assert.Equal(6f, Dist(At(s, "Main Camera"), cam0), 1);   // 6 m/s for a second, the body stays
            Assert.Equal(0f, At(s, "Player_Alpha").magnitude, 2);
            s = _p.Type("!key Escape", "!scene", "!screen");
            Assert.Contains("Camera back to normal.", s);
            Assert.DoesNotContain("(disabled)", Regex.Match(s, "- Main Camera .*").Value);
            Assert.Equal(0f, Dist(At(s, "Main Camera"), cam0), 1);
            s = _p.Type("/freecam", "/freecam", "!scene");
            Assert.DoesNotContain("(disabled)", Regex.Match(s, "- Main Camera .*").Value);
        }

        // (2P) /cam Beta orbits Beta, left turns the orbit, off gives the camera back.
        [Fact]
        public void SpectatorCameraFollowsTheOtherPlayer()
        {
            using (var two = new Players())
            {
                two.Beta.Type("!key D 1.5", "!scene").WaitFor("Player_Beta @");
                two.Alpha.Type("!wait 1", "!scene").WaitFor(@"Player_Beta @\(4\.9");
                string s = two.Alpha.Type("/cam Beta", "!wait 3", "!scene", "!screen").WaitFor("Spectating Beta");
                Vector3 beta = At(s, "Player_Beta"), cam = At(s, "Main Camera");
                Assert.Equal(5f, Dist(cam, beta + Vector3.up * 1.2f), 0);
                s = two.Alpha.Type("/cam left", "!wait 3", "!scene").WaitFor("Main Camera @");
                Assert.True(Dist(At(s, "Main Camera"), cam) > 1f, s);
                s = two.Alpha.Type("/cam off", "!scene", "!screen").WaitFor("Camera back to normal");
                Assert.Equal(0f, Dist(At(s, "Main Camera"), At(s, "Player_Alpha") + new Vector3(0f, 3.94f, -5.44f)), 1);
            }
        }

        // F5 and /fp put the camera at the eyes and back; the command refuses while the feature is off.
        [Fact]
        public void FirstPersonKeyAndCommand()
        {
            string s = _p.Type("!scene");
            Vector3 body = At(s, "Player_Alpha"), third = At(s, "Main Camera");
            s = _p.Type("!key F5", "!wait 0.5", "!scene", "!screen");
            Assert.Equal(0f, Dist(At(s, "Main Camera"), body + Vector3.up * 1.8f), 2);
            Assert.Contains("F5: back to third person", s);
            s = _p.Type("/fp", "!scene");
            Assert.Equal(0f, Dist(At(s, "Main Camera"), third), 2);
            s = _p.Type("/ego", "!scene");
            Assert.Equal(0f, Dist(At(s, "Main Camera"), body + Vector3.up * 1.8f), 2);
            s = _p.Type("!key F5", "!scene");
            Assert.Equal(0f, Dist(At(s, "Main Camera"), third), 2);
            try
            {
                s = _p.Type("/toggle FirstPerson off", "/fp", "!scene", "!screen");
                Assert.Contains("First person is switched off.", s);
                Assert.Equal(0f, Dist(At(s, "Main Camera"), third), 2);
            }
            finally { _p.Type("/toggle FirstPerson on"); }
        }

        // Shift sprints at 1.6x, Ctrl sneaks at 0.5x, the middle mouse turns the camera, bubblegum is not used up.
        [Fact]
        public void SprintSneakTurnAndGum()
        {
            try
            {
                Home();
                Vector3 a = At(_p.Type("!scene"), "Player_Alpha");
                Vector3 b = At(_p.Type("!hold LeftShift 1.1", "!key W 1", "!scene"), "Player_Alpha");
                Assert.Equal(8f, b.z - a.z, 1);   // run 5 m/s x 1.6
                Vector3 c = At(_p.Type("!hold LeftControl 1.1", "!key S 1", "!scene"), "Player_Alpha");
                Assert.Equal(1.25f, b.z - c.z, 1);   // walk 2.5 m/s x 0.5
                Vector3 c1 = At(_p.Type("!key S 1", "!scene"), "Player_Alpha");
                Assert.Equal(2.5f, c.z - c1.z, 1);   // back to the game's walk speed

                Vector3 cam = At(_p.Type("!scene"), "Main Camera");
                string s = _p.Type("!hold Mouse2 0.5", "!mouse 1000 540", "!scene");
                Assert.True(Dist(At(s, "Main Camera"), cam) > 0.5f, s);
                _p.Type("!hold Mouse2 0.5", "!mouse 960 540");

                s = _p.Type("!key G", "!key G");
                var left = Regex.Matches(s, @"You blow a bubble \((\d+) ");
                Assert.Equal(2, left.Count);
                Assert.Equal(left[0].Groups[1].Value, left[1].Groups[1].Value);
            }
            finally { Home(); }
        }

        // After one cast by hand, F6 repeats casts, answers bites and plays the mini game until a catch; Esc stops it, and so does F6 mid-cast.
        [Fact]
        public void AfkFishingCatchesAndStops()
        {
            try
            {
                Home();
                string s = _p.Type("!key S 3.2", "!key R", "!key Mouse0 0.3");
                Assert.Contains("fishing_cast", s);
                s = _p.Type("!key F6", "!wait 25", "!screen");
                Assert.Contains("You caught a", s);
                Assert.Matches(@"Caught [1-9]\d*   •   Bait \d+   •   F6 stops", s);
                s = _p.Type("!key Escape", "!screen");
                Assert.Matches(@"AFK fishing stopped\. Caught: [1-9]", s);
                s = _p.Type("!wait 8");
                Assert.DoesNotContain("fishing_cast", s);
                // Stopped while the loop holds its cast (F6 again at once), the cast is let go, so the next start fishes on.
                Assert.Contains("You caught a", _p.Type("!key F6", "!key F6", "!key F6", "!wait 25"));
            }
            finally { _p.Type("!key R"); Home(); }
        }

        // Rules: no start without the rod and a cast by hand; leaving the spot stops it; it ends with the bait.
        [Fact]
        public void AfkFishingRefusesWithoutCastAndStopsOnItsRules()
        {
            try
            {
                Home();
                string s = _p.Type("/afkfish on", "!screen");
                Assert.Contains("Take out your fishing rod first", s);
                s = _p.Type("!key S 3.2", "!key R", "!key W 2", "/afkfish on", "!screen");
                Assert.Contains("Cast once by hand where you want to fish", s);
                s = _p.Type("!key S 2", "!key Mouse0 0.3", "/afkfish", "!wait 1", "!key W 1.5", "!screen");
                Assert.Contains("You left the fishing spot, AFK fishing stopped.", s);
                s = _p.Type("!key S 1.5", "!key Mouse0 0.3", "/afkfish on");
                for (int i = 0; i < 80 && !s.Contains("bait is used up"); i++) s = _p.Type("!wait 3", "!screen");
                Assert.Contains("Your bait is used up, AFK fishing finished.", s);
                Assert.Contains("No bait left", _p.Type("!key Mouse0 0.3"));
            }
            finally
            {
                // Gives the stand-in game its bait back for the next run of the fishing tests.
                var fm = MonoSingleton<FishingManager>.I;
                typeof(FishingManager).GetField("_baitCounts", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(fm, new System.Collections.Generic.List<int> { 5, 3 });
                _p.Type("!key R");
                Home();
            }
        }

        // (2P) /tp Beta lands beside Beta, /back returns, /fav add|list|go|remove, Shift+scroll picks and Shift+E jumps.
        [Fact]
        public void TeleportBackFavouritesAndPicker()
        {
            using (var two = new Players())
            {
                // Beta stays where it came in: at the spawn point, beside Alpha.
                string s = two.Alpha.Until(@"Player_Beta @\(1\.20, 0\.00, -1\.00\)", "!scene");
                Vector3 beta = At(s, "Player_Beta"), home = At(s, "Player_Alpha");
                s = two.Alpha.Type("/tp Beta", "!scene").WaitFor("Player_Alpha @");
                Assert.Equal(1.2f, Dist(At(s, "Player_Alpha"), beta), 1);
                Assert.NotEqual(home, At(s, "Player_Alpha"));
                s = two.Alpha.Type("/back", "!scene").WaitFor("Player_Alpha @");
                Assert.Equal(0f, Dist(At(s, "Player_Alpha"), home), 1);
                s = two.Alpha.Type("/fav add Beta", "/fav list", "!screen").WaitFor("Favorites: Beta");
                s = two.Alpha.Type("/fav go Beta", "!scene").WaitFor("Player_Alpha @");
                Assert.Equal(1.2f, Dist(At(s, "Player_Alpha"), beta), 1);
                two.Alpha.Type("/fav remove Beta", "/fav list", "!screen").WaitFor("No favorites yet");
                s = two.Alpha.Type("/back", "!scene").WaitFor("Player_Alpha @");
                Assert.Equal(0f, Dist(At(s, "Player_Alpha"), home), 1);
                s = two.Alpha.Type("!hold LeftShift 1", "!scroll -1", "!screen").WaitFor("Teleport to");
                Assert.Contains("] Beta @", s);
                s = two.Alpha.Type("!key E", "!scene").WaitFor("Player_Alpha @");
                Assert.Equal(1.2f, Dist(At(s, "Player_Alpha"), beta), 1);
            }
        }

        // A campfire 2.4 m ahead, the limit, remove, list, a set, own sets, music and clear; kept in the camp file.
        [Fact]
        public void CampItemsSetsAndLimits()
        {
            string camps = _p.File("game/BepInEx/TogetherPlus/TogetherPlus-camps.txt.tpdata");
            try
            {
                Home();
                string s = _p.Type("/camp fire", "!scene", "/camp list", "!screen");
                Assert.Equal(0f, Dist(At(s, "TP_Camp_f"), new Vector3(0f, 0f, 2.4f)), 1);
                Assert.Contains("Yours: 1 campfire, 0 lantern, 0 tent, 0 log seat.", s);
                Assert.Contains("\tf\t0.00\t0.00\t2.40", File.ReadAllText(camps));
                s = _p.Type("/camp fire", "!screen");
                Assert.Contains("Too close to another one.", s);
                s = _p.Type("/set MaxFires 1", "!key A 2", "/camp fire", "!screen");
                Assert.Contains("Limit reached (1). Use /camp remove.", s);
                s = _p.Type("/set MaxFires 3", "/camp remove", "/camp list", "!scene", "!screen");
                Assert.Contains("Removed.", s);
                Assert.DoesNotContain("TP_Camp_f", s);
                s = _p.Type("/camp set cozy", "/camp list", "!screen");
                Assert.Contains("Set \"cozy\": 5 placed.", s);
                Assert.Contains("Yours: 1 campfire, 1 lantern, 0 tent, 3 log seat.", s);
                s = _p.Type("/camp saveset t58", "/camp sets", "!screen");
                Assert.Contains("Set \"t58\" saved (5 items).", s);
                Assert.Contains("Sets: cozy, tent, party, romantic, t58", s);
                s = _p.Type("/camp delset t58", "/camp sets", "!screen");
                Assert.Contains("Set deleted.", s);
                s = _p.Type("/camp music", "!screen");
                Assert.Contains("Fire music off.", s);
                s = _p.Type("/camp music", "/camp clear", "!scene", "!screen");
                Assert.Contains("Your camp is gone.", s);
                Assert.DoesNotContain("TP_Camp_", s);
                Assert.DoesNotContain("\tf\t", File.ReadAllText(camps));
            }
            finally { _p.Type("/set MaxFires 3", "/camp clear"); Home(); }
        }

        // (2P) Beta sees Alpha's campfire; after a restart Alpha's camp is rebuilt in the same world.
        [Fact]
        public void CampIsSharedAndComesBackInTheSameWorld()
        {
            using (var two = new Players())
            {
                two.Alpha.Type("/camp fire", "!scene").WaitFor("TP_Camp_f @");
                two.Beta.Type("!wait 2", "!scene").WaitFor(@"TP_Camp_f @\(0\.00, 0\.00, 1\.40\)");
                two.Alpha.Type("!quit");
                using (var again = two.Start("Alpha"))
                {
                    string s = again.Type("!host Test", "!wait 1", "!scene", "!screen").WaitFor("rebuilt");
                    Assert.Contains("Your camp was rebuilt (1 items).", s);
                    Assert.Contains("TP_Camp_f @(0.00, 0.00, 1.40)", s);
                }
            }
        }

        /// <summary>An outfit code as /outfit code makes it: TP1: + base64 of gzipped JSON.</summary>
        static string Code(string json)
        {
            var ms = new MemoryStream();
            using (var z = new GZipStream(ms, CompressionMode.Compress)) { byte[] b = Encoding.UTF8.GetBytes(json); z.Write(b, 0, b.Length); }
            return "TP1:" + Convert.ToBase64String(ms.ToArray());
        }

        // The style chooser shows 10 slots, slot 5 keeps its outfit in the slots file and is worn again after a restart, /outfit code and paste.
        [Fact]
        public void OutfitSlotsAndCodes()
        {
            string slots = _p.File("game/BepInEx/TogetherPlus/TogetherPlus-outfit-slots.json.tpdata");
            try
            {
                string s = _p.Type("!key C", "!key V", "!scene", "!screen");
                Assert.Equal(10, Regex.Matches(s, @"- StyleButton_\d+(_tp\d+)? @").Count);
                Assert.Contains("[Label] 10 @", s);
                s = _p.Type("!key Alpha5", "!key H", "!key C");
                Assert.Contains("Wearing Style 5", s);
                Assert.Contains("Hair 1", s);
                Assert.Contains("\"4\":{\"IDs\":{", File.ReadAllText(slots));
                Assert.Matches("\"4\":\\{\"IDs\":\\{[^}]*\"Hair\":\\[1,", File.ReadAllText(slots));
                s = _p.Type("!key C", "!key V", "!key Alpha1", "!key V", "!key Alpha5");
                Assert.Matches("Wearing Style 1: .*Hair 0", s);
                Assert.Matches("Wearing Style 5: .*Hair 1", s);
                // Started again on the same data, the player wears slot 5: the start loads the plug-in before the game loads its save.
                _p.Type("!key C");
                using (var solo = new Solo(seed: d =>
                {
                    string dir = Directory.CreateDirectory(Path.Combine(d, "game/BepInEx/TogetherPlus")).FullName;
                    foreach (string f in Directory.GetFiles(Path.GetDirectoryName(slots), "TogetherPlus-outfit-*")) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
                }))
                    Assert.Contains("\"Style 5\"", solo.Alpha.Type("!host T", "!key C", "!scene").WaitFor(@"StyleNumText[^\n]*""Style \d+"""));
                _p.Type("!key C");

                s = _p.Type("/outfit code");
                Assert.Matches(@"\[clipboard\] TP1:[A-Za-z0-9+/=]+", s);
                s = _p.Type("!key V", "!key Alpha1", "/outfit paste", "!screen");
                Assert.Contains("Outfit applied.", s);
                Assert.Matches("Wearing Style 1: .*Hair 1,", _p.Type("!key V", "!key Alpha1"));

                string locked = Code("{\"AppearanceToShapeAndColors\":{\"Hair\":{\"ShapeIndex\":3,\"ColorIndexes\":[0]}},\"OutfitToShapeAndColors\":{}}");
                s = _p.Type("/outfit paste " + locked, "!screen");
                Assert.Contains("not unlocked yet: Hair", s);
                Assert.Equal(1, MonoSingleton<DataManager>.I.CustomizationData.AppearanceToShapeAndColors[AppearanceType.Hair].ShapeIndex);
            }
            finally
            {
                // Style 1 worn again with its first hair, the screen closed.
                if (!UnityEngine.Object.FindObjectOfType<CustomizationUIController>().IsAnyCustomize) _p.Type("!key C");
                string o = _p.Type("!key V", "!key Alpha1");
                for (int i = 0; i < 6 && !o.Contains("Hair 0,"); i++) o = _p.Type("!key H");
                _p.Type("!key C");
            }
        }

        // Focus time counts while sitting at a focus spot, the HUD timer shows and /study prints it.
        [Fact]
        public void StudyTimeCountsWhileFocused()
        {
            try
            {
                Home();
                string s = _p.Type("!key D 2.4", "!key F", "!wait 65", "!screen");
                Assert.Contains("You sit down at FocusArea_Bench and focus.", s);
                Assert.Matches(@"Study time  1m  ·  today [1-9]\d*m", s);
                s = _p.Type("/study");
                Assert.Matches(@"Study time</b> - today <b>[1-9]\d*m", s);
                Assert.Contains("This week", s);
                Assert.Matches(@"Streak [1-9]", s);
                s = _p.Type("!key F", "!screen");
                Assert.Contains("You stand up.", s);
                Assert.DoesNotContain("Study time  ", s);
            }
            finally { Home(); }
        }

        // (2P) Beta's study time reaches Alpha's ranking.
        [Fact]
        public void StudyRankingShowsTheOtherPlayer()
        {
            using (var two = new Players())
            {
                two.Beta.Type("!key D 1.92", "!key W 0.4", "!key F", "!wait 125", "!screen").WaitFor(@"Study time  2m", 90);
                string s = two.Alpha.Type("/study").WaitFor(@"2\. Alpha \(you\)");
                Assert.Matches(@"1\. Beta  [12]m", s);
            }
        }
    }
}
