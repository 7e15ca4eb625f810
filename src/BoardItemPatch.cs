using System;
using System.Collections.Generic;
using HarmonyLib;

namespace TogetherPlus
{
    // Chalk-index to item mapping: indices at or above the base palette count map to
    // slot 0 so extended colours still resolve to an item.
    [HarmonyPatch(typeof(DrawingManager), "ChalkIndexToItemType")]
    internal static class BoardItemPatch
    {
        private static void Prefix(ref int index)
        {
            if (BoardFeature.BaseCount >= 0 && index >= BoardFeature.BaseCount) index = 0;
        }
    }

    // Board receive side: before the painted colour indices are decoded into an image,
    // any index beyond the base palette is replaced by the nearest base entry;
    // plain palette indices pass through untouched.
    [HarmonyPatch(typeof(QuadPainterGPU), "GetQuadImage")]
    internal static class BoardSyncPatch
    {
        private static void Prefix(ref IntList[] paintedColors)
        {
            try
            {
                int oursCount = BoardFeature.BaseCount;
                if (oursCount <= 0 || paintedColors == null) return;

                // Fast path: nothing beyond the base palette — leave it untouched.
                bool any = false;
                foreach (var l in paintedColors)
                {
                    if (l.Ints == null) continue;
                    foreach (var v in l.Ints)
                    {
                        if (v - 1 >= oursCount) { any = true; break; }
                    }
                    if (any) break;
                }
                if (!any) return;

                int n = paintedColors.Length;
                var arr = new IntList[n];
                for (int i = 0; i < n; i++)
                {
                    var ints = paintedColors[i].Ints;
                    if (ints == null) { arr[i] = paintedColors[i]; continue; }
                    var outList = new List<int>(ints.Count);
                    foreach (int raw in ints)
                    {
                        int idx = raw - 1;
                        outList.Add(idx >= oursCount ? BoardTools.NearestBase(idx) + 1 : raw);
                    }
                    arr[i] = new IntList { Ints = outList };
                }
                paintedColors = arr;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Board sync: " + e.Message);
            }
        }
    }
}
