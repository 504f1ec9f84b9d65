/*
 * Runs Client against a FaceTerminal started in-process on loopback with free ports. xUnit builds
 * one per test, and Dispose stops it. The tests walk the credential check and ping, posting
 * employees and cards, the search paging loop and deletion. They then cover the face upload,
 * search, download and delete cycle. Error cases check how each call signals failure: an
 * HttpStatusCode, false, a WebException or an HttpRequestException.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using HikvisionDevice;
using LormeDor.Biometric.DeviceClient;
using LormeDor.Biometric.DeviceClient.Models;
using Newtonsoft.Json;
using Xunit;
using static GetID.Tests.Ports;

namespace GetID.Tests.Hikvision
{
    /// <summary>
    /// DeviceClient.Client against the face terminal stand-in, the calls the Front HikvisionController,
    /// its listener and the Back ScanerWorker/ControllerDataLoader make.
    /// </summary>
    public class TerminalClientTests : IDisposable
    {
        private const string Login = "admin";
        private const string Password = "hik12345";
        private readonly int _webPort = FreePort();
        private readonly FaceTerminal _terminal;
        private readonly Client _client;

        public TerminalClientTests()
        {
            _terminal = new FaceTerminal("127.0.0.1", _webPort, FreePort(), Login, Password);
            _terminal.Start();
            _client = new Client("127.0.0.1", _webPort, Login, Password);
        }

        public void Dispose() => _terminal.Dispose();

        [Fact]
        public void ConnectDeviceChecksCredentialsAndPingOnlyReachability()
        {
            // ConnectDevice fails with a wrong password. PingScanner succeeds on the reachable
            // port whatever the credentials, and fails on a free port where nothing listens.
            Assert.True(_client.ConnectDevice());
            Assert.False(new Client("127.0.0.1", _webPort, Login, "wrong").ConnectDevice());
            Assert.True(new Client("127.0.0.1", _webPort, Login, "wrong").PingScanner());
            Assert.False(new Client("127.0.0.1", FreePort(), Login, Password).PingScanner());
        }

        [Fact]
        public void EmployeesArePostedWithCardsPagedInSearchAndDeleted()
        {
            foreach (var card in new[] { "1001", "1002", "1003" })
            {
                Assert.Equal(HttpStatusCode.OK, _client.PostEmployee(Employee(card)));
                Assert.True(_client.SendEmployeeCard(new PostCard { CardInfo = new CardInfo { CardNo = card, EmployeeNo = card, CardType = "normalCard" } }));
            }
            // Posting an employee number that exists answers BadRequest, and a card for an unknown
            // employee is refused.
            Assert.Equal(HttpStatusCode.BadRequest, _client.PostEmployee(Employee("1001")));
            Assert.False(_client.SendEmployeeCard(new PostCard { CardInfo = new CardInfo { CardNo = "2001", EmployeeNo = "2001", CardType = "normalCard" } }));

            // the paging loop of HikvisionController.GetEmployeesFromController
            var position = 0;
            var cards = Enumerable.Empty<string>();
            SearchEmpResponse response;
            // Worked case with page size 2: the first page returns 1001 and 1002 with NumOfMatches
            // 2, moving position to 2. The next page returns 1003, moving it to 3. The loop then
            // ends on a page without UserInfo, and TotalMatches reads 3 on every page.
            while ((response = Search(position, 2))?.UserInfoSearch?.UserInfo != null)
            {
                position += response.UserInfoSearch.NumOfMatches;
                Assert.Equal(3, response.UserInfoSearch.TotalMatches);
                cards = cards.Concat(response.UserInfoSearch.UserInfo.Select(u => u.EmployeeNo));
            }
            Assert.Equal(new[] { "1001", "1002", "1003" }, cards.ToArray());

            // After deleting 1002, one search of up to 30 lists only the other two, in order.
            Assert.True(_client.DeleteEmployee(new DeleteEmp { UserInfoDelCond = new UserInfoDelCond { EmployeeNoList = new[] { new EmployeeNoList { EmployeeNo = "1002" } } } }));
            Assert.Equal(new[] { "1001", "1003" }, Search(0, 30).UserInfoSearch.UserInfo.Select(u => u.EmployeeNo).ToArray());
        }

        [Fact]
        public void FaceIsUploadedFoundDownloadedAndDeleted()
        {
            _client.PostEmployee(Employee("1001"));
            var image = Convert.ToBase64String(Encoding.ASCII.GetBytes("face image of 1001"));
            // The face is addressed by library type blackFD, library 1 and an FPID equal to the
            // employee number. Before upload, the search has no MatchList.
            var query = new Img { SearchResultPosition = 0, MaxResults = 30, FaceLibType = "blackFD", FDID = "1", FPID = "1001" };
            Assert.Null(_client.GetImg(query).MatchList);

            _client.SendEmployeeFace(image, JsonConvert.SerializeObject(new PutFace { FaceLibType = "blackFD", FDID = "1", FPID = "1001" }));
            // A second upload for the same FPID throws WebException.
            Assert.Throws<WebException>(() => _client.SendEmployeeFace(image, JsonConvert.SerializeObject(new PutFace { FaceLibType = "blackFD", FDID = "1", FPID = "1001" })));

            var match = _client.GetImg(query).MatchList.Single();
            // The match carries model data and a FaceURL from which DownloadImg returns the
            // uploaded base64 unchanged.
            Assert.False(string.IsNullOrEmpty(match.ModelData));
            Assert.Equal(image, _client.DownloadImg(match.FaceURL));

            Assert.True(_client.DeleteFace(new DelFaceRecord { FPID = new[] { new FaceToDelete { Value = "1001" } }.ToList() }));
            Assert.Null(_client.GetImg(query).MatchList);
            // DeleteFace with a wrong password throws HttpRequestException rather than returning
            // false.
            Assert.Throws<HttpRequestException>(() => new Client("127.0.0.1", _webPort, Login, "wrong").DeleteFace(new DelFaceRecord()));
        }

        private SearchEmpResponse Search(int position, int max) => _client.SearchEmployee(new SearchEmp
        {
            UserInfoSearchCond = new UserInfoSearchCond { SearchID = Guid.NewGuid().ToString(), SearchResultPosition = position, MaxResults = max }
        });

        /// <summary>
        /// Builds an employee keyed by the card number, enabled from now with a fixed end time,
        /// door 1 and plan template 1.
        /// </summary>
        private static EmployeeJson Employee(string card) => new EmployeeJson
        {
            UserInfo = new UserInfo
            {
                EmployeeNo = card, Name = "Employee " + card, UserType = "normal", Gender = "unknown",
                Valid = new Valid { Enable = true, BeginTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"), EndTime = new DateTime(2037, 12, 31, 23, 59, 59), TimeType = "local" },
                DoorRight = "1", RightPlan = new[] { new RightPlan { DoorNo = 1, PlanTemplateNo = "1" } }, UserVerifyMode = ""
            }
        };
    }
}
