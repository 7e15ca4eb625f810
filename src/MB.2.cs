/*
 * Collects vertices, UVs and per-sub-mesh index lists for procedural shapes, then builds a Unity
 * Mesh from them. Each shape method records the current vertex count as its base, adds its
 * vertices and UVs in step, and writes indices offset from that base into the chosen sub-mesh
 * list. Shapes therefore never share vertices and can be added in any order. ToMesh should be
 * called once all shapes are added, since it hands the lists to the mesh and recalculates normals
 * and bounds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TogetherPlus
{
    // Mesh builder with one triangle list per sub-mesh; shapes are added by
    // appending vertices and triangles.
    internal sealed class MB
    {
        /// <summary>
        /// The constructor creates one empty list per sub-mesh. Every sub argument must be below
        /// the count passed to it.
        /// </summary>
        public readonly List<int>[] T;              // triangles per material slot
        public readonly List<Vector3> V = new List<Vector3>();
        /// <summary>
        /// Must stay the same length as V, because SetUVs pairs entries by index. Every shape
        /// method adds exactly one UV per vertex.
        /// </summary>
        public readonly List<Vector2> UV = new List<Vector2>();   // one per vertex

        public MB(int subs) { T = new List<int>[subs]; for (int i = 0; i < subs; i++) T[i] = new List<int>(); }

        public void Tri(int sub, Vector3 a, Vector3 b, Vector3 c, Vector2 ua, Vector2 ub, Vector2 uc)
        {
            // Each triangle gets three new vertices, so no vertices are shared, and the
            // recalculated normals give each triangle flat shading.
            int i = V.Count; V.Add(a); V.Add(b); V.Add(c); UV.Add(ua); UV.Add(ub); UV.Add(uc);
            T[sub].Add(i); T[sub].Add(i + 1); T[sub].Add(i + 2);
        }
        public void Quad(int sub, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // Splits the quad along the a-c diagonal, so the corners must be given in order around
            // its edge. The UVs map a to (0,0) through d to (0,1).
            Tri(sub, a, b, c, new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1));
            Tri(sub, a, c, d, new Vector2(0, 0), new Vector2(1, 1), new Vector2(0, 1));
        }
        public void Box(int sub, Vector3 c, Vector3 size, Quaternion rot)
        {
            Vector3 h = size * .5f;
            Vector3[] p = new Vector3[8];
            // Bit 0 picks the sign of x, bit 1 the sign of y and bit 2 the sign of z. For example,
            // i=5 (binary 101) gives (+h.x, -h.y, +h.z), which is then rotated about c.
            for (int i = 0; i < 8; i++)
                p[i] = c + rot * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            // Each face takes the four corners that share one bit: z- uses bit 2 clear, z+ bit 2
            // set, x- bit 0 clear, x+ bit 0 set, y+ bit 1 set and y- bit 1 clear.
            Quad(sub, p[0], p[2], p[3], p[1]); Quad(sub, p[4], p[5], p[7], p[6]);  // z-, z+
            Quad(sub, p[0], p[4], p[6], p[2]); Quad(sub, p[1], p[3], p[7], p[5]);  // x-, x+
            Quad(sub, p[2], p[6], p[7], p[3]); Quad(sub, p[0], p[1], p[5], p[4]);  // y+, y-
        }
        // ellipsoid (r on each axis); noise perturbs the radius
        public void Ellipsoid(int sub, Vector3 c, Vector3 r, Quaternion rot, int lon, int lat, float noise = 0f, int seed = 0)
        {
            int b = V.Count;
            for (int i = 0; i <= lat; i++)
            {
                // The angle a runs from 0 to π, and ca = -cos(a), so ring 0 sits at the bottom
                // (y=-1) and ring lat at the top. With lat 4, i=2 gives a=π/2, which is the
                // equator.
                float a = Mathf.PI * i / lat, sa = Mathf.Sin(a), ca = -Mathf.Cos(a);
                // j runs up to lon inclusive, which duplicates the seam vertex so the u coordinate
                // can go from 0 to 1 without wrapping.
                for (int j = 0; j <= lon; j++)
                {
                    float t = 2 * Mathf.PI * j / lon;
                    Vector3 u = new Vector3(Mathf.Cos(t) * sa, ca, Mathf.Sin(t) * sa);
                    // Perlin output is roughly 0 to 1, so (p-0.5)*2 is about -1 to 1, and noise
                    // 0.1 scales the radius by about 0.9 to 1.1. The sample depends only on the
                    // direction and the seed, so the duplicated seam vertices get the same k.
                    float k = 1f + (noise > 0 ? noise * (Mathf.PerlinNoise(u.x * 2.1f + seed * 7.3f, u.y * 2.1f + u.z * 1.7f + seed) - .5f) * 2f : 0f);
                    V.Add(c + rot * new Vector3(u.x * r.x * k, u.y * r.y * k, u.z * r.z * k));
                    UV.Add(new Vector2((float)j / lon, (float)i / lat));
                }
            }
            for (int i = 0; i < lat; i++) for (int j = 0; j < lon; j++)
                {
                    // Each ring has lon+1 vertices, so d is the same column one ring up, and each
                    // cell becomes two triangles. With lon 8, cell (1,2) gives a=b+11 and d=b+20.
                    int a = b + i * (lon + 1) + j, d = a + lon + 1;
                    T[sub].Add(a); T[sub].Add(d); T[sub].Add(a + 1);
                    T[sub].Add(a + 1); T[sub].Add(d); T[sub].Add(d + 1);
                }
        }
        public void Tube(int sub, Vector3 from, Vector3 to, float r0, float r1, int sides, bool caps = false)
        {
            // FromToRotation turns local up onto the axis, so the circles drawn in the xz plane
            // end up perpendicular to the tube.
            Quaternion q = Quaternion.FromToRotation(Vector3.up, (to - from).normalized);
            int b = V.Count;
            // Builds two rings of sides+1 vertices each, with the seam duplicated. The UV v
            // coordinate is 0 at from and 1 at to.
            for (int ring = 0; ring < 2; ring++) for (int s = 0; s <= sides; s++)
                {
                    float t = 2 * Mathf.PI * s / sides, r = ring == 0 ? r0 : r1;
                    V.Add((ring == 0 ? from : to) + q * new Vector3(Mathf.Cos(t) * r, 0, Mathf.Sin(t) * r));
                    UV.Add(new Vector2((float)s / sides, ring));
                }
            for (int s = 0; s < sides; s++)
            {
                int a = b + s, c = a + sides + 1;
                T[sub].Add(a); T[sub].Add(c); T[sub].Add(a + 1);
                T[sub].Add(a + 1); T[sub].Add(c); T[sub].Add(c + 1);
            }
            // The caps get their own centre vertex and copies of the ring positions, so their UVs
            // can lay out a disc. The two ends use opposite triangle orders so that they face
            // opposite ways.
            if (caps) for (int end = 0; end < 2; end++)
                {
                    int i = V.Count; V.Add(end == 0 ? from : to); UV.Add(new Vector2(.5f, .5f));
                    // The index b + end*(sides+1) + s reads vertex s of ring 0 or ring 1.
                    for (int s = 0; s <= sides; s++) { V.Add(V[b + end * (sides + 1) + s]); UV.Add(new Vector2(.5f + .5f * Mathf.Cos(2 * Mathf.PI * s / sides), .5f + .5f * Mathf.Sin(2 * Mathf.PI * s / sides))); }
                    for (int s = 0; s < sides; s++) { if (end == 0) { T[sub].Add(i); T[sub].Add(i + 1 + s); T[sub].Add(i + 2 + s); } else { T[sub].Add(i); T[sub].Add(i + 2 + s); T[sub].Add(i + 1 + s); } }
                }
        }
        // surface of revolution around the y axis through c
        public void Lathe(int sub, Vector3 c, Vector2[] profile, int sides)
        {
            // Each profile point's x is a radius and its y a height. Two or more points are needed
            // to produce any triangles.
            int b = V.Count;
            for (int p = 0; p < profile.Length; p++) for (int s = 0; s <= sides; s++)
                {
                    float t = 2 * Mathf.PI * s / sides;
                    V.Add(c + new Vector3(Mathf.Cos(t) * profile[p].x, profile[p].y, Mathf.Sin(t) * profile[p].x));
                    UV.Add(new Vector2((float)s / sides, (float)p / (profile.Length - 1)));
                }
            for (int p = 0; p < profile.Length - 1; p++) for (int s = 0; s < sides; s++)
                {
                    int a = b + p * (sides + 1) + s, d = a + sides + 1;
                    T[sub].Add(a); T[sub].Add(d); T[sub].Add(a + 1);
                    T[sub].Add(a + 1); T[sub].Add(d); T[sub].Add(d + 1);
                }
        }
        /// <summary>
        /// R is the distance from c to the centre of the tube and r is the tube's radius. The ring
        /// lies in the local xz plane and is then rotated by rot.
        /// </summary>
        public void Torus(int sub, Vector3 c, float R, float r, Quaternion rot, int segs, int sides)
        {
            int b = V.Count;
            for (int i = 0; i <= segs; i++)
            {
                float a = 2 * Mathf.PI * i / segs;
                Vector3 ring = new Vector3(Mathf.Cos(a) * R, 0, Mathf.Sin(a) * R);
                for (int j = 0; j <= sides; j++)
                {
                    float f = 2 * Mathf.PI * j / sides;
                    // Unit direction from the ring's centre line, pointing outward at f=0 and
                    // straight up at f=π/2.
                    Vector3 v = new Vector3(Mathf.Cos(a) * Mathf.Cos(f), Mathf.Sin(f), Mathf.Sin(a) * Mathf.Cos(f));
                    V.Add(c + rot * (ring + v * r));
                    UV.Add(new Vector2((float)i / segs, (float)j / sides));
                }
            }
            for (int i = 0; i < segs; i++) for (int j = 0; j < sides; j++)
                {
                    int a = b + i * (sides + 1) + j, d = a + sides + 1;
                    // The triangle order is a, a+1, d, whereas Ellipsoid and Lathe use a, d, a+1
                    // on the same grid layout, so the winding here is the reverse of theirs.
                    T[sub].Add(a); T[sub].Add(a + 1); T[sub].Add(d);
                    T[sub].Add(a + 1); T[sub].Add(d + 1); T[sub].Add(d);
                }
        }

        public Mesh ToMesh(string name, bool flat = false)
        {
            // 16-bit indices allow at most 65535 vertices, so the mesh switches to 32-bit indices
            // above 60000.
            Mesh m = new Mesh { name = name }; m.indexFormat = V.Count > 60000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            m.SetVertices(V); m.SetUVs(0, UV);
            // One sub-mesh per list. Lists that received no shapes give empty sub-meshes.
            m.subMeshCount = T.Length;
            for (int s = 0; s < T.Length; s++) m.SetTriangles(T[s], s);
            // Normals are averaged wherever triangles share vertices, which gives smooth shading
            // on the ellipsoid, tube, lathe and torus grids and faceted shading on Tri, Quad and
            // Box.
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }
}
