/*
 * Closes attendances held in the local attendance cache once the first end of working hours after
 * their opening time has passed. Depending on settings, each is closed with zero length or at that
 * end time. A single one-shot thread-pool timer drives it: Start fires it at once, and each run
 * schedules the next for the next end of working hours, even when the run failed. Closed
 * attendances leave the cache; ones iiko rejects stay for the next run.
 */
using System;
using System.Threading;
using LormeDor.iiko.Back.Plugins.Biometric.Cache;
using LormeDor.iiko.Back.Plugins.Biometric.iikoApi;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;

namespace LormeDor.iiko.Back.Plugins.Biometric.Services
{
    /// <summary>
    /// Ограничение длительности явок рабочими часами (как на Front): явки из кэша, не закрытые к WorkHoursEndTime,
    /// закрываются в iiko временем открытия (CloseAttendancesAsOpened) или временем окончания рабочего дня
    /// </summary>
    public class LimitAttendanceDurationService : IDisposable
    {
        /// <summary>
        /// Created without a due time, so nothing runs until Start calls Change.
        /// </summary>
        private readonly Timer _timer;

        public LimitAttendanceDurationService()
        {
            _timer = new Timer(state => CloseExpiredAttendances());
            NLogger.Log.Info("[LimitAttendanceDurationService] Created");
        }

        /// <summary>
        /// (Пере)запуск с текущими настройками: сразу проверяет кэш явок, затем - в каждое окончание рабочего дня
        /// </summary>
        public void Start()
        {
            var settings = SettingsLoader.Instance.Settings;
            if (settings == null || !settings.UseAttendanceDurationLimitByWorkHours)
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                NLogger.Log.Info("[LimitAttendanceDurationService:Start] Limit by work hours is off");
                return;
            }

            NLogger.Log.Info($"[LimitAttendanceDurationService:Start] Work hours end at {settings.WorkHoursEndTime:HH:mm}, close as opened: {settings.CloseAttendancesAsOpened}");
            // Due immediately and with no period; every later run is scheduled by
            // CloseExpiredAttendances itself.
            _timer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        private void CloseExpiredAttendances()
        {
            // Both values are read once per run, and the end time is reused for rescheduling in
            // finally.
            var workHoursEndTime = SettingsLoader.Instance.Settings.WorkHoursEndTime;
            var closeAsOpened = SettingsLoader.Instance.Settings.CloseAttendancesAsOpened;
            try
            {
                var client = new IikoApiClient();
                foreach (var cached in AttendanceCache.Instance.Cache.Items)
                {
                    var attendance = cached.Item1;
                    // With an 18:00 end, an attendance opened at 09:00 qualifies from 18:00 that
                    // day, and one opened at 19:30 only from 18:00 the next day.
                    var workHoursEnd = NextWorkHoursEnd(attendance.DateFrom, workHoursEndTime);
                    if (workHoursEnd > DateTime.Now)
                        continue;

                    // With CloseAttendancesAsOpened the attendance gets zero length, because
                    // DateTo equals DateFrom.
                    attendance.DateTo = closeAsOpened ? attendance.DateFrom : workHoursEnd;
                    // The cached flag selects between closing the attendance and creating a final
                    // one; both report success as a bool.
                    var closed = cached.Item2 ? client.CloseAttendance(attendance, false) : client.CreateAttendanceFinal(attendance, false);
                    if (!closed)
                    {
                        NLogger.Log.Error($"[LimitAttendanceDurationService:CloseExpiredAttendances] Attendance {attendance.Id} of employee {attendance.EmployeeId} was not closed");
                        continue;
                    }

                    // The cache is keyed by employee id, which must parse as a GUID. A parse
                    // failure ends the whole run through the catch.
                    AttendanceCache.Instance.Cache.Delete(Guid.Parse(attendance.EmployeeId));
                    NLogger.Log.Info($"[LimitAttendanceDurationService:CloseExpiredAttendances] Attendance {attendance.Id} of employee {attendance.EmployeeId} opened at {attendance.DateFrom} closed at {attendance.DateTo}");
                }
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[LimitAttendanceDurationService:CloseExpiredAttendances] Error: {ex}");
            }
            finally
            {
                var next = NextWorkHoursEnd(DateTime.Now, workHoursEndTime);
                // A run at 18:00:01 with an 18:00 end schedules the next check for 18:00 the
                // following day.
                _timer.Change(next - DateTime.Now, Timeout.InfiniteTimeSpan);
                NLogger.Log.Info($"[LimitAttendanceDurationService:CloseExpiredAttendances] Next check at {next}");
            }
        }

        /// <summary>
        /// Первое окончание рабочего дня после момента from
        /// </summary>
        private static DateTime NextWorkHoursEnd(DateTime from, DateTime workHoursEndTime)
        {
            // Takes the date of from and only the time of day of workHoursEndTime; the latter's
            // date part is ignored.
            var end = from.Date + workHoursEndTime.TimeOfDay;
            // The comparison is strict, so a from exactly at the end time yields the next day's
            // end.
            return end > from ? end : end.AddDays(1);
        }

        public void Dispose()
        {
            // Stops further runs; a run already in progress is not waited for.
            _timer.Dispose();
            NLogger.Log.Info("[LimitAttendanceDurationService] Disposed");
        }
    }
}
