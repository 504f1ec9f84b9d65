using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using LormeDor.Biometric.External;
using LormeDor.Biometric.External.ExternalModels;
using Newtonsoft.Json;
using Xunit;

namespace GetID.Tests.Iiko
{
    // The iiko models read what the iiko REST stand-in answers, in the calls the IikoApiClient classes make
    public class IikoRestTests : IDisposable
    {
        const string EmployeeId = "11111111-1111-1111-1111-000000000001";
        const string DepartmentId = "6a1e2d3c-4b5a-4978-8e6f-5d4c3b2a1908";

        readonly IikoServer.IikoServer _server;
        readonly string _chain;

        public IikoRestTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _chain = $"http://127.0.0.1:{port}/";
            _server = new IikoServer.IikoServer(_chain, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IikoServer.data.json"));
            _server.Start();
        }

        public void Dispose() => _server.Dispose();

        [Fact]
        public void AttendanceIsOpenedListedAndClosed()
        {
            var key = Auth("resto#test");
            var opened = Create(key, new IikoAttendance
            {
                EmployeeId = EmployeeId, DepartmentId = DepartmentId, Comment = "Opened with Biometric",
                DateFrom = DateTime.Now.AddMinutes(-30), DateTo = DateTime.Now.AddMinutes(-30)
            });
            Assert.Equal(200, opened.Status);
            var attendance = Read<IikoAttendance>(opened.Body);
            Assert.False(string.IsNullOrEmpty(attendance.Id));
            Assert.Equal(EmployeeId, attendance.EmployeeId);
            Assert.Equal(DepartmentId, attendance.DepartmentId);

            // An open attendance reads as lasting past now, which ConflictRequest looks for
            var listed = Read<Attendances>(Send("GET", ByEmployee(key)).Body).Attendance.Single();
            Assert.Equal(attendance.Id, listed.Id);
            Assert.Equal(attendance.DateFrom, listed.DateFrom);
            Assert.True(listed.DateTo > DateTime.Now);

            attendance.DateTo = attendance.DateFrom.AddMinutes(20);
            attendance.Comment = "Closed with Biometric";
            Assert.Equal(200, Send("POST", $"{_chain}resto/api/employees/attendance/update/?key={key}", Write(attendance)).Status);

            var closed = Read<IikoAttendanceList>(Send("GET", ByEmployee(key) + "&withPaymentDetails=false").Body).Attendance.Single();
            Assert.Equal(attendance.DateTo, closed.DateTo);
            Assert.Equal("Closed with Biometric", closed.Comment);
            Assert.Equal(200, Create(key, new IikoAttendance { EmployeeId = EmployeeId, DateFrom = DateTime.Now, DateTo = DateTime.Now }).Status);
        }

        [Fact]
        public void OpenAttendanceConflictIsResolvedByDeletingIt()
        {
            var key = Auth("resto#test");
            var first = new IikoAttendance { EmployeeId = EmployeeId, DepartmentId = DepartmentId, DateFrom = DateTime.Now, DateTo = DateTime.Now };
            Assert.Equal(200, Create(key, first).Status);
            Assert.Equal(409, Create(key, first).Status);
            Assert.Equal(409, Create(key, new IikoAttendance { EmployeeId = EmployeeId, DateFrom = DateTime.Now.AddHours(-2), DateTo = DateTime.Now.AddHours(1) }).Status);

            // What ConflictRequest does: delete today's attendances still open, then open again
            foreach (var open in Read<Attendances>(Send("GET", ByEmployee(key)).Body).Attendance.Where(a => a.DateTo > DateTime.Now))
                Assert.Equal(200, Send("DELETE", $"{_chain}resto/api/employees/attendance/byId/{open.Id}?key={key}").Status);
            Assert.Equal(200, Create(key, first).Status);
        }

        [Fact]
        public void KeyComesFromAuthWithSha1OfPasswordAndEndsWithLogout()
        {
            Assert.Equal(401, Send("POST", $"{_chain}resto/api/auth?login=admin&pass={Sha1("wrong")}").Status);
            Assert.Equal(401, Send("GET", $"{_chain}resto/api/employees/").Status);

            var key = Auth("resto#test");
            Assert.Equal(200, Send("GET", $"{_chain}resto/api/employees/?key={key}").Status);
            Assert.Equal(200, Send("POST", $"{_chain}resto/api/logout?key={key}").Status);
            Assert.Equal(401, Send("GET", $"{_chain}resto/api/employees/?key={key}").Status);
        }

        [Fact]
        public void PreferredDepartmentIsFoundAsTimeControlServiceLooksItUp()
        {
            var key = Auth("resto#test");
            var xml = new XmlDocument();
            xml.LoadXml(Send("GET", $"{_chain}resto/api/employees/?key={key}").Body);
            var employees = JsonConvert.DeserializeObject<MainXml>(JsonConvert.SerializeXmlNode(xml));
            var departments = Read<CorporateItemDtoes>(Send("GET", $"{_chain}resto/api/corporation/departments?key={key}").Body);

            var employee = employees.Employees.Employee.FirstOrDefault(e => e.Id == EmployeeId);
            var department = departments.CorporateItemDto.FirstOrDefault(d => d.Code.ToString() == employee.PreferredDepartmentCode);
            Assert.Equal(DepartmentId, department.Id);
        }

        string ByEmployee(string key) =>
            $"{_chain}resto/api/employees/attendance/byEmployee/{EmployeeId}/?from={DateTime.Now:yyyy-MM-dd}&to={DateTime.Now:yyyy-MM-dd}&key={key}";

        // As the clients call it: a POST with no body (under Mono it goes without Content-Length)
        string Auth(string password)
        {
            var answer = Send("POST", $"{_chain}resto/api/auth?login=admin&pass={Sha1(password)}");
            Assert.Equal(200, answer.Status);
            return answer.Body;
        }

        (int Status, string Body) Create(string key, IikoAttendance attendance) =>
            Send("POST", $"{_chain}resto/api/employees/attendance/create/?key={key}", Write(attendance));

        static string Sha1(string password)
        {
            using (var sha1 = SHA1.Create())
                return BitConverter.ToString(sha1.ComputeHash(Encoding.ASCII.GetBytes(password))).Replace("-", "").ToLower();
        }

        static string Write(IikoAttendance attendance)
        {
            using (var writer = new Utf8StringWriter())
            {
                new XmlSerializer(typeof(IikoAttendance)).Serialize(writer, attendance);
                return writer.ToString();
            }
        }

        static T Read<T>(string body)
        {
            using (var reader = new StringReader(body))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        static (int Status, string Body) Send(string method, string url, string body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.ContentType = body == null ? "application/x-www-form-urlencoded" : "application/xml";
            request.Timeout = 10000;
            if (body != null)
            {
                var data = Encoding.UTF8.GetBytes(body);
                using (var stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    return ((int)response.StatusCode, new StreamReader(response.GetResponseStream()).ReadToEnd());
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                return ((int)response.StatusCode, new StreamReader(response.GetResponseStream()).ReadToEnd());
            }
        }
    }
}
