/*
 * Turns chat lines that begin with a slash into registered commands, and handles Tab completion in
 * the chat input. RegisterAll fills a case-insensitive table of names and aliases once. OnEnter
 * passes the typed line first to TryRun and then to EnterHooks, and clears the input as soon as
 * either one claims it. Tick watches for Tab while the chat field has focus and calls Complete.
 * Complete rebuilds the line from tokens, using the command's own completion callback or, for
 * plain chat, mention completion. When a command throws, the error is shown in chat and logged,
 * and it goes no further.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TogetherPlus
{
    // Chat command console. Open chat (Enter) as usual; if the
    // message starts with "/" it is parsed as a command instead of chat.
    // Tab completes command names, player names and setting names.
    internal static class Commands
    {
        /// <summary>
        /// Maps every name and alias, ignoring case, to its command. A later Add that uses the same
        /// name or alias replaces the earlier entry here, while All keeps both.
        /// </summary>
        static readonly Dictionary<string, Command> ByName = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keeps commands in registration order with one entry per command, whatever its aliases;
        /// the public List property exposes it.
        /// </summary>
        static readonly List<Command> All = new List<Command>();

        /// <summary>
        /// Receives the raw input when it is not a known command. The hooks are tried in list
        /// order, and the first one that returns true stops the rest and causes the input to be
        /// cleared.
        /// </summary>
        public static readonly List<Func<string, bool>> EnterHooks = new List<Func<string, bool>>();
        public static IEnumerable<Command> List => All;

        /// <summary>
        /// Aliases is enumerated without a null check, so every command passed here needs a
        /// non-null Aliases.
        /// </summary>
        public static void Add(Command c)
        {
            All.Add(c);
            ByName[c.Name] = c;
            foreach (var a in c.Aliases) ByName[a] = c;
        }

        // ---------- tokenizer ("..." groups words) ----------
        public static List<string> Tokenize(string s)
        {
            // Splits on spaces outside quotes. Quote characters are dropped and only switch
            // grouping on or off, and empty tokens are never added. Example: tp "Big Bob" x gives
            // [tp, Big Bob, x]. An unclosed quote groups everything up to the end of the line.
            var result = new List<string>();
            var cur = new StringBuilder();
            bool quoted = false;
            foreach (char ch in s)
            {
                // A quote in the middle of a word also switches grouping, so ab"c d"e becomes the
                // single token abc de.
                if (ch == '"') { quoted = !quoted; continue; }
                if (ch == ' ' && !quoted) { if (cur.Length > 0) { result.Add(cur.ToString()); cur.Length = 0; } continue; }
                cur.Append(ch);
            }
            if (cur.Length > 0) result.Add(cur.ToString());
            return result;
        }

        /// <summary>
        /// Returns true whenever the line named a registered command, even if that command threw.
        /// False means the text is ordinary chat. A slash alone, or a slash followed only by
        /// spaces, tokenizes to nothing and also returns false.
        /// </summary>
        public static bool TryRun(string line)
        {
            if (string.IsNullOrEmpty(line) || line[0] != '/') return false;
            var args = Tokenize(line.Substring(1));
            if (args.Count == 0) return false;
            // unknown command: let the game send "/dsds" as a chat message
            if (!ByName.TryGetValue(args[0], out var cmd)) return false;
            // The command gets only the arguments after its name, already unquoted. Any exception
            // becomes a chat error plus a log warning, so one failing command cannot break Enter
            // handling.
            try { cmd.Run(args.Skip(1).ToArray()); }
            catch (Exception e)
            {
                Game.Say("<color=#f28b82>Error:</color> " + e.Message, 3.2f);
                Plugin.Log.LogWarning($"Command /{cmd.Name} failed: {e}");
            }
            return true;
        }

        // If the line is a command (or a feature claims it), swallow the
        // press of Enter so the game doesn't also send the message.
        public static void OnEnter()
        {
            var ui = Game.UI;
            if (ui == null || ui.MessageInput == null) return;
            string text = ui.MessageInput.text;

            // A command that ran leaves no draft behind for the emoji and sticker picker.
            if (TryRun(text)) { ui.MessageInput.text = ""; var cp = Plugin.Get<ChatPlusFeature>(); if (cp != null) cp._draft = string.Empty; return; }

            // The hooks are copied first, so a hook may add or remove hooks during the loop. A
            // hook that throws counts as not consuming, and the next one is tried.
            foreach (var hook in EnterHooks.ToArray())
            {
                bool consumed = false;
                try { consumed = hook(text); }
                catch (Exception e) { Plugin.Log.LogWarning($"Enter hook failed: {e.Message}"); }
                if (consumed) { ui.MessageInput.text = ""; return; }
            }
        }

        /// <summary>
        /// Time of the last handled Tab in unscaled seconds, so game time scaling has no effect. A
        /// press within 0.05 s of the previous one is ignored.
        /// </summary>
        static float _lastTabTime;

        public static void Tick()
        {
            var ui = Game.UI;
            if (ui == null) return;
            var inp = ui.MessageInput;
            if (inp == null || !inp.isFocused) return;
            if (Input.GetKeyDown(KeyCode.Tab) && Time.unscaledTime - _lastTabTime > 0.05f)
            {
                _lastTabTime = Time.unscaledTime;
                try { Complete(inp); }
                catch (Exception e) { Plugin.Log.LogDebug("Tab failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Wraps any value containing a space in quotes so Tokenize reads it back as one token,
        /// e.g. Big Bob becomes "Big Bob".
        /// </summary>
        static string Quote(string s) => s.IndexOf(' ') >= 0 ? "\"" + s + "\"" : s;

        /// <summary>
        /// Finds the longest shared prefix, ignoring case, and keeps the casing of the first item.
        /// Example: [Alice, alex] gives "Al". The list must not be empty; Complete only calls this
        /// with two or more matches.
        /// </summary>
        static string CommonPrefix(List<string> items)
        {
            string p = items[0];
            foreach (var it in items)
            {
                int i = 0;
                while (i < p.Length && i < it.Length && char.ToLowerInvariant(p[i]) == char.ToLowerInvariant(it[i])) i++;
                p = p.Substring(0, i);
            }
            return p;
        }

        static void Complete(TMP_InputField inp)
        {
            // Tab characters are stripped because every path below writes either raw or a rebuilt
            // line back into the field.
            var raw = (inp.text ?? "").Replace("\t", "");
            // normal chat: complete @name mentions
            if (!raw.StartsWith("/"))
            {
                // Null means there was nothing to complete; the field is still rewritten, so tabs
                // are removed either way.
                string mentioned = ChatPlusFeature.CompleteMention(raw);
                inp.text = mentioned ?? raw;
                if (mentioned != null) { inp.caretPosition = mentioned.Length; inp.stringPosition = mentioned.Length; }
                return;
            }
            // A trailing space means the last word is finished, so an empty token is added and
            // every candidate matches. A bare slash also ends with an empty token, which lists all
            // command names.
            bool trailingSpace = raw.EndsWith(" ");
            var args = Tokenize(raw.Substring(1));
            if (trailingSpace || args.Count == 0) args.Add("");
            string cur = args[args.Count - 1];

            IEnumerable<string> candidates;
            // With one token the command name is being completed; the keys include aliases, so
            // they are offered too.
            if (args.Count == 1)
            {
                candidates = ByName.Keys;
            }
            else
            {
                // An unknown command, or one without a completion callback, leaves the text as
                // typed. The callback gets every argument including the partial last one, so the
                // array length tells it which position is being completed.
                if (!ByName.TryGetValue(args[0], out var cmd) || cmd.Complete == null) { inp.text = raw; return; }
                candidates = cmd.Complete(args.Skip(1).ToArray()) ?? new string[0];
            }

            // Filters by prefix ignoring case, merges duplicates that differ only in case, and
            // sorts the result so the suggestion list and the shared prefix are stable.
            var matches = candidates.Where(c => c.StartsWith(cur, StringComparison.OrdinalIgnoreCase))
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
            if (matches.Count == 0) { inp.text = raw; return; }

            // With several matches only their shared prefix is inserted. For example, "/se"
            // matching set and setname becomes "/set" and both are listed. The shared prefix may
            // be no longer than what was typed.
            string repl = matches.Count == 1 ? matches[0] : CommonPrefix(matches);

            var sb = new StringBuilder("/");
            // Earlier tokens are quoted again because Tokenize removed their quotes. As a result,
            // spacing collapses to single spaces and quoting is normalised.
            for (int i = 0; i < args.Count - 1; i++) sb.Append(Quote(args[i])).Append(' ');
            // Command names are inserted as they are, while argument completions are quoted when
            // needed. Only a unique command name gets a trailing space, so arguments can be typed
            // straight away.
            sb.Append(args.Count == 1 ? repl : Quote(repl));
            if (matches.Count == 1 && args.Count == 1) sb.Append(' ');
            string result = sb.ToString();

            inp.text = result;
            // Caret and string position both move to the end so typing continues after the
            // inserted text.
            inp.caretPosition = result.Length;
            inp.stringPosition = result.Length;

            // Lists at most the first 12 matches, adding "..." when more exist.
            if (matches.Count > 1)
                Game.Say("<color=#9aa0a6>" + string.Join(", ", matches.Take(12).ToArray()) + (matches.Count > 12 ? " ..." : "") + "</color>", 3.2f);
        }

        // ---------- completion sources ----------
        static IEnumerable<string> PlayerNames(bool includeSelf = false)
            => Game.Players().Where(p => includeSelf || !p.IsSelf).Select(p => p.Name).Where(n => !string.IsNullOrEmpty(n));

        static IEnumerable<string> FeatureIds() => Plugin.Features.Select(f => f.Id);

        /// <summary>
        /// Yields every config entry except the Features section, whose on/off switches belong to
        /// /toggle. It is evaluated lazily, so each call reflects the current config.
        /// </summary>
        static IEnumerable<ConfigEntryBase> AllEntries()
        {
            var cfg = Plugin.Settings;
            foreach (var key in cfg.Keys)
            {
                if (key.Section == Plugin.Sec("Features")) continue; // covered by /toggle
                yield return cfg[key.Section, key.Key];
            }
        }

        /// <summary>
        /// Matches by key only and ignores the section. A key that appears in two sections returns
        /// null, just like an unknown key, so callers cannot tell the two cases apart.
        /// </summary>
        static ConfigEntryBase FindEntry(string name)
        {
            var hits = AllEntries().Where(e => string.Equals(e.Definition.Key, name, StringComparison.OrdinalIgnoreCase)).ToList();
            return hits.Count == 1 ? hits[0] : null;
        }

        static string Bool(bool b) => b ? "<color=#81c995>on</color>" : "<color=#f28b82>off</color>";

        // ---------- built-in commands ----------
        public static void RegisterAll()
        {
            // Commands owned by features are added first. Because Add overwrites lookups, a
            // built-in below with the same name or alias takes over the name. Calling this twice
            // would put every command in All twice.
            ModerationFeature.RegisterCommands();
            SeasonFeature.RegisterCommands();
            Tools.RegisterCommands();
            ChatPlusFeature.RegisterCommands();
            XmasTreeFeature.RegisterCommands();
            SocialFeature.RegisterCommands();
            DndFeature.RegisterCommands();
            MessagesFeature.RegisterCommands();
            FriendsFeature.RegisterCommands();
            StudyFeature.RegisterCommands();
            BoardCommands.Register();
            Commands150.Register();
            Handover.RegisterCommands();
            Outfits.RegisterCommands();

            // The message is shown before the browser is asked to open, and any exception from
            // OpenURL is swallowed, so the message remains either way.
            Add(new Command { Name = "website", Usage = "/website", Description = "Opens the TogetherPlus website.",
                Run = a => { Game.Say("Website: https://togetherplus.example", 3.2f); try { Application.OpenURL("https://togetherplus.example"); } catch { } } });

            Add(new Command { Name = "discord", Usage = "/discord", Description = "Opens the support Discord.",
                Run = a => { Game.Say("Support Discord: https://discord.gg/example", 3.2f); try { Application.OpenURL("https://discord.gg/example"); } catch { } } });

            Add(new Command { Name = "features", Usage = "/features", Description = "Show every feature and whether it is on.",
                Run = a => { foreach (var f in Plugin.Features) Game.Say($"{f.Id}: {Bool(f.Enabled.Value)} <color=#9aa0a6>{f.Description}</color>", 3.2f); } });

            Add(new Command { Name = "toggle", Usage = "/toggle <feature> [on|off]", Description = "Switch a feature on or off.",
                Run = a =>
                {
                    if (a.Length == 0) { Game.Say("Usage: /toggle <feature> [on|off]", 3.2f); return; }
                    var f = Plugin.Features.FirstOrDefault(x => string.Equals(x.Id, a[0], StringComparison.OrdinalIgnoreCase));
                    if (f == null) { Game.Say("Unknown feature. Try Tab.", 3.2f); return; }
                    // Without a second argument the feature flips its current state. With one,
                    // only on, true or 1 enable it and any other word disables it, so "/toggle
                    // <id> yes" turns the feature off.
                    bool val = a.Length > 1 ? (a[1].ToLowerInvariant() == "on" || a[1] == "1" || a[1].ToLowerInvariant() == "true") : !f.Enabled.Value;
                    f.Enabled.Value = val;
                    Game.Say($"{f.Title}: {Bool(val)}", 3.2f);
                },
                Complete = a => a.Length == 1 ? FeatureIds() : (a.Length == 2 ? new[] { "on", "off" } : null) });

            Add(new Command { Name = "set", Usage = "/set <setting> <value>", Description = "Change any setting from the config file.",
                Run = a =>
                {
                    if (a.Length < 2) { Game.Say("Usage: /set <setting> <value>  (Tab lists settings)", 3.2f); return; }
                    var e = FindEntry(a[0]);
                    if (e == null) { Game.Say("Unknown or ambiguous setting.", 3.2f); return; }
                    // The value may contain spaces: all remaining tokens are joined with single
                    // spaces after their quotes were removed. SetSerializedValue parses according
                    // to the entry's type, and its exception is reported as an invalid value.
                    string val = string.Join(" ", a.Skip(1).ToArray());
                    // Any key that contains oauth, ignoring case, is echoed as *** instead of its
                    // value.
                    try { e.SetSerializedValue(val); Game.Say($"{e.Definition.Key} = {(e.Definition.Key.IndexOf("oauth", StringComparison.OrdinalIgnoreCase) >= 0 ? "***" : e.GetSerializedValue())}", 3.2f); }
                    catch (Exception ex) { Game.Say("<color=#f28b82>Invalid value:</color> " + ex.Message, 3.2f); }
                },
                Complete = a => a.Length == 1 ? AllEntries().Select(e => e.Definition.Key) : null });

            Add(new Command { Name = "get", Usage = "/get <setting>", Description = "Show the value of a setting.",
                Run = a =>
                {
                    if (a.Length == 0) { Game.Say("Usage: /get <setting>", 3.2f); return; }
                    var e = FindEntry(a[0]);
                    if (e == null) { Game.Say("Unknown or ambiguous setting.", 3.2f); return; }
                    // Uses the same lookup and the same masking rule as /set.
                    Game.Say($"{e.Definition.Key} = {(e.Definition.Key.IndexOf("oauth", StringComparison.OrdinalIgnoreCase) >= 0 ? "***" : e.GetSerializedValue())}", 3.2f);
                },
                Complete = a => a.Length == 1 ? AllEntries().Select(e => e.Definition.Key) : null });

            Add(new Command { Name = "menu", Usage = "/menu", Description = "Open the in-game menu.",
                Run = a => MenuUI.Toggle() });

            Add(new Command { Name = "players", Aliases = new[] { "who" }, Usage = "/players", Description = "List players in this lobby.",
                Run = a =>
                {
                    var list = Game.Players();
                    // The count and the list include the local player, whose name is shown in
                    // bold.
                    Game.Say($"Players ({list.Count}): " + string.Join(", ", list.Select(p => p.IsSelf ? "<b>" + p.Name + "</b>" : p.Name).ToArray()), 3.2f);
                } });

            RegisterTeleport();
            RegisterSocial();
            RegisterStatus();
            RegisterMisc();
        }

        static void RegisterTeleport()
        {
            // All arguments are joined so names with spaces work without quotes; the feature is
            // fetched before the argument check.
            Add(new Command { Name = "tp", Aliases = new[] { "teleport" }, Usage = "/tp <player>", Description = "Teleport next to a player.",
                Run = a => { var f = Plugin.Get<TeleportFeature>(); if (a.Length == 0) { Game.Say("Usage: /tp <player>", 3.2f); return; } f.TeleportToName(string.Join(" ", a)); },
                Complete = a => PlayerNames() });

            Add(new Command { Name = "back", Usage = "/back", Description = "Go back to where you were before the last teleport.",
                Run = a => Plugin.Get<TeleportFeature>().Back() });

            Add(new Command { Name = "fav", Aliases = new[] { "favorite", "tpf" }, Usage = "/fav add|remove|list|go [player]", Description = "Teleport favorites.",
                Run = a =>
                {
                    var tp = Plugin.Get<TeleportFeature>();
                    // With no arguments the subcommand defaults to list, and name is built from
                    // every token after the first.
                    string sub = a.Length > 0 ? a[0].ToLowerInvariant() : "list";
                    string name = a.Length > 1 ? string.Join(" ", a.Skip(1).ToArray()) : "";
                    switch (sub)
                    {
                        case "add":
                            // With no name given, the first other player in the order of
                            // Game.Players() is used.
                            if (name == "") name = Game.Players().FirstOrDefault(p => !p.IsSelf).Name;
                            if (!string.IsNullOrEmpty(name)) { tp.AddFavorite(name); Game.Say("Favorite added: " + name, 3.2f); }
                            break;
                        case "remove": case "del": tp.RemoveFavorite(name); Game.Say("Favorite removed: " + name, 3.2f); break;
                        case "go": case "tp": tp.TeleportToName(name); break;
                        case "list":
                            var favs = tp.Favorites;
                            Game.Say(favs.Count == 0 ? "No favorites yet. /fav add <player>" : "Favorites: " + string.Join(", ", favs.ToArray()), 3.2f);
                            break;
                        // Any unrecognised first word is treated as the start of a player name, so
                        // "/fav Big Bob" teleports to Big Bob; completion offers favourite names
                        // in first position for this reason.
                        default: tp.TeleportToName(string.Join(" ", a)); break; // /fav Bob
                    }
                },
                Complete = a => a.Length == 1 ? new[] { "add", "remove", "list", "go" }.Concat(Plugin.Get<TeleportFeature>().Favorites)
                                              : (a[0].ToLowerInvariant() == "add" ? PlayerNames() : (a[0].ToLowerInvariant() == "remove" || a[0].ToLowerInvariant() == "go" ? Plugin.Get<TeleportFeature>().Favorites : null)) });
        }

        static void RegisterSocial()
        {
            Add(new Command { Name = "friend", Aliases = new[] { "friends" }, Usage = "/friend add|remove|list <player>", Description = "Manage the friend list used for join/leave alerts.",
                Run = a =>
                {
                    var f = Plugin.Get<JoinLeaveFeature>();
                    string sub = a.Length > 0 ? a[0].ToLowerInvariant() : "list";
                    string name = a.Length > 1 ? string.Join(" ", a.Skip(1).ToArray()) : "";
                    // Add and remove need a name. Everything else, including add or remove without
                    // a name, falls through to the listing.
                    if      (sub == "add" && name != "")                              { f.AddFriend(name);    Game.Say("Friend added: " + name, 3.2f); }
                    else if ((sub == "remove" || sub == "del") && name != "")         { f.RemoveFriend(name); Game.Say("Friend removed: " + name, 3.2f); }
                    else { var l = f.FriendNames; Game.Say(l.Count == 0 ? "No friends yet. /friend add <name>" : "Friends: " + string.Join(", ", l.ToArray()), 3.2f); }
                },
                Complete = a => a.Length == 1 ? new[] { "add", "remove", "list" }
                              : (a[0].ToLowerInvariant() == "add" ? PlayerNames() : (a[0].ToLowerInvariant() == "remove" ? Plugin.Get<JoinLeaveFeature>().FriendNames : null)) });

            Add(new Command { Name = "mentions", Usage = "/mentions [on|off]", Description = "Alert when someone writes your name.",
                Run = a =>
                {
                    var c = Plugin.Get<ChatFeature>();
                    // Without an argument the setting flips; any word other than on, ignoring
                    // case, turns it off.
                    bool v = a.Length > 0 ? a[0].ToLowerInvariant() == "on" : !c.MentionAlert.Value;
                    c.MentionAlert.Value = v;
                    Game.Say("Mention alerts: " + Bool(v), 3.2f);
                },
                Complete = a => a.Length == 1 ? new[] { "on", "off" } : null });
        }

        static void RegisterStatus()
        {
            // The arguments are joined with spaces, so no argument passes an empty string to the
            // feature.
            Add(new Command { Name = "afk", Usage = "/afk [text]", Description = "Toggle AFK (shows 'Away' to everyone).",
                Run = a => Plugin.Get<StatusFeature>().ToggleAfk(string.Join(" ", a)) });

            Add(new Command { Name = "brb", Usage = "/brb [text]", Description = "Toggle BRB (shows 'Busy' to everyone).",
                Run = a => Plugin.Get<StatusFeature>().ToggleBrb(string.Join(" ", a)) });

            Add(new Command { Name = "status", Usage = "/status [text]", Description = "Set a custom status text next to your name (empty clears).",
                Run = a => Plugin.Get<StatusFeature>().SetCustomStatus(string.Join(" ", a)) });

            Add(new Command { Name = "setname", Usage = "/setname [name]", Description = "Change the name shown on your name tag (empty resets).",
                Run = a => Plugin.Get<StatusFeature>().SetDisplayName(string.Join(" ", a)) });

            // Follows the same rule as /mentions: no argument flips the setting, and only on
            // enables it.
            Add(new Command { Name = "usegradient", Usage = "/usegradient [on|off]", Description = "Rainbow-style colour gradient on your name tag.",
                Run = a => { var s = Plugin.Get<StatusFeature>(); bool v = a.Length > 0 ? a[0].ToLowerInvariant() == "on" : !s.UseGradient.Value; s.UseGradient.Value = v; Game.Say("Name gradient: " + Bool(v), 3.2f); },
                Complete = a => a.Length == 1 ? new[] { "on", "off" } : null });

            // Parsing uses the invariant culture, so 1.5 reads the same in every locale. Negative
            // values are stored as 0, and text that is not a number prints the usage line.
            Add(new Command { Name = "afktimer", Usage = "/afktimer <minutes>", Description = "Minutes of inactivity before AFK (0 = off).",
                Run = a => { if (a.Length > 0 && float.TryParse(a[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float m)) { Plugin.Get<StatusFeature>().AfkMinutes.Value = m = Mathf.Max(0f, m); Game.Say("AFK timer: " + m + " min", 3.2f); } else Game.Say("Usage: /afktimer <minutes>", 3.2f); } });

            Add(new Command { Name = "brbtimer", Usage = "/brbtimer <minutes>", Description = "Minutes of inactivity before BRB (0 = off).",
                Run = a => { if (a.Length > 0 && float.TryParse(a[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float m)) { Plugin.Get<StatusFeature>().BrbMinutes.Value = m = Mathf.Max(0f, m); Game.Say("BRB timer: " + m + " min", 3.2f); } else Game.Say("Usage: /brbtimer <minutes>", 3.2f); } });
        }

        static void RegisterMisc()
        {
            Add(new Command { Name = "firstperson", Aliases = new[] { "fp", "ego" }, Usage = "/firstperson", Description = "Look through your character's eyes (toggle).",
                Run = a =>
                {
                    // Refuses while the feature is disabled, and also covers a null result from
                    // Plugin.Get.
                    var f = Plugin.Get<FirstPersonFeature>();
                    if (f == null || !f.Enabled.Value) { Game.Say("First person is switched off.", 3.2f); return; }
                    f.Toggle();
                } });

            Add(new Command { Name = "screenshot", Aliases = new[] { "shot", "hideui" }, Usage = "/screenshot", Description = "Hide / show the game UI and all mod overlays for clean screenshots.",
                Run = a =>
                {
                    var f = Plugin.Get<ScreenshotFeature>();
                    if (f == null || !f.Enabled.Value) { Game.Say("Screenshot mode is switched off.", 3.2f); return; }
                    f.Toggle();
                } });

            Add(new Command { Name = "afkfish", Aliases = new[] { "afkfishing" }, Usage = "/afkfish [on|off]", Description = "AFK fishing: repeats your last cast and plays the mini game until your bait is used up.",
                Run = a =>
                {
                    var f = Plugin.Get<FishingFeature>();
                    if (f == null || !f.Enabled.Value) { Game.Say("The Fishing feature is switched off.", 3.2f); return; }
                    string sub = a.Length > 0 ? a[0].ToLowerInvariant() : "";
                    // On only starts when not running, and off only toggles while running, so
                    // repeating either has no effect. No argument flips the state, and any other
                    // word does nothing.
                    if (sub == "on" && !f.IsOn) f.Start();
                    else if (sub == "off" && f.IsOn) f.Toggle();
                    else if (sub == "") f.Toggle();
                } });

            Add(new Command { Name = "freecam", Usage = "/freecam", Description = "Toggle the free camera.",
                Run = a => Plugin.Get<CameraFeature>().ToggleFreecam() });

            Add(new Command { Name = "maxplayers", Usage = "/maxplayers <16-249>", Description = "Highest value of the Players field in the Create Game screen.",
                Run = a =>
                {
                    // Clamped into 16 to 249, so 300 stores 249 and 5 stores 16. A missing or
                    // non-integer argument shows the usage line.
                    if (a.Length == 0 || !int.TryParse(a[0], out int v)) { Game.Say("Usage: /maxplayers <number>", 3.2f); return; }
                    Plugin.Get<PlayerLimitFeature>().MaxPlayers.Value = Mathf.Clamp(v, 16, 249);
                    Game.Say("The Players field in Create Game now goes up to " + Mathf.Clamp(v, 16, 249) + ".", 3.2f);
                } });

            Add(new Command { Name = "cam", Aliases = new[] { "spectate" }, Usage = "/cam <player|random|me|left|right|up|down|in|out>", Description = "Spectator camera that follows a player. 'me' or 'off' stops it.",
                Run = a =>
                {
                    var f = Plugin.Get<CameraFeature>();
                    string t = a.Length > 0 ? string.Join(" ", a) : "";
                    // The joined arguments are checked against these keywords first, ignoring
                    // case, so a player whose name is one of them cannot be followed by name. Left
                    // and right pass -25 and 25 as the first Orbit value, up and down pass 12 and
                    // -12 as the second, and in and out pass 0.8 and 1.25 as the third.
                    switch (t.ToLowerInvariant())
                    {
                        case "": case "me": case "off": case "stop": f.StopFollow(); Game.Say("Camera back to normal.", 3.2f); return;
                        case "left": f.Orbit(-25f, 0, 1f); return;
                        case "right": f.Orbit(25f, 0, 1f); return;
                        case "up": f.Orbit(0, 12f, 1f); return;
                        case "down": f.Orbit(0, -12f, 1f); return;
                        case "in": f.Orbit(0, 0, 0.8f); return;
                        case "out": f.Orbit(0, 0, 1.25f); return;
                    }
                    // Any other text, including random, goes to Follow. The reply shows
                    // FollowName, as the feature reports it, rather than the text that was typed.
                    if (f.Follow(t, 0f)) Game.Say("Spectating <b>" + f.FollowName + "</b>. /cam me to stop.", 3.2f);
                    else Game.Say("Player not found: " + t, 3.2f);
                },
                Complete = a => PlayerNames(true).Concat(new[] { "random", "me", "left", "right", "up", "down", "in", "out" }) });
        }
    }
}
