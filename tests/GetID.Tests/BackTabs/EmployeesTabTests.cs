/*
 * Works the Employees tab inside a shown Form and checks the grid cells against the ACS API. Open
 * builds the control, shows it and waits until the grid lists the requested employee. Row, Shows
 * and Click read rows by their Employee cell and raise cell clicks through reflection. The tests
 * cover the fingerprint mark and the card column, filtering by name and department, deleting
 * fingerprints, filter and button updates staying on the grid's thread, and the card the
 * fingerprint button assigns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;
using GetID.Tests.Back;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Employees;
using LormeDor.iiko.Back.Plugins.Biometric.Helpers;
using Resto.Data;
using Resto.Framework.Data;
using Xunit;

namespace GetID.Tests.BackTabs
{
    // Job 13: the Employees tab as a user works it
    [Collection("Back")]
    public class EmployeesTabTests
    {
        /// <summary>
        /// Returns null when no row has that name and throws when several do; a null Employee cell
        /// also throws.
        /// </summary>
        static DataGridViewRow Row(DataGridView grid, string name) =>
            grid.Rows.Cast<DataGridViewRow>().SingleOrDefault(r => r.Cells["Employee"].Value.ToString() == name);

        // the tab fills its grid from worker threads: the test thread waits without pumping the grid's messages meanwhile
        static bool Wait(System.Func<bool> condition) => SpinWait.SpinUntil(condition, 15000);

        /// <summary>
        /// True once the filter has left a single row with that name and its FPBtn cell has been
        /// filled.
        /// </summary>
        static bool Shows(DataGridView grid, string name) =>
            grid.Rows.Count == 1 && grid.Rows[0].Cells["Employee"].Value?.ToString() == name && grid.Rows[0].Cells["FPBtn"].Value != null;

        static void Click(DataGridView grid, int row, string column) =>
            typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.Columns[column].Index, row) });

        /// <summary>
        /// The Form is shown so the control gets a window handle. The wait covers both the grid
        /// appearing and the employee's row arriving.
        /// </summary>
        static (Form, EmployeesUserControl, DataGridView) Open(string employee)
        {
            var control = new EmployeesUserControl();
            var form = new Form();
            form.Controls.Add(control);
            form.Show();
            DataGridView grid = null;
            Assert.True(BackFixture.WaitFor(() => (grid = control.Controls.OfType<DataGridView>().SingleOrDefault()) != null && Row(grid, employee) != null), "grid filled");
            return (form, control, grid);
        }

        [Fact]
        public void GridShowsFingerprintStateAndCardFiltersAndDeletesFingerprints()
        {
            var api = BackFixture.Api();
            var sidorova = api.GetEmployee(false).Single(e => e.Card == "1003");
            // Gives the employee with card 1003 a fingerprint, so that row shows the mark.
            Assert.True(api.TryPostFingerprint(new FingerprintModel { Owner = sidorova.Id, Number = 2, Fingerprint = "dGVtcGxhdGU=" }));

            var (form, control, grid) = Open("Sidorova Anna");
            // ✔ marks an employee with a fingerprint and an empty string one without.
            Assert.Equal("✔", Row(grid, "Ivanov Ivan").Cells["FPBtn"].Value);
            Assert.Equal("", Row(grid, "Petrov Petr").Cells["FPBtn"].Value);
            Assert.Equal("1002", Row(grid, "Petrov Petr").Cells["Card"].Value);
            Assert.Equal("✔", Row(grid, "Sidorova Anna").Cells["FPBtn"].Value);

            var panel = control.Controls.OfType<FlowLayoutPanel>().Single();
            var filter = panel.Controls.OfType<Button>().Single(b => b.Text == "🔍");
            panel.Controls.OfType<TextBox>().Single().Text = "ivan";
            var departments = panel.Controls.OfType<ComboBox>().Single();
            // Selects the last department in the list together with the name filter.
            departments.SelectedIndex = departments.Items.Count - 1;
            typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(filter, new object[] { System.EventArgs.Empty });
            Assert.True(Wait(() => Shows(grid, "Ivanov Ivan")), "filtered by name and department");

            panel.Controls.OfType<TextBox>().Single().Text = "sidorova";
            typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(filter, new object[] { System.EventArgs.Empty });
            Assert.True(Wait(() => Shows(grid, "Sidorova Anna")), "filtered by name");
            var titles = new List<string>();
            BackFixture.AnswerMessageBox(DialogResult.Yes, titles);
            Click(grid, 0, "DeleteBtn");
            // The mark is cleared once the fingerprints have been deleted.
            Assert.True(Wait(() => (string)grid.Rows[0].Cells["FPBtn"].Value == ""), "fingerprints deleted");
            Assert.Equal(new[] { "Deleting" }, titles);
            Assert.DoesNotContain(api.GetFingerprint(false), f => f.Owner == sidorova.Id);
            form.Close();
            // Closing the form leaves the fingerprints of the employee with card 1001 in place.
            Assert.Contains(api.GetFingerprint(false), f => f.Owner == api.GetEmployee(false).Single(e => e.Card == "1001").Id);
        }

        [Fact]
        public void FilterAndFingerprintButtonWorkTheGridOnItsOwnThread()
        {
            var user = new User { Id = Guid.NewGuid(), Name = new LocalizableName("Smirnov Oleg"), Code = "6", Employee = true };
            EntityManager.INSTANCE.Put(user);
            var (form, control, grid) = Open("Smirnov Oleg");
            // Any access to a control from a thread other than its own now throws, so the filter
            // and the button have to update the grid on its own thread.
            Control.CheckForIllegalCrossThreadCalls = true;
            try
            {
                var panel = control.Controls.OfType<FlowLayoutPanel>().Single();
                panel.Controls.OfType<TextBox>().Single().Text = "smirnov";
                typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(panel.Controls.OfType<Button>().Single(b => b.Text == "🔍"), new object[] { System.EventArgs.Empty });
                Assert.True(Wait(() => Shows(grid, "Smirnov Oleg")), "filtered");

                Click(grid, 0, "FPBtn");
                Assert.True(Wait(() => user.AuthCard != null && (string)grid.Rows[0].Cells["Card"].Value == user.AuthCard.Slip), "card given");
            }
            finally
            {
                // Reset before closing, so later tests run without the check.
                Control.CheckForIllegalCrossThreadCalls = false;
                form.Close();
            }
        }

        [Fact]
        public void FingerprintButtonGivesCardThenRegisteredFingerprintIsShown()
        {
            var api = BackFixture.Api();
            var user = new User { Id = Guid.NewGuid(), Name = new LocalizableName("Kuznetsova Olga"), Code = "5", Employee = true };
            EntityManager.INSTANCE.Put(user);
            var (form, control, grid) = Open("Kuznetsova Olga");
            try
            {
                // the fingerprint window (WPF) cannot open here: the card it is given is shown all the same
                Click(grid, Row(grid, "Kuznetsova Olga").Index, "FPBtn");
                // The button is done once the user has an AuthCard and the row shows its Slip.
                Assert.True(Wait(() => user.AuthCard != null && (string)Row(grid, "Kuznetsova Olga").Cells["Card"].Value == user.AuthCard.Slip), "card given");

                // what the window does once the scanner has enrolled the finger (BioControlWpf.DataBaseSend)
                Helper.SendEmployee(user.AuthCard.Slip, Guid.Empty, user.Id);
                var employee = api.GetEmployee(false).Single(e => e.ExtId == user.Id);
                // The ACS employee carries the same card, org 1 and the single allowed zone "1".
                Assert.Equal((user.AuthCard.Slip, 1, "1"), (employee.Card, employee.Org, string.Join(",", employee.AllowedZones)));
                Assert.True(api.TryPostFingerprint(new FingerprintModel { Owner = employee.Id, Number = 1, Fingerprint = "dGVtcGxhdGU=" }));
                // The refresh button reloads the grid, which then picks up the fingerprint just
                // posted.
                control.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "↻").PerformClick();
                Assert.Equal("✔", Row(grid, "Kuznetsova Olga").Cells["FPBtn"].Value);
            }
            finally
            {
                form.Close();
                // Deletes the ACS employees created for this user, so later runs start without
                // them.
                api.GetEmployee(false).Where(e => e.ExtId == user.Id).ToList().ForEach(e => api.TryDeleteEmployee(e.Id));
            }
        }
    }
}
