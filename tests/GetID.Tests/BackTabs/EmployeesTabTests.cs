using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;
using GetID.Tests.Back;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Employees;
using Xunit;

namespace GetID.Tests.BackTabs
{
    // Job 13: the Employees tab as a user works it
    [Collection("Back")]
    public class EmployeesTabTests
    {
        static DataGridViewRow Row(DataGridView grid, string name) =>
            grid.Rows.Cast<DataGridViewRow>().SingleOrDefault(r => r.Cells["Employee"].Value.ToString() == name);

        // the tab fills its grid from worker threads: the test thread waits without pumping the grid's messages meanwhile
        static bool Wait(System.Func<bool> condition) => SpinWait.SpinUntil(condition, 15000);

        static bool Shows(DataGridView grid, string name) =>
            grid.Rows.Count == 1 && grid.Rows[0].Cells["Employee"].Value?.ToString() == name && grid.Rows[0].Cells["FPBtn"].Value != null;

        [Fact]
        public void GridShowsFingerprintStateAndCardFiltersAndDeletesFingerprints()
        {
            var api = BackFixture.Api();
            var sidorova = api.GetEmployee(false).Single(e => e.Card == "1003");
            Assert.True(api.TryPostFingerprint(new FingerprintModel { Owner = sidorova.Id, Number = 2, Fingerprint = "dGVtcGxhdGU=" }));

            var control = new EmployeesUserControl();
            var form = new Form();
            form.Controls.Add(control);
            form.Show();
            DataGridView grid = null;
            Assert.True(BackFixture.WaitFor(() => (grid = control.Controls.OfType<DataGridView>().SingleOrDefault()) != null && Row(grid, "Sidorova Anna") != null), "grid filled");
            Assert.Equal("✔", Row(grid, "Ivanov Ivan").Cells["FPBtn"].Value);
            Assert.Equal("", Row(grid, "Petrov Petr").Cells["FPBtn"].Value);
            Assert.Equal("1002", Row(grid, "Petrov Petr").Cells["Card"].Value);
            Assert.Equal("✔", Row(grid, "Sidorova Anna").Cells["FPBtn"].Value);

            var panel = control.Controls.OfType<FlowLayoutPanel>().Single();
            var filter = panel.Controls.OfType<Button>().Single(b => b.Text == "🔍");
            panel.Controls.OfType<TextBox>().Single().Text = "ivan";
            var departments = panel.Controls.OfType<ComboBox>().Single();
            departments.SelectedIndex = departments.Items.Count - 1;
            typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(filter, new object[] { System.EventArgs.Empty });
            Assert.True(Wait(() => Shows(grid, "Ivanov Ivan")), "filtered by name and department");

            panel.Controls.OfType<TextBox>().Single().Text = "sidorova";
            typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(filter, new object[] { System.EventArgs.Empty });
            Assert.True(Wait(() => Shows(grid, "Sidorova Anna")), "filtered by name");
            var titles = new List<string>();
            BackFixture.AnswerMessageBox(DialogResult.Yes, titles);
            typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.Columns["DeleteBtn"].Index, 0) });
            Assert.True(Wait(() => (string)grid.Rows[0].Cells["FPBtn"].Value == ""), "fingerprints deleted");
            Assert.Equal(new[] { "Deleting" }, titles);
            Assert.DoesNotContain(api.GetFingerprint(false), f => f.Owner == sidorova.Id);
            form.Close();
            Assert.Contains(api.GetFingerprint(false), f => f.Owner == api.GetEmployee(false).Single(e => e.Card == "1001").Id);
        }
    }
}
