/*
 * Logs each message and shows it in a small top-most window in the bottom-right corner of the
 * primary screen, which closes itself after 10 seconds. Windows are created by posting to the
 * synchronization context captured at construction, so Notify can be called from any thread.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using Timer = System.Windows.Forms.Timer;

namespace LormeDor.iiko.Back.Plugins.Biometric.Services
{
    /// <summary>
    /// Уведомления плагина в iikoOffice: запись в лог и всплывающее окно в углу экрана, закрывающееся через 10 секунд
    /// </summary>
    public class NotificationService : IDisposable
    {
        private readonly SynchronizationContext _uiContext;

        /// <summary>
        /// If the constructing thread has no Windows Forms context, _uiContext is null and messages
        /// are only logged.
        /// </summary>
        public NotificationService()
        {
            // окна показываются в UI-потоке iikoOffice, в котором создан плагин
            _uiContext = SynchronizationContext.Current as WindowsFormsSynchronizationContext;
        }

        public void Notify(string message)
        {
            NLogger.Log.Info($"[NotificationService:Notify] {message}");

            // Post queues Show and returns without waiting for the window.
            _uiContext?.Post(state => Show(message), null);
        }

        private static void Show(string message)
        {
            try
            {
                var area = Screen.PrimaryScreen.WorkingArea;
                var form = new Form
                {
                    Text = Resources.ProductName,
                    FormBorderStyle = FormBorderStyle.FixedToolWindow,
                    StartPosition = FormStartPosition.Manual,
                    ShowInTaskbar = false,
                    TopMost = true,
                    Size = new Size(320, 110)
                };
                // Places the window 10 pixels in from the working area's bottom-right corner; for
                // a working area ending at 1920×1040 it lands at (1590, 920).
                form.Location = new Point(area.Right - form.Width - 10, area.Bottom - form.Height - 10);
                form.Controls.Add(new Label { Text = message, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });

                // A Windows Forms timer ticks on the UI thread, so its handler can close the form
                // directly.
                var timer = new Timer { Interval = 10000 };
                timer.Tick += (s, e) => form.Close();
                // Disposing the timer on FormClosed also stops it when the user closes the window
                // early.
                form.FormClosed += (s, e) => timer.Dispose();

                form.Show();
                timer.Start();
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[NotificationService:Show] Error: {ex}");
            }
        }

        public void Dispose()
        {
            NLogger.Log.Info("[NotificationService] Disposed");
        }
    }
}
