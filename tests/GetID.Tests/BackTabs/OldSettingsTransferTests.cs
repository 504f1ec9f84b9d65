/*
 * Tests moving employees and fingerprints from an old server into the ACS through
 * OldConfigInputBox. Transfer fills the box's private address and organization-number fields, runs
 * its CheckApplyData handler and returns the texts of the message boxes it shows. The first test
 * points the box at the ACS itself and uses its seeded data as the old server. TransferFrom
 * instead starts a separate AcsServer on a free port, fed with a temporary JSON file of the given
 * users and fingerprints. Each test finds what it created by comparing ids against those listed
 * before the run, and deletes exactly those afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GetID.Back;
using GetID.Tests.Back;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Newtonsoft.Json;
using Xunit;

namespace GetID.Tests.BackTabs
{
    // Job 13: transfer of the old server's employees and fingerprints (OldConfigInputBox → OldSettingsLoader)
    [Collection("Back")]
    public class OldSettingsTransferTests
    {
        /// <summary>
        /// Every transferred employee is expected to get this department as its default unit.
        /// </summary>
        const string Department = "6a1e2d3c-4b5a-4978-8e6f-5d4c3b2a1908";

        static string[] Transfer(string oldServer)
        {
            var box = new OldConfigInputBox();
            Ui.Field<TextBox>(box, "ServerAddressBox").Text = oldServer;
            Ui.Field<TextBox>(box, "OrgNumberBox").Text = "1";
            // Organization number "1" is the value later checked as each created employee's Org.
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
                // Here the old-server address is the ACS's own, so the transfer reads back its
                // seeded employees and fingerprints.
                Assert.Equal(new[] { Resources.SettingsApplied }, Transfer(SettingsLoader.Instance.ServerAddress.ToString()));

                var created = api.GetEmployee(false).Where(e => !employeesBefore.Contains(e.Id)).ToList();
                // Three cards are expected; sorting them first means creation order does not
                // matter.
                Assert.Equal(new[] { "1001", "1002", "1003" }, created.Select(e => e.Card).OrderBy(c => c));
                Assert.All(created, e => Assert.Equal((1, new Guid(Department)), (e.Org, e.DefaultUnitId)));
                var finger = api.GetFingerprint(false).Single(f => !fingersBefore.Contains(f.Id));
                Assert.Equal(created.Single(e => e.Card == "1001").Id, finger.Owner);
                // The copied fingerprint data must match fingerprint 1 read from the same server.
                Assert.Equal(api.GetFingerprint(1).Fingerprint, finger.Fingerprint);
            }
            finally
            {
                // Fingerprints are deleted first, then employees, each only if its id was absent
                // before the test.
                api.GetFingerprint(false).Where(f => !fingersBefore.Contains(f.Id)).ToList().ForEach(f => api.TryDeleteFingerprint(f.Id));
                api.GetEmployee(false).Where(e => !employeesBefore.Contains(e.Id)).ToList().ForEach(e => api.TryDeleteEmployee(e.Id));
            }
        }

        /// <summary>Transfer from an old server holding these users and fingerprints; gives the messages and what was created on the ACS.</summary>
        static (string[], List<Employee>, List<FingerprintModel>) TransferFrom(object users, object fingers)
        {
            var api = BackFixture.Api();
            var employeesBefore = api.GetEmployee(false).Select(e => e.Id).ToList();
            var fingersBefore = api.GetFingerprint(false).Select(f => f.Id).ToList();
            var data = Path.GetTempFileName();
            // The file holds one oldServer entry with a token and the given users and fingers
            // arrays, built from anonymous objects so each test shapes its own records.
            File.WriteAllText(data, JsonConvert.SerializeObject(new { oldServer = new { token = "123", users, fingers } }));
            // Ports.FreePort supplies an unused port so this second server does not clash with the
            // fixture's.
            var old = new AcsServer.AcsServer($"http://127.0.0.1:{Ports.FreePort()}/", data);
            old.Start();
            try
            {
                var messages = Transfer(old.BaseAddress.ToString());
                // The created lists are built here, before the finally below deletes those
                // records, so the caller gets the records as they were read.
                return (messages, api.GetEmployee(false).Where(e => !employeesBefore.Contains(e.Id)).ToList(), api.GetFingerprint(false).Where(f => !fingersBefore.Contains(f.Id)).ToList());
            }
            finally
            {
                // Teardown stops the old server, removes its data file and deletes whatever the
                // transfer created on the ACS.
                old.Dispose();
                File.Delete(data);
                api.GetFingerprint(false).Where(f => !fingersBefore.Contains(f.Id)).ToList().ForEach(f => api.TryDeleteFingerprint(f.Id));
                api.GetEmployee(false).Where(e => !employeesBefore.Contains(e.Id)).ToList().ForEach(e => api.TryDeleteEmployee(e.Id));
            }
        }

        [Fact]
        public void OldEmployeeWithoutCardIsSkipped()
        {
            // One user has a null card and one has card "1004"; only the second may become an
            // employee, and the transfer must still report success.
            var (messages, created, _) = TransferFrom(new[] { new { EmployeeId = Guid.NewGuid(), Card = (string)null }, new { EmployeeId = Guid.NewGuid(), Card = "1004" } }, new object[0]);

            Assert.Equal(new[] { Resources.SettingsApplied }, messages);
            Assert.Equal(new[] { "1004" }, created.Select(e => e.Card));
        }

        [Fact]
        public void FingerprintOfUntransferredEmployeeGivesNoOwnerToOthers()
        {
            Guid transferred = Guid.NewGuid(), skipped = Guid.NewGuid();
            // The user with card "none" is expected to be skipped, so fingerprint 1 must not be
            // given to anyone, while fingerprint 2 goes to the one created employee with its
            // number and data unchanged.
            var (messages, created, fingers) = TransferFrom(
                new[] { new { EmployeeId = transferred, Card = "1004" }, new { EmployeeId = skipped, Card = "none" } },
                new[] { new { Id = 1, EmployeeId = skipped, Number = 1, Fingerprint = "c2tpcHBlZA==" }, new { Id = 2, EmployeeId = transferred, Number = 2, Fingerprint = "dHJhbnNmZXJyZWQ=" } });

            Assert.Equal(new[] { Resources.SettingsApplied }, messages);
            Assert.Equal(new[] { (created.Single().Id, 2, "dHJhbnNmZXJyZWQ=") }, fingers.Select(f => (f.Owner, f.Number, f.Fingerprint)));
        }

        [Fact]
        public void UnreachableOldServerTransfersNothing()
        {
            var count = BackFixture.Api().GetEmployee(false).Count;

            // An address that cannot be reached must produce ErrorSend alone, and the employee
            // count must not change.
            Assert.Equal(new[] { Resources.ErrorSend }, Transfer("http://127.0.0.1:1/"));
            Assert.Equal(count, BackFixture.Api().GetEmployee(false).Count);
        }
    }
}
