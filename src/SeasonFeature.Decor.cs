/*
 * Adds the season decorations to SeasonFeature. It binds their settings, parses and applies
 * weather commands, and places flowers, pumpkins and snowmen near the player. DecorTick runs every
 * tick and calls each season's tick or clear routine. FlowerTick and SnowmanTick both go through
 * DecoStep, which splits the ground into 16x16m cells, hashes each cell's coordinates to decide
 * whether it holds an object and where, and records this in _cellBusy and _cellOf.
 * RemoveNearestRandom writes removed cell keys into the RemovedDeco config string. Removed() reads
 * them back, and RestoreRemovedDeco wipes them so those cells can be rolled again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TogetherPlus
{
    internal sealed partial class SeasonFeature : Feature
    {
        /// <summary>
        /// Binds the decoration settings in this feature's section. RemovedDeco holds a
        /// comma-separated list of packed cell keys, which Removed() parses and SaveRemoved()
        /// writes.
        /// </summary>
        private void BindDecor(ConfigFile cfg)
        {
            var F = Plugin.Sec(Title);
            // DecoDensity scales only the pumpkin and snowman roll chance in DecoStep, within 0.3
            // to 4.
            DecoDensity = BindRange(cfg, "DecorDensity", 2.2f, 0.3f, 4f,
                "How many random pumpkins and snowmen there are (1 = the old amount). Hills get some too.");
            RemovedDeco = cfg.Bind(F, "RemovedDecor", "", new ConfigDescription(
                "Internal: random pumpkins / snowmen you removed with \"Remove nearest\". Clear this to get them back.", null, Array.Empty<object>()));

            // Settings that no longer live in this config are still read; these spare bindings keep them
            // out of the real file.
            var spare = new ConfigFile(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tp_unused.cfg"), false);
            Rain = spare.Bind("x", "Rain", false);
            Rainbow = spare.Bind("x", "Rainbow", false);
            WeatherSound = spare.Bind("x", "WeatherSound", false);
            WeatherVolume = spare.Bind("x", "WeatherVolume", 0f);
            Puddles = spare.Bind("x", "Puddles", false);
            // WindStrength is bound on the real file, unlike the four spare bindings just above
            // it.
            WindStrength = BindRange(cfg, "LeafWind", 0.6f, 0f, 1f, "Autumn: how strongly the wind blows the leaves in one direction.");

            // This rebinds Puddles on the real file, so the field ends up holding this entry
            // rather than the spare one.
            Puddles = Bind(cfg, "Puddles", true, "Rain: puddles with ripples on flat ground.");
            Flowers = Bind(cfg, "Flowers", true, "Spring: flowers on the ground.");
            // AcceptableValueRange keeps the count within 0..60; DecoStep receives it as the
            // target object count.
            FlowerPatches = cfg.Bind(F, "FlowerPatches", 22, new ConfigDescription(
                "Spring: number of flower patches around you.", new AcceptableValueRange<int>(0, 60), Array.Empty<object>()));
            Snowmen = Bind(cfg, "Snowmen", true, "Winter: a few snowmen.");
            SnowmanCount = cfg.Bind(F, "SnowmanCount", 8, new ConfigDescription(
                "Winter: number of snowmen around you.", new AcceptableValueRange<int>(0, 12), Array.Empty<object>()));
            Icicles = Bind(cfg, "Icicles", true, "Winter: icicles under roof edges.");
            ButterflyCount = cfg.Bind(F, "Butterflies", 10, new ConfigDescription(
                "Summer: number of butterflies.", new AcceptableValueRange<int>(0, 30), Array.Empty<object>()));
            SunRays = Bind(cfg, "SunRays", true, "Summer: soft rays of sunlight.");
            StarsAndMoon = Bind(cfg, "StarsAndMoon", true, "Night: starry sky and a moon.");
        }

        public string WeatherName => "off";

        public static string ParseWeather(string input)
        {
            // Null becomes an empty string, then the input is trimmed and lower-cased before
            // matching, so " Regen " gives "Rain". Anything unlisted falls through to null.
            switch ((input ?? "").Trim().ToLowerInvariant())
            {
                case "off": case "aus": case "clear": case "sun": return "Off";
                case "on": case "an": case "rain": case "regen": return "Rain";
            }
            return null;
        }

        /// <summary>
        /// Turns local rain on or off and drops any override taken from the host. It also enables
        /// the whole feature, because otherwise the change would not show.
        /// </summary>
        public void SetRain(bool on)
        {
            Rain.Value = on;
            _hostWeather = null;
            if (!Enabled.Value) Enabled.Value = true;
            // Only the host broadcasts, and only when lobby broadcasting is on. The message is
            // "V|" followed by WeatherName.
            if (GtNet.IsHost && BroadcastToLobby.Value) GtNet.Send("V|" + WeatherName);
        }

        /// <summary>
        /// Ignored unless FollowHost is set, and names that ParseWeather cannot read are dropped.
        /// "Off" clears the override without a message, while any other result is stored and
        /// announced for 3.2 seconds.
        /// </summary>
        public void OnHostWeather(string name)
        {
            if (!FollowHost.Value) return;
            var c = ParseWeather(name);
            if (c == null) return;
            if (c == "Off") { _hostWeather = null; return; }
            _hostWeather = c;
            Game.Say("The host set the weather: " + c, 3.2f);
        }

        #region Shared

        private Material LitMat(Color c)
        {
            // Returns null when MakeMat finds no usable lit shader, so callers must check for
            // null.
            var m = MakeMat(LitShaders, out _);
            if (m == null) return null;

            Texture2D tex;
            // Keeps one 2x2 texture per colour in _solid. Unity's null check also catches a cached
            // texture that has been destroyed, which is then rebuilt.
            if (!_solid.TryGetValue(c, out tex) || tex == null)
            {
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                tex.SetPixels(new[] { c, c, c, c });
                tex.Apply();
                _solid[c] = tex;
            }

            m.mainTexture = tex;
            // The tint is set to white so that the colour comes only from the solid texture.
            SetCol(m, Color.white);
            // Each property is set only if the shader has it, because different render pipelines
            // expose different properties. A _Cull value of 0 turns culling off, so both faces are
            // drawn.
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
            if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 0f);     // URP/HDRP: opaque
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.2f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.2f);
            // Queue 2000 is Unity's Geometry queue, which is where opaque objects draw.
            m.renderQueue = 2000;
            return m;
        }

        private Material AlphaMat(Texture2D tex, int queue)
        {
            // The texture is assigned only when both the material and the texture exist. A null
            // from FlatMat is passed back to the caller.
            var m = FlatMat(queue);
            if (m != null && tex != null) m.mainTexture = tex;
            return m;
        }

        /// <summary>
        /// Uniform float in [a, b). For example, Rand(r, 0, 360) gives a random yaw.
        /// </summary>
        private static float Rand(System.Random r, float a, float b) { return a + (float)r.NextDouble() * (b - a); }

        // Small integer hash -> deterministic chunk contents.
        private static uint H32(int x, int z, int salt)
        {
            // The three prime multipliers mix the cell coordinates and the salt; int overflow
            // wraps in C#'s default unchecked context. The shift-multiply steps after that spread
            // every input bit across the result, so the same cell and salt always give the same
            // hash.
            uint v = (uint)(x * 73856093 ^ z * 19349663 ^ salt * 83492791);
            v ^= v >> 15; v *= 0x85ebca77U; v ^= v >> 13; v *= 0xc2b2ae3dU; v ^= v >> 16;
            return v;
        }

        /// <summary>
        /// Takes one byte of the hash starting at bit `shift` and maps it to [0, 1]. For example,
        /// 0xFF gives 1 and 0x80 gives about 0.502. DecoStep reads bytes 0, 8 and 16 for the roll,
        /// the x offset and the z offset.
        /// </summary>
        private static float F(uint h, int shift) { return ((h >> shift) & 0xFFu) / 255f; }

        private HashSet<long> Removed()
        {
            // The cached set is reused while the config string still matches the one last parsed.
            // An edited or cleared string forces a fresh parse.
            if (_removed != null && _removedSrc == RemovedDeco.Value) return _removed;
            _removedSrc = RemovedDeco.Value;
            _removed = new HashSet<long>();
            // Empty tokens and tokens that are not numbers are skipped, and duplicates collapse in
            // the set.
            foreach (var s in (_removedSrc ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (long.TryParse(s, out var v)) _removed.Add(v);
            return _removed;
        }

        private void SaveRemoved()
        {
            var set = Removed();
            RemovedDeco.Value = string.Join(",", set.Select(v => v.ToString()).ToArray());
            // Recording the written string keeps the next Removed() call from re-parsing a set it
            // already holds.
            _removedSrc = RemovedDeco.Value;
        }

        public void RestoreRemovedDeco()
        {
            // Clearing the string and the cache makes Removed() return an empty set. ClearList
            // then empties _cellBusy, so the next DecoStep rolls every cell again and puts the
            // objects back where they were.
            RemovedDeco.Value = "";
            _removed = null;
            ClearList(_pumpkins); ClearList(_snowmen);
            Game.Say("Removed pumpkins and snowmen are back.", 3.2f);
        }

        // Removes the closest pumpkin or snowman (what the "Remove nearest" button aims at). Returns its
        // distance, or -1 if nothing's close.
        private float RemoveNearestRandom(bool apply)
        {
            // When apply is false this only measures the distance, which lets a caller preview the
            // target.
            var me = Game.SelfTransform();
            if (me == null) return -1f;
            GameObject best = null;
            // This value is a squared distance, so only objects closer than 6m are considered.
            float bd = 36f;
            foreach (var list in new[] { _pumpkins, _snowmen })
                foreach (var o in list)
                {
                    if (o == null) continue;
                    float d = (o.transform.position - me.position).sqrMagnitude;
                    if (d < bd) { bd = d; best = o; }
                }
            if (best == null) return -1f;
            if (apply)
            {
                // Objects that have a cell key are remembered in RemovedDeco, so the cell stays
                // empty after reloads too. Objects without a key are simply destroyed.
                if (_cellOf.TryGetValue(best, out long key))
                {
                    Removed().Add(key); _cellOf.Remove(best); SaveRemoved();
                    _cellBusy.Add(key);             // stays gone for good, and nothing refills the cell
                }
                _pumpkins.Remove(best); _snowmen.Remove(best);
                Object.Destroy(best);
            }
            // bd now holds the winner's squared distance, so its square root is the distance in
            // metres.
            return Mathf.Sqrt(bd);
        }

        // One tick of the random-decoration system: every 16x16m cell around the player rolls its own dice
        // once; a cell that wins gets one object somewhere in it (its position is derived from the cell's
        // coordinates, so one that was cleared comes back in the same place), and movement alone never moves
        // those. `list` is one of _pumpkins / _snowmen / _drifts / _flowers (its identity tells what this is),
        // `minD` and `maxD` (scaled by 3) bound the ring that is filled, `keep` (scaled by 3) the radius at which
        // a placed one (and its cell's roll) lets go, `make` builds the object on the ground hit.
        private void DecoStep(List<GameObject> list, int max, Transform me, float unit, float minD, float maxD, float keep, float spacing, float trailR, int perFrame,
            Func<RaycastHit, GameObject> make)
        {
            Vector3 mp = me.position;
            RecordTrail(mp);
            // The kind value salts both the hash and the cell key. The same cell therefore gives
            // independent results for each list and never clashes with another kind's busy mark.
            int kind = ReferenceEquals(list, _pumpkins) ? 11 : ReferenceEquals(list, _snowmen) ? 23 : ReferenceEquals(list, _drifts) ? 41 : 37; // flowers = 37
            // Only pumpkins and snowmen get colliders from AddBody.
            bool body = kind != 37 && kind != 41;

            float dmax = maxD * 3f;
            float keepCell = keep * 3f;
            // The loop runs backwards so that RemoveAt does not skip entries. Anything farther
            // than keepCell, or already destroyed, is dropped from the list.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var o = list[i];
                if (o != null && (o.transform.position - mp).sqrMagnitude <= keepCell * keepCell) continue;
                if (o != null && _cellOf.TryGetValue(o, out long vacated))
                {
                    _cellBusy.Remove(vacated);   // later steps can run this cell again
                    _cellOf.Remove(o);
                }
                if (o != null) Object.Destroy(o);
                list.RemoveAt(i);
            }

            // the density knob scales how many of the cells win at all (pumpkins and snowmen only); the checks
            // after the roll decide whether a won cell keeps its object
            float wide = list == _pumpkins ? 3f : list == _snowmen ? 6f : list == _drifts ? 5f : 1f;
            // π·dmax²/256 is the number of 16m cells inside the outer ring, so max divided by it
            // is the share of cells needed to hold max objects. The `wide` factor makes up for
            // cells whose placement is later rejected. For example, snowmen have max 8 and dmax
            // 72, covering about 63.6 cells; 8/63.6 × 6 × 2.2 ≈ 1.66, which is clamped to 1.
            // Flowers have max 22 and dmax 60, covering about 44.2 cells, which gives about 0.50.
            float mix = Mathf.Clamp01(max / (Mathf.PI * dmax * dmax / 256f) * wide * ((kind == 11 || kind == 23) ? DecoDensity.Value : 1f));
            var removed = Removed();
            // Covers the square of cells around the outer disc. For example, with x = 10 and dmax
            // = 60, floor(-50/16) = -4 and floor(70/16) = 4, so cx runs from -4 to 4.
            int cx0 = Mathf.FloorToInt((mp.x - dmax) / 16f), cx1 = Mathf.FloorToInt((mp.x + dmax) / 16f);
            int cz0 = Mathf.FloorToInt((mp.z - dmax) / 16f), cz1 = Mathf.FloorToInt((mp.z + dmax) / 16f);
            int made = 0;
            // Both loops stop once perFrame objects have been made. The remaining cells are
            // reached on later ticks, because they are still not busy.
            for (int cz = cz0; cz <= cz1 && made < perFrame; cz++)
                for (int cx = cx0; cx <= cx1 && made < perFrame; cx++)
                {
                    // Packs cx into the high 32 bits, cz (as uint) into the low 32 bits, and the
                    // kind into the top bits. The same layout is stored in RemovedDeco.
                    long key = ((long)cx << 32) ^ (uint)cz ^ ((long)kind << 58);
                    if (_cellBusy.Contains(key)) continue;
                    if (removed.Contains(key)) { _cellBusy.Add(key); continue; }   // one they removed stays gone
                    var hh = H32(cx, cz, kind);
                    // A failed roll marks the cell busy. It is only tried again after ClearList
                    // empties _cellBusy.
                    if (F(hh, 0) > mix) { _cellBusy.Add(key); continue; }          // rolled nothing this time
                    // The object is kept within the middle 70% of its cell, 0.15 to 0.85 of 16m.
                    // For example, cx = 2 with byte value 0.5 gives (2 + 0.15 + 0.35) × 16 = 40.
                    var w = new Vector3((cx + 0.15f + 0.7f * F(hh, 8)) * 16f, 0f, (cz + 0.15f + 0.7f * F(hh, 16)) * 16f);
                    float dxw = w.x - mp.x, dzw = w.z - mp.z;
                    // minD is compared unscaled and dmax scaled. A cell outside the ring is not
                    // marked busy, so it is tested again as the player moves.
                    if (dxw * dxw + dzw * dzw > dmax * dmax || dxw * dxw + dzw * dzw < minD * minD) continue; // wrong ring
                    // The cell is marked busy before the ground checks. A spot that fails them
                    // stays empty until _cellBusy is cleared, instead of being raycast every tick.
                    _cellBusy.Add(key);
                    var from = new Vector3(w.x, mp.y + 25f, w.z);
                    // The ray starts 25m above the player and runs 80m down, so it finds ground
                    // between 25m above and 55m below the player.
                    if (!Raycast(from, Vector3.down, 80f, out var hit)) continue;
                    // normal.y is the cosine of the slope. A limit of 0.8 allows about 37°, and
                    // 0.93 allows about 22°.
                    if (hit.normal.y < (kind == 11 || kind == 23 ? 0.8f : 0.93f)) continue; // pumpkins and snowmen take gentle slopes; the rest need flatter ground
                    if (Covered(hit.point) || !SurfaceOk(hit) || IsWater(hit) || Blocked(hit, unit)) continue;
                    // Anchor takes the hit by ref, so it can replace the point that is used from
                    // here on.
                    if ((kind == 11 || kind == 41) && !Anchor(ref hit, unit)) continue;       // pumpkins + drifts sit by things
                    if (kind == 23 && !OpenSpot(hit, unit)) continue;                        // snowmen want room around
                    if (kind != 37 && kind != 41 && NearTrail(hit.point, 1.8f)) continue;    // the player's route stays clear
                    if (kind == 11 || kind == 23)                   // sink a little into slopes
                    {
                        if (hit.normal.y < 0.97f)
                        {
                            // tSl is the tangent of the slope. At normal.y 0.9 it is about 0.484,
                            // which sinks the object by about 0.19 units. The 0.8 limit caps the
                            // tangent at 0.75, so the 0.7-unit cap is never reached.
                            float tSl = Mathf.Sqrt(1f - hit.normal.y * hit.normal.y) / hit.normal.y;
                            hit.point -= Vector3.up * Mathf.Min(unit * 0.7f, unit * 0.4f * tSl);
                        }
                    }

                    // If make returns null the cell stays busy but empty. Otherwise _cellOf links
                    // the object to its key, so the cell can be released later or written to
                    // RemovedDeco.
                    var go = make(hit);
                    if (go == null) continue;
                    if (body) AddBody(go);
                    list.Add(go);
                    _cellOf[go] = key;
                    made++;
                }
        }

        // Solid pumpkins/snowmen: a box collider from the mesh's bounds (snowmen get a fixed 1x1 footprint),
        // on the Ignore Raycast layer.
        private static void AddBody(GameObject go)
        {
            // Any exception is swallowed, so a failed collider still leaves the object placed.
            // Objects without a mesh get no collider.
            try {
            var mf = go.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return;
            var b = mf.sharedMesh.bounds;
            var bc = go.AddComponent<BoxCollider>();
            bc.center = b.center;
            bool moves = go.name == "TP_Snowman";
            // The snowman footprint is 1x1 in local units, so it grows with the object's scale.
            // Other objects get 85% of the mesh's width and depth.
            bc.size = new Vector3(moves ? 1f : b.size.x * 0.85f, b.size.y, moves ? 1f : b.size.z * 0.85f);
            // Layer 2 is Unity's built-in Ignore Raycast layer. It is applied to direct children
            // too.
            go.layer = 2;
            foreach (Transform ch in go.transform) ch.gameObject.layer = 2;
            } catch (Exception) { }
        }

        private void ClearList(List<GameObject> l)
        {
            // Returning early on an empty list keeps _cellBusy intact. DecorTick calls this every
            // tick for lists that are not in use.
            if (l.Count == 0) return;
            // This wipes the busy marks of every kind, not just this list's, so all cells are
            // rolled again on their next step.
            _cellBusy.Clear();   // the next decoration step re-derives it
            foreach (var o in l) if (o != null) _cellOf.Remove(o);
            foreach (var o in l) if (o != null) Object.Destroy(o);
            l.Clear();
        }

        private void DecorTick(string season, string tod, string wx)
        {
            var me = Game.SelfTransform();
            if (me == null) return;
            // Height, world root and layout are updated first, because the ticks below read _curH
            // and parent objects under _world.
            _curH = PlayerHeight(me);
            EnsureWorld();
            LayoutSync();

            bool day = tod != "night";

            if (season == "spring" && Flowers.Value && FlowerPatches.Value > 0) FlowerTick(me);
            else ClearList(_flowers);

            // A custom snowman from the editor takes precedence over the built-in SnowmanTick. The
            // list is cleared only when neither path runs.
            if (season == "winter" && Snowmen.Value && UseCustom("snowman")) CustomSnowmen(me);  // the editor's snowman wins
            else if (season == "winter" && Snowmen.Value && SnowmanCount.Value > 0) SnowmanTick(me);
            else ClearList(_snowmen);

            // Drifts are cleared on every tick here.
            ClearList(_drifts);

            if (!(season == "winter" && Icicles.Value)) IcicleClear();
            // Butterflies and sun rays need summer, daytime and weather "off". Otherwise their
            // clear routine runs on every tick.
            if (season == "summer" && day && wx == "off" && ButterflyCount.Value > 0) FlyTick(me); else FlyClear();
            if (season == "summer" && day && wx == "off" && SunRays.Value) RayTick(); else RayClear();
            PuddleTick(me, wx == "rain" && Puddles.Value, tod);
            ExtrasTick(me, season, tod, wx);

            // The sky is shown only at night in clear weather.
            SkyTick(tod == "night" && wx == "off" && StarsAndMoon.Value);
        }

        private void DecorTeardown()
        {
            // Destroys the decoration lists and every effect that DecorTick can create.
            ClearList(_flowers); ClearList(_snowmen); ClearList(_drifts);
            IcicleClear(); FlyClear(); RayClear(); PuddleClear(); SkyClear();
            ExtrasTeardown();
        }

        #endregion

        #region Flowers

        private void BuildFlowerAssets()
        {
            // The mesh is about 1 unit tall, with the flower head at y = 1. FlowerTick scales each
            // flower by _curH × 0.17.
            var mb = new MB(3);                                       // surfaces: 0 petals, 1 stalk, 2 centre
            mb.Tube(1, Vector3.zero, new Vector3(0f, 0.95f, 0f), 0.035f, 0.025f, 5);
            mb.Ellipsoid(1, new Vector3(0.09f, 0.32f, 0f), new Vector3(0.10f, 0.022f, 0.04f),
                Quaternion.Euler(0f, 0f, 28f), 6, 4);
            mb.Ellipsoid(1, new Vector3(-0.09f, 0.50f, 0.02f), new Vector3(0.10f, 0.022f, 0.04f),
                Quaternion.Euler(0f, 0f, -28f), 6, 4);
            // Seven petals are spaced 360/7 degrees apart, 0.17 out from the stem, and each is
            // tipped 14° out of the horizontal.
            for (int i = 0; i < 7; i++)
            {
                float a = 360f * i / 7f;
                var dir = new Vector3(Mathf.Cos(a * Mathf.Deg2Rad), 0f, Mathf.Sin(a * Mathf.Deg2Rad));
                mb.Ellipsoid(0, new Vector3(0f, 1.00f, 0f) + dir * 0.17f, new Vector3(0.20f, 0.04f, 0.09f),
                    Quaternion.AngleAxis(-a, Vector3.up) * Quaternion.AngleAxis(14f, Vector3.forward), 8, 5);
            }
            mb.Ellipsoid(2, new Vector3(0f, 1.03f, 0f), new Vector3(0.09f, 0.06f, 0.09f), Quaternion.identity, 8, 5);
            _flowerMesh = mb.ToMesh("TP_Flower");

            // The material order matches the surface indices, so each flower takes one petal
            // material plus the shared leaf and centre materials.
            _petalMats = PetalColors.Select(c => LitMat(c)).ToArray();
            _leafMat = LitMat(new Color(0.33f, 0.58f, 0.22f));
            _centreMat = LitMat(new Color(0.95f, 0.72f, 0.12f));
        }

        // One tick of the random-decoration system, for flowers: see DecoStep.
        private void FlowerTick(Transform me)
        {
            if (_flowerMesh == null) BuildFlowerAssets();
            // LitMat gives null when no shader is found. In that case no flowers are placed.
            if (_petalMats == null || _petalMats[0] == null) return;
            // In this call the unit is _curH × 0.12, the inner and outer radii are 2 and 20, the
            // keep radius is 26, and up to 4 patches are made per tick.
            DecoStep(_flowers, FlowerPatches.Value, me, _curH * 0.12f, 2f, 20f, 26f, 2.2f, 1.2f, 4,
                h => {
                var root = new GameObject("TP_Flowers");
                root.transform.SetParent(_world.transform, false);
                root.transform.position = h.point;
                int colourIdx = _rng.Next(PetalColors.Length);
                // Each patch tries 3 to 6 flowers, placed 0.05 to 0.9m from its centre.
                int count = 3 + _rng.Next(4);
                int placed = 0;
                for (int i = 0; i < count; i++)
                {
                    float ang = Rand(_rng, 0f, 6.283f), rr = Rand(_rng, 0.05f, 0.9f);
                    var o = new Vector3(h.point.x + Mathf.Cos(ang) * rr, h.point.y + 1f, h.point.z + Mathf.Sin(ang) * rr);
                    // Each flower is raycast from 1m above, 3m down, and skipped on ground steeper
                    // than normal.y 0.85.
                    if (!Raycast(o, Vector3.down, 3f, out var g) || g.normal.y < 0.85f) continue;
                    var f = new GameObject("f");
                    f.transform.SetParent(root.transform, false);
                    f.transform.position = g.point;
                    f.transform.rotation = Quaternion.Euler(Rand(_rng, -8f, 8f), Rand(_rng, 0f, 360f), Rand(_rng, -8f, 8f));
                    float h2 = _curH * 0.17f * Rand(_rng, 0.75f, 1.25f);
                    f.transform.localScale = new Vector3(h2, h2, h2);
                    f.AddComponent<MeshFilter>().sharedMesh = _flowerMesh;
                    var mr = f.AddComponent<MeshRenderer>();
                    // Each flower has an 80% chance of the patch's colour and otherwise gets a
                    // random petal colour.
                    mr.sharedMaterials = new[]
                    {
                        _petalMats[_rng.NextDouble() < 0.8 ? colourIdx : _rng.Next(PetalColors.Length)],
                        _leafMat, _centreMat
                    };
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    placed++;
                }
                // A patch where no flower found ground is destroyed, and null tells DecoStep to
                // skip it.
                if (placed == 0) { Object.Destroy(root); return null; }
                return root;
            });
        }

        #endregion

        #region Snowmen

        private void BuildSnowmanAssets()
        {
            // 0 snow, 1 carrot, 2 coal, 3 scarf, 4 wood, 5 hat, 6 ivory, 7 blush, 8 eye glint
            // ...or its own model, if it's there
            var own = Models.Get("m_snowman");
            if (own != null)
            {
                // The supplied model is given only the first five materials: snow, carrot, coal,
                // scarf and wood.
                _snowmanMesh = own;
                _snowOutline = Art.GrowMesh(_snowmanMesh, 0.018f);
                var snow = new Color(0.97f, 0.98f, 1f);
                _snowmanMats = new[] { Gfx.Lit(snow, 0.1f), Gfx.Lit(new Color(1f, 0.5f, 0.12f), 0.1f),
                    Gfx.Lit(new Color(0.13f, 0.12f, 0.14f), 0.2f),
                    Gfx.Lit(new Color(0.84f, 0.16f, 0.20f), 0.05f), Gfx.Lit(new Color(0.42f, 0.26f, 0.14f), 0.05f) };
                return;
            }
            var mb = new TogetherPlus.MB(9);
            var ident = Quaternion.identity;
            mb.Ellipsoid(0, new Vector3(0f, 0.44f, 0f), new Vector3(0.55f, 0.46f, 0.55f), ident, 24, 16, 0.012f, 1);
            mb.Ellipsoid(0, new Vector3(0f, 1.15f, 0f), new Vector3(0.42f, 0.38f, 0.42f), ident, 22, 14, 0.012f, 2);
            mb.Ellipsoid(0, new Vector3(0f, 1.78f, 0f), new Vector3(0.34f, 0.32f, 0.34f), ident, 22, 14, 0.010f, 3);

            // Depth of the head's surface at (x, y), so the face's coal bits sit just in the snow.
            Func<float,float,float> profP = (fx, fy) =>
                0.34f * Mathf.Sqrt(Mathf.Max(0.02f, 1f - (fx/0.34f)*(fx/0.34f) - ((fy-1.78f)/0.32f)*((fy-1.78f)/0.32f)));

            // eyes: coal with a white glint, and a blush below each
            foreach (float sx in new[] { -0.115f, 0.115f })
            {
                float y = 1.86f, z = profP(sx, y);
                // Face features sit slightly inside the head surface, while the glint is pushed
                // out in front of the eye.
                mb.Ellipsoid(2, new Vector3(sx, y, z - 0.004f), new Vector3(0.05f, 0.056f, 0.03f), ident, 10, 8);                 // coal eye
                mb.Ellipsoid(8, new Vector3(sx + 0.014f, y + 0.018f, z + 0.02f), new Vector3(0.013f, 0.013f, 0.008f), ident, 6, 4); // white spark
                float y2 = 1.75f, z2 = profP(sx * 1.55f, y2);
                mb.Ellipsoid(7, new Vector3(sx * 1.55f, y2, z2 - 0.004f), new Vector3(0.055f, 0.036f, 0.016f), ident, 10, 6);       // blush under the eye
            }
            // carrot nose
            mb.Tube(1, new Vector3(0f, 1.79f, profP(0f, 1.79f) - 0.01f), new Vector3(0f, 1.76f, 0.66f), 0.052f, 0.005f, 10, true);
            // a smile of coal
            for (int k = 0; k < 5; k++)
            {
                // t runs over -1, -0.5, 0, 0.5 and 1, so the five bits span x ±0.095. Their height
                // rises from 1.665 at the centre to 1.697 at the ends, forming a smile.
                float t = (k - 2) / 2f;
                float mx = t * 0.095f, my = 1.665f + 0.032f * t * t;
                mb.Ellipsoid(2, new Vector3(mx, my, profP(mx, my) - 0.004f), new Vector3(0.019f, 0.019f, 0.013f), ident, 6, 5);
            }
            // coal buttons down the chest
            foreach (float by in new[] { 1.30f, 1.14f, 0.98f })
                mb.Ellipsoid(2, new Vector3(0f, by, 0.4f), new Vector3(0.05f, 0.05f, 0.03f), ident, 8, 6);
            // scarf: a hoop, then a tail hanging over the chest with an ivory fringe
            mb.Torus(3, new Vector3(0f, 1.47f, 0f), 0.30f, 0.08f, ident, 22, 8);
            mb.Box(3, new Vector3(0.20f, 1.27f, 0.28f), new Vector3(0.13f, 0.40f, 0.045f), Quaternion.Euler(0f, -12f, -6f));
            mb.Box(6, new Vector3(0.20f, 1.10f, 0.30f), new Vector3(0.13f, 0.035f, 0.05f), Quaternion.Euler(0f, -12f, -6f));
            // hat: a knit cap with an ivory band and a pompom
            mb.Lathe(5, Vector3.zero, new[]
            {
                new Vector2(0.335f, 1.96f), new Vector2(0.34f, 2.0f), new Vector2(0.31f, 2.1f),
                new Vector2(0.24f, 2.18f), new Vector2(0.13f, 2.23f), new Vector2(0.001f, 2.24f)
            }, 20);
            mb.Torus(6, new Vector3(0f, 1.97f, 0f), 0.328f, 0.045f, ident, 22, 6);
            mb.Ellipsoid(6, new Vector3(0f, 2.29f, 0f), new Vector3(0.09f, 0.09f, 0.09f), ident, 10, 8);
            // arms: twigs poking out to the sides, each with a small fork
            foreach (int ax in new[] { -1, 1 })
            {
                var a0 = new Vector3(ax * 0.38f, 1.18f, 0f);
                var a1 = new Vector3(ax * 0.98f, 1.60f, 0.06f);
                mb.Tube(4, a0, a1, 0.034f, 0.016f, 6, false);
                // The fork branches off 68% of the way along each arm, and a second small twig
                // extends the tip.
                var fork = Vector3.Lerp(a0, a1, 0.68f);
                mb.Tube(4, fork, fork + new Vector3(ax * 0.18f, 0.2f, 0.04f), 0.016f, 0.007f, 5, false);
                mb.Tube(4, a1, a1 + new Vector3(ax * 0.17f, 0.06f, 0.05f), 0.015f, 0.006f, 5, false);
            }

            _snowmanMesh = mb.ToMesh("TP_Snowman", false);
            _snowOutline = Art.GrowMesh(_snowmanMesh, 0.022f);
            var snowW = new Color(0.97f, 0.98f, 1f);
            var black = new Color(0.13f, 0.12f, 0.14f);
            // The nine materials follow the surface order listed at the top of this method.
            _snowmanMats = new[]
            {
                Gfx.Lit(snowW, 0.1f), Gfx.Lit(new Color(1f, 0.52f, 0.12f), 0.1f), Gfx.Lit(black, 0.2f),
                Gfx.Lit(new Color(0.84f, 0.16f, 0.20f), 0.05f), Gfx.Lit(new Color(0.4f, 0.26f, 0.14f), 0.05f),
                Gfx.Lit(new Color(0.2f, 0.42f, 0.78f), 0.05f), Gfx.Lit(new Color(0.97f, 0.93f, 0.82f), 0.05f),
                Gfx.Lit(new Color(1f, 0.62f, 0.66f), 0.05f), Gfx.Lit(new Color(1f, 1f, 1f), 0.6f)
            };
        }

        // One tick of the random-decoration system, for snowmen: see DecoStep. Each one roughly faces the player.
        private void SnowmanTick(Transform me)
        {
            if (_snowmanMesh == null) BuildSnowmanAssets();
            // The snowman's first material is checked for null, the same test FlowerTick uses for
            // petals.
            if (_snowmanMats == null || _snowmanMats[0] == null) return;
            // The inner and outer radii are 5 and 24, the keep radius is ChunkSize, and at most 2
            // snowmen are made per tick.
            DecoStep(_snowmen, SnowmanCount.Value, me, _curH * 0.45f, 5f, 24f, ChunkSize, 9f, 3.5f, 2,
                h => {
                var go = new GameObject("TP_Snowman");
                go.transform.SetParent(_world.transform, false);
                // The scale is _curH × 0.38, varied by ±15%.
                float hh = _curH * 0.38f * Rand(_rng, 0.85f, 1.15f);
                go.transform.localScale = new Vector3(hh, hh, hh);
                go.transform.position = h.point - Vector3.up * (0.03f * hh);               // sunk a little into the ground
                var dir = me.position - h.point; dir.y = 0f;
                // The face is built toward +z, so Atan2(x, z) turns it toward the player, with a
                // random spread of ±50°. If the player is within about 0.32m horizontally, a fully
                // random yaw is used instead.
                float yaw = dir.sqrMagnitude > 0.1f ? Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg + Rand(_rng, -50f, 50f) : Rand(_rng, 0f, 360f);
                go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                go.AddComponent<MeshFilter>().sharedMesh = _snowmanMesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = _snowmanMats;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                Art.AddOutline(go, _snowOutline, new Color(0.24f, 0.30f, 0.44f));  // snow outline
                return go;
            });
        }

        #endregion
    }
}
