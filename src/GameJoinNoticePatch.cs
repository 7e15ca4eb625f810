using HarmonyLib;

namespace TogetherPlus
{
    // When our Join/Leave feature is active, skip the game's own
    // join notification.
    [HarmonyPatch(typeof(PlayerCustomizationController), "JoinServerNotificationRPC_Original_1")]
    internal static class GameJoinNoticePatch
    {
        private static bool Prefix()
        {
            try
            {
                var jl = Plugin.Get<JoinLeaveFeature>();
                if (jl != null && jl.Enabled.Value && jl.Mode.Value != "Off")
                {
                    return false;
                }
            }
            catch { }
            return true;
        }
    }
}
