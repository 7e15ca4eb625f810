using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PurrNet;
using UnityEngine;

namespace TogetherPlus
{
    // Drawing tools on top of the game's brush: a pen that can snap straight,
    // lines, boxes, ovals and block text, plus a wipe of the boards. All of it
    // is painted through the game's own stroke calls.
    internal static class BoardTools
    {
        public static bool Fill;              // shapes as hatching lines
        public static bool TextFocus;         // typing into the panel: do not paint
        public static UnityEngine.Rect PanelA, PanelB, GripA, GripB, PanelC;
        public static bool PanelDrag;
        public enum Tool { Pen, Line, Box, Oval, Text }
        static readonly int[] Widths = { 2, 4, 6, 8 };           // dot: 1 / 2 / 3 / 4 cells across
        static readonly float[] TextUnits = { 2.2f, 3f, 4.2f, 6f };

        // Strokes go through the game's own RPC, cut into short steps and sent
        // a few dozen per frame so the outgoing traffic stays small.
        internal static readonly MethodInfo M_Fill = AccessTools.Method(typeof(QuadPainterGPU), "FillTheBlanks");
        static readonly FieldInfo F_Prev = AccessTools.Field(typeof(QuadPainterGPU), "previousUV");
        struct Cmd { public QuadPainterGPU Q; public Vector2 A, B; public int Col; public bool Erase, Big, Self; }
        static readonly Queue<Cmd> Queue = new Queue<Cmd>();
        static bool _loggedSize;
        static float _announcedAt;
        static float _hold;
        static int _announced = -2;   // remote-colour rid currently announced to peers

        // Incoming stroke colours. Others announce their rid ("B|rid|base") and
        // send their strokes in that base colour; such a stroke is painted in
        // their extra colour again.
        static readonly Dictionary<string, KeyValuePair<int, int>> Remote = new Dictionary<string, KeyValuePair<int, int>>();   // playerID -> base, rid
        static int _white = -1;   // own light base index, for the announcement
        public static void OnRemoteColour(string sender, string[] p)
        {
            int rid, idx;
            if (string.IsNullOrEmpty(sender) || p.Length < 3 || !int.TryParse(p[1], out rid) || !int.TryParse(p[2], out idx)) return;
            if (rid < 0) Remote.Remove(sender);
            else Remote[sender] = new KeyValuePair<int, int>(idx, rid);
        }

        static int WhiteBase(DrawingManager m, int bc)
        {
            if (_white >= 0 && _white < bc) return _white;
            int w = 0; float best = -1f;
            for (int i = 0; i < bc && i < m.BrushColors.Count; i++)
            {
                float g = m.BrushColors[i].grayscale;
                if (g > best) { best = g; w = i; }
            }
            return _white = w;
        }
        static Vector2 Cells(QuadPainterGPU q)
        {
            return new Vector2(Mathf.Max(1, q.gridSize.x), Mathf.Max(1, q.gridSize.y));
        }
        static Vector2 Clamp(Vector2 v)
        {
            return new Vector2(Mathf.Clamp(v.x, 0.002f, 0.998f), Mathf.Clamp(v.y, 0.002f, 0.998f));
        }

        public static int Width { get { return Widths[Mathf.Clamp(WidthStep, 0, 3)]; } }

        // The current chalk's colour on this board.
        public static Color PenColor(QuadPainterGPU q)
        {
            DrawingManager m = BoardFeature.Mgr;
            try
            {
                if (m != null && q != null) return m.GetColor(m.ChalkIndex, q.IsWhiteBoard);
            }
            catch { }
            return Color.white;
        }

        public static Tool Cur = Tool.Pen;
        public static int WidthStep = 0;
        public static string Text = "";
        public static int TextStep = 1;

        // The colour a stroke is sent in: base colours as they are, an extra
        // colour as the lightest base colour.
        public static int NearestBase(int col)
        {
            int bc = BoardFeature.BaseCount;
            DrawingManager m = BoardFeature.Mgr;
            if (bc <= 0 || col < bc || m == null || m.BrushColors == null) return col;
            return WhiteBase(m, bc);
        }

