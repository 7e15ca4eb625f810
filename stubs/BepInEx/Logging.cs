// Stand-in for BepInEx's logging (not BepInEx's code): a named log source whose lines go to the
// console (through the engine stand-in's Print) and to BepInEx/LogOutput.log.
using System;
using System.IO;
using System.Text;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Debug,
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        private void Log(LogLevel level, object data)
        {
            LogOutput.Write(level, SourceName, data);
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }

        public void LogWarning(object data) { Log(LogLevel.Warning, data); }

        public void LogInfo(object data) { Log(LogLevel.Info, data); }

        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }

    // The two listeners of an install: console and disk. As in BepInEx's default settings, Debug
    // lines are left out of both; set BEPINEX_LOG_DEBUG=1 to see them.
    internal static class LogOutput
    {
        private static readonly object Gate = new object();
        private static StreamWriter _file;
        private static string _filePath;
        private static readonly bool ShowDebug =
            Environment.GetEnvironmentVariable("BEPINEX_LOG_DEBUG") == "1";

        public static void Write(LogLevel level, string source, object data)
        {
            if (level == LogLevel.Debug && !ShowDebug) return;
            string line = string.Format("[{0,-7}:{1,10}] {2}", LevelName(level), source, data);
            lock (Gate)
            {
                UnityEngine.StandIn.Engine.Print(line);
                WriteFile(line);
            }
        }

        private static string LevelName(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Error: return "Error";
                case LogLevel.Warning: return "Warning";
                case LogLevel.Info: return "Info";
                case LogLevel.Debug: return "Debug";
                default: return level.ToString();
            }
        }

        // LogOutput.log starts fresh with each run and stays readable by others while open.
        private static void WriteFile(string line)
        {
            try
            {
                string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                if (_file == null || _filePath != path)
                {
                    if (_file != null) _file.Dispose();
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                    _file = new StreamWriter(fs, new UTF8Encoding(false)) { AutoFlush = true };
                    _filePath = path;
                }
                _file.WriteLine(line);
            }
            catch (IOException)
            {
                // A log that cannot be written must not break the game.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
