using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GetID.Tests.Back;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Mods;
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
            Assert.Equal(Mode.Main, acs.Mode);
            var control = new ModsUserControl();
            var grid = control.Controls.OfType<DataGridView>().Single();
            try
            {
                grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Role"].Value == "ACS").Cells["Mode"].Value = "Control";
                var save = control.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single();
                Ui.Messages(() => typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(save, new object[] { EventArgs.Empty }));

                Assert.Equal(Mode.Control, api.GetRoles(false).Single(r => r.Id == acs.Id).Mode);
            }
            finally
            {
                api.TryPatchRole(acs.Id, acs);
            }
        }
    }
}