        // Incoming strokes: a peer's stroke in the base colour they announced
        // is painted in their announced extra colour. Erasing stays as it is.
        public static int Incoming(int col, bool erase, RPCInfo info)
        {
            if (erase || BoardFeature.BaseCount < 0) return col;
            string sid = GtNet.SenderSteamId(info);
            KeyValuePair<int, int> p;
            if (sid != null && Remote.TryGetValue(sid, out p) && p.Key == col && p.Value < BoardFeature.Palette.Length)
                return BoardFeature.BaseCount + p.Value;
            return col;
        }

        // Sends the queued strokes, a limited number per frame. Before a stroke
        // in another extra colour goes out, that colour is announced and the
        // queue waits a moment; the announcement is repeated every twenty seconds.
        public static void Pump()
        {
            int n = 0;
            if (Time.unscaledTime < _hold) return;
            if (_announced >= 0 && Time.unscaledTime - _announcedAt > 20f)
            {
                _announcedAt = Time.unscaledTime;
                GtNet.Send("B|" + _announced + "|" + NearestBase(BoardFeature.BaseCount + _announced));
            }
            while (Queue.Count > 0 && n++ < (Queue.Count > 400 ? 16 : 40))
            {
                Cmd head = Queue.Peek();
                // The base announcement, sent when the stroke colour changes.
                if (head.Q != null && !head.Erase && BoardFeature.BaseCount >= 0)
                {
                    int rid = head.Col >= BoardFeature.BaseCount ? head.Col - BoardFeature.BaseCount : -1;
                    if (rid != _announced)
                    {
                        if (rid >= 0 || _announced != -2)
                        {
                            _announced = rid; _announcedAt = Time.unscaledTime;
                            GtNet.SendNow("B|" + rid + "|" + (rid >= 0 ? NearestBase(head.Col) : -1));
                            _hold = Time.unscaledTime + 0.35f;
                            return;
                        }
                    }
                }
                Cmd c = Queue.Dequeue();
                if (c.Q == null) continue;
                try
                {
                    Vector2 a = c.A, b = c.B;
                    if (a.x <= 0.0005f) a.x = 0.0005f;
                    // The game's own RPC for the other copies, and its painting
                    // call for the local board in the real colour.
                    c.Q.FillTheBlanksRPC(b, a, c.Erase ? c.Col : NearestBase(c.Col), c.Erase, c.Big, new RPCInfo());
                    if (M_Fill != null) M_Fill.Invoke(c.Q, new object[] { b, a, c.Col, c.Erase, c.Big, c.Self });
                }
                catch (Exception e) { Plugin.Log.LogWarning("Board stroke: " + e.Message); Queue.Clear(); return; }
            }
        }
        public static void PushRun(QuadPainterGPU q, Vector2 a, Vector2 b, int col)
        {
            Push(q, a, b, col, false, false, true);
        }
        static void Push(QuadPainterGPU q, Vector2 a, Vector2 b, int col, bool erase, bool big, bool self)
        {
            Vector2 cels = Cells(q);
            float px = (new Vector2((b.x - a.x) * cels.x, (b.y - a.y) * cels.y)).magnitude;
            int steps = Mathf.Max(1, Mathf.CeilToInt(px / 20f));   // ~20 px per call
            Vector2 prev = a;
            for (int i = 1; i <= steps; i++)
            {
                Vector2 cur = Vector2.Lerp(a, b, (float)i / steps);
                Queue.Enqueue(new Cmd { Q = q, A = prev, B = cur, Col = col, Erase = erase, Big = big, Self = self });
                prev = cur;
            }
        }
        // The offsets of one dot-width dot: a square, corners cut from three cells up.
        static List<Vector2> Offsets(QuadPainterGPU q, int width)
        {
            Vector2 c = Cells(q);
            List<Vector2> o = new List<Vector2>();
            int diameter = width / 2;
            for (int x = 0; x < diameter; x++)
                for (int y = 0; y < diameter; y++)
                {
                    if (diameter >= 3 && (x == 0 || x == diameter - 1) && (y == 0 || y == diameter - 1)) continue;
                    float ox = (x * 2 - (diameter - 1)) / c.x, oy = (y * 2 - (diameter - 1)) / c.y;
                    o.Add(new Vector2(ox, oy));
                }
            if (o.Count == 0) o.Add(Vector2.zero);
            return o;
        }
        const float SnapStart = 6f;
        const float SnapBand = 3f;
        const float SnapBreak = 5f;
        static bool _penDown, _penBroken;
        static int _penMode;            // 0 free, 1 horizontal rule, 2 vertical rule
        static Vector2 _penStart, _penLast;
        static QuadPainterGPU _penBoard;   // the board _penLast lies on
        static readonly List<Vector2> _penBuf = new List<Vector2>();

