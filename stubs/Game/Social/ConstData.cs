// Stand-in for the game's ConstData (not the game's code): the game's fixed values; the plug-in's
// report reads the game version.
public static class ConstData
{
    /// <summary>The version of the stand-in game.</summary>
    public static string Version = "1.0.0-standin";
}
