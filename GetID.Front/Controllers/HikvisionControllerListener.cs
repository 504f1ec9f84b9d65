/*
 * Receives access-control events that a Hikvision face controller pushes over HTTP and turns them
 * into employee biometric events. The constructor starts an HttpListener on the configured IP and
 * the connection's API port, then launches the Listen loop. Reconnect tells the controller to push
 * JSON notifications to that same address and port. Listen answers each request at once and then
 * hands its body to ProccessRequest, which cuts the JSON out of the multipart body, matches it to
 * a front user and a cached employee, and raises EmployeeCardRolled. Dispose cancels the loop and
 * stops the listener.
 */
namespace LormeDor.iiko.Front.Biometric.Controllers
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;
    using LormeDor.Biometric.ApiClient.Models;
    using LormeDor.Biometric.DeviceClient;
    using LormeDor.Biometric.DeviceClient.Models;
    using LormeDor.iiko.Front.Biometric.Cache;
    using LormeDor.iiko.Front.Biometric.DTOs;
    using LormeDor.iiko.Front.Biometric.Properties;
    using Newtonsoft.Json;
    using Resto.Front.Api;
    using Client = LormeDor.Biometric.DeviceClient.Client;

    public class HikvisionControllerListener : BaseControllerListener
    {
        private DataCache _cache;
        
        private HttpListener _server;

        /// <summary>
        /// Listener IP taken from settings. It is used both in the HttpListener prefix and as the
        /// address Reconnect gives the controller, so the two always agree.
        /// </summary>
        private string _address;
        
        private HikvisonControllerConnectionProperties _connection;

        /// <summary>
        /// Listen checks this token only before each wait for a request. Dispose cancels it.
        /// </summary>
        private CancellationTokenSource _cancelTokenSource;
        
        private HikvisionController _controller;
        
        public HikvisionControllerListener(HikvisionController controller, HikvisonControllerConnectionProperties deviceSetting, DataCache cache)
        {
            _cache = cache;
            _connection = deviceSetting;
            _controller = controller;
            _cancelTokenSource = new CancellationTokenSource();

            _address = Settings.Default.FaceScannerListenerIp;
            
            try
            {
                _server = new HttpListener();
                _server.Prefixes.Add($"http://{_address}:{_connection.ApiPort}/");
                _server.Start();
            }
            catch (HttpListenerException ex)
            {
                // A failed start is logged with the netsh urlacl command for the current Windows
                // user and then rethrown. In that case no listen task starts and no handlers are
                // attached.
                string user = WindowsIdentity.GetCurrent().Name;
                
                PluginContext.Log.Error($"[HikvisionControllerListener] Failed to start controller listener on {_address}:{_connection.ApiPort}. Try running the \"netsh http add urlacl url=http://{_address}:{_connection.ApiPort}/ user={user}\"command in cmd as an administrator.");
                throw ex;
            }

            // Runs the receive loop in the background; the constructor returns without waiting for
            // it.
            Task.Run(() => Listen(_cancelTokenSource.Token));

            // Each event goes first to the front authorization service and then to time control,
            // in this subscription order.
            EmployeeCardRolled += BiometricPlugin.FrontAuthService.OnCardRolled;
            EmployeeCardRolled += BiometricPlugin.TimeControlService.OnCardRolled;

            PluginContext.Log.Info($"[HikvisionControllerListener] Controller listener server start on {_address}:{_connection.ApiPort}");
        }

        private async Task Listen(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                HttpListenerContext context = await _server.GetContextAsync();
                // Default reply status. Only a request that passes the source check and whose body
                // is read becomes OK.
                HttpStatusCode statusCode = HttpStatusCode.BadRequest;

                string requestBody;
                
                try
                {
                    HttpListenerRequest request = context.Request;
                    // Only requests from the configured controller IP are processed. Others get
                    // 403 and their body is never read. The continue still runs the finally block,
                    // so a reply is sent.
                    if (request.RemoteEndPoint.Address.ToString() != _connection.Ip)
                    {
                        statusCode = HttpStatusCode.Forbidden;
                        PluginContext.Log.Warn($"[HikvisionControllerListener:Listen] Request from {request.RemoteEndPoint.Address} is not from controller {_connection.Ip}, ignored");
                        continue;
                    }
                    requestBody = new StreamReader(request.InputStream).ReadToEnd();
                    statusCode = HttpStatusCode.OK;
                }
                catch (Exception ex)
                {
                    statusCode = HttpStatusCode.BadRequest;
                    PluginContext.Log.Error($"[HikvisionControllerListener:Listen] Error on get event from controller: {ex}");
                    SentryProvider.Capture(ex);
                    continue;
                }
                finally
                {
                    // The reply is sent here, before the body is processed, so the controller gets
                    // its answer even when processing fails. The Server and Date headers are set
                    // to empty values.
                    context.Response.Headers.Clear();
                    context.Response.SendChunked = false;
                    context.Response.StatusCode = (int)statusCode;
                    context.Response.Headers.Add("Server", string.Empty);
                    context.Response.Headers.Add("Date", string.Empty);
                    context.Response.Close();
                }
                
                // Reached only when the body was read. Processing runs inside this loop, so the
                // next request waits until it finishes.
                ProccessRequest(requestBody);
            }
        }

        private void ProccessRequest(string requestBody)
        {
            // Null or empty bodies are ignored without logging.
            if (requestBody == null || requestBody == string.Empty)
            {
                return;
            }

            try
            {
                // The JSON sits inside a multipart body. Stepping 5 characters back from the
                // ipAddress key and then forward to the next brace finds the object's opening
                // brace; for example, with ipAddress at index 120 the brace search starts at 115.
                // The end is cut 2 characters before MIME_boundary. If either marker is missing,
                // Substring gets a negative value and the exception is logged below.
                string json = requestBody.Substring(requestBody.IndexOf("ipAddress") - 5);
                string jsonResult = json.Substring(json.IndexOf("{"));
                jsonResult = jsonResult.Substring(0, jsonResult.IndexOf("MIME_boundary")-2);
                
                AccessControllerEventRoot acsEvent = JsonConvert.DeserializeObject<AccessControllerEventRoot>(jsonResult);

                // Events without a time are dropped silently.
                if (acsEvent == null || acsEvent.DateTime == null)
                    return;
                
                // Only the presence of a card number is required here; the user match below uses
                // the employee number instead.
                if (acsEvent.AccessControllerEvent.CardNo == null)
                {
                    PluginContext.Log.Info($"[HikvisionControllerListener:ProccessRequest] Event recived, but there is no card number");
                    return;
                }
                
                PluginContext.Log.Info($"[HikvisionControllerListener:ProccessRequest] event: {JsonConvert.SerializeObject(acsEvent)}");

                // A front user is matched by comparing its card, as text, with the event's
                // employee number string. The first match wins.
                Resto.Front.Api.Data.Security.IUser user = PluginContext.Operations
                    .GetUsers()
                    .FirstOrDefault(u => u.Card.ToString() == acsEvent.AccessControllerEvent.EmployeeNoString);

                if (user == null)
                {
                    throw new Exception("User with card " + acsEvent.AccessControllerEvent.EmployeeNoString + " not found in front api!");
                }

                // The front user id is looked up as the employee's external id in the cache.
                Employee employee = _cache.Employees.FirstOrDefault(e => e.ExtId == user.Id);

                if (employee == null)
                {
                    throw new Exception($"Employee with external id {user.Id} not found on biometric server!");
                }
                
                // The event is rejected when the running module is not a face module. The user
                // sees a warning, and the throw ends processing through the catch.
                if (!BiometricPlugin.FaceModuleIds.Contains(BiometricPlugin.CurrentModuleId))
                {
                    PluginContext.Operations.AddWarningMessage(Resources.WrongPlugin, Resources.ProductName);
                    throw new Exception(Resources.WrongPlugin);
                }

                PluginContext.Log.Info($"[HikvisionControllerListener:ProccessRequest] Employee found! Id: {employee.Id}, external id: {employee.ExtId}");
                
                // IsOpenAction is true only for an attendance status of exactly checkIn; any other
                // status gives false.
                var eventDto = new BiometricEventDTO
                {
                    Employee = employee,
                    BiometricType = BiometricType.Face, 
                    DateTime = acsEvent.DateTime,
                    IsOpenAction = acsEvent.AccessControllerEvent.AttendanceStatus == "checkIn",
                    Controller = _controller.GetController()
                };
                EmployeeCardRolled?.Invoke(eventDto);
            }
            catch (Exception ex)
            {
                // Any failure in parsing or matching is logged and reported here and never
                // rethrown, so the listen loop keeps running.
                PluginContext.Log.Error($"[HikvisionControllerListener:ProccessRequest] Error: {ex}");
                SentryProvider.Capture(ex);
            }
        }

        public override void Reconnect()
        {
            // Connects with the controller's web port and credentials, not with the API port the
            // listener uses.
            var client = new Client(_connection.Ip, _connection.WebPort, _connection.Login, _connection.Pass);

            // Asks the controller to push JSON over plain HTTP to the listener's IP and API port
            // at path /, with no HTTP authentication.
            XmlNotificationListenerRoot notificationListener = new XmlNotificationListenerRoot
            {
                HttpHostNotification = new XmlNotificationListener
                    { Id = 1, Url = "/", 
                        ProtocolType = "HTTP", 
                        ParameterFormatType = "JSON", 
                        AddressingFormatType = "ipaddress",
                        IpAddress = _address,
                        PortNo = _connection.ApiPort, 
                        HttpAuthenticationMethod = string.Empty }
            };

            bool status = client.SetNotificationListener(notificationListener);

            if (!status)
            {
                PluginContext.Log.Error("[HikvisionControllerListener:Reconnect] Error ocured while listener setup on controller");
                return;
            }
            
            // The connection check runs only after the listener setup succeeded. Each failure is
            // only logged, so the caller gets no result.
            status = client.CheckNotificationListenerConnection(notificationListener);

            if (!status)
            {
                PluginContext.Log.Error("[HikvisionControllerListener:Reconnect] Сontroller is not connected to listener!");
                return;
            }
            
            PluginContext.Log.Info("[HikvisionControllerListener:Reconnect] Listener connected!");
        }

        public override void Dispose()
        {
            // Listen sees the cancellation only between requests, which is why the listener is
            // also stopped here.
            _cancelTokenSource.Cancel();
            _server.Stop();
            _address = null;
            _cache = null;
            _cancelTokenSource.Dispose();
            PluginContext.Log.Info("[HikvisionControllerListener] Disposed");
        }
    }
}
