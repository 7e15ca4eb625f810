// Stand-in for the package site's API and the mod site's changelog API (not their code):
// GET /api/experimental/package/{owner}/{name}/ answers the package with its newest version under
// "latest", from the data file (Web/packages.json or --packages, read on every request);
// GET /api/changelog/{version}.txt answers the text in Web/changelog/{version}.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIn.Web
{
    internal sealed class PackageSite
    {
        public readonly string File;
        private readonly string _changelogDir;

        private static readonly Regex PackageRx = new Regex(@"^/api/experimental/package/([^/]+)/([^/]+)/?$");
        private static readonly Regex ChangelogRx = new Regex(@"^/api/changelog/(\d+(?:\.\d+){1,3})(?:\.txt)?/?$");
        private static readonly JsonSerializerOptions Compact = new JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        public PackageSite(string packagesFile, string changelogDir)
        {
            File = packagesFile;
            _changelogDir = changelogDir;
        }

        private static HttpResponse NotFound() => HttpResponse.Json(404, "{\"detail\":\"Not found.\"}");

        public HttpResponse HandlePackage(HttpRequest req)
        {
            if (req.Method != "GET" && req.Method != "HEAD") return HttpResponse.Json(405, "{\"detail\":\"Method not allowed.\"}");
            Match m = PackageRx.Match(req.Path);
            if (!m.Success) return NotFound();
            string owner = Uri.UnescapeDataString(m.Groups[1].Value), name = Uri.UnescapeDataString(m.Groups[2].Value);

            JsonArray packages;
            try
            {
                packages = (JsonNode.Parse(System.IO.File.ReadAllText(File))?["packages"] as JsonArray) ?? new JsonArray();
            }
            catch (Exception e)
            {
                return HttpResponse.Json(500, "{\"detail\":" + WebServices.Quote("package data unreadable: " + e.Message) + "}");
            }

            JsonObject p = packages.OfType<JsonObject>().FirstOrDefault(x =>
                string.Equals(WebServices.Str(x, "owner"), owner, StringComparison.OrdinalIgnoreCase)
                && string.Equals(WebServices.Str(x, "name"), name, StringComparison.OrdinalIgnoreCase));
            if (p == null) return NotFound();
            List<string> versions = (p["versions"] as JsonArray)?.Select(v => v?.ToString()).Where(v => !string.IsNullOrEmpty(v)).ToList();
            if (versions == null || versions.Count == 0) return NotFound();
            string latest = versions.OrderByDescending(Key).First();

            string ns = WebServices.Str(p, "owner"), nm = WebServices.Str(p, "name");
            string date = WebServices.Str(p, "date") ?? "2025-01-01T00:00:00Z";
            var o = new JsonObject
            {
                ["namespace"] = ns,
                ["name"] = nm,
                ["full_name"] = ns + "-" + nm,
                ["owner"] = ns,
                ["package_url"] = "https://thunderstore.io/package/" + ns + "/" + nm + "/",
                ["date_created"] = date,
                ["date_updated"] = date,
                ["rating_score"] = 0,
                ["is_pinned"] = false,
                ["is_deprecated"] = false,
                ["total_downloads"] = 0,
                ["latest"] = new JsonObject
                {
                    ["namespace"] = ns,
                    ["name"] = nm,
                    ["version_number"] = latest,
                    ["full_name"] = ns + "-" + nm + "-" + latest,
                    ["description"] = WebServices.Str(p, "description") ?? string.Empty,
                    ["dependencies"] = new JsonArray(),
                    ["download_url"] = "https://thunderstore.io/package/download/" + ns + "/" + nm + "/" + latest + "/",
                    ["downloads"] = 0,
                    ["date_created"] = date,
                    ["website_url"] = WebServices.Str(p, "website") ?? string.Empty,
                    ["is_active"] = true,
                },
                ["community_listings"] = new JsonArray(),
            };
            return HttpResponse.Json(200, o.ToJsonString(Compact));
        }

        /// <summary>"1.10.0" sorts above "1.9.2"; a part that is not a number counts as -1.</summary>
        private static string Key(string version)
        {
            return string.Join(".", version.Split('.').Select(s => int.TryParse(s, out int n) ? n.ToString("D9") : "-"));
        }

        public HttpResponse HandleChangelog(HttpRequest req)
        {
            if (req.Method != "GET" && req.Method != "HEAD") return HttpResponse.Text(405, "method not allowed");
            Match m = ChangelogRx.Match(req.Path);
            if (!m.Success) return HttpResponse.Text(404, "not found");
            string file = _changelogDir == null ? null : Path.Combine(_changelogDir, m.Groups[1].Value + ".txt");
            if (file == null || !System.IO.File.Exists(file)) return HttpResponse.Text(404, "no changelog for " + m.Groups[1].Value);
            return HttpResponse.Text(200, System.IO.File.ReadAllText(file));
        }
    }
}
