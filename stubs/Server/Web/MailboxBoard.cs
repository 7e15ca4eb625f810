// Stand-in for the mailbox site's host ranking (not its real server): hosted lobbies reported by
// DiscordPostFeature (/hosted) are counted per board (a hash of the ranking webhook) into this
// week's, this month's and all-time tables, in the caller's time zone, and the board keeps the
// id of its Discord ranking post (/board/{key}/msg).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn.Web
{
    internal sealed partial class Mailbox
    {
        public sealed class Hosted
        {
            public string Board, Id, Name;
            public long Start, End;
        }

        private const int RankRows = 10;

        private static bool IsBoardKey(string key)
        {
            return key != null && key.Length == 32 && key.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        /// <summary>One hosted lobby of five minutes or more; the same start twice counts once.</summary>
        private HttpResponse PostHosted(Account me, JsonObject body)
        {
            string board = WebServices.Str(body, "board");
            long start = WebServices.Num(body, "start", 0), end = WebServices.Num(body, "end", 0);
            long now = WebServices.Now();
            if (!IsBoardKey(board)) return Err(400, "bad board");
            if (end - start < 300) return Err(400, "too short");
            if (end > now + 300 || start < now - 400L * 86400) return Err(400, "bad time");
            string name = CleanName(WebServices.Str(body, "name"), me.Name);
            Hosted same = _s.Hosted.FirstOrDefault(h => h.Board == board && h.Id == me.Id && h.Start == start);
            if (same != null) { same.End = Math.Max(same.End, end); same.Name = name; }
            else _s.Hosted.Add(new Hosted { Board = board, Id = me.Id, Name = name, Start = start, End = end });
            Save();
            Log(name + " hosted " + (end - start) / 60 + " min (board " + board.Substring(0, 8) + ")");
            return Ok("ok");
        }

        /// <summary>
        /// The board as JSON: {"board","msg","week":[{"name","lobbies","minutes"}...],"month","life"}.
        /// tz is the caller's UTC offset in minutes; weeks start on Monday.
        /// </summary>
        private HttpResponse GetBoard(string board, string tzText)
        {
            if (!IsBoardKey(board)) return Err(400, "bad board");
            int tz = int.TryParse(tzText, out int t) ? Math.Clamp(t, -840, 840) : 0;
            DateTime local = DateTime.UtcNow.AddMinutes(tz);
            DateTime monday = local.Date.AddDays(-(((int)local.DayOfWeek + 6) % 7));
            DateTime first = new DateTime(local.Year, local.Month, 1);
            long weekStart = ToUnix(monday) - tz * 60L, monthStart = ToUnix(first) - tz * 60L;

            List<Hosted> rows = _s.Hosted.Where(h => h.Board == board).ToList();
            var o = new JsonObject
            {
                ["board"] = board,
                ["msg"] = _s.BoardMessages.TryGetValue(board, out string msg) ? msg : string.Empty,
                ["week"] = Table(rows.Where(h => h.Start >= weekStart)),
                ["month"] = Table(rows.Where(h => h.Start >= monthStart)),
                ["life"] = Table(rows),
            };
            return HttpResponse.Json(200, o.ToJsonString(Compact));
        }

        private static readonly JsonSerializerOptions Compact = new JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        private static long ToUnix(DateTime utcLike) => (long)(utcLike - new DateTime(1970, 1, 1)).TotalSeconds;

        /// <summary>Per host: lobbies and minutes, most lobbies first, then most minutes.</summary>
        private static JsonArray Table(IEnumerable<Hosted> hosted)
        {
            var arr = new JsonArray();
            var groups = hosted.GroupBy(h => h.Id)
                .Select(g => new
                {
                    Name = g.OrderBy(h => h.Start).Last().Name,
                    Lobbies = g.Count(),
                    Minutes = g.Sum(h => (h.End - h.Start) / 60),
                })
                .OrderByDescending(x => x.Lobbies).ThenByDescending(x => x.Minutes).ThenBy(x => x.Name, StringComparer.Ordinal)
                .Take(RankRows);
            foreach (var x in groups)
                arr.Add(new JsonObject { ["name"] = x.Name, ["lobbies"] = x.Lobbies, ["minutes"] = x.Minutes });
            return arr;
        }

        /// <summary>Remembers the board's Discord ranking post, so the next refresh edits it.</summary>
        private HttpResponse PostBoardMessage(string board, JsonObject body)
        {
            string id = WebServices.Str(body, "id") ?? string.Empty;
            if (!IsBoardKey(board)) return Err(400, "bad board");
            if (id.Length == 0 || id.Length > 24 || !id.All(char.IsDigit)) return Err(400, "bad id");
            _s.BoardMessages[board] = id;
            Save();
            return Ok("ok");
        }
    }
}
