/*
 * Drives the Front plugin end to end through the shared FrontFixture. The fixture's host records
 * messages and buttons and signs users in by card, its face terminal fires recognitions, and the
 * IikoApiClient and ACS endpoints answer the plugin's calls. Tests change global state directly:
 * the Properties.Settings flags, SettingsLoader settings, BiometricPlugin services and the
 * AttendanceCache singleton. Each test therefore restores what it changed in finally blocks, and
 * Dispose resets what most tests touch. Asynchronous results are awaited with
 * FrontFixture.WaitFor, usually against a count of host messages taken before the action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.Biometric.DeviceClient;
using LormeDor.Biometric.DeviceClient.Models;
using LormeDor.Biometric.External.ExternalModels;
using LormeDor.iiko.Front.Biometric;
using LormeDor.iiko.Front.Biometric.Cache;
using LormeDor.iiko.Front.Biometric.Services;
using LormeDor.iiko.Front.Biometric.Settings;
using LormeDor.iiko.Front.Biometric.WebApiClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GetID.Tests.Front
{
    // The Front plugin's jobs, each from where the plugin starts it, against the stand-ins
    [Collection("Front")]
    public class FrontJobTests : IDisposable
    {
        private static readonly Guid Ivanov = new Guid("11111111-1111-1111-1111-000000000001");  // card 1001, ACS role, fingerprint 1
        private static readonly Guid Petrov = new Guid("11111111-1111-1111-1111-000000000002");  // card 1002
        private static readonly Guid Sidorova = new Guid("11111111-1111-1111-1111-000000000003"); // card 1003
        /// <summary>
        /// Department id expected on attendances the plugin opens, and used when tests create
        /// attendances themselves.
        /// </summary>
        private const string Department = "6a1e2d3c-4b5a-4978-8e6f-5d4c3b2a1908";

        private readonly FrontFixture _f;
        /// <summary>
        /// Settings.Default is one shared instance, so a flag set by a test stays set for later
        /// tests unless Dispose or a finally block puts it back.
        /// </summary>
        private readonly LormeDor.iiko.Front.Biometric.Properties.Settings _settings = LormeDor.iiko.Front.Biometric.Properties.Settings.Default;

        /// <summary>
        /// The fixture belongs to the "Front" collection, so its host, terminal and started plugin
        /// carry over from test to test.
        /// </summary>
        public FrontJobTests(FrontFixture fixture)
        {
            _f = fixture;
        }

        /// <summary>
        /// Runs after every test. It turns the scanner modes back to face time control only and
        /// signs card 1001 back in. It then clears the cache entry and all attendances of yesterday
        /// and today for each of the three employees, so the next test starts with nothing open.
        /// </summary>
        public void Dispose()
        {
            _settings.FingerMain = false;
            _settings.TimeControl = false;
            _settings.FaceScannerMain = false;
            _settings.MultiControl = false;
            _settings.FaceScannerTimeControl = true;
            _f.Host.SignInByCard("1001");
            foreach (var id in new[] { Ivanov, Petrov, Sidorova })
            {
                // The cache entry goes first, then each attendance that IikoApiClient lists for
                // the two-day window is deleted.
                AttendanceCache.Instance.Cache.Delete(id);
                foreach (var attendance in Attendances(id))
                    IikoApiClient.Instance.DeleteAttendance(attendance);
            }
        }

        /// <summary>
        /// Queries from yesterday to today as yyyy-MM-dd strings, so attendances dated yesterday
        /// are included. It returns the response's Attendance list, and dereferencing a null
        /// response throws NullReferenceException.
        /// </summary>
        private static List<IikoAttendance> Attendances(Guid userId) =>
            IikoApiClient.Instance.GetAttendancesByUserId(userId, DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), DateTime.Today.ToString("yyyy-MM-dd")).Attendance;

        /// <summary>
        /// Returns the attendance half of the cached tuple, or null when the employee has no entry.
        /// The bool half, which tests set from whether the attendance was opened through
        /// IikoApiClient, is ignored here.
        /// </summary>
        private static IikoAttendance Cached(Guid userId)
        {
            AttendanceCache.Instance.Cache.TryGetById(userId, out var cached);
            return cached?.Item1;
        }

        /// <summary>
        /// Matches on a text prefix, so names and details after it do not matter. Messages recorded
        /// before the call match as well.
        /// </summary>
        private void WaitForMessage(string kind, string text) =>
            FrontFixture.WaitFor(() => _f.Host.Messages.Any(m => m.Kind == kind && m.Text.StartsWith(text)), $"{kind} '{text}'");

        [Fact]
        public void Start_AddsButtonsAndNotification_AndSynchronizationFillsCachesAndTerminal()
        {
            // The start notification and the two buttons come from the fixture starting the
            // plugin, not from anything this test does.
            Assert.Contains(_f.Host.Messages, m => m.Kind == "notification" && m.Text.StartsWith("GetID plugin version") && m.Text.EndsWith("started"));
            Assert.Equal(new[] { "Opened attendances", "Synchronize devices" }, _f.Host.Buttons.Select(b => b.Title));

            // Synchronization at start wrote the employee cache in card order and two roles, and
            // the device cache holds a single controller, the face terminal.
            Assert.Equal(new[] { "1001", "1002", "1003" }, JArray.Parse(File.ReadAllText(_f.StoragePath("employeeCache.json"))).Select(e => (string)e["Card"]));
            Assert.Equal(2, JArray.Parse(File.ReadAllText(_f.StoragePath("roleCache.json"))).Count);
            Assert.Equal(ControllerModelEnum.Hikvision, BiometricPlugin.CacheProvider.GetDevices().Single().ControllerModel);

            // Reads users back from the terminal's web API on the fixture's web port. The names
            // are sorted before comparing because the search order is not asserted.
            var terminal = new Client("127.0.0.2", _f.TerminalWebPort, "admin", "hik#test");
            // One page of up to 30 results from position 0 covers all three employees.
            var users = terminal.SearchEmployee(new SearchEmp
            {
                UserInfoSearchCond = new UserInfoSearchCond { SearchID = Guid.NewGuid().ToString(), MaxResults = 30, SearchResultPosition = 0 }
            }).UserInfoSearch.UserInfo;
            Assert.Equal(new[] { "1001 Ivanov Ivan", "1002 Petrov Petr", "1003 Sidorova Anna" }, users.Select(u => $"{u.EmployeeNo} {u.Name}").OrderBy(u => u));
        }

        [Fact]
        public void Synchronization_WhenTheTerminalAnswersEmptyPagesAndCountsUsersItDoesNotList_Completes()
        {
            // Makes the terminal answer search pages with empty lists and report one more user
            // than it lists. Synchronization must still end with the exact "Synchronization
            // completed!" text.
            _f.Terminal.EmptyListsInSearch = true;
            _f.Terminal.UnlistedUsers = 1;
            try
            {
                // Counts completions already recorded, so the wait below passes only on a new one
                // from this run.
                var syncs = _f.Host.Messages.Count(m => m.Text.StartsWith("Synchronization completed"));
                BiometricPlugin.SynchronizationService.StartSynchronization();
                FrontFixture.WaitFor(() => _f.Host.Messages.Count(m => m.Text.StartsWith("Synchronization completed")) > syncs, "synchronization");
                Assert.Equal("Synchronization completed!", _f.Host.Messages.Last(m => m.Text.StartsWith("Synchronization completed")).Text);
            }
            finally
            {
                _f.Terminal.EmptyListsInSearch = false;
                _f.Terminal.UnlistedUsers = 0;
            }
        }

        [Fact]
        public void FaceCheckInAndCheckOut_OpenAndCloseTheAttendanceInIiko_WithNotificationsAndAcsEvents()
        {
            // Only events added after this count are checked, since earlier tests leave theirs on
            // the ACS.
            var events = _f.AcsEvents().Count;
            _f.Terminal.Recognize("1002", "checkIn");
            FrontFixture.WaitFor(() => AttendanceCache.Instance.Cache.Contains(Petrov), "attendance opened");
            var opened = Cached(Petrov);
            Assert.Equal(Department, opened.DepartmentId);
            Assert.True(Attendances(Petrov).Single(a => a.Id == opened.Id).DateTo > DateTime.Now); // open in iiko
            WaitForMessage("notification", "Petrov Petr: Attendance opened");

            // two hours at work
            AttendanceCache.Instance.Cache.AddOrUpdate(Petrov, Tuple.Create(new IikoAttendance
            {
                Id = opened.Id, EmployeeId = opened.EmployeeId, DepartmentId = opened.DepartmentId, DateFrom = opened.DateFrom.AddHours(-2), DateTo = opened.DateTo
            }, true));
            // With the cached attendance now starting two hours earlier, check-out removes the
            // entry and sets its DateTo in iiko to no later than now.
            _f.Terminal.Recognize("1002", "checkOut");
            FrontFixture.WaitFor(() => !AttendanceCache.Instance.Cache.Contains(Petrov), "attendance closed");
            Assert.True(Attendances(Petrov).Single(a => a.Id == opened.Id).DateTo <= DateTime.Now);
            WaitForMessage("notification", "Petrov Petr: Attendance closed");

            // Events are compared as owner id and BiometricEventType name. The expected owner 2 is
            // the one for card 1002 here.
            FrontFixture.WaitFor(() => _f.AcsEvents().Count == events + 2, "events on the ACS");
            Assert.Equal(new[] { "2 OpenAttendance", "2 CloseAttendance" },
                _f.AcsEvents().Skip(events).Select(e => $"{e["OwnerId"]} {(BiometricEventType)(int)e["EventType"]}"));
        }

        [Fact]
        public void CheckIn_WhenIikoAlreadyHasAnOpenAttendance_ReplacesIt()
        {
            // opened elsewhere (another terminal), unknown to this plugin: iiko answers 409 Conflict
            var elsewhere = new IikoAttendance { EmployeeId = Sidorova.ToString(), DepartmentId = Department, DateFrom = DateTime.Now.AddHours(-1), DateTo = DateTime.Now.AddHours(-1) };
            // OpenAttendance returns the created attendance through the out argument, so elsewhere
            // then carries its Id.
            Assert.True(IikoApiClient.Instance.OpenAttendance(elsewhere, out elsewhere));

            _f.Terminal.Recognize("1003", "checkIn");
            FrontFixture.WaitFor(() => AttendanceCache.Instance.Cache.Contains(Sidorova), "attendance opened");

            // Single() shows the earlier attendance was removed rather than left beside the new
            // one, and the remaining one is the cached one.
            var attendance = Attendances(Sidorova).Single();
            Assert.NotEqual(elsewhere.Id, attendance.Id);
            Assert.Equal(Cached(Sidorova).Id, attendance.Id);
        }

        [Fact]
        public void FingerOnTheScanner_OpensTheAttendance_AndAnUnknownFingerIsNotRecognized()
        {
            // ZKFP_SENSOR_DIR names the folder the fingerprint scanner reads. Creating it before
            // the controllers are built means the scanner is present when they start.
            var sensor = Environment.GetEnvironmentVariable("ZKFP_SENSOR_DIR");
            Directory.CreateDirectory(sensor);
            // Switches from face to fingerprint time control. It then replaces the plugin's
            // ControllerManagementService with a new one built from the same cache provider, so
            // controllers are created under the new mode. The face one is put back in finally.
            _settings.FaceScannerTimeControl = false;
            _settings.TimeControl = true;
            var faceControllers = BiometricPlugin.ControllerManagementService;
            var controllers = new ControllerManagementService(BiometricPlugin.CacheProvider);
            BiometricPlugin.ControllerManagementService = controllers;
            try
            {
                // This synchronization registers the scanner on the ACS as a ZK controller, which
                // the assertion below finds by its serial in the connection properties.
                var syncs = _f.Host.Messages.Count(m => m.Text == "Synchronization completed!");
                BiometricPlugin.SynchronizationService.StartSynchronization();
                FrontFixture.WaitFor(() => _f.Host.Messages.Count(m => m.Text == "Synchronization completed!") > syncs, "synchronization");

                var settings = SettingsLoader.Instance.Settings;
                var acs = new ApiClient(new Uri(settings.ServerAddress), settings.Timeout, settings.Login, settings.Pas);
                Assert.Contains(acs.GetControllers(), c => c.ControllerModel == ControllerModelEnum.ZK && Convert.ToString(c.ConnectionProperties).Contains("ZKSTANDIN0001"));

                // Writing a .tpl file into the folder acts as a finger on the scanner. The
                // template is Ivanov's enrolled fingerprint (owner 1) fetched from the ACS, so it
                // opens his attendance.
                File.WriteAllText(Path.Combine(sensor, "finger.tpl"), acs.GetFingerprint(false).Single(f => f.Owner == 1).Fingerprint);
                FrontFixture.WaitFor(() => AttendanceCache.Instance.Cache.Contains(Ivanov), "attendance opened");
                Assert.True(Attendances(Ivanov).Single(a => a.Id == Cached(Ivanov).Id).DateTo > DateTime.Now);
                WaitForMessage("notification", "Ivanov Ivan: Attendance opened");

                // A template nobody enrolled produces the not-recognized warning and no
                // attendance.
                File.WriteAllText(Path.Combine(sensor, "other.tpl"), Convert.ToBase64String(Encoding.ASCII.GetBytes("a finger nobody has enrolled")));
                WaitForMessage("warning", "Fingerprint not recognized");
            }
            finally
            {
                // The replacement controllers are disposed before the face ones are restored.
                controllers.Dispose();
                BiometricPlugin.ControllerManagementService = faceControllers;
            }
        }

        [Fact]
        public void SynchronizationWithoutTheFingerprintScanner_Completes()
        {
            // The folder is removed before the controllers exist, so this synchronization runs
            // with no scanner to register.
            WithoutScannerAtStart(sensor =>
            {
                var syncs = _f.Host.Messages.Count(m => m.Text.StartsWith("Synchronization completed"));
                BiometricPlugin.SynchronizationService.StartSynchronization();
                FrontFixture.WaitFor(() => _f.Host.Messages.Count(m => m.Text.StartsWith("Synchronization completed")) > syncs, "synchronization");
                Assert.Equal("Synchronization completed!", _f.Host.Messages.Last(m => m.Text.StartsWith("Synchronization completed")).Text);
            });
        }

        [Fact]
        public void ScannerPluggedInAfterStart_FingerEventReachesTheAcsWithTheControllerRegisteredThere()
        {
            WithoutScannerAtStart(sensor =>
            {
                // Creating the folder with a sensor.ini after start plugs in a scanner with a new
                // serial. The following synchronization must register it as a controller on the
                // ACS.
                Directory.CreateDirectory(sensor);
                File.WriteAllText(Path.Combine(sensor, "sensor.ini"), "serial=ZKSTANDIN0002");
                var syncs = _f.Host.Messages.Count(m => m.Text == "Synchronization completed!");
                BiometricPlugin.SynchronizationService.StartSynchronization();
                FrontFixture.WaitFor(() => _f.Host.Messages.Count(m => m.Text == "Synchronization completed!") > syncs, "synchronization");

                var settings = SettingsLoader.Instance.Settings;
                var acs = new ApiClient(new Uri(settings.ServerAddress), settings.Timeout, settings.Login, settings.Pas);
                // Single() requires exactly one controller carrying this serial.
                var controller = acs.GetControllers().Single(c => Convert.ToString(c.ConnectionProperties).Contains("ZKSTANDIN0002"));
                var events = _f.AcsEvents().Count;
                File.WriteAllText(Path.Combine(sensor, "finger.tpl"), acs.GetFingerprint(false).Single(f => f.Owner == 1).Fingerprint);
                FrontFixture.WaitFor(() => _f.AcsEvents().Count == events + 1, "event on the ACS");
                // The finger event carries the ACS id of the controller registered for this
                // serial, not of another one.
                Assert.Equal(controller.Id, (int)_f.AcsEvents().Last()["ControllerId"]);
            });
        }

        // Fingerprint time control whose scanner is not plugged in when the controllers are created
        private void WithoutScannerAtStart(Action<string> test)
        {
            var sensor = Environment.GetEnvironmentVariable("ZKFP_SENSOR_DIR");
            // Deleting the folder before the controllers are built is what leaves the scanner
            // absent at start. It is deleted again afterwards so no template or sensor.ini is left
            // for later tests.
            if (Directory.Exists(sensor))
                Directory.Delete(sensor, true);
            _settings.FaceScannerTimeControl = false;
            _settings.TimeControl = true;
            var faceControllers = BiometricPlugin.ControllerManagementService;
            var controllers = new ControllerManagementService(BiometricPlugin.CacheProvider);
            BiometricPlugin.ControllerManagementService = controllers;
            try
            {
                test(sensor);
            }
            finally
            {
                controllers.Dispose();
                BiometricPlugin.ControllerManagementService = faceControllers;
                if (Directory.Exists(sensor))
                    Directory.Delete(sensor, true);
            }
        }

        // The finger or face signs the employee in where the mode makes it the sign-in (MultiControl: role mode Main);
        // elsewhere it is time control
        [Theory]
        [InlineData("FaceScannerMain", "1003", "1001", true)]
        [InlineData("MultiControl", "1001", "1002", true)]   // Manager: mode Main
        [InlineData("MultiControl", "1002", "1003", false)]  // Cook: mode Control
        public void RecognizedEmployee_IsSignedIn_WhereTheModeMakesItTheSignIn(string mode, string card, string signedInBefore, bool signsIn)
        {
            // A different card is signed in first, so a sign-in by the recognized card can be told
            // apart from the previous user.
            _f.Host.SignInByCard(signedInBefore);
            _settings.FaceScannerTimeControl = false;
            // Exactly one of FaceScannerMain and MultiControl is on, with face time control off.
            _settings.FaceScannerMain = mode == "FaceScannerMain";
            _settings.MultiControl = mode == "MultiControl";
            var userId = _f.Host.GetUsers().Single(u => u.Card == card).Id;

            _f.Terminal.Recognize(card, "checkIn");

            // A recognition that signs the employee in opens no attendance; otherwise it opens one
            // and the signed-in user stays. Example: MultiControl with card 1002 opens an
            // attendance, and card 1003 remains signed in.
            if (signsIn)
            {
                FrontFixture.WaitFor(() => _f.Host.GetCurrentUser().Card == card, "sign-in");
                Assert.False(AttendanceCache.Instance.Cache.Contains(userId));
            }
            else
            {
                FrontFixture.WaitFor(() => AttendanceCache.Instance.Cache.Contains(userId), "attendance opened");
                Assert.Equal(signedInBefore, _f.Host.GetCurrentUser().Card);
            }
        }

        [Fact]
        public void OpenedAttendancesButton_NeedsTheAcsRole_AndDropsAttendancesClosedInIiko()
        {
            // An attendance is opened through the plugin, then closed directly through
            // IikoApiClient, so only the cache still holds it as open.
            _f.Terminal.Recognize("1002", "checkIn");
            FrontFixture.WaitFor(() => AttendanceCache.Instance.Cache.Contains(Petrov), "attendance opened");
            var opened = Cached(Petrov);
            // closed in iiko, not by this plugin
            Assert.True(IikoApiClient.Instance.CloseAttendance(new IikoAttendance
            {
                Id = opened.Id, EmployeeId = opened.EmployeeId, DepartmentId = opened.DepartmentId, DateFrom = opened.DateFrom.AddHours(-2), DateTo = DateTime.Now
            }));
            var button = _f.Host.Buttons.Single(b => b.Title == "Opened attendances");

            // Card 1002 lacks the ACS role, so the button only warns and the cache entry remains.
            _f.Host.SignInByCard("1002");
            // The button's action takes a tuple; both parts are passed as null.
            button.Action((null, null));
            WaitForMessage("warning", "You need the ACS role");
            Assert.True(AttendanceCache.Instance.Cache.Contains(Petrov));

            // Card 1001 has the role, so the action drops cache entries whose attendance is closed
            // in iiko before it reaches the window. Record.Exception absorbs whatever that last
            // step throws.
            _f.Host.SignInByCard("1001");
            Record.Exception(() => button.Action((null, null))); // then the WPF window, which does not run here
            Assert.False(AttendanceCache.Instance.Cache.Contains(Petrov));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LimitService_ClosesAttendancesLeftOpenAtTheEndOfWorkHours(bool openedInIiko)
        {
            // Worked case: with from at 09:00, WorkHoursEndTime carries 11:00, and the closed
            // attendance must read 09:00 to 11:00, each within one second.
            var from = DateTime.Now.AddHours(-3);
            var attendance = new IikoAttendance { EmployeeId = Sidorova.ToString(), DepartmentId = Department, DateFrom = from, DateTo = from, Comment = "Opened with Biometric" };
            // When openedInIiko is false, the attendance exists only in the cache with no Id and a
            // false flag. Single() below still requires exactly one attendance in iiko after the
            // service closes it.
            if (openedInIiko)
                Assert.True(IikoApiClient.Instance.OpenAttendance(attendance, out attendance));
            AttendanceCache.Instance.Cache.AddOrUpdate(Sidorova, Tuple.Create(attendance, openedInIiko));
            var settings = SettingsLoader.Instance.Settings;
            settings.UseAttendanceDurationLimitByWorkHours = true;
            settings.CloseAttendancesAsOpened = false;
            // WorkHoursEndTime takes the time of day two hours after from; the closing check below
            // expects DateTo at that same time.
            settings.WorkHoursEndTime = new DateTime(2026, 1, 1) + from.AddHours(2).TimeOfDay;
            try
            {
                // Start runs the service under the changed settings. It is started again in
                // finally with the limit off so it runs under the restored ones.
                BiometricPlugin.LimitAttendanceDurationService.Start();
                FrontFixture.WaitFor(() => !AttendanceCache.Instance.Cache.Contains(Sidorova), "attendance closed");
            }
            finally
            {
                settings.UseAttendanceDurationLimitByWorkHours = false;
                BiometricPlugin.LimitAttendanceDurationService.Start();
            }

            var closed = Attendances(Sidorova).Single();
            Assert.Equal(from, closed.DateFrom, TimeSpan.FromSeconds(1));
            Assert.Equal(from.AddHours(2), closed.DateTo, TimeSpan.FromSeconds(1));
        }

        [Fact]
        public void IikoUnreachable_AttendanceCallsFailWithNullOrFalse()
        {
            // Stopping the iiko endpoint and closing pooled connections to the Chain address makes
            // each call fail at connect instead of reusing an open socket.
            _f.Iiko.Dispose();
            System.Net.ServicePointManager.FindServicePoint(new Uri(SettingsLoader.Instance.Settings.Chain)).CloseConnectionGroup(null);
            try
            {
                var attendance = new IikoAttendance { Id = Guid.NewGuid().ToString(), EmployeeId = Petrov.ToString(), DepartmentId = Department, DateFrom = DateTime.Now, DateTo = DateTime.Now };
                // The client reports failure with null for queries and false for commands instead
                // of throwing.
                Assert.Null(IikoApiClient.Instance.GetEmployees());
                Assert.Null(IikoApiClient.Instance.GetDepartments());
                Assert.False(IikoApiClient.Instance.OpenAttendance(attendance, out _));
                Assert.False(IikoApiClient.Instance.DeleteAttendance(attendance));
                Assert.False(IikoApiClient.Instance.CreateAttendanceFinal(attendance));
                Assert.False(IikoApiClient.Instance.CloseAttendance(attendance));
                Assert.Null(IikoApiClient.Instance.GetAttendancesByUserId(Petrov, DateTime.Today.ToString("yyyy-MM-dd"), DateTime.Today.ToString("yyyy-MM-dd")));
            }
            finally
            {
                // Restarted so the rest of the collection can reach it.
                _f.Iiko.Start();
            }
        }

        [Fact]
        public void CheckIn_WhenTheConflictIsWithNoAttendanceOfToday_FailsInsteadOfRetryingEndlessly()
        {
            // closed earlier today, and opened for tomorrow: iiko answers 409 Conflict, and today's list has nothing to remove
            Assert.True(IikoApiClient.Instance.CreateAttendanceFinal(new IikoAttendance { EmployeeId = Sidorova.ToString(), DepartmentId = Department, DateFrom = DateTime.Today, DateTo = DateTime.Today.AddSeconds(1) }));
            var tomorrow = new IikoAttendance { EmployeeId = Sidorova.ToString(), DepartmentId = Department, DateFrom = DateTime.Today.AddDays(1).AddHours(8), DateTo = DateTime.Today.AddDays(1).AddHours(8) };
            Assert.True(IikoApiClient.Instance.OpenAttendance(tomorrow, out tomorrow));
            try
            {
                // The check-in must end in the error message with no cache entry. The tomorrow
                // attendance is deleted in finally because Dispose only clears yesterday and
                // today.
                _f.Terminal.Recognize("1003", "checkIn");
                WaitForMessage("error", "Sidorova Anna: Could not send the attendance to iiko");
                Assert.False(AttendanceCache.Instance.Cache.Contains(Sidorova));
            }
            finally
            {
                IikoApiClient.Instance.DeleteAttendance(tomorrow);
            }
        }

        [Fact]
        public void CheckInWhileTheAttendanceIsOpen_ClosesItAndOpensANewOneAtTheEventTime()
        {
            _f.Terminal.Recognize("1002", "checkIn");
            FrontFixture.WaitFor(() => AttendanceCache.Instance.Cache.Contains(Petrov), "attendance opened");
            var opened = Cached(Petrov);
            AttendanceCache.Instance.Cache.AddOrUpdate(Petrov, Tuple.Create(new IikoAttendance
            {
                Id = opened.Id, EmployeeId = opened.EmployeeId, DepartmentId = opened.DepartmentId, DateFrom = opened.DateFrom.AddHours(-2), DateTo = opened.DateTo
            }, true));

            // A second check-in while an attendance is cached as open closes the old one and opens
            // another. The wait needs both a non-null entry and a different cached Id.
            _f.Terminal.Recognize("1002", "checkIn");
            FrontFixture.WaitFor(() => Cached(Petrov)?.Id != opened.Id && Cached(Petrov) != null, "attendance re-opened");
            // The new attendance starts about now, and the old one was closed about a minute
            // before now, each within 30 seconds.
            Assert.Equal(DateTime.Now, Cached(Petrov).DateFrom, TimeSpan.FromSeconds(30));
            Assert.Equal(DateTime.Now.AddMinutes(-1), Attendances(Petrov).Single(a => a.Id == opened.Id).DateTo, TimeSpan.FromSeconds(30));
        }

        [Fact]
        public void Synchronization_WhenNoOrganizationMatches_StillRefreshesTheRest()
        {
            // A separate SynchronizationService runs with GuidOrg set to a random value that no
            // organization has. It is disposed and GuidOrg restored afterwards.
            var sync = new SynchronizationService();
            var settings = SettingsLoader.Instance.Settings;
            var guidOrg = settings.GuidOrg;
            settings.GuidOrg = Guid.NewGuid().ToString();
            try
            {
                var messages = _f.Host.Messages.Count;
                sync.StartSynchronization();
                // Only messages after the starting count are searched, and the exact completion
                // text must be among them.
                FrontFixture.WaitFor(() => _f.Host.Messages.Skip(messages).Any(m => m.Text.StartsWith("Synchronization completed")), "synchronization");
                Assert.Contains(_f.Host.Messages.Skip(messages), m => m.Text == "Synchronization completed!");
            }
            finally
            {
                sync.Dispose();
                settings.GuidOrg = guidOrg;
            }
        }

        [Fact]
        public void SettingsFromTheAcs_AreLoggedWithoutPasswords()
        {
            // Reads the plugin log in the fixture folder. The settings loaded from the ACS are
            // reported there, while the Pas and Password values never appear.
            var log = File.ReadAllText(Path.Combine(_f.Folder, "GetID.Front.log"));
            var settings = SettingsLoader.Instance.Settings;
            Assert.Contains("PluginSettings loaded from biometric server", log);
            Assert.DoesNotContain(settings.Pas, log);
            Assert.DoesNotContain(settings.Password, log);
        }
    }
}
