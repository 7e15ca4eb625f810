/*
 * Replaces the game's step logic for the Players field on the Create Game screen with one that
 * runs from 1 up to a configured cap and wraps at both ends. The feature is enabled by default and
 * binds the cap. The Harmony prefix reads the cap on every call, writes the new value into the
 * manager and returns false so the game's own method is skipped. If the feature is missing or
 * disabled, or anything throws, the prefix returns true and the game's original stepping runs.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Raises how many players the game's "Players" field on the Create Game screen can go up to.
    /// The stepper wraps around between 1 and the configured maximum; hold Shift for steps of 10
    /// and Ctrl for steps of 50.
    /// </summary>
    internal sealed class PlayerLimitFeature : Feature
    {
        public ConfigEntry<int> MaxPlayers;

        public override string Id { get { return "PlayerLimit"; } }
        public override string Title { get { return "Player limit"; } }

        public override string Description
        {
            get { return "The Players field when creating a lobby goes up to the configured maximum (default 128)."; }
        }

        protected override bool DefaultEnabled { get { return true; } }

        protected override void BindSettings(BepInEx.Configuration.ConfigFile cfg)
        {
            // The acceptable range makes the config system keep the value between 16 and 249.
            MaxPlayers = cfg.Bind(Plugin.Sec(Title), "MaxPlayers", 128, new BepInEx.Configuration.ConfigDescription("Highest value of the Players field in the Create Game screen (game default: 16). Steam allows 250 members and the game adds one, so the cap is 249.", new BepInEx.Configuration.AcceptableValueRange<int>(16, 249)));
        }
    }

    [HarmonyPatch(typeof(MultiplayerManager), "ChangeFilterPlayer")]
    internal static class PlayerStepperPatch
    {
        private static bool Prefix(MultiplayerManager __instance, int value, ref int __result)
        {
            try
            {
                PlayerLimitFeature f = Plugin.Get<PlayerLimitFeature>();
                if (f == null || !f.Enabled.Value) return true;

                // Guards again so the cap never drops below 16.
                int maxPlayers = Mathf.Max(16, f.MaxPlayers.Value);
                bool fast = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                bool med = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                // Ctrl takes priority over Shift when both are held.
                int step = fast ? 50 : med ? 10 : 1;
                int current = __instance.FilterPlayerValue;
                int next;
                // A value of 1 steps up; any other value steps down. With a cap of 128: 125 plus
                // 10 clamps to 128, 128 plus anything wraps to 1, 5 minus 10 clamps to 1, and 1
                // minus anything wraps to 128.
                if (value == 1) next = current >= maxPlayers ? 1 : Mathf.Min(maxPlayers, current + step);
                else next = current <= 1 ? maxPlayers : Mathf.Max(1, current - step);

                // Both the manager field and the method result are set, since the original method
                // does not run.
                __instance.FilterPlayerValue = next;
                __result = next;
                return false;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("PlayerStepper: " + ex.Message); return true; }
        }
    }
}
