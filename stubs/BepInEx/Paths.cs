// Stand-in for BepInEx's Paths (not BepInEx's code): the folders of one game install, settable
// per running instance so two players on one machine keep their own BepInEx folder.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        static Paths()
        {
            // Until the start sets a root, the current folder plays the game folder.
            Assign(Directory.GetCurrentDirectory());
        }

        /// <summary>The game's folder (the one holding the BepInEx folder).</summary>
        public static string GameRootPath { get; private set; }

        public static string BepInExRootPath { get; private set; }

        public static string ConfigPath { get; private set; }

        public static string PluginPath { get; private set; }

        /// <summary>Points every path at a new game folder (root/BepInEx, root/BepInEx/config,
        /// root/BepInEx/plugins) and creates those folders, as an install has them.</summary>
        public static void SetRoot(string gameRoot)
        {
            Assign(gameRoot);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }

        private static void Assign(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
