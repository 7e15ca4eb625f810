/*
 * Finds an emoji-capable OS font once, adds it to TextMeshPro's global fallback list, and reports
 * whether a string's first character can be drawn. TryInstall sets Fa and the done flag. Can reads
 * both and caches its answers, so a miss seen before TryInstall runs is checked again later.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using TMPro;

namespace TogetherPlus
{
    internal static class EmojiFont
    {
        public static TMP_FontAsset Fa;
        static bool _done;
        /// <summary>
        /// Cache of Can results by string. Misses seen before TryInstall has run are not stored.
        /// </summary>
        static readonly Dictionary<string, bool> _can = new Dictionary<string, bool>();

        public static bool Can(string e)
        {
            if (string.IsNullOrEmpty(e)) return false;
            if (_can.TryGetValue(e, out bool b)) return b;
            try
            {
                // Only the first code point is checked, so a surrogate pair counts as one
                // character but any characters after it are ignored.
                int cp = char.ConvertToUtf32(e, 0);
                TMP_FontAsset d = TMP_Settings.defaultFontAsset;
                if (d != null && d.HasCharacter(cp)) b = true;
                if (!b && Fa != null) { uint[] _; b = Fa.TryAddCharacters(new[] { (uint)cp }, out _, false) || Fa.HasCharacter(cp); }
            }
            catch { b = false; }
            // A miss before any install attempt is not cached, so the same string is checked again
            // once TryInstall may have set Fa.
            if (!b && Fa == null && !_done) return false;
            _can[e] = b; return b;
        }

        public static void TryInstall()
        {
            // The flag is set before searching, so a failed search is never repeated.
            if (_done) return; _done = true;
            try
            {
                TMP_FontAsset fa = null;
                string[] names = { "Segoe UI Emoji", "Segoe UI Symbol", "Noto Color Emoji", "Apple Color Emoji" };
                foreach (var n in names)
                {
                    try
                    {
                        // Looked up by reflection so the family-name overload is used when it
                        // exists, with the OS Font path below as the fallback.
                        MethodInfo m = typeof(TMP_FontAsset).GetMethod("CreateFontAsset", new[] { typeof(string), typeof(string), typeof(int) });
                        if (m != null) fa = m.Invoke(null, new object[] { n, "Regular", 90 }) as TMP_FontAsset;
                        if (fa == null)
                        {
                            Font dyn = Font.CreateDynamicFontFromOSFont(n, 90);
                            if (dyn != null) fa = TMP_FontAsset.CreateFontAsset(dyn);
                        }
                    }
                    catch { fa = null; }
                    if (fa != null) break;
                }
                if (fa == null) { Plugin.Log.LogInfo("Emoji font: none found, emoji may show as boxes."); return; }
                // Dynamic population lets TryAddCharacters in Can add glyphs on demand.
                fa.atlasPopulationMode = AtlasPopulationMode.Dynamic;
                Fa = fa;
                List<TMP_FontAsset> ch = TMP_Settings.fallbackFontAssets;
                if (ch != null) ch.Add(fa);
                Plugin.Log.LogInfo("Emoji font installed: " + fa.name);
            }
            catch (Exception e) { Plugin.Log.LogInfo("Emoji font failed: " + e.Message); }
        }
    }
}
