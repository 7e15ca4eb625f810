// Stand-in link to the stand-in server (not Valve's code): gives this player a Steam id and a
// persona name, carries line-delimited JSON to the server (or to an in-process hub when offline)
// and hands incoming messages to the main thread from Pump.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using StandIn.Backend;

namespace Steamworks
{
    public static class StandInLink
    {
        private static ILinkTransport _transport;
        private static readonly ConcurrentQueue<Item> Incoming = new ConcurrentQueue<Item>();
        private static readonly ConcurrentDictionary<long, PendingReply> Waiting = new ConcurrentDictionary<long, PendingReply>();
        private static readonly Dictionary<string, List<Action<JsonObject>>> Handlers = new Dictionary<string, List<Action<JsonObject>>>();
        private static long _nextRid;
        private static volatile World _world = World.Empty;
        private static bool _pumping;

        /// <summary>Connected (to a server or offline alone).</summary>
        public static bool IsConnected => _transport != null;
        /// <summary>True when talking to a stand-in server, false when alone offline.</summary>
        public static bool Online { get; private set; }
        /// <summary>The server ("host:port"), or null offline.</summary>
        public static string Server { get; private set; }
        public static ulong MySteamId { get; private set; }
        public static string MyName { get; private set; }

        /// <summary>The last snapshot of players and lobbies the server sent.</summary>
        public static World World => _world;

        /// <summary>
        /// Called on the main thread for each world snapshot, in order with the other messages
        /// (so a join is seen before the joiner's first RPC).
        /// </summary>
        public static event Action<World> WorldChanged;
        /// <summary>Called on the main thread at the end of every Pump.</summary>
        public static event Action Pumped;

        /// <summary>
        /// Connects this player. server = "host:port" of the stand-in server, or null / empty to
        /// play alone offline (an in-process hub with this one player).
        /// </summary>
        public static void Connect(string server, string playerName)
        {
            Disconnect();
            if (string.IsNullOrEmpty(server))
            {
                var hub = new Hub();
                _transport = new LocalTransport(hub, Deliver);
                Online = false;
                Server = null;
            }
            else
            {
                _transport = new TcpTransport(server, Deliver);
                Online = true;
                Server = server;
            }
            JsonObject r = Request(new JsonObject { ["t"] = "hello", ["name"] = playerName ?? "Player" });
            MySteamId = ulong.Parse((string)r["id"]);
            MyName = (string)r["name"];
            Pump();
            EnsurePump();
        }

        /// <summary>Ensures the per-frame pump object exists (after a scene reset, say).</summary>
        public static void EnsurePump()
        {
            try
            {
                if (LinkPump.Instance != null) return;
                var go = new UnityEngine.GameObject("StandInLink");
                UnityEngine.Object.DontDestroyOnLoad(go);
                LinkPump.Instance = go.AddComponent<LinkPump>();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[link] no pump object (call SteamAPI.RunCallbacks each frame): " + e.Message);
            }
        }

        public static void Disconnect()
        {
            var t = _transport;
            _transport = null;
            if (t != null) t.Close();
            _world = World.Empty;
            MySteamId = 0;
            MyName = null;
            while (Incoming.TryDequeue(out _)) { }
            SteamNetworkingMessages.Reset();
            if (t != null)
            {
                // The next Pump tells the session that this player is out.
                Deliver(new JsonObject { ["t"] = "left", ["lobby"] = "0", ["reason"] = "left" });
                Deliver(new JsonObject { ["t"] = "world", ["players"] = new JsonArray(), ["lobbies"] = new JsonArray() });
            }
        }

        /// <summary>Throws like Steam does when it has not been initialised.</summary>
        internal static void Require()
        {
            if (_transport == null) throw new InvalidOperationException("Steam is not initialized (StandInLink.Connect was not called).");
        }

        /// <summary>Sends a message without waiting.</summary>
        public static void Send(JsonObject message)
        {
            Require();
            _transport.Send(message);
        }

        /// <summary>
        /// Sends a request and waits for the server's reply (the world snapshot that a change
        /// causes arrives before it). Throws on an error reply.
        /// </summary>
        public static JsonObject Request(JsonObject message, int timeoutMs = 5000)
        {
            Require();
            long rid = Interlocked.Increment(ref _nextRid);
            var wait = new PendingReply();
            Waiting[rid] = wait;
            message["rid"] = rid;
            try
            {
                _transport.Send(message);
                if (!wait.Done.Wait(timeoutMs)) throw new TimeoutException("The stand-in server did not answer " + (string)message["t"] + ".");
            }
            finally
            {
                Waiting.TryRemove(rid, out _);
            }
            if (wait.Reply["error"] != null) throw new InvalidOperationException((string)wait.Reply["error"]);
            return wait.Reply;
        }

        /// <summary>Registers a main-thread handler for one message type (e.g. "rpc.in").</summary>
        public static void On(string type, Action<JsonObject> handler)
        {
            lock (Handlers)
            {
                List<Action<JsonObject>> list;
                if (!Handlers.TryGetValue(type, out list)) Handlers[type] = list = new List<Action<JsonObject>>();
                list.Add(handler);
            }
        }

        /// <summary>
        /// Hands queued messages to their handlers, fires Steam callbacks and the events; runs on
        /// the main thread (every frame from the pump object, and from SteamAPI.RunCallbacks).
        /// </summary>
        public static void Pump()
        {
            // A handler that calls Pump again (through Host, Join, Kick ...) leaves the rest of
            // the queue to the Pump already running, so events stay in order.
            if (_pumping) return;
            _pumping = true;
            try
            {
                PumpQueue();
            }
            finally
            {
                _pumping = false;
            }
        }

