/*
 * Works the core settings tab and the extra settings box through the Ui helpers: controls are
 * reached by field name, handlers are called by method name, and the messages shown are collected.
 * Results are checked in the settings JSON kept as PluginSettings on the ACS server entry for org
 * 1, read by SettingsOnAcs, and in the Monitoring change log. The tests cover a registered server,
 * a failed save, a closed chain dialog, an unregistered server URL and the extra settings. Shared
 * settings and the session URL are restored in finally.
 */
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GetID.Tests.Back;
using LormeDor.iiko.Back.Plugins.Biometric;
using LormeDor.iiko.Back.Plugins.Biometric.ExtraSettings;
using LormeDor.iiko.Back.Plugins.Biometric.Mods;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using LormeDor.iiko.Back.Plugins.Biometric.Registration;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Newtonsoft.Json;
using Resto.Common;
using Xunit;

namespace GetID.Tests.BackTabs
{
    // Job 12: the core settings tab (registration state, connection checks, saving with the change log) and the extra settings
    [Collection("Back")]
    public class CoreSettingsTabTests
    {
        /// <summary>
        /// Deserialized fresh on every call, so each assertion sees what the server holds at that
        /// moment.
        /// </summary>
        static SettingsData SettingsOnAcs() =>
            JsonConvert.DeserializeObject<SettingsData>(BackFixture.Api().GetServer().Single(s => s.Org == 1).PluginSettings);

