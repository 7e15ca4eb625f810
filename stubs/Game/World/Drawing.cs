// Stand-in for the game's chalk boards (not the game's code): DrawingManager (board mode, the brush
// colours, the chosen chalk or eraser, the chalk counter fed by the inventory) and QuadPainterGPU
// (a board as a grid of colour cells, PaintColors, painted by FillTheBlanks and carried to the other
// players by FillTheBlanksRPC; a player who comes later gets the host's grid through GetQuadImage).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;

/// <summary>One column of a board's grid: colour index + 1 per cell, 0 = blank.</summary>
[Serializable]
public struct IntList
{
    public List<int> Ints;
}

public class DrawingManager : MonoSingleton<DrawingManager>
{
    private static readonly ShopItemType[] ChalkItems =
    {
        ShopItemType.ChalkWhite, ShopItemType.ChalkRed, ShopItemType.ChalkYellow,
        ShopItemType.ChalkGreen, ShopItemType.ChalkBlue, ShopItemType.ChalkPink
    };

    /// <summary>Chalk colours on a blackboard (one per chalk item).</summary>
    public List<Color> BrushColors = new List<Color>
    {
        Color.white, new Color(0.93f, 0.33f, 0.31f), new Color(0.98f, 0.85f, 0.35f),
        new Color(0.45f, 0.8f, 0.45f), new Color(0.4f, 0.6f, 0.95f), new Color(0.96f, 0.6f, 0.78f)
    };

    /// <summary>The same chalks on a whiteboard (white shows dark).</summary>
    public List<Color> WhiteBrushColors = new List<Color>
    {
        new Color(0.15f, 0.15f, 0.15f), new Color(0.85f, 0.2f, 0.2f), new Color(0.85f, 0.65f, 0.1f),
        new Color(0.2f, 0.6f, 0.25f), new Color(0.2f, 0.35f, 0.8f), new Color(0.85f, 0.4f, 0.6f)
    };

    public List<QuadPainterGPU> QuadPainterGPUS = new List<QuadPainterGPU>();

    /// <summary>The chalk in hand (index into BrushColors).</summary>
    public int ChalkIndex;
    public bool IsEraser;
    public bool IsBigEraser;
    /// <summary>Radius of the big eraser in cells.</summary>
    public int BigEraser = 6;
    /// <summary>True while the player stands at a board in board mode.</summary>
    public bool IsActive;

    // The chalk counter: one UI slot per chalk with its count.
    private Transform _chalkParent;
    private QuadPainterGPU _currentActiveBoard;
    private readonly List<TextMeshProUGUI> _chalkTexts = new List<TextMeshProUGUI>();
    private GameObject _ui;

    protected override void Awake()
    {
        base.Awake();
        foreach (var q in FindObjectsOfType<QuadPainterGPU>())
            if (!QuadPainterGPUS.Contains(q)) QuadPainterGPUS.Add(q);

        // The chalk counter: a screen canvas of its own at the bottom of the screen.
        _ui = new GameObject("DrawingUI", typeof(RectTransform));
        _ui.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var counter = new GameObject("ChalkCounter", typeof(RectTransform));
        counter.transform.SetParent(_ui.transform, false);
        ((RectTransform)counter.transform).anchoredPosition = new Vector2(0f, -470f);
        ((RectTransform)counter.transform).sizeDelta = new Vector2(380f, 80f);
        _chalkParent = counter.transform;
        for (int i = 0; i < ChalkItems.Length; i++)
        {
            var slot = new GameObject("Chalk_" + ChalkItems[i], typeof(RectTransform));
            slot.transform.SetParent(_chalkParent, false);
            var rt = (RectTransform)slot.transform;
            rt.sizeDelta = new Vector2(50f, 60f);
            rt.anchoredPosition = new Vector2(-150f + i * 60f, 0f);
            var label = new GameObject("Count", typeof(RectTransform));
            label.transform.SetParent(slot.transform, false);
            _chalkTexts.Add(label.AddComponent<TextMeshProUGUI>());
        }
        counter.SetActive(false);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (_ui != null) Destroy(_ui);
    }

