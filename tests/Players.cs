// The test side of two players: the stand-in server and two instances of the start (example/),
// each its own process fed typed lines on standard input, as the README's start commands run them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TogetherPlus.Tests
{
    public sealed class Proc : IDisposable
    {
        readonly Process _p;
        readonly StringBuilder _out = new StringBuilder();
        int _mark;

        public Proc(string dll, string args, string dataDir, int port)
        {
            var si = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + args)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, WorkingDirectory = dataDir
            };
            si.Environment["STANDIN_SPEED"] = "0";
            si.Environment["STANDIN_HOSTS"] = Players.Hosts(port);
            Directory.CreateDirectory(dataDir);
            _p = Process.Start(si);
            _p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
            _p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
        }

        public string All { get { lock (_out) return _out.ToString(); } }

        /// <summary>Typed lines; what they print is looked for from here on.</summary>
        public Proc Type(params string[] lines)
        {
            lock (_out) _mark = _out.Length;
            foreach (string l in lines) _p.StandardInput.WriteLine(l);
            _p.StandardInput.Flush();
            return this;
        }

        /// <summary>Types the lines again and again until what they print matches (state that travels
        /// between players arrives a little later).</summary>
        public string Until(string pattern, params string[] lines)
        {
            var until = DateTime.UtcNow.AddSeconds(40);
            while (true)
            {
                try { return Type(lines).WaitFor(pattern, 2); }
                catch (Exception) when (DateTime.UtcNow < until) { }
            }
        }

        /// <summary>Waits until the output since the last Type matches; returns that output.</summary>
        public string WaitFor(string pattern, int seconds = 40)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                string since;
                lock (_out) since = _out.ToString(Math.Min(_mark, _out.Length), _out.Length - Math.Min(_mark, _out.Length));
                if (Regex.IsMatch(since, pattern)) return since;
                if (DateTime.UtcNow > until || _p.HasExited)
                    throw new Exception("no \"" + pattern + "\" in:\n" + since);
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            try { if (!_p.HasExited) _p.Kill(true); } catch { }
            _p.Dispose();
        }
    }

    /// <summary>The server, Alpha hosting "Test" and Beta joined to it.</summary>
    public sealed class Players : IDisposable
    {
        public readonly Proc Server, Alpha, Beta;
        public readonly string Data = Path.Combine(Path.GetTempPath(), "tp-2p-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;

        public Players()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Server = new Proc(Built("stubs/Server", "StandInServer"), "--port " + Port, Path.Combine(Data, "server"), Port);
            Server.WaitFor("listening");
            Alpha = Start("Alpha");
            Alpha.Type("!host Test").WaitFor("Hosting lobby");
            Beta = Start("Beta");
            Beta.Type("!join Test").WaitFor("Joined lobby");
        }

        /// <summary>A few seconds of running game for both players: the plug-in's control lines go only
        /// to the players its lobby scan (every 2 s) has found running it.</summary>
        public static void Settle() { Thread.Sleep(5000); }

        /// <summary>A player's start with its own data folder.</summary>
        public Proc Start(string name)
        {
            var p = new Proc(Built("example", "TogetherPlus.Example"),
                "--name " + name + " --data \"" + Path.Combine(Data, name) + "\" --server 127.0.0.1:" + Port, Data, Port);
            p.WaitFor("loaded with");
            return p;
        }

        internal static string Hosts(int port)
        {
            string at = "=127.0.0.1:" + port;
            return "togetherplus.bravitro.de" + at + ";discord.com" + at + ";thunderstore.io" + at + ";mod-site.example" + at;
        }

        static string Built(string project, string assembly)
        {
            // tests/bin/<Configuration>/<framework>/ -> the same folders of the project.
            var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string root = here.Parent.Parent.Parent.Parent.FullName;
            return Path.Combine(root, project, "bin", here.Parent.Name, here.Name, assembly + ".dll");
        }

        public void Dispose()
        {
            foreach (var p in new[] { Beta, Alpha, Server }) p?.Dispose();
        }
    }
}
