/*
 * Holds the plugin settings as a lazily loaded singleton. Loading first reads the JSON stored in
 * PluginSettings of this organization's server record on the biometric server. If there is none,
 * it falls back to the plugin settings entity in iiko, converted to SettingsData. Saving writes
 * only to the biometric server and flags the settings as moved there. Failed loads are logged and
 * leave the previously loaded settings in place.
 */
using System;
using System.Linq;
using LormeDor.Biometric.ApiClient;
using LormeDor.iiko.Back.Plugins.Biometric.Helpers;
using Newtonsoft.Json;
using Resto.Common.Plugins;
using Resto.Data;
using Resto.Framework.Data;

namespace LormeDor.iiko.Back.Plugins.Biometric.Settings
{
    /// <summary>
    /// Загрузчик настроек плагина: настройки сервера iiko на биометрическом сервере (PluginSettings),
    /// иначе - настройки плагина в iiko
    /// </summary>
    public class SettingsLoader
    {
        private static readonly SettingsLoader _instance = new SettingsLoader();

        public static SettingsLoader Instance => _instance;

        public static readonly Guid AssemblyId = new Guid("47bb7fbc-a521-48e0-8bab-c0fde49d1e30");
        /// <summary>
        /// Key of the iiko PluginSettings entity read by LoadSettingsFromIiko.
        /// </summary>
        public static readonly Guid SettingId = new Guid("47bb7fbc-a521-48e0-8bab-c0fde49d1e36");

        /// <summary>
        /// Null until a load or save succeeds.
        /// </summary>
        private SettingsData _settings;

        private SettingsLoader()
        {
        }

        public SettingsData Settings
        {
            get
            {
                // If this load fails the field stays null, so each later access tries again and
                // may return null.
                if (_settings == null)
                    LoadSettings();

                return _settings;
            }
        }

        /// <summary>
        /// Адрес биометрического сервера из конфигурации плагина: по нему загружаются и сохраняются все остальные настройки
        /// </summary>
        public Uri ServerAddress => new Uri(Properties.Settings.Default.BiometricServerAddress);

        /// <summary>
        /// These shortcuts read through Settings, so any of them can trigger the first load.
        /// </summary>
        public int Timeout => Settings.Timeout;
        public string Login => Settings.Login;
        public string Pas => Settings.Pas;
        public string GuidOrg => Settings.GuidOrg;
        public string Chain => Settings.Chain;
        public string IikoServerAddress => Settings.IikoServerAddress;
        public string UserName => Settings.UserName;
        public string Password => Settings.Password;
        public bool TimeControlCheck => Settings.TimeControlCheck;

        public void LoadSettings()
        {
            try
            {
                // Returns null both when the server holds no settings and when the request fails,
                // so either case falls back to iiko.
                var settings = LoadSettingsFromAcs();

                if (settings == null)
                {
                    settings = LoadSettingsFromIiko();

                    // An iiko copy flagged as moved is not used: the load fails and the previous
                    // settings are kept.
                    if (settings != null && settings.IsSettingsMovedToAcs)
                        throw new Exception("Settings are moved to acs server, but acs server has no settings!");
                }

                if (settings == null)
                    throw new Exception("Failed to load any settings!");

                _settings = settings;
                NLogger.Log.Info($"[SettingsLoader:LoadSettings] Settings loaded\n{_settings.ToString()}");
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[SettingsLoader:LoadSettings] Error: {ex}");
            }
        }

        /// <summary>
        /// Сохраняет настройки в PluginSettings сервера этой организации на биометрическом сервере
        /// </summary>
        public bool TrySaveSettingsToAcs(SettingsData settings)
        {
            try
            {
                // Set before serializing so the stored JSON carries the flag. It stays set on the
                // caller's object even if the save fails.
                settings.IsSettingsMovedToAcs = true;

                var server = GetAcsServer(out var apiClient);
                if (server == null)
                {
                    NLogger.Log.Error($"[SettingsLoader:TrySaveSettingsToAcs] Server of organization {Helper.GetServerGuid()} not found on acs server");
                    return false;
                }

                // The whole SettingsData object is written as one JSON string into the server
                // record, which is then sent back with its other fields as read.
                server.PluginSettings = JsonConvert.SerializeObject(settings);
                if (!apiClient.TryPutServer(server.Id, server))
                {
                    NLogger.Log.Error($"[SettingsLoader:TrySaveSettingsToAcs] Failed to save settings of server {server.Id}");
                    return false;
                }

                // The cached settings are replaced only after the server accepted the write.
                _settings = settings;
                NLogger.Log.Info($"[SettingsLoader:TrySaveSettingsToAcs] Settings saved to server {server.Id}");
                return true;
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[SettingsLoader:TrySaveSettingsToAcs] Error: {ex}");
                return false;
            }
        }

        private LormeDor.Biometric.ApiClient.Models.Server GetAcsServer(out ApiClient apiClient)
        {
            // A new client is built on each call; the out parameter hands it to
            // TrySaveSettingsToAcs for the following PUT.
            apiClient = new ApiClient(ServerAddress, 10000, "<API_LOGIN>", "<API_PASSWORD>");

            var serverGuid = Helper.GetServerGuid();
            // Matches the organization whose ExtId is this server's GUID, which RegLoader sets at
            // registration. Only the first match and its first server are used.
            var org = apiClient.GetOrganization().FirstOrDefault(o => o.ExtId == serverGuid);
            if (org == null)
                return null;

            return apiClient.GetServer().FirstOrDefault(s => s.Org == org.Id);
        }

        private SettingsData LoadSettingsFromAcs()
        {
            try
            {
                var server = GetAcsServer(out _);
                // A missing organization, a missing server and empty PluginSettings all give null.
                if (string.IsNullOrEmpty(server?.PluginSettings))
                {
                    NLogger.Log.Warn("[SettingsLoader:LoadSettingsFromAcs] Acs server has no settings of this organization");
                    return null;
                }

                // A JSON literal null deserializes to null and also counts as no settings.
                return JsonConvert.DeserializeObject<SettingsData>(server.PluginSettings);
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[SettingsLoader:LoadSettingsFromAcs] Error: {ex}");
                return null;
            }
        }

        private SettingsData LoadSettingsFromIiko()
        {
            // Exceptions here are not caught in this method; they reach the catch in LoadSettings.
            var pluginSettings = EntityManager.INSTANCE.GetAll<PluginSettings>().FirstOrDefault(s => s.PluginKey == SettingId);
            if (pluginSettings == null)
                return null;

            // Only the first TextBox among the deserialized items is read, and its Value holds the
            // settings as JSON.
            var textBox = PluginSettingsService.Deserialize(pluginSettings.RawValue).OfType<TextBox>().FirstOrDefault();
            if (textBox?.Value == null)
                return null;

            var iikoSettings = JsonConvert.DeserializeObject<IikoSettingsData>(textBox.Value);
            return iikoSettings == null ? null : new SettingsData(iikoSettings);
        }
    }
}