    public Color GetColor(int index, bool isWhiteBoard)
    {
        List<Color> list = isWhiteBoard ? WhiteBrushColors : BrushColors;
        return list[index];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ShopItemType ChalkIndexToItemType(int index)
    {
        return ChalkItems[index];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsHaveChalk()
    {
        if (IsEraser) return false;
        var inv = MonoSingleton<InventoryManager>.I;
        return inv != null && inv.GetItemCount(ChalkIndexToItemType(ChalkIndex)) > 0;
    }

    /// <summary>Uses up one piece of the chalk in hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReduceChalk()
    {
        var inv = MonoSingleton<InventoryManager>.I;
        if (inv != null) inv.DecreaseItemCount(ChalkIndexToItemType(ChalkIndex));
        RefreshCounter();
    }

    /// <summary>Takes the eraser (big or small).</summary>
    public void SetEraser(bool isBig)
    {
        IsEraser = true;
        IsBigEraser = isBig;
    }

    /// <summary>Takes a chalk from the counter.</summary>
    public void ButtonSetChalk(int index)
    {
        IsEraser = false;
        IsBigEraser = false;
        ChalkIndex = index;
    }

    internal QuadPainterGPU CurrentBoard => _currentActiveBoard;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var input = MonoSingleton<InputManager>.I;
        var me = StandInWorld.LocalPlayer;
        if (input == null || me == null) return;
        QuadPainterGPUS.RemoveAll(q => q == null);

        if (IsActive)
        {
            bool away = _currentActiveBoard == null || Vector3.Distance(me.transform.position, _currentActiveBoard.transform.position) > 6f;
            if (away || input.KeyDown(InputManager.BoardKey) || Input.GetKeyDown(KeyCode.Escape)) SetActive(null);
            else
            {
                // Number keys pick a chalk, 0 the eraser (Shift+0 the big one).
                for (int i = 0; i < ChalkItems.Length; i++)
                    if (input.KeyDown(KeyCode.Alpha1 + i)) ButtonSetChalk(i);
                if (input.KeyDown(KeyCode.Alpha0)) SetEraser(Input.GetKey(KeyCode.LeftShift));
                // A stroke started on the board with a chalk in hand uses up one piece.
                Vector2 uv;
                if (input.IsMouseButton0Down && IsHaveChalk() && _currentActiveBoard.MouseUV(out uv)) ReduceChalk();
                RefreshCounter();
            }
            return;
        }
        if (!input.KeyDown(InputManager.BoardKey)) return;
        QuadPainterGPU best = null;
        float bestD = 4f;
        foreach (var q in QuadPainterGPUS)
        {
            float d = Vector3.Distance(me.transform.position, q.transform.position);
            if (d < bestD) { bestD = d; best = q; }
        }
        if (best != null) SetActive(best);
    }

    private void SetActive(QuadPainterGPU board)
    {
        _currentActiveBoard = board;
        IsActive = board != null;
        if (_chalkParent != null) _chalkParent.gameObject.SetActive(IsActive);
        RefreshCounter();
        Engine.Print("[notice] " + (IsActive ? "Board mode: hold the mouse button on the board to draw (1-6 chalk, 0 eraser, B leaves)." : "Board mode left."));
    }

    private void RefreshCounter()
    {
        var inv = MonoSingleton<InventoryManager>.I;
        for (int i = 0; i < _chalkTexts.Count; i++)
            if (_chalkTexts[i] != null) _chalkTexts[i].text = (inv != null ? inv.GetItemCount(ChalkItems[i]) : 0).ToString();
    }
}

/// <summary>A board: a grid of colour cells painted along the strokes.</summary>
public class QuadPainterGPU : NetworkBehaviour
{
    public Vector2Int gridSize = new Vector2Int(256, 160);
    public int textureWidth = 1024;
    public int textureHeight = 640;
    /// <summary>True for a board made of several quads under one parent.</summary>
    public bool isGrid;
    public bool IsWhiteBoard;
    /// <summary>The cells by column, each column running up in y.</summary>
    public IntList[] PaintColors;

    // The last point of the stroke in progress (x &lt; 0: none).
    private Vector2 previousUV = new Vector2(-1f, -1f);

    public bool IsActive
    {
        get
        {
            var m = MonoSingleton<DrawingManager>.I;
            if (m == null || !m.IsActive || m.CurrentBoard == null) return false;
            return m.CurrentBoard == this || (isGrid && m.CurrentBoard.transform.parent == transform.parent);
        }
    }

