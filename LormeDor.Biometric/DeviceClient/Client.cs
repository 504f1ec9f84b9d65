/*
 * Talks to a HIKVISION face terminal over its ISAPI HTTP interface: time and attendance settings,
 * users and cards, the face library, access events and the event notification host. Calls go
 * through CreateRequest, which sets the credentials and a 15 s timeout. Most of them also pass
 * through Send, which turns an HTTP error answer into its status code and leaves network failures
 * as WebException. The public methods report failure in different ways: some return false or null,
 * some throw HttpRequestException, and some let WebException escape. PingScanner only tests a TCP
 * connection and sends no HTTP request.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using LormeDor.Biometric.DeviceClient.Models;
using Newtonsoft.Json;

namespace LormeDor.Biometric.DeviceClient
{
    /// <summary>
    /// Клиент лицевого терминала HIKVISION (ISAPI по HTTP, digest/basic авторизация)
    /// </summary>
    public class Client
    {
        /// <summary>
        /// The default XML namespace of ISAPI documents, used both when writing XML and when
        /// reading errorDescription.
        /// </summary>
        public const string IsapiXmlNamespace = "http://www.isapi.org/ver20/XMLSchema";

        private const int RequestTimeout = 15000;
        private const int PingTimeout = 3000;

        private readonly string _ip;
        private readonly int _port;
        private readonly Uri _baseUri;
        /// <summary>
        /// Given as Credentials, so HttpWebRequest answers the terminal's digest or basic challenge
        /// itself.
        /// </summary>
        private readonly NetworkCredential _credential;

        public Client(string ip, int port, string login, string password)
        {
            _ip = ip;
            _port = port;
            _baseUri = new Uri($"http://{ip}:{port}/");
            _credential = new NetworkCredential(login, password);
        }

        /// <summary>
        /// Доступен ли терминал по сети (без авторизации)
        /// </summary>
        public bool PingScanner()
        {
            try
            {
                using (var tcp = new TcpClient())
                {
                    // The connect is started asynchronously so the wait can end after PingTimeout
                    // (3 s), which returns false.
                    var connect = tcp.BeginConnect(_ip, _port, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(PingTimeout))
                        return false;
                    tcp.EndConnect(connect);
                    return tcp.Connected;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Подключение к терминалу с логином и паролем (System/deviceInfo)
        /// </summary>
        public bool ConnectDevice()
        {
            try
            {
                // Any HTTP answer other than OK, such as 401 for wrong credentials, gives false.
                // Network errors are caught here as WebException.
                return Send("GET", "ISAPI/System/deviceInfo", null, null, out _) == HttpStatusCode.OK;
            }
            catch (WebException)
            {
                return false;
            }
        }

        /// <summary>
        /// Выставляет на терминале текущее время этого компьютера
        /// </summary>
        public bool SyncTime()
        {
            var now = DateTimeOffset.Now;
            // Example: UTC+3 gives CST-3:00:00 and UTC-5:30 gives CST+5:30:00. Only the sign, the
            // hours and the minutes of the offset are used.
            var offset = now.Offset;
            // POSIX-запись часового пояса: знак противоположен смещению от UTC
            var timeZone = $"CST{(offset < TimeSpan.Zero ? "+" : "-")}{Math.Abs(offset.Hours)}:{Math.Abs(offset.Minutes):D2}:00";
            XNamespace ns = IsapiXmlNamespace;
            // localTime carries the offset too, written by zzz as +03:00. A WebException from a
            // network failure is not caught in this method.
            var time = new XElement(ns + "Time", new XAttribute("version", "2.0"),
                new XElement(ns + "timeMode", "manual"),
                new XElement(ns + "localTime", now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'sszzz")),
                new XElement(ns + "timeZone", timeZone));
            return SendXml("PUT", "ISAPI/System/time", time.ToString(SaveOptions.DisableFormatting), out _) == HttpStatusCode.OK;
        }

        /// <summary>
        /// Режим учёта рабочего времени: сотрудник сам выбирает на экране приход или уход
        /// </summary>
        public bool SetTimeControlButtonSetting()
        {
            // A network failure is not caught here and escapes as WebException.
            var body = JsonConvert.SerializeObject(new { AttendanceMode = new { mode = "manual", reqAttendanceStatus = true } });
            return SendJson("PUT", "ISAPI/AccessControl/AttendanceMode?format=json", body, out _) == HttpStatusCode.OK;
        }

        /// <summary>
        /// Задаёт подпись и включение кнопки статуса (приход/уход) на терминале
        /// </summary>
        public bool SetCheckInConfiguration(SetAttendanceStatus setAttendanceStatus)
        {
            // checkOut is configured on key 2. Any other status string goes to key 1.
            var key = setAttendanceStatus.Attendance.AttendanceStatus == "checkOut" ? 2 : 1;
            return SendJson("PUT", $"ISAPI/AccessControl/keyCfg/{key}/attendance?format=json",
                JsonConvert.SerializeObject(setAttendanceStatus), out _) == HttpStatusCode.OK;
        }

        /// <summary>
        /// Returns the raw status instead of a bool, so callers can tell error answers apart.
        /// Network failures still throw.
        /// </summary>
        public HttpStatusCode PostEmployee(EmployeeJson employee)
        {
            return SendJson("POST", "ISAPI/AccessControl/UserInfo/Record?format=json", JsonConvert.SerializeObject(employee), out _);
        }

        public bool SendEmployeeCard(PostCard card)
        {
            return SendJson("POST", "ISAPI/AccessControl/CardInfo/Record?format=json", JsonConvert.SerializeObject(card), out _) == HttpStatusCode.OK;
        }

        public SearchEmpResponse SearchEmployee(SearchEmp searchEmp)
        {
            var status = SendJson("POST", "ISAPI/AccessControl/UserInfo/Search?format=json", JsonConvert.SerializeObject(searchEmp), out var answer);
            // Any non-OK status gives null, and the error body is dropped.
            return status == HttpStatusCode.OK ? JsonConvert.DeserializeObject<SearchEmpResponse>(answer) : null;
        }

        public bool DeleteEmployee(DeleteEmp deleteEmp)
        {
            return SendJson("PUT", "ISAPI/AccessControl/UserInfo/Delete?format=json", JsonConvert.SerializeObject(deleteEmp), out _) == HttpStatusCode.OK;
        }

        /// <summary>
        /// Поиск лица сотрудника в библиотеке лиц
        /// </summary>
        public ImgResponse GetImg(Img img)
        {
            var status = SendJson("POST", "ISAPI/Intelligent/FDLib/FDSearch?format=json", JsonConvert.SerializeObject(img), out var answer);
            return status == HttpStatusCode.OK ? JsonConvert.DeserializeObject<ImgResponse>(answer) : null;
        }

        /// <summary>
        /// Скачивает изображение лица
        /// </summary>
        /// <returns>Изображение в base64</returns>
        public string DownloadImg(string faceUrl)
        {
            // faceUrl may be absolute, in which case Uri resolution ignores the base, or relative
            // to the terminal. The same credentials are sent either way. Errors are not caught and
            // come out as WebException.
            var request = CreateRequest("GET", faceUrl);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return Convert.ToBase64String(memory.ToArray());
            }
        }

        /// <summary>
        /// Загружает лицо на терминал (FaceDataRecord, multipart: описание лица и изображение)
        /// </summary>
        /// <param name="base64">Изображение в base64</param>
        /// <param name="faceInfoJson">Описание лица (PutFace)</param>
        /// <returns>Ответ терминала</returns>
        public string SendEmployeeFace(string base64, string faceInfoJson)
        {
            // A fresh 32-hex-digit boundary on each call keeps it from appearing in the JSON or
            // the image bytes.
            var boundary = "----" + Guid.NewGuid().ToString("N");
            byte[] body;
            using (var memory = new MemoryStream())
            {
                // The body holds two parts in this order: FaceDataRecord with the JSON
                // description, then img with the raw JPEG bytes. The closing --boundary-- ends it.
                var head = Encoding.UTF8.GetBytes($"--{boundary}\r\nContent-Disposition: form-data; name=\"FaceDataRecord\"\r\n" +
                    $"Content-Type: application/json\r\n\r\n{faceInfoJson}\r\n--{boundary}\r\n" +
                    "Content-Disposition: form-data; name=\"img\"; filename=\"face.jpg\"\r\nContent-Type: image/jpeg\r\n\r\n");
                // Convert.FromBase64String throws FormatException on invalid input, before any
                // request is made.
                var image = Convert.FromBase64String(base64);
                var tail = Encoding.UTF8.GetBytes($"\r\n--{boundary}--\r\n");
                memory.Write(head, 0, head.Length);
                memory.Write(image, 0, image.Length);
                memory.Write(tail, 0, tail.Length);
                body = memory.ToArray();
            }

            var request = CreateRequest("POST", "ISAPI/Intelligent/FDLib/FaceDataRecord?format=json");
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            // Calls ReadAnswer directly, so an HTTP error answer is thrown as WebException instead
            // of being turned into a status.
            return ReadAnswer(request, body);
        }

        /// <summary>
        /// Удаляет лица из библиотеки лиц
        /// </summary>
        public bool DeleteFace(DelFaceRecord delFaceRecord)
        {
            HttpStatusCode status;
            try
            {
                // The face library is fixed to FDID 1 of type blackFD.
                status = SendJson("PUT", "ISAPI/Intelligent/FDLib/FDSearch/Delete?format=json&FDID=1&faceLibType=blackFD",
                    JsonConvert.SerializeObject(delFaceRecord), out _);
            }
            catch (WebException e)
            {
                // Network failures are rewrapped, so callers see HttpRequestException for both
                // network and status failures. The method never returns false.
                throw new HttpRequestException(e.Message, e);
            }

            EnsureSuccess(status);
            return true;
        }

        /// <summary>
        /// Поиск событий доступа
        /// </summary>
        /// <param name="json">Условие поиска (AcsEvent)</param>
        public AcsEventResponse GetEvent(string json)
        {
            // A non-OK status throws through EnsureSuccess, and network failures escape as
            // WebException.
            var status = SendJson("POST", "ISAPI/AccessControl/AcsEvent?format=json", json, out var answer);
            EnsureSuccess(status);
            return JsonConvert.DeserializeObject<AcsEventResponse>(answer);
        }

        /// <summary>
        /// Задаёт сервер, на который терминал отправляет события
        /// </summary>
        public bool SetNotificationListener(XmlNotificationListenerRoot notificationListener)
        {
            try
            {
                return SendXml("PUT", "ISAPI/Event/notification/httpHosts", ToXml(notificationListener), out _) == HttpStatusCode.OK;
            }
            catch (WebException)
            {
                return false;
            }
        }

        /// <summary>
        /// Просит терминал проверить связь с сервером уведомлений
        /// </summary>
        public bool CheckNotificationListenerConnection(XmlNotificationListenerRoot notificationListener)
        {
            try
            {
                var host = notificationListener.HttpHostNotification;
                // Only the HttpHostNotification part is sent, to the test path for its Id.
                var status = SendXml("POST", $"ISAPI/Event/notification/httpHosts/{host.Id}/test", ToXml(host), out var answer);
                if (status != HttpStatusCode.OK)
                    return false;
                // A 200 answer alone is not enough. The root of the answer must hold an
                // errorDescription in the ISAPI namespace whose text is exactly ok.
                var description = XDocument.Parse(answer).Root?.Element(XName.Get("errorDescription", IsapiXmlNamespace));
                return description != null && description.Value == "ok";
            }
            catch (WebException)
            {
                return false;
            }
        }

        private static void EnsureSuccess(HttpStatusCode status)
        {
            if (status != HttpStatusCode.OK)
                throw new HttpRequestException($"Response status code does not indicate success: {(int)status} ({status}).");
        }

        private static string ToXml<T>(T value)
        {
            var namespaces = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the ISAPI namespace makes it the default namespace and
            // keeps XmlSerializer from adding its xsi and xsd declarations.
            namespaces.Add(string.Empty, IsapiXmlNamespace);
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value, namespaces);
                return writer.ToString();
            }
        }

        private HttpStatusCode SendJson(string method, string path, string json, out string answer)
        {
            return Send(method, path, "application/json", Encoding.UTF8.GetBytes(json), out answer);
        }

        private HttpStatusCode SendXml(string method, string path, string xml, out string answer)
        {
            return Send(method, path, "application/xml", Encoding.UTF8.GetBytes(xml), out answer);
        }

        /// <summary>
        /// Отправляет запрос; ответ терминала с ошибкой возвращается кодом, сетевая ошибка — WebException
        /// </summary>
        private HttpStatusCode Send(string method, string path, string contentType, byte[] body, out string answer)
        {
            // A null contentType leaves the header unset.
            var request = CreateRequest(method, path);
            if (contentType != null)
                request.ContentType = contentType;
            try
            {
                // GetResponse throws only for error statuses, so every success status, such as 201
                // or 204, is reported here as OK.
                answer = ReadAnswer(request, body);
                return HttpStatusCode.OK;
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                // The error response is disposed after its body has been read into answer.
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    answer = reader.ReadToEnd();
                    return response.StatusCode;
                }
            }
        }

        private HttpWebRequest CreateRequest(string method, string path)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(_baseUri, path));
            request.Method = method;
            request.Credentials = _credential;
            request.Timeout = RequestTimeout;
            request.ReadWriteTimeout = RequestTimeout;
            return request;
        }

        private static string ReadAnswer(HttpWebRequest request, byte[] body)
        {
            if (body != null)
            {
                // ContentLength is set before the stream is opened. A null body sends nothing, as
                // for GET.
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }
}
