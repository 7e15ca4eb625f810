// Stand-in for Discord's webhook API (not Discord's code): POST /api/webhooks/{id}/{token}
// (?wait=true returns the created message with its id), GET/PATCH/DELETE
// /api/webhooks/{id}/{token}/messages/{message id}. Messages are kept per webhook, and every
// post, edit and delete is printed to the server console so a person can follow them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIn.Web
{
    internal sealed class Webhooks
    {
        public sealed class Message
        {
            public string Id, Json;
        }

        public sealed class Hook
        {
            public string Id, Token;
            public string ChannelId;
            public Dictionary<string, Message> Messages = new Dictionary<string, Message>();
        }

        public sealed class State
        {
            public Dictionary<string, Hook> Hooks = new Dictionary<string, Hook>();
        }

        private static readonly Regex PathRx = new Regex(@"^/api(?:/v\d+)?/webhooks/(\d+)/([\w-]+)(?:/messages/(\d+))?/?$");
        private static readonly JsonSerializerOptions Compact = new JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        private readonly object _lock = new object();
        private readonly string _file;
        private readonly State _s;
        private long _lastSnowflake;

        public Webhooks(string file)
        {
            _file = file;
            _s = WebServices.Load<State>(file);
        }

        private static HttpResponse Error(int status, int code, string message)
        {
            return HttpResponse.Json(status, "{\"message\":" + WebServices.Quote(message) + ",\"code\":" + code + "}");
        }

        private static void Log(string line) => Program.Log("[discord] " + line);

        public HttpResponse Handle(HttpRequest req)
        {
            Match m = PathRx.Match(req.Path);
            if (!m.Success) return Error(404, 0, "404: Not Found");
            string hookId = m.Groups[1].Value, token = m.Groups[2].Value;
            string msgId = m.Groups[3].Success ? m.Groups[3].Value : null;

            lock (_lock)
            {
                // A webhook is made by its first use; afterwards only its own token works.
                if (!_s.Hooks.TryGetValue(hookId, out Hook hook))
                {
                    if (req.Method != "POST" || msgId != null) return Error(404, 10015, "Unknown Webhook");
                    hook = new Hook { Id = hookId, Token = token, ChannelId = NewSnowflake() };
                    _s.Hooks[hookId] = hook;
                }
                else if (hook.Token != token) return Error(401, 50027, "Invalid Webhook Token");

                if (msgId == null)
                {
                    if (req.Method != "POST") return Error(405, 0, "405: Method Not Allowed");
                    return Post(hook, req);
                }
                if (!hook.Messages.TryGetValue(msgId, out Message msg)) return Error(404, 10008, "Unknown Message");
                switch (req.Method)
                {
                    case "GET": return HttpResponse.Json(200, msg.Json);
                    case "PATCH": return Patch(hook, msg, req);
                    case "DELETE":
                        hook.Messages.Remove(msgId);
                        Save();
                        Log("webhook " + hookId + ": message " + msgId + " deleted");
                        return new HttpResponse { Status = 204 };
                }
                return Error(405, 0, "405: Method Not Allowed");
            }
        }

        private HttpResponse Post(Hook hook, HttpRequest req)
        {
            JsonObject body = WebServices.BodyObject(req);
            if (body == null) return Error(400, 50109, "The request body contains invalid JSON.");
            string bad = Check(body);
            if (bad != null) return Error(400, 50035, bad);

            string id = NewSnowflake();
            var o = new JsonObject
            {
                ["id"] = id,
                ["type"] = 0,
                ["content"] = WebServices.Str(body, "content") ?? string.Empty,
                ["channel_id"] = hook.ChannelId,
                ["author"] = new JsonObject { ["id"] = hook.Id, ["username"] = WebServices.Str(body, "username") ?? "Webhook", ["bot"] = true },
                ["embeds"] = body["embeds"]?.DeepClone() ?? new JsonArray(),
                ["mentions"] = new JsonArray(),
                ["pinned"] = false,
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff+00:00"),
                ["edited_timestamp"] = null,
                ["flags"] = 0,
                ["webhook_id"] = hook.Id,
            };
            var msg = new Message { Id = id, Json = o.ToJsonString(Compact) };
            hook.Messages[id] = msg;
            Save();
            Log("webhook " + hook.Id + ": message " + id + " posted: " + Summary(o));
            bool wait = string.Equals(req.Param("wait"), "true", StringComparison.OrdinalIgnoreCase);
            return wait ? HttpResponse.Json(200, msg.Json) : new HttpResponse { Status = 204 };
        }

        /// <summary>The fields sent replace the stored ones (content, embeds); the rest stays.</summary>
        private HttpResponse Patch(Hook hook, Message msg, HttpRequest req)
        {
            JsonObject body = WebServices.BodyObject(req);
            if (body == null) return Error(400, 50109, "The request body contains invalid JSON.");
            var o = (JsonObject)JsonNode.Parse(msg.Json);
            if (body.ContainsKey("content")) o["content"] = WebServices.Str(body, "content") ?? string.Empty;
            if (body.ContainsKey("embeds")) o["embeds"] = body["embeds"]?.DeepClone() ?? new JsonArray();
            string bad = Check(o);
            if (bad != null) return Error(400, 50035, bad);
            o["edited_timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff+00:00");
            msg.Json = o.ToJsonString(Compact);
            Save();
            Log("webhook " + hook.Id + ": message " + msg.Id + " edited: " + Summary(o));
            return HttpResponse.Json(200, msg.Json);
        }

        /// <summary>Discord's main limits: something to show, 2000 characters of content, 10 embeds.</summary>
        private static string Check(JsonObject body)
        {
            string content = WebServices.Str(body, "content") ?? string.Empty;
            JsonArray embeds = body["embeds"] as JsonArray;
            if (content.Length == 0 && (embeds == null || embeds.Count == 0)) return "Cannot send an empty message";
            if (content.Length > 2000) return "content: Must be 2000 or fewer in length.";
            if (embeds != null && embeds.Count > 10) return "embeds: Must be 10 or fewer in length.";
            if (embeds != null)
            {
                foreach (JsonNode e in embeds)
                {
                    if (!(e is JsonObject eo)) return "embeds: Must be objects.";
                    if ((WebServices.Str(eo, "title") ?? string.Empty).Length > 256) return "embeds.title: Must be 256 or fewer in length.";
                    if ((WebServices.Str(eo, "description") ?? string.Empty).Length > 4096) return "embeds.description: Must be 4096 or fewer in length.";
                    if (eo["fields"] is JsonArray f && f.Count > 25) return "embeds.fields: Must be 25 or fewer in length.";
                }
            }
            return null;
        }

        /// <summary>One line for the console: content, then each embed's title and fields.</summary>
        private static string Summary(JsonObject o)
        {
            var parts = new List<string>();
            string content = WebServices.Str(o, "content");
            if (!string.IsNullOrEmpty(content)) parts.Add(content);
            if (o["embeds"] is JsonArray embeds)
            {
                foreach (JsonObject e in embeds.OfType<JsonObject>())
                {
                    string title = WebServices.Str(e, "title");
                    if (!string.IsNullOrEmpty(title)) parts.Add(title);
                    var fields = (e["fields"] as JsonArray)?.OfType<JsonObject>().ToList();
                    if (fields != null && fields.Count > 0)
                        parts.AddRange(fields.Select(f => WebServices.Str(f, "name") + ": " + WebServices.Str(f, "value")));
                    else
                    {
                        string d = WebServices.Str(e, "description");
                        if (!string.IsNullOrEmpty(d)) parts.Add(d.Split('\n')[0]);
                    }
                }
            }
            string line = string.Join(" | ", parts).Replace("\n", " / ");
            return line.Length > 400 ? line.Substring(0, 400) + "..." : line;
        }

        /// <summary>A Discord-style id: milliseconds since 2015 shifted left 22 bits, always rising.</summary>
        private string NewSnowflake()
        {
            long ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1420070400000L;
            long id = Math.Max(ms << 22, _lastSnowflake + 1);
            _lastSnowflake = id;
            return id.ToString();
        }

        private void Save() => WebServices.Save(_file, _s);
    }
}
