/*
 * Spawns and animates seasonal scenery around the player, all parented under _world and driven by
 * the shared _rng, with meshes, textures and materials built lazily on first use and kept in
 * fields. Each tick method moves its pieces around the player's or camera's current position, and
 * each clear method destroys the objects its tick created. Icicles are rebuilt in one pass from a
 * 64 by 64 height grid in _hy around _snowCenter. Puddles fade in or out under the on flag and are
 * redrawn into one two-submesh mesh at most twenty times a second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TogetherPlus;

sealed partial class SeasonFeature : Feature
{
    // Snow drifts.
    void DriftTick(Transform me)
    {
        // The drift mesh and material are built once, from five overlapping ellipsoids, and shared
        // by every drift.
        if (_driftMesh == null)
        {
            var mb = new TogetherPlus.MB(1);
            var q0 = Quaternion.identity;
            mb.Ellipsoid(0, new Vector3(0, 0.05f, 0), new Vector3(0.95f, 0.72f, 0.8f), q0, 22, 12, 0, 0);
            mb.Ellipsoid(0, new Vector3(-0.62f, 0.02f, 0.22f), new Vector3(0.62f, 0.46f, 0.52f), Quaternion.Euler(0, 25, 0), 18, 10, 0, 0);
            mb.Ellipsoid(0, new Vector3(0.68f, 0f, -0.14f), new Vector3(0.58f, 0.4f, 0.46f), Quaternion.Euler(0, -20, 0), 18, 10, 0, 0);
            mb.Ellipsoid(0, new Vector3(0.1f, 0f, 0.55f), new Vector3(0.5f, 0.3f, 0.38f), Quaternion.Euler(0, 10, 0), 16, 9, 0, 0);
            mb.Ellipsoid(0, new Vector3(-0.2f, 0.28f, -0.3f), new Vector3(0.42f, 0.42f, 0.38f), q0, 14, 9, 0, 0);
            _driftMesh = mb.ToMesh("TP_Drift", false);
            _driftMat = Gfx.Lit(new Color(0.96f, 0.98f, 1f), 0.25f);
        }

        // If the material could not be made, no drifts are placed.
        if (_driftMat == null) return;

        // The callback gets a hit and turns its point into one drift object, returning it.
        DecoStep(_drifts, 26, me, 0.5f, 3, 26, 34f, 4f, 0, 3, h =>
        {
            var go = new GameObject("TP_Drift");
            go.transform.SetParent(_world!.transform, false);
            var leaf = Rand(_rng, 0.9f, 1.7f);
            // Width and depth share one factor of 0.9 to 1.7; height gets a further 0.85 to 1.25,
            // so a 1.2 drift stands between 1.02 and 1.5 tall.
            go.transform.localScale = new Vector3(leaf, leaf * Rand(_rng, 0.85f, 1.25f), leaf);
            go.transform.position = h.point;
            go.transform.rotation = Quaternion.Euler(0, Rand(_rng, 0f, 360f), 0);
            go.AddComponent<MeshFilter>().sharedMesh = _driftMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _driftMat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            go.layer = 2;
            // A failure to add the convex collider is swallowed, so the drift is still returned,
            // only without a collider.
            try { var mc = go.AddComponent<MeshCollider>(); mc.sharedMesh = _driftMesh; mc.convex = true; } catch { }
            return go;
        });
    }


    // Icicles.
    void IcicleClear()
    {
        if (_iceGo != null) UnityEngine.Object.Destroy(_iceGo);
        _iceGo = null;
        _iceMesh = null;
    }

    /// <summary>
    /// Finds grid cells that drop steeply to a neighbour, looks for a vertical, non-terrain face
    /// and a ceiling just outside each, and hangs cone clusters there, all baked into one shared
    /// mesh.
    /// </summary>
    void BuildIcicles()
    {
        if (!Icicles.Value) return;
        try
        {
            var spots = new List<int>();
            // With cells 2 units apart, half is the offset from _snowCenter to the grid's first
            // cell.
            float half = SnowN - 1f;
            // Border rows and columns are skipped so every neighbour index stays inside the 64 by
            // 64 grid; NaN heights mark cells with no data.
            for (int z = 1; z < 64 - 1; z++)
            {
                for (int x = 1; x < 64 - 1; x++)
                {
                    float hc = _hy![z * 64 + x];
                    if (float.IsNaN(hc)) continue;
                    for (int dir = 0; dir < 4; dir++)
                    {
                        int dx = x + (dir == 0 ? 1 : dir == 1 ? -1 : 0), dz = z + (dir == 2 ? 1 : dir == 3 ? -1 : 0);
                        float hr = _hy[dz * 64 + dx];
                        // Only a drop of 2.4 to 14 units counts; the first direction that fits is
                        // kept and the rest are not checked.
                        if (float.IsNaN(hr) || hc - hr < 2.4f || hc - hr > 14f) continue;
                        // Cell and direction are packed into one int: z 3, x 5, dir 2 gives
                        // (197)*4+2 = 790.
                        spots.Add((z * 64 + x) * 4 + dir);
                        break;
                    }
                }
            }
            if (spots.Count == 0) { IcicleClear(); return; }
            // Fisher-Yates shuffle, so the 36-spot cap picks ledges at random instead of by grid
            // order.
            for (int i = spots.Count - 1; i > 0; i--) { int j = _rng.Next(i + 1), tmp = spots[i]; spots[i] = spots[j]; spots[j] = tmp; }

            var v = new List<Vector3>();
            var c = new List<Color32>();
            var t = new List<int>();
            int made = 0;
            foreach (int s in spots)
            {
                if (made >= 36) break;
                // Unpacking 790 gives dir 790%4 = 2, x 197%64 = 5 and z 790/256 = 3.
                int dir = s % 4, x = s / 4 % 64, z = s / 256;
                var outward = dir == 0 ? Vector3.right : dir == 1 ? Vector3.left : dir == 2 ? Vector3.forward : Vector3.back;
                // Cell centres are spaced 2 world units apart.
                float wx = _snowCenter.x - half + x * 2f, wz = _snowCenter.z - half + z * 2f;
                float hLocal = _hy![z * 64 + x];
                // The probe sits a little past the cell, outward, and 0.35 below its height, then
                // casts back toward the cell.
                var edge = new Vector3(wx + outward.x * ChunkSize * 0.05f, hLocal - 0.35f, wz + outward.z * ChunkSize * 0.05f);
                // A hit must be a non-terrain face that is more upright than flat (|normal.y| at
                // most 0.5), or the spot is dropped without counting.
                if (!Raycast(edge, -outward, 1.8f, out var ledge) || ledge.collider is TerrainCollider || Mathf.Abs(ledge.normal.y) > 0.5f) continue;
                var along = new Vector3(-outward.z, 0, outward.x);
                // Next(4) gives 0 to 3, so each ledge gets 3 to 6 icicles.
                int clusters = 3 + _rng.Next(4);
                for (int k = 0; k < clusters; k++)
                {
                    // Offsets centre the cluster on the hit: with 5 icicles, k - 2 runs from -2 to
                    // 2, each step 0.22 to 0.4 units along the ledge.
                    var anchor = ledge.point + ledge.normal * 0.07f + along * ((k - clusters / 2) * Rand(_rng, 0.22f, 0.4f)) - Vector3.up * 0.04f;
                    // Ceiling above.
                    if (!Raycast(anchor - Vector3.up * 0.05f, Vector3.up, 0.7f, out var ceil) || ceil.collider is TerrainCollider) continue;
                    // The base is pinned just under whatever non-terrain surface lies above;
                    // icicles with no such ceiling within 0.7 units are skipped.
                    anchor.y = ceil.point.y - 0.02f;
                    float length = Rand(_rng, 0.25f, 0.85f), baseR = Rand(_rng, 0.025f, 0.05f);
                    // Stop at any ground below so the taper never points through it.
                    if (Raycast(anchor - Vector3.up * 0.03f, Vector3.down, length + 0.05f, out var below))
                        length = Mathf.Max(0.12f, below.distance - 0.05f);
                    // rv marks where this cone's vertices start, so its triangle indices can be
                    // built from it.
                    int rv = v.Count;
                    for (int ring = 0; ring < 5; ring++)
                    {
                        float a = Mathf.PI * 2 * ring / 5;
                        v.Add(anchor + along * (Mathf.Cos(a) * baseR) + ledge.normal * (Mathf.Sin(a) * baseR));
                        c.Add(new Color(0.86f, 0.95f, 1f, 0.92f));
                    }
                    // Each cone is a five-vertex ring plus one tip below it, the tip paler and
                    // more transparent than the base.
                    v.Add(anchor - Vector3.up * length);
                    c.Add(new Color(0.7f, 0.88f, 1f, 0.4f));
                    // Five triangles join each ring edge to the tip at rv + 5; (e + 1) % 5 closes
                    // the ring back to vertex 0.
                    for (int e = 0; e < 5; e++) { t.Add(rv + e); t.Add(rv + (e + 1) % 5); t.Add(rv + 5); }
                }
                // A ledge counts toward the 36 once its face check passes, even if every icicle on
                // it was skipped.
                made++;
            }

            // No geometry means the old object is destroyed rather than left showing stale
            // icicles.
            if (v.Count == 0) { IcicleClear(); return; }
            // The object and mesh are created once and refilled on later rebuilds.
            if (_iceGo == null)
            {
                _iceGo = new GameObject("TP_Icicles");
                _iceGo.transform.SetParent(_world!.transform, false);
                _iceMesh = new Mesh();
                _iceMesh.name = "TP_Icicles";
                _iceGo.AddComponent<MeshFilter>().sharedMesh = _iceMesh;
                var mr = _iceGo.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.sharedMaterial = FlatMat(3004);
            }
            // Clearing first lets the new vertex count differ from the old one without index
            // errors.
            _iceMesh!.Clear();
            _iceMesh.SetVertices(v);
            _iceMesh.SetColors(c);
            _iceMesh.SetTriangles(t, 0);
            _iceMesh.RecalculateBounds();
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Icicles: " + ex.Message); }
    }

    // Butterflies.
    void EnsureFlyAssets()
    {
        // The wing quad runs from x 0 to 1, so its hinge lies along the local z axis at the body.
        if (_wingMesh == null)
        {
            _wingMesh = new Mesh { name = "TP_Wing" };
            _wingMesh.SetVertices(new List<Vector3> { new(0, 0, -0.5f), new(0, 0, 0.5f), new(1, 0, 0.5f), new(1, 0, -0.5f) });
            _wingMesh.SetUVs(0, new List<Vector2> { new(0, 0), new(0, 1), new(1, 1), new(1, 0) });
            _wingMesh.SetTriangles(new List<int> { 0, 1, 2, 0, 2, 3 }, 0);
            _wingMesh.RecalculateBounds();
            var body = new MB(1);
            body.Ellipsoid(0, Vector3.zero, new Vector3(0.05f, 0.05f, 0.22f), Quaternion.identity, 6, 4);
            _bodyMesh = body.ToMesh("TP_Body");
        }

        if (_wingTex == null)
        {
            // A 64 by 64 greyscale wing image: alpha draws the outline and grey gives the shading,
            // with colour set per fly through the material.
            _wingTex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            for (int z = 0; z < 64; z++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float u = (x + 0.5f) / 64f, w = (z + 0.5f) / 64f;
                    // Both terms are 1 at an ellipse centre and 0 on its rim, one ellipse per wing
                    // lobe.
                    float fore = 1f - Mathf.Sqrt(Mathf.Pow((u - 0.55f) / 0.5f, 2) + Mathf.Pow((w - 0.72f) / 0.3f, 2));
                    float bodyD = 1f - Mathf.Sqrt(Mathf.Pow((u - 0.45f) / 0.42f, 2) + Mathf.Pow((w - 0.27f) / 0.24f, 2));
                    // The factor 6 makes the outline sharp: a value of 0.1 inside a lobe already
                    // gives alpha 0.6.
                    float alpha = Mathf.Clamp01(Mathf.Max(fore, bodyD) * 6f);
                    float edge = Mathf.Clamp01(Mathf.Max(fore, bodyD) * 5f);
                    float band = 1f - Mathf.Clamp01(Mathf.Sqrt(Mathf.Pow(u - 0.6f, 2) + Mathf.Pow(w - 0.7f, 2)) * 9f);
                    // Grey goes from 0.25 at the rim to 1 inside, and is darkened by up to 55% in
                    // a round spot near (0.6, 0.7).
                    float g = Mathf.Lerp(0.25f, 1f, edge) * (1f - 0.55f * band);
                    _wingTex.SetPixel(x, z, new Color(g, g, g, alpha));
                }
            }
            _wingTex.Apply();
        }
    }

    /// <summary>
    /// Keeps the butterfly count at the configured value: surplus flies are removed from the end of
    /// the list, new ones are added one every 20 frames, and each fly steers toward a
    /// ground-relative target near the player.
    /// </summary>
    void FlyTick(Transform me)
    {
        EnsureFlyAssets();
        var playerPos = me.position;
        while (_flies.Count > ButterflyCount.Value)
        {
            if (_flies[^1].Root != null) UnityEngine.Object.Destroy(_flies[^1].Root!.gameObject);
            _flies.RemoveAt(_flies.Count - 1);
        }
        // Adding at most one fly every 20 frames spreads the cost of creating objects and
        // materials.
        if (_flies.Count < ButterflyCount.Value && Time.frameCount % 20 == 0)
        {
            var f = new Fly();
            var go = new GameObject("TP_Butterfly");
            go.transform.SetParent(_world!.transform, false);
            f.Root = go.transform;
            f.Mat = FlatMat(3005);
            f.Mat.mainTexture = _wingTex;
            f.Mat.color = FlyColors[_rng.Next(FlyColors.Length)];
            f.WingR = NewWing(go.transform, f.Mat, 1);
            f.WingL = NewWing(go.transform, f.Mat, -1);
            var batHead = new GameObject("body");
            batHead.transform.SetParent(go.transform, false);
            batHead.AddComponent<MeshFilter>().sharedMesh = _bodyMesh;
            var body = FlatMat(3005);
            body.color = new Color(0.15f, 0.1f, 0.1f);
            batHead.AddComponent<MeshRenderer>().sharedMaterial = body;
            // Flies scale with _curH; at _curH 2 a fly is 0.12 of its mesh size.
            float ps = _curH * 0.06f;
            go.transform.localScale = new Vector3(ps, ps, ps);
            f.Speed = Rand(_rng, 0.9f, 1.6f);
            f.Phase = Rand(_rng, 0f, 6.28f);
            f.Lift = Rand(_rng, 0.6f, 2.2f);
            f.Root.position = FlyPoint(playerPos, f.Lift);
            f.Target = FlyPoint(playerPos, f.Lift);
            _flies.Add(f);
        }
        float now = Time.time;
        foreach (var f in _flies)
        {
            if (f.Root == null) continue;
            var p = f.Root.position;
            // A fly more than 32 units from the player is moved back near them rather than flying
            // the whole way.
            if ((p - playerPos).sqrMagnitude > 32 * 32)
            {
                f.Root.position = FlyPoint(playerPos, f.Lift);
                f.Target = FlyPoint(playerPos, f.Lift);
                continue;
            }
            var to = f.Target - p;
            // Within 0.5 units of its target (squared 0.25) a fly picks a new one, so it never
            // stops.
            if (to.sqrMagnitude < 0.25f) { f.Target = FlyPoint(playerPos, f.Lift); to = f.Target - p; }
            var step = to.normalized * f.Speed * Time.deltaTime;
            // A sine on height adds a bob over the straight path, phase-shifted per fly so they
            // don't move in step.
            step.y += Mathf.Sin(now * 3.1f + f.Phase) * 0.35f * Time.deltaTime;
            f.Root.position = p + step;
            var flat = new Vector3(to.x, 0, to.z);
            // The heading only turns on the horizontal, and only when there is some horizontal
            // distance left, so LookRotation never gets a near-zero vector.
            if (flat.sqrMagnitude > 0.01f) f.Root.rotation = Quaternion.Slerp(f.Root.rotation, Quaternion.LookRotation(flat), 4f * Time.deltaTime);
            // Flap swings from -25 to 75 degrees; the left wing takes the opposite sign to mirror
            // the right.
            float flap = Mathf.Sin(now * 17f + f.Phase) * 50f + 25f;
            f.WingR.localRotation = Quaternion.Euler(0, 0, flap);
            f.WingL.localRotation = Quaternion.Euler(0, 0, -flap);
        }
    }

    Transform NewWing(Transform parent, Material mat, float side)
    {
        var wing = new GameObject("wing");
        wing.transform.SetParent(parent, false);
        // A side of -1 gives a negative x scale, which mirrors the wing to the other side of the
        // hinge.
        wing.transform.localScale = new Vector3(side * 1.6f, 1, 1.3f);
        wing.AddComponent<MeshFilter>().sharedMesh = _wingMesh;
        wing.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return wing.transform;
    }

    /// <summary>
    /// Up to four tries to find ground 3 to 16 units from around by casting down from 6 units
    /// above; a hit is lifted by lift times max(0.6, _curH * 0.6), so lift 1.5 at _curH 2 gives
    /// 1.8.
    /// </summary>
    Vector3 FlyPoint(Vector3 around, float lift)
    {
        for (int i = 0; i < 4; i++)
        {
            float ang = Rand(_rng, 0f, 6.283f), dist = Rand(_rng, 3f, 16f);
            var probe = new Vector3(around.x + Mathf.Cos(ang) * dist, around.y + 6, around.z + Mathf.Sin(ang) * dist);
            if (Raycast(probe, Vector3.down, 20f, out var hit))
                return hit.point + Vector3.up * (lift * Mathf.Max(0.6f, _curH * 0.6f));
        }
        // With no ground found, a point within 6 units, lift above around, is used.
        return around + new Vector3(Rand(_rng, -6f, 6f), lift, Rand(_rng, -6f, 6f));
    }

    void FlyClear()
    {
        foreach (var f in _flies) if (f.Root != null) UnityEngine.Object.Destroy(f.Root!.gameObject);
        _flies.Clear();
    }


    // Sun rays around the camera.
    void RayTick()
    {
        // The ray quad spans local y 0 to 1, so after scaling it reaches 44 units from its pivot.
        if (_rayMesh == null)
        {
            _rayMesh = new Mesh { name = "TP_Ray" };
            _rayMesh.SetVertices(new List<Vector3> { new(-0.5f, 0, 0), new(-0.5f, 1, 0), new(0.5f, 1, 0), new(0.5f, 0, 0) });
            _rayMesh.SetUVs(0, new List<Vector2> { new(0, 0), new(0, 1), new(1, 1), new(1, 0) });
            _rayMesh.SetTriangles(new List<int> { 0, 1, 2, 0, 2, 3 }, 0);
            _rayMesh.RecalculateBounds();
            _rayTex = new Texture2D(32, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            for (int z = 0; z < 64; z++)
                for (int x = 0; x < 32; x++)
                {
                    float a = (x + 0.5f) / 32 * 2 - 1, v = (z + 0.5f) / 64;
                    // Alpha falls off toward both side edges and fades out at the top and bottom,
                    // so no hard edges show.
                    float alpha = Mathf.Pow(1 - Mathf.Abs(a), 2) * Mathf.Pow(Mathf.Sin(v * Mathf.PI), 1.2f);
                    _rayTex.SetPixel(x, z, new Color(1, 1, 1, alpha));
                }
            _rayTex.Apply();
        }
        var cam = Camera.main;
        if (cam == null) return;
        FindSun();
        // Shafts go the sun's way; a fixed slant if there is no sun.
        Vector3 dir = _sun != null ? _sun.transform.forward : new Vector3(0.4f, -0.8f, 0.3f);
        // Shafts always slant down at least 0.15 in y, even at sunrise or with the sun below the
        // horizon; a forward of (0.6, 0, 0.8) becomes (0.6, -0.15, 0.8) normalised.
        if (dir.y > -0.15f) dir = new Vector3(dir.x, -0.15f, dir.z).normalized;
        // Six shafts are made once; _rayPhase needs room for six entries.
        if (_rays.Count == 0)
        {
            for (int i = 0; i < 6; i++)
            {
                var go = new GameObject("TP_Ray");
                go.transform.SetParent(_world!.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = _rayMesh;
                var mat = FlatMat(3006);
                mat.mainTexture = _rayTex;
                go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                go.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
                _rays.Add(go.transform);
                _rayMats.Add(mat);
                _rayPhase![i] = Rand(_rng, 0f, 6.28f);
            }
        }
        var playerPos = cam!.transform.position;
        for (int i = 0; i < _rays.Count; i++)
        {
            // Steps of 1.047 spread the six shafts around the camera at distances of 14, 21 and 28
            // units.
            float ang = i * 1.047f + 0.4f, dist = 14f + i % 3 * 7f;
            var hit = new Vector3(playerPos.x + Mathf.Cos(ang) * dist, playerPos.y, playerPos.z + Mathf.Sin(ang) * dist);
            // The quad starts 22 units up the sun's path, so its 44-unit length centres it on the
            // ground point.
            var top = hit - dir * 22f;
            var right = dir; // down the sun's path
            // The two cross products turn the quad about the sun axis until it faces the camera as
            // nearly as it can.
            var toCam = Vector3.Cross(right, playerPos - top).normalized;
            var forward = Vector3.Cross(toCam, right);
            _rays[i].position = top;
            _rays[i].rotation = Quaternion.LookRotation(forward, right);
            _rays[i].localScale = new Vector3(3.5f + i % 2 * 2, 44f, 1f);
            // Pulse runs from 0.1 to 1, so shaft alpha drifts slowly between 0.01 and 0.1.
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.time * 0.35f + _rayPhase![i]);
            _rayMats[i].color = new Color(1f, 0.93f, 0.68f, 0.1f * pulse);
        }
    }

    void RayClear()
    {
        // Mesh and texture stay cached, so the next RayTick creates six new shafts with them.
        foreach (var t in _rays) if (t != null) UnityEngine.Object.Destroy(t!.gameObject);
        _rays.Clear();
        _rayMats.Clear();
    }

    // Puddles.
    void PuddleTick(Transform me, bool on, string tod)
    {
        // Fade moves a sixth of a unit per second, taking six seconds to go fully in or out.
        _puddleFade = Mathf.MoveTowards(_puddleFade, on ? 1 : 0, Time.deltaTime / 6f);
        // Everything is removed only once it is off and fully faded out.
        if (!on && _puddleFade <= 0f) { PuddleClear(); return; }
        if (_puddleTex == null)
        {
            _puddleTex = MakeTex(64, 64, (u, w) =>
            {
                float d = Mathf.Sqrt(u * u + w * w), ang = Mathf.Atan2(w, u);
                // Lobed sine terms give the puddle outline an uneven radius instead of a circle.
                float r = 0.82f + 0.1f * Mathf.Sin(3 * ang + 0.6f) + 0.05f * Mathf.Sin(7 * ang);
                return (r - d) * 6f * 0.9f;
            });
            // The ring texture peaks where the radius is 0.78 and drops to zero about 0.11 either
            // side.
            _ringTex = MakeTex(64, 64, (u, w) => 1f - Mathf.Abs(Mathf.Sqrt(u * u + w * w) - 0.78f) * 9f);
        }
        var playerPos = me.position;
        // Puddles more than 26 units from the player are dropped from the list.
        _puddles.RemoveAll(p => (p.Pos - playerPos).sqrMagnitude > 26f * 26f);
        // At most 24 puddles; one placement attempt every quarter second of unscaled time.
        if (on && _puddles.Count < 24 && Time.unscaledTime >= _nextPuddlePlace)
        {
            _nextPuddlePlace = Time.unscaledTime + 0.25f;
            float ang = Rand(_rng, 0f, 6.283f), dist = Rand(_rng, 2f, 20f);
            var top = new Vector3(playerPos.x + Mathf.Cos(ang) * dist, playerPos.y + 3f, playerPos.z + Mathf.Sin(ang) * dist);
            // A normal.y above 0.96 limits puddles to ground within about 16 degrees of level.
            if (Raycast(top, Vector3.down, 12f, out var hit) && hit.normal.y > 0.96f && !Covered(hit.point))
            {
                // Not in still water, on man-made floors, or crowding another puddle.
                string s = SurfaceName(hit);
                bool inWater = s.Contains("water") || s.Contains("ocean") || s.Contains("sea") || s.Contains("lake") || s.Contains("river") || s.Contains("wood") || s.Contains("floor");
                // No new puddle lands within 3 units (squared 9) of an existing one.
                bool crowded = _puddles.Any(p => (p.Pos - hit.point).sqrMagnitude < 9f);
                if (!inWater && !crowded)
                    _puddles.Add(new Puddle { Pos = hit.point, N = hit.normal, Size = Rand(_rng, 0.5f, 1.3f) * Mathf.Max(0.7f, _curH * 0.55f), Born = Time.unscaledTime, Phase = Rand(_rng, 0f, 1f) });
            }
        }
        // The mesh is rebuilt at most 20 times per second of unscaled time.
        if (Time.unscaledTime < _nextPuddleMesh) return;
        _nextPuddleMesh = Time.unscaledTime + 1f / 20f;
        if (_puddleGo == null)
        {
            _puddleGo = new GameObject("TP_Puddles");
            _puddleGo.transform.SetParent(_world!.transform, false);
            _puddleMesh = new Mesh { name = "TP_Puddles" };
            // Submesh 0 holds puddle bodies and submesh 1 ripple rings, each with its own texture
            // material.
            _puddleMesh.subMeshCount = 2;
            _puddleGo.AddComponent<MeshFilter>().sharedMesh = _puddleMesh;
            var mr = _puddleGo.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.sharedMaterials = new[] { AlphaMat(_puddleTex, 3002), AlphaMat(_ringTex, 3003) };
        }
        // At night colours are dimmed to 40%.
        float night = tod == "night" ? 0.4f : 1f;
        float now = Time.unscaledTime;
        var v = new List<Vector3>();
        var u = new List<Vector2>();
        var c = new List<Color>();
        var tris = new List<int>();
        var link = new List<int>();
        foreach (var p in _puddles)
        {
            // A new puddle grows from 60% to full size and fades in over 4 seconds, scaled by the
            // global fade.
            float fade = Mathf.Clamp01((now - p.Born) / 4f) * _puddleFade;
            // The puddle's facing comes from world forward projected onto its plane; the normal
            // check above keeps that from degenerating.
            var along = Vector3.ProjectOnPlane(Vector3.forward, p.N).normalized;
            var across = Vector3.Cross(p.N, along);
            var mid = p.Pos + p.N * 0.04f;
            AddQuad(v, u, c, tris, mid, along, across, p.Size * (0.6f + 0.4f * fade), new Color(0.4f * night, 0.48f * night, 0.6f * night, 0.62f * fade));
            for (int i = 0; i < 2; i++)
            {
                // Two rings run half a cycle apart, each about 1.43 seconds long; at t 0.5 a ring
                // is 0.575 of the puddle size with alpha 0.3 times fade.
                float t = Mathf.Repeat(now * 0.7f + p.Phase + i * 0.5f, 1f);
                AddQuad(v, u, c, link, p.Pos + p.N * 0.05f, along, across, p.Size * (0.15f + 0.85f * t), new Color(0.85f * night, 0.9f * night, 1f * night, (1f - t) * 0.6f * fade));
            }
        }
        _puddleMesh!.Clear();
        // The submesh count is set again before both triangle lists go in, so index 1 exists.
        _puddleMesh!.subMeshCount = 2;
        _puddleMesh!.SetVertices(v);
        _puddleMesh!.SetUVs(0, u);
        _puddleMesh!.SetColors(c);
        _puddleMesh!.SetTriangles(tris, 0);
        _puddleMesh!.SetTriangles(link, 1);
        _puddleMesh!.RecalculateBounds();
    }
}
