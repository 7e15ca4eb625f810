/*
 * Tracks which players are speaking in voice chat and draws them on the HUD. Tick polls all
 * players at most once per 0.1 s of unscaled time. It adds or refreshes an entry in a shared
 * dictionary keyed by Steam id, and drops entries not heard for over 0.6 s. DrawHUD reads that
 * dictionary to draw a box with pulsing bars above each talker's head and a name list at the
 * right, with the earliest talker first.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Shows who is talking in voice chat: a list at the top right and a sound bar above their heads.
    /// </summary>
    internal sealed class VoiceFeature : Feature
    {
        public override string Id { get { return "Voice"; } }
        public override string Title { get { return "Voice indicator"; } }
        public override string Description { get { return "Shows who is talking in voice chat: a list at the top right and a sound bar above their heads."; } }

        public ConfigEntry<bool> ShowList, AboveHeads, IncludeSelf;
        public ConfigEntry<float> HeadHeight;
        public ConfigEntry<int> MaxNames;

        /// <summary>
        /// One speaker. Since is when the current talking spell began; it orders the list and
        /// phases the bars. Last is the latest poll that heard them and drives expiry.
        /// </summary>
        private sealed class Talker
        {
            public string Name;
            public Transform T;
            public float Last;
            public float Since;
        }

        private readonly Dictionary<string, Talker> _talk = new Dictionary<string, Talker>();
        /// <summary>
        /// Unscaled time before which Tick returns early.
        /// </summary>
        private float _next;

        protected override void BindSettings(ConfigFile cfg)
        {
            ShowList = Bind(cfg, "ShowList", true, "List of the players who are talking, at the top right.");
            AboveHeads = Bind(cfg, "AboveHeads", true, "Animated sound bar above the head of everyone who is talking.");
            IncludeSelf = Bind(cfg, "IncludeSelf", true, "Show yourself too while you are talking.");
            HeadHeight = BindRange(cfg, "HeadHeight", 2.55f, 1.5f, 4f, "Height of the sound bar above the feet (metres).");
            MaxNames = cfg.Bind(Plugin.Sec(Title), "MaxNames", 6,
                new ConfigDescription("Most names in the list at once.", new AcceptableValueRange<int>(1, 20)));
        }

        public static bool Speaking(PlayerInfo p)
        {
            // Any exception while reading the voice controller counts as not speaking.
            try
            {
                PlayerVoiceController v = p.Controller != null ? p.Controller.PlayerVoice : null;
                return v != null && v.IsSpeaking;
            }
            catch { return false; }
        }

        public override void OnDisabled() { _talk.Clear(); }

        public override void Tick()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.1f;
            float now = Time.unscaledTime;

            foreach (PlayerInfo pl in Game.Players())
            {
                if (pl.IsSelf && !IncludeSelf.Value) continue;
                if (!Speaking(pl)) continue;
                // A player with no Steam id at index 3 gets the key "i3". A stable key keeps Since
                // across polls, so list order and bar phase do not jump.
                string key = string.IsNullOrEmpty(pl.SteamId) ? "i" + pl.Index : pl.SteamId;
                Talker t;
                if (!_talk.TryGetValue(key, out t))
                {
                    t = new Talker { Since = now };
                    _talk[key] = t;
                }
                // The name is refreshed on every poll in which the player is heard.
                t.Name = string.IsNullOrEmpty(pl.Name) ? "?" : Game.Strip(pl.Name);
                if (pl.IsSelf) t.Name += L.German ? " (du)" : " (you)";
                t.T = pl.Transform;
                t.Last = now;
            }
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            var dead = new List<string>();
            foreach (var kv in _talk)
                if (now - kv.Value.Last > 0.6f) dead.Add(kv.Key);
            foreach (string k in dead) _talk.Remove(k);
        }

        private static readonly Color Bar = new Color(0.45f, 0.8f, 0.42f, 1f);

        // three bars of different heights that pulse while the player talks
        private static void Bars(Rect r, float seed)
        {
            // The width is split in fifths so the three bars sit in slots 0, 2 and 4 with gaps
            // between. A 22-wide rect gives 4.4-wide bars at offsets 0, 8.8 and 17.6.
            float bw = r.width / 5f;
            for (int i = 0; i < 3; i++)
            {
                // Each bar swings between 35% and 100% of the rect height, centred vertically,
                // with its own speed and phase.
                float h = r.height * (0.35f + 0.65f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * (7f + i * 2.3f) + seed + i * 1.7f)));
                GUI.DrawTexture(new Rect(r.x + bw * (i * 2f), r.y + (r.height - h) * 0.5f, bw, h), Texture2D.whiteTexture);
            }
        }

        public override void DrawHUD()
        {
            if (_talk.Count == 0 || ScreenshotFeature.Active) return;

            if (AboveHeads.Value && Event.current.type == EventType.Repaint) DrawHeads();

            if (ShowList.Value) DrawList();
        }

        private void DrawHeads()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Color prev = GUI.color;
            foreach (Talker t in _talk.Values)
            {
                if (t.T == null) continue;
                Vector3 sp = cam.WorldToScreenPoint(t.T.position + Vector3.up * HeadHeight.Value);
                // Skips points behind or very near the camera, and those more than 60 units away.
                if (sp.z <= 0.5f || sp.z > 60f) continue;
                // At 14 units the scale is 1. It would be 0.5 at 28 units but is clamped to 0.55,
                // and it caps at 1.3 under about 10.8 units, before the HUD scale is applied.
                float sc = Mathf.Clamp(14f / sp.z, 0.55f, 1.3f) * Hud.S;
                // GUI y runs downward while screen-point y runs upward, hence the flip.
                Rect r = new Rect(sp.x - 22f * sc, Screen.height - sp.y - 14f * sc, 44f * sc, 28f * sc);
                GameSkin.Box(r, new Color(0.18f, 0.15f, 0.17f, 0.85f), Mathf.RoundToInt(12f * sc), 0, 0);
                GUI.color = Bar;
                // Seeding with Since keeps different talkers' bars out of step.
                Bars(new Rect(r.x + 11f * sc, r.y + 6f * sc, 22f * sc, 16f * sc), t.Since);
                GUI.color = prev;
            }
        }

        private void DrawList()
        {
            var names = new List<Talker>(_talk.Values);
            names.Sort((a, b) => a.Since.CompareTo(b.Since));
            int max = Mathf.Clamp(MaxNames.Value, 1, 20);
            GUIStyle nm = GameSkin.Text(Hud.F(13), GameSkin.Line, true, TextAnchor.MiddleLeft, false, false);
            Color prev = GUI.color;
            for (int i = 0; i < names.Count && i < max; i++)
            {
                string label = names[i].Name;
                // On overflow, the last slot counts itself among the hidden names. With 8 talkers
                // and a max of 6, five names are shown, then "+3 more".
                if (i == max - 1 && names.Count > max) label = "+" + (names.Count - max + 1) + (L.German ? " weitere" : " more");
                float h = 26f * Hud.S;
                // The box fits the label plus 50 scaled units for the bars and padding, and is
                // placed 16 px from the right edge.
                float w = nm.CalcSize(new GUIContent(label)).x + 50f * Hud.S;
                Rect r = new Rect(Screen.width - w - 16f, Hud.TakeRight(h), w, h);
                GameSkin.Box(r, new Color(0.84f, 0.93f, 0.8f, 0.95f), 10, 2, 0);
                GUI.color = new Color(0.3f, 0.62f, 0.28f, 1f);
                Bars(new Rect(r.x + 10f * Hud.S, r.y + 6f * Hud.S, 18f * Hud.S, h - 12f * Hud.S), names[i].Since);
                GUI.color = prev;
                GUI.Label(new Rect(r.x + 36f * Hud.S, r.y, w - 40f * Hud.S, h), label, nm);
            }
        }
    }
}
