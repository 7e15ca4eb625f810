/*
 * Turns embedded resources into meshes and textures on demand and caches each result by name.
 * Failures are cached as null too, so a missing or broken resource is read and logged only once.
 * Get parses the binary mesh layout described above in one pass, using a running byte offset. Tex
 * decodes image data through ImageConversion, found by reflection, and returns null when that type
 * or its method cannot be found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace TogetherPlus
{
    // The mod's own 3D models, stored as embedded resources in TogetherPlus.dll and built at runtime,
    // so no asset bundles are needed.
    // Mesh format: "TPM1", then int submesh count, int vertex count, and int index format (0 = 16 bit, 1 = 32 bit).
    // Next come positions and normals (three little-endian floats each) and uvs (two floats).
    // Last, for each submesh, an int count followed by that many indices.
    internal static class Models
    {
        static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// This type is looked up by name when the class is first used. When it is null, Tex always
        /// returns null.
        /// </summary>
        static readonly Type ImgConv = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");

        static byte[] Res(string name)
        {
            // Resource names carry the TogetherPlus. prefix. A missing resource gives null here
            // rather than an exception.
            using (Stream s = typeof(Models).Assembly.GetManifestResourceStream("TogetherPlus." + name))
            {
                if (s == null) { return null; }
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static Mesh Get(string name)
        {
            Mesh m;
            // A cached null counts as a hit, so a failed mesh is not parsed again.
            if (Meshes.TryGetValue(name, out m)) { return m; }
            m = null;
            try
            {
                byte[] d = Res(name + ".tpm");
                // More than 16 bytes are required, because the header alone takes 16.
                if (d != null && d.Length > 16 && d[0] == 'T' && d[1] == 'P' && d[2] == 'M' && d[3] == '1')
                {
                    int sub = BitConverter.ToInt32(d, 4), n = BitConverter.ToInt32(d, 8);
                    bool big = BitConverter.ToInt32(d, 12) != 0;
                    // The offset k runs through the data in order. For n = 100, positions fill
                    // bytes 16 to 1215, normals 1216 to 2415 and uvs 2416 to 3215, and the submesh
                    // data starts at 3216.
                    int k = 16;
                    Vector3[] v = new Vector3[n], nm = new Vector3[n];
                    Vector2[] uv = new Vector2[n];
                    for (int i = 0; i < n; i++) { v[i] = new Vector3(BitConverter.ToSingle(d, k), BitConverter.ToSingle(d, k + 4), BitConverter.ToSingle(d, k + 8)); k += 12; }
                    for (int i = 0; i < n; i++) { nm[i] = new Vector3(BitConverter.ToSingle(d, k), BitConverter.ToSingle(d, k + 4), BitConverter.ToSingle(d, k + 8)); k += 12; }
                    for (int i = 0; i < n; i++) { uv[i] = new Vector2(BitConverter.ToSingle(d, k), BitConverter.ToSingle(d, k + 4)); k += 8; }
                    m = new Mesh();
                    m.name = "TP_" + name;
                    // The index format is set before SetTriangles, so 32-bit index data is applied
                    // to a mesh that uses 32-bit indices.
                    m.indexFormat = big ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
                    m.vertices = v; m.normals = nm; m.uv = uv; m.subMeshCount = sub;
                    for (int s = 0; s < sub; s++)
                    {
                        int cnt = BitConverter.ToInt32(d, k); k += 4;
                        int[] idx = new int[cnt];
                        // 16-bit indices are read as unsigned values of two bytes each, and 32-bit
                        // ones as four bytes.
                        for (int i = 0; i < cnt; i++) { idx[i] = big ? BitConverter.ToInt32(d, k) : BitConverter.ToUInt16(d, k); k += big ? 4 : 2; }
                        m.SetTriangles(idx, s);
                    }
                    m.RecalculateBounds();
                }
                else { Plugin.Log.LogWarning("Model " + name + " is missing in the DLL."); }
            }
            catch (Exception e)
            {
                // Data that is cut short makes BitConverter read past the end and throw. This
                // catch turns that into a cached null.
                Plugin.Log.LogWarning("Model " + name + " could not be loaded: " + e.Message);
                m = null;
            }
            Meshes[name] = m;
            return m;
        }

        // one of our embedded image files as a texture the game can draw with, null when it cannot be decoded
        public static Texture2D Tex(string file)
        {
            Texture2D t;
            if (Textures.TryGetValue(file, out t)) { return t; }
            t = null;
            try
            {
                byte[] d = Res(file);
                MethodInfo load = ImgConv != null ? ImgConv.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) }) : null;
                if (d != null && load != null)
                {
                    // The 2x2 size is only a start, because LoadImage replaces the size and the
                    // contents. Mipmaps are enabled.
                    t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    t.name = "TP_" + file;
                    t.hideFlags = HideFlags.HideAndDontSave;
                    t.filterMode = FilterMode.Bilinear;
                    t.wrapMode = TextureWrapMode.Repeat;
                    t.anisoLevel = 2;
                    // A false result from LoadImage means the data could not be decoded, and that
                    // texture is cached as null.
                    if (!(bool)load.Invoke(null, new object[] { t, d })) { t = null; }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Texture " + file + ": " + e.Message);
                t = null;
            }
            Textures[file] = t;
            return t;
        }
    }
}