        public static void Stroke(QuadPainterGPU q, Vector2 a, Vector2 b, int col, int width)
        {
            bool first = true;
            foreach (Vector2 o in Offsets(q, width))
            {
                Push(q, Clamp(a + o), Clamp(b + o), col, false, false, first);
                first = false;
            }
        }
        // Clears the boards by sweeping the big eraser across them row by row,
        // the rows a little closer than the eraser is wide.
        public static void Wipe(List<QuadPainterGPU> boards, DrawingManager m)
        {
            Queue.Clear();
            foreach (QuadPainterGPU q in boards)
            {
                if (q == null) continue;
                Vector2 cels = Cells(q);
                int big = Mathf.Max(1, m.BigEraser);
                float step = Mathf.Max(1f, (big + 1) * 0.85f) / cels.y;
                bool rev = false;
                for (float y = 0.002f; ; y += step)
                {
                    float yy = Mathf.Min(0.998f, y);
                    Vector2 l = new Vector2(0.002f, yy), r = new Vector2(0.998f, yy);
                    Push(q, rev ? r : l, rev ? l : r, 0, true, true, false);
                    rev = !rev;
                    if (y >= 0.998f) break;
                }
            }
        }
        // The outline points of a shape drawn corner to corner.
        public static List<Vector2> ShapePoints(Tool t, Vector2 a, Vector2 b)
        {
            List<Vector2> pts = new List<Vector2>();
            if (t == Tool.Line) { pts.Add(a); pts.Add(b); return pts; }
            if (t == Tool.Box)
            {
                pts.Add(new Vector2(a.x, a.y)); pts.Add(new Vector2(b.x, a.y));
                pts.Add(new Vector2(b.x, b.y)); pts.Add(new Vector2(a.x, b.y));
                pts.Add(new Vector2(a.x, a.y));
                return pts;
            }
            Vector2 c = (a + b) * 0.5f;
            Vector2 r = new Vector2(Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y)) * 0.5f;
            int segs = 56;
            for (int i = 0; i <= segs; i++)
            {
                float ang = (float)i / segs * Mathf.PI * 2f;
                pts.Add(new Vector2(c.x + Mathf.Cos(ang) * r.x, c.y + Mathf.Sin(ang) * r.y));
            }
            return pts;
        }
        static void CommitShape(QuadPainterGPU q, Tool t, Vector2 a, Vector2 b, int col)
        {
            int w = Width;
            Vector2 cels = Cells(q);
            if (Fill && t != Tool.Line)
            {   // hatch the inside
                float x0 = Mathf.Min(a.x, b.x), x1 = Mathf.Max(a.x, b.x);
                float y0 = Mathf.Min(a.y, b.y), y1 = Mathf.Max(a.y, b.y);
                float pitch = Mathf.Max(1f, w * 0.9f) / cels.y;
                Vector2 c = new Vector2((x0 + x1) * 0.5f, (y0 + y1) * 0.5f);
                Vector2 r = new Vector2((x1 - x0) * 0.5f, (y1 - y0) * 0.5f);
                for (float y = y0; y <= y1 + pitch * 0.5f; y += pitch)
                {
                    float yy = Mathf.Min(y, y1);
                    if (t == Tool.Box) Stroke(q, new Vector2(x0, yy), new Vector2(x1, yy), col, w);
                    else
                    {
                        float dy = r.y <= 0f ? 0f : (yy - c.y) / r.y;
                        float hx = r.x * Mathf.Sqrt(Mathf.Max(0f, 1f - dy * dy));
                        Stroke(q, new Vector2(c.x - hx, yy), new Vector2(c.x + hx, yy), col, w);
                    }
                }
            }
            List<Vector2> pts = ShapePoints(t, a, b);
            for (int i = 1; i < pts.Count; i++) Stroke(q, pts[i - 1], pts[i], col, w);
        }

