/*
 * Adds a 48-colour palette to the game's DrawingManager and draws two movable IMGUI panels every
 * HUD frame: a colour grid with sponge, save, load and clear buttons, and a tool strip for pen,
 * line, box, oval and text with thickness, fill and text-size choices. Tick appends the palette to
 * the manager's two brush lists and sets BaseCount to the list length from before the append; a
 * colour is then chosen by setting ChalkIndex to BaseCount plus its palette slot. DrawHUD only
 * draws once BaseCount is known. Panel and grip rectangles and drag and focus flags are written to
 * BoardTools statics for BoardTools to read, and panel offsets are stored in config as fractions
 * of the screen. Two Harmony patches make every index at or past BaseCount report chalk as present
 * and skip chalk reduction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TogetherPlus;

// Nobody has to change their game. Boards stay white chalk to outsiders; players with the mod see the exact colour.
internal sealed class BoardFeature : Feature
{
    /// <summary>
    /// -1 means not yet measured. Extend sets it once, before appending, so the appended palette is
    /// never counted as part of the game's own list, and both patches treat a negative value as
    /// "leave the game alone".
    /// </summary>
    public static int BaseCount = -1; // boundary of the game's own chalk stock, found at runtime
    /// <summary>
    /// Filled by Build when the type initialises: 36 generated hues plus 12 fixed tones, 48 entries
    /// in all.
    /// </summary>
    public static readonly Color[] Palette = Build();
    /// <summary>
    /// Label i belongs to enum value i, because DrawTools converts button index i straight to
    /// (BoardTools.Tool)i and back.
    /// </summary>
    private static readonly string[] ToolNames = { "Pen", "Line", "Box", "Oval", "Text" };

    public BoardFeature() { }

    public override string Id => "Boards";
    public override string Title => "Board colours";
    public override string Description => "Palette with 48 extra colours and drawing tools for the boards. Players with the mod see the exact colour, players without it white chalk. Hold Shift while drawing for a straight line. Drag the small tab above a panel to move it.";

    /// <summary>
    /// Stored as "x,y" fractions of the screen size, so a moved panel keeps its relative place when
    /// the resolution changes.
    /// </summary>
    public ConfigEntry<string> PaletteOffset;
    public ConfigEntry<string> ToolsOffset;
    /// <summary>
    /// 0 when nothing is being dragged, 1 while the palette grip drags, 2 while the tool-strip grip
    /// drags.
    /// </summary>
    private int _drag;
    /// <summary>
    /// Mouse position and panel offset at the moment the drag began; the live offset is the start
    /// offset plus how far the mouse has moved since.
    /// </summary>
    private Vector2 _dragMouse;
    private Vector2 _dragFrom;
    /// <summary>
    /// Pixel offsets from each panel's default spot. They are loaded from config once, on the first
    /// drawn frame, because ReadOff needs the screen size.
    /// </summary>
    private Vector2 _palOff;
    private Vector2 _toolOff;
    private bool _offLoaded;
    protected override void BindSettings(ConfigFile cfg)
    {
        PaletteOffset = Bind(cfg, "PalettePosition", "0,0", "Where you moved the colour palette (share of the screen, x,y). 0,0 = default. Drag the tab above the panel; right-click the tab resets it.");
        ToolsOffset = Bind(cfg, "ToolsPosition", "0,0", "Where you moved the tool bar (share of the screen, x,y). 0,0 = default.");
    }

    /// <summary>
    /// Turns a stored fraction pair into pixels; for example "0.1,-0.05" on a 1920x1080 screen
    /// gives (192, -54). Anything other than two parseable numbers gives zero, which means the
    /// default spot.
    /// </summary>
    private static Vector2 ReadOff(ConfigEntry<string> e)
    {
        try
        {
            // A null value becomes an empty string, which splits into one part and so falls
            // through to zero.
            var p = (e.Value ?? "").Split(',');
            if (p.Length == 2 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                              && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                return new Vector2(x * Screen.width, y * Screen.height);
        }
        catch { }
        return Vector2.zero;
    }

    /// <summary>
    /// The reverse of ReadOff: 192 px on a 1920-wide screen is saved as "0.1". The invariant
    /// culture keeps the decimal point from turning into a comma, which would clash with the
    /// separator, and Max(1, …) avoids dividing by zero.
    /// </summary>
    private static void SaveOff(ConfigEntry<string> e, Vector2 px)
    {
        var inv = CultureInfo.InvariantCulture;
        e.Value = (px.x / Mathf.Max(1, Screen.width)).ToString("0.####", inv) + ","
                + (px.y / Mathf.Max(1, Screen.height)).ToString("0.####", inv);
    }

    /// <summary>
    /// Moves a rectangle by an offset and keeps it reachable. At least a quarter of its width stays
    /// on screen on either side; for a 400-wide panel on a 1920 screen, x stays in [-296, 1820].
    /// The top edge stays between 24 and the screen height minus 24, so the grip above it can still
    /// be grabbed.
    /// </summary>
    private static Rect Shift(Rect r, Vector2 off)
    {
        r.position += off;
        r.x = Mathf.Clamp(r.x, 4 - r.width * .75f, Screen.width - r.width * .25f);
        r.y = Mathf.Clamp(r.y, 24, Screen.height - 24);
        return r;
    }

    // A small grip above the panel: drag to move, right-click to put it back.
    private void Grip(Rect panel, int which, float k, ref Vector2 off, ConfigEntry<string> store)
    {
        // Runs for every IMGUI event (Layout, Repaint, mouse events), so each branch below checks
        // the event type it cares about.
        var e = Event.current;
        float w = 64 * k, h = 18 * k;
        // The grip is centred on the panel's top edge and overlaps it by 3k.
        var grip = new Rect(panel.x + (panel.width - w) * .5f, panel.y - h + 3 * k, w, h);
        // Published so that BoardTools can treat the grip area as part of the UI.
        if (which == 1) BoardTools.GripA = grip; else BoardTools.GripB = grip;
        bool hot = grip.Contains(e.mousePosition) || _drag == which;
        GameSkin.Box(grip, hot ? GameSkin.Field : GameSkin.Cream, Mathf.RoundToInt(8 * k), 2);
        GUI.Label(grip, "•••", GameSkin.Text(Mathf.RoundToInt(12 * k), GameSkin.Line, true, TextAnchor.MiddleCenter));
        if (grip.Contains(e.mousePosition)) UiBlock.Hover = true;
        if (e.type == EventType.MouseDown && grip.Contains(e.mousePosition))
        {
            // A right-click resets the offset, saves it at once and returns. This skips the drag
            // code and the PanelDrag update for that event.
            if (e.button == 1) { off = Vector2.zero; SaveOff(store, off); e.Use(); return; }
            else if (e.button == 0) { _drag = which; _dragMouse = e.mousePosition; _dragFrom = off; e.Use(); }
        }
        if (_drag == which)
        {
            // Follows Input.mousePosition, with y flipped to GUI's top-left origin, instead of the
            // event position, so the offset also updates on Repaint and Layout, when no drag event
            // arrives.
            if (e.type == EventType.MouseDrag || e.type == EventType.Repaint || e.type == EventType.Layout)
            {
                Vector2 mp = Input.mousePosition; mp.y = Screen.height - mp.y;
                off = _dragFrom + (mp - _dragMouse);
            }
            // The drag ends on a raw mouse-up, or whenever the left button is no longer held,
            // which catches a release this GUI never received. The offset is written to config
            // only at that point.
            if (e.rawType == EventType.MouseUp || !Input.GetMouseButton(0)) { _drag = 0; SaveOff(store, off); }
        }
        // True while either grip is dragging, because both Grip calls write the same flag.
        BoardTools.PanelDrag = _drag != 0;
    }

    public static int ExtraCount => Palette.Length;

    /// <summary>
    /// Row 0 is pastel (sat .35, val 1), row 1 bright (.85, .95) and row 2 dark (.9, .45), each
    /// with 12 hues spaced 1/12 apart; slot 4, for example, has hue 1/3. The order sets which
    /// ChalkIndex selects which colour.
    /// </summary>
    private static Color[] Build()
    {
        var list = new List<Color>();
        // 36 hues in three rows: pastel, bright, dark.
        for (int row = 0; row < 3; row++)
            for (int i = 0; i < 12; i++)
            {
                float sat = row == 0 ? .35f : row == 1 ? .85f : .9f;
                float val = row == 0 ? 1f : row == 1 ? .95f : .45f;
                list.Add(Color.HSVToRGB(i / 12f, sat, val));
            }
        // Then greys, browns and a few extra tones.
        string[] paper = { "FFFFFF", "E6E6E6", "BFBFBF", "8C8C8C", "595959", "262626", "F5DEB3", "D2A679", "A0693F", "6B4226", "FFC0CB", "7FFFD4" };
        // The result of TryParseHtmlString is ignored; every literal here is a six-digit hex
        // string.
        foreach (var h in paper) { ColorUtility.TryParseHtmlString("#" + h, out var c); list.Add(c); }
        return list.ToArray();
    }

    /// <summary>
    /// Returns null when the singleton lookup throws, so every caller checks for null.
    /// </summary>
    public static DrawingManager Mgr
    {
        get { try { return MonoSingleton<DrawingManager>.I; } catch { return null; } }
    }

    // Near-white extras are nudged grey in the white-brush list.
    public static void Extend(DrawingManager m)
    {
        // Does nothing until the manager and its colour list exist; Tick calls this every tick, so
        // a later call picks the work up.
        if (m == null || m.BrushColors == null) return;
        // Measured only once. A second call would otherwise count the appended palette as base
        // colours.
        if (BaseCount < 0) BaseCount = m.BrushColors.Count;
        // Appends only the entries that are missing, so calling this again on a full list adds
        // nothing. The source index Count - BaseCount runs from 0 to 47.
        while (m.BrushColors.Count < BaseCount + Palette.Length)
            m.BrushColors.Add(Palette[m.BrushColors.Count - BaseCount]);
        if (m.WhiteBrushColors != null)
            while (m.WhiteBrushColors.Count < BaseCount + Palette.Length)
            {
                // Entries with grayscale above .92 (white, for example, has grayscale 1) become a
                // .78 grey in the white-brush list; all others are copied unchanged.
                var c = Palette[m.WhiteBrushColors.Count - BaseCount];
                m.WhiteBrushColors.Add(c.grayscale > .92f ? new Color(.78f, .78f, .78f) : c);
            }
    }

    /// <summary>
    /// Runs every tick. Extend returns at once when the lists are already full; BoardTools.Pump and
    /// BoardResync.Tick (the late joiner's extra-colour cells) run even when no manager exists.
    /// </summary>
    public override void Tick()
    {
        var m = Mgr;
        if (m != null) Extend(m);
        BoardTools.Pump();
        BoardResync.Tick();
    }

    /// <summary>
    /// Private game fields found by name through reflection. If a field is not found the FieldInfo
    /// is null, and every user checks for that.
    /// </summary>
    private static readonly FieldInfo F_Parent = AccessTools.Field(typeof(DrawingManager), "_chalkParent");
    private static readonly FieldInfo F_Board = AccessTools.Field(typeof(DrawingManager), "_currentActiveBoard");

    private int _pick = -1;

    /// <summary>
    /// Returns null when the field is missing, the manager is null, or reading it throws.
    /// </summary>
    internal static QuadPainterGPU CurrentBoard(DrawingManager m)
    {
        try { return F_Board != null && m != null ? F_Board.GetValue(m) as QuadPainterGPU : null; }
        catch { return null; }
    }

    /// <summary>
    /// _loadArmed is an unscaledTime deadline for the second click, and _loadArmedName says which
    /// saved row that click belongs to.
    /// </summary>
    private bool _savesOpen;
    private float _loadArmed;
    private string _loadArmedName;

    // The saved designs, opened from a small drawer above the palette.
    private void DrawSaves(DrawingManager m, Rect pal, float k)
    {
        // Only the first eight saves are listed.
        var names = BoardSaves.Names().Take(8).ToList();
        float b = 28 * k, gap = 8 * k;
        // The height always leaves room for at least one row, so the empty-list message fits. For
        // k = 1 with 3 names: 16 + 3·32 + 22 = 134.
        float hTall = gap * 2 + Mathf.Max(1, names.Count) * (b + 4 * k) + 22 * k;
        // The drawer sits 6k above the palette panel (already shifted) and has the same width.
        var box = new Rect(pal.x, pal.y - hTall - 6 * k, pal.width, hTall);
        GameSkin.Box(box, GameSkin.Cream, Mathf.RoundToInt(12 * k), 3);
        // Published for BoardTools; DrawHUD clears it again whenever the drawer is closed.
        BoardTools.PanelC = box;
        if (box.Contains(Event.current.mousePosition)) UiBlock.Hover = true;
        GUI.Label(new Rect(box.x + gap, box.y + gap - 2 * k, box.width - gap * 2, 20 * k),
            L.T("Saved boards (click twice to load)"),
            GameSkin.Text(Mathf.RoundToInt(12 * k), GameSkin.Line, true, TextAnchor.MiddleLeft));
        float y = box.y + gap + 20 * k;
        if (names.Count == 0)
            GUI.Label(new Rect(box.x + gap, y, box.width - gap * 2, b), L.T("Nothing saved yet."),
                GameSkin.Text(Mathf.RoundToInt(12 * k), GameSkin.Dim, false));
        foreach (var name in names)
        {
            // A row is armed only for the same name and before the deadline; clicking another name
            // moves the arm to that row.
            bool armed = _loadArmedName == name && Time.unscaledTime < _loadArmed;
            var row = new Rect(box.x + gap, y, box.width - gap * 2 - b - 4 * k, b);
            if (GameSkin.Button(row, armed ? L.T("Load? Click again") : name,
                    armed ? GameSkin.Green : GameSkin.Card, armed ? GameSkin.GreenHi : GameSkin.Field,
                    armed ? Color.white : GameSkin.Line, Mathf.RoundToInt(12 * k)))
            {
                if (armed)
                {
                    // The drawer is disarmed and closed before loading, so the next frame no
                    // longer shows it.
                    _loadArmed = 0; _savesOpen = false;
                    BoardSaves.Load(CurrentBoard(m), m, name);
                }
                else { _loadArmedName = name; _loadArmed = Time.unscaledTime + 3f; }
            }
            // Delete happens on a single click, with no confirmation step.
            if (GameSkin.Button(new Rect(row.xMax + 4 * k, y, b, b), "x",
                    GameSkin.Card, GameSkin.SalmonHi, GameSkin.Line, Mathf.RoundToInt(12 * k)))
                BoardSaves.Delete(name);
            y += b + 4 * k;
        }
    }

    /// <summary>
    /// Reads the field directly, without CurrentBoard's null and exception guards; DrawHUD calls it
    /// only with a non-null manager.
    /// </summary>
    private void ClearBoard(DrawingManager m)
    {
        var board = F_Board != null ? F_Board.GetValue(m) as QuadPainterGPU : null;
        if (board == null) { Game.Say("Step up to a board first.", 3.2f); return; }
        List<QuadPainterGPU> targets = new List<QuadPainterGPU> { board };
        try
        {
            // For a grid board, every other QuadPainterGPU under the same parent is wiped too. If
            // this lookup throws, only the board itself is wiped.
            if (board.isGrid && board.transform.parent != null)
                foreach (var other in board.transform.parent.GetComponentsInChildren<QuadPainterGPU>())
                    if (other != null && other != board) targets.Add(other);
        }
        catch { }
        BoardTools.Wipe(targets, m);
        Game.Say("Wiping the board...", 3.2f);
    }

    /// <summary>
    /// unscaledTime deadline for confirming Clear board.
    /// </summary>
    private float _armed;

    // The chalk counter's own rectangle, in GUI units.
    private bool ChalkRect(DrawingManager m, out Rect r)
    {
        // Left as default whenever false is returned, and DrawHUD then uses its fallback
        // rectangle.
        r = default;
        try
        {
            var parent = F_Parent != null ? F_Parent.GetValue(m) as Transform : null;
            // With fewer than six children the counter is treated as missing.
            if (parent == null || parent.childCount < 6) return false;
            bool any = false;
            // The ±1e9 starting values let the first active child set the bounds; the result is
            // the union of every active child's screen rectangle.
            float x0 = 1e9f, y0 = 1e9f, x1 = -1e9f, y1 = -1e9f;
            for (int i = 0; i < parent.childCount; i++)
            {
                var rt = parent.GetChild(i) as RectTransform;
                if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                if (!GameSkin.ScreenRect(rt, out var s)) continue;
                any = true;
                x0 = Mathf.Min(x0, s.xMin); y0 = Mathf.Min(y0, s.yMin);
                x1 = Mathf.Max(x1, s.xMax); y1 = Mathf.Max(y1, s.yMax);
            }
            if (!any) return false;
            r = Rect.MinMaxRect(x0, y0, x1, y1);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Lays out and draws both panels every GUI event, with every size scaled by k so the layout
    /// keeps its proportions at any resolution.
    /// </summary>
    public override void DrawHUD()
    {
        var m = Mgr;
        // While the board UI is inactive, or the palette has not been appended yet, all published
        // rectangles, the drag state and the text focus are reset, so BoardTools sees no panels.
        if (m == null || !m.IsActive || BaseCount < 0) { BoardTools.PanelC = BoardTools.GripB = BoardTools.GripA = BoardTools.PanelB = BoardTools.PanelA = default; _savesOpen = false; BoardTools.TextFocus = false; _drag = 0; BoardTools.PanelDrag = false; return; }
        // Scale relative to an 827-pixel-high screen; at 1080 high, k is about 1.306.
        float k = Screen.height / 827f;
        if (!ChalkRect(m, out var chalk))
            chalk = new Rect(Screen.width / 2f - 250 * k, Screen.height - 108 * k, 350 * k, 80 * k);

        // The colour panel sits near the bottom right corner, at least as wide as the chalk counter.
        float pad = 12 * k, gap = 5 * k;
        // At least as wide as the chalk counter plus 24k, and never under 300k.
        float width = Mathf.Max(chalk.width + 24 * k, 300 * k);
        // 12 columns with 11 gaps between them; for width 300 and k = 1, (300 - 24 - 55) / 12 ≈
        // 18.42.
        float cell = (width - pad * 2 - gap * 11) / 12;
        // 48 / 12 gives 4 rows.
        int rows = Mathf.CeilToInt(Palette.Length / 12f);
        float btnH = 30 * k;
        // Pads, plus 4 swatch rows minus the trailing gap, plus two button rows, a gap and 10k.
        // For the 300-wide example: 24 + 93.7 - 5 + 60 + 5 + 10 ≈ 187.7.
        float height = pad * 2 + rows * (cell + gap) - gap + btnH * 2 + gap + 10 * k;

        // Default spot: right edge at 87% of the screen width, bottom at 97.5% of its height.
        float x0 = Screen.width * .87f - width, y = Screen.height * .975f - height;
        // The Min runs after the Max, so on a narrow screen keeping the panel on screen beats the
        // 60% left limit.
        x0 = Mathf.Max(x0, Screen.width * .6f); x0 = Mathf.Min(x0, Screen.width - width - 4); y = Mathf.Min(y, Screen.height - height - 4);
        if (!_offLoaded) { _offLoaded = true; _palOff = ReadOff(PaletteOffset); _toolOff = ReadOff(ToolsOffset); }

        // The tool strip first, so the palette panel's mouse-block never hides its controls.
        var palDefault = new Rect(x0, y, width, height);
        // The unshifted rectangle also goes to DrawTools, so the tool strip is placed against the
        // palette's default spot and then moved only by its own offset.
        var palRect = Shift(palDefault, _palOff);
        DrawTools(m, palDefault, palRect, k, chalk);

        var panel = palRect;
        GameSkin.Box(panel, GameSkin.Cream, Mathf.RoundToInt(14 * k), 3);
        // Drawn after the panel box, so the grip's overlapping strip appears on top of it.
        Grip(palRect, 1, k, ref _palOff, PaletteOffset);
        if (panel.Contains(Event.current.mousePosition)) UiBlock.Hover = true;
        BoardTools.PanelA = panel;

        for (int i = 0; i < Palette.Length; i++)
        {
            // Column is i % 12 and row is i / 12; slot 13 sits in column 1, row 1.
            var r = new Rect(panel.x + pad + (i % 12) * (cell + gap), panel.y + pad + (i / 12) * (cell + gap), cell, cell);
            bool active = m.ChalkIndex == BaseCount + i;
            bool hot = r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                var col = Palette[i];
                int rad = Mathf.Max(4, Mathf.RoundToInt(6 * k));
                // The border is green when the swatch is selected, the line colour on hover, and
                // otherwise the swatch colour at 70%.
                var tex = GameSkin.Round(rad * 2 + 4, rad * 2 + 4, rad, col,
                    active ? GameSkin.Green : hot ? GameSkin.Line : new Color(col.r * .7f, col.g * .7f, col.b * .7f),
                    active ? 3 : 2);
                // A selected or hovered swatch is drawn 1 px larger on every side.
                GameSkin.Slice(tex, null, rad).Draw(active || hot ? new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2) : r, GUIContent.none, false, false, false, false);
            }
            // Swatches with grayscale above .6 get a dark tick and the rest a white one, so the
            // tick stays visible.
            if (active) GUI.Label(r, "✓", GameSkin.Text(Mathf.RoundToInt(14 * k), Palette[i].grayscale > .6f ? GameSkin.Line : Color.white, true, TextAnchor.MiddleCenter));
            // Picks on mouse-down and uses up the event, so no later control handles the same
            // click.
            if (hot && Event.current.type == EventType.MouseDown && Event.current.button == 0) { Pick(m, i); Event.current.Use(); }
        }

        // Eraser size + clear.
        bool armedHot = Time.unscaledTime < _armed;
        // Three equal buttons share the bottom row: small sponge, large sponge, clear.
        float bw = (panel.width - pad * 2 - gap * 2) / 3f;
        float by = panel.yMax - pad - btnH + 4 * k;
        var small = new Rect(panel.x + pad, by, bw, btnH);
        var big = new Rect(small.xMax + gap, by, bw, btnH);
        var clear = new Rect(big.xMax + gap, by, bw, btnH);
        // Both highlight states are read from the manager each frame, not kept here.
        bool eS = m.IsEraser && !m.IsBigEraser, eB = m.IsEraser && m.IsBigEraser;
        if (GameSkin.Button(small, L.T("Sponge S"), eS ? GameSkin.Green : GameSkin.Card,
                eS ? GameSkin.GreenHi : GameSkin.Field, eS ? Color.white : GameSkin.Line, Mathf.RoundToInt(13 * k)))
            try { m.SetEraser(false); } catch { }
        if (GameSkin.Button(big, L.T("Sponge L"), eB ? GameSkin.Green : GameSkin.Card,
                eB ? GameSkin.GreenHi : GameSkin.Field, eB ? Color.white : GameSkin.Line, Mathf.RoundToInt(13 * k)))
            try { m.SetEraser(true); } catch { }

        // The Save and Load halves sit one row above the bottom row.
        float ty = by - btnH - gap;
        var half = new Rect(panel.x + pad, ty, (panel.width - pad * 2 - gap) / 2f, btnH);
        var halfR = new Rect(half.xMax + gap, ty, half.width, btnH);
        if (GameSkin.Button(half, L.T("Save board"), GameSkin.Card, GameSkin.Field, GameSkin.Line,
                Mathf.RoundToInt(13 * k)))
            BoardSaves.Save(CurrentBoard(m), "");
        if (GameSkin.Button(halfR, L.T(_savesOpen ? "Load board  v" : "Load board  ^"),
                _savesOpen ? GameSkin.Green : GameSkin.Card, _savesOpen ? GameSkin.GreenHi : GameSkin.Field,
                _savesOpen ? Color.white : GameSkin.Line, Mathf.RoundToInt(13 * k)))
            _savesOpen = !_savesOpen;
        // When the drawer is closed, PanelC is cleared so its old area no longer counts as UI.
        if (_savesOpen) DrawSaves(m, panel, k); else BoardTools.PanelC = default;
        if (GameSkin.Button(clear, L.T(armedHot ? "Sure?" : "Clear board"),
                armedHot ? GameSkin.Salmon : GameSkin.Card, armedHot ? GameSkin.SalmonHi : GameSkin.Field,
                armedHot ? Color.white : GameSkin.Line, Mathf.RoundToInt(13 * k)))
        {
            // The second click inside the 3-second window clears; the first click only arms it.
            if (armedHot) { _armed = 0; ClearBoard(m); }
            else _armed = Time.unscaledTime + 3f;
        }
    }

    /// <summary>
    /// Places the tool strip to the left of the palette's default spot and handles tool, thickness,
    /// fill and text input, plus the drag and text previews.
    /// </summary>
    private void DrawTools(DrawingManager m, Rect palDefault, Rect pal, float k, Rect chalk)
    {
        var e = Event.current;
        float pad = 10 * k, gap = 5 * k, row = 30 * k;
        bool shape = BoardTools.Cur == BoardTools.Tool.Box || BoardTools.Cur == BoardTools.Tool.Oval;
        bool text = BoardTools.Cur == BoardTools.Tool.Text;
        // Two base rows (tools and thickness), plus a fill row for Box and Oval, plus two rows for
        // Text. With k = 1 and Text: 20 + 60 + 5 + 60 + 10 = 155.
        float h = pad * 2 + row * 2 + gap
                + (shape ? row + gap : 0)
                + (text ? row * 2 + gap * 2 : 0);
        var board = F_Board != null ? F_Board.GetValue(m) as QuadPainterGPU : null;

        // Placed left of the colour panel.
        float w = Mathf.Max(4, chalk.x - 30 * k);
        float x0 = palDefault.x + 4;                  // glued to the palette panel's left edge
        // The left edge is kept at least 300k left of the palette, so the strip is never narrower
        // than 300k, and never left of 4.
        w = Mathf.Max(4, Mathf.Min(w, x0 - 300 * k));
        float width = x0 - w;
        // The bottom edge sits 20k below the chalk counter, capped at the screen bottom.
        float check = Mathf.Min(Screen.height - 4, chalk.yMax + 20 * k);
        // At least tall enough for the rows, and at least the counter's height plus 44k.
        float stacked = Mathf.Max(h, chalk.height + 44 * k);
        var pan = new Rect(w, check - stacked, width, stacked);
        // This clamp runs before the offset; Shift then does its own clamping.
        if (pan.x < 4) pan.x = 4;
        pan = Shift(pan, _toolOff);
        GameSkin.Box(pan, GameSkin.Cream, Mathf.RoundToInt(14 * k), 3);
        Grip(pan, 2, k, ref _toolOff, ToolsOffset);
        BoardTools.PanelB = pan;
        if (pan.Contains(e.mousePosition)) UiBlock.Hover = true;

        // Centre the group inside whatever height the panel has.
        float top = pan.y + pad + (stacked - h) * .5f;
        // Tool buttons fill the panel width with even gaps.
        float cw = (width - pad * 2 - gap * 4) / 5f;
        for (int i = 0; i < 5; i++)
        {
            // No tool shows as active while the sponge is in use.
            bool active = (int)BoardTools.Cur == i && !m.IsEraser;
            var r = new Rect(pan.x + pad + i * (cw + gap), top, cw, row);
            if (GameSkin.Button(r, L.T(ToolNames[i]), active ? GameSkin.Green : GameSkin.Card,
                    active ? GameSkin.GreenHi : GameSkin.Field, active ? Color.white : GameSkin.Line,
                    Mathf.RoundToInt(12 * k)))
            {
                // Switching tools cancels any shape in progress, leaves sponge mode through
                // ButtonSetChalk(0), and drops focus from the text field.
                BoardTools.Cur = (BoardTools.Tool)i;
                BoardTools.Cancel();
                try { if (m.IsEraser) m.ButtonSetChalk(0); } catch { }
                GUI.FocusControl("");
            }
        }

        // Line thickness.
        top += row + gap;
        float lx = pan.x + pad;
        GUI.Label(new Rect(lx, top, 70 * k, row), L.T("Thickness"),
            GameSkin.Text(Mathf.RoundToInt(12 * k), GameSkin.Line, true, TextAnchor.MiddleLeft));
        // Four step buttons with three gaps fill the space after a 72k label. The same button
        // width is reused for the text-size row.
        float sliderX = pan.x + pad + 72 * k, sliderW = pan.width - pad * 2 - 72 * k - gap * 3;
        float bw = sliderW / 4f;
        for (int i = 0; i < 4; i++)
        {
            // WidthStep runs from 0 to 3 and is shown as 1 to 4.
            bool on = BoardTools.WidthStep == i;
            var r = new Rect(sliderX + i * (bw + gap), top, bw, row);
            if (GameSkin.Button(r, (i + 1).ToString(), on ? GameSkin.Green : GameSkin.Card,
                    on ? GameSkin.GreenHi : GameSkin.Field, on ? Color.white : GameSkin.Line,
                    Mathf.RoundToInt(13 * k))) BoardTools.WidthStep = i;
        }

        // Fill toggle for the shapes.
        top += row + gap;
        // The fill row, and the extra height it needs, exist only for Box and Oval.
        if (shape)
        {
            var fill = new Rect(pan.x + pad, top, pan.width - pad * 2, row);
            if (GameSkin.Button(fill, L.T(BoardTools.Fill ? "Filled: on" : "Filled: off"),
                    BoardTools.Fill ? GameSkin.Green : GameSkin.Card,
                    BoardTools.Fill ? GameSkin.GreenHi : GameSkin.Field,
                    BoardTools.Fill ? Color.white : GameSkin.Line, Mathf.RoundToInt(12 * k)))
                BoardTools.Fill = !BoardTools.Fill;
            top += row + gap;
        }

        // Text options.
        if (text)
        {
            var field = new Rect(pan.x + pad, top, pan.width - pad * 2, row);
            GameSkin.Box(field, GameSkin.Field, 9, 2);
            if (field.Contains(e.mousePosition)) UiBlock.Hover = true;
            // The typed text is drawn in the colour the pen would use on the current board.
            var fillC = BoardTools.PenColor(board);
            var style = new GUIStyle(GUI.skin.textField)
            {
                fontSize = Mathf.RoundToInt(15 * k), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft
            };
            // The backgrounds are cleared so only the rounded field box shows behind the text.
            style.normal.background = style.hover.background = style.focused.background =
                style.active.background = null;
            style.normal.textColor = style.focused.textColor = style.hover.textColor = style.active.textColor =
                fillC;
            style.padding = new RectOffset(0, 0, 0, 0);
            var tfr = new Rect(field.x + 10 * k, field.y + 2 * k, field.width - 20 * k, field.height - 4 * k);
            // A light pen colour (grayscale above .6) gets a dark backing inside the field so the
            // text stays readable.
            if (e.type == EventType.Repaint && fillC.grayscale > .6f)
                GameSkin.Box(new Rect(field.x + 3, field.y + 3, field.width - 6, field.height - 6),
                    new Color(.22f, .17f, .20f, 1f), 7, 0);
            // This name is what the focus check below compares against.
            GUI.SetNextControlName("tp_board_text");
            // Input is capped at 40 characters, and a null text is treated as empty.
            BoardTools.Text = GUI.TextField(tfr, BoardTools.Text ?? "", 40, style);
            // The placeholder is drawn only while the field is empty.
            if (BoardTools.Text.Length == 0 && e.type == EventType.Repaint)
                GUI.Label(tfr, L.T("Type, then click the board"), GameSkin.Text(Mathf.RoundToInt(13 * k),
                    GameSkin.Dim, false, TextAnchor.MiddleLeft, false, true));
            top += row + gap;
            GUI.Label(new Rect(pan.x + pad, top, 70 * k, row), L.T("Text size"),
                GameSkin.Text(Mathf.RoundToInt(12 * k), GameSkin.Line, true));
            // Button i sets TextStep to i, from S = 0 to XL = 3.
            string[] szLabels = { "S", "M", "L", "XL" };
            for (int i = 0; i < 4; i++)
            {
                bool on = BoardTools.TextStep == i;
                var r = new Rect(sliderX + i * (bw + gap), top, bw, row);
                if (GameSkin.Button(r, szLabels[i], on ? GameSkin.Green : GameSkin.Card,
                        on ? GameSkin.GreenHi : GameSkin.Field, on ? Color.white : GameSkin.Line,
                        Mathf.RoundToInt(13 * k))) BoardTools.TextStep = i;
            }
        }

        // Release the text field as soon as another tool takes over, or the keys never return.
        if (e.type == EventType.Layout || e.type == EventType.Repaint)
            BoardTools.TextFocus = text && GUI.GetNameOfFocusedControl() == "tp_board_text";
        // Any click outside both panels (the palette in its shifted place) takes keyboard focus
        // away from the text field.
        if (e.type == EventType.MouseDown && !pan.Contains(e.mousePosition) && !pal.Contains(e.mousePosition))
            GUI.FocusControl("");

        // Preview: the shape you are dragging, per your settings, so what you see is what lands.
        if (BoardTools.Dragging && e.type == EventType.Repaint)
        {
            // The drag start is stored in screen coordinates, which start at the bottom, so y is
            // flipped into GUI space like the live mouse position.
            var s0 = new Vector2(BoardTools.DragScreenStart.x, Screen.height - BoardTools.DragScreenStart.y);
            var s1 = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            var pts = BoardTools.ShapePoints(BoardTools.Cur, s0, s1);
            // Alpha is fixed at .9 whatever the pen colour; the GUI colour is restored after the
            // loop.
            var pc = BoardTools.DragColor(m); pc.a = .9f;
            var prev = GUI.color; GUI.color = pc;
            for (int i = 1; i < pts.Count; i++)
            {
                float dist = (pts[i] - pts[i - 1]).magnitude;
                // Dots are at most 4 px apart; a 10 px segment gives 3 steps, so 4 dots about 3.3
                // px apart, each a 3x3 square.
                int steps = Mathf.Max(1, Mathf.CeilToInt(dist / 4));
                for (int s = 0; s <= steps; s++)
                {
                    var p = Vector2.Lerp(pts[i - 1], pts[i], s / (float)steps);
                    GUI.DrawTexture(new Rect(p.x - 1.5f, p.y - 1.5f, 3, 3), Texture2D.whiteTexture);
                }
            }
            GUI.color = prev;
        }

        // The text preview follows the cursor only when the cursor is not over a panel.
        if (text && BoardTools.Text.Length > 0 && !BoardTools.OverPanel() && e.type == EventType.Repaint)
        {
            var mp = e.mousePosition;
            var tc = BoardTools.PenColor(board);
            // A translucent black copy drawn 1 px down and to the right acts as a shadow for the
            // coloured label drawn next.
            var prevStyle = GameSkin.Text(Mathf.RoundToInt(16 * k), new Color(0, 0, 0, .55f), true);
            GUI.Label(new Rect(mp.x + 15, mp.y - 22, 400, 24), BoardTools.Text, prevStyle);
            GUI.Label(new Rect(mp.x + 14, mp.y - 23, 400, 24), BoardTools.Text,
                GameSkin.Text(Mathf.RoundToInt(16 * k), tc, true));
        }
    }

    /// <summary>
    /// ButtonSetChalk(0) runs first, and any exception from it is ignored; ChalkIndex is then set
    /// to the extended slot.
    /// </summary>
    private static void Pick(DrawingManager m, int i)
    {
        try { m.ButtonSetChalk(0); } catch { }
        m.ChalkIndex = BaseCount + i;
    }
}

/// <summary>
/// Extended indices always report chalk as present. While BaseCount is unknown, the game's own
/// result stands.
/// </summary>
[HarmonyPatch(typeof(DrawingManager), "IsHaveChalk")]
internal static class BoardHaveChalkPatch
{
    private static void Postfix(DrawingManager __instance, ref bool __result)
    {
        // Extended colours never run out.
        if (BoardFeature.BaseCount >= 0 && __instance.ChalkIndex >= BoardFeature.BaseCount) __result = true;
    }
}

// Extended colours use up no chalk.
[HarmonyPatch(typeof(DrawingManager), "ReduceChalk")]
internal static class BoardReducePatch
{
    /// <summary>
    /// Returning false skips the game's ReduceChalk for extended indices. Base colours, and every
    /// index while BaseCount is still -1, run the game's own method.
    /// </summary>
    private static bool Prefix(DrawingManager __instance)
        => !(BoardFeature.BaseCount >= 0 && __instance.ChalkIndex >= BoardFeature.BaseCount);
}
