// Stand-in for the game's fishing (not the game's code): FishingManager takes the rod out with its
// key, casts while mouse button 0 is held (the aim sways, the release throws) and checks for water
// with a ray, waits for a bite, raises the alert (FishingController) that a click answers, then
// runs the mini game: a fish icon circles and each click inside the click zone wins a round; the
// last round wants quick clicks. Every bite uses one bait. The mouse button is read only through
// InputManager.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.StandIn;

public enum FishingState
{
    None,
    Cast,
    Bait,
    Fish
}

/// <summary>The rod's float: shows the bite alert.</summary>
public class FishingController : MonoBehaviour
{
    private bool _alert;

    public bool GetAlert()
    {
        return _alert;
    }

    internal void SetAlert(bool on)
    {
        _alert = on;
    }
}

public class FishingManager : MonoSingleton<FishingManager>
{
    private static readonly string[] FishNames = { "Carp", "Trout", "Perch", "Pike", "Goldfish" };

    /// <summary>The rod is out.</summary>
    public bool IsActive;
    /// <summary>A caught fish is being shown.</summary>
    public bool IsFishShow;
    public FishingState FishingState = FishingState.None;
    public FishingController FishingCont;

    // Mini game rounds left (1 = the last, quick-click round).
    private int _counter;
    private RectTransform _fishIcon;
    private RectTransform _clickZone;
    // Width of the click zone in degrees, from the zone's angle onwards.
    private float _clickZoneDegree = 40f;
    // The aim's offset from the body (body space: x sideways, z forward).
    private Vector3 _castSway;
    // Whether the aim is over water.
    private bool _isWater;
    // Bait of each kind.
    private List<int> _baitCounts = new List<int> { 5, 3 };
    // Seconds the bite alert stays up.
    private float _catchWait = 1.5f;

    private float _castStart;
    private float _biteAt;
    private float _alertUntil;
    private float _showUntil;
    private float _iconAngle;
    private float _miniUntil;
    private int _misses;
    private int _clicks;
    private Vector3 _bobber;

    private const int Rounds = 3;
    private const int LastRoundClicks = 8;

    protected override void Awake()
    {
        base.Awake();
        var ui = new GameObject("FishingUI");
        ui.transform.SetParent(transform, false);
        ui.AddComponent<Canvas>();
        _clickZone = NewRect(ui, "ClickZone");
        _fishIcon = NewRect(ui, "FishIcon");
        var rod = new GameObject("FishingRod");
        rod.transform.SetParent(transform, false);
        FishingCont = rod.AddComponent<FishingController>();
    }

    private static RectTransform NewRect(GameObject parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return (RectTransform)go.transform;
    }

    private static Transform Body()
    {
        var pc = StandInWorld.LocalPlayer;
        return pc != null ? pc.transform : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var input = MonoSingleton<InputManager>.I;
        Transform body = Body();
        if (input == null || body == null) return;
        float now = Time.time;

        if (input.KeyDown(InputManager.FishingKey))
        {
            IsActive = !IsActive;
            Reset();
            Engine.Print("[notice] " + (IsActive ? "Fishing rod out. Hold the mouse button to cast." : "Fishing rod put away."));
        }
        if (!IsActive) return;
        if (IsFishShow && now >= _showUntil) IsFishShow = false;

        switch (FishingState)
        {
            case FishingState.None:
                if (input.IsMouseButton0Down && !IsFishShow)
                {
                    if (BaitLeft() <= 0)
                    {
                        Engine.Print("[notice] No bait left.");
                        break;
                    }
                    FishingState = FishingState.Cast;
                    _castStart = now;
                    Aim(now);
                }
                break;
            case FishingState.Cast:
                // The release throws with the aim as it stands.
                if (input.IsMouseButton0Up) CastFishingRod();
                else Aim(now);
                break;
            case FishingState.Bait:
                if (!FishingCont.GetAlert())
                {
                    if (now >= _biteAt)
                    {
                        FishingCont.SetAlert(true);
                        _alertUntil = now + _catchWait;
                        Engine.Print("[sound] fishing_bite");
                    }
                    else if (input.IsMouseButton0Down)
                    {
                        FishingState = FishingState.None;
                        Engine.Print("[notice] You reel the line in.");
                    }
                }
                else if (input.IsMouseButton0Down) StartMiniGame();
                else if (now > _alertUntil)
                {
                    FishingCont.SetAlert(false);
                    FishingState = FishingState.None;
                    Engine.Print("[notice] The fish got away.");
                }
                break;
            case FishingState.Fish:
                _iconAngle = Mathf.Repeat(_iconAngle + 180f * Time.deltaTime, 360f);
                _fishIcon.localRotation = Quaternion.Euler(0f, 0f, _iconAngle);
                if (input.IsMouseButton0Down) FishMiniGameClick();
                if (FishingState == FishingState.Fish && now > _miniUntil) Escape();
                break;
        }
    }

