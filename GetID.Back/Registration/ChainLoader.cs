/*
 * Stores the biometric chain configuration as iiko plugin settings, reads it back, and registers
 * this server with the biometric service or attaches an existing service user to it. SaveSettings
 * turns a ChainData into JSON inside one "CoreSettings" text setting and sends it under
 * AssemblyId/SettingId. GetCurrentConfig finds that record by SettingId and parses the JSON.
 * RegisterServer reads that configuration and creates an organization, server, zone, org unit,
 * user and access rights in order, deleting the organization if an exception occurs. AddInChain
 * uses the registered-server branch when Helper reports a registration and otherwise falls back to
 * RegisterServer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Helpers;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Newtonsoft.Json;
using Resto.Common.Plugins;
using Resto.Data;
using Resto.Framework.Data;
using Resto.UI.Common;

namespace LormeDor.iiko.Back.Plugins.Biometric.Registration
{
    public static class ChainLoader
    {

        /// <summary>
        /// SaveSettings writes with both ids but GetCurrentConfig matches on SettingId only, so the
        /// two must change together.
        /// </summary>
        public static Guid AssemblyId;
        public static Guid SettingId;
        /// <summary>
        /// Read once in the static constructor; an invalid URI string makes the type initializer
        /// fail, so every later use of ChainLoader throws TypeInitializationException.
        /// </summary>
        public static Uri ServerAddress;

        /// <summary>
        /// These getters read the private instance, which is assigned only in the static
        /// constructor, not from GetCurrentConfig; PortReg falls back to 0 when instance is null.
        /// </summary>
        public static string ServerAddressReg { get => instance?.ServerAddressReg; }
        public static int PortReg { get => instance?.PortReg ?? 0; }
        public static string OrgNameReg { get => instance?.OrgNameReg; }

        public static string LoginIikoReg { get => instance?.LoginIikoReg; }
        public static string PasIikoReg { get => instance?.PasIikoReg; }

        public static string LoginReg { get => instance?.LoginReg; }
        public static string PasReg { get => instance?.PasReg; }
        public static string Company { get => instance?.Company; }

        public static int IdCompany;

        public static bool Exit;

        private static ChainData instance { get; set; }
        static ChainLoader()
        {
            AssemblyId = new Guid("47bb7fbc-a521-48e0-8bab-c0fde49d1e30");
            SettingId = new Guid("47bb7fbc-a521-48e0-8bab-c0fde49d1e33");
            ServerAddress = new Uri(Properties.Settings.Default.BiometricServerAddress);
            instance = new ChainData();


            var assembly = typeof(System.Reflection.Assembly).Assembly;
            var guid = (System.Runtime.InteropServices.GuidAttribute)assembly.GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), true)[0];

            Exit = false;
        }


        /// <summary>
        /// The whole config becomes a single JSON string, so a field added to ChainData is stored
        /// without changing this method; on any exception the error is shown and then rethrown, so
        /// callers still see the failure.
        /// </summary>
        public static void SaveSettings(ChainData config)
        {
            try
            {
                var settings = new List<Setting>
                {
                    new Resto.Common.Plugins.TextBox
                    {
                        // The key must stay "CoreSettings", the key GetCurrentConfig looks up.
                        LabelText = "CoreSettings",
                        Key = "CoreSettings",
                        IsReadonly = false,
                        Value = JsonConvert.SerializeObject(config)
                    }
                };

                var serializedSettings = Resto.Common.Plugins.PluginSettingsService.Serialize(settings);
                var settingsStructure = new PluginSettings(AssemblyId, SettingId, "BiometricConfig", serializedSettings);

                var call = ServiceClientFactory.FrontUpdateService.UpdatePluginSettings(new List<ByValue<PluginSettings>> { new ByValue<PluginSettings>(settingsStructure) });
                var helper = new AsyncCallHelper<object>();
                helper.Call(call);
            }
            catch (Exception e)
            {
                MessageBox.Show($"{e}", Properties.Resources.ProductName);
                throw;
            }
        }


        /// <summary>
        /// With the plugin's own account it finds the given login's user; if there is none it shows
        /// an error and stops. If no organization has ExtId equal to GuidOrg, nothing further
        /// happens and no message is shown. If access is granted, the plugin's own account is
        /// deleted along with each of its employees whose Card matches an employee of the given
        /// login. When no server is registered, login and pass are ignored and RegisterServer runs.
        /// </summary>
        public static void AddInChain(string login, string pass)
        {
            if (Helper.IsServerRegistred())
            {
                var apiClientUser = new ApiClient(SettingsLoader.Instance.ServerAddress, SettingsLoader.Instance.Timeout,
                    SettingsLoader.Instance.Login, SettingsLoader.Instance.Pas);
                var user = apiClientUser.GetUserId(login);

                if (user == null)
                {
                    MessageBox.Show(Properties.Resources.ErrorAddChainServer, Properties.Resources.ProductName);
                    return;
                }

                var apiClient = new ApiClient(SettingsLoader.Instance.ServerAddress, SettingsLoader.Instance.Timeout,
                    login, pass);
                // Read with the given login's credentials, while organizations and employeesParent
                // come from the plugin account; all are fetched before that account is deleted.
                var employees = apiClient.GetEmployee(false);
                var organizations = apiClientUser.GetOrganization();

                var organization = organizations.FirstOrDefault(o =>
                    o.ExtId == SettingsLoader.Instance.GuidOrg);

                var employeesParent = apiClientUser.GetEmployee(false);

                if (organization != null)
                {
                    var access = new OrgAccess()
                    {
                        AccessLevel = 2,
                        Org = organization.Id,
                        User = user.Id
                    };

                    var isPost = apiClientUser.TryPostOrgAccess(access);

                    if (isPost)
                    {
                        var userToDelete = apiClientUser.GetUserId(SettingsLoader.Instance.Login);
                        apiClientUser.TryDeleteUser(userToDelete.Id);
                        foreach (var employee in employees)
                        {
                           // FirstOrDefault deletes one parent employee per card; if two share
                           // card "A1", only the first is removed.
                           var employeeToDelete= employeesParent.FirstOrDefault(x => x.Card == employee.Card);
                           if (employeeToDelete!=null) { apiClientUser.TryDeleteEmployee(employeeToDelete.Id); }
                        }

                    }
                }
            }
            else
            {
                RegisterServer();
            }
        }


        public static void RegisterServer()
        {
            // Keeps the new organization id for cleanup in the catch block; it is still 0 if the
            // failure happens before the organization is posted.
            int idOrgServer = 0;
            try
            {
                // A null config (no settings record) throws on its first use below, which lands in
                // the catch block.
                var config = GetCurrentConfig();
                var apiClient = new ApiClient(ServerAddress, 10000, "service-admin", "<PASSWORD>");
                var organization = new Organization()
                {
                    Title = config.OrgNameReg,
                    Parent = null,
                    ExtId = Helper.GetServerGuid(),
                    PluginType = (int)BiometricPlugin.ModuleId == 21016318 ? 2 : 1
                };



                // org.Id links the server, zone, org unit and access rights created below; the
                // return values of the TryPost calls for server, zone and org unit are not
                // checked.
                var org = apiClient.PostOrganizationBody(organization);

                var server = new Server
                {
                    Addr = config.ServerAddressReg,
                    Port = config.PortReg,
                    Title = config.OrgNameReg,
                    Login = config.LoginIikoReg,
                    Passwd = config.PasIikoReg,
                    Org = org.Id
                };
                idOrgServer = org.Id;
                apiClient.TryPostServer(server);

                var zone = new Zone
                {
                    Title = config.OrgNameReg,
                    Org = org.Id
                };



                apiClient.TryPostZone(zone);

                var licenseDto = new TokenLicense
                {
                    
                    Address = config.ServerAddressReg,
                    Port = config.PortReg,
                    Codes = new string[] { Convert.ToString(36029602) }
                };

                // The returned token is passed to PostCreateUser; this is its only use besides the
                // log line.
                var tokenResponse = apiClient.TokenByLicense(licenseDto);

                NLogger.Log.Info("Token for License " + tokenResponse.Token);

                var createUser = new CreateUser
                {
                    UserName = config.LoginReg,
                    Password = config.PasReg
                };

                var orgUnitParent = new OrgUnit
                {
                    ExtKey = new Guid(Helper.GetServerGuid()),
                    Org = org.Id,
                    Title = config.OrgNameReg
                };
               apiClient.TryPostOrgUnit(orgUnitParent);

                var user = apiClient.PostCreateUser(createUser, tokenResponse.Token);
                // A null user leads to signing in as LoginReg/PasReg against the SettingsLoader
                // address and granting that existing account access level 2 to the new
                // organization; a null lookup result throws and rolls back through the catch
                // block.
                if (user == null)//создаём обычного пользователя если у главного не получилось
                {
                    var apiClientNoLog = new ApiClient(SettingsLoader.Instance.ServerAddress, SettingsLoader.Instance.Timeout,
                        config.LoginReg, config.PasReg);
                    var userNoLog = apiClientNoLog.GetUserId(config.LoginReg);
                    var accessUser = new OrgAccess()
                    {
                        AccessLevel = 2,
                        Org = org.Id,
                        User = userNoLog.Id
                    };


                    apiClientNoLog.TryPostOrgAccess(accessUser);
                }
                else if (!apiClient.TryPostOrgAccess(new OrgAccess { AccessLevel = 2, Org = org.Id, User = user.Id }))
                {
                    MessageBox.Show(Properties.Resources.ErrorAddChainServer ?? "", Properties.Resources.ProductName);
                    apiClient.TryDeleteOrganization(org.Id);
                }
            }
            catch (Exception e)
            {
                NLogger.Log.Info($"Произошла ошибка при регистрации" + e);
                MessageBox.Show(Properties.Resources.FailReg ?? "", Properties.Resources.ProductName);

                // Cleanup uses the SettingsLoader address, not ServerAddress, which was used for
                // creation.
                var apiClient = new ApiClient(SettingsLoader.Instance.ServerAddress, SettingsLoader.Instance.Timeout, "service-admin", "<PASSWORD>");
                apiClient.TryDeleteOrganization(idOrgServer);
            }
        }


        /// <summary>
        /// Returns null when no settings record exists or both parse attempts fail. A missing or
        /// non-TextBox "CoreSettings" entry throws NullReferenceException before the try block, so
        /// it reaches the caller.
        /// </summary>
        public static ChainData GetCurrentConfig()
        {
            var settings = EntityManager.INSTANCE.GetAll<PluginSettings>();
            var settingsStructure = settings.FirstOrDefault(s => s.PluginKey == SettingId);

            if (settingsStructure == null)
                return null;

            var deserializedSettings = PluginSettingsService.Deserialize(settingsStructure.RawValue);
            var coreSettings = deserializedSettings.FirstOrDefault(s => s.Key == "CoreSettings");

            var data = (coreSettings as Resto.Common.Plugins.TextBox).Value;

            ChainData configuration = null;
            try
            {
                try
                {
                    configuration = JsonConvert.DeserializeObject<ChainData>(data);
                }
                catch (JsonException)
                {
                    // Handles JSON stored as a quoted string: "{\"OrgNameReg\":\"A\"}" loses its
                    // outer quotes and all backslashes and becomes {"OrgNameReg":"A"}; backslashes
                    // inside values are removed too.
                    data = data.Substring(1, data.Length - 2).Replace("\\", "");
                    configuration = JsonConvert.DeserializeObject<ChainData>(data);
                    MessageBox.Show("Settings rewritten", Properties.Resources.ProductName);
                }
            }
            catch (Exception ee)
            {
                MessageBox.Show("Could not convert settings data\nTry to enter settings again", Properties.Resources.ProductName);

                NLogger.Log.Info($"Could not Deserialize SettingsData: {ee}");
            }

            return configuration;
        }
    }
}
