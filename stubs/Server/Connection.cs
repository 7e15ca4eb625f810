// Stand-in server connections (not Valve's or PurrNet's code): each TCP client is either a game
// client speaking line-delimited JSON to the hub, or an HTTP request (told apart by the first
// line), answered by the routes in Http.cs.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using StandIn.Backend;

namespace StandIn
{
    internal sealed class Connection : IHubClient
    {
        private readonly StreamWriter _writer;
        private volatile bool _dead;

        private Connection(StreamWriter writer)
        {
            _writer = writer;
        }

        public static void Serve(Hub hub, TcpClient tcp)
        {
            using (tcp)
            {
                tcp.NoDelay = true;
                NetworkStream stream = tcp.GetStream();
                var reader = new LineReader(stream);
                string first;
                try { first = reader.ReadLine(); }
                catch (IOException) { return; }
                if (first == null) return;

                if (Http.IsRequestLine(first))
                {
                    try { Http.Serve(first, reader, stream); }
                    catch (Exception e) { Program.Log("http error: " + e.Message); }
                    return;
                }

                var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                var conn = new Connection(writer);
                try
                {
                    string line = first;
                    while (line != null)
                    {
                        if (line.Length > 0)
                        {
                            JsonObject m;
                            try { m = (JsonObject)JsonNode.Parse(line); }
                            catch (Exception e) { Program.Log("bad line: " + e.Message); m = null; }
                            if (m != null) hub.Handle(conn, m);
                        }
                        line = reader.ReadLine();
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                finally
                {
                    conn._dead = true;
                    hub.Disconnected(conn);
                }
            }
        }

        public void Send(JsonObject message)
        {
            if (_dead) return;
            string line = message.ToJsonString();
            try
            {
                lock (_writer) _writer.WriteLine(line);
            }
            catch (Exception)
            {
                _dead = true;
            }
        }
    }

    /// <summary>Reads UTF-8 lines and then raw bytes from one stream (no read-ahead is lost).</summary>
    internal sealed class LineReader
    {
        private readonly Stream _stream;
        private readonly byte[] _buf = new byte[8192];
        private int _pos;
        private int _len;

        public LineReader(Stream stream)
        {
            _stream = stream;
        }

        public string ReadLine()
        {
            var bytes = new MemoryStream();
            while (true)
            {
                if (_pos == _len)
                {
                    _len = _stream.Read(_buf, 0, _buf.Length);
                    _pos = 0;
                    if (_len <= 0)
                    {
                        _len = 0;
                        return bytes.Length > 0 ? Encoding.UTF8.GetString(bytes.ToArray()) : null;
                    }
                }
                byte b = _buf[_pos++];
                if (b == (byte)'\n')
                {
                    var s = Encoding.UTF8.GetString(bytes.ToArray());
                    return s.EndsWith("\r") ? s.Substring(0, s.Length - 1) : s;
                }
                bytes.WriteByte(b);
            }
        }

        public byte[] ReadBytes(int count)
        {
            var data = new byte[count];
            int got = 0;
            while (got < count)
            {
                if (_pos < _len)
                {
                    int n = Math.Min(count - got, _len - _pos);
                    Array.Copy(_buf, _pos, data, got, n);
                    _pos += n;
                    got += n;
                    continue;
                }
                int r = _stream.Read(data, got, count - got);
                if (r <= 0) throw new IOException("connection closed in the body");
                got += r;
            }
            return data;
        }
    }
}
