/*
 * Checks which source SettingsLoader.LoadSettings prefers. When plugin settings are stored on the
 * ACS server entry for org 1, the iiko address comes from them and IsSettingsMovedToAcs is true.
 * Once PluginSettings is cleared on the server, the loader falls back to the local plugin settings
 * and the flag turns false.
 */
using System.Linq;
using LormeDor.Biometric.ApiClient;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Xunit;

namespace GetID.Tests.Back
{
    // SettingsLoader: the settings kept on the ACS server come first, the iiko plugin settings only without them
    [Collection("Back")]
    public class SettingsLoaderTests
    {
        readonly BackFixture _back;

        public SettingsLoaderTests(BackFixture back)
        {
            _back = back;
        }

        [Fact]
        public void AcsSettingsComeFirstThenIikoPluginSettings()
        {
            // A snapshot of the current settings, written back in finally.
            var saved = SettingsLoader.Instance.Settings;
            var admin = new ApiClient(SettingsLoader.Instance.ServerAddress, 10000, "<API_LOGIN>", "<API_PASSWORD>");
            var server = admin.GetServer().Single(s => s.Org == 1);
            try
            {
                SettingsLoader.Instance.LoadSettings();
                Assert.Equal(_back.IikoUrl, SettingsLoader.Instance.IikoServerAddress);
                Assert.True(SettingsLoader.Instance.Settings.IsSettingsMovedToAcs);

                // An empty PluginSettings makes the server entry hold no settings, which forces
                // the fallback.
                server.PluginSettings = "";
                Assert.True(admin.TryPutServer(server.Id, server));
                SettingsLoader.Instance.LoadSettings();
                Assert.Equal("http://127.0.0.1:18080/", SettingsLoader.Instance.IikoServerAddress);
                Assert.False(SettingsLoader.Instance.Settings.IsSettingsMovedToAcs);
            }
            finally
            {
                // Puts the snapshot back on the ACS so the other tests in the collection find
                // their settings again.
                Assert.True(SettingsLoader.Instance.TrySaveSettingsToAcs(saved));
            }
        }
    }
}
