/*
 * Checks Thunderstore once per game start for a newer release of this mod, and optionally of
 * BepInExPack, then reports what it finds as local chat lines. Tick runs a state machine kept in
 * _stage: 0 waits 25 seconds and requests the mod's package, 1 waits for the reply and compares
 * versions, 2 does the same for BepInExPack, 3 waits until chat exists and prints, and 4 is
 * finished. Only one request is in flight at a time; it is held in _req and disposed before the
 * next one starts. Each call also drives VersionCheck.Tick and publishes the online version to it.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx.Configuration;

namespace TogetherPlus
{
    /// <summary>
    /// Tells you when a newer TogetherPlus (or BepInEx) build exists on Thunderstore. Logs + local
    /// chat lines, nothing else - it never downloads or installs anything.
    /// </summary>
    sealed class UpdateFeature : Feature
    {
        /// <summary>
        /// Owner and PackageName form the URL path of the package query.
        /// </summary>
        public ConfigEntry<string> Owner, PackageName;
        public ConfigEntry<bool> CheckBepInEx;

        public override string Id => "Updates";
        public override string Title => "Update check";
        public override string Description => "Tells you once per start when a newer TogetherPlus or BepInExPack is on Thunderstore.";

        protected override void BindSettings(ConfigFile cfg)
        {
            Owner = Bind(cfg, "ThunderstoreOwner", "SolbeVik",
                "Your Thunderstore team / user name the mod is published under (needed to find updates).");
            if (Owner.Value == "bravitro") Owner.Value = "SolbeVik";
            PackageName = Bind(cfg, "PackageName", "TogetherPlus", "Package name on Thunderstore.");
            CheckBepInEx = Bind(cfg, "CheckBepInExPack", true, "Also tell me when a newer BepInExPack exists.");
        }

        /// <summary>
        /// "1.4.5" gives 1.4.5 and "1.4" gives 1.4.0. A fourth part is ignored, and any non-numeric
        /// part, such as "1.5.0-beta", makes int.Parse throw, which yields null.
        /// </summary>
        static Version Parse(string v)
        {
            try
            {
                var parts = (v ?? "").Split('.');
                return new Version(int.Parse(parts[0]), parts.Length > 1 ? int.Parse(parts[1]) : 0, parts.Length > 2 ? int.Parse(parts[2]) : 0);
            }
            catch { return null; }
        }

        /// <summary>First "version_number" inside the "latest" object of a Thunderstore package JSON.</summary>
        static string LatestVersion(string json)
        {
            // The non-greedy .*? picks the first version_number after "latest": {, and Singleline
            // lets it cross line breaks. It returns null when the text does not match.
            var m = Regex.Match(json ?? "", "\"latest\"\\s*:\\s*\\{.*?\"version_number\"\\s*:\\s*\"([^\"]+)\"",
                RegexOptions.Singleline);
            return m.Success ? m.Groups[1].Value : null;
        }

        UnityWebRequest _req;
        /// <summary>
        /// The values run from 0 to 4 as described above and only ever move forward.
        /// </summary>
        int _stage;
        /// <summary>
        /// _msg1 concerns the mod and _msg2 BepInExPack. Null means there is nothing to announce.
        /// </summary>
        string _msg1, _msg2;
        /// <summary>
        /// -1 means the delay has not been scheduled yet.
        /// </summary>
        float _startAt = -1f;

        void Start(string url)
        {
            _req = UnityWebRequest.Get(url);
            _req.SetRequestHeader("User-Agent", "TogetherPlus/" + Plugin.Version);
            // After 15 seconds the request ends without success, and the stage moves on without a
            // message.
            _req.timeout = 15;
            _req.SendWebRequest();
        }

        public override void Tick()
        {
            try { VersionCheck.Tick(); } catch { }
            if (_startAt < 0f) _startAt = Time.unscaledTime + 25f;   // no value in nagging the second you join
            // The delay only gates stage 0. Once a request has started, every call advances the
            // machine.
            if (Time.unscaledTime < _startAt && _stage == 0) return;
            try
            {
                switch (_stage)
                {
                    case 0:
                        // A blank owner skips straight to done, so the BepInExPack check is
                        // skipped as well.
                        if (string.IsNullOrWhiteSpace(Owner.Value)) { _stage = 4; break; }
                        Start("https://thunderstore.io/api/experimental/package/"
                            + Uri.EscapeDataString(Owner.Value.Trim()) + "/" + Uri.EscapeDataString(PackageName.Value.Trim()) + "/");
                        _stage = 1;
                        break;
                    case 1:
                        if (!_req.isDone) break;
                        if (_req.result == UnityWebRequest.Result.Success)
                        {
                            string latest = LatestVersion(_req.downloadHandler.text);
                            VersionCheck.LatestOnline = latest;
                            // Both versions must parse. A pre-release tag on either side therefore
                            // suppresses the message.
                            Version mine = Parse(Plugin.Version), theirs = Parse(latest);
                            if (mine != null && theirs != null && theirs > mine)
                                _msg1 = "A new TogetherPlus version is available: " + latest
                                    + " (you have " + Plugin.Version + "). Update it in r2modman.";
                        }
                        // A failed request still continues to the BepInExPack step.
                        _req.Dispose(); _req = null;
                        if (CheckBepInEx.Value) { Start("https://thunderstore.io/api/experimental/package/BepInEx/BepInExPack/"); _stage = 2; }
                        else _stage = 3;
                        break;
                    case 2:
                        if (!_req.isDone) break;
                        if (_req.result == UnityWebRequest.Result.Success)
                        {
                            string latest = LatestVersion(_req.downloadHandler.text);   // "5.4.2100"
                            Version theirs = Parse(latest);
                            Version build = typeof(BepInEx.Paths).Assembly.GetName().Version;
                            // The assembly's build and revision are folded into one number to
                            // match Thunderstore's three-part form. With Build 21 and Revision 0
                            // the result is 5.4.2100. An unset component (-1) counts as 0.
                            Version mine = new Version(build.Major, build.Minor, Math.Max(0, build.Build) * 100 + Math.Max(0, build.Revision));
                            if (theirs != null && theirs > mine)
                                _msg2 = "A newer BepInExPack is available: " + latest + ". (Optional - only update if your mods work with it.)";
                        }
                        _req.Dispose(); _req = null;
                        _stage = 3;
                        break;
                    case 3:
                        // Messages wait across calls until chat exists, so they are not lost while
                        // chat is still null.
                        if (Game.Chat == null) break;
                        if (_msg1 != null) Game.Say(_msg1, 3.2f);
                        if (_msg2 != null) Game.Say(_msg2, 3.2f);
                        _stage = 4;   // done
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception ends the check for this start, and the open request is disposed.
                Plugin.Log.LogDebug("Update check failed: " + e.Message);
                _stage = 4;
                if (_req != null) { try { _req.Dispose(); } catch { } _req = null; }
            }
        }
    }
}
