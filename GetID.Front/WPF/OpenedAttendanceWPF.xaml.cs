/*
 * Shows a window listing each attendance held in AttendanceCache, one row per entry with the
 * employee name, the start time and a button that ends that attendance. The constructor sizes
 * every control from the primary screen resolution, adds a fixed header row to stackTitle, then
 * fills stack with three controls per cache entry. Each delete button carries its row index in
 * TabIndex, and _employeeIds maps that index back to the employee id string, which BtnDelete_Click
 * uses to find the cached tuple again. A successful server call removes the entry from the cache
 * and turns the button into a green tick. A failed one leaves both as they were, so the button can
 * be pressed again.
 */
using LormeDor.Biometric.External.ExternalModels;
using LormeDor.iiko.Front.Biometric.Cache;
using LormeDor.iiko.Front.Biometric.Properties;
using LormeDor.iiko.Front.Biometric.WebApiClient;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LormeDor.iiko.Front.Biometric.WPF
{
    public partial class OpenedAttendanceWPF : Window
    {
        /// <summary>
        /// Maps row index to employee id string, filled in the same order as the delete buttons get
        /// their TabIndex values.
        /// </summary>
        private Dictionary<int, string> _employeeIds;
        /// <summary>
        /// Primary screen size in device-independent units, read once when the window is created;
        /// every size below is a fraction of it.
        /// </summary>
        int nWidth = (int)System.Windows.SystemParameters.PrimaryScreenWidth;
        int nHeight = (int)System.Windows.SystemParameters.PrimaryScreenHeight;

        public OpenedAttendanceWPF()
        {
            InitializeComponent();
            try
            {
                // On a 1920x1080 screen this gives about 1198 by 575 (1920 / 1.603 and 1080 /
                // 1.878). Those are the same numbers used as divisors in the margins below, so
                // each margin keeps its proportion at other resolutions. For example, the title's
                // bottom margin is Height / 575 * 515, which is 515 there.
                this.Width = nWidth / 1.603;
                this.Height = nHeight / 1.878;

                LabelTitle.Width = nWidth / 1.603;
                LabelTitle.Height = nHeight / 18;
                LabelTitle.Margin = new Thickness(0, 0, 0, Math.Round(this.Height / 575 * 515));

                btnCancel.Width = nWidth / 10.322;
                btnCancel.Height = nHeight / 15.428;
                btnCancel.Margin = new Thickness(Math.Round(this.Width / 1198 * 1012), Math.Round(this.Height - btnCancel.Height + this.Height / 519.9 * 3), 0, Math.Round(this.Height / 575 * -3));

                stackPanel.Width = nWidth / 1.888;
                stackPanel.Height = nHeight / 15.428;
                stackPanel.Margin = new Thickness(Math.Round(-this.Width / 1198 * 5), Math.Round(this.Height - stackPanel.Height + this.Height / 575 * 3), Math.Round(this.Width - stackPanel.Width - -this.Width / 1198 * 3), Math.Round(this.Height / 575 * -3));

                Topmost = true;
                btnCancel.Content = Properties.Resources.Cancel;

                LabelTitle.Content = Properties.Resources.OpenedAttendanceTitle;

                TextBox nameTitleTextBox = new TextBox { Text = Properties.Resources.NameTitle, Background = Brushes.LightGray, HorizontalContentAlignment = HorizontalAlignment.Center, IsReadOnly = true, FontSize = 18 };
                stackTitle.Children.Add(nameTitleTextBox);
                stackTitle.Width = nWidth / 1.67;
                stackTitle.Margin = new Thickness(-10, 65, 0, Math.Round(this.Height / 575 * 435));
                stackTitle.Height = nHeight / 18;

                TextBox dateTitleTextBox = new TextBox { Text = Properties.Resources.DateTitle, Background = Brushes.LightGray, HorizontalContentAlignment = HorizontalAlignment.Center, IsReadOnly = true, FontSize = 18 };
                stackTitle.Children.Add(dateTitleTextBox);

                TextBox closeBtnTitle = new TextBox { Text = Properties.Resources.CloseBtnTitle, Background = Brushes.LightGray, HorizontalContentAlignment = HorizontalAlignment.Center, IsReadOnly = true, FontSize = 18 };
                stackTitle.Children.Add(closeBtnTitle);

                int index = 0;
                _employeeIds = new Dictionary<int, string>();

                // Each item is a tuple whose Item1 holds the attendance and whose Item2 flag is
                // read later by BtnDelete_Click.
                var attendanceList = AttendanceCache.Instance.Cache.Items;

                foreach (var attendanceTuple in attendanceList)
                {
                    var employeeId = attendanceTuple.Item1.EmployeeId;
                    // new Guid throws on an id that is not a GUID string. Any exception here ends
                    // the loop, so later entries get no row, and the exception is only logged.
                    IUser employee = PluginContext.Operations.GetUserById(new Guid(employeeId));

                    // index counts rows from zero, so keys run 0..n-1 with no gaps and can't
                    // collide.
                    _employeeIds.Add(index, employeeId);

                    TextBox nameTextBox = new TextBox { Text = employee.Name, Background = Brushes.White, Height = nHeight / 15, Width = nWidth / 5, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, IsReadOnly = true, FontSize = 18 };
                    stack.Children.Add(nameTextBox);
                    stack.Width = nWidth / 1.67;

                    TextBox dateTextBox = new TextBox { Text = attendanceTuple.Item1.DateFrom.ToString("G"), Background = Brushes.White, Height = nHeight / 15, Width = nWidth / 5, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, IsReadOnly = true, FontSize = 18 };
                    stack.Children.Add(dateTextBox);

                    // TabIndex stores the row index (first row 0, second 1, and so on), which
                    // BtnDelete_Click uses to look up the employee.
                    Button btnDelete = new Button { Content = "❌", Background = Brushes.White, Height = nHeight / 15, Width = nWidth / 5, Foreground = Brushes.Red, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, FontSize = 20, TabIndex = index };
                    index++;
                    btnDelete.Click += BtnDelete_Click;
                    stack.Children.Add(btnDelete);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The id comes from the clicked button's TabIndex, not from the cache, so the rows
                // and _employeeIds must stay in step.
                var btn = sender as Button;
                var userId = _employeeIds[btn.TabIndex];
                var employee = PluginContext.Operations.GetUserById(new Guid(userId));

                var currentAttendance = new IikoAttendance();

                // If the entry is already gone from the cache, for example after an earlier
                // successful press on this row, the click does nothing.
                if (!AttendanceCache.Instance.Cache.TryGetById(employee.Id, out Tuple<IikoAttendance, bool> cachedAttendance))
                {
                    return;
                }
                currentAttendance = cachedAttendance.Item1;
                // The end time is the moment of the click, set before either server call.
                currentAttendance.DateTo = DateTime.Now;

                PluginContext.Log.Info($"Trying to close attendance for emloyee with id {userId} and index on page {btn.TabIndex}...");

                // Item2 picks the call: true sends the attendance to CloseAttendance, false to
                // CreateAttendanceFinal. Only a true result from either removes the cache entry
                // and marks the row done.
                if (cachedAttendance.Item2)
                {
                    var isClosed = IikoApiClient.Instance.CloseAttendance(currentAttendance);
                    PluginContext.Log.Info($"Attendance was changed (closed: {isClosed})");

                    if (isClosed)
                    {
                        AttendanceCache.Instance.Cache.Delete(employee.Id);
                        btn.Content = "✔";
                        btn.Foreground = Brushes.Green;
                    }
                }
                else
                {
                    var isCreatedClosed = IikoApiClient.Instance.CreateAttendanceFinal(currentAttendance);
                    PluginContext.Log.Info($"Attendance was created (closed: {isCreatedClosed})");

                    if (isCreatedClosed)
                    {
                        AttendanceCache.Instance.Cache.Delete(employee.Id);
                        btn.Content = "✔";
                        btn.Foreground = Brushes.Green;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the lookup or the server call are logged at Info level and leave the
                // row unchanged.
                PluginContext.Log.Info($"{ex}");
            }
        }
    }
}