        // ---------- Text: a block font drawn as dot strokes ---------- //

        static readonly Dictionary<char, string> Font = BuildFont();
        static Dictionary<char, string> BuildFont()
        {
            Dictionary<char, string> f = new Dictionary<char, string>();
            // Each point is column then row; '/' starts a new stroke.
            f['A'] = "00 26 40/13 33"; f['B'] = "00 06 36 45 33 03/33 42 41 30 00";
            f['C'] = "41 30 10 01 05 16 36 45"; f['D'] = "00 06 36 45 41 30 00";
            f['E'] = "40 00 06 46/03 33"; f['F'] = "00 06 46/03 33";
            f['G'] = "45 36 16 05 01 10 30 41 43 23"; f['H'] = "00 06/40 46/03 43";
            f['I'] = "10 30/20 26/16 36"; f['J'] = "16 46/36 31 20 10 01";
            f['K'] = "00 06/46 03 40"; f['L'] = "06 00 40"; f['M'] = "00 06 23 46 40";
            f['N'] = "00 06 40 46"; f['O'] = "10 01 05 16 36 45 41 30 10";
            f['P'] = "00 06 36 45 34 03"; f['Q'] = "10 01 05 16 36 45 41 30 10/23 40";
            f['R'] = "00 06 36 45 34 03/23 40"; f['S'] = "45 36 16 05 04 13 33 42 41 30 10 01";
            f['T'] = "06 46/20 26"; f['U'] = "06 01 10 30 41 46"; f['V'] = "06 20 46";
            f['W'] = "06 10 23 30 46"; f['X'] = "00 46/06 40"; f['Y'] = "06 23 46/23 20";
            f['Z'] = "06 46 00 40";
            f['0'] = "10 01 05 16 36 45 41 30 10/05 41"; f['1'] = "05 26 20/00 40";
            f['2'] = "05 16 36 45 44 00 40"; f['3'] = "05 16 36 45 44 33 13/33 42 41 30 10 01";
            f['4'] = "36 03 43/36 30"; f['5'] = "46 06 03 33 42 41 30 10 01";
            f['6'] = "45 36 16 05 01 10 30 41 42 33 03"; f['7'] = "06 46 20";
            f['8'] = "13 04 05 16 36 45 44 33 13 02 01 10 30 41 42 33"; f['9'] = "01 10 30 41 45 36 16 05 04 13 43";
            f['.'] = "00 10"; f[','] = "10 01"; f['!'] = "26 23/20 21"; f['?'] = "05 16 36 45 44 23 22/20 21";
            f['-'] = "02 42"; f['+'] = "02 42/21 25"; f['='] = "03 43/01 41"; f[':'] = "24 25/20 21";
            f['/'] = "00 46"; f['('] = "30 11 15 36"; f[')'] = "10 31 35 16"; f['\''] = "36 35";
            f['"'] = "16 15/36 35"; f['<'] = "40 03 46"; f['>'] = "00 43 06"; f['_'] = "00 40";
            f['#'] = "04 44/02 42/16 10/36 30"; f['*'] = "20 03 05 16 25 36 45 43 20";
            f['Ä'] = f['A'] + "/17 17/37 37"; f['Ö'] = f['O'] + "/17 17/37 37"; f['Ü'] = f['U'] + "/17 17/37 37";
            f[' '] = "";
            return f;
        }
        static string Prepare(string t)
        {
            return (t ?? "").Replace("\u00df", "SS").ToUpperInvariant();
        }
        static void CommitText(QuadPainterGPU q, Vector2 at, int col)
        {
            string s = Prepare(Text);
            if (s.Length == 0) return;
            Vector2 cels = Cells(q);
            float unit = TextUnits[Mathf.Clamp(TextStep, 0, 3)];   // cells per letter column
            float x0 = at.x * cels.x, y0 = at.y * cels.y;
            int w = Width;
            foreach (char ch in s)
            {
                string strokes;
                if (Font.TryGetValue(ch, out strokes) && strokes.Length > 0)
                {
                    foreach (string poly in strokes.Split('/'))
                    {
                        string[] codes = poly.Split(' ');
                        Vector2? prev = null;
                        foreach (string c in codes)
                        {
                            if (c.Length < 2) continue;
                            Vector2 p = new Vector2((x0 + (c[0] - '0') * unit) / cels.x, (y0 + (c[1] - '0') * unit) / cels.y);
                            if (prev.HasValue)
                            {
                                // segments crossing the board edge are dropped whole
                                if (InBoard(prev.Value) && InBoard(p)) Stroke(q, prev.Value, p, col, w);
                            }
                            else if (codes.Length == 1 && InBoard(p)) Stroke(q, p, p, col, w);   // a dot
                            prev = p;
                        }
                    }
                }
                x0 += 5.8f * unit;   // letter advance
            }
        }
        static bool InBoard(Vector2 p)
        {
            return p.x > 0.003f && p.x < 0.997f && p.y > 0.003f && p.y < 0.997f;
        }

