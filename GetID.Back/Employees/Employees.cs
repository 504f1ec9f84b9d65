/*
 * Shows the plugin's employee tab: a grid of back-office employees with their card and fingerprint
 * state, plus buttons to enroll fingerprints or remove them from the biometric server.
 * EmployeesTabPage creates the EmployeesUserControl, which on construction loads settings, checks
 * server registration, purges server records of deleted users and builds the toolbar and grid.
 * FillGrid groups active users into DepartmentEmployees lists whose entries are NewEmployee
 * objects, each pairing a local User with its server Employee from the EmployeeDataLoader cache.
 * Button clicks in a row call NewEmployee.RegisterFingerprints or Delete, and FillRow then redraws
 * that row. The control's widgets and lists are static, so all instances share them and the latest
 * Initialize replaces them.
 */
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.Front.UI;
using LormeDor.iiko.Back.Plugins.Biometric.BioWpf;
using LormeDor.iiko.Back.Plugins.Biometric.ExtraSettings;
using LormeDor.iiko.Back.Plugins.Biometric.Helpers;
using LormeDor.iiko.Back.Plugins.Biometric.OldSettings;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Resto.BackApi.Core;
using Resto.Data;
using Resto.Framework.Data;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LormeDor.iiko.Back.Plugins.Biometric.Employees {
    public class EmployeesTabPage : PluginTabPageBase {
        /// <summary>
        /// Set in CreateControl and used by LoadData, so the host must call CreateControl first or
        /// LoadData meets a null controller.
        /// </summary>
        private BiometricController Controller;

        public EmployeesTabPage()
            : base(Resources.Employees) {
        }

        public override UserControl CreateControl() {
            var view = new EmployeesUserControl();
            Controller = new BiometricController(view);
            return view;
        }

        public override bool LoadData(UserControl control) {
            // Returns true whatever OnLoadData does.
            Controller.OnLoadData();
            return true;
        }

        public override string GetTabPageId() {
            // Fixed identifier the host uses for this tab.
            return "LormeDor_Biometric";
        }

        public override bool Closed(UserControl control) {
            return base.Closed(control);
        }
    }

    public class EmployeesUserControl : UserControl {
        /// <summary>
        /// Static, so every instance of the control shares one grid, panel, search box and combo,
        /// and the static methods act on whichever widgets the latest Initialize created.
        /// </summary>
        protected static DataGridView _grid;
        protected static FlowLayoutPanel _panel;
        protected static System.Windows.Forms.TextBox _searchBox;
        protected static System.Windows.Forms.ComboBox _departmentCombo;

        /// <summary>
        /// Built from the loaded settings in the constructor; CleanDeletedEmployees deletes server
        /// employees through it.
        /// </summary>
        private static ApiClient _apiClient;

        /// <summary>
        /// Every department entity plus two placeholder entries at the front, both with Guid.Empty,
        /// used as the combo's data source.
        /// </summary>
        private static List<DepartmentEntity> _departments;

        // Employees list without deleted employees and without employees with empty code, with additional first list of datagrid elements
        private static List<DepartmentEmployees> _departmentsEmployees;

        public EmployeesUserControl() {
            SettingsLoader.Instance.LoadSettings();
            _apiClient = new ApiClient(SettingsLoader.Instance.ServerAddress, SettingsLoader.Instance.Timeout, SettingsLoader.Instance.Login, SettingsLoader.Instance.Pas);
            // If the server is not registered the constructor returns here, so the cleanup and the
            // UI build are skipped and the control stays empty.
            if (!Helper.IsServerRegistred()) {
                NLogger.Log.Error("[EmployeeTabControl] Server is not registred on biometric server");
                System.Windows.Forms.MessageBox.Show(Resources.ServerNotReg, Resources.ProductName);
                return;
            }

            // Both calls are async void: each runs synchronously up to its first await and then
            // returns, so Initialize can start while the server cleanup is still running.
            CleanDeletedEmployees();
            Initialize();
        }

        private async void Initialize() {
            _departments = EntityManager.INSTANCE.GetAll<DepartmentEntity>().ToList();
            // Index 0 is a blank entry and index 1 the WithoutBinding entry; because both carry
            // Guid.Empty, UpdateRowsVisibility tells the WithoutBinding one apart by its text.
            _departments.Insert(0, new Department() { Name = string.Empty, Id = Guid.Empty });
            _departments.Insert(1, new Department() { Name = Resources.WithoutBinding, Id = Guid.Empty });

            _panel = new FlowLayoutPanel() {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight
            };
            var refreshButton = new Button() { Text = "↻" };
            var openExtraSettingsButton = new Button() { Text = "⚙" };
            openExtraSettingsButton.Click += ExtraSettingsBox.ChangeExternally;
            _searchBox = new System.Windows.Forms.TextBox() { Anchor = AnchorStyles.Bottom, };
            // With access to all departments the combo lists every entry; otherwise it keeps
            // departments in UserDepartments plus nameless entries, so the WithoutBinding entry
            // appears only if UserDepartments contains Guid.Empty.
            if (BiometricPlugin.IsAllDepartments)
                _departmentCombo = new System.Windows.Forms.ComboBox() {
                    DataSource = _departments.ToList(), DisplayMember = "Name", ValueMember = "Id",
                    Anchor = AnchorStyles.Bottom
                };
            else {
                _departmentCombo = new System.Windows.Forms.ComboBox() {
                    DataSource =
                        _departments.Where(d => BiometricPlugin.UserDepartments.Contains(d.Id) || string.IsNullOrEmpty(d.Name)).ToList(),
                    DisplayMember = "Name",
                    ValueMember = "Id",
                    Anchor = AnchorStyles.Bottom
                };
            }

            var filterButton = new Button() { Text = "🔍" };

            var OldButton = new System.Windows.Forms.Button() { Text = Resources.TransferButton };
            OldButton.Width = 150;
            OldButton.Click += OldSettingsLoader.ChangeExternally;

            _panel.Controls.Add(refreshButton);
            _panel.Controls.Add(new System.Windows.Forms.Label() { Text = Resources.EmployeeName, Anchor = AnchorStyles.None, AutoSize = true });
            _panel.Controls.Add(_searchBox);
            _panel.Controls.Add(new Label() { Text = Resources.TradingCompany, Anchor = AnchorStyles.None, AutoSize = true });
            _panel.Controls.Add(_departmentCombo);
            _panel.Controls.Add(filterButton);
            _panel.Controls.Add(OldButton);
            _panel.Controls.Add(openExtraSettingsButton);

            _grid = new DataGridView() {
                Dock = DockStyle.Fill,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                BackgroundColor = System.Drawing.SystemColors.Control,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                Margin = new System.Windows.Forms.Padding(3, 100, 3, 3),
                ReadOnly = true,
            };
            // The Employee column holds the NewEmployee object itself, displayed through its
            // ToString; FPBtn and DeleteBtn are button columns whose captions FillRow sets.
            _grid.Columns.Add("Employee", Resources.Employee);
            _grid.Columns.Add(new DataGridViewButtonColumn() { Name = "FPBtn", HeaderText = Resources.FP });
            _grid.Columns.Add("Card", Resources.Card);
            _grid.Columns.Add(new DataGridViewButtonColumn() { Name = "DeleteBtn", HeaderText = Resources.Delete });

            // The grid is filled before the click handlers are wired and before the controls join
            // the form; if the plugin's token is already cancelled the fill does not run.
            await Task.Run(() => FillGrid(), BiometricPlugin.CancelTokenSource.Token);

            _grid.CellContentClick += (s, e) => grid_CellContentClick(s, e);
            filterButton.Click += (s, e) => UpdateRowsVisibility();
            // Refresh calls FillGrid directly on the UI thread, reloading the server cache and
            // rebuilding every list and row.
            refreshButton.Click += (s, e) => {
                FillGrid();
            };

            // The grid is added before the panel so WinForms docks the top panel first and the
            // filling grid takes the remaining space.
            Controls.Add(_grid);
            Controls.Add(_panel);
            Dock = DockStyle.Fill;
        }


        /// <summary>
        /// Disables the toolbar and grid during a long operation; each caller pairs it with
        /// UnlockTab in a finally block.
        /// </summary>
        private static void LockTab() {
            _grid.Enabled = false;
            _panel.Enabled = false;
            _searchBox.Enabled = false;
            _departmentCombo.Enabled = false;
        }

        private static void UnlockTab() {
            _grid.Enabled = true;
            _panel.Enabled = true;
            _searchBox.Enabled = true;
            _departmentCombo.Enabled = true;
        }

        /// <summary>
        /// Removes from the biometric server every active employee whose card equals the auth card
        /// of a deleted iiko user.
        /// </summary>
        private async void CleanDeletedEmployees() {
            try {
                // Only deleted users that still have an auth card are considered, since matching
                // is by card string.
                var deletedEmployees =
                    EntityManager.INSTANCE.GetAll<User>().Where(u => u.Deleted && u.AuthCard != null);
                if (deletedEmployees != null) {
                    // Both queries are deferred, so they are evaluated again for each Count call
                    // and for the loop inside the task, against the cache as it is at that moment.
                    var employeesOnServer = EmployeeDataLoader.Instance.Employees.Where(
                        e => e.IsDeleted == false &&
                             deletedEmployees.Any(
                                 de => de.AuthCard.ToString() == e.Card));

                    NLogger.Log.Info(
                        $"[EmployeeTabControl:CleanDeletedEmployees] Biometric server contains {employeesOnServer.Count()} deleted employees");
                    if (employeesOnServer.Count() > 0)
                        await Task.Factory.StartNew(() => {
                            // The plugin's cancellation token is checked before each deletion so
                            // shutdown stops the loop between employees; a failed deletion is
                            // logged and the loop continues.
                            foreach (var employee in employeesOnServer) {
                                if (BiometricPlugin.CancelTokenSource.Token.IsCancellationRequested) {
                                    return;
                                }

                                NLogger.Log.Info(
                                    $"[EmployeeTabControl:CleanDeletedEmployees] Trying delete employee {employee.Id} with card {employee.Card} from biometric server");
                                var success = _apiClient.TryDeleteEmployee(employee.Id);
                                if (!success) {
                                    NLogger.Log.Error(
                                        $"[EmployeeTabControl:CleanDeletedEmployees] Failed to delete employee {employee.Id} with card {employee.Card} from biometric server!");
                                }
                                else
                                    NLogger.Log.Info(
                                        $"[EmployeeTabControl:CleanDeletedEmployees] Employee was deleted from biometric server!");
                            }
                        }, BiometricPlugin.CancelTokenSource.Token);
                }
            } catch (Exception err) {
                NLogger.Log.Error($"[EmployeeTabControl:CleanDeletedEmployees] Error: {err}");
            }
        }

        /// <summary>
        /// Rebuilds the server cache, the department lists and the grid rows from scratch; it and
        /// UpdateRowsVisibility lock the same grid object.
        /// </summary>
        public static void FillGrid() {
            lock (_grid) {
                try {
                    LockTab();
                    // The cache is refreshed before rows are built because FillRow's IsOnServer
                    // check reads from it.
                    EmployeeDataLoader.Instance.UpdateAll();
                    _grid.Rows.Clear();

                    // All iiko users
                    var users = EntityManager.INSTANCE.GetAll<User>().Where(u => !u.Deleted && u.Employee && u.PluginUser == false
                                                                                 && u.Code != string.Empty)
                        .ToList();
                    // The users query keeps active, non-plugin users flagged as employees whose
                    // Code is not the empty string; a null Code still passes.
                    _departmentsEmployees = new List<DepartmentEmployees>();

                    // The first list holds users with no preferred department, followed by one
                    // list per department the current user may see, in the order EntityManager
                    // returns them.
                    _departmentsEmployees.Add(new DepartmentEmployees(users.Where(u => u.PreferredDepartment == null).ToList(), false));
                    foreach (var dep in EntityManager.INSTANCE.GetAll<DepartmentEntity>().Where(d => BiometricPlugin.UserDepartments.Contains(d.Id))) {
                        _departmentsEmployees.Add(new DepartmentEmployees(users, dep));
                    }

                    // AddAllEmployeesList extends the collection, and the grid then shows
                    // whichever list is first afterwards.
                    DepartmentEmployees.AddAllEmployeesList(_departmentsEmployees);
                    _employees = _departmentsEmployees.First().Employees;

                    foreach (var employee in _employees) {
                        var rowIndex = _grid.Rows.Add(employee);
                        FillRow(_grid.Rows[rowIndex].Cells);
                    }

                    // Rows are added in list order and then sorted ascending by the Employee
                    // column.
                    _grid.Sort(_grid.Columns["Employee"], System.ComponentModel.ListSortDirection.Ascending);

                    //Debug
                    var departmentEmployeesLog = $"Department Employees:\n";

                    // Logs each list's name and size for diagnostics; the output has no effect on
                    // the grid.
                    foreach (DepartmentEmployees departmentEmployees in _departmentsEmployees) {
                        departmentEmployeesLog += $"{departmentEmployees.DepartmentName} ({departmentEmployees.EmployeesCount})\n";
                    }

                    NLogger.Log.Info(departmentEmployeesLog);
                    //Debug end

                } catch (Exception e) {
                    NLogger.Log.Error(e);
                }  finally {
                    UnlockTab();
                }
            }
        }

        /// <summary>
        /// Redraws one row from the NewEmployee in its Employee cell: a check mark on a green FP
        /// button and a cross in Delete when the employee has fingerprints on the server, blank
        /// white cells otherwise. The Employee cell must hold a NewEmployee.
        /// </summary>
        public static void FillRow(DataGridViewCellCollection cells) {
            var employee = cells["Employee"].Value as NewEmployee;
            cells["FPBtn"].Value = employee.IsOnServer ? "✔" : "";
            cells["FPBtn"].Style.BackColor = employee.IsOnServer ? Color.LightGreen : Color.White;
            cells["Card"].Value = employee.Card;
            cells["Card"].Style.BackColor = Color.White;
            cells["DeleteBtn"].Value = employee.IsOnServer ? "❌" : "";
        }

        /// <summary>
        /// Rebuilds the rows rather than hiding them: it picks the list for the selected combo
        /// entry and re-adds only employees whose name contains the search text, ignoring case.
        /// </summary>
        private void UpdateRowsVisibility() {
            lock (_grid) {
                try {
                    String searchString = _searchBox.Text;
                    // Both placeholders have Guid.Empty as value, so WithoutBinding is detected by
                    // comparing the selected item's text with that resource string.
                    bool isNoDepartmentPreference = _departmentCombo.SelectedItem.ToString() == Resources.WithoutBinding;
                    Guid departmentId = (Guid)_departmentCombo.SelectedValue;
                    List<Task> tasks = new List<Task>();
                    DepartmentEmployees selectedDepartmentEmployees = null;

                    if (isNoDepartmentPreference) {
                        // This is the list of users without a preferred department; otherwise the
                        // first list whose DepartmentId equals the selected value is taken, the
                        // blank entry matching on Guid.Empty. If no list matches, First throws
                        // before the rows are cleared, the error is logged and the grid keeps its
                        // rows.
                        selectedDepartmentEmployees = _departmentsEmployees.First(d => d.DepartmentName == "NoDepartmentPreference");
                    }
                    else {
                        selectedDepartmentEmployees = _departmentsEmployees.First(d => d.DepartmentId == departmentId);
                    }

                    LockTab();
                    _grid.Rows.Clear();
                    foreach (var employee in selectedDepartmentEmployees.Employees) {
                        // Example: the search "AN" lowercases to "an" and keeps "Anna" and "Ivan";
                        // an empty search keeps every employee of the list.
                        var shouldBeVisible = employee.ToString().ToLower().Contains(searchString.ToLower());
                        if (shouldBeVisible) {
                            var index = _grid.Rows.Add(employee);
                            FillRow(_grid.Rows[index].Cells);
                        }
                    }

                    _grid.Sort(_grid.Columns["Employee"], System.ComponentModel.ListSortDirection.Ascending);


                    //Debug
                    var departmentEmployeesLog = $"Department Employees:";
                    foreach (DepartmentEmployees departmentEmployees in _departmentsEmployees) {
                        departmentEmployeesLog += $"{departmentEmployees.DepartmentName} ({departmentEmployees.EmployeesCount}) ";
                    }

                    NLogger.Log.Info(departmentEmployeesLog);

                } catch (Exception err) {
                    NLogger.Log.Error($"[EmployeeTabControl:UpdateRowsVisibility] Error: {err}");
                } finally {
                    UnlockTab();
                }
            }
        }

        /// <summary>
        /// Acts only on the two button columns and ignores header clicks, whose RowIndex is -1.
        /// </summary>
        private void grid_CellContentClick(object sender, DataGridViewCellEventArgs e) {
            bool isFPBtn = e.ColumnIndex == _grid.Columns["FPBtn"].Index;
            bool isDeleteBtn = e.ColumnIndex == _grid.Columns["DeleteBtn"].Index;

            if ((isFPBtn | isDeleteBtn) && e.RowIndex >= 0) {
                var employee = _grid.Rows[e.RowIndex].Cells["Employee"].Value as NewEmployee;
                object card = _grid.Rows[e.RowIndex].Cells["Card"].Value;
                try {
                    LockTab();

                    // The FP button starts enrollment even when fingerprints already exist; the
                    // Delete button acts only for employees with fingerprints on the server and
                    // asks for confirmation first.
                    if (isFPBtn) {
                        employee.RegisterFingerprints(employee, card, _grid.Rows[e.RowIndex].Cells);
                    } else if (isDeleteBtn && employee.IsOnServer) {
                        // A new top-most form owns the dialog so the question appears above the
                        // host window.
                        var dialogResult = System.Windows.Forms.MessageBox.Show(
                            new Form() { TopMost = true }, $"{Resources.DeleteEmployeeFP} {employee}?", Resources.Deleting, System.Windows.Forms.MessageBoxButtons.YesNo);

                        if (dialogResult == System.Windows.Forms.DialogResult.Yes) {
                            employee.Delete(employee);
                        }
                    }

                    // The row is redrawn after either action so its buttons match the refreshed
                    // cache; errors are logged at Info level and the tab is unlocked in every
                    // case.
                    FillRow(_grid.Rows[e.RowIndex].Cells);
                } catch (Exception ex) {
                    NLogger.Log.Info(ex);
                } finally {
                    UnlockTab();
                }
            }
        }
        /// <summary>
        /// Holds the first list FillGrid built.
        /// </summary>
        private static List<NewEmployee> _employees = new List<NewEmployee>();
    }

    /// <summary>
    /// Pairs an iiko User with its biometric-server Employee, matched by the user's Id stored as
    /// ExtId, and runs fingerprint enrollment and removal for it.
    /// </summary>
    public class NewEmployee {
        private static ApiClient _apiClient;

        public static dynamic dialog { get; set; } // dynamic: NewEmployee stays loadable where WPF is missing (Mono)

        protected DataGridView _grid;

        private Employee _employee;
        private User _user;
        private string _name;

        public bool IsOnServer {
            // True when the cached fingerprint list has an active entry owned by this employee's
            // Id, so a server employee without fingerprints counts as not on the server.
            get { return EmployeeDataLoader.Instance.Fingers.Exists(e => e.IsDeleted == false && e.Owner == this._employee.Id); }
        }

        public string Card {
            // Card of the server record, which the constructor and RegisterFingerprints keep in
            // step with the user's auth-card slip.
            get { return _employee.Card; }
        }

        public Guid Department {
            // Guid.Empty when the user has no preferred department.
            get { return _user.PreferredDepartment?.Id ?? Guid.Empty; }
        }

        /// <summary>
        /// Runs once before the first NewEmployee is used: builds the shared API client, refreshes
        /// the server cache and notifies the user if the iiko server check for the configured chain
        /// fails. A NullReferenceException while building the client shows a message and skips the
        /// refresh and the check.
        /// </summary>
        static NewEmployee() {
            try {
                _apiClient = new ApiClient(SettingsLoader.Instance.ServerAddress, SettingsLoader.Instance.Timeout, SettingsLoader.Instance.Login, SettingsLoader.Instance.Pas);
            } catch (NullReferenceException err) {
                NLogger.Log.Error($"Failed to create biometric ApiClient: {err}");
                System.Windows.Forms.MessageBox.Show(Resources.FailApi, Resources.ProductName);
                return;
            }

            EmployeeDataLoader.Instance.UpdateAll();

            if (!Helper.CheckServerIiko(SettingsLoader.Instance.Chain)) {
                BiometricPlugin.NotificationService.Notify(Resources.IikoServerError);
            }
        }

        public NewEmployee(User user) {
            _user = user;
            try {
                // If another active server employee already carries this user's card, the cache is
                // refreshed before matching.
                if (EmployeeDataLoader.Instance.Employees.Any(e => !e.IsDeleted && e.Card == user.AuthCard?.Slip && e.ExtId != user.Id)) {
                    EmployeeDataLoader.Instance.UpdateAll();
                }
                // Matches on ExtId, the server's reference to the iiko user Id, ignoring deleted
                // records.
                this._employee = EmployeeDataLoader.Instance.Employees.FirstOrDefault(e => !e.IsDeleted && e.ExtId == user.Id);

                if (this._employee == null) {
                    // No server record yet, so an Employee is built locally with only ExtId and
                    // the user's card.
                    this._employee = new Employee {
                        ExtId = user.Id,
                        Card = user.AuthCard?.Slip
                    };
                } else {
                    // When the user's card slip differs from the server record, the local copy
                    // takes the user's value and the cache is refreshed.
                    if (user.AuthCard?.Slip != _employee.Card) {
                        this._employee.Card = user.AuthCard?.Slip;
                        EmployeeDataLoader.Instance.UpdateAll();
                    }
                }
                this._name = user.Name.Local;
            } catch (Exception err) {
                // On failure the error is logged and fields not yet set stay unset, so _name can
                // remain null.
                NLogger.Log.Error(err);
            }
        }

        /// <summary>
        /// Ensures the user has a card, opens the enrollment dialog through the UI dispatcher, then
        /// reloads the cache and rebinds to the server employee holding that card.
        /// </summary>
        public void RegisterFingerprints(NewEmployee employee, object card, DataGridViewCellCollection rowCells) {
            try {
                // A user without a card first gets one from Helper.NewCardNumber; the slip is then
                // read back from the user and also overwrites the card argument.
                if (string.IsNullOrEmpty(_employee.Card)) {
                    Helper.NewCardNumber(_user);
                }
                _employee.Card = _user.AuthCard.Slip;
                card = _user.AuthCard.Slip;

                // The dialog receives this employee, the card and the user's Id before it is shown
                // with ShowDialog.
                UiDispatcher.DispatcherCallback(
                    delegate {
                        dialog = new BioControlWpf(Resources.DeviceConnected);
                        dialog.SaveEmployeeInfo(employee, card, this._user.Id);
                        dialog.ShowDialog();
                    });

                EmployeeDataLoader.Instance.UpdateAll();

                // The lookup is by card, so after enrollment _employee points at whichever active
                // server record holds the card, and the row is redrawn from it.
                var foundEmployee =
                        EmployeeDataLoader.Instance.Employees.FirstOrDefault(
                            e => !e.IsDeleted && e.Card == card.ToString());

                if (foundEmployee != null) {

                    _employee = foundEmployee;

                    EmployeesUserControl.FillRow(rowCells);
                }
            } catch (Exception ex) {
                NLogger.Log.Error(string.Format("{0}", ex));
            }
        }

        /// <summary>
        /// Removes every active fingerprint of the server employee with the given card, then the
        /// employee record too if it has no active face; each fingerprint result is logged and the
        /// cache is refreshed at the end.
        /// </summary>
        public void Delete(NewEmployee employee) {
            try {
                // The server record is looked up afresh by the argument's card and replaces this
                // instance's _employee.
                _employee = EmployeeDataLoader.Instance.Employees.FirstOrDefault(
                      e => (e.IsDeleted == false && e.Card == employee.Card));

                var fingerprints = EmployeeDataLoader.Instance.Fingers.Where(f => f.IsDeleted == false && f.Owner == this._employee.Id);

                foreach (var fp in fingerprints) {
                    if (_apiClient.TryDeleteFingerprint(fp.Id)) {
                        NLogger.Log.Info($"Delete Fingerprint: The fingerprint {fp.Id} of the employee with card {this._employee.Card} was deleted from server!");
                    } else {
                        NLogger.Log.Warn($"Delete Fingerprint: The fingerprint {fp.Id} of the employee with card {this._employee.Card} was NOT deleted from server!");
                    }
                }

                // The employee record is kept while it still has faces, so removing fingerprints
                // leaves face data in place.
                if (!EmployeeDataLoader.Instance.Faces.Exists(e => (e.IsDeleted == false && e.Owner == this._employee.Id))) {
                    _apiClient.TryDeleteEmployee(this._employee.Id);
                    NLogger.Log.Info($"Delete Fingerprint: Employee with card " + this._employee.Card + " was deleted from server, because he has no faces!");
                }

                EmployeeDataLoader.Instance.UpdateAll();




            } catch (WebException err) {
                // Only network errors are caught here; other exceptions reach
                // grid_CellContentClick, which logs them.
                NLogger.Log.Error(string.Format("Delete Fingerprint: {0}", err));
            }
        }

        /// <summary>
        /// The display name used in the grid cell, the search filter and the delete confirmation.
        /// </summary>
        public override string ToString() {
            return _name;
        }
    }
}
