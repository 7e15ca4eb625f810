/*
 * Lets a player build a small camp of campfires, lanterns, tents and log seats through the /camp
 * chat command, and mirrors those items between players as GtNet text messages of the form
 * "C|...". Every placed, received or restored item becomes an Item in the shared _items list.
 * Spawn and the Build* methods create its GameObject, using a bundled model mesh when Models has
 * one and a procedurally built mesh otherwise. Tick drives everything else: it restores a saved
 * camp once per scene from a tab-separated file, runs the ask/resend handshake with other players,
 * animates lights and audio, and drops items whose GameObject is gone or whose owner has left.
 * Sets store items as offsets from a spot 2.4 m in front of the player, so they can be replayed
 * anywhere and facing any way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace TogetherPlus
{
    // /camp  —  build a camp: campfire, street lanterns, tent, log seats.
    //
    //  /camp fire | lantern | tent | seat      one item a few metres in front of you
    //  /camp set cozy|tent|party|romantic      a ready set
    //  /camp saveset <name> / sets             your own sets
    //  /camp remove                            the nearest one of yours
    //  /camp clear                             everything of yours here
    //  /camp music                             fire music on/off
    //
    // Other players who run the mod see your camp, and you see theirs.
    internal sealed class CampFeature : Feature
    {
        public override string Id { get { return "Camp"; } }
        public override string Title { get { return "Camp"; } }
        public override string Description { get { return "Campfire, lanterns, fairy lights, tent, seats, fire music (/camp)."; } }

        /// <summary>
        /// Static, and read by both seat builders, which fall back to -0.15 (height) and 0.1
        /// (forward) while these entries are still null.
        /// </summary>
        public static ConfigEntry<float> SeatOffset;   // up/down for sitting on the logs
        public static ConfigEntry<float> SeatForward;  // forwards/back

        /// <summary>
        /// Per-owner limits. MaxFires and MaxLanterns each count one kind, and MaxDeco counts every
        /// other kind together (see Used and Cap). The same limits, from this player's settings,
        /// are applied to items received from each other player.
        /// </summary>
        public ConfigEntry<int> MaxFires;
        public ConfigEntry<int> MaxLanterns;
        public ConfigEntry<int> MaxDeco;        // tents, seats and other decorations together
        public ConfigEntry<float> LightStrength;
        public ConfigEntry<float> SoundVolume;
        public ConfigEntry<float> MusicVolume;
        public ConfigEntry<float> FocusHintRange;
        /// <summary>
        /// Gates sending, receiving and the sync handshake. With it off, OnRemote ignores all camp
        /// messages and SyncTick returns at once, but local items are still built.
        /// </summary>
        public ConfigEntry<bool> Share;
        public ConfigEntry<bool> Sound;
        public ConfigEntry<bool> Lights;
        public ConfigEntry<bool> FireMusic;
        /// <summary>
        /// When true, SaveNow rewrites the camp file after each change, and RestoreIfNeeded
        /// rebuilds the saved camp on entering a scene.
        /// </summary>
        public ConfigEntry<bool> SaveCamps;   // try to keep your camp for when you rejoin the same world
        /// <summary>
        /// Read only while an item is being built (see Solid), so switching it later leaves the
        /// colliders of existing items as they were.
        /// </summary>
        public ConfigEntry<bool> Solidity;   // camp objects block you the way furniture does

        protected override void BindSettings(ConfigFile cfg)
        {
            // Inst is set here, so anything reaching the feature through the static Inst sees null
            // until the settings have been bound.
            Inst = this;
            SeatOffset = Bind(cfg, "LogSeatY", -0.26f,
                "Moves the sit point on logs up (+) or down (-), in metres. Lower it if the character floats above the log.");
            SeatForward = Bind(cfg, "LogSeatFwd", 0.24f,
                "Moves the sit point on logs forward (+, in the direction you look) or back (-), in metres.");
            Solidity = Bind(cfg, "SolidObjects", true,
                "Fire, lanterns, tents, seats and the like block the player (you cannot walk through them).");
            MaxFires = Bind(cfg, "MaxFires", 3, "How many campfires you can have at once (also the limit per other player).");
            MaxLanterns = Bind(cfg, "MaxLanterns", 8, "How many lanterns you can have at once (also the limit per other player).");
            MaxDeco = Bind(cfg, "MaxDeco", 24, "How many jars, string lights, tents, blankets and seats together.");
            Share = Bind(cfg, "ShareWithLobby", true, "Send your camp to other players who run the mod and show theirs.");
            SaveCamps = Bind(cfg, "SaveCamps", true,
                "true: your camp is saved per world and rebuilt the next time you join it. false: it is gone when you leave.");
            Lights = Bind(cfg, "Lights", true, "Real light from fire, lanterns and lights (turn off if it costs too many FPS).");
            // LightStrength multiplies every light's intensity in Tick, together with the flicker
            // and night factors.
            LightStrength = BindRange(cfg, "LightStrength", 1f, 0.2f, 2.5f, "Brightness of the camp lights.");
            Sound = Bind(cfg, "CracklingSound", true, "Crackling fire sound nearby.");
            SoundVolume = BindRange(cfg, "SoundVolume", 0.15f, 0f, 1f, "Volume of the fire.");
            FireMusic = Bind(cfg, "FireMusic", true, "Soft guitar melody playing at campfires (only close to the fire).");
            MusicVolume = BindRange(cfg, "MusicVolume", 0.03f, 0f, 1f, "Volume of the fire music.");
            FocusHintRange = BindRange(cfg, "FocusHintRange", 5f, 2f, 12f,
                "Distance at which the focus hint and the focus counter appear.");
        }

        /// <summary>
        /// Enabling only registers the command. Disabling destroys every camp object, including
        /// other players' items, and sends no network message.
        /// </summary>
        public override void OnEnabled() { RegisterOnce(); }
        public override void OnDisabled() { ClearAll(); }

        // ---------------------------------------------------------------- commands

        static readonly string[] Kinds = { "fire", "lantern", "tent", "seat" };

        /// <summary>Finished camp set: kind,dx,dz,yawOffset,(len) relative to the spot 2.4 m in front.</summary>
        static readonly Dictionary<string, string[]> Presets = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "cozy",    new[] { "f,0,0,0,0", "k,-2.1,0,90,0", "k,2.1,0,90,0", "k,0,2.2,0,0", "l,-2.6,-1.8,0,0" } },
            { "tent",    new[] { "f,0,0,0,0", "t,0,3.8,180,0", "l,-2.8,2.4,0,0", "k,2.3,-0.3,90,0", "k,-2.3,-0.3,90,0" } },
            { "party",   new[] { "f,0,0,0,0", "k,-2.1,0,90,0", "k,2.1,0,90,0", "k,0,2.2,0,0", "k,0,-2.2,0,0", "l,3.2,-1.8,0,0", "l,-3.2,-1.8,0,0" } },
            { "romantic", new[] { "f,0,0,0,0", "k,0,-2.2,0,0", "l,-2.4,1.2,0,0", "l,2.4,1.2,0,0" } }
        };

        void RegisterOnce()
        {
            // _registered is static, so the command is added to Commands at most once, even across
            // repeated enable calls or a second instance.
            if (_registered) { return; }
            _registered = true;
            // Completion offers the item kinds and every subcommand for the first word, and the
            // built-in plus saved set names after set or delset. Other positions get no
            // suggestions.
            Commands.Add(new Command
            {
                Name = "camp",
                Aliases = new[] { "fire", "lagerfeuer" },
                Usage = "/camp fire|lantern|tent|seat | set <name> | sets | saveset <name> | delset <name> | remove | clear | list | music",
                Description = "Build a camp: campfire, street lamps, tents, log seats or a whole set. ",
                Run = Run,
                Complete = a => a.Length == 1 ? Kinds.Concat(new[] { "set", "sets", "saveset", "delset", "remove", "clear", "list", "music" })
                         : a.Length == 2 && (a[0] == "set" || a[0] == "delset") ? SetNames() : null
            });
        }

        static bool _registered;

        void Run(string[] a)
        {
            // The command stays registered while the feature is disabled, so each run checks
            // Enabled itself.
            if (!Enabled.Value) { Game.Say("The Camp feature is switched off.", 3.2f); return; }
            // A bare /camp is treated as /camp fire. rest rejoins the remaining words, so set
            // names can contain spaces.
            string sub = a.Length > 0 ? a[0].ToLowerInvariant() : "fire";
            string rest = string.Join(" ", a.Skip(1).ToArray());
            // Any alias that KindChar knows places a single item. Every other word falls through
            // to the subcommands.
            char kind = KindChar(sub);
            if (kind != '\0') { PlaceInFront(kind, 0f); return; }

            switch (sub)
            {
                case "remove":
                case "weg":
                    RemoveNearest(); break;
                case "clear":
                case "alle":
                    ClearMine(); break;
                case "music":
                case "musik":
                    FireMusic.Value = !FireMusic.Value;
                    Game.Say("Fire music " + (FireMusic.Value ? "on" : "off") + ".", 3.2f); break;
                case "set":
                    ApplySet(rest); break;
                case "sets":
                    Game.Say("Sets: " + string.Join(", ", SetNames().ToArray()), 3.2f); break;
                case "saveset":
                    SaveSet(rest); break;
                case "delset":
                    DeleteSet(rest); break;
                case "list":
                    // Gives one count per kind for your own items and one total for everyone
                    // else's. The Distinct over "fltk" yields f, l, t, k in that order, for
                    // example "Yours: 1 campfire, 2 lantern, 0 tent, 3 log seat. Others: 5.".
                    Game.Say("Yours: " + string.Join(", ", "fltk".Select(k => k).Distinct()
                        .Select(k => _items.Count(i => i.Owner == "me" && i.Kind == k) + " " + KindName(k)).ToArray())
                        + ". Others: " + _items.Count(i => i.Owner != "me") + ".", 3.2f);
                    break;
                default:
                    Game.Say("/camp fire | lantern | tent | seat | set <name> | sets | saveset <name> | remove | clear | music", 3.2f);
                    break;
            }
        }

        /// <summary>
        /// Maps a command word to the one-letter kind code used everywhere else: f, l, t or k. Null
        /// and unknown words give '\0', which Run reads as "not a placement".
        /// </summary>
        static char KindChar(string s)
        {
            switch ((s ?? "").ToLowerInvariant())
            {
                case "fire": case "feuer": case "campfire": return 'f';
                case "lantern": case "laterne": case "lamp": return 'l';
                case "tent": case "zelt": return 't';
                case "seat": case "bench": case "bank": case "log": return 'k';
            }
            return '\0';
        }

        static string KindName(char k)
        {
            // Any code other than f, l and t, unknown ones included, reads as "log seat".
            switch (k) { case 'f': return "campfire"; case 'l': return "lantern"; case 't': return "tent"; default: return "log seat"; }
        }

        // ---------------------------------------------------------------- placing

        /// <summary>Ray down at the spot in front, so items don't hover on slopes.</summary>
        static bool Ground(Vector3 from, out Vector3 point)
        {
            // Starts 3 m above the spot and casts straight down for 12 m, so ground from 3 m above
            // to 9 m below the spot is found. The mask ~4 leaves out layer 2, Unity's Ignore
            // Raycast layer, which Spawn puts every camp item on, so existing items are never
            // taken as ground.
            point = from;
            RaycastHit[] hits = Physics.RaycastAll(from + Vector3.up * 3f, Vector3.down, 12f, ~4, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            foreach (RaycastHit h in hits)
            {
                if (h.collider == null || h.collider.GetComponentInParent<PlayerController>() != null) { continue; }
                // Of all hits, the nearest one wins if its surface normal has y above 0.6, a slope
                // under about 53 degrees. Player colliders are skipped. When nothing qualifies,
                // point keeps the input position and the method returns false.
                if (h.distance < best && h.normal.y > 0.6f) { best = h.distance; point = h.point; found = true; }
            }
            return found;
        }

        /// <summary>
        /// Limit for a kind. Fires and lanterns have their own settings, and every other code falls
        /// under MaxDeco.
        /// </summary>
        int Cap(char k) { return k == 'f' ? MaxFires.Value : k == 'l' ? MaxLanterns.Value : MaxDeco.Value; }

        /// <summary>
        /// Counts an owner's items the way Cap groups them: per kind for fires and lanterns, and
        /// one shared count for all other kinds. Owner is "me" for local items and the sender id
        /// for remote ones. Items whose GameObject was destroyed still count until Tick removes
        /// them.
        /// </summary>
        int Used(string owner, char k)
        {
            return k == 'f' || k == 'l'
                ? _items.Count(i => i.Owner == owner && i.Kind == k)
                : _items.Count(i => i.Owner == owner && i.Kind != 'f' && i.Kind != 'l');
        }

        /// <summary>
        /// Clearance radius used by Overlaps for the kind being placed; any other code gets 0.5.
        /// </summary>
        static float Radius(char k) { return k == 'f' ? 1.8f : k == 'l' ? 0.9f : k == 't' ? 1.7f : k == 'k' ? 0.9f : 0.5f; }

        /// <summary>
        /// Only the new item's radius is used, against live items of every owner and kind, so the
        /// test is not symmetric. For example, a fire (1.8 m) is refused 1.5 m from a lantern,
        /// while a lantern (0.9 m) is accepted 1.5 m from a fire.
        /// </summary>
        bool Overlaps(Vector3 p, char k)
        {
            float r = Radius(k);
            return _items.Any(i => i.Go != null && (i.Pos - p).sqrMagnitude < r * r);
        }

        static float PlayerYaw(Transform me) { return me.eulerAngles.y; }

        /// <summary>
        /// Drops the vertical part of the facing, so looking up or down doesn't move the spot. When
        /// the facing is almost straight up or down (squared length under 0.001), world +Z is used
        /// instead.
        /// </summary>
        static Vector3 FlatForward(Transform me)
        {
            Vector3 f = new Vector3(me.forward.x, 0f, me.forward.z);
            return f.sqrMagnitude < 0.001f ? Vector3.forward : f.normalized;
        }

        public void PlaceInFront(char kind, float len = 0f)
        {
            // Needs the local player's transform; without it there is no world to place in.
            Transform me = Game.SelfTransform();
            if (me == null) { Game.Say("Not in a world right now.", 3.2f); return; }

            // the tent is placed the way you stand (flipped), so it becomes the one you "live" in
            float yaw = PlayerYaw(me) + (kind == 't' ? 180f : 0f);
            // The spot is 2.4 m ahead on the ground plane; TryPlace then snaps it to the ground.
            // len stays 0 here, while sets substitute 6.
            string err = TryPlace(kind, me.position + FlatForward(me) * 2.4f, yaw, len);
            if (err != null) { Game.Say(err, 3.2f); return; }
            // Capitalises the first letter of the kind name, so "lantern" becomes "Lantern
            // placed.".
            Game.Say(kind == 'f' ? "Campfire lit." : char.ToUpper(KindName(kind)[0]) + KindName(kind).Substring(1) + " placed.", 3.2f);
        }

        /// <summary>Places and sends. Returns an error text, or null on success.</summary>
        string TryPlace(char kind, Vector3 basePos, float yaw, float len)
        {
            // Checks run in this order: known kind, ground found, no overlap, under the owner's
            // cap. Only then is the item built, sent and saved. Sets call this once per entry, so
            // entries placed earlier in the same set count toward overlap and the cap for later
            // ones.
            if ("fltk".IndexOf(kind) < 0) { return "That camp item does not exist any more."; }
            Vector3 pos;
            if (!Ground(basePos, out pos)) { return "No flat ground there."; }
            if (Overlaps(pos, kind)) { return "Too close to another one."; }
            if (Used("me", kind) >= Cap(kind)) { return "Limit reached (" + Cap(kind) + "). Use /camp remove."; }
            // Spawn gets the grounded point rather than basePos, so Pos, the payload and the save
            // file carry the snapped height.
            Item it = Spawn(pos, kind, yaw, len, "me");
            Broadcast(it);
            // Rewrites the current scene's part of the camp file after each placement; SaveNow
            // returns at once when SaveCamps is off.
            SaveNow();
            return null;
        }

        // ---------------------------------------------------------------- sharing

        static string F(float v) { return v.ToString("F2", CultureInfo.InvariantCulture); }

        static string Payload(Item i)
        {
            // Wire format is C|kind|x|y|z|yaw|len, with each number written by F to two decimals
            // in invariant culture so the decimal mark is always '.'. For example, a fire at
            // (10.5, 2, -3.25) facing 90 with len 0 gives "C|f|10.50|2.00|-3.25|90.00|0.00".
            // OnRemote reads the fields in the same order.
            return "C|" + i.Kind + "|" + F(i.Pos.x) + "|" + F(i.Pos.y) + "|" + F(i.Pos.z) + "|" + F(i.Yaw) + "|" + F(i.Len);
        }

        /// <summary>
        /// Nothing is sent when sharing is off; the item still exists locally.
        /// </summary>
        void Broadcast(Item i) { if (Share.Value) { GtNet.Send(Payload(i)); } }

        public void RemoveNearest()
        {
            Transform me = Game.SelfTransform();
            if (me == null) { return; }
            Item best = null;
            // Distances are compared squared, so the starting bound of 30 * 30 ignores everything
            // farther than 30 m.
            float bd = 30 * 30;   // only your own items within 30 m
            foreach (Item it in _items)
            {
                // Only your own items with a live GameObject are candidates.
                if (it.Owner != "me" || it.Go == null) { continue; }
                float d = (it.Pos - me.position).sqrMagnitude;
                if (d < bd) { bd = d; best = it; }
            }
            if (best == null) { Game.Say("None of yours within 30 m.", 3.2f); return; }
            // The Item is taken out of _items here as well, so Used and Overlaps see the change at
            // once rather than after the next Tick.
            Kill(best);
            _items.Remove(best);
            Game.Say("Removed.", 3.2f);
            // Resend skips items whose GameObject is gone, so receivers rebuild from exactly the
            // live items that remain.
            if (Share.Value) { GtNet.Send("C|x"); Resend(); }   // "x" removes all of yours; then we send them again
            SaveNow();
        }

        public void ClearMine()
        {
            // ToList takes a copy first, because items are removed from _items inside the loop.
            foreach (Item it in _items.Where(x => x.Owner == "me").ToList()) { Kill(it); _items.Remove(it); }
            Game.Say("Your camp is gone.", 3.2f);
            // "C|x" makes each receiver drop every item from this sender.
            if (Share.Value) { GtNet.Send("C|x"); }
            SaveNow();
        }

        void Resend()
        {
            if (!Share.Value) { return; }
            // Sends one message per live item of yours. Called after a removal, and when SyncTick
            // fires a resend for a request or a newly seen player.
            foreach (Item it in _items.Where(x => x.Owner == "me" && x.Go != null)) { GtNet.Send(Payload(it)); }
        }

        /// <summary>
        /// Only the root is destroyed, and Unity destroys its children (lights, audio, particles,
        /// colliders) with it. The Item itself stays in any list until the caller or Tick removes
        /// it.
        /// </summary>
        static void Kill(Item i) { if (i.Go != null) { UnityEngine.Object.Destroy(i.Go); } }

        void ClearAll()
        {
            // Destroys and forgets every item, yours and others', without a network message and
            // without touching the save file.
            foreach (Item it in _items) { Kill(it); }
            _items.Clear();
        }

        // ---------------------------------------------------------------- sets

        static string SetsFile { get { return Plugin.DataFile("TogetherPlus-campsets.txt"); } }

        static Dictionary<string, string[]> LoadCustom()
        {
            // Reads the custom set file: one set per line, written as a name, a tab, then entries
            // separated by ';', each entry in the Presets format. Names are compared ignoring
            // case, so a later line with the same name replaces an earlier one.
            Dictionary<string, string[]> d = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(SetsFile))
                {
                    foreach (string line in File.ReadAllLines(SetsFile))
                    {
                        string[] p = line.Split('\t');
                        // Lines that don't split into exactly two parts, or that have an empty
                        // name, are skipped.
                        if (p.Length == 2 && p[0].Length > 0) { d[p[0]] = p[1].Split(';'); }
                    }
                }
            }
            catch { }
            // Any exception is swallowed, and whatever was read before it is returned, possibly an
            // empty dictionary.
            return d;
        }

        static void StoreCustom(Dictionary<string, string[]> d)
        {
            // Replaces the whole file with one line per set. A failure is only reported in chat.
            try { File.WriteAllLines(SetsFile, d.Select(kv => kv.Key + "\t" + string.Join(";", kv.Value)).ToArray()); }
            catch (Exception e) { Game.Say("Could not save sets: " + e.Message, 3.2f); }
        }

        public List<string> PresetNames() { return Presets.Keys.ToList(); }
        public List<string> CustomNames() { return LoadCustom().Keys.ToList(); }
        /// <summary>
        /// Built-in names come first, then saved ones. Distinct drops a saved name that equals a
        /// built-in one ignoring case.
        /// </summary>
        public List<string> SetNames() { return Presets.Keys.Concat(LoadCustom().Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); }

        public void ApplySet(string name)
        {
            // Null becomes empty and surrounding spaces are removed before the lookups.
            name = (name ?? "").Trim();
            string[] parts;
            // Built-in sets are looked up first, so a saved set is used only when no preset of
            // that name exists. Both dictionaries ignore case.
            if (!Presets.TryGetValue(name, out parts)) { LoadCustom().TryGetValue(name, out parts); }
            if (parts == null) { Game.Say("No set called \"" + name + "\". /camp sets lists them.", 3.2f); return; }
            Transform me = Game.SelfTransform();
            if (me == null) { Game.Say("Not in a world right now.", 3.2f); return; }

            // Builds a frame from the facing: fwd on the ground plane, and left = (fwd.z, 0,
            // -fwd.x), perpendicular to it. Facing +Z gives left = +X. Entries are offsets in this
            // frame from center, 2.4 m ahead.
            Vector3 fwd = FlatForward(me), left = new Vector3(fwd.z, 0f, -fwd.x);
            Vector3 center = me.position + fwd * 2.4f;
            float baseYaw = PlayerYaw(me);
            int placed = 0, skipped = 0;
            foreach (string raw in parts)
            {
                // Each entry is kind,dx,dz,yaw,len. Entries with fewer than five fields, an empty
                // kind or any number that fails to parse are dropped without counting as skipped.
                string[] p = raw.Split(',');
                if (p.Length < 5) { continue; }
                float dx, dz, yaw, len;
                if (p[0].Length == 0 || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dx)
                    || !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out dz)
                    || !float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out yaw)
                    || !float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out len)) { continue; }

                // Worked example for "k,-2.1,0,90,0" while standing at the origin facing +Z:
                // center is (0, y, 2.4), the target is center - 2.1 times (1,0,0), which is (-2.1,
                // y, 2.4), yaw is facing + 90, and len 0 becomes 6. An unknown kind letter comes
                // back from TryPlace as an error and counts as skipped.
                string err = TryPlace(p[0][0], center + left * dx + fwd * dz, baseYaw + yaw, len > 0 ? len : 6f);
                if (err == null) { placed++; } else { skipped++; }
            }
            // The skipped count covers every TryPlace refusal, so one message sums up limits,
            // missing ground and overlaps.
            Game.Say("Set \"" + name + "\": " + placed + " placed" + (skipped > 0 ? ", " + skipped + " skipped (limit, no ground or too close)" : "") + ".", 3.2f);
        }

        /// <summary>Saves your current camp as a named set (you keep it; it works in every world).</summary>
        public void SaveSet(string name)
        {
            // Keeps only letters, digits, '-', '_' and spaces. This also keeps tabs and ';' out of
            // the name, so it can't break the line format of the sets file.
            name = new string((name ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ' ').ToArray()).Trim();
            if (name.Length == 0) { Game.Say("/camp saveset <name>", 3.2f); return; }
            // Presets ignores case, so "Cozy" is refused as well.
            if (Presets.ContainsKey(name)) { Game.Say("That name belongs to a built-in set.", 3.2f); return; }
            Transform me = Game.SelfTransform();
            if (me == null) { return; }

            // Uses the same frame as ApplySet, so saving and replaying from the same spot and
            // facing reproduces the layout.
            Vector3 fwd = FlatForward(me), left = new Vector3(fwd.z, 0f, -fwd.x);
            Vector3 origin = me.position + fwd * 2.4f;
            float baseYaw = PlayerYaw(me);
            List<string> lines = new List<string>();
            // Only your own live items within 25 m of the origin spot are saved.
            foreach (Item it in _items.Where(i => i.Owner == "me" && i.Go != null && (i.Pos - origin).sqrMagnitude < 25 * 25))
            {
                // Converts each item back to set coordinates. dx and dz are the dot products of
                // its offset with left and fwd, and yaw is DeltaAngle from your facing, in
                // -180..180. Height is dropped; ApplySet finds the ground again. For example,
                // facing +Z at the origin, a set-placed seat at (-2.1, y, 2.4) with yaw 90 becomes
                // "k,-2.10,0.00,90.00,6.00".
                Vector3 d = it.Pos - origin;
                lines.Add(it.Kind + "," + F(Vector3.Dot(d, left)) + "," + F(Vector3.Dot(d, fwd)) + ","
                    + F(Mathf.DeltaAngle(baseYaw, it.Yaw)) + "," + F(it.Len));
            }
            if (lines.Count == 0) { Game.Say("Nothing of yours within 25 m to save.", 3.2f); return; }

            // The whole file is read again, this entry is replaced or added, and everything is
            // written back.
            Dictionary<string, string[]> all = LoadCustom();
            all[name] = lines.ToArray();
            StoreCustom(all);
            Game.Say("Set \"" + name + "\" saved (" + lines.Count + " items). Place it anywhere with /camp set " + name + ".", 3.2f);
        }

        public void DeleteSet(string name)
        {
            Dictionary<string, string[]> all = LoadCustom();
            // Only saved sets can be deleted. The name matches ignoring case because LoadCustom's
            // dictionary does, and a built-in name just reports that no custom set exists.
            if (all.Remove((name ?? "").Trim())) { StoreCustom(all); Game.Say("Set deleted.", 3.2f); } else { Game.Say("No custom set with that name.", 3.2f); }
        }

        // ---------------------------------------------------------------- saving per world (best effort)

        static string CampFile { get { return Plugin.DataFile("TogetherPlus-camps.txt"); } }

        static string SceneKey()
        {
            // Saved camps are keyed by the active scene's name. If reading it throws, the key
            // "world" is used.
            try { return UnityEngine.SceneManagement.SceneManager.GetActiveScene().name; } catch { return "world"; }
        }

        /// <summary>Rewrites your camp list for the current world.</summary>
        void SaveNow()
        {
            // Reads the camp file, drops every line of the current scene, adds one line per live
            // item of yours, and writes the whole file back. Lines of other scenes are kept. Each
            // line is scene, kind, x, y, z, yaw, len, separated by tabs. Errors only reach the
            // debug log.
            if (!SaveCamps.Value) { return; }
            try
            {
                string scene = SceneKey();
                List<string> lines = File.Exists(CampFile)
                    ? File.ReadAllLines(CampFile).Where(l => !l.StartsWith(scene + "\t", StringComparison.Ordinal)).ToList()
                    : new List<string>();
                // With none of your items left, the scene's lines are simply removed. This is how
                // clear and remove reach the file.
                foreach (Item it in _items.Where(x => x.Owner == "me" && x.Go != null))
                {
                    lines.Add(scene + "\t" + it.Kind + "\t" + F(it.Pos.x) + "\t" + F(it.Pos.y) + "\t" + F(it.Pos.z)
                        + "\t" + F(it.Yaw) + "\t" + F(it.Len));
                }
                File.WriteAllLines(CampFile, lines.ToArray());
            }
            catch (Exception e) { Plugin.Log.LogDebug("Camp save failed: " + e.Message); }
        }

        /// <summary>Brings back your camp the first time you are in a world after joining.</summary>
        void RestoreIfNeeded()
        {
            // Runs on every Tick. Being out of a world clears _loadedScene, so the next scene
            // entered, even the same one, is read again.
            if (Game.SelfTransform() == null) { _loadedScene = null; return; }
            if (!SaveCamps.Value) { return; }
            string scene = SceneKey();
            // Each scene is restored once per stay. The marker is set before the file is read, so
            // a missing or unreadable file is not retried until the player leaves the world.
            if (_loadedScene == scene) { return; }
            _loadedScene = scene;
            try
            {
                if (!File.Exists(CampFile)) { return; }
                int back = 0;
                foreach (string line in File.ReadAllLines(CampFile))
                {
                    string[] p = line.Split('\t');
                    // A line needs seven fields, the current scene and a kind among f, l, t, k;
                    // other lines are skipped.
                    if (p.Length < 7 || p[0] != scene || p[1].Length == 0 || "fltk".IndexOf(p[1][0]) < 0) { continue; }
                    float x, y, z, yaw, len;
                    if (!float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        || !float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                        || !float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
                        || !float.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out yaw)
                        || !float.TryParse(p[6], NumberStyles.Float, CultureInfo.InvariantCulture, out len)) { continue; }
                    // Skips a line when an own item of the same kind already stands within 0.1 m
                    // (0.01 squared). Re-entering while items still exist therefore doesn't
                    // duplicate them.
                    if (_items.Any(i => i.Owner == "me" && i.Go != null && i.Kind == p[1][0] && (i.Pos - new Vector3(x, y, z)).sqrMagnitude < 0.01f)) { continue; }
                    // Restored items go straight to Spawn, with no ground check, overlap test or
                    // cap. Nothing is sent or saved here.
                    Spawn(new Vector3(x, y, z), p[1][0], yaw, len, "me");
                    back++;
                }
                // Instead of sending now, a resend is scheduled 8 s later for SyncTick, which
                // sends only if the last resend was more than 10 s ago.
                if (back > 0) { Game.Say("Your camp was rebuilt (" + back + " items).", 3.2f); _resendAt = Time.unscaledTime + 8f; }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Camp restore failed: " + e.Message); }
        }

        // ---------------------------------------------------------------- network

        public void OnRemote(string sender, string[] parts)
        {
            // parts[1] is the command: "?" asks for camps, "x" removes all of the sender's items,
            // and a kind letter describes one item. These checks run before any state changes:
            // feature enabled, sender known, at least two parts.
            if (!Enabled.Value || string.IsNullOrEmpty(sender) || parts.Length < 2) { return; }
            if (sender == GtNet.SelfSteamId()) { return; }   // your own loopback copy
            string arg = parts[1];

            // With sharing off, every camp message is ignored, requests included.
            if (!Share.Value) { return; }

            // A request schedules a resend 1.5 to 3.5 s ahead with random jitter. If one is
            // already pending it is left alone, so several requests lead to a single resend.
            if (arg == "?") { if (_resendAt < 0f) { _resendAt = Time.unscaledTime + 1.5f + (float)_rng.NextDouble() * 2f; } return; }
            // Copied to a list first because items are removed inside the loop.
            if (arg == "x") { foreach (Item it in _items.Where(m => m.Owner == sender).ToList()) { Kill(it); _items.Remove(it); } return; }

            // An item needs x, y and z (at least five parts) and a single known kind letter. yaw
            // and len are optional, defaulting to 0 and 6.
            if (parts.Length < 5 || arg.Length != 1 || "fltk".IndexOf(arg[0]) < 0) { return; }
            float x, y, z, yaw = 0f, len = 6f;
            if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                || !float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) { return; }
            // A failed parse sets yaw or len to 0, because TryParse writes 0 on failure. A bad len
            // then becomes 2 through the clamp below.
            if (parts.Length > 5) { float.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out yaw); }
            if (parts.Length > 6) { float.TryParse(parts[6], NumberStyles.Float, CultureInfo.InvariantCulture, out len); }
            // Adding the five values catches a NaN or infinity in any of them with one test.
            if (float.IsNaN(x + y + z + yaw + len) || float.IsInfinity(x + y + z + yaw + len)) { return; }
            // Remote len is kept within 2..14, so a local len of 0 arrives as 2.
            len = Mathf.Clamp(len, 2f, 14f);

            char kind = arg[0];
            // Per-sender caps use this player's settings. The overlap test includes local items,
            // so a remote item landing on one of yours is not shown here.
            if (Used(sender, kind) >= Cap(kind)) { return; }
            Vector3 pos = new Vector3(x, y, z);
            if (Overlaps(pos, kind)) { return; }
            Spawn(pos, kind, yaw, len, sender);
        }

        /// <summary>
        /// _resendAt and _askAt are unscaled timestamps, or -1 when nothing is pending. _lastResend
        /// allows at most one resend per 10 s, and it starts far in the past so the first one goes
        /// through.
        /// </summary>
        float _resendAt = -1f, _lastResend = -100f;
        float _askAt = -1f;

        void SyncTick()
        {
            // Every 2 s, compares the player list with the ids seen so far. The first pass only
            // records players and schedules one request 8 s later. Later passes that find a new id
            // schedule a resend of your own items 6 to 8 s ahead.
            if (!Share.Value) { return; }
            float now = Time.unscaledTime;
            if (now >= _nextSync)
            {
                _nextSync = now + 2f;
                List<PlayerInfo> players = Game.Players();
                if (players.Count > 0 && Game.SelfTransform() != null)
                {
                    // first is true while _known is still empty, so ids added during such a pass
                    // never count as new.
                    bool first = _known.Count == 0;
                    bool newPlayer = false;
                    foreach (PlayerInfo pi in players)
                    {
                        // Your own entry and players without an id are never recorded.
                        if (pi.IsSelf || string.IsNullOrEmpty(pi.SteamId)) { continue; }
                        if (_known.Add(pi.SteamId) && !first) { newPlayer = true; }
                    }

                    // Right after you join a world we ask once, a few seconds later, whether
                    // the others have a camp to send; from then on we resend our own only
                    // when someone new arrives.
                    if (first && !_asked) { _asked = true; _askAt = now + 8f; }
                    // A resend that is already pending is kept rather than pushed back.
                    if (newPlayer && _resendAt < 0f) { _resendAt = now + 6f + (float)_rng.NextDouble() * 2f; }
                }
            }
            // The request is sent once when its time comes, and _askAt goes back to -1.
            if (_askAt > 0f && now >= _askAt) { _askAt = -1f; GtNet.Send("C|?"); }   // "is there anything here?"
            if (_resendAt > 0f && now >= _resendAt)
            {
                _resendAt = -1f;
                // A resend that falls due within 10 s of the last one is dropped, not postponed.
                if (now - _lastResend > 10f)
                {
                    // only send when we actually have something of our own
                    if (_items.Any(i => i.Owner == "me")) { _lastResend = now; Resend(); }
                }
            }
        }

        // ---------------------------------------------------------------- tick

        public override void Tick()
        {
            // Restore and sync run even with no items; the per-item work below stops early when
            // the list is empty.
            RestoreIfNeeded();
            SyncTick();
            if (_items.Count == 0) { return; }
            // SnowCapTick limits itself to one pass every 2 s.
            SnowCapTick();
            // Flicker runs on scaled Time.time, while the periodic checks use unscaled time.
            float t = Time.time;

            // Iterates backwards so that RemoveAt, for items whose GameObject was destroyed
            // elsewhere, doesn't skip the next item.
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                Item it = _items[i];
                if (it.Go == null) { _items.RemoveAt(i); continue; }

                // flicker: fires pulse, lanterns stay steady with a soft breath
                foreach (Light l in it.Lights)
                {
                    if (l == null) { continue; }
                    // Fire is 0.82 + 0.18·noise + 0.1·sin, roughly 0.72..1.1. Jars breathe between
                    // 0.5 and 1.0. Anything else stays within 0.88..1.0. Seed offsets noise and
                    // phase so items don't flicker in step.
                    float flick = it.Fire
                        ? 0.82f + 0.18f * Mathf.PerlinNoise(t * 9f, it.Seed) + 0.1f * Mathf.Sin(t * 23f + it.Seed)
                        : it.Kind == 'j'
                            ? 0.75f + 0.25f * Mathf.Sin(t * 1.3f + it.Seed)     // jars pulse: breathing light
                            : 0.88f + 0.12f * Mathf.PerlinNoise(t * 2.5f, it.Seed);
                    // stronger at night
                    float night = Mathf.Lerp(it.Fire ? 0.55f : it.Kind == 'j' ? 0.3f : 0.15f, 1f, NightLevel.Value);
                    // The night factor goes from a daytime floor (0.55 for fire, 0.3 for jars,
                    // 0.15 otherwise) up to 1 as NightLevel.Value rises. For example, a fire light
                    // with Base 2.3, strength 1 and flick 1 gives 2.3 × 0.55 ≈ 1.27 at NightLevel
                    // 0 and 2.3 at full night.
                    l.intensity = it.Base * LightStrength.Value * flick * night;
                    // Applied every frame, so toggling Lights affects existing items at once.
                    l.enabled = Lights.Value;
                }
                // Volume is reset every frame from the settings and drops to 0 while
                // DndFeature.Active is true; the crackle keeps playing silently.
                if (it.Crackle != null) { it.Crackle.volume = Sound.Value && !DndFeature.Active ? SoundVolume.Value : 0f; }
                if (it.Music != null)
                {
                    it.Music.volume = FireMusic.Value && !DndFeature.Active ? MusicVolume.Value : 0f;
                    // Music is paused rather than stopped when switched off, so it resumes where
                    // it left off.
                    if (FireMusic.Value && !it.Music.isPlaying) { it.Music.Play(); }
                    if (!FireMusic.Value && it.Music.isPlaying) { it.Music.Pause(); }
                }
            }

            if (Time.unscaledTime >= _nextCheck)
            {
                // Every 4 s, items whose owner is missing from the current player list are
                // destroyed. Local items (owner "me") never match this test.
                _nextCheck = Time.unscaledTime + 4f;
                // drop items of players who have left
                HashSet<string> ids = new HashSet<string>(Game.Players().Select(p => p.SteamId));
                foreach (Item it in _items.Where(x => x.Owner != "me" && !ids.Contains(x.Owner)).ToList())
                { Kill(it); _items.Remove(it); }
            }
        }

        // ---------------------------------------------------------------- focus hint

        float _lastCount;
        int _near;              // campfires within range
        int _focusing;          // of them, players in focus
        bool _meFocus;
        /// <summary>
        /// Position of the fire Count last found; it is only updated when a fire is within range.
        /// </summary>
        Vector3 _nearFire;
        /// <summary>
        /// Each clip is synthesised once by CrackleClip or MusicClip and then shared by every fire
        /// of this instance.
        /// </summary>
        AudioClip _crackleClip;
        AudioClip _musicClip;

        static bool IsFocus(PlayerController pc)
        {
            // Any exception while reading the focus component counts as not in focus.
            try { PlayerFocusController f = pc != null ? pc.GetComponent<PlayerFocusController>() : null; return f != null && f.IsFocus; }
            catch { return false; }
        }

        bool NearestFire(Vector3 from, float max, out Vector3 pos)
        {
            // Finds the closest live fire within max metres, comparing squared distances. pos
            // stays at zero when none is found.
            pos = Vector3.zero;
            float best = max * max; bool found = false;
            foreach (Item it in _items)
            {
                if (!it.Fire || it.Go == null) { continue; }
                float d = (it.Pos - from).sqrMagnitude;
                if (d < best) { best = d; pos = it.Pos; found = true; }
            }
            return found;
        }

        void Count()
        {
            // Runs at most every 0.5 s of unscaled time. The counters are reset first, so leaving
            // the world or walking away from fires zeroes them.
            if (Time.unscaledTime - _lastCount < 0.5f) { return; }
            _lastCount = Time.unscaledTime;
            _near = 0; _focusing = 0; _meFocus = false;
            Transform me = Game.SelfTransform();
            if (me == null) { return; }
            Vector3 fire;
            if (!NearestFire(me.position, FocusHintRange.Value, out fire)) { return; }
            // _near is only ever 0 or 1 here: it marks that a fire lies within FocusHintRange.
            _near = 1; _nearFire = fire;
            float range = FocusHintRange.Value * FocusHintRange.Value;
            foreach (PlayerInfo p in Game.Players())
            {
                // Players are counted around that nearest fire within the same range. The local
                // player is counted too, and also sets _meFocus.
                if ((p.Position - fire).sqrMagnitude > range) { continue; }
                if (IsFocus(p.Controller)) { _focusing++; if (p.IsSelf) { _meFocus = true; } }
            }
        }

        static void Line(string text, float y, Color col)
        {
            // Draws centred text 640 px wide, y pixels up from the bottom of the screen, under a
            // black copy offset by 1 px as a shadow. GUI.color is set back to white afterwards.
            GUIStyle s = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold };
            Rect r = new Rect(Screen.width / 2f - 320f, Screen.height - y, 640f, 28f);
            GUI.color = Color.black;
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, s);
            GUI.color = col;
            GUI.Label(r, text, s);
            GUI.color = Color.white;
        }

        public override void DrawHUD()
        {

        }

        // ---------------------------------------------------------------- building

        /// <summary>Billboard particle emitter with the given material; the fire's sparks and smoke.</summary>
        ParticleSystem MakePS(Transform parent, string name, Vector3 pos, Material mat, bool world)
        {
            GameObject go = new GameObject(name);
            // Layer 2 keeps the emitter out of the ground ray in Ground.
            go.layer = 2;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared right after creation, so the modules are set up on an idle
            // system that starts only when the caller calls Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.cullingMode = ParticleSystemCullingMode.Automatic;
            // In world space, emitted particles stay where they were released instead of following
            // the parent.
            main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            if (mat != null) { pr.sharedMaterial = mat; }
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            return ps;
        }

        static Gradient Grad(params KeyValuePair<float, Color>[] k)
        {
            Gradient g = new Gradient();
            // Each entry becomes a colour key (rgb) and an alpha key (a) at the same time t,
            // because Gradient keeps the two apart.
            g.SetKeys(k.Select(x => new GradientColorKey(new Color(x.Value.r, x.Value.g, x.Value.b), x.Key)).ToArray(),
                      k.Select(x => new GradientAlphaKey(x.Value.a, x.Key)).ToArray());
            return g;
        }
        static KeyValuePair<float, Color> K(float t, Color c) { return new KeyValuePair<float, Color>(t, c); }

        /// <summary>Real point light that flickers.</summary>
        Light AddLight(Item it, Transform parent, Vector3 pos, Color col, float range, float baseIntensity)
        {
            GameObject lo = new GameObject("Light");
            lo.layer = 2;
            lo.transform.SetParent(parent, false);
            lo.transform.localPosition = pos;
            Light l = lo.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = col;
            l.range = range;
            l.shadows = LightShadows.None;   // shadows would cost a lot per lamp
            l.intensity = baseIntensity;
            // Starts enabled according to the Lights setting; Tick then keeps enabled and
            // intensity up to date.
            l.enabled = Lights.Value;
            it.Lights.Add(l);
            // Base holds the intensity of the last light added, and Tick scales every light of the
            // item by it. Lanterns with two heads pass the same value twice.
            it.Base = baseIntensity;
            return l;
        }

        /// <summary>
        /// Darkens a colour by scaling r, g and b by k, and sets alpha to 1.
        /// </summary>
        static Color Shade(Color c, float k) { return new Color(c.r * k, c.g * k, c.b * k, 1f); }

        /// <summary>Adds the collider only when Solidity is on (built objects block the player).</summary>
        void Solid(GameObject g, Action<GameObject> add) { if (Solidity.Value) { add(g); } }

        Item Spawn(Vector3 p, char kind, float yaw, float len, string owner)
        {
            // Builds the GameObject tree for one item at p, turned by yaw about the vertical axis,
            // and registers it. Owner is "me" for local items and a sender id for remote ones.
            GameObject root = new GameObject("TP_Camp_" + kind);
            root.transform.position = p;
            root.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // Seed (0..100) is random on every spawn, so the same camp can look slightly different
            // on each machine. It varies flicker, wobble phase and the classic fire's log layout.
            Item it = new Item { Go = root, Kind = kind, Owner = owner, Pos = p, Yaw = yaw, Len = len, Seed = (float)_rng.NextDouble() * 100f };

            try
            {
                // Every code other than f, l and t builds a log seat.
                switch (kind)
                {
                    case 'f': BuildFire(root.transform, it); break;
                    case 'l': BuildLantern(root.transform, it); break;
                    case 't': BuildTent(root.transform, it); break;
                    default: BuildSeat(root.transform, it); break;
                }
                // The whole camp item goes on the Ignore Raycast layer, so its visuals
                // don't get in the way of rays (the ground check among them).
                Gfx.SetLayer(root, 2);
                // Passing true includes inactive children, so every collider built above gets its
                // layer reset.
                foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
                {
                    // Colliders go back to the Default layer so they block the player.
                    // The focus seats on log seats keep the seat layer (you sit in them
                    // with focus), detected by their TpFocusMarker.
                    c.gameObject.layer = c.isTrigger && c.GetComponent<TpFocusMarker>() != null
                        ? Art.SeatLayer : 0;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Camp build failed (" + kind + "): " + e); }
            // The item is registered even if building threw, so a half-built root still counts
            // toward caps and overlap and is destroyed like any other.
            _items.Add(it);
            return it;
        }

        /// <summary>Lathe-turned teardrop flame of height h and radius w; the tip leans sideways by lean.</summary>
        static Mesh Teardrop(string name, float h, float w, float lean)
        {
            // Radius/height pairs from the bottom point up to the tip, widest (w) at 36% of the
            // height. The first and last radius of 0.001 close the shape.
            Vector2[] profile =
            {
                new Vector2(0.001f, 0f), new Vector2(0.55f * w, 0.03f * h), new Vector2(0.95f * w, 0.18f * h),
                new Vector2(1f * w, 0.36f * h), new Vector2(0.78f * w, 0.58f * h), new Vector2(0.44f * w, 0.78f * h),
                new Vector2(0.16f * w, 0.93f * h), new Vector2(0.001f, h)
            };
            MB mb = new MB(1);
            // Turned with 14 segments around the vertical axis.
            mb.Lathe(0, Vector3.zero, profile, 14);
            Mesh mesh = mb.ToMesh(name);
            Vector3[] verts = mesh.vertices;
            for (int i = 0; i < verts.Length; i++)
            {
                // lean grows towards the tip
                float k = verts[i].y / h;
                // The sideways shift grows with the square of the relative height. For h 1.05 and
                // lean 0.04, the tip (k = 1) moves 0.04 × 1.05 = 0.042 and the midpoint moves
                // 0.0105.
                verts[i].x += lean * k * k * h;
            }
            mesh.vertices = verts;
            // Normals and bounds are recomputed because the vertices moved after the mesh was
            // built.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // ============================================================= MODELS (asset bundle, with built-in fallbacks)

        /// <summary>Outline colour shared by all models.</summary>
        static readonly Color OutlineCol = new Color(0.2f, 0.09f, 0.06f);
        /// <summary>
        /// Outline meshes cached per source mesh and shared by all items, so GrowMesh runs once per
        /// mesh. An entry that became null is rebuilt.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Mesh, Mesh> Grown =
            new System.Collections.Generic.Dictionary<Mesh, Mesh>();

        /// <summary>Places a model object (optionally with the inverted-hull outline).</summary>
        static GameObject ModelObj(string name, Transform parent, Mesh mesh, float outline, params Material[] mats)
        {
            GameObject go = Gfx.Obj(name, parent, Vector3.zero, Quaternion.identity, mesh, mats);
            if (outline > 0f)
            {
                Mesh grown;
                // The outline thickness is only used when the mesh is first grown; later calls
                // with another thickness reuse the cached mesh.
                if (!Grown.TryGetValue(mesh, out grown) || grown == null) { grown = Art.GrowMesh(mesh, outline); Grown[mesh] = grown; }
                Art.AddOutline(go, grown, OutlineCol);
            }
            return go;
        }

        /// <summary>Material for a model bundle texture; plain colour fallback.</summary>
        static Material TexMat(string file, Color fallback, float smooth = 0.05f)
        {
            Texture2D tex = Models.Tex(file);
            // With the texture found the material is white, so the texture's own colours show.
            // Otherwise the fallback colour is used without a texture.
            return tex != null ? Gfx.Lit(Color.white, smooth, tex) : Gfx.Lit(fallback, smooth, null);
        }

        #region Campfire
        void BuildFire(Transform t, Item it)
        {
            Mesh mesh = Models.Get("m_fire");
            // Uses the bundled model when present and the procedural build otherwise; both end
            // with FireEffects.
            if (mesh == null) { BuildFireClassic(t, it); return; }

            ModelObj("Campfire", t, mesh, 0.012f,
                TexMat("t_fire.jpg", new Color(0.55f, 0.38f, 0.26f), 0.05f));
            // On the model the flames sit 0.22 m up at 95% size.
            FireEffects(t, it, 0.22f, 0.95f);

            GameObject solid = new GameObject("Solid");
            solid.transform.SetParent(t, false);
            // One cylinder, 1 m in radius and 0.7 m high, centred 0.35 m up, blocks the whole fire
            // when Solidity is on.
            Solid(solid, g => Gfx.Cylinder(g, new Vector3(0f, 0.35f, 0f), 1.0f, 0.7f, 16));
        }

        /// <summary>Built-in campfire: a sand disc, a ring of logs and two crossed logs in the middle.</summary>
        void BuildFireClassic(Transform t, Item it)
        {
            // Seeded from the item's Seed, so the same Seed always gives the same log layout.
            // range(a, b) returns a value between a and b.
            System.Random rnd = new System.Random((int)(it.Seed * 1000f));
            Func<float, float, float> range = (a, b) => a + (float)rnd.NextDouble() * (b - a);

            MB sand = new MB(1);
            // Sand disc of radius 1.5 m, from 0.8 to 3 cm above the ground.
            sand.Tube(0, new Vector3(0f, 0.008f, 0f), new Vector3(0f, 0.03f, 0f), 1.5f, 1.5f, 32, true);
            Gfx.Obj("Sand", t, Vector3.zero, Quaternion.identity, sand.ToMesh("fire_sand"),
                Gfx.Lit(new Color(0.8f, 0.64f, 0.36f), 0f));

            Material bark = Gfx.Lit(new Color(0.68f, 0.33f, 0.19f), 0.02f);
            Material cut = Gfx.Lit(new Color(0.96f, 0.6f, 0.3f), 0.02f);
            MB logs = new MB(2);
            // one log: bark tube with cut ends
            Action<Vector3, Vector3, float> log = (from, to, rad) =>
            {
                Vector3 dir = (to - from).normalized;
                // Bark goes on submesh 0, slightly tapered. Each cut end is a thin capped disc on
                // submesh 1 that pokes a few millimetres past the bark so it shows.
                logs.Tube(0, from, to, rad, rad * 0.96f, 14, false);
                logs.Tube(1, from - dir * 0.002f, from + dir * 0.006f, rad * 0.97f, rad * 0.97f, 14, true);
                logs.Tube(1, to - dir * 0.006f, to + dir * 0.002f, rad * 0.93f, rad * 0.93f, 14, true);
            };

            // ring of logs around the fire, each one solid on its own
            const int count = 7;
            // Seven logs spread evenly around the circle, each angle jittered by up to 0.1 rad,
            // 1.02 to 1.12 m from the centre and 0.95 to 1.2 m long.
            for (int i = 0; i < count; i++)
            {
                float ang = (float)i / count * Mathf.PI * 2f + range(-0.1f, 0.1f);
                float dist = range(1.02f, 1.12f);
                float length = range(0.95f, 1.2f);
                float rad = range(0.15f, 0.19f);
                // The centre height equals the log's radius, so it rests on the ground. The
                // tangent follows the circle, so the logs form a ring instead of pointing inward.
                Vector3 center = new Vector3(Mathf.Cos(ang) * dist, rad, Mathf.Sin(ang) * dist);
                Vector3 tangent = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                // The far end is raised or lowered by -2 to +3 cm so the logs don't lie perfectly
                // level.
                log(center - tangent * length * 0.5f, center + tangent * length * 0.5f + Vector3.up * range(-0.02f, 0.03f), rad);

                GameObject logSolid = new GameObject("Solid");
                logSolid.transform.SetParent(t, false);
                logSolid.transform.localPosition = center;
                // LookRotation lines the collider box's long z side up with the log.
                logSolid.transform.localRotation = Quaternion.LookRotation(tangent, Vector3.up);
                Solid(logSolid, g => Gfx.Box(g, Vector3.zero, new Vector3(rad * 2f, rad * 2f, length)));
            }
            // two crossed logs in the middle
            log(new Vector3(-0.5f, 0.1f, -0.22f), new Vector3(0.5f, 0.1f, 0.26f), 0.085f);
            log(new Vector3(-0.28f, 0.17f, 0.46f), new Vector3(0.3f, 0.17f, -0.44f), 0.08f);
            // The two materials match submesh 0 (bark) and submesh 1 (cut ends).
            Art.Obj("Logs", t, Vector3.zero, Quaternion.identity, logs.ToMesh("fire_logs"), OutlineCol, 0.014f, bark, cut);

            // The procedural fire puts its flames 0.12 m up at full size.
            FireEffects(t, it, 0.12f, 1f);

            GameObject solid = new GameObject("Solid");
            solid.transform.SetParent(t, false);
            // A central cylinder of 0.85 m radius blocks the fire pit, in addition to each ring
            // log's box.
            Solid(solid, g => Gfx.Cylinder(g, new Vector3(0f, 0.3f, 0f), 0.85f, 0.6f, 16));
        }

        /// <summary>The fire's live parts (shared by model and classic version).</summary>
        void FireEffects(Transform t, Item it, float flameY, float scale)
        {
            // teardrop flame shells in three glow colours
            Material flame = Gfx.Glowing(new Color(1f, 0.46f, 0.1f), 1.5f);
            // Orange outer shells, a yellow middle and a pale core, each glowing a little more
            // strongly than the one before.
            Material flame2 = Gfx.Glowing(new Color(1f, 0.74f, 0.22f), 1.7f);
            Material flame3 = Gfx.Glowing(new Color(1f, 0.95f, 0.62f), 1.9f);
            // The holder is scaled, so every shell and its offsets shrink together.
            GameObject flames = new GameObject("Flames"); flames.layer = 2;
            flames.transform.SetParent(t, false); flames.transform.localPosition = new Vector3(0f, flameY, 0f);
            flames.transform.localScale = Vector3.one * scale;
            // a small flickering flame; amplitude is gentle so the fire never looks big
            Action<string, float, float, float, Vector3, Material, bool, float> shell = (name, h, w, lean, pos, mat, outline, ph) =>
            {
                // Each shell is a Teardrop mesh. Outlined shells get a dark orange outline through
                // Art.Obj, and each FlameWobble gets its own phase so the tongues move out of
                // step.
                Mesh m = Teardrop("fire_" + name, h, w, lean);
                GameObject o = outline ? Art.Obj(name, flames.transform, pos, Quaternion.identity, m,
                    new Color(0.72f, 0.2f, 0.04f), 0.02f, mat) : Gfx.Obj(name, flames.transform, pos, Quaternion.identity, m, mat);
                FlameWobble wob = o.AddComponent<FlameWobble>(); wob.Phase = ph; wob.Speed = 1.1f; wob.Amount = 0.09f; wob.Sway = 4f;
                foreach (Renderer r in o.GetComponentsInChildren<Renderer>())
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            };
            // The outer shell and both tongues share the orange material and the outline; the
            // middle and the core sit inside, brighter and without an outline.
            shell("Outer", 1.05f, 0.34f, 0.04f, Vector3.zero, flame, true, 0f);
            shell("TongueL", 0.62f, 0.2f, -0.08f, new Vector3(-0.26f, 0f, 0.06f), flame, true, 3.0f);
            shell("TongueR", 0.52f, 0.17f, 0.07f, new Vector3(0.24f, 0f, -0.08f), flame, true, 7.0f);
            shell("Middle", 0.72f, 0.24f, 0.03f, new Vector3(0f, 0.02f, 0f), flame2, false, 11f);
            shell("Core", 0.4f, 0.14f, 0.01f, new Vector3(0f, 0.03f, 0f), flame3, false, 15f);

            // sparks drifting upward
            ParticleSystem sparks = MakePS(t, "Sparks", new Vector3(0f, 0.8f, 0f),
                Gfx.Fx(Gfx.Spark(), 3000), true);
            ParticleSystem.MainModule sm = sparks.main;
            // Sparks live 1.4 to 2.6 s, about 2.4 are emitted per second, at most 18 exist at
            // once, and a slightly negative gravity lets them drift upward.
            sm.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.6f);
            sm.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.4f);
            sm.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.06f);
            sm.gravityModifier = -0.04f;   // almost weightless
            sm.maxParticles = 18;
            ParticleSystem.EmissionModule em = sparks.emission;
            em.rateOverTime = 2.4f;
            ParticleSystem.ShapeModule sh = sparks.shape;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 20f;
            sh.radius = 0.16f;
            // Rotating by -90° about x turns the cone's emission axis, local z, to point up.
            sparks.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem.ColorOverLifetimeModule cols = sparks.colorOverLifetime;
            cols.enabled = true;
            // Pale yellow, then orange, then a fully transparent dark red at the end of life.
            cols.color = Grad(K(0f, new Color(1f, 0.9f, 0.5f, 1f)), K(0.5f, new Color(1f, 0.55f, 0.12f, 0.9f)), K(1f, new Color(0.8f, 0.15f, 0.02f, 0f)));
            ParticleSystem.NoiseModule noise = sparks.noise;
            noise.enabled = true;
            noise.strength = 0.7f;
            noise.frequency = 0.9f;
            sparks.Play();

            // thin column of smoke rising above the flame
            ParticleSystem smoke = MakePS(t, "Smoke", new Vector3(0f, 1.4f, 0f),
                Gfx.Fx(Gfx.Smoke(), 2999), true);
            ParticleSystem.MainModule skm = smoke.main;
            // Smoke starts 1.4 m up, lives 4 to 6 s, rises slowly and keeps at most 20 particles.
            skm.startLifetime = new ParticleSystem.MinMaxCurve(4f, 6f);
            skm.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 0.7f);
            skm.startSize = new ParticleSystem.MinMaxCurve(0.4f, 0.7f);
            skm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            skm.maxParticles = 20;
            skm.gravityModifier = -0.01f;
            ParticleSystem.EmissionModule sem = smoke.emission;
            sem.rateOverTime = 1.4f;
            ParticleSystem.ShapeModule ssh = smoke.shape;
            ssh.shapeType = ParticleSystemShapeType.Cone;
            ssh.angle = 8f;
            ssh.radius = 0.08f;
            smoke.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem.ColorOverLifetimeModule scols = smoke.colorOverLifetime;
            scols.enabled = true;
            // Alpha rises from 0 to 0.1 in the first fifth of the lifetime, then fades back to 0.
            scols.color = Grad(K(0f, new Color(0.5f, 0.45f, 0.42f, 0f)), K(0.2f, new Color(0.5f, 0.45f, 0.42f, 0.1f)), K(1f, new Color(0.45f, 0.45f, 0.47f, 0f)));
            ParticleSystem.SizeOverLifetimeModule ssizes = smoke.sizeOverLifetime;
            ssizes.enabled = true;
            // The size curve takes each puff from 0.4 to 2.4 times its start size, so the column
            // widens as it rises.
            ssizes.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.4f), new Keyframe(1f, 2.4f)));
            ParticleSystem.NoiseModule snoise = smoke.noise;
            snoise.enabled = true;
            snoise.strength = 0.4f;
            snoise.frequency = 0.25f;
            smoke.Play();

            // fake glow on the ground and around the flame
            Gfx.LightPool(t, new Vector3(0f, 0.04f, 0f), 5.6f, new Color(1f, 0.52f, 0.2f, 0.26f), 0.16f);
            // The ground pool and this sprite are separate objects that Tick never touches, so
            // they stay visible when Lights is off.
            Gfx.GlowSprite(t, new Vector3(0f, 0.6f, 0f), 1.7f, new Color(1f, 0.58f, 0.22f, 0.18f), 0.2f);
            // light above the flame
            AddLight(it, t, new Vector3(0f, 0.9f, 0f), new Color(1f, 0.6f, 0.26f), 10.5f, 2.3f);

            // crackling through speakers
            AudioSource au = t.gameObject.AddComponent<AudioSource>();
            // Looping, fully 3D crackle with linear falloff from 1.5 m to 16 m.
            au.clip = CrackleClip();
            au.loop = true;
            au.spatialBlend = 1f;
            au.rolloffMode = AudioRolloffMode.Linear;
            au.minDistance = 1.5f;
            au.maxDistance = 16f;
            // The starting volume uses the same rule as Tick, so a new fire is silent while
            // DndFeature.Active is true.
            au.volume = Sound.Value && !DndFeature.Active ? SoundVolume.Value : 0f;
            au.playOnAwake = false;
            au.Play();
            // Setting time after Play starts each fire somewhere in the first 2 s of the clip, so
            // nearby fires don't crackle in unison.
            au.time = (float)_rng.NextDouble() * 2f;
            it.Crackle = au;

            // soft guitar music at the campfire
            AudioSource mu = t.gameObject.AddComponent<AudioSource>();
            mu.clip = MusicClip();
            mu.loop = true;
            mu.spatialBlend = 1f;
            mu.rolloffMode = AudioRolloffMode.Linear;
            mu.minDistance = 1.5f;
            mu.maxDistance = 11f;   // heard only close up
            mu.volume = FireMusic.Value && !DndFeature.Active ? MusicVolume.Value : 0f;
            mu.playOnAwake = false;
            // Music only starts here when enabled; Tick starts or pauses it later as the setting
            // changes.
            if (FireMusic.Value) { mu.Play(); }
            it.Music = mu;
        }
        #endregion

        #region Street lamp
        static GameObject NightGlow(GameObject g, float dayAlpha)
        {
            // Marks a glow as night-only, with the given daytime alpha, when it carries a
            // GlowBillboard. Objects without one pass through unchanged. The same object is
            // returned so calls can be nested.
            GlowBillboard gb = g.GetComponent<GlowBillboard>();
            if (gb != null) { gb.Night = true; gb.DayAlpha = dayAlpha; }
            return g;
        }

        void BuildLantern(Transform t, Item it)
        {
            Mesh mesh = Models.Get("m_lamp");
            // Model first, procedural lantern otherwise.
            if (mesh == null) { BuildLanternClassic(t, it); return; }

            ModelObj("StreetLamp", t, mesh, 0.01f,
                TexMat("t_lamp_post.jpg", new Color(0.16f, 0.17f, 0.22f), 0.3f),
                TexMat("t_lamp_head.jpg", new Color(0.18f, 0.18f, 0.24f), 0.3f));
            // two lamp heads, left and right of the post
            foreach (float side in new[] { -0.5f, 0.5f })
            {
                // Two heads at x = ±0.5, 2.82 m up. Each gets a small and a large glow sprite, a
                // cone pointing down, a ground pool pushed 1.6 times as far out, and a real light
                // 15 cm below the head.
                Vector3 head = new Vector3(side, 2.82f, 0f);
                NightGlow(Gfx.GlowSprite(t, head, 0.55f, new Color(1f, 0.82f, 0.5f, 0.6f), 0.06f), 0.25f);
                NightGlow(Gfx.GlowSprite(t, head, 1.8f, new Color(1f, 0.72f, 0.4f, 0.22f), 0.05f), 0.1f);
                Gfx.LightCone(t, head - new Vector3(0f, 0.12f, 0f), 2.65f, 0.16f, 1.2f, new Color(1f, 0.78f, 0.45f, 0.16f), true, 0f);
                NightGlow(Gfx.LightPool(t, new Vector3(side * 1.6f, 0.04f, 0f), 3.2f, new Color(1f, 0.72f, 0.4f, 0.2f), 0.04f), 0f);
                AddLight(it, t, head - new Vector3(0f, 0.15f, 0f), new Color(1f, 0.74f, 0.44f), 9f, 1.1f);
            }

            GameObject solid = new GameObject("Solid");
            solid.transform.SetParent(t, false);
            // A capsule around the post, 3.4 m tall and centred 1.7 m up.
            Solid(solid, g => Gfx.Capsule(g, new Vector3(0f, 1.7f, 0f), 0.14f, 3.4f));
        }

        void BuildLanternClassic(Transform t, Item it)
        {
            // Two submeshes: 0 uses the dark material, 1 the wood.
            Material dark = Gfx.Lit(new Color(0.20f, 0.27f, 0.17f), 0.25f);
            Material wood = Gfx.Lit(new Color(0.86f, 0.64f, 0.30f), 0.35f);
            MB p = new MB(2);
            // base spreading out, post, collar, cap
            p.Lathe(0, Vector3.zero, new[]
            {
                new Vector2(0.001f, 0f), new Vector2(0.27f, 0f), new Vector2(0.28f, 0.045f),
                new Vector2(0.23f, 0.085f), new Vector2(0.15f, 0.12f), new Vector2(0.11f, 0.2f), new Vector2(0.085f, 0.3f)
            }, 20);
            // Small wooden ring where the flared base meets the post.
            p.Lathe(1, Vector3.zero, new[]
            {
                new Vector2(0.09f, 0.28f), new Vector2(0.115f, 0.30f),
                new Vector2(0.115f, 0.34f), new Vector2(0.08f, 0.36f)
            }, 16);
            // The post runs from 0.34 m to 1.92 m, tapering from 0.058 m to 0.046 m in radius.
            p.Tube(0, new Vector3(0f, 0.34f, 0f), new Vector3(0f, 1.92f, 0f), 0.058f, 0.046f, 14);
            // collar
            p.Lathe(1, Vector3.zero, new[]
            {
                new Vector2(0.05f, 1.02f), new Vector2(0.075f, 1.04f), new Vector2(0.075f, 1.08f), new Vector2(0.05f, 1.10f)
            }, 14);
            // head: a squat hut with a tall wooden cage above it, ending in a point.
            p.Lathe(0, Vector3.zero, new[]
            {
                new Vector2(0.046f, 1.88f), new Vector2(0.10f, 1.93f), new Vector2(0.15f, 1.97f), new Vector2(0.001f, 1.98f)
            }, 16);
            // The head is a stack: a plate at 2.00 m, four corner posts up to about 2.52 m, and a
            // top plate at 2.52 m under the roof.
            p.Box(0, new Vector3(0f, 2.00f, 0f), new Vector3(0.39f, 0.040f, 0.39f));
            p.Box(1, new Vector3(0f, 2.025f, 0f), new Vector3(0.35f, 0.014f, 0.35f));
            foreach (int sx in new[] { -1, 1 })
            foreach (int sz in new[] { -1, 1 })
            {
                // Corner posts stand at ±0.16 m, 0.52 m tall, centred at 2.26 m.
                p.Box(0, new Vector3(sx * 0.16f, 2.26f, sz * 0.16f), new Vector3(0.034f, 0.52f, 0.034f));
            }

            p.Box(1, new Vector3(0f, 2.490f, 0f), new Vector3(0.35f, 0.014f, 0.35f));
            p.Box(0, new Vector3(0f, 2.520f, 0f), new Vector3(0.42f, 0.040f, 0.42f));
            // pointed roof above the cage
            const float rr = 0.23f, ry = 2.54f, rt = 2.78f;
            // Four triangles run from the corners of a 0.46 m square at 2.54 m to a tip at 2.78 m,
            // forming the pyramid roof.
            Vector3 ra = new Vector3(-rr, ry, -rr), rb = new Vector3(rr, ry, -rr), rc = new Vector3(rr, ry, rr), rd = new Vector3(-rr, ry, rr), rtip = new Vector3(0f, rt, 0f);
            Vector2 rUV = Vector2.zero, rUV2 = new Vector2(0.5f, 1f), rUVt = Vector2.right;
            p.Tri(0, ra, rtip, rb, rUV, rUV2, rUVt);
            p.Tri(0, rb, rtip, rc, rUV, rUV2, rUVt);
            p.Tri(0, rc, rtip, rd, rUV, rUV2, rUVt);
            p.Tri(0, rd, rtip, ra, rUV, rUV2, rUVt);
            // Knob just above the roof tip; the ring hangs 8 cm higher still.
            p.Ellipsoid(1, new Vector3(0f, rt + 0.02f, 0f), new Vector3(0.040f, 0.040f, 0.040f), Quaternion.identity, 10, 6);
            p.Torus(1, new Vector3(0f, rt + 0.10f, 0f), 0.045f, 0.011f, Quaternion.Euler(90f, 0f, 0f), 14, 6); // hanging ring

            Art.Obj("Lantern", t, Vector3.zero, Quaternion.identity, p.ToMesh("lantern"),
                OutlineCol, 0.012f, dark, wood);

            // a glass shell around the cage (nearly invisible, you can see through it)
            MB g = new MB(1);
            // Four quads sit 0.154 m from the centre, just inside the corner posts, between 2.03 m
            // and 2.48 m.
            float h = 0.154f;
            g.Quad(0, new Vector3(-h, 2.03f, -h), new Vector3(h, 2.03f, -h), new Vector3(h, 2.48f, -h), new Vector3(-h, 2.48f, -h));
            g.Quad(0, new Vector3(h, 2.03f, h), new Vector3(-h, 2.03f, h), new Vector3(-h, 2.48f, h), new Vector3(h, 2.48f, h));
            g.Quad(0, new Vector3(-h, 2.03f, h), new Vector3(-h, 2.03f, -h), new Vector3(-h, 2.48f, -h), new Vector3(-h, 2.48f, h));
            g.Quad(0, new Vector3(h, 2.03f, -h), new Vector3(h, 2.03f, h), new Vector3(h, 2.48f, h), new Vector3(h, 2.48f, -h));
            GameObject glass = Gfx.Obj("Glass", t, Vector3.zero, Quaternion.identity, g.ToMesh("lantern_glass"), Gfx.Glass(new Color(1f, 0.86f, 0.6f, 0.3f)));
            glass.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // candle in the middle of the cage
            MB cand = new MB(1);
            // The candle runs from 2.03 m to 2.18 m, and the flame starts just on top of it at
            // 2.185 m.
            cand.Tube(0, new Vector3(0f, 2.03f, 0f), new Vector3(0f, 2.18f, 0f), 0.042f, 0.040f, 12, true);
            Gfx.Obj("Candle", t, Vector3.zero, Quaternion.identity, cand.ToMesh("lantern_candle"),
                Gfx.Lit(new Color(0.98f, 0.93f, 0.80f), 0.1f));
            GameObject flame = Gfx.Obj("Flame", t, new Vector3(0f, 2.185f, 0f), Quaternion.identity,
                Teardrop("lantern_flame", 0.12f, 0.035f, 0.004f), Gfx.Glowing(new Color(1f, 0.78f, 0.32f), 2.2f));
            flame.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            FlameWobble wobble = flame.AddComponent<FlameWobble>();
            // The phase comes from the item's Seed so lanterns don't wobble together.
            wobble.Phase = it.Seed; wobble.Speed = 1.6f; wobble.Amount = 0.12f; wobble.Sway = 6f;

            // light in the head: soft point source inside the cage
            float lightY = 2.24f;

            // Glow sprites and the real light all sit at the cage centre, 2.24 m up.
            NightGlow(Gfx.GlowSprite(t, new Vector3(0f, lightY, 0f), 0.75f, new Color(1f, 0.8f, 0.45f, 0.55f), 0.10f), 0.25f);
            NightGlow(Gfx.GlowSprite(t, new Vector3(0f, lightY, 0f), 2.1f, new Color(1f, 0.7f, 0.38f, 0.2f), 0.08f), 0.10f);
            // fake light cone below
            Gfx.LightCone(t, new Vector3(0f, lightY - 0.26f, 0f), 1.93f, 0.2f, 1.25f, new Color(1f, 0.78f, 0.45f, 0.16f));
            NightGlow(Gfx.LightPool(t, new Vector3(0f, 0.04f, 0f), 3.4f, new Color(1f, 0.72f, 0.4f, 0.2f), 0.05f), 0f);
            // A single real light, unlike the two of the model lantern.
            AddLight(it, t, new Vector3(0f, lightY, 0f), new Color(1f, 0.72f, 0.42f), 8.5f, 1.25f);

            GameObject solid = new GameObject("Solid");
            solid.transform.SetParent(t, false);
            // A capsule 2.6 m tall and centred 1.3 m up, around the post; g2 keeps it apart from
            // the glass builder g.
            Solid(solid, g2 => Gfx.Capsule(g2, new Vector3(0f, 1.3f, 0f), 0.13f, 2.6f));
        }
        #endregion

        #region Tent
        void BuildTent(Transform t, Item it)
        {
            Mesh mesh = Models.Get("m_tent");
            // Model first, procedural tent otherwise.
            if (mesh == null) { BuildTentClassic(t, it); return; }

            // own fabric colour per tent, picked by position
            Color[] colors = { new Color(0.4f, 0.5f, 0.3f), new Color(0.66f, 0.27f, 0.21f), new Color(0.82f, 0.62f, 0.28f), new Color(0.27f, 0.4f, 0.58f) };
            // The colour index is |round(3x + 7z)| mod 4 from the grounded position. For example,
            // x 1.2 and z 0.5 give 3.6 + 3.5 = 7.1, which rounds to 7, and 7 mod 4 = 3 picks the
            // blue one.
            Color body = colors[Mathf.Abs(Mathf.RoundToInt(it.Pos.x * 3f + it.Pos.z * 7f)) % colors.Length];
            // The body colour comes first, then four fixed materials, in the order the model's
            // submeshes expect.
            ModelObj("Tent", t, mesh, 0.012f,
                Gfx.Lit(body, 0.04f), Gfx.Lit(new Color(0.24f, 0.19f, 0.15f), 0.2f),
                Gfx.Lit(new Color(0.84f, 0.76f, 0.58f), 0.05f), Gfx.Lit(new Color(0.55f, 0.38f, 0.22f), 0.05f),
                Gfx.Lit(new Color(0.3f, 0.26f, 0.21f), 0.02f));
            // This collider goes on the root itself: an 8-sided cylinder of 1.05 m radius and 1.5
            // m height.
            Solid(t.gameObject, g => Gfx.Cylinder(g, new Vector3(0f, 0.75f, 0f), 1.05f, 1.5f, 8));
        }

        void BuildTentClassic(Transform t, Item it)
        {
            // own fabric colour per tent, picked by position
            Color[] colors = { new Color(0.4f, 0.5f, 0.3f), new Color(0.66f, 0.27f, 0.21f), new Color(0.82f, 0.62f, 0.28f), new Color(0.27f, 0.4f, 0.58f) };
            Color body = colors[Mathf.Abs(Mathf.RoundToInt(it.Pos.x * 3f + it.Pos.z * 7f)) % colors.Length];

            // Six submeshes, numbered as in the comment below.
            MB m = new MB(6);
            // A-frame tent: both roof panels sag gently between the ends, with small waves on top.
            // (0 = outer canvas, 1 = inner lining, 2 = poles and pegs, 3 = ropes, 4 = floor, 5 = sleeping bag)
            const float U = 8f, V = 5f;                       // segment count along / up
            // The tent spans x ±1.15 and z from -1.45 to 1.45, with the ridge 1.5 m up.
            const float hx = 1.15f, zb = -1.45f, zf = 1.45f, baseY = 0f;
            const float kRise = 1.5f;                         // ridge height
            const float kSag = 0.045f;                        // depth of sag
            const float kWave = 0.012f;                        // small waves

            // Builds both roof panels into one submesh: the outer canvas with inset 0, or the
            // lining pushed 2 cm inward along the panel normal.
            Action<int, float, bool> strip = (sub, inset, inner) =>
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    // panel normal, pointing outwards
                    Vector3 n = new Vector3(side * kRise, hx, 0f).normalized;
                    // Maps grid indices to a point. u runs from back to front, and v from the eave
                    // (x ±1.15, y 0) to the ridge (x 0, y 1.5). n is perpendicular to that slope,
                    // because (±1.5, 1.15)·(∓1.15, 1.5) = 0.
                    Func<int, int, Vector3> P = (iu, iv) =>
                    {
                        float u = iu / U;                      // 0 = back edge, 1 = front edge
                        float v = iv / V;                      // 0 = ground, 1 = ridge
                        Vector3 c = new Vector3(side * hx * (1f - v), kRise * v, Mathf.Lerp(zb, zf, u));
                        // sag: deepest in the middle of the panel, zero along its edges
                        float sag = Mathf.Sin(u * Mathf.PI) * Mathf.Sin(v * Mathf.PI) * kSag
                                  + Mathf.Sin(u * Mathf.PI * U * 0.5f) * kWave * v * (1f - v) * 4f;
                        // The sag term sin(uπ)·sin(vπ)·0.045 is 0 on every panel edge and 4.5 cm
                        // at the centre. The wave term sin(4πu) makes two full ripples along the
                        // tent, weighted by 4v(1−v), which is 1 halfway up and 0 at eave and
                        // ridge.
                        return c + n * (sag - inset);
                    };
                    for (int iu = 0; iu < U; iu++)
                    for (int iv = 0; iv < V; iv++)
                    {
                        // The four corners of one grid cell, with matching UVs, split into two
                        // triangles below.
                        Vector3 a = P(iu, iv), b = P(iu + 1, iv), c2 = P(iu + 1, iv + 1), d = P(iu, iv + 1);
                        Vector2 ua = new Vector2(iu / U, iv / V), ub = new Vector2((iu + 1) / U, iv / V),
                                uc = new Vector2((iu + 1) / U, (iv + 1) / V), ud = new Vector2(iu / U, (iv + 1) / V);
                        // outer skin faces outwards, lining faces inwards
                        bool flip = !((side == 1) == inner);
                        // flip is false for the canvas on the -x side and the lining on the +x
                        // side, and true for the other two. The canvas therefore faces outward and
                        // the lining inward on both sides.
                        if (!flip) { m.Tri(sub, a, b, c2, ua, ub, uc); m.Tri(sub, a, c2, d, ua, uc, ud); }
                        else { m.Tri(sub, a, c2, b, ua, uc, ub); m.Tri(sub, a, d, c2, ua, ud, uc); }
                    }
                }
            };
            // The canvas and the lining use the same grid, so the lining follows every sag and
            // ripple 2 cm further in.
            strip(0, 0f, false);     // outer canvas
            strip(1, 0.02f, true);   // inner lining

            // end walls
            {
                // back: canvas and, 2 cm inside, the lining
                Vector3 P00 = new Vector3(-hx, baseY, zb), P01 = new Vector3(hx, baseY, zb),
                        P10 = new Vector3(0f, kRise, zb);
                // lin moves the back lining 2 cm inward (+z). Its triangle lists the corners in
                // the opposite order so it faces inside.
                Vector3 lin = new Vector3(0f, 0f, 0.02f);
                m.Tri(0, P00, P10, P01, new Vector2(0, 0), new Vector2(0.5f, 1f), new Vector2(1, 0));
                m.Tri(1, P00 + lin, P01 + lin, P10 + lin, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0.5f, 1f));
                // front, with a narrow doorway in the middle
                const float door = 0.46f, ds = 1.26f;      // doorway half-width and height
                // The front wall is split around a doorway 0.92 m wide at the ground and 1.26 m
                // high. Four triangles fill it from the corners to the door top dt, leaving the
                // triangle dl-dt-dr open.
                Vector3 fA = new Vector3(-hx, baseY, zf), fB = new Vector3(hx, baseY, zf), fR = new Vector3(0f, kRise, zf);
                Vector3 dl = new Vector3(-door, baseY, zf), dr = new Vector3(door, baseY, zf), dt = new Vector3(0f, ds, zf);
                // the door's sides
                m.Tri(0, fA, fR, dt, new Vector2(0, 0), new Vector2(0.5f, 1f), new Vector2(0.5f, 0.8f));
                m.Tri(0, fA, dt, dl, new Vector2(0, 0), new Vector2(0.5f, 0.8f), new Vector2(0.2f, 0f));
                m.Tri(0, dr, dt, fR, new Vector2(0.8f, 0f), new Vector2(0.5f, 0.8f), new Vector2(0.5f, 1f));
                m.Tri(0, dr, fR, fB, new Vector2(0.8f, 0f), new Vector2(0.5f, 1f), new Vector2(1, 0));
                // edging along both sides of the doorway
                m.Tube(2, dt + new Vector3(0f, 0f, 0.03f), dl + new Vector3(-0.03f, 0.05f, 0.04f), 0.035f, 0.05f, 7, false);
                // Door edging runs from the top of the doorway down to each bottom corner,
                // slightly in front of the wall.
                m.Tube(2, dt + new Vector3(0f, 0f, 0.03f), dr + new Vector3(0.03f, 0.05f, 0.04f), 0.035f, 0.05f, 7, false);
                // two short ties beside the doorway
                m.Tube(3, new Vector3(-door * 0.55f, ds * 0.45f, zf + 0.04f), new Vector3(-door * 0.55f - 0.06f, ds * 0.2f, zf + 0.06f), 0.01f, 0.01f, 5, false);
                // The ties sit at 55% of the door's half-width, hanging slightly outward.
                m.Tube(3, new Vector3(door * 0.55f, ds * 0.45f, zf + 0.04f), new Vector3(door * 0.55f + 0.06f, ds * 0.2f, zf + 0.06f), 0.01f, 0.01f, 5, false);
            }
            // ridge pole, sticking out a little at both ends
            m.Tube(2, new Vector3(0f, kRise + 0.015f, zb - 0.12f), new Vector3(0f, kRise + 0.015f, zf + 0.12f),
                0.026f, 0.026f, 8, false);

            // bottom edges and a line halfway up each panel
            foreach (int side in new[] { -1, 1 })
            {
                // A pole along each eave, and a thin rope line halfway up each panel.
                m.Tube(2, new Vector3(side * hx, 0.015f, zb), new Vector3(side * hx, 0.015f, zf), 0.02f, 0.02f, 6);
                m.Tube(3, new Vector3(side * hx * 0.5f, kRise * 0.5f, zb), new Vector3(side * hx * 0.5f, kRise * 0.5f, zf), 0.006f, 0.006f, 4);
            }
            // floor
            m.Box(4, new Vector3(0f, 0.012f, 0f), new Vector3(hx * 2f + 0.08f, 0.02f, 2f * zf + 0.08f));

            // tent ropes with little pegs
            Action<Vector3, Vector3> rope = (a, b) =>
            {
                // A thin tube for the rope. The peg at its end is a short tube tilted along the
                // rope direction, away from the tent.
                m.Tube(3, a, b, 0.008f, 0.008f, 4);
                Vector3 dir = (b - a).normalized;
                // the peg is driven in at the end of the rope, leaning away from the tent
                m.Tube(2, b + dir * 0.06f + Vector3.up * 0.1f, b - dir * 0.06f - Vector3.up * 0.02f, 0.016f, 0.012f, 5);
            };
            // The ridge ropes run 1 m beyond the back and the front.
            rope(new Vector3(0f, kRise, zb), new Vector3(0f, 0.03f, zb - 1.0f));
            rope(new Vector3(0f, kRise, zf), new Vector3(0f, 0.03f, zf + 1.0f));
            foreach (int s in new[] { -1, 1 })
            foreach (int s2 in new[] { -1, 1 })
            {
                // Four more ropes run from halfway up each panel, about 1.22 m from the middle, to
                // pegs at (±1.9, ±2).
                rope(new Vector3(s * hx * 0.5f, 0.75f, s2 * (zf - zb) * 0.42f), new Vector3(s * 1.9f, 0.03f, s2 * 2f));
            }

            // sleeping bag inside the tent
            m.Tube(5, new Vector3(-0.42f, 0.14f, zb + 0.50f), new Vector3(-0.42f, 0.14f, zf - 0.60f), 0.16f, 0.16f, 10, true);
            // A flattened ellipsoid at the head end of the sleeping bag, on the canvas submesh.
            m.Ellipsoid(0, new Vector3(-0.42f, 0.20f, zb + 0.46f), new Vector3(0.16f, 0.070f, 0.12f), Quaternion.identity, 8, 6);

            // two canvas textures, one for the outside and a lighter one for the lining.
            // Their materials are white on purpose: the colour is in the texture.
            Texture2D doorTex = Gfx.Canvas(body), slopeTex = Gfx.Canvas(Color.Lerp(body, new Color(0.78f, 0.7f, 0.55f), 0.55f) * 0.8f);
            // The materials follow the submesh numbers listed above, with the plaid last for the
            // sleeping bag on submesh 5.
            Gfx.Obj("Tent", t, Vector3.zero, Quaternion.identity, m.ToMesh("tent"),
                Gfx.Lit(Color.white, 0.04f, doorTex), Gfx.Lit(Color.white, 0.02f, slopeTex),
                Gfx.Lit(new Color(0.18f, 0.14f, 0.10f), 0.2f), Gfx.Lit(new Color(0.78f, 0.7f, 0.52f), 0.05f),
                // the sleeping bag gets the plaid
                Gfx.Lit(new Color(0.21f, 0.18f, 0.14f), 0.02f), Gfx.Lit(Color.white, 0.03f, Gfx.Plaid(new Color(0.55f, 0.20f, 0.18f), new Color(0.92f, 0.85f, 0.70f), new Color(0.30f, 0.10f, 0.10f))));
            // collider: a convex hull of the two end triangles
            Solid(((Component)t).gameObject, g =>
            {
                // With convex on, Unity wraps the six corners in a hull, here the triangular prism
                // of the tent body. The triangles' winding doesn't matter for that.
                MB cb = new MB(1);
                cb.Tri(0, new Vector3(-1.15f, baseY, zb), new Vector3(0f, kRise, zb), new Vector3(1.15f, baseY, zb), Vector2.zero, Vector2.zero, Vector2.zero);
                cb.Tri(0, new Vector3(-1.15f, baseY, zf), new Vector3(1.15f, baseY, zf), new Vector3(0f, kRise, zf), Vector2.zero, Vector2.zero, Vector2.zero);
                MeshCollider mccb = g.AddComponent<MeshCollider>();
                mccb.sharedMesh = cb.ToMesh("tent_col"); mccb.convex = true;
            });
        }
        #endregion

        #region Seat
        void BuildSeat(Transform t, Item it)
        {
            Mesh mesh = Models.Get("m_log");
            // Model first, procedural log otherwise.
            if (mesh == null) { BuildSeatClassic(t, it); return; }

            ModelObj("Log", t, mesh, 0.014f,
                Gfx.Lit(Color.white, 0.02f, Gfx.Bark(new Color(0.62f, 0.38f, 0.22f), false)),
                Gfx.Lit(Color.white, 0.02f, Gfx.Rings(new Color(0.93f, 0.68f, 0.4f))));
            GameObject solid = new GameObject("Solid"); solid.transform.SetParent(t, false);
            // A box 1.8 × 0.46 × 0.46 m around the trunk, its bottom on the ground.
            Solid(solid, g => Gfx.Box(g, new Vector3(0f, 0.23f, 0f), new Vector3(1.8f, 0.46f, 0.46f)));
            // seat height follows the game's bench, moved by SeatOffset
            Art.FindTemplatesPublic();
            // A negative BenchSeatY is treated as unknown and 0.47 is used; otherwise it is
            // clamped to 0.05..0.9.
            float seatY = Art.BenchSeatY >= 0f ? Mathf.Clamp(Art.BenchSeatY, 0.05f, 0.9f) : 0.47f;
            // SeatOffset is added and the result kept at least 0.05. With no bench value and the
            // default offset, 0.47 − 0.26 = 0.21 m.
            seatY = Mathf.Max(0.05f, seatY + (SeatOffset != null ? SeatOffset.Value : -0.15f));
            // two focus seats, one on each half of the log
            foreach (float fx in new[] { -0.45f, 0.45f })
            Art.AddFocusSeat(t, new Vector3(fx, seatY, SeatForward != null ? SeatForward.Value : 0.1f), Quaternion.identity,
                new Vector3(1.5f, 1.6f, 2.4f), new Vector3(0f, 0.4f, 0f));
        }

        void BuildSeatClassic(Transform t, Item it)
        {
            MB m = new MB(3);
            // trunk
            m.Tube(0, new Vector3(-0.9f, 0.24f, 0f), new Vector3(0.9f, 0.24f, 0f), 0.24f, 0.23f, 18);
            // rings on the ends
            m.Tube(1, new Vector3(-0.902f, 0.24f, 0f), new Vector3(-0.894f, 0.24f, 0f), 0.236f, 0.236f, 18, true);
            // Cut-end discs at both ends, plus a smaller inner ring on the right end.
            m.Tube(1, new Vector3(0.894f, 0.24f, 0f), new Vector3(0.902f, 0.24f, 0f), 0.226f, 0.226f, 18, true);
            m.Tube(1, new Vector3(0.9f, 0.24f, 0f), new Vector3(0.906f, 0.24f, 0f), 0.11f, 0.11f, 18, true);
            // feet
            m.Box(0, new Vector3(-0.58f, 0.05f, 0f), new Vector3(0.16f, 0.1f, 0.2f), Quaternion.Euler(0f, 8f, 0f));
            // The two feet are turned ±8° in opposite directions.
            m.Box(0, new Vector3(0.58f, 0.05f, 0f), new Vector3(0.16f, 0.1f, 0.2f), Quaternion.Euler(0f, -8f, 0f));
            // moss on top
            m.Ellipsoid(2, new Vector3(-0.15f, 0.47f, 0.02f), new Vector3(0.30f, 0.035f, 0.14f), Quaternion.Euler(0f, 20f, 0f), 12, 6);
            // Three materials for bark, cut ends and moss, matching submeshes 0, 1 and 2.
            Art.Obj("Log", t, Vector3.zero, Quaternion.identity, m.ToMesh("log"), OutlineCol, 0.014f,
                Gfx.Lit(new Color(0.62f, 0.31f, 0.18f), 0.02f), Gfx.Lit(new Color(0.96f, 0.62f, 0.32f), 0.02f), Gfx.Lit(new Color(0.42f, 0.55f, 0.24f), 0.02f));
            GameObject solid = new GameObject("Solid"); solid.transform.SetParent(t, false);
            Solid(solid, g => Gfx.Box(g, new Vector3(0f, 0.23f, 0f), new Vector3(1.8f, 0.46f, 0.48f)));
            // seat height follows the game's bench, moved by SeatOffset
            Art.FindTemplatesPublic();
            float seatY = Art.BenchSeatY >= 0f ? Mathf.Clamp(Art.BenchSeatY, 0.05f, 0.9f) : 0.47f;
            // Same height rule as the model seat.
            seatY = Mathf.Max(0.05f, seatY + (SeatOffset != null ? SeatOffset.Value : -0.15f));
            // Logs the resulting height next to the bench value for tuning SeatOffset.
            Plugin.Log.LogInfo("Log seat height: " + seatY.ToString("0.00") + " (bench " + Art.BenchSeatY.ToString("0.00") + ")");
            // two focus seats, one on each half of the log
            foreach (float fx in new[] { -0.45f, 0.45f })
            Art.AddFocusSeat(t, new Vector3(fx, seatY, SeatForward != null ? SeatForward.Value : 0.1f), Quaternion.identity,
                new Vector3(1.5f, 1.6f, 2.4f), new Vector3(0f, 0.4f, 0f));
        }
        #endregion

        /// <summary>
        /// Created on first use and then reused for every fire.
        /// </summary>
        AudioClip CrackleClip() { if (_crackleClip == null) { _crackleClip = Synth.Crackle(); } return _crackleClip; }
        AudioClip MusicClip() { if (_musicClip == null) { _musicClip = Synth.Campfire(); } return _musicClip; }

        // ---------------------------------------------------------------- snow cap (plain winter addition)

        float _nextCap;

        /// <summary>In winter, log seats get a snow cap (a separate white mesh on top,
        /// nothing is overpainted). Rechecks every 2 s and follows SeasonFeature.WinterNow.</summary>
        void SnowCapTick()
        {
            // Runs at most every 2 s of unscaled time and follows SeasonFeature.WinterNow on each
            // pass.
            if (Time.unscaledTime < _nextCap) { return; }
            _nextCap = Time.unscaledTime + 2f;
            bool winter = SeasonFeature.WinterNow;

            foreach (Item it in _items)
            {
                // Only live log seats are considered.
                if (it.Go == null || it.Kind != 'k') { continue; }   // log seats only
                Transform cap = it.Go.transform.Find("TP_SnowCap");
                // Outside winter an existing cap is destroyed. In winter a seat that already has a
                // cap is left alone, so each seat carries at most one.
                if (!winter) { if (cap != null) { UnityEngine.Object.Destroy(cap.gameObject); } continue; }
                if (cap != null) { continue; }

                // The material and the cap meshes are shared statics, so every capped seat
                // references the same objects.
                if (_capMat == null) { _capMat = Gfx.Lit(new Color(0.94f, 0.96f, 1f), 0.3f); }
                GameObject sg = new GameObject("TP_SnowCap");
                sg.transform.SetParent(it.Go.transform, false);
                sg.AddComponent<MeshFilter>().sharedMesh = it.Kind == 't' ? TentCap() : LogCap();
                MeshRenderer mr = sg.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _capMat;
                // The cap casts no shadow.
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        // shared snow material and cap meshes, built once
        static Material _capMat;
        /// <summary>
        /// Built once and cached for the rest of the process.
        /// </summary>
        static Mesh _capTent, _capLog;

        static Mesh TentCap()
        {
            // Returns the cached mesh after the first build.
            if (_capTent != null) { return _capTent; }

            // The snow ribbon follows the arched roof of the built-in tent (hx=1.15, kRise=1.5, kSag=0.045,
            // zb=-1.45..zf=1.45), lifted 1.2 cm off the surface along the panel normal so
            // it doesn't z-fight with the roof.
            const float hx = 1.15f, kRise = 1.5f, kSag = 0.045f, zb = -1.45f, zf = 1.45f;
            // 22 × 8 quads per side, a finer grid than the tent roof itself.
            const int U = 22, V = 8;                          // segments along / up
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 n = new Vector3(side * kRise, hx, 0f).normalized;
                int baseVert = verts.Count;
                for (int iu = 0; iu <= U; iu++)
                {
                    float u = iu / (float)U;
                    // where the snow starts on the slope, rippled along the tent
                    float ridge = 0.4f + 0.10f * Mathf.Sin(u * 17f + side) + 0.07f * Mathf.Sin(u * 41f)
                                  + 0.05f * Mathf.PerlinNoise(u * 9f, side + 3f);
                    // fades out towards the back and front edges
                    float taper = Mathf.Clamp01(Mathf.Min(u, 1f - u) * 11f);
                    // taper rises from 0 at the back and front ends to 1 at 1/11 of the length
                    // from them, then is smoothed with 3t² − 2t³. For example, u = 0.05 gives
                    // 0.55, smoothed to about 0.575.
                    taper = taper * taper * (3f - 2f * taper);
                    for (int iv = 0; iv <= V; iv++)
                    {
                        float v = iv / (float)V;
                        // The band runs from the wavy start line (about 0.4 of the way up, give or
                        // take the ripples) to the ridge.
                        float vc = Mathf.Lerp(ridge, 1f, v);   // 0 = ground, 1 = ridge
                        float z = Mathf.Lerp(zb, zf, u);
                        // The same sag formula as the roof panels, without the small waves, so the
                        // snow follows the roof.
                        float arch = Mathf.Sin(u * Mathf.PI) * Mathf.Sin(vc * Mathf.PI) * kSag;
                        Vector3 surf = new Vector3(side * hx * (1f - vc), kRise * vc, z) + n * arch;
                        // thickness grows from the lower edge of the band up to the ridge
                        float thin = Mathf.Clamp01(v * 1.15f);
                        // Thickness climbs steeply near the lower edge and levels off towards the
                        // ridge.
                        thin = Mathf.Sin(thin * Mathf.PI * 0.5f);
                        // Depth goes from 1.5 cm at the lower edge to 10 cm near the ridge, times
                        // taper, plus up to 1.2 cm of noise.
                        float bulge = (0.015f + 0.085f * thin) * taper;
                        bulge += 0.012f * Mathf.PerlinNoise(u * 14f + side, v * 5f) * taper;
                        // Border vertices keep 15% of their depth so the band meets the roof
                        // thinly.
                        if (iv == 0 || iu == 0 || iu == U) { bulge *= 0.15f; }
                        verts.Add(surf + n * (bulge + 0.012f));
                    }
                }
                for (int iu = 0; iu < U; iu++)
                for (int iv = 0; iv < V; iv++)
                {
                    // Vertices are stored one column of V + 1 per u step. a and b2 are neighbours
                    // in v, and d and c2 are the same pair in the next column. The winding is
                    // mirrored between the two sides so both face outward.
                    int a = baseVert + iu * (V + 1) + iv, b2 = a + 1,
                        d = a + (V + 1), c2 = d + 1;
                    if (side > 0) { tris.Add(a); tris.Add(b2); tris.Add(d); tris.Add(b2); tris.Add(c2); tris.Add(d); }
                    else { tris.Add(a); tris.Add(d); tris.Add(b2); tris.Add(b2); tris.Add(d); tris.Add(c2); }
                }
            }
            // snow roll along the ridge line
            MB cb = new MB(1);
            {
                // The ridge roll is 0.2 m wide, 0.1 m tall, and spans 94% of the tent's length.
                float kRr = 0.2f, kRw = (zf - zb) * 0.47f;
                cb.Ellipsoid(0, new Vector3(0f, kRise + 0.03f, 0f), new Vector3(kRr, kRr * 0.5f, kRw), Quaternion.identity, 12, 7);
            }

            Mesh ribbon = new Mesh { name = "TP_TentSnow" };
            ribbon.SetVertices(verts); ribbon.SetTriangles(tris, 0); ribbon.RecalculateNormals();
            Mesh ridgeM = cb.ToMesh("TP_TentRidge");
            _capTent = new Mesh { name = "TP_TentCap" };
            // mergeSubMeshes true and useMatrices false merge the ribbon and the ridge roll into
            // one submesh as they are.
            _capTent.CombineMeshes(new[] {
                new CombineInstance { mesh = ribbon, transform = Matrix4x4.identity },
                new CombineInstance { mesh = ridgeM, transform = Matrix4x4.identity } }, true, false);
            _capTent.RecalculateBounds();
            return _capTent;
        }

        static Mesh LogCap()   // flat cap on top of the trunk
        {
            if (_capLog != null) { return _capLog; }
            MB cb = new MB(1);
            // A flat ellipsoid 1.64 × 0.12 × 0.4 m, sitting 0.47 m up and shifted 0.1 m along the
            // log.
            cb.Ellipsoid(0, new Vector3(-0.1f, 0.47f, 0f), new Vector3(0.82f, 0.06f, 0.2f), Quaternion.identity, 14, 6);
            _capLog = cb.ToMesh("TP_LogCap");
            return _capLog;
        }

        // ---------------------------------------------------------------- data

        static readonly System.Random _rng = new System.Random();
        public CampFeature() { }
        /// <summary>
        /// Set in BindSettings.
        /// </summary>
        internal static CampFeature Inst;
        /// <summary>
        /// Both start at 0, so the first owner check and the first sync pass run on the first Tick.
        /// </summary>
        float _nextCheck, _nextSync;
        bool _asked;   // have we already asked if anyone is here?
        /// <summary>
        /// Holds local and remote items together, told apart by Owner.
        /// </summary>
        readonly List<Item> _items = new List<Item>();
        /// <summary>
        /// Player ids seen by SyncTick; a player counts as new only while missing from here.
        /// </summary>
        readonly System.Collections.Generic.HashSet<string> _known = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// One camp object, local or remote.
        /// </summary>
        sealed class Item
        {
            /// <summary>
            /// Root GameObject. It compares equal to null once destroyed, and Tick then drops the
            /// Item.
            /// </summary>
            public GameObject Go;
            public char Kind;
            /// <summary>
            /// "me" for local items, otherwise the sender id.
            /// </summary>
            public string Owner;
            /// <summary>
            /// The grounded position, used for distance checks, payloads, saves and the tent
            /// colour.
            /// </summary>
            public Vector3 Pos;
            /// <summary>
            /// Yaw is in degrees. Len is carried through payloads, saves and sets.
            /// </summary>
            public float Yaw, Len;
            public readonly List<Light> Lights = new List<Light>();
            public AudioSource Crackle;
            public AudioSource Music;
            /// <summary>
            /// Seed varies flicker and layout. Base is the light intensity that Tick scales every
            /// frame.
            /// </summary>
            public float Seed, Base;
            public bool Fire { get { return Kind == 'f'; } }
        }

        /// <summary>
        /// Scene whose saved camp was last restored; null while out of a world.
        /// </summary>
        string _loadedScene;
    }

}
