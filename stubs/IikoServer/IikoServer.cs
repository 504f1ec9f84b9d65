// Stand-in for the iiko RMS REST API (resto/api/...) as the GetID plugins' IikoApiClient classes call it:
// auth (login + SHA1 hex of the password) and logout with tokens, the key checked on every call,
// employees and departments from a seed data file, attendances kept in memory (409 Conflict on an
// overlapping open attendance), and licence/info, which like a licence server always answers 0 licences.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace IikoServer
{
    public class IikoServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly object _lock = new object();
        readonly SeedData _data;
        readonly HashSet<string> _tokens = new HashSet<string>();
        readonly List<StoredAttendance> _attendances = new List<StoredAttendance>();

        public IikoServer(string prefix, string dataPath)
        {
            _data = JsonConvert.DeserializeObject<SeedData>(File.ReadAllText(dataPath));
            _listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "IikoServer" }.Start();
        }

        public void Dispose()
        {
            if (_listener.IsListening)
                _listener.Stop();
            _listener.Close();
        }

        void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            Reply reply;
            try
            {
                var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                var key = request.QueryString["key"] ?? request.Cookies["key"]?.Value;
                lock (_lock)
                    reply = Route(request.HttpMethod, request.Url.AbsolutePath, request.QueryString["login"], request.QueryString["pass"],
                        key, request.QueryString["from"], request.QueryString["to"], body);
            }
            catch (Exception ex)
            {
                reply = new Reply(400, ex.Message);
            }
            Console.WriteLine($"[IikoServer] {request.HttpMethod} {request.Url.AbsolutePath} -> {reply.Status}");

            try
            {
                var bytes = Encoding.UTF8.GetBytes(reply.Body ?? "");
                var response = context.Response;
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[IikoServer] Answer not sent: {ex.Message}");
            }
        }

        Reply Route(string method, string path, string login, string pass, string key, string from, string to, string body)
        {
            var start = path.IndexOf("/resto/api/", StringComparison.Ordinal);
            if (start < 0)
                return new Reply(404, "Not found");
            var parts = path.Substring(start + "/resto/api/".Length).Trim('/').Split('/');
            var route = string.Join("/", parts);

            if (route == "auth")
                return Auth(login, pass);
            if (route == "licence/info")
                return new Reply(200, "0", "text/plain");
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
                return AttendancesByEmployee(parts[3], from, to);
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
                return new Reply(401, "Wrong login or password", "text/plain");
            var token = Guid.NewGuid().ToString();
            _tokens.Add(token);
            return new Reply(200, token, "text/plain");
        }

        Reply CreateAttendance(string body)
        {
            var attendance = ParseAttendance(body);
            if (!_data.Employees.Any(e => e.Id == attendance.EmployeeId))
                return new Reply(400, $"Employee {attendance.EmployeeId} not found", "text/plain");
            var open = _attendances.FirstOrDefault(a => a.EmployeeId == attendance.EmployeeId && a.DateTo == null
                && (attendance.DateTo == null || attendance.DateTo > a.DateFrom));
            if (open != null)
                return new Reply(409, $"Attendance overlaps the open attendance {open.Id} of employee {open.EmployeeId}", "text/plain");

            attendance.Id = Guid.NewGuid().ToString();
            _attendances.Add(attendance);
            return Xml(AttendanceXml(attendance));
        }

        Reply UpdateAttendance(string body)
        {
            var changes = ParseAttendance(body);
            var attendance = _attendances.FirstOrDefault(a => a.Id == changes.Id);
            if (attendance == null)
                return new Reply(404, $"Attendance {changes.Id} not found", "text/plain");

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
                return new Reply(404, $"Employee {employeeId} not found", "text/plain");
            foreach (var pair in body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2))
            {
                if (pair[0] == "cardNumber")
                    employee.CardNumber = Uri.UnescapeDataString(pair[1].Replace('+', ' '));
            }
            return Xml(EmployeeXml(employee));
        }

        // An attendance sent without dateTo, or with dateTo less than a minute after dateFrom, is an open one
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
                DateTo = dateTo >= dateFrom.AddMinutes(1) ? dateTo : null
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
            new Reply(200, "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + element.ToString(SaveOptions.DisableFormatting));

        static string Sha1Hex(string password)
        {
            using (var sha1 = SHA1.Create())
                return BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "").ToLowerInvariant();
        }

        class Reply
        {
            public Reply(int status, string body, string contentType = "application/xml")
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
