// Stand-in for UnityEngine.Mesh (not Unity's code): vertex, index, uv and colour arrays with real normal and bounds
// computation and mesh combining.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector2[] m_Uv = new Vector2[0];
        Color[] m_Colors = new Color[0];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };

        public Mesh()
        {
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                while (m_SubMeshes.Count < value)
                {
                    m_SubMeshes.Add(new int[0]);
                }
                if (value >= 1 && m_SubMeshes.Count > value)
                {
                    m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
                }
            }
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set { m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; CheckIndexRange(); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_Normals.Clone(); }
            set { m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])m_Uv.Clone(); }
            set { m_Uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        public Color[] colors
        {
            get { return (Color[])m_Colors.Clone(); }
            set { m_Colors = value != null ? (Color[])value.Clone() : new Color[0]; }
        }

        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] s in m_SubMeshes)
                {
                    all.AddRange(s);
                }
                return all.ToArray();
            }
            set
            {
                m_SubMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] };
                RecalculateBounds();
            }
        }

        void CheckIndexRange()
        {
            if (m_Vertices.Length > 65535 && indexFormat == IndexFormat.UInt16)
            {
                Debug.LogError("Mesh '" + name + "': abnormal mesh - vertex count " + m_Vertices.Length + " needs IndexFormat.UInt32");
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Uv = new Vector2[0];
            m_Colors = new Color[0];
            m_SubMeshes = new List<int[]> { new int[0] };
            bounds = new Bounds();
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;

        public void SetColors(List<Color32> inColors)
        {
            Color[] c = new Color[inColors.Count];
            for (int i = 0; i < c.Length; i++)
            {
                c[i] = inColors[i];
            }
            colors = c;
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0)
            {
                uv = uvs.ToArray();
            }
        }

        public void SetUVs(int channel, Vector2[] uvs)
        {
            if (channel == 0)
            {
                uv = uvs;
            }
        }

        public void SetTriangles(int[] tris, int submesh) => SetTriangles(tris, submesh, true);

        public void SetTriangles(int[] tris, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            foreach (int i in tris)
            {
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
            }
            m_SubMeshes[submesh] = (int[])tris.Clone();
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh, true);

        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds) => SetTriangles(tris.ToArray(), submesh, calculateBounds);

        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            Vector3 mn = m_Vertices[0];
            Vector3 mx = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                mn = Vector3.Min(mn, v);
                mx = Vector3.Max(mx, v);
            }
            Bounds b = new Bounds();
            b.SetMinMax(mn, mx);
            bounds = b;
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[m_Vertices.Length];
            foreach (int[] tris in m_SubMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = m_Vertices[tris[i]];
                    Vector3 fn = Vector3.Cross(m_Vertices[tris[i + 1]] - a, m_Vertices[tris[i + 2]] - a);
                    n[tris[i]] += fn;
                    n[tris[i + 1]] += fn;
                    n[tris[i + 2]] += fn;
                }
            }
            for (int i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            m_Normals = n;
        }

        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true);

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true);

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Color> cols = new List<Color>();
            List<int[]> subs = new List<int[]>();
            List<int> merged = new List<int>();
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null)
                {
                    continue;
                }
                int baseIndex = verts.Count;
                Matrix4x4 mat = ci.transform;
                foreach (Vector3 v in m.m_Vertices)
                {
                    verts.Add(useMatrices ? mat.MultiplyPoint3x4(v) : v);
                }
                for (int i = 0; i < m.m_Vertices.Length; i++)
                {
                    norms.Add(i < m.m_Normals.Length ? (useMatrices ? mat.MultiplyVector(m.m_Normals[i]).normalized : m.m_Normals[i]) : Vector3.zero);
                    uvs.Add(i < m.m_Uv.Length ? m.m_Uv[i] : Vector2.zero);
                    cols.Add(i < m.m_Colors.Length ? m.m_Colors[i] : Color.white);
                }
                int[] src = m.m_SubMeshes[Math.Min(ci.subMeshIndex, m.m_SubMeshes.Count - 1)];
                int[] tris = new int[src.Length];
                for (int i = 0; i < src.Length; i++)
                {
                    tris[i] = src[i] + baseIndex;
                }
                if (mergeSubMeshes)
                {
                    merged.AddRange(tris);
                }
                else
                {
                    subs.Add(tris);
                }
            }
            m_Vertices = verts.ToArray();
            m_Normals = norms.ToArray();
            m_Uv = uvs.ToArray();
            m_Colors = cols.ToArray();
            m_SubMeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : (subs.Count > 0 ? subs : new List<int[]> { new int[0] });
            CheckIndexRange();
            RecalculateBounds();
        }
    }
}
