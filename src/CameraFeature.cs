/*
 * Gives the game camera a wider, faster zoom, a free-flying mode and a spectator mode that orbits
 * another player. Every frame, Tick scales two private GameSettings zoom fields by the configured
 * multipliers through reflection, then handles the freecam key and Esc. While a mode holds the
 * camera, Tick either flies it from keyboard and mouse input or hands it to TickFollow, which
 * orbits a player looked up by name. EnsureCam takes over the main camera and switches off its
 * CinemachineBrain. StopCam gives the camera back, re-enables any frozen movement controller and
 * resets the mode, so every exit path goes through it.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Cinemachine;
using HarmonyLib;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Camera upgrades:
    /// - larger zoom range (maximum zoom-out distance)
    /// - faster zoom speed
    /// - free camera (flythrough)
    /// - spectator camera that follows a player
    /// </summary>
    internal sealed class CameraFeature : Feature
    {
        public ConfigEntry<float> ZoomMaxMultiplier;
        public ConfigEntry<float> ZoomSpeedMultiplier;
        public ConfigEntry<float> FreecamSpeed;
        public ConfigEntry<float> FreecamLookSensitivity;
        public ConfigEntry<float> FollowDistance;
        public ConfigEntry<KeyCode> FreecamKey;

        public override string Id { get { return "Camera"; } }
        public override string Title { get { return "Camera"; } }
        public override string Description
        {
            get { return "Larger zoom range, zoom speed, free camera and a spectator camera that follows a player."; }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            ZoomMaxMultiplier = BindRange(cfg, "ZoomMaxMultiplier", 2f, 1f, 10f,
                "Multiplies the maximum zoom-out distance.");
            ZoomSpeedMultiplier = BindRange(cfg, "ZoomSpeedMultiplier", 1.5f, 0.2f, 6f,
                "Multiplies the scroll-wheel zoom speed.");
            FreecamKey = Bind(cfg, "FreecamKey", KeyCode.F7,
                "Toggles the free camera (also stops the spectator camera).");
            FreecamSpeed = BindRange(cfg, "FreecamSpeed", 6f, 0.5f, 60f,
                "Base speed of the free camera (scroll wheel changes it while active).");
            FreecamLookSensitivity = BindRange(cfg, "FreecamLookSensitivity", 2.5f, 0.2f, 10f,
                "Mouse look sensitivity (hold right mouse button).");
            FollowDistance = BindRange(cfg, "SpectatorDistance", 5f, 1.5f, 20f,
                "Start distance of the spectator camera (/cam).");
        }

        /// <summary>
        /// Resolved once by name. If a field is not found, AccessTools.Field returns null, and
        /// ApplyZoom then leaves that setting alone.
        /// </summary>
        private static readonly FieldInfo ZoomMax = AccessTools.Field(typeof(GameSettings), "_zoomMax");
        private static readonly FieldInfo ZoomSpeed = AccessTools.Field(typeof(GameSettings), "_zoomSpeed");

        /// <summary>
        /// A value of -1 means the game's original value has not been read yet. Multipliers are
        /// always applied to these captured originals, so they never compound. The applied values
        /// start at 1, so a multiplier of 1 causes no write until another value has been applied.
        /// </summary>
        private float _origMax = -1f;
        private float _origSpeed = -1f;
        private float _appliedMax = 1f;
        private float _appliedSpeed = 1f;
        /// <summary>
        /// Unscaled-time deadline for _tempMul. Once Time.unscaledTime passes it, Tick uses 1
        /// instead.
        /// </summary>
        private float _tempUntil;
        private float _tempMul = 1f;

        public bool FreecamActive { get { return _mode == Mode.Free; } }
        public bool FollowActive { get { return _mode == Mode.Follow; } }
        public string FollowName { get { return _followName; } }

        /// <summary>
        /// StopCam runs first so the camera and movement are handed back. ApplyZoom with 1 and 1
        /// then writes the originals back, but only for values that are currently multiplied.
        /// </summary>
        public override void OnDisabled()
        {
            StopCam();
            _tempUntil = 0f;
            _tempMul = 1f;
            var s = Game.Settings;
            if (s != null) ApplyZoom(s, 1f, 1f);
        }

        /// <summary>
        /// Captures each original the first time it is readable, then writes only when the
        /// multiplier differs from the last one applied. For example, with an original max of 10, a
        /// multiplier of 2 writes 20 and a later multiplier of 1 writes 10 again. The `_origMax
        /// &gt;= 0` check stops a write before any original was captured.
        /// </summary>
        private void ApplyZoom(GameSettings s, float maxMul, float speedMul)
        {
            if (_origMax < 0f && ZoomMax != null) _origMax = (float)ZoomMax.GetValue(s);
            if (_origSpeed < 0f && ZoomSpeed != null) _origSpeed = (float)ZoomSpeed.GetValue(s);
            if (!Mathf.Approximately(maxMul, _appliedMax) && ZoomMax != null && _origMax >= 0f)
            {
                ZoomMax.SetValue(s, _origMax * maxMul);
                _appliedMax = maxMul;
            }
            if (!Mathf.Approximately(speedMul, _appliedSpeed) && ZoomSpeed != null && _origSpeed >= 0f)
            {
                ZoomSpeed.SetValue(s, _origSpeed * speedMul);
                _appliedSpeed = speedMul;
            }
        }

        /// <summary>
        /// Affects only the maximum zoom, not the speed. With a config multiplier of 2 and
        /// TempZoom(3, 4), Tick applies 6x for four unscaled seconds. A zero or negative duration
        /// sets a deadline that has already passed, so it has no effect.
        /// </summary>
        public void TempZoom(float multiplier, float seconds)
        {
            _tempMul = Mathf.Clamp(multiplier, 1f, 10f);
            _tempUntil = Time.unscaledTime + seconds;
        }

        // ===================== free camera / spectator camera =====================

        private enum Mode { None, Free, Follow }

        /// <summary>
        /// _go and _cam are non-null exactly while a mode holds the camera. EnsureCam sets them and
        /// StopCam clears them.
        /// </summary>
        private Mode _mode = Mode.None;
        private GameObject _go;
        private Camera _cam;
        private CinemachineBrain _brain;
        /// <summary>
        /// Freecam yaw and pitch in degrees. Pitch stays within -89..89 so the view never flips
        /// over the pole.
        /// </summary>
        private float _yaw;
        private float _pitch;
        private PlayerMovementController _frozen;
        private string _followName = "";
        /// <summary>
        /// A value of 0 means the spectator camera has no time limit.
        /// </summary>
        private float _followUntil;

        // spectator camera: orbit parameters + smoothed position
        private float _orbitYaw = 20f;
        /// <summary>
        /// Orbit clamps pitch to 5..80. Follow resets the distance from SpectatorDistance, but yaw
        /// and pitch carry over between follows.
        /// </summary>
        private float _orbitPitch = 25f;
        private float _orbitDist = 5f;
        /// <summary>
        /// Carried from frame to frame for smoothing. EnsureCam seeds it with the camera position,
        /// so following starts from where the camera already was.
        /// </summary>
        private Vector3 _smoothPos;
        /// <summary>
        /// A value of -1 means the target was found on the last frame. Otherwise it holds the time
        /// the target first went missing.
        /// </summary>
        private float _lostSince = -1f;
        private bool _hintLogged;

        /// <summary>
        /// Returns true right away if the camera is already held, which lets Follow switch targets
        /// without reacquiring it. First person is turned off before the camera is taken. If there
        /// is no main camera, nothing is changed.
        /// </summary>
        private bool EnsureCam()
        {
            if (_cam != null) return true;
            // leave first person before taking over the main camera
            if (FirstPersonFeature.Active)
            {
                var fp = Plugin.Get<FirstPersonFeature>();
                if (fp != null) fp.Toggle();
            }
            var cam = Camera.main;
            if (cam == null)
            {
                Game.Say("No main camera found.", 3.2f);
                return false;
            }
            _go = cam.gameObject;
            _cam = cam;
            _brain = cam.GetComponent<CinemachineBrain>() ?? cam.GetComponentInParent<CinemachineBrain>();
            if (_brain != null) _brain.enabled = false; // stop Cinemachine overwriting our camera
            var e = cam.transform.eulerAngles;
            _yaw = e.y;
            // eulerAngles.x runs from 0 to 360. A value of 350 (looking up 10°) becomes -10, so it
            // lands inside the -89..89 clamp instead of being clamped to 89.
            _pitch = e.x > 180f ? e.x - 360f : e.x;
            _smoothPos = cam.transform.position;
            return true;
        }

        /// <summary>
        /// Each step checks for null, so this can run when no mode is active, as OnDisabled does.
        /// </summary>
        private void StopCam()
        {
            if (_brain != null) _brain.enabled = true;
            _brain = null;
            _go = null;
            _cam = null;
            if (_frozen != null) _frozen.enabled = true;
            _frozen = null;
            _mode = Mode.None;
            _followName = "";
        }

        /// <summary>
        /// Any active mode, Follow included, is stopped by this toggle. Entering Free disables the
        /// local movement controller, so WASD moves only the camera and not the character.
        /// </summary>
        public void ToggleFreecam()
        {
            if (_mode != Mode.None)
            {
                StopCam();
                Game.Say("Camera back to normal.", 3.2f);
                return;
            }
            if (!EnsureCam()) return;
            _mode = Mode.Free;
            Game.Say("Freecam: WASD move, Q / E down / up, Shift fast, right mouse look. "
                + FreecamKey.Value + " or Esc exits.", 3.2f);
            var chat = Game.Chat;
            if (chat != null && chat.MainMovementController != null)
            {
                _frozen = chat.MainMovementController;
                _frozen.enabled = false;
            }
        }

        /// <summary>
        /// "random" (any letter case) picks one other player with a non-empty name. Any other text
        /// goes to Game.FindPlayer. If no target is found, it returns false and changes nothing.
        /// Coming from Free, StopCam runs first so the movement controller comes back. Coming from
        /// Follow, the camera is kept and only the target changes. A duration of zero or less means
        /// the camera follows until stopped.
        /// </summary>
        public bool Follow(string playerName, float seconds)
        {
            PlayerInfo? target;
            if (string.Equals(playerName, "random", StringComparison.OrdinalIgnoreCase))
            {
                var others = Game.Players().Where(p => !p.IsSelf && !string.IsNullOrEmpty(p.Name)).ToList();
                // The integer Random.Range excludes its maximum, so the index runs from 0 to
                // Count-1.
                target = others.Count > 0 ? others[UnityEngine.Random.Range(0, others.Count)] : (PlayerInfo?)null;
            }
            else
            {
                target = Game.FindPlayer(playerName, true);
            }
            if (!target.HasValue) return false;
            if (_mode == Mode.Free) StopCam();
            if (!EnsureCam()) return false;
            _mode = Mode.Follow;
            _followName = target.Value.Name;
            _followUntil = seconds > 0f ? Time.unscaledTime + seconds : 0f;
            _orbitDist = FollowDistance.Value;
            _lostSince = -1f;
            return true;
        }

        public void StopFollow()
        {
            if (_mode == Mode.Follow) StopCam();
        }

        /// <summary>Adjust the spectator camera.</summary>
        public void Orbit(float dYaw, float dPitch, float distFactor)
        {
            _orbitYaw += dYaw;
            _orbitPitch = Mathf.Clamp(_orbitPitch + dPitch, 5f, 80f);
            _orbitDist = Mathf.Clamp(_orbitDist * distFactor, 1.5f, 25f);
        }

        public override void Tick()
        {
            // Zoom: temporarily raised by TempZoom
            var settings = Game.Settings;
            if (settings != null)
            {
                // The temporary multiplier scales only the maximum zoom. Zoom speed always uses
                // the configured value.
                var tm = Time.unscaledTime < _tempUntil ? _tempMul : 1f;
                ApplyZoom(settings, ZoomMaxMultiplier.Value * tm, ZoomSpeedMultiplier.Value);
            }
            // Pressed while following, the key also ends the spectator camera, because
            // ToggleFreecam stops any active mode.
            if (!Game.IsTyping() && Input.GetKeyDown(FreecamKey.Value)) ToggleFreecam();
            if (_mode != Mode.None && !Game.IsTyping() && !MenuUI.IsOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                StopCam();
                Game.Say("Camera back to normal.", 3.2f);
                return;
            }
            if (_cam == null) return;
            if (_mode == Mode.Free)
                ViewHint.Request("Freecam",
                    FreecamKey.Value + " or Esc: back to normal",
                    "WASD move   Q / E down / up   Shift fast   hold right mouse: look   scroll: speed");
            // Follow mode returns before any freecam input is read, so WASD and mouse look do
            // nothing while spectating.
            if (_mode == Mode.Follow) { TickFollow(); return; }
            if (Game.IsTyping()) return;
            float dt = Time.unscaledDeltaTime;
            if (Input.GetMouseButton(1)) // right mouse button = look around
            {
                _yaw += Input.GetAxis("Mouse X") * FreecamLookSensitivity.Value;
                // Subtracting Mouse Y means moving the mouse up lowers the pitch, which in Unity
                // turns the view upward.
                _pitch = Mathf.Clamp(_pitch - Input.GetAxis("Mouse Y") * FreecamLookSensitivity.Value, -89f, 89f);
            }
            var t = _go.transform;
            t.rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            float scroll = Input.mouseScrollDelta.y;
            // Each scroll notch multiplies the speed by 1.15 or 0.87, for example 6 → 6.9, within
            // the same 0.5..60 range bound for the setting. The value is stored in the setting
            // itself, so later freecam sessions start at it. Holding Shift makes scrolling leave
            // the speed unchanged.
            if (Mathf.Abs(scroll) > 0.01f && !MenuUI.IsOpen && !Input.GetKey(KeyCode.LeftShift))
            {
                // changing the movement speed
                FreecamSpeed.Value = Mathf.Clamp(FreecamSpeed.Value
                    * (scroll > 0f ? 1.15f : 0.87f), 0.5f, 60f);
            }
            // The direction is normalized so diagonal movement is not faster, and no keys gives
            // zero movement. Shift triples the speed, for example 6 → 18 units per second.
            var move = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) move += t.forward;
            if (Input.GetKey(KeyCode.S)) move -= t.forward;
            if (Input.GetKey(KeyCode.D)) move += t.right;
            if (Input.GetKey(KeyCode.A)) move -= t.right;
            if (Input.GetKey(KeyCode.E)) move += Vector3.up;
            if (Input.GetKey(KeyCode.Q)) move -= Vector3.up;
            float speed = FreecamSpeed.Value * (Input.GetKey(KeyCode.LeftShift) ? 3f : 1f);
            t.position += move.normalized * speed * dt;
        }

        /// <summary>
        /// Looks up the target by name every frame. If it cannot be found, the camera holds still
        /// and gives up after 5 seconds; finding the target again resets the timer.
        /// </summary>
        private void TickFollow()
        {
            if (_followUntil > 0f && Time.unscaledTime > _followUntil)
            {
                StopCam();
                Game.Say("Spectator camera ended.", 3.2f);
                return;
            }
            var target = Game.FindPlayer(_followName, true);
            if (target == null || target.Value.Transform == null)
            {
                if (_lostSince < 0f) _lostSince = Time.unscaledTime;
                if (Time.unscaledTime - _lostSince > 5f)
                {
                    StopCam();
                    Game.Say("Spectated player left - camera back to normal.", 3.2f);
                }
                return;
            }
            _lostSince = -1f;
            var look = target.Value.Position + Vector3.up * 1.2f; // look at the body
            // Rotates a backward offset by the orbit angles. With pitch 25 and distance 5, the
            // camera sits about 2.1 above the look point and 4.5 behind it along the rotated yaw.
            var ideal = look + Quaternion.Euler(_orbitPitch, _orbitYaw, 0f) * (Vector3.back * _orbitDist);
            // Exponential smoothing that does not depend on frame rate. At 60 fps, dt ≈ 0.0167
            // gives a factor of about 0.095, closing roughly 9.5% of the gap each frame and about
            // 63% in 1/6 of a second.
            _smoothPos = Vector3.Lerp(_smoothPos, ideal, 1f - Mathf.Exp(-6f * Time.unscaledDeltaTime));
            var t = _go.transform;
            t.position = _smoothPos;
            t.rotation = Quaternion.LookRotation((look - _smoothPos).normalized, Vector3.up);
        }

        /// <summary>
        /// The freecam hint is requested in Tick. Here, Free mode only writes a one-time log line,
        /// and Follow mode shows the followed player's name.
        /// </summary>
        public override void DrawHUD()
        {
            if (_mode == Mode.Free)
            {
                if (!_hintLogged) { _hintLogged = true; Plugin.Log.LogInfo("Freecam overlay is drawn."); }
                return;
            }
            if (_mode != Mode.Follow) return;
            ViewHint.Request("Spectating", "Esc: back to normal", _followName);
        }
    }
}
