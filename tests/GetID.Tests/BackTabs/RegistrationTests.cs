/*
 * Tests registering this iiko server with the ACS and joining it to a chain through RegInputBox,
 * ChainForRegServersInputBox and ChainLoader. Results are read from the message texts and from
 * Organizations, a staff-account call that lists organizations on the ACS. Registration here stops
 * at a licence refusal, so those tests expect FailReg and an unchanged organization count. The
 * chain tests create ACS users with Ui.Staff, swap the saved login or server URL for the run, and
 * restore them in finally.
 */
using System.Collections.Generic;
using System.Linq;
using GetID.Tests.Back;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using LormeDor.iiko.Back.Plugins.Biometric.Registration;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Resto.Common;
using Xunit;

namespace GetID.Tests.BackTabs
{
    // Job 12: registering this iiko server (RegInputBox → RegLoader, ChainLoader) and joining a chain
    [Collection("Back")]
    public class RegistrationTests
    {
        /// <summary>
        /// This server's organization must carry this value as its ExtId once the chain user can
        /// see it.
        /// </summary>
        const string ServerGuid = "2f1c5b8e-7d3a-4e9b-a6c1-3b5d7e9f1a20";

        static List<Organization> Organizations() => Ui.Staff<List<Organization>>("GET", "organization/", null);

        [Fact]
        public void RegisterServerRunsUpToLicenceRefusalAndSaysSo()
        {
            var box = new RegInputBox();
            Ui.Field<System.Windows.Forms.TextBox>(box, "LoginIikoReg").Text = "admin";
            Ui.Field<System.Windows.Forms.TextBox>(box, "PasswordBox").Text = "resto#test";
            var before = Organizations().Count;

            // CheckApplyData is the box's private handler, called with a null sender and empty
            // args.
            var messages = Ui.Messages(() => Ui.Call(box, "CheckApplyData"));

            Assert.Equal(new[] { Resources.FailReg }, messages);
            Assert.Equal(before, Organizations().Count);
            // The saved login stays "getid" after the refused registration, so a failed attempt
            // must not overwrite the plugin's account.
            Assert.Equal("getid", SettingsLoader.Instance.Login);
        }

        [Fact]
        public void RegistrationPasswordIsMasked()
        {
            Assert.Equal('*', Ui.Field<System.Windows.Forms.TextBox>(new RegInputBox(), "PasswordBox").PasswordChar);
        }

        [Fact]
        public void AddInChainOfUnregisteredServerRegistersItUpToLicenceRefusal()
        {
            var url = ServerSession.CurrentSession.ServerUrl;
            // The session URL is swapped for this test and restored in finally, so other tests
            // keep the real one.
            ServerSession.CurrentSession.ServerUrl = "http://localhost:1/resto";
            try
            {
                // Saving registration settings first gives AddInChain the branch's address, port,
                // name and credentials to register with.
                ChainLoader.SaveSettings(new ChainData { ServerAddressReg = "http://localhost", PortReg = 1, OrgNameReg = "Branch", LoginReg = "branch", PasReg = "branch#test" });
                var before = Organizations().Count;

                var messages = Ui.Messages(() => ChainLoader.AddInChain("chain", "chain#test"));

                Assert.Equal(new[] { Resources.FailReg }, messages);
                Assert.Equal(before, Organizations().Count);
            }
            finally
            {
                ServerSession.CurrentSession.ServerUrl = url;
            }
        }

        [Fact]
        public void JoiningChainGivesChainUserAccessToThisOrganization()
        {
            // the restaurant works as its own ACS user "branch", which the chain's user replaces
            var branch = Ui.Staff<UserModel>("POST", "user/", new { username = "branch", password = "branch#test" });
            // Access level 2 on organization 1 ties the branch user to the restaurant's
            // organization before the join.
            Ui.Staff<OrgAccess>("POST", "orgaccess/", new OrgAccess { User = branch.Id, Org = 1, AccessLevel = 2 });
            Ui.Staff<UserModel>("POST", "user/", new { username = "chain", password = "chain#test" });
            var settings = SettingsLoader.Instance.Settings;
            // The saved credentials are kept in a tuple and restored in finally, because the test
            // logs in as "branch".
            var (login, pas) = (settings.Login, settings.Pas);
            settings.Login = "branch";
            settings.Pas = "branch#test";
            try
            {
                var box = new ChainForRegServersInputBox();
                Ui.Field<System.Windows.Forms.TextBox>(box, "LoginBox").Text = "chain";
                Ui.Field<System.Windows.Forms.TextBox>(box, "PasBox").Text = "chain#test";

                // A successful join shows no message box at all.
                Assert.Empty(Ui.Messages(() => Ui.Call(box, "CheckApplyData")));

                var chain = new ApiClient(SettingsLoader.Instance.ServerAddress, 10000, "chain", "chain#test");
                // After the join the chain user's own client sees this organization, and GetUserId
                // gives null for "branch", so that user is gone.
                Assert.Contains(chain.GetOrganization(), o => o.ExtId == ServerGuid);
                Assert.Null(chain.GetUserId("branch"));
                var saved = ChainLoader.GetCurrentConfig();
                // The saved chain config must record the chain login, the ACS address and the
                // restaurant name.
                Assert.Equal(("chain", "http://127.0.0.1", "GetID test restaurant"), (saved.LoginReg, saved.ServerAddressReg, saved.OrgNameReg));
            }
            finally
            {
                (settings.Login, settings.Pas) = (login, pas);
            }
        }

        [Fact]
        public void RejectedChainLoginIsReported()
        {
            Ui.Staff<UserModel>("POST", "user/", new { username = "chain-rejected", password = "chain#test" });
            var box = new ChainForRegServersInputBox();
            Ui.Field<System.Windows.Forms.TextBox>(box, "LoginBox").Text = "chain-rejected";
            // The chain-rejected user exists but the password is wrong, which must produce
            // ErrorAddChainServer.
            Ui.Field<System.Windows.Forms.TextBox>(box, "PasBox").Text = "wrong#test";

            var messages = Ui.Messages(() => Ui.Call(box, "CheckApplyData"));

            Assert.Equal(new[] { Resources.ErrorAddChainServer }, messages);
        }

        [Fact]
        public void UnknownChainUserIsRefused()
        {
            // A user that was never created is refused with the same message.
            var messages = Ui.Messages(() => ChainLoader.AddInChain("nobody", "nobody#test"));

            Assert.Equal(new[] { Resources.ErrorAddChainServer }, messages);
        }
    }
}
