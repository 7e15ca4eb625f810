/*
 * Lets the player look through their own character's eyes. Toggle (key, /firstperson or the menu's
 * quick action) switches the mode; while it is on, Late runs from Plugin.LateUpdate, after
 * Cinemachine has written the camera, and moves the main camera to the local player's eye point,
 * keeping the rotation Cinemachine gave it, so the game's own mouse look still turns the view.
 * The body's renderers are hidden while HideBodyFirstPerson is on. Leaving puts back the camera
 * pose Cinemachine last wrote and shows the body again; every exit path goes through Set(false).
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>First person view: the camera sits at your character's eyes.</summary>
    internal sealed class FirstPersonFeature : Feature
    {
        public ConfigEntry<KeyCode> Key;
        public ConfigEntry<bool> HideBody;
        public ConfigEntry<float> EyeAdjust;

        public override string Id { get { return "FirstPerson"; } }
        public override string Title { get { return "First person"; } }
        public override string Description { get { return "Press a key to look through your character's eyes."; } }

        private static bool _active;
        public static bool Active { get { return _active; } }

        /// <summary>
        /// The camera pose Cinemachine wrote last (put back on leaving) and the position this
        /// feature wrote last, which tells a fresh Cinemachine write from our own.
        /// </summary>
        private Camera _cam;
        private Vector3 _thirdPos;
        private Quaternion _thirdRot;
        private Vector3 _written;
        /// <summary>Body renderers switched off by this feature, and the controller they belong to.</summary>
        private readonly List<Renderer> _hidden = new List<Renderer>();
        private PlayerController _hiddenOf;
        private static readonly System.Reflection.FieldInfo F_Skins =
            AccessTools.Field(typeof(PlayerController), "_skinnedMeshRenderers");

        protected override void BindSettings(ConfigFile cfg)
        {
            Key = Bind(cfg, "Key", KeyCode.F5, "Switches first person on / off (also /firstperson).");
            HideBody = Bind(cfg, "HideBodyFirstPerson", true,
                "Hides your own character while in first person, so it does not block the view.");
            EyeAdjust = BindRange(cfg, "EyeAdjust", 0f, -1f, 1f,
                "Moves the eye point up (+) or down (-), in metres.");
        }

        public override void OnDisabled() { Set(false); }

        public void Toggle()
        {
            Set(!_active);
        }

        private void Set(bool on)
        {
            if (on == _active) return;
            if (!on)
            {
                _active = false;
                if (_cam != null)
                {
                    _cam.transform.position = _thirdPos;
                    _cam.transform.rotation = _thirdRot;
                }
                _cam = null;
                ShowBody();
                return;
            }
            if (Game.SelfTransform() == null) { Game.Say("Your character is not ready.", 3.2f); return; }
            var cam = Camera.main;
            if (cam == null) { Game.Say("No main camera found.", 3.2f); return; }
            // The free and spectator cameras hold the main camera themselves; give it back first.
            var cf = Plugin.Get<CameraFeature>();
            if (cf != null)
            {
                if (cf.FreecamActive) cf.ToggleFreecam();
                cf.StopFollow();
            }
            _cam = cam;
            _thirdPos = cam.transform.position;
            _thirdRot = cam.transform.rotation;
            _written = _thirdPos;
            _active = true;
        }

        public override void Tick()
        {
            if (!Game.IsTyping() && Input.GetKeyDown(Key.Value)) Toggle();
            if (_active) ViewHint.Request("First person", Key.Value + ": back to third person", null);
        }

        /// <summary>Called from Plugin.LateUpdate every frame; does nothing while first person is off.</summary>
        public static void Late()
        {
            if (!_active) return;
            var f = Plugin.Get<FirstPersonFeature>();
            if (f != null) f.Follow();
        }

        private void Follow()
        {
            Transform me = Game.SelfTransform();
            // Leaving the world (or losing the camera) ends first person quietly.
            if (me == null || _cam == null || _cam != Camera.main) { Set(false); return; }
            var t = _cam.transform;
            if (t.position != _written) { _thirdPos = t.position; _thirdRot = t.rotation; }
            t.position = me.position + Vector3.up * (EyeHeight(me) + EyeAdjust.Value);
            _written = t.position;
            if (HideBody.Value) HideBodyOf(Game.SelfController());
            else ShowBody();
        }

        /// <summary>About nine tenths of the character's height, read from its controller or collider.</summary>
        private static float EyeHeight(Transform me)
        {
            float h = 1.8f;
            var cc = me.GetComponentInChildren<CharacterController>();
            if (cc != null) h = cc.height * Mathf.Abs(me.lossyScale.y);
            else { var col = me.GetComponentInChildren<Collider>(); if (col != null) h = col.bounds.size.y; }
            return Mathf.Clamp(h, 0.6f, 4f) * 0.9f;
        }

        /// <summary>Hides the controller's skinned meshes once; a new controller (respawn) gets its old body back first.</summary>
        private void HideBodyOf(PlayerController pc)
        {
            if (pc == _hiddenOf) return;
            ShowBody();
            _hiddenOf = pc;
            var skins = pc != null && F_Skins != null ? F_Skins.GetValue(pc) as List<SkinnedMeshRenderer> : null;
            if (skins == null) return;
            foreach (var r in skins)
            {
                if (r == null || !r.enabled) continue;
                r.enabled = false;
                _hidden.Add(r);
            }
        }

        private void ShowBody()
        {
            foreach (Renderer r in _hidden) { try { if (r != null) r.enabled = true; } catch { } }
            _hidden.Clear();
            _hiddenOf = null;
        }
    }
}
