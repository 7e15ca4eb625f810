/*
 * Keeps one shared deadline in unscaled real time, held in a static field so other code, such as
 * the private-message sound check, can read Active without an instance. Set and Toggle start or
 * clear that deadline for the command, the optional key and the HUD panel. Tick notices the frame
 * where the deadline has passed and announces the end once, using _wasActive to remember the
 * previous frame's state. DrawHUD draws the panel only while Active is true, and clicking the
 * panel calls Set(false).
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace TogetherPlus
{
    // Do not disturb. While it is on, the mod's sounds stay quiet and pop-ups are held back for the chosen
    // number of minutes. It switches itself off when the time is up and says so. /dnd 30 sets the minutes,
    // plain /dnd switches it, and /dnd off stops it. An optional key also switches it. While it is on, a small
    // panel at the top right counts down the minutes, and clicking the panel ends it.
    internal sealed class DndFeature : Feature
    {
        public override string Id { get { return "DoNotDisturb"; } }
        public override string Title { get { return "Do not disturb"; } }
        public override string Description { get { return "All mod sounds muted (ambience, campfire, alerts) and no pop-ups for a while, \"DND\" is shown as your status."; } }

        public ConfigEntry<float> Minutes;
        public ConfigEntry<bool> ShowStatus;
        public ConfigEntry<KeyCode> Key;

        static float _until = -1f;                              // realtime seconds, below zero = off
        bool _wasActive;

        /// <summary>
        /// Both checks are needed because _until stays positive after the deadline passes until
        /// Tick clears it, so the time comparison is what ends the mode on the exact frame. For
        /// example, Set(true, 30) at unscaledTime 100 gives _until 1900, and the mode is active
        /// until 1900 seconds.
        /// </summary>
        public static bool Active { get { return _until > 0f && Time.unscaledTime < _until; } }
        /// <summary>
        /// This is a fraction of a minute. Set rounds it to the nearest minute for its notice,
        /// while DrawHUD rounds up, so 0.2 minutes left still shows as 1 min.
        /// </summary>
        public static float MinutesLeft { get { return Active ? (_until - Time.unscaledTime) / 60f : 0f; } }

        protected override void BindSettings(ConfigFile cfg)
        {
            // This saved length is used whenever Set gets no positive minutes, as with plain /dnd,
            // the key and Toggle.
            Minutes = BindRange(cfg, "Minutes", 60f, 5f, 480f, "How long do not disturb stays on before it ends by itself.");
            ShowStatus = Bind(cfg, "ShowAsStatus", true, "Show \"DND\" as your status while it is on (also in the chat of players without the mod).");
            Key = Bind(cfg, "Key", KeyCode.None, "Key that switches do not disturb on / off (None = only /dnd and the menu).");
        }

        // what the button and /dnd call. minutes<=0 means "the saved amount".
        public void Set(bool on, float minutes = -1f)
        {
            if (on)
            {
                // A positive argument wins over the saved value. Set(true, 30) at unscaledTime 50
                // gives 50 + 1800 = 1850. Calling this while already on restarts the countdown
                // rather than adding to it.
                _until = Time.unscaledTime + (minutes > 0f ? minutes : Minutes.Value) * 60f;
                Game.Notify("<color=#c58af9>[TP]</color> Do not disturb is on for " + Mathf.RoundToInt(MinutesLeft) + " min. /dnd off ends it.");
            }
            else
            {
                // Active is read before clearing, so the off notice appears only when the mode was
                // actually running, and a second /dnd off stays silent.
                bool was = Active;
                _until = -1f;
                if (was) { Game.Notify("<color=#c58af9>[TP]</color> Do not disturb is off."); }
            }
        }

        public void Toggle() { Set(!Active, -1f); }

        public override void OnDisabled()
        {
            // The deadline is static, so without this a disabled feature would leave Active true
            // for every reader.
            _until = -1f;
        }

        public override void Tick()
        {
            // The key is ignored while typing or while the menu is open, so typing that letter
            // into a field does not switch the mode.
            if (Key.Value != KeyCode.None && !Game.IsTyping() && !MenuUI.IsOpen && Input.GetKeyDown(Key.Value))
            {
                Toggle();
            }

            // The _until > 0 test separates a deadline that ran out from one cleared by
            // Set(false), which already showed its own notice. Resetting _until right after keeps
            // this from firing again.
            if (_wasActive && !Active && _until > 0f)
            {
                _until = -1f;
                Game.Notify("<color=#c58af9>[TP]</color> Do not disturb has ended.");
            }
            _wasActive = Active;
        }

        public override void DrawHUD()
        {
            if (!Active || ScreenshotFeature.Active) { return; }

            string text = L.T("Do not disturb  ·  ") + Mathf.CeilToInt(MinutesLeft) + " min";
            GUIStyle st = GameSkin.Text(Hud.F(13), GameSkin.Line, true, TextAnchor.MiddleCenter, false, false);
            // The panel is as wide as the measured text plus 26 px, and it sits 16 px from the
            // right edge of the screen.
            float w = st.CalcSize(new GUIContent(text)).x + 26f;
            float h = 26f * Hud.S;
            Rect r = new Rect(Screen.width - w - 16f, Hud.TakeRight(h), w, h);
            GameSkin.Box(r, new Color(0.86f, 0.78f, 0.95f, 0.95f), 10, 2, 0);
            GUI.Label(r, text, st);
            if (r.Contains(Event.current.mousePosition)) { UiBlock.Hover = true; }
            if (r.Contains(Event.current.mousePosition) && Event.current.type == EventType.MouseDown && Event.current.button == 0)
            {
                Set(false, -1f);
                // Consuming the event stops the same click from reaching anything drawn under the
                // panel.
                Event.current.Use();
            }
        }

        public static void RegisterCommands()
        {
            Commands.Add(new Command
            {
                Name = "dnd",
                Usage = "/dnd [minutes|off]",
                Description = "Do not disturb: no sounds and no pop-ups, \"DND\" as status.",
                Complete = args => args.Length <= 1 ? new[] { "off", "30", "60", "120" } : null,
                Run = args =>
                {
                    DndFeature f = Plugin.Get<DndFeature>();
                    // The command does nothing except give this hint while the feature is switched
                    // off in the settings.
                    if (f == null || !f.Enabled.Value) { Game.Say("Turn \"Do not disturb\" on in the Features tab first."); return; }
                    if (args.Length > 0 && args[0].Equals("off", StringComparison.OrdinalIgnoreCase)) { f.Set(false, -1f); return; }
                    float n;
                    // A comma becomes a dot and the number is parsed with the invariant culture,
                    // so 1,5 and 1.5 both mean one and a half minutes. The value is clamped to 1
                    // to 1440, so /dnd 0 gives one minute and /dnd 5000 gives 1440. No argument,
                    // or any word that does not parse, falls through to Toggle.
                    if (args.Length > 0 && float.TryParse(args[0].Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n))
                    {
                        f.Set(true, Mathf.Clamp(n, 1f, 1440f));
                    }
                    else
                    {
                        f.Toggle();
                    }
                }
            });
        }
    }
}
