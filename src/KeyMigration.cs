/*
 * One-time move of stored key settings off bindings that older versions shipped and that now
 * clash with another key: the older Social copy bound TodoKey to F7, which is CameraFeature's
 * FreecamKey; TodoKey is F2 now. Runs in Awake after the features bind; a marker file in the data
 * folder keeps it from running again, so a key chosen later by hand stays.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace TogetherPlus
{
    internal static class KeyMigration
    {
        public static void Run(ConfigFile cfg)
        {
            try
            {
                string marker = Path.Combine(Plugin.DataDir, "key-migration.tpdata");
                if (File.Exists(marker)) return;
                SocialFeature social = Plugin.Get<SocialFeature>();
                CameraFeature cam = Plugin.Get<CameraFeature>();
                if (social != null && cam != null && social.TodoKey.Value == KeyCode.F7 && cam.FreecamKey.Value == KeyCode.F7)
                {
                    social.TodoKey.Value = (KeyCode)social.TodoKey.DefaultValue;
                    cfg.Save();
                    Plugin.Log.LogInfo("Keys: the to-do key moved from F7 (the freecam key) to " + social.TodoKey.Value + ".");
                }
                File.WriteAllText(marker, "1");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Keys: could not move old key settings: " + e.Message); }
        }
    }
}
