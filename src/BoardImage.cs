/*
 * Finds a picture in the shared BoardImages folder, decodes it, maps its pixels to the board's own
 * colours and paints it as horizontal strokes. Paint by name resolves the file through Find and
 * Names and decodes it into a temporary texture. It then hands the texture to the texture
 * overload. That overload builds a reduced-size grid of palette indices, wipes the board and its
 * grid siblings, and pushes one BoardTools.PushRun per same-coloured row segment, sorted by
 * colour. The temporary texture is destroyed once painting has been issued, whether it succeeded
 * or not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace TogetherPlus
{
    internal static class BoardImage
    {
        public static string Dir
        {
            get
            {
                // The folder is created on every access; a failure is ignored, so callers still
                // get the path.
                string dir = Path.Combine(Plugin.SharedDir, "BoardImages");
                try { Directory.CreateDirectory(dir); } catch { }

                return dir;
            }
        }

        public static void OpenFolder()
        {
            // Backslashes become forward slashes so the path forms a file URL.
            try { Application.OpenURL("file:///" + Dir.Replace('\\', '/')); } catch { }
        }

        public static List<string> Names()
        {
            try
            {
                // Only .png, .jpg and .jpeg files count, compared case-insensitively and listed
                // newest first; any IO error yields an empty list.
                return new DirectoryInfo(Dir).GetFiles()
                    .Where(f => {

                        string ext = f.Extension.ToLowerInvariant();

                        return ext == ".png" || ext == ".jpg" || ext == ".jpeg";
                    })
                    .OrderByDescending(f => f.LastWriteTime)
                    .Select(f => f.Name)
                    .ToList();
            }
            catch { return new List<string>(); }
        }

        static string Find(string name)
        {
            name = (name ?? string.Empty).Trim();

            if (name.Length == 0) return null;

            // A match on either the full file name or the name without extension counts,
            // case-insensitively, in Names' newest-first order. So if "cat.png" and "cat.jpg" both
            // exist, "cat" picks the more recently written one.
            foreach (string n in Names())
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFileNameWithoutExtension(n), name, StringComparison.OrdinalIgnoreCase))
                    return Path.Combine(Dir, n);

            // Null also comes back for a null or blank name, which Paint reports as "no picture
            // called".
            return null;
        }

        // Weighted Euclidean colour distance (cheap "redmean").
        static float Dist(Color a, Color b)
        {
            // r is the mean red, which shifts weight between the red and blue terms: at r=1 the
            // weights are 3 and 2, at r=0 they are 2 and 3, and green is always 4. No square root
            // is taken, since values are only compared.
            float r = (a.r + b.r) * 0.5f;
            float dr = a.r - b.r, dg = a.g - b.g, db = a.b - b.b;

            return (2f + r) * dr * dr + 4f * dg * dg + (3f - r) * db * db;
        }

        public static bool Paint(QuadPainterGPU board, DrawingManager m, string name, bool chalkOnly)
        {
            if (board == null || m == null) { Game.Say("Step up to a board first.", 3.2f); return false; }

            string path = Find(name);

            if (path == null)
            {
                Game.Say((L.German
                    ? "Kein Bild namens \"" : "No picture called \"") + name
                    + (L.German ? "\" im Ordner BoardImages." : "\" in the BoardImages folder."), 3.2f);

                return false;
            }

            Texture2D tex = null;

            try
            {
                // The 2x2 size is a placeholder; LoadImage replaces it with the image's real size.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);

                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
                {
                    Game.Say(L.German ? "Das Bild konnte nicht gelesen werden." : "Could not read that picture.", 3.2f);
                    return false;
                }

                return Paint(board, m, tex, chalkOnly, Path.GetFileNameWithoutExtension(path));
            }
            catch (Exception e)
            {
                Game.Say((L.German ? "Bild-Fehler: " : "Picture error: ") + e.Message, 3.2f);

                return false;
            }
            finally
            {
                // Texture2D holds native memory, so it is destroyed on every path, including the
                // failed-decode return.
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
        }

        public static bool Paint(QuadPainterGPU q, DrawingManager m, Texture2D tex, bool chalkOnly, string label)
        {
            // Grid sizes are forced to at least 1 because they are used as divisors below.
            int gw = Mathf.Max(1, q.gridSize.x);
            int gh = Mathf.Max(1, q.gridSize.y);
            bool white = false;

            // If IsWhiteBoard throws, white stays false and the dark-board colours are used.
            try { white = q.IsWhiteBoard; } catch { }

            // Without BrushColors, 5 colours are assumed; a non-negative BaseCount extends the
            // count to cover the extra palette.
            int total = m.BrushColors != null ? m.BrushColors.Count : 5;

            if (BoardFeature.BaseCount >= 0) total = Math.Max(total, BoardFeature.BaseCount + BoardFeature.Palette.Length);

            // chalkOnly restricts matching to the first BaseCount indices, but only when BaseCount
            // is positive.
            int use = chalkOnly && BoardFeature.BaseCount > 0 ? BoardFeature.BaseCount : total;
            var pals = new List<KeyValuePair<int, Color>>();

            // Indices whose colour lookup throws are skipped, so pals can have gaps while each
            // entry keeps its real index.
            for (int i = 0; i < use; i++)
                try { pals.Add(new KeyValuePair<int, Color>(i, m.GetColor(i, white))); } catch { }

            if (pals.Count == 0) { Game.Say("Step up to a board first.", 3.2f); return false; }

            // Distance to "nothing there": transparent pixels and the board colour count as nothing.
            Color bg = white ? new Color(0.95f, 0.95f, 0.95f) : new Color(0.16f, 0.19f, 0.18f);

            // Fit inside the board, centred.
            float s = Mathf.Min((float)gw / tex.width, (float)gh / tex.height);
            // Example: a 200x100 board and a 400x400 image give s = min(0.5, 0.25) = 0.25, so
            // w=100, h=100, ox=50, oy=0.
            int w = Mathf.Clamp(Mathf.RoundToInt(tex.width * s), 1, gw);
            int h = Mathf.Clamp(Mathf.RoundToInt(tex.height * s), 1, gh);
            int ox = (gw - w) / 2;
            int oy = (gh - h) / 2;

            // Sample at no more than 128 px on the long side.
            float k = Mathf.Min(1f, 128f / Mathf.Max(w, h));
            // Example: w=300, h=150 give k=128/300, so sw=128 and sh=64.
            int sw = Mathf.Max(1, Mathf.RoundToInt(w * k));
            int sh = Mathf.Max(1, Mathf.RoundToInt(h * k));

            var idx = new int[sw * sh];
            var cache = new Dictionary<int, int>();

            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    // Sampling is at each sample cell's centre in 0..1 texture coordinates.
                    Color c = tex.GetPixelBilinear((x + 0.5f) / sw, (y + 0.5f) / sh);

                    if (c.a < 0.5f) { idx[y * sw + x] = -1; continue; }

                    // Each channel is quantised to 0..63 and packed into 18 bits, so
                    // near-identical colours share one palette search. Pure red, for example,
                    // gives 63<<12.
                    int key = (int)(c.r * 63) << 12 | (int)(c.g * 63) << 6 | (int)(c.b * 63);

                    int best;

                    if (!cache.TryGetValue(key, out best))
                    {
                        // The search starts from the distance to the board colour with result -1.
                        // A palette colour wins only if it is strictly nearer, so pixels close to
                        // the board colour stay empty.
                        best = -1;

                        float bd = Dist(c, bg);

                        foreach (var p in pals)
                        {
                            float d = Dist(c, p.Value);

                            if (d < bd) { bd = d; best = p.Key; }
                        }

                        cache[key] = best;
                    }

                    idx[y * sw + x] = best;
                }

            // Collect the strokes first, paint them in colour order: fewer brush switches.
            var runs = new List<KeyValuePair<int, Action>>();

            for (int y = 0; y < h; y++)
            {
                // Board rows map to sample rows by integer scaling; the Min keeps rounding inside
                // the sample grid.
                int sy = Mathf.Min(sh - 1, y * sh / h);
                // -2 differs from every possible value, including -1, so the first cell of each
                // row always opens a run.
                int prev = -2;
                int runStart = 0;

                for (int x = 0; x <= w; x++)
                {
                    // x reaches w, where the -3 sentinel differs from everything and closes the
                    // last run of the row.
                    int c = x < w ? idx[sy * sw + Mathf.Min(sw - 1, x * sw / w)] : -3;

                    if (c == prev) continue;

                    // Only palette indices make strokes; a -1 run is a gap that merely separates
                    // strokes.
                    if (prev >= 0)
                    {
                        // The run spans cells runStart..x-1, with endpoints at cell centres in
                        // 0..1 board space. For example, gw=100 and cells 10..19 give a.x=0.105
                        // and b.x=0.195.
                        int y0 = oy + y, x0 = ox + runStart, x1 = ox + x - 1;
                        // Fresh locals per run, so each lambda captures its own values rather than
                        // the loop variables.
                        int cid = prev;
                        var a = new Vector2((x0 + 0.5f) / gw, (y0 + 0.5f) / gh);
                        var b = new Vector2((x1 + 0.5f) / gw, (y0 + 0.5f) / gh);
                        QuadPainterGPU board = q;
                        runs.Add(new KeyValuePair<int, Action>(cid, () => BoardTools.PushRun(board, a, b, cid)));
                    }

                    prev = c;
                    runStart = x;
                }
            }

            if (runs.Count == 0)
            {
                Game.Say(L.German ? "Auf dem Bild ist nichts zum Malen (alles durchsichtig oder Tafelfarbe)." : "Nothing to paint in that picture (all transparent or board colour).", 3.2f);
                return false;
            }

            // Wipe BEFORE painting, or the first colour of the picture lands on top of what was there.
            BoardTools.Wipe(BoardSaves.Targets(q), m);

            // OrderBy is stable, so strokes of one colour keep their row order.
            foreach (var kv in runs.OrderBy(r => r.Key)) kv.Value();

            // The estimate is one second per started block of 900 strokes; for example, 2000
            // strokes give 3 s.
            int secs = Mathf.Max(1, Mathf.CeilToInt(runs.Count / 900f));

            Game.Say((L.German ? "Bild wird gemalt: " : "Painting picture: ") + label + " (" + runs.Count + (L.German ? " Striche, ca. " : " strokes, about ") + secs + " s)", 3.2f);

            return true;
        }
    }
}
