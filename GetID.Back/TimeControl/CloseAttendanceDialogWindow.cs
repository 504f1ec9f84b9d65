/*
 * Asks whether to close one user's open attendance and, on Yes, closes it in iiko with the current
 * time as its end. The attendance is taken from the local attendance cache and removed from it
 * once iiko confirms the close. Failures are logged and reported in a message box, and the window
 * closes in every case.
 */
using System;
using System.Windows.Forms;
using LormeDor.Biometric.External.ExternalModels;
using LormeDor.iiko.Back.Plugins.Biometric.Cache;
using LormeDor.iiko.Back.Plugins.Biometric.iikoApi;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using Resto.Data;

namespace LormeDor.iiko.Back.Plugins.Biometric.TimeControl
{
    /// <summary>
    /// Forced closing of an opened attendance from the opened attendances list
    /// </summary>
    public class CloseAttendanceDialogWindow : Form
    {
        private readonly User _user;
        private Label Message;
        private Button Yes;
        private Button No;

        public CloseAttendanceDialogWindow(User user, object openTime)
        {
            _user = user;
            // The interpolation formats openTime through its ToString, so any object can be
            // passed.
            InitializeComponent($"{Resources.CloseAttendance}: {user.NameLocal} ({openTime})?");
        }

        private void InitializeComponent(string message)
        {
            this.Message = new System.Windows.Forms.Label();
            this.Yes = new System.Windows.Forms.Button();
            this.No = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // Message
            // 
            this.Message.AutoSize = true;
            this.Message.Location = new System.Drawing.Point(12, 12);
            this.Message.Name = "Message";
            this.Message.Text = message;
            // 
            // Yes
            // 
            this.Yes.Location = new System.Drawing.Point(28, 50);
            this.Yes.Name = "Yes";
            this.Yes.Size = new System.Drawing.Size(75, 23);
            this.Yes.Text = Resources.Yes;
            this.Yes.UseVisualStyleBackColor = true;
            this.Yes.Click += new System.EventHandler(this.CloseAttendance);
            // 
            // No
            // 
            this.No.Location = new System.Drawing.Point(191, 50);
            this.No.Name = "No";
            this.No.Size = new System.Drawing.Size(75, 23);
            this.No.Text = Resources.No;
            this.No.UseVisualStyleBackColor = true;
            this.No.Click += (s, e) => this.Close();
            // 
            // CloseAttendanceDialogWindow
            // 
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(331, 90);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.Controls.Add(this.Message);
            this.Controls.Add(this.Yes);
            this.Controls.Add(this.No);
            this.Name = "CloseAttendanceDialogWindow";
            this.Text = Resources.ProductName;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// The finally closes the window even after the early return when the user has no cached
        /// attendance.
        /// </summary>
        private void CloseAttendance(object sender, EventArgs e)
        {
            try
            {
                if (!AttendanceCache.Instance.Cache.TryGetById(_user.Id, out Tuple<IikoAttendance, bool> attendance))
                {
                    NLogger.Log.Warn($"[CloseAttendanceDialogWindow:CloseAttendance] No opened attendance for user {_user.NameLocal}");
                    return;
                }

                var iikoAttendance = attendance.Item1;
                iikoAttendance.DateTo = DateTime.Now;

                NLogger.Log.Info($"[CloseAttendanceDialogWindow:CloseAttendance] Trying to close attendance for employee {_user.NameLocal}...");

                var iikoApiClient = new IikoApiClient();
                // The cached flag selects between closing the attendance and creating a final one.
                var isClosed = attendance.Item2
                    ? iikoApiClient.CloseAttendance(iikoAttendance, true)
                    : iikoApiClient.CreateAttendanceFinal(iikoAttendance, true);
                NLogger.Log.Info($"[CloseAttendanceDialogWindow:CloseAttendance] Attendance was closed: {isClosed}");

                if (isClosed)
                {
                    // Removed only on success, so a failed close leaves the attendance cached and
                    // it can be tried again.
                    AttendanceCache.Instance.Cache.Delete(_user.Id);
                }
                else
                {
                    MessageBox.Show(Resources.FailClosedAttendanceText, Resources.ProductName);
                }
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[CloseAttendanceDialogWindow:CloseAttendance] Error: {ex}");
                MessageBox.Show(Resources.FailClosedAttendanceText, Resources.ProductName);
            }
            finally
            {
                this.Close();
            }
        }
    }
}
