/*
 * Talks to the iiko server REST API to open, close, create and delete employee attendance records.
 * State is shared through static fields: the constructor copies the credentials and chain base URL
 * from SettingsLoader, Auth stores a session token that each request appends as the key parameter,
 * and Logout clears it after a successful call. Most operations authenticate, send an
 * XML-serialized IikoAttendance, then log out, and report a failed request as false after logging
 * it. When opening hits a 409 conflict, ConflictRequest deletes the employee's still-running
 * records for today and opens again, and CheckCache replays queued attendances from
 * AttendanceToSendCache up to ten times each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml.Serialization;
using LormeDor.Biometric.External.ExternalModels;
using LormeDor.iiko.Back.Plugins.Biometric.Cache;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;

namespace LormeDor.iiko.Back.Plugins.Biometric.iikoApi
{
    public class IikoApiClient
    {
        /// <summary>
        /// Static, so every client instance shares the credentials, chain URL and token;
        /// constructing a new client overwrites the credentials for all of them.
        /// </summary>
        public static string _userName;
        public static string _password;
        /// <summary>
        /// Base URL prefix; endpoint paths such as "resto/api/auth" are appended directly, so it
        /// has to end with '/' for the URLs to form.
        /// </summary>
        public static string _chain;
        /// <summary>
        /// Session token from Auth, null when there is no session. DeleteAttendance and
        /// ConflictRequest test it to decide whether to authenticate again.
        /// </summary>
        public static string _token;

        static AttendanceToSendCache _attendanceToSendCache;

        /// <summary>
        /// Settings must be loaded before any request: with _chain null the URI is only the
        /// relative path, and new Uri throws UriFormatException, which the WebException handlers
        /// below do not catch.
        /// </summary>
        public IikoApiClient()
        {
            _userName = SettingsLoader.Instance.UserName;
            _password = SettingsLoader.Instance.Password;
            _chain = SettingsLoader.Instance.Chain;

            _attendanceToSendCache = AttendanceToSendCache.Instance;
        }

        /// <summary>
        /// Posts login and pass as query parameters to resto/api/auth and stores the whole response
        /// body as _token. On a WebException the status and body are logged and _token keeps its
        /// previous value; the exception is rethrown only when isThrowingExceptions is true, and
        /// every call inside this class passes false.
        /// </summary>
        public void Auth(bool isThrowingExceptions = false)
        {
            try
            {
                string URI = _chain + "resto/api/auth";

                Dictionary<string, object> parameters = new Dictionary<string, object>
                {
                    { "login", _userName },
                    { "pass", _password }
                };

                // Values are joined as-is without URL encoding; with the two entries this gives
                // ?login=<user>&pass=<password>.
                var resUrl = parameters.Count > 0 ? "?" + string.Join("&", parameters.Select(prm => prm.Key + "=" + prm.Value?.ToString())) : "";
                // Only the path is logged here and below; the query carrying the credentials is
                // not written to the log.
                NLogger.Log.Info("URL: " + URI);

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(URI + resUrl));
                req.Method = "POST";
                // Ten seconds, in milliseconds; every request in this class uses the same limit.
                req.Timeout = 10000;
                req.ContentType = "application/x-www-form-urlencoded";

                NLogger.Log.Info("==============REQUEST INFO:=============");
                NLogger.Log.Info("URL: " + URI);
                NLogger.Log.Info("Method: " + req.Method);
                NLogger.Log.Info($"Timeout: {req.Timeout}");
                NLogger.Log.Info("ContentType: " + req.ContentType);
                NLogger.Log.Info("========================================");

                using (var response = (HttpWebResponse)req.GetResponse())
                {
                    // The whole body becomes the token, with no trimming or parsing.
                    _token = new StreamReader(response.GetResponseStream()).ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // Response is null for timeouts and connection failures, so code, stream and
                // reason can all be null here.
                var code = (ex.Response as HttpWebResponse)?.StatusCode;
                var stream = ex.Response?.GetResponseStream();
                var reason = (ex.Response as HttpWebResponse)?.StatusDescription;

                if (stream != null)
                {
                    string responseBody = new StreamReader(stream).ReadToEnd();
                    NLogger.Log.Error($"iikoApiClient::Auth {code}, \n responseBody: {responseBody} \n reason: {reason}", ex);
                }
                else
                {
                    NLogger.Log.Error($"iikoApiClient::Auth {code}, \n there is no response stream", ex);
                }
                // Closes the error response so its connection is released.
                ex.Response?.Close();

                if (isThrowingExceptions)
                    throw ex;
            }
        }

        /// <summary>
        /// Returns at once when there is no token. Otherwise posts the token as the key parameter
        /// to resto/api/logout and clears _token only after a successful response; on failure the
        /// token stays set, so the next DeleteAttendance skips Auth and reuses it.
        /// </summary>
        public void Logout(bool isThrowingExceptions = false)
        {
            try
            {
                var URI = _chain + "resto/api/logout";

                if (_token == null)
                    return;

                Dictionary<string, object> parameters = new Dictionary<string, object>
                {
                    { "key", _token }
                };

                var resUrl = parameters.Count > 0 ? "?" + string.Join("&", parameters.Select(prm => prm.Key + "=" + prm.Value?.ToString())) : "";

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(URI + resUrl));
                req.Method = "POST";
                req.Timeout = 10000;
                req.ContentType = "application/x-www-form-urlencoded";

                NLogger.Log.Info("==============REQUEST INFO:=============");
                NLogger.Log.Info("URL: " + URI);
                NLogger.Log.Info("Method: " + req.Method);
                NLogger.Log.Info($"Timeout: {req.Timeout}");
                NLogger.Log.Info("ContentType: " + req.ContentType);
                NLogger.Log.Info("========================================");

                using (var response = (HttpWebResponse)req.GetResponse())
                {
                    var responseBody = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    // Clearing the token here is what lets the next DeleteAttendance or reopen
                    // from ConflictRequest know it must authenticate again.
                    _token = null; NLogger.Log.Info(responseBody ?? "");
                }
            }
            catch (WebException ex)
            {
                var code = (ex.Response as HttpWebResponse)?.StatusCode;
                ex.Response?.Close();

                NLogger.Log.Error(ex.Message);
                NLogger.Log.Error(ex.StackTrace);

                if (isThrowingExceptions)
                    throw ex;
            }
        }

        /// <summary>
        /// Posts the XML-serialized attendance to attendance/create and deserializes the response
        /// body into result, whose Id is then logged. Authenticates first only when auth is true,
        /// otherwise reuses _token as it is. On success it logs out and returns true. On a
        /// WebException result starts as the input attendance; a 409 Conflict with TimeControlCheck
        /// enabled is handed to ConflictRequest, and any other failure logs out and returns false.
        /// </summary>
        public bool OpenAttendance(IikoAttendance attendance, out IikoAttendance result, bool auth)
        {
            try
            {
                NLogger.Log.Info(
                    $"Sending Attendance:EmployeeId {attendance.EmployeeId}, Department {attendance.DepartmentId}, From {attendance.DateFrom}");

                // With auth false and _token null the URL ends in "key=" with an empty value.
                if (auth)
                {
                    Auth(false);
                }

                var URI = _chain + "resto/api/employees/attendance/create/?key=" + _token ;

                HttpWebRequest req = (HttpWebRequest) WebRequest.Create(new Uri(URI));
                req.Method = "POST";
                req.ContentType = "application/xml";
                req.Timeout = 10000;

                // The same serializer writes the request body and reads the server's answer back
                // into an IikoAttendance.
                XmlSerializer serializer = new XmlSerializer(typeof(IikoAttendance));

                string requestBody;
                // Utf8StringWriter makes the XML declaration name UTF-8, which matches the bytes
                // written to the request stream below.
                using (StringWriter textWriter = new Utf8StringWriter())
                {
                    serializer.Serialize(textWriter, attendance);
                    requestBody = textWriter.ToString();
                }


                var data = Encoding.UTF8.GetBytes(requestBody);
                using (var stream = req.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                NLogger.Log.Info("==============REQUEST INFO:=============");
                NLogger.Log.Info("URL: " + _chain + "resto/api/employees/attendance/create/");
                NLogger.Log.Info("Method: " + req.Method);
                NLogger.Log.Info($"Timeout: {req.Timeout}");
                NLogger.Log.Info("ContentType: " + req.ContentType);
                NLogger.Log.Info("Request body: " + requestBody);
                NLogger.Log.Info("========================================");

                using (var response = (HttpWebResponse) req.GetResponse())
                {
                    var responseStream = response.GetResponseStream();

                    // A body that does not deserialize as IikoAttendance throws
                    // InvalidOperationException, which is not a WebException, so it leaves this
                    // method and the Logout below is skipped.
                    result = (IikoAttendance) serializer.Deserialize(responseStream);
                }
                NLogger.Log.Info("Got result: " + result.Id);

                Logout(false);

                return true;
            }
            catch (WebException ex)
            {
                // The caller gets its own attendance back on failure, unless ConflictRequest later
                // overwrites result with the reopened record or null.
                result = attendance;

                var code = (ex.Response as HttpWebResponse)?.StatusCode;
                var stream = ex.Response?.GetResponseStream();
                var reason = (ex.Response as HttpWebResponse)?.StatusDescription;

                string responseBody = null;

                if (stream != null)
                {
                    responseBody = new StreamReader(stream).ReadToEnd();
                    NLogger.Log.Error($"iikoApiClient::OpenAttendance {code}, \n responseBody: {responseBody} \n reason: {reason}", ex);
                }
                else
                {
                    NLogger.Log.Error($"iikoApiClient::OpenAttendance {code}, \n there is no response stream", ex);
                }
                ex.Response?.Close();

                // The conflict path returns without the Logout below; each DeleteAttendance inside
                // ConflictRequest logs out in its finally block, and the reopen logs out on its
                // own.
                if (code == HttpStatusCode.Conflict && SettingsLoader.Instance.TimeControlCheck)
                {
                    return ConflictRequest(attendance.EmployeeId, responseBody, attendance, out result);
                }
                Logout(false);
                return false;
            }
        }

        /// <summary>
        /// Fetches the employee's attendances for today with HttpClient, deletes every one whose
        /// DateTo is later than now, and reopens the original attendance only if at least one
        /// delete succeeded. Any exception, including a non-success status from
        /// EnsureSuccessStatusCode or an XML parse error, is logged and gives false with
        /// resultOpening null.
        /// </summary>
        bool ConflictRequest(string employeeId, string responseBody, IikoAttendance attendance, out IikoAttendance resultOpening)
        {
            try
            {
                string responseContent = null;
                // now is read once so every record is compared against the same instant.
                var now = DateTime.Now;

                HttpClientHandler httpClientHandler = new HttpClientHandler();
                httpClientHandler.UseCookies = false;

                HttpClient httpClient = new HttpClient(httpClientHandler);

                // Both from and to use the yyyy-MM-dd form of the current local date, so the query
                // covers a single calendar day.
                string URI = _chain + "resto/api/employees/attendance/byEmployee/" + employeeId + "/?from=" + DateTime.Now.ToString("yyyy-MM-dd") + "&to=" + DateTime.Now.ToString("yyyy-MM-dd") + "&key=" + _token;

                var request = new HttpRequestMessage
                {
                    Method = HttpMethod.Get,
                    RequestUri = new Uri(URI)
                };

                // GetLeftPart(UriPartial.Path) logs the URL without its query, leaving the key out
                // of the log.
                NLogger.Log.Info($"{request.RequestUri.GetLeftPart(UriPartial.Path)}");

                using (httpClient)
                using (var response = httpClient.SendAsync(request).Result)
                {
                    response.EnsureSuccessStatusCode();

                    responseContent = response.Content.ReadAsStringAsync().Result;

                    NLogger.Log.Info(responseContent);
                }

                XmlSerializer serializer = new XmlSerializer(typeof(Attendances));

                Attendances attendances = new Attendances();

                using (var reader = new StringReader(responseContent))
                {
                    attendances = (Attendances) serializer.Deserialize(reader);
                }

                var deleted = false;
                if (attendances.Attendance.Count != 0)
                {
                    foreach (var existing in attendances.Attendance)
                    {
                        // Only records still running count as conflicts. Example: at 14:00 a
                        // record ending 18:00 is deleted, one that ended 09:00 is kept.
                        if (existing.DateTo > now)
                        {
                            // Rebuilt as an IikoAttendance because DeleteAttendance takes that
                            // type; the numeric Id is turned into a string.
                            var conflicting = new IikoAttendance
                            {
                                Id = existing.Id.ToString(),
                                EmployeeId = existing.EmployeeId,
                                DepartmentId = existing.DepartmentId,
                                DateFrom = existing.DateFrom,
                                DateTo = existing.DateTo
                            };
                            // |= keeps deleted true once any delete succeeds while still
                            // attempting every remaining record. Each DeleteAttendance ends with
                            // Logout, so _token is null afterwards unless that logout failed.
                            deleted |= DeleteAttendance(conflicting);
                        }
                    }
                }

                // open again only when a conflicting attendance was removed, else the server answers conflict again
                if (deleted)
                {
                    // Passing _token == null makes the reopen authenticate again after the deletes
                    // logged out. If the reopen conflicts again, ConflictRequest runs again for
                    // it.
                    return OpenAttendance(attendance, out resultOpening, _token == null);
                }

                resultOpening = null;
                return false;
            }
            catch (Exception e)
            {
                NLogger.Log.Error(e.Message);
                resultOpening = null;
                return false;
            }
        }

        /// <summary>
        /// Sends HTTP DELETE to attendance/byId/{Id}, authenticating first only when _token is
        /// null. Returns true on any success status without reading the body, and false after
        /// logging a WebException. The finally block calls Logout on every path, so the session
        /// ends whether or not the delete worked.
        /// </summary>
        public bool DeleteAttendance(IikoAttendance attendance)
        {
            try
            {
                NLogger.Log.Info("Deleting Attendance: Id " + attendance.Id);

                if (_token == null)
                    Auth(false);

                var URI = _chain + "resto/api/employees/attendance/byId/" + attendance.Id + "?key=" + _token;

                HttpWebRequest req = (HttpWebRequest) WebRequest.Create(new Uri(URI));
                req.Method = "DELETE";
                req.ContentType = "application/xml";
                req.Timeout = 10000;

                XmlSerializer serializer = new XmlSerializer(typeof(IikoAttendance));

                NLogger.Log.Info("==============REQUEST INFO:=============");
                NLogger.Log.Info("URL: " + _chain + "resto/api/employees/attendance/byId/" + attendance.Id);
                NLogger.Log.Info("Method: " + req.Method);
                NLogger.Log.Info($"Timeout: {req.Timeout}");
                NLogger.Log.Info("ContentType: " + req.ContentType);
                NLogger.Log.Info("========================================");

                // The response is only opened and disposed; a success status is all that counts.
                using (var response = (HttpWebResponse) req.GetResponse())
                {
                    var responseStream = response.GetResponseStream();
                }

                return true;
            }
            catch (WebException ex)
            {
                var code = (ex.Response as HttpWebResponse)?.StatusCode;
                var stream = ex.Response?.GetResponseStream();
                var reason = (ex.Response as HttpWebResponse)?.StatusDescription;

                if (stream != null)
                {
                    string responseBody = new StreamReader(stream).ReadToEnd();
                    NLogger.Log.Error($"iikoApiClient::DeleteAttendance {code}, \n responseBody: {responseBody} \n reason: {reason}", ex);
                }
                else
                {
                    NLogger.Log.Error($"iikoApiClient::DeleteAttendance {code}, \n there is no response stream", ex);
                }
                ex.Response?.Close();

                return false;
            }
            finally
            {
                Logout(false);
            }
        }

        /// <summary>
        /// Always authenticates, posts the attendance XML to attendance/create and returns true on
        /// a success status, ignoring the body. It has no conflict handling, unlike OpenAttendance.
        /// CheckCache uses it to resend queued records whose flag is false.
        /// </summary>
        public bool CreateAttendanceFinal(IikoAttendance attendance, bool checkCache)
        {
            try
            {
                NLogger.Log.Info($"Sending Attendance:EmployeeId {attendance.EmployeeId}, Department {attendance.DepartmentId}, From {attendance.DateFrom}, To {attendance.DateTo}");

                // If Auth fails, _token keeps its earlier value or stays null, the request goes
                // out with that key, and the server's rejection lands in the catch below.
                Auth(false);

                var URI = _chain + "resto/api/employees/attendance/create/?key=" + _token;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(URI));
                req.Method = "POST";
                req.ContentType = "application/xml";
                req.Timeout = 10000;

                XmlSerializer serializer = new XmlSerializer(typeof(IikoAttendance));

                string requestBody;
                using (StringWriter textWriter = new Utf8StringWriter())
                {
                    serializer.Serialize(textWriter, attendance);
                    requestBody = textWriter.ToString();
                }

                var data = Encoding.UTF8.GetBytes(requestBody);
                using (var stream = req.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                NLogger.Log.Info("==============REQUEST INFO:=============");
                NLogger.Log.Info("URL: " + _chain + "resto/api/employees/attendance/create/");
                NLogger.Log.Info("Method: " + req.Method);
                NLogger.Log.Info($"Timeout: {req.Timeout}");
                NLogger.Log.Info("ContentType: " + req.ContentType);
                NLogger.Log.Info("RequestBody: " + requestBody);
                NLogger.Log.Info("========================================");

                using (var response = (HttpWebResponse)req.GetResponse())
                {
                    var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                }

                // The finally block calls Logout again; after a successful logout _token is null,
                // so that second call returns at once.
                Logout(false);

                return true;
            }
            catch (WebException ex)
            {
                var code = (ex.Response as HttpWebResponse)?.StatusCode;
                var stream = ex.Response?.GetResponseStream();
                var reason = (ex.Response as HttpWebResponse)?.StatusDescription;

                if (stream != null)
                {
                    string responseBody = new StreamReader(stream).ReadToEnd();
                    NLogger.Log.Error($"iikoApiClient::CreateAttendanceFinal {code}, \n responseBody: {responseBody} \n reason: {reason}", ex);
                }
                else
                {
                    NLogger.Log.Error($"iikoApiClient::CreateAttendanceFinal {code}, \n there is no response stream", ex);
                }
                ex.Response?.Close();

                return false;
            }
            finally
            {
                Logout(false);
            }
        }

        /// <summary>
        /// Same flow as CreateAttendanceFinal but posts to attendance/update. With checkCache true
        /// it then replays the send queue before logging out; CheckCache passes false on its own
        /// calls, so the replay does not start itself again.
        /// </summary>
        public bool CloseAttendance(IikoAttendance attendance, bool checkCache)
        {
            try
            {
                NLogger.Log.Info($"Sending Attendance:EmployeeId {attendance.EmployeeId}, Department {attendance.DepartmentId}, From {attendance.DateFrom}, To {attendance.DateTo}");

                Auth(false);

                var URI = _chain + "resto/api/employees/attendance/update/?key=" + _token;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(URI));
                req.Method = "POST";
                req.ContentType = "application/xml";
                req.Timeout = 10000;

                XmlSerializer serializer = new XmlSerializer(typeof(IikoAttendance));

                string requestBody;
                using (StringWriter textWriter = new Utf8StringWriter())
                {
                    serializer.Serialize(textWriter, attendance);
                    requestBody = textWriter.ToString();
                }

                var data = Encoding.UTF8.GetBytes(requestBody);
                using (var stream = req.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                NLogger.Log.Info("==============REQUEST INFO:=============");
                NLogger.Log.Info("URL: " + _chain + "resto/api/employees/attendance/update/");
                NLogger.Log.Info("Method: " + req.Method);
                NLogger.Log.Info($"Timeout: {req.Timeout}");
                NLogger.Log.Info("ContentType: " + req.ContentType);
                NLogger.Log.Info("RequestBody: " + requestBody);
                NLogger.Log.Info("========================================");

                using (var response = (HttpWebResponse)req.GetResponse())
                {
                    var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                }

                // Runs only after this close succeeded. When the queue has items, each nested call
                // authenticates and logs out, clearing the shared _token, so the Logout that
                // follows returns early.
                if (checkCache)
                    CheckCache();

                Logout(false);

                return true;
            }
            catch (WebException ex)
            {
                var code = (ex.Response as HttpWebResponse)?.StatusCode;
                var stream = ex.Response?.GetResponseStream();
                var reason = (ex.Response as HttpWebResponse)?.StatusDescription;

                if (stream != null)
                {
                    string responseBody = new StreamReader(stream).ReadToEnd();
                    NLogger.Log.Error($"iikoApiClient::CloseAttendance {code}, \n responseBody: {responseBody} \n reason: {reason}", ex);
                }
                else
                {
                    NLogger.Log.Error($"iikoApiClient::CloseAttendance {code}, \n there is no response stream", ex);
                }
                ex.Response?.Close();

                return false;
            }
            finally
            {
                Logout(false);
            }
        }

        /// <summary>
        /// Walks every queued pair from AttendanceToSendCache: Item2 true resends through
        /// CloseAttendance, false through CreateAttendanceFinal. Each item is tried up to ten
        /// times, stopping at the first success, and is removed from the pool only when an attempt
        /// succeeded; items that failed all attempts stay queued for a later run.
        /// </summary>
        public void CheckCache()
        {
            NLogger.Log.Info($"Отправка кэш файла для привязок карт(прошло 12 часов).");
                NLogger.Log.Info("Start of calling AttendanceToSendCache line 71 , CheckCache method");
            foreach (var c in _attendanceToSendCache.Cache.List)
            {
                var res = false;

                // Example: three failures then a success end after four attempts; ten failures
                // leave res false. Each attempt is a full authenticate, send and logout cycle with
                // its own 10-second timeout.
                for (var i = 0; i < 10 && res == false; i++)
                {
                    if (c.Item2)
                    {
                        res = CloseAttendance(c.Item1, false);
                    }
                    else
                    {
                        res = CreateAttendanceFinal(c.Item1, false);
                    }
                }
                    NLogger.Log.Info("Start of calling AttendanceToSendCache line 86 , CheckCache method (nested construction)");
                if (res)
                    _attendanceToSendCache.Cache.Remove(c);
                    NLogger.Log.Info("Start of calling AttendanceToSendCache line 88 , CheckCache method (nested construction)");
            }
                    NLogger.Log.Info("End of calling AttendanceToSendCache line 90 , CheckCache method");
        }

        /// <summary>
        /// Reports UTF-8 as its encoding so XmlSerializer writes encoding="utf-8" in the XML
        /// declaration instead of the UTF-16 that a plain StringWriter reports; the text itself is
        /// still held as a .NET string.
        /// </summary>
        private sealed class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
        }
        /// <summary>
        /// Tests the given url and credentials without touching the static fields: posts login and
        /// pass to resto/api/auth and returns the response status, or BadRequest when no HTTP
        /// response arrived. The finally block then posts the auth response body as the key to
        /// resto/api/logout. A WebException from that logout request leaves the method, since the
        /// finally block has no catch of its own.
        /// </summary>
        public HttpStatusCode CheckCanUserAuth(string url, string login, string password)
        {
            HttpStatusCode httpStatusCode;
            // Stays empty when auth fails, so the logout in finally is then sent with an empty
            // key.
            string response = string.Empty;
            try
            {
                string URI = url + "resto/api/auth";

                Dictionary<string, object> parameters = new Dictionary<string, object>
                {
                    { "login", login },
                    { "pass", password }
                };

                var resUrl = parameters.Count > 0 ? "?" + string.Join("&", parameters.Select(prm => prm.Key + "=" + prm.Value?.ToString())) : "";

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(URI + resUrl));
                req.Method = "POST";
                req.Timeout = 10000;
                req.ContentType = "application/x-www-form-urlencoded";
                NLogger.Log.Info("==============REQUEST INFO:=============");
                NLogger.Log.Info("URL: " + URI);
                NLogger.Log.Info("Method: " + req.Method);
                NLogger.Log.Info($"Timeout: {req.Timeout}");
                NLogger.Log.Info("ContentType: " + req.ContentType);
                NLogger.Log.Info("========================================");
                using (var responseReq = (HttpWebResponse)req.GetResponse())
                {
                    response = new StreamReader(responseReq.GetResponseStream()).ReadToEnd();
                    // A successful GetResponse only returns success statuses; error statuses
                    // arrive through the WebException below.
                    httpStatusCode = responseReq.StatusCode;
                    NLogger.Log.Info("==============RESPONSE INFO:=============");
                    NLogger.Log.Info($"StatusCode: {responseReq.StatusCode}");
                    NLogger.Log.Info("ContentType: " + responseReq.ContentType);
                    NLogger.Log.Info("========================================");
                }
            }
            catch (WebException ex)
            {
                var responseReq = (HttpWebResponse)ex.Response;
                // BadRequest is returned when no HTTP response was received at all, such as on a
                // timeout or a failed connection.
                if (responseReq != null)
                    httpStatusCode = responseReq.StatusCode;
                else
                    httpStatusCode = HttpStatusCode.BadRequest;

                NLogger.Log.Info("==============RESPONSE INFO:=============");
                NLogger.Log.Info($"StatusCode: {httpStatusCode}");
                NLogger.Log.Info("ContentType: " + responseReq?.ContentType);
                // response is still empty here, because the error response body is not read.
                NLogger.Log.Info("Body: " + response);
                NLogger.Log.Info("========================================");
                responseReq?.Close();
            }
            finally
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>
                {
                    { "key", response }
                };

                var resUrl = parameters.Count > 0 ? "?" + string.Join("&", parameters.Select(prm => prm.Key + "=" + prm.Value?.ToString())) : "";

                // Built from the url argument rather than _chain, so it ends the session opened
                // just above on the same server.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(url + "resto/api/logout" + resUrl));
                req.Method = "POST";
                req.Timeout = 10000;
                req.ContentType = "application/x-www-form-urlencoded";

                NLogger.Log.Info("==============REQUEST INFO:=============");
                NLogger.Log.Info("URL: " + url + "resto/api/logout");
                NLogger.Log.Info("Method: " + req.Method);
                NLogger.Log.Info($"Timeout: {req.Timeout}");
                NLogger.Log.Info("ContentType: " + req.ContentType);
                NLogger.Log.Info("========================================");

                using (var res = (HttpWebResponse)req.GetResponse())
                {
                    var responseReq = new StreamReader(res.GetResponseStream()).ReadToEnd();
                    NLogger.Log.Info("==============RESPONSE INFO:=============");
                    NLogger.Log.Info($"StatusCode: {res.StatusCode}");
                    NLogger.Log.Info("ContentType: " + res.ContentType);
                    NLogger.Log.Info("Body: " + responseReq);
                    NLogger.Log.Info("========================================");
                }
            }
            return httpStatusCode;
        }
    }
}
