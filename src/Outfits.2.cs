/*
 * Turns the worn customization into a text code that can be shared, and turns such a code back
 * into clothes. Export serializes the current CustomizationData to JSON, gzips it, Base64-encodes
 * it and puts the prefix in front; Decode undoes those steps in reverse order. Apply decodes a
 * code and asks Locked for pieces whose LevelCap is above the player's level. It changes nothing
 * if any are found; otherwise it stores the data, puts it on the player's controller and saves.
 * RegisterCommands wires the /outfit command to Export with the clipboard and to Apply with an
 * argument or the clipboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TogetherPlus
{
    /// Outfit codes with copy/paste and slots. The code is the game's CustomizationData as JSON, gzipped, Base64.
    /// A code is only applied when every piece in it is unlocked; otherwise the locked ones are named.
    internal static class Outfits
    {
        /// <summary>
        /// Export puts this text in front and Decode requires it, and both slice it off by
        /// Prefix.Length, so changing it makes earlier codes unreadable.
        /// </summary>
        private const string Prefix = "TP1:";
        private const int Slots = 10;

        private static string SlotFile => Plugin.DataFile("TogetherPlus-outfits.txt");

        /// <summary>The worn clothing as a code (to the clipboard).</summary>
        public static string Export()
        {
            var data = DataManager.I.CustomizationData;
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(data);
            byte[] raw = System.Text.Encoding.UTF8.GetBytes(json);
            using (var ms = new MemoryStream())
            {
                // The inner using closes the GZipStream before ms.ToArray runs, which flushes the
                // gzip trailer into the memory stream; reading the array inside that block would
                // give truncated data.
                using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress))
                    gz.Write(raw, 0, raw.Length);
                return Prefix + Convert.ToBase64String(ms.ToArray());
            }
        }

        public static CustomizationData Decode(string code)
        {
            // A null code becomes an empty string and fails the prefix check, so null and blank
            // input both throw the same message; whitespace around a pasted code is trimmed first.
            code = (code ?? "").Trim();
            if (!code.StartsWith(Prefix))
                throw new Exception("That is not an outfit code (it starts with TP1:).");
            // Invalid Base64 throws here, and a payload that is not gzip throws while reading;
            // both errors reach the caller unchanged.
            byte[] raw = Convert.FromBase64String(code.Substring(Prefix.Length));
            using (var ms = new MemoryStream(raw))
            using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
            using (var sr = new StreamReader(gz, System.Text.Encoding.UTF8))
                return Newtonsoft.Json.JsonConvert.DeserializeObject<CustomizationData>(sr.ReadToEnd());
        }

        /// Which choices are above your level (locked).
        private static List<string> Locked(CustomizationData d)
        {
            var locked = new List<string>();
            int lv = 0;
            // If the level cannot be read, the empty list is returned, so Apply then treats every
            // piece as unlocked.
            try { lv = DataManager.I.PlayerDataZip.Level; } catch { return locked; }
            var cs = ScriptableSingleton<CustomizationSettings>.I;
            try
            {
                foreach (var kv in d.AppearanceToShapeAndColors)
                {
                    var opts = cs.GetAppearanceOptions(kv.Key);
                    // Only an index inside the option list is checked; an unknown slot (null
                    // options) or an out-of-range index is not reported. For example, at level 5 a
                    // ShapeIndex 2 whose option has LevelCap 8 adds that key's name.
                    if (opts != null && kv.Value.ShapeIndex >= 0 && kv.Value.ShapeIndex < opts.Count
                        && opts[kv.Value.ShapeIndex].LevelCap > lv)
                        locked.Add(kv.Key.ToString());
                }
                foreach (var kv in d.OutfitToShapeAndColors)
                {
                    var opts = cs.GetOutfitOptions(kv.Key);
                    if (opts != null && kv.Value.ShapeIndex >= 0 && kv.Value.ShapeIndex < opts.Count
                        && opts[kv.Value.ShapeIndex].LevelCap > lv)
                        locked.Add(kv.Key.ToString());
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Outfit unlock check: " + ex.Message);
                // Any error during the scan is logged and replaced by a general exception, so
                // Apply stops before anything is worn.
                throw new Exception("The outfit could not be checked for locked pieces.");
            }
            return locked;
        }

        /// Puts on the clothes if every choice is unlocked; otherwise names the locked ones. Returns whether the outfit was worn.
        public static bool Apply(string code)
        {
            var data = Decode(code);
            if (data == null) throw new Exception("The code could not be read.");

            var locked = Locked(data);
            // When any piece is locked, the names are listed, comma-separated, and false is
            // returned without wearing or saving anything.
            if (locked.Count > 0)
            {
                Game.Say("<color=#f28b82>Not applied</color> - not unlocked yet: " + string.Join(", ", locked.ToArray()), 3.2f);
                return false;
            }

            Transform self = Game.SelfTransform();
            // The controller is searched below the player's transform first, then above it; a
            // missing transform also leads to the exception below.
            var ctrl = self != null
                ? (self.GetComponentInChildren<PlayerCustomizationController>() ?? self.GetComponentInParent<PlayerCustomizationController>()) : null;
            if (ctrl == null) throw new Exception("Your character was not found.");

            DataManager.I.CustomizationData = data;
            ctrl.ApplyCustomization(data);
            // A failed save is ignored, so the outfit stays worn for this session even when it
            // could not be stored.
            try { DataManager.I.SavePlayerData(); } catch { }
            return true;
        }

        // The numbered slots
        private static string[] ReadSlots()
        {
            var slots = new string[Slots];
            try
            {
                if (File.Exists(SlotFile))
                    foreach (string l in File.ReadAllLines(SlotFile))
                    {
                        int e = l.IndexOf('=');
                        // A line "3=code" fills index 2. Lines without an '=' after at least one
                        // character, with a non-number, or with a number outside 1–10 are skipped;
                        // a repeated number overwrites the earlier one.
                        if (e > 0 && int.TryParse(l.Substring(0, e), out int n) && n >= 1 && n <= Slots)
                            slots[n - 1] = l.Substring(e + 1);
                    }
            }
            catch { }
            return slots;
        }

        private static void WriteSlots(string[] s)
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
                    // With no argument it exports; the subcommand is matched case-insensitively.
                    string what = a.Length > 0 ? a[0].ToLowerInvariant() : "code";
                    if (what == "code")
                    {
                        string c = Export(); GUIUtility.systemCopyBuffer = c;
                        Game.Say("Outfit code copied to the clipboard (" + c.Length + " characters). Others paste it with /outfit paste.", 3.2f);
                    }
                    else if (what == "paste")
                    {
                        // Only the second argument is used as the code; without it the clipboard
                        // text is applied.
                        string c = a.Length > 1 ? a[1] : GUIUtility.systemCopyBuffer;
                        if (Apply(c)) Game.Say("Outfit applied.", 3.2f);
                    }
                    else Game.Say("/outfit code | paste [code]", 3.2f);
                }
            });
        }
    }
}
