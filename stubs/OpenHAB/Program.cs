/*
 * Stand-in for an openHAB server: command line host for OpenHABServer.
 * Usage: dotnet run --project stubs/OpenHAB -- <port> <items.json> [token]
 * Runs until Ctrl+C.
 */
using System;
using System.Threading;

namespace OpenHAB.Stub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: OpenHAB <port> <items.json> [token]");
                return 2;
            }
            var quit = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                quit.Set();
            };
            using (var server = new OpenHABServer(args[1], args.Length > 2 ? args[2] : null))
            {
                server.Start(port);
                Console.WriteLine($"openHAB stand-in listening on http://127.0.0.1:{server.Port}/rest");
                quit.WaitOne();
            }
            return 0;
        }
    }
}
