/*
 * Keeps the plugin settings in a lazily loaded singleton and compares a version string with the
 * running assembly. On first access, the Settings getter calls LoadSettings. That first fetches
 * the settings JSON stored on the biometric (ACS) server for the organization matching the host
 * restaurant's department. Only if that fails does it read the JSON text box saved in the iiko
 * plugin settings. Failures are logged rather than thrown, so Settings can return null, and it
 * retries on each later access until a load succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.Biometric.ApiClient;
using LormeDor.iiko.Front.Biometric.DTOs;
using LormeDor.iiko.Front.Biometric.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Settings;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace LormeDor.iiko.Front.Biometric.Settings
{
    /// <summary>
    /// Loader of plugin settings
    /// </summary>
    public class SettingsLoader
    {
        /// <summary>
        /// Instance of loader
        /// </summary>
        private static readonly SettingsLoader _instance = new SettingsLoader();

        /// <summary>
        /// Instance of loading settings
        /// </summary>
        public static SettingsLoader Instance
        {
            get
            {
                return _instance;
            }
        }

        private static SettingsDTO _settings;

        /// <summary>
        /// Settings
        /// </summary>
        public SettingsDTO Settings
        {
            get
            {
                // A failed load leaves _settings null, so every later access tries both sources
                // again.
                if (_settings == null) _instance.LoadSettings();

                return _settings;
            }
        }

        public static Guid AssemblyId;
        public static Guid SettingId;

        private string[] versioninfo;
        private string versionMajor;
        private string versionMinor;

        /// <summary>
        /// Create instance of loader
        /// </summary>
        private SettingsLoader()
        {
            // SettingId is the key used to read the iiko plugin settings in LoadSettingsFromIiko.
            AssemblyId = new Guid("47bb7fbc-a521-48e0-8bab-c0fde49d1e30");
            SettingId = new Guid("47bb7fbc-a521-48e0-8bab-c0fde49d1e36");
            PluginContext.Log.Info(String.Format("assemblyId - {0}", AssemblyId));
        }

        /// <summary>
        /// This lets the catch below also receive corrupted-state exceptions such as access
        /// violations, which .NET Framework otherwise does not deliver to catch blocks.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void LoadSettings()
        {
            try
            {
                SettingsDTO result = LoadSettingsFromAcs();

                if (result != null)
                {
                    _settings = result;
                    return;
                }

                result = LoadSettingsFromIiko();

                if (result != null)
                {
                    // Settings that are still stored in iiko but flagged as moved are rejected;
                    // the throw is caught below and _settings stays null.
                    if (result.IsSettingsMovedToAcs)
                    {
                        throw new Exception("Settings alredy moved to acs server!");
                    }

                    _settings = result;
                    return;
                }

                throw new Exception("Failed to load any settings!");
            }
            catch (Exception e)
            {
                // Every failure in this method ends here as a log entry only, including both
                // throws above.
                PluginContext.Log.Error(String.Format("[SettingsLoader:LoadSettings] Error: {0}", e));
            }
        }

        private SettingsDTO LoadSettingsFromAcs()
        {
            SettingsDTO result;

            try
            {
                ApiClient client = new ApiClient(new Uri(Properties.Settings.Default.BiometricServerAddress), 10000, "<login>", "<password>");
                // If no organization matches the department id, org is null and org.Id throws; the
                // catch then returns null. The same happens when no server matches.
                LormeDor.Biometric.ApiClient.Models.Organization org = client.GetOrganization().FirstOrDefault(o => o.ExtId == PluginContext.Operations.GetHostRestaurant().DepartmentId.ToString());
                LormeDor.Biometric.ApiClient.Models.Server server = client.GetServer().FirstOrDefault(s => s.Org == org.Id);

                // A copy of the JSON is logged with the three secret fields masked; secrets that
                // are missing or empty are left unchanged.
                var loggedSettings = Newtonsoft.Json.Linq.JObject.Parse(server.PluginSettings);
                foreach (var secret in new[] { "BiometricServerToken", "BiometricPassword", "IikoPassword" })
                    if (!String.IsNullOrEmpty((string)loggedSettings[secret]))
                        loggedSettings[secret] = "***";
                PluginContext.Log.Info(String.Format("[SettingsLoader:LoadSettingsFromAcs] PluginSettings loaded from biometric server: {0}", loggedSettings.ToString(Formatting.None)));

                // The original, unmasked JSON is what gets deserialized into the settings.
                result = JsonConvert.DeserializeObject<SettingsDTO>(server.PluginSettings);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(String.Format("[SettingsLoader:LoadSettingsFromAcs] Error: {0}", e));
                result = null;
            }
            return result;
        }

        private SettingsDTO LoadSettingsFromIiko()
        {
            IPluginSettings pluginSettings = PluginContext.Integration.GetPluginSettings(SettingId);

            IList<ISetting> settingList = pluginSettings.GetSettings();

            // Only the first setting is read, and only if it is a TextBox; otherwise textbox is
            // null, both parse attempts throw, and the outer catch returns null.
            TextBox textbox = settingList.FirstOrDefault() as TextBox;

            SettingsDTO settings = null;
            try
            {
                // The first attempt treats the value as a quoted, escaped JSON string: it drops
                // the first and last characters and removes every backslash, so "{\"Timeout\":5}"
                // becomes {"Timeout":5}. If that fails, the raw value is parsed unchanged.
                try
                {
                    // Workaround
                    settings =
                        JsonConvert.DeserializeObject<SettingsDTO>(textbox.Value.Substring(1, textbox.Value.Length - 2)
                            .Replace("\\", ""));
                }
                catch (Exception)
                {
                    settings =
                        JsonConvert.DeserializeObject<SettingsDTO>(textbox.Value);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Error while deserializing settings: {e}");
            }

            return settings;
        }

        /// <summary>
        /// Only the major and minor parts are compared, so "3.2.9" matches assembly version
        /// 3.2.0.0. A string without a dot makes versioninfo[1] throw.
        /// </summary>
        public bool AreVersionsEquals(string Version)
        {
            versioninfo = Version.Split('.');
            versionMajor = versioninfo[0];
            versionMinor = versioninfo[1];
            // The parts are compared as text, so "03" does not match major version 3.
            if (!(Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() == versionMajor) || !(Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString() == versionMinor))
            {
                PluginContext.Log.Error("BiometricPlugin: Versions are not equal: front version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ", version from settings:  " + versionMajor + "." + versionMinor);
                return false;
            }
            else
            {
                PluginContext.Log.Info("BiometricPlugin: Versions are equal: front version: " + Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString() + ", version from settings:" + versionMajor + "." + versionMinor);
                return true;
            }
        }
    }
}
