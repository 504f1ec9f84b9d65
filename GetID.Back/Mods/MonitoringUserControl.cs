/*
 * Shows a fixed eight-row status table covering registration, licenses, server connection, login,
 * chain number and recent settings changes. It has buttons to refresh the table and to ask the
 * biometric server to update licenses. Initialize reads the organization info into orgName and
 * orgNumber, builds the layout and fills the table once. The refresh button reruns FillMonitoring,
 * and the licenses button sends orgNumber through UpdateLicenses. FillMonitoring queries the
 * biometric server first and the iiko server's licence endpoint after. Its catch block uses
 * whether row 6 has a value to tell which side failed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Helpers;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;

namespace LormeDor.iiko.Back.Plugins.Biometric.Mods
{
    public class MonitoringUserControl : UserControl
    {
        protected DataGridView _grid;
        protected FlowLayoutPanel _panel;
        protected TextBox _searchBox;
        protected ComboBox _departmentCombo;        
        /// <summary>
        /// Set from Helper.GetOrgInfo in Initialize. orgNumber stays 0 when no org info comes back
        /// or the call fails, and that 0 is then what UpdateLicenses sends.
        /// </summary>
        string orgName;
        int orgNumber;
        public MonitoringUserControl()
        {
            // Without registration only a message is shown and no layout is built.
            var isServerRegistred = Helper.IsServerRegistred();
            if (!isServerRegistred)
            {
                NLogger.Log.Error("[EmployeeTabControl] Server is not registred on biometric server");
                MessageBox.Show(Resources.ServerNotReg, Resources.ProductName);
            }
            else
            {
                Initialize();                
            }
        }

        private void Initialize()
        {
            try
            {
                _panel = new FlowLayoutPanel()
                {
                    Dock = DockStyle.Top,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    WrapContents = true,
                    FlowDirection = FlowDirection.LeftToRight
                };
                _grid = new DataGridView()
                {
                    Dock = DockStyle.Fill,
                    BackgroundColor = SystemColors.Control,
                    ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders
                };
                
                // A failure here is only logged, so the tab still opens, with an empty name and
                // the number 0 in the labels.
                try
                {
                    var org = Helper.GetOrgInfo();
                    if (org != null)
                    {
                        orgName = org.Title;
                        orgNumber = org.Id;
                    }
                }
                catch (Exception ex)
                {
                    NLogger.Log.Error(ex);
                }

                var _btnRefresh = new Button()
                {
                    Text = "↻"
                };
                // The labels take their text once here, so orgName values set later by
                // FillMonitoring do not appear in them.
                _panel.Controls.Add(new Label() { Text = $"{Resources.OrgName} {orgName}", Anchor = AnchorStyles.None, Width = 2300 });
                _panel.Controls.Add(new Label() { Text = $"{Resources.OrgNumber} {orgNumber}", Anchor = AnchorStyles.None, Width = 2300 });
                _panel.Controls.Add(_btnRefresh);
                var _btnUpdateLicenses = new Button()
                {
                    Text = Resources.UpdateLicenses,
                    Width = 150
                };
                _panel.Controls.Add(_btnUpdateLicenses);



                _grid.Columns.Add(new DataGridViewTextBoxColumn() { Name = "Check", HeaderText = Resources.Сheck, ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCellsExceptHeader  });
                _grid.Columns.Add(new DataGridViewTextBoxColumn() { Name = "Status", HeaderText = Resources.Status, ReadOnly = true, Width = 370, DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True }});

                // The grid is added before the top-docked panel so the panel occupies the top and
                // the grid fills the rest.
                Controls.Add(_grid);                
                Controls.Add(_panel);
                Dock = DockStyle.Fill;
                
                _btnRefresh.Click += (s, e) => FillMonitoring();
                _btnUpdateLicenses.Click += (s, e) => UpdateLicenses();

                // Runs once on creation, after the handlers are attached. Each refresh click
                // repeats the whole set of requests.
                FillMonitoring();
            }
            catch (Exception ex)
            {
                NLogger.Log.Error(ex);
            }
        }

        /// <summary>
        /// Creates a fresh API client from the current settings on each click and reports the
        /// outcome in a message box and the log.
        /// </summary>
        private void UpdateLicenses()
        {
            var apiClient = new ApiClient(SettingsLoader.Instance.ServerAddress,
                                            SettingsLoader.Instance.Timeout,
                                            SettingsLoader.Instance.Login,
                                            SettingsLoader.Instance.Pas);

            var result = apiClient.TryUpdateLicenses(this.orgNumber);
            if (result)
            {
                MessageBox.Show(Resources.LicensesCountUpdated, Resources.ProductName);
                NLogger.Log.Info("[MonitoringUserControl] Licenses updated on biometric server");
            }
            else
            {
                MessageBox.Show(Resources.LicensesCountNotUpdated, Resources.ProductName);
                NLogger.Log.Error("[MonitoringUserControl] Failed to update licenes");
            }
        }

        private void FillMonitoring()
        {
            try
            {
                // Rows are recreated each time and addressed by fixed index: 0 registration, 1
                // front license, 2 back license, 3 face license, 4 server connection, 5 login, 6
                // chain number, 7 recent changes. The catch block depends on this layout.
                _grid.Rows.Clear();
                _grid.Rows.Add(8);
                _grid.Rows[0].Cells["Check"].Value = Resources.Registration;
                _grid.Rows[1].Cells["Check"].Value = Resources.LicenseFront;
                _grid.Rows[2].Cells["Check"].Value = Resources.LicenseBack;
                _grid.Rows[4].Cells["Check"].Value = Resources.ServerСonnection;
                _grid.Rows[5].Cells["Check"].Value = Resources.IikoLoginRegistation;
                _grid.Rows[6].Cells["Check"].Value = Resources.ChainNumber;
                _grid.Rows[7].Cells["Check"].Value = Resources.RecentChanges;
                _grid.Rows[3].Cells["Check"].Value = Resources.LicenseFace;
                _grid.Rows[7].Cells["Status"].Value = SettingsChanges.RecentLog;
                var settings = SettingsLoader.Instance.Settings;


                ApiClient apiClient = new ApiClient(SettingsLoader.Instance.ServerAddress,
                                            SettingsLoader.Instance.Timeout,
                                            SettingsLoader.Instance.Login,
                                            SettingsLoader.Instance.Pas);

                // Connection starts as OK and registration as Error. Registration turns OK only
                // when a listed server matches this iiko address. Connection goes back to Error in
                // the catch block when the failure happens before row 6 is filled.
                _grid.Rows[4].Cells["Status"].Value = "OK";
                _grid.Rows[4].Cells["Status"].Style.ForeColor = Color.Green;
                _grid.Rows[0].Cells["Status"].Value = "Error";
                _grid.Rows[0].Cells["Status"].Style.ForeColor = Color.Red;
                var serverList = apiClient.GetServer();

                

                string serverIP = settings.IikoServerAddress.ToString();
                int colonCount = 0, orgNo = 0;

                for (int i = 0; i < serverIP.Length; i++)
                {
                    if (serverIP[i] == ':')
                    {
                       
                        colonCount++;
                        if (colonCount == 2)
                        {
                            serverIP = serverIP.Substring(0, i);
                            break;
                        }
                        
                    }
                }
                // Every server whose Addr equals the trimmed address sets the login, the
                // registration status and orgName, so with several matches the last one wins.
                foreach (var server in serverList)
                {
                    
                    if (server.Addr == serverIP)
                    {
                        _grid.Rows[5].Cells["Status"].Value = server.Login;
                        _grid.Rows[0].Cells["Status"].Value = "OK";
                        _grid.Rows[0].Cells["Status"].Style.ForeColor = Color.Green;
                        orgName = server.Title;
                        orgNo = server.Org;
                    }
                }
                _grid.Rows[6].Cells["Status"].Value = Helper.GetOrganizationsCount();
                
                // Each licence query is a GET to the iiko server address with a module id appended
                // and a 10-second timeout. The address is joined with no separator, so it must
                // already end in a slash. The body is read as text and converted to an int, so a
                // non-numeric body throws.
                var apilic = WebRequest.CreateHttp(new Uri(SettingsLoader.Instance.IikoServerAddress + "resto/api/licence/info?moduleId=36029701"));
                apilic.Method = "GET";
                apilic.ContentType = "application/json";
                apilic.Timeout = 10000;
                var responseapilic = (HttpWebResponse)apilic.GetResponse();
                var resultapilic = new StreamReader(responseapilic.GetResponseStream()).ReadToEnd();
                _grid.Rows[1].Cells["Status"].Value = Convert.ToInt32(resultapilic);
                
                // The three queries run in sequence, so a failure in one skips those after it and
                // passes control to the catch block.
                var apifacep = WebRequest.CreateHttp(new Uri(SettingsLoader.Instance.IikoServerAddress + "resto/api/licence/info?moduleId=36029602"));
                apifacep.Method = "GET";
                apifacep.ContentType = "application/json";
                apifacep.Timeout = 10000;
                var responceapifacep = (HttpWebResponse)apifacep.GetResponse();
                var resultapifacep = new StreamReader(responceapifacep.GetResponseStream()).ReadToEnd();
                _grid.Rows[2].Cells["Status"].Value = Convert.ToInt32(resultapifacep);

                var apiface = WebRequest.CreateHttp(new Uri(SettingsLoader.Instance.IikoServerAddress + "resto/api/licence/info?moduleId=36050118"));
                apiface.Method = "GET";
                apiface.ContentType = "application/json";
                apiface.Timeout = 10000;
                var responceapiface = (HttpWebResponse)apiface.GetResponse();
                var resultapiface = new StreamReader(responceapiface.GetResponseStream()).ReadToEnd();
                _grid.Rows[3].Cells["Status"].Value = Convert.ToInt32(resultapiface);
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[MonitoringUserControl:FillMonitoring] Error: {ex}");
                // the organizations count is filled by the last biometric server call: a later failure comes from the iiko server
                if (_grid.Rows[6].Cells["Status"].Value == null)
                {
                    _grid.Rows[4].Cells["Status"].Value = "Error";
                    _grid.Rows[4].Cells["Status"].Style.ForeColor = Color.Red;
                    _grid.Rows[0].Cells["Status"].Value = "Error";
                    _grid.Rows[0].Cells["Status"].Style.ForeColor = Color.Red;
                }
                // The back and front licence queries are retried in their own try, so a second
                // failure is only logged and the table keeps the values already set. The face
                // licence row is not retried.
                try
                {
                    var apifacep = WebRequest.CreateHttp(new Uri(SettingsLoader.Instance.IikoServerAddress + "resto/api/licence/info?moduleId=36029602"));
                    apifacep.Method = "GET";
                    apifacep.ContentType = "application/json";
                    apifacep.Timeout = 10000;
                    var responceapifacep = (HttpWebResponse)apifacep.GetResponse();
                    var resultapifacep = new StreamReader(responceapifacep.GetResponseStream()).ReadToEnd();
                    _grid.Rows[2].Cells["Status"].Value = Convert.ToInt32(resultapifacep);

                    var apilic = WebRequest.CreateHttp(new Uri(SettingsLoader.Instance.IikoServerAddress + "resto/api/licence/info?moduleId=36029701"));
                    apilic.Method = "GET";
                    apilic.ContentType = "application/json";
                    apilic.Timeout = 10000;
                    var responseapilic = (HttpWebResponse)apilic.GetResponse();
                    var resultapilic = new StreamReader(responseapilic.GetResponseStream()).ReadToEnd();
                    _grid.Rows[1].Cells["Status"].Value = Convert.ToInt32(resultapilic);
                }
                catch (Exception e)
                {
                    NLogger.Log.Error($"[MonitoringUserControl:FillMonitoring] Error: {e}");
                }
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // MonitoringUserControl
            // 
            this.Name = "MonitoringUserControl";
            this.ResumeLayout(false);

        }
    }
}
