/*
 * Provides a settings and operations panel for employee time attendance. It opens and closes
 * shifts by fingerprint, configures a face-recognition terminal for the same purpose, and lists
 * currently open shifts, which privileged users can force-close. The constructor checks server
 * registration and then builds an API client and the controls. SetupItemsDisplaySettings loads the
 * terminals for the current organization, fills the combo box and restores the saved choice from
 * SettingsTimeControlCache. Saving replaces that cached choice and recreates the shared
 * BiometricPlugin.ScanerWorker for the chosen terminal, wiring its CardRolled event to the
 * time-control service. Fingerprint actions run on a background task, show dialogs through
 * UiDispatcher and marshal back to refresh the grid.
 */
using Resto.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using Resto.Data;
using Resto.Framework.Data;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using LormeDor.iiko.Back.Plugins.Biometric.Cache;
using LormeDor.iiko.Back.Plugins.Biometric.Helpers;
using LormeDor.Front.UI;
using Newtonsoft.Json;
using ResResources = LormeDor.iiko.Back.Plugins.Biometric.Properties.Resources;

namespace LormeDor.iiko.Back.Plugins.Biometric.TimeControl {

    /// <summary>
    /// When the server is not registered, Initialize is never called, so every control field stays
    /// null and the panel shows no child controls.
    /// </summary>
    public class TimeControlUserControl : UserControl
    {
        /// <summary>
        /// Assigned only in the registered branch of the constructor and used only by
        /// GetControllersForCurrentOrganization.
        /// </summary>
        private ApiClient _apiClient;
        private ComboBox _controllerSelectionBox;
        private Label _controllerIpLabel;
        private Button _saveButton;
        /// <summary>
        /// Terminals of the current organization in combo-box order; each item text is built from
        /// one entry, and lookups map a text back to its entry by the part before the last
        /// semicolon.
        /// </summary>
        private List<Controller> _controllers;
        /// <summary>
        /// A dot glyph that CheckConnectionWithSelectedController colours green or red; it stays
        /// hidden until a check has run.
        /// </summary>
        private Label _connectionStatus;
        private Label _fingerText;
        private CheckBox _useFaceControllerCheckBox;
        private DataGridView _openedAttendancesGrid;
        private Button _openButton;
        private Button _closeButton;
        /// <summary>
        /// Kept as a field, unlike the first separator, so ShowOrHideFaceButtons can show it only
        /// while face control is enabled.
        /// </summary>
        private Label _stripText2;

        public TimeControlUserControl()
        {
            //временная заглушка на случай если сервер не зарегистрирован на биометрическом сервере
            if (!Helper.IsServerRegistred())
            {
                NLogger.Log.Error($"[TimeControlUserControl] Server is not registred on biometric server");
                MessageBox.Show(ResResources.ServerNotReg, ResResources.ProductName);
            }
            else
            {
                // Built from the loaded settings before Initialize, because
                // SetupItemsDisplaySettings queries the API through this client.
                _apiClient = new ApiClient(SettingsLoader.Instance.ServerAddress, SettingsLoader.Instance.Timeout, SettingsLoader.Instance.Login, SettingsLoader.Instance.Pas);
                Initialize();
            }
        }

        /// <summary>
        /// The order matters: the Initialize helpers create the fields that the Controls.Add calls
        /// and SetupItemsDisplaySettings then use. An exception is only logged and leaves the panel
        /// partly built.
        /// </summary>
        private void Initialize()
        {
            try
            {
                InitializeFingerprintOpenCloseButtons();
                // Placed at y 70, between the fingerprint block (y 15 to 40) and the face block,
                // which starts at y 85.
                var strip1 = new Label() { Text = "---------------------------------------------------------------------------", Location = new System.Drawing.Point(5, 70), AutoSize = true };


                InitializeFaceOpenCloseButtons();
                _stripText2 = new Label() { Text = "---------------------------------------------------------------------------", Location = new System.Drawing.Point(5, 195), AutoSize = true };
                _stripText2.Hide();
                
                InitializeOpenedAttendancesGrid();

                Controls.Add(_connectionStatus);
                Controls.Add(_controllerIpLabel);
                Controls.Add(_fingerText);
                Controls.Add(strip1);
                Controls.Add(_stripText2);
                Controls.Add(_openButton);
                Controls.Add(_closeButton);
                Controls.Add(_useFaceControllerCheckBox);
                Controls.Add(_controllerSelectionBox);
                Controls.Add(_saveButton);
                Controls.Add(_openedAttendancesGrid);
                Dock = DockStyle.Fill;

                // Runs last because it changes visibility and fills items on controls that already
                // exist and are added.
                SetupItemsDisplaySettings();
            }
            catch (Exception e)
            {
                NLogger.Log.Error($"[TimeControlUserControl:Initialize] Error: {e}");
            }
        }

