// Stand-in for UnityEngine.SceneManagement (not Unity's code): one current scene by name; loading another destroys
// every object not kept with DontDestroyOnLoad and raises sceneLoaded.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        internal int m_Handle;
        internal string m_Name;
        internal int m_BuildIndex;

        public string name => m_Name;
        public int buildIndex => m_BuildIndex;
        public int handle => m_Handle;

        public bool IsValid() => m_Handle != 0;

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public override bool Equals(object o) => o is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        static Scene s_Active = new Scene { m_Handle = 1, m_Name = "Boot", m_BuildIndex = 0 };
        static int s_NextHandle = 2;
        static string s_Pending;
        static AsyncOperation s_PendingOp;

        internal static readonly Scene DontDestroyScene = new Scene { m_Handle = -1, m_Name = "DontDestroyOnLoad", m_BuildIndex = -1 };

        // Build order of the scene names, for loading by index (the game sets it).
        public static readonly List<string> BuildScenes = new List<string>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        // Raised while a scene loads, after the old objects are gone and before sceneLoaded: the game builds the
        // new scene's objects here.
        public static event Action<string> StandInBuildScene;

        public static Scene GetActiveScene() => s_Active;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            s_Pending = sceneName;
        }

        public static void LoadScene(int buildIndex)
        {
            LoadScene(buildIndex >= 0 && buildIndex < BuildScenes.Count ? BuildScenes[buildIndex] : "Scene" + buildIndex);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            s_Pending = sceneName;
            s_PendingOp = new AsyncOperation();
            return s_PendingOp;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName);

        internal static void ApplyPendingLoad()
        {
            if (s_Pending == null)
            {
                return;
            }
            string n = s_Pending;
            AsyncOperation op = s_PendingOp;
            s_Pending = null;
            s_PendingOp = null;
            Switch(n);
            op?.MarkDone();
        }

        static void Switch(string sceneName)
        {
            Scene old = s_Active;
            foreach (GameObject go in Registry.Roots())
            {
                if (!go.m_DontDestroy)
                {
                    Lifecycle.DestroyNow(go);
                }
            }
            Raise(() => sceneUnloaded?.Invoke(old));
            s_Active = new Scene { m_Handle = s_NextHandle++, m_Name = sceneName, m_BuildIndex = Math.Max(0, BuildScenes.IndexOf(sceneName)) };
            Raise(() => activeSceneChanged?.Invoke(old, s_Active));
            Raise(() => StandInBuildScene?.Invoke(sceneName));
            Raise(() => sceneLoaded?.Invoke(s_Active, LoadSceneMode.Single));
        }

        static void Raise(Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
    }
}
