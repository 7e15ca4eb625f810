/*
 * Fishes unattended by faking mouse button 0 and steering the game's own FishingManager. Three
 * Harmony postfixes on InputManager report the button as pressed, held or released while frame
 * counters are above zero, and Tick counts them down. A postfix on CastFishingRod records the sway
 * and position of a manual cast. While OverrideSway is set, ApplySway writes that sway back and
 * recomputes the water check. Tick is a phase machine (Idle, Aim, Hold, Released, Wait, Mini) that
 * follows FishingManager.FishingState, with timeouts and a retry limit. KeepBaitPatch snapshots
 * the bait counts before StartMiniGame and restores them afterwards when the loop runs with
 * UseUpBait off.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// AFK fishing. Everything is driven through the game's own input
    /// (InputManager.IsMouseButton0Down / IsMouseButton0 / IsMouseButton0Up is
    /// patched so the game believes the mouse button goes down, is held and is
    /// released) plus the game's own methods on FishingManager:
    ///
    /// - repeating the last cast made by hand,
    /// - answering the bite when the alert shows,
    /// - playing the mini game by clicking when the fish icon is over
    ///   the click zone.
    ///
    /// With UseUpBait off, the bait is given back after every catch.
    /// </summary>
    internal sealed class FishingFeature : Feature
    {
        public ConfigEntry<KeyCode> AfkKey;
        public ConfigEntry<float> ReactionDelay;
        public ConfigEntry<float> ClicksPerSecond;
        public ConfigEntry<bool> StopWhenMoved;
        public ConfigEntry<bool> UseUpBait;

        public override string Id { get { return "Fishing"; } }
        public override string Title { get { return "Fishing"; } }
        public override string Description
        {
            get { return "AFK fishing: casts, answers the bite and plays the mini game for you until your bait is used up."; }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            AfkKey = Bind(cfg, "AfkKey", KeyCode.F6,
                "Starts / stops AFK fishing (also /afkfish). It stops by itself when your bait is used up.");
            ReactionDelay = BindRange(cfg, "ReactionDelay", 0.25f, 0.05f, 1f,
                "Seconds the bot waits before it answers a bite.");
            ClicksPerSecond = BindRange(cfg, "LastRoundClicksPerSecond", 9f, 3f, 20f,
                "Click speed in the final round of the mini game.");
            UseUpBait = Bind(cfg, "UseUpBait", true,
                "true = AFK fishing uses up your bait and stops when it is gone. false = the bait is given back after every catch (AFK fishing then never runs out).");
            StopWhenMoved = Bind(cfg, "StopWhenMoved", true,
                "Stop AFK fishing when your character was moved away from the fishing spot.");
        }

        /// <summary>
        /// Stop(null) stops the loop without any chat message.
        /// </summary>
        public override void OnDisabled() { Stop(null); }

        // ------------------------------------------------------------------
        // Simulated mouse button 0: frames left for each input patch.
        // ------------------------------------------------------------------

        internal static int FakeDown;
        /// <summary>
        /// Tick decrements these before anything sets them. A value of 2 set in Tick drops to 1 at
        /// the next Tick and to 0 at the one after, so the getter reports the fake state until the
        /// second following Tick.
        /// </summary>
        internal static int FakeHold;
        internal static int FakeUp;

        // ------------------------------------------------------------------
        // Cast recording: the sway of the last cast by hand is stored,
        // the AFK loop repeats it.
        // ------------------------------------------------------------------

        private static readonly FieldInfo F_Counter = AccessTools.Field(typeof(FishingManager), "_counter");
        /// <summary>
        /// If any lookup fails it stays null, and every use checks for this, so only the part that
        /// needs that field or method is skipped.
        /// </summary>
        private static readonly FieldInfo F_Icon = AccessTools.Field(typeof(FishingManager), "_fishIcon");
        private static readonly FieldInfo F_Zone = AccessTools.Field(typeof(FishingManager), "_clickZone");
        private static readonly FieldInfo F_Degree = AccessTools.Field(typeof(FishingManager), "_clickZoneDegree");
        private static readonly FieldInfo F_Sway = AccessTools.Field(typeof(FishingManager), "_castSway");
        private static readonly FieldInfo F_Water = AccessTools.Field(typeof(FishingManager), "_isWater");
        private static readonly FieldInfo F_Baits = AccessTools.Field(typeof(FishingManager), "_baitCounts");
        private static readonly FieldInfo F_Wait = AccessTools.Field(typeof(FishingManager), "_catchWait");
        private static readonly MethodInfo M_Click = AccessTools.Method(typeof(FishingManager), "FishMiniGameClick");
        private static readonly MethodInfo M_Ray = AccessTools.Method(typeof(FishingManager), "CastingRay");

        /// <summary>
        /// While this is true, RecordCast ignores casts, so the loop's own casts never replace the
        /// manual recording, and ApplySway writes Sway into the manager.
        /// </summary>
        internal static bool OverrideSway;
        internal static Vector3 Sway;
        private static Vector3 _castSway;
        private static Vector3 _castPos;
        private static bool _haveCast;

        /// <summary>
        /// Runs after every CastFishingRod call. The stored position lets Start refuse to begin
        /// once the player has moved more than 2 units from the cast. If anything throws, the
        /// previous recording is kept.
        /// </summary>
        internal static void RecordCast(FishingManager m)
        {
            if (OverrideSway) return;
            try
            {
                var t = Game.SelfTransform();
                if (t == null || F_Sway == null) return;
                _castSway = (Vector3)F_Sway.GetValue(m);
                _castPos = t.position;
                _haveCast = true;
            }
            catch { }
        }

        /// <summary>
        /// After forcing the sway, it reruns CastingRay and stores the result in _isWater, so the
        /// game's water check matches the replayed aim rather than the current one.
        /// </summary>
        internal static void ApplySway(FishingManager m)
        {
            if (!OverrideSway || F_Sway == null || M_Ray == null) return;
            try
            {
                F_Sway.SetValue(m, Sway);
                var water = (bool)M_Ray.Invoke(m, null);
                if (F_Water != null) F_Water.SetValue(m, water);
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // AFK loop
        // ------------------------------------------------------------------

        private enum Phase { Idle, Aim, Hold, Released, Wait, Mini }

        /// <summary>
        /// _t is when the current phase began, _next is the earliest time for the next cast,
        /// _nextClick throttles mini game clicks, _alertSeen is when the bite alert first appeared
        /// (-1 = not yet), _fails counts consecutive failed casts, and _wasShow is the previous
        /// IsFishShow value, kept for edge detection.
        /// </summary>
        private bool _on;
        private Phase _phase = Phase.Idle;
        private float _t;
        private float _next;
        private float _nextClick;
        private float _alertSeen = -1f;
        private int _fails;
        private int _caught;
        private bool _wasShow;
        private Vector3 _anchor;

        public bool IsOn { get { return _on; } }

        public void Toggle()
        {
            if (_on) Stop("AFK fishing stopped.");
            else Start();
        }

        /// <summary>
        /// The checks run in order: in a world, rod out, a recorded cast within 2 units, bait left.
        /// _wasShow is seeded here so a fish already on display is not counted as a catch.
        /// </summary>
        public void Start()
        {
            var mgr = SafeMgr();
            var t = Game.SelfTransform();
            if (mgr == null || t == null) { Game.Say("Not in a world right now.", 3.2f); return; }
            if (!mgr.IsActive)
            {
                Game.Say("Take out your fishing rod first (your fishing key), cast once by hand, then start AFK fishing.", 3.2f);
                return;
            }
            if (!_haveCast || (t.position - _castPos).magnitude > 2f)
            {
                Game.Say("Cast once by hand where you want to fish, then start AFK fishing. It repeats that cast.", 3.2f);
                return;
            }
            if (!AnyBait(mgr))
            {
                Game.Say("You have no bait left. Buy bait first.", 3.2f);
                return;
            }
            _on = true;
            _phase = Phase.Idle;
            _fails = 0;
            _caught = 0;
            _next = 0f;
            _anchor = t.position;
            _wasShow = mgr.IsFishShow;
            OverrideSway = false;
            Game.Say("AFK fishing started. It stops when your bait is gone or when you press " + AfkKey.Value + ".", 3.2f);
        }

        /// <summary>
        /// Clears all fake input so the button is never left held; a cast the loop holds is
        /// released. A message appears only if the loop was running and a reason was given, for
        /// example "AFK fishing stopped. Caught: 4."
        /// </summary>
        private void Stop(string why)
        {
            bool was = _on;
            _on = false;
            OverrideSway = false;
            FakeUp = _phase == Phase.Hold ? 2 : 0;
            FakeHold = FakeDown = 0;
            _phase = Phase.Idle;
            if (was && why != null) Game.Say(why + (_caught > 0 ? " Caught: " + _caught + "." : ""), 3.2f);
        }

        private static FishingManager SafeMgr()
        {
            try { return MonoSingleton<FishingManager>.I; }
            catch { return null; }
        }

        /// <summary>
        /// Sums the positive counts only, so [3, 0, -1, 2] gives 5. A missing field, a different
        /// type or an exception gives 0.
        /// </summary>
        private static int BaitLeft(FishingManager m)
        {
            try
            {
                var counts = F_Baits != null ? F_Baits.GetValue(m) as List<int> : null;
                return counts == null ? 0 : counts.Where(c => c > 0).Sum();
            }
            catch { return 0; }
        }

        private static bool AnyBait(FishingManager m) { return BaitLeft(m) > 0; }

        public override void Tick()
        {
            if (FakeDown > 0) FakeDown--;
            if (FakeUp > 0) FakeUp--;
            if (FakeHold > 0) FakeHold--;

            // The toggle key is ignored while typing or while the menu is open. Esc further down
            // is checked without these conditions.
            if (!Game.IsTyping() && !MenuUI.IsOpen && Input.GetKeyDown(AfkKey.Value)) Toggle();
            if (!_on) return;

            var mgr = SafeMgr();
            var t = Game.SelfTransform();
            if (mgr == null || t == null || !mgr.IsActive)
            {
                Stop("Fishing rod put away, AFK fishing stopped.");
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape)) { Stop("AFK fishing stopped."); return; }
            // The limit here is 3 units, one more than the 2 units Start allows from the recorded
            // cast.
            if (StopWhenMoved.Value && (t.position - _anchor).magnitude > 3f)
            {
                Stop("You left the fishing spot, AFK fishing stopped.");
                return;
            }

            float now = Time.unscaledTime;
            // A catch is counted on the frame IsFishShow changes from false to true.
            if (mgr.IsFishShow && !_wasShow) _caught++;
            _wasShow = mgr.IsFishShow;

            var state = mgr.FishingState;
            switch (_phase)
            {
            case Phase.Idle:
                // If the game is already waiting for a bite or playing the mini game, for example
                // after a manual cast, the loop joins that phase instead of casting.
                if (state == FishingState.Bait) { _phase = Phase.Wait; _t = now; _alertSeen = -1f; }
                else if (state == FishingState.Fish) { _phase = Phase.Mini; _t = now; }
                else if (state == FishingState.None && !mgr.IsFishShow && now >= _next)
                {
                    // Breaking here keeps the phase at Idle, so the check runs again next frame.
                    if (!MonoSingleton<TaskManager>.I.IsReadyForContinueFishing()) break;
                    if (!AnyBait(mgr))
                    {
                        Stop("Your bait is used up, AFK fishing finished.");
                        return;
                    }
                    // press the cast button through the input patches
                    FakeDown = 2;
                    _phase = Phase.Aim; _t = now;
                }
                break;
            case Phase.Aim:
                // Once the game is in Cast, the recorded sway is forced and holding begins. If
                // Cast has not started after 1.2 seconds, the attempt counts as a failure.
                if (state == FishingState.Cast) { Sway = _castSway; OverrideSway = true; FakeHold = 2; _phase = Phase.Hold; _t = now; }
                else if (now - _t > 1.2f) Retry("The cast did not start (is your mouse over a menu?).");
                break;
            case Phase.Hold:
                if (state != FishingState.Cast) { OverrideSway = false; Retry("The cast was interrupted."); }
                else
                {
                    // The hold counter is refreshed every frame. After 0.5 seconds it is zeroed
                    // and FakeUp is set, so the hold getter turns false and the up getter turns
                    // true.
                    FakeHold = 2;
                    if (now - _t > 0.5f) { FakeHold = 0; FakeUp = 2; _phase = Phase.Released; _t = now; }
                }
                break;
            case Phase.Released:
                // Reaching Bait means the cast landed, so the failure count is reset. This is the
                // only place _fails returns to zero apart from Start.
                if (state == FishingState.Bait) { OverrideSway = false; _fails = 0; _phase = Phase.Wait; _t = now; _alertSeen = -1f; }
                else if (now - _t > 1.2f) { OverrideSway = false; Retry("The cast spot is not water. Cast once by hand at the water."); }
                break;
            case Phase.Wait:
                // None without a fish means the bite was lost or the line came back, so casting
                // resumes after a 1-second pause.
                if (state == FishingState.Fish) { _phase = Phase.Mini; _t = now; }
                else if (state == FishingState.None) { _phase = Phase.Idle; _next = now + 1f; }
                else
                {
                    if (state == FishingState.Bait && mgr.FishingCont != null && mgr.FishingCont.GetAlert())
                    {
                        if (_alertSeen < 0f) _alertSeen = now;
                        float window = 1.5f;
                        try { if (F_Wait != null) window = (float)F_Wait.GetValue(mgr); } catch { }
                        // Waits min(ReactionDelay, 0.45 × _catchWait) after the alert appears.
                        // With 0.25 and 1.5 it waits 0.25, and with 0.25 and 0.4 it waits 0.18. If
                        // the field cannot be read, the window defaults to 1.5.
                        if (now - _alertSeen >= Mathf.Min(ReactionDelay.Value, window * 0.45f))
                        {
                            FakeDown = 2;
                            // Pushing the time 5 seconds into the future makes now - _alertSeen
                            // negative, so no second click fires for 5 seconds plus the delay.
                            _alertSeen = now + 5f; // not again
                        }
                    }
                    // Measured from the start of the Wait phase.
                    if (now - _t > 150f) Stop("Nothing bit for a long time, AFK fishing stopped.");
                }
                break;
            case Phase.Mini:
                // Leaving Fish ends the mini game, and the next cast waits 1.5 seconds.
                if (state != FishingState.Fish) { _phase = Phase.Idle; _next = now + 1.5f; }
                else
                {
                    PlayMiniGame(mgr, now);
                    if (now - _t > 60f) Stop("The mini game got stuck, AFK fishing stopped.");
                }
                break;
            }
        }

        /// <summary>
        /// Three failed casts in a row stop the loop, and each failure waits 1.5 seconds before the
        /// next attempt.
        /// </summary>
        private void Retry(string why)
        {
            _fails++;
            _phase = Phase.Idle;
            _next = Time.unscaledTime + 1.5f;
            OverrideSway = false;
            if (_fails >= 3) Stop(why + " AFK fishing stopped.");
        }

        /// <summary>
        /// A _counter value of 1 is the last round, which clicks at ClicksPerSecond (9 gives one
        /// click every 0.111 s). In earlier rounds it clicks only when the icon angle is near the
        /// zone centre, taken as zoneZ + degree/2. The tolerance is max(2, degree/4): a 40° zone
        /// has its centre 20° past zoneZ and accepts up to 10° either side. DeltaAngle handles the
        /// wrap around 360, so 350 and 10 are 20° apart. After each click there is a 0.35-second
        /// pause.
        /// </summary>
        private void PlayMiniGame(FishingManager mgr, float now)
        {
            if (now < _nextClick || M_Click == null || F_Counter == null) return;
            int rounds = (int)F_Counter.GetValue(mgr);
            if (rounds <= 0) return;
            if (rounds == 1) // last round: click as fast as the limit allows
            {
                _nextClick = now + 1f / ClicksPerSecond.Value;
                M_Click.Invoke(mgr, null);
                return;
            }
            var icon = F_Icon != null ? F_Icon.GetValue(mgr) as RectTransform : null;
            var zone = F_Zone != null ? F_Zone.GetValue(mgr) as RectTransform : null;
            if (icon == null || zone == null || F_Degree == null) return;
            float iconZ = icon.rotation.eulerAngles.z;
            float zoneZ = zone.rotation.eulerAngles.z;
            float degree = (float)F_Degree.GetValue(mgr);
            float target = zoneZ + degree * 0.5f;
            if (Mathf.Abs(Mathf.DeltaAngle(iconZ, target)) <= Mathf.Max(2f, degree * 0.25f))
            {
                _nextClick = now + 0.35f;
                M_Click.Invoke(mgr, null);
            }
        }

        public override void DrawHUD()
        {
            if (!_on) return;
            var mgr = SafeMgr();
            int bait = mgr != null ? BaitLeft(mgr) : 0;
            // When UseUpBait is off, the bait count is shown as "kept" instead of a number.
            ViewHint.TopPill("AFK fishing",
                "Caught " + _caught + "   •   Bait " + (UseUpBait.Value ? bait.ToString() : "kept") + "   •   " + AfkKey.Value + " stops",
                new Color(0.35f, 0.75f, 0.45f), -1f);
        }
    }

    [HarmonyPatch(typeof(InputManager), "IsMouseButton0Down", MethodType.Getter)]
    internal static class FishFakeDownPatch
    {
        /// <summary>
        /// It only forces true. When the counter is zero, the real input passes through unchanged.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (FishingFeature.FakeDown > 0) __result = true;
        }
    }

    [HarmonyPatch(typeof(InputManager), "IsMouseButton0", MethodType.Getter)]
    internal static class FishFakeHoldPatch
    {
        /// <summary>
        /// Forcing false while FakeUp is active means a real held button cannot contradict the
        /// faked release.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (FishingFeature.FakeHold > 0) __result = true;
            else if (FishingFeature.FakeUp > 0) __result = false;
        }
    }

    [HarmonyPatch(typeof(InputManager), "IsMouseButton0Up", MethodType.Getter)]
    internal static class FishFakeUpPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (FishingFeature.FakeUp > 0) __result = true;
        }
    }

    // ------------------------------------------------------------------
    // Keep the bait: with UseUpBait off, the bait counts are restored
    // right after StartMiniGame.
    // ------------------------------------------------------------------

    [HarmonyPatch(typeof(FishingManager), "StartMiniGame")]
    internal static class KeepBaitPatch
    {
        /// <summary>
        /// Takes a snapshot only while the feature is enabled, the loop is running and UseUpBait is
        /// off. In every other case __state stays null and the postfix does nothing. ToArray copies
        /// the counts, so later changes to the list do not affect the snapshot.
        /// </summary>
        private static void Prefix(FishingManager __instance, out int[] __state)
        {
            __state = null;
            try
            {
                var fish = Plugin.Get<FishingFeature>();
                if (fish == null || !fish.Enabled.Value || !fish.IsOn || fish.UseUpBait.Value) return;
                var counts = Traverse.Create(__instance).Field("_baitCounts").GetValue<List<int>>();
                if (counts != null) __state = counts.ToArray();
            }
            catch { }
        }

        private static void Postfix(FishingManager __instance, int[] __state)
        {
            try
            {
                if (__state == null) return;
                var counts = Traverse.Create(__instance).Field("_baitCounts").GetValue<List<int>>();
                if (counts == null) return;
                // Restores index by index up to the shorter of the two lengths, so a list that
                // changed length does not throw.
                for (int i = 0; i < counts.Count && i < __state.Length; i++) counts[i] = __state[i];
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(FishingManager), "CastFishingRod")]
    internal static class FishRecordCastPatch
    {
        /// <summary>
        /// Runs for the loop's own casts too, which RecordCast ignores while OverrideSway is set.
        /// </summary>
        private static void Postfix(FishingManager __instance) { FishingFeature.RecordCast(__instance); }
    }
}
