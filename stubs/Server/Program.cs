// Stand-in server (not Valve's, PurrNet's or the game's code): one program on a loopback port
// for the game's lobbies and network relay and Steam's backend (line-delimited JSON over TCP),
// and HTTP on the same port for the web stand-ins (routes in Http.cs).
// Start: dotnet run --project stubs/Server -- --port 27100
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using StandIn.Backend;

namespace StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 27100;
            for (int i = 0; i < args.Length; i++)
            {
                if ((args[i] == "--port" || args[i] == "-p") && i + 1 < args.Length && int.TryParse(args[i + 1], out int p)) port = p;
                else if (args[i] == "--help" || args[i] == "-h")
                {
                    Console.WriteLine("usage: StandInServer [--port 27100] [--data <folder>] [--packages <file>]   (listens on 127.0.0.1 only)");
                    Console.WriteLine(StandIn.Web.WebServices.Usage);
                    return 0;
                }
            }

            var hub = new Hub();
            hub.Log = line => Log(line);
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
            }
            catch (SocketException e)
            {
                Console.Error.WriteLine("cannot listen on 127.0.0.1:" + port + ": " + e.Message);
                return 1;
            }
            Log("stand-in server listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            StandIn.Web.WebServices.Register(args);

            while (true)
            {
                TcpClient tcp = listener.AcceptTcpClient();
                var th = new Thread(() => Connection.Serve(hub, tcp)) { IsBackground = true };
                th.Start();
            }
        }

        private static readonly object LogLock = new object();

        public static void Log(string line)
        {
            lock (LogLock) Console.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line);
        }
    }
}
