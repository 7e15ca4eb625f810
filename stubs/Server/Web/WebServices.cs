// Stand-in for the web services the plug-in calls (not any vendor's code): one entry point that
// reads the web options, loads the services and sends each HTTP request to the right one by its
// Host header (as STANDIN_HOSTS keeps it) or, for direct calls to 127.0.0.1, by its path.
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn.Web
{
    public static class WebServices
    {
        public const string Usage =
            "  --data <folder>      keep the mailbox and webhook posts in JSON files there (default: memory only)\n"
            + "  --packages <file>    package site data (default: Web/packages.json next to the server)\n"
            + "  host names to map with STANDIN_HOSTS: " + HostNames;

        /// <summary>The host names the plug-in names; each maps to this server.</summary>
        public const string HostNames = "togetherplus.bravitro.de, discord.com, thunderstore.io, mod-site.example";

        private static Mailbox _mailbox;
        private static Webhooks _webhooks;
        private static PackageSite _packages;

        /// <summary>Reads --data and --packages from the server's arguments and maps the routes.</summary>
        public static void Register(string[] args)
        {
            string data = null, packages = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--packages") packages = args[i + 1];
            }
            if (data != null) Directory.CreateDirectory(data);

            _mailbox = new Mailbox(data == null ? null : Path.Combine(data, "mailbox.json"));
            _webhooks = new Webhooks(data == null ? null : Path.Combine(data, "webhooks.json"));
            _packages = new PackageSite(packages != null ? Path.GetFullPath(packages) : FindFile("packages.json"), FindFile("changelog"));

            Http.Map("*", "/", Dispatch);
            Program.Log("web stand-ins: mailbox, Discord webhooks, package site, changelog"
                + (data != null ? " (data in " + Path.GetFullPath(data) + ")" : " (in memory)")
                + "; packages from " + (_packages.File ?? "(none)"));
        }

        private static HttpResponse Dispatch(HttpRequest req)
        {
            string host = req.Host;
            int colon = host.LastIndexOf(':');
            if (colon > 0) host = host.Substring(0, colon);
            host = host.ToLowerInvariant();

            if (host == "discord.com" || host.EndsWith(".discord.com") || host == "discordapp.com" || host.EndsWith(".discordapp.com"))
                return _webhooks.Handle(req);
            if (host == "thunderstore.io")
                return _packages.HandlePackage(req);
            if (host == "mod-site.example")
                return _packages.HandleChangelog(req);

            // A direct call (127.0.0.1 or a mailbox host): told apart by the path.
            if (req.Path.StartsWith("/api/webhooks/", StringComparison.Ordinal)) return _webhooks.Handle(req);
            if (req.Path.StartsWith("/api/experimental/package/", StringComparison.Ordinal)) return _packages.HandlePackage(req);
            if (req.Path.StartsWith("/api/changelog/", StringComparison.Ordinal)) return _packages.HandleChangelog(req);
            return _mailbox.Handle(req);
        }

        /// <summary>
        /// A file or folder under Web/: next to the server's build output, or in the project
        /// folder that `dotnet run` builds from (a few levels above it).
        /// </summary>
        public static string FindFile(string name)
        {
            string dir = AppContext.BaseDirectory;
            for (int up = 0; up < 6 && dir != null; up++)
            {
                string p = Path.Combine(dir, "Web", name);
                if (File.Exists(p) || Directory.Exists(p)) return p;
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return null;
        }

        // ---------------------------------------------------------------- small helpers

        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            IncludeFields = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>The request body as a JSON object, or null when it is not one.</summary>
        public static JsonObject BodyObject(HttpRequest req)
        {
            try { return JsonNode.Parse(req.BodyText) as JsonObject; }
            catch (JsonException) { return null; }
        }

        /// <summary>A string member (a number is given as its text), or null.</summary>
        public static string Str(JsonObject o, string key)
        {
            if (o == null || !o.TryGetPropertyValue(key, out JsonNode n) || n == null) return null;
            if (n is JsonValue v)
            {
                if (v.TryGetValue(out string s)) return s;
                if (v.TryGetValue(out long l)) return l.ToString();
                if (v.TryGetValue(out bool b)) return b ? "true" : "false";
            }
            return null;
        }

        public static long Num(JsonObject o, string key, long fallback)
        {
            string s = Str(o, key);
            return s != null && long.TryParse(s, out long v) ? v : fallback;
        }

        public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static T Load<T>(string file) where T : class, new()
        {
            if (file == null || !File.Exists(file)) return new T();
            try { return JsonSerializer.Deserialize<T>(File.ReadAllText(file), JsonOptions) ?? new T(); }
            catch (Exception e)
            {
                Program.Log("cannot read " + file + " (" + e.Message + "), starting empty");
                return new T();
            }
        }

        /// <summary>Writes the state through a temporary file, so a crash never leaves half a file.</summary>
        public static void Save<T>(string file, T state)
        {
            if (file == null) return;
            try
            {
                string tmp = file + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(state, JsonOptions));
                File.Move(tmp, file, true);
            }
            catch (Exception e) { Program.Log("cannot write " + file + ": " + e.Message); }
        }

        public static string Quote(string s) => JsonSerializer.Serialize(s ?? string.Empty, JsonOptions);

        /// <summary>Text that goes into a tab-separated line: no tabs or line breaks.</summary>
        public static string Cell(string s) => (s ?? string.Empty).Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");

        public static readonly Random Rng = new Random();

        private const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>Random letters and digits without the look-alikes I, O, 0 and 1.</summary>
        public static string RandomCode(int length)
        {
            var c = new char[length];
            lock (Rng) for (int i = 0; i < length; i++) c[i] = CodeChars[Rng.Next(CodeChars.Length)];
            return new string(c);
        }
    }
}
