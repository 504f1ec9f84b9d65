/*
 * Builds a WinForms panel that lists the biometric controllers belonging to the configured
 * organization (or to every organization in a chain), lets the user create, update or delete them
 * through the API client, and shows whether each device answers a ping. FillGrid loads the
 * controllers and fills _controllers and _controllerIndexMap, which ClickOnControllerGrid then
 * uses to tell a row that already exists on the server from a newly typed one. Each row's ping
 * runs on a thread-pool task, and the result is posted back to the UI thread through the context
 * captured in Initialize. After every successful save or delete, FillGrid runs again, so row
 * indexes and the map are always rebuilt together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.Biometric.DeviceClient;
using LormeDor.iiko.Back.Plugins.Biometric.Helpers;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Newtonsoft.Json;
using Resto.Common;
using System.Threading.Tasks;
using Client =  LormeDor.Biometric.DeviceClient.Client;
using Models = LormeDor.Biometric.ApiClient.Models;

namespace LormeDor.iiko.Back.Plugins.Biometric.Controllers
{
    public class ControllersUserControl : UserControl
    {
        #region Поля

        private DataGridView _grid;
        protected FlowLayoutPanel _panel;

        /// <summary>
        /// Static, so every instance shares one client, and each Initialize replaces it.
        /// </summary>
        private static ApiClient _apiClient;

        /// <summary>
        /// A lazy Where over the fetched results: each enumeration (Count, FirstOrDefault)
        /// re-applies the organization and unit filters.
        /// </summary>
        private IEnumerable<Models.Controller> _controllers;
        /// <summary>
        /// Maps a grid row index to the server Id of the controller shown there; rows the user
        /// types in have no entry.
        /// </summary>
        private Dictionary<int, int> _controllerIndexMap;

        /// <summary>
        /// Captured on the UI thread and used by background ping tasks to get back onto it before
        /// touching cells.
        /// </summary>
        private SynchronizationContext _uiContext;
        private static readonly Font OnlineFont = new Font("Arial", 17.5f, GraphicsUnit.Pixel);

        #endregion

        #region Методы
        /// <summary>
        /// Конструктор пульта управления устройствами 
        /// </summary>
        public ControllersUserControl()
        {
            // When the server is not registered, Initialize is skipped: no API client, grid or
            // panel is created, and the control stays empty.
            if (Helper.IsServerRegistred() == false)
            {
                NLogger.Log.Error($"[EmployeeTabControl] Server is not registred on biometric server");
                MessageBox.Show(Properties.Resources.ServerNotReg, "Biometric");
                return;
            }
            Initialize();
        }

        /// <summary>
        /// Инициализация UI элементов грида
        /// </summary>
        private void Initialize()
        {
            try
            {
                // Only NullReferenceException is caught; in that case the control is left without
                // a grid, just as when the server is not registered.
                _apiClient = new ApiClient(SettingsLoader.Instance.ServerAddress, SettingsLoader.Instance.Timeout,
                    SettingsLoader.Instance.Login,
                    SettingsLoader.Instance.Pas);
            }
            catch (NullReferenceException)
            {
                MessageBox.Show(Properties.Resources.FailApi);
                NLogger.Log.Error($"[ControllersUserControl:Initialize] Error on initialize api client");
                return;
            }

            // состояние устройств выставляется в UI-потоке, в котором создан пульт
            _uiContext = SynchronizationContext.Current;

            _panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight
            };



            _grid = new DataGridView
            {
                EditMode = DataGridViewEditMode.EditOnKeystroke,
                Dock = DockStyle.Fill,
                BackgroundColor = SystemColors.Control,
                ColumnHeadersHeightSizeMode =
                    DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                Margin = new Padding(3, 100, 3, 3)
            };




            // Column order matters: ClickOnControllerGrid reads title, ip, web port, API port,
            // login and pass by index 1 to 6, so inserting a column before them shifts those
            // reads.
            _grid.Columns.Add(new DataGridViewTextBoxColumn() { Name = "ControllerModel", HeaderText = "Model", ReadOnly = true});
            _grid.Columns.Add(new DataGridViewTextBoxColumn() { Name = "title", HeaderText = Properties.Resources.Title });
            _grid.Columns.Add(new DataGridViewTextBoxColumn() { Name = "ip", HeaderText = Properties.Resources.Ip });
            _grid.Columns.Add(new DataGridViewTextBoxColumn() { Name = "WebPort", HeaderText = "Web port" });
            _grid.Columns.Add(new DataGridViewTextBoxColumn() { Name = "APIPort", HeaderText = "API port" });
            _grid.Columns.Add(new DataGridViewTextBoxColumn() { Name = "login", HeaderText = Properties.Resources.Login });
            _grid.Columns.Add(new DataGridViewTextBoxColumn() { Name = "pass", HeaderText = Properties.Resources.Password });
            _grid.Columns.Add(new DataGridViewButtonColumn() { Name = "DeleteBtn", HeaderText = Properties.Resources.Delete, Text = "❌", UseColumnTextForButtonValue = true });
            _grid.Columns.Add(new DataGridViewButtonColumn() { Name = "SaveBtn", HeaderText = Properties.Resources.Save, Text = "💾", UseColumnTextForButtonValue = true});
            _grid.Columns.Add(new DataGridViewTextBoxColumn() { Name = "Online", HeaderText ="Online" , ReadOnly = true});
            _grid.CellContentClick += ClickOnControllerGrid;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            // Adding the Fill grid before the Top panel makes WinForms dock the panel first, so
            // the grid fills the space below it.
            FillGrid();
            Controls.Add(_grid);
            Controls.Add(_panel);
            Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Runs on a thread-pool thread because PingScanner blocks; it only touches the grid inside
        /// the posted callback.
        /// </summary>
        void UpdateDeviceStatus(DataGridViewCellCollection cells, string ip, int port, string login, string pass)
        { 
            var client = new Client(ip, port, login, pass);
            var isAvailable = client.PingScanner();

            _uiContext.Post(state =>
            {
                // грид перезаполнен, пока шёл пинг: строки уже нет
                if (cells[0].OwningRow.DataGridView == null)
                    return;
                cells["Online"].Value = "◉";
                cells["Online"].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                // The same dot glyph is shown either way; only the color differs, green if the
                // ping succeeded and red otherwise.
                cells["Online"].Style.ForeColor = isAvailable ? Color.Green : Color.Red;
                cells["Online"].Style.Font = OnlineFont;
            }, null);
        }

        /// <summary>
        /// Получить все контроллеры с сервера и заполнить ими грид.
        /// </summary>
        private void FillGrid()
        {
            try
            {
                // Rows are cleared before any fetch, so if a call below throws, the grid stays
                // empty and the catch shows the message.
                _grid.Rows.Clear();
                var organizations = _apiClient.GetOrganization();

                // In a chain every organization is kept; otherwise only the one whose ExtId equals
                // the configured GuidOrg.
                var filteredOrganizations =
                    CompanySetup.IsChain
                        ? organizations
                        : organizations.Where(o => o.ExtId == SettingsLoader.Instance.GuidOrg);

                // Filters chain organization to unit to controller: only units of the kept
                // organizations, then only controllers placed in those units.
                var units = _apiClient.GetOrgUnit()
                    .Where(u => filteredOrganizations.Any(o => o.Id == u.Org));

                _controllers = _apiClient.GetControllers()
                    .Where(c => units.Any(u => u.Id == c.OrgUnit));

                // Rebuilt on each fill because row indexes restart at 0 after Rows.Clear.
                _controllerIndexMap = new Dictionary<int, int>();

                foreach (var controller in _controllers)
                {
                    // ConnectionProperties holds JSON, and every controller, virtual ones
                    // included, is read with the Hikvision property shape.
                    var connection = JsonConvert.DeserializeObject<HikvisonControllerConnectionProperties>(Convert.ToString(controller.ConnectionProperties));

                    // Rows.Add returns the new row's index and fills the first seven columns in
                    // order; the button and Online cells keep their defaults.
                    var index = _grid.Rows.Add(controller.ControllerModel, controller.Title, connection.Ip, connection.WebPort, connection.ApiPort, connection.Login, connection.Pass);
                    _controllerIndexMap.Add(index, controller.Id);

                    // The click handler ignores read-only rows, so virtual controllers can be
                    // neither saved nor deleted.
                    if (controller.ControllerModel == Models.ControllerModelEnum.VirtualController)
                        _grid.Rows[index].ReadOnly = true;

                    // The row's cell collection is taken here so the background task updates this
                    // row; each loop pass captures its own connection.
                    var cells = _grid.Rows[index].Cells;
                    // The device is pinged on its web port, not its API port.
                    Task.Run(() => 
                        UpdateDeviceStatus(cells, connection.Ip, connection.WebPort, connection.Login, connection.Pass));
                }

                NLogger.Log.Info($"[ControllersUserControl:FillGrid] Grid filled with {_controllers.Count()} controllers");
            }
            catch (Exception e)
            {
                NLogger.Log.Error($"[ControllersUserControl:FillGrid] Error: {e}");
                MessageBox.Show(e.Message, "Biometric");
            }
        }

        /// <summary>
        /// Сохранение/редактирование записи из грида
        /// </summary>
        private void ClickOnControllerGrid(object sender, DataGridViewCellEventArgs e)
        {
            // Ignores header clicks (RowIndex -1), read-only rows, and rows with an empty title
            // cell, such as the grid's blank new-row line.
            if (e.RowIndex < 0 || _grid.Rows[e.RowIndex].ReadOnly || _grid.Rows[e.RowIndex].Cells[1].Value == null)
                return;

            // Only the Save and Delete button columns trigger any work; other cell clicks return.
            var saveClick   = e.ColumnIndex == _grid.Columns["SaveBtn"].Index;
            var deleteClick = e.ColumnIndex == _grid.Columns["DeleteBtn"].Index;
            if (!saveClick && !deleteClick)
            {
                return;
            }

            // Read before the try because only the delete log message uses it.
            var title = _grid.Rows[e.RowIndex].Cells["title"].Value;

            try
            {
                HikvisonControllerConnectionProperties connection;

                // A blank ip, login or pass cell is null, and ToString then throws; a blank port
                // gives 0 through Convert.ToInt32, while non-numeric text throws. Both exceptions
                // end in the catch below.
                connection = new HikvisonControllerConnectionProperties
                {
                    Ip = _grid.Rows[e.RowIndex].Cells[2].Value.ToString(),
                    WebPort = Convert.ToInt32(_grid.Rows[e.RowIndex].Cells[3].Value),
                    ApiPort = Convert.ToInt32(_grid.Rows[e.RowIndex].Cells[4].Value),
                    Login = _grid.Rows[e.RowIndex].Cells[5].Value.ToString(),
                    Pass = _grid.Rows[e.RowIndex].Cells[6].Value.ToString()
                };
                // Example: an empty web port cell gives 0, which becomes 80, and an empty API port
                // becomes 8000.
                connection.WebPort = connection.WebPort == 0 ? 80 : connection.WebPort;
                connection.ApiPort = connection.ApiPort == 0 ? 8000 : connection.ApiPort;

                var connectionString = JsonConvert.SerializeObject(connection);
                // Logs every connection field except the password.
                NLogger.Log.Info($"[ControllersUserControl:ClickOnControllerGrid] Selected controller with connection porperties: ip {connection.Ip}, web port {connection.WebPort}, api port {connection.ApiPort}, login {connection.Login}");

                // A user-typed row has no map entry, so 0 is looked up like any Id; a null result
                // below selects the create path.
                int controllerId = 0;
                if(_controllerIndexMap.ContainsKey(e.RowIndex))
                    controllerId = _controllerIndexMap[e.RowIndex];

                var existingController = _controllers.FirstOrDefault(c => c.Id == controllerId);


                #region Save

                if (saveClick)
                {
                    // New controllers go to the first zone the server returns and to the org unit
                    // whose ExtKey equals GuidOrg. A GuidOrg that is not a GUID, or a missing zone
                    // or unit, throws and ends in the catch.
                    if (existingController == null)
                    {
                        // Создаём нового
                        var organization = _apiClient.GetOrganization()
                            .FirstOrDefault(o => o.ExtId == SettingsLoader.Instance.GuidOrg);

                        var zone = _apiClient.GetZone()
                            .FirstOrDefault();

                        var orgUnit = _apiClient.GetOrgUnit()
                            .FirstOrDefault(u => u.ExtKey == Guid.Parse(SettingsLoader.Instance.GuidOrg));

                        // Every created controller is stored as a Hikvision face device in
                        // multiple-directions mode with an empty ControllerId.
                        var controller = new Models.Controller
                        {
                            ConnectionProperties = connectionString,
                            Title = _grid.Rows[e.RowIndex].Cells[1].Value.ToString(),
                            WorkingMode = Models.WorkingMode.MultipleDirections,
                            ControllerModel = Models.ControllerModelEnum.HikvisionFaceDevice,
                            Zone = zone.Id,
                            OrgUnit = orgUnit.Id,
                            ControllerId = Guid.Empty
                        };

                        bool postNewController = _apiClient.TryPostControllers(controller);
                        if (postNewController)
                        {
                            NLogger.Log.Info($"[ControllersUserControl:ClickOnControllerGrid] Controller with name {controller.Title} was created");
                        }
                        else
                        {
                            NLogger.Log.Error($"[ControllersUserControl:ClickOnControllerGrid] Failed to create controller with name {controller.Title}");
                            MessageBox.Show("Failed to create controller", "Biometric");
                            // Returning here skips FillGrid, so the typed values stay in the row
                            // for another try.
                            return;
                        }
                    }
                    else
                    {
                        // Обновляем
                        var controller = new Models.Controller
                        {
                            ConnectionProperties = connectionString,
                            Title = _grid.Rows[e.RowIndex].Cells[1].Value.ToString(),
                            WorkingMode = Models.WorkingMode.MultipleDirections,
                            ControllerModel = Models.ControllerModelEnum.HikvisionFaceDevice,
                            Zone = existingController.Zone,
                            OrgUnit = existingController.OrgUnit,
                            ControllerId = existingController.ControllerId
                        };

                        // The PUT is addressed by the numeric server Id from the map, not by
                        // ControllerId.
                        bool updateController = _apiClient.TryPutControllers(existingController.Id, controller);
                        if (updateController)
                        {
                            NLogger.Log.Info($"[ControllersUserControl:ClickOnControllerGrid] Controller with name {existingController.Title} was updated");
                        }
                        else
                        {
                            NLogger.Log.Error($"[ControllersUserControl:ClickOnControllerGrid] Failed to update controller with name {existingController.Title}");
                            MessageBox.Show("Failed to update controller", "Biometric");
                            return;
                        }
                    }

                    
                }

                #endregion

                #region Delete

                if (deleteClick)
                {
                    NLogger.Log.Info($"[ControllersUserControl:ClickOnControllerGrid] Trying to delete controller {title}");

                    DialogResult dialogResult = MessageBox.Show(Properties.Resources.DeleteDevice + " ?",
                        Properties.Resources.Deleting,
                        MessageBoxButtons.YesNo);

                    if (dialogResult != DialogResult.Yes)
                    {
                        return;
                    }

                    // несохранённая строка: на сервере удалять нечего, грид перезаполняется без неё
                    if (existingController == null)
                    {
                        FillGrid();
                        return;
                    }

                    // A failed delete is only logged, with no message box, and the grid is still
                    // refilled below.
                    bool deleteController = _apiClient.TryDeleteControllers(existingController.Id);
                    if (deleteController)
                    {
                        NLogger.Log.Info($"[ControllersUserControl:ClickOnControllerGrid] Controller {existingController.Title} was deleted");
                    }
                    else
                    {
                        NLogger.Log.Error($"[ControllersUserControl:ClickOnControllerGrid] Failed to delete controller {existingController.Title}");
                    }
                }

                #endregion

                // Reached only after a successful save or a delete attempt; it reloads rows,
                // rebuilds the index map and starts fresh pings.
                FillGrid();
            }
            catch (Exception exc)
            {
                // Any failure in the steps above, including cell parsing and API errors, ends here
                // and is shown to the user.
                NLogger.Log.Error($"[ControllersUserControl:ClickOnControllerGrid] Error: {exc}");
                MessageBox.Show(exc.Message, "Biometric");
            }
        }

        #endregion
    }
}
