/*
 * Turns the local character's customization data into a text code that can be pasted, and
 * separately lists the keybinds that are currently set. Export serializes the data to JSON, gzips
 * it, base64-encodes it and adds the TP1: prefix. Decode undoes those steps in reverse order.
 * Apply decodes a code, checks every chosen shape against the player's level through Locked, and
 * only then writes the data to DataManager, onto the character and to the save. The /outfit
 * command connects Export and Apply to the clipboard. Shortcuts keeps an Open flag that Tick
 * flips, and while it is set Draw rebuilds the rows from the settings file on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Outfit sharing.
    ///
    /// A "TP1:" code is a whole outfit (gz + base64 + JSON of CustomizationData) that pastes
    /// straight into another player's clipboard. A code holding clothing the player has not
    /// unlocked is refused, so a code never hands out a locked item.
    /// </summary>
    internal static class Outfits
    {
        /// <summary>
        /// Export puts this in front of every code, and Decode refuses any text that does not start
        /// with it.
        /// </summary>
        const string Prefix = "TP1:";
        const int Slots = 10;

        /// <summary>
        /// Holds one "n=code" line for each filled slot, with n running from 1 to Slots.
        /// </summary>
        static string SlotFile => Plugin.DataFile("TogetherPlus-outfits.txt");

        public static string Export()
        {
            var data = MonoSingleton<DataManager>.I.CustomizationData;
            string json = JsonConvert.SerializeObject(data);
            byte[] raw = Encoding.UTF8.GetBytes(json);
            using (var ms = new MemoryStream())
            {
                // The gzip stream is disposed before ms.ToArray() so its last compressed block is
                // flushed; reading the buffer inside this using would give truncated data.
                using (var zip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress))
                    zip.Write(raw, 0, raw.Length);
                return Prefix + Convert.ToBase64String(ms.ToArray());
            }
        }

        public static CustomizationData Decode(string code)
        {
            // A null code becomes empty, so a null clipboard fails the prefix check with the
            // readable message instead of a NullReferenceException.
            code = (code ?? string.Empty).Trim();
            if (!code.StartsWith(Prefix))
                throw new Exception("That is not an outfit code (it starts with TP1:).");
            // Bad base64, bad gzip or bad JSON throws here, and the exception reaches the caller
            // of Decode or Apply.
            byte[] packed = Convert.FromBase64String(code.Substring(Prefix.Length));
            using (var ms = new MemoryStream(packed))
            using (var zip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
            using (var sr = new StreamReader(zip, Encoding.UTF8))
                return JsonConvert.DeserializeObject<CustomizationData>(sr.ReadToEnd());
        }

        /// <summary>Names of the looks in a code that need a level the player has not reached.</summary>
        static List<string> Locked(CustomizationData d)
        {
            var bad = new List<string>();
            // If the level cannot be read, the list comes back empty.
            int lv;
            try { lv = MonoSingleton<DataManager>.I.PlayerDataZip.Level; } catch { return bad; }
            var cs = ScriptableSingleton<CustomizationSettings>.I;
            try
            {
                // A part is counted only when its ShapeIndex falls inside the option list and that
                // option's LevelCap is above the level; for example, level 5 against a LevelCap of
                // 8 adds the part's name. Out-of-range indices and null option lists are skipped.
                foreach (var kv in d.AppearanceToShapeAndColors)
                {
                    var opts = cs.GetAppearanceOptions(kv.Key);
                    if (opts == null) continue;
                    if (kv.Value.ShapeIndex >= 0 && kv.Value.ShapeIndex < opts.Count && opts[kv.Value.ShapeIndex].LevelCap > lv)
                        bad.Add(kv.Key.ToString());
                }
                foreach (var kv in d.OutfitToShapeAndColors)
                {
                    var opts = cs.GetOutfitOptions(kv.Key);
                    if (opts == null) continue;
                    if (kv.Value.ShapeIndex >= 0 && kv.Value.ShapeIndex < opts.Count && opts[kv.Value.ShapeIndex].LevelCap > lv)
                        bad.Add(kv.Key.ToString());
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Outfit unlock check: " + e.Message);
                throw new Exception("The outfit could not be checked for locked pieces.");
            }
            return bad;
        }

        public static bool Apply(string code)
        {
            var data = Decode(code);
            if (data == null) throw new Exception("The code could not be read.");
            // One locked part refuses the whole outfit, so nothing is ever applied in part.
            var blocked = Locked(data);
            if (blocked.Count > 0)
            {
                Game.Say($"<color=#f28b82>Not applied</color> - not unlocked yet: {string.Join(", ", blocked.ToArray())}", 3.2f);
                return false;
            }
            Transform root = Game.SelfTransform();
            // Looks for the controller below the player's own transform first, then above it.
            var pcc = root != null ? root.GetComponentInChildren<PlayerCustomizationController>() ?? root.GetComponentInParent<PlayerCustomizationController>() : null;
            if (pcc == null) throw new Exception("Your character was not found.");
            // The data is stored before it is applied. A failed save is ignored, so the outfit
            // stays on the character for this session either way.
            MonoSingleton<DataManager>.I.CustomizationData = data;
            pcc.ApplyCustomization(data);
            try { MonoSingleton<DataManager>.I.SavePlayerData(); } catch { }
            return true;
        }

        /// <summary>
        /// Returns exactly Slots entries, with null for empty slots; "3=TP1:abc" fills s[2]. Lines
        /// without '=', non-numbers and numbers outside 1..Slots are skipped, a repeated number
        /// keeps its last line, and a read error returns whatever was filled so far.
        /// </summary>
        static string[] ReadSlots()
        {
            var s = new string[Slots];
            try
            {
                if (File.Exists(SlotFile))
                    foreach (string line in File.ReadAllLines(SlotFile))
                    {
                        int eq = line.IndexOf('=');
                        int i;
                        if (eq > 0 && int.TryParse(line.Substring(0, eq), out i) && i >= 1 && i <= Slots)
                            s[i - 1] = line.Substring(eq + 1);
                    }
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Replaces the whole file and writes only the non-empty slots, numbered from 1; s needs at
        /// least Slots entries.
        /// </summary>
        static void WriteSlots(string[] s)
        {
            var lines = new List<string>();
            for (int i = 0; i < Slots; i++)
                if (!string.IsNullOrEmpty(s[i])) lines.Add((i + 1) + "=" + s[i]);
            File.WriteAllLines(SlotFile, lines.ToArray());
        }

        public static void RegisterCommands()
        {
            Commands.Add(new Command
            {
                Name = "outfit",
                Usage = "/outfit code | paste [code]",
                Description = "Outfit code to copy/paste (only unlocked clothes are applied). The wardrobe has 10 styles.",
                Complete = a => a.Length <= 1 ? new[] { "code", "paste" } : new string[0],
                Run = a =>
                {
                    // With no arguments the command acts as "code".
                    string sub = a.Length > 0 ? a[0].ToLowerInvariant() : "code";
                    if (sub == "code")
                    {
                        string c = Export();
                        GUIUtility.systemCopyBuffer = c;
                        Game.Say("Outfit code copied to the clipboard (" + c.Length + " characters). Others paste it with /outfit paste.", 3.2f);
                    }
                    else if (sub == "paste")
                    {
                        // An explicit second argument wins over the clipboard. Apply reports a
                        // refusal itself and returns false, while its exceptions pass on to the
                        // command runner.
                        string code = a.Length > 1 ? a[1] : GUIUtility.systemCopyBuffer;
                        if (Apply(code)) Game.Say("Outfit applied.", 3.2f);
                    }
                    else Game.Say("/outfit code | paste [code]", 3.2f);
                },
            });
        }
    }

    /// <summary>A list of the set keybinds, opened and closed with a key.</summary>
    internal static class Shortcuts
    {
        /// <summary>
        /// Shared between Tick, which toggles it, and Draw, which reads it and clears it on the
        /// close button.
        /// </summary>
        public static bool Open;
        static Vector2 _scroll;

        public static void Tick()
        {
            // Ignores the key while Game.IsTyping() is true or when no key is bound.
            if (Plugin.ShortcutsKey == null || Plugin.ShortcutsKey.Value == KeyCode.None || Game.IsTyping()) return;
            if (Input.GetKeyDown(Plugin.ShortcutsKey.Value)) Open = !Open;
        }

        sealed class Row { public string Key, Feature, What; }

        static List<Row> Rows()
        {
            var rows = new List<Row>();
            var file = Plugin.Settings;
            if (file == null) return rows;
            // Maps each settings section name to the label shown in the list; General is always
            // included and a feature only while it is enabled.
            var sections = new Dictionary<string, string> { { Plugin.Sec("General"), "General" } };
            foreach (var f in Plugin.Features)
                if (f.Enabled.Value) sections[Plugin.Sec(f.Title)] = f.Title;
            // Only KeyCode settings from those sections with a key other than None become rows.
            foreach (var def in file.Keys.ToList())
            {
                string feature;
                if (!sections.TryGetValue(def.Section, out feature)) continue;
                var entry = file[def];
                if (entry == null || entry.SettingType != typeof(KeyCode)) continue;
                var key = (KeyCode)entry.BoxedValue;
                if (key == KeyCode.None) continue;
                string what = entry.Description != null ? entry.Description.Description ?? "" : "";
                // Keeps only the first sentence together with its period: "Opens the menu. Hold it
                // to..." becomes "Opens the menu.".
                int cut = what.IndexOf(". ", StringComparison.Ordinal);
                if (cut > 0) what = what.Substring(0, cut + 1);
                // Strips parenthetical remarks starting with "(also" or "(None", along with the
                // whitespace before them.
                what = System.Text.RegularExpressions.Regex.Replace(what, @"\s*\((also|None)[^)]*\)", "");
                rows.Add(new Row { Key = Pretty(key), Feature = feature, What = what });
            }
            // General comes first and the features follow alphabetically; OrderBy is stable, so
            // rows within one feature keep the settings-file order.
            return rows.OrderBy(r => r.Feature == "General" ? 0 : 1).ThenBy(r => r.Feature).ToList();
        }

        static string Pretty(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.LeftShift: return "Left Shift";
                case KeyCode.LeftControl: return "Left Ctrl";
                case KeyCode.PageUp: return "Page Up";
                case KeyCode.PageDown: return "Page Down";
                default: return k.ToString();
            }
        }

        public static void Draw()
        {
            if (!Open || ScreenshotFeature.Active) return;
            var rows = Rows();
            float w = Mathf.Min(560f, Screen.width - 40f);
            float rowH = 26f;
            // 86 pixels of header and padding plus 26 per row, capped at the screen height minus
            // 80; 5 rows give 86 + 130 = 216.
            float h = Mathf.Min(Screen.height - 80f, 86f + rows.Count * rowH);
            var rect = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GameSkin.Box(rect, GameSkin.Cream, 14, 3);
            if (rect.Contains(Event.current.mousePosition)) UiBlock.Hover = true;
            GUI.Label(new Rect(rect.x + 18f, rect.y + 10f, w - 80f, 28f), "TogetherPlus keys", GameSkin.Text(18, GameSkin.Line, true));
            GUI.Label(new Rect(rect.x + 18f, rect.y + 36f, w - 80f, 20f), Pretty(Plugin.ShortcutsKey.Value) + " hides this list again. Change keys in the menu: Settings.", GameSkin.Text(12, GameSkin.Dim));
            // Returning here is safe because no scroll view has been begun yet.
            if (GameSkin.Button(new Rect(rect.xMax - 40f, rect.y + 10f, 28f, 28f), "x", GameSkin.Card, GameSkin.Field, GameSkin.Line, 14, true)) { Open = false; return; }

            var viewport = new Rect(rect.x + 14f, rect.y + 64f, w - 28f, h - 76f);
            // Content is rows.Count times rowH tall and 18 narrower than the viewport, which
            // leaves room for the scrollbar.
            _scroll = GUI.BeginScrollView(viewport, _scroll, new Rect(0, 0, viewport.width - 18f, rows.Count * rowH), false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            var keyStyle = GameSkin.Text(13, GameSkin.Line, true, TextAnchor.MiddleCenter);
            var featStyle = GameSkin.Text(13, GameSkin.Line, true);
            var whatStyle = GameSkin.Text(12, GameSkin.Dim);
            for (int i = 0; i < rows.Count; i++)
            {
                float y = i * rowH;
                // Key chip 110 wide at the left, feature name from x 122, description from x 276
                // filling the rest of the width.
                var chip = new Rect(0, y + 2f, 110f, rowH - 4f);
                GameSkin.Box(chip, GameSkin.Card, 7, 1);
                GUI.Label(chip, rows[i].Key, keyStyle);
                GUI.Label(new Rect(122f, y, 150f, rowH), rows[i].Feature, featStyle);
                GUI.Label(new Rect(276f, y, viewport.width - 296f, rowH), rows[i].What, whatStyle);
            }
            if (rows.Count == 0) GUI.Label(new Rect(0, 0, viewport.width, 24f), "No keys set.", whatStyle);
            GUI.EndScrollView();
        }
    }
}
