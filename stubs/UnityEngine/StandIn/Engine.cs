// Stand-in frame runner (not Unity's code): runs the MonoBehaviour calls frame by frame on a simulated clock and
// prints everything the player would see or hear.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        public const float FrameTime = 1f / 30f;

        static readonly object s_PrintLock = new object();
        static bool s_InFrame;
        static bool s_Quitting;
        static string s_DataPath;

        // Every printed line also goes to these listeners (for a host that wants to capture output).
        public static event Action<string> Printed;

        // Simulated seconds per real second while Run paces itself; 0 runs frames as fast as possible.
        // Starts from the environment variable STANDIN_SPEED (default 1 = real time).
        public static float Speed { get; set; } = ReadSpeed();

        public static bool QuitRequested { get; private set; }

        static float ReadSpeed()
        {
            string s = Environment.GetEnvironmentVariable("STANDIN_SPEED");
            return float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) && v >= 0f ? v : 1f;
        }

        public static string DataPath
        {
            get
            {
                if (s_DataPath == null)
                {
                    s_DataPath = Path.Combine(Directory.GetCurrentDirectory(), "data");
                }
                Directory.CreateDirectory(s_DataPath);
                return s_DataPath;
            }
            set { s_DataPath = value; }
        }

        // The clipboard (GUIUtility.systemCopyBuffer keeps its text here).
        public static string Clipboard
        {
            get { return s_Clipboard; }
            set
            {
                s_Clipboard = value ?? "";
                Print("[clipboard] " + s_Clipboard);
            }
        }

        static string s_Clipboard = "";

        public static void Print(string line)
        {
            lock (s_PrintLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
            Printed?.Invoke(line);
        }

        // One frame: Start, Update, coroutines, LateUpdate, the IMGUI pass, end-of-frame coroutines, destruction.
        public static void Frame()
        {
            if (s_InFrame)
            {
                return;
            }
            s_InFrame = true;
            try
            {
                Time.Advance(FrameTime);
                SceneManager.ApplyPendingLoad();
                Coroutines.PollOperations();
                TypedInput.BeginFrame();

                StartPending();
                Lifecycle.RunInvokes();
                CallAll("Update");
                Coroutines.Tick(false);
                StartPending();
                CallAll("LateUpdate");
                StartPending();
                Guard(Imgui.BeginPass);
                CallAll("OnGUI");
                Guard(Imgui.EndPass);
                Coroutines.Tick(true);
                Lifecycle.ProcessDestroyQueue();
            }
            finally
            {
                s_InFrame = false;
            }
        }

        // Start runs once, before a behaviour's first Update, LateUpdate or OnGUI.
        static void StartPending()
        {
            foreach (MonoBehaviour mb in Lifecycle.Behaviours.ToArray())
            {
                if (!mb.m_Started && mb.m_Awoken && mb.isActiveAndEnabled)
                {
                    mb.m_Started = true;
                    Messages.Call(mb, "Start");
                }
            }
        }

        static void CallAll(string message)
        {
            foreach (MonoBehaviour mb in Lifecycle.Behaviours.ToArray())
            {
                if (mb.m_Started && mb.isActiveAndEnabled)
                {
                    Messages.Call(mb, message);
                }
            }
        }

        static void Guard(Action a)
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

        // Runs frames for that much simulated time, paced to the wall clock by Speed.
        public static void Run(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameTime));
            Stopwatch sw = Stopwatch.StartNew();
            for (int i = 1; i <= frames && !QuitRequested; i++)
            {
                Frame();
                if (Speed > 0f)
                {
                    double dueMs = i * FrameTime * 1000.0 / Speed;
                    double wait = dueMs - sw.Elapsed.TotalMilliseconds;
                    if (wait > 1.0)
                    {
                        Thread.Sleep((int)wait);
                    }
                }
            }
        }

        // OnApplicationQuit on every behaviour, then Application.quitting.
        public static void Quit()
        {
            if (s_Quitting)
            {
                return;
            }
            s_Quitting = true;
            QuitRequested = true;
            foreach (MonoBehaviour mb in Lifecycle.Behaviours.ToArray())
            {
                if (!mb.m_Destroyed)
                {
                    Messages.Call(mb, "OnApplicationQuit");
                }
            }
            Application.RaiseQuitting();
        }

        // The scene's root objects and their children, with components and positions.
        public static string DumpScene()
        {
            StringBuilder sb = new StringBuilder();
            List<GameObject> roots = Registry.Roots();
            sb.Append("Scene: ").Append(SceneManager.GetActiveScene().name).Append('\n');
            foreach (GameObject go in roots)
            {
                if (!go.m_DontDestroy)
                {
                    DumpObject(sb, go, 1);
                }
            }
            sb.Append("DontDestroyOnLoad:\n");
            foreach (GameObject go in roots)
            {
                if (go.m_DontDestroy)
                {
                    DumpObject(sb, go, 1);
                }
            }
            return sb.ToString().TrimEnd('\n');
        }

        static void DumpObject(StringBuilder sb, GameObject go, int depth)
        {
            if ((go.hideFlags & HideFlags.HideInHierarchy) != 0)
            {
                return;
            }
            sb.Append(' ', depth * 2).Append("- ").Append(go.name);
            if (!go.m_ActiveSelf)
            {
                sb.Append(" (inactive)");
            }
            sb.Append(" @").Append(go.m_Transform.position.ToString());
            sb.Append(" [");
            bool first = true;
            foreach (Component c in go.m_Components)
            {
                if (!first)
                {
                    sb.Append(", ");
                }
                first = false;
                sb.Append(c.GetType().Name);
                // Text components (uGUI, TextMesh Pro) show their text, as a player reads it.
                if (c.GetType().GetProperty("text", typeof(string)) is System.Reflection.PropertyInfo tp)
                {
                    sb.Append(" \"").Append(tp.GetValue(c)).Append('"');
                }
                if (c is Behaviour b && !b.m_Enabled)
                {
                    sb.Append(" (disabled)");
                }
            }
            sb.Append("]\n");
            foreach (Transform t in go.m_Transform.m_Children)
            {
                DumpObject(sb, t.gameObject, depth + 1);
            }
        }
    }
}
