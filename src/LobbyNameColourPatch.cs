/*
 * Restyles the lobby name passed to CreateRoom before that method runs, but only when the social
 * feature is present and enabled; any exception is logged at debug level and the name is left
 * unchanged.
 */
using System;
using HarmonyLib;

namespace TogetherPlus
{
    [HarmonyPatch(typeof(PurrLobby.LobbyManager), "CreateRoom", new Type[] { typeof(string) })]
    static class LobbyNameColourPatch
    {
        // Taking __0 by ref lets the prefix replace the first argument that CreateRoom receives.
        static void Prefix(ref string __0)
        {
            try
            {
                var soc = Plugin.Get<SocialFeature>();
                if (soc == null || !soc.Enabled.Value) return;
                string styled = soc.StyledLobbyName(__0);
                // Logs and reassigns only when styling actually changed the name.
                if (styled != __0) { Plugin.Log.LogInfo("Lobby name coloured (" + soc.LobbyNameStyle.Value + ")."); __0 = styled; }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Lobby name colour: " + e.Message); }
        }
    }
}
