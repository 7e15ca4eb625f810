// Stand-in for the game's world-scene manager (not the game's code): MainSceneManager holds the
// desk camera (the customization preview camera) and the quit button that leaves the session.
using UnityEngine;
using UnityEngine.StandIn;

public class MainSceneManager : MonoSingleton<MainSceneManager>
{
    /// <summary>The camera that shows the player at the desk (the customization preview).</summary>
    public Camera DeskCamera;

    /// <summary>The quit button of the world's menu: leaves the session for the main menu.</summary>
    public void ButtonQuit()
    {
        Engine.Print("[notice] Leaving the world.");
        var mp = MonoSingleton<MultiplayerManager>.I;
        if (mp != null) mp.QuitSession();
        else StandInWorld.Exit();
    }
}
