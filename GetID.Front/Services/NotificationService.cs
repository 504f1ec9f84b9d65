/*
 * Shows the cashier the outcome of attendance requests and unrecognized fingerprints.
 * UseWpfNotifications, read on each call, chooses between WPF windows and iikoFront messages. One
 * instance is created with the type and shared through Instance. Each public method logs the event
 * first, and any exception it catches is logged rather than thrown.
 */
using System;
using LormeDor.Front.UI;
using LormeDor.iiko.Front.Biometric.Properties;
using LormeDor.iiko.Front.Biometric.WPF;
using Resto.Front.Api;

namespace LormeDor.iiko.Front.Biometric.Services
{
    /// <summary>
    /// Уведомления кассиру: окна WPF (UseWpfNotifications) или сообщения iikoFront
    /// </summary>
    public class NotificationService : IDisposable
    {
        /// <summary>
        /// Created once, when the class is first used. The private constructor keeps it the only
        /// instance.
        /// </summary>
        private static readonly NotificationService _instance = new NotificationService();

        public static NotificationService Instance => _instance;

        private NotificationService()
        {
            PluginContext.Log.Info($"[NotificationService] Started, WPF notifications: {Properties.Settings.Default.UseWpfNotifications}");
        }

        public void TimeControlNotification(AttendanceRequestStatus status, string userName, string time = null)
        {
            try
            {
                PluginContext.Log.Info($"[NotificationService:TimeControlNotification] {status} for {userName} {time}");
                if (Properties.Settings.Default.UseWpfNotifications)
                {
                    // Window creation is passed to UiDispatcher.DispatcherCallback, and the method
                    // returns without taking the iikoFront message path.
                    UiDispatcher.DispatcherCallback(() =>
                    {
                        var wpf = new TimeControlNotificationWPF(userName, time, status);
                        wpf.Show();
                    });
                    return;
                }

                // TrimEnd drops the trailing space left when time is null or empty, so the message
                // ends with the status text.
                var message = $"{userName}: {GetStatusText(status)} {time}".TrimEnd();
                // Severity follows the status. Opened and Closed are notifications that disappear
                // after TimeOutTimeControl seconds. The two Alredy statuses are warnings.
                // NotOpened, NotClosed and UnknownError are errors.
                switch (status)
                {
                    case AttendanceRequestStatus.Opened:
                    case AttendanceRequestStatus.Closed:
                        PluginContext.Operations.AddNotificationMessage(message, Resources.ProductName, TimeSpan.FromSeconds(Properties.Settings.Default.TimeOutTimeControl));
                        break;
                    case AttendanceRequestStatus.AlredyOpened:
                    case AttendanceRequestStatus.AlredyClosed:
                        PluginContext.Operations.AddWarningMessage(message, Resources.ProductName);
                        break;
                    default:
                        PluginContext.Operations.AddErrorMessage(message, Resources.ProductName);
                        break;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[NotificationService:TimeControlNotification] Error: {ex}");
            }
        }

        public void FingerprintNotRecognizedNotification()
        {
            try
            {
                PluginContext.Log.Info("[NotificationService:FingerprintNotRecognizedNotification] Fingerprint not recognized");
                if (Properties.Settings.Default.UseWpfNotifications)
                {
                    UiDispatcher.DispatcherCallback(() =>
                    {
                        var wpf = new NotificationWPF(Resources.ProductName, Resources.NotRecognized, Resources.TryAgain);
                        wpf.Show();
                    });
                    return;
                }

                // Joins the two resources that the WPF window shows as separate texts into one
                // line.
                PluginContext.Operations.AddWarningMessage($"{Resources.NotRecognized}. {Resources.TryAgain}", Resources.ProductName);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[NotificationService:FingerprintNotRecognizedNotification] Error: {ex}");
            }
        }

        /// <summary>
        /// NotOpened, NotClosed and UnknownError fall to the default and share the
        /// CouldnotSendAttendence text.
        /// </summary>
        private static string GetStatusText(AttendanceRequestStatus status)
        {
            switch (status)
            {
                case AttendanceRequestStatus.Opened:
                    return Resources.AttendanceOpen;
                case AttendanceRequestStatus.Closed:
                    return Resources.AttendanceClose;
                case AttendanceRequestStatus.AlredyOpened:
                    return Resources.AttendanceAlreadyOpen;
                case AttendanceRequestStatus.AlredyClosed:
                    return Resources.AttendanceAlreadyClose;
                default:
                    return Resources.CouldnotSendAttendence;
            }
        }

        public void Dispose()
        {
            PluginContext.Log.Info("[NotificationService] Disposed");
        }
    }
}
