/*
 * Lets a late joiner rebuild the cells the host has in extra colours. Tick drives the client side:
 * on a lobby change it resets all state and schedules two requests, then it drains the paint
 * queue. The host's OnRemote encodes every board's extra-colour cells as vertical runs and sends
 * them in fixed-size chunks. On the client, OnData collects the chunks into _parts until the set
 * is complete, and Apply parses the result into the Local queue. Boards are matched between
 * machines by Key, with the host's list index as a fallback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TogetherPlus
{
    // Late joiners ask the host for the cells painted in extra colours and paint them locally.
    internal static class BoardResync
    {
        /// <summary>
        /// One vertical stroke on board Q from A to B, in 0..1 board coordinates, with colour index
        /// Col.
        /// </summary>
        struct Run { public QuadPainterGPU Q; public Vector2 A, B; public int Col; }

        /// <summary>
        /// _ask1 and _ask2 are due times of pending requests; -1 means none is pending.
        /// </summary>
        static string _lobby = string.Empty;
        static float _ask1 = -1f, _ask2 = -1f;

        /// <summary>
        /// Maps a requester to the last time it was answered, for the 15 s throttle.
        /// </summary>
        static readonly Dictionary<string, float> _answered = new Dictionary<string, float>();

        // Data is sent in chunks, the encoding can outgrow a single message.
        const int Chunk = 30000;

        /// <summary>
        /// Chunk text by index, the chunk count of the blob being collected, and when the last
        /// chunk arrived.
        /// </summary>
        static readonly Dictionary<int, string> _parts = new Dictionary<int, string>();
        static int _partsTotal;
        static float _partsAt;

        // Painted a limited number of runs per frame, so a board full of extra colours cannot stall a frame.
        static readonly Queue<Run> Local = new Queue<Run>();

        static string Key(QuadPainterGPU q, int i)
        {
            try
            {
                Vector3 pos = q.transform.position;
                // The wire format's separators are stripped from the name, so a key cannot split a
                // field or record.
                string nm = (q.gameObject.name ?? string.Empty).Replace("|", string.Empty).Replace("~", string.Empty)
                    .Replace("#", string.Empty).Replace(";", string.Empty).Replace(",", string.Empty);

                // Example: "Board" at (3.4, 1.6, -7.2) becomes "Board@3/2/-7". If anything throws,
                // "#" plus the list index is used; Apply compares it the same way.
                return nm + "@" + Mathf.RoundToInt(pos.x) + "/" + Mathf.RoundToInt(pos.y) + "/" + Mathf.RoundToInt(pos.z);
            }
            catch { return "#" + i; }
        }

        public static void Tick()
        {
            float now = Time.unscaledTime;
            string lobby = FriendsFeature.CurrentLobby() ?? string.Empty;

            // Any lobby change, leaving included, drops queued strokes, partial chunks and
            // throttle records.
            if (lobby != _lobby)
            {
                _lobby = lobby;
                Local.Clear();
                _parts.Clear();
                _answered.Clear();

                // Joining schedules requests 10 s and 35 s later; leaving cancels both.
                if (lobby.Length > 0) { _ask1 = now + 10f; _ask2 = now + 35f; }
                else { _ask1 = _ask2 = -1f; }
            }

            if (_ask1 > 0f && now >= _ask1) { _ask1 = -1f; Ask(); }
            if (_ask2 > 0f && now >= _ask2) { _ask2 = -1f; Ask(); }

            int n = 0;

            // n++ is post-increment, so at most 120 runs are painted per call.
            while (Local.Count > 0 && n++ < 120)
            {
                Run r = Local.Dequeue();

                // A destroyed board compares equal to null under Unity and is skipped, as is every
                // run when M_Fill is unavailable.
                if (r.Q == null || BoardTools.M_Fill == null) continue;

                // M_Fill is called by reflection with B before A, then the colour and three false
                // flags. A failure drops the whole queue, so the same error is not logged for
                // every remaining run.
                try { BoardTools.M_Fill.Invoke(r.Q, new object[] { r.B, r.A, r.Col, false, false, false }); }
                catch (Exception e) { Plugin.Log.LogDebug("Board colours: " + e.Message); Local.Clear(); break; }
            }
        }

        static void Ask()
        {
            // Only non-hosts ask, and only once BaseCount is known.
            if (GtNet.IsHost || BoardFeature.BaseCount < 0) return;

            string host = GtNet.HostSteamId;

            if (string.IsNullOrEmpty(host) || Game.Players().Count < 2) return;

            // The host's id travels in the message; OnRemote answers only when it matches its own
            // id.
            GtNet.Send("F|" + host);
        }

        public static void OnRemote(string sender, string[] p)
        {
            // Besides the id check, the sender must parse as a non-zero Steam id to be answered.
            if (!GtNet.IsHost || p.Length < 2 || string.IsNullOrEmpty(sender) || p[1] != GtNet.SelfSteamId()) return;

            ulong steam;

            if (!ulong.TryParse(sender, out steam) || steam == 0) return;
            float at;

            // Repeats from one sender within 15 s are ignored; the two scheduled asks are 25 s
            // apart, so both get answers.
            if (_answered.TryGetValue(sender, out at) && Time.unscaledTime - at < 15f) return;

            _answered[sender] = Time.unscaledTime;

            FriendsFeature c = Plugin.Get<FriendsFeature>();
            DrawingManager m = BoardFeature.Mgr;
            int baseCount = BoardFeature.BaseCount;

            if (c == null || m == null || m.QuadPainterGPUS == null || baseCount < 0) return;

            var sb = new StringBuilder();

            for (int bi = 0; bi < m.QuadPainterGPUS.Count; bi++)
            {
                QuadPainterGPU q = m.QuadPainterGPUS[bi];

                if (q == null || q.PaintColors == null) continue;

                IntList[] g = q.PaintColors;
                int gw = q.gridSize.x, gh = q.gridSize.y;

                // Only cells in an extra colour.
                var runs = new StringBuilder();

                for (int x = 0; x < g.Length; x++)
                {
                    // PaintColors is indexed by column, and each list runs down y. Stored values
                    // are colour index plus one, with 0 for empty, so the test below skips empty
                    // and base-colour cells.
                    List<int> col = g[x].Ints;

                    if (col == null) continue;

                    int y = 0;

                    while (y < col.Count)
                    {
                        int v = col[y];

                        if (v - 1 < baseCount) { y++; continue; }

                        int s = y;

                        while (y < col.Count && col[y] == v) y++;

                        // Runs are written as x,start,length,index. Example: column 4 holding
                        // value 9 at y 10..12 with baseCount 5 gives "4,10,3,8;".
                        runs.Append(x).Append(',').Append(s).Append(',').Append(y - s).Append(',').Append(v - 1).Append(';');
                    }
                }

                if (runs.Length == 0) continue;

                // Each board record is Key~list index~width~height~runs, ended by #; boards
                // without extra colours are left out.
                sb.Append(Key(q, bi)).Append('~').Append(bi).Append('~').Append(gw).Append('~').Append(gh)
                    .Append('~').Append(runs).Append('#');

                // The check runs after a whole board record, so the blob can pass 1,500,000
                // characters by up to one record. That is about 50 chunks of 30000, under OnData's
                // limit of 60.
                if (sb.Length > 1500000) break; // send what we have
            }

            if (sb.Length == 0) return;

            string text = sb.ToString();
            // Ceiling division: 65000 characters give 3 chunks, the last holding 5000.
            int total = (text.Length + Chunk - 1) / Chunk;

            for (int i = 0; i < total; i++)
                c.SendTo(steam, new[] { "bx", i.ToString(), total.ToString(), text.Substring(i * Chunk, Math.Min(Chunk, text.Length - i * Chunk)) });
        }

        public static void OnData(ulong from, string[] p)
        {
            if (p.Length < 5 || GtNet.IsHost) return;
            // Only data from the current host is accepted.
            if (GtNet.HostSteamId != from.ToString()) return;

            BoardFeature bf = Plugin.Get<BoardFeature>();

            if (bf == null || !bf.Enabled.Value || BoardFeature.BaseCount < 0) return;

            int idx, total;

            // Counts outside 1..60 and indices outside the count are rejected.
            if (!int.TryParse(p[2], out idx) || !int.TryParse(p[3], out total) || total <= 0 || total > 60 || idx < 0 || idx >= total) return;

            // A lost chunk must not leave the rest of the blob waiting forever and others growing without bound.
            if (_partsTotal != total || Time.unscaledTime - _partsAt > 60f) { _parts.Clear(); _partsTotal = total; }

            // Every chunk refreshes the timestamp, so the 60 s window counts from the latest
            // chunk.
            _partsAt = Time.unscaledTime;
            _parts[idx] = p[4];
            // A repeated index overwrites its slot, so only distinct indices move the count toward
            // total.
            if (_parts.Count < total) return;

            var all = new StringBuilder();

            for (int i = 0; i < total; i++)
            {
                string piece;
                if (!_parts.TryGetValue(i, out piece)) return;
                all.Append(piece);
            }

            // Parts are cleared before Apply so the next blob starts from nothing.
            _parts.Clear();
            Apply(all.ToString());
        }

        static void Apply(string all)
        {
            DrawingManager m = BoardFeature.Mgr;

            if (m == null || m.QuadPainterGPUS == null) return;

            // full is the first index past the extra palette; only indices from BaseCount up to it
            // are accepted below.
            int full = BoardFeature.BaseCount + BoardFeature.Palette.Length;
            int total = 0;

            // A newly completed blob replaces any strokes still queued from an earlier one.
            Local.Clear();

            foreach (string part in all.Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] h = part.Split('~');

                if (h.Length < 5) continue;

                int pos, gw, gh;
                int.TryParse(h[1], out pos); int.TryParse(h[2], out gw); int.TryParse(h[3], out gh);

                QuadPainterGPU q = null;

                // Key matching comes first, then the host's list index, and the grid size must
                // match either way.
                for (int i = 0; i < m.QuadPainterGPUS.Count; i++)
                    if (m.QuadPainterGPUS[i] != null && Key(m.QuadPainterGPUS[i], i) == h[0]) { q = m.QuadPainterGPUS[i]; break; }

                if (q == null && pos >= 0 && pos < m.QuadPainterGPUS.Count) q = m.QuadPainterGPUS[pos];
                if (q == null || q.gridSize.x != gw || q.gridSize.y != gh || gw <= 0 || gh <= 0) continue;

                foreach (string run in h[4].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] e = run.Split(',');
                    int x, y, len, col;

                    if (e.Length < 4 || !int.TryParse(e[0], out x) || !int.TryParse(e[1], out y) || !int.TryParse(e[2], out len) || !int.TryParse(e[3], out col)) continue;

                    if (col < BoardFeature.BaseCount || col >= full || len <= 0) continue;

                    // Example: gw=100, gh=50 and run 4,10,3 give a=(0.045, 0.21) and b=(0.045,
                    // 0.25), the centres of cells 10 and 12.
                    Vector2 a = new Vector2((x + 0.5f) / gw, (y + 0.5f) / gh);
                    Vector2 b = new Vector2((x + 0.5f) / gw, (y + len - 0.5f) / gh);

                    Local.Enqueue(new Run { Q = q, A = a, B = b, Col = col });
                    total += len;
                }
            }

            // The logged total counts cells, not runs.
            if (total > 0) Plugin.Log.LogInfo("Board: restoring " + total + " cells in extra colours from the host.");
        }
    }
}
