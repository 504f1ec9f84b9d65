/*
 * Runs ApiClient against an AcsServer started on a free loopback port and loaded from
 * acs-data.json next to the test binaries. xUnit builds a new instance of the class for each test,
 * so each test gets its own server through the constructor and loses it in Dispose. Client
 * notifications arrive through the static ApiClient.MessageNotify event, and each instance
 * collects them in _messages. The tests check how the client reports failures: Get calls throw
 * WebException, Try calls return false, and PostCreateUser returns null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using Xunit;
using static GetID.Tests.Ports;

namespace GetID.Tests.Acs
{
    // LormeDor.Biometric.ApiClient against the AcsServer stand-in started in-process on a free port
    public class ApiClientTests : IDisposable
    {
        private readonly AcsServer.AcsServer _server;
        private readonly List<Tuple<string, LogMessageType>> _messages = new List<Tuple<string, LogMessageType>>();

        public ApiClientTests()
        {
            _server = new AcsServer.AcsServer($"http://127.0.0.1:{FreePort()}/",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "acs-data.json"));
            _server.Start();
            // MessageNotify is static, so Dispose must unsubscribe; otherwise messages from later
            // tests would keep landing in this disposed instance's list.
            ApiClient.MessageNotify += OnMessage;
        }

        public void Dispose()
        {
            ApiClient.MessageNotify -= OnMessage;
            _server.Dispose();
        }

        private void OnMessage(string message, LogMessageType type)
        {
            // The list is locked both here and where the tests read it.
            lock (_messages)
                _messages.Add(Tuple.Create(message, type));
        }

        /// <summary>
        /// The second argument, 10000, is the timeout; tests that need another login pass it in.
        /// </summary>
        private ApiClient Client(string login = "<login>", string password = "<password>") =>
            new ApiClient(_server.BaseAddress, 10000, login, password);

        [Fact]
        public void WrongPassword_GetThrows_TryReturnsFalse_AndErrorIsNotified()
        {
            var client = Client("<login>", "wrong");

            // A Get call turns the refused sign-in into a WebException whose message carries the
            // 401 status.
            var ex = Assert.Throws<WebException>(() => client.GetOrganization());
            Assert.Contains("401", ex.Message);
            // The Try form meets the same refusal but returns false; the error still reaches
            // MessageNotify, as the assertion below checks.
            Assert.False(client.TryPostZone(new Zone { Title = "Hall", Org = 1 }));

            lock (_messages)
                Assert.Contains(_messages, m => m.Item2 == LogMessageType.Error && m.Item1.Contains("401"));
        }

        [Fact]
        public void SignedIn_CallsCarryTheToken_AndServerErrorsGiveFalse()
        {
            var client = Client();

            // The organization is picked by its external id from the data file; the server record
            // must point at that organization's Id.
            var organization = client.GetOrganization().Single(o => o.ExtId == "2f1c5b8e-7d3a-4e9b-a6c1-3b5d7e9f1a20");
            Assert.Equal(organization.Id, client.GetServer().Single().Org);
            Assert.Null(client.GetUserId("nobody"));
            Assert.Equal(3, client.GetUserId("service-admin").Id);

            // Id 999 is not in the data, so both Try calls give false while GetEmployee throws.
            Assert.False(client.TryDeleteEmployee(999));
            Assert.False(client.TryPutControllers(999, new Controller()));
            Assert.Throws<WebException>(() => client.GetEmployee(999));
        }

        [Fact]
        public void UnansweredServer_TimeoutIsHonoured()
        {
            // Port 0 lets the OS choose a free port. The listener is started but never accepts, so
            // connections complete while no request is ever answered, and the client can only give
            // up through its timeout.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                var address = new Uri($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/api/0/");
                var client = new ApiClient(address, 500, "<login>", "<password>");
                var watch = Stopwatch.StartNew();

                // Both calls use the 500 timeout, so together they should stay far below the
                // 8-second bound.
                Assert.False(client.TryPostEvent(new BiometricEvent()));
                Assert.Throws<WebException>(() => client.GetControllers());
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(8), $"took {watch.Elapsed}");
            }
            finally
            {
                // Stopped in finally, so the port is released even when an assertion fails.
                silent.Stop();
            }
        }

        [Fact]
        public void LicenceCalls_AreRefused()
        {
            var client = Client("service-admin", "<PASSWORD>");

            // Every licence call is refused in its own way: a throw, a null user, a false update,
            // and device licences whose Total is 0.
            Assert.Throws<WebException>(() => client.TokenByLicense(new TokenLicense { Address = "127.0.0.1", Port = 18080, Codes = new[] { "36029602" } }));
            Assert.Null(client.PostCreateUser(new CreateUser { UserName = "new", Password = "new" }, "forged"));
            Assert.False(client.TryUpdateLicenses(1));
            Assert.All(client.GetDeviceLicense(), l => Assert.Equal(0, l.Total));
        }

        [Fact]
        public void DeletedEmployee_OnlyInTheListWithDeleted()
        {
            var client = Client();
            var employee = client.GetEmployee(false).First(e => e.Card == "1003");

            Assert.True(client.TryDeleteEmployee(employee.Id));

            // GetEmployee(false) omits the deleted employee, while GetEmployee(true) still lists
            // it with IsDeleted set.
            Assert.DoesNotContain(client.GetEmployee(false), e => e.Id == employee.Id);
            Assert.True(client.GetEmployee(true).Single(e => e.Id == employee.Id).IsDeleted);
        }

        // A controller saved under one model name is found by the code that filters under the other names
        [Fact]
        public void ControllerModelNames_ThatMustMeet_AreOneValue()
        {
            var client = Client();
            Assert.True(client.TryPostControllers(new Controller { Title = "Face", Zone = 1, OrgUnit = 1, ControllerModel = ControllerModelEnum.HikvisionFaceDevice, WorkingMode = WorkingMode.MultipleDirections, ConnectionProperties = "{}" }));
            Assert.True(client.TryPostControllers(new Controller { Title = "Finger", Zone = 1, OrgUnit = 1, ControllerModel = ControllerModelEnum.ZK, WorkingMode = WorkingMode.NotLocked, ConnectionProperties = "{}" }));

            var controllers = client.GetControllers();

            foreach (var model in new[] { ControllerModelEnum.Hikvision, ControllerModelEnum.Hikvision_DS_K1T671, ControllerModelEnum.DS_K1T804Series, ControllerModelEnum.Terminal })
                Assert.Contains(controllers, c => c.Title == "Face" && c.ControllerModel == model);
            Assert.Contains(controllers, c => c.Title == "Finger" && c.ControllerModel == ControllerModelEnum.ZK_Fingerprint);
            Assert.Equal(BiometricType.Finger, BiometricType.Fingerprint);
        }
    }
}
