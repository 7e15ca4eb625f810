/*
 * Builds a table of every key binding found in the plugin's config and draws it in the middle of
 * the screen. Tick flips Open when the shortcuts key is pressed outside text input. While Open,
 * Draw rebuilds the rows on every call through Rows, which keeps KeyCode entries from the General
 * section and from enabled features' sections, shortens their descriptions and sorts General
 * first. Pretty gives readable key names for both the rows and the header.
 */
using System;
using UnityEngine;

namespace TogetherPlus
{
    /// All keyboard shortcuts in one list. Each key in the list shows what it does and which feature it belongs to.
    /// The shortcuts key opens and closes the list; keys are changed in the menu's settings.
    internal static class Shortcuts
    {
        public static bool Open;
        /// <summary>
        /// The scroll position persists across calls because Draw runs on every GUI pass.
        /// </summary>
        private static Vector2 _scroll;

        public static void Tick()
        {
            // A missing config entry or a key of None turns the toggle off; the typing check stops
            // a key typed in chat from opening the list.
            if (Plugin.ShortcutsKey == null || Plugin.ShortcutsKey.Value == KeyCode.None || Game.IsTyping()) return;
            if (Input.GetKeyDown(Plugin.ShortcutsKey.Value)) Open = !Open;
        }

        private sealed class Row { public string Key; public string Feature; public string What; }

        /// One row per key. Everything with a key function, and what it controls.
        private static System.Collections.Generic.List<Row> Rows()
        {
            var list = new System.Collections.Generic.List<Row>();
            var cfg = Plugin.Settings;
            if (cfg == null) return list;

            // Maps a config section name, as built by Plugin.Sec, to the title shown. Sections of
            // disabled features are absent, so their keys are skipped.
            var sectionFeature = new System.Collections.Generic.Dictionary<string, string>();
            sectionFeature[Plugin.Sec("General")] = "General";
            foreach (var f in Plugin.Features) if (f.Enabled.Value) sectionFeature[Plugin.Sec(f.Title)] = f.Title;

            foreach (var def in new System.Collections.Generic.List<BepInEx.Configuration.ConfigDefinition>(cfg.Keys))
            {
                string feature;
                if (!sectionFeature.TryGetValue(def.Section, out feature)) continue;
                var entry = cfg[def];
                // Only KeyCode settings count, and unbound ones (None) are left out.
                if (entry == null || entry.SettingType != typeof(KeyCode)) continue;
                var key = (KeyCode)entry.BoxedValue;
                if (key == KeyCode.None) continue;
                // The rest of the description ("(also: ...)" and "(None to use ...)" only explain the other keys)
                string what = entry.Description == null ? "" : (entry.Description.Description ?? "");
                // Keeps only the first sentence, then strips "(also…)" or "(None…)" groups. For
                // example, "Opens the map (also: F2). Hold to zoom." becomes "Opens the map (also:
                // F2)." and then "Opens the map."
                int cut = what.IndexOf(". ", StringComparison.Ordinal);
                if (cut > 0) what = what.Substring(0, cut + 1);
                what = System.Text.RegularExpressions.Regex.Replace(what, @"\s*\((also|None)[^)]*\)", "");
                list.Add(new Row { Key = Pretty(key), Feature = feature, What = what });
            }
            // General first, then per feature
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(
                System.Linq.Enumerable.OrderBy(list, r => r.Feature == "General" ? 0 : 1), r => r.Feature));
        }

        private static string Pretty(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.LeftShift: return "Left Shift";
                case KeyCode.LeftControl: return "Left Ctrl";
                case KeyCode.PageUp: return "Page Up";
                case KeyCode.PageDown: return "Page Down";
                // Other keys use their enum name, such as "F1".
                default: return k.ToString();
            }
        }

        public static void Draw()
        {
            // Nothing is drawn while screenshot mode is active.
            if (!Open || ScreenshotFeature.Active) return;

            var rows = Rows();
            float w = Mathf.Min(560f, Screen.width - 40f);
            float rowH = 26f;
            // There are 86 pixels for the header plus 26 per row, capped at screen height minus
            // 80; 10 rows give 346, and rows that do not fit scroll.
            float h = Mathf.Min(Screen.height - 80f, 86f + rows.Count * rowH);
            var rect = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);

            GameSkin.Box(rect, GameSkin.Cream, 14, 3);
            // Marks the UI as hovered only while the mouse is over the panel.
            if (rect.Contains(Event.current.mousePosition)) UiBlock.Hover = true;

            GUI.Label(new Rect(rect.x + 18, rect.y + 10, w - 80, 28), "TogetherPlus keys", GameSkin.Text(18, GameSkin.Line, true));
            GUI.Label(new Rect(rect.x + 18, rect.y + 36, w - 80, 20), Pretty(Plugin.ShortcutsKey.Value) + " hides this list again. Change keys in the menu: Settings.", GameSkin.Text(12, GameSkin.Dim));
            if (GameSkin.Button(new Rect(rect.xMax - 40, rect.y + 10, 28, 28), "x", GameSkin.Card, GameSkin.Field, GameSkin.Line, 14)) { Open = false; return; }

            var view = new Rect(rect.x + 14, rect.y + 64, w - 28, rect.height - 76);
            // The content is rows×26 high; its width is 18 less than the view, which leaves room
            // for the vertical scrollbar. The row rectangles below are relative to the view.
            _scroll = GUI.BeginScrollView(view, _scroll, new Rect(0, 0, view.width - 18, rows.Count * rowH), false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            for (int i = 0; i < rows.Count; i++)
            {
                float y = i * rowH;
                // The columns are a 110-wide key box at x 0, the feature at x 122 (150 wide) and
                // the description from x 276.
                var key = new Rect(0, y + 2, 110, rowH - 4);
                GameSkin.Box(key, GameSkin.Card, 7, 1);
                GUI.Label(key, rows[i].Key, GameSkin.Text(13, GameSkin.Line, true, TextAnchor.MiddleCenter));
                GUI.Label(new Rect(122, y, 150, rowH), rows[i].Feature, GameSkin.Text(13, GameSkin.Line, true));
                GUI.Label(new Rect(276, y, view.width - 296, rowH), rows[i].What, GameSkin.Text(12, GameSkin.Dim));
            }
            // A placeholder line is shown when no bound keys were found.
            if (rows.Count == 0) GUI.Label(new Rect(0, 0, view.width, 24), "No keys set.", GameSkin.Text(12, GameSkin.Dim));
            GUI.EndScrollView();
        }
    }
}
