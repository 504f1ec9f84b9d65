/*
 * Closes attendances that last past the end of the working day, driven by a one-shot timer. Start
 * either fires the timer at once or stops it, depending on UseAttendanceDurationLimitByWorkHours.
 * Each run of ProcessLimit scans AttendanceCache and handles every entry whose work-hours end has
 * passed, through IikoApiClient: it closes the attendance in iiko or creates one already closed.
 * The run then sets the timer for the next work-hours end. The timer has no period, so a new run
 * is scheduled only from the end of the previous one.
 */
using System;
using System.Linq;
using System.Threading;
using LormeDor.Biometric.External.ExternalModels;
using LormeDor.iiko.Front.Biometric.Cache;
using LormeDor.iiko.Front.Biometric.Settings;
using LormeDor.iiko.Front.Biometric.WebApiClient;
using Resto.Front.Api;

namespace LormeDor.iiko.Front.Biometric.Services
{
    /// <summary>
    /// Ограничение длительности явок рабочими часами: явки, не закрытые к WorkHoursEndTime, закрываются
    /// временем открытия (CloseAttendancesAsOpened) или временем окончания рабочего дня
    /// </summary>
    public class LimitAttendanceDurationService : IDisposable
    {
        private readonly DataCacheProvider _cacheProvider;
        private readonly Timer _timer;

        public LimitAttendanceDurationService(DataCacheProvider cacheProvider)
        {
            _cacheProvider = cacheProvider;
            // The constructor that takes only a callback leaves the timer unarmed until Start
            // changes it.
            _timer = new Timer((state) => { ProcessLimit(); });
            PluginContext.Log.Info("[LimitAttendanceDurationService] Configured");
        }

        public void Start()
        {
            var settings = SettingsLoader.Instance.Settings;
            // A missing settings object counts as off. Stopping the timer also halts a cycle that
            // started earlier.
            if (settings == null || !settings.UseAttendanceDurationLimitByWorkHours)
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                PluginContext.Log.Info("[LimitAttendanceDurationService:Start] Attendance duration limit by work hours is off");
                return;
            }
            PluginContext.Log.Info($"[LimitAttendanceDurationService:Start] Work hours end at {settings.WorkHoursEndTime:HH:mm}, close as opened: {settings.CloseAttendancesAsOpened}");
            // Due time zero runs ProcessLimit right away on a pool thread. No period is given, so
            // each run schedules the next one itself in its finally block.
            _timer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        private void ProcessLimit()
        {
            var settings = SettingsLoader.Instance.Settings;
            try
            {
                foreach (var cached in AttendanceCache.Instance.Cache.Items)
                {
                    // The cut-off is the first work-hours end after the attendance opened.
                    // Example: with WorkHoursEndTime 18:00, an attendance opened at 09:15 is due
                    // at 18:00 that day, and one opened at 19:00 is due at 18:00 the next day.
                    var workHoursEnd = GetWorkHoursEnd(cached.Item1.DateFrom, settings.WorkHoursEndTime);
                    if (workHoursEnd > DateTime.Now)
                        continue;

                    // The employee is used only for the log line, so a missing employee just logs
                    // an empty card.
                    var employee = _cacheProvider.GetEmployees().FirstOrDefault(e => e.ExtId == new Guid(cached.Item1.EmployeeId));
                    // With CloseAttendancesAsOpened set, DateTo is the opening time itself, so
                    // 09:15 to 09:15 gives zero length. Otherwise DateTo is the cut-off, so 09:15
                    // to 18:00.
                    var attendance = new IikoAttendance
                    {
                        Id = cached.Item1.Id,
                        EmployeeId = cached.Item1.EmployeeId,
                        DepartmentId = cached.Item1.DepartmentId,
                        DateFrom = cached.Item1.DateFrom,
                        DateTo = settings.CloseAttendancesAsOpened ? cached.Item1.DateFrom : workHoursEnd,
                        Comment = "Closed by work hours limit"
                    };
                    PluginContext.Log.Info($"[LimitAttendanceDurationService:ProcessLimit] Closing attendance {attendance.Id} of employee {attendance.EmployeeId} (card {employee?.Card}) opened at {attendance.DateFrom} with {attendance.DateTo}");

                    // открытую в iiko явку закрываем, иначе создаём закрытую
                    bool result = cached.Item2
                        ? IikoApiClient.Instance.CloseAttendance(attendance)
                        : IikoApiClient.Instance.CreateAttendanceFinal(attendance);
                    // A failed call leaves the entry in the cache, so the next run tries it again.
                    if (!result)
                    {
                        PluginContext.Log.Error($"[LimitAttendanceDurationService:ProcessLimit] Attendance {attendance.Id} of employee {attendance.EmployeeId} was not closed");
                        continue;
                    }
                    // The entry is removed by the employee id, not by the attendance id.
                    AttendanceCache.Instance.Cache.Delete(new Guid(attendance.EmployeeId));
                    PluginContext.Log.Info($"[LimitAttendanceDurationService:ProcessLimit] Attendance {attendance.Id} closed and removed from cache");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[LimitAttendanceDurationService:ProcessLimit] Error: {ex}");
            }
            finally
            {
                // Rescheduling runs even after an error. If Dispose has already released the
                // timer, Change throws ObjectDisposedException, which ends the cycle quietly.
                try
                {
                    // The next run is the next work-hours end after now. At exactly 18:00 that is
                    // 18:00 tomorrow, because GetWorkHoursEnd needs a strictly later time.
                    var now = DateTime.Now;
                    var next = GetWorkHoursEnd(now, settings.WorkHoursEndTime);
                    _timer.Change(next - now, Timeout.InfiniteTimeSpan);
                    PluginContext.Log.Info($"[LimitAttendanceDurationService:ProcessLimit] Next check at {next}");
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Первое окончание рабочего дня после указанного времени
        /// </summary>
        private static DateTime GetWorkHoursEnd(DateTime from, DateTime workHoursEndTime)
        {
            // Puts the time of day of workHoursEndTime on the date of from. An end equal to from
            // counts as passed and moves to the next day.
            var end = from.Date + workHoursEndTime.TimeOfDay;
            return end > from ? end : end.AddDays(1);
        }

        public void Dispose()
        {
            _timer.Dispose();
            PluginContext.Log.Info("[LimitAttendanceDurationService] Disposed");
        }
    }
}
