/*
 * Registers this iiko server with the biometric server in a fixed sequence. It creates an
 * organization keyed by the server GUID, then the iiko server record, a zone, a license token, an
 * org unit, and a newly generated ACS user with access to the organization. Every later record is
 * linked through the organization id returned by the first call. The resulting settings are stored
 * on the server record through SettingsLoader and then reloaded. On any exception the organization
 * is deleted, a message box is shown and false is returned.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Helpers;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;

namespace LormeDor.iiko.Back.Plugins.Biometric.Registration
{
    /// <summary>
    /// Registers this iiko server on the biometric (ACS) server: organization, server, zone, org unit, ACS user
    /// </summary>
    public static class RegLoader
    {
        public static bool RegisterServer(string login, string password)
        {
            // Stays 0 until the organization exists, so a failure before that point passes 0 to
            // TryDeleteOrganization in the catch.
            int idOrgServer = 0;
            var serverAddress = new Uri(Properties.Settings.Default.BiometricServerAddress);
            var apiClient = new ApiClient(serverAddress, 10000, "service-admin", "<PASSWORD>");
            try
            {
                var serverName = Helper.GetServerName();
                var iikoServerAddress = Helper.GetIikoServerAddress();
                var iikoServerUri = new Uri(iikoServerAddress);
                var iikoServerAddr = $"{iikoServerUri.Scheme}://{iikoServerUri.Host}";

                // PluginType is 2 when the module id equals the fixed value it is compared with,
                // otherwise 1.
                var org = apiClient.PostOrganizationBody(new Organization
                {
                    Title = serverName,
                    Parent = null,
                    ExtId = Helper.GetServerGuid(),
                    PluginType = (int)BiometricPlugin.ModuleId == 21016318 ? 2 : 1
                });
                idOrgServer = org.Id;
                NLogger.Log.Info($"[RegLoader:RegisterServer] Organization {org.Id} '{serverName}' was created");

                apiClient.TryPostServer(new Server
                {
                    Addr = iikoServerAddr,
                    Port = iikoServerUri.Port,
                    Title = serverName,
                    Login = login,
                    Passwd = password,
                    Org = org.Id
                });
                apiClient.TryPostZone(new Zone { Title = serverName, Org = org.Id });

                var tokenResponse = apiClient.TokenByLicense(new TokenLicense
                {
                    Address = iikoServerAddr,
                    Port = iikoServerUri.Port,
                    Codes = new string[] { Convert.ToString(36029602) }
                });
                NLogger.Log.Info("[RegLoader:RegisterServer] Token for License " + tokenResponse.Token);

                apiClient.TryPostOrgUnit(new OrgUnit
                {
                    ExtKey = new Guid(Helper.GetServerGuid()),
                    Org = org.Id,
                    Title = serverName
                });

                var acsLogin = Helper.CreateLogin();
                var acsPassword = Helper.CreatePassword();
                // The token from TokenByLicense is sent with the request. A null result is turned
                // into an exception, so the catch below removes the organization.
                var user = apiClient.PostCreateUser(new CreateUser { UserName = acsLogin, Password = acsPassword }, tokenResponse.Token);
                if (user == null)
                {
                    throw new Exception($"Failed to create user {acsLogin}");
                }
                apiClient.TryPostOrgAccess(new OrgAccess { AccessLevel = 2, Org = org.Id, User = user.Id });

                // ServerToken comes from logging in as the new ACS user; TokenStorage.GetToken
                // returns null instead of throwing, so registration can finish without a token.
                // Password holds the lowercase hex SHA-1 of the iiko password's ASCII bytes:
                // BitConverter gives "AB-CD-..." for the 20 digest bytes, and removing the dashes
                // leaves 40 characters.
                var settings = new SettingsData
                {
                    ServerAddress = serverAddress,
                    Login = acsLogin,
                    Pas = acsPassword,
                    ServerToken = TokenStorage.GetToken(new ApiClient(serverAddress, 10000, acsLogin, acsPassword), acsLogin, acsPassword),
                    Timeout = 10000,
                    UserName = login,
                    Password = BitConverter.ToString(new SHA1CryptoServiceProvider().ComputeHash(Encoding.ASCII.GetBytes(password))).Replace("-", "").ToLower(),
                    IikoServerAddress = iikoServerAddress,
                    Chain = iikoServerAddress,
                    RetryCount = 5,
                    SyncMinutesCount = 300,
                    Threshold = 65,
                    Version = Assembly.GetExecutingAssembly().GetName().Version.ToString()
                };
                // Marks the settings as moved to ACS and writes them as JSON into the server
                // record of this organization. A false result becomes an exception so that cleanup
                // runs.
                if (!SettingsLoader.Instance.TrySaveSettingsToAcs(settings))
                {
                    throw new Exception($"Failed to save settings of server {iikoServerAddress}");
                }
                SettingsLoader.Instance.LoadSettings();

                NLogger.Log.Info($"[RegLoader:RegisterServer] Server {iikoServerAddress} was registred with user {acsLogin}");
                return true;
            }
            catch (Exception e)
            {
                NLogger.Log.Error($"[RegLoader:RegisterServer] Error: {e}");
                MessageBox.Show(Properties.Resources.FailReg ?? "", Properties.Resources.ProductName);
                apiClient.TryDeleteOrganization(idOrgServer);
                return false;
            }
        }
    }
}
