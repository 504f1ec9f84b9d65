/*
 * Tests time control against a local iiko server and the ACS. Attendances are opened and closed
 * through IikoApiClient and placed in AttendanceCache. The test then triggers
 * TimeControlService.OnCardRolled or LimitAttendanceDurationService, and afterwards checks the
 * cache entry and the dates iiko has stored. Open and Close are helpers that assert the call
 * succeeded, and every attendance uses the same Department id. Tests that change the shared
 * settings (TimeControlCheck, Chain and the work-hours limit) reset them in finally, because other
 * tests in the "Back" collection use the same settings instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.Biometric.External.ExternalModels;
using LormeDor.iiko.Back.Plugins.Biometric;
using LormeDor.iiko.Back.Plugins.Biometric.Cache;
using LormeDor.iiko.Back.Plugins.Biometric.iikoApi;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Resto.Data;
using Xunit;
using static GetID.Tests.Ports;

namespace GetID.Tests.Back
{
    // The rules time control rests on: TimeControlService's open/close decisions, the role's duration limit,
    // iiko's conflict on an open attendance, and the limit by work hours
    [Collection("Back")]
    public class TimeControlTests
    {
        const string Department = "6a1e2d3c-4b5a-4978-8e6f-5d4c3b2a1908";
        readonly BackFixture _back;

        public TimeControlTests(BackFixture back)
        {
            _back = back;
        }

        /// <summary>
        /// Opens an attendance whose DateFrom and DateTo both equal from, and returns the
        /// attendance the API gives back through its out parameter.
        /// </summary>
        static IikoAttendance Open(User user, DateTime from)
        {
            Assert.True(new IikoApiClient().OpenAttendance(new IikoAttendance
                { EmployeeId = user.Id.ToString(), DepartmentId = Department, DateFrom = from, DateTo = from }, out var opened, true));
            return opened;
        }

        /// <summary>
        /// Sets the attendance to run from `from` until now, then closes it; the call must succeed.
        /// </summary>
        static void Close(IikoAttendance attendance, DateTime from)
        {
            attendance.DateFrom = from;
            attendance.DateTo = DateTime.Now;
            Assert.True(new IikoApiClient().CloseAttendance(attendance, false));
        }

        [Fact]
        public void CloseIsLimitedByRoleMaximumDuration()
        {
            var user = BackFixture.User("1002");
            var api = BackFixture.Api();
            // Takes the user's first role that is not named "ACS".
            var cookRole = user.Roles.First(r => r.NameLocal != "ACS");
            var role = api.GetRoles(false).SingleOrDefault(r => r.ExtId == cookRole.Id);
            // Creates the role on the ACS in Control mode when it is missing. It is then read
            // again to get its server Id for the patch.
            if (role == null)
                Assert.True(api.TryPostRole(role = new RoleModel { ExtId = cookRole.Id, Org = 1, Mode = Mode.Control }));
            role = api.GetRoles(false).Single(r => r.ExtId == cookRole.Id);
            role.LimitAttendanceDuration = true;
            role.MaxAttendanceDuration = 8;
            Assert.True(api.TryPatchRole(role.Id, role));

            // Opened 20 hours ago, well beyond the 8-hour limit.
            var opened = Open(user, DateTime.Now.AddHours(-20));
            // Cached as open (true), so the check-out below finds it.
            AttendanceCache.Instance.Cache.AddOrUpdate(user.Id, Tuple.Create(opened, true));
            BiometricPlugin.TimeControlService.OnCardRolled("1002", false);

            Assert.False(AttendanceCache.Instance.Cache.Contains(user.Id));
            var closed = _back.IikoAttendances(user).Single(a => a.Id == opened.Id);
            // The attendance closes at DateFrom + 8h, not at now. With an opening at now−20h,
            // DateTo ends up at now−12h.
            Assert.Equal(TimeSpan.FromHours(8), closed.DateTo - closed.DateFrom);
        }

        [Fact]
        public void CheckInWithCachedAttendanceClosesItAndOpensNew()
        {
            var user = BackFixture.User("1003");
            // Cached as open two hours ago, so a check-in meets an attendance that is still
            // running.
            var earlier = Open(user, DateTime.Now.AddHours(-2));
            AttendanceCache.Instance.Cache.AddOrUpdate(user.Id, Tuple.Create(earlier, true));

            BiometricPlugin.TimeControlService.OnCardRolled("1003", true);

            Assert.True(AttendanceCache.Instance.Cache.TryGetById(user.Id, out var cached));
            Assert.NotEqual(earlier.Id, cached.Item1.Id);
            var attendances = _back.IikoAttendances(user);
            // The earlier attendance closes at the moment of the check-in, within the last minute.
            Assert.InRange(attendances.Single(a => a.Id == earlier.Id).DateTo, DateTime.Now.AddMinutes(-1), DateTime.Now);
            // A DateTo in the future marks the new attendance as still open.
            Assert.True(attendances.Single(a => a.Id == cached.Item1.Id).DateTo > DateTime.Now);
        }

        [Theory]
        [InlineData("9999", true)]
        [InlineData("1001", false)]
        public void UnknownCardOrCheckOutWithoutOpenAttendanceChangesNothing(string card, bool isCheckIn)
        {
            var user = BackFixture.User("1001");
            // Counts taken before the call; neither iiko nor the cache may change.
            var before = _back.IikoAttendances(user).Count;
            var cached = AttendanceCache.Instance.Cache.Items.Count;

            BiometricPlugin.TimeControlService.OnCardRolled(card, isCheckIn);

            Assert.Equal(before, _back.IikoAttendances(user).Count);
            Assert.Equal(cached, AttendanceCache.Instance.Cache.Items.Count);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OpeningOverAnOpenAttendanceReplacesItOnlyWhenConflictsAreResolved(bool resolveConflicts)
        {
            var user = BackFixture.User("1002");
            var settings = SettingsLoader.Instance.Settings;
            // An open attendance from an hour ago, so the new opening conflicts with it.
            var conflicting = Open(user, DateTime.Now.AddHours(-1));
            // TimeControlCheck decides whether OpenAttendance removes the conflicting attendance.
            settings.TimeControlCheck = resolveConflicts;
            try
            {
                var now = DateTime.Now;
                var opened = new IikoApiClient().OpenAttendance(new IikoAttendance
                    { EmployeeId = user.Id.ToString(), DepartmentId = Department, DateFrom = now, DateTo = now }, out var result, true);

                // The opening succeeds only when conflicts are resolved.
                Assert.Equal(resolveConflicts, opened);
                var ids = _back.IikoAttendances(user).Select(a => a.Id).ToList();
                // When resolved, the conflicting attendance is gone from iiko; otherwise it is
                // still there.
                Assert.Equal(!resolveConflicts, ids.Contains(conflicting.Id));
                // Closes whichever attendance is still open, so the user has no open attendance
                // left for later tests.
                Close(resolveConflicts ? result : conflicting, now.AddHours(-2));
            }
            finally
            {
                // Reset to true rather than to the value that was there before.
                settings.TimeControlCheck = true;
            }
        }

        [Fact]
        public void OpeningFailsWhenTheConflictingAttendanceIsNotAmongTodaysOnes()
        {
            var user = BackFixture.User("1002");
            var earlier = DateTime.Now.AddHours(-3);
            // Opened three hours ago and closed, so none of today's attendances is still running.
            Close(Open(user, earlier), earlier);
            // An attendance planned for tomorrow at 09:00; this is the one the new opening
            // conflicts with.
            var planned = Open(user, DateTime.Today.AddDays(1).AddHours(9));
            try
            {
                // today's attendances have ended, so none is removed and iiko keeps answering conflict
                var now = DateTime.Now;
                Assert.False(new IikoApiClient().OpenAttendance(new IikoAttendance
                    { EmployeeId = user.Id.ToString(), DepartmentId = Department, DateFrom = now, DateTo = now }, out _, true));
            }
            finally
            {
                // Gives the planned attendance an 8-hour span so it can be closed.
                planned.DateTo = planned.DateFrom.AddHours(8);
                Assert.True(new IikoApiClient().CloseAttendance(planned, false));
            }
        }

        [Fact]
        public void OpeningAndClosingNeedNoMoreThanTheDefaultTwoConnectionsToIiko()
        {
            var settings = SettingsLoader.Instance.Settings;
            var chain = settings.Chain;
            // A separate iiko server on a free port, so the connection limit set below affects
            // only this test.
            var url = $"http://127.0.0.1:{FreePort()}/";
            using (var iiko = new IikoServer.IikoServer(url, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IikoServer.data.json")))
            {
                iiko.Start();
                // Only two connections are allowed to this endpoint. Three rounds of open and
                // close finish only if each request gives its connection back.
                ServicePointManager.FindServicePoint(new Uri(url)).ConnectionLimit = 2;
                // Chain is pointed at this server until finally restores it.
                settings.Chain = url;
                try
                {
                    var user = BackFixture.User("1003");
                    for (var i = 0; i < 3; i++)
                        Close(Open(user, DateTime.Now.AddHours(-1)), DateTime.Now.AddHours(-1));
                }
                finally
                {
                    settings.Chain = chain;
                }
            }
        }

        [Fact]
        public void LimitByWorkHoursClosesExpiredCachedAttendanceAtWorkHoursEnd()
        {
            var user = BackFixture.User("1001");
            var settings = SettingsLoader.Instance.Settings;
            // Opened three hours ago and cached as open.
            var opened = Open(user, DateTime.Now.AddHours(-3));
            AttendanceCache.Instance.Cache.AddOrUpdate(user.Id, Tuple.Create(opened, true));
            // Work hours ended an hour ago, so the cached attendance has already run past them.
            var workHoursEnd = DateTime.Now.AddHours(-1);
            settings.UseAttendanceDurationLimitByWorkHours = true;
            settings.WorkHoursEndTime = workHoursEnd;
            try
            {
                // Once the service runs, the cache entry must disappear.
                BiometricPlugin.LimitAttendanceDurationService.Start();

                Assert.True(BackFixture.WaitFor(() => !AttendanceCache.Instance.Cache.Contains(user.Id)));
                var closed = _back.IikoAttendances(user).Single(a => a.Id == opened.Id);
                // DateTo must lie within one second of the work-hours end. With an opening at
                // now−3h, that gives now−1h instead of now.
                Assert.InRange(closed.DateTo, workHoursEnd.AddSeconds(-1), workHoursEnd.AddSeconds(1));
            }
            finally
            {
                settings.UseAttendanceDurationLimitByWorkHours = false;
                // Restarts the service after the limit has been switched off.
                BiometricPlugin.LimitAttendanceDurationService.Start();
            }
        }
    }
}