        /// <summary>
        /// Создает функционал открытия и закрытия смен по лицам с помощью контроллера 
        /// </summary>
        private void InitializeFaceOpenCloseButtons()
        {
            // Checked starts true only when a saved terminal choice exists. It is set in the
            // initializer before the CheckedChanged handler is attached, so this initial value
            // does not run ShowOrHideFaceButtons.
            _useFaceControllerCheckBox = new CheckBox()
            {
                Text = ResResources.UseFaceScaner,
                TextAlign = System.Drawing.ContentAlignment.BottomCenter,
                Location = new System.Drawing.Point(10, 85),
                AutoSize = true,
                Checked = SettingsTimeControlCache.Instance.Cache.List.Count != 0
            };

            _useFaceControllerCheckBox.CheckedChanged += UseFaceControllerCheckBox_CheckedChange;

            _controllerIpLabel = new Label
            {
                Text = ResResources.ListIpLabel,
                Location = new System.Drawing.Point(10, 110),
                AutoSize = true
            };
            // All face-section controls start hidden, and ShowOrHideFaceButtons reveals them when
            // the checkbox is checked.
            _controllerIpLabel.Hide();

            _controllerSelectionBox = new ComboBox
            {
                Name = "ip",
                Location = new System.Drawing.Point(10, 135),
                Size = new System.Drawing.Size(190, 5)
            };
            // DropDownList limits the selection to existing items, so a selected text always has
            // the title, semicolon and Ip form that later lookups split.
            _controllerSelectionBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _controllerSelectionBox.Hide();

            // The font size is 16 in pixel units, so the glyph size does not follow screen DPI.
            _connectionStatus = new Label
            {
                Text = "◉",
                Location = new System.Drawing.Point(205, 136),
                Font = new System.Drawing.Font(new System.Drawing.FontFamily("Arial"), 16, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel)
            };
            _connectionStatus.Hide();

            _saveButton = new Button()
            {
                Text = "💾",
                Location = new System.Drawing.Point(10, 165)
            };

            // Clicking the button stores the selected terminal and rebuilds the scanner worker.
            _saveButton.Click += ClickOnSaveButton;
            _saveButton.Hide();
        }

        /// <summary>
        /// Создает функционал открытия и закрытия смен по отпечаткам. 
        /// </summary>
        private void InitializeFingerprintOpenCloseButtons()
        {
            _fingerText = new Label
            {
                Text = ResResources.FingerTextLabel,
                Location = new System.Drawing.Point(10, 15),
                AutoSize = true
            };

            _openButton = new Button()
            {
                Text = ResResources.OpenAttendance,
                Location = new System.Drawing.Point(10, 40)
            };

            _closeButton = new Button()
            {
                Text = ResResources.CloseAttendance,
                Location = new System.Drawing.Point(110, 40)
            };

            // Both handlers run the work on the thread pool so the blocking dialogs do not run
            // inside the WinForms click handler. The plugin's cancellation token only keeps a task
            // from starting if cancellation was already requested.
            _openButton.Click += (s, e) =>
            {
                Task.Run(() =>
                {
                    OpenAttendanceByFingerClick();
                }, BiometricPlugin.CancelTokenSource.Token);
            };
            _closeButton.Click += (s, e) =>
            {
                Task.Run(() =>
                {
                    CloseAttendanceByFingerClick();
                }, BiometricPlugin.CancelTokenSource.Token);
            };
        }

