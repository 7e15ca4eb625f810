/*
 * Describes one command: its names, help text, an action run with an argument array, and a
 * completion source.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TogetherPlus
{
    internal sealed class Command
    {
        public string Name;
        public string[] Aliases = new string[0];
        public string Usage;
        public string Description;
        public Action<string[]> Run;
        public Func<string[], IEnumerable<string>> Complete;
    }
}
