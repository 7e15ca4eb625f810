/*
 * Keeps a list of entries in memory that is loaded lazily from a tab-separated file when any
 * public member is first used, and appends each new entry to that file. Esc flattens tabs and line
 * breaks to spaces, so no field can split a record, and lines with fewer than six fields are
 * skipped on load. The list in memory holds at most 3000 entries, while the file is only ever
 * appended to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TogetherPlus
{
    // Records each action a host takes against a player, with the time and who did it.
    // Each action is written to disk as one line, so the log survives a restart and a crash.
    internal static class ModLog
    {
        public sealed class Entry
        {
            public string Time, Actor, Action, TargetId, TargetName, Detail;
        }

        static readonly List<Entry> All = new List<Entry>();
        /// <summary>
        /// This flag is set before reading, so a failed read is not retried and the log goes on
        /// with whatever was read.
        /// </summary>
        static bool _loaded;

        static string FileName { get { return Plugin.DataFile("togetherplus-audit.txt"); } }

        static string Esc(string s)
        {
            return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        }

        static void Load()
        {
            if (_loaded) { return; }
            _loaded = true;
            try
            {
                if (!File.Exists(FileName)) { return; }
                foreach (string line in File.ReadAllLines(FileName))
                {
                    string[] p = line.Split('\t');
                    if (p.Length >= 6)
                    {
                        All.Add(new Entry { Time = p[0], Actor = p[1], Action = p[2], TargetId = p[3], TargetName = p[4], Detail = p[5] });
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read the audit log: " + e.Message); }
        }

        public static void Add(string actor, string action, string targetId, string targetName, string detail = "")
        {
            Load();
            // Time is local time, to the minute.
            Entry e = new Entry
            {
                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                Actor = Esc(actor), Action = Esc(action),
                TargetId = Esc(targetId), TargetName = Esc(targetName), Detail = Esc(detail)
            };
            All.Add(e);
            // The oldest entries are dropped once the list is over 3000; reaching 3001 removes
            // one.
            if (All.Count > 3000) { All.RemoveRange(0, All.Count - 3000); }
            try
            {
                File.AppendAllText(FileName, string.Join("\t", new[] { e.Time, e.Actor, e.Action, e.TargetId, e.TargetName, e.Detail }) + "\n");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not write the audit log: " + ex.Message); }
        }

        public static List<Entry> Recent(int n)
        {
            Load();
            // Newest first: the last n entries are taken and then reversed. When n is larger than
            // the count, all entries are returned.
            return All.Skip(Math.Max(0, All.Count - n)).Reverse().ToList();
        }

        public static int Count { get { Load(); return All.Count; } }

        // short note on one player's kicks, bans and mutes
        public static string History(string steamId)
        {
            Load();
            if (string.IsNullOrEmpty(steamId)) { return null; }
            List<Entry> mine = All.Where(e => e.TargetId == steamId).ToList();
            int kicks = mine.Count(e => e.Action == "kick"), bans = mine.Count(e => e.Action == "ban"), mutes = mine.Count(e => e.Action == "mute");
            // The result is null when there are no kicks, bans or mutes. Other actions, such as
            // role or unmute, are not counted.
            if (kicks + bans + mutes == 0) { return null; }
            List<string> bits = new List<string>();
            if (kicks > 0) { bits.Add("kicked " + kicks + "x"); }
            if (bans > 0) { bits.Add("banned " + bans + "x"); }
            if (mutes > 0) { bits.Add("muted " + mutes + "x"); }
            // This Last call always finds a match, because the sum above is greater than zero.
            Entry last = mine.Last(e => e.Action == "kick" || e.Action == "ban" || e.Action == "mute");
            return string.Join(", ", bits.ToArray()) + "  (last: " + last.Time + ")";
        }

        public static string Pretty(Entry e)
        {
            // Actions without a special case get d or ed added, so mute becomes muted and kick
            // becomes kicked.
            string what = e.Action == "role" ? "set role of" : e.Action == "unmute" ? "unmuted" : e.Action == "unban" ? "unbanned" : e.Action == "ban" ? "banned" : e.Action + (e.Action.EndsWith("e") ? "d" : "ed");
            return e.Actor + " " + what + " " + e.TargetName + (string.IsNullOrEmpty(e.Detail) ? "" : "  (" + e.Detail + ")");
        }
    }
}
