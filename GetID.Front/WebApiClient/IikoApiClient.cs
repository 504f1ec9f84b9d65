/*
 * A single shared client for an iiko REST API that reaches two base addresses from the settings: a
 * chain address used by most calls and a server address used only for card numbers. Each request
 * method logs in when no token is held, sends one HTTP request with the token as the "key" query
 * parameter, turns the XML reply into DTOs, and logs out in its finally block, which clears the
 * shared static token. As a result, each call usually runs a full login, request and logout cycle.
 * Web errors are logged with status and body and reported as null or false. A 409 on opening
 * attendance, with TimeControlCheck on, looks up today's records, deletes those still open and
 * retries the opening.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Security.Cryptography;
using LormeDor.iiko.Front.Biometric.DTOs;
using LormeDor.iiko.Front.Biometric.Properties;
using LormeDor.Biometric.External;
using LormeDor.Biometric.External.ExternalModels;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Resto.Front.Api;
using SettingsLoader = LormeDor.iiko.Front.Biometric.Settings.SettingsLoader;

namespace LormeDor.iiko.Front.Biometric.WebApiClient
{
	/// <summary>
	/// The only instance is created by the static initializer, so the first use of the class reads
	/// the settings and runs a login and logout against the chain address.
	/// </summary>
	public class IikoApiClient : IDisposable
	{
		private static readonly IikoApiClient _instance = new IikoApiClient();
		/// <summary>
		/// The credentials and base addresses are copied once from settings. Paths such as
		/// "resto/api/auth" are appended directly, so both addresses must end with a slash.
		/// </summary>
		private static string _userName;
		private static string _password;
		private static string _chain;
		private static string _server;
		/// <summary>
		/// This session token is shared by every method and every caller. Auth sets it and Logout
		/// clears it, and a non-null value is taken to mean a session is open.
		/// </summary>
		private static string _token;

		public delegate void OnApiClientInit();

		public static IikoApiClient Instance => _instance;
		
		private IikoApiClient()
		{
			InitIIkoApiClient(SettingsLoader.Instance.Settings);
		}
		/// <summary>
		/// Copies the settings, then logs in and out of the chain address as a check that they
		/// work. Auth and Logout handle WebException themselves, so a network failure only reaches
		/// the log. Other exceptions also reach the operator as an error message, such as null
		/// settings or a malformed address rejected by WebRequest.Create.
		/// </summary>
		private void InitIIkoApiClient(SettingsDTO data)
		{
			PluginContext.Log.Info("[iikoApiClient:InitIIkoApiClient] Starting...");
			try
			{
				_userName = data.UserName;
				_password = data.Password;
				_chain = data.Chain;
				_server = data.IikoServerAddress;

				Auth(true);
				Logout(true);
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error($"[IikoApiClient:InitIIkoApiClient] Loaded settings might be incorrect! Error: {ex}");
				PluginContext.Operations.AddErrorMessage("Settings might be incorrect!", Resources.ProductName);
			}
		}
		/// <summary>
		/// True sends the login to the chain address and false sends it to the server address. The
		/// whole reply body becomes the token. On a WebException the status and body are logged and
		/// _token keeps its previous value, while other exceptions go back to the caller.
		/// </summary>
		public void Auth(bool chainOrServer)
		{
			try
			{
				var data = new Dictionary<string, object>
				{
					{ "login", _userName },
					{ "pass", _password }
				};
				// Builds the query string from the pairs, escaping each value and using an empty
				// string for null. For example, login "a b" and pass "x&y" give
				// "?login=a%20b&pass=x%26y". The dictionary always holds two entries here, so the
				// "?" is always added.
				var dataString = data.Count > 0 ? "?" + string.Join("&", data.Select(prm => prm.Key + "=" + Uri.EscapeDataString(prm.Value?.ToString() ?? "")).ToArray()) : "";
				
				if (chainOrServer)
				{
					var httpRequestAuth = (HttpWebRequest)WebRequest.Create(_chain + "resto/api/auth" + dataString);
					httpRequestAuth.Method = "POST";
					httpRequestAuth.Timeout = 10000;
					httpRequestAuth.ContentType = "application/x-www-form-urlencoded";
					PluginContext.Log.Info("==============REQUEST INFO:=============");
					// The logged URL leaves out the query string, which carries the login and
					// password.
					PluginContext.Log.Info("URL: " + _chain + "resto/api/auth");
					PluginContext.Log.Info("Method: " + httpRequestAuth.Method);
					PluginContext.Log.Info($"Timeout: {httpRequestAuth.Timeout}");
					PluginContext.Log.Info("ContentType: " + httpRequestAuth.ContentType);
					PluginContext.Log.Info("========================================");
					
					var httpResponseAuth = (HttpWebResponse)httpRequestAuth.GetResponse();
					var resultAuth = new StreamReader(httpResponseAuth.GetResponseStream()).ReadToEnd();
					_token = resultAuth;
					PluginContext.Log.Info("[iikoApiClient:Auth] token received");
				}
				else
				{
					PluginContext.Log.Info("URL: " + _server + "resto/api/auth");
					var httpRequestAuth = (HttpWebRequest)WebRequest.Create(_server + "resto/api/auth" + dataString);
					httpRequestAuth.Method = "POST";
					httpRequestAuth.Timeout = 10000;
					httpRequestAuth.ContentType = "application/x-www-form-urlencoded";

					PluginContext.Log.Info("==============REQUEST INFO:=============");
					PluginContext.Log.Info("URL: " + _server + "resto/api/auth");
					PluginContext.Log.Info("Method: " + httpRequestAuth.Method);
					PluginContext.Log.Info($"Timeout: {httpRequestAuth.Timeout}");
					PluginContext.Log.Info("ContentType: " + httpRequestAuth.ContentType);
					PluginContext.Log.Info("========================================");

					var httpResponseAuth = (HttpWebResponse)httpRequestAuth.GetResponse();
					var resultAuth = new StreamReader(httpResponseAuth.GetResponseStream()).ReadToEnd();
					_token = resultAuth;
					PluginContext.Log.Info("token received");
				}
			}
			catch (WebException ex)
			{
				PluginContext.Log.Error($"[iikoApiClient:Auth] Error: {ex}");
				// StatusCode is null when no HTTP response came back, as on a timeout or a name
				// lookup failure.
				var statusCode = (ex.Response as HttpWebResponse)?.StatusCode;
				var errorResponse = ex.Response?.GetResponseStream();
				var reason = (ex.Response as HttpWebResponse)?.StatusDescription;
				if (errorResponse != null)
				{
					var responseBody = new StreamReader(errorResponse).ReadToEnd();
					PluginContext.Log.Error($"[iikoApiClient:Auth] {statusCode}, \n responseBody: {responseBody} \n reason: {reason}", ex);
				}
				else
				{
					PluginContext.Log.Error($"[iikoApiClient:Auth] {statusCode}, \n there is no response stream", ex);
				}
			}
		}
		/// <summary>
		/// A token passed in replaces the stored one. With no token at all, the method returns
		/// without a request. After a reply, and also after a WebException, the token is cleared,
		/// so the next request method logs in again.
		/// </summary>
		public void Logout(bool chainOrServer, string token = null)
		{
			try
			{
				if (token != null)
					_token = token;
				if (_token == null)
					return;

				var data = new Dictionary<string, object>
				{
					{ "key", _token }
				};
				// Produces "?key=" followed by the escaped token.
				var dataString = data.Count > 0 ? "?" + string.Join("&", data.Select(prm => prm.Key + "=" + Uri.EscapeDataString(prm.Value?.ToString() ?? "")).ToArray()) : "";
				
				if (chainOrServer)
				{
					var httpRequestLogout = (HttpWebRequest)WebRequest.Create(_chain + "resto/api/logout" + dataString);
					httpRequestLogout.Method = "POST";
					httpRequestLogout.Timeout = 10000;
					httpRequestLogout.ContentType = "application/x-www-form-urlencoded";
					PluginContext.Log.Info("==============REQUEST INFO:=============");
					PluginContext.Log.Info("URL: " + _chain + "resto/api/logout");
					PluginContext.Log.Info("Method: " + httpRequestLogout.Method);
					PluginContext.Log.Info($"Timeout: {httpRequestLogout.Timeout}");
					PluginContext.Log.Info("ContentType: " + httpRequestLogout.ContentType);
					PluginContext.Log.Info("========================================");

					var httpResponseLogout = (HttpWebResponse)httpRequestLogout.GetResponse();
					var resultLogout = new StreamReader(httpResponseLogout.GetResponseStream()).ReadToEnd();
					PluginContext.Log.Info("[iikoApiClient:Logout] " + resultLogout);
					_token = null;
				}
				else
				{
					var httpRequestLogout = (HttpWebRequest)WebRequest.Create(_server + "resto/api/logout" + dataString);
					httpRequestLogout.Method = "POST";
					httpRequestLogout.Timeout = 10000;
					httpRequestLogout.ContentType = "application/x-www-form-urlencoded";

					PluginContext.Log.Info("==============REQUEST INFO:=============");
					PluginContext.Log.Info("URL: " + _server + "resto/api/logout");
					PluginContext.Log.Info("Method: " + httpRequestLogout.Method);
					PluginContext.Log.Info($"Timeout: {httpRequestLogout.Timeout}");
					PluginContext.Log.Info("ContentType: " + httpRequestLogout.ContentType);
					PluginContext.Log.Info("========================================");

					var httpResponseLogout = (HttpWebResponse)httpRequestLogout.GetResponse();
					var resultLogout = new StreamReader(httpResponseLogout.GetResponseStream()).ReadToEnd();
					PluginContext.Log.Info("[iikoApiClient:Logout] " + resultLogout);
					_token = null;
				}

				

			}
			catch (WebException ex)
			{
				var statusCode = (ex.Response as HttpWebResponse)?.StatusCode;
				PluginContext.Log.Error($"[iikoApiClient:Logout] Error: {ex}");
				// The token is dropped even though the server did not confirm the logout, so the
				// next call starts a new session.
				_token = null;
			}
		}
		/// <summary>
		/// Reads employees from the chain address. Json.NET converts the XML to JSON, with the root
		/// element as the top-level property and attributes prefixed with "@", so MainXml must
		/// match that shape. A web error returns null, while malformed XML or JSON throws to the
		/// caller after the finally logout.
		/// </summary>
		public MainXml GetEmployees()
		{
			try
			{
				// Logs in only when no token is held. Because the finally block logs out, this
				// nearly always logs in.
				if (_token == null)
					Auth(true);

				var httpRequestGetEmployees = (HttpWebRequest)WebRequest.Create(_chain + "resto/api/employees/?key=" + _token);
				httpRequestGetEmployees.Method = "GET";
				httpRequestGetEmployees.ContentType = "application/xml";
				httpRequestGetEmployees.Timeout = 10000;
				var serializerEmployees = new XmlSerializer(typeof(Employees));

				PluginContext.Log.Info("==============REQUEST INFO:=============");
				PluginContext.Log.Info("URL: " + _chain + "resto/api/employees/");
				PluginContext.Log.Info("Method: " + httpRequestGetEmployees.Method);
				PluginContext.Log.Info($"Timeout: {httpRequestGetEmployees.Timeout}");
				PluginContext.Log.Info("ContentType: " + httpRequestGetEmployees.ContentType);
				PluginContext.Log.Info("========================================");

				var responseGetEmployees = httpRequestGetEmployees.GetResponse();
				var streamEmployees = responseGetEmployees.GetResponseStream();
				var readerEmployees = new StreamReader(streamEmployees, Encoding.UTF8);
				var resultEmployees = readerEmployees.ReadToEnd();
				var xml = new XmlDocument();
				// LoadXml throws XmlException on a malformed reply, and the WebException handler
				// does not catch it.
				xml.LoadXml(resultEmployees);
				var employeesString = JsonConvert.SerializeXmlNode(xml);
				return JsonConvert.DeserializeObject<MainXml>(employeesString);
			}
			catch (WebException ex)
			{
				var statusCode = (ex.Response as HttpWebResponse)?.StatusCode;
				var responseBody = ex.Response?.GetResponseStream();
				var reason = (ex.Response as HttpWebResponse)?.StatusDescription;
				if (responseBody != null)
				{
					var body = new StreamReader(responseBody).ReadToEnd();
					PluginContext.Log.Error($"[iikoApiClient:GetEmployees] {statusCode}, \n responseBody: {body} \n reason: {reason}", ex);
				}
				else
				{
					PluginContext.Log.Error($"[iikoApiClient:GetEmployees] {statusCode}, \n there is no response stream", ex);
				}
				return null;
			}
			finally
			{
				// Runs after the return value is computed and also when an exception escapes, so
				// the session is closed on every path.
				Logout(true);
			}
		}
		/// <summary>
		/// Reads departments from the chain address and deserializes them directly with
		/// XmlSerializer, so the reply's root element must match the XML mapping of
		/// CorporateItemDtoes. A web error returns null, while a reply that cannot be deserialized
		/// throws InvalidOperationException to the caller.
		/// </summary>
		public CorporateItemDtoes GetDepartments()
		{
			try
			{
				if (_token == null)
					Auth(true);

				var httpRequestGetDepartment = (HttpWebRequest)WebRequest.Create(_chain + "resto/api/corporation/departments?key=" + _token);
				httpRequestGetDepartment.Method = "GET";
				httpRequestGetDepartment.ContentType = "application/xml";
				httpRequestGetDepartment.Timeout = 10000;
				var serializerDepartment = new XmlSerializer(typeof(CorporateItemDtoes));

				PluginContext.Log.Info("==============REQUEST INFO:=============");
				PluginContext.Log.Info("URL: " + _chain + "resto/api/corporation/departments");
				PluginContext.Log.Info("Method: " + httpRequestGetDepartment.Method);
				PluginContext.Log.Info($"Timeout: {httpRequestGetDepartment.Timeout}");
				PluginContext.Log.Info("ContentType: " + httpRequestGetDepartment.ContentType);
				PluginContext.Log.Info("========================================");

				var responseGetDepartment = httpRequestGetDepartment.GetResponse();
				var streamDepartment = responseGetDepartment.GetResponseStream();
				var readerDepartment = new StreamReader(streamDepartment, Encoding.UTF8);
				var resultDepartment = readerDepartment.ReadToEnd();
				CorporateItemDtoes departments;
				using (StringReader reader = new StringReader(resultDepartment))
				{
					departments = (CorporateItemDtoes)serializerDepartment.Deserialize(reader);
				}
				return departments;
			}
			catch (WebException ex)
			{
				var statusCode = (ex.Response as HttpWebResponse)?.StatusCode;
				var responseBody = ex.Response?.GetResponseStream();
				var reason = (ex.Response as HttpWebResponse)?.StatusDescription;
				if (responseBody != null)
				{
					var body = new StreamReader(responseBody).ReadToEnd();
					PluginContext.Log.Error($"[iikoApiClient:GetDepartments] {statusCode}, \n responseBody: {body} \n reason: {reason}", ex);
				}
				else
				{
					PluginContext.Log.Error($"[iikoApiClient:GetDepartments] {statusCode}, \n there is no response stream", ex);
				}
				return null;
			}
			finally
			{
				Logout(true);
			}
		}
		/// <summary>
		/// Posts the serialized attendance to the create endpoint and returns the server's copy in
		/// result, which carries the new Id. On failure result is the input object. A 409 with
		/// TimeControlCheck on hands over to ConflictRequest, which can call this method again.
		/// </summary>
		public bool OpenAttendance(IikoAttendance attendance, out IikoAttendance result)
		{
			try
			{
				PluginContext.Log.Info($"[iikoApiClient:OpenAttendance] EmployeeId {attendance.EmployeeId}, Department {attendance.DepartmentId}, From {attendance.DateFrom}");
				if (_token == null)
					Auth(true);

				var httpRequestCreateAttendance = (HttpWebRequest)WebRequest.Create(_chain + "resto/api/employees/attendance/create/?key=" + _token);
				httpRequestCreateAttendance.Method = "POST";
				httpRequestCreateAttendance.ContentType = "application/xml";
				httpRequestCreateAttendance.Timeout = 10000;

				var serializerCreateAttendance = new XmlSerializer(typeof(IikoAttendance));

				string attendanceXml;
				using (var writer = new Utf8StringWriter())
				{
					serializerCreateAttendance.Serialize(writer, attendance);
					attendanceXml = writer.ToString();
				}

				// The body is written only after the headers are set, because HttpWebRequest
				// rejects header changes once the request stream has been opened.
				var body = Encoding.UTF8.GetBytes(attendanceXml);
				using (var stream = httpRequestCreateAttendance.GetRequestStream())
				{
					stream.Write(body, 0, body.Length);
				}
				PluginContext.Log.Info("==============REQUEST INFO:=============");
				PluginContext.Log.Info("URL: " + _chain + "resto/api/employees/attendance/create/");
				PluginContext.Log.Info("Method: " + httpRequestCreateAttendance.Method);
				PluginContext.Log.Info($"Timeout: {httpRequestCreateAttendance.Timeout}");
				PluginContext.Log.Info("ContentType: " + httpRequestCreateAttendance.ContentType);
				PluginContext.Log.Info("Request body: " + attendanceXml);
				PluginContext.Log.Info("========================================");

				// GetResponse throws WebException for error statuses such as 409, which sends
				// control to the catch block below.
				var responseCreateAttendance = (HttpWebResponse)httpRequestCreateAttendance.GetResponse();
				var responseStream = responseCreateAttendance.GetResponseStream();
				result = (IikoAttendance)serializerCreateAttendance.Deserialize(responseStream);
				PluginContext.Log.Info("[iikoApiClient:OpenAttendance] Got result: " + result.Id);
				return true;
			}
			catch (WebException ex)
			{
				// Sets a default so the out parameter is assigned on every failure path.
				result = attendance;
				var statusCode = (ex.Response as HttpWebResponse)?.StatusCode;
				var errorResponse = ex.Response?.GetResponseStream();
				var reason = (ex.Response as HttpWebResponse)?.StatusDescription;
				string responseBody = null;
				if (errorResponse != null)
				{
					responseBody = new StreamReader(errorResponse).ReadToEnd();
					PluginContext.Log.Error($"[iikoApiClient:OpenAttendance] {statusCode}, \n responseBody: {responseBody} \n reason: {reason}", ex);
				}
				else
				{
					PluginContext.Log.Error($"[iikoApiClient:OpenAttendance] {statusCode}, \n there is no response stream", ex);
				}

				// Only a conflict with the setting switched on is retried, and any other error
				// returns false. ConflictRequest runs before this method's finally block, so the
				// session token from this call is still held and ConflictRequest uses it without
				// logging in.
				if (statusCode == HttpStatusCode.Conflict && SettingsLoader.Instance.Settings.TimeControlCheck)
				{
					var conflictStatus = ConflictRequest(attendance.EmployeeId, responseBody, attendance, out IikoAttendance resultOpening);
					// When ConflictRequest gives no attendance, the caller gets its own object
					// back.
					result = resultOpening ?? attendance;
					return conflictStatus;
				}
                return false;
			}
			finally
			{
				// After a conflict retry the nested calls have already logged out and cleared the
				// token, so this call returns without sending a request.
				Logout(true);
			}
		}
        /// <summary>
        /// Fetches the employee's attendances for today and deletes each one whose DateTo is later
        /// than the current time. If at least one deletion succeeded, it retries the opening and
        /// returns that result. It returns false with a null attendance when the list is empty,
        /// when nothing was removed, or on any exception, which logs only the message.
        /// </summary>
        private bool ConflictRequest(string employeeId, string responseBody, IikoAttendance attendance, out IikoAttendance resultOpening)
        {
            try
            {
                string content = null;
                // Captured once so every record is compared with the same moment.
                DateTime dateTimeNow = DateTime.Now;
				// Создание HttpClient.
				var handler = new HttpClientHandler() { UseCookies = false };
				var client = new HttpClient(handler);

				// Создание запроса.
				HttpRequestMessage request = new HttpRequestMessage();

				request.Method = HttpMethod.Get;
				// Both "from" and "to" are today's local date in yyyy-MM-dd form, so the query
				// covers a single day.
				request.RequestUri = new Uri(_chain + "resto/api/employees/attendance/byEmployee/" + employeeId + "/?from=" + DateTime.Now.ToString("yyyy-MM-dd") + "&to=" + DateTime.Now.ToString("yyyy-MM-dd") + "&key=" + _token);
				PluginContext.Log.Info(_chain + "resto/api/employees/attendance/byEmployee/" + employeeId + "/");

				// Отправка Get запроса.
				using (var response = client.SendAsync(request).Result)
				{
					// A non-2xx status throws HttpRequestException here, which the catch below
					// turns into false.
					response.EnsureSuccessStatusCode();

					// Result blocks the calling thread until the body has been read.
					content = response.Content.ReadAsStringAsync().Result;

					PluginContext.Log.Info(content);
				}

				var serializerAttendances = new XmlSerializer(typeof(Attendances));
				var deserAttendances = new Attendances();
				using (StringReader reader = new StringReader(content))
				{
					deserAttendances = (Attendances)serializerAttendances.Deserialize(reader);
				}
				
				if(deserAttendances.Attendance.Count != 0)
				{
					var removed = false;
					foreach (var attendanceDubbling in deserAttendances.Attendance)
					{
						// Example: at 14:00, a record from 09:00 to 23:59 is deleted, while a
						// record from 08:00 to 12:00 is kept.
						if (attendanceDubbling.DateTo > dateTimeNow)
						{
							var dubblingAttendance = new IikoAttendance() { Id = attendanceDubbling.Id.ToString(), EmployeeId = attendanceDubbling.EmployeeId, DepartmentId = attendanceDubbling.DepartmentId, DateFrom = attendanceDubbling.DateFrom, DateTo = attendanceDubbling.DateTo };
							// Each DeleteAttendance logs out in its finally block and clears the
							// token. The next deletion and the retry below then log in again on
							// their own.
							var removingStatus = DeleteAttendance(dubblingAttendance);
							// The OR means one successful deletion is enough, and a failed
							// deletion does not stop the loop.
							removed |= removingStatus;
						}
					}
					if (!removed)
					{
						resultOpening = null;
						return false;
					}
					// If the retry gets another 409, it comes back here. This repeats only as long
					// as each round deletes something.
					var openingStatus = OpenAttendance(attendance, out IikoAttendance opResult);
                    resultOpening = opResult;
                    return openingStatus;
				}

				else
				{
                    resultOpening = null;
					return false;
                }
                
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);
                resultOpening = null;
                return false;
            }
        }
        /// <summary>
        /// Sends DELETE for the attendance's Id to the chain address and returns true on any
        /// success status without reading the body. A web error is logged and returns false. The
        /// finally block clears the shared token.
        /// </summary>
        public bool DeleteAttendance(IikoAttendance attendance)
		{
			try
			{
				PluginContext.Log.Info($"[iikoApiClient:DeleteAttendance] Id {attendance.Id}");
				if (_token == null)
					Auth(true);

				var httpRequestDeleteAttendance = (HttpWebRequest)WebRequest.Create(_chain + "resto/api/employees/attendance/byId/" + attendance.Id + "?key=" + _token);
				httpRequestDeleteAttendance.Method = "DELETE";
				httpRequestDeleteAttendance.ContentType = "application/xml";
				httpRequestDeleteAttendance.Timeout = 10000;

				var serializerDeleteAttendance = new XmlSerializer(typeof(IikoAttendance));

				PluginContext.Log.Info("==============REQUEST INFO:=============");
				PluginContext.Log.Info("URL: " + _chain + "resto/api/employees/attendance/byId/" + attendance.Id);
				PluginContext.Log.Info("Method: " + httpRequestDeleteAttendance.Method);
				PluginContext.Log.Info($"Timeout: {httpRequestDeleteAttendance.Timeout}");
				PluginContext.Log.Info("ContentType: " + httpRequestDeleteAttendance.ContentType);
				PluginContext.Log.Info("========================================");

				var responseDeleteAttendance = (HttpWebResponse)httpRequestDeleteAttendance.GetResponse();
				var responseStream = responseDeleteAttendance.GetResponseStream();

				return true;
			}
			catch (WebException ex)
			{
				var statusCode = (ex.Response as HttpWebResponse)?.StatusCode;
				var errorResponse = ex.Response?.GetResponseStream();

				var reason = (ex.Response as HttpWebResponse)?.StatusDescription;
				if (errorResponse != null)
				{
					var responseBody = new StreamReader(errorResponse).ReadToEnd();

					PluginContext.Log.Error($"[iikoApiClient:DeleteAttendance] {statusCode}, \n responseBody: {responseBody} \n reason: {reason}", ex);
				}
				else
				{
					PluginContext.Log.Error($"[iikoApiClient:DeleteAttendance] {statusCode}, \n there is no response stream", ex);
				}
				return false;
			}
			finally
			{
				Logout(true);
			}
		}

		/// <summary>
		/// Posts a complete attendance, including DateTo, to the same create endpoint as
		/// OpenAttendance. There is no conflict handling, and the reply is read but not parsed, so
		/// only success or failure is reported.
		/// </summary>
		public bool CreateAttendanceFinal(IikoAttendance attendance)
		{
			try
			{
				PluginContext.Log.Info($"[iikoApiClient:CreateAttendanceFinal] EmployeeId {attendance.EmployeeId}, Department {attendance.DepartmentId}, From {attendance.DateFrom}, To {attendance.DateTo}");
				if (_token == null)
					Auth(true);

				var httpRequestCreateAttendance = (HttpWebRequest)WebRequest.Create(_chain + "resto/api/employees/attendance/create/?key=" + _token);
				httpRequestCreateAttendance.Method = "POST";
				httpRequestCreateAttendance.ContentType = "application/xml";
				httpRequestCreateAttendance.Timeout = 10000;

				var serializerCreateAttendance = new XmlSerializer(typeof(IikoAttendance));

				string attendanceXml;

				using (var writer = new Utf8StringWriter())
				{
					serializerCreateAttendance.Serialize(writer, attendance);
					attendanceXml = writer.ToString();
				}

				var body = Encoding.UTF8.GetBytes(attendanceXml);
				using (var stream = httpRequestCreateAttendance.GetRequestStream())
				{
					stream.Write(body, 0, body.Length);
				}

				PluginContext.Log.Info("==============REQUEST INFO:=============");
				PluginContext.Log.Info("URL: " + _chain + "resto/api/employees/attendance/create/");
				PluginContext.Log.Info("Method: " + httpRequestCreateAttendance.Method);
				PluginContext.Log.Info($"Timeout: {httpRequestCreateAttendance.Timeout}");
				PluginContext.Log.Info("ContentType: " + httpRequestCreateAttendance.ContentType);
				PluginContext.Log.Info("RequestBody: " + attendanceXml);
				PluginContext.Log.Info("========================================");

				var responseCreateAttendance = (HttpWebResponse)httpRequestCreateAttendance.GetResponse();
				var responseStream = responseCreateAttendance.GetResponseStream();
				var responseBody = new StreamReader(responseStream).ReadToEnd();

				return true;
			}
			catch (WebException ex)
			{
				var statusCode = (ex.Response as HttpWebResponse)?.StatusCode;
				var errorResponse = ex.Response?.GetResponseStream();
				var reason = (ex.Response as HttpWebResponse)?.StatusDescription;
				if (errorResponse != null)
				{
					var responseBody = new StreamReader(errorResponse).ReadToEnd();
					PluginContext.Log.Error($"[iikoApiClient:CreateAttendanceFinal] {statusCode}, \n responseBody: {responseBody} \n reason: {reason}", ex);
				}
				else
				{
					PluginContext.Log.Error($"[iikoApiClient:CreateAttendanceFinal]  {statusCode}, \n there is no response stream", ex);
				}
				return false;
			}
			finally
			{
				Logout(true);
			}
		}

		/// <summary>
		/// Sends the attendance to the update endpoint to record its end. A 409 with
		/// TimeControlCheck on counts as success, as the warning says, so the caller treats the
		/// attendance as closed and removes it from its cache.
		/// </summary>
		public bool CloseAttendance(IikoAttendance attendance)
		{
			try
			{
				PluginContext.Log.Info($"[iikoApiClient:CloseAttendance] EmployeeId {attendance.EmployeeId}, Department {attendance.DepartmentId}, From {attendance.DateFrom}, To {attendance.DateTo}");
				if (_token == null)
					Auth(true);

				var httpRequestCreateAttendance = (HttpWebRequest)WebRequest.Create(_chain + "resto/api/employees/attendance/update/?key=" + _token);
				httpRequestCreateAttendance.Method = "POST";
				httpRequestCreateAttendance.ContentType = "application/xml";
				httpRequestCreateAttendance.Timeout = 10000;

				var serializerCreateAttendance = new XmlSerializer(typeof(IikoAttendance));

				string attendanceXml;
				using (var writer = new Utf8StringWriter())
				{
					serializerCreateAttendance.Serialize(writer, attendance);
					attendanceXml = writer.ToString();
				}

				var body = Encoding.UTF8.GetBytes(attendanceXml);
				using (var stream = httpRequestCreateAttendance.GetRequestStream())
				{
					stream.Write(body, 0, body.Length);
				}

				PluginContext.Log.Info("==============REQUEST INFO:=============");
				PluginContext.Log.Info("URL: " + _chain + "resto/api/employees/attendance/update/");
				PluginContext.Log.Info("Method: " + httpRequestCreateAttendance.Method);
				PluginContext.Log.Info($"Timeout: {httpRequestCreateAttendance.Timeout}");
				PluginContext.Log.Info("ContentType: " + httpRequestCreateAttendance.ContentType);
				PluginContext.Log.Info("RequestBody: " + attendanceXml);
				PluginContext.Log.Info("========================================");

				var responseCreateAttendance = (HttpWebResponse)httpRequestCreateAttendance.GetResponse();
				var responseStream = responseCreateAttendance.GetResponseStream();
				var responseBody = new StreamReader(responseStream).ReadToEnd();

				return true;
			}
			catch (WebException ex)
			{
				var statusCode = (ex.Response as HttpWebResponse)?.StatusCode;
				var errorResponse = ex.Response?.GetResponseStream();
				var reason = (ex.Response as HttpWebResponse)?.StatusDescription;
				if (errorResponse != null)
				{
					var responseBody = new StreamReader(errorResponse).ReadToEnd();
					PluginContext.Log.Error($"[iikoApiClient:CloseAttendance] {statusCode}, \n responseBody: {responseBody} \n reason: {reason}", ex);
				}
				else
				{
					PluginContext.Log.Error($"[iikoApiClient:CloseAttendance] {statusCode}, \n there is no response stream", ex);
				}

				if (statusCode == HttpStatusCode.Conflict && SettingsLoader.Instance.Settings.TimeControlCheck)
				{
					PluginContext.Log.Warn("[iikoApiClient:CloseAttendance] Сonflict detected, remove the attendance from the cache!");
					return true;
				}
				return false;
			}
			finally
			{
				Logout(true);
			}
		}
		/// <summary>
		/// Lists the employee's attendances in the given range. The from and to strings are placed
		/// into the query exactly as passed, so the caller must format them for the API. Any
		/// exception, including a reply that cannot be deserialized, is logged and returns null.
		/// </summary>
		public IikoAttendanceList GetAttendancesByUserId(Guid userId, string from, string to)
		{
			try
			{
				PluginContext.Log.Info($"[iikoApiClient:GetAttendancesByUserId] Trying to get attendance from iiko for employee with id {userId} from {from} to {to}");
				if (_token == null)
					Auth(true);

				var httpRequestGetAttendancesByEmployee = (HttpWebRequest)WebRequest.Create(
					$"{_chain}resto/api/employees/attendance/byEmployee/{userId}/?from={from}&to={to}&withPaymentDetails=false&key={_token}");
				httpRequestGetAttendancesByEmployee.Method = "GET";
				httpRequestGetAttendancesByEmployee.ContentType = "application/xml";
				httpRequestGetAttendancesByEmployee.Timeout = 10000;

				PluginContext.Log.Info("==============REQUEST INFO:=============");
				PluginContext.Log.Info($"URL: {_chain}resto/api/employees/attendance/byEmployee/{userId}/?from={from}&to={to}&withPaymentDetails=false");
				PluginContext.Log.Info("Method: " + httpRequestGetAttendancesByEmployee.Method);
				PluginContext.Log.Info($"Timeout: {httpRequestGetAttendancesByEmployee.Timeout}");
				PluginContext.Log.Info("ContentType: " + httpRequestGetAttendancesByEmployee.ContentType);
				PluginContext.Log.Info("========================================");

				var responseGetAttendaunces = (HttpWebResponse)httpRequestGetAttendancesByEmployee.GetResponse();
				var serializerIikoAttendanceList = new XmlSerializer(typeof(IikoAttendanceList));
				string resultAttendaunces = new StreamReader(responseGetAttendaunces.GetResponseStream()).ReadToEnd();
				PluginContext.Log.Info("Response: " + resultAttendaunces);
				var attendanceList = (IikoAttendanceList) serializerIikoAttendanceList.Deserialize(
					new StringReader(resultAttendaunces));
                    return attendanceList;
            }
			catch (WebException ex)
			{
				var statusCode = (ex.Response as HttpWebResponse)?.StatusCode;
				var errorResponse = ex.Response?.GetResponseStream();
				var reason = (ex.Response as HttpWebResponse)?.StatusDescription;
				if (errorResponse != null)
				{
					var responseBody = new StreamReader(errorResponse).ReadToEnd();
					PluginContext.Log.Error(
						$"[iikoApiClient:GetAttendancesByUserId] {statusCode}, \n responseBody: {responseBody} \n reason: {reason}",
						ex);
				}
				else
				{
					PluginContext.Log.Error(
						$"[iikoApiClient:GetAttendancesByUserId] {statusCode}, \n there is no response stream", ex);
				}

				return null;
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error($"[iikoApiClient:GetAttendancesByUserId] Error: {ex}");
				return null;
			}
			finally
			{
				Logout(true);
			}
		}
		/// <summary>
		/// Works against the server address, using Auth(false) and Logout(false), and sets a random
		/// card number on the employee. It returns the success status of the POST, and any
		/// exception returns false.
		/// </summary>
		public bool NewCard(string employeeId)
		{
			try
			{
				if (_token == null)
					Auth(false);

				var data = new Byte[4];
				using (var rng = RandomNumberGenerator.Create())
					rng.GetBytes(data);
				// Reads four random bytes as an int and takes its absolute value, giving 0 to
				// 2147483647. For example, -123 becomes "123". Math.Abs throws OverflowException
				// for int.MinValue, which the catch turns into false.
				var num = Math.Abs(BitConverter.ToInt32(data, 0));
				var cardNumber = num.ToString();

				PluginContext.Log.Info("[iikoApiClient:NewCard] Send card");
				
				var handler = new HttpClientHandler { UseCookies = false };
				using (var client = new HttpClient(handler))
				{
					using (var request = new HttpRequestMessage(new HttpMethod("POST"), _server + "resto/api/employees/byId/" + employeeId + "/?key=" + _token))
					{
						PluginContext.Log.Info(_server + "resto/api/employees/byId/" + employeeId + "/");
						// The token goes both in the query string and in a "key" cookie. Automatic
						// cookie handling is switched off, so this header is the only cookie sent.
						request.Headers.TryAddWithoutValidation("Cookie", "key=" + _token);
						request.Content = new StringContent("cardNumber=" + cardNumber);
						request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/x-www-form-urlencoded");

						PluginContext.Log.Info($"{request.Content}");
						var response = client.SendAsync(request).Result;
						PluginContext.Log.Info($"{response.StatusCode}");
						// Clears the token before returning, so the finally block's Logout finds
						// no token and sends nothing.
						Logout(false);
						return response.IsSuccessStatusCode;
					}
				}
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				Logout(false);
			}
		}
		/// <summary>
		/// Logs out of the chain address only when a token is still held, which means an operation
		/// ended without its own logout.
		/// </summary>
		public void Dispose()
		{
			if (_token != null)
			{
				Logout(true);
			}
			PluginContext.Log.Info("[IikoApiClient] Disposed");
		}
	}
}
