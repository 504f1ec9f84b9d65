/*
 * Loads and saves a small JSON settings object (a server address and an organisation number) as
 * plugin settings, and migrates employees and fingerprints from the older server into the current
 * API. Settings are stored as one "CoreSettings" text box inside a PluginSettings entry keyed by
 * SettingId, and GetCurrentConfig reads that same entry back. GetEmployeesData needs a readable
 * config and at least one department: it posts each old employee to the new API, reloads employees
 * to learn their new Ids, then posts fingerprints matched by external Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.Biometric.ApiClient.OldModels;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using GetID.Back;
using Newtonsoft.Json;
using Resto.Common.Plugins;
using Resto.Data;
using Resto.Framework.Data;
using Resto.UI.Common;
using TextBox = Resto.Common.Plugins.TextBox;


namespace LormeDor.iiko.Back.Plugins.Biometric.OldSettings
{
    /// <summary>
    /// NameServerBD is used as the base address of the old server and NumberBD as the Org value of
    /// migrated employees.
    /// </summary>
    public class OldSettingsData
    {
        public string NameServerBD;
        public int NumberBD;

        public OldSettingsData()
        {
        }
    }

    public static class OldSettingsLoader
    {
        public static Guid AssemblyId = new Guid("47bb7fbc-a521-48e0-8bab-c0fde49d1e30");

        /// <summary>
        /// Acts as the PluginKey that GetCurrentConfig searches for, so it must match what
        /// SaveSettings writes.
        /// </summary>
        public static Guid SettingId = new Guid("47bb7fbc-a521-48e0-8bab-c0fde49d1e33");

        /// <summary>
        /// Captured once when this class is first used, so later changes to
        /// SettingsLoader.Instance.ServerAddress are not seen here.
        /// </summary>
        public static Uri ServerAddress = SettingsLoader.Instance.ServerAddress;

        public static bool Exit;

        public static string NameServerBD
        {
            // Falls back to null and 0 when no instance is set.
            get { return instance != null ? instance.NameServerBD : null; }
        }

        public static int NumberBD
        {
            get { return instance != null ? instance.NumberBD : 0; }
        }


        private static OldSettingsData instance { get; set; }

        public static void SaveSettings(OldSettingsData config)
        {
            try
            {
                var settings = new List<Setting>();

                // The whole config is serialized as JSON into a single text box whose key
                // "CoreSettings" is what GetCurrentConfig looks up.
                var coreConfigTextBox = new TextBox
                {
                    LabelText = "CoreSettings", Key = "CoreSettings",
                    IsReadonly = false, Value = JsonConvert.SerializeObject(config)
                };

                settings.Add(coreConfigTextBox);

                var rawValue = PluginSettingsService.Serialize(settings);

                var coreSettings = new PluginSettings(AssemblyId, SettingId, "BiometricConfig", rawValue);

                var serviceCall = ServiceClientFactory.FrontUpdateService.UpdatePluginSettings(
                    new List<ByValue<PluginSettings>> { new ByValue<PluginSettings>(coreSettings) });

                var call = new AsyncCallHelper<object>();

                // Any exception raised while building or dispatching the update is shown to the
                // user and then rethrown to the caller.
                call.Call(serviceCall);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("{0}", ex), Resources.ProductName);

                throw;
            }
        }

        public static void GetEmployeesData()
        {
            // The config must not be null; NameServerBD is dereferenced at once to build the old
            // client.
            var config = GetCurrentConfig();

            var gettingClient = new OldServerApiClient(config.NameServerBD);
            var emps = gettingClient.GetEmployees();
            gettingClient.Token();
            var deps = EntityManager.INSTANCE.GetAll<Department>();
            var depsId = deps.Select(s => s.Id).ToList();

            // The first department Id becomes every migrated employee's default unit; an empty
            // department list throws here.
            var defaultDep = depsId[0];


            foreach (var oldEmployee in emps)
            {
                //настройка клиента

                string card = oldEmployee.Card;
                var empId = oldEmployee.EmployeeId;

                // Every migrated employee gets the same fixed zone 1 and unit 20.
                List<int> AllowedZones = new List<int>() { 1 };
                List<int> AllowedUnits = new List<int>() { 20 };

                var employee = new LormeDor.Biometric.ApiClient.Models.Employee()
                {
                    Card = card,
                    ExtId = empId,
                    DefaultUnitId = defaultDep,
                    Org = config.NumberBD,
                    AllowedUnits = AllowedUnits,
                    AllowedZones = AllowedZones

                };

                // A separate ApiClient is built for each employee, using the captured
                // ServerAddress and the current login and password.
                var apiClient = new ApiClient(ServerAddress, 10000, SettingsLoader.Instance.Login, SettingsLoader.Instance.Pas);
                apiClient.TryPostEmployee(employee);
            }

            var updClient = new ApiClient(ServerAddress, 10000, SettingsLoader.Instance.Login, SettingsLoader.Instance.Pas);
            // Employees are reloaded after posting so their new Ids can be paired with old
            // fingerprints through ExtId.
            var emplNew = updClient.GetEmployee(false);
            var oldFingerprints = gettingClient.GetFingerprints();
            var fingerTemplates = new List<string>();
            var fingerNumbers = new List<int>();
            var CardIdnew = emplNew.Select(info => info.Card).ToList();
            var EmpIdnew = new List<int>();
            try
            {
                foreach (var oldFingerprint in oldFingerprints)
                {
                    var IdEmpl = emplNew.Select(info => info.ExtId).ToList();
                    for (int i = 0; i < IdEmpl.Count; i++)
                    {
                        var depnew = emplNew.Select(info => info.DefaultUnitId).ToList();
                        var employeeIds = emplNew.Select(info => info.Id).ToList();
                        var FinDep = deps.FirstOrDefault(d => d.Id == depnew[i]);
                        if (FinDep != null)
                        {
                            // The first new employee whose ExtId equals the fingerprint's old
                            // EmployeeId and whose default unit is a known department wins; the
                            // break stops further matches.
                            if (oldFingerprint.EmployeeId == IdEmpl[i])
                            {
                                // The three lists grow together, one entry per matched
                                // fingerprint, so the same index describes one fingerprint.
                                EmpIdnew.Add(employeeIds[i]);
                                fingerTemplates.Add(oldFingerprint.Fingerprint);
                                fingerNumbers.Add(oldFingerprint.Number);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure during matching is only logged; fingerprints matched before it are
                // still posted below.
                NLogger.Log.Info(string.Format("{0}", ex));
            }
            for (int i = 0; i < EmpIdnew.Count; i++)
            {
                var fingerprint = new LormeDor.Biometric.ApiClient.Models.FingerprintModel()
                {
                    Number = fingerNumbers[i],
                    Fingerprint = fingerTemplates[i],
                    Owner = EmpIdnew[i],

                };
                // Owner is the Id assigned by the new API, not the old employee Id.
                updClient.TryPostFingerprint(fingerprint);
            }
        }

        public static OldSettingsData GetCurrentConfig()
        {
            var settings = EntityManager.INSTANCE.GetAll<PluginSettings>();

            var setting = settings.FirstOrDefault(s => s.PluginKey == SettingId);

            if (setting != null)
            {
                var pluginSettings = PluginSettingsService.Deserialize(setting.RawValue);

                // A "CoreSettings" text box must exist; otherwise reading Value throws before the
                // try below.
                var el = pluginSettings.FirstOrDefault(s => s.Key == "CoreSettings");

                var resp = (el as TextBox).Value;

                OldSettingsData data = null;
                try
                {
                    try
                    {
                        data = JsonConvert.DeserializeObject<OldSettingsData>(resp);
                    }
                    catch (JsonException)
                    {
                        // Handles a value stored as a JSON string of JSON: it drops the outer
                        // quotes and all backslashes, so "\"{\\\"NumberBD\\\":1}\"" becomes
                        // {"NumberBD":1}, then saves the repaired form back.
                        resp = resp.Substring(1, resp.Length - 2).Replace("\\", "");
                        data = JsonConvert.DeserializeObject<OldSettingsData>(resp);
                        SaveSettings(data);
                        MessageBox.Show("Settings rewritten",
                            Resources.ProductName);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Could not convert settings data\nTry to enter settings again", Resources.ProductName);
                    NLogger.Log.Info(string.Format("Could not Deserialize SettingsData: {0}", ex));
                }

                // Null here means a matching setting was found but could not be converted after
                // both attempts.
                return data;
            }

            return null;
        }

        public static void Update()
        {
            Exit = false;

            // Exit is reset before the dialog opens; the dialog is shown modally, so Update
            // returns only after it closes.
            OldConfigInputBox inputBox = new OldConfigInputBox();


            inputBox.ShowDialog();
        }

        /// <summary>
        /// Matches the EventHandler signature so Update can be attached to an event.
        /// </summary>
        public static void ChangeExternally(object s, EventArgs a)
        {
            Update();
        }

        static OldSettingsLoader()
        {
            instance = new OldSettingsData();

            Assembly assm = typeof(Assembly).Assembly;
            var attribs = assm.GetCustomAttributes(typeof(GuidAttribute), true);
            // The cast assumes the assembly carries at least one GuidAttribute; if none is found,
            // indexing the empty array throws during type initialization.
            var guidAttribute = (GuidAttribute)attribs[0];

            Exit = false;
        }
    }
}
