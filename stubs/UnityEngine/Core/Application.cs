// Stand-in for UnityEngine.Application (not Unity's code): data folders per instance, URLs opened and quitting,
// all shown through the engine's output.
using System;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Application
    {
        public static string persistentDataPath => Engine.DataPath;

        public static string version => "1.0.0";

        public static string unityVersion => "2022.3.0f1";

        public static bool isPlaying => true;

        public static bool isFocused { get; internal set; } = true;

        public static event Action quitting;

        public static void OpenURL(string url) => Engine.Print("[url] " + url);

        public static void Quit() => Engine.Quit();

        internal static void RaiseQuitting()
        {
            try
            {
                quitting?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
    }
}
