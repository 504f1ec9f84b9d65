// Stand-in for the iiko RMS server: runs IikoServer as a console program.
// Usage: IikoServer.exe [prefix, default http://127.0.0.1:18080/] [data file, default IikoServer.data.json beside the program]
using System;
using System.IO;
using System.Threading;

namespace IikoServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:18080/";
            var dataPath = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IikoServer.data.json");

            using (var server = new IikoServer(prefix, dataPath))
            {
                server.Start();
                Console.WriteLine($"[IikoServer] Listening on {prefix}resto/api/ (data {dataPath}), Ctrl+C to stop");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
        }
    }
}
