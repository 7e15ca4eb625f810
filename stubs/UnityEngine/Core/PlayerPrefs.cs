// Stand-in for UnityEngine.PlayerPrefs (not Unity's code): keys and values kept in a text file in the data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, string> s_Values;
        static string s_LoadedFrom;

        static string FilePath => Path.Combine(Engine.DataPath, "playerprefs.txt");

        // One "key<TAB>value" per line, escaped; reloaded when the data folder changes.
        static Dictionary<string, string> Values
        {
            get
            {
                if (s_Values == null || s_LoadedFrom != FilePath)
                {
                    s_LoadedFrom = FilePath;
                    s_Values = new Dictionary<string, string>();
                    if (File.Exists(s_LoadedFrom))
                    {
                        foreach (string line in File.ReadAllLines(s_LoadedFrom))
                        {
                            int tab = line.IndexOf('\t');
                            if (tab > 0)
                            {
                                s_Values[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
                            }
                        }
                    }
                }
                return s_Values;
            }
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n");

        static string Unescape(string s) => s.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\\", "\\");

        public static void SetString(string key, string value)
        {
            Values[key] = value ?? "";
        }

        public static string GetString(string key) => GetString(key, "");

        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out string v) ? v : defaultValue;

        public static void SetInt(string key, int value) => SetString(key, value.ToString(CultureInfo.InvariantCulture));

        public static int GetInt(string key) => GetInt(key, 0);

        public static int GetInt(string key, int defaultValue)
        {
            return Values.TryGetValue(key, out string v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : defaultValue;
        }

        public static void SetFloat(string key, float value) => SetString(key, value.ToString("R", CultureInfo.InvariantCulture));

        public static float GetFloat(string key) => GetFloat(key, 0f);

        public static float GetFloat(string key, float defaultValue)
        {
            return Values.TryGetValue(key, out string v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
        }

        public static void Save()
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> kv in Values)
            {
                lines.Add(Escape(kv.Key) + "\t" + Escape(kv.Value));
            }
            File.WriteAllLines(FilePath, lines);
        }
    }
}
