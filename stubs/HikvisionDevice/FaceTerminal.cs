// Stand-in for a Hikvision face terminal (DS-K1T804 series): the ISAPI endpoints DeviceClient.Client calls,
// digest/basic auth, state in memory, a "recognize" trigger that logs an access event and pushes it to the
// notification host (httpHosts) and to the SDK channel (see SdkChannel.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HikvisionDevice
{
    public class FaceTerminal : IDisposable
    {
        private const string Realm = "DS-K1T804";
        private const string FaceLibId = "1";
        private static readonly XNamespace Isapi = "http://www.isapi.org/ver20/XMLSchema";

        private readonly object _lock = new object();
        private readonly string _ip;
        private readonly int _webPort;
        private readonly string _login;
        private readonly string _password;
        private readonly HttpListener _http = new HttpListener();
        private readonly SdkChannel _sdk;
        private readonly HashSet<string> _nonces = new HashSet<string>();

        // state
        private readonly List<JObject> _users = new List<JObject>();
        private readonly Dictionary<string, string> _cards = new Dictionary<string, string>();
        private readonly Dictionary<string, Face> _faces = new Dictionary<string, Face>();
        private readonly Dictionary<int, JObject> _keyAttendance = new Dictionary<int, JObject>();
        private readonly List<TerminalEvent> _events = new List<TerminalEvent>();
        private readonly Dictionary<int, XElement> _httpHosts = new Dictionary<int, XElement>();
        private JObject _attendanceMode = new JObject { ["mode"] = "disable" };
        private TimeSpan _clockOffset = TimeSpan.Zero;
        private string _timeZone = "CST+0:00:00";
        private int _serialNo;

        public Action<string> Log = _ => { };

        // как отвечают иные прошивки: пустая страница поиска с пустым списком, в totalMatches и записи, которых поиск не отдаёт
        public bool EmptyListsInSearch;
        public int UnlistedUsers;

        public FaceTerminal(string ip, int webPort, int apiPort, string login, string password)
        {
            _ip = ip;
            _webPort = webPort;
            _login = login;
            _password = password;
            _http.Prefixes.Add($"http://{ip}:{webPort}/");
            _sdk = new SdkChannel(ip, apiPort, login, password, SerialNumber);
        }

        /// <summary>
        /// The serial number ends in the web port (port 8081 gives a serial ending in ENQ8081),
        /// unlike a real terminal's fixed factory serial, so several stub terminals started on one
        /// machine report different serials.
        /// </summary>
        public string SerialNumber => $"DS-K1T804MF20261210V030000ENQ{_webPort}";

        /// <summary>Текущее время на часах терминала</summary>
        public DateTimeOffset Now => DateTimeOffset.Now + _clockOffset;

        public void Start()
        {
            _http.Start();
            _sdk.Start();
            Task.Run(Listen);
        }

        public void Dispose()
        {
            try { _http.Close(); } catch (ObjectDisposedException) { }
            _sdk.Dispose();
        }

        /// <summary>
        /// Начальные данные: {"users":[{"employeeNo":"1001","name":"...","cardNo":"1001","faceImage":"base64"}]}
        /// </summary>
        public void LoadData(string json)
        {
            foreach (var user in (JArray)JObject.Parse(json)["users"] ?? new JArray())
            {
                var employeeNo = (string)user["employeeNo"];
                _users.Add(new JObject { ["employeeNo"] = employeeNo, ["name"] = user["name"], ["userType"] = "normal" });
                if (user["cardNo"] != null)
                    _cards[(string)user["cardNo"]] = employeeNo;
                if (user["faceImage"] != null)
                    _faces[employeeNo] = new Face(Convert.FromBase64String((string)user["faceImage"]));
            }
        }

        /// <summary>
        /// Сотрудник поднёс карту / показал лицо: событие в журнал, на сервер уведомлений и в канал SDK
        /// </summary>
        public string Recognize(string card, string attendanceStatus)
        {
            TerminalEvent ev;
            XElement host;
            lock (_lock)
            {
                _cards.TryGetValue(card, out var employeeNo);
                var user = _users.FirstOrDefault(u => (string)u["employeeNo"] == employeeNo);
                ev = new TerminalEvent
                {
                    SerialNo = ++_serialNo,
                    Major = 5,
                    // 75: face authentication passed, 9: card number does not exist
                    Minor = user != null ? 75 : 9,
                    Time = Now,
                    CardNo = card,
                    EmployeeNo = user != null ? employeeNo : null,
                    Name = (string)user?["name"],
                    AttendanceStatus = user != null ? attendanceStatus : null,
                    Label = user != null ? (string)_keyAttendance.Values.FirstOrDefault(a => (string)a["attendanceStatus"] == attendanceStatus)?["label"] : null
                };
                _events.Add(ev);
                host = _httpHosts.Values.FirstOrDefault();
            }

            Log($"[FaceTerminal] Event {ev.SerialNo}: card {card}, minor {ev.Minor}, {ev.AttendanceStatus}");
            _sdk.Publish(ev);
            var pushed = host == null ? "no notification host" : PushToHost(host, EventBody(ev, out var boundary), "multipart/form-data; boundary=" + boundary);
            return JsonConvert.SerializeObject(new { serialNo = ev.SerialNo, minor = ev.Minor, notification = pushed });
        }

        public string EventsJson()
        {
            lock (_lock)
                return new JArray(_events.Select(e => e.ToInfo())).ToString();
        }

        private byte[] EventBody(TerminalEvent ev, out string boundary)
        {
            boundary = "MIME_boundary";
            var acsEvent = new JObject
            {
                ["deviceName"] = Realm,
                ["majorEventType"] = ev.Major,
                ["subEventType"] = ev.Minor,
                ["cardNo"] = ev.CardNo,
                ["cardType"] = 1,
                ["serialNo"] = ev.SerialNo,
                ["currentVerifyMode"] = "cardOrFace",
            };
            if (ev.EmployeeNo != null)
            {
                acsEvent["name"] = ev.Name;
                acsEvent["employeeNoString"] = ev.EmployeeNo;
                acsEvent["attendanceStatus"] = ev.AttendanceStatus;
                acsEvent["label"] = ev.Label;
            }
            var json = new JObject
            {
                ["ipAddress"] = _ip,
                ["portNo"] = _webPort,
                ["protocol"] = "HTTP",
                ["channelID"] = 1,
                ["dateTime"] = IsoTime(ev.Time),
                ["activePostCount"] = 1,
                ["eventType"] = "AccessControllerEvent",
                ["eventState"] = "active",
                ["eventDescription"] = "Access Controller Event",
                ["AccessControllerEvent"] = acsEvent
            }.ToString(Formatting.Indented);
            var jsonBytes = Encoding.UTF8.GetByteCount(json);
            return Encoding.UTF8.GetBytes($"--{boundary}\r\nContent-Disposition: form-data; name=\"AccessControllerEvent\"\r\n" +
                $"Content-Type: application/json\r\nContent-Length: {jsonBytes}\r\n\r\n{json}\r\n--{boundary}--\r\n");
        }

        private string PushToHost(XElement host, byte[] body, string contentType)
        {
            var url = $"http://{Value(host, "ipAddress")}:{Value(host, "portNo")}{Value(host, "url") ?? "/"}";
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.Timeout = 5000;
                request.ContentType = contentType;
                request.ContentLength = body.Length;
                // a terminal sends from its own address
                request.ServicePoint.BindIPEndPointDelegate = (point, remote, retries) => new IPEndPoint(IPAddress.Parse(_ip), 0);
                using (var stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                    return $"{url} answered {(int)response.StatusCode}";
            }
            catch (WebException e)
            {
                Log($"[FaceTerminal] Notification to {url} failed: {e.Message}");
                return $"{url} failed: {e.Status}";
            }
        }

        private async Task Listen()
        {
            while (_http.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _http.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                byte[] body;
                using (var memory = new MemoryStream())
                {
                    request.InputStream.CopyTo(memory);
                    body = memory.ToArray();
                }

                var path = request.Url.AbsolutePath;
                // This path is a trigger of the stub, not an ISAPI endpoint of a real terminal; it
                // is answered before the authorization check, so scripts call it without
                // credentials, and a missing status query value falls back to checkIn.
                if (path == "/stub/recognize")
                {
                    Reply(response, 200, "application/json", Recognize(request.QueryString["card"], request.QueryString["status"] ?? "checkIn"));
                    return;
                }
                if (!Authorized(request))
                {
                    var nonce = Guid.NewGuid().ToString("N");
                    lock (_lock)
                        _nonces.Add(nonce);
                    response.AddHeader("WWW-Authenticate", $"Digest qop=\"auth\", realm=\"{Realm}\", nonce=\"{nonce}\", stale=\"FALSE\"");
                    Reply(response, 401, "application/xml", StatusXml(4, "Invalid Operation", "notAuthenticated"));
                    return;
                }

                lock (_lock)
                    Route(request.HttpMethod, path, request, body, response);
            }
            catch (Exception e)
            {
                Log($"[FaceTerminal] {request.HttpMethod} {request.Url}: {e}");
                Reply(response, 400, "application/json", StatusJson(6, "Invalid Content", "badJsonContent"));
            }
        }

        private void Route(string method, string path, HttpListenerRequest request, byte[] body, HttpListenerResponse response)
        {
            var text = Encoding.UTF8.GetString(body);
            var key = method + " " + path;
            if (key == "GET /ISAPI/System/deviceInfo")
            {
                ReplyXml(response, new XElement(Isapi + "DeviceInfo", new XAttribute("version", "2.0"),
                    new XElement(Isapi + "deviceName", Realm), new XElement(Isapi + "model", "DS-K1T804MF"),
                    new XElement(Isapi + "serialNumber", SerialNumber), new XElement(Isapi + "firmwareVersion", "V3.0.0"),
                    new XElement(Isapi + "deviceType", "ACS")));
            }
            else if (key == "GET /ISAPI/System/time")
            {
                ReplyXml(response, TimeXml());
            }
            else if (key == "PUT /ISAPI/System/time")
            {
                var time = XDocument.Parse(text).Root;
                // Only an offset from the host clock is kept, and the time zone string is stored
                // and echoed back but never applied, so Now and the event times keep the host
                // machine's own UTC offset, whereas a real terminal reports its local time in the
                // zone it was given.
                _clockOffset = DateTimeOffset.Parse(Value(time, "localTime"), CultureInfo.InvariantCulture) - DateTimeOffset.Now;
                _timeZone = Value(time, "timeZone") ?? _timeZone;
                ReplyXml(response, StatusElement(1, "OK", "ok"));
            }
            else if (path == "/ISAPI/AccessControl/AttendanceMode")
            {
                if (method == "PUT")
                    _attendanceMode = (JObject)JObject.Parse(text)["AttendanceMode"];
                ReplyOk(response, method == "PUT" ? null : new JObject { ["AttendanceMode"] = _attendanceMode });
            }
            else if (path.StartsWith("/ISAPI/AccessControl/keyCfg/") && path.EndsWith("/attendance"))
            {
                var keyNo = int.Parse(path.Split('/')[4]);
                if (method == "PUT")
                    _keyAttendance[keyNo] = (JObject)JObject.Parse(text)["Attendance"];
                _keyAttendance.TryGetValue(keyNo, out var attendance);
                ReplyOk(response, method == "PUT" ? null : new JObject { ["Attendance"] = attendance });
            }
            else if (key == "POST /ISAPI/AccessControl/UserInfo/Record")
            {
                var user = (JObject)JObject.Parse(text)["UserInfo"];
                var employeeNo = (string)user?["employeeNo"];
                if (string.IsNullOrEmpty(employeeNo))
                    ReplyError(response, "badParameters");
                else if (_users.Any(u => (string)u["employeeNo"] == employeeNo))
                    ReplyError(response, "employeeNoAlreadyExist");
                else
                {
                    _users.Add(user);
                    ReplyOk(response);
                }
            }
            else if (key == "POST /ISAPI/AccessControl/UserInfo/Search")
            {
                var cond = JObject.Parse(text)["UserInfoSearchCond"];
                var page = Page(_users, cond, out var search);
                if (page.Count > 0 || EmptyListsInSearch)
                    search["UserInfo"] = new JArray(page);
                search["totalMatches"] = _users.Count + UnlistedUsers;
                ReplyOk(response, new JObject { ["UserInfoSearch"] = search });
            }
            else if (key == "PUT /ISAPI/AccessControl/UserInfo/Delete")
            {
                var numbers = JObject.Parse(text)["UserInfoDelCond"]?["EmployeeNoList"]?.Select(e => (string)e["employeeNo"]).ToList() ?? new List<string>();
                _users.RemoveAll(u => numbers.Contains((string)u["employeeNo"]));
                foreach (var card in _cards.Where(c => numbers.Contains(c.Value)).Select(c => c.Key).ToList())
                    _cards.Remove(card);
                foreach (var number in numbers)
                    _faces.Remove(number);
                ReplyOk(response);
            }
            else if (key == "POST /ISAPI/AccessControl/CardInfo/Record")
            {
                var card = JObject.Parse(text)["CardInfo"];
                var employeeNo = (string)card?["employeeNo"];
                var cardNo = (string)card?["cardNo"];
                if (!_users.Any(u => (string)u["employeeNo"] == employeeNo))
                    ReplyError(response, "employeeNoNotExist");
                else if (string.IsNullOrEmpty(cardNo) || _cards.ContainsKey(cardNo))
                    ReplyError(response, "cardNoAlreadyExist");
                else
                {
                    _cards[cardNo] = employeeNo;
                    ReplyOk(response);
                }
            }
            else if (key == "POST /ISAPI/Intelligent/FDLib/FaceDataRecord")
            {
                var parts = Multipart.Parse(request.ContentType, body);
                var info = JObject.Parse(Encoding.UTF8.GetString(parts["FaceDataRecord"]));
                var fpid = (string)info["FPID"];
                if ((string)info["FDID"] != FaceLibId || !parts.ContainsKey("img") || parts["img"].Length == 0)
                    ReplyError(response, "badParameters");
                else if (!_users.Any(u => (string)u["employeeNo"] == fpid))
                    ReplyError(response, "employeeNoNotExist");
                else if (_faces.ContainsKey(fpid))
                    ReplyError(response, "deviceUserAlreadyExistFace");
                else
                {
                    _faces[fpid] = new Face(parts["img"]);
                    ReplyOk(response, new JObject { ["FPID"] = fpid });
                }
            }
            else if (key == "POST /ISAPI/Intelligent/FDLib/FDSearch")
            {
                var cond = JObject.Parse(text);
                var fpid = (string)cond["FPID"];
                var matches = (string)cond["FDID"] != FaceLibId
                    ? new List<JObject>()
                    : _faces.Where(f => string.IsNullOrEmpty(fpid) || f.Key == fpid).Select(f => new JObject
                    {
                        ["FPID"] = f.Key,
                        ["faceURL"] = $"http://{_ip}:{_webPort}/LOCALS/pic/enrlFace/{FaceLibId}/{f.Key}.jpg",
                        ["modelData"] = f.Value.ModelData
                    }).ToList();
                var page = Page(matches, cond, out var search);
                search["statusCode"] = 1;
                search["statusString"] = "OK";
                if (page.Count > 0 || EmptyListsInSearch)
                    search["MatchList"] = new JArray(page);
                ReplyOk(response, search);
            }
            else if (key == "PUT /ISAPI/Intelligent/FDLib/FDSearch/Delete")
            {
                foreach (var fpid in JObject.Parse(text)["FPID"]?.Select(v => (string)v["value"]) ?? Enumerable.Empty<string>())
                    _faces.Remove(fpid);
                ReplyOk(response);
            }
            else if (method == "GET" && path.StartsWith($"/LOCALS/pic/enrlFace/{FaceLibId}/"))
            {
                if (_faces.TryGetValue(Path.GetFileNameWithoutExtension(path), out var face))
                    Reply(response, 200, "image/jpeg", face.Image);
                else
                    Reply(response, 404, "application/json", StatusJson(4, "Invalid Operation", "notSupport"));
            }
            else if (key == "POST /ISAPI/AccessControl/AcsEvent")
            {
                var cond = JObject.Parse(text)["AcsEventCond"];
                var start = ParseTime(cond?["startTime"]);
                var end = ParseTime(cond?["endTime"]);
                var cardNo = (string)cond?["cardNo"];
                var major = (int?)cond?["major"] ?? 0;
                var minor = (int?)cond?["minor"] ?? 0;
                var found = _events.Where(e => (start == null || e.Time >= start) && (end == null || e.Time <= end)
                        && (string.IsNullOrEmpty(cardNo) || e.CardNo == cardNo)
                        && (major == 0 || e.Major == major) && (minor == 0 || e.Minor == minor))
                    .Select(e => e.ToInfo()).ToList();
                var page = Page(found, cond, out var search);
                if (page.Count > 0)
                    search["InfoList"] = new JArray(page);
                ReplyOk(response, new JObject { ["AcsEvent"] = search });
            }
            else if (path == "/ISAPI/Event/notification/httpHosts")
            {
                if (method == "PUT")
                {
                    _httpHosts.Clear();
                    foreach (var host in XDocument.Parse(text).Root.Elements().Where(e => e.Name.LocalName == "HttpHostNotification"))
                        _httpHosts[int.Parse(Value(host, "id"))] = host;
                    Log($"[FaceTerminal] Notification host: {string.Join(", ", _httpHosts.Values.Select(h => $"{Value(h, "ipAddress")}:{Value(h, "portNo")}"))}");
                    ReplyXml(response, StatusElement(1, "OK", "ok"));
                }
                else
                    ReplyXml(response, new XElement(Isapi + "HttpHostNotificationList", _httpHosts.Values));
            }
            else if (method == "POST" && path.StartsWith("/ISAPI/Event/notification/httpHosts/") && path.EndsWith("/test"))
            {
                var id = int.Parse(path.Split('/')[5]);
                var result = "host not configured";
                if (_httpHosts.TryGetValue(id, out var host))
                    result = PushToHost(host, new byte[0], "application/json");
                var ok = result.EndsWith("answered 200");
                ReplyXml(response, new XElement(Isapi + "HttpHostTestResult", new XElement(Isapi + "errorDescription", ok ? "ok" : "connect server fail")));
            }
            else
            {
                Reply(response, 404, "application/json", StatusJson(4, "Invalid Operation", "notSupport"));
            }
        }

        /// <summary>Страница результатов поиска по searchResultPosition/maxResults</summary>
        private static List<JObject> Page(List<JObject> all, JToken cond, out JObject search)
        {
            var position = (int?)cond?["searchResultPosition"] ?? 0;
            var max = (int?)cond?["maxResults"] ?? 30;
            var page = all.Skip(position).Take(max).ToList();
            search = new JObject
            {
                ["searchID"] = cond?["searchID"],
                ["responseStatusStrg"] = page.Count == 0 ? "NO MATCH" : position + page.Count < all.Count ? "MORE" : "OK",
                ["numOfMatches"] = page.Count,
                ["totalMatches"] = all.Count
            };
            return page;
        }

        private bool Authorized(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"];
            if (header == null)
                return false;
            if (header.StartsWith("Basic "))
                return Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))) == $"{_login}:{_password}";
            if (!header.StartsWith("Digest "))
                return false;

            var fields = new Dictionary<string, string>();
            foreach (var item in SplitDigest(header.Substring(7)))
            {
                var eq = item.IndexOf('=');
                if (eq > 0)
                    fields[item.Substring(0, eq).Trim()] = item.Substring(eq + 1).Trim().Trim('"');
            }
            string Field(string name) => fields.TryGetValue(name, out var v) ? v : null;
            lock (_lock)
                if (Field("nonce") == null || !_nonces.Contains(Field("nonce")))
                    return false;
            if (Field("username") != _login)
                return false;
            var ha1 = Md5($"{_login}:{Realm}:{_password}");
            var ha2 = Md5($"{request.HttpMethod}:{Field("uri")}");
            var expected = Field("qop") == null
                ? Md5($"{ha1}:{Field("nonce")}:{ha2}")
                : Md5($"{ha1}:{Field("nonce")}:{Field("nc")}:{Field("cnonce")}:{Field("qop")}:{ha2}");
            return expected == Field("response");
        }

        private static IEnumerable<string> SplitDigest(string value)
        {
            var start = 0;
            var quoted = false;
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] == '"')
                    quoted = !quoted;
                else if (value[i] == ',' && !quoted)
                {
                    yield return value.Substring(start, i - start);
                    start = i + 1;
                }
            }
            yield return value.Substring(start);
        }

        private static string Md5(string text)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        private XElement TimeXml()
        {
            return new XElement(Isapi + "Time", new XAttribute("version", "2.0"),
                new XElement(Isapi + "timeMode", "manual"),
                new XElement(Isapi + "localTime", IsoTime(Now)),
                new XElement(Isapi + "timeZone", _timeZone));
        }

        private static string IsoTime(DateTimeOffset time) => time.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'sszzz", CultureInfo.InvariantCulture);

        private static DateTimeOffset? ParseTime(JToken token)
        {
            var text = (string)token;
            return string.IsNullOrEmpty(text) ? (DateTimeOffset?)null : DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
        }

        private static string Value(XElement element, string name) =>
            element.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;

        private static XElement StatusElement(int code, string text, string sub) =>
            new XElement(Isapi + "ResponseStatus", new XAttribute("version", "2.0"),
                new XElement(Isapi + "statusCode", code), new XElement(Isapi + "statusString", text), new XElement(Isapi + "subStatusCode", sub));

        private static string StatusXml(int code, string text, string sub) => StatusElement(code, text, sub).ToString();

        private static string StatusJson(int code, string text, string sub) =>
            new JObject { ["statusCode"] = code, ["statusString"] = text, ["subStatusCode"] = sub }.ToString(Formatting.None);

        private static void ReplyOk(HttpListenerResponse response, JObject answer = null) =>
            Reply(response, 200, "application/json", answer?.ToString(Formatting.None) ?? StatusJson(1, "OK", "ok"));

        private static void ReplyError(HttpListenerResponse response, string sub) =>
            Reply(response, 400, "application/json", StatusJson(6, "Invalid Content", sub));

        private static void ReplyXml(HttpListenerResponse response, XElement xml) =>
            Reply(response, 200, "application/xml", xml.ToString(SaveOptions.DisableFormatting));

        private static void Reply(HttpListenerResponse response, int status, string contentType, string text) =>
            Reply(response, status, contentType, Encoding.UTF8.GetBytes(text));

        private static void Reply(HttpListenerResponse response, int status, string contentType, byte[] data)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }

        private class Face
        {
            public Face(byte[] image)
            {
                Image = image;
                // модель лица: отпечаток изображения
                using (var sha = SHA256.Create())
                    ModelData = Convert.ToBase64String(sha.ComputeHash(image));
            }

            public byte[] Image { get; }
            public string ModelData { get; }
        }
    }

    /// <summary>Запись журнала событий терминала</summary>
    public class TerminalEvent
    {
        public int SerialNo;
        public int Major;
        public int Minor;
        public DateTimeOffset Time;
        public string CardNo;
        public string EmployeeNo;
        public string Name;
        public string AttendanceStatus;
        public string Label;

        public JObject ToInfo()
        {
            var info = new JObject
            {
                ["major"] = Major,
                ["minor"] = Minor,
                ["time"] = Time.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'sszzz", CultureInfo.InvariantCulture),
                ["cardNo"] = CardNo,
                ["serialNo"] = SerialNo
            };
            if (EmployeeNo != null)
            {
                info["name"] = Name;
                info["employeeNoString"] = EmployeeNo;
                info["attendanceStatus"] = AttendanceStatus;
            }
            return info;
        }
    }

    /// <summary>Разбор тела multipart/form-data</summary>
    internal static class Multipart
    {
        public static Dictionary<string, byte[]> Parse(string contentType, byte[] body)
        {
            var parts = new Dictionary<string, byte[]>();
            var boundary = Encoding.ASCII.GetBytes("--" + contentType.Split(';').Select(p => p.Trim())
                .First(p => p.StartsWith("boundary=")).Substring(9).Trim('"'));
            var position = IndexOf(body, boundary, 0);
            while (position >= 0)
            {
                var start = position + boundary.Length;
                if (start + 2 <= body.Length && body[start] == '-' && body[start + 1] == '-')
                    break;
                var next = IndexOf(body, boundary, start);
                if (next < 0)
                    break;
                var headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                var headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
                var nameAt = headers.IndexOf("name=\"", StringComparison.Ordinal) + 6;
                var name = headers.Substring(nameAt, headers.IndexOf('"', nameAt) - nameAt);
                var dataStart = headerEnd + 4;
                var dataEnd = next - 2; // \r\n перед границей
                parts[name] = body.Skip(dataStart).Take(Math.Max(0, dataEnd - dataStart)).ToArray();
                position = next;
            }
            return parts;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (var i = from; i <= data.Length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }
    }
}
