/*
 * Builds and maintains the season-dependent props in the scene: autumn pumpkins (custom ones or
 * built here) and winter ground chunks, all parented under one persistent root object. WorldTick
 * runs every update, choosing per season what to build or clear, and WorldTeardown removes
 * everything. Pumpkins come from a loaded model or a mesh built here, are placed through
 * DecoStep's callback and turned toward open space. Candle lights are switched on only for the
 * nearest five. Placement helpers filter by surface-name word lists and obstacles, and the snow
 * heightfield is scanned in batches across frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TogetherPlus
{
    internal sealed partial class SeasonFeature : Feature
    {
        /// <summary>
        /// Creates the root lazily. DontDestroyOnLoad keeps it across scene loads, and every prop
        /// is parented under it, so destroying this one object in WorldTeardown removes them all.
        /// </summary>
        private void EnsureWorld()
        {
            if (_world != null) return;
            _world = new GameObject("TogetherPlus_World"); UnityEngine.Object.DontDestroyOnLoad(_world);
        }

        /// <summary>
        /// Tries the shader names in order and builds a material from the first one Shader.Find
        /// resolves. used gets that name, or stays null when none is found; the return value is
        /// then null, so callers must check it.
        /// </summary>
        private static Material MakeMat(string[] shaders, out string used)
        {
            used = null;
            foreach (var s in shaders)
            {
                var sh = Shader.Find(s);
                if (sh == null) continue;
                used = s;
                return new Material(sh);
            }
            return null;
        }

        /// <summary>
        /// Writes both _BaseColor (URP shaders) and _Color (legacy and sprite shaders), so the tint
        /// applies whichever fallback shader MakeMat picked. A null material is ignored.
        /// </summary>
        private static void SetCol(Material m, Color c)
        {
            if (m == null) return;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        }

        // Queue sets the draw order explicitly.
        private Material FlatMat(int queue)
        {
            // MakeMat can return null when none of the three shaders exists, which is why the
            // render queue is only set on a real material.
            var m = MakeMat(new[] { "Sprites/Default", "Universal Render Pipeline/Particles/Unlit", "UI/Default" }, out _);
            if (m != null) m.renderQueue = queue;
            return m;
        }

        /// <summary>
        /// The call order matters. Pumpkins use the custom path when UseCustom("pumpkin") allows
        /// it, otherwise the built-in path when the count is positive, and are cleared in every
        /// other case. SnowClear and PrintClear run on every tick. Chunks tick only in winter with
        /// the option on and outdoors. In winter indoors, neither branch of the chunk check fires,
        /// so existing chunks stay as they are until the player is back outside.
        /// </summary>
        private void WorldTick(string season, string tod, string wx)
        {
            var winter = season == "winter";
            var autumn = season == "autumn";
            DecorTick(season, tod, wx);
            WinterFxTick(winter, tod);
            if (autumn && Pumpkins.Value && UseCustom("pumpkin")) CustomPumpkins();
            else if (autumn && Pumpkins.Value && PumpkinCount.Value > 0) PumpkinTick();
            else PumpkinClear();
            SnowClear();
            if (winter && SnowOnGrass.Value && !_indoorNow) ChunkTick(tod);
            else if (!winter || !SnowOnGrass.Value) ChunkClear();
            PrintClear();
        }

        /// <summary>
        /// The clear calls empty the tracking lists before the root is destroyed. Setting _world to
        /// null lets EnsureWorld recreate it on the next tick.
        /// </summary>
        private void WorldTeardown()
        {
            PumpkinClear(); SnowClear(); ChunkClear(); PrintClear();
            DecorTeardown(); WinterFxTeardown();
            if (_world != null) UnityEngine.Object.Destroy(_world);
            _world = null;
        }

        /// <summary>
        /// Caches the height per transform. A cache hit always returns a positive value, because
        /// the clamp below keeps it at 0.6 or more. Measuring uses the CharacterController height
        /// times the absolute lossy Y scale, or else the first collider's world bounds height. If
        /// neither exists or an exception occurs, the height stays 1.8. Example: controller height
        /// 2 on a 0.5-scaled rig gives 1.0; a huge 10 is clamped to 4.
        /// </summary>
        private float PlayerHeight(Transform me)
        {
            if (me == _unitFor && _unitHeight > 0f) return _unitHeight;
            float h = 1.8f;
            try
            {
                var cc = me.GetComponentInChildren<CharacterController>();
                if (cc != null) h = cc.height * Mathf.Abs(me.lossyScale.y);
                else { var col = me.GetComponentInChildren<Collider>(); if (col != null) h = col.bounds.size.y; }
            }
            catch { }
            _unitFor = me;
            _unitHeight = Mathf.Clamp(h, 0.6f, 4f);
            return _unitHeight;
        }

        /// <summary>
        /// Takes one of two paths. With the "m_pumpkin" model, it uses three tints, each with five
        /// materials: skin, hat, and three leaf colours. Each falls back to a flat colour when its
        /// texture is missing. _pkModel then suppresses carved faces and candles in AddFace.
        /// Without the model, a mesh is built procedurally with three material slots per variant.
        /// _pumpkinMat and _stemMat point at variant 0, and PumpkinTick treats a null _pumpkinMat
        /// as "assets unavailable".
        /// </summary>
        private void BuildPumpkinAssets()
        {
            var model = Models.Get("m_pumpkin");
            if (model != null)
            {
                _pumpkinMesh = model;
                _pkModel = true;
                _pkOutline = Art.GrowMesh(_pumpkinMesh, 0.025f);
                Func<string, Color, Material> pt = (f, fb) =>
                {
                    var t = Models.Tex(f);
                    return t != null ? Gfx.Lit(Color.white, 0.12f, t) : Gfx.Lit(fb, 0.12f, null);
                };
                var tints = new[] { Color.white, new Color(1f, 0.9f, 0.8f), new Color(0.92f, 0.8f, 0.72f) };
                _pkMats = new Material[tints.Length][];
                for (int v = 0; v < tints.Length; v++)
                {
                    var skin = Models.Tex("t_pumpkin.jpg");
                    var orange = skin != null ? Gfx.Lit(tints[v], 0.15f, skin)
                                              : Gfx.Lit(new Color(0.97f, 0.52f, 0.11f) * tints[v], 0.15f, null);
                    _pkMats[v] = new[] { orange, pt("t_pkhat.jpg", new Color(0.12f, 0.30f, 0.25f)),
                        pt("t_leaf_b.jpg", new Color(0.55f, 0.35f, 0.20f)), pt("t_leaf_g.jpg", new Color(0.40f, 0.50f, 0.20f)),
                        pt("t_leaf_o.jpg", new Color(0.75f, 0.25f, 0.12f)) };
                }
                _pumpkinMat = _pkMats[0][0]; _stemMat = _pkMats[0][1];
                Plugin.Log.LogInfo("Seasons: 3D pumpkin model loaded.");
                return;
            }
            // The first argument of each part call groups it: 0 for the body and ribs, 1 for the
            // stem and tendril, 2 for the leaf. Each colour variant below supplies three materials
            // in that same order.
            var m = new TogetherPlus.MB(3);
            m.Ellipsoid(0, Vector3.zero, new Vector3(0.62f, 0.58f, 0.62f), Quaternion.identity, 18, 12, 0f);
            // Twelve ribs are spaced 30 degrees apart on a 0.46 ring. Each is yawed by -a
            // converted to degrees (57.29578 per radian), so its long axis follows the ring and
            // the body looks lobed.
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI * 2f / 12f;
                m.Ellipsoid(0, new Vector3(Mathf.Cos(a) * 0.46f, 0f, Mathf.Sin(a) * 0.46f),
                    new Vector3(0.4f, 0.62f, 0.27f), Quaternion.Euler(0f, -a * 57.29578f, 0f), 12, 10, 0f);
            }
            m.Tube(1, new Vector3(0f, 0.46f, 0f), new Vector3(0.02f, 0.72f, 0f), 0.11f, 0.085f, 8);
            m.Tube(1, new Vector3(0.02f, 0.72f, 0f), new Vector3(0.10f, 0.90f, 0.02f), 0.085f, 0.065f, 8);
            // The curly tendril has nine short segments. The angle steps 0.9 radians, the spiral
            // radius grows 0.006 and the height rises 0.02 per step. Example: segment 0 runs from
            // radius 0.040 at height 0.50 to radius 0.046 at height 0.52.
            for (int i = 0; i < 9; i++)
            {
                float a0 = i * 0.9f, a1 = (i + 1) * 0.9f;
                float r0 = 0.04f + i * 0.006f, r1 = 0.04f + (i + 1) * 0.006f;
                m.Tube(1, new Vector3(0.16f + Mathf.Cos(a0) * r0, 0.50f + i * 0.02f, Mathf.Sin(a0) * r0 + 0.10f),
                       new Vector3(0.16f + Mathf.Cos(a1) * r1, 0.50f + (i + 1) * 0.02f, Mathf.Sin(a1) * r1 + 0.10f),
                       0.012f, 0.010f, 4, false);
            }
            m.Ellipsoid(2, new Vector3(0.24f, 0.62f, -0.14f), new Vector3(0.22f, 0.02f, 0.11f),
                        Quaternion.Euler(0f, 25f, -16f), 10, 5, 0f);
            _pumpkinMesh = m.ToMesh("TP_Pumpkin");
            _pkOutline = Art.GrowMesh(_pumpkinMesh, 0.035f);
            var tones = new[] { new Color(0.97f, 0.52f, 0.11f), new Color(1.00f, 0.64f, 0.22f), new Color(0.88f, 0.40f, 0.08f) };
            _pkMats = new Material[tones.Length][];
            for (int v = 0; v < tones.Length; v++)
                _pkMats[v] = new[] { Gfx.Lit(tones[v], 0.18f), Gfx.Lit(new Color(0.36f, 0.40f, 0.14f), 0.05f),
                                     Gfx.Lit(new Color(0.32f, 0.52f, 0.20f), 0.05f) };
            _pumpkinMat = _pkMats[0][0]; _stemMat = _pkMats[0][1];
            Plugin.Log.LogInfo("Seasons: pumpkin mesh built.");
        }

        private void PumpkinTick()
        {
            var me = Game.SelfTransform();
            if (me == null) return;
            EnsureWorld();
            if (_pumpkinMesh == null) BuildPumpkinAssets();
            if (_pumpkinMat == null) return;
            // Pumpkin size follows the player. Example: height 1.8 and PumpkinSize 1 give 0.28 ×
            // 1.8 = 0.504 world units.
            float unit = 0.28f * PlayerHeight(me) * PumpkinSize.Value;
            DecoStep(_pumpkins, PumpkinCount.Value, me, unit, 2f, 20f, 26f, 1.5f, 3.2f, 4, (h) =>
            {
                var p = new GameObject("TP_Pumpkin");
                p.transform.SetParent(_world.transform, false);
                // The scale is randomised to 0.7–1.3 of unit, with the height squashed to
                // 0.88–1.04 of that. The position is lifted by 0.6 times the Y scale, which
                // roughly matches the body's 0.58 vertical radius, so the base rests on the hit
                // point.
                float s = unit * (0.7f + (float)_rng.NextDouble() * 0.6f);
                p.transform.localScale = new Vector3(s, s * (0.88f + (float)_rng.NextDouble() * 0.16f), s);
                p.transform.position = h.point + Vector3.up * (0.6f * p.transform.localScale.y);
                p.transform.rotation = Quaternion.Euler(0f, FreeYaw(h.point) + ((float)_rng.NextDouble() - 0.5f) * 60f, 0f);
                var mf = p.AddComponent<MeshFilter>(); mf.sharedMesh = _pumpkinMesh;
                var mr = p.AddComponent<MeshRenderer>();
                // The variant comes from the hit position snapped to a 0.2 m grid, so a given spot
                // keeps its colour across rebuilds. The % 3 keeps the index in range when Hash
                // returns exactly 1 (1 × 3 = 3, and 3 % 3 = 0).
                int variant = (int)(Hash((int)(h.point.x * 5f), (int)(h.point.z * 5f)) * 3f) % 3;
                mr.sharedMaterials = _pkMats[variant];
                mr.shadowCastingMode = ShadowCastingMode.Off;
                Art.AddOutline(p, _pkOutline, PkLine);
                AddFace(p, (int)(Hash((int)(h.point.x * 7f), (int)(h.point.z * 7f)) * 4f) % 4, s);
                // Hash is at most 1, so 3.99 truncates to 0–3 extra small pumpkins per spot.
                int extra = (int)(Hash((int)(h.point.x * 3f), (int)(h.point.z * 3f)) * 3.99f);
                for (int j = 0; j < extra; j++)
                {
                    var q = new GameObject("TP_PumpkinSmall");
                    q.transform.SetParent(p.transform, false);
                    float fs = 0.42f + (float)_rng.NextDouble() * 0.25f;
                    float ang = j * 2.1f + (float)_rng.NextDouble() * 1.2f;
                    q.transform.localScale = new Vector3(fs, fs * 0.92f, fs);
                    // Small pumpkins are children in the parent's local space, placed on a 1.35
                    // ring. Their Y offset lowers their base to the parent's base: -0.60 plus
                    // their own scaled half-height. Their material index is shifted by j + 1 so
                    // they differ from the main pumpkin.
                    q.transform.localPosition = new Vector3(Mathf.Cos(ang) * 1.35f, -0.60f + 0.60f * fs * 0.92f, Mathf.Sin(ang) * 1.35f);
                    q.transform.localRotation = Quaternion.Euler(0f, (float)_rng.NextDouble() * 360f, 0f);
                    var mq = q.AddComponent<MeshFilter>(); mq.sharedMesh = _pumpkinMesh;
                    var rq = q.AddComponent<MeshRenderer>(); rq.sharedMaterials = _pkMats[(variant + j + 1) % 3];
                    rq.shadowCastingMode = ShadowCastingMode.Off;
                    Art.AddOutline(q, _pkOutline, PkLine);
                }
                // The candle and the carved glow ride on the main pumpkin only.
                return p;
            });
            // LightNearest runs after every placement pass, so the lit set follows the player.
            LightNearest();
        }

        /// <summary>
        /// The four face textures are built once and cached in a static array shared by every
        /// pumpkin. Pixels not painted keep the default Color32, which is fully transparent, so
        /// only the carved shapes show.
        /// </summary>
        private static Texture2D[] Faces()
        {
            if (_faceTex != null) return _faceTex;
            _faceTex = new Texture2D[4];
            for (int v = 0; v < 4; v++)
            {
                var px = new Color32[SnowN * SnowN];
                var glow = new Color32(255, 196, 70, 255);
                // Despite its name, tri fills any polygon. It uses the even-odd rule: for each
                // pixel, every edge that a rightward ray from the pixel crosses flips inside. This
                // lets the zigzag grins, with up to eleven points, fill correctly.
                Action<Vector2[]> tri = (pts) =>
                {
                    for (int y = 0; y < SnowN; y++)
                        for (int x = 0; x < SnowN; x++)
                        {
                            bool inside = false;
                            for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
                                if (((pts[i].y > y) != (pts[j].y > y)) &&
                                    x < (pts[j].x - pts[i].x) * (y - pts[i].y) / (pts[j].y - pts[i].y) + pts[i].x) inside = !inside;
                            if (inside) px[y * SnowN + x] = glow;
                        }
                };
                switch (v)
                {
                    case 0: // classic triangle eyes + zigzag grin
                        tri(new[] { new Vector2(10, 36), new Vector2(26, 36), new Vector2(18, 52) });
                        tri(new[] { new Vector2(38, 36), new Vector2(54, 36), new Vector2(46, 52) });
                        tri(new[] { new Vector2(8, 24), new Vector2(14, 12), new Vector2(22, 20), new Vector2(26, 10), new Vector2(32, 18),
                                    new Vector2(38, 10), new Vector2(42, 20), new Vector2(50, 12), new Vector2(56, 24), new Vector2(46, 28), new Vector2(18, 28) });
                        break;
                    case 1: // round eyes
                        for (int y = 0; y < SnowN; y++)
                            for (int x = 0; x < SnowN; x++)
                            {
                                // The eyes are two discs with squared radius 49, so radius 7
                                // pixels, centred at (20, 42) and (44, 42).
                                float d0 = (x - 20) * (x - 20) + (y - 42) * (y - 42);
                                float d1 = (x - 44) * (x - 44) + (y - 42) * (y - 42);
                                if (d0 < 49 || d1 < 49) px[y * SnowN + x] = glow;
                            }
                        tri(new[] { new Vector2(12, 24), new Vector2(20, 14), new Vector2(32, 10), new Vector2(44, 14), new Vector2(52, 24),
                                    new Vector2(44, 19), new Vector2(32, 16), new Vector2(20, 19) });
                        break;
                    case 2: // side-slanted eyes
                        tri(new[] { new Vector2(8, 38), new Vector2(28, 32), new Vector2(26, 46) });
                        tri(new[] { new Vector2(56, 38), new Vector2(36, 32), new Vector2(38, 46) });
                        tri(new[] { new Vector2(10, 22), new Vector2(20, 14), new Vector2(26, 22), new Vector2(32, 12), new Vector2(38, 22),
                                    new Vector2(44, 14), new Vector2(54, 22), new Vector2(32, 27) });
                        break;
                    default: // square eyes + triangular nose
                        tri(new[] { new Vector2(12, 38), new Vector2(26, 38), new Vector2(26, 52), new Vector2(12, 52) });
                        tri(new[] { new Vector2(38, 38), new Vector2(52, 38), new Vector2(52, 52), new Vector2(38, 52) });
                        tri(new[] { new Vector2(30, 33), new Vector2(34, 33), new Vector2(32, 28) });
                        for (int y = 0; y < SnowN; y++)
                            for (int x = 0; x < SnowN; x++)
                            {
                                // The mouth is an ellipse around (32, 14). Weighting the Y
                                // distance by 1.6 makes it wider than tall.
                                float d = (x - 32) * (x - 32) + (y - 14) * (y - 14) * 1.6f;
                                if (d < 110) px[y * SnowN + x] = glow;
                            }
                        break;
                }
                var t = new Texture2D(SnowN, SnowN, TextureFormat.RGBA32, false)
                    { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "TP_Face" + v };
                t.SetPixels32(px); t.Apply();
                _faceTex[v] = t;
            }
            return _faceTex;
        }

        /// <summary>
        /// Model pumpkins get no face, glow or candle, so LightNearest finds no Light on them. The
        /// face quad sits just outside the front of the body at local z 0.9. It is turned 180
        /// degrees to face outward and uses render queue 2001.
        /// </summary>
        private void AddFace(GameObject pumpkin, int variant, float sc)
        {
            if (_pkModel) return;
            var face = new GameObject("Face");
            face.transform.SetParent(pumpkin.transform, false);
            face.transform.localPosition = new Vector3(0f, 0.02f, 0.90f);
            face.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            face.transform.localScale = new Vector3(0.9f, 0.9f, 1f);
            face.AddComponent<MeshFilter>().sharedMesh = Gfx.QuadMesh();
            var mr = face.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Gfx.Fx(Faces()[variant], 2001);
            mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
            // Soft glow sprite in front of the face, and a candle light inside.
            var glow = Gfx.GlowSprite(pumpkin.transform, new Vector3(0f, 0.1f, 1.1f), 1.8f,
                new Color(1f, 0.60f, 0.20f, 0.22f), 0.2f);
            var hot = new GameObject("Candle");
            hot.transform.SetParent(pumpkin.transform, false);
            hot.transform.localPosition = new Vector3(0f, 0.10f, 0.5f);
            // The candle starts disabled, at zero intensity and with Strength 0. Its flicker
            // settings are stored on LightFlicker, and LightNearest later sets Strength for the
            // closest pumpkins.
            var l = hot.AddComponent<Light>(); l.type = LightType.Point;
            l.color = new Color(1f, 0.6f, 0.25f); l.range = 4.5f; l.intensity = 0f; l.shadows = LightShadows.None;
            l.enabled = false;
            var f = hot.AddComponent<LightFlicker>(); f.Lamp = l;
            f.Base = 1.1f; f.Amount = 0.30f; f.Speed = 6f; f.Seed = (float)_rng.NextDouble() * 50f;
            f.Strength = 0f; f.MaxDistance = 40f;
        }

        private void LightNearest()
        {
            var me = Game.SelfTransform();
            if (me == null) return;
            // Destroyed entries are skipped and the rest are sorted by squared distance to the
            // player.
            var lit = _pumpkins.Where(g => g != null)
                .OrderBy(g => (g.transform.position - me.position).sqrMagnitude).ToList();
            for (int i = 0; i < lit.Count; i++)
            {
                var l = lit[i].GetComponentInChildren<Light>(true);
                if (l == null) continue;
                var f = l.GetComponent<LightFlicker>();
                // The index counts every pumpkin in the sorted list, including ones without a
                // Light. So the "first five" means the five nearest pumpkins, not the five nearest
                // candles, and any candle further down the list gets Strength 0.
                if (f != null) f.Strength = (i < 5) ? 1f : 0f;
            }
        }

        // The yaw (in 30 degree steps) that faces the most open space around the spot.
        private float FreeYaw(Vector3 p)
        {
            // Casts from 0.5 m above the spot so ground bumps are not counted as walls. Each of
            // the 12 directions gets a 6 m ray that skips layer 2, Unity's Ignore Raycast layer.
            // The nearest hit accepted by IsDecoObstacle shortens that direction's free distance.
            // Up to 0.4 m of random jitter breaks ties, so pumpkins in open ground do not all face
            // yaw 0. Yaw 0 points along +Z.
            var o = p + Vector3.up * 0.5f; float best = -1f; float bestYaw = 0f;
            for (int i = 0; i < 12; i++)
            {
                float a = i * 30f * Mathf.Deg2Rad;
                var dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                float d = 6f;
                var hits = Physics.RaycastAll(o, dir, 6f, ~(1 << 2), QueryTriggerInteraction.Ignore);
                for (int k = 0; k < hits.Length; k++)
                    if (IsDecoObstacle(hits[k]) && hits[k].distance < d) d = hits[k].distance;
                d += (float)_rng.NextDouble() * 0.4f;
                if (d > best) { best = d; bestYaw = i * 30f; }
            }
            return bestYaw;
        }

        private static string[] Words(string s)
        {
            // Null becomes empty; text is lowercased and split on commas, semicolons and spaces,
            // with empty pieces dropped. Example: "Dirt, Path;;sand" gives ["dirt", "path",
            // "sand"].
            return (s ?? "").ToLowerInvariant().Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private void RecordTrail(Vector3 p)
        {
            // Records a new point only after moving more than 1 m (squared distance above 1) from
            // the last recorded one. The list is capped at 400 by dropping the oldest point.
            if (_trail.Count == 0 || (p - _trail[_trail.Count - 1]).sqrMagnitude > 1f)
            {
                _trail.Add(p);
                if (_trail.Count > 400) _trail.RemoveAt(0);
            }
        }

        /// <summary>
        /// The test is on horizontal distance only. Trail points more than 3 m above or below the
        /// spot do not count, so a path on another floor or ledge is ignored.
        /// </summary>
        private bool NearTrail(Vector3 p, float r)
        {
            float r2 = r * r;
            for (int i = 0; i < _trail.Count; i++)
            {
                var d = _trail[i] - p; d.y = 0f;
                if (d.sqrMagnitude < r2 && Mathf.Abs(_trail[i].y - p.y) < 3f) return true;
            }
            return false;
        }

        // Terrain layers carry the texture names the user matches with (dirt, path, sand).
        private string SurfaceName(RaycastHit h)
        {
            var sb = new StringBuilder();
            try
            {
                var col = h.collider;
                var terr = col as TerrainCollider;
                if (terr != null)
                {
                    var t = col.GetComponent<Terrain>();
                    if (t != null && t.terrainData != null)
                    {
                        var td = t.terrainData;
                        var layers = td.terrainLayers;
                        if (layers != null && layers.Length > 0 && td.alphamapWidth > 0)
                        {
                            // The hit is converted to alphamap cells and clamped to the map.
                            // Example: a 1000 m terrain with a 512-wide alphamap maps local x 250
                            // to cell 128. The layer with the highest weight in that cell is taken
                            // as the surface.
                            Vector3 lp = h.point - t.transform.position;
                            int ax = Mathf.Clamp((int)(lp.x / td.size.x * td.alphamapWidth), 0, td.alphamapWidth - 1);
                            int az = Mathf.Clamp((int)(lp.z / td.size.z * td.alphamapHeight), 0, td.alphamapHeight - 1);
                            var maps = td.GetAlphamaps(ax, az, 1, 1);
                            int dom = 0; float best = -1f;
                            for (int i = 0; i < maps.GetLength(2) && i < layers.Length; i++)
                                if (maps[0, 0, i] > best) { best = maps[0, 0, i]; dom = i; }
                            var tl = layers[dom];
                            if (tl != null)
                            {
                                sb.Append(tl.name).Append(' ');
                                if (tl.diffuseTexture != null) sb.Append(tl.diffuseTexture.name);
                            }
                        }
                    }
                    sb.Append(" terrain");
                }
                else
                {
                    // For meshes, the name is built from the collider name, material name, main
                    // texture name and tag. Any exception, including one from reading the tag,
                    // leaves whatever was built so far, so the result can be partial.
                    sb.Append(col.name).Append(' ');
                    var rend = col.GetComponent<Renderer>() ?? col.GetComponentInParent<Renderer>();
                    if (rend != null && rend.sharedMaterial != null)
                    {
                        sb.Append(rend.sharedMaterial.name).Append(' ');
                        if (rend.sharedMaterial.mainTexture != null) sb.Append(rend.sharedMaterial.mainTexture.name);
                    }
                    try { sb.Append(' ').Append(col.tag); } catch { }
                }
            }
            catch { }
            return sb.ToString().ToLowerInvariant();
        }

        private bool SurfaceOk(RaycastHit h)
        {
            // The word lists are re-parsed only when the config string changes, not on every
            // placement test.
            if (_avoidSrc != PumpkinAvoid.Value) { _avoidSrc = PumpkinAvoid.Value; _avoid = Words(_avoidSrc); }
            if (_onlySrc != PumpkinOnly.Value) { _onlySrc = PumpkinOnly.Value; _only = Words(_onlySrc); }
            string name = SurfaceName(h);
            // The Count check comes first, so at most 40 distinct surface names are ever logged.
            if (_seenSurfaces.Count < 40 && _seenSurfaces.Add(name))
                Plugin.Log.LogInfo("Pumpkin surface: " + name);
            // The avoid list wins, and matching is by substring, so "path" also rejects
            // "footpath". A non-empty only-list then demands at least one match. An empty
            // only-list accepts any surface not avoided.
            foreach (var a in _avoid) if (name.Contains(a)) return false;
            if (_only.Length > 0)
            {
                foreach (var o in _only) if (name.Contains(o)) return true;
                return false;
            }
            return true;
        }

        private static bool Blocked(RaycastHit h, float unit)
        {
            try
            {
                // The sphere is centred 0.9 unit above the hit with radius 0.7 unit. Example: unit
                // 0.5 gives a centre 0.45 up and radius 0.35, so the sphere clears the ground by
                // 0.1. The ground collider itself, any terrain and anything under a
                // PlayerController are ignored; any other collider blocks. An exception counts as
                // not blocked.
                var hits = Physics.OverlapSphere(h.point + Vector3.up * (unit * 0.9f), unit * 0.7f, ~0, QueryTriggerInteraction.Ignore);
                foreach (var c in hits)
                {
                    if (c == h.collider || c is TerrainCollider) continue;
                    if (c.GetComponentInParent<PlayerController>() != null) continue;
                    return true;
                }
            }
            catch { }
            return false;
        }

        private void PumpkinClear()
        {
            // The trail is reset on every call, even when there are no pumpkins, and WorldTick
            // calls this whenever pumpkins are off. The trail therefore only holds points gathered
            // while pumpkins were active.
            _trail.Clear();
            if (_pumpkins.Count == 0) return;
            foreach (var p in _pumpkins) if (p != null) UnityEngine.Object.Destroy(p);
            _pumpkins.Clear();
        }

        private void SnowTick(string tod)
        {
            var me = Game.SelfTransform();
            if (me == null) return;
            EnsureWorld();
            var pos = me.position;
            // A _scan of -1 means idle. A new scan starts when nothing has been built yet, or the
            // player has moved more than 10 m horizontally (100 is 10 squared) or more than 6 m
            // vertically. The centre snaps to a 2 m grid so small moves map to the same layout.
            if (_scan < 0)
            {
                var d = pos - _snowCenter;
                if ((!_snowBuilt || d.x * d.x + d.z * d.z > 100f || Mathf.Abs(pos.y - _snowCenter.y) > 6f))
                {
                    _snowCenter = new Vector3(Mathf.Round(pos.x / 2f) * 2f, pos.y, Mathf.Round(pos.z / 2f) * 2f);
                    _scan = 0;
                }
            }
            if (_scan >= 0)
            {
                // At most 220 raycasts run per call, so a full SnowN × SnowN scan spreads over
                // several frames. Cells are 2 m apart and offset by SnowN - 1, so the grid is
                // symmetric about the centre.
                int total = SnowN * SnowN;
                int stop = Mathf.Min(total, _scan + 220);
                float half = (SnowN - 1) * 1f;
                while (_scan < stop)
                {
                    int gx = _scan % SnowN, gz = _scan / SnowN;
                    var o = new Vector3(_snowCenter.x - half + gx * 2f, _snowCenter.y + 14f, _snowCenter.z - half + gz * 2f);
                    RaycastHit hit;
                    // Each ray starts 14 m above the centre height and reaches 31 m below it. A
                    // cell stores NaN when nothing is hit, when the slope is steeper than normal.y
                    // 0.55 (about 57 degrees), or when the hit is water.
                    _hy[_scan] = (Raycast(o, Vector3.down, 45f, out hit) && hit.normal.y >= 0.55f && !IsWater(hit))
                        ? hit.point.y : float.NaN;
                    _scan++;
                }
                if (_scan >= total)
                {
                    // Icicles are built only after a full scan. A later time-of-day change only
                    // rebuilds the mesh from the stored heights, without rescanning. A change
                    // during a scan is picked up when the scan completes.
                    _scan = -1;
                    BuildSnowMesh(tod);
                    _snowBuilt = true; _snowTod = tod;
                    BuildIcicles();
                }
            }
            else if (_snowTod != tod && _snowBuilt)
            {
                BuildSnowMesh(tod); _snowTod = tod;
            }
        }

        private static bool IsWater(RaycastHit h)
        {
            try
            {
                // Layer 4 is Unity's built-in Water layer. Other water is recognised by name, and
                // any exception counts as not water.
                if (h.collider.gameObject.layer == 4) return true;
                string n = h.collider.name.ToLowerInvariant();
                return n.Contains("water") || n.Contains("ocean") || n.Contains("deepsea") || n.Contains("seawater") ||
                       n.Contains("lake") || n.Contains("river") || n.Contains("pond");
            }
            catch { return false; }
        }

        private static float Hash(int x, int z)
        {
            // The multiplications are meant to overflow, which unchecked allows. The low 16 bits
            // are divided by 65535, giving a value from 0 to 1 inclusive. Example: Hash(0, 0)
            // keeps a at 0 and returns 0. The same coordinates always return the same value.
            unchecked
            {
                int a = x * 73856093 ^ z * 19349663;
                a = (a ^ (a >> 13)) * 1274126177;
                return ((a ^ (a >> 16)) & 0xffff) / 65535f;
            }
        }
    }
}
