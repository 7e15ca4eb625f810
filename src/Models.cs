/*
 * Loads meshes and textures that are embedded as manifest resources in the assembly, and caches
 * each one by name in static dictionaries so repeated requests return the same object. Get parses
 * a custom binary mesh format: a 16 byte header, then every position, every normal, every UV, then
 * one index list per submesh. Tex decodes image bytes through ImageConversion.LoadImage, which it
 * reaches by reflection. Failures are logged and cached as null, so a missing or broken asset is
 * not tried again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace TogetherPlus
{
    // Props are shipped inside the DLL as resources.
    // No asset bundles, no downloads.
    internal static class Models
    {
        private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Looks the resource up under the "TogetherPlus." prefix and returns null when no resource
        /// has that name, which both loaders treat as missing.
        /// </summary>
        private static byte[] Res(string name)
        {
            using (Stream s = typeof(Models).Assembly.GetManifestResourceStream("TogetherPlus." + name))
            {
                if (s == null) return null;
                var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static Mesh Get(string name)
        {
            Mesh m;
            if (Meshes.TryGetValue(name, out m)) return m;
            m = null;
            try
            {
                byte[] raw = Res(name + ".tpm");
                // The header must be longer than 16 bytes and start with "TPM1". The offset 4
                // field is the submesh count, offset 8 the vertex count, and a nonzero offset 12
                // field means 32 bit indices.
                if (raw != null && raw.Length > 16 && raw[0] == 'T' && raw[1] == 'P' && raw[2] == 'M' && raw[3] == '1')
                {
                    int subs = BitConverter.ToInt32(raw, 4);
                    int verts = BitConverter.ToInt32(raw, 8);
                    bool big = BitConverter.ToInt32(raw, 12) != 0;
                    int off = 16;
                    var V = new Vector3[verts];
                    var N = new Vector3[verts];
                    var U = new Vector2[verts];
                    // The attributes are stored as separate blocks, not interleaved. Example with
                    // verts = 3: positions take bytes 16..51, normals 52..87, UVs 88..111, and the
                    // first submesh count starts at 112.
                    for (int i = 0; i < verts; i++)
                    {
                        V[i] = new Vector3(BitConverter.ToSingle(raw, off), BitConverter.ToSingle(raw, off + 4), BitConverter.ToSingle(raw, off + 8));
                        off += 12;
                    }
                    for (int i = 0; i < verts; i++)
                    {
                        N[i] = new Vector3(BitConverter.ToSingle(raw, off), BitConverter.ToSingle(raw, off + 4), BitConverter.ToSingle(raw, off + 8));
                        off += 12;
                    }
                    for (int i = 0; i < verts; i++)
                    {
                        U[i] = new Vector2(BitConverter.ToSingle(raw, off), BitConverter.ToSingle(raw, off + 4));
                        off += 8;
                    }
                    m = new Mesh();
                    m.name = "TP_" + name;
                    // The index format is set before any triangles are assigned, so indices above
                    // 65535 are accepted when the file uses 32 bit indices.
                    m.indexFormat = big ? IndexFormat.UInt32 : IndexFormat.UInt16;
                    m.vertices = V;
                    m.normals = N;
                    m.uv = U;
                    m.subMeshCount = subs;
                    for (int sb = 0; sb < subs; sb++)
                    {
                        // Each submesh is an int32 index count followed by that many 4 or 2 byte
                        // indices. A read past the end of the data throws, and the catch below
                        // then caches null.
                        int count = BitConverter.ToInt32(raw, off); off += 4;
                        var tri = new int[count];
                        for (int i = 0; i < count; i++)
                        {
                            tri[i] = big ? BitConverter.ToInt32(raw, off) : BitConverter.ToUInt16(raw, off);
                            off += big ? 4 : 2;
                        }
                        m.SetTriangles(tri, sb);
                    }
                    m.RecalculateBounds();
                }
                else
                {
                    Plugin.Log.LogWarning("Model " + name + " is missing in the DLL.");
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Model " + name + " could not be loaded: " + ex.Message); m = null; }
            // Null results are cached too, so a failed model is neither retried nor logged again.
            Meshes[name] = m;
            return m;
        }

        /// <summary>
        /// Resolved once by reflection. If the type is not found, this is null and Tex returns null
        /// for every file.
        /// </summary>
        private static readonly System.Type ImgConv =
            System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");

        public static Texture2D Tex(string file)
        {
            Texture2D t;
            if (Textures.TryGetValue(file, out t)) return t;
            t = null;
            try
            {
                byte[] d = Res(file);
                var method = ImgConv != null ? ImgConv.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) }) : null;
                if (d != null && method != null)
                {
                    // The 2x2 size is only a placeholder, because LoadImage replaces the size and
                    // the pixels.
                    t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    t.name = "TP_" + file;
                    t.hideFlags = HideFlags.HideAndDontSave;
                    t.filterMode = FilterMode.Bilinear;
                    t.wrapMode = TextureWrapMode.Repeat;
                    t.anisoLevel = 2;
                    // LoadImage returns false for data it cannot decode, and that texture is then
                    // dropped as null.
                    if (!(bool)method.Invoke(null, new object[] { t, d })) t = null;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Texture " + file + ": " + ex.Message); t = null; }
            Textures[file] = t;
            return t;
        }
    }
}