        // ---------- Input: swallow the game's strokes while we work ---------- //

        public static bool Dragging { get { return _dragBoard != null; } }
        static Vector2 _a, _b;                       // corner-to-corner drag on the canvas
        public static Vector2 DragScreenStart;       // mouse where the drag began, for the rubber band

        public static bool OverPanel()
        {
            Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            return PanelDrag || PanelC.Contains(m) || PanelA.Contains(m) || PanelB.Contains(m)
                || GripA.Contains(m) || GripB.Contains(m);
        }

        // Per-board handling in place of the game's own while a chalk or the
        // eraser is in hand. The pen and the eraser paint as the mouse moves,
        // text goes down on a click, shapes from press to release.
        static QuadPainterGPU _dragBoard;
        public static void Update(QuadPainterGPU q)
        {
            if (!q.IsActive) return;
            DrawingManager m = BoardFeature.Mgr;
            if (m == null) return;
            if (!_loggedSize)
            {
                _loggedSize = true;
                Plugin.Log.LogInfo("Board grid: " + q.gridSize.x + " x " + q.gridSize.y + " cells, texture " + q.textureWidth + " x " + q.textureHeight + ".");
            }
            if (TextFocus) return;                        // typing: never paint
            bool erasing = m.IsEraser;
            if (!erasing && !m.IsHaveChalk()) return;     // stickers, string and every other game tool
            bool holding = Input.GetMouseButton(0), pressedDown = Input.GetMouseButtonDown(0), released = Input.GetMouseButtonUp(0);
            Tool t = erasing ? Tool.Pen : Cur;
            // A right click cancels a shape drag.
            if (Input.GetMouseButtonDown(1) && _dragBoard == q) _dragBoard = null;
            bool hitMe = false; Vector2 uv = default(Vector2);
            if (holding || pressedDown)
            {
                if (!OverPanel())
                    try
                    {
                        Ray ray = MonoSingleton<ClickManager>.I.GetMousePosRay().Item1;
                        RaycastHit hit;
                        if (Physics.Raycast(ray, out hit, float.PositiveInfinity, 1 << LayerMask.NameToLayer("Drawing"))
                            && hit.collider.gameObject == q.gameObject) { hitMe = true; uv = hit.textureCoord; }
                    }
                    catch { }
            }
            if (t == Tool.Pen)
            {   // the pen draws its own strokes; the eraser joins each sample
                // to the game's previous point
                Vector2 prev = (Vector2)F_Prev.GetValue(q);
                if (!erasing)
                {
                    PenStep(q, m, hitMe, uv, pressedDown, released);
                    if (released) { prev.x = -1f; F_Prev.SetValue(q, prev); }
                    else if (hitMe) F_Prev.SetValue(q, uv);
                    return;
                }
                if (hitMe)
                {
                    int c = m.ChalkIndex;
                    Push(q, uv, prev.x > 0f ? prev : uv, c, true, m.IsBigEraser, false);
                    F_Prev.SetValue(q, uv);
                }
                if (released) { prev.x = -1f; F_Prev.SetValue(q, prev); }
            }
            else if (t == Tool.Text)
            {
                if (pressedDown && hitMe && Text.Length > 0) CommitText(q, uv, m.ChalkIndex);
            }
            else
            {   // a shape is corner-to-corner: press at one corner, release at the other
                if (pressedDown && hitMe)
                {
                    _dragBoard = q; _a = uv; _b = uv; DragScreenStart = Input.mousePosition;
                }
                else if (_dragBoard == q)
                {
                    if (hitMe) _b = uv; // off the board the last point on it holds
                    if (released)
                    {
                        _dragBoard = null;
                        if (t == Tool.Line)
                        {   // a nearly straight drag is drawn straight
                            Vector2 cel = Cells(q);
                            float dx = (_b.x - _a.x) * cel.x, dy = (_b.y - _a.y) * cel.y;
                            if (Mathf.Abs(dy) <= 3f && Mathf.Abs(dx) > Mathf.Abs(dy)) _b.y = _a.y;
                            else if (Mathf.Abs(dx) <= 3f && Mathf.Abs(dy) > Mathf.Abs(dx)) _b.x = _a.x;
                        }
                        Vector2 total = _b - _a;
                        if (total.sqrMagnitude > 1e-7f || t == Tool.Line) CommitShape(q, t, _a, _b, m.ChalkIndex);
                    }
                }
            }
        }
        public static void Cancel()
        {
            _dragBoard = null;
            _penDown = false;
        }

