/*
 * Shows a notification window with a title, a message and an extra line on an orange-red
 * background, and closes itself after a countdown.
 */
using LormeDor.Front.UI;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Resto.Front.Api;

namespace LormeDor.iiko.Front.Biometric.WPF
{
    /// <summary>
    /// Interaction logic for NotificationWPF.xaml
    /// </summary>
    public partial class NotificationWPF : Window
    {
        private DispatcherTimer _dispatcherTimer;

        public NotificationWPF(string title, string message, string additionalMessage)
        {
            PluginContext.Log.Info($"[TimeControlNotificationWPF] Initializing WPF");
            this.InitializeComponent();
            
            Title.Content = title;
            Message.Text = message;
            AdditionalMessage.Content = additionalMessage;

            MainBorder.Background = new SolidColorBrush(Colors.OrangeRed);

            // The countdown starts at 10 seconds and the timer ticks each second. The zero check
            // runs before the decrement, so ticks 1 to 10 count down to zero and the eleventh tick
            // closes the window, about 11 seconds after start.
            TimeSpan time = TimeSpan.FromSeconds(10);

            _dispatcherTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (sender, e) =>
            {
                if (time == TimeSpan.Zero)
                {
                    _dispatcherTimer.Stop();
                    Close();
                    PluginContext.Log.Info($"[TimeControlNotificationWPF] WPF closed");
                }
                time = time.Add(TimeSpan.FromSeconds(-1));
            }, Application.Current.Dispatcher);
            
            _dispatcherTimer.Start();
        }
    }
}
