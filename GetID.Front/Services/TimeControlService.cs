/*
 * Opens and closes employee attendance in iiko in response to biometric events. OnCardRolled
 * checks the configured time-control mode and the employee's role, then decides whether the event
 * means "open" or "close". For a face event, the event states the action; for a fingerprint event,
 * the action toggles on whether AttendanceCache already holds an open attendance for the user.
 * OpenOrCloseAttendance calls the iiko API, and ProcessAttendanceRequestResult keeps
 * AttendanceCache in step with each successful open or close. Every outcome is reported back to
 * the biometric server as an event type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.Biometric.External.ExternalModels;
using LormeDor.iiko.Front.Biometric.DTOs;
using LormeDor.iiko.Front.Biometric.Properties;
using LormeDor.iiko.Front.Biometric.Settings;
using LormeDor.iiko.Front.Biometric.WebApiClient;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using LormeDor.iiko.Front.Biometric.Cache;

namespace LormeDor.iiko.Front.Biometric.Services
{
    public class TimeControlService: IDisposable
    {
        /// <summary>
        /// Fixed at construction from the settings; changing the scanner settings later does not
        /// change it.
        /// </summary>
        BiometricType _biometricType;
        /// <summary>
        /// Re-entry guard for OnCardRolled; a second event arriving while one is being processed is
        /// dropped with a warning, except in face-scanner time-control mode.
        /// </summary>
        bool _alredyInUse;

        public TimeControlService()
        {
            _biometricType = (Properties.Settings.Default.FaceScannerTimeControl || Properties.Settings.Default.FaceScannerMain)
                            ? BiometricType.Face
                            : BiometricType.Finger;
            _alredyInUse = false;

            PluginContext.Log.Info($"[TimeControlService] Started with biometric type {_biometricType}");
        }

        public void OnCardRolled(BiometricEventDTO biometricEvent)
        {
            // Does nothing unless at least one time-control mode is enabled.
            if (!Properties.Settings.Default.TimeControl && !Properties.Settings.Default.FaceScannerTimeControl && !Properties.Settings.Default.MultiControl)
                return;
            // Records whether this call set the guard, so the finally block only clears a flag
            // this call owns and an early return from a rejected call does not release another
            // call's guard.
            bool isInUseTaken = false;
            try
            {
                if(!Properties.Settings.Default.FaceScannerTimeControl && _alredyInUse)
                {
                    PluginContext.Log.Warn("[TimeControlService:OnCardRolled] TimeControl alredy in use!");
                    return;
                }
                _alredyInUse = isInUseTaken = true;
                IUser user = PluginContext.Operations.TryGetUserById(biometricEvent.Employee.ExtId);
                if (user == null)
                {
                    PluginContext.Operations.AddErrorMessage(Resources.CouldNotFindUser, Resources.ProductName);
                    PluginContext.Log.Info($"[TimeControlService:OnCardRolled] Couldn`t find employe with card {biometricEvent.Employee.Card} and external id {biometricEvent.Employee.ExtId} in iiko");
                    return;
                }
                // The role named "ACS" is excluded before matching, so it never determines the
                // employee's mode.
                IEnumerable<IRole> roles = PluginContext.Operations.GetUserRoles(user).Where(r => r.Name != "ACS");
                RoleModel roleMode = null;
                if (roles != null && roles.Count() > 0)
                {
                    // Picks the first non-deleted cached role mode whose ExtId equals one of the
                    // user's role ids; it stays null when the user has no other roles or none
                    // match.
                    roleMode = BiometricPlugin.CacheProvider.GetRoles().FirstOrDefault(rm => rm.IsDeleted == false && roles.Any(r => r.Id == rm.ExtId));
                    biometricEvent.RoleMode = roleMode;
                }
                // In multi-control mode, time control needs an explicit role mode, and a Main mode
                // sends the employee to the main flow instead.
                if (Properties.Settings.Default.MultiControl)
                {
                    if (roleMode == null)
                    {
                        PluginContext.Log.Error("[TimeControlService:OnCardRolled] Not found mode for the employee " + user.Name + "!");
                        return;
                    }
                    else if (roleMode.Mode == Mode.Main)
                    {
                        PluginContext.Log.Info("[TimeControlService:OnCardRolled] It is not possible to use TimeControl, the Main mode is set for the employee " + user.Name);
                        return;
                    }
                }
                bool isNeedToOpenAttendance = false;
                bool isAttendanceInCache = AttendanceCache.Instance.Cache.Contains(user.Id);
                if (biometricEvent.BiometricType == BiometricType.Face)
                {
                    isNeedToOpenAttendance = biometricEvent.IsOpenAction;
                }
                // Fingerprints carry no action, so the event toggles: no cached attendance opens
                // one, and an existing one closes it.
                if (biometricEvent.BiometricType == BiometricType.Finger)
                {
                    isNeedToOpenAttendance = !isAttendanceInCache;
                }
                OpenOrCloseAttendance(isNeedToOpenAttendance, isAttendanceInCache, biometricEvent);                
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[TimeControlService:OnCardRolled] Error: {ex}");
                SentryProvider.Capture(ex);
            }
            finally
            {
                if (isInUseTaken)
                    _alredyInUse = false;
            }
        }

        /// <summary>
        /// Handles the four combinations of requested action and cache state. Open with no cache
        /// opens. Close with a cache closes. Open with a cache first closes the cached attendance
        /// one minute before the event time, then opens a new one. Close with no cache only
        /// notifies that the attendance is already closed. Afterwards the event is reported with
        /// the type of the last operation, or FailedToSend when it failed.
        /// </summary>
        private void OpenOrCloseAttendance(bool isNeedToOpenAttendance, bool isAttendanceInCache, BiometricEventDTO biometricEvent)
        {
            PluginContext.Operations.AddNotificationMessage(Resources.AttendanceSend, Resources.ProductName, TimeSpan.FromSeconds(5));
            IikoAttendance attendance;
            Tuple<IikoAttendance, bool> attendanceFromCache;
            IUser user = PluginContext.Operations.TryGetUserById(biometricEvent.Employee.ExtId);
            // attendanceFromCache holds the cached attendance and a flag set from the open
            // request's result; the flag chooses between CloseAttendance and CreateAttendanceFinal
            // below.
            AttendanceCache.Instance.Cache.TryGetById(user.Id, out attendanceFromCache);
            bool result = false;
            BiometricEventType type = BiometricEventType.FailedToSend;
            try
            {
                if (isNeedToOpenAttendance && !isAttendanceInCache)
                {
                    type = BiometricEventType.OpenAttendance;
                    attendance = PrepareAttendance(biometricEvent);
                    result = IikoApiClient.Instance.OpenAttendance(attendance, out IikoAttendance openAttResult);
                    ProcessAttendanceRequestResult(result, true, user, openAttResult);
                }
                else if (!isNeedToOpenAttendance & isAttendanceInCache)
                {
                    type = BiometricEventType.CloseAttendance;
                    attendance = PrepareAttendance(biometricEvent, attendanceFromCache.Item1);
                    if (attendanceFromCache.Item2)
                    {
                        result = IikoApiClient.Instance.CloseAttendance(attendance);
                        ProcessAttendanceRequestResult(result, false, user, attendance);
                    }
                    else
                    {
                        result = IikoApiClient.Instance.CreateAttendanceFinal(attendance);
                        ProcessAttendanceRequestResult(result, false, user, attendance);
                    }
                }
                else if (isNeedToOpenAttendance & isAttendanceInCache)
                {
                    type = BiometricEventType.CloseAttendance;
                    // A copy of the event is used for the close so the original event keeps its
                    // open action and timestamp for the reopen and for reporting.
                    BiometricEventDTO preBiometicEvent = new BiometricEventDTO { Employee = biometricEvent.Employee, DateTime = biometricEvent.DateTime, BiometricType = biometricEvent.BiometricType, RoleMode = biometricEvent.RoleMode, Controller = biometricEvent.Controller };
                    preBiometicEvent.IsOpenAction = false;
                    // The close is dated one minute earlier, so that, for example, a face "open"
                    // at 09:00 closes the old attendance at 08:59 and opens the new one at 09:00.
                    preBiometicEvent.DateTime = preBiometicEvent.DateTime - TimeSpan.FromMinutes(1);
                    attendance = PrepareAttendance(preBiometicEvent, attendanceFromCache.Item1);
                    if (attendanceFromCache.Item2)
                    {
                        result = IikoApiClient.Instance.CloseAttendance(attendance);
                        ProcessAttendanceRequestResult(result, false, user, attendance);
                    }
                    else
                    {
                        result = IikoApiClient.Instance.CreateAttendanceFinal(attendance);
                        ProcessAttendanceRequestResult(result, false, user, attendance);
                    }
                    // From here result and type describe only the reopen, so the reported event
                    // reflects the new open, not the preceding close.
                    type = BiometricEventType.OpenAttendance;
                    attendance = PrepareAttendance(biometricEvent);
                    result = IikoApiClient.Instance.OpenAttendance(attendance, out IikoAttendance openAttResult);
                    ProcessAttendanceRequestResult(result, true, user, openAttResult);
                }
                else if (!isNeedToOpenAttendance && !isAttendanceInCache)
                {
                    PluginContext.Log.Error("[TimeControlService:OpenOrCloseAttendance] Attendance for employee " + user.Name + " alredy closed!");
                    NotificationService.Instance.TimeControlNotification(AttendanceRequestStatus.AlredyClosed, user.Name);
                }
                // result starts false, so the already-closed branch is reported as FailedToSend.
                type = result ? type : BiometricEventType.FailedToSend;
                BiometricApiClient.Instance.SendEvent(biometricEvent, type);
            }
            catch (Exception ex)
            {
                BiometricApiClient.Instance.SendEvent(biometricEvent, BiometricEventType.FailedToSend);
                PluginContext.Log.Error($"[TimeControlService:OpenOrCloseAttendance] Error: {ex}");
                SentryProvider.Capture(ex);
                NotificationService.Instance.TimeControlNotification(AttendanceRequestStatus.UnknownError, user.Name);
            }
        }

        /// <summary>
        /// For an open, DateFrom and DateTo are both the event time. For a close, it reuses the
        /// cached attendance's Id and start, sets the end to the event time, and without a cached
        /// attendance collapses to a zero-length interval at the event time.
        /// </summary>
        private IikoAttendance PrepareAttendance(BiometricEventDTO biometricEvent, IikoAttendance attendanceFromCache = null)
        {
            IikoAttendance attendance = new IikoAttendance();
            attendance.EmployeeId = biometricEvent.Employee.ExtId.ToString();
            attendance.Comment = biometricEvent.IsOpenAction ? "Opened with Biometric" : "Closed with Biometric";
            attendance.DepartmentId = GetDepartmentIdForAttendance(biometricEvent.Employee);
            if (biometricEvent.IsOpenAction)
            {
                attendance.DateFrom = biometricEvent.DateTime;
                attendance.DateTo = attendance.DateFrom;
            }
            else
            {
                if(attendanceFromCache != null)
                    attendance.Id = attendanceFromCache.Id;
                attendance.DateTo = biometricEvent.DateTime;
                attendance.DateFrom = attendanceFromCache == null ? attendance.DateTo : attendanceFromCache.DateFrom;
                // Caps the length when the role mode limits duration and the limit is non-zero.
                // For example, a start at 08:00, a close at 20:00 and a limit of 8 give a DateTo
                // of 16:00.
                if(biometricEvent.RoleMode != null && biometricEvent.RoleMode.LimitAttendanceDuration && biometricEvent.RoleMode.MaxAttendanceDuration != 0 && attendance.DateTo > attendance.DateFrom + TimeSpan.FromHours(biometricEvent.RoleMode.MaxAttendanceDuration))
                {
                    attendance.DateTo = attendance.DateFrom + TimeSpan.FromHours(biometricEvent.RoleMode.MaxAttendanceDuration);
                }
            }
            return attendance;
        }

        /// <summary>
        /// Returns the employee's preferred department from iiko RMS when one is set; otherwise it
        /// returns the host restaurant's department.
        /// </summary>
        private string GetDepartmentIdForAttendance(Employee employee)
        {
            string defaultDepartment = PluginContext.Operations.GetHostRestaurant().DepartmentId.ToString();
            string preferredDepartment = defaultDepartment;
            try
            {
                var departments = IikoApiClient.Instance.GetDepartments();
                var employees = IikoApiClient.Instance.GetEmployees();
                // RMS employees are matched on the biometric employee's ExtId compared as a
                // string.
                var employeFromRms = employees.Employees.Employee.FirstOrDefault(emp => emp.Id == employee.ExtId.ToString());
                if(employeFromRms != null && employeFromRms.PreferredDepartmentCode != null)
                {
                    // If no department has the preferred code, the null result makes the next line
                    // throw, and the catch falls back to the default department.
                    var preferredDepartmentFromRms = departments.CorporateItemDto.FirstOrDefault(dep => dep.Code.ToString() == employeFromRms.PreferredDepartmentCode);
                    preferredDepartment = preferredDepartmentFromRms.Id;
                    PluginContext.Log.Info("[TimeControlService:GetDepartmentIdForAttendance] Default department id collected: " + preferredDepartment);
                }
                else
                {
                    preferredDepartment = defaultDepartment;
                    PluginContext.Log.Info("[TimeControlService:GetDepartmentIdForAttendance] No default department specified, using current department...");
                }
            } 
            catch (Exception)
            {
                preferredDepartment = defaultDepartment;
                PluginContext.Log.Warn("[TimeControlService:GetDepartmentIdForAttendance] Failed to get employee default depatment, using current department...");
            }
            return preferredDepartment;
        }

        /// <summary>
        /// Updates the cache only on success: a successful open stores the attendance with the flag
        /// true, and a successful close removes the user's entry. Every outcome shows a
        /// notification. Exceptions are logged and not rethrown, so the caller still reports the
        /// event.
        /// </summary>
        private void ProcessAttendanceRequestResult(bool result, bool isOpenAction, IUser user, IikoAttendance attendance)
        {
            try
            {
                if (isOpenAction && result)
                {
                    PluginContext.Log.Info("[TimeControlService:ProcessAttendanceRequestResult] Attendance was opened for employee " + user.Name);
                    AttendanceCache.Instance.Cache.AddOrUpdate(user.Id, new Tuple<IikoAttendance, bool>(attendance, result));
                    PluginContext.Log.Info("[TimeControlService:ProcessAttendanceRequestResult] Attendance added in cache");
                    NotificationService.Instance.TimeControlNotification(AttendanceRequestStatus.Opened, user.Name, attendance.DateFrom.ToString());
                }
                else if (isOpenAction && !result)
                {
                    PluginContext.Log.Error("[TimeControlService:ProcessAttendanceRequestResult] Attendance was not opened for user " + user.Name);
                    NotificationService.Instance.TimeControlNotification(AttendanceRequestStatus.NotOpened, user.Name, attendance.DateFrom.ToString());
                }
                else if (!isOpenAction && result)
                {
                    PluginContext.Log.Info("[TimeControlService:ProcessAttendanceRequestResult] Attendance was closed for employee " + user.Name);
                    AttendanceCache.Instance.Cache.Delete(user.Id);
                    PluginContext.Log.Info("[TimeControlService:ProcessAttendanceRequestResult] Attendance removed from cache");
                    NotificationService.Instance.TimeControlNotification(AttendanceRequestStatus.Closed, user.Name, attendance.DateFrom.ToString());
                }
                else if (!isOpenAction && !result)
                {
                    PluginContext.Log.Error("[TimeControlService:ProcessAttendanceRequestResult] Attendance was not closed for user " + user.Name);
                    NotificationService.Instance.TimeControlNotification(AttendanceRequestStatus.NotClosed, user.Name, attendance.DateFrom.ToString());
                }
            } 
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[TimeControlService:ProcessAttendanceRequestResult] Error: {ex}");
            }
        }

        public void Dispose()
        {
            // Holds no resources; disposal only logs.
            PluginContext.Log.Info("[TimeControlService] Disposed");
        }
    }
}