        private static void PumpQueue()
        {
            Item item;
            while (Incoming.TryDequeue(out item))
            {
                JsonObject m = item.Msg;
                string t = (string)m["t"];
                if (item.World != null)
                {
                    try { WorldChanged?.Invoke(item.World); }
                    catch (Exception e) { UnityEngine.Debug.LogError("[link] world handler failed: " + e); }
                    continue;
                }
                if (t == "p2p") SteamNetworkingMessages.Arrive(m);
                if (t == "lost") UnityEngine.Debug.LogWarning("[link] connection to the stand-in server lost: " + (string)m["why"]);
                List<Action<JsonObject>> list = null;
                lock (Handlers)
                {
                    if (Handlers.TryGetValue(t, out var l)) list = new List<Action<JsonObject>>(l);
                }
                if (list != null)
                    foreach (var h in list)
                    {
                        try { h(m); }
                        catch (Exception e) { UnityEngine.Debug.LogError("[link] handler for " + t + " failed: " + e); }
                    }
            }
            CallbackDispatcher.RunQueued();
            Pumped?.Invoke();
        }

        // Reader side (any thread): replies wake their request, the world is swapped at once,
        // everything else waits for Pump.
        private static void Deliver(JsonObject m)
        {
            string t = (string)m["t"];
            if (t == "reply")
            {
                PendingReply w;
                if (Waiting.TryGetValue((long)m["rid"], out w))
                {
                    w.Reply = m;
                    w.Done.Set();
                }
                return;
            }
            World snapshot = null;
            if (t == "world") _world = snapshot = World.Parse(m);
            Incoming.Enqueue(new Item { Msg = m, World = snapshot });
        }

        // Reader thread: the server is gone. The main thread hears it in order: a notice, this
        // player out of its lobby, and a world without anyone.
        internal static void ConnectionLost(string why)
        {
            foreach (var w in Waiting.Values)
            {
                w.Reply = new JsonObject { ["error"] = "connection to the stand-in server lost" };
                w.Done.Set();
            }
            Deliver(new JsonObject { ["t"] = "lost", ["why"] = why });
            Deliver(new JsonObject { ["t"] = "left", ["lobby"] = "0", ["reason"] = "lost" });
            Deliver(new JsonObject { ["t"] = "world", ["players"] = new JsonArray(), ["lobbies"] = new JsonArray() });
        }

        private sealed class Item
        {
            public JsonObject Msg;
            public World World;
        }

        private sealed class PendingReply
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
            public JsonObject Reply;
        }
    }

    /// <summary>Runs the link's Pump once per frame.</summary>
    internal sealed class LinkPump : UnityEngine.MonoBehaviour
    {
        public static LinkPump Instance;

        private void Update()
        {
            StandInLink.Pump();
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(Instance, this)) Instance = null;
        }
    }

    internal interface ILinkTransport
    {
        void Send(JsonObject m);
        void Close();
    }

    // Offline: the hub lives in this process and answers at once.
    internal sealed class LocalTransport : ILinkTransport, IHubClient
    {
        private readonly Hub _hub;
        private readonly Action<JsonObject> _deliver;

        public LocalTransport(Hub hub, Action<JsonObject> deliver)
        {
            _hub = hub;
            _deliver = deliver;
        }

        public void Send(JsonObject m)
        {
            // Round-trip through text so both sides never share objects.
            _hub.Handle(this, (JsonObject)JsonNode.Parse(m.ToJsonString()));
        }

        void IHubClient.Send(JsonObject m)
        {
            _deliver((JsonObject)JsonNode.Parse(m.ToJsonString()));
        }

        public void Close()
        {
            _hub.Disconnected(this);
        }
    }

    // Online: one JSON object per line over TCP, read on a background thread.
    internal sealed class TcpTransport : ILinkTransport
    {
        private readonly TcpClient _tcp;
        private readonly StreamWriter _writer;
        private readonly Action<JsonObject> _deliver;
        private volatile bool _closed;
        private volatile bool _lost;

        public TcpTransport(string server, Action<JsonObject> deliver)
        {
            _deliver = deliver;
            int colon = server.LastIndexOf(':');
            string host = colon > 0 ? server.Substring(0, colon) : server;
            int port = colon > 0 ? int.Parse(server.Substring(colon + 1)) : 27100;
            _tcp = new TcpClient();
            _tcp.NoDelay = true;
            _tcp.Connect(host, port);
            var stream = _tcp.GetStream();
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var reader = new StreamReader(stream, new UTF8Encoding(false));
            var th = new Thread(() => ReadLoop(reader)) { IsBackground = true, Name = "StandInLink reader" };
            th.Start();
        }

        private void ReadLoop(StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0) continue;
                    _deliver((JsonObject)JsonNode.Parse(line));
                }
            }
            catch (Exception e)
            {
                _lost = true;
                if (!_closed) StandInLink.ConnectionLost(e.Message);
                return;
            }
            _lost = true;
            if (!_closed) StandInLink.ConnectionLost("closed by the server");
        }

        public void Send(JsonObject m)
        {
            if (_lost) throw new IOException("connection to the stand-in server lost");
            string line = m.ToJsonString();
            lock (_writer) _writer.WriteLine(line);
        }

        public void Close()
        {
            _closed = true;
            try { _tcp.Close(); } catch { }
        }
    }
}
