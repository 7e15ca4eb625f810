/*
 * Builds simple meshes by collecting vertices, UVs and one triangle list per submesh. Every shape
 * method appends its vertices after the current count and indexes only those, so shapes can be
 * added in any order into one mesh. ToMesh then copies everything into a Unity Mesh. Each method
 * adds exactly one UV per vertex, keeping V and UV the same length. Tri and Quad never share
 * vertices, so normals there come out faceted; the grid shapes share vertices within a shape and
 * shade smoothly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Tiny mesh builder. Keeps one triangle list per submesh index so parts of a mesh can use
    /// different materials. Submesh N renders with the renderer's material N.
    /// </summary>
    internal sealed class MB
    {
        public readonly List<int>[] T;
        public readonly List<Vector3> V = new List<Vector3>();
        public readonly List<Vector2> UV = new List<Vector2>();

        public MB(int subs)
        {
            // The sub argument of every shape method must be below this count.
            T = new List<int>[subs];
            for (int i = 0; i < subs; i++) T[i] = new List<int>();
        }

        public void Tri(int sub, Vector3 a, Vector3 b, Vector3 c, Vector2 ua, Vector2 ub, Vector2 uc)
        {
            // Always adds three new vertices, so no triangle shares an edge vertex with another.
            int i0 = V.Count;
            V.Add(a); V.Add(b); V.Add(c);
            UV.Add(ua); UV.Add(ub); UV.Add(uc);
            T[sub].Add(i0);     T[sub].Add(i0 + 1); T[sub].Add(i0 + 2);
        }

        public void Quad(int sub, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // Corners go a, b, c, d in order and the quad is split along the a–c diagonal, with
            // UVs (0,0), (1,0), (1,1), (0,1).
            Vector2 z = new Vector2(0, 0); Vector2 u1 = new Vector2(1, 0);
            Vector2 u2 = new Vector2(1, 1); Vector2 u3 = new Vector2(0, 1);
            Tri(sub, a, b, c, z, u1, u2);
            Tri(sub, a, c, d, z, u2, u3);
        }

        public void Box(int sub, Vector3 c, Vector3 size) { Box(sub, c, size, Quaternion.identity); }

        public void Box(int sub, Vector3 c, Vector3 size, Quaternion rot)
        {
            Vector3 s = size * 0.5f;
            Vector3[] v = new Vector3[8];
            // Bits 0, 1 and 2 of i choose the sign on x, y and z; i=5 (binary 101) is (+x, −y,
            // +z). The corners are then rotated and moved to c.
            for (int i = 0; i < 8; i++)
                v[i] = c + rot * new Vector3((i & 1) == 0 ? -s.x : s.x, (i & 2) == 0 ? -s.y : s.y, (i & 4) == 0 ? -s.z : s.z);
            // Six faces of two triangles each make 36 unshared vertices, so every face gets its
            // own flat normal and full 0–1 UVs.
            Quad(sub, v[0], v[2], v[3], v[1]); Quad(sub, v[4], v[5], v[7], v[6]);
            Quad(sub, v[0], v[4], v[6], v[2]); Quad(sub, v[1], v[3], v[7], v[5]);
            Quad(sub, v[2], v[6], v[7], v[3]); Quad(sub, v[0], v[1], v[5], v[4]);
        }

        public void Ellipsoid(int sub, Vector3 c, Vector3 r, Quaternion rot, int lon, int lat,
            float noise = 0f, int seed = 0)
        {
            int b0 = V.Count;
            // Builds a (lat+1)×(lon+1) grid, and ct = −cos puts row 0 at the bottom. The seam
            // column is duplicated so uv.x can reach 1, and each pole row is made of coincident
            // points. With lon 8 and lat 4 that is 45 vertices and 64 triangles.
            for (int j = 0; j <= lat; j++)
            {
                float th = Mathf.PI * j / lat, st = Mathf.Sin(th), ct = -Mathf.Cos(th);
                for (int i = 0; i <= lon; i++)
                {
                    float ph = Mathf.PI * 2f * i / lon;
                    Vector3 lp = new Vector3(Mathf.Cos(ph) * st, ct, Mathf.Sin(ph) * st);
                    // PerlinNoise gives roughly 0 to 1, so f spans about 1−noise to 1+noise; noise
                    // 0.2 scales the radius between about 0.8 and 1.2. The seed shifts the sample
                    // position so different seeds give different bumps.
                    float f = 1f + (noise > 0f ? noise * (Mathf.PerlinNoise(lp.x * 2.1f + seed * 7.3f, lp.y * 2.1f + lp.z * 1.7f + seed) - 0.5f) * 2f : 0f);
                    V.Add(c + rot * new Vector3(lp.x * r.x * f, lp.y * r.y * f, lp.z * r.z * f));
                    // uv.x wraps around the equator, uv.y runs from bottom (0) to top (1).
                    UV.Add(new Vector2(i / (float)lon, j / (float)lat));
                }
            }
            for (int j = 0; j < lat; j++) for (int i = 0; i < lon; i++)
            {
                // a is row j, column i; b is the same column one row up.
                int a = b0 + j * (lon + 1) + i, b = a + lon + 1;
                T[sub].Add(a); T[sub].Add(b); T[sub].Add(a + 1);
                T[sub].Add(a + 1); T[sub].Add(b); T[sub].Add(b + 1);
            }
        }

        public void Tube(int sub, Vector3 from, Vector3 to, float r0, float r1, int sides, bool caps = false)
        {
            // The rotation turns local up onto the tube axis, so each ring built in the local XZ
            // plane lies across the axis.
            Quaternion q = Quaternion.FromToRotation(Vector3.up, (to - from).normalized);
            int b0 = V.Count;
            // Two rings of sides+1 vertices; the duplicated seam vertex lets uv.x run from 0 to 1.
            for (int j = 0; j < 2; j++) for (int i = 0; i <= sides; i++)
            {
                float a = Mathf.PI * 2f * i / sides, r = j == 0 ? r0 : r1;
                V.Add((j == 0 ? from : to) + q * new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
                UV.Add(new Vector2(i / (float)sides, (float)j));
            }
            for (int i = 0; i < sides; i++)
            {
                int a = b0 + i, b = a + sides + 1;
                T[sub].Add(a); T[sub].Add(b); T[sub].Add(a + 1);
                T[sub].Add(a + 1); T[sub].Add(b); T[sub].Add(b + 1);
            }
            // Each cap adds its own centre plus a copy of its ring, so the cap gets radial UVs and
            // normals separate from the side wall. The two caps use opposite winding so they face
            // opposite ways.
            if (!caps) return;
            // end caps with radial UVs around the centre
            for (int j = 0; j < 2; j++)
            {
                int cb0 = V.Count;
                V.Add(j == 0 ? from : to); UV.Add(new Vector2(0.5f, 0.5f));
                for (int i = 0; i <= sides; i++) { V.Add(V[b0 + j * (sides + 1) + i]);
                    UV.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(2f * Mathf.PI * i / sides), 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * i / sides))); }
                for (int i = 0; i < sides; i++)
                {
                    if (j == 0) { T[sub].Add(cb0); T[sub].Add(cb0 + 1 + i); T[sub].Add(cb0 + 2 + i); }
                    else        { T[sub].Add(cb0); T[sub].Add(cb0 + 2 + i); T[sub].Add(cb0 + 1 + i); }
                }
            }
        }

        /// <summary>Revolve a 2D profile (x = radius, y = height) around the Y axis into sides segments. For vases, trunks, barrels.</summary>
        public void Lathe(int sub, Vector3 c, Vector2[] profile, int sides)
        {
            // Each profile point becomes a ring at its height; uv.y runs from 0 at the first point
            // to 1 at the last.
            int b0 = V.Count;
            for (int j = 0; j < profile.Length; j++) for (int i = 0; i <= sides; i++)
            {
                float a = Mathf.PI * 2f * i / sides;
                V.Add(c + new Vector3(Mathf.Cos(a) * profile[j].x, profile[j].y, Mathf.Sin(a) * profile[j].x));
                UV.Add(new Vector2(i / (float)sides, j / (float)(profile.Length - 1)));
            }
            for (int j = 0; j < profile.Length - 1; j++) for (int i = 0; i < sides; i++)
            {
                // Consecutive rings are stitched exactly as in the ellipsoid grid.
                int a = b0 + j * (sides + 1) + i, b = a + sides + 1;
                T[sub].Add(a); T[sub].Add(b); T[sub].Add(a + 1);
                T[sub].Add(a + 1); T[sub].Add(b); T[sub].Add(b + 1);
            }
        }

        /// <summary>Torus ring around an axis. rot orients its plane; R from center to tube centerline; r is the tube radius.</summary>
        public void Torus(int sub, Vector3 c, float R, float r, Quaternion rot, int segs, int sides)
        {
            // i walks around the main ring and j around the tube cross-section, with both seams
            // duplicated, giving (segs+1)×(sides+1) vertices.
            int b0 = V.Count;
            for (int i = 0; i <= segs; i++) for (int j = 0; j <= sides; j++)
            {
                float a = Mathf.PI * 2f * i / segs, b = Mathf.PI * 2f * j / sides;
                Vector3 p = new Vector3(Mathf.Cos(a) * R, 0f, Mathf.Sin(a) * R);
                Vector3 d = new Vector3(Mathf.Cos(a) * Mathf.Cos(b), Mathf.Sin(b), Mathf.Sin(a) * Mathf.Cos(b));
                V.Add(c + rot * (p + d * r)); UV.Add(new Vector2(i / (float)segs, j / (float)sides));
            }
            for (int i = 0; i < segs; i++) for (int j = 0; j < sides; j++)
            {
                int a = b0 + i * (sides + 1) + j, b = a + sides + 1;
                // The winding is mirrored compared with the other grids because this grid's rows
                // run along i rather than j.
                T[sub].Add(a); T[sub].Add(a + 1); T[sub].Add(b);
                T[sub].Add(a + 1); T[sub].Add(b + 1); T[sub].Add(b);
            }
        }

        public Mesh ToMesh(string name, bool flat = false)
        {
            Mesh m = new Mesh { name = name };
            // 16-bit indices can address only 65536 vertices, so larger meshes switch to 32-bit
            // indices.
            m.indexFormat = V.Count > 60000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            m.SetVertices(V); m.SetUVs(0, UV);
            m.subMeshCount = T.Length;
            // Triangle list i becomes submesh i, which renders with the renderer's material i.
            for (int i = 0; i < T.Length; i++) m.SetTriangles(T[i], i);
            // Normals are averaged only over shared vertices, which is why the separate Tri and
            // Quad vertices stay faceted.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
