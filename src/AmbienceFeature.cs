using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Procedural ambience loops: birds by day, crickets at dusk and night, waves
    /// near the beach, wind in autumn and winter, and an optional soft music pad.
    /// Follows the season feature when it is on, the real clock otherwise.
    /// </summary>
    internal sealed class AmbienceFeature : Feature
    {
        public override string Id => "Ambience";
        public override string Title => "Ambience";
        public override string Description =>
            "Birds by day, crickets at night, waves at the beach, wind and soft background music.";

        public ConfigEntry<float> Master, BirdsVol, CricketsVol, WavesVol, WindVol, MusicVol;
        public ConfigEntry<bool> Birds, Crickets, Waves, Wind, Music;
        private readonly Dictionary<string, Layer> _layers = new Dictionary<string, Layer>();
        private GameObject _root;
        private float _nextScan;
        private float _beach;
        private bool _indoor;

        protected override void BindSettings(ConfigFile cfg)
        {
            Master = BindRange(cfg, "MasterVolume", 0.15f, 0, 1, "Overall volume of all ambience sounds.");
            Birds = Bind(cfg, "Birds", true, "Bird song in the daytime (not in rain or deep winter).");
            BirdsVol = BindRange(cfg, "BirdsVolume", 0.5f, 0, 1, "Volume of the birds.");
            Crickets = Bind(cfg, "Crickets", true, "Crickets at dusk and at night (not in rain or winter).");
            CricketsVol = BindRange(cfg, "CricketsVolume", 0.45f, 0, 1, "Volume of the crickets.");
            Waves = Bind(cfg, "Waves", true, "Waves when you are on or near the beach.");
            WavesVol = BindRange(cfg, "WavesVolume", 0.6f, 0, 1, "Volume of the waves.");
            Wind = Bind(cfg, "Wind", true, "Wind in autumn and winter.");
            WindVol = BindRange(cfg, "WindVolume", 0.4f, 0, 1, "Volume of the wind.");
            Music = Bind(cfg, "Music", false,
                "Soft background music (a slow pad). Off by default.");
            MusicVol = BindRange(cfg, "MusicVolume", 0.12f, 0, 1, "Volume of the background music.");
        }

        public override void OnDisabled()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _layers.Clear();
        }

        // ── ambient loop layers ─────────────────────────────────────────
        private void Ensure()
        {
            if (_root != null) return;
            _root = new GameObject("TP_Ambience");
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _layers.Clear();
            Add("birds", Synth.Birds);
            Add("crickets", Synth.Crickets);
            Add("waves", Synth.Waves);
            Add("wind", Synth.Wind);
            Add("music", Synth.Pad);
        }

        private void Add(string name, Func<AudioClip> make)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            var src = go.AddComponent<AudioSource>();
            src.loop = true;
            src.spatialBlend = 0f;
            src.volume = 0f;
            src.playOnAwake = false;
            _layers[name] = new Layer { Src = src, Make = make };
        }

        // indoors = anything but a player within 12 m above you
        private static bool Covered(Vector3 p)
        {
            RaycastHit[] hits = Physics.RaycastAll(p + Vector3.up * 0.3f, Vector3.up, 12f,
                ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in hits)
                if (h.collider != null && h.collider.GetComponentInParent<PlayerController>() == null)
                    return true;
            return false;
        }

        // beach = tagged "Beach" (or "Sand"), by tag or by name.
        private static bool IsBeach(Collider c)
        {
            if (c == null) return false;
            string tag = "";
            try { tag = c.tag; } catch { }
            string n = (c.name ?? "").ToLowerInvariant();
            return tag == "Beach" || tag == "Sand" || n.Contains("beach") || n.Contains("sand");
        }

        // eight points around you, down from above
        private void Scan(Transform me)
        {
            _indoor = Covered(me.position);
            int on = 0, tested = 0;
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                float r = (i % 2 == 0) ? 6f : 12f;
                Vector3 p = me.position + new Vector3(Mathf.Cos(a) * r, 3f, Mathf.Sin(a) * r);
                tested++;
                RaycastHit h;
                if (Physics.Raycast(p, Vector3.down, out h, 12f, ~0, QueryTriggerInteraction.Ignore)
                    && IsBeach(h.collider)) on++;
            }
            RaycastHit under;
            bool onBeach = Physics.Raycast(me.position + Vector3.up * 0.5f, Vector3.down, out under, 3f,
                ~0, QueryTriggerInteraction.Ignore) && IsBeach(under.collider);
            _beach = Mathf.Clamp01((float)on / tested * 1.4f + (onBeach ? 0.5f : 0f));
        }

        public override void Tick()
        {
            Transform me = Game.SelfTransform();
            // No player in the scene: fade every layer out, or do nothing before the layers exist.
            if (me == null)
            {
                if (_root != null)
                    foreach (Layer layer in _layers.Values) layer.Target = 0f;
                else return;
            }
            Ensure();

            // ── season feature ──
            string season = "off";
            string timeName = "off";
            string weather = "off";
            bool haveSeason = false;
            SeasonFeature sf = Plugin.Get<SeasonFeature>();
            if (sf != null && sf.Enabled.Value)
            {
                season = sf.CurrentName;
                timeName = sf.TimeName;
                weather = sf.WeatherName;
                haveSeason = true;
            }

            // ── time of day ──
            int hour = DateTime.Now.Hour;
            bool night = haveSeason && timeName != "off" ? timeName == "night" : (hour >= 21 || hour < 5);
            bool evening = haveSeason && timeName != "off" ? timeName == "evening" : (hour >= 18 && hour < 21);
            bool daytime = !night && !evening;

            // ── season ──
            if (season == "off")
            {
                int month = DateTime.Now.Month;
                season = month >= 3 && month <= 5 ? "spring" : month >= 6 && month <= 8
                    ? "summer" : month >= 9 && month <= 11 ? "autumn" : "winter";
            }

            // ── weather ──
            bool rain = weather == "rain";

            if (me != null && Time.unscaledTime > _nextScan)
            {
                _nextScan = Time.unscaledTime + 1.0f;
                Scan(me);
            }

            // ── targets ──
            float outdoor = _indoor ? 0.35f : 1f;
            float global = DndFeature.Active ? 0f : Master.Value;
            float birdsT = daytime && !rain && season != "winter"
                ? (season == "spring" ? 1f : 0.75f) : 0f;
            float cricketsT = (night || evening) && !rain && season != "winter"
                ? (season == "summer" ? 1f : 0.6f) : 0f;
            float windT = (season == "autumn" ? 0.5f : season == "winter" ? 0.55f : 0.15f)
                        * (weather == "rain" ? 1.4f : 1f);

            Set("birds", Birds.Value ? birdsT * BirdsVol.Value * global * outdoor : 0f);
            Set("crickets", Crickets.Value ? cricketsT * CricketsVol.Value * global * outdoor : 0f);
            Set("waves", Waves.Value ? _beach * WavesVol.Value * global * (_indoor ? 0.4f : 1f) : 0f);
            Set("wind", Wind.Value ? Mathf.Min(1f, windT) * WindVol.Value * global * outdoor : 0f);
            Set("music", Music.Value ? MusicVol.Value * global : 0f);

            if (me == null)
                foreach (Layer layer in _layers.Values) layer.Target = 0f;

            foreach (Layer layer in _layers.Values)
            {
                layer.Cur = Mathf.MoveTowards(layer.Cur, layer.Target, Time.unscaledDeltaTime * 0.35f);
                if (layer.Cur > 0.002f)
                {
                    if (layer.Src.clip == null) layer.Src.clip = layer.Make();
                    if (!layer.Src.isPlaying) { layer.Src.time = 0f; layer.Src.Play(); }
                    layer.Src.volume = layer.Cur;
                }
                else if (layer.Src.isPlaying) layer.Src.Pause();
            }
        }

        private void Set(string name, float v)
        {
            Layer l;
            if (_layers.TryGetValue(name, out l)) l.Target = Mathf.Clamp01(v);
        }

        private sealed class Layer
        {
            public AudioSource Src;
            public float Cur;
            public float Target;
            public Func<AudioClip> Make;
        }
    }
}
