/*
 * Entry point the host front application creates for the plugin. Its constructor sets the UI
 * culture, hooks global exception reporting, validates the config, builds the shared services into
 * static fields, adds menu buttons according to the enabled modes, and then starts a device
 * synchronization. Every service, singleton and button registration is collected in one list that
 * Dispose walks. The menu handlers gate the registration and attendance screens behind a user role
 * named ACS and open WPF windows. Unhandled and unobserved exceptions are tagged with host
 * restaurant and terminal group data and sent to Sentry.
 */
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Front.Biometric.Cache;
using LormeDor.iiko.Front.Biometric.Services;
using LormeDor.iiko.Front.Biometric.WebApiClient;
using LormeDor.iiko.Front.Biometric.WPF;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using LormeDor.Biometric.ApiClient;
using LormeDor.Front.UI;
using Resto.Front.Api.UI;
using static LormeDor.iiko.Front.Biometric.Properties.Resources;
using License = LormeDor.Biometric.ApiClient.Models.License;
using LormeDor.iiko.Front.Biometric.Helpers;
using System.Collections.Generic;
using static Resto.Front.Api.PluginContext;
using System.Windows;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace LormeDor.iiko.Front.Biometric
{
    [PluginLicenseModuleId(36050118)]
    public class BiometricPlugin : IFrontPlugin, IDisposable
    {
        /// <summary>
        /// Same number as the PluginLicenseModuleId attribute, exposed as a License value.
        /// </summary>
        public static readonly License CurrentModuleId = (License)36050118;
        public static readonly List<License> FaceModuleIds = new List<License>() { (License)36050118, (License)21016318 };
        public static readonly List<License> DeviceModuleIds = new List<License>() { (License)21016318, (License)36029701, (License)36050118 };
        /// <summary>
        /// Static so other classes can reach these services; they are assigned once in the
        /// constructor and are null before it runs.
        /// </summary>
        public static DataCacheProvider CacheProvider;
        public static ControllerManagementService ControllerManagementService;
        public static SynchronizationService SynchronizationService;
        public static FrontAuthSevice FrontAuthService;
        public static TimeControlService TimeControlService;
        public static LimitAttendanceDurationService LimitAttendanceDurationService;
        /// <summary>
        /// Built during type initialization, so an invalid address in settings fails before the
        /// constructor body runs.
        /// </summary>
        public static Uri ServerAddress = new Uri(Properties.Settings.Default.BiometricServerAddress);
        /// <summary>
        /// Disposed in insertion order by Dispose.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        public BiometricPlugin()
        {
            // Set before anything else so that resource strings used in later messages follow the
            // terminal's culture.
            Properties.Resources.Culture = PluginContext.Operations.GetHostTerminalSettings().Culture;
            Log.Info($"[BiometricPlugin] Current Culture {Properties.Resources.Culture}");

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            try
            {
                // Extended logging is on only when the variable parses as boolean true. An unset
                // variable gives false, and text that is not a boolean throws and is ignored by
                // the empty catch.
                if (Convert.ToBoolean(Environment.GetEnvironmentVariable("ENABLE_EXTENDED_BIOMETRIC_LOGGING")))
                    ApiClient.MessageNotify += ApiClientLogger;
            }
            catch (Exception) { }

            // Runs before any service exists; if it throws, the constructor fails and nothing
            // below is created or registered.
            ConfigValidator.Validate();

            CacheProvider = new DataCacheProvider();
            FrontAuthService = new FrontAuthSevice();
            TimeControlService = new TimeControlService();
            ControllerManagementService = new ControllerManagementService(CacheProvider);
            SynchronizationService = new SynchronizationService();
            LimitAttendanceDurationService = new LimitAttendanceDurationService(CacheProvider);
            _subscriptions.Add(NotificationService.Instance);
            _subscriptions.Add(AttendanceCache.Instance);
            _subscriptions.Add(IikoApiClient.Instance);
            // First access to Instance builds the biometric client, which contacts the server to
            // resolve the organization id.
            _subscriptions.Add(BiometricApiClient.Instance);
            _subscriptions.Add(CacheProvider);
            _subscriptions.Add(FrontAuthService);
            _subscriptions.Add(TimeControlService);
            _subscriptions.Add(ControllerManagementService);
            _subscriptions.Add(SynchronizationService);
            _subscriptions.Add(LimitAttendanceDurationService);

            // The attendance menu button and the attendance cache updater are added only when some
            // time-control mode is on.
            if (Properties.Settings.Default.TimeControl || Properties.Settings.Default.MultiControl || Properties.Settings.Default.FaceScannerTimeControl)
            {
                _subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(CloseOpenAttendance, OpenAttendanceEmployees));
                _subscriptions.Add(AttendanceCacheUpdateService.Instance);
            }

            // The registration button and the fingerprint device diagnostics apply only to these
            // modes; the Dll and ComProcessor results are only logged.
            if (Properties.Settings.Default.FingerMain || Properties.Settings.Default.TimeControl || Properties.Settings.Default.MultiControl)
            {
                _subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(RegEmp, UiRegEmployees));
                Log.Info($"[BiometricPlugin] System type: {OSHelper.Check()}");
                var dll = new Dll();
                Log.Info($"[BiometricPlugin] dll: {dll.CheckZKOnline()}, {dll.CheckZKOnline_ocx()}, {dll.CheckZKFPEngX_Control()}, {dll.CheckZKOnline_key()}");
                var comProcessor = new ComProcessor();
                Log.Info($"[BiometricPlugin] IsComExist: {comProcessor.IsComObjectsExist}");
                Log.Info($"[BiometricPlugin] IsZKObjects: {comProcessor.IsZKObjects()}");
            }

            

            // The synchronization button is always added, whatever modes are enabled.
            _subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(SyncDevices, StartSynchronization));

            Log.Info($"[BiometricPlugin] {PluginVers} {Assembly.GetExecutingAssembly().GetName().Version} {Started}");

            PluginContext.Operations.AddNotificationMessage(
                $"{PluginVers} {Assembly.GetExecutingAssembly().GetName().Version} {Started}",
                ProductName,
                TimeSpan.FromSeconds(60));

            // Also started on every press of the synchronization button.
            SynchronizationService.StartSynchronization();
        }

        private void OpenAttendanceEmployees((IViewManager, IReceiptPrinter) obj)
        {
            var user = Operations.GetCurrentUser();
            var roles = Operations.GetUserRoles(user);

            // The role name must equal ACS exactly; users without it get a warning and no window.
            if (!roles.Any(r => r.Name == "ACS"))
            {
                Log.Warn($"[BiometricPlugin:OpenAttendanceEmployees] User {user.Name} doesn`t have ACS role. Operation not allowed!");
                Operations.AddWarningMessage(ErrorRole, ProductName);
                return;
            }
            // Closed attendance is refreshed in the cache before the window listing open
            // attendance is shown.
            AttendanceCacheUpdateService.Instance.UpdateClosedAttendanceInCache();
            // This window is shown without blocking, unlike the registration dialog below, which
            // uses ShowDialog.
            UiDispatcher.DispatcherCallback(
                () =>
                {
                    var wpf = new OpenedAttendanceWPF();
                    wpf.Show();
                });
        }

        private void UiRegEmployees((IViewManager, IReceiptPrinter) obj)
        {
            var user = Operations.GetCurrentUser();
            var roles = Operations.GetUserRoles(user);

            if (!roles.Any(r => r.Name == "ACS"))
            {
                Log.Warn($"[BiometricPlugin:UiRegEmployees] User {user.Name} doesn`t have ACS role. Registration not allowed!");
                Operations.AddWarningMessage(ErrorRole, ProductName);
                return;
            }

            UiDispatcher.DispatcherCallback(
                () =>
                    {
                        var wpf = new SearchUserWPF(obj.Item1);
                        wpf.ShowDialog();
                    });
        }

        /// <summary>
        /// Handler for the synchronization menu button; it runs the same start as the constructor's
        /// last step.
        /// </summary>
        private void StartSynchronization((IViewManager, IReceiptPrinter) obj)
        {
            SynchronizationService.StartSynchronization();
        }

        private static void ApiClientLogger(string logMessage, LogMessageType logMessageType)
        {
            // Only Commom and Error are forwarded; any other message type is dropped.
            switch (logMessageType)
            {
                case LogMessageType.Commom:
                    Log.Info(logMessage);
                    break;
                case LogMessageType.Error:
                    Log.Error(logMessage);
                    break;
            }
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Error("Unobserver exception in task scheduler", e.Exception);
            // Host context is attached through Exception.Data before capture; the first capture
            // also triggers SentryProvider's one-time setup.
            e.Exception.Data.Add("CompanyName", PluginContext.Operations.GetHostRestaurant().CompanyName);
            e.Exception.Data.Add("TerminalsGroupName", PluginContext.Operations.GetHostTerminalsGroup().Name);
            e.Exception.Data.Add("TerminalsGroupID", PluginContext.Operations.GetHostTerminalsGroup().Id);
            e.Exception.Data.Add("ExceptionType", "TaskScheduler_UnobservedTaskException");
            SentryProvider.Capture(e.Exception);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is cast to Exception, and the same four Data entries are added as
            // for task exceptions.
            Log.Error("Unhandled exception in app domain", (Exception)e.ExceptionObject);
            ((Exception)e.ExceptionObject).Data.Add("CompanyName", PluginContext.Operations.GetHostRestaurant().CompanyName);
            ((Exception)e.ExceptionObject).Data.Add("TerminalsGroupName", PluginContext.Operations.GetHostTerminalsGroup().Name);
            ((Exception)e.ExceptionObject).Data.Add("TerminalsGroupID", PluginContext.Operations.GetHostTerminalsGroup().Id);
            ((Exception)e.ExceptionObject).Data.Add("ExceptionType", "CurrentDomain_UnhandledException");
            SentryProvider.Capture((Exception)e.ExceptionObject);
        }

        public void Dispose()
        {
            // Disposes in registration order; an exception from one entry stops the loop, so later
            // entries are not disposed.
            foreach (var disposable in _subscriptions)
            {
                disposable.Dispose();
            }
        }
    }
}
