/*
 * A singleton that checks each cached open attendance against iiko and removes those that iiko
 * reports as closed. The check runs only when UpdateClosedAttendanceInCache is called.
 */
using System;
using System.Linq;
using LormeDor.iiko.Front.Biometric.Cache;
using LormeDor.iiko.Front.Biometric.WebApiClient;
using Resto.Front.Api;

namespace LormeDor.iiko.Front.Biometric.Services
{
    /// <summary>
    /// Сверка кэша открытых явок с iiko: явки, уже закрытые в iiko, удаляются из кэша
    /// </summary>
    public class AttendanceCacheUpdateService : IDisposable
    {
        private static readonly AttendanceCacheUpdateService _instance = new AttendanceCacheUpdateService();

        public static AttendanceCacheUpdateService Instance => _instance;

        /// <summary>
        /// Only logs; creating the singleton starts no work.
        /// </summary>
        private AttendanceCacheUpdateService()
        {
            PluginContext.Log.Info("[AttendanceCacheUpdateService] Started");
        }

        public void UpdateClosedAttendanceInCache()
        {
            var cachedAttendances = AttendanceCache.Instance.Cache.Items;
            PluginContext.Log.Info($"[AttendanceCacheUpdateService:UpdateClosedAttendanceInCache] Checking {cachedAttendances.Count} opened attendances in iiko");
            foreach (var cached in cachedAttendances)
            {
                var attendance = cached.Item1;
                try
                {
                    // Searches the employee's attendances from the day the attendance opened
                    // through today; one opened at 22:00 yesterday is searched across yesterday
                    // and today.
                    var attendancesFromIiko = IikoApiClient.Instance.GetAttendancesByUserId(new Guid(attendance.EmployeeId),
                        attendance.DateFrom.ToString("yyyy-MM-dd"), DateTime.Now.ToString("yyyy-MM-dd"));
                    // Matched by attendance id; a missing response, list or match keeps the entry
                    // cached.
                    var attendanceFromIiko = attendancesFromIiko?.Attendance?.FirstOrDefault(a => a.Id == attendance.Id);
                    // открытая явка в iiko длится до конца дня: её DateTo ещё не наступило
                    if (attendanceFromIiko == null || attendanceFromIiko.DateTo > DateTime.Now)
                    {
                        continue;
                    }

                    // The cache is keyed by employee id, which must parse as a GUID; a parse
                    // failure is caught below for this entry alone.
                    AttendanceCache.Instance.Cache.Delete(new Guid(attendance.EmployeeId));
                    PluginContext.Log.Info($"[AttendanceCacheUpdateService:UpdateClosedAttendanceInCache] Attendance {attendance.Id} of employee {attendance.EmployeeId} closed in iiko at {attendanceFromIiko.DateTo}, removed from cache");
                }
                catch (Exception ex)
                {
                    // Errors are handled per attendance, so one failed request does not stop the
                    // check of the rest.
                    PluginContext.Log.Error($"[AttendanceCacheUpdateService:UpdateClosedAttendanceInCache] Error: {ex}");
                }
            }
        }

        public void Dispose()
        {
            PluginContext.Log.Info("[AttendanceCacheUpdateService] Disposed");
        }
    }
}
