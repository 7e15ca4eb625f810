/*
 * Builds a plain-text bug report and manages named settings profiles, both reached through the
 * /report and /profile chat commands that RegisterCommands adds. Entries walks every bound setting
 * in section and key order and skips the Private keys. The report uses its masked display value,
 * while SaveProfile writes each entry's raw serialized value. Each profile is one file per name
 * under Dir, holding section, key and value lines separated by tabs. Clean reduces every incoming
 * name before it becomes a file name, and LoadProfile matches lines back to existing entries by
 * exact section and key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PurrNet;

namespace TogetherPlus
{
    /// <summary>
    /// Small maintenance tools the modding community asks for: a one-file bug report, and settings
    /// profiles (quickly switch between "party host", "speedrunner", "relaxed" setups).
    /// Both live behind commands because nobody should make these people open a config file.
    /// </summary>
    static class Tools
    {
        // ---------------------------------------------------------------- bug report

        /// <summary>Settings left out of reports and profiles.</summary>
        static readonly HashSet<string> Private = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Roles", "FriendSteamIds", "Friends", "Rules", "Favorites" };
        /// <summary>
        /// This is matched against the setting key, never its value, with case ignored. A key
        /// containing oauth, token, password, secret or webhook, or ending in key (so ApiKey
        /// matches), is shown as (hidden).
        /// </summary>
        static readonly Regex Secret = new Regex("oauth|token|password|secret|key$|webhook", RegexOptions.IgnoreCase);

        /// <summary>Collects versions + every setting (secrets hidden) + the last log lines into one text file.</summary>
        public static string CreateReport()
        {
            var b = new StringBuilder();
            b.AppendLine("TogetherPlus report");
            b.AppendLine("Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            b.AppendLine("TogetherPlus: " + Plugin.Version);
            // Each optional lookup sits in its own empty catch, so a failing lookup only drops
            // that line instead of aborting the whole report.
            try { b.AppendLine("BepInEx: " + typeof(Paths).Assembly.GetName().Version); } catch { }
            b.AppendLine("Unity: " + Application.unityVersion);
            try { b.AppendLine("Game version: " + ConstData.Version); } catch { }
            b.AppendLine("OS: " + SystemInfo.operatingSystem);
            b.AppendLine("GPU: " + SystemInfo.graphicsDeviceName + " (" + SystemInfo.graphicsDeviceType + ")");
            try
            {
                var pipe = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
                // A null pipeline means no scriptable render pipeline is assigned, which is
                // reported as built-in.
                b.AppendLine("Render pipeline: " + (pipe != null ? pipe.name : "built-in"));
            }
            catch { }
            try { b.AppendLine("Players in lobby: " + Game.Players().Count + ", you are host: " + GtNet.IsHost); } catch { }
            b.AppendLine();
            b.AppendLine("Other BepInEx plugins:");
            try
            {
                // If the plugin list cannot be read, a single (unknown) line replaces the whole
                // section.
                foreach (var info in Chainloader.PluginInfos.Values)
                    b.AppendLine("  " + info.Metadata.GUID + " " + info.Metadata.Version);
            }
            catch { b.AppendLine("  (unknown)"); }

            b.AppendLine();
            b.AppendLine("Features:");
            // Features print only their Enabled switch here; their individual values appear under
            // Settings.
            foreach (var f in Plugin.Features)
                b.AppendLine("  " + f.Id + " = " + (f.Enabled.Value ? "on" : "off"));
            b.AppendLine();
            b.AppendLine("Settings:");
            foreach (var kv in Entries())
                b.AppendLine("  [" + kv.Key.Definition.Section + "] " + kv.Key.Definition.Key + " = " + kv.Value);

            b.AppendLine();
            b.AppendLine("Last log lines (LogOutput.log):");
            try
            {
                string log = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                var tail = new List<string>();
                // FileShare.ReadWrite lets the log be opened while the running logger still holds
                // it open for writing.
                using (var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        tail.Add(line);
                        // A rolling window of at most 1500 lines is kept while streaming, so a
                        // large log is never held whole in memory.
                        if (tail.Count > 1500) tail.RemoveAt(0);
                    }
                }
                foreach (string line in tail.Skip(Math.Max(0, tail.Count - 800))) b.AppendLine(line);
            }
            catch (Exception e) { b.AppendLine("(could not read the log: " + e.Message + ")"); }

            // The name carries the time to the second, so two reports made within the same second
            // overwrite one another through WriteAllText.
            string path = Path.Combine(Paths.BepInExRootPath,
                "TogetherPlus-report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            File.WriteAllText(path, b.ToString(), Encoding.UTF8);
            // This opens the folder with the new file selected. Where explorer.exe cannot be
            // started, the error is ignored and the path is still returned.
            try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
            return path;
        }

        /// <summary>Every bound setting as (entry, display-value), masking what looks like a secret.</summary>
        static IEnumerable<KeyValuePair<ConfigEntryBase, string>> Entries()
        {
            ConfigFile cfg = Plugin.Settings;
            // Sorting by section and then key keeps reports and profile files in a stable order
            // between runs.
            foreach (var def in cfg.Keys.OrderBy(k => k.Section).ThenBy(k => k.Key))
            {
                // Private uses a case-insensitive comparer, so favorites is skipped just like
                // Favorites.
                if (Private.Contains(def.Key)) continue;
                ConfigEntryBase entry = cfg[def.Section, def.Key];
                // MenuKey is exempted because it ends in "key" and would otherwise match key$ and
                // be hidden.
                string val = Secret.IsMatch(def.Key) && def.Key != "MenuKey" ? "(hidden)" : entry.GetSerializedValue();
                yield return new KeyValuePair<ConfigEntryBase, string>(entry, val);
            }
        }

        // ---------------------------------------------------------------- profiles

        static string Dir => Plugin.DataFile("TogetherPlus-profiles");

        static string Clean(string name)
        {
            // Null becomes empty, and everything except letters, digits, space, underscore, dot
            // and hyphen is removed, slashes included. For example, "  my/host*mode " becomes
            // "myhostmode".
            return Regex.Replace((name ?? string.Empty).Trim(), @"[^\p{L}\p{N} _.-]", string.Empty).Trim();
        }

        public static List<string> ProfileNames()
        {
            try
            {
                // Both a missing folder and any IO error produce an empty list rather than an
                // exception.
                if (!Directory.Exists(Dir)) return new List<string>();
                return Directory.GetFiles(Dir, "*.profile").Select(Path.GetFileNameWithoutExtension).OrderBy(x => x).ToList();
            }
            catch { return new List<string>(); }
        }

        public static bool SaveProfile(string name)
        {
            name = Clean(name);
            // A name that is empty after cleaning, such as "***", is refused before any file is
            // touched.
            if (name.Length == 0) { Game.Say("Give the profile a name.", 3.2f); return false; }
            try
            {
                Directory.CreateDirectory(Dir);
                // Tabs and line breaks inside a value are turned into spaces, because tab
                // separates the fields and each setting must stay on one line.
                string[] lines = Entries()
                    .Select(kv => kv.Key.Definition.Section + "\t" + kv.Key.Definition.Key + "\t" + (kv.Key.GetSerializedValue() ?? string.Empty)
                        .Replace("\t", " ").Replace("\n", " ").Replace("\r", " "))
                    .ToArray();
                File.WriteAllLines(Path.Combine(Dir, name + ".profile"), lines);
                Game.Say("Profile \"" + name + "\" saved.", 3.2f);
                return true;
            }
            catch (Exception e) { Game.Say("Could not save the profile: " + e.Message, 3.2f); return false; }
        }

        public static bool LoadProfile(string name)
        {
            name = Clean(name);
            string file = Path.Combine(Dir, name + ".profile");
            if (!File.Exists(file)) { Game.Say("No profile called \"" + name + "\".", 3.2f); return false; }
            int done = 0, failed = 0;
            ConfigFile cfg = Plugin.Settings;
            foreach (string line in File.ReadAllLines(file))
            {
                // The limit of 3 parts keeps any later tab inside the value instead of splitting
                // it further.
                string[] p = line.Split(new[] { '\t' }, 3);
                // Private keys are checked again here, so a profile file that lists one of them
                // still cannot set it.
                if (p.Length < 3 || Private.Contains(p[1])) continue;
                // A value the entry cannot parse throws and is counted in failed instead of
                // stopping the load.
                try
                {
                    // Lines for settings that no longer exist are skipped and counted neither as
                    // done nor as failed.
                    var def = cfg.Keys.FirstOrDefault(k => k.Section == p[0] && k.Key == p[1]);
                    if (def == null) continue;
                    ConfigEntryBase entry = cfg[def.Section, def.Key];
                    // Values that are already equal are left untouched but still counted in done.
                    if (entry.GetSerializedValue() != p[2]) entry.SetSerializedValue(p[2]);
                    done++;
                }
                catch { failed++; }
            }
            Game.Say("Profile \"" + name + "\" loaded (" + done + " settings" + (failed > 0 ? ", " + failed + " could not be applied" : string.Empty) + ").", 3.2f);
            return true;
        }

        public static void DeleteProfile(string name)
        {
            // The file name uses the cleaned name, while the chat message repeats the name as
            // typed.
            string file = Path.Combine(Dir, Clean(name) + ".profile");
            if (!File.Exists(file)) { Game.Say("No profile called \"" + name + "\".", 3.2f); return; }
            try { File.Delete(file); Game.Say("Profile \"" + name + "\" deleted.", 3.2f); }
            catch (Exception e) { Game.Say("Could not delete: " + e.Message, 3.2f); }
        }

        // ---------------------------------------------------------------- commands

        public static void RegisterCommands()
        {
            // CreateReport writes to disk and can throw, so the command catches that and reports
            // it in chat.
            Commands.Add(new Command
            {
                Name = "report", Aliases = new[] { "bugreport" },
                Usage = "/report", Description = "Writes a bug report file (settings + log, no secrets) into the BepInEx folder.",
                Run = a => { try { string p = CreateReport(); Game.Say("Report saved: " + p + " - send me this file.", 3.2f); } catch (Exception e) { Game.Say("Could not create the report: " + e.Message, 3.2f); } },
            });
            // Completion offers the subcommands for the first word and existing profile names for
            // the second word, except after save.
            Commands.Add(new Command
            {
                Name = "profile",
                Usage = "/profile save <name> | load <name> | delete <name> | list",
                Description = "Save and switch between sets of settings (e.g. host mode / relaxed).",
                Run = a =>
                {
                    // With no arguments the command lists profiles, and the subcommand is matched
                    // case-insensitively.
                    string what = a.Length > 0 ? a[0].ToLowerInvariant() : "list";
                    // All remaining words are joined with spaces, so "/profile save party host"
                    // saves a profile called "party host".
                    string name = string.Join(" ", a.Skip(1).ToArray());
                    switch (what)
                    {
                        case "save": SaveProfile(name); break;
                        case "load": LoadProfile(name); break;
                        case "delete": DeleteProfile(name); break;
                        // Both "list" and any unknown subcommand land here.
                        default:
                            var names = ProfileNames();
                            Game.Say(names.Count == 0 ? "No profiles yet. /profile save <name>" : "Profiles: " + string.Join(", ", names.ToArray()), 3.2f);
                            break;
                    }
                },
                Complete = a => a.Length == 1 ? new[] { "save", "load", "delete", "list" }
                              : a.Length == 2 && a[0] != "save" ? ProfileNames() : null,
            });
        }
    }
}
