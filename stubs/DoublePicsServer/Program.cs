/*
 * A stand-in for the DoublePics server, the host program the DoublePics clients exchange jobs,
 * catalogue data and hash-tree content with; that program is not part of this project. This one
 * listens on 127.0.0.1 at the port given and serves from the data folder given until Ctrl+C:
 *   mono DoublePicsServer.exe <port> <data folder>
 */
using System;
using System.Threading;

namespace DoublePicsServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: DoublePicsServer <port> <data folder>");
                return 2;
            }
            using (var stop = new ManualResetEventSlim())
            using (var server = new StandInServer(args[1]))
            {
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                server.Start(port);
                Console.WriteLine("DoublePics server stand-in at {0}, data in {1}", server.BaseUri, args[1]);
                stop.Wait();
            }
            return 0;
        }
    }
}
