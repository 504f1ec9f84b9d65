using System;
using System.Linq;
using System.Windows.Forms;
using GetID.Back;
using GetID.Tests.Back;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Xunit;

namespace GetID.Tests.BackTabs
{
    // Job 13: transfer of the old server's employees and fingerprints (OldConfigInputBox → OldSettingsLoader)
    [Collection("Back")]
    public class OldSettingsTransferTests
    {
        const string Department = "6a1e2d3c-4b5a-4978-8e6f-5d4c3b2a1908";

        static string[] Transfer(string oldServer)
        {
            var box = new OldConfigInputBox();
            Ui.Field<TextBox>(box, "ServerAddressBox").Text = oldServer;
            Ui.Field<TextBox>(box, "OrgNumberBox").Text = "1";
            return Ui.Messages(() => Ui.Call(box, "CheckApplyData")).ToArray();
        }

        [Fact]
        public void OldServerEmployeesAndFingerprintsAreCreatedOnAcs()
        {
            var api = BackFixture.Api();
            var employeesBefore = api.GetEmployee(false).Select(e => e.Id).ToList();
            var fingersBefore = api.GetFingerprint(false).Select(f => f.Id).ToList();
            try
            {
                Assert.Equal(new[] { Resources.SettingsApplied }, Transfer(SettingsLoader.Instance.ServerAddress.ToString()));

                var created = api.GetEmployee(false).Where(e => !employeesBefore.Contains(e.Id)).ToList();
                Assert.Equal(new[] { "1001", "1002", "1003" }, created.Select(e => e.Card).OrderBy(c => c));
                Assert.All(created, e => Assert.Equal((1, new Guid(Department)), (e.Org, e.DefaultUnitId)));
                var finger = api.GetFingerprint(false).Single(f => !fingersBefore.Contains(f.Id));
                Assert.Equal(created.Single(e => e.Card == "1001").Id, finger.Owner);
                Assert.Equal(api.GetFingerprint(1).Fingerprint, finger.Fingerprint);
            }
            finally
            {
                api.GetFingerprint(false).Where(f => !fingersBefore.Contains(f.Id)).ToList().ForEach(f => api.TryDeleteFingerprint(f.Id));
                api.GetEmployee(false).Where(e => !employeesBefore.Contains(e.Id)).ToList().ForEach(e => api.TryDeleteEmployee(e.Id));
            }
        }

        [Fact]
        public void UnreachableOldServerTransfersNothing()
        {
            var count = BackFixture.Api().GetEmployee(false).Count;

            Assert.Equal(new[] { Resources.ErrorSend }, Transfer("http://127.0.0.1:1/"));
            Assert.Equal(count, BackFixture.Api().GetEmployee(false).Count);
        }
    }
}
