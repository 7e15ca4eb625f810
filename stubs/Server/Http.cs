// Stand-in server's HTTP side (not any vendor's code): a small HTTP/1.1 handler on the same port
// with a route table; the web stand-ins register their routes with Http.Map.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace StandIn
{
    public sealed class HttpRequest
    {
        public string Method;
        /// <summary>The path without the query, e.g. "/api/webhooks/1/abc".</summary>
        public string Path;
        /// <summary>The query without '?', or empty.</summary>
        public string Query = string.Empty;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];

        public string Host => Headers.TryGetValue("Host", out var h) ? h : string.Empty;
        public string BodyText => Encoding.UTF8.GetString(Body);

        /// <summary>A query parameter (URL-decoded), or null.</summary>
        public string Param(string name)
        {
            foreach (string part in Query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string k = Uri.UnescapeDataString((eq < 0 ? part : part.Substring(0, eq)).Replace('+', ' '));
                if (k == name) return eq < 0 ? string.Empty : Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
            }
            return null;
        }
    }

    public sealed class HttpResponse
    {
        public int Status = 200;
        public string ContentType = "application/json";
        public byte[] Body = new byte[0];
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static HttpResponse Text(int status, string text, string contentType = "text/plain; charset=utf-8")
        {
            return new HttpResponse { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(text ?? string.Empty) };
        }

        public static HttpResponse Json(int status, string json) => Text(status, json, "application/json");
    }

    public static class Http
    {
        private sealed class Route
        {
            public string Method;
            public string Prefix;
            public Func<HttpRequest, HttpResponse> Handler;
        }

        private static readonly List<Route> Routes = new List<Route>();

        static Http()
        {
            Map("GET", "/health", r => HttpResponse.Text(200, "ok"));
        }

        /// <summary>
        /// Adds a route: method ("GET", "POST", ... or "*") and a path prefix; the first route
        /// that matches answers. A handler may return null to pass to the next route.
        /// </summary>
        public static void Map(string method, string pathPrefix, Func<HttpRequest, HttpResponse> handler)
        {
            lock (Routes) Routes.Add(new Route { Method = method, Prefix = pathPrefix, Handler = handler });
        }

        internal static bool IsRequestLine(string line)
        {
            string[] p = line.Split(' ');
            return p.Length == 3 && p[2].StartsWith("HTTP/1.", StringComparison.Ordinal)
                && p[0].Length > 0 && p[0].ToUpperInvariant() == p[0] && p[1].StartsWith("/", StringComparison.Ordinal);
        }

        internal static void Serve(string requestLine, LineReader reader, NetworkStream stream)
        {
            string[] first = requestLine.Split(' ');
            var req = new HttpRequest { Method = first[0] };
            string target = first[1];
            int q = target.IndexOf('?');
            req.Path = q < 0 ? target : target.Substring(0, q);
            if (q >= 0) req.Query = target.Substring(q + 1);

            string line;
            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) req.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            if (req.Headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out int n) && n > 0)
                req.Body = reader.ReadBytes(n);

            HttpResponse res = null;
            List<Route> routes;
            lock (Routes) routes = new List<Route>(Routes);
            foreach (Route r in routes)
            {
                if (r.Method != "*" && !string.Equals(r.Method, req.Method, StringComparison.OrdinalIgnoreCase)) continue;
                if (!req.Path.StartsWith(r.Prefix, StringComparison.Ordinal)) continue;
                try { res = r.Handler(req); }
                catch (Exception e) { res = HttpResponse.Json(500, "{\"error\":\"" + e.Message.Replace("\"", "'") + "\"}"); }
                if (res != null) break;
            }
            if (res == null) res = HttpResponse.Json(404, "{\"error\":\"not found\"}");
            Program.Log("http " + req.Method + " " + req.Host + req.Path + " -> " + res.Status);

            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(res.Status).Append(' ').Append(Reason(res.Status)).Append("\r\n");
            head.Append("Content-Type: ").Append(res.ContentType).Append("\r\n");
            head.Append("Content-Length: ").Append(res.Body.Length).Append("\r\n");
            foreach (var kv in res.Headers) head.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
            head.Append("Connection: close\r\n\r\n");
            byte[] h = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(h, 0, h.Length);
            if (req.Method != "HEAD") stream.Write(res.Body, 0, res.Body.Length);
            stream.Flush();
        }

        private static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 201: return "Created";
                case 204: return "No Content";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 429: return "Too Many Requests";
                case 500: return "Internal Server Error";
                default: return "Status";
            }
        }
    }
}
