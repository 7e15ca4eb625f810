/*
 * Exports the add-on's bound config entries as lines of section, key and serialized value
 * separated by tabs. The lines are either written to a text file in the data folder or
 * gzip-compressed, Base64-encoded and prefixed with Head for the clipboard. Import accepts both
 * forms, unpacks the code form back into the same lines and writes each known entry whose value
 * differs. Skip runs both on writing and on reading, so filtered keys are neither exported nor
 * overwritten by an edited import. Backslash, tab and newline are escaped so each entry stays on
 * one line with exactly three fields.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace TogetherPlus
{
    // Move settings between two PCs: a compressed text code on the clipboard,
    // or one plain text file in the data folder. Keys holding webhooks,
    // tokens, secrets or passwords and the mailbox settings are never exported.
    internal static class SettingsIO
    {
        /// <summary>
        /// Prefix that marks a compressed code; Import checks it with an ordinal comparison.
        /// </summary>
        private const string Head = "TPSET1:";

        public static string FilePath
        {
            get { return Path.Combine(Plugin.DataDir, "TogetherPlus-settings-export.txt"); }
        }

        /// <summary>
        /// Case-insensitive filter: any key containing one of the four words, or equal to one of
        /// the three listed names, is left out.
        /// </summary>
        private static bool Skip(ConfigDefinition d)
        {
            var k = d.Key.ToLowerInvariant();
            return k.Contains("webhook") || k.Contains("token") || k.Contains("secret")
                || k.Contains("password") || k == "usemailbox" || k == "backupfriendlist"
                || k == "mailboxurl";
        }

        /// <summary>
        /// Backslash is doubled first so the escapes added afterwards are not escaped again;
        /// carriage returns are dropped, not escaped. A tab inside a value becomes a backslash
        /// followed by t.
        /// </summary>
        private static string Esc(string s)
        {
            return (s ?? string.Empty).Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", string.Empty);
        }

        /// <summary>
        /// Reverses Esc: backslash-t gives a tab, backslash-n a newline, and a backslash before any
        /// other character gives that character, so a doubled backslash becomes one; a lone
        /// trailing backslash is kept.
        /// </summary>
        private static string Unesc(string s)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    var c = s[++i];
                    sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        public static string Lines()
        {
            // The first header line begins with "# TogetherPlus", which is what Import looks for
            // in plain text.
            var sb = new StringBuilder()
                .Append("# TogetherPlus 1.5.3 settings - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\n")
                .Append("# section<TAB>key<TAB>value\n");
            var cfg = Plugin.Settings;
            foreach (var def in cfg.Keys)
            {
                if (Skip(def)) continue;
                var e = cfg[def];
                if (e == null) continue;
                sb.Append(Esc(def.Section)).Append('\t')
                  .Append(Esc(def.Key)).Append('\t')
                  .Append(Esc(e.GetSerializedValue())).Append('\n');
            }
            return sb.ToString();
        }

        public static string Code()
        {
            var raw = Encoding.UTF8.GetBytes(Lines());
            using (var mem = new MemoryStream())
            {
                // The gzip stream is closed before ToArray, so its remaining compressed bytes are
                // flushed into the memory stream.
                using (var gz = new GZipStream(mem, CompressionMode.Compress))
                {
                    gz.Write(raw, 0, raw.Length);
                }
                return Head + Convert.ToBase64String(mem.ToArray());
            }
        }

        public static void CopyCode()
        {
            try
            {
                // Errors from building the code or setting the clipboard are shown in game and do
                // not propagate.
                GUIUtility.systemCopyBuffer = Code();
                Game.Say("Settings code copied - paste it on the other PC with \"Import from clipboard\".", 3.2f);
            }
            catch (Exception ex)
            {
                Game.Say("Export failed: " + ex.Message, 3.2f);
            }
        }

        public static void SaveFile()
        {
            try
            {
                // Overwrites any earlier export at the same path.
                File.WriteAllText(FilePath, Lines(), Encoding.UTF8);
                Game.Say(L.T("Settings saved to ") + FilePath, 3.2f);
            }
            catch (Exception ex)
            {
                Game.Say("Export failed: " + ex.Message, 3.2f);
            }
        }

        public static void ImportClipboard()
        {
            // An empty clipboard fails the format check in Import and gets its message.
            Import(GUIUtility.systemCopyBuffer ?? string.Empty);
        }

        public static void LoadFile()
        {
            // A missing file is reported before reading; read errors are caught separately below.
            if (!File.Exists(FilePath))
            {
                Game.Say(L.T("No file found: ") + FilePath, 3.2f);
                return;
            }
            try
            {
                Import(File.ReadAllText(FilePath, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                Game.Say("Import failed: " + ex.Message, 3.2f);
            }
        }

        /// <summary>
        /// Returns the number of entries changed. The result is 0 for text in neither form, data
        /// that cannot be decoded, or nothing new.
        /// </summary>
        public static int Import(string text)
        {
            // Trimming lets a pasted code with surrounding spaces or newlines still match the
            // prefix.
            text = (text ?? string.Empty).Trim();
            string lines;
            try
            {
                if (text.StartsWith(Head, StringComparison.Ordinal))
                {
                    // Invalid Base64 or gzip data throws and reaches the catch below, which shows
                    // the same message as for unknown text.
                    var raw = Convert.FromBase64String(text.Substring(Head.Length).Trim());
                    using (var mem = new MemoryStream(raw))
                    using (var gz = new GZipStream(mem, CompressionMode.Decompress))
                    using (var rd = new StreamReader(gz, Encoding.UTF8))
                    {
                        lines = rd.ReadToEnd();
                    }
                }
                else if (text.StartsWith("# TogetherPlus", StringComparison.Ordinal))
                {
                    lines = text;
                }
                else
                {
                    Game.Say("That is no TogetherPlus settings code.", 3.2f);
                    return 0;
                }
            }
            catch
            {
                Game.Say("That is no TogetherPlus settings code.", 3.2f);
                return 0;
            }
            var cfg = Plugin.Settings;
            var done = 0;
            var unknown = 0;
            // Both \r\n and \n line endings are accepted.
            foreach (var raw2 in lines.Replace("\r", string.Empty).Split('\n'))
            {
                // Blank lines and comment lines, headers included, are ignored, and so are lines
                // with fewer than three fields.
                if (raw2.Length == 0 || raw2[0] == '#') continue;
                var f = raw2.Split('\t');
                if (f.Length < 3) continue;
                var def = new ConfigDefinition(Unesc(f[0]), Unesc(f[1]));
                // Filtered keys are ignored even when an edited file contains them.
                if (Skip(def)) continue;
                // Entries not bound in this config are counted as unknown and reported, never
                // created.
                if (!cfg.ContainsKey(def))
                {
                    unknown++;
                    continue;
                }
                var e = cfg[def];
                var val = Unesc(f[2]);
                // Equal values are not counted, so importing the same code twice reports 0 the
                // second time.
                if (e.GetSerializedValue() == val) continue;
                try
                {
                    // A value the entry cannot parse throws and is dropped without being counted.
                    e.SetSerializedValue(val);
                    done++;
                }
                catch { }
            }
            Game.Say(done + L.T(" settings imported.") + (unknown > 0 ? " (" + unknown + L.T(" unknown left out)") : string.Empty), 3.2f);
            return done;
        }
    }
}
