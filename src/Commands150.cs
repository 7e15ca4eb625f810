/*
 * Adds four chat commands to the shared command list, each a Command whose Run delegate receives
 * an argument array. The sessions and badges commands look up their feature through Plugin.Get and
 * stop with a short on-screen hint when it is missing or turned off. The settings command only
 * picks a SettingsIO action from its first argument.
 */
using System;
using UnityEngine;

namespace TogetherPlus
{
    // 1.5.0: registers the added commands.
    internal static class Commands150
    {
        public static void Register()
        {
            Commands.Add(new Command
            {
                Name = "advent", Aliases = new[] { "adventskalender" }, Usage = "/advent",
                Description = "Opens the Advent calendar (December).",
                Run = delegate(string[] a) { AdventFeature.Toggle(); }
            });
            Commands.Add(new Command
            {
                Name = "sessions", Aliases = new[] { "sessionen" }, Usage = "/sessions",
                Description = "Opens the planned sessions in the menu (plan, cancel) and lists the upcoming ones.",
                Run = delegate(string[] a)
                {
                    SessionsFeature s = Plugin.Get<SessionsFeature>();
                    // Null means the feature is not loaded; both that and a disabled feature end
                    // here before the menu opens.
                    if (s == null || !s.Enabled.Value) { Game.Say("Turn \"Planned sessions\" on in the Features tab first.", 3.2f); return; }
                    MenuUI.OpenSessions();
                    System.Collections.Generic.List<SessionsFeature.Session> all = s.Upcoming;
                    // The menu is opened even when nothing is planned; only the chat list is
                    // skipped.
                    if (all.Count == 0) return;
                    Game.Notify("<color=#8ab4f8>[TP]</color> <b>" + L.T("Planned sessions") + "</b>");
                    // At most eight sessions go to chat, and a host is named only for sessions
                    // that are not the player's own, so ten upcoming sessions give a header plus
                    // eight lines.
                    foreach (SessionsFeature.Session x in System.Linq.Enumerable.Take(all, 8))
                        Game.Notify("   <b>" + x.Title + "</b>" + (x.Mine ? string.Empty : " (" + x.Host + ")") + " - " + SessionsFeature.When(x));
                }
            });
            Commands.Add(new Command
            {
                Name = "badges", Aliases = new[] { "achievements", "erfolge" }, Usage = "/badges",
                Description = "Your achievements.",
                Run = delegate(string[] a)
                {
                    AchievementsFeature ach = Plugin.Get<AchievementsFeature>();
                    if (ach == null || !ach.Enabled.Value) { Game.Say("Turn \"Achievements\" on in the Features tab first.", 3.2f); return; }
                    System.Collections.Generic.Dictionary<string, DateTime> u = AchievementsFeature.Unlocked;
                    Game.Notify("<color=#8ab4f8>[TP]</color> <b>" + L.T("Achievements") + "</b> " + u.Count + " / " + AchievementsFeature.All.Count);
                    // Every defined achievement is listed, gold when its Id is in the unlocked
                    // dictionary and grey otherwise, so the header reads unlocked over total, e.g.
                    // 3 / 12.
                    foreach (AchievementsFeature.Def d in AchievementsFeature.All)
                        Game.Notify("   " + (u.ContainsKey(d.Id) ? "<color=#d4a017>" + d.Icon + " " + d.Name + "</color>" : "<color=#9a8f90>" + d.Icon + " " + d.Name + "</color>") + " - " + d.How);
                }
            });
            Commands.Add(new Command
            {
                Name = "settings", Aliases = new[] { "einstellungen" }, Usage = "/settings export|import|save|load",
                Description = "Copy all settings as a code, import a code from the clipboard, or save / load them as a file.",
                Run = delegate(string[] a)
                {
                    // Only the first argument counts and case is ignored, so "/settings EXPORT"
                    // exports; no argument gives an empty mode and falls through to the usage
                    // hint.
                    string m = a.Length > 0 ? a[0].ToLowerInvariant() : string.Empty;
                    if (m == "export" || m == "copy") SettingsIO.CopyCode();
                    else if (m == "import") SettingsIO.ImportClipboard();
                    else if (m == "save") SettingsIO.SaveFile();
                    else if (m == "load") SettingsIO.LoadFile();
                    else Game.Say("/settings export | import | save | load", 3.2f);
                }
            });
        }
    }
}
