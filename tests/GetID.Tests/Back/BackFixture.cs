using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using BackHost;
using HikvisionDevice;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.Biometric.External.ExternalModels;
using LormeDor.iiko.Back.Plugins.Biometric;
using LormeDor.iiko.Back.Plugins.Biometric.Cache;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using LormeDor.iiko.Back.Plugins.Biometric.TimeControl;
using Newtonsoft.Json;
using Resto.Common;
using Resto.Data;
using Resto.Framework.Data;
using Xunit;
using static GetID.Tests.Ports;

namespace GetID.Tests.Back
{
    /// <summary>
    /// Every test class marked [Collection("Back")] shares one BackFixture, and xUnit does not run
    /// tests of one collection in parallel.
    /// </summary>
    [CollectionDefinition("Back")]
    public class BackCollection : ICollectionFixture<BackFixture>
    {
    }

    /// <summary>
    /// iikoOffice as BackHost sets it up (its data file), the AcsServer, IikoServer and a face terminal on free ports,
    /// the ACS plugin settings pointed at them, a terminal saved for time control, then the Back plugin started.
    /// </summary>
    public class BackFixture : IDisposable
    {
        public const string TerminalTitle = "Hikvision terminal";
        public readonly AcsServer.AcsServer Acs;
        public readonly IikoServer.IikoServer Iiko;
        public readonly FaceTerminal Terminal;
        public readonly string IikoUrl;
        public readonly BiometricPlugin Plugin;

        public BackFixture()
        {
            // The .NET Framework default of two connections per host would queue concurrent
            // requests to the same loopback server.
            ServicePointManager.DefaultConnectionLimit = int.MaxValue;
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            Acs = new AcsServer.AcsServer($"http://127.0.0.1:{FreePort()}/", Path.Combine(dir, "acs-data.json"));
            Acs.Start();
            IikoUrl = $"http://127.0.0.1:{FreePort()}/";
            Iiko = new IikoServer.IikoServer(IikoUrl, Path.Combine(dir, "IikoServer.data.json"));
            Iiko.Start();
            var connection = new HikvisonControllerConnectionProperties
                { Ip = "127.0.0.2", WebPort = FreePort("127.0.0.2"), ApiPort = FreePort("127.0.0.2"), Login = "admin", Pass = "hik#test" };
            Terminal = new FaceTerminal(connection.Ip, connection.WebPort, connection.ApiPort, connection.Login, connection.Pass);
            Terminal.LoadData("{\"users\":[{\"employeeNo\":\"1001\",\"name\":\"Ivanov Ivan\",\"cardNo\":\"1001\"}," +
                              "{\"employeeNo\":\"1002\",\"name\":\"Petrov Petr\",\"cardNo\":\"1002\",\"faceImage\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("face of 1002")) + "\"}]}");
            Terminal.Start();

            HostData.Load(Path.Combine(dir, "BackHost.data.json"));
            // The "resto" prefix is the same one IikoAttendances uses for the REST calls.
            ServerSession.CurrentSession.ServerUrl = IikoUrl + "resto";
            LormeDor.iiko.Back.Plugins.Biometric.Properties.Settings.Default["BiometricServerAddress"] = Acs.BaseAddress.ToString();

            // the organization's settings and terminal on the ACS point at this run's servers
            var settings = SettingsLoader.Instance.Settings;
            settings.ServerAddress = Acs.BaseAddress;
            settings.IikoServerAddress = settings.Chain = IikoUrl;
            // The password is stored as a lowercase hex SHA-1, the same value IikoAttendances
            // signs in with.
            settings.Password = Sha1("resto#test");
            // A failed save fails the fixture, so every test in the collection fails.
            Assert.True(SettingsLoader.Instance.TrySaveSettingsToAcs(settings));
            var api = Api();
            var terminal = api.GetControllers().Single(c => c.Title == TerminalTitle);
            // The terminal from the data file gets this run's ports, which change from run to run.
            terminal.ConnectionProperties = JsonConvert.SerializeObject(connection);
            Assert.True(api.TryPutControllers(terminal.Id, terminal));

            AttendanceCache.Instance.Cache.Items.ForEach(a => AttendanceCache.Instance.Cache.Delete(Guid.Parse(a.Item1.EmployeeId)));
            SettingsTimeControlCache.Instance.Cache.Clear();
            // The entry has the form "title; ip", which the Time control combo box shows and the
            // tests select.
            SettingsTimeControlCache.Instance.Cache.Add(TerminalTitle + "; 127.0.0.2");

            // The plugin is created last, so the terminal it starts uses the settings and
            // time-control entry prepared above.
            Plugin = new BiometricPlugin();
        }

        public static ApiClient Api() =>
            new ApiClient(SettingsLoader.Instance.ServerAddress, 10000, SettingsLoader.Instance.Login, SettingsLoader.Instance.Pas);

        /// <summary>
        /// Users without an AuthCard are skipped; Single throws unless exactly one user has the
        /// card.
        /// </summary>
        public static User User(string card) => EntityManager.INSTANCE.GetAll<User>().Single(u => u.AuthCard?.Slip == card);

        public static string Sha1(string text)
        {
            using (var sha1 = SHA1.Create())
                return BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Attendances of the employee in iiko today, as the iiko REST API lists them.</summary>
        public List<IikoAttendance> IikoAttendances(User user)
        {
            var web = new WebClient();
            // The auth call returns a session key that every later call carries; logout in finally
            // releases it even when the download or parsing throws.
            var key = web.UploadString($"{IikoUrl}resto/api/auth?login=admin&pass={Sha1("resto#test")}", "");
            try
            {
                var day = DateTime.Now.ToString("yyyy-MM-dd");
                // The query spans the last two days up to today, and callers pick the attendance
                // they need.
                var xml = web.DownloadString($"{IikoUrl}resto/api/employees/attendance/byEmployee/{user.Id}/?from={DateTime.Now.AddDays(-2):yyyy-MM-dd}&to={day}&key={key}");
                using (var reader = new StringReader(xml))
                    return ((Attendances)new XmlSerializer(typeof(Attendances)).Deserialize(reader)).Attendance.ToList();
            }
            finally
            {
                web.UploadString($"{IikoUrl}resto/api/logout?key={key}", "");
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 15)
        {
            // Checks every 100 ms until the deadline, then once more after it, and returns false
            // if the condition never held. DoEvents pumps the WinForms queue so that UI-thread
            // work can run while the test thread waits.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                Application.DoEvents();
                if (condition())
                    return true;
            }
            return condition();
        }

        /// <summary>Answers the next message box shown (as a user clicks its button) and gives its title.</summary>
        public static Thread AnswerMessageBox(DialogResult answer, List<string> titles)
        {
            var thread = new Thread(() =>
            {
                // The loop tries 150 times at 100 ms, about 15 seconds, then gives up silently.
                // Setting DialogResult through BeginInvoke on the form's own thread closes the
                // modal box as a click would.
                for (var i = 0; i < 150; i++, Thread.Sleep(100))
                {
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    if (box == null)
                        continue;
                    titles.Add(box.Text);
                    box.BeginInvoke((Action)(() => box.DialogResult = answer));
                    return;
                }
            }) { IsBackground = true };
            thread.Start();
            return thread;
        }

        public void Dispose()
        {
            // The plugin is disposed first, while its servers still run; the servers then go down
            // in reverse order of start.
            Plugin.Dispose();
            SettingsTimeControlCache.Instance.Cache.Clear();
            Terminal.Dispose();
            Iiko.Dispose();
            Acs.Dispose();
        }
    }
}
