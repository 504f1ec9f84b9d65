/*
 * Tests the Back plugin through the shared BackFixture. One test checks the tab pages and that the
 * plugin started the saved terminal. Another saves the terminal again on the Time control tab,
 * sends check-in and check-out recognitions, and watches AttendanceCache and the iiko REST
 * attendances open and close. The last adds a second terminal, switches time control to it, and
 * checks that only its events count; it then restores the first terminal and closes any attendance
 * left open, so other tests start from the fixture's state.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using GetID.Tests.BackTabs;
using HikvisionDevice;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric;
using LormeDor.iiko.Back.Plugins.Biometric.Cache;
using LormeDor.iiko.Back.Plugins.Biometric.iikoApi;
using LormeDor.iiko.Back.Plugins.Biometric.TimeControl;
using Newtonsoft.Json;
using Xunit;
using static GetID.Tests.Ports;

namespace GetID.Tests.Back
{
    // Jobs 11 and 17 (face part): the Back plugin as BackHost starts it, and the terminal saved for time control
    [Collection("Back")]
    public class BackPluginTests
    {
        readonly BackFixture _back;

        public BackPluginTests(BackFixture back)
        {
            _back = back;
        }

        [Fact]
        public void StartHandsTabPagesAndStartsSavedTerminal()
        {
            Assert.Equal(new[] { "Employees", "Devices", "Modes", "Monitoring", "Time control", "Server registration" }, _back.Plugin.GetTabPages().Select(p => p.Title));
            // Plugin construction starts the saved terminal, and the resulting worker already has
            // a CardRolled handler.
            Assert.NotNull(BiometricPlugin.ScanerWorker);
            Assert.NotNull(BiometricPlugin.ScanerWorker.CardRolled);
        }

        [Fact]
        public void CardRecognizedOnTerminalOpensThenClosesAttendance()
        {
            // the terminal saved again on the Time control tab, twice, still handles each event once
            var tab = new TimeControlUserControl();
            // Ui reaches private members by name; the selected text must match the cache entry
            // format "title; ip".
            Ui.Field<ComboBox>(tab, "_controllerSelectionBox").SelectedItem = BackFixture.TerminalTitle + "; 127.0.0.2";
            Ui.Call(tab, "ClickOnSaveButton");
            Ui.Call(tab, "ClickOnSaveButton");
            // Two saves still leave a single handler; a second subscription would handle each
            // recognition twice.
            Assert.Single(BiometricPlugin.ScanerWorker.CardRolled.GetInvocationList());

            var user = BackFixture.User("1001");
            // Starting one second back ensures the attendance opened below compares later than
            // start.
            var start = DateTime.Now.AddSeconds(-1);

            _back.Terminal.Recognize("1001", "checkIn");
            // The recognition reaches the plugin outside this call, so the test polls the cache.
            Assert.True(BackFixture.WaitFor(() => AttendanceCache.Instance.Cache.Contains(user.Id)));
            var opened = _back.IikoAttendances(user).Single(a => a.DateFrom > start);
            Assert.Equal("6a1e2d3c-4b5a-4978-8e6f-5d4c3b2a1908", opened.DepartmentId);
            // An open attendance carries a DateTo later than now.
            Assert.True(opened.DateTo > DateTime.Now, "an open attendance lasts until the end of the day");

            // the employee leaves two hours later
            AttendanceCache.Instance.Cache.TryGetById(user.Id, out var cached);
            // Moving DateFrom two hours back in the cache makes the check-out come two hours after
            // check-in instead of seconds.
            cached.Item1.DateFrom = cached.Item1.DateFrom.AddHours(-2);
            AttendanceCache.Instance.Cache.AddOrUpdate(user.Id, cached);
            _back.Terminal.Recognize("1001", "checkOut");
            Assert.True(BackFixture.WaitFor(() => !AttendanceCache.Instance.Cache.Contains(user.Id)));
            var closed = _back.IikoAttendances(user).Single(a => a.Id == opened.Id);
            // Closing sets DateTo to the check-out time, within the last minute.
            Assert.InRange(closed.DateTo, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void SavingAnotherTerminalMovesCardEventsToIt()
        {
            // a second terminal of the restaurant on the ACS
            var connection = new HikvisonControllerConnectionProperties
                { Ip = "127.0.0.2", WebPort = FreePort("127.0.0.2"), ApiPort = FreePort("127.0.0.2"), Login = "admin", Pass = "hik#test" };
            var api = BackFixture.Api();
            var first = api.GetControllers().Single(c => c.Title == BackFixture.TerminalTitle);
            // Zone, org unit, model and mode are copied from the first terminal so the second
            // belongs to the same place.
            Assert.True(api.TryPostControllers(new Controller { Title = "Second terminal", Zone = first.Zone, OrgUnit = first.OrgUnit,
                ControllerModel = first.ControllerModel, WorkingMode = first.WorkingMode, ConnectionProperties = JsonConvert.SerializeObject(connection) }));
            var second = api.GetControllers().Single(c => c.Title == "Second terminal");
            var user = BackFixture.User("1002");

            using (var terminal = new FaceTerminal(connection.Ip, connection.WebPort, connection.ApiPort, connection.Login, connection.Pass))
            {
                terminal.LoadData("{\"users\":[{\"employeeNo\":\"1002\",\"name\":\"Petrov Petr\",\"cardNo\":\"1002\"}]}");
                terminal.Start();
                var tab = new TimeControlUserControl();
                var box = Ui.Field<ComboBox>(tab, "_controllerSelectionBox");
                try
                {
                    box.SelectedItem = "Second terminal; 127.0.0.2";
                    Ui.Call(tab, "ClickOnSaveButton");

                    var start = DateTime.Now.AddSeconds(-1);
                    terminal.Recognize("1002", "checkIn");
                    Tuple<LormeDor.Biometric.External.ExternalModels.IikoAttendance, bool> opened = null;
                    // The lambda's out argument keeps the matched attendance in opened for the
                    // checks below.
                    Assert.True(BackFixture.WaitFor(() => AttendanceCache.Instance.Cache.TryGetById(user.Id, out opened) && opened.Item1.DateFrom > start));

                    // the terminal chosen before no longer opens or closes attendances
                    _back.Terminal.Recognize("1002", "checkOut");
                    // With a 3-second wait, Assert.False requires the same attendance to stay
                    // cached for the whole time after the old terminal's check-out.
                    Assert.False(BackFixture.WaitFor(() => !AttendanceCache.Instance.Cache.TryGetById(user.Id, out var cached) || cached.Item1.Id != opened.Item1.Id, 3));
                }
                finally
                {
                    // Reselecting the first terminal, deleting the second and closing any
                    // attendance still open in iiko and the cache return the shared fixture to its
                    // starting state.
                    box.SelectedItem = BackFixture.TerminalTitle + "; 127.0.0.2";
                    Ui.Call(tab, "ClickOnSaveButton");
                    api.TryDeleteControllers(second.Id);
                    if (AttendanceCache.Instance.Cache.TryGetById(user.Id, out var left))
                    {
                        left.Item1.DateTo = DateTime.Now;
                        new IikoApiClient().CloseAttendance(left.Item1, false);
                        AttendanceCache.Instance.Cache.Delete(user.Id);
                    }
                }
            }
        }
    }
}
