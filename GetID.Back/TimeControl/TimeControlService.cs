/*
 * Records employee attendance from card swipes: it finds the employee who owns the swiped card,
 * then opens or closes an attendance record through the iiko API depending on the action and on
 * whether an open attendance is already cached for that user. OnCardRolled is the entry point and
 * picks the case. OpenAttendance and CloseAttendance do the API calls, update AttendanceCache and
 * notify the operator. The roleMode field is set in OnCardRolled before either helper runs, and
 * CloseAttendance reads it to cap the attendance length.
 */
using System;
using System.Linq;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.Biometric.External.ExternalModels;
using LormeDor.iiko.Back.Plugins.Biometric.Cache;
using LormeDor.iiko.Back.Plugins.Biometric.iikoApi;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Resto.Data;
using Resto.Framework.Data;


namespace LormeDor.iiko.Back.Plugins.Biometric.TimeControl
{
    public class TimeControlService : IDisposable
    {
        /// <summary>
        /// Shared between calls: it is overwritten on every swipe before CloseAttendance reads it,
        /// so CloseAttendance depends on OnCardRolled having set it first.
        /// </summary>
        private RoleModel roleMode;

        public TimeControlService()
        {
            NLogger.Log.Info("[TimeControlService] Started");
        }

        public void OnCardRolled(string card, bool isOpenAction)
        {
            NLogger.Log.Info($"[TimeControlService:OnCardRolled] Card rolled {card} with action type {isOpenAction}");
            try
            {
                var users = EntityManager.INSTANCE.GetAll<User>();
                // Only non-deleted, non-plugin employees with a non-empty code qualify. If several
                // users carry the same card slip, the first one in the enumeration wins.
                var user = users.FirstOrDefault(u => !u.Deleted && !u.PluginUser && u.Code != string.Empty && u.Employee && u.AuthCard.Slip == card);
                if (user == null)
                {
                    NLogger.Log.Error($"[TimeControlService:OnCardRolled] Failed to find user with card {card}");
                    BiometricPlugin.NotificationService.Notify($"Failed to find user with card {card}");
                    return;
                }

                var client = new ApiClient(SettingsLoader.Instance.ServerAddress, SettingsLoader.Instance.Timeout, SettingsLoader.Instance.Login, SettingsLoader.Instance.Pas);
                var roles = client.GetRoles(false);
                // The user's first role not named "ACS" is matched to a biometric-server role by
                // its ExtId. The matched role only matters when an attendance is closed.
                roleMode = roles.FirstOrDefault(rm => rm.ExtId == user.Roles.FirstOrDefault(r => r.NameLocal != "ACS")?.Id);

                // The cached tuple's Item1 is the attendance object stored by OpenAttendance, and
                // it is reused as-is when closing.
                var isCached = AttendanceCache.Instance.Cache.TryGetById(user.Id, out var attendanceFromCache);

                var iikoApi = new IikoApiClient();
                var departmentOrg = SettingsLoader.Instance.GuidOrg;
                // The organization from settings is the default department. A non-empty preferred
                // department on the user overrides it.
                if (user.PreferredDepartment.IdOrDefault() != Guid.Empty)
                {
                    departmentOrg = user.PreferredDepartment.Id.ToString();
                }

                // There are four cases of action against cache state. An open swipe while an
                // attendance is already cached closes the old one first, then opens a new one.
                if (isOpenAction && isCached)
                {
                    NLogger.Log.Info($"[TimeControlService:OnCardRolled] Attendance alredy opened");
                    CloseAttendance(iikoApi, user, attendanceFromCache.Item1);
                    OpenAttendance(iikoApi, user, departmentOrg);
                }
                else if (isOpenAction && !isCached)
                {
                    OpenAttendance(iikoApi, user, departmentOrg);
                }
                else if (!isOpenAction && isCached)
                {
                    CloseAttendance(iikoApi, user, attendanceFromCache.Item1);
                }
                else if (!isOpenAction && !isCached)
                {
                    NLogger.Log.Error(
                        $"[TimeControlService:OpenAttendance] Attendance alredy closed for user {user.NameLocal} with card {user.AuthCard.Slip}");
                    BiometricPlugin.NotificationService.Notify(Resources.AttendanceAlreadyClose);
                }
            }
            catch (Exception e)
            {
                // Any exception, including a failed role fetch or user lookup, is reported with
                // the open or close failure text chosen by the swipe's action.
                NLogger.Log.Error($"[TimeControlService:OnCardRolled] Error: {e}");
                BiometricPlugin.NotificationService.Notify(isOpenAction ? Resources.FailOpenedAttendanceText : Resources.FailClosedAttendanceText);
            }
        }

