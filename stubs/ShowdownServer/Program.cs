// Stand-in of the game's server: starts the in-memory server on 127.0.0.1 (--port N, default 5131).
using System;
using System.Threading;

namespace ShowdownServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 5131;
            int at = Array.IndexOf(args, "--port");
            if (at >= 0 && at + 1 < args.Length) port = int.Parse(args[at + 1]);
            var server = new GameServer(port);
            server.Start();
            Console.WriteLine("ShowdownServer listening on http://127.0.0.1:" + server.Port + "/v1 (Ctrl+C stops it)");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            server.Stop();
        }
    }
}
