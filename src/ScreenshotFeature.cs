/*
 * Toggles a screenshot state that disables visible root canvases, keeps every canvas it switched
 * off in a list and enables exactly those again when the state ends. Tick reads the key except
 * while the player is typing. While the state is on, Tick also repeats the hiding every half
 * second so canvases that appear later are caught. The static Active flag lets other overlays,
 * such as the reply preview, skip drawing, and DrawHint shows the exit key for a set time.
 */
using UnityEngine;
using BepInEx.Configuration;

namespace TogetherPlus
{
    /// <summary>
    /// Screenshot mode.
    ///
    ///  One key turns off every visible root canvas — game HUD and the mod's
    ///  windows — and, if set, the name tags. A small hint shows which key brings
    ///  everything back (it fades after a set number of seconds). Everything that
    ///  was shown comes back when the mode is left.
    /// </summary>
    internal sealed class ScreenshotFeature : Feature
    {
        public override string Id            => "Screenshot";
        public override string Title         => "Screenshot mode";
        public override string Description   => "One key hides the game UI and all mod overlays for clean screenshots; press it again to bring everything back.";

        public ConfigEntry<KeyCode> Key;
        /// <summary>Also hide the name tags above other players in this mode.</summary>
        public ConfigEntry<bool> HideNameTags;
        /// <summary>Seconds the small hint stays. 0 = always shown.</summary>
        public ConfigEntry<float> HintSeconds;
        /// <summary>
        /// Unscaled time at which the mode was entered; DrawHint measures the hint's age from it.
        /// </summary>
        float _since;

        public static bool Active { get; private set; }

        protected override void BindSettings(ConfigFile cfg)
        {
            Key          = Bind(cfg, "Key", KeyCode.F8, "Turns screenshot mode on / off (also /screenshot).");
            HintSeconds  = BindRange(cfg, "HintSeconds", 6f, 0f, 60f,
                "How long the small hint with the exit key stays on screen (0 = always, nothing is shown after the time ran out).");
            HideNameTags = Bind(cfg, "HideNameTags", false, "Also hide the name tags above players in screenshot mode.");
        }

        public override void OnDisabled() { Set(false); }

        public void Toggle() { Set(!Active); }

        void Set(bool on)
        {
            // Calls that ask for the current state do nothing, so the list is never restored or
            // filled twice.
            if (on == Active) return;
            Active = on;
            if (on)
            {
                MenuUI.Close();
                _since = Time.unscaledTime;
                Hide();
            }
            else Restore();
        }

        // Rather than keep a list of canvases to spare, remember every root canvas
        // that was visible and enable it again when leaving. World-space canvases
        // (name tags) stay unless set otherwise.
        readonly System.Collections.Generic.List<Canvas> _hidden = new System.Collections.Generic.List<Canvas>();

        void Hide()
        {
            try
            {
                // Runs again every half second. Canvases that are already disabled are skipped, so
                // each is listed once unless something enables it again.
                foreach (var c in Object.FindObjectsOfType<Canvas>())
                {
                    if (c == null || !c.enabled || !c.isRootCanvas) continue;                       // only visible root canvases
                    if (c.renderMode == RenderMode.WorldSpace && !HideNameTags.Value) continue;     // leave world labels
                    c.enabled = false;
                    _hidden.Add(c);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("Screenshot hide failed: " + e.Message); }
        }

        void Restore()
        {
            foreach (var c in _hidden)
            {
                // A canvas destroyed in the meantime is skipped. Clearing the list means the next
                // entry into the mode starts fresh.
                try { if (c != null) c.enabled = true; } catch { }
            }
            _hidden.Clear();
        }

        public void DrawHint()
        {
            // Reminder of the exit key until the time from the settings has passed, 
            // after which nothing is drawn (except in the permanent setting).
            float age = Time.unscaledTime - _since, sec = HintSeconds.Value;
            // Example: with 6 seconds set, the hint is at full alpha for 6 seconds, at 0.5 at 6.5
            // seconds and gone after 7. With 0 it stays at full alpha.
            if (sec > 0 && age > sec + 1) return;
            float a = sec > 0 && age > sec ? 1f - (age - sec) : 1f;   // fade out over the last second
            ViewHint.Draw("Screenshot mode", Key.Value + ": show the interface again", null, a);
        }

        /// <summary>Canvases that appear or get enabled again while the mode is on
        /// are hidden twice a second.</summary>
        float _next;
        public override void Tick()
        {
            // The key is ignored while the player types, so it can still be typed into chat.
            if (!Game.IsTyping() && Input.GetKeyDown(Key.Value)) Toggle();
            // Unscaled time keeps the half-second rhythm going while the game's time scale is
            // zero.
            if (Active && Time.unscaledTime >= _next) { _next = Time.unscaledTime + 0.5f; Hide(); }
        }
    }
}
