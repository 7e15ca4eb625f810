/*
 * Winter effects for the season feature: a procedurally drawn sparkle texture, breath puffs for
 * nearby players, ground glitter around the local player, an aurora dome around the camera, warm
 * glows on window-like renderers, and an icy recolouring of matched materials. Each Tick method
 * builds its objects lazily under _world and keeps updating them, while the matching Clear, Hide
 * or Restore method destroys them and resets the timers so the next Tick starts from scratch.
 * Costly scene scans are throttled by next-run timestamps, and per-object effects are kept in
 * dictionaries keyed by instance id, so they survive between scans and are destroyed once their
 * source drops out of range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TogetherPlus
{
    internal sealed partial class SeasonFeature : Feature
    {
        /// <summary>
        /// Builds the sparkle texture once and caches it in _starTex. Every pixel is white, and
        /// only alpha carries the shape: a thin four-point cross plus a small round core.
        /// </summary>
        static Texture2D StarTex()
        {
            // The Unity object check also fails for a destroyed texture, so one that was destroyed
            // elsewhere is rebuilt rather than returned.
            if (_starTex) return _starTex;
            const int n = 48;
            var col = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Maps the pixel index to the range -1..1. With n = 48, x = 0 gives -1, x = 47
                    // gives 1, and x = 24 gives about 0.02.
                    float u = x / (n - 1f) * 2f - 1f, v = y / (n - 1f) * 2f - 1f;
                    // thin four-point sparkle: narrow cross + soft round core
                    float cross = Mathf.Max(Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(u)), 14f) * Mathf.Clamp01(1f - Mathf.Abs(v) * 7f),
                                            Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(v)), 14f) * Mathf.Clamp01(1f - Mathf.Abs(u) * 7f));
                    // The core fades linearly from the centre and reaches zero at radius 1/3.2,
                    // about 0.31 in u,v units.
                    float core = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v) * 3.2f);
                    // At the centre, cross is 1 and core is 1, so alpha clamps to 1 (255). Away
                    // from both arms and the core, alpha is 0.
                    float a = Mathf.Clamp01(cross + core * core);
                    col[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            // HideAndDontSave keeps the generated texture out of the hierarchy and out of scene
            // saving. Clamp wrapping stops the edges bleeding into each other.
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "TP_Star", hideFlags = HideFlags.HideAndDontSave };
            // SetPixels32 only fills CPU memory; Apply uploads the pixels so the texture can be
            // sampled.
            t.SetPixels32(col); t.Apply();
            _starTex = t; return t;
        }

        internal sealed class DecoItem
        {
            public string k;
            public float x, y, z, yaw, s = 1f;
        }

        /// <summary>
        /// The items list starts empty rather than null, so code reading a fresh DecoFile can
        /// iterate it without a check.
        /// </summary>
        sealed class DecoFile
        {
            public int version = 1;
            public List<DecoItem> items = new List<DecoItem>();
        }

        sealed partial class MB
        {
            public readonly List<int>[] T;
        }

        /// <summary>
        /// Makes a particle system that never emits on its own. Emission and shape are off, so
        /// particles appear only through the explicit Emit calls in BreathTick.
        /// </summary>
        ParticleSystem MakePuff()
        {
            var go = new GameObject("TP_Breath");
            go.transform.SetParent(_world.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stops and clears at once so the new system holds no particles until Emit is called.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // World simulation leaves puffs where they were emitted instead of dragging them along
            // with the player's transform.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.loop = false; main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.10f, 0.18f);
            main.startColor = new Color(0.95f, 0.98f, 1f, 0.42f);
            // Each emit burst adds three particles that live at most 1.4 s, and bursts are at
            // least 2.6 s apart, so 40 is far more than one emitter needs at once.
            main.maxParticles = 40;
            // A small negative gravity makes the puffs drift slowly upward.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.02f);
            var em = ps.emission; em.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            var sol = ps.sizeOverLifetime; sol.enabled = true;        // a puff BLOOMS outward
            // The size multiplier runs from 0.35 to 2.6 over the lifetime. A 0.10 start size
            // therefore grows from 0.035 to 0.26.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.35f), new Keyframe(1f, 2.6f)));
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            // Alpha rises from 0 to full in the first 18% of the lifetime, then falls back to 0 by
            // the end.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                         new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.18f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;                                          // fades in quickly, fades out long
            var prend = go.GetComponent<ParticleSystemRenderer>();
            prend.sharedMaterial = Gfx.Fx(Gfx.Soft(), 3003);
            prend.renderMode = ParticleSystemRenderMode.Billboard;
            prend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            prend.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// Emits breath puffs in front of the listed players. The player list is refreshed at most
        /// once per second; emitting runs on every call.
        /// </summary>
        void BreathTick(Transform me)
        {
            float now = Time.time;
            if (now >= _breathScan)
            {
                // Throttles the player search and cleanup to one pass per second.
                _breathScan = now + 1f;
                // Keeps players with a live transform who are the local player or within 18 units,
                // comparing squared distances. Take(8) caps the list at the first eight in
                // enumeration order.
                _breathPlayers = Game.Players().Where(p =>
                    p.Transform != null && (p.IsSelf || (p.Transform.position - me.position).sqrMagnitude < 18f * 18f)
                ).Take(8).ToList();
                // Emitters are keyed by the transform's instance id. Any key not in the new list
                // belongs to a player who left range, so its object is destroyed and its entry
                // removed.
                var keep = new HashSet<int>(_breathPlayers.Select(p => p.Transform.GetInstanceID()));
                // ToList snapshots the keys so entries can be removed from _breath inside the
                // loop.
                foreach (var k in _breath.Keys.Where(k => !keep.Contains(k)).ToList())
                {
                    if (_breath[k].Go) UnityEngine.Object.Destroy(_breath[k].Go);
                    _breath.Remove(k);
                }
            }
            // The local player's height is used to place puffs for every listed player.
            float h = PlayerHeight(me);
            foreach (var pl in _breathPlayers)
            {
                if (pl.Transform == null) continue;
                var tr = pl.Transform;
                int id = tr.GetInstanceID();
                // Also rebuilds when the stored GameObject was destroyed, since Unity's null check
                // reports destroyed objects as null.
                if (!_breath.TryGetValue(id, out var emit) || emit.Go == null)
                {
                    // A random first delay of 0 to 2 s keeps several players from puffing in sync.
                    emit = new BreathEmitter { Ps = MakePuff(), Next = now + UnityEngine.Random.value * 2f };
                    emit.Go = emit.Ps.gameObject;
                    _breath[id] = emit;
                }
                if (now < emit.Next) continue;
                // The next breath comes 2.6 to 4.2 s later.
                emit.Next = now + 2.6f + UnityEngine.Random.value * 1.6f;
                // With h = 1.8, the puff starts 1.548 above the feet and 0.20 forward. Both
                // offsets scale with h, and the forward one through h/1.8.
                var ep = new ParticleSystem.EmitParams
                {
                    position = tr.position + Vector3.up * h * 0.86f + tr.forward * 0.20f * (h / 1.8f),
                    velocity = tr.forward * 0.35f + Vector3.up * 0.12f
                };
                emit.Ps.Emit(ep, 1);
                // The second and third particles each start 0.05 further forward and move 1.2
                // times faster than the one before. Their speeds are 1, 1.2 and 1.44 times the
                // base velocity, which stretches the puff into a short plume.
                var p2 = ep; p2.position += tr.forward * 0.05f; p2.velocity *= 1.2f;
                emit.Ps.Emit(p2, 1);
                var p3 = p2; p3.position += tr.forward * 0.05f; p3.velocity *= 1.2f;
                emit.Ps.Emit(p3, 1);
            }
        }

        void BreathClear()
        {
            // Unity's bool check skips objects that were already destroyed.
            foreach (var e in _breath.Values) if (e.Go) UnityEngine.Object.Destroy(e.Go);
            _breath.Clear();
        }

        /// <summary>
        /// Builds the looping glitter system on first use. Each call then moves it to the player
        /// and retunes its rate.
        /// </summary>
        void GlitterTick(Transform me, string tod)
        {
            if (_glGo == null)
            {
                _glGo = new GameObject("TP_Glitter");
                _glGo.transform.SetParent(_world.transform, false);
                _glPs = _glGo.AddComponent<ParticleSystem>();
                var main = _glPs.main;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.loop = true;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.16f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.85f, 0.96f, 1f, 1f), new Color(1f, 1f, 1f, 1f));
                main.maxParticles = 160;
                main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
                // Start rotation is in radians, so sparkles are tilted randomly by up to about 46
                // degrees.
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, 0.8f);
                var em = _glPs.emission;
                em.rateOverTime = new ParticleSystem.MinMaxCurve(14f);
                var shape = _glPs.shape;
                shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Box;
                // The box emitter covers 26 by 26 units around its centre and is only 0.5 thick,
                // so sparkles appear across a flat patch of ground.
                shape.scale = new Vector3(26f, 0.5f, 26f);
                var sol = _glPs.sizeOverLifetime; sol.enabled = true;
                // The size curve twinkles: it grows to full by 35% of the lifetime, dips to 0.45
                // at 50%, returns to full at 62%, then shrinks to nothing.
                sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0f), new Keyframe(0.35f, 1f), new Keyframe(0.5f, 0.45f), new Keyframe(0.62f, 1f), new Keyframe(1f, 0f)));
                var gend = _glGo.GetComponent<ParticleSystemRenderer>();
                gend.sharedMaterial = Gfx.Fx(StarTex(), 3004);
                gend.renderMode = ParticleSystemRenderMode.Billboard;
                gend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                gend.receiveShadows = false;
                _glPs.Play();
            }
            // Only the emitter follows the player. World simulation leaves sparkles already
            // emitted in place.
            _glGo.transform.position = me.position + Vector3.up * 0.25f;
            var emi = _glPs.emission;
            // The rate is 14 × Intensity clamped to 0.2..2, times 0.8 at night. Intensity 1 at
            // night gives 11.2 per second; Intensity 5 by day clamps to 2 and gives 28 per second.
            emi.rateOverTime = new ParticleSystem.MinMaxCurve(14f * Mathf.Clamp(Intensity.Value, 0.2f, 2f) * (tod == "night" ? 0.8f : 1f));
        }

        void GlitterClear()
        {
            // Destroying the root also removes the particle system on it, so both fields are
            // nulled together.
            if (_glGo != null) UnityEngine.Object.Destroy(_glGo);
            _glGo = null; _glPs = null;
        }

        // ---------------------------------------------------- auroras
        static Material AuroraMat(int queue)
        {
            // Tries the additive particle shaders in this order and takes the first that
            // Shader.Find returns. It returns null when none exists, and BuildAurora then falls
            // back to FlatMat.
            foreach (var s in new[] { "Legacy Shaders/Particles/Additive", "Mobile/Particles/Additive", "Particles/Additive" })
            {
                var sh = Shader.Find(s);
                if (sh != null) return new Material(sh) { renderQueue = queue };
            }
            return null;
        }

        /// <summary>
        /// Writes the alpha into whichever colour property the material has, checking them in this
        /// order. A material with none of them is left unchanged. On _TintColor the grey is 0.5 and
        /// the alpha is 0.5·a, because the legacy additive particle shaders double the tint.
        /// </summary>
        static void SetAuroraAlpha(Material m, float a)
        {
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f * a));
            else if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(1f, 1f, 1f, a));
            else if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(1f, 1f, 1f, a));
        }

        /// <summary>
        /// Each frame the aurora fades in, sways and pulses. Without a main camera it does nothing,
        /// and on first use it builds the layer meshes.
        /// </summary>
        void AuroraTick()
        {
            var cam = Camera.main;
            if (cam == null) return;
            if (_auGo == null) BuildAurora(cam);
            _auT0 += Time.unscaledDeltaTime;
            // Unscaled time keeps the motion going when timeScale is 0. _auK climbs from 0 to 1
            // over five seconds and is the overall fade-in.
            _auK = Mathf.MoveTowards(_auK, 1f, Time.unscaledDeltaTime / 5f);
            // Centring the root on the camera keeps the dome at a fixed distance, so it reads as
            // sky.
            _auGo.transform.position = cam.transform.position;
            for (int k = 0; k < _auR.Length; k++)
            {
                // Each layer has its own speed and phase: layer 0 turns at 0.09 and layer 4 at
                // 0.19, offset by 1.7 radians per layer.
                float ph = _auT0 * (0.09f + k * 0.025f) + k * 1.7f;
                _auR[k].transform.localRotation = Quaternion.Euler(0f, Mathf.Sin(ph) * 7f, 0f);
                // Yaw sways ±7 degrees, and vertical scale swings between 0.55 and 1.15.
                _auR[k].transform.localScale = new Vector3(1f, 0.85f + 0.30f * Mathf.Sin(ph * 1.9f + 1f), 1f);
                // The wave stays between 0.4 and 1.0, so layers dim and brighten but never vanish
                // once _auK reaches 1.
                float wave = 0.7f + 0.3f * Mathf.Sin(_auT0 * (0.3f + 0.09f * k) + k * 2.1f);
                SetAuroraAlpha(_auM[k], _auK * wave);
            }
        }

        /// <summary>
        /// Builds five curtain meshes on a sphere around the origin. AuroraHide runs first so
        /// meshes and materials from an earlier build are released before being replaced.
        /// </summary>
        void BuildAurora(Camera cam)
        {
            AuroraHide();
            _auGo = new GameObject("TP_Aurora");
            _auGo.transform.SetParent(_world.transform, false);
            // The radius follows the far clip plane but is clamped: a far plane of 1000 gives 700,
            // clamped to 320; a far plane of 100 gives 70, raised to 90.
            float R = Mathf.Clamp(cam.farClipPlane * 0.70f, 90f, 320f);
            _auR = new Renderer[5];
            _auM = new Material[5];
            for (int k = 0; k < 5; k++)
            {
                var verts = new List<Vector3>(); var cols = new List<Color>(); var tris = new List<int>();
                // Each layer has 97 columns of 10 vertices, which makes 970 vertices.
                int cs = 96, rs = 9;
                for (int ci = 0; ci <= cs; ci++)
                {
                    float u = ci / (float)cs;
                    // Each layer spans 170 degrees of longitude centred at k·23 − 40 degrees: −40
                    // for layer 0, 52 for layer 4.
                    float lon = (u - 0.5f) * 170f * Mathf.Deg2Rad + (k * 23f - 40f) * Mathf.Deg2Rad;
                    // latCenter is the curtain's lower edge in degrees, and band is how far it
                    // extends upward. Both wobble along the length so the ribbon folds.
                    float latCenter = 7f + k * 3.5f + Mathf.Sin(u * 6.3f + k * 2f) * 5f + Mathf.Sin(u * 15f + k) * 1.8f;
                    float band = 30f + k * 6f + Mathf.Sin(u * 4.6f + k * 1.3f) * 7f;
                    // fil is a fast sine along the length that gives thin vertical streaks,
                    // ranging from 0.25 to 1.
                    float fil = 0.25f + 0.75f * Mathf.Pow(Mathf.Abs(Mathf.Sin(u * 53f + k * 3f)), 0.7f) * (0.5f + 0.5f * Mathf.Sin(u * 8f + k));
                    // ends fades the first and last sixth of the columns: u = 0 gives 0, and u ≥
                    // 1/6 gives 1.
                    float ends = Mathf.Clamp01(Mathf.Min(u, 1f - u) * 6f);
                    for (int i = 0; i <= rs; i++)
                    {
                        float t = i / (float)rs;
                        float lat = (latCenter + t * band) * Mathf.Deg2Rad;
                        // This is a unit direction from longitude and latitude, scaled by R below.
                        var p = new Vector3(Mathf.Sin(lon) * Mathf.Cos(lat), Mathf.Sin(lat), Mathf.Cos(lon) * Mathf.Cos(lat));
                        // Vertex alpha ramps from 0 to 1 over the lowest 12% of rows, then falls
                        // with power 1.25 to 0 at the top row.
                        float elev = (t < 0.12f ? t / 0.12f : Mathf.Pow(1f - (t - 0.12f) / 0.88f, 1.25f)) * fil * ends;
                        // The colour shifts with height, from green through teal and blue to
                        // purple.
                        var c = t < 0.35f ? Color.Lerp(new Color(0.15f, 1f, 0.45f), new Color(0.10f, 1f, 0.80f), t / 0.35f)
                              : t < 0.70f ? Color.Lerp(new Color(0.10f, 1f, 0.80f), new Color(0.35f, 0.55f, 1f), (t - 0.35f) / 0.35f)
                              : Color.Lerp(new Color(0.35f, 0.55f, 1f), new Color(0.85f, 0.25f, 1f), (t - 0.70f) / 0.30f);
                        c.a = Mathf.Clamp01(elev);
                        verts.Add(p * R); cols.Add(c);
                    }
                }
                for (int ci = 0; ci < cs; ci++)
                    for (int i = 0; i < rs; i++)
                    {
                        // Vertex index is ci·(rs+1)+i. Here b is one row up, cb is the same row in
                        // the next column, and d is one row up in the next column.
                        int a = ci * (rs + 1) + i, b = a + 1, cb = a + rs + 1, d = cb + 1;
                        tris.Add(a); tris.Add(cb); tris.Add(b); tris.Add(b); tris.Add(cb); tris.Add(d);
                        // The same quad is added again with reversed winding so the curtain shows
                        // from both sides even when back faces are culled.
                        tris.Add(a); tris.Add(b); tris.Add(cb); tris.Add(b); tris.Add(d); tris.Add(cb);
                    }
                var mesh = new Mesh { name = "TP_Aurora" + k }; mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(verts); mesh.SetColors(cols); mesh.SetTriangles(tris, 0);
                // Bounds are set explicitly to a cube of side 2.5R around the local origin, which
                // encloses the whole sphere of radius R.
                mesh.bounds = new Bounds(Vector3.zero, Vector3.one * R * 2.5f);
                var go = new GameObject("Layer" + k); go.transform.SetParent(_auGo.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                // Render queues 2990 to 2994 give the layers a fixed order among themselves.
                _auM[k] = AuroraMat(2990 + k) ?? FlatMat(2990 + k);
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _auM[k];
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
                _auR[k] = mr;
            }
        }

        /// <summary>
        /// Meshes and materials created in code are not freed with their GameObject, so they are
        /// destroyed explicitly before the root. Resetting _auK makes the next build fade in from
        /// zero.
        /// </summary>
        void AuroraHide()
        {
            if (_auR != null)
                foreach (var r in _auR)
                {
                    if (r == null) continue;
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null) UnityEngine.Object.Destroy(mf.sharedMesh);
                }
            if (_auM != null)
                foreach (var m in _auM)
                    if (m != null) UnityEngine.Object.Destroy(m);
            if (_auGo != null) UnityEngine.Object.Destroy(_auGo);
            _auGo = null; _auR = null; _auM = null; _auK = 0f;
        }

        // ---------------------------------------------------- window glow
        void WindowTick(Transform me, string tod)
        {
            float now = Time.unscaledTime;
            // The renderer scan is costly, so it runs at most every 8 unscaled seconds.
            if (now < _winScan) return;
            _winScan = now + 8f;
            // Config words are split on commas or semicolons, trimmed and lower-cased. "glass" is
            // always added to them.
            var words = (WindowWords.Value ?? "").ToLowerInvariant().Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Trim()).Where(w => w.Length > 0).ToList();
            if (!words.Contains("glass")) words.Add("glass");
            // A renderer is dropped if any of these words appears in its name, its material name
            // or its parent's name.
            var never = new[] { "jar", "bottle", "lamp", "lantern", "cup", "mug", "vase", "aquarium",
                                "sunglass", "goggle", "visor", "water", "eye", "glasses", "lemon", "plastic",
                                "cafeitem", "avatar", "edge", "door", "greenhouse", "lod" };
            var found = new List<Renderer>();
            // Any exception inside the scan ends it silently, keeping whatever renderers were
            // found before it.
            try
            {
                foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
                {
                    if (r == null || !r.enabled || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                    string nm = (r.name ?? "").ToLowerInvariant();
                    if (nm.StartsWith("tp_") || nm.StartsWith("togetherplus")) continue;
                    string mn = r.sharedMaterial != null ? (r.sharedMaterial.name ?? "").ToLowerInvariant() : "";
                    string pn = r.transform.parent != null ? (r.transform.parent.name ?? "").ToLowerInvariant() : "";
                    // Example: "Window_Glass" matches "glass". "Sunglasses" also matches but is
                    // then dropped by "sunglass".
                    if (!words.Any(w => nm.Contains(w) || mn.Contains(w))) continue;
                    if (never.Any(w => nm.Contains(w) || mn.Contains(w) || pn.Contains(w))) continue;
                    if (r.GetComponentInParent<PlayerController>() != null) continue;
                    var s = r.bounds.size;
                    // Only objects whose largest side is between 0.35 and 6 units count as
                    // window-sized.
                    if (Mathf.Max(s.x, s.y, s.z) > 6f || Mathf.Max(s.x, s.y, s.z) < 0.35f) continue;
                    // Logs each new name and material pair once, up to 40 entries.
                    if (_winSeen.Count < 40 && _winSeen.Add(r.name + " / " + mn))
                        Plugin.Log.LogInfo("Window candidate: " + r.name + " / " + mn + " (parent " + pn + ")");
                    found.Add(r);
                }
            }
            catch { }
            // Keeps the 30 nearest candidates within 90 units. Glows for renderers outside that
            // set are destroyed below.
            var near = found.Where(r => (r.bounds.center - me.position).sqrMagnitude < 90f * 90f)
                            .OrderBy(r => (r.bounds.center - me.position).sqrMagnitude).Take(30).ToList();
            var keep = new HashSet<int>(near.Select(r => r.GetInstanceID()));
            foreach (var k in _win.Keys.Where(k => !keep.Contains(k)).ToList())
            {
                if (_win[k].Go) UnityEngine.Object.Destroy(_win[k].Go);
                _win.Remove(k);
            }
            // Counts lights nearest first. New lights are added only while fewer than eight have
            // been counted in this pass.
            int lights = 0;
            foreach (var r in near)
            {
                int id = r.GetInstanceID();
                if (!_win.TryGetValue(id, out var g) || g.Go == null)
                {
                    var b = r.bounds;
                    float size = Mathf.Clamp(Mathf.Max(b.size.x, b.size.y, b.size.z) * 1.8f, 1.2f, 3.5f);
                    // The glow is warm orange, with alpha 0.5 at night and 0.35 otherwise.
                    var go = Gfx.GlowSprite(_world.transform, b.center, size, new Color(1f, 0.74f, 0.38f, tod == "night" ? 0.5f : 0.35f), 0.05f);
                    go.transform.position = b.center;
                    g = new WinGlow { Go = go };
                    _win[id] = g;
                }
                if (g.L == null && lights < 8)
                {
                    // The light is a child of the glow object, so destroying the glow also removes
                    // the light.
                    var lgo = new GameObject("Light"); lgo.transform.SetParent(g.Go.transform, false);
                    g.L = lgo.AddComponent<Light>();
                    g.L.type = LightType.Point;
                    g.L.color = new Color(1f, 0.74f, 0.42f);
                    g.L.range = 7f;
                    g.L.intensity = 0.9f;
                    g.L.shadows = LightShadows.None;
                }
                if (g.L != null) lights++;
            }
        }

        void WindowClear()
        {
            foreach (var g in _win.Values) if (g.Go) UnityEngine.Object.Destroy(g.Go);
            _win.Clear();
            // Clearing _winScan makes the next WindowTick rescan immediately.
            _winTint.RestoreAll();
            _winScan = 0f;
        }

        /// <summary>
        /// Exclusions are checked first and always win. With words {"glass"} and never {"snow"},
        /// "snowglass" returns false.
        /// </summary>
        static bool HasWord(string s, string[] words, string[] never)
        {
            foreach (var n in never) if (s.Contains(n)) return false;
            foreach (var w in words) if (s.Contains(w)) return true;
            return false;
        }

        void IceTick()
        {
            if (Time.unscaledTime < _iceNext) return;
            // The time is pushed forward even when the word list is empty, so an empty list still
            // costs only one check per 10 seconds.
            _iceNext = Time.unscaledTime + 10f;
            var words = (IceWords.Value ?? "").ToLowerInvariant().Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Trim()).Where(w => w.Length > 0).ToArray();
            if (words.Length == 0) return;
            try
            {
                foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
                {
                    if (r == null || r is ParticleSystemRenderer) continue;
                    string rn = (r.name ?? "").ToLowerInvariant();
                    if (rn.StartsWith("tp_") || rn.StartsWith("togetherplus")) continue;
                    // Every material slot is checked, so one renderer can have several materials
                    // tinted.
                    foreach (var m in r.sharedMaterials)
                    {
                        if (m == null) continue;
                        string n = (m.name ?? "").ToLowerInvariant();
                        // Material names containing an IceNever word are skipped even when they
                        // match a configured word.
                        if (!HasWord(n, words, IceNever)) continue;
                        // Logs each material name once, up to 30 names.
                        if (_iceSeen.Count < 30 && _iceSeen.Add(n))
                            Plugin.Log.LogInfo("Ice material: " + n + " shader " + (m.shader != null ? m.shader.name : "?"));
                        // The callback gets a colour property name and its current value and
                        // returns a replacement. Alpha is always kept.
                        _iceTint.Apply(m, (pn, c) =>
                        {
                            string p = pn.ToLowerInvariant();
                            if (p.Contains("outline")) return c;                                  // keep the dark hand-drawn lines
                            if (p.Contains("shadow") || p.Contains("shade") || p.Contains("dark"))
                                return new Color(0.46f, 0.56f, 0.76f, c.a);                       // cool steel shadow, not pure navy
                            return new Color(0.72f, 0.80f, 0.92f, c.a);                           // airy pale blue light
                        });
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Ice materials: " + e.Message); }
        }

        void IceRestore()
        {
            try { _iceTint.RestoreAll(); } catch { }
            // Resetting the timer lets the next IceTick reapply the tint immediately.
            _iceNext = 0f;
        }

        /// <summary>
        /// Shader names in a fixed order, from render-pipeline lit shaders to a sprite shader.
        /// </summary>
        static readonly string[] LitShaders = { "Universal Render Pipeline/Simple Lit", "Universal Render Pipeline/Lit", "Standard", "Unlit/Texture", "Sprites/Default" };

        static readonly Color[] PetalColors =
        {
            new Color(1f, 0.55f, 0.75f), new Color(0.98f, 0.97f, 0.94f), new Color(1f, 0.84f, 0.2f),
            new Color(0.66f, 0.46f, 0.92f), new Color(0.92f, 0.26f, 0.3f), new Color(0.52f, 0.72f, 1f)
        };

        static readonly Color[] FlyColors =
        {
            new Color(1f, 0.62f, 0.2f), new Color(0.95f, 0.88f, 0.3f), new Color(0.5f, 0.75f, 1f),
            new Color(1f, 0.55f, 0.75f), new Color(0.98f, 0.98f, 0.95f)
        };

        static readonly Color[] RainbowBands =
        {
            new Color(1f, 0.25f, 0.25f), new Color(1f, 0.55f, 0.2f), new Color(1f, 0.9f, 0.3f), new Color(0.45f, 0.9f, 0.4f),
            new Color(0.3f, 0.8f, 0.95f), new Color(0.35f, 0.5f, 1f), new Color(0.6f, 0.35f, 0.9f)
        };

        public static readonly string[] TimeNames = { "Off", "Auto", "Morning", "Evening", "Night" };

        static readonly Color PkLine = new Color(0.3f, 0.12f, 0.04f);

        public static readonly string[] Names = { "Off", "Auto", "Spring", "Summer", "Autumn", "Winter" };

        /// <summary>
        /// Material-name exclusions for the ice tint, checked by HasWord before any configured
        /// word.
        /// </summary>
        static readonly string[] IceNever = { "snow", "sand", "dirt", "path", "stone", "rock", "mud", "road", "water", "cobble", "gravel", "flower", "wood", "leaf", "lotus" };
    }
}
