/*
 * Keeps a feed of friends' study milestones in memory and in a shared tab-separated file; the file
 * is loaded lazily once and rewritten whole on every change. Our own milestones go out through
 * FriendsFeature.SendToOnline. Incoming ones pass through OnRemote, which filters them, drops
 * same-day duplicates, caps the feed and may post a notice. Text, Congratulate and Ago turn feed
 * items into display strings and replies, and Congratulate also marks and saves the item.
 */
using UnityEngine;
using PurrNet;
using PurrLobby;

namespace TogetherPlus
{
    /// <summary>Friends' study milestones (daily goal, streak, total hours):
    /// kept in a small feed on disk, shown as notices and answerable with a
    /// congratulation message.</summary>
    internal static class FriendActivity
    {
        public sealed class Item
        {
            public ulong From;
            public string Kind;
            public string Value;
            public System.DateTime When;
            public bool Congratulated;
        }
        public static readonly System.Collections.Generic.List<Item> Feed = new System.Collections.Generic.List<Item>();
        static bool _loaded;
        static string File_ { get { return Plugin.SharedFile("togetherplus-friend-activity"); } }
        static void Load()
        {
            // Runs once per session once the file has been read (or found missing), and the
            // readers of the feed call it first; a missing file leaves the feed empty.
            if (_loaded) return;
            try
            {
                if (!System.IO.File.Exists(File_)) { _loaded = true; return; }
                string[] lines = System.IO.File.ReadAllLines(File_);
                _loaded = true;
                foreach (string l in lines)
                {
                    // Each line holds the sender id, kind, value, time in ticks and a 1/0
                    // congratulated flag. Lines with fewer than five fields, or with an unparsable
                    // id or time, are skipped.
                    string[] p = l.Split('\t');
                    ulong id; long t;
                    if (p.Length < 5 || !ulong.TryParse(p[0], out id) || !long.TryParse(p[3], out t)) continue;
                    Feed.Add(new Item { From = id, Kind = p[1], Value = p[2], When = new System.DateTime(t), Congratulated = p[4] == "1" });
                }
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("Friend activity: " + e.Message); }
        }
        static void Save()
        {
            if (!_loaded) return;
            try
            {
                // Writes the same five-field format that Load reads, replacing the whole file.
                System.IO.File.WriteAllLines(File_, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(Feed,
                    i => i.From + "\t" + i.Kind + "\t" + i.Value + "\t" + i.When.Ticks + "\t" + (i.Congratulated ? "1" : "0"))));
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("Friend activity: " + e.Message); }
        }
        public static System.Collections.Generic.List<Item> Recent(int n)
        {
            Load();
            // Returns the newest items first, at most n of them; an n larger than the feed returns
            // everything.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(Feed, i => i.When), n));
        }
        /// <summary>Shares one of our own milestones with the online friends.</summary>
        public static void Announce(string kind, string value)
        {
            FriendsFeature fr = Plugin.Get<FriendsFeature>();
            // Sends nothing when the feature is off or activity sharing is disabled.
            if (fr == null || !fr.Enabled.Value || !fr.ShareActivity.Value) return;
            fr.SendToOnline("e", kind, value);
        }
        public static void OnRemote(FriendsFeature fr, ulong from, string kind, string value)
        {
            Load();
            // Only goal, streak and hours are accepted; any other kind is ignored before the feed
            // changes.
            if (string.IsNullOrEmpty(kind) || (kind != "goal" && kind != "streak" && kind != "hours")) return;
            // One entry per friend, milestone and day.
            if (System.Linq.Enumerable.Any(Feed, i => i.From == from && i.Kind == kind && i.Value == value && i.When.Date == System.DateTime.Now.Date)) return;
            // When is local time, and the same-day check above compares its date, so the same
            // milestone counts again after local midnight.
            Item it = new Item { From = from, Kind = kind, Value = value ?? string.Empty, When = System.DateTime.Now };
            // After the add, the loop below removes the oldest entries until at most 40 remain, so
            // a 41st item evicts the earliest one.
            Feed.Add(it);
            while (Feed.Count > 40) Feed.Remove(System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(Feed, i => i.When)));
            Save();
            // The notice is skipped when activity notes are off or do-not-disturb is active; the
            // feed has already been saved either way.
            if (fr.ActivityNotes.Value && !DndFeature.Active)
                Game.Notify("<color=#7fc7a4>[" + L.T("Friends") + "]</color> " + Text(fr, it) + "  <color=#9aa0a6>(F10)</color>");
        }
        static string Name(FriendsFeature fr, ulong id)
        {
            FriendsFeature.Friend f = fr.Get(id);
            // A friend who is not found is shown by numeric id.
            return f != null ? f.Display : id.ToString();
        }
        public static string Text(FriendsFeature fr, Item i)
        {
            string who = Name(fr, i.From);
            // A non-numeric value leaves n at 0. For goals, n is multiplied by 60 before
            // formatting; for example, value 90 passes 5400 to StudyFeature.Fmt.
            int n; int.TryParse(i.Value, out n);
            switch (i.Kind)
            {
                case "goal": return L.German ? who + " hat das Tagesziel erreicht (" + StudyFeature.Fmt(n * 60) + ")" : who + " reached the daily goal (" + StudyFeature.Fmt(n * 60) + ")";
                case "streak": return L.German ? who + " lernt seit " + n + " Tagen am Stück" : who + " is on a " + n + "-day study streak";
                case "hours": return L.German ? who + " hat insgesamt " + n + " Stunden gelernt" : who + " has studied " + n + " hours in total";
                default: return who;
            }
        }
        /// <summary>one congratulation per milestone, one direct message back</summary>
        public static void Congratulate(FriendsFeature fr, Item i)
        {
            int n; int.TryParse(i.Value, out n);
            string text;
            switch (i.Kind)
            {
                case "goal": text = L.German ? "Glückwunsch zum erreichten Tagesziel!" : "Congrats on reaching your daily goal!"; break;
                case "streak": text = L.German ? "Glückwunsch zur " + n + "-Tage-Serie!" : "Congrats on your " + n + "-day streak!"; break;
                // The default branch covers "hours" and any other kind.
                default: text = L.German ? "Glückwunsch zu " + n + " Stunden Lernzeit!" : "Congrats on " + n + " hours of study time!"; break;
            }
            fr.Message(i.From, text);
            i.Congratulated = true;
            Save();
        }
        public static string Ago(System.DateTime t)
        {
            // Counts are truncated, so 90 minutes gives "1 h ago" and 47 hours gives "1 days ago".
            // A time in the future counts as just now.
            System.TimeSpan d = System.DateTime.Now - t;
            if (d.TotalMinutes < 1d) return L.T("just now");
            if (d.TotalHours < 1d) return (int)d.TotalMinutes + L.T(" min ago");
            if (d.TotalDays < 1d) return (int)d.TotalHours + L.T(" h ago");
            return (int)d.TotalDays + L.T(" days ago");
        }
    }
}
