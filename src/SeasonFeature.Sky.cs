/*
 * Draws the night sky (stars, moon and glow on a sphere that follows the camera), a rainbow after
 * rain, drifting leaf wind and rain sound, and holds the time-of-day and decoration-placement
 * helpers. Per-frame ticks build their objects on first need and destroy them again in the
 * matching clear or hide methods, so each built object has a nulling teardown path. The sky fades
 * over four seconds and is torn down only once fully faded. Ground and placement checks share one
 * raycast helper that ignores trigger colliders and anything under a PlayerController.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace TogetherPlus;

internal sealed partial class SeasonFeature : Feature
{
    /// <summary>
    /// Appends one square of half-size s centred at o, spanned by f and r, with indices offset by
    /// the current vertex count b, so the four lists must be kept in step. Each face is added twice
    /// with opposite winding, six indices apiece, so the quad shows from both sides under back-face
    /// culling.
    /// </summary>
    private static void AddQuad(List<Vector3> v, List<Vector2> uv, List<Color> c, List<int> t,
                                Vector3 o, Vector3 f, Vector3 r, float s, Color col)
    {
        int b = v.Count;
        v.Add(o - f * s - r * s); uv.Add(new Vector2(0, 0));
        v.Add(o - f * s + r * s); uv.Add(new Vector2(0, 1));
        v.Add(o + f * s + r * s); uv.Add(new Vector2(1, 1));
        v.Add(o + f * s - r * s); uv.Add(new Vector2(1, 0));
        for (int k = 0; k < 4; k++) { c.Add(col); }
        t.Add(b); t.Add(b + 1); t.Add(b + 2); t.Add(b); t.Add(b + 2); t.Add(b + 3);
        t.Add(b); t.Add(b + 2); t.Add(b + 1); t.Add(b); t.Add(b + 3); t.Add(b + 2); // backface
    }

    // ---------------------------------------------------------------- puddles

    private void PuddleClear()
    {
        // The mesh reference is dropped below without its own Destroy call, and the puddle list is
        // emptied so nothing refers to the destroyed object.
        if (_puddleGo != null) { UnityEngine.Object.Destroy(_puddleGo); }
        _puddleGo = null;
        _puddleMesh = null;
        _puddles.Clear();
    }

    // ---------------------------------------------------------------- night sky: stars, moon, glow
    // Everything sits on a sphere that follows the camera.

    private void SkyTick(bool on)
    {
        // Fades at a quarter per second, so a full fade in or out takes four seconds; SkyClear
        // runs only after the fade has reached zero.
        _skyFade = Mathf.MoveTowards(_skyFade, on ? 1f : 0f, Time.deltaTime / 4f);
        if (!on && _skyFade <= 0f) { SkyClear(); return; }
        var cam = Camera.main;
        if (cam == null) { return; }
        // The sky is built lazily against the current main camera, whose far plane sets the sphere
        // radius.
        if (_skyGo == null) { BuildSky(cam); }
        // Only the root follows the camera, so stars and moon keep fixed directions and never get
        // closer as the player moves.
        _skyGo.transform.position = cam.transform.position;
        var mc = Color.white; mc.a = _skyFade;
        _starMat.color = mc;
        _moonMat.color = new Color(1f, 0.97f, 0.88f, _skyFade);
        _glowMat.color = new Color(0.75f, 0.82f, 1.00f, 0.35f * _skyFade);

        // Star colours are rewritten at most every 0.15 s of unscaled time rather than every
        // frame, so the rate holds even when the game is paused or slowed.
        if (Time.unscaledTime >= _nextTwinkle)
        {
            _nextTwinkle = Time.unscaledTime + 0.15f;
            // Four colours per star, matching the four vertices each star gets in BuildSky;
            // SetColors needs exactly one colour per vertex.
            var cols = new List<Color>(_starN * 4);
            float t = Time.unscaledTime;
            for (int i = 0; i < _starN; i++)
            {
                // Brightness swings between 0.3 and 1.0 times the star's base value, at 1.2 to 1.5
                // radians per second, with the phase scaled by 20 so neighbours do not pulse
                // together.
                float tw = _starBase[i] * (0.65f + 0.35f * Mathf.Sin(t * (1.2f + _starPh[i] * 0.3f) + _starPh[i] * 20f));
                var c = _starCols[i]; c.a = tw;
                cols.Add(c); cols.Add(c); cols.Add(c); cols.Add(c);
            }
            _starMesh.SetColors(cols);
        }
    }

    private void BuildSky(Camera cam)
    {
        // Keeps the sphere inside the far clip plane: a far plane of 1000 gives 800, clamped to
        // 400; a far plane of 50 gives 40, raised to 60.
        _skyRadius = Mathf.Clamp(cam.farClipPlane * 0.8f, 60f, 400f);
        _skyGo = new GameObject("TP_Sky");
        _skyGo.transform.SetParent(_world.transform, false);

        _starN = 420;
        _starCols = new Color[_starN]; _starPh = new float[_starN]; _starBase = new float[_starN];
        _starDirs = new Vector3[_starN];
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
        for (int i = 0; i < _starN; i++)
        {
            Vector3 d; // random direction, upper half
            // Rejection sampling inside the unit ball with y at least 0.02 keeps directions spread
            // over the upper hemisphere; the lower bound on length avoids normalising tiny
            // vectors.
            do { d = new Vector3(Rand(_rng, -1f, 1f), Rand(_rng, 0.02f, 1f), Rand(_rng, -1f, 1f)); }
            while (d.sqrMagnitude > 1f || d.sqrMagnitude < 0.05f);
            d.Normalize(); _starDirs[i] = d;
            // f is horizontal and perpendicular to d, r is perpendicular to both, so each quad
            // faces the centre of the sphere.
            Vector3 f = Vector3.Cross(Vector3.up, d).normalized, r = Vector3.Cross(d, f);
            // Star half-size scales with the radius; at radius 400 it lands between about 1.1 and
            // 3.0 units.
            float s = _skyRadius * Rand(_rng, 0.0028f, 0.0075f);
            Vector3 o = d * _skyRadius;
            int b = v.Count;
            v.Add(o - f * s - r * s);
            v.Add(o - f * s + r * s);
            v.Add(o + f * s + r * s);
            v.Add(o + f * s - r * s);
            uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0));
            t.Add(b); t.Add(b + 1); t.Add(b + 2); t.Add(b); t.Add(b + 2); t.Add(b + 3);
            float p = (float)_rng.NextDouble();
            // About 20% of stars are bluish, 15% warm and the remaining 65% white.
            _starCols[i] = p < 0.2f ? new Color(0.75f, 0.85f, 1f) : (p < 0.35f ? new Color(1f, 0.92f, 0.75f) : Color.white);
            _starBase[i] = Rand(_rng, 0.45f, 1f);
            _starPh[i] = (float)_rng.NextDouble();
        }
        _starMesh = new Mesh { name = "TP_Stars" };
        _starMesh.SetVertices(v); _starMesh.SetUVs(0, uv); _starMesh.SetTriangles(t, 0);
        var cs = new List<Color>();
        // Placeholder white colours until the first twinkle pass replaces them.
        for (int i = 0; i < _starN * 4; i++) { cs.Add(Color.white); }
        _starMesh.SetColors(cs);
        // Wide bounds centred on the sky root keep the star mesh from being culled while the
        // camera looks around.
        _starMesh.bounds = new Bounds(Vector3.zero, Vector3.one * _skyRadius * 2.5f);
        var stars = new GameObject("stars");
        stars.transform.SetParent(_skyGo.transform, false);
        stars.AddComponent<MeshFilter>().sharedMesh = _starMesh;
        _starMat = FlatMat(2990); _starMat.mainTexture = Soft;
        var mr = stars.AddComponent<MeshRenderer>();
        mr.sharedMaterial = _starMat; mr.shadowCastingMode = ShadowCastingMode.Off;

        // The moon and glow textures are static and created once, then reused by later rebuilds.
        if (_moonTex == null) { MakeMoonTextures(); }
        var dir = new Vector3(0.38f, 0.50f, 0.62f).normalized;
        _glowMat = FlatMat(2991); _glowMat.mainTexture = _glowTex;
        _moonMat = FlatMat(2992); _moonMat.mainTexture = _moonTex;
        // Glow and moon share one direction and distance; the glow quad is about 3.2 times the
        // moon's size so it shows as a halo around it.
        MakeSkyQuad("glow", dir, _skyRadius * 0.90f, _skyRadius * 0.34f, _glowMat);
        MakeSkyQuad("moon", dir, _skyRadius * 0.90f, _skyRadius * 0.105f, _moonMat);
    }

    /// <summary>One quad at a fixed direction on the sphere (moon / glow).</summary>
    private void MakeSkyQuad(string name, Vector3 dir, float dist, float size, Material mat)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_skyGo.transform, false);
        // Uses the same basis as the star quads so the quad faces the sphere centre; bounds are
        // set around its offset position.
        Vector3 f = Vector3.Cross(Vector3.up, dir).normalized, r = Vector3.Cross(dir, f);
        Vector3 o = dir * dist;
        var m = new Mesh { name = name };
        m.SetVertices(new List<Vector3> { o - f * size - r * size, o - f * size + r * size, o + f * size + r * size, o + f * size - r * size });
        m.SetUVs(0, new List<Vector2> { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) });
        m.SetTriangles(new List<int> { 0, 1, 2, 0, 2, 3 }, 0);
        m.bounds = new Bounds(o, Vector3.one * size * 3f);
        go.AddComponent<MeshFilter>().sharedMesh = m;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat; mr.shadowCastingMode = ShadowCastingMode.Off;
    }

    private static void MakeMoonTextures()
    {
        // soft halo for the glow quad
        _glowTex = MakeTex(SnowN, SnowN,
            (u, v) => { float d = Mathf.Sqrt(u * u + v * v); return Mathf.Pow(1f - d, 2.2f); });
        var moon = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        moon.wrapMode = TextureWrapMode.Clamp; moon.filterMode = FilterMode.Bilinear; moon.hideFlags = HideFlags.HideAndDontSave;
        _moonTex = moon;
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                // Pixel centres are mapped to the range -1 to 1, so d is the normalised distance
                // from the texture centre.
                float u = (x + 0.5f) / 128f * 2f - 1f, v = (y + 0.5f) / 128f * 2f - 1f;
                float d = Mathf.Sqrt(u * u + v * v);
                // Alpha is fully opaque up to d of about 0.78 and drops to zero at 0.82, which
                // gives the disc an edge about 0.04 wide.
                float disc = Mathf.Clamp01((0.82f - d) * 24f);
                float crater = 0f;            // darker maria (lunar seas)
                // Each term is a cone that peaks at 1 on its centre and reaches zero at a radius
                // of 1/scale, for example about 0.29 for the first.
                crater += Mathf.Clamp01(1f - Mathf.Sqrt(Mathf.Pow(u + 0.25f, 2) + Mathf.Pow(v - 0.20f, 2)) * 3.4f);
                crater += Mathf.Clamp01(1f - Mathf.Sqrt(Mathf.Pow(u - 0.30f, 2) + Mathf.Pow(v - 0.10f, 2)) * 4.5f) * 0.8f;
                crater += Mathf.Clamp01(1f - Mathf.Sqrt(Mathf.Pow(u + 0.05f, 2) + Mathf.Pow(v + 0.38f, 2)) * 5f) * 0.7f;
                float crater2 = Mathf.Clamp01(1f - Mathf.Sqrt(Mathf.Pow(u - 0.45f, 2) + Mathf.Pow(v + 0.30f, 2)) * 14f) * 0.5f; // small crater
                // At the centre of the first sea the shade is 1 - 0.28 = 0.72; the small crater
                // can take off up to 0.15 more.
                float shade = 1f - 0.28f * Mathf.Clamp01(crater) - crater2 * 0.30f;
                float rim = 1f - 0.18f * Mathf.Clamp01(d / 0.82f); // limb darkening
                float g = shade * rim;
                // Green and blue are scaled slightly down for a warm tint, and the disc mask goes
                // into alpha.
                moon.SetPixel(x, y, new Color(g, g * 0.985f, g * 0.94f, disc));
            }
        }
        // Apply uploads the SetPixel changes to the GPU; without it the texture would not show
        // them.
        moon.Apply();
    }

    private void SkyClear()
    {
        // Destroying a GameObject does not free meshes or materials built at runtime, so each
        // child's mesh and the three materials are destroyed here.
        if (_skyGo != null)
        {
            foreach (var mf in _skyGo.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh != null) { UnityEngine.Object.Destroy(mf.sharedMesh); }
            }
            UnityEngine.Object.Destroy(_skyGo);
        }
        if (_starMat != null) { UnityEngine.Object.Destroy(_starMat); }
        if (_moonMat != null) { UnityEngine.Object.Destroy(_moonMat); }
        if (_glowMat != null) { UnityEngine.Object.Destroy(_glowMat); }
        _skyGo = null; _starMesh = null; _starMat = null; _moonMat = null; _glowMat = null;
        // Resetting the fade makes the next enable fade in from zero.
        _skyFade = 0f;
    }

    // ---------------------------------------------------------------- living air: leaves, rainbow, rain sound

    private void ExtrasTick(Transform me, string season, string tod, string wx)
    {
        float now = Time.unscaledTime;

        // leaves: drift azimuth slowly, gust louder occasionally - never stops
        if (_leaves != null && now >= _nextWind)
        {
            _nextWind = now + 0.4f;
            float ang = now * 0.03f;                                    // ~ 3.5 min to turn
            // The gust swings between 1.3 and 3.9 times the configured strength, with a period of
            // about 18 s.
            float gust = WindStrength.Value * (2.6f + Mathf.Sin(now * 0.35f) * 1.3f);
            var vx = _leaves.velocityOverLifetime;
            // Each axis gets a random spread of plus or minus 0.4 around the wind vector, so
            // leaves do not all move in parallel.
            vx.x = new ParticleSystem.MinMaxCurve(Mathf.Cos(ang) * gust - 0.4f, Mathf.Cos(ang) * gust + 0.4f);
            vx.z = new ParticleSystem.MinMaxCurve(Mathf.Sin(ang) * gust - 0.4f, Mathf.Sin(ang) * gust + 0.4f);
        }

        // rainbow after rain, day only
        if (_prevWx == "rain" && wx == "off" && tod != "night" && Rainbow.Value) { _rainbowStart = now; }
        _prevWx = wx;
        float el = now - _rainbowStart;
        // Fades in over 8 s, holds, and fades out over the last 25 s of 150; for example at 4 s it
        // is 0.5, at 140 s it is 0.4, and a negative elapsed time gives 0.
        float fade = el < 0 || el > 150f ? 0f : Mathf.Min(el / 8f, 1f) * Mathf.Min((150f - el) / 25f, 1f);
        if (fade > 0f && tod != "night") { RainbowShow(fade); } else { RainbowHide(); }

        WeatherAudio(me, wx);
    }

    private void ExtrasTeardown()
    {
        // Resetting _prevWx to "off" stops a stale rain value from starting a rainbow on the next
        // tick.
        RainbowHide();
        if (_wAudioGo != null) { UnityEngine.Object.Destroy(_wAudioGo); }
        _wAudioGo = null; _rainSrc = null; _lp = null;
        _indoor = 0f; _prevWx = "off";
    }

    // ---- rainbow ----------------------------------------------------------

    private void RainbowShow(float k)
    {
        var cam = Camera.main;
        if (cam == null) { return; }
        FindSun();
        // The sun direction is the reverse of the light's forward vector, with a fixed fallback
        // when no sun was found.
        Vector3 sun = _sun != null ? -_sun.transform.forward : new Vector3(0.4f, 0.4f, 0.5f);
        if (sun.y < 0.05f || sun.y > 0.65f)
        {   // keep the bow in the sky ahead
            var flat = new Vector2(sun.x, sun.z);
            if (flat.sqrMagnitude < 0.01f) { flat = new Vector2(0.6f, 0.8f); }
            flat.Normalize();
            // The horizontal part is kept and the elevation forced to 0.30, which is about 0.98
            // long before the Normalize below.
            sun = new Vector3(flat.x * 0.94f, 0.30f, flat.y * 0.94f);
        }
        sun.Normalize();
        // Rebuilding only when the sun has moved more than 2 degrees avoids building a new mesh
        // every frame.
        if (_rbGo == null || Vector3.Angle(sun, _rbSun) > 2f)
        {
            BuildRainbow(sun, cam);
        }
        _rbGo.transform.position = cam.transform.position;   // fixed direction, follow the player
        // Only the material alpha changes with the fade, so the mesh stays built while it fades.
        _rbMat.color = new Color(1f, 1f, 1f, k);
    }

    private void BuildRainbow(Vector3 sun, Camera cam)
    {
        RainbowHide();
        _rbSun = sun;
        // Same camera-bounded idea as the sky radius, clamped to 60 to 320 units.
        float R = Mathf.Clamp(cam.farClipPlane * 0.75f, 60f, 320f);
        Vector3 away = -sun;                       // anti-solar point
        // u and w span the plane perpendicular to the anti-solar direction, so each band is a cone
        // around it.
        Vector3 u = Vector3.Cross(away, Vector3.up).normalized, w = Vector3.Cross(away, u);
        var v = new List<Vector3>(); var c = new List<Color>(); var t = new List<int>();
        for (int b = 0; b < RainbowBands.Length; b++)
        {
            // Bands start at 40.2 degrees from the anti-solar point and each is 0.32 degrees wide,
            // laid out outward in band order.
            float a0 = (40.2f + b * 0.32f) * Mathf.Deg2Rad;
            float a1 = a0 + 0.32f * Mathf.Deg2Rad;
            // The first and last bands get 0.6 of the base alpha of 0.34 to soften the bow's
            // edges.
            float w0 = 0.34f * (b == 0 || b == RainbowBands.Length - 1 ? 0.6f : 1f);
            int start = v.Count;
            // 121 steps close the ring, with the last pair repeating the first position, so quad i
            // can always use pairs i and i+1.
            for (int i = 0; i <= 120; i++)
            {
                float th = Mathf.PI * 2f * i / 120f;
                Vector3 rp = u * Mathf.Cos(th) + w * Mathf.Sin(th);
                Vector3 o = away * Mathf.Cos(a0) + rp * Mathf.Sin(a0);
                Vector3 inn = away * Mathf.Cos(a1) + rp * Mathf.Sin(a1);
                // Alpha fades near the horizon: 0 at y = -0.02 and full from about y = 0.063.
                float below = Mathf.Clamp01((o.y + 0.02f) * 12f);
                Color col = RainbowBands[b]; col.a = w0 * below;
                v.Add(o * R); c.Add(col);
                v.Add(inn * R); c.Add(col);
            }
            for (int i = 0; i < 120; i++)
            {
                int q = start + i * 2;
                // Quads whose outer edge lies wholly below the horizon margin get no triangles;
                // their vertices stay in the list.
                if (v[q].y < -R * 0.03f && v[q + 2].y < -R * 0.03f) { continue; }
                t.Add(q); t.Add(q + 1); t.Add(q + 2); t.Add(q + 1); t.Add(q + 3); t.Add(q + 2);
            }
        }
        // 32-bit indices lift the 65535-vertex limit of the default 16-bit format.
        var m = new Mesh { name = "TP_Rainbow", indexFormat = IndexFormat.UInt32 };
        m.SetVertices(v); m.SetColors(c); m.SetTriangles(t, 0);
        m.bounds = new Bounds(Vector3.zero, Vector3.one * R * 2.5f);
        _rbGo = new GameObject("TP_Rainbow");
        // Without a world object the rainbow stays at scene root; RainbowHide still destroys it.
        if (_world != null) { _rbGo.transform.SetParent(_world.transform, false); }
        _rbGo.AddComponent<MeshFilter>().sharedMesh = m;
        _rbMat = FlatMat(2994);
        var mr = _rbGo.AddComponent<MeshRenderer>();
        mr.sharedMaterial = _rbMat; mr.shadowCastingMode = ShadowCastingMode.Off;
    }

    private void RainbowHide()
    {
        if (_rbGo != null)
        {
            var mf = _rbGo.GetComponent<MeshFilter>();
            // The mesh is destroyed separately because destroying the GameObject leaves it in
            // memory.
            if (mf != null && mf.sharedMesh != null) { UnityEngine.Object.Destroy(mf.sharedMesh); }
            UnityEngine.Object.Destroy(_rbGo);
        }
        if (_rbMat != null) { UnityEngine.Object.Destroy(_rbMat); }
        _rbGo = null; _rbMat = null;
    }

    // ---- rain sound -------------------------------------------------------

    private static AudioClip RainClip()
    {
        // Built once and cached statically, so later audio objects reuse the same clip.
        if (_rainClip == null) { _rainClip = Synth.Rain(); }
        return _rainClip;
    }

    private void WeatherAudio(Transform me, string wx)
    {
        float target = 0f;
        if (WeatherSound.Value) { target = (wx == "rain" ? 1f : 0f) * WeatherVolume.Value; }
        // No audio object is created until rain is wanted; once a source exists it keeps being
        // updated so it can fade out.
        if (target <= 0.001f && _rainSrc == null) { return; }
        if (Time.unscaledTime >= _nextIndoor)
        {
            _nextIndoor = Time.unscaledTime + 0.4f;
            // Shelter is sampled every 0.4 s from half a unit above the player's position by
            // casting upward.
            _indoorTarget = me != null && Covered(me.position + Vector3.up * 0.5f) ? 1f : 0f;
        }
        // At 1.5 per second the indoor blend takes about 0.67 s to switch fully.
        _indoor = Mathf.MoveTowards(_indoor, _indoorTarget, Time.deltaTime * 1.5f);
        if (_rainSrc == null)
        {
            _wAudioGo = new GameObject("TP_WeatherAudio");
            _wAudioGo.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(_wAudioGo);
            _rainSrc = _wAudioGo.AddComponent<AudioSource>();
            _rainSrc.clip = RainClip(); _rainSrc.loop = true; _rainSrc.spatialBlend = 0f;
            _rainSrc.playOnAwake = false; _rainSrc.volume = 0f;
            _lp = _wAudioGo.AddComponent<AudioLowPassFilter>();
        }
        // Indoors the volume drops to 35%: with a target of 0.8 the wanted level is 0.28, and
        // DndFeature.Active forces zero.
        float want = DndFeature.Active ? 0f : target * (1f - 0.65f * _indoor);
        // Volume ramps at 0.25 per second, so going from silent to full takes 4 s.
        _rainSrc.volume = Mathf.MoveTowards(_rainSrc.volume, want, Time.deltaTime * 0.25f);
        // Indoors the low-pass cutoff goes from 22000 Hz down to 1000 Hz, so the rain sounds
        // muffled.
        _lp.cutoffFrequency = Mathf.Lerp(22000f, 1000f, _indoor);
        if (_rainSrc.volume > 0.002f) { if (!_rainSrc.isPlaying) { _rainSrc.Play(); } }
        else if (_rainSrc.isPlaying && target <= 0.001f) { _rainSrc.Stop(); }
    }

    // ---------------------------------------------------------------- decoration placement

    private static bool IsDecoObstacle(RaycastHit h)   // steep enough to block: walls, tree trunks
    {
        var col = h.collider;
        // Terrain and any surface whose normal points more than 0.5 upward, so slopes under 60
        // degrees from flat, count as ground, not obstacles.
        if (col == null || col is TerrainCollider || h.normal.y > 0.5f) { return false; }
        if (col.GetComponentInParent<PlayerController>() != null) { return false; }
        return true;
    }

    private bool Anchor(ref RaycastHit hit, float unit)  // true: spot next to an obstacle found, hit moved there
    {
        // Probes 10 horizontal directions 36 degrees apart from 0.6 above the hit and keeps the
        // nearest obstacle within 3.4 units.
        var o0 = hit.point + Vector3.up * 0.6f;
        float best = 99f; var pos0 = Vector3.zero; var dir0 = Vector3.zero;
        for (int i = 0; i < 10; i++)
        {
            float a = i * Mathf.PI * 2f / 10f;
            var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            foreach (var h in Physics.RaycastAll(o0, d, 3.4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (!IsDecoObstacle(h) || h.distance >= best) { continue; }
                best = h.distance; pos0 = h.point; dir0 = d;
            }
        }
        // Rejects the case with no obstacle found (best stays 99) as well as obstacles between 3.3
        // and 3.4 units away.
        if (best > 3.3f) { return false; }
        // Steps back from the obstacle by 0.45 + 0.9 * unit, which is 1.35 for a unit of 1, before
        // looking for ground.
        var o = pos0 - dir0 * (0.45f + unit * 0.9f);
        if (!Raycast(o + Vector3.up * 3f, Vector3.down, 8f, out RaycastHit g)) { return false; }
        // The new ground must be nearly flat (normal y of at least 0.93, about 22 degrees) and
        // within 0.6 of the original height; otherwise hit is left unchanged.
        if (g.normal.y < 0.93f || Mathf.Abs(g.point.y - hit.point.y) > 0.6f || Covered(g.point) || IsWater(g) || !SurfaceOk(g) || Blocked(g, unit))
        {
            return false;
        }
        hit = g; return true;
    }

    private bool OpenSpot(RaycastHit hit, float unit)    // flat, nothing around it
    {
        // Checks 8 directions 45 degrees apart; any obstacle within 2.2 units fails the spot at
        // once.
        var o = hit.point + Vector3.up * 0.8f; int blocked = 0;
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI / 4f;
            var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            foreach (var h in Physics.RaycastAll(o, d, 2.2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (IsDecoObstacle(h)) { return false; }
            }
            // Ground sampled 1.8 units out must be within 0.35 of the spot's height, not water,
            // and an allowed surface.
            if (Raycast(o + d * 1.8f + Vector3.up * 2f, Vector3.down, 6f, out RaycastHit g) && Mathf.Abs(g.point.y - hit.point.y) <= 0.35f && !IsWater(g) && SurfaceOk(g))
            {
                continue;
            }
            if (++blocked > 1) { return false; }         // at most one direction without fitting ground
        }
        return true;
    }

    // ---------------------------------------------------------------- config / readouts

    private void BindWorld(ConfigFile cfg)
    {
        // The value must be one of TimeNames, and the description text is shown to the user.
        TimeOfDay = cfg.Bind(Plugin.Sec(Title), "TimeOfDay", "Off", new ConfigDescription(
            "Off, Auto (real clock, the hours depend on the season: e.g. winter 7-9 morning, 15-17 evening, 17-7 night) or a fixed time of day.",
            new AcceptableValueList<string>(TimeNames)));
        Pumpkins = Bind(cfg, "Pumpkins", true, "Autumn: pumpkins lie around on the ground near you.");
        // Limits the count to 0 through 60.
        PumpkinCount = cfg.Bind(Plugin.Sec(Title), "PumpkinCount", 22, new ConfigDescription("How many pumpkins around you.", new AcceptableValueRange<int>(0, 60)));
        PumpkinSize = BindRange(cfg, "PumpkinSize", 1.0f, 0.4f, 2.5f, "Size of the pumpkins.");
        PumpkinAvoid = cfg.Bind(Plugin.Sec(Title), "DecorAvoidSurfaces",
            "sand,beach,path,road,street,dirt,gravel,stone,rock,cobble,pave,wood,plank,floor,bridge,tile,concrete,asphalt,water,snow,mud,stairs,carpet",
            "Pumpkins, flowers and snowmen are never placed on ground whose terrain layer / material name contains one of these words (comma separated). The names found are written to the BepInEx log (\"Pumpkin surface\").");
        PumpkinOnly = cfg.Bind(Plugin.Sec(Title), "DecorOnlySurfaces", "",
            "Optional: ONLY place pumpkins, flowers and snowmen on ground whose name contains one of these words, e.g. grass,gras,meadow. Empty = anywhere that is not avoided.");
        CustomOnly = Bind(cfg, "CustomLayoutOnly", true, "When you have placed snowmen / pumpkins yourself (Deko tab), only those are shown and the random ones are switched off.");
        SnowGround = Bind(cfg, "SnowGround", true, "Winter: small snow drifts piled up against walls, trees and objects.");
    }

    public string TimeName
    {
        get
        {
            // A time received from the host wins over the local setting while following the host.
            string m = FollowHost.Value && !string.IsNullOrEmpty(_hostTime) ? _hostTime : TimeOfDay.Value;
            m = (m ?? "off").ToLowerInvariant();
            if (m == "auto")
            {
                // Local clock hour; the defaults before the switch apply to any season name not
                // listed.
                int h = DateTime.Now.Hour;
                int mo = 5, me2 = 9, ea = 17, en = 21;
                switch (CurrentName)                 // hours per season
                {
                    case "winter": mo = 7; me2 = 9; ea = 15; en = 17; break;
                    case "autumn": mo = 6; me2 = 9; ea = 17; en = 19; break;
                    case "summer": mo = 4; me2 = 7; ea = 20; en = 23; break;
                    case "spring": mo = 5; me2 = 8; ea = 18; en = 21; break;
                }
                // Example for winter: hour 8 is morning, 12 is day, 16 is evening and 18 is night.
                if (h >= mo && h < me2) { return "morning"; }
                if (h >= ea && h < en) { return "evening"; }
                if (h >= en || h < mo) { return "night"; }
                return "day";
            }
            // Any fixed value other than morning, evening or night, including off, reads as day.
            return m == "morning" || m == "evening" || m == "night" ? m : "day";
        }
    }

    public static string ParseTime(string input)
    {
        // Matching ignores case and surrounding spaces; null becomes an empty string and, like any
        // unknown word, returns null.
        switch ((input ?? "").Trim().ToLowerInvariant())
        {
            case "off": case "aus": case "day": case "tag": return "Off";
            case "auto": return "Auto";
            case "morning": case "morgen": case "morgens": return "Morning";
            case "evening": case "abend": case "abends": return "Evening";
            case "night": case "nacht": return "Night";
        }
        return null;
    }

    /// <summary>Sets the time of day and, as host, tells everyone.</summary>
    public void ChooseTime(string name)
    {
        // Clearing the host time lets the local choice take effect at once.
        TimeOfDay.Value = name; _hostTime = null;
        if (!Enabled.Value) { Enabled.Value = true; }
        // TimeName sends the resolved period, so with Auto the peers get a fixed value; a "day"
        // result parses as "Off" on the receiver and clears its host time.
        if (GtNet.IsHost && BroadcastToLobby.Value) { GtNet.Send("T|" + TimeName); }
    }

    public void OnHostTime(string name)
    {
        if (!FollowHost.Value) { return; }
        string m = ParseTime(name);
        if (m == null) { return; }
        // "Off" hands control back to the local setting with no message.
        if (m == "Off") { _hostTime = null; return; }
        _hostTime = m;
        Game.Say("The host set the time of day: " + m, 3.2f);
    }

    private static bool Raycast(Vector3 from, Vector3 dir, float dist, out RaycastHit hit)
    {
        // RaycastAll returns hits in no set order, so the loop picks the nearest valid one by
        // distance.
        var hits = Physics.RaycastAll(from, dir, dist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue; hit = default; bool any = false;
        for (int i = 0; i < hits.Length; i++)
        {
            if (hits[i].distance >= best) { continue; }
            // Colliders under a PlayerController are skipped so players never count as ground or
            // roof.
            if (hits[i].collider == null || hits[i].collider.GetComponentInParent<PlayerController>() != null) { continue; }
            best = hits[i].distance; hit = hits[i]; any = true;
        }
        return any;
    }
    /// <summary>
    /// A point counts as covered when anything lies up to 25 units above it, starting 0.3 up so the
    /// ground under the point is not hit.
    /// </summary>
    private static bool Covered(Vector3 p) { return Raycast(p + Vector3.up * 0.3f, Vector3.up, 25f, out _); }
}
