  /*
   * Builds the settings page of the biometric plugin in the back office: it shows either a
   * registration screen or the settings form, fills the form from stored settings, lets the user
   * test the ACS and iiko connections, and saves the edited settings. The constructor and
   * RebuildPage both run InitializeComponent and then UpdatePage, which checks registration, fills
   * the server and chain labels, and calls FillCustomerData. FillCustomerData sets _prevSettings
   * and _hasPrevSettings, and the iiko check, CheckApplyData and the changelog builder read them
   * later, so those handlers rely on a fill having run first. After a save or a registration
   * dialog the whole page is disposed and rebuilt, so every control is read again from fresh
   * settings.
   */
  using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LormeDor.Biometric.ApiClient;
using System.Windows.Forms;
using System.Security.Cryptography;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using System.Net;
using LormeDor.iiko.Back.Plugins.Biometric.iikoApi;
using Resto.Framework.Data;
using Resto.Data;
using System.Reflection;
using System.Threading;
using LormeDor.iiko.Back.Plugins.Biometric.Helpers;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Registration;

namespace LormeDor.iiko.Back.Plugins.Biometric
{
    /// <summary>
    /// CoreSettingsUserControl defines methods and fields for UI of Core settings
    /// </summary>
    public class CoreSettingsUserControl : UserControl
    {

        /// <summary>
        /// checks if server already registred
        /// </summary>
        private bool isServerReg = false;

        /// <summary>
        /// Provides data about last settings 
        /// </summary>
        private bool _hasPrevSettings = false;

        /// <summary>
        /// Contains plugin settings collected from the Office
        /// </summary>
        private SettingsData _prevSettings = null;

        /// <summary>
        /// Defines connection status values
        /// </summary>
        private enum ConnectionStatus
        {
            /// <summary>
            /// Unknown matches the text the designer gives both status labels at build time;
            /// ChangeConnectionStatus maps each of the three values to a resource text and a
            /// colour.
            /// </summary>
            Unknown,
            Ok,
            Error
        }
        /// <summary>
        /// value indicates iiko server connection status
        /// </summary>

        private ConnectionStatus iikoConnectionStatus = ConnectionStatus.Unknown;

        /// <summary>
        /// value indicates acs server connection status
        /// </summary>

        private ConnectionStatus acsConnectionStatus = ConnectionStatus.Unknown;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label TimeControlSettingsHeader;
        private System.Windows.Forms.Label ConnectedToServer;
        private System.Windows.Forms.Label ConnectedToChainLabel;
        /// <summary>
        /// Filled by FillCustomerData from Helper.GetIikoServerAddress. It is the default for the
        /// chain address box and is saved as IikoServerAddress.
        /// </summary>
        private string serverUrl;
        private CheckBox UseAttendanceDurationLimitByWorkHours;
        private CheckBox CloseAttendancesAsOpened;
        private DateTimePicker WorkHoursEndTime;
        private TextBox LoginBox;
        private TextBox PasBox;
        private TextBox AttendanceToSendServerAddress;
        private Button SubmitButton;
        private Label OfficeSettingsTitle;
        private Label FrontSettingsTitle;
        private TextBox SyncMinutesCount;
        private TextBox RetryCount;
        private TextBox Threshold;
        private TextBox Password;
        private TextBox UserName;
        private Button NewServer;
        private Label label3;
        private Label LoginTitle;
        private Label PasswordTitle;
        private Label AttendanceAddressTitle;
        private Label ThresholdTitle;
        private Label NumberOfAttemptsTitle;
        private Label SynchronizationTimeoutTitle;
        private Label UserNameTitle;
        private Label PaswordTitle;
        /// <summary>
        /// When checked, both the iiko check and the save reuse the stored front password hash from
        /// _prevSettings instead of hashing the Password box.
        /// </summary>
        private CheckBox passIgnore;
        private Label StripLine1;
        private Label StripLine2;
        private Label IsConnectedToChain;
        private Label ServerNotRegistrdTitle;
        private Button AddChain;
        private Button ConnectToChainButton;
        private Button button2;
        private Label IikoServerConnectionStatus;
        private Button IikoServerConnectionButton;
        private Label IikoServerConnectionStatusLabel;
        private Label IikoServerConnectionCheck;
        private Label ServerUrlExample;
        private Label AcsServerConnectionCheck;
        private Label AcsServerConnectionStatus;
        private Label AcsServerConnectionStatusLabel;
        private Button ACSServerConnectionButton;
        private CheckBox CloseConflictAttendances;

        /// <summary>
        /// Initializes the new instance of CoreSettingsUserControl class
        /// </summary>
        public CoreSettingsUserControl()
        {
            // UpdatePage must run after InitializeComponent because it writes into the controls
            // that InitializeComponent creates.
            NLogger.Log.Debug("InitializeComponent: Start CoreSettingsUserControl");
            InitializeComponent();

            UpdatePage();
        }

        /// <summary>
        /// Disposes the page's controls and builds the page anew
        /// </summary>
        private void RebuildPage()
        {
            // Disposing a WinForms control removes it from its parent's Controls collection, so
            // index 0 always holds the next remaining control and the loop ends once the
            // collection is empty.
            while (Controls.Count > 0)
            {
                Controls[0].Dispose();
            }
            // Creates a fresh set of controls in their designer state (passIgnore unchecked,
            // Password enabled, status labels unknown), which the toggling handlers below depend
            // on.
            InitializeComponent();
            UpdatePage();
        }

        private void UpdatePage()
        {
            // Stored in the field; Reg also reads registration into it before rebuilding.
            isServerReg = Helper.IsServerRegistred();

            try
            {
                // Any failure here, such as missing organization data, is only logged, and the
                // rest of the page still builds.
                Organization organization = Helper.GetOrgInfo();
                ConnectedToServer.Text = Properties.Resources.InBioServer + "  " + organization.Title;

                // A count above one is read as membership in a chain: the label turns green and
                // the connect button is hidden. Otherwise the designer's red "not connected" text
                // stays.
                if (Helper.GetOrganizationsCount() > 1)
                {
                    IsConnectedToChain.Text = Properties.Resources.ConnectedToChain;
                    IsConnectedToChain.ForeColor = System.Drawing.Color.Green;
                    ConnectToChainButton.Hide();
                }
            }
            catch (Exception ex)
            {
                NLogger.Log.Error(string.Format("{0}", ex));
            }

            // When the server is not registered, every form control is removed and only the
            // registration button, its notice and the add-to-chain button remain. FillCustomerData
            // below still fills the detached controls.
            if (!isServerReg)
            {
                Controls.Clear();
                Controls.Add(NewServer);
                Controls.Add(ServerNotRegistrdTitle);
                Controls.Add(AddChain);
            }

            FillCustomerData();
        }

