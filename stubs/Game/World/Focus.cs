// Stand-in for the game's focus spots (not the game's code): FocusAreaController (a trigger box
// where a player can sit down to study, with its settings and sit point), FocusAreaSettings and
// PlayerFocusController (the areas the body stands in, the focus key, IsFocus).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum FocusActivity
{
    Study,
    Read,
    Yoga
}

/// <summary>What can be done at a focus spot.</summary>
public class FocusAreaSettings : ScriptableObject
{
    private List<FocusActivity> _focusTypes = new List<FocusActivity>();

    internal List<FocusActivity> FocusTypes => _focusTypes;
}

/// <summary>A spot where the player can sit down and focus; its BoxCollider is the trigger.</summary>
public class FocusAreaController : MonoBehaviour
{
    // Which spot this is.
    public int ID;
    private FocusAreaSettings _focusAreaSettings;
    // Where the body sits.
    private Transform _playerPoint;
    // The body is held at the sit point while focusing.
    private bool _isLockedPos;
    private bool _isChangeLayerRoot;

    private static int _nextId = 1;

    public bool IsYogaOrIsland => _focusAreaSettings != null && _focusAreaSettings.FocusTypes.Contains(FocusActivity.Yoga);
    public bool IsClassroom => false;

    internal Transform PlayerPoint => _playerPoint;
    internal bool IsLockedPos => _isLockedPos;

    /// <summary>Makes a focus spot under a prop, with its trigger box and sit point.</summary>
    internal static FocusAreaController Build(GameObject prop, string name, Vector3 localPos, params FocusActivity[] types)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prop.transform, false);
        go.transform.localPosition = localPos;
        var col = go.AddComponent<BoxCollider>();
        col.isTrigger = true;
        col.size = new Vector3(2f, 2f, 2f);
        col.center = new Vector3(0f, 1f, 0f);
        var point = new GameObject("PlayerPoint");
        point.transform.SetParent(prop.transform, false);
        point.transform.localPosition = new Vector3(0f, 0.45f, 0f);
        var fc = go.AddComponent<FocusAreaController>();
        fc.ID = _nextId++;
        fc._focusAreaSettings = ScriptableObject.CreateInstance<FocusAreaSettings>();
        fc._focusAreaSettings.FocusTypes.AddRange(types);
        fc._playerPoint = point.transform;
        fc._isLockedPos = true;
        return fc;
    }

    /// <summary>Whether a body standing at this point is inside the trigger.</summary>
    internal bool Contains(Vector3 p)
    {
        var col = GetComponent<BoxCollider>();
        if (col == null || !col.enabled) return false;
        Bounds b = col.bounds;
        // The body's capsule reaches a little further than its centre.
        b.Expand(0.6f);
        return b.Contains(p + Vector3.up * 0.5f);
    }
}

/// <summary>The body's focus: the spots it stands in, sitting down with the focus key, IsFocus.</summary>
public class PlayerFocusController : MonoBehaviour
{
    /// <summary>The focus spots the body stands in (the trigger boxes it entered).</summary>
    public List<FocusAreaController> FocusAreaControllers = new List<FocusAreaController>();

    /// <summary>The spot picked for the focus selector.</summary>
    public FocusAreaController CurrentFocusAreaController { get; private set; }

    // The spot the body sits at while focusing.
    private FocusAreaController _activeFocusAreaController;

    /// <summary>True while the body sits at a spot and focuses.</summary>
    public bool IsFocus { get; private set; }

    /// <summary>True while the choice of what to do at the spot is open.</summary>
    public bool IsSelectorOpened { get; private set; }

    private bool _remote;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var pc = GetComponent<PlayerController>();
        if (pc == null || !pc.IsLocalBody) return;
        Vector3 me = transform.position;

        // Trigger enter and exit.
        foreach (FocusAreaController a in FindObjectsOfType<FocusAreaController>())
        {
            if (a == null) continue;
            bool inside = a.Contains(me);
            if (inside && !FocusAreaControllers.Contains(a)) FocusAreaControllers.Add(a);
        }
        FocusAreaControllers.RemoveAll(a => a == null || (!a.Contains(me) && a != _activeFocusAreaController));

        var input = MonoSingleton<InputManager>.I;
        bool key = input != null && input.IsFocusKeyDown;
        if (IsFocus)
        {
            if (key || Input.GetKeyDown(KeyCode.Escape)) StopFocus();
            else if (_activeFocusAreaController != null && _activeFocusAreaController.IsLockedPos && _activeFocusAreaController.PlayerPoint != null)
                transform.position = _activeFocusAreaController.PlayerPoint.position;
            return;
        }
        if (!key) return;

        // The nearest spot in reach opens the selector; its first activity is taken.
        FocusAreaController best = null;
        float bestD = float.MaxValue;
        foreach (FocusAreaController a in FocusAreaControllers)
        {
            if (a == null) continue;
            float d = (a.transform.position - me).sqrMagnitude;
            if (d < bestD) { bestD = d; best = a; }
        }
        if (best == null) return;
        CurrentFocusAreaController = best;
        IsSelectorOpened = true;
        StartFocus(best);
    }

    private void StartFocus(FocusAreaController area)
    {
        IsSelectorOpened = false;
        _activeFocusAreaController = area;
        IsFocus = true;
        if (area.IsLockedPos && area.PlayerPoint != null) transform.position = area.PlayerPoint.position;
        UnityEngine.StandIn.Engine.Print("[notice] You sit down at " + area.name + " and focus.");
    }

    private void StopFocus()
    {
        IsFocus = false;
        _activeFocusAreaController = null;
        CurrentFocusAreaController = null;
        IsSelectorOpened = false;
        UnityEngine.StandIn.Engine.Print("[notice] You stand up.");
    }

    /// <summary>Another player's focus, as their client reports it.</summary>
    internal void SetRemoteFocus(bool on)
    {
        _remote = true;
        IsFocus = on;
    }
}