        [Fact]
        public void RegisteredServerIsCheckedAndItsSettingsSavedWithChangeLog()
        {
            var control = new CoreSettingsUserControl();
            // The label joins the InBioServer resource, two spaces and the server's name.
            Assert.Equal(Resources.InBioServer + "  GetID test restaurant", Ui.Field<Label>(control, "ConnectedToServer").Text);

            var messages = Ui.Messages(() =>
            {
                Ui.Call(control, "CheckACSServerConnection");
                Ui.Call(control, "CheckIikoServerConnection");
            });
            // One success message per check, ACS first and iiko second.
            Assert.Equal(new[] { Resources.AcsConnectionSuccessful, Resources.IikoAuthorizationSuccessful }, messages);
            Assert.Equal(Color.Green, Ui.Field<Label>(control, "AcsServerConnectionStatus").ForeColor);
            Assert.Equal(Color.Green, Ui.Field<Label>(control, "IikoServerConnectionStatus").ForeColor);

            var retryCount = Ui.Field<TextBox>(control, "RetryCount");
            var previous = retryCount.Text;
            retryCount.Text = "7";
            // A successful save shows no message at all.
            Assert.Empty(Ui.Messages(() => Ui.Call(control, "CheckApplyData")));

            Assert.Equal(7, SettingsOnAcs().RetryCount);
            // Saving also stores a ServerToken in the settings on the ACS.
            Assert.False(string.IsNullOrEmpty(SettingsOnAcs().ServerToken));
            Assert.Equal("7", Ui.Field<TextBox>(control, "RetryCount").Text);
            var monitoring = new MonitoringUserControl().Controls.OfType<DataGridView>().Single();
            // Row 7 of Monitoring shows the change with both its old and its new value.
            Assert.Contains($"'RetryCount' from '{previous}' to '7'", (string)monitoring.Rows[7].Cells["Status"].Value);

            // the first save, when no settings were loaded yet, stores them as well
            var first = new CoreSettingsUserControl();
            // A null _prevSettings stands for settings not yet loaded.
            typeof(CoreSettingsUserControl).GetField("_prevSettings", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(first, null);
            // With passIgnore cleared, the password typed in is saved along with the rest.
            Ui.Field<CheckBox>(first, "passIgnore").Checked = false;
            Ui.Field<TextBox>(first, "Password").Text = "resto#test";
            Ui.Field<TextBox>(first, "RetryCount").Text = "6";
            Assert.Empty(Ui.Messages(() => Ui.Call(first, "CheckApplyData")));
            Assert.Equal(6, SettingsOnAcs().RetryCount);
        }

        [Fact]
        public void SaveThatFailsLeavesOneSetOfControls()
        {
            var control = new CoreSettingsUserControl();
            var submit = Ui.Field<Button>(control, "SubmitButton");
            // A non-numeric threshold makes the save fail with exactly one message.
            Ui.Field<TextBox>(control, "Threshold").Text = "abc";

            Assert.Single(Ui.Messages(() => Ui.Call(control, "CheckApplyData")));

            // After the failed save the controls are rebuilt: exactly one SubmitButton remains and
            // the old one is disposed.
            Assert.Single(control.Controls.Cast<Control>(), c => c.Name == "SubmitButton");
            Assert.True(submit.IsDisposed);
        }

        [Fact]
        public void ChainDialogClosedLeavesSettingsPageOfRegisteredServer()
        {
            var control = new CoreSettingsUserControl();

            // Closes the chain dialog as soon as it opens.
            Ui.Answering(f => f is ChainForRegServersInputBox, f => f.Close(), () => Ui.Call(control, "AddInChain"));

            // The control must go back to the settings page, which holds the current SubmitButton.
            Assert.Contains(Ui.Field<Button>(control, "SubmitButton"), control.Controls.Cast<Control>());
        }

        [Fact]
        public void UnregisteredServerOffersRegistrationAndChain()
        {
            var url = ServerSession.CurrentSession.ServerUrl;
            // A server URL that the ACS does not know as registered.
            ServerSession.CurrentSession.ServerUrl = "http://localhost:1/resto";
            try
            {
                var control = new CoreSettingsUserControl();

                // Exactly these three controls, in this order.
                Assert.Equal(new[] { "NewServer", "ServerNotRegistrdTitle", "AddChain" }, control.Controls.Cast<Control>().Select(c => c.Name));
            }
            finally
            {
                ServerSession.CurrentSession.ServerUrl = url;
            }
        }

        [Fact]
        public void ExtraSettingsAreSavedAndReadBack()
        {
            var box = new ExtraSettingsBox();
            Ui.Field<CheckBox>(box, "UseAuthUserByFP").Checked = true;
            Ui.Field<CheckBox>(box, "IsAdmin").Checked = true;
            try
            {
                // The save shows only the SettingsApplied message.
                Assert.Equal(new[] { Resources.SettingsApplied }, Ui.Messages(() => Ui.Call(box, "SaveSettings")));

                Assert.True(SettingsOnAcs().UseAuthUserByFP && SettingsOnAcs().IsAdmin);
                var reopened = new ExtraSettingsBox();
                Assert.True(Ui.Field<CheckBox>(reopened, "UseAuthUserByFP").Checked);
                Assert.True(Ui.Field<CheckBox>(reopened, "IsAdmin").Checked);

                // saving the core settings keeps them
                Assert.Empty(Ui.Messages(() => Ui.Call(new CoreSettingsUserControl(), "CheckApplyData")));
                Assert.True(SettingsOnAcs().UseAuthUserByFP && SettingsOnAcs().IsAdmin);
            }
            finally
            {
                var settings = SettingsLoader.Instance.Settings;
                // Switches both flags off again and saves, so the other tests see the defaults.
                settings.UseAuthUserByFP = settings.IsAdmin = false;
                SettingsLoader.Instance.TrySaveSettingsToAcs(settings);
            }
        }

        [Fact]
        public void ExtraSettingsNotSavedAreReported()
        {
            var settings = LormeDor.iiko.Back.Plugins.Biometric.Properties.Settings.Default;
            var address = settings.BiometricServerAddress;
            // An unreachable biometric server address, so the save has to fail.
            settings["BiometricServerAddress"] = "http://127.0.0.1:1/api/0/";
            try
            {
                // The failure is reported with the FailApi message only.
                Assert.Equal(new[] { Resources.FailApi }, Ui.Messages(() => Ui.Call(new ExtraSettingsBox(), "SaveSettings")));
            }
            finally
            {
                settings["BiometricServerAddress"] = address;
            }
        }
    }
}