        // The pen: every sample joined to the last. With shift held, a stroke
        // that starts out nearly horizontal or vertical snaps onto that axis and
        // stays on it until the hand moves more than a few cells off it; a
        // stroke that is clearly not straight is drawn as it goes.
        static void PenStep(QuadPainterGPU q, DrawingManager m, bool hitMe, Vector2 uv, bool pressed, bool released)
        {
            int col = m.ChalkIndex;
            Vector2 cel = Cells(q);
            bool snap = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (!snap && (_penMode == 0 || pressed))
            {   // free draw: every sample joined to the last
                if (hitMe)
                {
                    if (pressed || !_penDown || _penBoard != q) { _penDown = true; _penBroken = true; _penMode = 0; _penBuf.Clear(); Stroke(q, uv, uv, col, Width); }
                    else if ((uv - _penLast).sqrMagnitude > 1e-9f) Stroke(q, _penLast, uv, col, Width);
                    _penLast = uv; _penBoard = q;
                }
                if (released) { _penDown = false; _penMode = 0; _penBuf.Clear(); }
                return;
            }
            if (pressed && hitMe)
            {
                _penDown = true; _penBroken = false; _penMode = 0;
                _penStart = _penLast = uv; _penBoard = q;
                _penBuf.Clear(); _penBuf.Add(uv);
                Stroke(q, uv, uv, col, Width);
                return;
            }
            if (!_penDown)
            {   // no stroke yet: start a free one here
                if (hitMe) { _penDown = true; _penBroken = true; _penMode = 0; _penLast = uv; _penBoard = q; Stroke(q, uv, uv, col, Width); }
                return;
            }
            if (hitMe)
            {
                Vector2 delta = new Vector2((uv.x - _penStart.x) * cel.x, (uv.y - _penStart.y) * cel.y);
                if (_penMode == 0 && !_penBroken)
                {   // still deciding: buffer this gesture's samples
                    _penBuf.Add(uv);
                    float k = Mathf.Max(Mathf.Abs(delta.x), Mathf.Abs(delta.y));
                    if (k >= SnapStart)
                    {
                        if (Mathf.Abs(delta.y) <= SnapBand && Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) _penMode = 1;
                        else if (Mathf.Abs(delta.x) <= SnapBand && Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) _penMode = 2;
                        else _penBroken = true;     // clearly not straight: draw normally
                        if (_penMode == 0) Flush(q, col);
                        else
                        {
                            Vector2 p = Proj(uv);
                            Stroke(q, _penStart, p, col, Width);
                            _penLast = p;
                        }
                    }
                }
                else if (_penMode != 0)
                {   // straight: stay on the axis until the hand wanders off it
                    float off = _penMode == 1 ? Mathf.Abs(delta.y) : Mathf.Abs(delta.x);
                    if (off > SnapBreak)
                    {   // walked away: one final straight line, then draw freely
                        _penMode = 0; _penBroken = true;
                        Stroke(q, _penLast, uv, col, Width);
                        _penLast = uv;
                    }
                    else
                    {
                        Vector2 p = Proj(uv);
                        Stroke(q, _penLast, p, col, Width);
                        _penLast = p;
                    }
                }
                else { Stroke(q, _penLast, uv, col, Width); _penLast = uv; }
            }
            if (released)
            {
                if (_penMode == 0 && !_penBroken) Flush(q, col);   // a very short stroke still goes down
                _penDown = false; _penMode = 0; _penBuf.Clear();
            }
        }
        static Vector2 Proj(Vector2 uv)
        {
            return _penMode == 1 ? new Vector2(uv.x, _penStart.y) : new Vector2(_penStart.x, uv.y);
        }
        static void Flush(QuadPainterGPU q, int col)
        {
            Vector2 prev = _penStart;
            foreach (Vector2 p in _penBuf) { Stroke(q, prev, p, col, Width); prev = p; }
            _penLast = prev;
            _penBuf.Clear();
        }

