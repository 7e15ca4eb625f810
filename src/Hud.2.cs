/*
 * Stacks HUD panels down the screen: Begin resets the top and right column cursors, and each Take
 * call hands out a y then advances it.
 */
using UnityEngine;

namespace TogetherPlus;

internal static class Hud
{
    public const float Gap = 8f;
    private static float _top, _right;

    public static void Begin() { _top = 12f; _right = 10f; }

    // Compact mode shrinks panels AND text together (a lot of information in less space).
    public static float S => Plugin.CompactHud != null && Plugin.CompactHud.Value ? 0.8f : 1f;

    public static int F(int size) => Mathf.Max(9, Mathf.RoundToInt(size * S));

    public static float TopY => _top;
    public static float RightY => _right;

    /// <summary>
    /// After Begin, TakeTop(30) returns 12 and the next call starts at 50.
    /// </summary>
    public static float TakeTop(float h)
    {
        float y = _top;
        _top += h + Gap;
        return y;
    }

    public static float TakeRight(float h)
    {
        float y = _right;
        _right += h + Gap;
        return y;
    }
}
