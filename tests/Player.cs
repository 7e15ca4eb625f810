// The test side of the start: one player started through example/'s Program, as the README's start
// command does it, once for the whole run (the plug-in and its patches are static). Every test
// leaves the player as it found it: hosting "Test" in a world, menus and windows closed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TogetherPlus.Example;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TogetherPlus.Tests
{
    [CollectionDefinition("Player")]
    public class PlayerCollection : ICollectionFixture<Player> { }

    public class Player
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "tp-tests-" + Guid.NewGuid().ToString("N"));
        readonly StringBuilder _seen = new StringBuilder();
        public readonly string StartOutput;

        public Player()
        {
            Engine.Speed = 0f;
            Engine.Printed += l => { lock (_seen) _seen.AppendLine(l); };
            Program.Start("Alpha", Data, null);
            StartOutput = Take();
            // Tests start (and leave the player) in a world: hosting "Test", menus closed.
            Program.Do("!host Test");
            Take();
        }

        /// <summary>What was printed since the last call.</summary>
        public string Take()
        {
            lock (_seen) { string s = _seen.ToString(); _seen.Clear(); return s; }
        }

        /// <summary>Typed lines, one action each, as on the start's standard input; returns what they printed.</summary>
        public string Type(params string[] lines)
        {
            Take();
            foreach (string l in lines) Program.Do(l);
            return Take();
        }

        public string File(string relative) { return Path.Combine(Data, relative); }
    }
}
