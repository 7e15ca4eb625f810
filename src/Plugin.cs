using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TogetherPlus
{
    [BepInPlugin(Guid, Name, Version)]
    public partial class Plugin : BaseUnityPlugin
    {
        public const string Guid = "de.solbevik.togetherplus";
        public const string Name = "TogetherPlus";
        public const string Version = "1.5.3";
        public const string DiscordUrl = "https://discord.gg/exampleinvite";
        public const string WebsiteUrl = "https://togetherplus.example";

        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static readonly List<Feature> Features = new List<Feature>();
        internal static ConfigEntry<KeyCode> MenuKey;
        internal static ConfigEntry<float> MenuScale;
        internal static ConfigFile Settings;
        internal static ConfigEntry<bool> ShowLogo;
        internal static ConfigEntry<bool> CompactHud;
        internal static ConfigEntry<bool> ShowWhatsNew;
        internal static ConfigEntry<KeyCode> ShortcutsKey;
        internal static ConfigEntry<string> Language;
        internal static ConfigEntry<string> MenuTheme;
        internal static ConfigEntry<float> LogoSize;
        internal static ConfigEntry<string> LogoCorner;
        internal static ConfigEntry<float> HudScale, ChatTextScale, ChatScale;
        internal static ConfigEntry<bool> ChatResize;
        // The registered feature of type T, or null.
        internal static T Get<T>() where T : Feature
        {
            foreach (Feature f in Features) if (f is T t) return t;
            return null;
        }
        // Personal data (friend lists, outfits, camps...) lives together in one folder inside the
        // BepInEx folder.
        internal static string DataDir
        {
            get
            {
                string dir = Path.Combine(Paths.BepInExRootPath, Name);
                try { Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }
        private static readonly Dictionary<string, string> _dataFiles = new Dictionary<string, string>();
        internal static string DataFile(string name)
        {
            if (_dataFiles.TryGetValue(name, out string cached)) return cached;
            string path = Path.Combine(DataDir, name.IndexOf('.') >= 0 ? name + ".tpdata" : name);
            try
            {
                foreach (string existing in new[] { Path.Combine(DataDir, name), Path.Combine(Paths.ConfigPath, name) })
                {
                    if (File.Exists(path) || Directory.Exists(path)) break;
                    if (File.Exists(existing)) File.Move(existing, path);
                    else if (Directory.Exists(existing) && existing != path)
                        Directory.Move(existing, path);
                }
            }
            catch { }
            _dataFiles[name] = path;
            return path;
        }
        // Data shared by every installation on this machine, no matter how BepInEx / profiles
        // are arranged.
        internal static string SharedDir
        {
            get
            {
                if (_sharedDir != null) return _sharedDir;
                string dir;
                try
                {
                    dir = Path.Combine(Application.persistentDataPath, Name);
                    Directory.CreateDirectory(dir);
                }
                catch { dir = DataDir; }
                _sharedDir = dir;
                return dir;
            }
        }
        internal static string SharedFile(string name)
        {
            MigrateShared();
            return Path.Combine(SharedDir, name + ".tpdata");
        }
        private static string _sharedDir;
        private static bool _sharedMigrated;
        private static readonly string[] SharedNames =
            { "togetherplus-friends.txt", "togetherplus-mailbox.key", "togetherplus-restore.txt" };
        // The shared folder is new; older versions kept the friend list in the BepInEx data folder.
        // Take the most recently written copy from this data folder, its old config folder or the
        // BepInEx folder of any sibling installation.
        private static void MigrateShared()
        {
            if (_sharedMigrated) return;
            _sharedMigrated = true;
            try
            {
                if (SharedDir == DataDir) return;
                if (File.Exists(Path.Combine(SharedDir, SharedNames[0] + ".tpdata")) ||
                    File.Exists(Path.Combine(SharedDir, SharedNames[1] + ".tpdata"))) return;
                var roots = new List<string> { DataDir };
                try
                {
                    DirectoryInfo apps = Directory.GetParent(Paths.BepInExRootPath)?.Parent;
                    if (apps != null) foreach (DirectoryInfo d in apps.GetDirectories())
                    {
                        string root = Path.Combine(Path.Combine(d.FullName, "BepInEx"), Name);
                        if (!roots.Contains(root) && Directory.Exists(root)) roots.Add(root);
                    }
                }
                catch { }
                string freshest = null;
                DateTime newest = DateTime.MinValue;
                foreach (string root in roots)
                    foreach (string candidate in new[] { Path.Combine(root, SharedNames[0] + ".tpdata"),
                        Path.Combine(root, SharedNames[0]),
                        Path.Combine(Path.Combine(Path.GetDirectoryName(root), "config"), SharedNames[0]) })
                    {
                        if (!File.Exists(candidate)) continue;
                        DateTime stamp = File.GetLastWriteTime(candidate);
                        if (stamp > newest) { newest = stamp; freshest = Path.GetDirectoryName(candidate); }
                    }
                if (freshest == null) return;
                foreach (string name in SharedNames)
                {
                    string found = File.Exists(Path.Combine(freshest, name + ".tpdata"))
                        ? Path.Combine(freshest, name + ".tpdata") : Path.Combine(freshest, name);
                    if (File.Exists(found))
                        File.Copy(found, Path.Combine(SharedDir, name + ".tpdata"), false);
                }
                Log.LogInfo("Friends: friend list taken over from " + freshest);
            }
            catch (Exception e) { Log.LogWarning("Friends: could not take over the old friend list: " + e.Message); }
        }
        // Older versions keep personal data inside the BepInEx config folder; move any of it in
        // once before the files are first used, so lists, outfit slots and settings sets carry over.
        private static void MigrateData()
        {
            foreach (string n in new[] { "TogetherPlus-settings.cfg", "TogetherPlus-campsets.txt",
                "TogetherPlus-camps.txt", "TogetherPlus-decor.json", "togetherplus-audit.txt",
                "togetherplus-bans.txt", "TogetherPlus-outfit-slots.json", "TogetherPlus-outfits.txt",
                "TogetherPlus-profiles" }) DataFile(n);
        }

        private Harmony _harmony;
        private MenuUI _menu;
        private float _nextErrorLog;
        private Texture2D _logo;
        private bool _logoFail;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            MigrateData();
            string settingsPath = DataFile("TogetherPlus-settings.cfg");
            // One-time copy of an existing settings file to the new place (the old one stays as a backup).
            try
            {
                if (!File.Exists(settingsPath) && File.Exists(Config.ConfigFilePath))
                    File.Copy(Config.ConfigFilePath, settingsPath);
            }
            catch { }
            RenumberFile(settingsPath);
            Settings = new ConfigFile(settingsPath, true);
            ConfigEntry<string> about = Config.Bind("Info", "ReadMe",
                "Everything is changed inside the game: press Page Up or click the \"TogetherPlus Menu\" button. Nothing needs to be edited here.",
                "Please do not edit settings in this file.");
            // Drop the orphaned entries so the old file keeps nothing but the Info entry.
            try
            {
                var ep = Config.GetType().GetProperty("OrphanedEntries");
                var dict = ep != null ? ep.GetValue(Config, null) as System.Collections.IDictionary : null;
                if (dict != null) dict.Clear();
            }
            catch { }
            about.Value = about.DefaultValue.ToString();
            Config.Save();
            // Rewrite the old file so it holds only the header and the Info entry.
            try
            {
                string header =
                    "## Settings file was created by plugin " + Name + " " + Version + "\n" +
                    "## Plugin GUID: " + Info.Metadata.GUID + "\n\n" +
                    "[Info]\n\n## Please do not edit settings in this file.\n" +
                    "# Setting type: String\n" +
                    "# Default value: " + about.DefaultValue + "\n" +
                    "ReadMe = " + about.DefaultValue + "\n";
                if (File.Exists(Config.ConfigFilePath) &&
                    File.ReadAllText(Config.ConfigFilePath) != header) File.WriteAllText(Config.ConfigFilePath, header);
            }
            catch { }
            MenuKey = Settings.Bind(Sec("General"), "MenuKey", KeyCode.PageUp, "Key that opens / closes the in-game menu.");
            Language = Settings.Bind(Sec("General"), "Language", "English",
                new ConfigDescription("Language of the mod's menu and panels.", new AcceptableValueList<string>("English", "Deutsch")));
            ShowLogo = Settings.Bind(Sec("General"), "ShowLogo", true,
                "Small TogetherPlus logo on the screen; click it to open the menu.");
            MenuTheme = Settings.Bind(Sec("General"), "MenuTheme", "Auto",
                new ConfigDescription("Look of the menus. Auto = Halloween look in October, the normal look the rest of the year.",
                    new AcceptableValueList<string>("Auto", "Classic", "Halloween")));
            CompactHud = Settings.Bind(Sec("General"), "CompactMode", false,
                "Smaller, quieter notes, banners, pills and cards on the screen.");
            ShortcutsKey = Settings.Bind(Sec("General"), "ShortcutsKey", KeyCode.F11,
                "Shows / hides the list of all TogetherPlus keys.");
            ShowWhatsNew = Settings.Bind(Sec("General"), "ShowWhatsNew", true,
                "After an update, show what is new (the changelog of the README) once when the game starts.");
            // One-time fix: the logo is switched on once more here; people who turn it off after
            // that keep it off.
            try
            {
                string marker = Path.Combine(Path.Combine(Paths.BepInExRootPath, Name), "logo-fix.tpdata");
                if (!File.Exists(marker)) { ShowLogo.Value = true;
                    Directory.CreateDirectory(Path.GetDirectoryName(marker));
                    File.WriteAllText(marker, "1"); }
            }
            catch { }
            LogoSize = Settings.Bind(Sec("General"), "LogoSize", 72f,
                new ConfigDescription("Size of the logo in pixels.", new AcceptableValueRange<float>(24f, 160f)));
            LogoCorner = Settings.Bind(Sec("General"), "LogoCorner", "BottomRight",
                new ConfigDescription("Where the logo sits.", new AcceptableValueList<string>("TopRight", "TopLeft", "BottomRight", "BottomLeft")));
            MenuScale = Settings.Bind(Sec("General"), "MenuScale", 1.15f,
                new ConfigDescription("Size of the in-game menu.", new AcceptableValueRange<float>(0.7f, 1.8f)));
            HudScale = Settings.Bind(Sec("General"), "HudScale", 1f,
                new ConfigDescription("Size of notes, cards and lists on the screen (notifications, friend requests, voice list ...).", new AcceptableValueRange<float>(0.7f, 1.6f)));
            ChatTextScale = Settings.Bind(Sec("General"), "ChatTextScale", 1f,
                new ConfigDescription("Size of the text in the game chat.", new AcceptableValueRange<float>(0.6f, 2f)));
            ChatScale = Settings.Bind(Sec("General"), "ChatWindowScale", 1f,
                new ConfigDescription("Size of the chat window (also set by dragging the grip at its corner).", new AcceptableValueRange<float>(0.6f, 2f)));
            ChatResize = Settings.Bind(Sec("General"), "ChatResize", true,
                "A grip at the top-right corner of the chat window: drag it to make the chat bigger or smaller.");

            Features.Add(new ChatFeature());
            Features.Add(new JoinLeaveFeature());
            Features.Add(new MentionFeature());
            Features.Add(new StatusFeature());
            Features.Add(new MovementFeature());
            Features.Add(new CameraFeature());
            Features.Add(new FishingFeature());
            Features.Add(new TeleportFeature());
            Features.Add(new PlayerLimitFeature());
            Features.Add(new ModerationFeature());
            Features.Add(new SeasonFeature());
            Features.Add(new UpdateFeature());
            Features.Add(new CampFeature());
            Features.Add(new AmbienceFeature());
            Features.Add(new ScreenshotFeature());
            Features.Add(new FirstPersonFeature());
            Features.Add(new ChatPlusFeature());
            Features.Add(new XmasTreeFeature());
            Features.Add(new SocialFeature());
            Features.Add(new BoardFeature());
            Features.Add(new LampFeature());
            Features.Add(new OutfitCodeFeature());
            Features.Add(new UiBlockFeature());
            Features.Add(new ToastFeature());
            Features.Add(new FocusGuardFeature());
            Features.Add(new DndFeature());
            Features.Add(new MessagesFeature());
            Features.Add(new FriendsFeature());
            Features.Add(new VoiceFeature());
            Features.Add(new StudyFeature());
            Features.Add(new StickerFeature());
            Features.Add(new RepliesFeature());
            Features.Add(new AchievementsFeature());
            Features.Add(new AdventFeature());
            Features.Add(new SessionsFeature());
            Features.Add(new HostStatsFeature());
            Features.Add(new DiscordPostFeature());
            foreach (Feature f in Features) f.Init(Settings);
            KeyMigration.Run(Settings);
            Commands.RegisterAll();

            _menu = new MenuUI();
            ApplyPatches();
            ChatRelayPatch.Apply(_harmony);
            Log.LogInfo(Name + " " + Version + " loaded with " + Features.Count + " features.");
        }

        private void ApplyPatches()
        {
            _harmony = new Harmony(Guid);
            foreach (Type t in typeof(Plugin).Assembly.GetTypes())
            {
                if (t.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0)
                    continue;
                try
                {
                    _harmony.CreateClassProcessor(t).Patch();
                }
                catch (Exception e)
                {
                    Log.LogWarning("Patch " + t.Name + " failed: " + e.Message);
                }
            }
        }

        private void Update()
        {
            foreach (Feature f in Features)
            {
                try { f.Pump(); } catch (Exception e) { LogThrottled(f.Id, e); }
            }
            try { GtNet.Pump(); } catch (Exception e) { LogThrottled("GtNet", e); }
            try { Commands.Tick(); } catch (Exception e) { LogThrottled("Commands", e); }
            try { Handover.Tick(); } catch (Exception e) { LogThrottled("Handover", e); }
            try { ChatSize.Tick(); } catch (Exception e) { LogThrottled("ChatSize", e); }
            try { _menu.Tick(); } catch (Exception e) { LogThrottled("Menu", e); }
            try { Shortcuts.Tick(); WhatsNew.Tick(); } catch (Exception e) { LogThrottled("Overlays", e); }
            // The help hint's own canvas.
            try { ViewHint.UpdateCanvas(); } catch (Exception e) { LogThrottled("HintCanvas", e); }
        }

        private void LateUpdate()
        {
            // Cinemachine writes its camera after Update - follow it there.
            try { FirstPersonFeature.Late(); } catch { }
        }

        private void OnGUI()
        {
            try
            {
                GUI.depth = -1000;
                Hud.Begin();
                if (ScreenshotFeature.Active)
                {
                    // Only the small hint is drawn in screenshot mode.
                    ScreenshotFeature shot = Get<ScreenshotFeature>();
                    if (shot != null) shot.DrawHint();
                    return;
                }
                ViewHint.DrawPending();
                foreach (Feature f in Features)
                {
                    if (!f.Enabled.Value) continue;
                    try { f.DrawHUD(); } catch (Exception e) { LogThrottled(f.Id + " HUD", e); }
                }
                ToastFeature tf = Get<ToastFeature>();
                if (tf != null && tf.Enabled.Value)
                {
                    try { Toast.Draw(); } catch (Exception e) { LogThrottled("Toasts", e); }
                }
                try { ChatSize.DrawGrip(); } catch (Exception e) { LogThrottled("ChatSize", e); }
                try { Notices.Draw(); } catch (Exception e) { LogThrottled("Notices", e); }
                try { Shortcuts.Draw(); } catch (Exception e) { LogThrottled("Shortcuts", e); }
                DrawLogo();
                _menu.Draw();
                try { WhatsNew.Draw(); } catch (Exception e) { LogThrottled("WhatsNew", e); }
                // The mailbox question covers the whole screen, so it is drawn last.
                try { MailboxConsentUi.Draw(); } catch (Exception e) { LogThrottled("Mailbox", e); }
            }
            catch (Exception e)
            {
                LogThrottled("OnGUI", e);
            }
        }

        private void DrawLogo()
        {
            if (!ShowLogo.Value || OutfitSlots.CardOpen) return;
            if (_logo == null && !_logoFail)
            {
                try
                {
                    using (Stream s = typeof(Plugin).Assembly.GetManifestResourceStream("TogetherPlus.icon.png"))
                    {
                        Type conv = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                        MethodInfo load = conv != null ? conv.GetMethod("LoadImage",
                            new[] { typeof(Texture2D), typeof(byte[]) }) : null;
                        if (s == null || load == null) { _logoFail = true; }
                        else
                        {
                            byte[] data = new byte[s.Length];
                            s.Read(data, 0, data.Length);
                            _logo = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                            { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
                            load.Invoke(null, new object[] { _logo, data });
                        }
                    }
                }
                catch { _logoFail = true; _logo = null; }
                if (_logoFail) Log.LogWarning("Logo picture could not be loaded - the menu button under the icons still works.");
            }
            // The drawing board takes the whole screen while it is open.
            try { var d = BoardFeature.Mgr; if (d != null && d.IsActive) return; } catch { }
            // Inside the lobby a menu strip sits by the game's button row instead of the corner logo.
            if (InLobby() && IconRow(out Rect lobbyRow)) { DrawBanner(lobbyRow); return; }
            if (_logo == null) return;
            // Anywhere else the logo is a small corner icon; a click opens the menu.
            float s2 = LogoSize.Value, pad = 12f;
            float dx = LogoCorner.Value?.EndsWith("Left") == true ? pad : Screen.width - s2 - pad;
            float dy = LogoCorner.Value?.StartsWith("Top") == true ? pad : Screen.height - s2 - pad;
            Rect r = new Rect(dx, dy, s2, s2);
            bool hover = r.Contains(Event.current.mousePosition);
            GUI.color = new Color(1f, 1f, 1f, hover || MenuUI.IsOpen ? 1f : 0.72f);
            GUI.DrawTexture(r, _logo, ScaleMode.ScaleToFit, true);
            GUI.color = Color.white;
            if (hover && Event.current.type == EventType.MouseDown && Event.current.button == 0)
            {
                MenuUI.Toggle();
                Event.current.Use();
            }
        }

        private static bool InLobby()
        {
            try
            {
                var tcm = Game.Chat;
                return tcm != null && tcm.MainMovementController != null;
            }
            catch { return false; }
        }

        // Settings sections carry their order as a two-digit prefix in the section title.
        public static string Sec(string title)
        {
            int i = Array.IndexOf(SectionOrder, title);
            return i < 0 ? title : (i + 1).ToString("00") + " " + title;
        }
        private static readonly string[] SectionOrder = new[] { "General", "Features", "Achievements", "Advent calendar", "Ambience",
            "Board colours", "Camera", "Camp", "Chat", "Chat plus", "Christmas tree", "Custom stickers", "Discord lobby post", "Do not disturb",
            "First person", "Fishing", "Focus guard", "Friends", "Host statistics", "Join / Leave alerts", "Map lamps", "Mention alert", "Messages",
            "Moderation", "Movement", "Notifications", "Outfit slots", "Planned sessions", "Player limit", "Replies & quotes", "Screenshot mode",
            "Seasons", "Social", "Status & name tag", "Study time", "Teleport", "UI blocking", "Update check", "Voice indicator" };
        // Brings the section titles of a settings file into the numbered order; the Info section is dropped.
        private static void RenumberFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                string[] lines = File.ReadAllLines(path);
                var output = new List<string>();
                bool skip = false, changed = false;
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        string title = line.Substring(1, line.Length - 2);
                        int sp = title.IndexOf(' ');
                        if (sp > 0 && title.Substring(0, sp).All(char.IsDigit)) title = title.Substring(sp + 1);
                        skip = title == "Info";
                        string numbered = Sec(title);
                        if (skip) { changed = true; continue; }
                        if (numbered != line.Substring(1, line.Length - 2)) changed = true;
                        output.Add("[" + numbered + "]");
                        continue;
                    }
                    if (!skip) output.Add(raw);
                }
                if (changed) File.WriteAllLines(path, output.ToArray());
            }
            catch { }
        }

        // The screen area (GUI coords) spanned by the game's bottom buttons that are shown;
        // false while none is shown or the row is too narrow.
        private static readonly FieldInfo F_Bottom = AccessTools.Field(typeof(UIManager), "_bottomButtonTransforms");
        private static bool IconRow(out Rect row)
        {
            row = new Rect();
            try
            {
                var mgr = MonoSingleton<UIManager>.I;
                var list = mgr != null && F_Bottom != null
                    ? F_Bottom.GetValue(mgr) as List<RectTransform> : null;
                if (list == null) return false;
                bool any = false;
                float minX = 1e9f, minY = 1e9f, maxX = -1e9f, maxY = -1e9f;
                foreach (RectTransform rt in list)
                {
                    Rect r;
                    if (!GameSkin.ScreenRect(rt, out r)) continue;
                    any = true;
                    if (r.xMin < minX) minX = r.xMin;
                    if (r.yMin < minY) minY = r.yMin;
                    if (r.xMax > maxX) maxX = r.xMax;
                    if (r.yMax > maxY) maxY = r.yMax;
                }
                if (!any) return false;
                row = Rect.MinMaxRect(minX, minY, maxX, maxY);
                return row.width > 60f;
            }
            catch { return false; }
        }

        // Thin TogetherPlus strip right below the game's button row (above it when there is no room
        // below); the whole strip opens the menu.
        private static void DrawBanner(Rect row)
        {
            float h = Mathf.Clamp(row.width * 0.07f, 19f, 25f);
            bool above = Screen.height - row.yMax >= h + 8f;
            float w = above ? Mathf.Min(row.width, h * 8f) : row.width * 0.29f;
            Rect band = above
                ? new Rect(row.center.x - w / 2f, row.yMax + 4f, w, h)
                : new Rect(row.x, row.y - h - 4f, w, h);
            bool hovered = band.Contains(Event.current.mousePosition);
            GameSkin.Box(band, hovered || MenuUI.IsOpen ? GameSkin.Cream
                : new Color(GameSkin.Cream.r, GameSkin.Cream.g, GameSkin.Cream.b, 0.92f),
                Mathf.RoundToInt(h * 0.4f), 2, 0);
            GUI.Label(band, above ? L.T("TogetherPlus Menu") : Name,
                GameSkin.Text(Mathf.RoundToInt(h * 0.5f), new Color(0.40f, 0.24f, 0.12f),
                    true, TextAnchor.MiddleCenter, false, false));
            if (hovered) UiBlock.Hover = true;
            if (hovered && Event.current.type == EventType.MouseDown && Event.current.button == 0)
            {
                MenuUI.Toggle();
                Event.current.Use();
            }
        }

        void OnDestroy()
        {
            foreach (Feature f in Features)
            {
                try { if (f.Enabled.Value) f.OnDisabled(); } catch { }
            }
        }

        private void LogThrottled(string where, Exception e)
        {
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 10f;
            Log.LogWarning("[" + where + "] " + e.GetType().Name + ": " + e.Message);
        }
    }

    internal abstract class Feature
    {
        public ConfigEntry<bool> Enabled;
        private bool _was;

        public abstract string Id { get; }
        public abstract string Title { get; }
        public abstract string Description { get; }
        protected virtual bool DefaultEnabled { get { return true; } }

        public void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind(Plugin.Sec("Features"), Id, DefaultEnabled, Title + ": " + Description);
            BindSettings(cfg);
        }

        // Settings go into the feature's own section, numbered by Plugin.Sec.
        protected ConfigEntry<T> Bind<T>(ConfigFile cfg, string key, T def, string desc)
        {
            return cfg.Bind(Plugin.Sec(Title), key, def, desc);
        }

        protected ConfigEntry<float> BindRange(ConfigFile cfg, string key, float def, float min, float max, string desc)
        {
            return cfg.Bind(Plugin.Sec(Title), key, def, new ConfigDescription(desc, new AcceptableValueRange<float>(min, max)));
        }

        protected virtual void BindSettings(ConfigFile cfg) { }

        // Runs every frame while the feature is enabled.
        public virtual void Tick() { }
        public virtual void OnEnabled() { }
        public virtual void OnDisabled() { }
        public virtual void DrawHUD() { }

        public void Pump()
        {
            bool now = Enabled.Value;
            if (now && !_was) { _was = true; OnEnabled(); }
            else if (!now && _was) { _was = false; OnDisabled(); }
            if (now) Tick();
        }
    }

    // ---------------------------------------------------------------------------------
    // Screenshot mode: hides the whole game interface and every mod overlay at once so
    // screenshots come out clean.
    internal sealed class ScreenshotFeature : Feature
    {
        public ConfigEntry<KeyCode> Key;
        public ConfigEntry<bool> HideNameTags;
        public ConfigEntry<float> HintSeconds;
        private float _since;
        private static bool _active;
        private float _next;
        private readonly List<Canvas> _hidden = new List<Canvas>();

        public override string Id { get { return "Screenshot"; } }
        public override string Title { get { return "Screenshot mode"; } }
        public override string Description { get { return "One key hides the game UI and all mod overlays for clean screenshots; press it again to bring everything back."; } }

        public static bool Active { get { return _active; } }

        protected override void BindSettings(ConfigFile cfg)
        {
            Key = Bind(cfg, "Key", KeyCode.F8, "Turns screenshot mode on / off (also /screenshot).");
            HintSeconds = BindRange(cfg, "HintSeconds", 6f, 0f, 60f,
                "How long the small hint with the exit key stays on screen (0 = always, nothing is shown after the time ran out).");
            HideNameTags = Bind(cfg, "HideNameTags", false, "Also hide the name tags above players in screenshot mode.");
        }

        public override void OnDisabled() { Set(false); }

        public void Toggle()
        {
            Set(!_active);
        }

        private void Set(bool on)
        {
            if (on == _active) return;
            _active = on;
            if (on)
            {
                MenuUI.Close();
                _since = Time.unscaledTime;
                Hide();
            }
            else Restore();
        }

        private void Hide()
        {
            try
            {
                foreach (Canvas c in UnityEngine.Object.FindObjectsOfType<Canvas>())
                {
                    if (c == null || !c.enabled || !c.isRootCanvas) continue;
                    if (c.renderMode == RenderMode.WorldSpace && !HideNameTags.Value) continue;
                    c.enabled = false;
                    _hidden.Add(c);
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Screenshot hide failed: " + e.Message); }
        }

        private void Restore()
        {
            foreach (Canvas c in _hidden) { try { if (c != null) c.enabled = true; } catch { } }
            _hidden.Clear();
        }

        // Small note with the exit key; it fades out within one second after HintSeconds.
        public void DrawHint()
        {
            float age = Time.unscaledTime - _since;
            float hint = HintSeconds.Value;
            if (hint > 0f && age > hint + 1f) return;
            float alpha = hint > 0f && age > hint ? 1f - (age - hint) : 1f;
            ViewHint.Draw("Screenshot mode", Key.Value + ": show the interface again", null, alpha);
        }

        public override void Tick()
        {
            if (!Game.IsTyping() && Input.GetKeyDown(Key.Value)) Toggle();
            if (_active && Time.unscaledTime >= _next)
            {
                _next = Time.unscaledTime + 0.5f;
                Hide(); // newly loaded canvases are hidden too
            }
        }
    }
}
