using System.IO;
using Xunit;

namespace TogetherPlus.Tests
{
    [Collection("Player")]
    public class StartTests
    {
        readonly Player _p;
        public StartTests(Player p) { _p = p; }

        [Fact]
        public void PluginLoadsWithItsFeaturesAndSettingsFile()
        {
            Assert.Matches(@"TogetherPlus 1\.5\.3 loaded with \d+ features", _p.StartOutput);
            string cfg = _p.File("game/BepInEx/TogetherPlus/TogetherPlus-settings.cfg.tpdata");
            Assert.True(File.Exists(cfg), cfg);
            Assert.Contains("[01 General]", File.ReadAllText(cfg));
        }
    }
}
