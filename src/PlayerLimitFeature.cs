/*
 * Lets the Players field on the lobby creation screen go beyond the game's own range. The feature
 * holds the configured maximum. A Harmony prefix takes over the field's stepper while the feature
 * is enabled and falls back to the game's method when the feature is off or on any error.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TogetherPlus
{
    internal sealed class PlayerLimitFeature : Feature
    {
        public override string Id => "PlayerLimit";
        public override string Title => "Player limit";
        public override string Description => "The Players field when creating a lobby goes up to the configured maximum (default 128).";
        protected override bool DefaultEnabled => true;

        public ConfigEntry<int> MaxPlayers;

        protected override void BindSettings(ConfigFile cfg)
        {
            // The acceptable range limits the setting to 16 through 249.
            MaxPlayers = cfg.Bind(Plugin.Sec(Title), "MaxPlayers", 128,
                new ConfigDescription("Highest value of the Players field in the Create Game screen (game default: 16). Steam allows 250 members and the game adds one, so the cap is 249.",
                    new AcceptableValueRange<int>(16, 249)));
        }
    }

    // Players field: steps of 1, Shift steps 10, Ctrl steps 50; capped at the
    // configured maximum.
    [HarmonyPatch(typeof(MultiplayerManager), "ChangeFilterPlayer")]
    internal static class PlayerStepperPatch
    {
        private static bool Prefix(MultiplayerManager __instance, int value, ref int __result)
        {
            try
            {
            var f = Plugin.Get<PlayerLimitFeature>();
            if (f == null || !f.Enabled.Value) return true; // original method

            // Mathf.Max with 16 guards against a stored value below the range.
            int cap = Mathf.Max(16, f.MaxPlayers.Value);
            // Ctrl takes priority over Shift when both are held.
            int step = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? 50
                     : Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 10 : 1;

            int cur = __instance.FilterPlayerValue;
            int next;
            // A value of 1 means up, and anything else means down. With a cap of 128 and Shift
            // held, stepping up from 120 gives 128 and a further up wraps to 1. Stepping down from
            // 5 gives 1, and a further down wraps to 128.
            if (value == 1) // up arrow
            {
                // at the cap it wraps around to 1
                next = cur >= cap ? 1 : Mathf.Min(cap, cur + step);
            }
            else // down arrow
            {
                next = cur <= 1 ? cap : Mathf.Max(1, cur - step);
            }

            // The prefix sets both the field and the return value and returns false, so the game's
            // own method does not run.
            __instance.FilterPlayerValue = next;
            __result = next;
            return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("PlayerStepper: " + e.Message);
                // Returning true lets the game's method handle the press whenever the prefix
                // throws.
                return true;
            }
        }
    }
}
