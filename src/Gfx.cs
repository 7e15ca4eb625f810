/*
 * Builds every visual from code: shader lookup, cached materials, procedurally painted textures,
 * meshes and renderer GameObjects, plus small behaviours that animate them each frame. Material
 * builders pick the first available shader through Find and memoise results by a string key, and
 * the texture generators share Make, which memoises by key as well. GlowSprite and LightCone
 * attach GlowBillboard and ConeFade, which fade alpha by NightLevel.Value. NightLevel eases once
 * per frame towards LampFeature.DarkTarget. LightFlicker drives a Light's intensity and a
 * renderer's emission from layered Perlin noise.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TogetherPlus;

// Hand-built art: procedural materials, textures, meshes and light decals — no asset files.
internal static class Gfx
{
    public const int NoRayLayer = 2; // "Ignore Raycast" is always free.

    public static readonly string[] LitShaders = {
        "Universal Render Pipeline/Simple Lit", "Universal Render Pipeline/Lit",
        "Standard", "Unlit/Texture", "Sprites/Default"
    };

    public static readonly string[] FxShaders = { "Sprites/Default", "UI/Default" };

    /// <summary>
    /// Tries the names in order and returns the first shader the running pipeline provides, so a
    /// URP shader wins over built-in fallbacks; with none found it returns null, and the material
    /// builders then return null as well.
    /// </summary>
    public static Shader Find(string[] names)
    {
        foreach (var n in names) { var s = Shader.Find(n); if (s != null) return s; }
        return null;
    }

    // ---- materials -----------------------------------------------------------
    private static readonly Dictionary<string, Material> Cache = new();

    // A 2x2 flat, single-colour texture.
    public static Texture2D Solid(Color c)
    {
        // Not cached and without mipmaps; Lit calls this for each new untextured material, and the
        // texture itself carries the colour.
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        t.SetPixels(new[] { c, c, c, c });
        t.Apply();
        return t;
    }

    public static Material Lit(Color c, float smooth = 0.12f, Texture2D tex = null)
    {
        // The key joins colour, smoothness and texture instance id, so the same arguments return
        // the same shared material; a cached entry that Unity has destroyed compares equal to null
        // and is rebuilt.
        string key = "L" + c + smooth + (tex != null ? tex.GetInstanceID().ToString() : "");
        if (Cache.TryGetValue(key, out var cached) && cached != null) return cached;
        var sh = Find(LitShaders);
        if (sh == null) return null;
        var m = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        // Without a texture the colour is painted into a Solid texture and the tint below is
        // white, so the colour is not applied twice; with a texture, c tints it.
        m.mainTexture = tex != null ? tex : Solid(c);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tex != null ? c : Color.white);
        if (m.HasProperty("_Color")) m.SetColor("_Color", tex != null ? c : Color.white);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
        if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(0.05f, 0.05f, 0.05f));
        // Zero is CullMode.Off, so both faces of thin procedural meshes render.
        if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
        if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 0f);
        Cache[key] = m;
        return m;
    }

    public static Material Glowing(Color c, float strength = 1.6f, Texture2D tex = null)
    {
        string key = "G" + c + strength + (tex != null ? tex.GetInstanceID().ToString() : "");
        if (Cache.TryGetValue(key, out var cached) && cached != null) return cached;
        // Starts from the cached Lit material but copies it, so enabling emission here never
        // changes the shared Lit entry that other callers hold.
        var m = Lit(c, 0.05f, tex);
        if (m == null) return null;
        m = new Material(m) { hideFlags = HideFlags.HideAndDontSave };
        // Shaders without an emission property fall back to a plain _Color tint.
        if (m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            // For example c = (1, 0.5, 0) with strength 1.6 gives emission (1.6, 0.8, 0), brighter
            // than the albedo.
            m.SetColor("_EmissionColor", c * strength);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        }
        else if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        Cache[key] = m;
        return m;
    }

    public static Material Fx(Texture2D tex, int queue = 3000)
    {
        // A null texture maps to id 0; the queue is part of the key, so one texture at queues 3000
        // and 3001 yields two materials.
        string key = "F" + (tex != null ? tex.GetInstanceID() : 0) + queue;
        if (Cache.TryGetValue(key, out var cached) && cached != null) return cached;
        var sh = Find(FxShaders);
        if (sh == null) return null;
        var m = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        if (tex != null) m.mainTexture = tex;
        m.renderQueue = queue;
        Cache[key] = m;
        return m;
    }

    // Semi-transparent solid — fish tanks, windows.
    public static Material Glass(Color c)
    {
        string key = "S" + c;
        if (Cache.TryGetValue(key, out var cached) && cached != null) return cached;
        var sh = Find(new[] { "Sprites/Default", "UI/Default" });
        if (sh == null) return null;
        // No texture is assigned; the material colour alone carries the tint and transparency.
        var m = new Material(sh) { hideFlags = HideFlags.HideAndDontSave, color = c };
        m.renderQueue = 3000;
        Cache[key] = m;
        return m;
    }

    // ---- textures (procedural) -------------------------------------------------
    private static readonly Dictionary<string, Texture2D> Tex = new();

    private static Texture2D Make(string key, int w, int h, Func<float,float,Color> f, bool clamp = true)
    {
        // Textures are memoised by key, so a generator with parameters must fold them into the
        // key, as Bark, Rings and the others do with their colours.
        if (Tex.TryGetValue(key, out var cached) && cached != null) return cached;
        // Mipmaps are on, and Apply(true) below rebuilds them from the painted pixels.
        var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
        // Clamp stops a centred sprite's opposite edge from wrapping into view; the tiling surface
        // textures pass clamp: false.
        t.wrapMode = clamp ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
        t.filterMode = FilterMode.Bilinear;
        var px = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                px[y * w + x] = f((x + 0.5f) / w, (y + 0.5f) / h);
        t.SetPixels(px);
        t.Apply(true);
        Tex[key] = t;
        return t;
    }

    public static Texture2D Soft() => Make("soft", 64, 64, (u, v) =>
    {
        // d is twice the distance from the centre, 0 in the middle and 1 at the edge midpoints, so
        // the corners stay fully transparent.
        float d = Mathf.Sqrt((u - .5f) * (u - .5f) + (v - .5f) * (v - .5f)) * 2f;
        float a = Mathf.Clamp01(1f - d);
        // Smoothstep of the linear falloff: at d = 0.5 alpha stays 0.5, while d = 0.75 turns 0.25
        // into about 0.156.
        a = a * a * (3f - 2f * a);
        return new Color(1, 1, 1, a);
    });

    public static Texture2D Disc() => Make("disc", 32, 32, (u, v) =>
    {
        float d = Mathf.Sqrt((u - .5f) * (u - .5f) + (v - .5f) * (v - .5f)) * 2f;
        // Multiplying by 6 keeps the disc opaque out to d ≈ 0.83, leaving a narrow soft edge up to
        // d = 1.
        return new Color(1, 1, 1, Mathf.Clamp01((1f - d) * 6f));
    });

    public static Texture2D Flame() => Make("flame", 64, 128, (u, v) =>
    {
        // Tear-drop plume shape (v=0 flame base) with noise-jagged edges, fading in at the base
        // and out towards the tip.
        float centerX = (u - 0.5f) * 2f;
        float h = v;
        // Half-width of the plume at height h: zero at base and tip, widest near h ≈ 0.34 where
        // h^0.65 reaches 0.5, and narrowed towards the top by the (1 - 0.35h) factor.
        float half = Mathf.Sin(Mathf.Pow(Mathf.Clamp01(h), 0.65f) * Mathf.PI) * 0.62f * (1f - h * 0.35f);
        // The centre line wanders sideways by noise scaled with h, so the base stays centred and
        // the tip sways most.
        float jagX = (Mathf.PerlinNoise(h * 3f, 4.7f) - 0.5f) * 0.18f * (h);
        // Max guards the division where the half-width is zero.
        float d = Mathf.Abs(centerX - jagX) / Mathf.Max(0.001f, half);
        float a = Mathf.Clamp01(1f - d);
        a = a * a * (3f - 2f * a);
        // Fades in over the bottom eighth (h·8 reaches 1 at h = 0.125); the top factor (1 - h)·3.5
        // + 0.1 drops below 1 above h ≈ 0.74 and reaches 0.1 at h = 1.
        a *= Mathf.Clamp01(h * 8f) * Mathf.Clamp01((1f - h) * 3.5f + 0.1f);
        return new Color(1, 1, 1, a);
    });

    public static Texture2D Smoke() => Make("smoke", 64, 64, (u, v) =>
    {
        float d = Mathf.Sqrt((u - .5f) * (u - .5f) + (v - .5f) * (v - .5f)) * 2f;
        // Two noise octaves weighted 0.6 and 0.4 break up the round puff.
        float n = Mathf.PerlinNoise(u * 4f + 3f, v * 4f + 1f) * 0.6f + Mathf.PerlinNoise(u * 9f, v * 9f) * 0.4f;
        float a = Mathf.Clamp01(1f - d) * (0.45f + n * 0.75f);
        // Squaring and scaling by 1.6 deepens contrast: a = 0.5 becomes 0.4, while a = 0.8 is
        // clamped to 1.
        a = Mathf.Clamp01(a * a * 1.6f);
        return new Color(1, 1, 1, a);
    });

    public static Texture2D Spark() => Make("spark", 16, 16, (u, v) =>
    {
        float d = Mathf.Sqrt((u - .5f) * (u - .5f) + (v - .5f) * (v - .5f)) * 2f;
        float a = Mathf.Clamp01(1f - d);
        // Squared falloff gives a bright core that drops fast: halfway out (d = 0.5) alpha is
        // 0.25.
        return new Color(1, 1, 1, a * a);
    });

    // Vertical bark stripes with grain noise; charred variant for scorch marks.
    public static Texture2D Bark(Color baseCol, bool charredTop = false) => Make("bark" + baseCol + charredTop, 64, 64, (u, v) =>
    {
        float stripe = Mathf.PerlinNoise(u * 14f, v * 2.2f);
        float grain = Mathf.PerlinNoise(u * 4f + 9f, v * 4f);
        // Noise stretched 14 times across u but only 2.2 along v makes vertical stripes;
        // brightness stays roughly between 0.5 and 1.12 of the base colour.
        float L = 0.62f + 0.5f * stripe - 0.12f * grain;
        Color c = baseCol * L;
        c.a = 1f;
        if (charredTop)
        {
            // Charring ramps in between v 0.62 and 0.95, and the stripe noise shifts that band by
            // up to ±0.125 so the burn line is ragged.
            float burn = Mathf.SmoothStep(0.62f, 0.95f, v + (stripe - 0.5f) * 0.25f);
            c = Color.Lerp(c, new Color(0.07f, 0.06f, 0.06f), burn);
            float ember = Mathf.PerlinNoise(u * 18f, v * 9f);
            // Ember flecks appear only where charring is past 0.4 and a finer noise exceeds 0.78,
            // so glowing spots stay sparse and near the top.
            if (burn > 0.4f && ember > 0.78f) c = Color.Lerp(c, new Color(1f, 0.38f, 0.06f), 0.75f * burn);
        }
        return c;
    }, clamp: false);

    // Wood-grain rings (cut stump face).
    public static Texture2D Rings(Color wood) => Make("rings" + wood, 64, 64, (u, v) =>
    {
        float dx = u - .5f, dy = v - .5f;
        // r is 1 at the edge midpoints, the largest circle that fits in the texture.
        float r = Mathf.Sqrt(dx * dx + dy * dy) * 2f;
        float n = Mathf.PerlinNoise(u * 3f, v * 3f) * 3f;
        // With r·26 the sine runs about four rings from centre to rim (26 / 2π ≈ 4.1), and the
        // noise offset makes them wobble.
        float l = 0.5f + 0.5f * Mathf.Sin(r * 26f + n);
        Color c = wood * Mathf.Lerp(0.72f, 1.05f, l);
        c.a = 1f;
        return r > 1f ? new Color(0.28f, 0.18f, 0.1f) : c; // bark rim around the end
    });

    public static Texture2D Plaid(Color a, Color b, Color stripe) => Make("plaid" + a + b + stripe, 64, 64, (u, v) =>
    {
        // Six tiles per texture in each direction; g1 and g2 are the position inside the current
        // tile.
        float g1 = Mathf.Repeat(u * 6f, 1f), g2 = Mathf.Repeat(v * 6f, 1f);
        Color c = a;
        // A band in the middle of each tile pulls towards b; where both bands cross, the two lerps
        // stack and leave about 98% b.
        if (g1 > 0.42f && g1 < 0.58f) c = Color.Lerp(c, b, 0.85f);
        if (g2 > 0.42f && g2 < 0.58f) c = Color.Lerp(c, b, 0.85f);
        // The stripe colour covers the first tenth of each tile and is applied last, over the
        // bands.
        if (g1 < 0.10f || g2 < 0.10f) c = Color.Lerp(c, stripe, 0.7f);
        // Fine noise varies brightness between 93% and 100% for a woven look.
        float n = 0.93f + 0.07f * Mathf.PerlinNoise(u * 60f, v * 60f);
        c *= n;
        c.a = 1f;
        return c;
    }, clamp: false);

    public static Texture2D Canvas(Color top) => Make("canvas" + top, 32, 64, (u, v) =>
    {
        Color shadow = top * 0.62f;
        // The bottom is 62% of the top colour, blending up to full colour by v = 0.5 and staying
        // flat above.
        Color c = Color.Lerp(shadow, top, Mathf.SmoothStep(0.05f, 0.5f, v));
        c *= 0.95f + 0.05f * Mathf.PerlinNoise(u * 40f, v * 40f);
        c.a = 1f;
        return c;
    }, clamp: false);

    // Rocky, noisy albedo.
    public static Texture2D Stone(Color baseCol) => Make("stone" + baseCol, 32, 32, (u, v) =>
    {
        // Coarse and fine noise, weighted 0.6 and 0.4, scale the colour between roughly 0.72 and
        // 1.22.
        float n = Mathf.PerlinNoise(u * 6f, v * 6f) * 0.6f + Mathf.PerlinNoise(u * 18f, v * 18f) * 0.4f;
        Color c = baseCol * (0.72f + 0.5f * n);
        c.a = 1f;
        return c;
    }, clamp: false);

    // ---- object builders -------------------------------------------------------
    public static GameObject Obj(string name, Transform parent, Vector3 localPos,
        Quaternion localRot, Mesh mesh, params Material[] mats)
    {
        var g = new GameObject(name);
        // Built objects go on NoRayLayer so default raycasts skip them; SetLayer moves a whole
        // hierarchy elsewhere when needed.
        g.layer = NoRayLayer;
        // false keeps localPos and localRot in the parent's space instead of converting from world
        // coordinates.
        g.transform.SetParent(parent, false);
        g.transform.localPosition = localPos;
        g.transform.localRotation = localRot;
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = g.AddComponent<MeshRenderer>();
        // sharedMaterials assigns the cached materials without per-renderer copies, so several
        // objects share one material.
        mr.sharedMaterials = mats;
        mr.shadowCastingMode = ShadowCastingMode.On;
        mr.receiveShadows = true;
        return g;
    }

    public static void SetLayer(GameObject g, int layer)
    {
        // Passing true includes inactive children, so the whole hierarchy changes layer whatever
        // parts are switched off.
        foreach (var t in g.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
    }

    public static CapsuleCollider Capsule(GameObject on, Vector3 center, float radius, float height)
    {
        var c = on.AddComponent<CapsuleCollider>();
        c.center = center; c.radius = radius; c.height = height;
        return c;
    }

    public static BoxCollider Box(GameObject on, Vector3 center, Vector3 size)
    {
        var c = on.AddComponent<BoxCollider>();
        c.center = center; c.size = size;
        return c;
    }

    // Billboarded additive glow quad (flickering candle halos, ornament twinkle).
    public static GameObject GlowSprite(Transform parent, Vector3 localPos, float size, Color col,
        float flicker = 0f)
    {
        var g = new GameObject("Glow");
        g.layer = NoRayLayer;
        g.transform.SetParent(parent, false);
        g.transform.localPosition = localPos;
        var mb = new MB(1);
        mb.Quad(0, new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0),
                new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0));
        // The quad is the shared QuadMesh, created once.
        var mf = g.AddComponent<MeshFilter>(); mf.sharedMesh = QuadMesh();
        var mr = g.AddComponent<MeshRenderer>();
        // Copies the cached Fx material so each glow can take its own colour, one queue above 3000
        // so it draws after Fx objects on the default queue.
        mr.sharedMaterial = new Material(Fx(Soft(), queue: 3001)) { color = col };
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        var b = g.AddComponent<GlowBillboard>();
        // A random Seed up to 50 gives each glow its own noise lane, so nearby glows flicker out
        // of step.
        b.Size = size; b.Flicker = flicker; b.Seed = UnityEngine.Random.value * 50f; b.Base = col;
        return g;
    }

    // Flat glow pool lying horizontally (light spot on the floor).
    public static GameObject LightPool(Transform parent, Vector3 localPos, float size, Color col,
        float flicker)
    {
        var g = GlowSprite(parent, localPos, size, col, flicker);
        // Flat makes GlowBillboard lay the quad horizontally instead of turning it to the camera.
        g.GetComponent<GlowBillboard>().Flat = true;
        return g;
    }

    // Open-ended cone beam (lamp spot visualiser): wide+transparent at bottom, narrow+bright at top.
    public static GameObject LightCone(Transform parent, Vector3 localTop, float height,
        float rTop, float rBottom, Color col, bool night = true, float dayAlpha = 0f)
    {
        var g = new GameObject("LightCone");
        g.layer = NoRayLayer;
        g.transform.SetParent(parent, false);
        // The object's origin is the cone's top; the mesh hangs down by height from there.
        g.transform.localPosition = localTop;
        g.AddComponent<MeshFilter>().sharedMesh = ConeMesh(height, rTop, rBottom);
        var mr = g.AddComponent<MeshRenderer>();
        // A per-instance copy, so ConeFade can change this cone's alpha without touching the
        // cached Fx material.
        mr.sharedMaterial = new Material(Fx(ConeTex(), queue: 3000)) { color = col };
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        var cf = g.AddComponent<ConeFade>();
        cf.Base = col; cf.Night = night; cf.DayAlpha = dayAlpha;
        return g;
    }

    private static Texture2D ConeTex() => Make("cone", 4, 64, (u, v) =>
    {
        // Alpha grows with v (0.5 gives about 0.31) and is cut to zero over the last tenth, so the
        // beam is brightest just below its top (v = 0.9 gives about 0.84).
        float a = Mathf.Pow(v, 1.7f) * Mathf.Clamp01((1f - v) * 10f);
        return new Color(1, 1, 1, a);
    });

    private static Mesh ConeMesh(float h, float rTop, float rBot)
    {
        // A few concentric cone shells from the center outwards, each with its own alpha
        // factor, so the beam gets a soft falloff towards its edge.
        float[] fac = { 0.45f, 0.62f, 0.80f, 1.0f };
        // Inner shells get the larger alpha: 0.60 at 45% of the radius down to 0.12 at full
        // radius, stored in vertex colours.
        float[] al = { 0.60f, 0.38f, 0.22f, 0.12f };
        var v = new List<Vector3>(); var u = new List<Vector2>(); var c = new List<Color>();
        var t = new List<int>();
        for (int ring = 0; ring < fac.Length; ring++)
        {
            // ob is this shell's first vertex index, so the triangles below index only its own
            // vertices.
            int ob = v.Count;
            // i runs to 28 inclusive, giving 29 top/bottom pairs per shell: the seam vertex is
            // duplicated so u can run from 0 to 1 without wrapping.
            for (int i = 0; i <= 28; i++)
            {
                float a = 2 * Mathf.PI * i / 28f;
                var ring01 = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                // Top radius shrinks less than the bottom: the innermost shell has about 0.75·rTop
                // at the top but 0.45·rBot at the bottom.
                v.Add(ring01 * rTop * (0.55f + 0.45f * fac[ring])); u.Add(new Vector2(i / 28f, 1));
                c.Add(new Color(1, 1, 1, al[ring]));
                // Vertices alternate top (even index) and bottom (odd index).
                v.Add(ring01 * rBot * fac[ring] + Vector3.down * h); u.Add(new Vector2(i / 28f, 0));
                c.Add(new Color(1, 1, 1, al[ring]));
            }
            for (int i = 0; i < 28; i++)
            {
                int b = ob + i * 2;
                // Two triangles join pair i with pair i+1; 28 steps give 56 triangles per shell,
                // and four shells hold 232 vertices.
                t.Add(b); t.Add(b + 2); t.Add(b + 1);
                t.Add(b + 1); t.Add(b + 2); t.Add(b + 3);
            }
        }
        var m = new Mesh { name = "TP_LightCone" };
        m.SetVertices(v); m.SetUVs(0, u); m.SetColors(c); m.SetTriangles(t, 0);
        m.RecalculateBounds();
        return m;
    }

    // Convex cylinder collider.
    public static MeshCollider Cylinder(GameObject on, Vector3 center, float radius, float height, int sides = 12)
    {
        // The collider mesh comes from MB.Tube between points height/2 below and above center,
        // then goes to a convex MeshCollider.
        var mb = new MB(1);
        mb.Tube(0, center - new Vector3(0, height / 2, 0), center + new Vector3(0, height / 2, 0),
            radius, radius, sides, true);
        var mc = on.AddComponent<MeshCollider>();
        mc.sharedMesh = mb.ToMesh("TP_Col");
        mc.convex = true;
        return mc;
    }

    private static Mesh _quad;
    public static Mesh QuadMesh()
    {
        // Built lazily on first call and then shared by every caller.
        if (_quad != null) return _quad;
        var mb = new MB(1);
        mb.Quad(0, new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0),
                new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0));
        _quad = mb.ToMesh("TP_Quad");
        return _quad;
    }
}

// Keeps an additive sprite facing the camera; optional flicker (intensity + size jitter)
// and flat mode (horizontal pool lights).
internal sealed class GlowBillboard : MonoBehaviour
{
    public float Size = 1f, Flicker, Seed;
    /// <summary>
    /// Night ties alpha to NightLevel; Flat lays the quad horizontally.
    /// </summary>
    public bool Flat, Night;
    public Color Base = Color.white;
    public float DayAlpha = 0.2f; // alpha factor in daylight vs full night
    private Renderer _r;
    private Transform _cam;
    private void Awake() => _r = GetComponent<Renderer>();
    private void LateUpdate()
    {
        // The main camera is looked up each frame until one exists; until then the sprite neither
        // turns nor animates.
        if (_cam == null)
        {
            var c = Camera.main;
            if (c == null) return;
            _cam = c.transform;
        }
        // Copying the camera's rotation keeps the quad parallel to the view plane rather than
        // aimed at the camera position.
        transform.rotation = Flat ? Quaternion.Euler(90f, 0f, 0f) : _cam.rotation;
        // With Flicker 0.3, f ranges about 0.7 to 1.3 around 1; with no flicker f is exactly 1.
        float f = Flicker > 0f ? 1f - Flicker + Flicker * 2f *
                  Mathf.PerlinNoise(Time.time * 3.1f, Seed) : 1f;
        // Size jitter stays small: f = 1.3 scales by 1.018, f = 0.7 by 0.982.
        transform.localScale = Vector3.one * Size * (0.94f + 0.06f * f);
        // Colour is rewritten only when flicker or night fading is on; otherwise the creation
        // colour stays. Reading material gives this renderer its own instance.
        if (_r != null && (Flicker > 0f || Night))
        {
            // Clamp01 caps f at 1, so flicker can dim the glow but never push alpha past Base.a.
            float a = Base.a * Mathf.Clamp01(f);
            // With DayAlpha 0.2 a fifth of the alpha remains at full daylight and all of it at
            // full night.
            if (Night) a *= Mathf.Lerp(DayAlpha, 1f, NightLevel.Value);
            _r.material.color = new Color(Base.r, Base.g, Base.b, a);
        }
    }
}

// Light cone fader: alpha follows the night level with a slow shimmer; the renderer is
// switched off once the cone is practically invisible.
internal sealed class ConeFade : MonoBehaviour
{
    public Color Base = Color.white;
    public bool Night = true;
    /// <summary>
    /// Scale multiplies Base.a before the day/night fade.
    /// </summary>
    public float DayAlpha; public float Scale = 1f;
    private Renderer _r; private float _last = -1f;
    private void Awake() => _r = GetComponent<Renderer>();
    private void LateUpdate()
    {
        if (_r == null) return;
        // With Night false the cone keeps its base alpha whatever the darkness.
        float a = Base.a * Scale * (Night ? Mathf.Lerp(DayAlpha, 1f, NightLevel.Value) : 1f);
        // A shimmer of at most 6%, seeded by world x so cones at different positions drift out of
        // step.
        a *= 0.94f + 0.06f * Mathf.PerlinNoise(Time.time * 0.7f, transform.position.x);
        // Changes under 0.002 skip the material write; _last starts at -1 so the first frame
        // always writes.
        if (Mathf.Abs(a - _last) < 0.002f) return;
        _last = a;
        // Below 0.003 the renderer is off, though the material still receives the faint alpha.
        _r.enabled = a > 0.003f;
        _r.material.color = new Color(Base.r, Base.g, Base.b, a);
    }
}

// Smoothed darkness level, eased towards the lamp feature's target once per frame.
internal static class NightLevel
{
    private static float _v; private static bool _init; private static int _frame = -1;
    public static float Value
    {
        get
        {
            // Cached per frame, so many readers in one frame see the same value and the easing
            // advances only once.
            if (_frame == Time.frameCount) return _v;
            _frame = Time.frameCount;
            float t = 0f;
            // If the lamp feature throws, the target is taken as 0.
            try { t = LampFeature.DarkTarget(); } catch { }
            // The first read jumps straight to the target instead of easing up from 0.
            if (!_init) { _init = true; _v = t; }
            // 0.25 per unscaled second: going from 0 to 1 takes four seconds, even with time scale
            // at zero.
            _v = Mathf.MoveTowards(_v, t, Time.unscaledDeltaTime * 0.25f); // glow swells slowly
            return _v;
        }
    }
}

// Lamp flicker: layered-noise intensity, switched off when far from the camera, with the
// emission of an optional glowing renderer following along.
internal sealed class LightFlicker : MonoBehaviour
{
    public Light Lamp;
    public float Base = 1f, Amount = 0.2f, Speed = 8f, Seed;
    public Renderer Glowing;
    public Color GlowColor = Color.white;
    public float Strength = 1f, MaxDistance = 38f;
    private Transform _cam;
    private float _next;

    private void Update()
    {
        if (Lamp == null) return;
        // The distance test runs every half second on unscaled time, not every frame.
        if (Time.unscaledTime >= _next)
        {
            _next = Time.unscaledTime + 0.5f;
            if (_cam == null) { var c = Camera.main; if (c != null) _cam = c.transform; }
            // With no camera found, the lamp counts as near.
            bool near = _cam == null || (_cam.position - transform.position).sqrMagnitude < MaxDistance * MaxDistance;
            // Strength at or below 0.01 keeps the lamp off even when near; once off, intensity and
            // emission stop updating until a later check turns it back on.
            Lamp.enabled = near && Strength > 0.01f;
        }
        if (!Lamp.enabled) return;
        // Layered slow noise — a steady flame, not noisy fluttering.
        float n = Mathf.PerlinNoise(Time.time * Speed, Seed) * 0.7f
                + Mathf.PerlinNoise(Time.time * Speed * 2.7f + 9f, Seed) * 0.3f;
        // The noise weights sum to 1, so with Amount 0.2 intensity swings between 0.8 and 1.2 of
        // Base·Strength, and n = 0.5 gives exactly Base·Strength.
        Lamp.intensity = Base * Strength * (1f - Amount + Amount * 2f * n);
        if (Glowing != null && Glowing.sharedMaterial != null && Glowing.sharedMaterial.HasProperty("_EmissionColor"))
        {
            // A property block changes emission for this renderer only, leaving the shared
            // material untouched for other renderers.
            var mpb = new MaterialPropertyBlock();
            Glowing.GetPropertyBlock(mpb);
            // Emission runs from 0.7 to 1.6 times GlowColor as n goes from 0 to 1.
            mpb.SetColor("_EmissionColor", GlowColor * (0.7f + 0.9f * n));
            Glowing.SetPropertyBlock(mpb);
        }
    }
}
