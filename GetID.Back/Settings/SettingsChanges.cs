/*
 * Keeps a rolling list of text entries inside one plugin settings record, stored as a JSON array
 * in a single text-box setting keyed "SettingsChanges". Every read or write of RecentLog first
 * reloads the list from EntityManager, so the static changes field only holds a working copy. A
 * write appends the new entry, dropping the oldest one first when exactly ten are stored, then
 * serializes the list and sends it through the front update service. A read joins the entries with
 * no separator.
 */
using Newtonsoft.Json;
using Resto.Common.Plugins;
using Resto.Data;
using Resto.Framework.Data;
using Resto.UI.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace LormeDor.iiko.Back.Plugins.Biometric.Settings
{
    static class SettingsChanges
    {
        public static Guid assemblyId = new Guid("47bb7fbc-a521-48e0-8bab-c0fde49d1e49");
        /// <summary>
        /// Load uses this as the lookup key and Save passes it when building the record, which ties
        /// the record that is saved to the one that is read back.
        /// </summary>
        public static Guid settingId = new Guid("47bb7fbc-a521-48e0-8bab-c0fde49d1e52");
        public static Uri serverAddress = SettingsLoader.Instance.ServerAddress;
        private static List<string> changes;

        public static string RecentLog
        {
            get
            {
                // The list is reloaded on every read, so entries written elsewhere since the last
                // call are included.
                changes = Load();
                StringBuilder sb = new StringBuilder();

                foreach(string log in changes)
                {
                    sb.Append(log);
                }


                return sb.ToString();
            }
            set
            {
                changes = Load();
                // With exactly ten entries, the oldest one, at index 0, is removed before the
                // append. Entries 1 to 10 plus a new value become 2 to 10 plus that value.
                if(changes.Count == 10)
                {
                    changes.RemoveAt(0);
                }

                changes.Add(value);
                Save(changes);
            }
        }

        static List<string> Load()
        {

            // Fetches every PluginSettings entity and takes the first whose PluginKey equals
            // settingId. If none is found, an empty list is returned, so the first write starts a
            // new record.
            ReadOnlyCollection<PluginSettings> allSettings = EntityManager.INSTANCE.GetAll<PluginSettings>();

            PluginSettings pluginSettings = allSettings.FirstOrDefault(s => s.PluginKey == settingId);

            if (pluginSettings == null)
            {
                return new List<string>();
            }

            List<Setting> settings = PluginSettingsService.Deserialize(pluginSettings.RawValue);
            var changesSetting = settings.FirstOrDefault(s => s.Key == "SettingsChanges");
            var changesJson = (changesSetting as TextBox).Value;

            return JsonConvert.DeserializeObject<List<string>>(changesJson);
        }

        static void Save(List<string> changes)
        {
            var settings = new List<Setting>();

            //  UI elements of settings
            var changesTextBox = new TextBox();

            changesTextBox.LabelText = "SettingsChanges";
            changesTextBox.Key = "SettingsChanges";
            changesTextBox.IsReadonly = false;
            // The whole list is stored as one JSON string, which is the form Load parses back with
            // JsonConvert.
            changesTextBox.Value = JsonConvert.SerializeObject(changes);


            settings.Add(changesTextBox);



            var serial = PluginSettingsService.Serialize(settings);

            // The record is rebuilt from scratch under assemblyId and settingId, so it holds only
            // the SettingsChanges text box.
            var pluginSettingsEntity = new PluginSettings(assemblyId, settingId, "BiometricSettingsChanges", serial);

            var request = ServiceClientFactory.FrontUpdateService.UpdatePluginSettings(new List<ByValue<PluginSettings>> { new ByValue<PluginSettings>(pluginSettingsEntity) });
            var asyncHelper = new AsyncCallHelper<Object>();
            // The update request is handed to AsyncCallHelper.Call, and Save returns without
            // reading any result.
            asyncHelper.Call(request);
        }
    }
}