        /// <summary>
        /// Pre-fills the form with the values received from the Office
        /// </summary>
        public void FillCustomerData()
        {
            try
            {
                // Read first so the catch block below can also use it as the fallback chain
                // address.
                serverUrl = Helper.GetIikoServerAddress();

                // Get Plugin Settings
                SettingsData setting = SettingsLoader.Instance.Settings;

                // A non-null result replaces _prevSettings. When the result is null and no earlier
                // fill stored settings, _prevSettings stays null and the reads below throw, so the
                // catch block's defaults are what the user sees.
                if (setting != null)
                {
                    // Checking the box raises passIgnore_CheckedChanged, which toggles the freshly
                    // enabled Password box to disabled.
                    passIgnore.Checked = true;
                    _hasPrevSettings = true;
                    _prevSettings = setting;
                }

                UserName.Text = _prevSettings.UserName != null ? _prevSettings.UserName :  "admin";
                AttendanceToSendServerAddress.Text = _prevSettings.Chain != null ? _prevSettings.Chain : serverUrl;
                LoginBox.Text = _prevSettings.Login != null ? _prevSettings.Login : "login";
                PasBox.Text = _prevSettings.Pas != null ? _prevSettings.Pas : "***";
                // A zero value, as in settings that were never set, shows as a default:
                // SyncMinutesCount 0 shows "300", 15 shows "15". RetryCount and Threshold follow
                // the same rule with 5 and 65.
                SyncMinutesCount.Text = _prevSettings.SyncMinutesCount.ToString() != "0" ? _prevSettings.SyncMinutesCount.ToString() : "300";
                RetryCount.Text = _prevSettings.RetryCount.ToString() != "0" ? _prevSettings.RetryCount.ToString() :"5";
                Threshold.Text = _prevSettings.Threshold.ToString() != "0" ? _prevSettings.Threshold.ToString() : "65";
                // The designer leaves the checkbox enabled, so this evaluates to TimeControlCheck
                // itself: true checks the box and false clears it.
                CloseConflictAttendances.Checked = _prevSettings.TimeControlCheck ? CloseConflictAttendances.Enabled : !CloseConflictAttendances.Enabled;
                UseAttendanceDurationLimitByWorkHours.Checked = _prevSettings.UseAttendanceDurationLimitByWorkHours;
                // Setting Checked above raises the handler that toggles the visibility of both
                // dependent controls. These explicit assignments then make their final visibility
                // equal the checkbox state whichever way the toggle went.
                CloseAttendancesAsOpened.Visible = UseAttendanceDurationLimitByWorkHours.Checked;
                CloseAttendancesAsOpened.Checked = _prevSettings.CloseAttendancesAsOpened;
                WorkHoursEndTime.Visible = UseAttendanceDurationLimitByWorkHours.Checked;
                // The literal denotes midnight on 1 January of year 1, the default DateTime held
                // by a setting that was never saved. Such a value is replaced by the current time.
                WorkHoursEndTime.Value = _prevSettings.WorkHoursEndTime != DateTime.Parse("01.01.0001 0:00:00")
                    ? _prevSettings.WorkHoursEndTime : DateTime.Now; 
            }
            catch (Exception ex)
            {
                // Restores the same defaults the ternaries above use for the text boxes. The
                // checkboxes and the time picker keep whatever state they had reached.
                NLogger.Log.Error(string.Format("InitializeComponent: FillCustomerData Error {0}", ex));
                UserName.Text = "admin";
                AttendanceToSendServerAddress.Text = serverUrl;
                LoginBox.Text = "login";
                PasBox.Text = "***";
                SyncMinutesCount.Text = "300";
                RetryCount.Text = "5";
                Threshold.Text = "65";
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.LoginBox = new System.Windows.Forms.TextBox();
            this.PasBox = new System.Windows.Forms.TextBox();
            this.AttendanceToSendServerAddress = new System.Windows.Forms.TextBox();
            this.SubmitButton = new System.Windows.Forms.Button();
            this.OfficeSettingsTitle = new System.Windows.Forms.Label();
            this.FrontSettingsTitle = new System.Windows.Forms.Label();
            this.SyncMinutesCount = new System.Windows.Forms.TextBox();
            this.RetryCount = new System.Windows.Forms.TextBox();
            this.Threshold = new System.Windows.Forms.TextBox();
            this.Password = new System.Windows.Forms.TextBox();
            this.UserName = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.LoginTitle = new System.Windows.Forms.Label();
            this.PasswordTitle = new System.Windows.Forms.Label();
            this.AttendanceAddressTitle = new System.Windows.Forms.Label();
            this.ThresholdTitle = new System.Windows.Forms.Label();
            this.NumberOfAttemptsTitle = new System.Windows.Forms.Label();
            this.SynchronizationTimeoutTitle = new System.Windows.Forms.Label();
            this.UserNameTitle = new System.Windows.Forms.Label();
            this.PaswordTitle = new System.Windows.Forms.Label();
            this.passIgnore = new System.Windows.Forms.CheckBox();
            this.StripLine1 = new System.Windows.Forms.Label();
            this.StripLine2 = new System.Windows.Forms.Label();
            this.ConnectToChainButton = new System.Windows.Forms.Button();
            this.CloseConflictAttendances = new System.Windows.Forms.CheckBox();
            this.TimeControlSettingsHeader = new System.Windows.Forms.Label();
            this.ConnectedToServer = new System.Windows.Forms.Label();
            this.ConnectedToChainLabel = new System.Windows.Forms.Label();
            this.NewServer = new System.Windows.Forms.Button();
            this.ServerNotRegistrdTitle = new System.Windows.Forms.Label();
            this.AddChain = new System.Windows.Forms.Button();
            this.IsConnectedToChain = new System.Windows.Forms.Label();
            this.button2 = new System.Windows.Forms.Button();
            this.IikoServerConnectionStatusLabel = new System.Windows.Forms.Label();
            this.IikoServerConnectionStatus = new System.Windows.Forms.Label();
            this.IikoServerConnectionCheck = new System.Windows.Forms.Label();
            this.IikoServerConnectionButton = new System.Windows.Forms.Button();
            this.ServerUrlExample = new System.Windows.Forms.Label();
            this.AcsServerConnectionStatusLabel = new System.Windows.Forms.Label();
            this.AcsServerConnectionStatus = new System.Windows.Forms.Label();
            this.AcsServerConnectionCheck = new System.Windows.Forms.Label();
            this.ACSServerConnectionButton = new System.Windows.Forms.Button();
            this.UseAttendanceDurationLimitByWorkHours = new System.Windows.Forms.CheckBox();
            this.WorkHoursEndTime = new System.Windows.Forms.DateTimePicker();
            this.CloseAttendancesAsOpened = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // LoginBox
            // 
            this.LoginBox.Location = new System.Drawing.Point(16, 67);
            this.LoginBox.Name = "LoginBox";
            this.LoginBox.Size = new System.Drawing.Size(254, 20);
            this.LoginBox.TabIndex = 1;
            // 
            // PasBox
            // 
            this.PasBox.Location = new System.Drawing.Point(16, 127);
            this.PasBox.Name = "PasBox";
            this.PasBox.PasswordChar = '*';
            this.PasBox.Size = new System.Drawing.Size(254, 20);
            this.PasBox.TabIndex = 2;
            // 
            // AttendanceToSendServerAddress
            // 
            this.AttendanceToSendServerAddress.Location = new System.Drawing.Point(540, 295);
            this.AttendanceToSendServerAddress.Name = "AttendanceToSendServerAddress";
            this.AttendanceToSendServerAddress.Size = new System.Drawing.Size(254, 20);
            this.AttendanceToSendServerAddress.TabIndex = 3;
            // 
            // SubmitButton
            // 
            this.SubmitButton.Location = new System.Drawing.Point(13, 295);
            this.SubmitButton.Name = "SubmitButton";
            this.SubmitButton.Size = new System.Drawing.Size(90, 28);
            this.SubmitButton.TabIndex = 4;
            this.SubmitButton.Text = Properties.Resources.Submit;
            this.SubmitButton.UseVisualStyleBackColor = true;
            this.SubmitButton.Click += new System.EventHandler(this.CheckApplyData);
            // 
            // OfficeSettingsTitle
            // 
            this.OfficeSettingsTitle.AutoSize = true;
            this.OfficeSettingsTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.OfficeSettingsTitle.Location = new System.Drawing.Point(9, 9);
            this.OfficeSettingsTitle.Name = "OfficeSettingsTitle";
            this.OfficeSettingsTitle.Size = new System.Drawing.Size(111, 20);
            this.OfficeSettingsTitle.TabIndex = 13;
            this.OfficeSettingsTitle.Text = Properties.Resources.OfficeSettings;
            // 
            // FrontSettingsTitle
            // 
            this.FrontSettingsTitle.AutoSize = true;
            this.FrontSettingsTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FrontSettingsTitle.Location = new System.Drawing.Point(536, 9);
            this.FrontSettingsTitle.Name = "FrontSettingsTitle";
            this.FrontSettingsTitle.Size = new System.Drawing.Size(107, 20);
            this.FrontSettingsTitle.TabIndex = 14;
            this.FrontSettingsTitle.Text = Properties.Resources.FrontSettings;
            // 
            // SyncMinutesCount
            // 
            this.SyncMinutesCount.Location = new System.Drawing.Point(540, 169);
            this.SyncMinutesCount.Name = "SyncMinutesCount";
            this.SyncMinutesCount.Size = new System.Drawing.Size(254, 20);
            this.SyncMinutesCount.TabIndex = 7;
            // 
            // RetryCount
            // 
            this.RetryCount.Location = new System.Drawing.Point(540, 118);
            this.RetryCount.Name = "RetryCount";
            this.RetryCount.Size = new System.Drawing.Size(254, 20);
            this.RetryCount.TabIndex = 8;
            // 
            // Threshold
            // 
            this.Threshold.Location = new System.Drawing.Point(540, 67);
            this.Threshold.Name = "Threshold";
            this.Threshold.Size = new System.Drawing.Size(254, 20);
            this.Threshold.TabIndex = 9;
            // 
            // Password
            // 
            this.Password.Location = new System.Drawing.Point(540, 422);
            this.Password.Name = "Password";
            this.Password.PasswordChar = '*';
            this.Password.Size = new System.Drawing.Size(254, 20);
            this.Password.TabIndex = 10;
            this.Password.TextChanged += new System.EventHandler(this.Password_TextChanged);
            // 
            // UserName
            // 
            this.UserName.Location = new System.Drawing.Point(540, 374);
            this.UserName.Name = "UserName";
            this.UserName.Size = new System.Drawing.Size(254, 20);
            this.UserName.TabIndex = 11;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(12, 117);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(0, 20);
            this.label3.TabIndex = 15;
            // 
            // LoginTitle
            // 
            this.LoginTitle.AutoSize = true;
            this.LoginTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LoginTitle.Location = new System.Drawing.Point(13, 47);
            this.LoginTitle.Name = "LoginTitle";
            this.LoginTitle.Size = new System.Drawing.Size(40, 16);
            this.LoginTitle.TabIndex = 16;
            this.LoginTitle.Text = Properties.Resources.Login;
            // 
            // PasswordTitle
            // 
            this.PasswordTitle.AutoSize = true;
            this.PasswordTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.PasswordTitle.Location = new System.Drawing.Point(13, 106);
            this.PasswordTitle.Name = "PasswordTitle";
            this.PasswordTitle.Size = new System.Drawing.Size(67, 16);
            this.PasswordTitle.TabIndex = 17;
            this.PasswordTitle.Text = Properties.Resources.Password;
            // 
            // AttendanceAddressTitle
            // 
            this.AttendanceAddressTitle.AutoSize = true;
            this.AttendanceAddressTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.AttendanceAddressTitle.Location = new System.Drawing.Point(537, 254);
            this.AttendanceAddressTitle.Name = "AttendanceAddressTitle";
            this.AttendanceAddressTitle.Size = new System.Drawing.Size(334, 16);
            this.AttendanceAddressTitle.TabIndex = 26;
            this.AttendanceAddressTitle.Text = Properties.Resources.Chain;
            // 
            // ThresholdTitle
            // 
            this.ThresholdTitle.AutoSize = true;
            this.ThresholdTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ThresholdTitle.Location = new System.Drawing.Point(536, 46);
            this.ThresholdTitle.Name = "ThresholdTitle";
            this.ThresholdTitle.Size = new System.Drawing.Size(68, 16);
            this.ThresholdTitle.TabIndex = 18;
            this.ThresholdTitle.Text = Properties.Resources.Threshold;
            // 
            // NumberOfAttemptsTitle
            // 
            this.NumberOfAttemptsTitle.AutoSize = true;
            this.NumberOfAttemptsTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.NumberOfAttemptsTitle.Location = new System.Drawing.Point(536, 97);
            this.NumberOfAttemptsTitle.Name = "NumberOfAttemptsTitle";
            this.NumberOfAttemptsTitle.Size = new System.Drawing.Size(123, 16);
            this.NumberOfAttemptsTitle.TabIndex = 19;
            this.NumberOfAttemptsTitle.Text = Properties.Resources.NumberOfAttempts;
            // 
            // SynchronizationTimeoutTitle
            // 
            this.SynchronizationTimeoutTitle.AutoSize = true;
            this.SynchronizationTimeoutTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SynchronizationTimeoutTitle.Location = new System.Drawing.Point(536, 146);
            this.SynchronizationTimeoutTitle.Name = "SynchronizationTimeoutTitle";
            this.SynchronizationTimeoutTitle.Size = new System.Drawing.Size(185, 16);
            this.SynchronizationTimeoutTitle.TabIndex = 20;
            this.SynchronizationTimeoutTitle.Text = Properties.Resources.SynchronizationMinutesCount;
            // 
            // UserNameTitle
            // 
            this.UserNameTitle.AutoSize = true;
            this.UserNameTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.UserNameTitle.Location = new System.Drawing.Point(537, 355);
            this.UserNameTitle.Name = "UserNameTitle";
            this.UserNameTitle.Size = new System.Drawing.Size(73, 16);
            this.UserNameTitle.TabIndex = 23;
            this.UserNameTitle.Text = Properties.Resources.UserName;
            // 
            // PaswordTitle
            // 
            this.PaswordTitle.AutoSize = true;
            this.PaswordTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.PaswordTitle.Location = new System.Drawing.Point(537, 403);
            this.PaswordTitle.Name = "PaswordTitle";
            this.PaswordTitle.Size = new System.Drawing.Size(67, 16);
            this.PaswordTitle.TabIndex = 24;
            this.PaswordTitle.Text = Properties.Resources.Password;
            // 
            // passIgnore
            // 
            this.passIgnore.AccessibleName = "PassCheck";
            this.passIgnore.AutoSize = true;
            this.passIgnore.Location = new System.Drawing.Point(540, 448);
            this.passIgnore.Name = "passIgnore";
            this.passIgnore.Size = new System.Drawing.Size(104, 17);
            this.passIgnore.TabIndex = 25;
            this.passIgnore.Text = Properties.Resources.IgnorePassword;
            this.passIgnore.UseVisualStyleBackColor = true;
            this.passIgnore.CheckedChanged += new System.EventHandler(this.passIgnore_CheckedChanged);
            // 
            // StripLine1
            // 
            this.StripLine1.AutoSize = true;
            this.StripLine1.Location = new System.Drawing.Point(10, 171);
            this.StripLine1.Name = "StripLine1";
            this.StripLine1.Size = new System.Drawing.Size(343, 13);
            this.StripLine1.TabIndex = 30;
            this.StripLine1.Text = "________________________________________________________";
            // 
            // StripLine2
            // 
            this.StripLine2.AutoSize = true;
            this.StripLine2.Location = new System.Drawing.Point(10, 272);
            this.StripLine2.Name = "StripLine2";
            this.StripLine2.Size = new System.Drawing.Size(343, 13);
            this.StripLine2.TabIndex = 31;
            this.StripLine2.Text = "________________________________________________________";
            // 
            // ConnectToChainButton
            // 
            this.ConnectToChainButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F);
            this.ConnectToChainButton.Location = new System.Drawing.Point(228, 231);
            this.ConnectToChainButton.Name = "ConnectToChainButton";
            this.ConnectToChainButton.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.ConnectToChainButton.Size = new System.Drawing.Size(105, 29);
            this.ConnectToChainButton.TabIndex = 32;
            this.ConnectToChainButton.Text = Properties.Resources.Connect;
            this.ConnectToChainButton.UseVisualStyleBackColor = true;
            this.ConnectToChainButton.Click += new System.EventHandler(this.AddInChain);
            // 
            // CloseConflictAttendances
            // 
            this.CloseConflictAttendances.AccessibleName = "TimeControlCheck";
            this.CloseConflictAttendances.AutoSize = true;
            this.CloseConflictAttendances.Location = new System.Drawing.Point(540, 321);
            this.CloseConflictAttendances.Name = "CloseConflictAttendances";
            this.CloseConflictAttendances.Size = new System.Drawing.Size(356, 17);
            this.CloseConflictAttendances.TabIndex = 25;
            this.CloseConflictAttendances.Text = Properties.Resources.TimeControlCheckBox;
            this.CloseConflictAttendances.UseVisualStyleBackColor = true;
            // 
            // TimeControlSettingsHeader
            // 
            this.TimeControlSettingsHeader.AutoSize = true;
            this.TimeControlSettingsHeader.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TimeControlSettingsHeader.Location = new System.Drawing.Point(536, 219);
            this.TimeControlSettingsHeader.Name = "TimeControlSettingsHeader";
            this.TimeControlSettingsHeader.Size = new System.Drawing.Size(157, 20);
            this.TimeControlSettingsHeader.TabIndex = 34;
            this.TimeControlSettingsHeader.Text = Properties.Resources.TimeSettings;
            // 
            // ConnectedToServer
            // 
            this.ConnectedToServer.AutoSize = true;
            this.ConnectedToServer.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.75F);
            this.ConnectedToServer.Location = new System.Drawing.Point(13, 197);
            this.ConnectedToServer.Name = "ConnectedToServer";
            this.ConnectedToServer.Size = new System.Drawing.Size(118, 15);
            this.ConnectedToServer.TabIndex = 35;
            this.ConnectedToServer.Text = Properties.Resources.InBioServer;
            // 
            // ConnectedToChainLabel
            // 
            this.ConnectedToChainLabel.AutoSize = true;
            this.ConnectedToChainLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.75F);
            this.ConnectedToChainLabel.Location = new System.Drawing.Point(13, 240);
            this.ConnectedToChainLabel.Name = "ConnectedToChainLabel";
            this.ConnectedToChainLabel.Size = new System.Drawing.Size(115, 15);
            this.ConnectedToChainLabel.TabIndex = 36;
            this.ConnectedToChainLabel.Text = Properties.Resources.InBioChain;
            // 
            // NewServer
            // 
            this.NewServer.Location = new System.Drawing.Point(13, 50);
            this.NewServer.Name = "NewServer";
            this.NewServer.Size = new System.Drawing.Size(249, 48);
            this.NewServer.TabIndex = 28;
            this.NewServer.Text = Properties.Resources.ServerRegistration;
            this.NewServer.UseVisualStyleBackColor = true;
            this.NewServer.Click += new System.EventHandler(this.Reg);
            // 
            // ServerNotRegistrdTitle
            // 
            this.ServerNotRegistrdTitle.AutoSize = true;
            this.ServerNotRegistrdTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.75F);
            this.ServerNotRegistrdTitle.Location = new System.Drawing.Point(13, 20);
            this.ServerNotRegistrdTitle.Name = "ServerNotRegistrdTitle";
            this.ServerNotRegistrdTitle.Size = new System.Drawing.Size(441, 20);
            this.ServerNotRegistrdTitle.TabIndex = 31;
            this.ServerNotRegistrdTitle.Text = Properties.Resources.ServerNotReg;
            // 
            // AddChain
            // 
            this.AddChain.Location = new System.Drawing.Point(13, 110);
            this.AddChain.Name = "AddChain";
            this.AddChain.Size = new System.Drawing.Size(249, 49);
            this.AddChain.TabIndex = 32;
            this.AddChain.Text = Properties.Resources.AddNewServerChain;
            this.AddChain.UseVisualStyleBackColor = true;
            this.AddChain.Click += new System.EventHandler(this.AddInChain);
            // 
            // IsConnectedToChain
            // 
            this.IsConnectedToChain.AutoSize = true;
            this.IsConnectedToChain.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.75F);
            this.IsConnectedToChain.ForeColor = System.Drawing.Color.Red;
            this.IsConnectedToChain.Location = new System.Drawing.Point(134, 240);
            this.IsConnectedToChain.Name = "IsConnectedToChain";
            this.IsConnectedToChain.Size = new System.Drawing.Size(88, 15);
            this.IsConnectedToChain.TabIndex = 36;
            this.IsConnectedToChain.Text = Properties.Resources.NotConnectedToChain;
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(0, 0);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 0;
            // 
            // IikoServerConnectionStatusLabel
            // 
            this.IikoServerConnectionStatusLabel.AutoSize = true;
            this.IikoServerConnectionStatusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.IikoServerConnectionStatusLabel.Location = new System.Drawing.Point(800, 355);
            this.IikoServerConnectionStatusLabel.Name = "IikoServerConnectionStatusLabel";
            this.IikoServerConnectionStatusLabel.Size = new System.Drawing.Size(109, 15);
            this.IikoServerConnectionStatusLabel.TabIndex = 16;
            this.IikoServerConnectionStatusLabel.Text = Properties.Resources.ServerAddress;
            // 
            // IikoServerConnectionStatus
            // 
            this.IikoServerConnectionStatus.AutoSize = true;
            this.IikoServerConnectionStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.IikoServerConnectionStatus.Location = new System.Drawing.Point(910, 375);
            this.IikoServerConnectionStatus.Name = "IikoServerConnectionStatus";
            this.IikoServerConnectionStatus.Size = new System.Drawing.Size(59, 15);
            this.IikoServerConnectionStatus.TabIndex = 16;
            this.IikoServerConnectionStatus.Text = Properties.Resources.ConnectionStatusUnknown;
            // 
            // IikoServerConnectionCheck
            // 
            this.IikoServerConnectionCheck.AutoSize = true;
            this.IikoServerConnectionCheck.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.IikoServerConnectionCheck.Location = new System.Drawing.Point(800, 375);
            this.IikoServerConnectionCheck.Name = "IikoServerConnectionCheck";
            this.IikoServerConnectionCheck.Size = new System.Drawing.Size(104, 15);
            this.IikoServerConnectionCheck.TabIndex = 16;
            this.IikoServerConnectionCheck.Text = Properties.Resources.ConnectionStatus;
            // 
            // IikoServerConnectionButton
            // 
            this.IikoServerConnectionButton.Location = new System.Drawing.Point(803, 402);
            this.IikoServerConnectionButton.Name = "IikoServerConnectionButton";
            this.IikoServerConnectionButton.Size = new System.Drawing.Size(120, 40);
            this.IikoServerConnectionButton.TabIndex = 4;
            this.IikoServerConnectionButton.Text = Properties.Resources.CheckConnection;
            this.IikoServerConnectionButton.UseVisualStyleBackColor = true;
            this.IikoServerConnectionButton.Click += new System.EventHandler(this.CheckIikoServerConnection);
            // 
            // ServerUrlExample
            // 
            this.ServerUrlExample.AutoSize = true;
            this.ServerUrlExample.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ServerUrlExample.Location = new System.Drawing.Point(537, 272);
            this.ServerUrlExample.Name = "ServerUrlExample";
            this.ServerUrlExample.Size = new System.Drawing.Size(237, 15);
            this.ServerUrlExample.TabIndex = 26;
            this.ServerUrlExample.Text = Properties.Resources.ServerUrlExample;
            // 
            // AcsServerConnectionStatusLabel
            // 
            this.AcsServerConnectionStatusLabel.AutoSize = true;
            this.AcsServerConnectionStatusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.AcsServerConnectionStatusLabel.Location = new System.Drawing.Point(280, 48);
            this.AcsServerConnectionStatusLabel.Name = "AcsServerConnectionStatusLabel";
            this.AcsServerConnectionStatusLabel.Size = new System.Drawing.Size(167, 15);
            this.AcsServerConnectionStatusLabel.TabIndex = 16;
            this.AcsServerConnectionStatusLabel.Text = Properties.Resources.AcsServerConnectionStatusLabel;
            // 
            // AcsServerConnectionStatus
            // 
            this.AcsServerConnectionStatus.AutoSize = true;
            this.AcsServerConnectionStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.AcsServerConnectionStatus.Location = new System.Drawing.Point(390, 72);
            this.AcsServerConnectionStatus.Name = "AcsServerConnectionStatus";
            this.AcsServerConnectionStatus.Size = new System.Drawing.Size(59, 15);
            this.AcsServerConnectionStatus.TabIndex = 16;
            this.AcsServerConnectionStatus.Text = Properties.Resources.ConnectionStatusUnknown;
            // 
            // AcsServerConnectionCheck
            // 
            this.AcsServerConnectionCheck.AutoSize = true;
            this.AcsServerConnectionCheck.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.AcsServerConnectionCheck.Location = new System.Drawing.Point(280, 72);
            this.AcsServerConnectionCheck.Name = "AcsServerConnectionCheck";
            this.AcsServerConnectionCheck.Size = new System.Drawing.Size(104, 15);
            this.AcsServerConnectionCheck.TabIndex = 16;
            this.AcsServerConnectionCheck.Text = Properties.Resources.ConnectionStatus;
            // 
            // ACSServerConnectionButton
            // 
            this.ACSServerConnectionButton.Location = new System.Drawing.Point(283, 107);
            this.ACSServerConnectionButton.Name = "ACSServerConnectionButton";
            this.ACSServerConnectionButton.Size = new System.Drawing.Size(120, 40);
            this.ACSServerConnectionButton.TabIndex = 4;
            this.ACSServerConnectionButton.Text = Properties.Resources.CheckConnection;
            this.ACSServerConnectionButton.UseVisualStyleBackColor = true;
            this.ACSServerConnectionButton.Click += new System.EventHandler(this.CheckACSServerConnection);
            // 
            // UseAttendanceDurationLimitByWorkHours
            // 
            this.UseAttendanceDurationLimitByWorkHours.AccessibleName = "UseAttendanceDurationLimitByWorkHours";
            this.UseAttendanceDurationLimitByWorkHours.AutoSize = true;
            this.UseAttendanceDurationLimitByWorkHours.Location = new System.Drawing.Point(540, 478);
            this.UseAttendanceDurationLimitByWorkHours.Name = "UseAttendanceDurationLimitByWorkHours";
            this.UseAttendanceDurationLimitByWorkHours.Size = new System.Drawing.Size(145, 17);
            this.UseAttendanceDurationLimitByWorkHours.TabIndex = 25;
            this.UseAttendanceDurationLimitByWorkHours.Text = Properties.Resources.CloseAttendancesByWorkHours;
            this.UseAttendanceDurationLimitByWorkHours.UseVisualStyleBackColor = true;
            this.UseAttendanceDurationLimitByWorkHours.CheckedChanged += new System.EventHandler(this.UseAttendanceDurationLimitByWorkHours_CheckedChanged_1);
            // 
            // WorkHoursEndTime
            // 
            this.WorkHoursEndTime.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.WorkHoursEndTime.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.WorkHoursEndTime.Location = new System.Drawing.Point(540, 532);
            this.WorkHoursEndTime.Name = "WorkHoursEndTime";
            this.WorkHoursEndTime.ShowUpDown = true;
            this.WorkHoursEndTime.Size = new System.Drawing.Size(74, 20);
            this.WorkHoursEndTime.TabIndex = 10;
            // 
            // CloseAttendancesAsOpened
            // 
            this.CloseAttendancesAsOpened.AutoSize = true;
            this.CloseAttendancesAsOpened.Location = new System.Drawing.Point(539, 509);
            this.CloseAttendancesAsOpened.Name = "CloseAttendancesAsOpened";
            this.CloseAttendancesAsOpened.Size = new System.Drawing.Size(140, 17);
            this.CloseAttendancesAsOpened.TabIndex = 37;
            this.CloseAttendancesAsOpened.Text = Properties.Resources.CloseAttendancesAsOpened;
            this.CloseAttendancesAsOpened.UseVisualStyleBackColor = true;
            this.CloseAttendancesAsOpened.CheckedChanged += new System.EventHandler(this.CloseAttendancesAsOpened_CheckedChanged);
            // 
            // CoreSettingsUserControl
            // 
            this.Controls.Add(this.CloseAttendancesAsOpened);
            this.Controls.Add(this.IsConnectedToChain);
            this.Controls.Add(this.ConnectedToChainLabel);
            this.Controls.Add(this.ConnectedToServer);
            this.Controls.Add(this.TimeControlSettingsHeader);
            this.Controls.Add(this.ConnectToChainButton);
            this.Controls.Add(this.StripLine2);
            this.Controls.Add(this.StripLine1);
            this.Controls.Add(this.passIgnore);
            this.Controls.Add(this.PaswordTitle);
            this.Controls.Add(this.UserNameTitle);
            this.Controls.Add(this.AttendanceAddressTitle);
            this.Controls.Add(this.SynchronizationTimeoutTitle);
            this.Controls.Add(this.NumberOfAttemptsTitle);
            this.Controls.Add(this.ThresholdTitle);
            this.Controls.Add(this.PasswordTitle);
            this.Controls.Add(this.LoginTitle);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.Password);
            this.Controls.Add(this.UserName);
            this.Controls.Add(this.SyncMinutesCount); 
            this.Controls.Add(this.RetryCount);
            this.Controls.Add(this.FrontSettingsTitle);
            this.Controls.Add(this.Threshold);
            this.Controls.Add(this.OfficeSettingsTitle);
            this.Controls.Add(this.SubmitButton);
            this.Controls.Add(this.AttendanceToSendServerAddress);
            this.Controls.Add(this.PasBox);
            this.Controls.Add(this.LoginBox);
            this.Controls.Add(this.CloseConflictAttendances);
            this.Controls.Add(this.ACSServerConnectionButton);
            this.Controls.Add(this.AcsServerConnectionCheck);
            this.Controls.Add(this.AcsServerConnectionStatus);
            this.Controls.Add(this.AcsServerConnectionStatusLabel);
            this.Controls.Add(this.IikoServerConnectionStatusLabel);
            this.Controls.Add(this.IikoServerConnectionStatus);
            this.Controls.Add(this.IikoServerConnectionCheck);
            this.Controls.Add(this.IikoServerConnectionButton);
            this.Controls.Add(this.ServerUrlExample);
            this.Controls.Add(this.UseAttendanceDurationLimitByWorkHours);
            this.Controls.Add(this.WorkHoursEndTime);
            this.Name = "CoreSettingsUserControl";
            this.Size = new System.Drawing.Size(1448, 815);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion


        #region Event handlers
        /// <summary>
        /// Adds server chain 
        /// </summary>
        /// <param name="s">Sender</param>
        /// <param name="a">Arguments</param>
        private void AddInChain(object s, EventArgs a)
        {
            // ShowDialog blocks until the dialog closes. Its result is not inspected, so the page
            // is rebuilt whether or not the user completed the chain step.
            ChainForRegServersInputBox chainInputBox = new ChainForRegServersInputBox();

            chainInputBox.ShowDialog();

            NewServer.Hide();
            ServerNotRegistrdTitle.Hide();
            AddChain.Hide();
            // The rebuild calls UpdatePage again, which re-reads registration and chain membership
            // and picks the registration screen or the full form to match.
            RebuildPage();
            
        }
        /// <summary>
        /// Handles the button click event. Registers new server with organization in the office. 
        /// </summary>
        /// <param name="s">Sender</param>
        /// <param name="a">Arguments</param>
        private void Reg(object s, EventArgs a)
        {
            // Modal registration dialog. As with AddInChain, the outcome is not checked here, and
            // RebuildPage decides what to show from the fresh registration state.
            RegInputBox regInputBox = new RegInputBox();

            regInputBox.ShowDialog();

            NewServer.Hide();
            ServerNotRegistrdTitle.Hide();
            AddChain.Hide();
            isServerReg = Helper.IsServerRegistred();
            RebuildPage();
        }
        /// <summary>
        /// Checks ACS Server Connection
        /// </summary>
        /// <param name="s">Sender</param>
        /// <param name="e">Arguments</param>
        private void CheckACSServerConnection(object s, EventArgs e)
        {
            try
            {
                // Tests the current login and password box values against the ACS server without
                // saving them.
                var serverStatus = Helper.GetServerConnectionStatus(LoginBox.Text, PasBox.Text);
                if (serverStatus == HttpStatusCode.OK)
                {
                    acsConnectionStatus = ConnectionStatus.Ok;
                    ChangeConnectionStatus(AcsServerConnectionStatus, acsConnectionStatus);
                    MessageBox.Show(Properties.Resources.AcsConnectionSuccessful, Properties.Resources.ProductName);
                }
                else
                {
                    acsConnectionStatus = ConnectionStatus.Error;
                    ChangeConnectionStatus(AcsServerConnectionStatus, acsConnectionStatus);
                    // Only NotFound, Unauthorized and Forbidden produce a message. Any other
                    // non-OK code just sets the label to the error state.
                    if (serverStatus == HttpStatusCode.NotFound)
                    {
                        MessageBox.Show(Properties.Resources.CheckInternetConnection, Properties.Resources.ProductName);
                    }
                    if (serverStatus == HttpStatusCode.Unauthorized || serverStatus == HttpStatusCode.Forbidden)
                    {
                        MessageBox.Show(Properties.Resources.AcsAuthorizationError, Properties.Resources.ProductName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the status call is reported as a connectivity problem and
                // logged with its details.
                acsConnectionStatus = ConnectionStatus.Error;
                ChangeConnectionStatus(AcsServerConnectionStatus, acsConnectionStatus);
                MessageBox.Show(Properties.Resources.CheckInternetConnection, Properties.Resources.ProductName);
                NLogger.Log.Error(ex);
            }
        }

        /// <summary>
        /// Checks iiko server connection
        /// </summary>
        /// <param name="s">Sender</param>
        /// <param name="e">Arguments</param>
        private void CheckIikoServerConnection(object s, EventArgs e)
        {
            try
            {
                try
                {
                    NLogger.Log.Info("Trying to check connection with iiko server");
                    // The admin user is looked up only to get its main role, which the selected
                    // user must also hold. The selected user must have the login typed in UserName
                    // and must not be deleted.
                    IikoApiClient iikoClient = new IikoApiClient();
                    User adminUser = EntityManager.INSTANCE.GetAll<User>(x => x.LoginName == "admin").FirstOrDefault();
                    User user = EntityManager.INSTANCE.GetAll<User>(x => x.LoginName == UserName.Text && !x.Deleted).FirstOrDefault();
                    string passwordToCheck;
                    string iikoServerAddress = AttendanceToSendServerAddress.Text;
                    // Checks run in this order: server address, user existence, admin role, then
                    // authentication. Each failed step sets the error state, shows its own message
                    // and returns.
                    if (!Helper.CheckServerIiko(iikoServerAddress))
                    {
                        iikoConnectionStatus = ConnectionStatus.Error;
                        ChangeConnectionStatus(IikoServerConnectionStatus, iikoConnectionStatus);
                        NLogger.Log.Error("Wrong iiko server url: " + iikoServerAddress);
                        MessageBox.Show(Properties.Resources.IikoServerError, Properties.Resources.ProductName);
                        return;
                    }
                    if (user == null)
                    {
                        iikoConnectionStatus = ConnectionStatus.Error;
                        ChangeConnectionStatus(IikoServerConnectionStatus, iikoConnectionStatus);
                        NLogger.Log.Error("User with login " + UserName.Text + " not found!");
                        MessageBox.Show(Properties.Resources.IikoAuthorizationFailed, Properties.Resources.ProductName);
                        return;
                    }

                    NLogger.Log.Info(string.Format("User: {0} Is admin: {1} Role: {2}", user.LoginName, user.IsAdministrator, user.Role));
                    List<string> userRoleNames = new List<string>();
                    foreach (Role role in user.Roles)
                    {
                        userRoleNames.Add(role.NameLocal);
                    }

                    // Roles are compared by local name. A user whose role set includes the admin
                    // user's main role name passes, for example when both carry the same
                    // administrator role.
                    if (!userRoleNames.Contains(adminUser.MainRole.NameLocal))
                    {
                        iikoConnectionStatus = ConnectionStatus.Error;
                        ChangeConnectionStatus(IikoServerConnectionStatus, iikoConnectionStatus);
                        NLogger.Log.Error("Permission Denied: admin role not found");
                        MessageBox.Show(Properties.Resources.IikoPermissionDenied, Properties.Resources.ProductName);
                        return;
                    }
                    if (!passIgnore.Checked)
                    {
                        // The password is sent as a lower-case hex SHA-1 digest of its ASCII bytes
                        // with the dashes removed, 40 characters in all. Encoding.ASCII turns each
                        // non-ASCII character into '?' before hashing.
                        byte[] bytes = Encoding.ASCII.GetBytes(Password.Text);
                        SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
                        passwordToCheck = BitConverter.ToString(sha1.ComputeHash(bytes)).Replace("-", "").ToLower();
                    }
                    else
                    {
                        // With passIgnore checked, the hash saved earlier is used as it is, so the
                        // same stored value is checked against the server.
                        passwordToCheck = _prevSettings.Password;
                    }

                    // The status code returned is compared with OK only. Error codes that the
                    // client raises as a WebException are handled in the catch block below.
                    HttpStatusCode result = iikoClient.CheckCanUserAuth(iikoServerAddress, user.LoginName, passwordToCheck);
                    if (result == HttpStatusCode.OK)
                    {
                        iikoConnectionStatus = ConnectionStatus.Ok;
                        ChangeConnectionStatus(IikoServerConnectionStatus, iikoConnectionStatus);
                        NLogger.Log.Info("Authorization in iiko was completed successfully");
                        MessageBox.Show(Properties.Resources.IikoAuthorizationSuccessful, Properties.Resources.ProductName);
                    }
                    else
                    {
                        // Any other non-exception status is shown as a raw code, and the status
                        // label keeps its previous state.
                        NLogger.Log.Info(string.Format("Status code {0}", result));
                        MessageBox.Show(string.Format("Status code {0}", result), Properties.Resources.ProductName);
                    }
                }
                catch (WebException ex)
                {
                    iikoConnectionStatus = ConnectionStatus.Error;
                    ChangeConnectionStatus(IikoServerConnectionStatus, iikoConnectionStatus);
                    // A WebException without an HTTP response, such as a failed name lookup or a
                    // refused connection, has a null Response and is treated as a network problem.
                    HttpWebResponse httpWebResponse = (HttpWebResponse)ex.Response;
                    if (httpWebResponse == null)
                    {
                        NLogger.Log.Error(string.Format("Error reading the response. _check the server address and network connection. {0}", ex));
                        MessageBox.Show(Properties.Resources.CheckInternetConnection, Properties.Resources.ProductName);
                        return;
                    }
                    HttpStatusCode statusCode = httpWebResponse.StatusCode;
                    // Mapping of HTTP codes: 404 means a network or address problem, 401 and 403
                    // mean failed authorization, 405 means denied permission, and any other code
                    // is shown with the exception message.
                    if (statusCode == HttpStatusCode.NotFound)
                    {
                        MessageBox.Show(Properties.Resources.CheckInternetConnection, Properties.Resources.ProductName);
                        return;
                    }
                    if (statusCode == HttpStatusCode.Unauthorized || statusCode == HttpStatusCode.Forbidden)
                    {
                        MessageBox.Show(Properties.Resources.IikoAuthorizationFailed, Properties.Resources.ProductName);
                        return;
                    }
                    if (statusCode == HttpStatusCode.MethodNotAllowed)
                    {
                        NLogger.Log.Error("Permission Denied: Request not processed");
                        MessageBox.Show(Properties.Resources.IikoPermissionDenied, Properties.Resources.ProductName);
                        return;
                    }
                    NLogger.Log.Error(string.Format("Unknown network error: {0}", ex));
                    MessageBox.Show("Unknown network error: " + ex.Message, Properties.Resources.ProductName);
                    return;
                }
            }
            catch (Exception ex)
            {
                // The outer catch takes every non-web failure, including lookups that throw, and
                // reports it as a connectivity problem.
                iikoConnectionStatus = ConnectionStatus.Error;
                ChangeConnectionStatus(IikoServerConnectionStatus, iikoConnectionStatus);
                NLogger.Log.Error(ex);
                MessageBox.Show("Unknown error: " + Properties.Resources.CheckInternetConnection, Properties.Resources.ProductName);
            }

        }

        /// <summary>
        /// Check the applying data
        /// </summary>
        /// <param name="s">Sender</param>
        /// <param name="e">Arguments</param>
        private void CheckApplyData(object s, EventArgs e)
        {
            // Because && binds tighter than ||, this rejects two cases: an empty password while
            // passIgnore is unchecked, or passIgnore checked with no stored settings whose hash
            // could be reused.
            if (string.IsNullOrWhiteSpace(Password.Text) && !passIgnore.Checked || passIgnore.Checked && !_hasPrevSettings)
            {
                iikoConnectionStatus = ConnectionStatus.Error;
                ChangeConnectionStatus(IikoServerConnectionStatus, iikoConnectionStatus);
                MessageBox.Show(Properties.Resources.PasswordFieldMustNotBeEmpty, Properties.Resources.ProductName);
                return;
            }
            // The iiko status is set to OK only because the password rule passed; the iiko server
            // itself is not contacted during a save.
            iikoConnectionStatus = ConnectionStatus.Ok;
            ChangeConnectionStatus(IikoServerConnectionStatus, iikoConnectionStatus);
            // A save goes ahead only if the ACS server accepts the login and password in the
            // boxes. Any non-OK code stops it before anything is built.
            var serverStatus = Helper.GetServerConnectionStatus(LoginBox.Text, PasBox.Text);
            if (serverStatus != HttpStatusCode.OK)
            {
                acsConnectionStatus = ConnectionStatus.Error;
                ChangeConnectionStatus(AcsServerConnectionStatus, acsConnectionStatus);
                MessageBox.Show(Properties.Resources.AcsAuthorizationError, Properties.Resources.ProductName);
                return;
            }

            acsConnectionStatus = ConnectionStatus.Ok;
            ChangeConnectionStatus(AcsServerConnectionStatus, acsConnectionStatus);

            // Sets up Plugin Settings
            try
            {
                // Each save builds a fresh settings object, so any SettingsData field not assigned
                // below keeps its default instead of the stored value.
                SettingsData DataForSave = new SettingsData();
                DataForSave.ServerAddress = SettingsLoader.Instance.ServerAddress;
                DataForSave.Login = LoginBox.Text;
                DataForSave.Pas = PasBox.Text;
                // A token is fetched now with the entered credentials. If the request throws, the
                // catch below shows the exception and nothing is saved.
                DataForSave.ServerToken = TokenStorage.GetToken(new ApiClient(DataForSave.ServerAddress, 1000, DataForSave.Login, DataForSave.Pas), DataForSave.Login, DataForSave.Pas);
                DataForSave.Timeout = 10000;
                DataForSave.UserName = UserName.Text;
                // Convert.ToInt32 throws on non-numeric text, for example "abc" in RetryCount. The
                // exception goes to the outer catch, and no settings are sent.
                DataForSave.RetryCount = Convert.ToInt32(RetryCount.Text);
                DataForSave.SentryKey = "https://public-key-placeholder@sentry.example/1";
                DataForSave.SyncMinutesCount = Convert.ToInt32(SyncMinutesCount.Text);
                DataForSave.Threshold = Convert.ToInt32(Threshold.Text);
                DataForSave.IikoServerAddress = serverUrl;
                DataForSave.Chain = AttendanceToSendServerAddress.Text;
                DataForSave.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                DataForSave.TimeControlCheck = CloseConflictAttendances.Checked;
                DataForSave.UseAttendanceDurationLimitByWorkHours = UseAttendanceDurationLimitByWorkHours.Checked;
                DataForSave.WorkHoursEndTime = WorkHoursEndTime.Value;
                DataForSave.CloseAttendancesAsOpened = CloseAttendancesAsOpened.Checked;
                DataForSave.UseAuthUserByFP = _prevSettings?.UseAuthUserByFP ?? false; // set by ExtraSettingsBox, kept (none before the first save)
                DataForSave.IsAdmin = _prevSettings?.IsAdmin ?? false;

                // Uses the same hashing rule as the iiko connection check, so a hash that passed
                // that check is the one stored.
                if (!passIgnore.Checked)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(Password.Text);
                    SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
                    DataForSave.Password = BitConverter.ToString(sha1.ComputeHash(bytes)).Replace("-", "").ToLower();
                }
                else
                {
                    DataForSave.Password = _prevSettings.Password;
                }
                // Changelog failures, for example from a null _prevSettings, are logged and never
                // block the save.
                try
                {
                    // составляю сообщение лога только с теми изменениями, которые внес пользователь
                    string recentLog = GetSettingsChangedByUser(DataForSave);
                    if (!string.IsNullOrEmpty(recentLog))
                    {
                        NLogger.Log.Info(recentLog);
                        SettingsChanges.RecentLog = recentLog;
                    }
                }
                catch (Exception ex)
                {
                    NLogger.Log.Error(ex);
                }

                // A refused save becomes an exception so that it reaches the same message box as
                // every other failure in this block.
                if (!SettingsLoader.Instance.TrySaveSettingsToAcs(DataForSave))
                {
                    throw new Exception("Failed to save settings to acs server");
                }

                // Reloading the singleton means the FillCustomerData call made during the rebuild
                // below shows the values just saved.
                SettingsLoader.Instance.LoadSettings();
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, is shown to the user.
                MessageBox.Show(string.Format("{0}", ex), Properties.Resources.ProductName);
            }
            // Blocks the UI thread for 200 ms before the page is rebuilt.
            Thread.Sleep(200);

            // The rebuild and the service start below also run when the save failed, so the form
            // then shows the stored values again instead of the rejected input.
            RebuildPage();
            // обновление сервиса чтоб подхватил новые параметры в Application Settings
            BiometricPlugin.LimitAttendanceDurationService.Start();
        }

        /// <summary>
        /// Compares nine fields of the previous settings with the new ones and returns an empty
        /// string when none differ. For example, Threshold 65 to 70 adds the line "'Threshold' from
        /// '65' to '70'". Both passwords and the key are logged only as "changed", without values.
        /// Other fields, such as the work-hours options, are not compared.
        /// </summary>
        private string GetSettingsChangedByUser(SettingsData newSettings)
        {
            StringBuilder settingsLog = new StringBuilder();
            // заполняю только изменившиеся настройки
            if (_prevSettings.UserName != newSettings.UserName)
            {
                settingsLog.AppendLine("'Username' from '" + _prevSettings.UserName + "' to '" + newSettings.UserName + "'");
            }
            if (_prevSettings.Chain != newSettings.Chain)
            {
                settingsLog.AppendLine("'Address where attendance will be sent' from '" + _prevSettings.Chain + "' to '" + newSettings.Chain + "'");
            }
            if (_prevSettings.Login != newSettings.Login)
            {
                settingsLog.AppendLine("'Office Login' from '" + _prevSettings.Login + "' to '" + newSettings.Login + "'");
            }
            if (_prevSettings.Pas != newSettings.Pas)
            {
                settingsLog.AppendLine("'Office Password' changed");
            }
            if (_prevSettings.SyncMinutesCount != newSettings.SyncMinutesCount)
            {
                settingsLog.AppendLine(string.Format("'SyncMinutesCount' from '{0}' to '{1}'", _prevSettings.SyncMinutesCount, newSettings.SyncMinutesCount));
            }
            if (_prevSettings.RetryCount != newSettings.RetryCount)
            {
                settingsLog.AppendLine(string.Format("'RetryCount' from '{0}' to '{1}'", _prevSettings.RetryCount, newSettings.RetryCount));
            }
            if (_prevSettings.SentryKey != newSettings.SentryKey)
            {
                settingsLog.AppendLine("'SentryKey' changed");
            }
            if (_prevSettings.Threshold != newSettings.Threshold)
            {
                settingsLog.AppendLine(string.Format("'Threshold' from '{0}' to '{1}'", _prevSettings.Threshold, newSettings.Threshold));
            }
            if (_prevSettings.Password != newSettings.Password)
            {
                settingsLog.AppendLine("'Front Password' changed");
            }

            StringBuilder settingsChangelog = new StringBuilder();
            // The header, naming the current user and the plugin version, is added only when at
            // least one change line exists, so an empty result means nothing changed.
            if (settingsLog.Length > 0)
            {
                // The current user is found by matching the login returned by User.GetCurrentLogin
                // against all users.
                User user = EntityManager.INSTANCE.GetAll<User>().FirstOrDefault(u => u.LoginName == User.GetCurrentLogin());
                settingsChangelog.AppendLine(string.Format("User '{0} {1}' changed settings at {2}.", user.LoginName, user.NameLocal, DateTime.Now));
                settingsChangelog.AppendLine("Plugin version: " + newSettings.Version);
                settingsChangelog.Append(settingsLog);
                settingsChangelog.AppendLine();
            }
            return settingsChangelog.ToString();
        }
        /// <summary>
        /// Sets a status label's text and colour: black for unknown, green for OK, red for error.
        /// The connection checks pass either the iiko or the ACS label together with the matching
        /// field.
        /// </summary>
        private void ChangeConnectionStatus(Label label, ConnectionStatus connectionStatus)
        {
            switch (connectionStatus)
            {
                case ConnectionStatus.Unknown:
                    label.Text = Properties.Resources.ConnectionStatusUnknown;
                    label.ForeColor = System.Drawing.Color.Black;
                    break;
                case ConnectionStatus.Ok:
                    label.Text = Properties.Resources.ConnectionStatusOk;
                    label.ForeColor = System.Drawing.Color.Green;
                    break;
                case ConnectionStatus.Error:
                    label.Text = Properties.Resources.ConnectionStatusError;
                    label.ForeColor = System.Drawing.Color.Red;
                    break;
            }
        }

        /// <summary>
        /// Toggles instead of reading Checked, so Password stays enabled exactly while passIgnore
        /// is unchecked. This holds only because every rebuild starts both controls from their
        /// designer state.
        /// </summary>
        private void passIgnore_CheckedChanged(object sender, EventArgs e)
        {
            Password.Enabled = !Password.Enabled;
        }

        private void Password_TextChanged(object sender, EventArgs e)
        {
            
        }

        private void FrontSettingsTitle_Click(object sender, EventArgs e)
        {

        }

        private void TimeControlSettingsHeader_Click(object sender, EventArgs e)
        {

        }

        private void ThresholdTitle_Click(object sender, EventArgs e)
        {

        }

        private void UseAttendanceDurationLimitByWorkHours_CheckedChanged(object sender, EventArgs e)
        {

        }

        #endregion events


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Toggles like passIgnore_CheckedChanged. The two dependent controls stay in step with the
        /// checkbox because FillCustomerData sets their visibility explicitly after setting
        /// Checked.
        /// </summary>
        private void UseAttendanceDurationLimitByWorkHours_CheckedChanged_1(object sender, EventArgs e)
        {
            WorkHoursEndTime.Visible = !WorkHoursEndTime.Visible;
            CloseAttendancesAsOpened.Visible = !CloseAttendancesAsOpened.Visible;
        }

        private void CloseAttendancesAsOpened_CheckedChanged(object sender, EventArgs e)
        {

        }
    }
}
