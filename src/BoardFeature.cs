/*
 * Harmony patches on DrawingManager and QuadPainterGPU that treat colors at or past
 * BoardFeature.BaseCount as free extras. These colors report having chalk, skip chalk reduction
 * and resolve to item index 0. They are also remapped to the nearest base color just before
 * GetQuadImage runs. A negative BaseCount turns all of this off, and a zero BaseCount also skips
 * the remap.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TogetherPlus
{
    // colors past the baseline always count as having chalk
    [HarmonyPatch(typeof(DrawingManager), nameof(DrawingManager.IsHaveChalk))]
    static class BoardHaveChalkPatch
    {
        static void Postfix(DrawingManager __instance, ref bool __result)
        {
            if (BoardFeature.BaseCount >= 0 && __instance.ChalkIndex >= BoardFeature.BaseCount) __result = true;
        }
    }

    [HarmonyPatch(typeof(DrawingManager), nameof(DrawingManager.ReduceChalk))]
    static class BoardReducePatch
    {
        /// <summary>
        /// Returning false skips the original ReduceChalk, so extra colors never spend chalk.
        /// </summary>
        static bool Prefix(DrawingManager __instance) { return BoardFeature.BaseCount < 0 || __instance.ChalkIndex < BoardFeature.BaseCount; }
    }
    [HarmonyPatch(typeof(DrawingManager), nameof(DrawingManager.ChalkIndexToItemType))]
    static class BoardItemPatch
    {
        /// <summary>
        /// Rewriting the argument before the original runs makes every extra color use index 0's
        /// item type.
        /// </summary>
        static void Prefix(ref int index) { if (BoardFeature.BaseCount >= 0 && index >= BoardFeature.BaseCount) index = 0; }
    }

    // before the image is serialized, colors past the baseline are swapped for the nearest base color
    [HarmonyPatch(typeof(QuadPainterGPU), nameof(QuadPainterGPU.GetQuadImage))]
    static class BoardSyncPatch
    {
        static void Prefix(ref IntList[] paintedColors)
        {
            try
            {
                int baseCount = BoardFeature.BaseCount;
                if (baseCount <= 0 || paintedColors == null) return;
                bool hit = false;
                foreach (IntList li in paintedColors)
                {
                    if (li.Ints == null) continue;
                    // Painted values are one-based, so with BaseCount 8 the value 9 is the first
                    // extra color.
                    foreach (int v in li.Ints) if (v - 1 >= baseCount) { hit = true; break; }
                    if (hit) break;
                }
                if (!hit) return;
                // A fresh array is built and the ref parameter is repointed to it, leaving the
                // incoming lists unmodified.
                IntList[] list = new IntList[paintedColors.Length];
                for (int i = 0; i < paintedColors.Length; i++)
                {
                    List<int> li = paintedColors[i].Ints;
                    if (li == null) { list[i] = paintedColors[i]; continue; }
                    List<int> fixedLi = new List<int>(li.Count);
                    // The value is shifted to zero-based for NearestBase, then shifted back.
                    foreach (int v in li) fixedLi.Add((v - 1 < baseCount) ? v : BoardTools.NearestBase(v - 1) + 1);
                    list[i] = new IntList() { Ints = fixedLi };
                }
                paintedColors = list;
            }
            catch (Exception e) { Plugin.Log.LogDebug("Board sync: " + e.Message); }
        }
    }
}
