// Stand-in for a Hikvision face terminal (console host): starts one FaceTerminal and takes typed commands.
using System;
using System.IO;

namespace HikvisionDevice
{
    /// <summary>
    /// Reads flag and value pairs over fixed defaults, then builds and starts one FaceTerminal,
    /// loading the --data file first if one is given. It then runs typed commands until quit. An
    /// unknown flag exits with code 2, and closed input leaves it sleeping while the terminal keeps
    /// serving.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// HikvisionDevice [--ip 127.0.0.2] [--web-port 18090] [--api-port 18000] [--login admin] [--password hik#test] [--data terminal.json]
        /// Commands: recognize CARD [checkIn|checkOut], events, quit
        /// </summary>
        public static int Main(string[] args)
        {
            var ip = "127.0.0.2";
            var webPort = 18090;
            var apiPort = 18000;
            var login = "admin";
            var password = "hik#test";
            string data = null;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--ip": ip = args[i + 1]; break;
                    case "--web-port": webPort = int.Parse(args[i + 1]); break;
                    case "--api-port": apiPort = int.Parse(args[i + 1]); break;
                    case "--login": login = args[i + 1]; break;
                    case "--password": password = args[i + 1]; break;
                    case "--data": data = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine($"Unknown argument {args[i]}");
                        return 2;
                }
            }

            using (var terminal = new FaceTerminal(ip, webPort, apiPort, login, password))
            {
                terminal.Log = Console.WriteLine;
                if (data != null)
                    terminal.LoadData(File.ReadAllText(data));
                terminal.Start();
                Console.WriteLine($"Face terminal on http://{ip}:{webPort}/ (ISAPI), SDK channel on {ip}:{apiPort}, login {login}");
                Console.WriteLine("Commands: recognize CARD [checkIn|checkOut], events, quit");

                string line;
                while (true)
                {
                    line = Console.ReadLine();
                    if (line == null)
                    {
                        // no console (started in the background): serve until killed
                        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                    }
                    var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0)
                        continue;
                    if (parts[0] == "quit")
                        break;
                    if (parts[0] == "events")
                        Console.WriteLine(terminal.EventsJson());
                    else if (parts[0] == "recognize" && parts.Length > 1)
                        Console.WriteLine(terminal.Recognize(parts[1], parts.Length > 2 ? parts[2] : "checkIn"));
                    else
                        Console.WriteLine("Commands: recognize CARD [checkIn|checkOut], events, quit");
                }
            }
            return 0;
        }
    }
}
