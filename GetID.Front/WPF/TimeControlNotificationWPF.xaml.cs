/*
 * Shows a timed notice for the result of an attendance request: the status picks the message text
 * and the background colour, and the title and time come from the caller. A DispatcherTimer on the
 * application dispatcher counts down once a second from the TimeOutTimeControl setting. It shows
 * the remaining seconds next to the Scan text and closes the window when the count reaches zero.
 */
using LormeDor.iiko.Front.Biometric.Properties;
using LormeDor.iiko.Front.Biometric.Services;
using Resto.Front.Api;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace LormeDor.iiko.Front.Biometric.WPF
{
    /// <summary>
    /// Логика взаимодействия для TimeControlNotificationWPF.xaml
    /// </summary>
    public partial class TimeControlNotificationWPF : Window
    {
        private DispatcherTimer _dispatcherTimer;

        public TimeControlNotificationWPF(string title, string notificationTime, AttendanceRequestStatus status)
        {
            PluginContext.Log.Info("[TimeControlNotificationWPF] Initializing WPF");
            InitializeComponent();

            // White is the fallback for any status not listed in the switch; only Opened (green)
            // and Closed (red) change it.
            Color statusColor = Colors.White;

            switch (status)
            {
                case AttendanceRequestStatus.Opened:
                    Message.Text = Properties.Resources.AttendanceOpen;
                    statusColor = Colors.LimeGreen;
                    break;
                case AttendanceRequestStatus.Closed:
                    Message.Text = Properties.Resources.AttendanceClose;
                    statusColor = Colors.Red;
                    break;
                case AttendanceRequestStatus.AlredyOpened:
                    Message.Text = Properties.Resources.AttendanceAlreadyOpen;
                    statusColor = Colors.White;
                    break;
                case AttendanceRequestStatus.AlredyClosed:
                    Message.Text = Properties.Resources.AttendanceAlreadyClose;
                    statusColor = Colors.White;
                    break;
                // The three failure statuses share one message.
                case AttendanceRequestStatus.NotOpened:
                    Message.Text = Properties.Resources.CouldnotSendAttendence;
                    statusColor = Colors.White;
                    break;
                case AttendanceRequestStatus.NotClosed:
                    Message.Text = Properties.Resources.CouldnotSendAttendence;
                    statusColor = Colors.White;
                    break;
                case AttendanceRequestStatus.UnknownError:
                    Message.Text = Properties.Resources.CouldnotSendAttendence;
                    statusColor = Colors.White;
                    break;
            }

            Title.Content = title;
            Time.Content = notificationTime;
            AdditionalMessage.Content = Properties.Resources.Scan;

            MainBorder.Background = new SolidColorBrush(statusColor);

            // Countdown length in seconds, taken from the plugin settings.
            var remainingTime = TimeSpan.FromSeconds(Properties.Settings.Default.TimeOutTimeControl);

            // The first tick comes one second after Start, so the window stays open about one
            // second longer than the setting. With 3 it shows 03, 02 and 01, then 00, and closes
            // on the fourth tick.
            _dispatcherTimer = new DispatcherTimer(
               TimeSpan.FromSeconds(1),
               DispatcherPriority.Normal,
               (sender, e) =>
               {
                   // The "ss" format prints the seconds component of the TimeSpan as two digits.
                   AdditionalMessage.Content = Properties.Resources.Scan + ' ' + remainingTime.ToString(@"ss");
                   if (remainingTime == TimeSpan.Zero)
                   {
                       // The timer is stopped before Close so no further ticks run.
                       _dispatcherTimer.Stop();
                       Close();
                       PluginContext.Log.Info("[TimeControlNotificationWPF] WPF closed");
                   }
                   // Decremented after the zero check, so each tick shows the value from before
                   // its own decrement.
                   remainingTime = remainingTime.Add(TimeSpan.FromSeconds(-1));
               },
               Application.Current.Dispatcher);

            _dispatcherTimer.Start();
        }
    }
}
