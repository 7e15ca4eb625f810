/*
 * Gives the add-on's features one place to reach the game's chat, player panel, UI, input and
 * settings singletons, to show notices, and to resolve players, without crashing when no session
 * exists. Every singleton getter catches exceptions and returns null, so callers only need a null
 * check. Players() walks the panel's parallel lists by index. For each entry it picks a body
 * transform, decides whether it is the local player, and takes a name from the chat user name, the
 * decoded ID bytes or the name-plate text, in that order. NameAt and FindPlayer rebuild that whole
 * list on every call.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using PurrNet;

namespace TogetherPlus
{
    /// <summary>
    /// One panel entry as built by Players(); being a struct, a value taken from the list or from
    /// FindPlayer is a copy, and changing it does not touch the list.
    /// </summary>
    internal struct PlayerInfo
    {
        /// <summary>
        /// Position in the panel's PlayerControllers list, which also indexes the SteamIDs,
        /// transforms and ID lists.
        /// </summary>
        public int Index;
        public string Name;
        public string SteamId;
        public PlayerController Controller;
        public Transform Transform;   // the body transform
        public bool IsSelf;
        /// <summary>
        /// Gives the origin instead of throwing when no transform was set or Unity has destroyed
        /// it.
        /// </summary>
        public Vector3 Position => Transform != null ? Transform.position : Vector3.zero;
    }

    /// <summary>Game access helpers. Touching a NetworkSingleton outside a session throws, hence try/catch everywhere.</summary>
    internal static class Game
    {
        /// <summary>The game leaves rich-text tags in its strings; remove them.</summary>
        public static string Strip(string s)
        {
            // Null and empty both give an empty string, so callers can chain Trim; for example
            // "<b>Ann</b>" becomes "Ann".
            return string.IsNullOrEmpty(s) ? "" : Tags.Replace(s, "");
        }
        /// <summary>
        /// Removes any run from '&lt;' to the next '&gt;', so plain text with a '&lt;' followed
        /// later by a '&gt;' loses that span too.
        /// </summary>
        private static readonly Regex Tags = new Regex(@"<[^>]+>", RegexOptions.Compiled);

        /// <summary>
        /// Each access reads the singleton again, so the methods below copy it into a local before
        /// using it twice.
        /// </summary>
        public static TextChannelManager Chat
        {
            get { try { return NetworkSingleton<TextChannelManager>.I; } catch { return null; } }
        }

        public static PlayerPanelController Panel
        {
            get { try { return NetworkSingleton<PlayerPanelController>.I; } catch { return null; } }
        }

        public static UIManager UI
        {
            get { try { return MonoSingleton<UIManager>.I; } catch { return null; } }
        }

        public static InputManager Inp
        {
            get { try { return MonoSingleton<InputManager>.I; } catch { return null; } }
        }

        public static GameSettings Settings
        {
            get { try { return ScriptableSingleton<GameSettings>.I; } catch { return null; } }
        }

        /// <summary>Native game notification.</summary>
        public static void Notify(string text)
        {
            // Failures are only logged at debug level, so a notice can never break the caller.
            try
            {
                var ch = Chat;
                if (ch != null) ch.AddNotification(L.T(text));
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("Notify failed: " + e.Message); }
        }

        /// <summary>Toast popup, or a notification when toasts are off.</summary>
        public static void Say(string text, float hold = 3.2f)
        {
            text = L.T(text);
            // A toast needs the toast feature registered and enabled and do-not-disturb off;
            // otherwise the text goes to chat behind a coloured tag.
            if (Plugin.Get<ToastFeature>() != null && Plugin.Get<ToastFeature>().Enabled.Value && !DndFeature.Active) Toast.Push(text, hold);
            else Notify("<color=#8ab4f8>[TP]</color> " + text);
        }

        /// <summary>True while the player is physically typing (chat field focused or chat open).</summary>
        public static bool IsTyping()
        {
            try
            {
                // A focused TextMeshPro input field anywhere in the UI counts, not only the chat
                // box.
                var es = UnityEngine.EventSystems.EventSystem.current;
                if (es != null && es.currentSelectedGameObject != null && es.currentSelectedGameObject.GetComponent<TMPro.TMP_InputField>() != null)
                    return true;
                var ch = Chat;
                if (ch != null && ch.IsInputEntered) return true;
            }
            catch { }
            // Any error is treated as not typing.
            return false;
        }

        /// <summary>Your own player name, with formatting tags removed.</summary>
        public static string SelfName()
        {
            try
            {
                var ch = Chat;
                // Uses a slightly looser pattern than Strip, which also removes "<>"; "You" is
                // returned only when chat is missing or the raw name is empty, so a name made only
                // of tags still comes back empty.
                if (ch != null && !string.IsNullOrEmpty(ch.UserName))
                    return Regex.Replace(ch.UserName, @"<[^>]*>", "").Trim();
            }
            catch { }
            return "You";
        }

        /// <summary>Your own player transform.</summary>
        public static Transform SelfTransform()
        {
            try { var ch = Chat; return ch != null ? ch.MainPlayer : null; }
            catch { return null; }
        }

        /// <summary>The local player's controller.</summary>
        public static PlayerController SelfController()
        {
            try { var ch = Chat; return ch != null ? ch.MainPlayerController : null; }
            catch { return null; }
        }

        /// <summary>
        /// Your own names as others see them: the chat user name, your name on the player panel
        /// and the name tag override; tags removed, no empty ones, each once.
        /// </summary>
        public static List<string> MyNames()
        {
            var names = new List<string>();
            System.Action<string> add = n =>
            {
                n = Strip(n).Trim();
                if (n.Length > 0 && !names.Exists(x => string.Equals(x, n, System.StringComparison.OrdinalIgnoreCase))) names.Add(n);
            };
            try { var ch = Chat; if (ch != null) add(ch.UserName); } catch { }
            try
            {
                var panel = Panel;
                foreach (var p in Players())
                {
                    if (!p.IsSelf) continue;
                    add(p.Name);
                    if (panel != null && panel.IDInfos != null && p.Index < panel.IDInfos.Count) add(DecodeName(panel.IDInfos[p.Index].Name));
                }
            }
            catch { }
            try
            {
                var st = Plugin.Get<StatusFeature>();
                if (st != null && st.Enabled.Value) add(st.DisplayNameOverride.Value);
            }
            catch { }
            return names;
        }


        /// <summary>Player name from the game's name-plate bytes.</summary>
        private static string DecodeName(byte[] bytes)
        {
            // Reads the bytes as UTF-16 little-endian and trims NUL padding. If that gives
            // nothing, or any character below 32, it rereads them as UTF-8. Example: 41 00 6E 00
            // decodes to "An" and is kept.
            if (bytes == null || bytes.Length == 0) return "";
            string s = System.Text.Encoding.Unicode.GetString(bytes).Trim('\0');
            bool printable = s.Length > 0;
            foreach (char ch in s) if (ch < 32) { printable = false; break; }
            if (!printable)
            {
                // Not valid UTF-16, it was probably plain text written as bytes.
                s = System.Text.Encoding.UTF8.GetString(bytes).Trim('\0');
            }
            return Strip(s).Trim();
        }

        /// <summary>
        /// Looked up once; if the game has no such field it stays null and the name-plate fallback
        /// is skipped.
        /// </summary>
        private static readonly System.Reflection.FieldInfo NameText =
            AccessTools.Field(typeof(PlayerController), "_playerNameText");

        /// <summary>The name of the player at the given panel index, or null while unknown.</summary>
        public static string NameAt(int index)
        {
            // Null means no entry has that index; an existing entry with no usable name gives an
            // empty string instead.
            foreach (var p in Players()) if (p.Index == index) return p.Name;
            return null;
        }

        /// <summary>All connected players with their names and bodies.</summary>
        public static List<PlayerInfo> Players()
        {
            var list = new List<PlayerInfo>();
            try
            {
                var panel = Panel;
                if (panel == null || panel.PlayerControllers == null) return list;
                // Entries with a null controller are skipped, so a list position can differ from
                // Index.
                for (int i = 0; i < panel.PlayerControllers.Count; i++)
                {
                    var pc = panel.PlayerControllers[i];
                    if (pc == null) continue;
                    var info = new PlayerInfo { Index = i, Controller = pc };
                    // The other panel lists are read only when they are long enough for i, so a
                    // shorter list gives an empty ID, the controller's own transform or no decoded
                    // name instead of an exception.
                    info.SteamId = panel.PlayerSteamIDs != null && i < panel.PlayerSteamIDs.Count ? panel.PlayerSteamIDs[i] : "";
                    Transform body = null;
                    if (panel.PlayerTransforms != null && i < panel.PlayerTransforms.Count && panel.PlayerTransforms[i] != null)
                        body = panel.PlayerTransforms[i].transform;
                    info.Transform = body != null ? body : pc.transform;
                    // If isOwner throws, IsSelf stays false and the transform comparison below
                    // decides.
                    try { info.IsSelf = pc.isOwner; } catch { }

                    // Compare transforms as well, the networked identity is not always marked as owned.
                    var self = SelfTransform();
                    // IsChildOf is also true for the same transform, so a controller placed
                    // anywhere under the local player's transform counts as self.
                    if (!info.IsSelf && self != null && (info.Transform == self || pc.transform == self || pc.transform.IsChildOf(self)))
                        info.IsSelf = true;

                    string name = "";
                    if (info.IsSelf) name = SelfName();
                    // The local player tries its chat name first; everyone else, or a self name
                    // that came out empty, falls through to the ID bytes and then to the name
                    // plate.
                    if (string.IsNullOrEmpty(name) && panel.IDInfos != null && i < panel.IDInfos.Count)
                        name = DecodeName(panel.IDInfos[i].Name);
                    if (string.IsNullOrEmpty(name))
                    {
                        // Fall back to the text shown on the player's name plate.
                        try
                        {
                            var txt = NameText != null ? NameText.GetValue(pc) as TMP_Text : null;
                            if (txt != null) name = Strip(txt.text).Trim();
                        }
                        catch { }
                    }
                    // May still be empty; FindPlayer never returns such a player as a partial
                    // match.
                    info.Name = name;
                    list.Add(info);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("Players failed: " + e.Message); }
            return list;
        }

        /// <summary>Find a player by name, full match preferred.</summary>
        public static PlayerInfo? FindPlayer(string query, bool includeSelf = false)
        {
            // A null or empty query matches nobody.
            if (string.IsNullOrEmpty(query)) return null;
            var players = Players();
            PlayerInfo? partial = null;
            foreach (var p in players)
            {
                if (p.IsSelf && !includeSelf) continue;
                // An exact case-insensitive match returns at once; otherwise the first name
                // containing the query is kept. Example: with "Annabel" listed before "Ann", the
                // query "ann" keeps Annabel as partial but returns Ann on the exact match; "nab"
                // returns Annabel.
                if (string.Equals(p.Name, query, System.StringComparison.OrdinalIgnoreCase)) return p;
                if (partial == null && !string.IsNullOrEmpty(p.Name) &&
                    p.Name.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0) partial = p;
            }
            return partial;
        }

        /// <summary>Colour to hex for rich text.</summary>
        public static string Hex(Color c) { return ColorUtility.ToHtmlStringRGB(c); }
    }
}
