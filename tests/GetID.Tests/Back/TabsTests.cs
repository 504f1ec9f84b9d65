/*
 * Drives the Devices, Modes and Monitoring controls as a user would, without showing them. Each
 * grid is found as the control's single DataGridView, and protected handlers such as
 * OnCellContentClick and Button.OnClick are invoked through reflection. Every action is checked
 * both in the grid cells and through the ACS API. One test replaces the Devices control's private
 * UI context with BusyUiContext, which holds back posted online-state updates so they can be
 * replayed later. The Monitoring test that changes the iiko address restores it in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LormeDor.iiko.Back.Plugins.Biometric.Controllers;
using LormeDor.iiko.Back.Plugins.Biometric.Mods;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Resto.Data;
using Resto.Framework.Data;
using Xunit;

namespace GetID.Tests.Back
{
    // Jobs 14, 15, 16: the Devices, Modes and Monitoring tabs as a user works them
    [Collection("Back")]
    public class TabsTests
    {
        /// <summary>
        /// Single throws when the control holds no grid or more than one.
        /// </summary>
        static DataGridView Grid(Control control) => control.Controls.OfType<DataGridView>().Single();

        /// <summary>
        /// Raises the protected OnCellContentClick so the control's CellContentClick handler runs
        /// as on a real click; the column name is turned into its index.
        /// </summary>
        static void ClickCell(DataGridView grid, int row, string column) =>
            typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.Columns[column].Index, row) });

        [Fact]
        public void DevicesAddEditDeleteTerminalWithOnlineState()
        {
            var api = BackFixture.Api();
            var grid = Grid(new ControllersUserControl());
            Assert.Equal(BackFixture.TerminalTitle, grid.Rows[0].Cells["title"].Value);
            // The online state shows only as the cell's ForeColor, so the test waits for green
            // once the fixture terminal has answered.
            Assert.True(BackFixture.WaitFor(() => grid.Rows[0].Cells["Online"].Style.ForeColor == Color.Green));

            var row = grid.Rows.Add();
            // Index 0 is left null and skipped by the loop, which fills cells from index 1.
            var values = new object[] { null, "Entrance", "127.0.0.2", "1", "2", "admin", "hik#test" };
            for (var i = 1; i < values.Length; i++)
                grid.Rows[row].Cells[i].Value = values[i];
            ClickCell(grid, row, "SaveBtn");
            var added = api.GetControllers().Single(c => c.Title == "Entrance");
            // The row is found again by its title rather than by the index Rows.Add returned.
            row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["title"].Value == "Entrance").Index;
            // This test expects the newly added device not to answer, so its state turns red.
            Assert.True(BackFixture.WaitFor(() => grid.Rows[row].Cells["Online"].Style.ForeColor == Color.Red));

            grid.Rows[row].Cells["title"].Value = "Back door";
            ClickCell(grid, row, "SaveBtn");
            Assert.Equal("Back door", api.GetControllers().Single(c => c.Id == added.Id).Title);

            var titles = new List<string>();
            // Yes is given as the answer to the delete prompt, and the titles of the boxes shown
            // are collected for the check below.
            BackFixture.AnswerMessageBox(DialogResult.Yes, titles);
            ClickCell(grid, row, "DeleteBtn");
            Assert.Equal(new[] { "Deleting" }, titles);
            Assert.DoesNotContain(api.GetControllers(), c => c.Id == added.Id);
            // The count leaves out the grid's trailing new-row placeholder, so exactly one
            // controller remains.
            Assert.Equal(1, grid.Rows.Count - 1);
        }

        /// <summary>A UI thread busy elsewhere: what is posted to it waits until the test runs it.</summary>
        class BusyUiContext : SynchronizationContext
        {
            /// <summary>
            /// The callbacks posted so far, in the order they arrived; the test runs them itself.
            /// </summary>
            public readonly List<Action> Posted = new List<Action>();

            /// <summary>
            /// Queues the callback instead of running it. The lock is needed because posts come
            /// from worker threads while the test thread reads Count.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state)
            {
                lock (Posted)
                    Posted.Add(() => callback(state));
            }
        }

        [Fact]
        public void DevicesSavedAgainBeforeTheOnlineStatesArriveShowsTheStatesOfTheNewRows()
        {
            var devices = new ControllersUserControl();
            var grid = Grid(devices);
            var ui = new BusyUiContext();
            // Replaces the private context, so every update the control posts lands in Posted.
            typeof(ControllersUserControl).GetField("_uiContext", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(devices, ui);
            // The number of controllers, with the new-row placeholder left out.
            var controllers = grid.Rows.Count - 1;

            // Saves twice before any update has run. Each save posts one update per controller, so
            // 2 * controllers updates are expected.
            ClickCell(grid, 0, "SaveBtn");
            ClickCell(grid, 0, "SaveBtn");
            Assert.True(BackFixture.WaitFor(() => { lock (ui.Posted) return ui.Posted.Count == 2 * controllers; }));

            // Replays every queued update in posting order, stale ones from the first save
            // included. The first row must still end green.
            ui.Posted.ForEach(update => update());
            Assert.Equal(Color.Green, grid.Rows[0].Cells["Online"].Style.ForeColor);
        }

        [Fact]
        public void ModesSendRolesAndSaveDurationLimit()
        {
            var api = BackFixture.Api();
            var grid = Grid(new ModsUserControl());
            var iikoRoles = EntityManager.INSTANCE.GetAll<Role>();
            // Once the control is built, every iiko role must exist on the ACS with ExtId equal to
            // the role's id.
            Assert.All(iikoRoles, role => Assert.Contains(api.GetRoles(false), r => r.ExtId == role.Id));
            // One row per iiko role; this grid shows no new-row placeholder.
            Assert.Equal(iikoRoles.Count, grid.Rows.Count);

            var waiter = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Role"].Value == "Waiter");
            waiter.Cells["UseLimitAttendanceDuration"].Value = true;
            // Entered as a string, the way a user types it; after reloading it reads back as the
            // integer 9.
            waiter.Cells["MaximumAttndanceDuration"].Value = "9";
            // The save button is the only Button in the only FlowLayoutPanel beside the grid.
            var save = grid.Parent.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single();
            var titles = new List<string>();
            BackFixture.AnswerMessageBox(DialogResult.OK, titles);
            typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(save, new object[] { EventArgs.Empty });
            Assert.Single(titles);

            var saved = api.GetRoles(false).Single(r => r.ExtId == iikoRoles.Single(x => x.NameLocal == "Waiter").Id);
            Assert.True(saved.LimitAttendanceDuration);
            Assert.Equal(9, saved.MaxAttendanceDuration);
            // A new control loads the role from the ACS again, so the cells now hold a bool and an
            // int.
            waiter = Grid(new ModsUserControl()).Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Role"].Value == "Waiter");
            Assert.Equal(true, waiter.Cells["UseLimitAttendanceDuration"].Value);
            Assert.Equal(9, waiter.Cells["MaximumAttndanceDuration"].Value);
        }

        [Fact]
        public void MonitoringShowsChecksLicenceCountsAndRecentChanges()
        {
            // One change line is put into the log; Monitoring shows it in Status row 7.
            SettingsChanges.RecentLog = "User 'admin Administrator' changed settings: 'RetryCount' from '5' to '6'\n";

            var rows = Grid(new MonitoringUserControl()).Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Status"].Value).ToList();

            // Rows 0 to 6 hold the check results and counts in a fixed order, and row 7 holds the
            // change log.
            Assert.Equal(new object[] { "OK", 0, 0, 0, "OK", "admin", 1 }, rows.Take(7));
            Assert.Contains("'RetryCount' from '5' to '6'", (string)rows[7]);
        }

        [Fact]
        public void MonitoringWithIikoServerDownKeepsBiometricChecksAndRefreshes()
        {
            var settings = SettingsLoader.Instance.Settings;
            var iikoServerAddress = settings.IikoServerAddress;
            // Points iiko at an unreachable address so that the iiko checks fail.
            settings.IikoServerAddress = "http://127.0.0.1:1/";
            try
            {
                var monitoring = new MonitoringUserControl();
                var rows = Grid(monitoring).Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Status"].Value).ToList();
                // Rows 0 and 4 still read OK even though iiko is down.
                Assert.Equal(new object[] { "OK", "OK" }, new[] { rows[0], rows[4] });

                // Refresh is the first button in the panel.
                var refresh = monitoring.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First();
                typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(refresh, new object[] { EventArgs.Empty });
                // The grid is looked up again after the refresh.
                Assert.Equal("OK", Grid(monitoring).Rows[4].Cells["Status"].Value);
            }
            finally
            {
                settings.IikoServerAddress = iikoServerAddress;
            }
        }
    }
}
