/*
 * Static helpers that link the back-office server to a biometric access-control API. They derive
 * the local organization's name, ID and address from CompanySetup and ServerSession, and generate
 * cards, logins and passwords. Through ApiClient they register and look up organizations, servers,
 * employees and org units. The organization is matched across both systems by comparing the API's
 * ExtId with GetServerGuid, or with the configured GuidOrg in SendEmployee. SendEmployee and
 * IsServerRegistred store their client in the shared static _apiClient, which
 * CheckServerHasLicense reuses, so one of them must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Newtonsoft.Json;
using Org = LormeDor.Biometric.ApiClient.Models.Organization;
using Resto.Common;
using Resto.Data;
using Resto.Framework.Data;
using Resto.UI.Common;
using Employee = LormeDor.Biometric.ApiClient.Models.Employee;
using Server = LormeDor.Biometric.ApiClient.Models.Server;

namespace LormeDor.iiko.Back.Plugins.Biometric.Helpers
{
    public class Helper
    {
        /// <summary>
        /// Overwritten with a fresh instance by each SendEmployee or IsServerRegistred call;
        /// CheckServerHasLicense only reads it, so it is null until one of those has run.
        /// </summary>
        private static ApiClient _apiClient;

        /// <summary>
        /// Four cryptographic random bytes become an Int32, and its absolute value becomes the card
        /// string. The user is then sent through UsersService.UpdateUser before local entities are
        /// saved.
        /// </summary>
        public static void NewCardNumber(User user)
        {

            byte[] random = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(random);
            }
            // Example: bytes FF FF FF FF form -1, giving card number 1.
            var intNumber = Math.Abs(BitConverter.ToInt32(random, 0));
            user.AuthCard = new Card(intNumber.ToString());

            IServiceMethodCall<UserWithValidationInfo> userServiceMethodCall = ServiceClientFactory.UsersService.UpdateUser(new ByValue<User>(user));
            AsyncCallHelper<UserWithValidationInfo> userWithValidationInfoHelp = new AsyncCallHelper<UserWithValidationInfo>();
            userWithValidationInfoHelp.Call(userServiceMethodCall);

            EntityManager.INSTANCE.SaveEntities();
        }
        // Отправка сотрудника в ас
        public static void SendEmployee(string card, Guid guidOrganization, Guid extId)
        {
            // An employee is created only when no employee in the service carries this card. Only
            // organizations whose ExtId equals the configured GuidOrg are used. The new employee
            // gets the current zone and either the organization's first org unit or unit 20. In
            // the second case an org unit keyed by GetServerGuid is posted after the employee. Any
            // exception is logged and swallowed.
            try
            {
                // Инициализация Апи
                _apiClient = new ApiClient(SettingsLoader.Instance.ServerAddress, SettingsLoader.Instance.Timeout,
                SettingsLoader.Instance.Login, SettingsLoader.Instance.Pas);
                // Получение всех организаций
                List<Org> allOrganization = _apiClient.GetOrganization();
                // Получение всех зон
                List<Zone> allZones = _apiClient.GetZone();


                foreach (Org organization in allOrganization)
                {
                    // Сравнение внешнего гуида ресторана с гуидом организации из базы Асс
                    if (SettingsLoader.Instance.GuidOrg == organization.ExtId)
                    {
                        foreach (Zone zone in allZones)
                        {
                            // Runs once per zone of the matched organization, refetching employees
                            // and org units each pass, so three zones mean three lookups and up to
                            // three employee posts.
                            if (organization.Id == zone.Org)
                            {

                                List<Employee> allEmployees = _apiClient.GetEmployee(false);
                                // Matches on the card string only; a match means nothing is sent
                                // for this zone.
                                Employee employee = allEmployees.FirstOrDefault(ch => ch.Card == card.ToString());

                                List<OrgUnit> allOrgUnits = _apiClient.GetOrgUnit();
                                var existingOrgUnit = allOrgUnits.FirstOrDefault(x => x.Org == organization.Id);

                                // если сотрудника нет в телекарте 
                                if (employee == null)
                                {
                                    // и есть такой филиал в телекарте
                                    if (existingOrgUnit != null)
                                    {
                                        List<int> allowedZonesForEmployee = new List<int> { zone.Id };
                                        List<int> allowedUnitsForEmployee = new List<int> { existingOrgUnit.Id };

                                        Employee employeeSent = new Employee
                                        {
                                            Card = card,
                                            ExtId = extId,
                                            DefaultUnitId = guidOrganization,
                                            Org = organization.Id,
                                            AllowedUnits = allowedUnitsForEmployee,
                                            AllowedZones = allowedZonesForEmployee
                                        };

                                        _apiClient.TryPostEmployee(employeeSent);
                                        NLogger.Log.Info("Send employee " + employeeSent.Card);
                                    }
                                    // и нет такого филиала в телекарте
                                    else
                                    {
                                        List<int> allowedZonesForEmployee = new List<int> { zone.Id };
                                        List<int> allowedUnitsForEmployee = new List<int> { 20 };

                                        Employee employeeSent = new Employee
                                        {
                                            Card = card,
                                            ExtId = extId,
                                            DefaultUnitId = guidOrganization,
                                            Org = organization.Id,
                                            AllowedUnits = allowedUnitsForEmployee,
                                            AllowedZones = allowedZonesForEmployee
                                        };

                                        _apiClient.TryPostEmployee(employeeSent);
                                        NLogger.Log.Info("Send employee " + employeeSent.Card);

                                        // отправка филиала в телекарту
                                        OrgUnit orgUnit = new OrgUnit
                                        {
                                            ExtKey = new Guid(Helper.GetServerGuid()),
                                            Org = organization.Id,
                                            Title = organization.Title
                                        };
                                        // ExtKey is parsed from GetServerGuid; a non-GUID string
                                        // makes new Guid throw, and the outer catch logs it after
                                        // the employee was already posted.
                                        _apiClient.TryPostOrgUnit(orgUnit);
                                    }

                                }


                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Callers get no signal that sending failed; the error only reaches the log.
                NLogger.Log.Error($"{ex}");
            }
        }

        // адрес сервера iiko
        public static string GetIikoServerAddress()
        {
            // Drops the last five characters of the session's server URL, so a 30-character URL
            // yields its first 25. A missing session, or a URL under five characters, makes this
            // return null.
            try
            {
                var serverUrl = ServerSession.CurrentSession.ServerUrl;
                return serverUrl.Remove(serverUrl.Length - 5);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // метод создания логина для телекарты
        public static string CreateLogin()
        {
            // Removes every non-word character from the server name and appends "Bio", so "Cafe
            // Central-1" becomes "CafeCentral1Bio". .NET's \W is Unicode-aware, so Cyrillic
            // letters are kept. Any exception yields null.
            try
            {
                string organizationName = GetServerName();
                Regex regex = new Regex(@"\W");
                var replaceName = regex.Replace(organizationName, "");
                // формируем логин
                return replaceName + "Bio";
            }
            catch (Exception)
            {
                return null;
            }
        }
        // метод генерации пароля для телекарты
        public static string CreatePassword()
        {
            // число символов
            string res = "";
            // Draws one random byte at a time until ten characters have been accepted.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[1];
                while (res.Length < 10)
                {
                    // получим число
                    rng.GetBytes(buffer);
                    // Each byte maps to a code from 33 to 124, and only letters and digits are
                    // kept. Byte 200 gives 33 + 16 = 49, the digit '1', which is kept. Byte 0
                    // gives '!', which is dropped.
                    char c = (char)(33 + buffer[0] % 92);
                    // если символ - буква или цифра то добавляем к паролю
                    if (Char.IsLetterOrDigit(c))
                        res += c;
                }
            }
            return res;
        }
        // получить данные о кол-ве организаций в системе
        public static int GetOrganizationsCount()
        {
            // There is no catch here, so API or settings errors reach the caller.
            ApiClient apiClient = new ApiClient(
                SettingsLoader.Instance.ServerAddress,
                SettingsLoader.Instance.Timeout,
                SettingsLoader.Instance.Login,
                SettingsLoader.Instance.Pas);
            var r = apiClient.GetOrganization().Count;
            return r;
        }
        // метод получения информации о организации
        public static Org GetOrgInfo()
        {
            try
            {
                // Uses fixed credentials rather than the configured login. Returns null both when
                // no ExtId matches GetServerGuid and when any step throws; only the latter is
                // logged.
                ApiClient apiClient = new ApiClient(SettingsLoader.Instance.ServerAddress,
                    SettingsLoader.Instance.Timeout, "<API_LOGIN>", "<API_PASSWORD>");

                // org is server
                List<Org> orgs = apiClient.GetOrganization();

                var serverGuid = GetServerGuid();

                // получаем только выбранную organization
                var org = orgs.FirstOrDefault(o => o.ExtId == serverGuid);

                return org;
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[Helper:GetOrgInfo] Error: {ex}");
                return null;
            }
        }

        public static Server GetServerInfo(string login, string pass)
        {
            try
            {
                // Returns the first server visible to the given credentials; null covers both an
                // empty list and an exception.
                ApiClient apiClient = new ApiClient(SettingsLoader.Instance.ServerAddress,
                    SettingsLoader.Instance.Timeout, login, pass);
                List<Server> servers = apiClient.GetServer();

                // получаем только выбранный server
                var server = servers.FirstOrDefault();

                return server;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // получаем имя ресторана/корпорации
        public static string GetServerName()
        {
            // Chain setups use the corporation and single-restaurant setups the department;
            // GetServerGuid follows the same rule, so the name and the ID describe the same
            // entity.
            if (CompanySetup.IsChain)
                return CompanySetup.Corporation.NameLocal;
            else
                return CompanySetup.INSTANCE.Department.NameLocal;
        }

        // get ext ID from restaurant/org
        public static string GetServerGuid()
        {
            // This string is compared with ExtId in GetOrgInfo and IsServerRegistred, and is
            // parsed into a Guid in SendEmployee.
            if (CompanySetup.IsChain)
                return CompanySetup.Corporation.Id.ToString();
            else
                return CompanySetup.INSTANCE.Department.Id.ToString();
        }


        // проверяем зарегистрирован ли сервер в ас
        public static bool IsServerRegistred()
        {
            // Returns true only when three checks pass in order: an organization whose ExtId
            // equals GetServerGuid exists, a server belongs to it, and the address check succeeds.
            // Each failing step logs a warning and returns false. Exceptions, including a null
            // iiko address reaching Contains, also give false.
            try
            {
                // current restaurant
                var currentIikoIp = GetIikoServerAddress();

                _apiClient = new ApiClient(SettingsLoader.Instance.ServerAddress, SettingsLoader.Instance.Timeout, "<API_LOGIN>", "<API_PASSWORD>");

                // get ext ID from restaurant/org
                var serverGuid = GetServerGuid();

                // get organisation by ext ID
                var org = _apiClient.GetOrganization().FirstOrDefault(o => o.ExtId != null && o.ExtId == serverGuid);

                // if organization not find
                if (org == null)
                {
                    // must create new organization
                    NLogger.Log.Warn("[Helper:IsServerRegistred] Failed to load org with external id " + serverGuid);
                    return false;
                }

                var server = _apiClient.GetServer().FirstOrDefault(s => s.Org == org.Id);

                // if server not find
                if (server == null)
                {
                    // must create new server
                    NLogger.Log.Warn($"[Helper:IsServerRegistred] Failed to load server with organization id {org.Id}");
                    return false;
                }


                // compare address,port with server in ACS
                if (!currentIikoIp.Contains(server.Addr) && !(currentIikoIp.Contains(server.Port.ToString())))
                {
                    NLogger.Log.Warn($"[Helper:IsServerRegistred] Server address from iiko {currentIikoIp} doesn`t match with server address from acs {server.Addr}:{server.Port}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[Helper:IsServerRegistred] Error: {ex}");
                return false;
            }

        }

        public static bool CheckServerIiko(string url)
        {
            try
            {
                // Requires http or https, a host, one or more colons before a numeric port, and a
                // trailing slash, so a localhost URL with port 8080 matches only when it ends in a
                // slash. Null input throws inside IsMatch and returns false.
                return Regex.IsMatch(url, @"^http(s)?://([\w-]+.)+[\w-]+(/[\w- ./?%&=])?:+[0-9]+?/$");
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static HttpStatusCode GetServerConnectionStatus(string login, string password)
        {
            HttpStatusCode httpStatus;
            // Posts the login and password as JSON to "token/" appended directly to ServerAddress,
            // with a 20-second timeout. A WebException that carries a response yields that
            // response's status; without a response, NotFound is returned. Other exception types
            // are not caught.
            try
            {
                NLogger.Log.Info($"Trying GetServerConnectionStatus");
                var request = (HttpWebRequest)WebRequest.Create(new Uri($"{SettingsLoader.Instance.ServerAddress}token/"));
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = 20000;

                string json = JsonConvert.SerializeObject(new { username = login, password = password });

                byte[] byteArray = Encoding.UTF8.GetBytes(json);

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(byteArray, 0, byteArray.Length);
                }

                NLogger.Log.Info("==============REQUEST INFO:=============");
                NLogger.Log.Info($"URL: {request.RequestUri}");
                NLogger.Log.Info($"Method: {request.Method}");
                NLogger.Log.Info($"Timeout: {request.Timeout}");
                NLogger.Log.Info($"ContentType: {request.ContentType}");
                NLogger.Log.Info("========================================");

                var response = (HttpWebResponse)request.GetResponse();

                var responseBody = new StreamReader(response.GetResponseStream()).ReadToEnd();

                NLogger.Log.Info("==============RESPONSE INFO:=============");
                NLogger.Log.Info($"StatusCode: {response.StatusCode}");
                NLogger.Log.Info($"ResponseBody length: {responseBody.Length}");
                NLogger.Log.Info("========================================");

                httpStatus = response.StatusCode;
            }
            catch (WebException ex)
            {
                NLogger.Log.Error($"GetServerConnectionStatus failed\n{ex.Message}");
                var errResp = (HttpWebResponse)ex.Response;
                if (errResp != null)
                    httpStatus = errResp.StatusCode;
                else
                    httpStatus = HttpStatusCode.NotFound;
            }
            return httpStatus;
        }

        /// <summary>
        /// Returns true at once when PluginType is 2. Otherwise it needs a license for this
        /// organization and the module of the given biometric type, with Total above zero. It
        /// relies on _apiClient being set earlier, and GetOrgInfo must find the organization
        /// because its result is used directly.
        /// </summary>
        public static bool CheckServerHasLicense(BiometricType biometricType)
        {
            if (GetOrgInfo().PluginType == 2) return true;

            List<DeviceLicense> allDeviceLicense = _apiClient.GetDeviceLicense();
            // ModuleId = 36029701 - face
            //          = 36050118 - vein
            string moduleId = (biometricType == BiometricType.Face ? 36029701 : 36050118).ToString();
            // Total Count > 0
            bool checkLicense = allDeviceLicense.Any(license => license.OrganizationId == GetOrgInfo().Id && license.ModuleId == moduleId && license.Total > 0);
            return checkLicense;
        }
    }
}
