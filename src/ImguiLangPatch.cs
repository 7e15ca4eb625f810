/*
 * Patches every public static GUI and GUILayout overload named Label, Button, Toggle, Box,
 * RepeatButton or Window that has a string parameter named text. TargetMethods picks those
 * overloads by reflection, and the shared Prefix swaps the argument for L.T's result before the
 * original call runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TogetherPlus
{
    // Every IMGUI call that goes through a string runs the string through the
    // translation table first.
    [HarmonyPatch]
    internal static class ImguiLangPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            HashSet<string> names = new HashSet<string>
            {
                "Label", "Button", "Toggle", "Box", "RepeatButton", "Window"
            };
            foreach (Type t in new[] { typeof(GUI), typeof(GUILayout) })
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (!names.Contains(m.Name) || m.IsGenericMethod) continue;
                ParameterInfo[] pp = m.GetParameters();
                // Overloads that take a GUIContent or an image have no string text parameter and
                // stay unpatched.
                bool hasText = false;
                foreach (ParameterInfo p in pp)
                    if (p.Name == "text" && p.ParameterType == typeof(string)) hasText = true;
                if (hasText) yield return m;
            }
        }

        /// <summary>
        /// Because text is passed by ref, the replaced string is what the original GUI method
        /// receives; null, empty or non-German calls pass through unchanged.
        /// </summary>
        static void Prefix(ref string text)
        {
            if (text == null || text.Length == 0 || !L.German) return;
            text = L.T(text);
        }
    }
}
