/*
 * Runs the winter-season effects, driven by WinterFxTick: outside winter it tears every effect
 * down, otherwise it runs breath, glitter, aurora and icy grass, then SnowPlayTick for snow angels
 * and footprints. An angel can come from the angel key, the /snowangel command, or a peer's
 * "A|x|y|z|yaw" message handled by OnAngel. Angels and footprints are flat quads under _world
 * whose textures Emboss paints from signed-distance shapes, and each kind has a cap that removes
 * the oldest first. CullStep spreads a fixed per-call particle budget over the weather particle
 * systems and kills particles that ScanRoofs' cached bounds or upward raycasts find sheltered.
 * AddFar clones those systems into a wider far field.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Winter effects: snow angels and footprints, shelter culling of the weather
    /// particles, a far snow field and the winter settings.
    /// </summary>
    internal sealed partial class SeasonFeature : Feature
    {
        /// <summary>
        /// Called with true from WinterFxTick; when winter or SnowPlay is off, every call clears
        /// angels, prints and the burst. The angel key is ignored while typing or with the menu
        /// open, so chat text cannot trigger it. Footprints need both SnowOnGrass and Footprints;
        /// otherwise existing prints are cleared on each tick.
        /// </summary>
        void SnowPlayTick(bool winter)
        {
            if (!winter || !SnowPlay.Value) { SnowPlayClear(); return; }
            Transform me = Game.SelfTransform();
            if (me == null) return;
            EnsureWorld();
            if (!Game.IsTyping() && !MenuUI.IsOpen && Input.GetKeyDown(AngelKey.Value)) MakeAngel(me);
            if (SnowOnGrass.Value && Footprints.Value) StepPrints();
            else PrintsClear();
        }

        /// <summary>
        /// Destroys every angel, all footprints with their per-player stepping state, and the
        /// shared burst system, so the next burst rebuilds it. The null checks skip objects Unity
        /// has already destroyed.
        /// </summary>
        void SnowPlayClear()
        {
            foreach (GameObject a in _angels) if (a != null) UnityEngine.Object.Destroy(a);
            _angels.Clear(); PrintsClear();
            if (_burst != null) UnityEngine.Object.Destroy(_burst.gameObject);
            _burst = null;
        }

        // ---- culture-neutral float text ------------------------------------
        // Network messages are protocol, not display: "0,1234" with a decimal
        // comma would be read back wrong on other machines.
        static string F(float v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Inverse of F. Text that does not parse yields 0f instead of throwing, so a malformed
        /// network field becomes coordinate 0; "12.5" reads as 12.5 on any machine locale.
        /// </summary>
        static float P(string s)
        {
            float f;
            return float.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out f) ? f : 0f;
        }

        // ---- snow burst: a small one-shot particle system of white flakes,
        //      thrown up when an angel is made.
        void Burst(Vector3 at, Vector3 n)
        {
            // Created lazily on the first burst and reused afterwards; SnowPlayClear destroys it
            // and sets it back to null.
            if (_burst == null)
            {
                GameObject g = new GameObject("TP_SnowBurst");
                g.transform.SetParent(_world.transform, false);
                _burst = g.AddComponent<ParticleSystem>();
                // Stopped and cleared before configuring, so nothing plays from the new
                // component's defaults.
                _burst.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule mn = _burst.main;
                mn.simulationSpace = ParticleSystemSimulationSpace.World;
                // One-shot setup: no looping, and emission and shape are disabled below, so flakes
                // appear only through the Emit calls.
                mn.loop = false; mn.playOnAwake = false;
                mn.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
                mn.startSize = new ParticleSystem.MinMaxCurve(0.10f, 0.24f);
                mn.startColor = new Color(1f, 1f, 1f, 0.95f);
                mn.maxParticles = 300;
                mn.gravityModifier = 0.7f;
                ParticleSystem.EmissionModule em = _burst.emission; em.enabled = false;
                ParticleSystem.ShapeModule sh = _burst.shape; sh.enabled = false;
                ParticleSystem.SizeOverLifetimeModule so = _burst.sizeOverLifetime;
                so.enabled = true;
                // Flakes start at 60% size, reach full size at 30% of their lifetime and shrink to
                // zero at the end.
                so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.6f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0f)));
                ParticleSystemRenderer pr = g.GetComponent<ParticleSystemRenderer>();
                pr.sharedMaterial = Gfx.Fx(Gfx.Soft(), 3005);
                pr.renderMode = ParticleSystemRenderMode.Billboard;
                pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pr.receiveShadows = false;
            }
            // flakes fanned around the given direction
            for (int i = 0; i < 16; i++)
            {
                // Each of the 16 flakes takes direction n plus a random offset of up to 0.9,
                // normalised, at a speed of 0.8 to 3.2. With n = up most flakes rise, and
                // gravityModifier 0.7 pulls them back down.
                Vector3 v = (n + UnityEngine.Random.insideUnitSphere * 0.9f).normalized * UnityEngine.Random.Range(0.8f, 3.2f);
                _burst.Emit(new ParticleSystem.EmitParams { position = at, velocity = v }, 1);
            }
        }

        // ---- snow angels: a flat decal on the ground ----

        public void MakeAngel(Transform me)
        {
            // One angel per 1.5 s of unscaled time. The cooldown is set only after a successful
            // placement, so refused attempts off a meadow do not start it.
            if (Time.unscaledTime < _nextAngel) return;
            // The ray starts 0.6 above the player's position and reaches 3 down; a miss, water, or
            // a non-grass hit is refused with a message.
            if (!Raycast(me.position + Vector3.up * 0.6f, Vector3.down, 3f, out RaycastHit h) || IsWater(h) || !GrassSurface(h))
            {
                Game.Say("Snow angels only work on a meadow.", 3.2f);
                return;
            }
            _nextAngel = Time.unscaledTime + 1.5f;
            float yaw = me.eulerAngles.y;
            // The local angel follows the hit normal; peers only receive point and yaw, and
            // OnAngel lays it flat with Vector3.up.
            PlaceAngel(h.point, h.normal, yaw);
            Burst(h.point + Vector3.up * 0.1f, Vector3.up);
            // Sends point and yaw as invariant text; a failing send is swallowed, so the local
            // angel stays either way.
            try { GtNet.Send("A|" + F(h.point.x) + "|" + F(h.point.y) + "|" + F(h.point.z) + "|" + F(yaw)); }
            catch { }
        }

        /// <summary>
        /// parts[0] is the message tag and indices 1 to 4 are x, y, z and yaw. Angels farther than
        /// 150 units (squared distance 22500) are dropped; with no local transform, no distance
        /// filter applies.
        /// </summary>
        public void OnAngel(string sender, string[] parts)
        {
            if (!SnowPlay.Value || !WinterNow || parts.Length < 5) return;
            Vector3 at = new Vector3(P(parts[1]), P(parts[2]), P(parts[3]));
            Transform me = Game.SelfTransform();
            if (me != null && (at - me.position).sqrMagnitude > 150f * 150f) return;
            EnsureWorld();
            PlaceAngel(at, Vector3.up, P(parts[4]));
        }

        void PlaceAngel(Vector3 pos, Vector3 normal, float yaw)
        {
            // The angel texture is built once, on the first placement.
            if (_angelTex == null) _angelTex = AngelTex();
            // Keeps at most 16 angels: the oldest at index 0 is destroyed until 15 remain, then
            // the new one is added.
            while (_angels.Count >= 16) { if (_angels[0] != null) UnityEngine.Object.Destroy(_angels[0]); _angels.RemoveAt(0); }
            GameObject a = new GameObject("TP_SnowAngel");
            a.transform.SetParent(_world.transform, false);
            // sit just above the HIGHEST snow around the spot, so slopes and
            // nearby footprints do not cover it.
            a.transform.position = new Vector3(pos.x, SurfaceTop(pos, 0.9f, pos.y + 0.04f) + 0.015f, pos.z);
            // Applied right to left: a 90° turn about X, then the yaw about up, then the tilt from
            // up onto the surface normal.
            a.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal)
                                 * Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(90f, 0f, 0f);
            a.transform.localScale = new Vector3(2.3f, 2.3f, 1f);
            a.AddComponent<MeshFilter>().sharedMesh = Gfx.QuadMesh();
            MeshRenderer mr = a.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Gfx.Fx(_angelTex, 2998);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Layer 2 is Unity's built-in Ignore Raycast layer, so default raycasts pass through
            // the decal.
            a.layer = 2;
            _angels.Add(a);
        }

        // ---- highest snow top over a small cross of probes around p
        float SurfaceTop(Vector3 p, float reach, float fallback)
        {
            // Starts at negative infinity so any snow hit wins; if none of the five probes finds
            // snow, fallback is returned. With reach 0.9 the probes sit at p and at ±0.9 along x
            // and along z.
            float top = float.NegativeInfinity;
            Vector2[] taps = { new Vector2(0f, 0f), new Vector2(reach, 0f), new Vector2(-reach, 0f),
                               new Vector2(0f, reach), new Vector2(0f, -reach) };
            foreach (Vector2 t in taps)
                if (SnowTop(new Vector3(p.x + t.x, p.y, p.z + t.y), out float y) && y > top) top = y;
            return float.IsNegativeInfinity(top) ? fallback : top;
        }

        // ---- signed distance helpers for the drawn textures

        static float SegDist(float px, float py, float ax, float ay, float bx, float by)
        {
            // Projects P onto segment AB, clamping t to [0,1] so the ends act as endpoints; 1e-6
            // avoids dividing by zero when A equals B. For P=(0.5,1), A=(0,0), B=(1,0): t=0.5 and
            // the distance is 1.
            float abx = bx - ax, aby = by - ay;
            float t = Mathf.Clamp01(((px - ax) * abx + (py - ay) * aby) / (abx * abx + aby * aby + 1e-6f));
            float dx = ax + abx * t - px, dy = ay + aby * t - py;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }
        /// <summary>
        /// Capsule distance: negative inside radius r around the segment, zero on its surface.
        /// </summary>
        static float Cap(float px, float py, float ax, float ay, float bx, float by, float r)
        { return SegDist(px, py, ax, ay, bx, by) - r; }

        // ---- snow depth: each SDF drawn onto a texture so the quad reads as
        //      pressed snow, not a flat paste.
        //      3-tone: bright rim (highlight) + crisp depth edge + dark hollow.
        //      The rim tells "depth"; soft alpha feathers into the meadow.
        static Texture2D Emboss(int W, int H, Func<float, float, float> sdf, float soft, string name, float shade = 1f)
        {
            // Samples the shape on a W×H grid; u and v reach exactly 0 and 1 at the edge pixels.
            float[] s = new float[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++) s[y * W + x] = sdf(x / (float)(W - 1), y / (float)(H - 1));
            Color32[] cols = new Color32[W * H];
            // base tone (shaded for deeper imprints)
            Color baseC = new Color(0.52f, 0.60f, 0.78f) * shade; baseC.a = 1f;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Central differences, with neighbours clamped at the borders, give the
                    // distance gradient.
                    int xm = Mathf.Max(0, x - 1), xp = Mathf.Min(W - 1, x + 1), ym = Mathf.Max(0, y - 1), yp = Mathf.Min(H - 1, y + 1);
                    float gx = s[y * W + xp] - s[y * W + xm];
                    float gy = s[yp * W + x] - s[ym * W + x];
                    // Normalises the gradient; 1e-6 keeps flat regions from dividing by zero.
                    float gl = Mathf.Sqrt(gx * gx + gy * gy) + 1e-6f;
                    gx /= gl; gy /= gl;
                    // light comes from the upper-left: grad . (-0.7,+0.7) > 0 = rim
                    float toward = gx * (-0.7f) + gy * 0.7f;
                    float d = s[y * W + x];
                    // micro-noise so the snow does not look flat. Hash per pixel.
                    float hn = Mathf.Sin(x * 12.9898f + y * 78.233f) * 43758.5453f % 1f;
                    hn = (hn - Mathf.Floor(hn) - 0.5f) * 0.03f;
                    Color c; float a;
                    // Inside the shape, depth runs from 0 at the edge to 1 at soft inside, and
                    // core = (1-depth)^1.6 keeps the shading near the edge. The lit side darkens
                    // by up to 34%; the other side blends toward a lighter tone, dimmed to 60%
                    // when shade < 1. Alpha reaches its 0.9 maximum at 22% of soft: with soft
                    // 0.035 that happens at d = -0.0077.
                    if (d < 0f)
                    {
                        float depth = Mathf.Clamp01(-d / soft);              // 0 edge - 1 deep
                        float core = Mathf.Pow(1f - depth, 1.6f);
                        c = toward > 0f ? baseC * (1f - 0.34f * toward * core)
                                        : Color.Lerp(baseC, new Color(0.80f, 0.86f, 0.95f) * (shade < 1f ? 0.6f : 1f), -toward * 0.55f * core);
                        c.a = 1f;
                        a = Mathf.Clamp01(-d / (soft * 0.22f)) * 0.9f;
                    }
                    else
                    {
                        // Outside the shape, the halo falls from 1 at the edge to 0 at 0.55·soft;
                        // pixels beyond are fully transparent.
                        float halo = 1f - d / (soft * 0.55f);
                        if (halo <= 0f) { cols[y * W + x] = new Color32(0, 0, 0, 0); continue; }
                        // bright rim band on the light side, faint shade on the other
                        if (toward > 0f) { c = new Color(0.84f, 0.89f, 0.97f); a = halo * toward * 0.8f; }
                        else { c = new Color(0.46f, 0.54f, 0.72f); a = halo * (-toward) * 0.35f; }
                    }
                    cols[y * W + x] = new Color32(
                        (byte)Mathf.Clamp((c.r + hn) * 255f, 0, 255), (byte)Mathf.Clamp((c.g + hn) * 255f, 0, 255),
                        (byte)Mathf.Clamp((c.b + hn) * 255f, 0, 255), (byte)(Mathf.Clamp01(a) * 255f));
                }
            // RGBA32 without mipmaps, clamped so edges do not wrap. HideAndDontSave keeps it out
            // of the hierarchy and from being unloaded with scenes.
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = name, hideFlags = HideFlags.HideAndDontSave };
            t.SetPixels32(cols); t.Apply(); return t;
        }

        // snow angel seen from the top: head, body, wings and an arc.
        static Texture2D AngelTex()
        {
            // Taking the minimum of the part distances joins head, body, wings, lower body and arc
            // into one shape on a 256×256 texture with soft 0.035.
            return Emboss(256, 256, (u, v) =>
            {
                // head
                float dH = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.865f) * (v - 0.865f)) - 0.058f;
                // body: two capsules
                float body = Mathf.Min(Cap(u, v, 0.500f, 0.770f, 0.500f, 0.520f, 0.050f),
                                       Cap(u, v, 0.500f, 0.550f, 0.500f, 0.360f, 0.072f));
                // wings: two diagonal bars
                float wings = Mathf.Min(Cap(u, v, 0.470f, 0.400f, 0.385f, 0.085f, 0.046f),
                                        Cap(u, v, 0.530f, 0.400f, 0.615f, 0.085f, 0.046f));
                // lower body capsule
                float halo = Cap(u, v, 0.500f, 0.400f, 0.500f, 0.240f, 0.075f);
                // wavy arc around the figure, mirrored left and right
                float arc = 1e9f;
                { float ddx = Mathf.Abs(u - 0.5f), ddy = v - 0.720f;
                  // The absolute u offset mirrors the arc; the angle is measured from horizontal
                  // around (0.5, 0.72).
                  float ar = Mathf.Sqrt(ddx * ddx + ddy * ddy), aphi = Mathf.Atan2(ddy, ddx);
                  const float t0 = -1.15f, t1 = 0.7f;
                  // Outer radius 0.36 plus up to 0.05; |sin| over the angle range from t0 to t1
                  // gives five bumps.
                  float rim = 0.36f + 0.05f * Mathf.Abs(Mathf.Sin((aphi - t0) / (t1 - t0) * Mathf.PI * 5f));
                  // Negative only where the point is inside the wavy radius and between angles t0
                  // and t1. This gives a filled fan; the angular term is scaled by the radius (at
                  // least 0.04) to read roughly as a distance.
                  arc = Mathf.Max(ar - rim, Mathf.Max(t0 - aphi, aphi - t1) * Mathf.Max(ar, 0.04f)); }
                return Mathf.Min(Mathf.Min(dH, body), Mathf.Min(Mathf.Min(wings, halo), arc));
            }, 0.035f, "TP_Angel", 1.0f);
        }

        // footprint = three ellipses: heel, ball and toes (from the top).
        static Texture2D PrintTex()
        {
            // Cached in a static field and shared by every print. The 1:2 texture ratio matches
            // the 0.21 × 0.42 quad scale, and shade 0.5 makes prints darker than angels.
            if (_printTex) return _printTex;
            _printTex = Emboss(SnowN, SnowN * 2, (u, v) =>
            {
                float heel = Mathf.Sqrt((u - 0.5f) / 0.40f * ((u - 0.5f) / 0.40f) + (v - 0.72f) / 0.24f * ((v - 0.72f) / 0.24f)) - 1f;
                float ball = Mathf.Sqrt((u - 0.52f) / 0.26f * ((u - 0.52f) / 0.26f) + (v - 0.47f) / 0.17f * ((v - 0.47f) / 0.17f)) - 1f;
                float toes = Mathf.Sqrt((u - 0.50f) / 0.30f * ((u - 0.50f) / 0.30f) + (v - 0.22f) / 0.17f * ((v - 0.22f) / 0.17f)) - 1f;
                // Each ellipse term is 0 on its outline and -1 at its centre; scaling by 0.12
                // brings it near the 0.05 soft range.
                return Mathf.Min(heel, Mathf.Min(ball, toes)) * 0.12f;   // texel space
            }, 0.05f, "TP_Print", 0.5f);
            return _printTex;
        }

        // ---- tracks: the local player and every other player near him leave
        //      prints on snow, alternating left and right per player.
        void StepPrints()
        {
            // Runs at most every 0.08 s.
            if (Time.unscaledTime < _nextPrint) return;
            _nextPrint = Time.unscaledTime + 0.08f;                 // step resolution
            // expire
            for (int i = _foots.Count - 1; i >= 0; i--) if (_foots[i].Go == null || Time.unscaledTime - _foots[i].Born > 150f)
                { if (_foots[i].Go != null) UnityEngine.Object.Destroy(_foots[i].Go); _foots.RemoveAt(i); }
            Transform self = Game.SelfTransform();
            if (self == null) return;
            // The local player uses the key "self"; others use their SteamId, or their Name when
            // it is empty. Entries flagged self or sharing the local transform are skipped so the
            // local player is not tracked twice.
            var tracked = new List<KeyValuePair<string, Transform>>();
            tracked.Add(new KeyValuePair<string, Transform>("self", self));
            foreach (PlayerInfo pl in Game.Players())
            {
                if (pl.IsSelf || pl.Transform == null || pl.Transform == self) continue;
                tracked.Add(new KeyValuePair<string, Transform>(string.IsNullOrEmpty(pl.SteamId) ? pl.Name : pl.SteamId, pl.Transform));
            }
            foreach (KeyValuePair<string, Transform> trk in tracked)
            {
            string key = trk.Key; Vector3 pos = trk.Value.position;
            // Only players within 60 units of the local player leave prints.
            if ((pos - self.position).sqrMagnitude > 60f * 60f) continue;   // only around the player
            // The first sighting of a key only records the position.
            if (!_lastFoot.TryGetValue(key, out Vector3 prev)) { _lastFoot[key] = pos; continue; }
            Vector3 d = pos - prev; d.y = 0f;
            float m = d.magnitude;
            // Horizontal distance from the last print. Over 6 resets without printing; under 0.55
            // keeps prev, so movement adds up. At 0.2 per check, a print lands on the third check
            // at 0.6.
            if (m > 6f) { _lastFoot[key] = pos; continue; }     // teleport / respawn: no tracks across it
            if (m < 0.55f) continue;                             // metres between footprints when walking
            _lastFoot[key] = pos;
            Vector3 dir = d / m;
            // The lookup yields false for a new key, so the first print is a left one; the side
            // flips even when the print is later rejected.
            bool left; _footLeft.TryGetValue(key, out left); left = !left; _footLeft[key] = left;
            // Cross(up, dir) is the horizontal right of the walking direction; left prints shift
            // 0.10 toward the left, right prints 0.10 toward the right.
            Vector3 sidev = Vector3.Cross(Vector3.up, dir) * (left ? -0.10f : 0.10f);
            Vector3 p = pos + sidev;
            // Rejected steps only increase the counters that are logged below; the last position
            // was already updated.
            if (!SnowTop(p, out var top)) { _fpNoTop++; continue; }   // no snow there
            // no prints on water
            if (Raycast(new Vector3(p.x, pos.y + 0.3f, p.z), Vector3.down, 6f, out var tr))
            {
                Collider tc = tr.collider;
                // Layer 4 is Unity's built-in Water layer; colliders named with "water" or "ocean"
                // also count as water.
                if (tc.gameObject.layer == 4) { _fpWater++; continue; }
                string nm = tc.name.ToLowerInvariant();
                if (nm.Contains("water") || nm.Contains("ocean")) { _fpWater++; continue; }
            }
            // never print far above or below the feet (jumps, falls)
            if (pos.y - top > PlayerHeight(self) + 0.4f || pos.y < top - 2.5f) { _fpAir++; continue; }
            // Yaw is degrees clockwise from +Z: dir (1,0,0) gives 90.
            PlacePrint(new Vector3(p.x, SurfaceTop(p, 0.12f, top) + 0.04f, p.z), Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg);
            _fpPlaced++;
            }
            // Logs at most every 15 s and only when a counter moved; the reset makes each line
            // cover the time since the last one.
            if (Time.unscaledTime > _fpLog && (_fpPlaced + _fpNoTop + _fpWater + _fpAir) > 0)
            { _fpLog = Time.unscaledTime + 15f;
              Plugin.Log.LogInfo($"Footprints: placed {_fpPlaced}, no snow {_fpNoTop}, water {_fpWater}, air {_fpAir}, alive {_foots.Count}");
              _fpPlaced = _fpNoTop = _fpWater = _fpAir = 0; }
        }
        /// <summary>
        /// Keeps at most 320 prints, oldest first; the rotation is the angel's without the normal
        /// tilt, so prints lie level.
        /// </summary>
        void PlacePrint(Vector3 pos, float yaw)
        {
            EnsureWorld();
            while (_foots.Count >= 320) { if (_foots[0].Go != null) UnityEngine.Object.Destroy(_foots[0].Go); _foots.RemoveAt(0); }
            GameObject g = new GameObject("TP_Print");
            g.transform.SetParent(_world.transform, false);
            g.transform.position = pos;
            g.transform.rotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(90f, 0f, 0f);
            g.transform.localScale = new Vector3(0.21f, 0.42f, 1f);
            g.AddComponent<MeshFilter>().sharedMesh = Gfx.QuadMesh();
            MeshRenderer mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Gfx.Fx(PrintTex(), 2997);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            g.layer = 2;
            _foots.Add(new Foot { Go = g, Born = Time.unscaledTime });
        }
        /// <summary>
        /// Also forgets last positions and foot sides, so tracking restarts fresh when prints come
        /// back.
        /// </summary>
        void PrintsClear()
        {
            foreach (Foot f in _foots) if (f.Go != null) UnityEngine.Object.Destroy(f.Go);
            _foots.Clear(); _lastFoot.Clear(); _footLeft.Clear();
        }

        /// <summary>
        /// Looks up the feature instance when the command runs and silently does nothing without it
        /// or without a local player. Only the season is checked here, not SnowPlay; MakeAngel
        /// still applies its cooldown and meadow test.
        /// </summary>
        public static void RegisterPlayCommands()
        {
            Commands.Add(new Command
            {
                Name = "snowangel", Usage = "/snowangel", Description = "Makes a snow angel on a meadow (winter).",
                Run = _ =>
                {
                    SeasonFeature s = Plugin.Get<SeasonFeature>(); Transform me = Game.SelfTransform();
                    if (s == null || me == null) return;
                    if (!WinterNow) { Game.Say("Snow angels need the winter season.", 3.2f); return; }
                    s.MakeAngel(me);
                }
            });
        }

        // ---- weather particle systems whose particles are culled under shelter
        static bool Shelters(string name)
        {
            // The prefix match picks the systems CullStep culls and AddFar clones; clones keep the
            // prefix through their "_far" suffix.
            return name.StartsWith("GT_snow") || name.StartsWith("GT_petals")
                || name.StartsWith("GT_rain") || name.StartsWith("GT_leaves");
        }

        // overhangs = flat meshes around and above the player. Cached and rebuilt
        // slowly (scene scans cost their time on the main thread).

        void ScanRoofs(Vector3 center)
        {
            // Rescans at most every 6 s. The list is cleared first, and exceptions are swallowed,
            // so a failed scan leaves whatever was added before it.
            if (Time.unscaledTime < _nextRoofScan) return;
            _nextRoofScan = Time.unscaledTime + 6f;
            _roofs.Clear();
            try
            {
                MeshRenderer[] rs = UnityEngine.Object.FindObjectsOfType<MeshRenderer>();
                foreach (MeshRenderer r in rs)
                {
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    Bounds b = r.bounds;
                    // Keeps only flat bounds: at most 3.5 tall and between 2 and 150 across on
                    // both x and z.
                    if (b.size.y > 3.5f || b.size.x < 2f || b.size.z < 2f
                        || b.size.x > 150f || b.size.z > 150f) continue;
                    if (b.min.y < center.y - 2f && b.max.y < center.y - 2f) continue; // below us
                    float dx = b.center.x - center.x, dz = b.center.z - center.z;
                    if (dx * dx + dz * dz > 170f * 170f) continue;                     // too far away
                    // Renderers with a collider are skipped because Sheltered's raycast already
                    // hits them.
                    if (r.GetComponent<Collider>() != null) continue;                   // solid objects are found by the ray test
                    // own artwork must never count as an overhang
                    if (r.GetComponentInParent<ParticleSystem>() != null) continue;
                    if (r.GetComponentInParent<Canvas>() != null) continue;
                    string on = r.name;
                    if (on.StartsWith("TP_") || on.StartsWith("GT_") || on.StartsWith("TogetherPlus")) continue;
                    if (r.transform.root != null && r.transform.root.name.StartsWith("TogetherPlus")) continue;
                    _roofs.Add(b);
                    // Adding before the check lets the list hold at most 401 entries.
                    if (_roofs.Count > 400) break;                                     // clutter scene: enough
                }
            }
            catch { }
        }
        /// <summary>
        /// A point counts as under a roof when it lies inside the bounds' xz footprint and the
        /// bounds' bottom is above p.y - 1.6 and less than 90 above p. For p.y = 10 that is min.y
        /// between 8.4 and 100.
        /// </summary>
        bool UnderRoof(Vector3 p)
        {
            for (int i = 0; i < _roofs.Count; i++)
            {
                Bounds b = _roofs[i];
                if (p.x < b.min.x || p.x > b.max.x || p.z < b.min.z || p.z > b.max.z) continue;
                if (b.min.y > p.y - 1.6f && b.min.y - p.y < 90f) return true;          // deep cliff overhangs count
            }
            return false;
        }

        bool Sheltered(Vector3 p)
        {
            if (UnderRoof(p)) return true;
            // Casts from 1.6 below p up to 70 units, ignoring triggers and hitting at most as many
            // colliders as _rh holds; any collider not under a PlayerController counts as shelter.
            int n = Physics.RaycastNonAlloc(p + Vector3.down * 1.6f, Vector3.up, _rh, 70f,
                                            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++) { Collider c = _rh[i].collider; if (c != null && c.GetComponentInParent<PlayerController>() == null) return true; }
            return false;
        }
        /// <summary>
        /// Checks at most 900 particles per call across all systems; _cullSys and _cullFrom
        /// persist, so the next call resumes there. A 2000-particle system takes 0–899, then
        /// 900–1799, then 1800–1999. Sheltered particles get 0.01 s left so they vanish right away,
        /// and those already at or below 0.02 are skipped.
        /// </summary>
        void CullStep(Vector3 center)
        {
            if (_systems.Count == 0) return;
            ScanRoofs(center);
            int budget = 900;
            // round the indices: a destroyed system leaves NULL in _systems, and the
            // list may change size between calls.
            for (int s = 0; s < _systems.Count && budget > 0; s++)
            {
                _cullSys %= _systems.Count;
                ParticleSystem ps = _systems[_cullSys];
                if (ps == null || !Shelters(ps.name)) { _cullSys++; _cullFrom = 0; continue; }
                // Rereads the particles on every call; GetParticles fills at most _pbuf's length.
                int count = ps.GetParticles(_pbuf);
                if (_cullFrom >= count) { _cullSys++; _cullFrom = 0; continue; }
                int end = Mathf.Min(count, _cullFrom + budget);
                bool changed = false;
                for (int i = _cullFrom; i < end; i++)
                {
                    if (_pbuf[i].remainingLifetime <= 0.02f) continue;
                    if (Sheltered(_pbuf[i].position)) { _pbuf[i].remainingLifetime = 0.01f; changed = true; }
                }
                budget -= end - _cullFrom;
                // Writes back only when a particle was changed, using the full count so none are
                // dropped.
                if (changed) ps.SetParticles(_pbuf, count);
                _cullFrom = end;
                if (_cullFrom >= count) { _cullSys++; _cullFrom = 0; }
            }
        }

        // a second, wider field with bigger flakes for the distance
        void AddFar()
        {
            // Iterates a copy because each clone is appended to _systems inside the loop.
            var snapshot = new List<ParticleSystem>(_systems);
            foreach (ParticleSystem src in snapshot)
            {
                if (src == null || !Shelters(src.name)) continue;
                GameObject g = UnityEngine.Object.Instantiate(src.gameObject, _root.transform);
                g.name = src.name + "_far";
                ParticleSystem ps = g.GetComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                // The clone covers 300 by 300 on x and z, emits 1.6 times the source's constant
                // rate, allows 9000 particles, uses 2.6-times start sizes and cheaper collision.
                var sh = ps.shape; Vector3 sc = sh.scale; sh.scale = new Vector3(300f, sc.y, 300f);
                var em = ps.emission; em.rateOverTime = src.emission.rateOverTime.constant * 1.6f;
                var main = ps.main; main.maxParticles = 9000;
                var ss = main.startSize; main.startSize = new ParticleSystem.MinMaxCurve(ss.constantMin * 2.6f, ss.constantMax * 2.6f);
                var col = ps.collision; col.quality = ParticleSystemCollisionQuality.Low; col.maxCollisionShapes = 512;
                ps.Play();
                _systems.Add(ps);
            }
        }


        // ------------------------------------------------------------ WINTER ---
        // Breath and glitter are shut off indoors; aurora only at night.
        // ---------------------------------------------------------------------

        void BindWinter(ConfigFile cfg)
        {
            // Switches go through Bind; the two comma-separated word lists use cfg.Bind directly
            // under the section from Plugin.Sec(Title).
            Breath = Bind(cfg, "WinterBreath", true, "Winter: small clouds of breath in front of the faces.");
            Glitter = Bind(cfg, "WinterGlitter", true, "Winter: ice crystals glint around you.");
            IcyGrass = Bind(cfg, "WinterIcyGrass", true, "Winter: meadows turn white and frosted (no snow, just frozen grass). Local only.");
            IceWords = cfg.Bind(Plugin.Sec(Title), "IcyGrassWords", "grass,gras,meadow,lawn,wiese,turf",
                new ConfigDescription("Ground / material names that count as meadow for the icy look (comma separated). The names found are written to the BepInEx log (\"Ice candidate\")."));
            Aurora = Bind(cfg, "WinterAurora", true, "Winter nights: green and violet northern lights in the sky (needs time of day Night).");
            WindowGlow = Bind(cfg, "WinterWindowLight", true, "Winter evenings and nights: a warm glow in windows of houses.");
            WindowWords = cfg.Bind(Plugin.Sec(Title), "WindowWords", "window,fenster",
                new ConfigDescription("Object / material names that count as a window (comma separated). Found names are logged (\"Window candidate\")."));
        }

        void WinterFxTick(bool winter, string tod)
        {
            // Set before anything else so OnAngel sees the current season even when no local
            // player exists yet.
            WinterNow = winter;
            if (!winter) { WinterFxTeardown(); return; }
            Transform me = Game.SelfTransform();
            if (me == null) return;
            EnsureWorld();

            // indoors: no breath and no glitter
            bool outside = !_indoorNow;
            // The indoor flag gates breath and glitter; aurora runs only when the time of day is
            // "night".
            if (outside && Breath.Value) BreathTick(me); else BreathClear();
            if (outside && Glitter.Value) GlitterTick(me, tod); else GlitterClear();
            if (Aurora.Value && tod == "night") AuroraTick(); else AuroraHide();
            WindowClear();
            if (IcyGrass.Value) IceTick(); else IceRestore();
            // Passes true because winter is already established at this point.
            SnowPlayTick(true);            // angels + footprints (own toggle)
        }

        void WinterFxTeardown()
        {
            // Clears every effect and sets WinterNow to false, so OnAngel then ignores incoming
            // angels.
            WinterNow = false; BreathClear(); GlitterClear(); AuroraHide(); WindowClear(); IceRestore(); SnowPlayClear();
        }
    }
}
