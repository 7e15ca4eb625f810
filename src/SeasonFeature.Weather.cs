/*
 * Drives the seasonal look of the world each tick. Tick resolves the season from the config, the
 * host's announcement or the real month, and reads the time of day and the weather. It then builds
 * or destroys particles, tints the sun, ambient light, skybox and fog, and hands the rest to
 * WorldTick. The sun, RenderSettings and the skybox are always changed relative to values captured
 * the first time they are touched, and RestoreLook writes those values back, so Teardown can
 * return the scene to how it was. The file also builds a snow mesh from a scanned heightfield, and
 * one mesh of fading footprints sampled from player movement. It also provides small procedural
 * textures and a shared particle material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Seasons and weather for the whole world: snow, rain, leaves, petals, pollen, and a colour tint
    /// that matches the time of day.
    ///
    /// Nothing in the game world is replaced: this just adds a rain plane and some particle systems around
    /// the player, and tints the sun. Everything (season, intensity, tint strength, which weather) is
    /// configurable.
    /// </summary>
    internal sealed partial class SeasonFeature : Feature
    {
        public override string Id { get { return "Seasons"; } }
        public override string Title { get { return "Seasons"; } }
        public override string Description
        {
            get { return "Spring / summer / autumn / winter weather: snow, rain, leaves, petals, pollen and a colour tint."; }
        }
        protected override bool DefaultEnabled { get { return false; } }

        /// <summary>
        /// Binds the main settings under this feature's section, then the extra groups through
        /// BindWorld, BindDecor, BindWinter and BindPlay. Season only accepts the entries of Names.
        /// </summary>
        protected override void BindSettings(ConfigFile cfg)
        {
            Season = cfg.Bind(Plugin.Sec(Title), "Season", "Auto",
                new ConfigDescription("Off, Auto (by the real month) or a fixed season.", new AcceptableValueList<string>(Names)));
            Intensity = BindRange(cfg, "Intensity", 1f, 0.1f, 2f, "Amount of particles.");
            Particles = Bind(cfg, "Particles", true, "Falling snow / rain / leaves / petals.");
            Tint = Bind(cfg, "ColourTint", true, "Tint the sunlight in the season's colour.");
            TintStrength = BindRange(cfg, "TintStrength", 0.7f, 0f, 1f, "How strong the tint is.");
            SpringRain = Bind(cfg, "SpringRain", true, "Add a light drizzle in spring.");
            SouthernHemisphere = Bind(cfg, "SouthernHemisphere", false, "Auto mode: swap the seasons.");
            // FollowHost and BroadcastToLobby are bound in a separate ConfigFile under the system
            // temp directory, not in cfg, and both default to false. While FollowHost is false,
            // OnHostSeason ignores every message and CurrentName uses the local setting.
            ConfigFile scratch = new ConfigFile(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tp_unused.cfg"), false);
            FollowHost = scratch.Bind("x", "FollowHostSeason", false);
            BroadcastToLobby = scratch.Bind("x", "BroadcastToLobby", false);
            BindWorld(cfg);
            BindDecor(cfg);
            BindWinter(cfg);
            BindPlay(cfg);
        }

        /// <summary>
        /// The season everything should look like. While following the host this is the host's choice,
        /// otherwise it is our own.
        /// </summary>
        public string CurrentName
        {
            get
            {
                // A host season only wins while FollowHost is on and a parsed name has been
                // stored. Choose and an unparseable host message both leave _hostSeason null,
                // which falls back to the local Season setting.
                string preferred = (FollowHost.Value && !string.IsNullOrEmpty(_hostSeason)) ? _hostSeason : Season.Value;
                return Resolve(preferred);
            }
        }

        /// <summary>
        /// Turns a setting into the lowercase name the rest of the code compares against. Null
        /// becomes "off", "auto" becomes the season of the local month, and anything else is just
        /// lowercased. Example: in December Auto gives "winter", or "summer" with
        /// SouthernHemisphere on; a value of "Spring" gives "spring".
        /// </summary>
        private string Resolve(string s)
        {
            s = (s ?? "off").ToLowerInvariant();
            if (s == "auto")
            {
                int m = DateTime.Now.Month;
                string r = m >= 3 && m <= 5 ? "spring" : m >= 6 && m <= 8 ? "summer" : m >= 9 && m <= 11 ? "autumn" : "winter";
                if (SouthernHemisphere.Value)
                {
                    // Each season swaps with its opposite; the final branch covers winter, so
                    // winter becomes summer.
                    r = r == "spring" ? "autumn" : r == "autumn" ? "spring" : r == "summer" ? "winter" : "summer";
                }
                return r;
            }
            return s;
        }

        /// <summary>
        /// Accepts German and English names, so "/season fruehling" and "/season spring" both work and
        /// so does "sommer" for summer. Returns null only for input it really does not understand.
        /// </summary>
        public static string Parse(string input)
        {
            // Input is trimmed and lowercased first, so " Herbst " gives "Autumn". The results are
            // capitalised names, which Resolve lowercases again later.
            switch ((input ?? "").Trim().ToLowerInvariant())
            {
                case "off": case "aus": case "none": return "Off";
                case "auto": return "Auto";
                case "spring": case "fruehling": case "frühling": case "fruhling": return "Spring";
                case "summer": case "sommer": return "Summer";
                case "autumn": case "fall": case "herbst": return "Autumn";
                case "winter": return "Winter";
                default: return null;
            }
        }

        /// <summary>A local choice takes over from whatever the host last announced.</summary>
        public void Choose(string name)
        {
            // Clearing the host's season makes CurrentName use the local choice at once, even with
            // FollowHost on, until the next W message.
            Season.Value = name;
            _hostSeason = null;
            if (GtNet.IsHost && BroadcastToLobby.Value)
            {
                // CurrentName is already resolved here, so an Auto choice goes out as a concrete
                // season, for example "W|autumn". OnHostSeason on the receiving side runs it
                // through Parse, which gives "Autumn".
                GtNet.Send("W|" + CurrentName);
            }
        }

        /// <summary>Called when the host's W message arrives.</summary>
        public void OnHostSeason(string name)
        {
            if (!FollowHost.Value)
            {
                return;
            }
            string clean = Parse(name);
            // An unrecognised name stores null, which quietly returns this client to its own
            // season and shows no message.
            _hostSeason = clean;
            if (_hostSeason != null)
            {
                Game.Say("The host set the season: " + _hostSeason, 3.2f);
            }
        }

        /// <summary>
        /// Only the four real seasons count; "off" or any other resolved value means no seasonal
        /// effects, which Tick turns into the season "none".
        /// </summary>
        private static bool IsSeason(string s)
        {
            return s == "spring" || s == "summer" || s == "autumn" || s == "winter";
        }

        public override void OnDisabled()
        {
            Teardown();
        }

        /// <summary>
        /// Works out which of season, time-of-day look, weather and rainbow window are active. It
        /// tears everything down when none is, and otherwise refreshes the indoor flag, the
        /// particles, the lighting and the world effects in that order.
        /// </summary>
        public override void Tick()
        {
            string season = CurrentName;
            string tod = TimeName;
            string wx = WeatherName;
            bool doSeason = IsSeason(season);
            // Plain "day" is left out because its LookOf entry changes nothing, so daytime alone
            // is no reason to keep anything alive.
            bool doTime = tod == "morning" || tod == "evening" || tod == "night";
            bool doWeather = wx != "off";
            // A rainbow outlives the storm, so that has to keep working for a couple of minutes after it stops
            // raining. Otherwise finding one is a race you lose.
            bool doRainbow = (_prevWx != "off" || Time.unscaledTime - _rainbowStart < 150f);
            // With nothing active, Teardown runs again on every tick until something turns on.
            if (!doSeason && !doTime && !doWeather && !doRainbow)
            {
                Teardown();
                return;
            }
            // From here on "none" stands for no season, which ApplyLook treats as no season tint.
            string season2 = doSeason ? season : "none";

            Transform me = Game.SelfTransform();
            // The flag is false whenever the player's transform is missing; IndoorNow only
            // raycasts again after its 0.3-second cache runs out.
            _indoorNow = me != null && IndoorNow(me);

            // Particles stay only when there is something to show: a season, night, or active
            // weather.
            if (Particles.Value && (doSeason || tod == "night" || doWeather))
            {
                UpdateParticles(season2, tod, wx);
            }
            else
            {
                DestroyParticles();
            }

            // The slot editor asks for the real colours, so give the world its look back while it is open
            // and put ours on again when it closes. Cheap either way, it is only a couple of assignments.
            if (OutfitSlots.EditorOpen || OutfitSlots.CardOpen)
            {
                RestoreLook();
            }
            else
            {
                ApplyLook(season2, tod, wx);
            }

            // Runs on every active tick, including while the editor has the world's own look
            // restored.
            WorldTick(season2, tod, wx);
        }

        /// <summary>
        /// Decides whether the player stands under a roof with walls around. A ray from 1 unit
        /// above the feet must hit something within 14 units straight up. Then eight horizontal
        /// rays at 45° steps count hits within 9 units.
        /// </summary>
        private bool IndoorNow(Transform me)
        {
            // Between checks the cached answer is returned, so the raycasts run at most once every
            // 0.3 seconds.
            if (Time.unscaledTime < _inNext)
            {
                return _indoorNow;
            }
            _inNext = Time.unscaledTime + 0.3f;
            Vector3 h = me.position + Vector3.up * 1.0f;
            RaycastHit hit;
            // No ceiling within 14 units means outdoors, whatever the walls.
            if (!Raycast(h, Vector3.up, 14f, out hit))
            {
                _indoorNow = false;
                return false;
            }
            int closeWalls = 0;
            for (int i = 0; i < 8; i++)
            {
                float a = i * 45f * Mathf.Deg2Rad;
                Vector3 to = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                if (Raycast(h, to, 9f, out hit))
                {
                    closeWalls++;
                }
            }
            // Hysteresis: becoming indoor needs 5 of 8 wall hits, staying indoor needs only 3. In
            // a doorway with 4 hits the previous state is kept instead of flickering between the
            // two.
            _indoorNow = _indoorNow ? (closeWalls >= 3) : (closeWalls >= 5);
            return _indoorNow;
        }

        /// <summary>
        /// Called both on disable and from Tick whenever nothing is active, so it can run many
        /// times in a row. The particle and lighting steps check their own null and saved flags
        /// first.
        /// </summary>
        private void Teardown()
        {
            DestroyParticles();
            RestoreLook();
            WorldTeardown();
            _builtFor = "";
        }

        // ---- Colour ---------------------------------------------------------

        private static Color TintOf(string s)
        {
            switch (s)
            {
                case "spring": return new Color(1.00f, 1.04f, 0.97f);
                case "summer": return new Color(1.10f, 1.04f, 0.90f);
                case "autumn": return new Color(1.12f, 0.92f, 0.76f);
                default: return new Color(0.86f, 0.95f, 1.12f); // winter
            }
        }

        /// <summary>
        /// Multipliers and fog settings for one time of day or one weather; ApplyLook combines two
        /// of them into the final look.
        /// </summary>
        private struct TodLook
        {
            public Color Tint;        // sunlight, ambient and sky tint
            public float Sun;         // sun intensity multiplier
            public float Ambient;
            public float Sky;
            /// <summary>
            /// Left at its default in the neutral and rain looks, where FogDensity 0 keeps it from
            /// ever being applied.
            /// </summary>
            public Color Fog;
            public float FogDensity;  // 0 = no fog from time of day
        }

        /// <summary>
        /// Unknown names, including "day", give the neutral look: white tint, every factor 1 and no
        /// fog.
        /// </summary>
        private static TodLook LookOf(string tod)
        {
            switch (tod)
            {
                case "morning":
                    return new TodLook { Tint = new Color(1.10f, 0.92f, 0.80f), Sun = 0.95f, Ambient = 0.92f, Sky = 0.95f, Fog = new Color(0.96f, 0.86f, 0.80f), FogDensity = 0.004f };
                case "evening":
                    return new TodLook { Tint = new Color(1.28f, 0.74f, 0.50f), Sun = 0.80f, Ambient = 0.80f, Sky = 0.80f, Fog = new Color(0.85f, 0.50f, 0.38f), FogDensity = 0.0025f };
                case "night":
                    return new TodLook { Tint = new Color(0.42f, 0.52f, 1.00f), Sun = 0.18f, Ambient = 0.38f, Sky = 0.15f, Fog = new Color(0.04f, 0.06f, 0.14f), FogDensity = 0.0045f };
                default:
                    return new TodLook { Tint = Color.white, Sun = 1f, Ambient = 1f, Sky = 1f, FogDensity = 0f };
            }
        }

        private static TodLook WeatherLook(string wx)
        {
            switch (wx)
            {
                // Rain darkens and cools without adding fog, so a morning or evening haze stays in
                // place under rain.
                case "rain": return new TodLook { Tint = new Color(0.82f, 0.88f, 0.96f), Sun = 0.62f, Ambient = 0.82f, Sky = 0.70f, FogDensity = 0f };
                default: return new TodLook { Tint = Color.white, Sun = 1f, Ambient = 1f, Sky = 1f, FogDensity = 0f };
            }
        }

        /// <summary>
        /// A channel-wise product that keeps a's alpha; used to scale a base colour by a tint.
        /// </summary>
        private static Color Mul(Color a, Color b)
        {
            return new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a);
        }

        // ---- World colour ----------------------------------------------------

        private void FindSun()
        {
            // Once a sun is found it is kept. While none is found, the search runs at most every 5
            // seconds, because FindObjectsOfType walks every light in the scene.
            if (_sun != null || Time.unscaledTime < _nextSunSearch)
            {
                return;
            }
            _nextSunSearch = Time.unscaledTime + 5f;
            try
            {
                _sun = RenderSettings.sun;
                if (_sun == null)
                {
                    _sun = UnityEngine.Object.FindObjectsOfType<Light>().FirstOrDefault(l => l.type == LightType.Directional);
                }
                // A newly found light needs its colour, intensity and shadows captured as the base
                // before anything is multiplied onto them. ApplyLook does that capture when it
                // sees this flag false.
                _sunKnown = false;
            }
            catch { }
        }

        /// <summary>
        /// Combines time of day, weather and season into one look and writes it to the sun, ambient
        /// light, skybox and fog. Every value is computed from saved bases, so repeated calls do
        /// not compound. Example, an evening in winter rain: sun factor 0.80 × 0.62 = 0.496, then ×
        /// 0.70 for winter outside full day ≈ 0.347 of the base intensity.
        /// </summary>
        private void ApplyLook(string season, string tod, string wx)
        {
            TodLook tl = LookOf(tod);
            TodLook wl = WeatherLook(wx);

            // The weather's look is multiplied over the time of day's.
            tl.Tint = Mul(tl.Tint, wl.Tint);
            tl.Sun *= wl.Sun;
            tl.Ambient *= wl.Ambient;
            tl.Sky *= wl.Sky;
            // Fog is not blended: the denser of the two sources wins.
            if (wl.FogDensity > tl.FogDensity)
            {
                tl.Fog = wl.Fog;
                tl.FogDensity = wl.FogDensity;
            }

            // Winter dims full daylight the most.
            if (season == "winter")
            {
                bool day = tod == "day";
                // At midday in winter the sun drops to half and ambient to 0.66. At night, winter
                // only applies 0.70 and 0.76 on top of the already dark night look.
                tl.Sun *= day ? 0.50f : 0.70f;
                tl.Ambient *= day ? 0.66f : 0.76f;
                tl.Sky *= day ? 0.80f : 0.88f;
            }
            else if (season == "autumn")
            {
                tl.Sun *= 0.90f;
                tl.Ambient *= 0.92f;
            }
            else if (season == "spring")
            {
                tl.Sun *= 0.96f;
            }

            Color tint = tl.Tint;
            // Example with TintStrength 0.7 in winter: lerping white toward (0.86, 0.95, 1.12) by
            // 0.7 gives about (0.902, 0.965, 1.084). That multiplies the time-of-day and weather
            // tint.
            if (season != "none" && Tint.Value)
            {
                tint = Mul(tint, Color.Lerp(Color.white, TintOf(season), TintStrength.Value));
            }

            // Ambient is much stronger than the sun's own colouring and it is what paints whole walls, so it
            // only takes a gentler version of the tint. The sun gets the full tint.
            Color ambTint = Color.Lerp(Color.white, tint, 0.6f);

            FindSun();
            if (_sun != null)
            {
                // The first time a light is seen, its current values become the base; later frames
                // recompute from that base.
                if (!_sunKnown)
                {
                    _sunBase = _sun.color;
                    _sunBaseI = _sun.intensity;
                    _sunApplied = _sunBase;
                    _sunAppliedI = _sunBaseI;
                    _sunShadowsBase = _sun.shadows;
                    _sunKnown = true;
                }
                else
                {
                    // Somebody else's light (another mod, the game's own weather) can change these while we
                    // run. Follow it rather than fighting it: a difference means the new value is the base,
                    // and ours came from multiplying the old one.
                    if (_sun.color != _sunApplied)
                    {
                        _sunBase = _sun.color;
                    }
                    if (!Mathf.Approximately(_sun.intensity, _sunAppliedI))
                    {
                        _sunBaseI = _sun.intensity;
                    }
                }
                // Colour and intensity are rebuilt from the base, never from the light's current
                // value. A factor of 0.9 applied every frame therefore stays 0.9 instead of
                // shrinking toward zero.
                _sunApplied = Mul(_sunBase, tint);
                _sunAppliedI = _sunBaseI * tl.Sun;
                _sun.color = _sunApplied;
                _sun.intensity = _sunAppliedI;
                // At night the sun casts no shadows; otherwise it keeps the shadow setting it had.
                _sun.shadows = tod == "night" ? LightShadows.None : _sunShadowsBase;
            }

            // The scene's ambient values are saved once and stay saved until RestoreLook writes
            // them back and clears the flag.
            if (!_ambSaved)
            {
                _ambSaved = true;
                _ambIntensity = RenderSettings.ambientIntensity;
                _ambLight = RenderSettings.ambientLight;
                _ambSky = RenderSettings.ambientSkyColor;
                _ambEq = RenderSettings.ambientEquatorColor;
                _ambGround = RenderSettings.ambientGroundColor;
            }
            float ai = tl.Ambient;
            RenderSettings.ambientIntensity = _ambIntensity * ai;
            // The colours get the gentler ambient tint and then the tl.Ambient factor, both
            // applied to the saved originals.
            RenderSettings.ambientLight = Mul(_ambLight, ambTint) * ai;
            RenderSettings.ambientSkyColor = Mul(_ambSky, ambTint) * ai;
            RenderSettings.ambientEquatorColor = Mul(_ambEq, ambTint) * ai;
            RenderSettings.ambientGroundColor = Mul(_ambGround, ambTint) * ai;

            Material sky = RenderSettings.skybox;
            // When a different skybox material appears, the old one gets its saved values written
            // back first. Then the new material's exposure and tint are saved before anything
            // changes it.
            if (sky != _skyMat)
            {
                RestoreSky();
                _skyMat = sky;
                _skyTintProp = null;
                if (sky != null)
                {
                    SaveSky();
                }
            }
            // Exposure and tint are only changed for morning, evening, night or active weather. In
            // plain daylight without weather, the saved values are written back on every call.
            bool skyChanged = tod == "morning" || tod == "evening" || tod == "night" || wx != "off";
            if (_skyMat != null && skyChanged)
            {
                if (_skyMat.HasProperty("_Exposure"))
                {
                    _skyMat.SetFloat("_Exposure", _skyExposure * tl.Sky);
                }
                if (_skyTintProp != null)
                {
                    // The sky takes 80 % of the time-of-day and weather tint, without the season
                    // tint that the sun and ambient get.
                    _skyMat.SetColor(_skyTintProp, Mul(_skyTint, Color.Lerp(Color.white, tl.Tint, 0.8f)));
                }
            }
            else
            {
                RestoreSky();
            }

            // When this look has no fog, the values are saved and at once written back by
            // RestoreFog, which also clears the flag. The scene's fog is therefore captured afresh
            // each time fog is about to be applied.
            if (!_fogSaved)
            {
                _fogSaved = true;
                _fogWasOn = RenderSettings.fog;
                _fogColorWas = RenderSettings.fogColor;
                _fogDensityWas = RenderSettings.fogDensity;
                _fogModeWas = RenderSettings.fogMode;
            }
            if (tl.FogDensity > 0f)
            {
                RenderSettings.fog = true;
                // With ExponentialSquared the visible share is e^-(density × distance)². At
                // night's 0.0045, about 44 % of a surface's colour still shows through at 200
                // units.
                RenderSettings.fogMode = FogMode.ExponentialSquared;
                RenderSettings.fogColor = tl.Fog;
                RenderSettings.fogDensity = tl.FogDensity;
            }
            else
            {
                RestoreFog();
            }
        }

        /// <summary>
        /// Records the material's exposure (1 when it has none) and, as the tint property, the
        /// first of _Tint and _SkyTint it has. With neither, _skyTintProp stays null, as ApplyLook
        /// just set it, and the tint is left alone.
        /// </summary>
        private void SaveSky()
        {
            if (_skyMat.HasProperty("_Exposure"))
            {
                _skyExposure = _skyMat.GetFloat("_Exposure");
            }
            else
            {
                _skyExposure = 1f;
            }
            foreach (string p in new[] { "_Tint", "_SkyTint" })
            {
                if (_skyMat.HasProperty(p))
                {
                    _skyTintProp = p;
                    _skyTint = _skyMat.GetColor(p);
                    break;
                }
            }
            _skySaved = true;
        }

        /// <summary>
        /// Writes the saved exposure and tint back only when they were saved for the current
        /// material; any exception from the material is swallowed.
        /// </summary>
        private void RestoreSky()
        {
            if (_skyMat != null && _skySaved)
            {
                try
                {
                    if (_skyMat.HasProperty("_Exposure"))
                    {
                        _skyMat.SetFloat("_Exposure", _skyExposure);
                    }
                    if (_skyTintProp != null)
                    {
                        _skyMat.SetColor(_skyTintProp, _skyTint);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Clearing _fogSaved lets the next fog look capture whatever fog the scene has at that
        /// time as the new original.
        /// </summary>
        private void RestoreFog()
        {
            if (!_fogSaved)
            {
                return;
            }
            RenderSettings.fog = _fogWasOn;
            RenderSettings.fogColor = _fogColorWas;
            RenderSettings.fogDensity = _fogDensityWas;
            RenderSettings.fogMode = _fogModeWas;
            _fogSaved = false;
        }

        /// <summary>
        /// Puts back every saved lighting value and resets the saved flags, so the next ApplyLook
        /// captures fresh bases. Used while the outfit editor or card is open, and from Teardown.
        /// </summary>
        private void RestoreLook()
        {
            if (_sun != null && _sunKnown)
            {
                try
                {
                    _sun.color = _sunBase;
                    _sun.intensity = _sunBaseI;
                    _sun.shadows = _sunShadowsBase;
                }
                catch { }
            }
            _sunKnown = false;
            if (_ambSaved)
            {
                RenderSettings.ambientIntensity = _ambIntensity;
                RenderSettings.ambientLight = _ambLight;
                RenderSettings.ambientSkyColor = _ambSky;
                RenderSettings.ambientEquatorColor = _ambEq;
                RenderSettings.ambientGroundColor = _ambGround;
                _ambSaved = false;
            }
            RestoreSky();
            // Forgetting the material makes ApplyLook treat the current skybox as new and save it
            // again.
            _skyMat = null;
            _skySaved = false;
            RestoreFog();
        }

        // ---- Snow bake ---------------------------------------------------------
        //
        // Snow becomes part of the ground itself: a mesh a touch above the real surface, built from the
        // scanned heightfield. Cells with a steep jump inside them are walls, so they stay bare.

        private void BuildSnowMesh(string tod)
        {
            // Nothing can be built before the world root and the scanned heights exist.
            if (_world == null || _hy == null)
            {
                return;
            }
            if (_snowGo == null)
            {
                _snowGo = new GameObject("TP_Snow");
                _snowGo.transform.SetParent(_world.transform, false);
                _snowMesh = new Mesh { name = "TP_Snow" };
                // 32-bit indices allow more than 65,535 vertices in one mesh.
                _snowMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                _snowGo.AddComponent<MeshFilter>().sharedMesh = _snowMesh;
                MeshRenderer mr = _snowGo.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                if (_snowMat == null) _snowMat = FlatMat(3000);
                mr.sharedMaterial = _snowMat;
            }

            // Snow brightness by time of day: full by day, 0.92 in the morning, 0.85 in the
            // evening and 0.38 at night.
            float day = tod == "night" ? 0.38f : (tod == "evening" ? 0.85f : (tod == "morning" ? 0.92f : 1.0f));
            float r = 63f; // the radius the heightfield is scanned over
            List<Vector3> verts = new List<Vector3>();
            List<Color32> cols = new List<Color32>();
            List<int> tris = new List<int>();
            // For each heightfield cell, map holds the index of its vertex, or -1 where the scan
            // found no ground (NaN). This lets the triangle pass skip holes.
            int[] map = new int[SnowN * SnowN];
            for (int i = 0; i < map.Length; i++)
            {
                map[i] = -1;
            }
            for (int zi = 0; zi < SnowN; zi++)
            {
                for (int xi = 0; xi < SnowN; xi++)
                {
                    int hi = zi * SnowN + xi;
                    float h = _hy[hi];
                    if (float.IsNaN(h))
                    {
                        continue;
                    }
                    // Grid points are 2 units apart, starting at the centre minus r in both x and
                    // z.
                    float x = _snowCenter.x - r + xi * 2f;
                    float z = _snowCenter.z - r + zi * 2f;
                    float dd = Mathf.Sqrt((x - _snowCenter.x) * (x - _snowCenter.x) + (z - _snowCenter.z) * (z - _snowCenter.z));
                    // Soft out to the edge, so there is no hard ring where the snow stops.
                    float a = Mathf.Clamp01((SnowRadius - dd) / 7f);
                    // Brightness varies slightly with a hash of the grid index plus the centre's
                    // whole coordinates, so neighbouring points are not all the same white.
                    float l = day * (0.93f + 0.07f * Hash(xi + (int)_snowCenter.x, zi + (int)_snowCenter.z));
                    map[hi] = verts.Count;
                    // Lifting the vertex 0.05 above the scanned height keeps the snow from
                    // flickering into the ground surface.
                    verts.Add(new Vector3(x, h + 0.05f, z));
                    // Blue is raised by 4 % (capped at 1) for a cold white. The alpha fade covers
                    // the last 7 units before SnowRadius: full at 7 or more inside, zero at or
                    // beyond it, then scaled to 0.96.
                    cols.Add(new Color(l, l, Mathf.Min(1f, l * 1.04f), a * 0.96f));
                }
            }
            for (int zi = 0; zi < SnowN - 1; zi++)
            {
                for (int xi = 0; xi < SnowN - 1; xi++)
                {
                    int i00 = zi * SnowN + xi;
                    // p, q, rr and s are the cell's four corners: this point, its neighbour along
                    // x, its neighbour along z, and the diagonal.
                    int p = map[i00], q = map[i00 + 1], rr = map[i00 + SnowN], s = map[i00 + SnowN + 1];
                    if (p < 0 || q < 0 || rr < 0 || s < 0)
                    {
                        continue;
                    }
                    float lo = Mathf.Min(Mathf.Min(verts[p].y, verts[q].y), Mathf.Min(verts[rr].y, verts[s].y));
                    float hi = Mathf.Max(Mathf.Max(verts[p].y, verts[q].y), Mathf.Max(verts[rr].y, verts[s].y));
                    // Example: corners at 1.0, 1.1, 1.0 and 1.9 span 0.9, so the cell stays bare;
                    // a slope rising 0.5 over the 2-unit cell is kept.
                    if (hi - lo > 0.7f)
                    {
                        continue; // a wall across the cell, not ground
                    }
                    // Two triangles per cell, wound clockwise when seen from above, so they face
                    // upward.
                    tris.Add(p); tris.Add(rr); tris.Add(q);
                    tris.Add(q); tris.Add(rr); tris.Add(s);
                }
            }

            // Clearing first matters because the old triangles could point past the new, shorter
            // vertex list.
            _snowMesh.Clear();
            _snowMesh.SetVertices(verts);
            _snowMesh.SetColors(cols);
            _snowMesh.SetTriangles(tris, 0);
            _snowMesh.RecalculateBounds();

        }
        /// <summary>
        /// Destroys the snow object, its mesh and the icicles, and resets _snowBuilt, _scan and
        /// _snowTod to their starting values. The shared _snowMat is kept for reuse.
        /// </summary>
        private void SnowClear()
        {
            if (_snowGo != null)
            {
                UnityEngine.Object.Destroy(_snowGo);
            }
            IcicleClear();
            if (_snowMesh != null)
            {
                UnityEngine.Object.Destroy(_snowMesh);
            }
            _snowGo = null;
            _snowMesh = null;
            _snowBuilt = false;
            _scan = -1;
            _snowTod = "";
        }
        /// <summary>
        /// Samples player positions to lay footprints, then rebuilds the footprint mesh, each on
        /// its own timer.
        /// </summary>
        private void PrintTick(string tod)
        {
            EnsureWorld();

            // Where everyone has been in the last while. A step is a movement between samples that is long and
            // slow enough not to be jitter but short enough not to be a teleport.
            if (Time.unscaledTime >= _nextSample)
            {
                // Sampling every 0.1 seconds sets the scale of the distance thresholds below.
                _nextSample = Time.unscaledTime + 0.1f;
                List<PlayerInfo> ppl = null;
                try { ppl = Game.Players(); } catch { }
                if (ppl != null)
                {
                    foreach (PlayerInfo p in ppl)
                    {
                        if (p.Transform == null) continue;
                        // Players are tracked by the instance id of their transform.
                        int id = p.Transform.GetInstanceID();
                        Vector3 pos = p.Transform.position;
                        Vector3 last;
                        if (!_lastStep.TryGetValue(id, out last))
                        {
                            _lastStep[id] = pos;
                            continue;
                        }
                        Vector3 step = pos - last;
                        step.y = 0f;
                        // More than 6 units in one sample counts as a teleport or respawn: the new
                        // spot becomes the start and no print is made.
                        if (step.magnitude > 6f)
                        {
                            _lastStep[id] = pos;
                            continue;
                        }
                        // Short moves don't update the last position, so slow walking adds up. At
                        // 5 units per second a sample moves 0.5 and is skipped; the next has moved
                        // 1.0 and leaves a print, about one every 0.2 seconds.
                        if (step.magnitude < 0.7f)
                        {
                            continue;
                        }
                        _lastStep[id] = pos;
                        TryPrint(id, pos, step.normalized);
                    }
                }
            }

            // The mesh is rebuilt on its own 0.1-second timer, so prints fade and expire even when
            // nobody moves.
            if (Time.unscaledTime >= _nextPrintMesh)
            {
                _nextPrintMesh = Time.unscaledTime + 0.10f;
                BuildPrintMesh(tod);
            }
        }

        /// <summary>
        /// Places one footprint under a player moving in direction dir, alternating sides on every
        /// call for that player.
        /// </summary>
        private void TryPrint(int id, Vector3 pos, Vector3 dir)
        {
            RaycastHit hit;
            if (!Raycast(pos + Vector3.up * 1.0f, Vector3.down, 2.5f, out hit))
            {
                return;
            }
            // Rejects ground more than 0.7 below the feet (the ray starts 1 unit up), slopes
            // steeper than about 45° (normal.y below 0.7), and water.
            if (hit.distance > 1.7f || hit.normal.y < 0.7f || IsWater(hit))
            {
                return;
            }
            if (SurfaceName(hit).Contains("water"))
            {
                return;
            }
            if (Covered(hit.point))
            {
                return;
            }
            int side;
            _stepSide.TryGetValue(id, out side);
            // The first print for a player reads 0 and becomes 1; after that the sign flips on
            // every print: 1, -1, 1 and so on.
            side = -side == 0 ? 1 : -side;
            _stepSide[id] = side;
            // Cross(up, dir) is horizontal and perpendicular to the walking direction. Side picks
            // which way the print is pushed 0.12 off the path.
            Vector3 left = Vector3.Cross(Vector3.up, dir);
            Print p = new Print
            {
                Pos = hit.point + left * 0.12f * side,
                Fwd = dir,
                Normal = hit.normal,
                Born = Time.unscaledTime,
                Side = side
            };
            _prints.Add(p);
            // At most MaxPrints are kept; prints are appended in time order, so removing index 0
            // drops the oldest.
            if (_prints.Count > MaxPrints)
            {
                _prints.RemoveAt(0);
            }
        }

        // Every recent footprint in one mesh, vertex-coloured by age. One object no matter how many
        // footprints, which is what makes a long trail on snow affordable.
        private void BuildPrintMesh(string tod)
        {
            // Created under _world on first use; PrintTick calls EnsureWorld before getting here.
            if (_printGo == null)
            {
                _printGo = new GameObject("TP_Prints");
                _printGo.transform.SetParent(_world.transform, false);
                _printMesh = new Mesh { name = "TP_Prints" };
                _printGo.AddComponent<MeshFilter>().sharedMesh = _printMesh;
                MeshRenderer mr = _printGo.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                _footMat = FlatMat(3001);
                if (_footMat != null)
                {
                    // The ellipse texture's alpha cuts each quad down to an oval footprint shape.
                    _footMat.mainTexture = Ellipse;
                }
                mr.sharedMaterial = _footMat;
            }

            float life = 25f;
            float now = Time.unscaledTime;
            // Prints older than 25 seconds are dropped before the mesh is built.
            _prints.RemoveAll(p => now - p.Born > life);

            float day = tod == "night" ? 0.35f : 0.8f;
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Color> cols = new List<Color>();
            List<int> tris = new List<int>();
            foreach (Print p in _prints)
            {
                float age = (now - p.Born) / life;
                // The fade follows 1 − age²: at 12.5 s (age 0.5) alpha is 0.75 × 0.75 ≈ 0.56, and
                // at 25 s it reaches 0.
                float a = 0.75f * Mathf.Clamp01(1f - age * age);
                // At night the blue-grey is scaled by 0.35 instead of 0.8, so prints stay dim
                // rather than glowing.
                Color c = new Color(0.52f * day, 0.6f * day, 0.74f * day, a);
                Vector3 n = p.Normal;
                // Forward is flattened onto the ground's plane so the print lies flat on slopes.
                Vector3 f = Vector3.ProjectOnPlane(p.Fwd, n).normalized;
                Vector3 r = Vector3.Cross(n, f);
                // len and wid are half sizes, so each print is a 0.38 × 0.15 quad, lifted 0.09
                // along the normal above the hit point.
                float len = 0.19f, wid = 0.075f;
                Vector3 o = p.Pos + n * 0.09f;
                int v = verts.Count;
                verts.Add(o - f * len - r * wid); uvs.Add(new Vector2(0f, 0f));
                verts.Add(o - f * len + r * wid); uvs.Add(new Vector2(0f, 1f));
                verts.Add(o + f * len + r * wid); uvs.Add(new Vector2(1f, 1f));
                verts.Add(o + f * len - r * wid); uvs.Add(new Vector2(1f, 0f));
                for (int i = 0; i < 4; i++)
                {
                    cols.Add(c);
                }
                tris.Add(v); tris.Add(v + 1); tris.Add(v + 2);
                tris.Add(v); tris.Add(v + 2); tris.Add(v + 3);
                // The same quad is added again with reversed winding, so it shows from either side
                // whatever culling the material uses.
                tris.Add(v); tris.Add(v + 2); tris.Add(v + 1);
                tris.Add(v); tris.Add(v + 3); tris.Add(v + 2);
            }
            _printMesh.Clear();
            _printMesh.SetVertices(verts);
            _printMesh.SetUVs(0, uvs);
            _printMesh.SetColors(cols);
            _printMesh.SetTriangles(tris, 0);
            _printMesh.RecalculateBounds();
        }
        /// <summary>
        /// Removes the print object and mesh and forgets every print, last position and foot side,
        /// so all players start fresh.
        /// </summary>
        private void PrintClear()
        {
            if (_printGo != null)
            {
                UnityEngine.Object.Destroy(_printGo);
            }
            if (_printMesh != null)
            {
                UnityEngine.Object.Destroy(_printMesh);
            }
            _printGo = null;
            _printMesh = null;
            _prints.Clear();
            _lastStep.Clear();
            _stepSide.Clear();
        }

        // ---- Particles -------------------------------------------------------

        private void DestroyParticles()
        {
            // Destroying _root destroys the objects under it; the references in _plane and
            // _systems are only dropped here, and _builtFor is reset.
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }
            _root = null;
            _plane = null;
            _systems.Clear();
            _builtFor = "";
        }

        // ---- Textures --------------------------------------------------------

        private static Texture2D MakeTex(int w, int h, Func<float, float, float> alphaAt)
        {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w * 2f - 1f;
                    float v = (y + 0.5f) / h * 2f - 1f;
                    float a = Mathf.Clamp01(alphaAt(u, v));
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            t.Apply();
            return t;
        }

        private static Texture2D Soft
        {
            // Alpha falls linearly from 1 at the centre to 0 at radius 1, so the corners are fully
            // clear. Built once and cached in _soft.
            get { return _soft ?? (_soft = MakeTex(32, 32, (u, v) => 1f - Mathf.Sqrt(u * u + v * v))); }
        }

        private static Texture2D Ellipse
        {
            // Weighting v by 5 makes the shape about 2.2 times longer along u than along v. The ×3
            // keeps alpha at 1 out to two-thirds of the outline before it fades.
            get { return _ellipse ?? (_ellipse = MakeTex(32, 32, (u, v) => (1f - Mathf.Sqrt(u * u * 1.0f + v * v * 5f)) * 3f)); }
        }

        private static Texture2D Streak
        {
            // A tall 8 × 32 strip: alpha is zero for |u| ≥ 0.625 and falls along v to 0.4 at the
            // ends, so the middle column is brightest.
            get { return _streak ?? (_streak = MakeTex(8, 32, (u, v) => (1f - Mathf.Abs(u) * 1.6f) * (1f - Mathf.Abs(v) * 0.6f))); }
        }

        /// <summary>
        /// Returns one shared material for all particle systems, created on first success and then
        /// cached in _mat.
        /// </summary>
        private Material GetMat()
        {
            if (_mat != null)
            {
                return _mat;
            }
            // The first of these shaders that the game has is used.
            string[] names = { "Sprites/Default", "Universal Render Pipeline/Particles/Unlit", "Particles/Standard Unlit", "UI/Default" };
            Shader sh = null;
            foreach (string n in names)
            {
                sh = Shader.Find(n);
                if (sh != null)
                {
                    break;
                }
            }
            if (sh == null)
            {
                Plugin.Log.LogWarning("Seasons: no particle shader found.");
                // Nothing is cached on failure, so each later call searches again and logs the
                // warning again.
                return null;
            }
            _mat = new Material(sh);
            return _mat;
        }

        /// <summary>
        /// Shorter overload that fills the last three arguments with true, 0.5 and false.
        /// </summary>
        private ParticleSystem NewSystem(string name, Texture2D tex, float rate, float life,
            float sizeMin, float sizeMax, float fallSpeed, float sway, Gradient color,
            float spin, bool stretch, float spawnHeight)
        {
            return NewSystem(name, tex, rate, life, sizeMin, sizeMax, fallSpeed, sway, color, spin, stretch, spawnHeight, true, 0.5f, false);
        }
    }
}
