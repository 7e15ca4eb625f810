/*
 * Saves a board and its grid siblings to a text .tpboard file in the shared boards folder, and
 * loads it back. The file starts with a TPBOARD1 header. Each board follows as a "Q width height"
 * line and then one line per row of value*count tokens. Save and Load both order boards through
 * Targets, so the nth Q block is painted onto the nth board. Load wipes the targets, then pushes
 * every stored run through BoardTools.PushRun in colour order. Clean maps a name to the same file
 * for Save, Load and Delete.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace TogetherPlus
{
    internal static class BoardSaves
    {
        public static string Dir
        {
            get
            {
                string dir = Path.Combine(Plugin.SharedDir, "boards");
                try { Directory.CreateDirectory(dir); } catch { }

                return dir;
            }
        }

        // The board you touched plus every sibling board in the same grid - a whole wall in one file.
        public static List<QuadPainterGPU> Targets(QuadPainterGPU board)
        {
            // The touched board is always first; siblings are added only for a grid board with a
            // parent, and an exception keeps whatever was gathered.
            var list = new List<QuadPainterGPU> { board };

            try
            {
                if (board.isGrid && board.transform.parent != null)
                    foreach (QuadPainterGPU other in board.transform.parent.GetComponentsInChildren<QuadPainterGPU>())
                        if (other != null && other != board) list.Add(other);
            }
            catch { }

            // This order decides which Q block goes to which board, so Save and Load must see the
            // same order.
            return list.OrderBy(q => q.name).ThenBy(q => q.transform.localPosition.x).ThenBy(q => q.transform.localPosition.y).ToList();
        }

        public static IEnumerable<string> Names()
        {
            try
            {
                // Names come back newest first, without extension; an IO error yields an empty
                // list.
                return new DirectoryInfo(Dir).GetFiles("*.tpboard").OrderByDescending(f => f.LastWriteTime)
                    .Select(f => Path.GetFileNameWithoutExtension(f.Name)).ToList();
            }
            catch { return new string[0]; }
        }

        public static string Clean(string name)
        {
            name = (name ?? string.Empty).Trim();

            // Invalid file-name characters become '_', so "a/b" becomes "a_b"; names are capped at
            // 40 characters.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');

            return name.Length > 40 ? name.Substring(0, 40) : name;
        }

        public static bool Save(QuadPainterGPU board, string name)
        {
            if (board == null) { Game.Say("Step up to a board first.", 3.2f); return false; }

            name = Clean(name);
            // A blank name falls back to the current local time in year-month-day hours-minutes
            // form.
            if (name.Length == 0) name = DateTime.Now.ToString("yyyy-MM-dd HH-mm", CultureInfo.InvariantCulture);

            var sb = new StringBuilder();
            sb.Append("TPBOARD1\n");

            var boards = Targets(board);
            int written = 0;

            foreach (QuadPainterGPU q in boards)
            {
                IntList[] g = q.PaintColors;
                int w = q.gridSize.x, h = q.gridSize.y;

                sb.Append("Q ").Append(w).Append(' ').Append(h).Append('\n');

                // Run-length per scanline, 0 = nothing.
                for (int y = 0; y < h; y++)
                {
                    // last starts at -1 so the first cell always opens a run. Example: a row
                    // 0,0,3,3,3 is written as "0*2,3*3".
                    int last = -1, run = 0;

                    for (int x = 0; x < w; x++)
                    {
                        int v = 0;

                        // Missing columns, short lists or any exception read as 0, so every row
                        // still has exactly w cells.
                        try { v = g != null && x < g.Length && g[x].Ints != null && y < g[x].Ints.Count ? g[x].Ints[y] : 0; }
                        catch { }

                        // written counts non-empty cells across all boards; zero stops the save
                        // below.
                        if (v != 0) written++;

                        if (v == last) { run++; continue; }

                        if (run > 0) sb.Append(last).Append('*').Append(run).Append(',');

                        last = v; run = 1;
                    }

                    if (run > 0) sb.Append(last).Append('*').Append(run);

                    sb.Append('\n');
                }
            }

            if (written == 0) { Game.Say("The board is empty, nothing to save.", 3.2f); return false; }

            // An existing file of the same name is overwritten.
            try { File.WriteAllText(Path.Combine(Dir, name + ".tpboard"), sb.ToString()); }
            catch (Exception e) { Game.Say("Could not save the board: " + e.Message, 3.2f); return false; }

            Game.Say("Board saved: " + name, 3.2f);

            return true;
        }

        public static bool Load(QuadPainterGPU board, DrawingManager m, string name)
        {
            if (board == null || m == null) { Game.Say("Step up to a board first.", 3.2f); return false; }

            // The name goes through Clean so it resolves to the same file Save wrote.
            string path = Path.Combine(Dir, Clean(name) + ".tpboard");

            if (!File.Exists(path)) { Game.Say("No saved board called \"" + name + "\".", 3.2f); return false; }

            string[] lines;

            try { lines = File.ReadAllLines(path); }
            catch (Exception e) { Game.Say("Could not load the board: " + e.Message, 3.2f); return false; }

            if (lines.Length == 0 || lines[0] != "TPBOARD1") { Game.Say("That file is not a saved board.", 3.2f); return false; }

            var targets = Targets(board);

            // The colour limit is worked out the same way as in BoardImage.Paint.
            int maxIdx = m.BrushColors != null ? m.BrushColors.Count : 5;
            if (BoardFeature.BaseCount >= 0) maxIdx = Math.Max(maxIdx, BoardFeature.BaseCount + BoardFeature.Palette.Length);

            // Clear once, then paint the saved strokes in colour order.
            BoardTools.Wipe(targets, m);

            var runs = new List<KeyValuePair<int, Action>>();
            int bi = -1;
            int cy = 0;
            int w = 0, h = 0;
            QuadPainterGPU cur = null;

            for (int i = 1; i < lines.Length; i++)
            {
                string ln = lines[i];

                if (ln.StartsWith("Q "))
                {
                    bi++;
                    cy = 0;
                    string[] p = ln.Split(' ');
                    int.TryParse(p[1], out w); int.TryParse(p[2], out h);
                    cur = bi < targets.Count ? targets[bi] : null;
                    continue;
                }

                // Skipped rows still advance cy, so the row count stays aligned within the block.
                if (cur == null || w <= 0 || h <= 0) { cy++; continue; }

                int x = 0;

                foreach (string tok in ln.Split(','))
                {
                    string[] e = tok.Split('*');

                    if (e.Length != 2) continue;

                    int v, n;

                    if (!int.TryParse(e[0], out v) || !int.TryParse(e[1], out n)) continue;

                    // Stored values are index plus one. Zero and out-of-range values paint
                    // nothing, but x still advances by n, so later runs keep their position.
                    if (v > 0 && v - 1 < maxIdx)
                    {
                        // Example: w=100 and a run at x=10 with n=5 give a.x=0.105 and b.x=0.145.
                        var a = new Vector2((x + 0.5f) / w, (cy + 0.5f) / h);
                        var b = new Vector2((x + n - 0.5f) / w, (cy + 0.5f) / h);
                        QuadPainterGPU q = cur;
                        int col = v - 1;

                        runs.Add(new KeyValuePair<int, Action>(col, () => BoardTools.PushRun(q, a, b, col)));
                    }

                    x += n;
                }

                cy++;
            }

            // The sort is stable, so rows keep their order within each colour.
            foreach (var kv in runs.OrderBy(r => r.Key)) kv.Value();

            Game.Say("Board loaded: " + name + " (" + runs.Count + (L.German ? " Striche)" : " strokes)"), 3.2f);

            return true;
        }

        public static bool Delete(string name)
        {
            try
            {
                // Clean is applied so the name resolves to the same file Save wrote; a missing
                // file returns false without a message.
                string path = Path.Combine(Dir, Clean(name) + ".tpboard");
                if (!File.Exists(path)) return false;

                File.Delete(path);
                Game.Say("Board deleted: " + name, 3.2f);
                return true;
            }
            catch { return false; }
        }
    }
}