    /// <summary>Makes a board under a prop: the quad with its collider on the Drawing layer.</summary>
    internal static QuadPainterGPU Build(GameObject prop, string name, Vector2Int cells, bool white)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prop.transform, false);
        go.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        go.layer = LayerMask.NameToLayer("Drawing");
        // A quad mesh with a mesh collider: only a mesh collider gives RaycastHit.textureCoord.
        float h = (float)cells.y / cells.x;
        var mesh = new Mesh
        {
            vertices = new[] { new Vector3(-1f, -h, 0f), new Vector3(1f, -h, 0f), new Vector3(1f, h, 0f), new Vector3(-1f, h, 0f) },
            uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) },
            triangles = new[] { 0, 2, 1, 0, 3, 2 }
        };
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshCollider>().sharedMesh = mesh;
        var q = go.AddComponent<QuadPainterGPU>();
        q.gridSize = cells;
        q.IsWhiteBoard = white;
        q.Clear();
        return q;
    }

    internal void Clear()
    {
        PaintColors = new IntList[gridSize.x];
        for (int x = 0; x < gridSize.x; x++)
        {
            var col = new List<int>(gridSize.y);
            for (int y = 0; y < gridSize.y; y++) col.Add(0);
            PaintColors[x] = new IntList { Ints = col };
        }
    }

    /// <summary>The board point under the mouse, if the mouse is over this board.</summary>
    internal bool MouseUV(out Vector2 uv)
    {
        uv = default(Vector2);
        var click = MonoSingleton<ClickManager>.I;
        if (click == null) return false;
        Ray ray = click.GetMousePosRay().Item1;
        RaycastHit hit;
        if (!Physics.Raycast(ray, out hit, float.PositiveInfinity, 1 << LayerMask.NameToLayer("Drawing")) || hit.collider.gameObject != gameObject)
            return false;
        uv = hit.textureCoord;
        return true;
    }

    private void Start()
    {
        // A player who comes into a running session asks the host for the board once.
        if (isClient && !isHost) RequestBoardRPC();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!IsActive) return;
        var m = MonoSingleton<DrawingManager>.I;
        var input = MonoSingleton<InputManager>.I;
        if (m == null || input == null) return;
        bool erasing = m.IsEraser;
        if (!erasing && !m.IsHaveChalk()) return;
        if (input.IsMouseButton0Up) { previousUV = new Vector2(-1f, -1f); return; }
        if (!input.IsMouseButton0) return;
        Vector2 uv;
        if (!MouseUV(out uv)) return;
        bool start = previousUV.x < 0f;
        Vector2 prev = start ? uv : previousUV;
        FillTheBlanksRPC(uv, prev, m.ChalkIndex, erasing, m.IsBigEraser);
        previousUV = uv;
    }

    /// <summary>Paints (or erases) the cells along the segment from prevUV to uv.</summary>
    private void FillTheBlanks(Vector2 uv, Vector2 prevUV, int colIndex, bool isErase, bool isBigEraser, bool isMine)
    {
        if (PaintColors == null || PaintColors.Length != gridSize.x) Clear();
        int value = isErase ? 0 : colIndex + 1;
        int radius = isErase ? (isBigEraser ? Mathf.Max(1, MonoSingleton<DrawingManager>.HasInstance ? DrawingManager.I.BigEraser : 6) : 1) : 0;
        Vector2 a = new Vector2(prevUV.x * gridSize.x, prevUV.y * gridSize.y);
        Vector2 b = new Vector2(uv.x * gridSize.x, uv.y * gridSize.y);
        int steps = Mathf.Max(1, Mathf.CeilToInt((b - a).magnitude));
        for (int i = 0; i <= steps; i++)
        {
            Vector2 p = Vector2.Lerp(a, b, (float)i / steps);
            int cx = Mathf.Clamp(Mathf.FloorToInt(p.x), 0, gridSize.x - 1);
            int cy = Mathf.Clamp(Mathf.FloorToInt(p.y), 0, gridSize.y - 1);
            for (int dx = -radius; dx <= radius; dx++)
                for (int dy = -radius; dy <= radius; dy++)
                {
                    int x = cx + dx, y = cy + dy;
                    if (x < 0 || y < 0 || x >= gridSize.x || y >= gridSize.y) continue;
                    PaintColors[x].Ints[y] = value;
                }
        }
    }

    /// <summary>A stroke segment for every player (the caller paints it at once too).</summary>
    [ObserversRpc(requireServer: false, runLocally: true)]
    public void FillTheBlanksRPC(Vector2 uv, Vector2 prevUV, int colIndex, bool isErase, bool isBigEraser, RPCInfo rpcInfo = default(RPCInfo))
    {
        SendRpc(nameof(FillTheBlanksRPC), 2, uv, prevUV, colIndex, isErase, isBigEraser);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void FillTheBlanksRPC_Original_2(Vector2 uv, Vector2 prevUV, int colIndex, bool isErase, bool isBigEraser, RPCInfo rpcInfo)
    {
        FillTheBlanks(uv, prevUV, colIndex, isErase, isBigEraser, false);
    }

    // ---- the board for a player who comes later ---------------------------------------------

    [ServerRpc(requireOwnership: false)]
    internal void RequestBoardRPC(RPCInfo info = default(RPCInfo))
    {
        SendRpc(nameof(RequestBoardRPC), 3);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RequestBoardRPC_Original_3(RPCInfo info)
    {
        if (PaintColors == null) Clear();
        SendBoardRPC(info.sender, PaintColors);
    }

    /// <summary>The host sends its grid to one player.</summary>
    [TargetRpc]
    internal void SendBoardRPC(PlayerID target, IntList[] paintedColors, RPCInfo info = default(RPCInfo))
    {
        SendTargetRpc(target, nameof(SendBoardRPC), 4, paintedColors);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SendBoardRPC_Original_4(IntList[] paintedColors, RPCInfo info)
    {
        GetQuadImage(paintedColors);
    }

    /// <summary>Takes a whole grid (the host's) as this board's picture.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetQuadImage(IntList[] paintedColors)
    {
        if (paintedColors == null) return;
        Clear();
        for (int x = 0; x < gridSize.x && x < paintedColors.Length; x++)
        {
            List<int> src = paintedColors[x].Ints;
            if (src == null) continue;
            for (int y = 0; y < gridSize.y && y < src.Count; y++) PaintColors[x].Ints[y] = src[y];
        }
    }
}
