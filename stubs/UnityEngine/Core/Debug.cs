// Stand-in for UnityEngine.Debug (not Unity's code): log lines printed through the engine's output ("[log] ...").
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Engine.Print("[log] " + message);

        public static void Log(object message, Object context) => Log(message);

        public static void LogWarning(object message) => Engine.Print("[warning] " + message);

        public static void LogWarning(object message, Object context) => LogWarning(message);

        public static void LogError(object message) => Engine.Print("[error] " + message);

        public static void LogError(object message, Object context) => LogError(message);

        // The exception's type and message, then its innermost few stack frames.
        public static void LogException(Exception exception)
        {
            if (exception == null)
            {
                return;
            }
            Engine.Print("[error] " + exception.GetType().FullName + ": " + exception.Message);
            string st = exception.StackTrace;
            if (st == null)
            {
                return;
            }
            string[] lines = st.Split('\n');
            for (int i = 0; i < lines.Length && i < 4; i++)
            {
                Engine.Print("[error]   " + lines[i].Trim());
            }
        }

        public static void LogException(Exception exception, Object context) => LogException(exception);
    }
}
