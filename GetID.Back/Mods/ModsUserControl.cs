/*
 * Shows each active local role in a grid with its attendance mode and duration limit as stored on
 * the biometric server, and writes edits back. On creation with a registered server, the control
 * builds its UI, creates an API client, posts any local roles the server lacks, and then fills the
 * grid from the server's role list. FillRoleModes records in _rolesMap which local role id each
 * row belongs to. The save handler uses that map to find each row's server role and patch it.
 */
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Helpers;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Newtonsoft.Json;
using Resto.Data;
using Resto.Framework.Data;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LormeDor.iiko.Back.Plugins.Biometric.Mods
{
    public class ModsUserControl : UserControl
    {
        protected DataGridView _grid;
        /// <summary>
        /// Static, so it is shared by every instance, and each new control's Initialize replaces
        /// it.
        /// </summary>
        protected static FlowLayoutPanel _panel;
        protected static TextBox _searchBox;
        protected static ComboBox _departmentCombo;
        /// <summary>
        /// Links each grid row to its local role id. It is cleared and refilled alongside the rows
        /// in FillRoleModes and read per row by the save handler.
        /// </summary>
        private Dictionary<DataGridViewRow, Guid> _rolesMap;
        private ApiClient _apiClient;

        public ModsUserControl()
        {
            // When the server is not registered, only a message is shown: the grid, API client and
            // map are never created.
            var isServerRegistred = Helper.IsServerRegistred();
            if (!isServerRegistred)
            {
                NLogger.Log.Error("[ModsUserControl] Server is not registred on biometric server");
                MessageBox.Show(Resources.ServerNotReg, "Biometric");
            }
            else
            {
                Initialize();
                _apiClient = new ApiClient(
                    SettingsLoader.Instance.ServerAddress,
                    SettingsLoader.Instance.Timeout,
                    SettingsLoader.Instance.Login,
                    SettingsLoader.Instance.Pas
                );
                _rolesMap = new Dictionary<DataGridViewRow, Guid>();
                // Syncing runs before the grid is filled, so newly posted roles already have
                // server entries when FillRoleModes looks them up. A sync failure is reported, but
                // the grid is still filled from whatever the server holds.
                try
                {
                    UpdateRolesOnBiometricServer();
                }
                catch (Exception ex)
                {
                    NLogger.Log.Error($"[ModsUserControl:UpdateRolesOnBiometricServer] Error: {ex}");
                    MessageBox.Show(ex.Message);
                }
                FillRoleModes();
                NLogger.Log.Info("[ModsUserControl] Created!");
            }
        }

        private void Initialize()
        {
            try
            {
                _panel = new FlowLayoutPanel()
                {
                    Dock = DockStyle.Top,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    WrapContents = true,
                    FlowDirection = FlowDirection.LeftToRight,
                };

                var saveButton = new Button()
                {
                    Text = "🖫"
                };

                saveButton.Click += ClickOnSaveButton;

                _grid = new DataGridView()
                {
                    Dock = DockStyle.Fill,
                    BackgroundColor = SystemColors.Control,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false
                };

                _grid.Columns.Add(new DataGridViewTextBoxColumn() { Name = "Role", HeaderText = Resources.Position, ReadOnly = true });
                // The combo items are the Mode names, so cell values are name strings that the
                // save handler turns back into Mode with Enum.Parse.
                _grid.Columns.Add(new DataGridViewComboBoxColumn() { Name = "Mode", HeaderText = Resources.Mode, DataSource = Enum.GetNames(typeof(Mode)) });
                _grid.Columns.Add(new DataGridViewCheckBoxColumn() { Name = "UseLimitAttendanceDuration", HeaderText = Resources.UseLimitAttendanceDuration });
                _grid.Columns.Add(new DataGridViewTextBoxColumn() { Name = "MaximumAttndanceDuration", HeaderText = Resources.MaximumAttndanceDuration });

                _panel.Controls.Add(saveButton);
                // The grid is added before the top-docked panel so the panel takes the top strip
                // and the grid fills the remaining space.
                Controls.Add(_grid);
                Controls.Add(_panel);
                Dock = DockStyle.Fill;            
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                NLogger.Log.Error($"[ModsUserControl:Initialize] Error: {ex}", Resources.ProductName);
            }
        }

        /// <summary>
        /// Re-reads the server's roles and, row by row, builds a RoleModel. It keeps the server
        /// role's Id, ExtId, IsDeleted and Org, takes the mode, limit flag and maximum duration
        /// from the grid, then sends it with TryPatchRole.
        /// </summary>
        private void ClickOnSaveButton(object sender, EventArgs e)
        {
            try
            {
                NLogger.Log.Info("[ModsUserControl:ClickOnSaveButton] Trying to save role modes");

                var serverApiRoles = _apiClient.GetRoles(false);

                var roles = EntityManager.INSTANCE.GetAll<Role>().Where(u => !u.Deleted);            

                int rowIndex = 0;
                while (rowIndex < _grid.Rows.Count)
                {
                    var row = _grid.Rows[rowIndex];
                    // The server role is found by matching its ExtId to the row's mapped id. If
                    // that role is no longer on the server, serverRole is null, and the resulting
                    // exception ends the loop at this row.
                    var roleId = _rolesMap[row];
                    var serverRole = serverApiRoles.FirstOrDefault(r => r.ExtId == roleId);
                    var modeCell = (DataGridViewComboBoxCell)row.Cells["Mode"];

                    // The duration cell is converted through its string form: 90 becomes 90, while
                    // non-numeric text throws, which stops the loop so later rows are not patched.
                    var updatedRole = new RoleModel
                    { 
                        Id = serverRole.Id,
                        ExtId = serverRole.ExtId,
                        IsDeleted = serverRole.IsDeleted,
                        LimitAttendanceDuration = Convert.ToBoolean(row.Cells["UseLimitAttendanceDuration"].Value.ToString()),
                        MaxAttendanceDuration = Convert.ToInt32(row.Cells["MaximumAttndanceDuration"].Value.ToString()),
                        Org = serverRole.Org,
                        Mode = (Mode)Enum.Parse(typeof(Mode), modeCell.Value.ToString())
                    };

                    var result = _apiClient.TryPatchRole(serverRole.Id, updatedRole);

                    // A false result is only logged and the next row is still processed. The final
                    // success message appears no matter how many patches returned false.
                    if (!result)
                        NLogger.Log.Error("[ModsUserControl:ClickOnSaveButton] Failed to update role " + JsonConvert.SerializeObject(updatedRole));
                    else
                        NLogger.Log.Info($"[ModsUserControl:ClickOnSaveButton] Role with id {updatedRole.ExtId} was updated!");

                    rowIndex++;
                }
                NLogger.Log.Info("[ModsUserControl:ClickOnSaveButton] Changes saved!");
                MessageBox.Show(Resources.SettingsApplied);
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[ModsUserControl:ClickOnSaveButton] Error: {ex}");
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Posts each non-deleted local role that has no server role with the same ExtId. Each new
        /// role gets Control mode, no duration limit and a maximum of 0, under the server
        /// organization whose ExtId equals the configured GuidOrg. Roles already on the server are
        /// left unchanged.
        /// </summary>
        private void UpdateRolesOnBiometricServer()
        {
            var roles = EntityManager.INSTANCE.GetAll<Role>().Where(u => !u.Deleted);            
            var serverApiOrg = _apiClient.GetOrganization().FirstOrDefault(o => o.ExtId == SettingsLoader.Instance.GuidOrg);
 
            // Without the matching organization no role can be posted, so the method throws and
            // the constructor reports the message.
            if (serverApiOrg == null)
            {
                throw new Exception("Failed to find organization with external id " + SettingsLoader.Instance.GuidOrg + "!");
            } 

            var serverApiRoles = _apiClient.GetRoles(false);

            foreach (var role in roles)
            {
                var roleIn = serverApiRoles.FirstOrDefault(r => r.ExtId == role.Id);

                if (roleIn == null)
                {                 
                    var roleModel = new RoleModel
                    {
                        ExtId = role.Id,
                        IsDeleted = false,
                        LimitAttendanceDuration = false,
                        MaxAttendanceDuration = 0,
                        Mode = Mode.Control,
                        Org = serverApiOrg.Id,
                    };

                    var result = _apiClient.TryPostRole(roleModel);

                    // A failed post is logged and skipped. The role then has no server entry, and
                    // FillRoleModes leaves it out of the grid.
                    if (!result)
                    {
                        NLogger.Log.Error("[ModsUserControl:UpdateRolesOnBiometricServer] Failed to post role " + JsonConvert.SerializeObject(roleModel));
                        continue;
                    }
                    NLogger.Log.Info($"[ModsUserControl:UpdateRolesOnBiometricServer] Role with id {roleModel.ExtId} was created");
                }
            }
        }

        private void FillRoleModes()
        {
            try
            {
                // Rows and map are cleared together so that every row keeps exactly one map entry.
                _grid.Rows.Clear();
                _rolesMap.Clear();

                // Roles are listed by local name. Those without a server counterpart are logged
                // and skipped.
                var roles = EntityManager.INSTANCE
                    .GetAll<Role>()
                    .Where(u => !u.Deleted)
                    .OrderBy(r => r.NameLocal);

                var serverApiRoles = _apiClient.GetRoles(false);

                foreach (var role in roles)
                {
                   var serverRole = serverApiRoles.FirstOrDefault(r => r.ExtId == role.Id);
                    if (serverRole == null)
                    {
                        NLogger.Log.Error($"[ModsUserControl:FillRoleModes] Role with id {role.Id} is not on biometric server");
                        continue;
                    }
                   
                    int i = _grid.Rows.Add();
                    DataGridViewRow row = _grid.Rows[i];
                    DataGridViewComboBoxCell modeComboCell = (DataGridViewComboBoxCell)row.Cells["Mode"];

                    row.Cells["Role"].Value = role.NameLocal;
                    // Converts the server mode to a name by index, treating enum values as
                    // starting at 1 in the order GetNames returns them: a Mode value of 2 selects
                    // index 1, the second name.
                    modeComboCell.Value = Enum.GetNames(typeof(Mode))[(int)serverRole.Mode - 1];
                    row.Cells["UseLimitAttendanceDuration"].Value = serverRole.LimitAttendanceDuration;
                    row.Cells["MaximumAttndanceDuration"].Value = serverRole.MaxAttendanceDuration;

                    _rolesMap.Add(row, role.Id);
                }
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[ModsUserControl:FillRoleModes] Error: {ex}");
            }
        }
    }
}
