/*
 * Checks the Time control tab end to end. It opens an attendance in iiko for the seeded employee
 * with card 1003, records it in AttendanceCache and builds TimeControlUserControl. It then clicks
 * that row's close button while Ui.Answering presses Yes in the confirmation dialog. Success means
 * no message box, the cache entry removed, the row gone from the grid and the iiko attendance
 * closed within the last minute.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GetID.Tests.Back;
using LormeDor.Biometric.External.ExternalModels;
using LormeDor.iiko.Back.Plugins.Biometric.Cache;
using LormeDor.iiko.Back.Plugins.Biometric.iikoApi;
using LormeDor.iiko.Back.Plugins.Biometric.TimeControl;
using Xunit;

namespace GetID.Tests.BackTabs
{
    // Job 17: the Time control tab lists the terminals and force-closes an opened attendance
    [Collection("Back")]
    public class TimeControlTabTests
    {
        /// <summary>
        /// The "Back" collection fixture, injected by xUnit and used here to read attendances back
        /// from iiko.
        /// </summary>
        readonly BackFixture _back;

        public TimeControlTabTests(BackFixture back)
        {
            _back = back;
        }

        [Fact]
        public void ForcedClosingClosesAttendanceInIikoAndEmptiesRow()
        {
            var user = BackFixture.User("1003");
            var from = DateTime.Now.AddHours(-3);
            Assert.True(new IikoApiClient().OpenAttendance(new IikoAttendance
                { EmployeeId = user.Id.ToString(), DepartmentId = "6a1e2d3c-4b5a-4978-8e6f-5d4c3b2a1908", DateFrom = from, DateTo = from }, out var opened, true));
            // The cache entry is added before the control is built, so the grid can already show
            // the row when it loads.
            AttendanceCache.Instance.Cache.AddOrUpdate(user.Id, Tuple.Create(opened, true));

            var control = new TimeControlUserControl();
            Assert.Contains(BackFixture.TerminalTitle + "; 127.0.0.2", Ui.Field<ComboBox>(control, "_controllerSelectionBox").Items.Cast<string>());
            var grid = Ui.Field<DataGridView>(control, "_openedAttendancesGrid");
            var row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["EmployeeName"].Value == "Sidorova Anna");

            // OnCellContentClick is non-public, so it is invoked with the CloseButton column and
            // the row's index; meanwhile the watcher clicks Yes on the CloseAttendanceDialogWindow
            // and collects the text of any message box.
            var messages = Ui.Answering(f => f is CloseAttendanceDialogWindow, f => Ui.Field<Button>(f, "Yes").PerformClick(), () =>
                typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.Columns["CloseButton"].Index, row.Index) }));

            Assert.Empty(messages);
            Assert.False(AttendanceCache.Instance.Cache.Contains(user.Id));
            Assert.DoesNotContain(grid.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells["EmployeeName"].Value == "Sidorova Anna");
            var closed = _back.IikoAttendances(user).Single(a => a.Id == opened.Id);
            // The one-minute window ending now shows the closing time was set at the click.
            Assert.InRange(closed.DateTo, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }
    }
}
