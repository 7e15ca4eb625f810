/*
 * Stores boards as text files in a "boards" folder under the shared directory. Save walks every
 * painter returned by Targets and writes a "Q width height" header, then one line per row of
 * run-length colour indices. Load reads the same layout back and matches the n-th header to the
 * n-th painter in Targets' order, so both rely on that order being reproducible. Load wipes the
 * painters, queues each coloured run as a deferred stroke, then draws the strokes sorted by
 * colour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Save a board so it can be brought back later: the paint colour of every cell of every
    /// painter the board is made of is written to a file, and can be painted on again at any time.
    /// <para>The file stores each row of cells as runs of one colour index.</para>
    /// </summary>
    internal static class BoardSaves
    {
        public static string Dir
        {
            get
            {
                var d = Path.Combine(Plugin.SharedDir, "boards");
                // A failed create is ignored here; the later file calls report their own errors.
                try { Directory.CreateDirectory(d); } catch { }
                return d;
            }
        }

        /// <summary>Every painter a board is made of, in a fixed order.</summary>
        public static List<QuadPainterGPU> Targets(QuadPainterGPU board)
        {
            // Only grid boards pull in their sibling painters under the same parent; if that
            // lookup throws, the list keeps whatever was added so far.
            var list = new List<QuadPainterGPU> { board };
            try
            {
                if (board.isGrid && board.transform.parent != null)
                    foreach (var m in board.transform.parent.GetComponentsInChildren<QuadPainterGPU>())
                        if (m != null && m != board) list.Add(m);
            }
            catch { }
            // Sorting by name, then by local x and y, makes the order independent of the order in
            // which the components were found.
            return list.OrderBy(q => q.name).ThenBy(q => q.transform.localPosition.x).ThenBy(q => q.transform.localPosition.y).ToList();
        }

        public static IEnumerable<string> Names()
        {
            // Newest first; any error gives an empty list.
            try { return new DirectoryInfo(Dir).GetFiles("*.tpboard").OrderByDescending(f => f.LastWriteTime).Select(f => Path.GetFileNameWithoutExtension(f.Name)).ToList(); }
            catch { return new string[0]; }
        }

        public static string Clean(string name)
        {
            // Null becomes empty, invalid file-name characters become underscores, and the result
            // is cut to 40 characters, so Save, Load and Delete all resolve a typed name to the
            // same file.
            name = (name ?? "").Trim();
            foreach (var ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
            return name.Length > 40 ? name.Substring(0, 40) : name;
        }

        public static bool Save(QuadPainterGPU board, string name)
        {
            if (board == null) { Game.Say("Step up to a board first."); return false; }
            name = Clean(name);
            // An empty name becomes a minute-precision timestamp with hyphens instead of colons,
            // so it stays a valid file name.
            if (name.Length == 0) name = DateTime.Now.ToString("yyyy-MM-dd HH-mm", CultureInfo.InvariantCulture);

            var sb = new StringBuilder();
            sb.Append("TPBOARD1\n");
            int marks = 0;
            foreach (var m in Targets(board))
            {
                var cols = m.PaintColors;
                // PaintColors is indexed by column, then row, matching gridSize x by y.
                int gw = m.gridSize.x, gh = m.gridSize.y;
                sb.Append("Q ").Append(gw).Append(' ').Append(gh).Append('\n');
                for (int y = 0; y < gh; y++)                                    // one line per row of cells, as runs of a colour
                {
                    int run = -1, length = 0;
                    for (int x = 0; x < gw; x++)
                    {
                        int v = 0;
                        // Missing columns or rows, and any error, read as 0, the unpainted value.
                        try { v = cols != null && x < cols.Length && cols[x].Ints != null && y < cols[x].Ints.Count ? cols[x].Ints[y] : 0; } catch { }
                        if (v != 0) marks++;
                        // Example: a row 0,0,3,3,3 is written as "0*2,3*3"; the starting run of -1
                        // never matches, so the first cell always opens a new run.
                        if (v == run) { length++; continue; }
                        if (length > 0) sb.Append(run).Append('*').Append(length).Append(',');
                        run = v; length = 1;
                    }
                    // The last run has no trailing comma; a zero-width grid gives an empty line.
                    if (length > 0) sb.Append(run).Append('*').Append(length);
                    sb.Append('\n');
                }
            }
            // Checked only after every painter is encoded, so an empty board writes nothing and an
            // existing file is left alone.
            if (marks == 0) { Game.Say("The board is empty, nothing to save."); return false; }
            // A name that already exists is overwritten.
            try { File.WriteAllText(Path.Combine(Dir, name + ".tpboard"), sb.ToString()); }
            catch (Exception e) { Game.Say("Could not save the board: " + e.Message); return false; }
            Game.Say("Board saved: " + name);
            return true;
        }

        /// <summary>Paints <paramref name="name"/> back onto the board. Every painter of the board
        /// is wiped first, then the saved runs are drawn, ordered by colour.</summary>
        public static bool Load(QuadPainterGPU board, DrawingManager m, string name)
        {
            if (board == null || m == null) { Game.Say("Step up to a board first."); return false; }
            var path = Path.Combine(Dir, Clean(name) + ".tpboard");
            if (!File.Exists(path)) { Game.Say("No saved board called \"" + name + "\"."); return false; }
            string[] lines;
            try { lines = File.ReadAllLines(path); } catch (Exception e) { Game.Say("Could not load the board: " + e.Message); return false; }
            if (lines.Length == 0 || lines[0] != "TPBOARD1") { Game.Say("That file is not a saved board."); return false; }
            var targets = Targets(board);
            // pal is the number of usable colours: a stored value v is drawn with colour v-1, and
            // only when 1 <= v <= pal. Without brush colours it defaults to 5.
            int pal = m.BrushColors != null ? m.BrushColors.Count : 5;        // mod colours beyond the brushes still belong on the board
            if (BoardFeature.BaseCount >= 0) pal = Math.Max(pal, BoardFeature.BaseCount + BoardFeature.Palette.Length);

            // Wiping comes before parsing, so a file with no usable runs still leaves the board
            // blank.
            BoardTools.Wipe(targets, m);
            var runs = new List<KeyValuePair<int, Action>>();                               // colour, then the stroke
            int wall = -1, gw = 0, gh = 0, row = 0;
            QuadPainterGPU painter = null;
            for (int i = 1; i < lines.Length; i++)
            {
                // Each header moves on to the next painter and restarts the row count; headers
                // beyond the number of painters get no painter, and their rows are skipped.
                if (lines[i].StartsWith("Q ")) { wall++; row = 0; var t = lines[i].Split(' '); int.TryParse(t[1], out gw); int.TryParse(t[2], out gh); painter = wall < targets.Count ? targets[wall] : null; continue; }
                if (painter == null || gw <= 0 || gh <= 0) { row++; continue; }
                int x = 0;
                foreach (var token in lines[i].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var t = token.Split('*');
                    // Malformed tokens are ignored.
                    if (t.Length != 2 || !int.TryParse(t[0], out int v) || !int.TryParse(t[1], out int len)) continue;
                    if (v > 0 && v - 1 < pal)
                    {
                        // Each stroke goes from the centre of the first cell to the centre of the
                        // last one in 0 to 1 coordinates. With gw=10, gh=4, x=2, len=3 and row 0,
                        // it runs from (0.25, 0.125) to (0.45, 0.125).
                        var a = new Vector2((x + .5f) / gw, (row + .5f) / gh);
                        var b = new Vector2((x + len - .5f) / gw, (row + .5f) / gh);
                        // Copied into locals because painter changes with each header, and each
                        // queued stroke has to keep its own painter and colour.
                        var p = painter; int col = v - 1;
                        runs.Add(new KeyValuePair<int, Action>(col, () => BoardTools.PushRun(p, a, b, col)));
                    }
                    // x moves past every parsed run, including unpainted and out-of-range colours,
                    // so later runs land in the right cells.
                    x += len;
                }
                row++;
            }
            // OrderBy is stable, so strokes of one colour keep their file order.
            foreach (var r in runs.OrderBy(k => k.Key)) r.Value();
            Game.Say("Board loaded: " + name + " (" + runs.Count + (L.German ? " Striche)" : " strokes)"));
            return true;
        }

        /// <summary>
        /// Returns false on a missing file or any error; the message is shown only when the file is
        /// deleted.
        /// </summary>
        public static bool Delete(string name)
        {
            try
            {
                var path = Path.Combine(Dir, Clean(name) + ".tpboard");
                if (!File.Exists(path)) return false;
                File.Delete(path);
                Game.Say("Board deleted: " + name);
                return true;
            }
            catch { return false; }
        }
    }
}
