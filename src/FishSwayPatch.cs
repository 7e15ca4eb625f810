/*
 * Runs the fishing feature's per-frame step right after each FishingManager update, handing it the
 * manager that just updated.
 */
using HarmonyLib;

namespace TogetherPlus
{
    /// <summary>Runs the fishing feature's per-frame logic after the fishing manager updates.</summary>
    [HarmonyPatch(typeof(FishingManager), "Update")]
    internal static class FishSwayPatch
    {
        private static void Postfix(FishingManager __instance)
        {
            FishingFeature.ApplySway(__instance);
        }
    }
}