        // The dragged shape, previewed as faint chalk while it is dragged.
        public static Color DragColor(DrawingManager m)
        {
            QuadPainterGPU q = _dragBoard;
            return q != null ? PenColor(q) : Color.white;
        }
    }

    // Incoming strokes in an announced base colour get the peer's extra colour back.
    [HarmonyPatch(typeof(QuadPainterGPU), "FillTheBlanksRPC_Original_2")]
    static class BoardIncomingPatch
    {
        static void Prefix(ref int colIndex, bool isErase, RPCInfo rpcInfo)
        {
            try { colIndex = BoardTools.Incoming(colIndex, isErase, rpcInfo); } catch { }
        }
    }

    [HarmonyPatch(typeof(QuadPainterGPU), "Update")]
    static class BoardUpdatePatch
    {
        static bool Prefix(QuadPainterGPU __instance)
        {
            BoardFeature f = Plugin.Get<BoardFeature>();
            if (f == null || !f.Enabled.Value) return true;
            try { BoardTools.Update(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("BoardTools: " + e.Message); }
            return false;
        }
    }

    // Typing into the panel must not move anything around the canvas.
    [HarmonyPatch(typeof(DrawingManager), "Update")]
    static class BoardTypingPatch
    {
        static bool Prefix() { return !BoardTools.TextFocus; }
    }
}
