using HarmonyLib;
using TMPro;
using UnityEngine;

namespace TogetherPlus
{
    // Replaces the local player's name on outgoing chat lines with the status-decorated wire name.
    [HarmonyPatch(typeof(TextChannelManager), "SendMessageAsync")]
    internal static class ChatWireNamePatch
    {
        private static void Prefix(byte[] textBytes, ref byte[] userName)
        {
            try
            {
                StatusFeature sf = Plugin.Get<StatusFeature>();
                if (sf == null || !sf.Enabled.Value || textBytes == null) return;

                // never decorate the name of a mod message
                string text = System.Text.Encoding.Unicode.GetString(textBytes);
                if (text.StartsWith("<size=0>GT1|", System.StringComparison.Ordinal)) return;

                string self = Game.SelfName();
                string wire = sf.WireName(self);
                if (!string.IsNullOrEmpty(wire))
                    userName = System.Text.Encoding.Unicode.GetBytes(wire);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(TextChannelManager), "AddMessageUI")]
    internal static class ChatNamePatch
    {
        // Steam id of the sender of the chat line currently being built, when it can be told.
        internal static string LastSenderId;

        // returns false to hide the line when the chat guard says so
        private static bool Prefix(ref string userName, string text, int senderIndex, bool sendByPlayer, out string __state)
        {
            __state = null;
            if (ChatGuard.Hide(text)) return false;
            LastSenderId = null;
            try
            {
                // Remember who the line is from before any renaming.
                bool known = Sender(userName, senderIndex, sendByPlayer, out string id, out string plain);
                if (known)
                    LastSenderId = id;

                StatusFeature sf = Plugin.Get<StatusFeature>();
                if (sf == null || !sf.Enabled.Value) return true;   // status off: leave everyone's names alone

                string orig = userName;
                if (!known) return true;
                string decorated = sf.ChatName(id, plain);
                if (decorated != plain)
                {
                    userName = decorated;
                }
                else if (!sf.ShowInChat.Value)
                {
                    userName = plain;               // strip rich text only
                }
                // remember which player this line belongs to, for the postfix
                if (userName != orig || plain != orig)
                    __state = plain + "\u0001" + id;
            }
            catch { }
            return true;
        }

        // The player a chat line was typed by, as (steam id, plain name). false when it cannot be told
        // safely - two players can share a Steam name, and chat lines carry no user id, so a match is
        // only accepted when it is unambiguous.
        internal static bool Sender(string userName, int senderIndex, bool sendByPlayer, out string id, out string plain)
        {
            id = null;
            plain = null;

            if (sendByPlayer)
            {
                id = GtNet.SelfSteamId();
                plain = Game.SelfName();
                return !string.IsNullOrEmpty(id);
            }

            PlayerPanelController panel = Game.Panel;
            if (panel == null || panel.PlayerSteamIDs == null || string.IsNullOrEmpty(userName)) return false;
            string shown = Game.Strip(userName).Trim();
            bool decorated = userName.IndexOf('<') >= 0;

            // The seat the line was printed for is the most reliable answer when it matches the name.
            string atSeat = Game.NameAt(senderIndex);
            if (senderIndex >= 0 && senderIndex < panel.PlayerSteamIDs.Count && Fits(atSeat, shown, decorated))
            {
                id = panel.PlayerSteamIDs[senderIndex];
                plain = atSeat;
                return !string.IsNullOrEmpty(id);
            }

            // Fall back to the player list, but take a name only when it identifies one player.
            string found = null, foundName = null;
            foreach (PlayerInfo pi in Game.Players())
            {
                if (!Fits(pi.Name, shown, decorated) || string.IsNullOrEmpty(pi.SteamId)) continue;
                if (found != null && found != pi.SteamId) return false;   // two players share this name
                found = pi.SteamId;
                foundName = pi.Name;
            }
            if (found == null) return false;

            id = found;
            plain = foundName;
            return true;
        }

        // Does a shown (possibly rich-text decorated) chat name belong to the player called playerName?
        private static bool Fits(string playerName, string shown, bool decorated)
        {
            if (string.IsNullOrEmpty(playerName)) return false;
            playerName = playerName.Trim();
            if (string.Equals(playerName, shown, System.StringComparison.OrdinalIgnoreCase)) return true;
            return decorated && shown.IndexOf(playerName, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // After the line is built: hand its text element to the status feature.
        private static void Postfix(string userName, bool isLocal, string __state)
        {
            try
            {
                if (__state == null) return;
                StatusFeature sf = Plugin.Get<StatusFeature>();
                if (sf == null) return;
                string[] parts = __state.Split('\u0001');

                UIManager ui = MonoSingleton<UIManager>.I;
                Transform from = isLocal ? ui.TextContentLocalTransform : ui.TextContentGlobalTransform;
                if (from == null || from.childCount == 0) return;
                TMP_Text tmp = from.GetChild(from.childCount - 1).GetComponentInChildren<TMP_Text>();
                if (tmp != null) sf.RegisterLine(tmp, userName, parts[0], parts[1]);
            }
            catch { }
        }
    }

    // Applies the status tag to player names in the id info the game hands out.
    [HarmonyPatch(typeof(PlayerData), "GetPlayerIdInfo")]
    internal static class IdInfoNamePatch
    {
        private static void Postfix(ref PlayerIDInfo __result)
        {
            try
            {
                StatusFeature sf = Plugin.Get<StatusFeature>();
                if (sf == null || __result.Name == null) return;

                string orig = System.Text.Encoding.Unicode.GetString(__result.Name).Trim('\0');
                string plain = Game.Strip(orig).Trim();
                string wired = sf.TagWire(plain);
                if (wired != null) __result.Name = System.Text.Encoding.Unicode.GetBytes(wired);
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("Name tag for everybody: " + e.Message); }
        }
    }
}