        /// <summary>
        /// Создает таблицу в которой отображаются сотрудники открывшие смены.
        /// </summary>
        private void InitializeOpenedAttendancesGrid()
        {
            _openedAttendancesGrid = new DataGridView
            {
                Location = new System.Drawing.Point(3, 240),
                Name = "OpenedAttendances",
                TabIndex = 0,
                ReadOnly = true,
                AllowUserToAddRows = false // a read-only grid has no new row (Mono's would break the columns' auto size)
            };

            _openedAttendancesGrid.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "EmployeeName",
                HeaderText = ResResources.Employee,
                ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells,
                DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True }
            });
            _openedAttendancesGrid.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "OpenTime",
                HeaderText = ResResources.OpenedTime,
                ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells,
                DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True }
            });
            // This column is created as text, and UpdateOpenedAttendancesGrid swaps each row's
            // cell for a button cell. ClickOnOpenedAttendancesGrid reacts only to clicks in this
            // column.
            _openedAttendancesGrid.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "CloseButton",
                HeaderText = ResResources.CloseAttendance,
                ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.ColumnHeader,
                DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True }
            });
            // Scrollbars are off, so the grid is sized to its whole content instead.
            _openedAttendancesGrid.ScrollBars = ScrollBars.None;

            // No rows exist yet, so the height is the header height alone. The width adds 55
            // pixels of padding; for example, columns totalling 300 with row headers of 41 give
            // 300 + 55 + 41 = 396.
            int rowsHeight = _openedAttendancesGrid.Rows.GetRowsHeight(DataGridViewElementStates.None) + _openedAttendancesGrid.ColumnHeadersHeight;
            int columnWidth = _openedAttendancesGrid.Columns.GetColumnsWidth(DataGridViewElementStates.None) + 55;
            int width = columnWidth + _openedAttendancesGrid.RowHeadersWidth;

            // Adds one pixel per row, which is zero here.
            rowsHeight += _openedAttendancesGrid.Rows.Count;

            _openedAttendancesGrid.ClientSize = new System.Drawing.Size(width, rowsHeight);
            _openedAttendancesGrid.CellContentClick += ClickOnOpenedAttendancesGrid;
            // Stays hidden until UpdateOpenedAttendancesGrid finds at least one open shift.
            _openedAttendancesGrid.Hide();
        }

        /// <summary>
        /// Вызывает окно принудительного закрытия смены
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClickOnOpenedAttendancesGrid(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                // A row index of -1 is a header click and is ignored, as are clicks outside the
                // close column.
                if (e.RowIndex >= 0 && e.ColumnIndex == _openedAttendancesGrid.Columns["CloseButton"].Index)
                {
                    string nameUser = _openedAttendancesGrid["EmployeeName", e.RowIndex].Value.ToString();
                    object openTime = _openedAttendancesGrid["OpenTime", e.RowIndex].Value;

                    // The user is found by matching the displayed local name; if names repeat, the
                    // first match is taken, and if none matches, null is passed to the dialog.
                    User user = EntityManager.INSTANCE.GetAll<User>().FirstOrDefault(u => u.NameLocal == nameUser);
                    CloseAttendanceDialogWindow window = new CloseAttendanceDialogWindow(user, openTime);
                    window.ShowDialog();
                    // Refreshes after the modal dialog closes so a shift closed there drops out of
                    // the list.
                    UpdateOpenedAttendancesGrid();
                }
            }
            catch (Exception error)
            {
                NLogger.Log.Error($"[TimeControlUserControl:ClickOnOpenedAttendancesGrid] Error: {error}");
            }
        }

        /// <summary>
        /// Обновляет таблицу с открытыми сменами  
        /// </summary>
        private void UpdateOpenedAttendancesGrid()
        {
            try
            {
                // If no user has the current login, the property access below throws and the catch
                // logs it.
                var user = EntityManager.INSTANCE.GetAll<User>().FirstOrDefault(u => u.LoginName == User.GetCurrentLogin());
                // Only administrators, or users with a role whose local name is "ACS", get the
                // list. For others the method returns early and the grid stays hidden.
                if (!user.IsAdministrator && !user.Roles.Any(r => r.NameLocal == "ACS"))
                {
                    NLogger.Log.Warn($"[TimeControlUserControl:UpdateOpenedAttendancesGrid] User {user.NameLocal} doesn`t have permission to see opened attendances list!");
                    return;
                }

                var openedAttendanceList = AttendanceCache.Instance.Cache.Items;

                // An empty cache clears the rows but neither hides nor resizes the grid, so a grid
                // shown earlier stays visible with headers only.
                if (openedAttendanceList.Count == 0)
                {
                    NLogger.Log.Info($"[TimeControlUserControl:UpdateOpenedAttendancesGrid] Opened attendances list are empty! ");
                    _openedAttendancesGrid.Rows.Clear();
                    return;
                }

                _openedAttendancesGrid.Show();
                _openedAttendancesGrid.Rows.Clear();
                // Adds that many empty rows at once, which the loop then fills by index i in cache
                // order.
                _openedAttendancesGrid.Rows.Add(openedAttendanceList.Count);

                int i = 0;

                foreach (var attendance in openedAttendanceList)
                {
                    // Item1 of each cached entry holds the shift. Its EmployeeId is matched
                    // against IdString, and a missing employee throws on the next line, leaving
                    // the remaining rows blank.
                    var iikoEmployee = EntityManager.INSTANCE.GetAll<User>().FirstOrDefault(u => u.IdString == attendance.Item1.EmployeeId);

                    _openedAttendancesGrid.Rows[i].Cells["EmployeeName"].Value = iikoEmployee.NameLocal;
                    _openedAttendancesGrid.Rows[i].Cells["OpenTime"].Value = attendance.Item1.DateFrom;
                    // A button cell per row makes CellContentClick fire when the cross is pressed.
                    _openedAttendancesGrid.Rows[i].Cells["CloseButton"] = new DataGridViewButtonCell()
                    {
                        Value = "❌"
                    };
                    _openedAttendancesGrid.Rows[i].Cells["CloseButton"].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;

                    i++;
                }

                // The size is recomputed from the filled rows without the 55-pixel padding used at
                // creation. For example, three 22-pixel rows under a 23-pixel header give 66 + 23
                // + 3 = 92.
                int rowsHeight = _openedAttendancesGrid.Rows.GetRowsHeight(DataGridViewElementStates.None) + _openedAttendancesGrid.ColumnHeadersHeight;
                rowsHeight += _openedAttendancesGrid.Rows.Count;
                int columnWidth = _openedAttendancesGrid.Columns.GetColumnsWidth(DataGridViewElementStates.None);
                int width = columnWidth + _openedAttendancesGrid.RowHeadersWidth;

                _openedAttendancesGrid.ClientSize = new System.Drawing.Size(width, rowsHeight);
                _openedAttendancesGrid.ScrollBars = ScrollBars.None;
            }
            catch (Exception e)
            {
                NLogger.Log.Error($"[TimeControlUserControl:UpdateOpenedAttendancesGrid] Error: {e}");
            }
        }


        /// <summary>
        /// Устанавливает начальное отображение вкладки в зависимости от настроек
        /// </summary>
        private void SetupItemsDisplaySettings()
        {
            try
            {
                // In chain mode only the fingerprint controls are hidden; the face section and the
                // grid are unaffected.
                if (CompanySetup.IsChain)
                {
                    _fingerText.Hide();
                    _closeButton.Hide();
                    _openButton.Hide();
                }

                UpdateOpenedAttendancesGrid();

                // A failed lookup returns null and becomes an empty list, so the loop and later
                // lookups still work.
                _controllers = GetControllersForCurrentOrganization() ?? new List<Controller>();

                foreach (var controller in _controllers)
                {
                    // The connection properties are turned into a string and parsed as JSON. The
                    // item text is the title, a semicolon, a space and the Ip.
                    string connectionStringJson = Convert.ToString(controller.ConnectionProperties);
                    var connectionData = JsonConvert.DeserializeObject<HikvisonControllerConnectionProperties>(connectionStringJson);
                    _controllerSelectionBox.Items.Add(controller.Title + "; " + connectionData.Ip);
                }

                // Отобрадить выбраннные настройки в форме, если они есть 
                ShowOrHideFaceButtons();

                // Without a saved choice, nothing is selected and no connection test runs.
                if (SettingsTimeControlCache.Instance.Cache.List.Count == 0)
                    return;

                // Selects the saved text, which matches an item only if it equals a current item
                // text exactly.
                _controllerSelectionBox.SelectedItem = SettingsTimeControlCache.Instance.Cache.List.FirstOrDefault();
                CheckConnectionWithSelectedController(_controllerSelectionBox.SelectedItem.ToString());
            }
            catch (Exception e)
            {
                NLogger.Log.Error($"[TimeControlUserControl:SetupItemsDisplaySettings] Error: {e}");
            }
        }

        /// <summary>
        /// Скрывает настройки для открытия\закрытия смен по лицам и выключает соответствующие обработчики
        /// </summary>
        private void ShowOrHideFaceButtons()
        {
            // Checking shows the selector, the label, the save button and the separator, but not
            // the status dot, which appears only after a connection check.
            if (_useFaceControllerCheckBox.Checked)
            {
                _controllerSelectionBox.Show();
                _saveButton.Show();
                _controllerIpLabel.Show();
                _stripText2.Show();
            }
            else
            {
                _connectionStatus.Hide();
                _controllerSelectionBox.Hide();
                _saveButton.Hide();
                _controllerIpLabel.Hide();
                _stripText2.Hide();
                // Clearing the saved choice means the next load starts with the checkbox
                // unchecked, because its initial state comes from this cache's count.
                SettingsTimeControlCache.Instance.Cache.Clear();

                // Detaches the time-control handler so face events stop being handled, though the
                // worker itself is not disposed.
                if(BiometricPlugin.ScanerWorker != null)
                    BiometricPlugin.ScanerWorker.CardRolled -= BiometricPlugin.TimeControlService.OnCardRolled;
            }
        }

        /// <summary>
        /// Включение\отключение открытия\закрытия смен по лицам
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UseFaceControllerCheckBox_CheckedChange(object sender, EventArgs e)
        {
            try
            {
                ShowOrHideFaceButtons();
            }
            catch (Exception error)
            {
                NLogger.Log.Error($"[TimeControlUserControl:UseFaceControllerCheckBox_CheckedChange] Error: {error}");
            }
        }

        /// <summary>
        /// Возвращает список контроллеров привязанных к данной точке.
        /// Для контроллеров из бд BioInt, организация и составная организационная единица тождественны друг другу
        /// Ожидается что одному подразделению сети соответствует одна точка в iiko(как организация)
        /// </summary>
        /// <returns></returns>
        private List<Controller> GetControllersForCurrentOrganization()
        {
            try
            {
                // Resolves in three steps: organization by ExtId equal to the configured GuidOrg,
                // then its first org unit, then the Terminal-model controllers of that unit. Any
                // failed step logs and returns null.
                var organization = _apiClient.GetOrganization().FirstOrDefault(o => o.ExtId == SettingsLoader.Instance.GuidOrg);
                if (organization == null)
                {
                    NLogger.Log.Error($"[TimeControlUserControl:GetControllersForCurrentOrganization] Failed to get organization by external id {SettingsLoader.Instance.GuidOrg}");
                    return null;
                }

                var orgUnit = _apiClient.GetOrgUnit().FirstOrDefault(u => u.Org == organization.Id);
                if (orgUnit == null)
                {
                    NLogger.Log.Error($"[TimeControlUserControl:GetControllersForCurrentOrganization] Failed to get orgunit by organization id {organization.Id}");
                    return null;
                }

                return _apiClient.GetControllers().Where(c => c.OrgUnit == orgUnit.Id && c.ControllerModel == ControllerModelEnum.Terminal).ToList();
            }
            catch (Exception e)
            {
                NLogger.Log.Error($"[TimeControlUserControl:GetControllersForCurrentOrganization] Error: {e}");
                return null;
            }
        }

        /// <summary>
        /// Проверяет соединение с выбранным контроллером
        /// </summary>
        /// <param name="controllerItem"></param>
        private void CheckConnectionWithSelectedController(string controllerItem)
        {
            try
            {
                // The title is cut at the last semicolon, so titles that contain one still match;
                // for example, "A;B; " followed by the Ip gives "A;B".
                var controller = _controllers.FirstOrDefault(c => c.Title == controllerItem.Substring(0, controllerItem.LastIndexOf(';')));
                string connectionStringJson = Convert.ToString(controller.ConnectionProperties);
                var connectionData = JsonConvert.DeserializeObject<HikvisonControllerConnectionProperties>(connectionStringJson);

                // A separate device client is built only for this test from the Ip, WebPort, Login
                // and Pass. The boolean result of ConnectDevice picks the dot colour.
                var testClient = new LormeDor.Biometric.DeviceClient.Client(connectionData.Ip, connectionData.WebPort, connectionData.Login, connectionData.Pass);
                var connectionResult = testClient.ConnectDevice();

                if (connectionResult)
                {
                    NLogger.Log.Info($"[TimeControlUserControl:CheckConnectionWithSelectedController] Controller {connectionData.Ip}:{connectionData.WebPort} connected!");
                    _connectionStatus.ForeColor = System.Drawing.Color.Green;
                    _connectionStatus.Show();
                }
                else
                {
                    NLogger.Log.Error($"[TimeControlUserControl:CheckConnectionWithSelectedController] Controller {connectionData.Ip}:{connectionData.WebPort} is offline!");
                    _connectionStatus.ForeColor = System.Drawing.Color.Red;
                    _connectionStatus.Show();
                }
            }
            catch (Exception error)
            {
                NLogger.Log.Error($"[TimeControlUserControl:CheckConnectionWithSelectedController] Error: {error}");
            }
        }

        /// <summary>
        /// Обработка события при щелчке по кнопке сохранения
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClickOnSaveButton(object sender, EventArgs e)
        {
            try
            {
                // With nothing selected, the user is told, and the saved choice and the worker
                // stay unchanged.
                if (_controllerSelectionBox.SelectedItem == null)
                {
                    MessageBox.Show(ResResources.NotSelectedController, ResResources.ProductName);
                    NLogger.Log.Error($"[TimeControlUserControl:ClickOnSaveButton] Failed to save timecontrol settings - controller is not selected");
                    return;
                }

                string setting = _controllerSelectionBox.SelectedItem.ToString();
                // Clearing before adding keeps exactly one saved entry, which
                // SetupItemsDisplaySettings restores on the next load.
                SettingsTimeControlCache.Instance.Cache.Clear();
                SettingsTimeControlCache.Instance.Cache.Add(setting);

                // The test result only colours the dot; the worker below is rebuilt whether or not
                // the terminal answered.
                CheckConnectionWithSelectedController(setting);

                var selectedController = _controllers.FirstOrDefault(c => c.Title == setting.Substring(0, setting.LastIndexOf(';')));
                string connectionStringJson = Convert.ToString(selectedController.ConnectionProperties);
                var connectionData = JsonConvert.DeserializeObject<HikvisonControllerConnectionProperties>(connectionStringJson);

                // The previous worker is disposed before replacement so only one shared worker
                // exists.
                BiometricPlugin.ScanerWorker?.Dispose();
                BiometricPlugin.ScanerWorker = new ScanerWorker(connectionData);

                // Removing before adding keeps the handler attached exactly once to the new
                // worker.
                BiometricPlugin.ScanerWorker.CardRolled -= BiometricPlugin.TimeControlService.OnCardRolled;
                BiometricPlugin.ScanerWorker.CardRolled += BiometricPlugin.TimeControlService.OnCardRolled;
            }
            catch (Exception error)
            {
                NLogger.Log.Error($"[TimeControlUserControl:ClickOnSaveButton] Error: {error}");
            }
        }

        /// <summary>
        /// Обработка события при щелчке по кнопке открытия смены по отпечатку
        /// </summary> 
        private void OpenAttendanceByFingerClick()
        {
            // Asks for confirmation first; declining returns before the fingerprint window opens
            // or the grid refreshes.
            var yesNo = UiDispatcher.DispatcherCallback(() =>
            {
                var attendanceDialogWindow = new OpenCloseAttendanceYesNoDialog(ResResources.OpenContent) { AllowsTransparency = true };
                attendanceDialogWindow.Topmost = true;
                attendanceDialogWindow.Owner = null;
                attendanceDialogWindow.ShowDialog();
                return attendanceDialogWindow.DialogResult;
            });

            if (!yesNo)
                return;

            UiDispatcher.DispatcherCallback(() =>
            {
                // The argument true selects opening a shift; CloseAttendanceByFingerClick passes
                // false.
                var fingerWindow = new OpenCloseWithFinger(true) { AllowsTransparency = true };
                fingerWindow.Topmost = true;
                fingerWindow.Owner = null;
                fingerWindow.ShowDialog();
            });

            // Invoke is needed because this method runs on a pool thread, while the grid belongs
            // to the control's thread.
            Invoke((Action)UpdateOpenedAttendancesGrid);
        }

        /// <summary>
        /// Обработка события при щелчке по кнопке закрытия смены по отпечатку
        /// </summary>
        private void CloseAttendanceByFingerClick()
        {
            var yesNo = UiDispatcher.DispatcherCallback(() =>
            {
                var attendanceDialogWindow = new OpenCloseAttendanceYesNoDialog(ResResources.CloseContent) { AllowsTransparency = true };
                attendanceDialogWindow.Topmost = true;
                attendanceDialogWindow.Owner = null;
                attendanceDialogWindow.ShowDialog();
                return attendanceDialogWindow.DialogResult;
            });

            if (!yesNo)
                return;

            UiDispatcher.DispatcherCallback(() =>
            {
                // The argument false selects closing a shift.
                var fingerWindow = new OpenCloseWithFinger(false) { AllowsTransparency = true };
                fingerWindow.Topmost = true;
                fingerWindow.Owner = null;
                fingerWindow.ShowDialog();
            });

            // Marshals the refresh to the control's thread for the same reason as in
            // OpenAttendanceByFingerClick.
            Invoke((Action)UpdateOpenedAttendancesGrid);
        }
    
} // класс TimeControlUserControl

} // namespace LormeDor.iiko.Back.Plugins.Biometric.TimeControl
