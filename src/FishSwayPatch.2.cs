/*
 * Adds a Harmony postfix to the fishing manager's update that passes the instance to
 * FishingFeature's sway routine.
 */
using HarmonyLib;

namespace TogetherPlus
{
    // Applies the fish sway after every FishingManager update.
    [HarmonyPatch(typeof(FishingManager), "Update")]
    internal static class FishSwayPatch
    {
        static void Postfix(FishingManager __instance) => FishingFeature.ApplySway(__instance);
    }
}
