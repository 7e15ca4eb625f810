/*
 * Changes the shared walk and run speed settings every frame from held keys, eases the local
 * character model into a squashed shape while sneaking, and turns the camera while the middle
 * mouse button is held. A Harmony prefix stops bubblegum from being used up. In Tick, SetMult
 * writes the captured original speeds times the chosen factor, and Duck moves a 0..1 amount toward
 * its target. Turning the feature off restores factor 1 and the model's base scale. All key
 * handling pauses while a text field or chat has input.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using PurrNet;

namespace TogetherPlus
{
    /// <summary>Sprint, sneak, middle-mouse rotation and unlimited bubblegum.</summary>
    internal sealed class MovementFeature : Feature
    {
        public override string Id { get { return "Movement"; } }
        public override string Title { get { return "Movement"; } }
        public override string Description { get { return "Sprint and sneak, rotate with the middle mouse button, unlimited bubblegum."; } }

        public ConfigEntry<KeyCode> SprintKey;
        public ConfigEntry<KeyCode> SneakKey;
        public ConfigEntry<float> SprintMultiplier;
        public ConfigEntry<float> SneakMultiplier;
        public ConfigEntry<float> RotateSensitivity;
        public ConfigEntry<bool> MiddleMouseRotate;
        public ConfigEntry<bool> InfiniteGum;
        public ConfigEntry<bool> SneakDuck;

        /// <summary>
        /// Private fields of the settings asset, reached by reflection; if either is missing, that
        /// speed is left alone.
        /// </summary>
        private static readonly FieldInfo Walk = AccessTools.Field(typeof(GameSettings), "_walkSpeed");
        private static readonly FieldInfo Run = AccessTools.Field(typeof(GameSettings), "_runSpeed");
        /// <summary>
        /// -1 means not yet captured; once captured, every factor multiplies these originals and
        /// never a speed that is already scaled.
        /// </summary>
        private float _origWalk = -1f, _origRun = -1f;
        /// <summary>
        /// Starts at 1, so nothing is written until a different factor is requested.
        /// </summary>
        private float _applied = 1f;

        protected override void BindSettings(ConfigFile cfg)
        {
            SprintKey = Bind(cfg, "SprintKey", KeyCode.LeftShift, "Hold to sprint.");
            SneakKey = Bind(cfg, "SneakKey", KeyCode.LeftControl, "Hold to sneak.");
            SprintMultiplier = BindRange(cfg, "SprintMultiplier", 1.6f, 1f, 5f, "Speed factor while sprinting.");
            SneakMultiplier = BindRange(cfg, "SneakMultiplier", 0.5f, 0.1f, 1f, "Speed factor while sneaking.");
            MiddleMouseRotate = Bind(cfg, "MiddleMouseRotate", true, "Rotate the camera while holding the middle mouse button.");
            RotateSensitivity = BindRange(cfg, "RotateSensitivity", 1f, 0.1f, 4f, "Sensitivity of middle-mouse rotation.");
            InfiniteGum = Bind(cfg, "InfiniteBubblegum", true, "Bubblegum is not used up.");
            SneakDuck = Bind(cfg, "SneakDuck", true, "Your character ducks down while you sneak (only on your own screen, the game has no crouch animation).");
        }

        private void Capture(GameSettings s)
        {
            if (_origWalk < 0f && Walk != null) _origWalk = (float)Walk.GetValue(s);
            if (_origRun < 0f && Run != null) _origRun = (float)Run.GetValue(s);
        }

        private void SetMult(GameSettings s, float m)
        {
            Capture(s);
            // Unchanged factors return early, so writes happen only when keys change. Example: an
            // original run speed of 4 with a factor of 1.6 writes 6.4, and releasing the key
            // writes 4 again.
            if (Mathf.Approximately(m, _applied)) return;
            _applied = m;
            if (Walk != null && _origWalk >= 0f) Walk.SetValue(s, _origWalk * m);
            if (Run != null && _origRun >= 0f) Run.SetValue(s, _origRun * m);
        }

        public override void OnDisabled()
        {
            var s = Game.Settings;
            if (s != null) SetMult(s, 1f);
            // The reset puts the base scale back even when the duck amount is already zero.
            Duck(false, true);
        }

        // Sneak duck: the character model is scaled down locally.
        private Transform _duckOwner;
        private readonly List<Transform> _duckRoots = new List<Transform>();
        private readonly List<Vector3> _duckBase = new List<Vector3>();
        private float _duck;

        /// <summary>
        /// Climbs from each skinned mesh renderer to its ancestor that is a direct child of the
        /// local player transform. It records each such ancestor once with its original scale and
        /// leaves out any that carry a Canvas.
        /// </summary>
        private void FindDuckRoots()
        {
            _duckRoots.Clear();
            _duckBase.Clear();
            var self = Game.SelfTransform();
            _duckOwner = self;
            var pc = Game.SelfController();
            if (self == null || pc == null) return;
            var field = AccessTools.Field(typeof(PlayerController), "_skinnedMeshRenderers");
            var rends = field != null ? field.GetValue(pc) as List<SkinnedMeshRenderer> : null;
            if (rends == null) return;
            foreach (var r in rends)
            {
                if (r == null) continue;
                var t = r.transform;
                while (t.parent != null && t.parent != self) t = t.parent;
                if (t.parent == self && !_duckRoots.Contains(t) && t.GetComponent<Canvas>() == null)
                {
                    _duckRoots.Add(t);
                    _duckBase.Add(t.localScale);
                }
            }
            // With more than three distinct roots both lists are emptied, so no part of the model
            // is scaled.
            if (_duckRoots.Count > 3) { _duckRoots.Clear(); _duckBase.Clear(); }
        }

        private void Duck(bool on, bool reset = false)
        {
            // Returns at once when not ducking and already upright, so the idle path never
            // rescans.
            if (!on && _duck <= 0.001f && !reset) return;
            if (_duckOwner != Game.SelfTransform() || (_duckRoots.Count > 0 && _duckRoots[0] == null)) FindDuckRoots();
            // Moves 7 units per real second, independent of time scale, so a full duck or recovery
            // takes about 0.14 s.
            _duck = reset ? 0f : Mathf.MoveTowards(_duck, on ? 1f : 0f, Time.unscaledDeltaTime * 7f);
            for (int i = 0; i < _duckRoots.Count; i++)
            {
                if (_duckRoots[i] == null) continue;
                var b = _duckBase[i];
                // At full duck the height is 76% of base and the width and depth are 106%; halfway
                // it is 88% and 103%.
                _duckRoots[i].localScale = new Vector3(b.x * (1f + 0.06f * _duck), b.y * (1f - 0.24f * _duck), b.z * (1f + 0.06f * _duck));
            }
        }

        public override void Tick()
        {
            var s = Game.Settings;
            if (s == null) return;
            bool typing = Game.IsTyping();
            float target = 1f;
            if (!typing)
            {
                // Sneak wins when both keys are held.
                if (Input.GetKey(SneakKey.Value)) target = SneakMultiplier.Value;
                else if (Input.GetKey(SprintKey.Value)) target = SprintMultiplier.Value;
            }
            SetMult(s, target);
            Duck(!typing && SneakDuck.Value && Input.GetKey(SneakKey.Value));

            if (MiddleMouseRotate.Value && !typing && Input.GetMouseButton(2))
            {
                var chat = Game.Chat;
                var inp = Game.Inp;
                if (chat != null && chat.MainMovementController != null && inp != null)
                    chat.MainMovementController.SetCameraRotation(new Vector2(inp.MouseX, inp.MouseY) * RotateSensitivity.Value);
            }
        }
    }

    /// <summary>
    /// Returning false makes Harmony skip DecreaseItemCount, so the bubblegum count stays the same;
    /// other categories, a disabled feature or any error let the original run.
    /// </summary>
    [HarmonyPatch(typeof(InventoryManager), "DecreaseItemCount")]
    internal static class InfiniteGumPatch
    {
        /// <summary>Skip consuming bubblegum while the feature is on.</summary>
        private static bool Prefix(InventoryManager __instance, ShopItemType itemType)
        {
            try
            {
                var m = Plugin.Get<MovementFeature>();
                if (m != null && m.Enabled.Value && m.InfiniteGum.Value
                    && __instance.GetItemCategory(itemType) == ShopCategoryType.BubbleGum)
                    return false;
            }
            catch { }
            return true;
        }
    }
}
