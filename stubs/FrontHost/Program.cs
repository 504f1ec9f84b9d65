// FrontHost (stand-in for iikoFront): loads users, roles and restaurant from a data file, runs the Front plugin
// (GetID.Front, which reads the GetID.Front.dll.config put beside it by this project's build), and takes typed commands for what a cashier would do.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using LormeDor.iiko.Front.Biometric;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;

namespace FrontHost
{
    public static class Program
    {
        private const string Help =
            "Commands:\n" +
            "  buttons           list the plugins-menu buttons\n" +
            "  press <title>     press a plugins-menu button by its title\n" +
            "  messages          list the notifications and messages shown so far\n" +
            "  user              show the signed-in user\n" +
            "  card <number>     swipe a card at the terminal (signs its user in)\n" +
            "  log [n]           the last n lines of the plugin's log (20)\n" +
            "  wait <seconds>    wait (for scripted input)\n" +
            "  quit              unload the plugin and exit";

        public static int Main(string[] args)
        {
            // Mono keeps the connection of every response the plugin leaves open: more than the default two
            System.Net.ServicePointManager.DefaultConnectionLimit = int.MaxValue;
            var dataPath = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "frontdata.json");
            var data = HostData.Load(dataPath);
            var operations = new HostOperations(data);
            var logPath = Path.Combine(Path.GetDirectoryName(data.DataStorage), "logs", "GetID.Front.log");
            PluginContext.Initialize(operations, new HostLog(logPath), new HostIntegration(data));
            operations.MessageAdded += m => Console.WriteLine(m);

            var moduleId = typeof(BiometricPlugin).GetCustomAttribute<PluginLicenseModuleIdAttribute>()?.ModuleId;
            Console.WriteLine($"FrontHost: {data.Restaurant.CompanyName} ({data.Restaurant.DepartmentId}), plugin GetID.Front (licence module {moduleId}), log {logPath}");

            BiometricPlugin plugin;
            try
            {
                plugin = new BiometricPlugin();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Plugin failed to start: {ex.Message}");
                return 1;
            }
            Console.WriteLine("Plugin started. Type 'help' for commands.");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Trim().Split(new[] { ' ' }, 2);
                var arg = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                try
                {
                    switch (parts[0].ToLowerInvariant())
                    {
                        case "":
                            break;
                        case "help":
                            Console.WriteLine(Help);
                            break;
                        case "buttons":
                            foreach (var b in operations.Buttons)
                                Console.WriteLine($"  {b.Title}");
                            break;
                        case "press":
                            var button = operations.Buttons.FirstOrDefault(b => string.Equals(b.Title, arg, StringComparison.OrdinalIgnoreCase));
                            if (button == null)
                                Console.WriteLine($"No button '{arg}'");
                            else
                                button.Action((new ConsoleViewManager(), new ConsoleReceiptPrinter()));
                            break;
                        case "messages":
                            foreach (var m in operations.Messages)
                                Console.WriteLine($"  {m}");
                            break;
                        case "user":
                            var user = operations.GetCurrentUser();
                            Console.WriteLine(user == null
                                ? "Nobody is signed in"
                                : $"{user.Name}, card {user.Card}, id {user.Id}, roles: {string.Join(", ", operations.GetUserRoles(user).Select(r => r.Name))}");
                            break;
                        case "card":
                            Console.WriteLine(operations.SignInByCard(arg) ? $"Signed in: {operations.GetCurrentUser().Name}" : $"Card {arg} is unknown");
                            break;
                        case "log":
                            var count = arg.Length > 0 ? int.Parse(arg) : 20;
                            var lines = File.Exists(logPath) ? File.ReadAllLines(logPath) : new string[0];
                            foreach (var l in lines.Skip(Math.Max(0, lines.Length - count)))
                                Console.WriteLine(l);
                            break;
                        case "wait":
                            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)));
                            break;
                        case "quit":
                        case "exit":
                            plugin.Dispose();
                            Console.WriteLine("Plugin disposed.");
                            return 0;
                        default:
                            Console.WriteLine($"Unknown command '{parts[0]}'. Type 'help'.");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error: {ex.GetType().Name}: {ex.Message}");
                }
            }

            plugin.Dispose();
            return 0;
        }
    }
}
