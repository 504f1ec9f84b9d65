/*
 * Starts the GetID plugin inside iikoOffice and tears it down again. The constructor keeps a fixed
 * order: it hooks global exception logging, creates the shared static services, works out which
 * departments the current user may see, loads settings, starts the attendance-duration service
 * and, if a terminal was saved, a scanner worker whose card events feed TimeControlService, and
 * only then builds the tab pages. Other code reads the public static fields; for example,
 * UserHelper filters employees by IsAllDepartments and UserDepartments. Dispose undoes the
 * startup: it unhooks the handlers, cancels the shared token and disposes the worker, the services
 * and the attendance cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Cache;
using LormeDor.iiko.Back.Plugins.Biometric.Controllers;
using LormeDor.iiko.Back.Plugins.Biometric.Employees;
using LormeDor.iiko.Back.Plugins.Biometric.Mods;
using LormeDor.iiko.Back.Plugins.Biometric.Services;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using LormeDor.iiko.Back.Plugins.Biometric.TimeControl;
using Newtonsoft.Json;
using Resto.BackApi;
using Resto.BackApi.Core;
using Resto.Data;
using Resto.Framework.Data;

namespace LormeDor.iiko.Back.Plugins.Biometric
{
    /// <summary>
    /// Плагин GetID для iikoOffice: создаёт сервисы, запускает сохранённый терминал учёта времени и отдаёт вкладки
    /// </summary>
    public class BiometricPlugin : IBackPlugin
    {
        public static readonly License ModuleId = (License)36029602;
        /// <summary>
        /// These shared instances are assigned in the constructor and released in Dispose, where
        /// the token source is cancelled. ScanerWorker stays null when no saved terminal could be
        /// started.
        /// </summary>
        public static NotificationService NotificationService;
        public static CancellationTokenSource CancelTokenSource;
        public static TimeControlService TimeControlService;
        public static LimitAttendanceDurationService LimitAttendanceDurationService;
        public static ScanerWorker ScanerWorker;

        /// <summary>
        /// Пользователю iikoOffice доступны все подразделения
        /// </summary>
        public static bool IsAllDepartments;

        /// <summary>
        /// Подразделения, доступные пользователю iikoOffice
        /// </summary>
        public static List<Guid> UserDepartments = new List<Guid>();

        private readonly List<PluginTabPageBase> _tabPages;

        public BiometricPlugin()
        {
            NLogger.Log.Info($"[BiometricPlugin] Starting version {Assembly.GetExecutingAssembly().GetName().Version}");

            // Hooked before the services start, so exceptions nobody caught and exceptions of
            // faulted tasks nobody observed get logged and captured. Dispose removes both
            // handlers.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            CancelTokenSource = new CancellationTokenSource();
            NotificationService = new NotificationService();
            LoadUserDepartments();

            // Must run before the services below, because StartSavedScanerWorker builds its API
            // client from SettingsLoader values.
            SettingsLoader.Instance.LoadSettings();

            // Created before StartSavedScanerWorker, which subscribes this instance's OnCardRolled
            // to the worker.
            TimeControlService = new TimeControlService();
            LimitAttendanceDurationService = new LimitAttendanceDurationService();
            LimitAttendanceDurationService.Start();
            StartSavedScanerWorker();

            _tabPages = new List<PluginTabPageBase>
            {
                new EmployeesTabPage(),
                new ControllersTabPage(),
                new ModsTabPage(),
                new MonitoringTabPage(),
                new TimeControlTabPage(),
                new CoreSettingsTabPage(),
            };

            NLogger.Log.Info("[BiometricPlugin] Started");
        }

        public IEnumerable<PluginTabPageBase> GetTabPages()
        {
            return _tabPages;
        }

        /// <summary>
        /// A user who isn't found by login name, is an administrator or has no assigned departments
        /// sees all non-deleted departments. Otherwise the assigned ids are intersected with the
        /// non-deleted ones: assigned {A, B, C} with C deleted gives {A, B}. If every assigned
        /// department is deleted, the list is empty and IsAllDepartments stays false.
        /// </summary>
        private static void LoadUserDepartments()
        {
            var departments = EntityManager.INSTANCE.GetAll<DepartmentEntity>().Where(d => !d.Deleted).Select(d => d.Id).ToList();
            var user = EntityManager.INSTANCE.GetAll<User>().FirstOrDefault(u => u.LoginName == User.GetCurrentLogin());

            IsAllDepartments = user == null || user.IsAdministrator || user.AssignedToDepartments.Count == 0;
            UserDepartments = IsAllDepartments
                ? departments
                : user.AssignedToDepartments.Select(d => d.Id).Where(departments.Contains).ToList();

            NLogger.Log.Info($"[BiometricPlugin:LoadUserDepartments] User {user?.LoginName} sees {(IsAllDepartments ? "all" : UserDepartments.Count.ToString())} departments");
        }

        /// <summary>
        /// Запускает учёт времени по терминалу, выбранному на вкладке учёта времени (SettingsTimeControlCache)
        /// </summary>
        private static void StartSavedScanerWorker()
        {
            // Only the first saved entry is used. With no entry, or an empty one, no worker is
            // created.
            var setting = SettingsTimeControlCache.Instance.Cache.List.FirstOrDefault();
            if (string.IsNullOrEmpty(setting))
                return;

            // Any failure below is logged and swallowed, so the plugin still starts without a
            // worker. Examples are a missing organization or org unit, where First throws, or a
            // failed request.
            try
            {
                var apiClient = new ApiClient(SettingsLoader.Instance.ServerAddress, SettingsLoader.Instance.Timeout,
                    SettingsLoader.Instance.Login, SettingsLoader.Instance.Pas);
                var organization = apiClient.GetOrganization().First(o => o.ExtId == SettingsLoader.Instance.GuidOrg);
                var orgUnit = apiClient.GetOrgUnit().First(u => u.Org == organization.Id);
                // The terminal title is the part before the last ';', so "Entrance;1" gives
                // "Entrance". An entry without ';' makes Substring throw, which lands in the
                // catch.
                var title = setting.Substring(0, setting.LastIndexOf(';'));
                // A controller matches only if it belongs to the organization's first org unit, is
                // a terminal and has exactly this title.
                var controller = apiClient.GetControllers().FirstOrDefault(c =>
                    c.OrgUnit == orgUnit.Id && c.ControllerModel == ControllerModelEnum.Terminal && c.Title == title);

                if (controller == null)
                {
                    NLogger.Log.Error($"[BiometricPlugin:StartSavedScanerWorker] Saved controller {setting} not found on biometric server");
                    return;
                }

                var connection = JsonConvert.DeserializeObject<HikvisonControllerConnectionProperties>(Convert.ToString(controller.ConnectionProperties));
                ScanerWorker = new ScanerWorker(connection);
                ScanerWorker.CardRolled += TimeControlService.OnCardRolled;
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[BiometricPlugin:StartSavedScanerWorker] Error: {ex}");
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            NLogger.Log.Error($"[BiometricPlugin] Unhandled exception in app domain: {e.ExceptionObject}");
            SentryProvider.Capture((Exception)e.ExceptionObject);
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            NLogger.Log.Error($"[BiometricPlugin] Unobserved exception in task scheduler: {e.Exception}");
            SentryProvider.Capture(e.Exception);
        }

        public void Dispose()
        {
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;

            CancelTokenSource.Cancel();

            // Unsubscribes before disposing, so no further card events reach TimeControlService,
            // then clears the field. The null check covers startups that created no worker.
            if (ScanerWorker != null)
            {
                ScanerWorker.CardRolled -= TimeControlService.OnCardRolled;
                ScanerWorker.Dispose();
                ScanerWorker = null;
            }

            TimeControlService.Dispose();
            LimitAttendanceDurationService.Dispose();
            NotificationService.Dispose();
            AttendanceCache.Instance.Dispose();

            NLogger.Log.Info("[BiometricPlugin] Disposed");
        }
    }
}
