using System;
using System.Linq;
using System.Windows.Forms;
using GetID.Tests.BackTabs;
using LormeDor.iiko.Back.Plugins.Biometric;
using LormeDor.iiko.Back.Plugins.Biometric.Cache;
using LormeDor.iiko.Back.Plugins.Biometric.TimeControl;
using Xunit;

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
            Assert.NotNull(BiometricPlugin.ScanerWorker);
            Assert.NotNull(BiometricPlugin.ScanerWorker.CardRolled);
        }

        [Fact]
        public void CardRecognizedOnTerminalOpensThenClosesAttendance()
        {
            // the terminal saved again on the Time control tab, twice, still handles each event once
            var tab = new TimeControlUserControl();
            Ui.Field<ComboBox>(tab, "_controllerSelectionBox").SelectedItem = BackFixture.TerminalTitle + "; 127.0.0.2";
            Ui.Call(tab, "ClickOnSaveButton");
            Ui.Call(tab, "ClickOnSaveButton");
            Assert.Single(BiometricPlugin.ScanerWorker.CardRolled.GetInvocationList());

            var user = BackFixture.User("1001");
            var start = DateTime.Now.AddSeconds(-1);

            _back.Terminal.Recognize("1001", "checkIn");
            Assert.True(BackFixture.WaitFor(() => AttendanceCache.Instance.Cache.Contains(user.Id)));
            var opened = _back.IikoAttendances(user).Single(a => a.DateFrom > start);
            Assert.Equal("6a1e2d3c-4b5a-4978-8e6f-5d4c3b2a1908", opened.DepartmentId);
            Assert.True(opened.DateTo > DateTime.Now, "an open attendance lasts until the end of the day");

            // the employee leaves two hours later
            AttendanceCache.Instance.Cache.TryGetById(user.Id, out var cached);
            cached.Item1.DateFrom = cached.Item1.DateFrom.AddHours(-2);
            AttendanceCache.Instance.Cache.AddOrUpdate(user.Id, cached);
            _back.Terminal.Recognize("1001", "checkOut");
            Assert.True(BackFixture.WaitFor(() => !AttendanceCache.Instance.Cache.Contains(user.Id)));
            var closed = _back.IikoAttendances(user).Single(a => a.Id == opened.Id);
            Assert.InRange(closed.DateTo, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }
    }
}