    // While the button is held the throw grows longer and the aim swings sideways.
    private void Aim(float now)
    {
        float hold = now - _castStart;
        _castSway = new Vector3(Mathf.Sin(hold * 3f) * 1.5f, 0f, 3f + Mathf.Min(hold, 1.5f) * 6f);
        _isWater = CastingRay();
    }

    /// <summary>Whether the water is under the aim (a ray down onto the Water layer).</summary>
    private bool CastingRay()
    {
        Transform body = Body();
        if (body == null) return false;
        Vector3 aim = body.position + Quaternion.Euler(0f, body.eulerAngles.y, 0f) * _castSway;
        _bobber = aim;
        RaycastHit hit;
        return Physics.Raycast(aim + Vector3.up * 5f, Vector3.down, out hit, 10f, 1 << LayerMask.NameToLayer("Water"));
    }

    /// <summary>Throws the line where the aim is; on water the float waits for a bite.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CastFishingRod()
    {
        if (_isWater)
        {
            FishingState = FishingState.Bait;
            _biteAt = Time.time + Random.Range(2f, 5f);
            FishingCont.SetAlert(false);
            Engine.Print("[sound] fishing_cast");
        }
        else
        {
            FishingState = FishingState.None;
            Engine.Print("[notice] That is not water.");
        }
    }

    /// <summary>The bite was answered: one bait is used and the mini game starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartMiniGame()
    {
        for (int i = 0; i < _baitCounts.Count; i++)
        {
            if (_baitCounts[i] <= 0) continue;
            _baitCounts[i]--;
            break;
        }
        FishingCont.SetAlert(false);
        FishingState = FishingState.Fish;
        _counter = Rounds;
        _misses = 0;
        _clicks = 0;
        _miniUntil = Time.time + 20f;
        NewZone();
    }

    /// <summary>One click in the mini game.</summary>
    public void FishMiniGameClick()
    {
        if (FishingState != FishingState.Fish || _counter <= 0) return;
        if (_counter == 1)
        {
            // The last round: enough clicks in time land the fish.
            if (++_clicks >= LastRoundClicks) Catch();
            return;
        }
        float zone = _clickZone.rotation.eulerAngles.z;
        float icon = _fishIcon.rotation.eulerAngles.z;
        if (Mathf.Abs(Mathf.DeltaAngle(icon, zone + _clickZoneDegree * 0.5f)) <= _clickZoneDegree * 0.5f)
        {
            _counter--;
            NewZone();
            if (_counter == 1)
            {
                _clicks = 0;
                _miniUntil = Time.time + 3f;
            }
        }
        else if (++_misses >= 3) Escape();
    }

    private void NewZone()
    {
        _clickZone.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
    }

    private void Catch()
    {
        string fish = FishNames[Random.Range(0, FishNames.Length)];
        _counter = 0;
        FishingState = FishingState.None;
        IsFishShow = true;
        _showUntil = Time.time + 2f;
        Engine.Print("[notice] You caught a " + fish + "!");
        var inv = MonoSingleton<InventoryManager>.I;
        if (inv != null) inv.AddItem(ShopItemType.Fish, 1);
        var tasks = MonoSingleton<TaskManager>.I;
        if (tasks != null) tasks.OnFishCaught();
    }

    private void Escape()
    {
        _counter = 0;
        FishingState = FishingState.None;
        Engine.Print("[notice] The fish escaped.");
    }

    private void Reset()
    {
        FishingState = FishingState.None;
        _counter = 0;
        IsFishShow = false;
        if (FishingCont != null) FishingCont.SetAlert(false);
    }

    private int BaitLeft()
    {
        int n = 0;
        foreach (int c in _baitCounts) if (c > 0) n += c;
        return n;
    }
}
