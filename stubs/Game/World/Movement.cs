// Stand-in for the game's character movement and camera (not the game's code):
// PlayerMovementController walks the local body with WASD at GameSettings' walk or run speed
// (Left Shift runs), falls onto the flat ground, turns the orbit camera (right mouse, or
// SetCameraRotation) and zooms it with the wheel within GameSettings' zoom range. While the
// CinemachineBrain on Camera.main is enabled the camera follows the body.
using System.Runtime.CompilerServices;
using Cinemachine;
using UnityEngine;

public class PlayerMovementController : MonoBehaviour
{
    // The focus controller on the same body (read by the plug-in by name).
    private PlayerFocusController _playerFocusController;

    /// <summary>Vertical speed in m/s (gravity pulls it down, the ground stops it).</summary>
    public float SpeedY;

    // Orbit camera: yaw and pitch in degrees, distance in metres.
    internal float CameraYaw;
    internal float CameraPitch = 25f;
    internal float CameraDistance = 6f;

    internal bool IsRunning { get; private set; }
    internal bool IsMoving { get; private set; }

    private void Awake()
    {
        _playerFocusController = GetComponent<PlayerFocusController>();
    }

    private void Update()
    {
        var pc = GetComponent<PlayerController>();
        if (pc == null || !pc.IsLocalBody) return;
        if (_playerFocusController == null) _playerFocusController = GetComponent<PlayerFocusController>();
        var settings = ScriptableSingleton<GameSettings>.I;
        var input = MonoSingleton<InputManager>.I;
        float dt = Time.deltaTime;

        // Right mouse turns the camera.
        if (input != null && Input.GetMouseButton(1)) SetCameraRotation(new Vector2(input.MouseX, input.MouseY));

        // Zoom with the wheel.
        float scroll = Input.mouseScrollDelta.y;
        if (Mathf.Abs(scroll) > 0.01f)
            CameraDistance = Mathf.Clamp(CameraDistance - scroll * settings.ZoomSpeed, settings.ZoomMin, settings.ZoomMax);
        else
            CameraDistance = Mathf.Clamp(CameraDistance, settings.ZoomMin, settings.ZoomMax);

        // Walking: not while typing or sitting in focus.
        Vector3 move = Vector3.zero;
        bool canWalk = !StandInWorld.IsTyping() && (_playerFocusController == null || !_playerFocusController.IsFocus);
        if (canWalk)
        {
            Quaternion yaw = Quaternion.Euler(0f, CameraYaw, 0f);
            Vector3 fwd = yaw * Vector3.forward, right = yaw * Vector3.right;
            if (Input.GetKey(KeyCode.W)) move += fwd;
            if (Input.GetKey(KeyCode.S)) move -= fwd;
            if (Input.GetKey(KeyCode.D)) move += right;
            if (Input.GetKey(KeyCode.A)) move -= right;
        }
        IsMoving = move.sqrMagnitude > 0.001f;
        IsRunning = IsMoving && Input.GetKey(KeyCode.LeftShift);
        float speed = IsRunning ? settings.RunSpeed : settings.WalkSpeed;
        Vector3 p = transform.position;
        if (IsMoving)
        {
            move = move.normalized;
            p += move * speed * dt;
            transform.rotation = Quaternion.LookRotation(move, Vector3.up);
        }

        // Gravity onto the flat ground at y = 0 (not while sitting).
        bool sitting = _playerFocusController != null && _playerFocusController.IsFocus;
        if (!sitting && (p.y > 0f || SpeedY > 0f))
        {
            SpeedY -= 9.81f * dt;
            p.y += SpeedY * dt;
        }
        if (!sitting && p.y <= 0f)
        {
            p.y = 0f;
            SpeedY = 0f;
        }
        transform.position = p;
        // The brain writes the camera after Update, where the plug-in's LateUpdate follows it.
        FollowCamera();
    }

    private void FollowCamera()
    {
        var pc = GetComponent<PlayerController>();
        if (pc == null || !pc.IsLocalBody) return;
        // The brain moves the camera behind the body while it is enabled.
        var cam = Camera.main;
        if (cam == null) return;
        var brain = cam.GetComponent<CinemachineBrain>();
        if (brain == null || !brain.enabled) return;
        // In board mode the camera faces the board from 2.2 m in front of it.
        var drawing = MonoSingleton<DrawingManager>.I;
        if (drawing != null && drawing.IsActive && drawing.CurrentBoard != null)
        {
            Transform board = drawing.CurrentBoard.transform;
            cam.transform.position = board.position + board.rotation * new Vector3(0f, 0f, -2.2f);
            cam.transform.rotation = Quaternion.LookRotation(board.position - cam.transform.position, Vector3.up);
            return;
        }
        Vector3 look = transform.position + Vector3.up * 1.4f;
        Quaternion rot = Quaternion.Euler(CameraPitch, CameraYaw, 0f);
        cam.transform.position = look + rot * (Vector3.back * CameraDistance);
        cam.transform.rotation = Quaternion.LookRotation(look - cam.transform.position, Vector3.up);
    }

    /// <summary>Turns the orbit camera by a mouse delta (x turns, y tilts).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCameraRotation(Vector2 delta)
    {
        CameraYaw = Mathf.Repeat(CameraYaw + delta.x * 3f, 360f);
        CameraPitch = Mathf.Clamp(CameraPitch - delta.y * 3f, -10f, 80f);
    }
}
