/*
 * Hooks Enter in the text channel so chat commands are checked first; the void prefix lets the
 * game's own Enter handling run afterwards.
 */
using System;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using Rect = UnityEngine.Rect;

namespace TogetherPlus
{
    [HarmonyPatch(typeof(TextChannelManager), "OnEnterPressed")]
    internal static class EnterPressedPatch
    {
        private static void Prefix()
        {
            try
            {
                Commands.OnEnter();
                // After the commands and hooks, so a claimed (cleared) line keeps the reply pending.
                RepliesFeature.OnEnter(Game.UI);
            }
            catch (Exception e)
            {
                // Only logged, so a failing command never escapes into the game's Enter handling.
                Plugin.Log.LogWarning("OnEnter failed: " + e.Message);
            }
        }
    }
}
