/*
 * Gives the overlays a shared pair of stacking cursors, one for a left column and one for a right
 * column. Begin resets both each GUI pass, and TakeTop or TakeRight advances them. A common scale
 * sets the overlays' sizes.
 */
using UnityEngine;

namespace TogetherPlus
{
    // Shared layout for the small overlays at the sides of the game view, so
    // they stack in columns and never cover one another.
    internal static class Hud
    {
        public const float Gap = 8f;

        private static float _top;
        private static float _right;

        // Call once at the start of each GUI pass.
        public static void Begin() { _top = 12f; _right = 10f; }

        // User scale for the small overlays/pills (the panel keeps its own size).
        // Compact hud shrinks them a bit more.
        public static float S
        {
            get
            {
                // With compact on and HudScale 1.5, the scale is 0.8 × 1.5 = 1.2. HudScale is
                // clamped to 0.7–1.6, and an unbound setting counts as 1.
                float s = Plugin.CompactHud != null && Plugin.CompactHud.Value ? 0.8f : 1f;
                float u = Plugin.HudScale != null ? Mathf.Clamp(Plugin.HudScale.Value, 0.7f, 1.6f) : 1f;
                return s * u;
            }
        }

        // A scaled font size for a label or button inside such an overlay.
        public static int F(int size) { return Mathf.Max(9, Mathf.RoundToInt(size * S)); }

        public static float TopY { get { return _top; } }
        public static float RightY { get { return _right; } }

        // Reserves a slot in the left-hand column and returns its top edge.
        public static float TakeTop(float h)
        {
            // With _top at 12 and h 40, it returns 12 and moves the next slot to 60.
            float y = _top;
            _top += h + Gap;
            return y;
        }

        // Reserves a slot in the right-hand column and returns its top edge.
        public static float TakeRight(float h)
        {
            float y = _right;
            _right += h + Gap;
            return y;
        }
    }
}
