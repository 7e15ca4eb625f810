// The start (stands in for the game's process with BepInEx loading the plug-in; not BepInEx's
// code): sets BepInEx's paths and the persistent data path for this player, creates the plug-in's
// GameObject and component as the chainloader does, boots the stand-in game, and runs frames
// while it takes typed lines from standard input, one action each.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.StandIn;

namespace TogetherPlus.Example
{
    public static class Program
    {
        // Simulated time run after each typed action, so the game answers before the next one.
        const float AfterAction = 0.3f;

        static GameObject _manager;

        public static int Main(string[] args)
        {
            string name = "Alpha", data = null, server = null;
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--name": name = next ?? name; i++; break;
                    case "--data": data = next; i++; break;
                    case "--server": server = next; i++; break;
                    case "-h":
                    case "--help":
                        Console.WriteLine("usage: Example [--name <player>] [--data <folder>] [--server <host:port>]");
                        return 0;
                    default:
                        Console.Error.WriteLine("unknown argument: " + args[i]);
                        return 2;
                }
            }
            data = Path.GetFullPath(data ?? Path.Combine("run", name));

            Start(name, data, server);
            RunInput();
            Stop();
            return 0;
        }

        /// <summary>Everything up to the running plug-in: paths, link, game, plug-in.</summary>
        public static void Start(string name, string data, string server)
        {
            Paths.SetRoot(Path.Combine(data, "game"));
            Engine.DataPath = Path.Combine(data, "persistent");
            Directory.CreateDirectory(Engine.DataPath);
            Engine.Print("[start] " + name + " (data " + data + ", " + (string.IsNullOrEmpty(server) ? "offline" : "server " + server) + ")");

            Steamworks.StandInLink.Connect(server, name);

            // The chainloader, before the game loads its save: one manager object that survives
            // scene loads, the plug-in's info recorded from its [BepInPlugin], then the component
            // (its Awake runs here).
            _manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(_manager);
            Chainloader.Register(typeof(Plugin));
            _manager.AddComponent<Plugin>();
            StandInGame.Boot();
            Engine.Run(0.5f);
        }

        /// <summary>Reads standard input until !quit or its end. While no line is waiting the
        /// game keeps running frames on its own.</summary>
        static void RunInput()
        {
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string l;
                while ((l = Console.In.ReadLine()) != null) lines.Add(l);
                lines.CompleteAdding();
            }) { IsBackground = true, Name = "stdin" };
            reader.Start();

            while (!Engine.QuitRequested)
            {
                string line;
                if (lines.TryTake(out line, (int)(Engine.FrameTime * 1000f)))
                {
                    if (!Do(line)) break;
                }
                else if (lines.IsCompleted)
                {
                    break;
                }
                else
                {
                    Engine.Frame();
                }
            }
        }

        /// <summary>One typed line; false when it asks to quit.</summary>
        public static bool Do(string line)
        {
            line = line.TrimEnd('\r');
            if (line.Trim().Length == 0) return true;
            if (!line.StartsWith("!"))
            {
                StandInGame.Type(line);
                Engine.Run(AfterAction);
                return true;
            }
            string[] w = line.Substring(1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string cmd = w.Length > 0 ? w[0].ToLowerInvariant() : string.Empty;
            string rest = w.Length > 0 ? line.Substring(1).TrimStart().Substring(w[0].Length).Trim() : string.Empty;
            try
            {
                switch (cmd)
                {
                    case "quit":
                        return false;
                    case "key":
                        KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), w[1], true);
                        float held = w.Length > 2 ? Num(w[2]) : 0.1f;
                        TypedInput.PressKey(key, held);
                        Engine.Run(Math.Max(held, 0f) + AfterAction);
                        break;
                    case "hold":
                        // Holds a key while the next lines run (e.g. Shift during !scroll or !key E).
                        TypedInput.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true), Num(w[2]));
                        break;
                    case "mouse":
                        TypedInput.SetMouse(Num(w[1]), Num(w[2]));
                        Engine.Run(AfterAction);
                        break;
                    case "clickat":
                        // The pointer rests on the spot a moment before it presses, as a real mouse does.
                        TypedInput.SetMouse(Num(w[1]), Num(w[2]));
                        Engine.Run(0.1f);
                        TypedInput.ClickAt(Num(w[1]), Num(w[2]));
                        Engine.Run(AfterAction);
                        break;
                    case "scroll":
                        TypedInput.Scroll(Num(w[1]), w.Length > 2 ? Num(w[2]) : 0f);
                        Engine.Run(AfterAction);
                        break;
                    case "click":
                        Click(rest);
                        break;
                    case "field":
                        int n = int.Parse(w[1], CultureInfo.InvariantCulture);
                        string text = rest.Substring(w[1].Length).TrimStart();
                        if (!Imgui.Field(n, text)) Engine.Print("[start] no text field " + n);
                        Engine.Run(AfterAction);
                        break;
                    case "type":
                        StandInGame.Type(rest, false);
                        Engine.Run(AfterAction);
                        break;
                    case "talk":
                        PlayerVoiceController.Talk(Num(w[1]));
                        Engine.Run(AfterAction);
                        break;
                    case "wait":
                        Engine.Run(w.Length > 1 ? Num(w[1]) : 1f);
                        break;
                    case "screen":
                        Engine.Print(Imgui.LastPass ?? string.Empty);
                        break;
                    case "chat":
                        Engine.Print(StandInGame.ChatText() ?? string.Empty);
                        break;
                    case "scene":
                        Engine.Print(Engine.DumpScene());
                        break;
                    case "host":
                        StandInGame.Host(rest);
                        Engine.Run(AfterAction);
                        break;
                    case "lobbies":
                        Engine.Print(StandInGame.Lobbies() ?? string.Empty);
                        break;
                    case "join":
                        StandInGame.Join(rest);
                        Engine.Run(AfterAction);
                        break;
                    case "leave":
                        StandInGame.Leave();
                        Engine.Run(AfterAction);
                        break;
                    default:
                        Engine.Print("[start] unknown command: " + line);
                        break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException)
            {
                Engine.Print("[start] cannot read \"" + line + "\": " + e.Message);
            }
            return true;
        }

        // "!click <text> [n]": a trailing number picks the n-th matching control.
        static void Click(string rest)
        {
            string text = rest;
            int n = 1;
            int sp = rest.LastIndexOf(' ');
            if (sp > 0 && int.TryParse(rest.Substring(sp + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            {
                text = rest.Substring(0, sp).TrimEnd();
                n = parsed;
            }
            if (!Imgui.Click(text, n)) Engine.Print("[start] nothing to click: " + text);
            Engine.Run(AfterAction);
        }

        static float Num(string s)
        {
            return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>Quitting the game: OnApplicationQuit everywhere, then the plug-in's object is
        /// destroyed (OnDestroy runs in the frame that follows).</summary>
        public static void Stop()
        {
            Engine.Quit();
            if (_manager != null) UnityEngine.Object.Destroy(_manager);
            Engine.Frame();
            Console.Out.Flush();
        }
    }
}
