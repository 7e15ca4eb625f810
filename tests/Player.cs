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
            // A first start asks a few seconds in: What's new, the mailbox question, in December the advent card.
            foreach (string l in new[] { "!wait 8", "!click Got it", "!click Disable 2", "!wait 22", "!click Later", "!mouse 960 540" }) Program.Do(l);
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

        /// <summary>Back where the shared player stands: the body at the origin facing +z, the camera behind it at 6 m, the mouse in the middle.</summary>
        public void Home()
        {
            var body = StandInWorld.LocalPlayer.transform;
            body.position = UnityEngine.Vector3.zero;
            body.rotation = UnityEngine.Quaternion.identity;
            var movement = body.GetComponent<PlayerMovementController>();
            var hidden = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            typeof(PlayerMovementController).GetField("CameraYaw", hidden).SetValue(movement, 0f);
            typeof(PlayerMovementController).GetField("CameraDistance", hidden).SetValue(movement, 6f);
            Type("!mouse 960 540", "!wait 0.2");
        }

        public string File(string relative) { return Path.Combine(Data, relative); }
    }
}
