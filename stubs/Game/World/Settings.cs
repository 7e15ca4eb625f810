// Stand-in for the game's settings asset and input front (not the game's code): GameSettings
// (walk/run speed and camera zoom in private fields), InputManager (the mouse button and keys the
// game reads, each through one getter), ClickManager (the mouse ray) and TaskManager (the fishing
// task popup that holds the next cast).
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.StandIn;

public class GameSettings : ScriptableSingleton<GameSettings>
{
    // Metres per second.
    private float _walkSpeed = 2.5f;
    private float _runSpeed = 5f;
    // Camera distance range in metres and metres per wheel notch.
    private float _zoomMin = 2f;
    private float _zoomMax = 10f;
    private float _zoomSpeed = 1f;

    internal float WalkSpeed => _walkSpeed;
    internal float RunSpeed => _runSpeed;
    internal float ZoomMin => _zoomMin;
    internal float ZoomMax => _zoomMax;
    internal float ZoomSpeed => _zoomSpeed;
}

/// <summary>The game's input: everything it reads about the mouse button and its keys goes through here.</summary>
public class InputManager : MonoSingleton<InputManager>
{
    // The game's keys.
    internal const KeyCode FocusKey = KeyCode.F;
    internal const KeyCode FishingKey = KeyCode.R;
    internal const KeyCode BoardKey = KeyCode.B;
    internal const KeyCode CustomizeKey = KeyCode.C;
    internal const KeyCode BubbleGumKey = KeyCode.G;

    public bool IsMouseButton0Down
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Input.GetMouseButtonDown(0) && !StandInWorld.IsTyping(); }
    }

    public bool IsMouseButton0
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Input.GetMouseButton(0) && !StandInWorld.IsTyping(); }
    }

    public bool IsMouseButton0Up
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Input.GetMouseButtonUp(0); }
    }

    public bool IsFocusKeyDown => KeyDown(FocusKey);

    public float MouseX => Input.GetAxis("Mouse X");
    public float MouseY => Input.GetAxis("Mouse Y");

    /// <summary>A game key pressed this frame, not while typing into a field.</summary>
    internal bool KeyDown(KeyCode key)
    {
        return Input.GetKeyDown(key) && !StandInWorld.IsTyping();
    }
}

/// <summary>Turns the mouse position into a ray through the main camera.</summary>
public class ClickManager : MonoSingleton<ClickManager>
{
    /// <summary>The ray under the mouse, and whether the mouse is over the screen at all.</summary>
    public (Ray, bool) GetMousePosRay()
    {
        var cam = Camera.main;
        Vector3 mp = Input.mousePosition;
        bool onScreen = mp.x >= 0f && mp.y >= 0f && mp.x <= Screen.width && mp.y <= Screen.height;
        if (cam == null) return (new Ray(Vector3.zero, Vector3.forward), false);
        return (cam.ScreenPointToRay(mp), onScreen);
    }
}

/// <summary>Daily tasks: every fifth fish caught completes the fishing task, whose popup holds fishing for a moment.</summary>
public class TaskManager : MonoSingleton<TaskManager>
{
    private int _fishCaught;
    private float _popupUntil;

    internal int FishTasksDone { get; private set; }

    internal void OnFishCaught()
    {
        _fishCaught++;
        if (_fishCaught % 5 != 0) return;
        FishTasksDone++;
        _popupUntil = Time.unscaledTime + 2f;
        Engine.Print("[notice] Task done: catch 5 fish (" + FishTasksDone + " today)");
    }

    public bool IsReadyForContinueFishing()
    {
        return Time.unscaledTime >= _popupUntil;
    }
}
