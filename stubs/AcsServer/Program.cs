// AcsServer stand-in as a program: AcsServer.exe [prefix] [data file]
// (defaults: http://127.0.0.1:18001/ and acs-data.json beside the program). Enter or Ctrl+C stops it.
using System;
using System.IO;
using System.Threading;

namespace AcsServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:18001/";
            var dataPath = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "acs-data.json");
            using (var server = new AcsServer(prefix, dataPath))
            {
                server.Start();
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
