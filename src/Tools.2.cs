/*
 * Builds a bug-report text file from environment details, plugin lists, feature switches, filtered
 * settings and the tail of the BepInEx log, and stores or restores named sets of settings as
 * tab-separated profile files. The report and profile saving both read settings through Entries,
 * so the same private keys are left out of each. RegisterCommands exposes both as chat commands.
 * UpdateFeature runs a staged check from Tick: it waits, asks the Thunderstore API for the latest
 * plugin and, optionally, BepInExPack versions, and shows any news once chat exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace TogetherPlus
{
    // A bug report (whole log + settings, no secrets) and config profiles
    // (save/switch sets of settings).
    internal static class Tools
    {
        /// <summary>
        /// Keys that are left out of the report, are never written to profile files, and are
        /// skipped when a profile is loaded. Matching ignores case.
        /// </summary>
        private static readonly HashSet<string> Private = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Roles", "FriendSteamIds", "Friends", "Rules", "Favorites"
        };
        /// <summary>
        /// Matches keys that contain oauth, token, password or secret anywhere, or that end in key,
        /// ignoring case. For example, ApiKey matches but Keybind does not. The report shows a
        /// matching value as (hidden).
        /// </summary>
        private static readonly Regex Secret = new Regex("oauth|token|password|secret|key$",
            RegexOptions.IgnoreCase);

        // ---------------------------------------------------------------- report
        public static string CreateReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("TogetherPlus report");
            sb.AppendLine("Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("TogetherPlus: " + Plugin.Version);
            // Each optional detail has its own try, so a failed lookup drops only that line and
            // the rest of the report is still built.
            try { sb.AppendLine("BepInEx: " + typeof(BepInEx.Paths).Assembly.GetName().Version); } catch { }
            sb.AppendLine("Unity: " + Application.unityVersion);
            try { sb.AppendLine("Game version: " + ConstData.Version); } catch { }
            sb.AppendLine("OS: " + SystemInfo.operatingSystem);
            sb.AppendLine("GPU: " + SystemInfo.graphicsDeviceName + " (" + SystemInfo.graphicsDeviceType + ")");
            try
            {
                var rp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
                sb.AppendLine("Render pipeline: " + (rp != null ? rp.name : "built-in"));
            }
            catch { }
            try { sb.AppendLine("Players in lobby: " + Game.Players().Count + ", you are host: " + GtNet.IsHost); }
            catch { }

            sb.AppendLine();
            sb.AppendLine("Other BepInEx plugins:");
            try
            {
                foreach (var info in Chainloader.PluginInfos.Values)
                    sb.AppendLine("  " + info.Metadata.GUID + " " + info.Metadata.Version);
            }
            catch { sb.AppendLine("  (unknown)"); }

            sb.AppendLine();
            sb.AppendLine("Features:");
            foreach (var f in Plugin.Features)
                sb.AppendLine("  " + f.Id + " = " + (f.Enabled.Value ? "on" : "off"));

            sb.AppendLine();
            sb.AppendLine("Settings:");
            foreach (var kv in Entries())
                sb.AppendLine("  [" + kv.Key.Definition.Section + "] " + kv.Key.Definition.Key + " = " + kv.Value);

            sb.AppendLine();
            sb.AppendLine("Last log lines (LogOutput.log):");
            try
            {
                string log = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                // BepInEx may still hold the file, so read with shared access.
                var lines = new List<string>();
                // Opening with FileShare.ReadWrite lets the read succeed while the log is still
                // open for writing.
                using (var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null) { lines.Add(line); if (lines.Count > 1500) lines.RemoveAt(0); }
                }
                foreach (var line in lines.Skip(Math.Max(0, lines.Count - 800)))
                    sb.AppendLine(line);
            }
            catch (Exception e) { sb.AppendLine("(could not read the log: " + e.Message + ")"); }

            string path = Path.Combine(Paths.BepInExRootPath,
                "TogetherPlus-report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            // A write failure here is not caught, so it reaches the caller; the report command
            // turns it into a chat message.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            // Tries to open a file browser with the new report selected. If that fails, the path
            // is still returned.
            try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
            return path;
        }

        /// <summary>
        /// Yields every setting sorted by section and then key, each paired with its serialized
        /// value. Private keys are skipped, and secret-looking keys other than MenuKey get (hidden)
        /// as their value.
        /// </summary>
        private static IEnumerable<KeyValuePair<ConfigEntryBase, string>> Entries()
        {
            ConfigFile cfg = Plugin.Settings;
            foreach (var def in cfg.Keys.OrderBy(k => k.Section).ThenBy(k => k.Key))
            {
                if (Private.Contains(def.Key)) continue;
                ConfigEntryBase e = cfg[def.Section, def.Key];
                string val = Secret.IsMatch(def.Key) && def.Key != "MenuKey"
                    ? "(hidden)"
                    : e.GetSerializedValue();
                yield return new KeyValuePair<ConfigEntryBase, string>(e, val);
            }
        }

        // ---------------------------------------------------------------- profiles
        private static string Dir { get { return Plugin.DataFile("TogetherPlus-profiles"); } }

        private static string Clean(string name)
        {
            // Keeps only letters, digits, spaces, underscores, dots and hyphens, then trims. For
            // example, "  Host/Mode! " becomes "HostMode". A null name becomes empty.
            return Regex.Replace((name ?? "").Trim(), @"[^\p{L}\p{N} _.-]", "").Trim();
        }

        public static List<string> ProfileNames()
        {
            try
            {
                if (!Directory.Exists(Dir)) return new List<string>();
                // Names are the file names without the .profile extension, sorted. A missing
                // folder or any IO error gives an empty list.
                return Directory.GetFiles(Dir, "*.profile").Select(f => Path.GetFileNameWithoutExtension(f)).OrderBy(x => x).ToList();
            }
            catch { return new List<string>(); }
        }

        public static bool SaveProfile(string name)
        {
            name = Clean(name);
            // An empty cleaned name is rejected before anything is written.
            if (name.Length == 0) { Game.Say("Give the profile a name.", 3.2f); return false; }
            try
            {
                Directory.CreateDirectory(Dir);
                // Reads each value straight from the entry rather than from the pair, so
                // secret-looking keys are stored with their real values. Tabs and line breaks
                // become spaces so each setting stays one line with exactly three tab-separated
                // fields.
                var lines = Entries().Select(kv =>
                    kv.Key.Definition.Section + "\t" + kv.Key.Definition.Key + "\t" + (kv.Key.GetSerializedValue() ?? "").Replace("\t", " ").Replace("\n", " ").Replace("\r", " ")).ToArray();
                // Overwrites any existing profile with the same cleaned name.
                File.WriteAllLines(Path.Combine(Dir, name + ".profile"), lines);
                Game.Say("Profile \"" + name + "\" saved.", 3.2f);
                return true;
            }
            catch (Exception e) { Game.Say("Could not save the profile: " + e.Message, 3.2f); return false; }
        }

        public static bool LoadProfile(string name)
        {
            name = Clean(name);
            string path = Path.Combine(Dir, name + ".profile");
            if (!File.Exists(path)) { Game.Say("No profile called \"" + name + "\".", 3.2f); return false; }
            int applied = 0, failed = 0;
            ConfigFile cfg = Plugin.Settings;
            foreach (var line in File.ReadAllLines(path))
            {
                // Splitting into at most three parts keeps any further tabs inside the value.
                var parts = line.Split(new[] { '\t' }, 3);
                if (parts.Length < 3 || Private.Contains(parts[1])) continue;
                try
                {
                    var def = cfg.Keys.FirstOrDefault(k => k.Section == parts[0] && k.Key == parts[1]);
                    // Lines naming a section and key that the config no longer has are skipped and
                    // are not counted either way.
                    if (def == null) continue;
                    var entry = cfg[def.Section, def.Key];
                    // A value is only set when it differs, but applied also counts entries that
                    // were already equal. A value that throws while being set counts as failed.
                    if (entry.GetSerializedValue() != parts[2]) entry.SetSerializedValue(parts[2]);
                    applied++;
                }
                catch { failed++; }
            }
            Game.Say("Profile \"" + name + "\" loaded (" + applied + " settings" + (failed > 0 ? ", " + failed + " could not be applied" : "") + ").", 3.2f);
            // Reports success once the file was read, even if some entries failed.
            return true;
        }

        public static void DeleteProfile(string name)
        {
            try
            {
                string path = Path.Combine(Dir, Clean(name) + ".profile");
                // The existence check uses the cleaned name, while the messages show the name as
                // typed.
                if (!File.Exists(path)) { Game.Say("No profile called \"" + name + "\".", 3.2f); return; }
                File.Delete(path); Game.Say("Profile \"" + name + "\" deleted.", 3.2f);
            }
            catch (Exception e) { Game.Say("Could not delete: " + e.Message, 3.2f); }
        }

        // ---------------------------------------------------------------- commands
        public static void RegisterCommands()
        {
            Commands.Add(new Command
            {
                Name = "report", Aliases = new[] { "bugreport" },
                Usage = "/report",
                Description = "Writes a bug report file (settings + log, no secrets) into the BepInEx folder.",
                Run = a =>
                {
                    try { string p = CreateReport(); Game.Say("Report saved: " + p + " - send me this file.", 3.2f); }
                    catch (Exception e) { Game.Say("Could not create the report: " + e.Message, 3.2f); }
                }
            });
            Commands.Add(new Command
            {
                Name = "profile",
                Usage = "/profile save <name> | load <name> | delete <name> | list",
                Description = "Save and switch between sets of settings (e.g. host mode / relaxed).",
                Complete = a => a.Length == 1 ? new[] { "save", "load", "delete", "list" }
                    : (a.Length == 2 && a[0] != "save") ? (IEnumerable<string>)ProfileNames() : null,
                Run = a =>
                {
                    // Missing or unknown subcommands fall through to listing the profiles.
                    string sub = a.Length > 0 ? a[0].ToLowerInvariant() : "list";
                    // Remaining arguments are joined with spaces, so "/profile save host mode"
                    // saves a profile named "host mode".
                    string name = string.Join(" ", a.Skip(1).ToArray());
                    switch (sub)
                    {
                        case "save": SaveProfile(name); break;
                        case "load": LoadProfile(name); break;
                        case "delete": DeleteProfile(name); break;
                        default:
                            var names = ProfileNames();
                            Game.Say(names.Count == 0 ? "No profiles yet. /profile save <name>"
                                : "Profiles: " + string.Join(", ", names.ToArray()), 3.2f);
                            break;
                    }
                }
            });
        }
    }

    // ------------------------------------------------------------ update check
    internal sealed class UpdateFeature : Feature
    {
        public override string Id { get { return "Updates"; } }
        public override string Title { get { return "Update check"; } }
        public override string Description { get { return "Tells you once per start when a newer TogetherPlus or BepInExPack is on Thunderstore."; } }

        public ConfigEntry<string> Owner;
        public ConfigEntry<string> PackageName;
        public ConfigEntry<bool> CheckBepInEx;

        protected override void BindSettings(ConfigFile cfg)
        {
            // The owner and package name form the API path. An empty owner stops the whole check,
            // including the BepInExPack part.
            Owner = Bind(cfg, "ThunderstoreOwner", "ExampleTeam", "Your Thunderstore team / user name the mod is published under (needed to find updates).");
            if (Owner.Value == "example-user") Owner.Value = "ExampleTeam";
            PackageName = Bind(cfg, "PackageName", "TogetherPlus", "Package name on Thunderstore.");
            CheckBepInEx = Bind(cfg, "CheckBepInExPack", true, "Also tell me when a newer BepInExPack exists.");
        }

        /// <summary>
        /// The pending request is shared across Tick calls. Stage 0 starts the plugin query, stage
        /// 1 waits for it, stage 2 waits for the BepInExPack query, stage 3 waits for chat, and any
        /// other value, such as 4, does nothing.
        /// </summary>
        private UnityEngine.Networking.UnityWebRequest _req;
        private int _stage;
        /// <summary>
        /// Messages are held here until chat exists so they can be shown in one pass.
        /// </summary>
        private string _msg1, _msg2;
        /// <summary>
        /// A negative value means the start delay has not been set yet.
        /// </summary>
        private float _startAt = -1f;

        private static Version Parse(string v)
        {
            try
            {
                var parts = (v ?? "").Split('.');
                // Reads up to three numeric parts, fills missing ones with 0 and ignores any
                // extras. For example, "1.2" gives 1.2.0. Non-numeric text such as "1.2.3-beta"
                // throws and gives null, which suppresses the message.
                return new Version(int.Parse(parts[0]), parts.Length > 1 ? int.Parse(parts[1]) : 0, parts.Length > 2 ? int.Parse(parts[2]) : 0);
            }
            catch { return null; }
        }

        private static string LatestVersion(string json)
        {
            // The lazy match takes the first version_number after the opening of the latest
            // object, across line breaks.
            var m = System.Text.RegularExpressions.Regex.Match(json ?? "", "\"latest\"\\s*:\\s*\\{.*?\"version_number\"\\s*:\\s*\"([^\"]+)\"", System.Text.RegularExpressions.RegexOptions.Singleline);
            return m.Success ? m.Groups[1].Value : null;
        }

        private void Start(string url)
        {
            _req = UnityEngine.Networking.UnityWebRequest.Get(url);
            _req.SetRequestHeader("User-Agent", "TogetherPlus/" + Plugin.Version);
            // The timeout is in seconds. A timed-out request finishes without Success and is
            // handled like any other failure.
            _req.timeout = 15;
            _req.SendWebRequest();
        }

        public override void Tick()
        {
            if (_startAt < 0f) _startAt = Time.unscaledTime + 25f; // wait 25s before the first check
            // Only stage 0 waits out the start delay; later stages keep polling their request
            // every tick.
            if (Time.unscaledTime < _startAt && _stage == 0) return;
            try
            {
                switch (_stage)
                {
                    case 0:
                        if (string.IsNullOrWhiteSpace(Owner.Value)) { _stage = 4; break; }
                        Start("https://thunderstore.io/api/experimental/package/"
                            + Uri.EscapeDataString(Owner.Value.Trim()) + "/" + Uri.EscapeDataString(PackageName.Value.Trim()) + "/");
                        _stage = 1;
                        break;
                    case 1:
                        // A failed plugin request still moves on to the BepInExPack check.
                        if (!_req.isDone) break;
                        if (_req.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
                        {
                            string latest = LatestVersion(_req.downloadHandler.text);
                            Version mine = Parse(Plugin.Version), theirs = Parse(latest);
                            if (mine != null && theirs != null && theirs > mine)
                                _msg1 = "A new TogetherPlus version is available: " + latest + " (you have " + Plugin.Version + "). Update it in r2modman.";
                        }
                        _req.Dispose(); _req = null;
                        if (CheckBepInEx.Value) { Start("https://thunderstore.io/api/experimental/package/BepInEx/BepInExPack/"); _stage = 2; }
                        else _stage = 3;
                        break;
                    case 2:
                        if (!_req.isDone) break;
                        if (_req.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
                        {
                            string latest = LatestVersion(_req.downloadHandler.text);
                            Version theirs = Parse(latest);
                            Version r = typeof(BepInEx.Paths).Assembly.GetName().Version;
                            var mine = new Version(r.Major, r.Minor, Math.Max(0, r.Build) * 100 + Math.Max(0, r.Revision));
                            if (theirs != null && theirs > mine)
                                _msg2 = "A newer BepInExPack is available: " + latest + ". (Optional - only update if your mods work with it.)";
                        }
                        _req.Dispose(); _req = null;
                        _stage = 3;
                        break;
                    case 3:
                        // Stays in this stage until chat exists, so the messages are not lost.
                        if (Game.Chat == null) break;
                        if (_msg1 != null) Game.Say(_msg1, 3.2f);
                        if (_msg2 != null) Game.Say(_msg2, 3.2f);
                        _stage = 4;
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception ends the check for this run, and the pending request is released
                // so no handle is left open.
                Plugin.Log.LogDebug("Update check failed: " + e.Message);
                _stage = 4;
                if (_req != null) { try { _req.Dispose(); } catch { } _req = null; }
            }
        }
    }
}
