/*
 * Drives the Back plugin's modes tab (ModsUserControl) as a user would. Each test edits cells of
 * the tab's single grid and clicks the single button in its button panel through Button.OnClick,
 * so the save handler runs. It then reads the roles back through BackFixture.Api() to see what
 * reached the server. Message boxes raised while building or saving are closed by Ui.Messages so
 * nothing blocks. Each test puts back the roles it may have changed in a finally block, so later
 * tests in the "Back" collection see the seeded state.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GetID.Tests.Back;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Mods;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Xunit;

namespace GetID.Tests.BackTabs
{
    // Job 15: the mode chosen for a role is the one saved on the ACS
    [Collection("Back")]
    public class ModesTests
    {
        [Fact]
        public void ChosenModeIsSaved()
        {
            var api = BackFixture.Api();
            var acs = api.GetRoles(false).Single(r => r.ExtId == new Guid("22222222-2222-2222-2222-000000000002"));
            // This precondition pins the seeded mode to Main, so the later check for Control can
            // only pass because of the save, not because of leftover data.
            Assert.Equal(Mode.Main, acs.Mode);
            var control = new ModsUserControl();
            var grid = control.Controls.OfType<DataGridView>().Single();
            try
            {
                // The row is found by its Role text rather than its index, so the test does not
                // depend on row order; the Mode cell takes the mode's name as text.
                grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Role"].Value == "ACS").Cells["Mode"].Value = "Control";
                var save = control.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single();
                // OnClick is non-public, so it is invoked by reflection; running it inside
                // Ui.Messages closes any message box the save shows, so the call returns.
                Ui.Messages(() => typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(save, new object[] { EventArgs.Empty }));

                Assert.Equal(Mode.Control, api.GetRoles(false).Single(r => r.Id == acs.Id).Mode);
            }
            finally
            {
                // Patching back the role as it was read before the change restores its mode to
                // Main even when an assertion failed.
                api.TryPatchRole(acs.Id, acs);
            }
        }

        static readonly Guid Waiter = new Guid("22222222-2222-2222-2222-000000000003");

        /// <summary>
        /// Both helpers expect the control to hold exactly one grid and exactly one row per role
        /// name; Single throws otherwise, which fails the test.
        /// </summary>
        static DataGridView Grid(ModsUserControl control) => control.Controls.OfType<DataGridView>().Single();

        static DataGridViewRow Row(ModsUserControl control, string role) =>
            Grid(control).Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Role"].Value == role);

        /// <summary>
        /// Sets the Waiter row's limit flag and a maximum of "8", then saves with the same
        /// reflective click used in ChosenModeIsSaved.
        /// </summary>
        static void LimitWaiterAndSave(ModsUserControl control)
        {
            Row(control, "Waiter").Cells["UseLimitAttendanceDuration"].Value = true;
            Row(control, "Waiter").Cells["MaximumAttndanceDuration"].Value = "8";
            var save = control.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single();
            Ui.Messages(() => typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(save, new object[] { EventArgs.Empty }));
        }

        [Fact]
        public void GridSortedByHeaderSavesEachRowToItsRole()
        {
            var api = BackFixture.Api();
            var before = api.GetRoles(false);
            var control = new ModsUserControl();
            // Sorting descending by Role moves rows away from their load order, so a save that
            // paired rows with roles by position would write Waiter's limit onto another role.
            Grid(control).Sort(Grid(control).Columns["Role"], ListSortDirection.Descending);
            try
            {
                LimitWaiterAndSave(control);

                var after = api.GetRoles(false);
                Assert.Equal((true, 8), after.Where(r => r.ExtId == Waiter).Select(r => (r.LimitAttendanceDuration, r.MaxAttendanceDuration)).Single());
                // Every other role must keep the maximum it had before, matched by Id, which
                // catches a limit written to the wrong role.
                Assert.All(after.Where(r => r.ExtId != Waiter), r => Assert.Equal(before.Single(b => b.Id == r.Id).MaxAttendanceDuration, r.MaxAttendanceDuration));
            }
            finally
            {
                before.ForEach(r => api.TryPatchRole(r.Id, r));
            }
        }

        [Fact]
        public void FirstOfTwoOpenedTabsSavesItsOwnRows()
        {
            var api = BackFixture.Api();
            var before = api.GetRoles(false);
            var first = new ModsUserControl();
            // A second control is built and dropped to check that opening another tab does not
            // take over the rows the first one saves.
            new ModsUserControl();
            try
            {
                LimitWaiterAndSave(first);

                Assert.Equal(8, api.GetRoles(false).Single(r => r.ExtId == Waiter).MaxAttendanceDuration);
            }
            finally
            {
                before.ForEach(r => api.TryPatchRole(r.Id, r));
            }
        }

        [Fact]
        public void UnknownOrganizationIsToldAndRolesOnServerAreStillShown()
        {
            var api = BackFixture.Api();
            var settings = SettingsLoader.Instance.Settings;
            var organization = settings.GuidOrg;
            // the ACS role is gone from the server and cannot be sent again while the organization is not found there
            var acs = api.GetRoles(false).Single(r => r.ExtId == new Guid("22222222-2222-2222-2222-000000000002"));
            // Marking the ACS role deleted on the server leaves Administrator, Cook and Waiter as
            // the roles the tab can show.
            api.TryPatchRole(acs.Id, new RoleModel { Id = acs.Id, ExtId = acs.ExtId, Org = acs.Org, Mode = acs.Mode, IsDeleted = true });
            // A freshly generated organization GUID is unknown to the server, which makes the tab
            // report that the organization was not found.
            settings.GuidOrg = Guid.NewGuid().ToString();
            try
            {
                ModsUserControl control = null;
                // Exactly one message box is expected while the control is built, and the grid
                // must still list the server's remaining roles in the asserted order.
                Assert.Single(Ui.Messages(() => control = new ModsUserControl()));

                Assert.Equal(new[] { "Administrator", "Cook", "Waiter" }, Grid(control).Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Role"].Value));
            }
            finally
            {
                // Both the organization setting and the ACS role are restored even if an assertion
                // failed.
                settings.GuidOrg = organization;
                api.TryPatchRole(acs.Id, acs);
            }
        }
    }
}
