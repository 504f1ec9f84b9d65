using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using FrontHost;
using HikvisionDevice;
using LormeDor.iiko.Front.Biometric;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Xunit;
using static GetID.Tests.Ports;

namespace GetID.Tests.Front
{
    [CollectionDefinition("Front")]
    public class FrontCollection : ICollectionFixture<FrontFixture>
    {
    }

    // The Front plugin as FrontHost runs it (face terminal time control), against the AcsServer, IikoServer and
    // face terminal stand-ins on free ports; one plugin per test run, since its services are singletons.
    public class FrontFixture : IDisposable
    {
        /// <summary>
        /// Each run gets its own folder under temp, named with a fresh GUID, holding the seed copy,
        /// the host storage and the log.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "getid-front-" + Guid.NewGuid().ToString("N"));
        public readonly AcsServer.AcsServer Acs;
        public readonly IikoServer.IikoServer Iiko;
        public readonly FaceTerminal Terminal;
        public readonly HostOperations Host;
        public readonly BiometricPlugin Plugin;
        public readonly int TerminalWebPort;

        public FrontFixture()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Lifting the per-host connection limit keeps concurrent requests to the local servers
            // from queuing behind the default limit.
            ServicePointManager.DefaultConnectionLimit = int.MaxValue;
            Environment.SetEnvironmentVariable("ZKFP_SENSOR_DIR", Path.Combine(Folder, "sensor"));
            var acsPrefix = $"http://127.0.0.1:{FreePort("127.0.0.1")}/";
            var iikoPrefix = $"http://127.0.0.1:{FreePort("127.0.0.1")}/";
            // The terminal gets its own loopback address; apiPort is checked as free on both
            // addresses.
            TerminalWebPort = FreePort("127.0.0.2");
            var apiPort = FreePort("127.0.0.1", "127.0.0.2");

            Iiko = new IikoServer.IikoServer(iikoPrefix, Path.Combine(baseDir, "IikoServer.data.json"));
            Iiko.Start();
            Terminal = new FaceTerminal("127.0.0.2", TerminalWebPort, apiPort, "admin", "hik#test");
            Terminal.Start();
            // The folder must exist before the seed copy is written into it.
            Directory.CreateDirectory(Folder);
            var seed = Path.Combine(Folder, "acs-data.json");
            // The seed's fixed URLs and ports are replaced as text, so the ACS hands out the
            // addresses of the servers started here; the terminal ports are matched with their ':'
            // and ',' so only those occurrences change.
            File.WriteAllText(seed, File.ReadAllText(Path.Combine(baseDir, "acs-data.json"))
                .Replace("http://127.0.0.1:18001/", acsPrefix).Replace("http://127.0.0.1:18080/", iikoPrefix)
                .Replace(":18090,", $":{TerminalWebPort},").Replace(":18000,", $":{apiPort},"));
            Acs = new AcsServer.AcsServer(acsPrefix, seed);
            Acs.Start();

            var data = HostData.Load(Path.Combine(baseDir, "frontdata.json"));
            data.DataStorage = Path.Combine(Folder, "storage");
            Host = new HostOperations(data);
            // Host storage and the log are placed in the run folder, so Dispose removes them with
            // it.
            PluginContext.Initialize(Host, new HostLog(Path.Combine(Folder, "GetID.Front.log")), new HostIntegration(data));

            var settings = LormeDor.iiko.Front.Biometric.Properties.Settings.Default;
            settings.FingerMain = false;
            settings.FaceScannerTimeControl = true;
            settings.UseWpfNotifications = false;
            settings.ScannerIp = "127.0.0.2";
            settings.FaceScannerListenerIp = "127.0.0.1";
            settings.BiometricServerAddress = acsPrefix + AcsServer.AcsServer.BasePath;

            Plugin = new BiometricPlugin();
            // The constructor returns only after the host has logged "Synchronization completed!",
            // or throws TimeoutException after 30 seconds.
            WaitFor(() => Host.Messages.Any(m => m.Text == "Synchronization completed!"), "first synchronization");
        }

        public string StoragePath(string fileName) => Path.Combine(Folder, "storage", fileName);

        /// <summary>
        /// Polls every 100 ms; the deadline is checked only after a failed check, so a condition
        /// that is already true returns at once.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > until)
                    throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>Events stored on the AcsServer (GET event/ as the restaurant's account)</summary>
        public List<JObject> AcsEvents()
        {
            using (var http = new HttpClient())
            {
                var body = new StringContent(JsonConvert.SerializeObject(new { username = "getid", password = "getid#test" }), Encoding.UTF8, "application/json");
                // Logs in as the restaurant account "getid" for an access token, then reads event/
                // as a JSON array of objects.
                var token = JObject.Parse(http.PostAsync(new Uri(Acs.BaseAddress, "token/"), body).Result.Content.ReadAsStringAsync().Result)["access"];
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", (string)token);
                return JArray.Parse(http.GetStringAsync(new Uri(Acs.BaseAddress, "event/")).Result).Cast<JObject>().ToList();
            }
        }

        public void Dispose()
        {
            // The plugin is disposed before the servers it talks to are stopped.
            Plugin.Dispose();
            Acs.Dispose();
            Terminal.Dispose();
            Iiko.Dispose();
            try
            {
                // An IOException while deleting the folder is swallowed, so files still in use do
                // not fail the run.
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
