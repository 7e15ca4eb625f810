// Stand-in for BepInEx's ConfigFile (not BepInEx's code): the settings of one .cfg text file.
// Bind gives one entry per section/key, values read from the file are applied when bound (the
// rest is kept as orphaned text), and Save writes sections, descriptions and "Key = value" lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private static readonly ManualLogSource ConfigLog = new ManualLogSource("BepInEx");

        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;
        // Bound entries in binding order.
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();
        private bool _disableSaving;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>Full path of the .cfg file.</summary>
        public string ConfigFilePath { get; }

        /// <summary>Save after every change of a value (on by default).</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file whose setting is not bound (yet); they are written
        /// back on Save so nothing is lost. Public so that callers reaching it by name find it.</summary>
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>Fired after any entry of this file changed.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>The definitions of all bound settings (a copy, in binding order).</summary>
        public ICollection<ConfigDefinition> Keys
        {
            get { lock (_ioLock) return _order.ToArray(); }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_ioLock) return _entries.ContainsKey(key);
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_ioLock) return _entries[key]; }
        }

        public ConfigEntryBase this[string section, string key]
        {
            get { return this[new ConfigDefinition(section, key)]; }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? string.Empty));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        /// <summary>Creates the setting, or returns the one already bound under this definition.
        /// A value for it read from the file is applied.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ValueText.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system. Supported types: string, bool, numbers, enums, Color, Vector2, Vector3");
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                _order.Add(configDefinition);
                if (OrphanedEntries.TryGetValue(configDefinition, out string text))
                {
                    // A value the type cannot read leaves the default in place.
                    try { entry.BoxedValue = ValueText.Read(text, typeof(T)); }
                    catch (Exception e) { ConfigLog.LogWarning("Config value of setting \"" + configDefinition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + text); }
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Reads the file again: bound entries take its values, the others are kept as
        /// orphaned text.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    ConfigDefinition def;
                    try { def = new ConfigDefinition(section, key); }
                    catch (ArgumentException) { continue; }
                    if (_entries.TryGetValue(def, out ConfigEntryBase entry))
                    {
                        // Unchanged text leaves the value alone (no rounding, no event).
                        if (entry.GetSerializedValue() == value) continue;
                        // Setting values while reading must not write the file back.
                        _disableSaving = true;
                        try { entry.SetSerializedValue(value); }
                        catch (Exception e) { ConfigLog.LogWarning("Config value of setting \"" + def + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value); }
                        finally { _disableSaving = false; }
                    }
                    else
                    {
                        OrphanedEntries[def] = value;
                    }
                }
            }
        }

        /// <summary>Writes every setting, bound or orphaned, grouped by section.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                var sb = new StringBuilder();
                if (_ownerMetadata != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(_ownerMetadata.Name)
                      .Append(' ').Append(_ownerMetadata.Version).Append('\n');
                    sb.Append("## Plugin GUID: ").Append(_ownerMetadata.GUID).Append('\n').Append('\n');
                }
                var all = _order.Select(d => new { Def = d, Entry = _entries[d], Text = (string)null })
                    .Concat(OrphanedEntries.Select(o => new { Def = o.Key, Entry = (ConfigEntryBase)null, Text = o.Value }));
                bool firstSection = true;
                foreach (var section in all.GroupBy(x => x.Def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    if (!firstSection) sb.Append('\n');
                    firstSection = false;
                    sb.Append('[').Append(section.Key).Append("]\n");
                    foreach (var item in section)
                    {
                        sb.Append('\n');
                        if (item.Entry != null)
                        {
                            item.Entry.WriteDescription(sb);
                            sb.Append(item.Def.Key).Append(" = ").Append(item.Entry.GetSerializedValue()).Append('\n');
                        }
                        else
                        {
                            sb.Append(item.Def.Key).Append(" = ").Append(item.Text).Append('\n');
                        }
                    }
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        // An entry changed: tell this file's listeners, then save if wanted.
        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            var handlers = SettingChanged;
            if (handlers != null)
            {
                var args = new SettingChangedEventArgs(changed);
                foreach (EventHandler<SettingChangedEventArgs> h in handlers.GetInvocationList())
                {
                    try { h(sender, args); }
                    catch (Exception e) { LogHandlerError(e); }
                }
            }
            if (SaveOnConfigSet && !_disableSaving) Save();
        }

        internal static void LogHandlerError(Exception e)
        {
            ConfigLog.LogError(e);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (_ioLock)
                return _order.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, _entries[d])).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
