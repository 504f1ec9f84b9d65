// Stand-in for the iiko RMS REST API (resto/api/...) as the GetID plugins' IikoApiClient classes call it, over plain HTTP/1.1:
// auth (login + SHA1 hex of the password) and logout with tokens, the key checked on every call,
// employees and departments from a seed data file, attendances kept in memory (409 Conflict on an
// overlapping open attendance), and licence/info, which like a licence server always answers 0 licences.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace IikoServer
{
    /// <summary>
    /// Accepts TCP connections on the host and port of the given prefix, once Start has been
    /// called, and serves requests under /resto/api/ from a JSON seed file plus in-memory state. A
    /// background thread accepts clients, and each connection gets its own thread that runs
    /// HandleRequest until the client closes or sends Connection: close; Dispose stops the
    /// listener, which ends that accept loop. Each request is parsed by hand, its body read by
    /// Content-Length or chunked encoding, and its key taken from the query string or else from a
    /// key cookie. Route then runs under one lock shared by all connections, so the token set, the
    /// attendance list and card numbers written into the seed employees change one request at a
    /// time. Any exception thrown while routing becomes a 400 reply carrying the exception message,
    /// and successful data replies are XML documents built from the seed records and stored
    /// attendances.
    /// </summary>
    public class IikoServer : IDisposable
    {
        // A plain HTTP/1.1 server on a TcpListener: Mono's HttpListener refuses with 411 the bodiless POSTs
        // (auth, logout) that Mono's HttpWebRequest sends without a Content-Length
        readonly TcpListener _listener;
        readonly object _lock = new object();
        readonly SeedData _data;
        readonly HashSet<string> _tokens = new HashSet<string>();
        readonly List<StoredAttendance> _attendances = new List<StoredAttendance>();

        public IikoServer(string prefix, string dataPath)
        {
            _data = JsonConvert.DeserializeObject<SeedData>(File.ReadAllText(dataPath));
            var uri = new Uri(prefix);
            _listener = new TcpListener(IPAddress.Parse(uri.Host), uri.Port);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "IikoServer" }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        void Listen()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Handle(client)) { IsBackground = true }.Start();
            }
        }

        void Handle(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (HandleRequest(stream))
                    {
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[IikoServer] Connection closed: {ex.Message}");
                }
            }
        }

        // One request on a kept-alive connection; false when the client closed it or asked to close it
        bool HandleRequest(Stream stream)
        {
            var lines = new List<string>();
            // Empty lines before a request line are skipped (Mono's HttpWebRequest ends a bodiless POST with one)
            var first = ReadLine(stream);
            while (first == "")
                first = ReadLine(stream);
            if (first == null)
                return false;
            for (var line = first; line != ""; line = ReadLine(stream))
                lines.Add(line);
            var requestLine = lines[0].Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var header in lines.Skip(1).Where(l => l.Contains(":")))
                headers[header.Substring(0, header.IndexOf(':')).Trim()] = header.Substring(header.IndexOf(':') + 1).Trim();
            if (headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            var body = ReadBody(stream, headers);

            var method = requestLine[0];
            var target = requestLine[1].Split(new[] { '?' }, 2);
            var query = ParseForm(target.Length > 1 ? target[1] : "");
            headers.TryGetValue("Cookie", out var cookies);
            var cookieKey = (cookies ?? "").Split(';').Select(c => c.Trim()).Where(c => c.StartsWith("key=")).Select(c => c.Substring(4)).FirstOrDefault();
            query.TryGetValue("key", out var key);

            Reply reply;
            try
            {
                lock (_lock)
                    reply = Route(method, target[0], query, key ?? cookieKey, body);
            }
            catch (Exception ex)
            {
                reply = new Reply(400, ex.Message);
            }
            Console.WriteLine($"[IikoServer] {method} {target[0]} -> {reply.Status}");

            var bytes = Encoding.UTF8.GetBytes(reply.Body ?? "");
            Write(stream, $"HTTP/1.1 {reply.Status} {Reasons[reply.Status]}\r\nContent-Type: {reply.ContentType}; charset=utf-8\r\n" +
                $"Content-Length: {bytes.Length}\r\n\r\n");
            stream.Write(bytes, 0, bytes.Length);
            return !(headers.TryGetValue("Connection", out var connection) && connection.Equals("close", StringComparison.OrdinalIgnoreCase));
        }

        static readonly Dictionary<int, string> Reasons = new Dictionary<int, string>
        {
            { 200, "OK" }, { 400, "Bad Request" }, { 401, "Unauthorized" }, { 404, "Not Found" }, { 409, "Conflict" }
        };

        static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            for (var b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0)
                    return bytes.Count == 0 ? null : throw new IOException("Connection closed");
                if (b != '\r')
                    bytes.Add((byte)b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        static string ReadBody(Stream stream, Dictionary<string, string> headers)
        {
            var body = new MemoryStream();
            if (headers.TryGetValue("Transfer-Encoding", out var encoding) && encoding.Equals("chunked", StringComparison.OrdinalIgnoreCase))
            {
                for (var size = Convert.ToInt32(ReadLine(stream).Split(';')[0], 16); size > 0; size = Convert.ToInt32(ReadLine(stream).Split(';')[0], 16))
                {
                    Copy(stream, body, size);
                    ReadLine(stream);
                }
                while (ReadLine(stream) != "")
                {
                }
            }
            else if (headers.TryGetValue("Content-Length", out var length))
            {
                Copy(stream, body, int.Parse(length));
            }
            return Encoding.UTF8.GetString(body.ToArray());
        }

        static void Copy(Stream from, Stream to, int count)
        {
            var buffer = new byte[8192];
            while (count > 0)
            {
                var read = from.Read(buffer, 0, Math.Min(buffer.Length, count));
                if (read <= 0)
                    throw new IOException("Connection closed");
                to.Write(buffer, 0, read);
                count -= read;
            }
        }

        static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        static Dictionary<string, string> ParseForm(string form)
        {
            var values = new Dictionary<string, string>();
            foreach (var pair in form.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2))
                values[Uri.UnescapeDataString(pair[0])] = Uri.UnescapeDataString(pair[1].Replace('+', ' '));
            return values;
        }

        Reply Route(string method, string path, Dictionary<string, string> query, string key, string body)
        {
            var start = path.IndexOf("/resto/api/", StringComparison.Ordinal);
            if (start < 0)
                return new Reply(404, "Not found");
            var parts = path.Substring(start + "/resto/api/".Length).Trim('/').Split('/');
            var route = string.Join("/", parts);

            if (route == "auth")
                return Auth(query.TryGetValue("login", out var login) ? login : null, query.TryGetValue("pass", out var pass) ? pass : null);
            if (route == "licence/info")
                return new Reply(200, "0");
            if (key == null || !_tokens.Contains(key))
                return new Reply(401, "Token is expired or invalid");

            if (route == "logout")
            {
                _tokens.Remove(key);
                return new Reply(200, "");
            }
            if (route == "employees" && method == "GET")
                return Xml(new XElement("employees", _data.Employees.Select(EmployeeXml)));
            if (route == "corporation/departments" && method == "GET")
                return Xml(new XElement("corporateItemDtoes", _data.Departments.Select(d => new XElement("corporateItemDto",
                    new XElement("id", d.Id), new XElement("code", d.Code), new XElement("name", d.Name), new XElement("type", "DEPARTMENT")))));
            if (route == "employees/attendance/create" && method == "POST")
                return CreateAttendance(body);
            if (route == "employees/attendance/update" && method == "POST")
                return UpdateAttendance(body);
            if (parts.Length == 4 && route.StartsWith("employees/attendance/byEmployee/") && method == "GET")
                return AttendancesByEmployee(parts[3], query["from"], query["to"]);
            if (parts.Length == 4 && route.StartsWith("employees/attendance/byId/") && method == "DELETE")
                return _attendances.RemoveAll(a => a.Id == parts[3]) > 0 ? new Reply(200, "") : new Reply(404, "Attendance not found");
            if (parts.Length == 3 && route.StartsWith("employees/byId/") && method == "POST")
                return SetCard(parts[2], body);

            return new Reply(404, "Not found");
        }

        Reply Auth(string login, string pass)
        {
            var user = _data.Users.FirstOrDefault(u => u.Login == login && string.Equals(Sha1Hex(u.Password), pass, StringComparison.OrdinalIgnoreCase));
            if (user == null)
                return new Reply(401, "Wrong login or password");
            var token = Guid.NewGuid().ToString();
            _tokens.Add(token);
            return new Reply(200, token);
        }

        Reply CreateAttendance(string body)
        {
            var attendance = ParseAttendance(body);
            if (!_data.Employees.Any(e => e.Id == attendance.EmployeeId))
                return new Reply(400, $"Employee {attendance.EmployeeId} not found");
            var open = _attendances.FirstOrDefault(a => a.EmployeeId == attendance.EmployeeId && a.DateTo == null
                && (attendance.DateTo == null || attendance.DateTo > a.DateFrom));
            if (open != null)
                return new Reply(409, $"Attendance overlaps the open attendance {open.Id} of employee {open.EmployeeId}");

            attendance.Id = Guid.NewGuid().ToString();
            _attendances.Add(attendance);
            return Xml(AttendanceXml(attendance));
        }

        Reply UpdateAttendance(string body)
        {
            var changes = ParseAttendance(body);
            var attendance = _attendances.FirstOrDefault(a => a.Id == changes.Id);
            if (attendance == null)
                return new Reply(404, $"Attendance {changes.Id} not found");

            attendance.DateFrom = changes.DateFrom;
            attendance.DateTo = changes.DateTo;
            attendance.DepartmentId = changes.DepartmentId ?? attendance.DepartmentId;
            attendance.Comment = changes.Comment ?? attendance.Comment;
            return Xml(AttendanceXml(attendance));
        }

        Reply AttendancesByEmployee(string employeeId, string from, string to)
        {
            var dateFrom = DateTime.ParseExact(from, "yyyy-MM-dd", null);
            var dateTo = DateTime.ParseExact(to, "yyyy-MM-dd", null).AddDays(1);
            return Xml(new XElement("attendances", _attendances
                .Where(a => a.EmployeeId == employeeId && a.DateFrom < dateTo && (a.DateTo ?? DateTime.MaxValue) >= dateFrom)
                .OrderBy(a => a.DateFrom)
                .Select(AttendanceXml)));
        }

        Reply SetCard(string employeeId, string body)
        {
            var employee = _data.Employees.FirstOrDefault(e => e.Id == employeeId);
            if (employee == null)
                return new Reply(404, $"Employee {employeeId} not found");
            if (ParseForm(body).TryGetValue("cardNumber", out var cardNumber))
                employee.CardNumber = cardNumber;
            return Xml(EmployeeXml(employee));
        }

        // An attendance sent without dateTo, or with dateTo less than a second after dateFrom, is an open one
        // (the plugins open with dateTo = dateFrom, or with two readings of the clock)
        static StoredAttendance ParseAttendance(string body)
        {
            var root = XDocument.Parse(body).Root;
            string Value(string name) => root.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
            var dateFrom = XmlConvert.ToDateTime(Value("dateFrom"), XmlDateTimeSerializationMode.Local);
            var dateTo = string.IsNullOrEmpty(Value("dateTo")) ? (DateTime?)null : XmlConvert.ToDateTime(Value("dateTo"), XmlDateTimeSerializationMode.Local);
            return new StoredAttendance
            {
                Id = Value("id"),
                EmployeeId = Value("employeeId"),
                DepartmentId = Value("departmentId"),
                Comment = Value("comment"),
                DateFrom = dateFrom,
                DateTo = dateTo >= dateFrom.AddSeconds(1) ? dateTo : null
            };
        }

        // An open attendance lasts until it is closed: its dateTo is given as the end of the current day
        static XElement AttendanceXml(StoredAttendance a) => new XElement("attendance",
            new XElement("id", a.Id),
            new XElement("employeeId", a.EmployeeId),
            new XElement("dateFrom", XmlConvert.ToString(a.DateFrom, XmlDateTimeSerializationMode.Local)),
            new XElement("dateTo", XmlConvert.ToString(a.DateTo ?? DateTime.Today.AddDays(1), XmlDateTimeSerializationMode.Local)),
            new XElement("departmentId", a.DepartmentId),
            new XElement("comment", a.Comment));

        static XElement EmployeeXml(SeedEmployee e) => new XElement("employee",
            new XElement("id", e.Id),
            new XElement("code", e.Code),
            new XElement("name", e.Name),
            new XElement("cardNumber", e.CardNumber),
            new XElement("preferredDepartmentCode", e.PreferredDepartmentCode),
            new XElement("deleted", "false"));

        static Reply Xml(XElement element) =>
            new Reply(200, "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + element.ToString(SaveOptions.DisableFormatting), "application/xml");

        static string Sha1Hex(string password)
        {
            using (var sha1 = SHA1.Create())
                return BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "").ToLowerInvariant();
        }

        class Reply
        {
            public Reply(int status, string body, string contentType = "text/plain")
            {
                Status = status;
                Body = body;
                ContentType = contentType;
            }

            public int Status { get; }
            public string Body { get; }
            public string ContentType { get; }
        }

        class StoredAttendance
        {
            public string Id, EmployeeId, DepartmentId, Comment;
            public DateTime DateFrom;
            public DateTime? DateTo;
        }

        class SeedData
        {
            public List<SeedUser> Users { get; set; } = new List<SeedUser>();
            public List<SeedDepartment> Departments { get; set; } = new List<SeedDepartment>();
            public List<SeedEmployee> Employees { get; set; } = new List<SeedEmployee>();
        }

        class SeedUser
        {
            public string Login { get; set; }
            public string Password { get; set; }
        }

        class SeedDepartment
        {
            public string Id { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
        }

        class SeedEmployee
        {
            public string Id { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
            public string CardNumber { get; set; }
            public string PreferredDepartmentCode { get; set; }
        }
    }
}