        private void OpenAttendance(IikoApiClient client, User user, string departmentId)
        {
            // DateTo starts equal to DateFrom; CloseAttendance later replaces it with the closing
            // time.
            var attendance = new IikoAttendance
            {
                DateFrom = DateTime.Now,
                DateTo = DateTime.Now,
                EmployeeId = user.Id.ToString(),
                Comment = "Opened with Biometric",
                DepartmentId = departmentId,
            };

            var opened = client.OpenAttendance(attendance, out var openedAttendance, true);
            if (opened)
            {
                // The attendance returned by the API is cached, not the request object, so a later
                // close sends back what the server created.
                AttendanceCache.Instance.Cache.AddOrUpdate(user.Id, Tuple.Create(openedAttendance, opened));
                NLogger.Log.Info($"[TimeControlService:OpenAttendance] Attendance was opened for user {user.NameLocal} with card {user.AuthCard.Slip}");
                BiometricPlugin.NotificationService.Notify(Resources.OpenedAttendanceText);
            }
            else
            {
                NLogger.Log.Error($"[TimeControlService:OpenAttendance] Attendance was not opened for user {user.NameLocal} with card {user.AuthCard.Slip}");
                BiometricPlugin.NotificationService.Notify(Resources.FailOpenedAttendanceText);
            }
        }

        private void CloseAttendance(IikoApiClient client, User user, IikoAttendance attendanceFromCache)
        {
            attendanceFromCache.DateTo = DateTime.Now;
            attendanceFromCache.Comment = "Closeed with Biometric";

            // The attendance is shortened only when the role is active, limits duration and has a
            // non-zero maximum. For example, opened at 08:00, closed at 22:00 with a maximum of 12
            // gives DateTo = 20:00. A zero maximum means no cap.
            if (roleMode != null &&
                !roleMode.IsDeleted &&
                roleMode.LimitAttendanceDuration &&
                roleMode.MaxAttendanceDuration != 0 &&
                attendanceFromCache.DateTo - attendanceFromCache.DateFrom > TimeSpan.FromHours(roleMode.MaxAttendanceDuration))
            {
                attendanceFromCache.DateTo = attendanceFromCache.DateFrom + TimeSpan.FromHours(roleMode.MaxAttendanceDuration);
            }

            var closed = client.CloseAttendance(attendanceFromCache, true);
            if (closed)
            {
                // The cache entry is removed only on success. After a failed close it stays, so
                // the next close retries it, and the next open closes it first.
                AttendanceCache.Instance.Cache.Delete(user.Id);
                NLogger.Log.Info($"[TimeControlService:OpenAttendance] Attendance was closed for user {user.NameLocal} with card {user.AuthCard.Slip}");
                BiometricPlugin.NotificationService.Notify(Resources.AttendanceClosed);
            }
            else
            {
                NLogger.Log.Error($"[TimeControlService:OpenAttendance] Attendance was not closed for user {user.NameLocal} with card {user.AuthCard.Slip}");
                BiometricPlugin.NotificationService.Notify(Resources.FailClosedAttendanceText);
            }
        }
        public void Dispose()
        {
            NLogger.Log.Info("[TimeControlService] Disposed");
        }
    }
}
