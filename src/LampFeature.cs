/*
 * Finds street lamps in the scene by name and size. While it is dark, it shows a glow sprite and a
 * ground pool at each lamp near the player, and a point light at a few of the nearest ones. Tick
 * drives everything: it eases a shared darkness level toward DarkTarget, rescans on a timer, and
 * adjusts the lights at most four times a second. Lights the game already hangs on lamps are kept
 * in _own with their original settings, so they can be boosted at night and restored by day or on
 * disable. Every object built here lives under one root, which OnDisabled destroys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx.Configuration;

namespace TogetherPlus
{
    // Street lamps of the map that glow at dusk and at night.
    internal sealed class LampFeature : Feature
    {
        public override string Id { get { return "Lamps"; } }
        public override string Title { get { return "Map lamps"; } }
        public override string Description { get { return "The lamps of the map glow at dusk and at night."; } }

        public ConfigEntry<float> Strength;
        public ConfigEntry<float> Reach;

        /// <summary>
        /// Cap on lamps that get a real Light in one update pass; the remaining near lamps only
        /// show sprites.
        /// </summary>
        private const int MaxLightLamps = 8;

        private GameObject _root;
        private readonly List<Lamp> _lamps = new List<Lamp>();
        /// <summary>
        /// Instance ids of lamp pieces already turned into a Lamp, so rescans never add the same
        /// piece twice.
        /// </summary>
        private readonly HashSet<int> _known = new HashSet<int>();
        // bulbs that already belong to the game: enabled, intensity, range
        private readonly Dictionary<Light, float[]> _own = new Dictionary<Light, float[]>();
        /// <summary>
        /// Smoothed darkness from 0 to 1, moved toward DarkTarget by 1/5 per second, so a full
        /// swing takes five seconds.
        /// </summary>
        private float _dark;
        private float _nextScan;
        private float _nextUpdate;
        /// <summary>
        /// The first scan always logs a summary; later scans log only when they add lamps.
        /// </summary>
        private bool _logged;
        private float _nextOwn;
        private bool _ownLogged;

        private sealed class Lamp
        {
            public Vector3 Top;
            public Vector3 Ground;
            public Light L;
            public GameObject Glow;
            public GameObject Pool;
            public Material GlowMat;
            public Material PoolMat;
            /// <summary>
            /// True when the lamp piece already carries a non-directional Light of its own; such
            /// lamps get glow and pool but never the extra light.
            /// </summary>
            public bool Own;
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            Strength = BindRange(cfg, "Strength", 1f, 0f, 2f, "How strong the light of the map lamps is.");
            Reach = BindRange(cfg, "ReachMeters", 140f, 40f, 400f, "Only lamps this close to you are lit.");
        }

        public override void OnDisabled()
        {
            // Puts each remembered game light back to its saved enabled state, intensity and
            // range.
            foreach (KeyValuePair<Light, float[]> kv in _own)
            {
                if (kv.Key == null) continue;
                kv.Key.enabled = kv.Value[0] > 0.5f;
                kv.Key.intensity = kv.Value[1];
                kv.Key.range = kv.Value[2];
            }
            foreach (Lamp l in _lamps)
            {
                // These are the per-lamp material copies made in Build; destroying the root alone
                // would leave them behind.
                if (l.GlowMat != null) UnityEngine.Object.Destroy(l.GlowMat);
                if (l.PoolMat != null) UnityEngine.Object.Destroy(l.PoolMat);
            }
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _lamps.Clear();
            _known.Clear();
            // Resetting _dark makes the lamps fade in again from zero when the feature comes back.
            _dark = 0f;
        }

        // 1 at night, 0 in daylight, with evening in between. Without a
        // calendar time the real clock decides.
        internal static float DarkTarget()
        {
            // With no SeasonFeature, or with it disabled, time becomes "off"; like any unknown
            // name, it falls through to the clock.
            SeasonFeature cal = Plugin.Get<SeasonFeature>();
            string time = cal != null && cal.Enabled.Value ? cal.TimeName : "off";
            if (time == "night") return 1f;
            if (time == "evening") return 0.7f;
            if (time == "morning" || time == "day") return 0f;
            // Example: 22:00 gives 1, 19:00 gives 0.6, and both 05:00 and 12:00 give 0.
            int h = DateTime.Now.Hour;
            return h >= 21 || h < 5 ? 1f : h >= 18 && h < 21 ? 0.6f : 0f;
        }

        private static readonly string[] Words =
        {
            "streetlamp", "lamppost", "lamp_post", "lamp", "lantern", "streetlight",
            "street_light", "lightpost", "light_post", "laterne", "light"
        };

        private static bool Matches(string n)
        {
            // The test is a case-insensitive substring match where exclusions win, so "LampDoor"
            // is rejected and "StreetLamp_02" passes.
            if (string.IsNullOrEmpty(n)) return false;
            n = n.ToLowerInvariant();
            // poles, beams, the lighthouse and doors are not the street lamps
            // we are after
            if (n.Contains("roadpole") || n.Contains("poledeck") || n.Contains("beam") ||
                n.Contains("lighthouse") || n.Contains("door")) return false;
            // never our own objects, nor props that only share a word
            if (n.StartsWith("tp_") || n.Contains("togetherplus") || n.Contains("lightmap") ||
                n.Contains("lamb") || n.Contains("sunlight") || n.Contains("spotlight") ||
                n.Contains("signpost") || n.Contains("mailbox") || n.Contains("fence") || n.Contains("flag")) return false;
            for (int i = 0; i < Words.Length; i++)
                if (n.Contains(Words[i])) return true;
            return false;
        }

        private void Scan()
        {
            // Without a local player transform, the scan is skipped and retried at the next scan
            // time.
            Transform me = Game.SelfTransform();
            if (me == null) return;
            List<string> newly = new List<string>();
            try
            {
                // Only the parts with a real renderer count as lamps.
                Dictionary<int, Bounds> part = new Dictionary<int, Bounds>();
                Dictionary<int, Transform> partTransform = new Dictionary<int, Transform>();
                foreach (MeshRenderer r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
                {
                    if (r == null || !r.enabled) continue;
                    Transform piece = null;
                    Transform t = r.transform;
                    // Checks the renderer and up to three parents; the first matching name becomes
                    // the piece, so several meshes under one lamp share a single id.
                    for (int up = 0; up < 4 && t != null; up++, t = t.parent)
                    {
                        if (!Matches(t.name)) continue;
                        piece = t;
                        break;
                    }
                    if (piece == null)
                    {
                        // the mesh object itself often carries a different name
                        // than the lamp it belongs to
                        MeshFilter mf = r.GetComponent<MeshFilter>();
                        if (mf != null && mf.sharedMesh != null && Matches(mf.sharedMesh.name))
                            piece = r.transform;
                    }
                    if (piece == null) continue;
                    // everything our own mod built
                    if (piece.root != null && piece.root.name.StartsWith("TP_")) continue;
                    int id = piece.GetInstanceID();
                    Bounds b;
                    if (part.TryGetValue(id, out b)) b.Encapsulate(r.bounds);
                    else { b = r.bounds; partTransform[id] = piece; }
                    // Bounds is a struct, so the merged copy must be written back into the
                    // dictionary.
                    part[id] = b;
                }
                foreach (KeyValuePair<int, Bounds> kv in part)
                {
                    Bounds b = kv.Value;
                    // Small props and bulb casings are not the column we need.
                    if (b.size.y < 1.3f || Mathf.Max(b.size.x, b.size.z) > 1.8f) continue;
                    if (_known.Contains(kv.Key)) continue;
                    _known.Add(kv.Key);
                    // Example: bounds from y=0 to y=5 give a top at 4.5 and a ground point at
                    // 0.05.
                    Vector3 top = new Vector3(b.center.x, b.min.y + b.size.y * 0.9f, b.center.z);
                    Vector3 ground = new Vector3(b.center.x, b.min.y + 0.05f, b.center.z);
                    bool own = false;
                    // Inactive children are included, so even a disabled game light marks the lamp
                    // as Own.
                    foreach (Light lt in partTransform[kv.Key].GetComponentsInChildren<Light>(true))
                        if (lt != null && lt.type != LightType.Directional) own = true;
                    _lamps.Add(new Lamp { Top = top, Ground = ground, Own = own });
                    if (newly.Count < 6) newly.Add(partTransform[kv.Key].name);
                }
            }
            catch (Exception ex)
            {
                // An exception keeps whatever lamps were added before it.
                Plugin.Log.LogDebug("Lamp scan failed: " + ex.Message);
            }
            // Runs only before _logged is first set, so the candidate dump happens at most once,
            // on an empty first scan.
            if (!_logged && _lamps.Count == 0) LogCandidates();
            if (!_logged || newly.Count > 0)
            {
                _logged = true;
                Plugin.Log.LogInfo("Map lamps: " + _lamps.Count + " known" +
                    (newly.Count > 0 ? ", new e.g. " + string.Join(", ", newly.ToArray()) : ""));
            }
        }

        // Logs the tall slim objects in the scene so the real lamp names can
        // be read from the game itself.
        private void LogCandidates()
        {
            try
            {
                Dictionary<string, int> shown = new Dictionary<string, int>();
                foreach (MeshRenderer r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
                {
                    if (r == null || !r.enabled) continue;
                    Bounds b = r.bounds;
                    // Only renderers between 1.8 and 8 m tall and at most 0.9 m wide are counted,
                    // keyed as parent/name unless the object is itself a root; the 14 most
                    // frequent names are logged.
                    if (b.size.y < 1.8f || b.size.y > 8f || Mathf.Max(b.size.x, b.size.z) > 0.9f) continue;
                    string n = r.transform.root != r.transform
                        ? r.transform.parent.name + "/" + r.name : r.name;
                    int c; shown.TryGetValue(n, out c); shown[n] = c + 1;
                }
                Plugin.Log.LogInfo("Lamp candidates (tall slim objects): " + string.Join("; ",
                    shown.OrderByDescending(k => k.Value).Take(14).Select(k => k.Key + " x" + k.Value).ToArray()));
            }
            catch { }
        }

        // Lights the game already places on lamps: brighter while it is dark,
        // back to their own settings by day.
        private void OwnLights(float k)
        {
            // Every 20 seconds, looks through all loaded Lights, inactive ones included, and
            // records new ones; values already stored are never overwritten, so originals survive
            // later boosts.
            if (Time.unscaledTime >= _nextOwn)
            {
                _nextOwn = Time.unscaledTime + 20f;
                try
                {
                    foreach (Light lt in Resources.FindObjectsOfTypeAll<Light>())
                    {
                        // An invalid scene marks a prefab or asset rather than a placed object.
                        if (lt == null || !lt.gameObject.scene.IsValid() || lt.type == LightType.Directional) continue;
                        if (_own.ContainsKey(lt)) continue;
                        if (lt.transform.root.name.StartsWith("TP_") ||
                            lt.gameObject.name.StartsWith("TP_")) continue;
                        bool ours = false;
                        // A light belongs to a lamp if its own name or any ancestor's name
                        // matches.
                        for (Transform t = lt.transform; t != null && !ours; t = t.parent) ours = Matches(t.name);
                        if (ours) _own[lt] = new[] { lt.enabled ? 1f : 0f, lt.intensity, lt.range };
                    }
                    if (!_ownLogged)
                    {
                        _ownLogged = true;
                        Plugin.Log.LogInfo("Map lamps: game lights found = " + _own.Count +
                            (_own.Count > 0 ? ", e.g. " + string.Join(", ", _own.Keys.Where(x => x != null).Take(4).Select(x => x.transform.parent != null
                                ? x.transform.parent.name + "/" + x.name : x.name).ToArray()) : ""));
                    }
                }
                catch { }
            }
            foreach (KeyValuePair<Light, float[]> kv in _own)
            {
                Light lt = kv.Key;
                if (lt == null) continue;
                // Example: an original intensity of 1 with k=0.5 gives max(1, 2.2) × 0.5 = 1.1; k
                // is clamped to 1 for intensity, and range becomes at least 11 without scaling.
                bool up = k > 0.05f;
                if (up)
                {
                    lt.enabled = true;
                    lt.intensity = Mathf.Max(kv.Value[1], 2.2f) * Mathf.Clamp01(k);
                    lt.range = Mathf.Max(kv.Value[2], 11f);
                }
                else
                {
                    // Below the threshold, the exact saved values are written back on every
                    // update.
                    lt.enabled = kv.Value[0] > 0.5f;
                    lt.intensity = kv.Value[1];
                    lt.range = kv.Value[2];
                }
            }
        }

        private void Build(Lamp l)
        {
            // The root is created on first need and is kept across scene loads, so built lamps
            // outlive a scene change.
            if (_root == null)
            {
                _root = new GameObject("TP_MapLamps");
                UnityEngine.Object.DontDestroyOnLoad(_root);
            }
            GameObject lightObj = new GameObject("Light");
            lightObj.layer = 2; // Ignore Raycast: must not block the local player at all
            lightObj.transform.SetParent(_root.transform, false);
            lightObj.transform.position = l.Top;
            Light light = lightObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.76f, 0.44f);
            light.range = 9.5f;
            light.shadows = LightShadows.None;
            light.intensity = 0f;
            light.enabled = false;
            l.L = light;
            l.Glow = Gfx.GlowSprite(_root.transform, l.Top, 2.2f, new Color(1f, 0.74f, 0.40f, 0f), 0f);
            l.Pool = Gfx.LightPool(_root.transform, l.Ground, 4.2f, new Color(1f, 0.72f, 0.38f, 0f), 0f);
            // Renderer.material returns a per-renderer copy, so later color changes affect only
            // this lamp.
            l.GlowMat = l.Glow.GetComponent<Renderer>().material;
            l.PoolMat = l.Pool.GetComponent<Renderer>().material;
        }

        public override void Tick()
        {
            float target = DarkTarget();
            // Example: at 60 fps, one step is about 0.0033.
            float step = Time.unscaledDeltaTime * (1f / 5f);
            _dark = Mathf.MoveTowards(_dark, target, step);
            if (Time.unscaledTime >= _nextScan)
            {
                // Rescans every 8 s while no lamp is known and every 25 s otherwise, but only when
                // darkness is wanted or the list is empty.
                _nextScan = Time.unscaledTime + (_lamps.Count == 0 ? 8f : 25f);
                if (target > 0f || _lamps.Count == 0) Scan();
            }
            if (Time.unscaledTime < _nextUpdate) return;
            _nextUpdate = Time.unscaledTime + 0.25f;
            // Game lights are adjusted even when no player transform is available.
            OwnLights(_dark * Strength.Value);
            Transform me = Game.SelfTransform();
            if (me == null || _lamps.Count == 0) return;
            // Distances are compared squared; the default reach of 140 m gives 19600.
            float reach = Reach.Value * Reach.Value;
            float amount = _dark * Strength.Value;
            // nearest lamps first, and only a few of them carry a real light
            List<Lamp> order = _lamps.OrderBy(x => (x.Top - me.position).sqrMagnitude).ToList();
            int shown = 0;
            foreach (Lamp l in order)
            {
                // Once _dark drops to 0.02 every lamp counts as far and is hidden; lamps never
                // built have no Glow and are left alone.
                bool near = (l.Top - me.position).sqrMagnitude < reach && _dark > 0.02f;
                if (!near)
                {
                    if (l.Glow != null)
                    {
                        l.Glow.SetActive(false);
                        l.Pool.SetActive(false);
                        if (l.L != null) l.L.enabled = false;
                    }
                    continue;
                }
                // A lamp's objects are built the first time it comes near.
                if (l.L == null) Build(l);
                l.Glow.SetActive(true);
                l.Pool.SetActive(true);
                float glow = Mathf.Clamp01(amount);
                l.GlowMat.color = new Color(1f, 0.74f, 0.40f, 0.32f * glow);
                l.PoolMat.color = new Color(1f, 0.72f, 0.38f, 0f);
                // A real light needs no game light on the lamp, fewer than eight lit so far in
                // this pass, and a distance under 45 m.
                bool lit = !l.Own && shown < MaxLightLamps && (l.Top - me.position).sqrMagnitude < 45f * 45f;
                l.L.enabled = lit;
                // Intensity uses the unclamped amount, so Strength 2 in full dark gives 3, while
                // glow alpha stops at 0.32.
                l.L.intensity = 1.5f * amount;
                if (lit) shown++;
            }
        }
    }
}
