/*
 * Wraps the ACS server's REST endpoints, one method per call, and routes them all through Request.
 * Request builds an HttpWebRequest relative to the server address, adds the bearer token and a
 * JSON body, and returns the answer text. Get and Send deserialize that answer and rethrow
 * failures, while TrySend drops the answer and turns any failure into false. Errors and sign-ins
 * are reported through the static MessageNotify event. The access token is fetched on the first
 * authorized call and reused by the same instance after that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using LormeDor.Biometric.ApiClient.Models;
using TokenObtainPair = LormeDor.Biometric.ApiClient.OldModels.TokenObtainPair;
using Newtonsoft.Json;

namespace LormeDor.Biometric.ApiClient
{
    public enum LogMessageType
    {
        Commom,
        Error
    }

    public delegate void MessageNotifyHandler(string message, LogMessageType messageType);

    // Client of the ACS (biometric) server REST API (base address .../api/0/).
    // Signs in with POST token/ (username/password) and sends the access token on each call.
    public class ApiClient
    {
        /// <summary>
        /// Static, so a handler subscribed once receives messages from every ApiClient. With no
        /// subscriber, messages are dropped.
        /// </summary>
        public static event MessageNotifyHandler MessageNotify;

        private readonly Uri _serverAddress;
        private readonly int _timeout;
        private readonly string _login;
        private readonly string _password;
        /// <summary>
        /// Null until the first authorized request, and set only by SignIn.
        /// </summary>
        private string _accessToken;

        /// <summary>
        /// serverAddress should end with a slash, because paths are resolved against it: .../api/0/
        /// plus employee/ gives .../api/0/employee/, but .../api/0 would give .../api/employee/.
        /// timeout is in milliseconds and applies both to the request and to reading or writing the
        /// streams.
        /// </summary>
        public ApiClient(Uri serverAddress, int timeout, string login, string password)
        {
            _serverAddress = serverAddress;
            _timeout = timeout;
            _login = login;
            _password = password;
        }

        #region Organizations

        public List<Organization> GetOrganization() => Get<List<Organization>>("organization/");

        public Organization PostOrganizationBody(Organization organization) => Send<Organization>("POST", "organization/", organization);

        public bool TryDeleteOrganization(int id) => TrySend("DELETE", $"organization/{id}/", null);

        public List<Server> GetServer() => Get<List<Server>>("server/");

        public bool TryPostServer(Server server) => TrySend("POST", "server/", server);

        public bool TryPutServer(int id, Server server) => TrySend("PUT", $"server/{id}/", server);

        public List<Zone> GetZone() => Get<List<Zone>>("zone/");

        public bool TryPostZone(Zone zone) => TrySend("POST", "zone/", zone);

        public List<OrgUnit> GetOrgUnit() => Get<List<OrgUnit>>("orgunit/");

        public bool TryPostOrgUnit(OrgUnit orgUnit) => TrySend("POST", "orgunit/", orgUnit);

        #endregion

        #region Employees and biometrics

        public List<Employee> GetEmployee() => GetEmployee(false);

        public List<Employee> GetEmployee(bool withDeleted) => Get<List<Employee>>("employee/" + WithDeleted(withDeleted));

        public Employee GetEmployee(int id) => Get<Employee>($"employee/{id}/");

        public bool TryPostEmployee(Employee employee) => TrySend("POST", "employee/", employee);

        public bool TryDeleteEmployee(int id) => TrySend("DELETE", $"employee/{id}/", null);

        public List<FingerprintModel> GetFingerprint(bool withDeleted) => Get<List<FingerprintModel>>("fingerprint/" + WithDeleted(withDeleted));

        [Obsolete("Use GetFingerprint(bool) and the cached list")]
        public FingerprintModel GetFingerprint(int id) => Get<FingerprintModel>($"fingerprint/{id}/");

        public bool TryPostFingerprint(FingerprintModel fingerprint) => TrySend("POST", "fingerprint/", fingerprint);

        public bool TryDeleteFingerprint(int id) => TrySend("DELETE", $"fingerprint/{id}/", null);

        public List<FaceModel> GetFace(int? owner, bool withDeleted)
        {
            // Example: owner 5 and withDeleted false give face/?with_deleted=false&owner=5. The
            // "&" works only because WithDeleted has already started the query string.
            var query = WithDeleted(withDeleted) + (owner.HasValue ? $"&owner={owner.Value}" : "");
            return Get<List<FaceModel>>("face/" + query);
        }

        public bool TryPostFace(FaceModel face, Guid controllerId) => TrySend("POST", $"face/?controller={controllerId}", face);

        public bool TryDeleteFace(int id) => TrySend("DELETE", $"face/{id}/", null);

        #endregion

        #region Controllers, roles, events

        public List<Controller> GetControllers() => Get<List<Controller>>("controller/");

        public bool TryPostControllers(Controller controller) => TrySend("POST", "controller/", controller);

        public bool TryPutControllers(int id, Controller controller) => TrySend("PUT", $"controller/{id}/", controller);

        public bool TryDeleteControllers(int id) => TrySend("DELETE", $"controller/{id}/", null);

        public List<RoleModel> GetRoles(bool withDeleted) => Get<List<RoleModel>>("role/" + WithDeleted(withDeleted));

        public bool TryPostRole(RoleModel role) => TrySend("POST", "role/", role);

        public bool TryPatchRole(int id, RoleModel role) => TrySend("PATCH", $"role/{id}/", role);

        public bool TryPostEvent(BiometricEvent biometricEvent) => TrySend("POST", "event/", biometricEvent);

        #endregion

        #region Users and licences

        // User with the given login, null when there is none
        public UserModel GetUserId(string login) => Get<List<UserModel>>("user/?username=" + Uri.EscapeDataString(login ?? "")).FirstOrDefault();

        public bool TryDeleteUser(int id) => TrySend("DELETE", $"user/{id}/", null);

        public bool TryPostOrgAccess(OrgAccess orgAccess) => TrySend("POST", "orgaccess/", orgAccess);

        public TokenLicenseResponse TokenByLicense(TokenLicense tokenLicense) => Send<TokenLicenseResponse>("POST", "token/license/", tokenLicense);

        /// <summary>
        /// Sent without authorization, so SignIn can call it without recursing. The credentials go
        /// in the JSON body as username and password.
        /// </summary>
        public TokenObtainPair GetToken(string login, string password) => Deserialize<TokenObtainPair>(Request("POST", "token/", new { username = login, password = password }, null, false));

        // Creates a user under a licence token; null when the server refuses
        public UserModel PostCreateUser(CreateUser createUser, string licenseToken)
        {
            try
            {
                // Also unauthorized: the License-Token header goes in place of the bearer token,
                // with an empty value when licenseToken is null. Unlike Send, a failure here
                // returns null instead of rethrowing.
                return Deserialize<UserModel>(Request("POST", "user/create/", createUser, new Dictionary<string, string> { { "License-Token", licenseToken ?? "" } }, false));
            }
            catch (Exception ex)
            {
                Notify($"[ApiClient:PostCreateUser] Error: {ex.Message}", LogMessageType.Error);
                return null;
            }
        }

        public bool TryUpdateLicenses(int organizationId) => TrySend("POST", $"license/update/{organizationId}/", null);

        public List<DeviceLicense> GetDeviceLicense() => Get<List<DeviceLicense>>("devicelicense/");

        #endregion

        #region Services

        /// <summary>
        /// Always writes the leading "?", so any further parameter must be added with "&amp;".
        /// </summary>
        private static string WithDeleted(bool withDeleted) => "?with_deleted=" + (withDeleted ? "true" : "false");

        private T Get<T>(string methodPath) => Send<T>("GET", methodPath, null);

        /// <summary>
        /// Failures are reported through MessageNotify and then rethrown unchanged, so callers of
        /// the Get methods see the exception.
        /// </summary>
        private T Send<T>(string method, string methodPath, object body)
        {
            try
            {
                return Deserialize<T>(Request(method, methodPath, body, null, true));
            }
            catch (Exception ex)
            {
                Notify($"[ApiClient:{method} {methodPath}] Error: {ex.Message}", LogMessageType.Error);
                throw;
            }
        }

        /// <summary>
        /// Any exception, including a failed sign-in, is reported and becomes false. The answer
        /// body is not read by callers.
        /// </summary>
        private bool TrySend(string method, string methodPath, object body)
        {
            try
            {
                Request(method, methodPath, body, null, true);
                return true;
            }
            catch (Exception ex)
            {
                Notify($"[ApiClient:{method} {methodPath}] Error: {ex.Message}", LogMessageType.Error);
                return false;
            }
        }

        private static T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json);

        /// <summary>
        /// Throws when the answer holds no access token, so Request stops before sending the call.
        /// A failed sign-in leaves _accessToken null, and the next authorized call tries again.
        /// </summary>
        private void SignIn()
        {
            var tokens = GetToken(_login, _password);
            if (string.IsNullOrEmpty(tokens?.Access))
                throw new InvalidOperationException("Sign in answer holds no access token");
            _accessToken = tokens.Access;
            Notify($"[ApiClient:SignIn] Signed in as {_login}", LogMessageType.Commom);
        }

        private string Request(string method, string methodPath, object body, Dictionary<string, string> headers, bool authorized)
        {
            if (authorized && _accessToken == null)
                SignIn();

            // methodPath is resolved against the server address, and any query string in it is
            // kept.
            var request = WebRequest.CreateHttp(new Uri(_serverAddress, methodPath));
            request.Method = method;
            request.Timeout = _timeout;
            request.ReadWriteTimeout = _timeout;
            request.Accept = "application/json";
            if (authorized)
                request.Headers.Add("Authorization", "Bearer " + _accessToken);
            if (headers != null)
                foreach (var header in headers)
                    request.Headers.Add(header.Key, header.Value);

            // Only non-null bodies are written, so GET, DELETE and the bodiless POST to
            // license/update send no content.
            if (body != null)
            {
                var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                request.ContentType = "application/json";
                using (var stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }

            try
            {
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse errorResponse)
            {
                // HTTP error answers are raised again with the method, the full URI, the numeric
                // and named status and the body text, and the original stays as the inner
                // exception. Failures without a response, such as timeouts, pass through as they
                // were thrown.
                string details;
                using (var reader = new StreamReader(errorResponse.GetResponseStream()))
                    details = reader.ReadToEnd();
                throw new WebException($"{method} {request.RequestUri} answered {(int)errorResponse.StatusCode} {errorResponse.StatusCode}: {details}", ex, ex.Status, ex.Response);
            }
        }

        private static void Notify(string message, LogMessageType messageType)
        {
            MessageNotify?.Invoke(message, messageType);
        }

        #endregion
    }
}
