/*
 * Manages a player-editable layout of snowmen and pumpkins, stored as JSON, inside the season
 * feature, which also declares the settings and cached state used elsewhere. The layout is loaded
 * lazily through the Layout property: the user's data file is tried first, then a default file
 * beside the plugin assembly. Placing, removing, rotating, clearing and importing all edit that
 * list in memory and then call SaveLayout, which writes it to disk and raises a dirty flag.
 * LayoutSync consumes the flag by destroying the spawned snowmen and pumpkins. CustomSnowmen and
 * CustomPumpkins only build when their lists are empty, so their next calls respawn objects from
 * the edited layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace TogetherPlus
{
    sealed partial class SeasonFeature : Feature
    {
        // ---------- custom decor layout ----------
        public ConfigEntry<bool> CustomOnly;
        /// <summary>
        /// Stays null until the Layout getter first runs; after that it only changes when
        /// ImportDeco replaces the whole list.
        /// </summary>
        List<DecoItem> _layout;
        /// <summary>
        /// Set by every SaveLayout and cleared by LayoutSync, so several edits between syncs cause
        /// a single rebuild.
        /// </summary>
        bool _layoutDirty;

        // ---------- weather and deco settings ----------
        public ConfigEntry<bool> Rain;
        public ConfigEntry<bool> Rainbow;
        public ConfigEntry<bool> WeatherSound;
        public ConfigEntry<bool> Puddles;
        public ConfigEntry<bool> Flowers;
        public ConfigEntry<bool> Snowmen;
        public ConfigEntry<bool> Icicles;
        public ConfigEntry<bool> SunRays;
        public ConfigEntry<bool> StarsAndMoon;
        public ConfigEntry<int> FlowerPatches;
        public ConfigEntry<int> SnowmanCount;
        public ConfigEntry<int> ButterflyCount;
        public ConfigEntry<float> WeatherVolume;
        public ConfigEntry<float> WindStrength;
        string _hostWeather;
        public ConfigEntry<float> DecoDensity;
        public ConfigEntry<string> RemovedDeco;
        HashSet<long> _removed;
        string _removedSrc;

        Mesh _flowerMesh;
        Material[] _petalMats;
        Material _leafMat;
        Material _centreMat;
        Mesh _snowmanMesh;
        Material[] _snowmanMats;
        Mesh _snowOutline;
        Mesh _driftMesh;
        Material _driftMat;
        GameObject _iceGo;
        Mesh _iceMesh;
        static Mesh _wingMesh;
        static Mesh _bodyMesh;
        static Texture2D _wingTex;
        static Mesh _rayMesh;
        static Texture2D _rayTex;
        GameObject _puddleGo;
        Mesh _puddleMesh;
        static Texture2D _puddleTex;
        static Texture2D _ringTex;
        float _puddleFade;
        float _nextPuddleMesh;
        float _nextPuddlePlace;
        GameObject _skyGo;
        Mesh _starMesh;
        Material _starMat;
        Material _moonMat;
        Material _glowMat;
        Color[] _starCols;
        float[] _starPh;
        float[] _starBase;
        int _starN;
        float _skyFade;
        float _nextTwinkle;
        Vector3[] _starDirs;
        float _skyRadius;
        static Texture2D _moonTex;
        static Texture2D _glowTex;
        float _nextWind;
        GameObject _rbGo;
        Material _rbMat;
        Vector3 _rbSun;
        GameObject _wAudioGo;
        AudioSource _rainSrc;
        AudioLowPassFilter _lp;
        float _indoor;
        float _indoorTarget;
        float _nextIndoor;
        static AudioClip _rainClip;

        // ---------- time of day, pumpkins, ground snow ----------
        public ConfigEntry<string> TimeOfDay;
        public ConfigEntry<bool> Pumpkins;
        public ConfigEntry<bool> SnowGround;
        public ConfigEntry<int> PumpkinCount;
        public ConfigEntry<string> PumpkinAvoid;
        public ConfigEntry<string> PumpkinOnly;
        public ConfigEntry<float> PumpkinSize;
        string _hostTime;
        GameObject _world;
        Material _lit;
        Material _flat;
        Material _footMat;
        Material _snowMat;
        string _litName;
        float _unitHeight;
        Transform _unitFor;
        Mesh _pumpkinMesh;
        Material _pumpkinMat;
        Material _stemMat;
        Texture2D _pumpkinTex;
        Material[][] _pkMats;
        Mesh _pkOutline;
        bool _pkModel;
        static Texture2D[] _faceTex;
        string _avoidSrc;
        string _onlySrc;
        const float SnowRadius = 56f;
        const float SnowStep = 2f;
        const int SnowN = 64;
        GameObject _snowGo;
        Mesh _snowMesh;
        Vector3 _snowCenter;
        bool _snowBuilt;
        const int MaxPrints = 110;

        // ---------- season settings ----------
        public ConfigEntry<string> Season;
        public ConfigEntry<float> Intensity;
        public ConfigEntry<float> TintStrength;
        public ConfigEntry<bool> Particles;
        public ConfigEntry<bool> Tint;
        public ConfigEntry<bool> SouthernHemisphere;
        public ConfigEntry<bool> SpringRain;
        public ConfigEntry<bool> FollowHost;
        public ConfigEntry<bool> BroadcastToLobby;
        string _hostSeason;
        GameObject _root;
        Transform _plane;
        Material _mat;

        // ---------- sound: indoors / outdoors ----------
        bool _indoorNow;
        float _inNext;

        // ---------- sky swap: cached lights and sky ----------
        Light _sun;
        Color _sunBase, _sunApplied;
        float _sunBaseI, _sunAppliedI;
        bool _sunKnown;
        LightShadows _sunShadowsBase;
        float _nextSunSearch;
        bool _ambSaved, _fogSaved, _fogWasOn;
        float _ambIntensity;
        Color _ambLight, _ambSky, _ambEq, _ambGround;
        Color _fogColorWas; float _fogDensityWas;
        FogMode _fogModeWas;
        Material _skyMat; float _skyExposure;
        Color _skyTint;
        string _skyTintProp;
        bool _skySaved;

        // ---------- weather particles ----------
        static Texture2D _soft;
        static Texture2D _ellipse;
        static Texture2D _streak;
        ParticleSystem _leaves;

        // ---------- snow chunks ----------
        const float ChunkSize = 32f;
        const float ChunkStep = 1f;
        const float ChunkReach = 330f;
        const int ChunkN = 33;
        GameObject _chunkRoot;
        Material _chunkMat;
        float _nextChunk;
        int _scans;

        // ---------- snow play ----------
        public ConfigEntry<KeyCode> AngelKey;
        public ConfigEntry<bool> SnowOnGrass;
        public ConfigEntry<bool> SnowPlay;
        public ConfigEntry<bool> Footprints;
        ParticleSystem _burst;
        Texture2D _angelTex;
        float _nextAngel;
        static Texture2D _printTex;
        float _nextPrint;
        int _fpPlaced;
        int _fpNoTop;
        int _fpWater;
        int _fpAir;
        int _fpLevel;

        // ---------- footprints ----------
        GameObject _printGo;
        Mesh _printMesh;
        float _nextSample;
        float _nextPrintMesh;
        float _fpLog;

        // ---------- winter helpers ----------
        float _nextRoofScan;
        int _cullSys, _cullFrom;

        public static bool WinterNow;

        // ---------- winter extras ----------
        public ConfigEntry<bool> Breath;
        public ConfigEntry<bool> Glitter;
        public ConfigEntry<bool> IcyGrass;
        public ConfigEntry<bool> Aurora;
        public ConfigEntry<bool> WindowGlow;
        public ConfigEntry<string> IceWords;
        public ConfigEntry<string> WindowWords;
        static Texture2D _starTex;
        float _breathScan;
        GameObject _glGo;
        ParticleSystem _glPs;
        GameObject _auGo;
        Renderer[] _auR;
        float _auK;
        Material[] _auM;
        float _auT0;
        float _winScan;
        float _iceNext;

        readonly Dictionary<Color, Texture2D> _solid = new Dictionary<Color, Texture2D>();
        readonly Dictionary<GameObject, long> _cellOf = new Dictionary<GameObject, long>();
        readonly HashSet<long> _cellBusy = new HashSet<long>();
        /// <summary>
        /// Height used to scale custom snowmen; with the default 1.8 and an item scale of 1, a
        /// snowman is 1.8 * 0.38 = 0.684 units.
        /// </summary>
        float _curH = 1.8f;
        readonly List<GameObject> _flowers = new List<GameObject>();
        readonly List<GameObject> _snowmen = new List<GameObject>();
        readonly List<GameObject> _drifts = new List<GameObject>();
        readonly List<Fly> _flies = new List<Fly>();
        readonly List<Transform> _rays = new List<Transform>();
        readonly List<Material> _rayMats = new List<Material>();
        float[] _rayPhase = new float[6];
        readonly List<Puddle> _puddles = new List<Puddle>();
        string _prevWx = "off";
        float _rainbowStart = -999f;
        readonly List<GameObject> _pumpkins = new List<GameObject>();
        System.Random _rng = new System.Random();
        readonly List<Light> _pumpkinLights = new List<Light>();
        readonly List<Vector3> _trail = new List<Vector3>();
        readonly HashSet<string> _seenSurfaces = new HashSet<string>();
        string[] _avoid = new string[0];
        string[] _only = new string[0];
        float[] _hy = new float[4096];
        int _scan = -1;
        string _snowTod = "";
        readonly List<Print> _prints = new List<Print>();
        readonly Dictionary<int, Vector3> _lastStep = new Dictionary<int, Vector3>();
        readonly Dictionary<int, int> _stepSide = new Dictionary<int, int>();
        readonly List<ParticleSystem> _systems = new List<ParticleSystem>();
        string _builtFor = "";
        float _builtIntensity = -1f;

        readonly Dictionary<long, SnowChunk> _chunks = new Dictionary<long, SnowChunk>();
        float _topY = -1e9f;
        readonly RaycastHit[] _ch = new RaycastHit[24];
        readonly int[] _cs = new int[6];
        readonly HashSet<string> _csNames = new HashSet<string>();
        readonly Dictionary<int, bool> _dyn = new Dictionary<int, bool>();
        readonly Dictionary<int, bool> _grassC = new Dictionary<int, bool>();

        readonly List<GameObject> _angels = new List<GameObject>();

        readonly List<Foot> _foots = new List<Foot>();
        readonly Dictionary<string, Vector3> _lastFoot = new Dictionary<string, Vector3>();
        readonly Dictionary<string, bool> _footLeft = new Dictionary<string, bool>();
        readonly ParticleSystem.Particle[] _pbuf = new ParticleSystem.Particle[16384];

        readonly RaycastHit[] _rh = new RaycastHit[8];
        readonly List<Bounds> _roofs = new List<Bounds>();

        readonly Dictionary<int, BreathEmitter> _breath = new Dictionary<int, BreathEmitter>();
        List<PlayerInfo> _breathPlayers = new List<PlayerInfo>();
        readonly Dictionary<int, WinGlow> _win = new Dictionary<int, WinGlow>();
        readonly HashSet<string> _winSeen = new HashSet<string>();
        readonly TintSet _winTint = new TintSet();
        readonly TintSet _iceTint = new TintSet();
        readonly HashSet<string> _iceSeen = new HashSet<string>();

        /// <summary>
        /// The editable layout that SaveLayout writes and Layout reads first.
        /// </summary>
        static string LayoutPath
        {
            get { return Plugin.DataFile("TogetherPlus-decor.json"); }
        }

        /// <summary>
        /// Export always goes to a fixed name in the BepInEx root, separate from the live layout
        /// file, so exporting never overwrites the user's layout.
        /// </summary>
        static string ExportPath
        {
            get { return Path.Combine(Paths.BepInExRootPath, "TogetherPlus-decor-export.json"); }
        }

        /// <summary>
        /// If the assembly location cannot be resolved, the empty string returned here makes the
        /// Layout getter skip this candidate through its IsNullOrEmpty check.
        /// </summary>
        static string DefaultPath
        {
            get
            {
                try
                {
                    return Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "decor-default.json");
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Loads the layout once and caches it. If neither file exists, or both fail to read, the
        /// result is an empty list rather than null, so callers can count and add to it without
        /// checks.
        /// </summary>
        List<DecoItem> Layout
        {
            get
            {
                if (_layout != null) return _layout;
                _layout = new List<DecoItem>();
                // The user file comes before the default, so a saved layout always wins. A user
                // file that exists but holds no valid items still stops the search, leaving the
                // layout empty.
                foreach (string path in new[] { LayoutPath, DefaultPath })
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        {
                            // ParseDeco throws on malformed JSON. The catch below logs the error
                            // and moves on to the next candidate, and _layout keeps the empty list
                            // set above.
                            _layout = ParseDeco(File.ReadAllText(path));
                            Plugin.Log.LogInfo("Decor layout: " + _layout.Count + " items from " + path);
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Decor layout could not be read: " + e.Message);
                    }
                }
                return _layout;
            }
        }

        /// <summary>
        /// Filters the parsed file down to non-null snowman and pumpkin entries; any other kind is
        /// dropped silently. A null document or a missing items array gives an empty list.
        /// </summary>
        static List<DecoItem> ParseDeco(string json)
        {
            DecoFile file = JsonConvert.DeserializeObject<DecoFile>(json);
            var list = new List<DecoItem>();
            if (file != null && file.items != null)
            {
                foreach (DecoItem item in file.items)
                {
                    if (item == null) continue;
                    if (item.k == "snowman" || item.k == "pumpkin")
                    {
                        // Scales outside 0.2 to 5 are reset to 1 instead of clamped: 0 becomes 1
                        // and 7 becomes 1, while 5 is kept as it is.
                        if (item.s < 0.2f || item.s > 5f) item.s = 1f;
                        list.Add(item);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Goes through Layout, so it loads the layout from disk first if nothing has read it yet.
        /// </summary>
        string ToJson()
        {
            return JsonConvert.SerializeObject(new DecoFile { items = Layout }, Formatting.Indented);
        }

        /// <summary>
        /// The dirty flag is raised before the write, so the scene still rebuilds from the
        /// in-memory list even if writing the file fails.
        /// </summary>
        void SaveLayout()
        {
            _layoutDirty = true;
            try
            {
                File.WriteAllText(LayoutPath, ToJson());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Decor layout save: " + e.Message);
            }
        }

        public int DecoCount(string kind)
        {
            return Layout.Count(i => i.k == kind);
        }

        /// <summary>
        /// With CustomOnly on, any saved item of any kind switches every kind to the custom layout.
        /// For example, with two snowmen and no pumpkins, UseCustom("pumpkin") is true when
        /// CustomOnly is on and false when it is off.
        /// </summary>
        bool UseCustom(string kind)
        {
            return CustomOnly.Value ? Layout.Count > 0 : DecoCount(kind) > 0;
        }

        /// <summary>
        /// Places the item 1.8 m in front of the player, snaps it to the ground below that spot,
        /// and saves it with the current size. The size is not range-checked here; ParseDeco resets
        /// out-of-range values only when the file is read back.
        /// </summary>
        public void PlaceDeco(string kind, float size)
        {
            Transform me = Game.SelfTransform();
            if (me == null)
            {
                Game.Say("Not in a world right now.", 3.2f);
                return;
            }
            Vector3 pos = me.position + me.forward * 1.8f;
            RaycastHit hit;
            // Casts from 3 m above the player's height down for 12 m, so ground between 3 m above
            // and 9 m below the player is found; otherwise the item takes the player's own height.
            if (Raycast(new Vector3(pos.x, me.position.y + 3f, pos.z), Vector3.down, 12f, out hit))
                pos = hit.point;
            else
                pos.y = me.position.y;
            // Yaw is taken from the reversed forward vector, so the item faces back toward the
            // player. Facing +z gives Atan2(0, -1) = 180 degrees.
            float yaw = Mathf.Atan2(-me.forward.x, -me.forward.z) * Mathf.Rad2Deg;
            Layout.Add(new DecoItem
            {
                k = kind,
                x = Mathf.Round(pos.x * 1000f) / 1000f,
                y = Mathf.Round(pos.y * 1000f) / 1000f,
                z = Mathf.Round(pos.z * 1000f) / 1000f,
                yaw = Mathf.Round(yaw),
                s = size
            });
            SaveLayout();
            Game.Say((kind == "snowman" ? "Snowman" : "Pumpkin") + " placed (" + DecoCount(kind) + ").", 3.2f);
        }

        /// <summary>
        /// Returns the closest layout item strictly within 6 m (36 is 6 squared), or null when
        /// there is none or the player has no transform.
        /// </summary>
        DecoItem NearestDeco()
        {
            Transform me = Game.SelfTransform();
            if (me == null) return null;
            DecoItem best = null;
            float bestSq = 36f;
            foreach (DecoItem item in Layout)
            {
                float sq = (new Vector3(item.x, item.y, item.z) - me.position).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = item;
                }
            }
            return best;
        }

        /// <summary>
        /// Weighs the nearest layout item against the nearest randomly placed decoration, using
        /// RemoveNearestRandom(false) to get a distance without removing anything. A negative
        /// distance means no random decoration was found.
        /// </summary>
        public void RemoveNearestDeco()
        {
            DecoItem item = NearestDeco();
            Transform me = Game.SelfTransform();
            // 999 stands in for "no layout item", so any found random decoration wins the
            // comparison below.
            float mine = item != null && me != null ? (new Vector3(item.x, item.y, item.z) - me.position).magnitude : 999f;
            float random = RemoveNearestRandom(false);
            if (item == null && random < 0f)
            {
                Game.Say("Nothing within 6 m.", 3.2f);
                return;
            }
            // A random decoration wins only if it is strictly closer; on equal distance the layout
            // item is removed. Calling with true performs the actual removal.
            if (random >= 0f && random < mine)
            {
                RemoveNearestRandom(true);
                Game.Say("Removed (it stays gone).", 3.2f);
                return;
            }
            Layout.Remove(item);
            SaveLayout();
            Game.Say("Removed.", 3.2f);
        }

        /// <summary>
        /// Turns the nearest layout item by 45 degrees per call, and the modulo wraps the angle:
        /// 315 becomes 0.
        /// </summary>
        public void RotateNearestDeco()
        {
            DecoItem item = NearestDeco();
            if (item == null)
            {
                Game.Say("Nothing of yours within 6 m.", 3.2f);
                return;
            }
            item.yaw = (item.yaw + 45f) % 360f;
            SaveLayout();
        }

        /// <summary>
        /// Saves and marks the layout dirty even when no item of that kind existed, so the spawned
        /// objects are rebuilt anyway.
        /// </summary>
        public void ClearDeco(string kind)
        {
            Layout.RemoveAll(i => i.k == kind);
            SaveLayout();
        }

        /// <summary>
        /// The clipboard is set only after the file write succeeds; if the write throws, neither
        /// happens and the error text is returned.
        /// </summary>
        public string ExportDeco()
        {
            string json = ToJson();
            try
            {
                File.WriteAllText(ExportPath, json);
                GUIUtility.systemCopyBuffer = json;
            }
            catch (Exception e)
            {
                return "Export failed: " + e.Message;
            }
            return "Saved " + Layout.Count + " items to TogetherPlus-decor-export.json (and copied).";
        }

        /// <summary>
        /// Reads JSON from the clipboard when no path is given, otherwise from the file. The layout
        /// is replaced only if at least one valid item parses, so an empty or wrong source leaves
        /// the current layout untouched.
        /// </summary>
        public string ImportDeco(string pathOrEmpty)
        {
            try
            {
                string json;
                // Strips whitespace and then surrounding quotes, so a pasted "\"decor.json\""
                // becomes decor.json, which is then resolved against the BepInEx root.
                string path = (pathOrEmpty ?? "").Trim().Trim('"');
                if (path.Length == 0)
                {
                    json = GUIUtility.systemCopyBuffer;
                }
                else
                {
                    if (!Path.IsPathRooted(path)) path = Path.Combine(Paths.BepInExRootPath, path);
                    json = File.ReadAllText(path);
                }
                // A null clipboard becomes an empty string before parsing. Any parse or read
                // exception lands in the catch below and is reported as the failure message.
                List<DecoItem> items = ParseDeco(json ?? "");
                if (items.Count == 0)
                    return "No snowmen or pumpkins found in that " + (path.Length == 0 ? "clipboard text." : "file.");
                // Replaces the list wholesale. SaveLayout then writes the imported items to
                // LayoutPath, so they persist as the user's own layout.
                _layout = items;
                SaveLayout();
                return "Imported " + items.Count + " items. They stay as your layout.";
            }
            catch (Exception e)
            {
                return "Import failed: " + e.Message;
            }
        }

        /// <summary>
        /// The flag is cleared before the objects are destroyed. Emptying both lists is what lets
        /// CustomSnowmen and CustomPumpkins spawn again on their next call.
        /// </summary>
        void LayoutSync()
        {
            if (!_layoutDirty) return;
            _layoutDirty = false;
            ClearList(_snowmen);
            PumpkinClear();
        }

        /// <summary>
        /// Spawns every snowman in the layout at once, but only while the snowman list is empty;
        /// otherwise the call does nothing.
        /// </summary>
        void CustomSnowmen(Transform me)
        {
            if (_snowmen.Count > 0) return;
            EnsureWorld();
            if (_snowmanMesh == null) BuildSnowmanAssets();
            // Without a first snowman material the assets are not ready, so nothing is spawned,
            // and the list stays empty so a later call can try again.
            if (_snowmanMats == null || _snowmanMats[0] == null) return;
            foreach (DecoItem item in Layout.Where(i => i.k == "snowman"))
            {
                var go = new GameObject("TP_Snowman");
                go.transform.SetParent(_world.transform, false);
                float scale = _curH * 0.38f * item.s;
                go.transform.localScale = new Vector3(scale, scale, scale);
                // Each snowman is sunk by 3 percent of its scale, about 0.02 units at a scale of
                // 0.684, so its base sits slightly into the ground.
                go.transform.position = new Vector3(item.x, item.y - 0.03f * scale, item.z);
                go.transform.rotation = Quaternion.Euler(0f, item.yaw, 0f);
                go.AddComponent<MeshFilter>().sharedMesh = _snowmanMesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = _snowmanMats;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                Art.AddOutline(go, _snowOutline, new Color(0.24f, 0.3f, 0.44f));
                AddBody(go);
                _snowmen.Add(go);
            }
        }

        /// <summary>
        /// Rebuilds pumpkins only when none are spawned, but calls LightNearest on every call,
        /// including ones that skip the rebuild.
        /// </summary>
        void CustomPumpkins()
        {
            Transform me = Game.SelfTransform();
            if (me == null) return;
            EnsureWorld();
            if (_pumpkinMesh == null) BuildPumpkinAssets();
            if (_pumpkinMat == null) return;
            if (_pumpkins.Count == 0)
            {
                // The size follows the player's height and the PumpkinSize setting. At a height of
                // 1.8 and a setting of 1, the base is 0.28 * 1.8 = 0.504 before the item's own
                // scale is applied.
                float baseSize = 0.28f * PlayerHeight(me) * PumpkinSize.Value;
                foreach (DecoItem item in Layout.Where(i => i.k == "pumpkin"))
                {
                    var go = new GameObject("TP_Pumpkin");
                    go.transform.SetParent(_world.transform, false);
                    float size = baseSize * item.s;
                    // The pumpkin is squashed to 94 percent in height, and then raised by 60
                    // percent of that height, about 0.28 units at size 0.504, to sit on its saved
                    // point.
                    go.transform.localScale = new Vector3(size, size * 0.94f, size);
                    go.transform.position = new Vector3(item.x, item.y + 0.6f * go.transform.localScale.y, item.z);
                    go.transform.rotation = Quaternion.Euler(0f, item.yaw, 0f);
                    go.AddComponent<MeshFilter>().sharedMesh = _pumpkinMesh;
                    MeshRenderer mr = go.AddComponent<MeshRenderer>();
                    // The material variant and the face index below come from hashing the item's
                    // position, so a pumpkin keeps the same look each time the layout is rebuilt.
                    int variant = (int)(Hash((int)(item.x * 5f), (int)(item.z * 5f)) * 3f) % 3;
                    mr.sharedMaterials = _pkMats[variant];
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    Art.AddOutline(go, _pkOutline, PkLine);
                    AddFace(go, (int)(Hash((int)(item.x * 7f), (int)(item.z * 7f)) * 4f) % 4, size);
                    AddBody(go);
                    _pumpkins.Add(go);
                }
            }
            LightNearest();
        }
    }
}
