// Stand-in for the TogetherPlus friends mailbox (not its real server): accounts (Steam id + install
// key, registered by /hello, with a friend code), friend lists, offline messages, signals and
// backups, each handed out only to the player they are for. Answers are plain text, as
// FriendsFeature reads them. The host ranking (/hosted, /board/...) is in MailboxBoard.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn.Web
{
    internal sealed partial class Mailbox
    {
        public sealed class Account
        {
            public string Id, Key, Name, Code;
            public List<string> Friends = new List<string>();
            public long Created, Seen;
        }

        public sealed class Mail
        {
            public long Id, Time;
            public string To, From, Name, MsgId, Body;
        }

        public sealed class Signal
        {
            public long Id, Time;
            public string To, From, Name, Kind, Data;
        }

        public sealed class Backup
        {
            public string Id, Code, Data;
            public long Time;
        }

        public sealed class State
        {
            public long NextId = 1;
            public Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
            public List<Mail> Mails = new List<Mail>();
            public List<Signal> Signals = new List<Signal>();
            public Dictionary<string, Backup> Backups = new Dictionary<string, Backup>();
            public List<Hosted> Hosted = new List<Hosted>();
            public Dictionary<string, string> BoardMessages = new Dictionary<string, string>();
        }

        private const int MaxInbox = 500, MaxSignals = 200, MaxFriends = 1000, MaxBody = 2000, MaxBackup = 256 * 1024;

        private readonly object _lock = new object();
        private readonly string _file;
        private readonly State _s;
        // wrong restore codes per Steam id (times), kept in memory only
        private readonly Dictionary<string, List<long>> _tries = new Dictionary<string, List<long>>();

        public Mailbox(string file)
        {
            _file = file;
            _s = WebServices.Load<State>(file);
        }

        private static HttpResponse Ok(string text) => HttpResponse.Text(200, text);

        private static HttpResponse Err(int status, string text) => HttpResponse.Text(status, text);

        private static void Log(string line) => Program.Log("[mailbox] " + line);

        /// <summary>
        /// Answers a mailbox call under any base path (".../api/tp/hello"), or null when the path
        /// is not one of the mailbox's.
        /// </summary>
        public HttpResponse Handle(HttpRequest req)
        {
            string path = req.Path.TrimEnd('/');
            string op, board = null;
            int b = path.IndexOf("/board/", StringComparison.Ordinal);
            if (b >= 0)
            {
                string rest = path.Substring(b + 7);
                op = rest.EndsWith("/msg", StringComparison.Ordinal) ? "boardmsg" : "board";
                board = op == "boardmsg" ? rest.Substring(0, rest.Length - 4) : rest;
            }
            else
            {
                op = path.Substring(path.LastIndexOf('/') + 1);
            }

            string[] posts = { "hello", "friends", "send", "signal", "ack", "addcode", "backup", "restore", "hosted", "boardmsg" };
            string[] gets = { "inbox", "signals", "board" };
            string want = posts.Contains(op) ? "POST" : gets.Contains(op) ? "GET" : op == "account" ? "DELETE" : null;
            if (want == null) return null;
            if (req.Method != want) return Err(405, "use " + want);

            string id = req.Headers.TryGetValue("X-TP-Id", out var h1) ? h1.Trim() : string.Empty;
            string key = req.Headers.TryGetValue("X-TP-Key", out var h2) ? h2.Trim() : string.Empty;
            if (!ulong.TryParse(id, out ulong idNum) || idNum == 0) return Err(400, "bad id");
            if (key.Length < 32 || key.Length > 128) return Err(400, "bad key");

            JsonObject body = null;
            if (want == "POST")
            {
                body = WebServices.BodyObject(req);
                if (body == null) return Err(400, "bad request");
            }

            lock (_lock)
            {
                if (op == "hello") return Hello(id, key, body);
                if (op == "restore") return Restore(id, key, body);

                if (!_s.Accounts.TryGetValue(id, out Account me)) return Err(401, "unknown");
                if (me.Key != key) return Err(403, "wrong key");
                me.Seen = WebServices.Now();

                switch (op)
                {
                    case "friends": return Friends(me, body);
                    case "send": return Send(me, body);
                    case "signal": return PostSignal(me, body);
                    case "ack": return Ack(me, body);
                    case "addcode": return AddCode(me, body);
                    case "backup": return PostBackup(me, body);
                    case "inbox": return Inbox(me);
                    case "signals": return Signals(me);
                    case "account": return DeleteAccount(me);
                    case "hosted": return PostHosted(me, body);
                    case "board": return GetBoard(board, req.Param("tz"));
                    case "boardmsg": return PostBoardMessage(board, body);
                }
                return null;
            }
        }

        private void Save() => WebServices.Save(_file, _s);

        private static string CleanName(string name, string fallback)
        {
            name = WebServices.Cell(name).Trim();
            if (name.Length > 64) name = name.Substring(0, 64);
            return name.Length > 0 ? name : fallback;
        }

        // ---------------------------------------------------------------- accounts

        /// <summary>Registers a new id with its key, or greets a known one; another key is refused.</summary>
        private HttpResponse Hello(string id, string key, JsonObject body)
        {
            long now = WebServices.Now();
            if (_s.Accounts.TryGetValue(id, out Account a))
            {
                if (a.Key != key) return Err(403, "this Steam id has another key");
                a.Name = CleanName(WebServices.Str(body, "name"), a.Name);
                a.Seen = now;
                Save();
                return Ok("ok " + a.Code);
            }
            a = new Account { Id = id, Key = key, Name = CleanName(WebServices.Str(body, "name"), id), Code = NewFriendCode(), Created = now, Seen = now };
            _s.Accounts[id] = a;
            Save();
            Log(a.Name + " (" + id + ") registered, friend code TP-" + a.Code);
            return Ok("ok " + a.Code);
        }

        private string NewFriendCode()
        {
            while (true)
            {
                string c = WebServices.RandomCode(6);
                if (!_s.Accounts.Values.Any(a => a.Code == c)) return c;
            }
        }

        private HttpResponse DeleteAccount(Account me)
        {
            _s.Accounts.Remove(me.Id);
            _s.Mails.RemoveAll(m => m.To == me.Id);
            _s.Signals.RemoveAll(s => s.To == me.Id);
            _s.Backups.Remove(me.Id);
            _s.Hosted.RemoveAll(h => h.Id == me.Id);
            Save();
            Log(me.Name + " (" + me.Id + ") deleted their data");
            return Ok("deleted");
        }

        // ---------------------------------------------------------------- friends and messages

        /// <summary>The caller's friend list: only those friends may leave messages for them.</summary>
        private HttpResponse Friends(Account me, JsonObject body)
        {
            var ids = new List<string>();
            if (body["ids"] is JsonArray arr)
            {
                foreach (JsonNode n in arr)
                {
                    string s = n == null ? null : n.ToString().Trim('"');
                    if (ulong.TryParse(s, out ulong v) && v != 0 && s != me.Id && !ids.Contains(s)) ids.Add(s);
                }
            }
            if (ids.Count > MaxFriends) return Err(400, "too many friends");
            me.Friends = ids;
            Save();
            return Ok("ok " + ids.Count);
        }

        /// <summary>A message into a friend's inbox; the friend must list the sender as a friend.</summary>
        private HttpResponse Send(Account me, JsonObject body)
        {
            string to = WebServices.Str(body, "to") ?? string.Empty;
            string text = WebServices.Cell(WebServices.Str(body, "body")).Trim();
            string msgId = WebServices.Cell(WebServices.Str(body, "msgId")).Trim();
            if (text.Length == 0) return Err(400, "empty message");
            if (text.Length > MaxBody) return Err(400, "message too long");
            if (!_s.Accounts.TryGetValue(to, out Account them) || !them.Friends.Contains(me.Id)) return Err(403, "not friends");
            if (msgId.Length > 0 && _s.Mails.Any(m => m.To == to && m.From == me.Id && m.MsgId == msgId)) return Ok("ok");
            if (_s.Mails.Count(m => m.To == to) >= MaxInbox) return Err(429, "inbox full");
            _s.Mails.Add(new Mail
            {
                Id = _s.NextId++, To = to, From = me.Id, Name = CleanName(WebServices.Str(body, "name"), me.Name),
                MsgId = msgId, Body = text, Time = WebServices.Now(),
            });
            Save();
            Log(me.Name + " -> " + them.Name + ": a message waits in the inbox");
            return Ok("ok");
        }

        /// <summary>Inbox lines: server id, sender, sender name, message id, Unix time, text.</summary>
        private HttpResponse Inbox(Account me)
        {
            var sb = new StringBuilder();
            foreach (Mail m in _s.Mails.Where(m => m.To == me.Id).OrderBy(m => m.Id))
                sb.Append(m.Id).Append('\t').Append(m.From).Append('\t').Append(m.Name).Append('\t')
                  .Append(m.MsgId).Append('\t').Append(m.Time).Append('\t').Append(m.Body).Append('\n');
            return Ok(sb.ToString());
        }

        /// <summary>Drops the caller's own inbox lines by their ids (others' lines stay).</summary>
        private HttpResponse Ack(Account me, JsonObject body)
        {
            var ids = new HashSet<long>();
            if (body["ids"] is JsonArray arr)
                foreach (JsonNode n in arr)
                    if (n != null && long.TryParse(n.ToString().Trim('"'), out long v)) ids.Add(v);
            int removed = _s.Mails.RemoveAll(m => m.To == me.Id && ids.Contains(m.Id));
            if (removed > 0)
            {
                Save();
                Log(me.Name + " received " + removed + " message" + (removed == 1 ? string.Empty : "s"));
            }
            return Ok("ok " + removed);
        }

        // ---------------------------------------------------------------- signals

        /// <summary>
        /// A signal (friend request, answer, removal, ...) for a player who may be offline or not
        /// registered yet; an identical older one is replaced.
        /// </summary>
        private HttpResponse PostSignal(Account me, JsonObject body)
        {
            string to = WebServices.Str(body, "to") ?? string.Empty;
            string kind = WebServices.Cell(WebServices.Str(body, "kind")).Trim();
            string data = WebServices.Cell(WebServices.Str(body, "data"));
            if (!ulong.TryParse(to, out ulong t) || t == 0) return Err(400, "bad id");
            if (to == me.Id) return Err(400, "that is you");
            if (kind.Length == 0 || kind.Length > 8 || data.Length > 500) return Err(400, "bad signal");
            AddSignal(me, to, kind, WebServices.Str(body, "name"), data);
            Save();
            return Ok("ok");
        }

        private void AddSignal(Account from, string to, string kind, string name, string data)
        {
            _s.Signals.RemoveAll(s => s.To == to && s.From == from.Id && s.Kind == kind && s.Data == data);
            int waiting = _s.Signals.Count(s => s.To == to);
            if (waiting >= MaxSignals) _s.Signals.Remove(_s.Signals.First(s => s.To == to));
            _s.Signals.Add(new Signal
            {
                Id = _s.NextId++, To = to, From = from.Id, Name = CleanName(name, from.Name),
                Kind = kind, Data = data, Time = WebServices.Now(),
            });
            string toName = _s.Accounts.TryGetValue(to, out Account a) ? a.Name : to;
            Log(from.Name + " -> " + toName + ": signal \"" + kind + "\" waits");
        }

        /// <summary>
        /// Signal lines (server id, sender, name, kind, Unix time, data); handed out once. Empty
        /// data goes out as "-": the reader trims the whole answer, which would cut a last line's
        /// empty column off.
        /// </summary>
        private HttpResponse Signals(Account me)
        {
            var mine = _s.Signals.Where(s => s.To == me.Id).OrderBy(s => s.Id).ToList();
            var sb = new StringBuilder();
            foreach (Signal s in mine)
                sb.Append(s.Id).Append('\t').Append(s.From).Append('\t').Append(s.Name).Append('\t')
                  .Append(s.Kind).Append('\t').Append(s.Time).Append('\t').Append(s.Data.Length > 0 ? s.Data : "-").Append('\n');
            if (mine.Count > 0)
            {
                _s.Signals.RemoveAll(s => s.To == me.Id);
                Save();
            }
            return Ok(sb.ToString());
        }

        /// <summary>A friend request by friend code ("TP-7F3K2Q"): queued as an "r" signal there.</summary>
        private HttpResponse AddCode(Account me, JsonObject body)
        {
            string code = (WebServices.Str(body, "code") ?? string.Empty).Trim().ToUpperInvariant();
            if (code.StartsWith("TP-", StringComparison.Ordinal)) code = code.Substring(3);
            code = new string(code.Where(char.IsLetterOrDigit).ToArray());
            Account them = _s.Accounts.Values.FirstOrDefault(a => a.Code == code);
            if (them == null) return Err(404, "unknown code");
            if (them.Id == me.Id) return Err(400, "that is you");
            AddSignal(me, them.Id, "r", WebServices.Str(body, "name"), string.Empty);
            Save();
            return Ok("sent " + them.Id);
        }

        // ---------------------------------------------------------------- backups

        /// <summary>
        /// Keeps the caller's backup text. A first backup, or newCode, makes a restore code, which
        /// only then comes back as the answer's second word.
        /// </summary>
        private HttpResponse PostBackup(Account me, JsonObject body)
        {
            string data = WebServices.Str(body, "data");
            if (string.IsNullOrEmpty(data)) return Err(400, "empty backup");
            if (data.Length > MaxBackup) return Err(400, "backup too big");
            bool newCode = WebServices.Str(body, "newCode") == "true";
            _s.Backups.TryGetValue(me.Id, out Backup old);
            string code = old != null && !newCode ? old.Code : null;
            bool made = code == null;
            if (made)
            {
                string r = WebServices.RandomCode(16);
                code = r.Substring(0, 4) + "-" + r.Substring(4, 4) + "-" + r.Substring(8, 4) + "-" + r.Substring(12, 4);
            }
            _s.Backups[me.Id] = new Backup { Id = me.Id, Code = code, Data = data, Time = WebServices.Now() };
            Save();
            Log(me.Name + " backed up " + data.Split('\n').Count(l => l.StartsWith("F\t", StringComparison.Ordinal)) + " friends" + (made ? " (new restore code)" : string.Empty));
            return Ok(made ? "ok " + code : "ok");
        }

        /// <summary>
        /// Gives the backup back to the right Steam id with the right code and binds the account
        /// to the key of this install (a new install has a new key). Five wrong codes an hour
        /// lock the id.
        /// </summary>
        private HttpResponse Restore(string id, string key, JsonObject body)
        {
            long now = WebServices.Now();
            if (!_tries.TryGetValue(id, out List<long> tries)) _tries[id] = tries = new List<long>();
            tries.RemoveAll(t => t < now - 3600);
            if (tries.Count >= 5) return Err(429, "too many tries");
            if (!_s.Backups.TryGetValue(id, out Backup bk)) return Err(404, "no backup");

            string code = new string((WebServices.Str(body, "code") ?? string.Empty).ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
            if (code != bk.Code.Replace("-", string.Empty))
            {
                tries.Add(now);
                return Err(403, "wrong code");
            }
            if (_s.Accounts.TryGetValue(id, out Account a)) a.Key = key;
            else _s.Accounts[id] = a = new Account { Id = id, Key = key, Name = id, Code = NewFriendCode(), Created = now };
            a.Seen = now;
            Save();
            Log(a.Name + " (" + id + ") restored the backup on this install");
            return Ok(bk.Data);
        }
    }
}
