/*
 * Dialog that collects the address of an old biometric server and an organization number, stores
 * them through OldSettingsLoader and starts the transfer of that organization's employees. Dismiss
 * instead sets OldSettingsLoader.Exit and closes.
 */
using System;
using System.Windows.Forms;
using LormeDor.iiko.Back.Plugins.Biometric;
using LormeDor.iiko.Back.Plugins.Biometric.OldSettings;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;

namespace GetID.Back
{
    /// <summary>
    /// Asks for the old biometric server and the organization number, then transfers its employees and fingerprints
    /// </summary>
    public class OldConfigInputBox : Form
    {
        private Label ServerAddressLabel;
        private TextBox ServerAddressBox;
        private Label OrgNumberLabel;
        private TextBox OrgNumberBox;
        private Button Submit;
        private Button Dismiss;
        private System.ComponentModel.IContainer _components = null;

        public OldConfigInputBox()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _components != null)
            {
                _components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The window icon is read from ExtraSettingsBox's resources.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LormeDor.iiko.Back.Plugins.Biometric.ExtraSettings.ExtraSettingsBox));
            this.ServerAddressLabel = new System.Windows.Forms.Label();
            this.ServerAddressBox = new System.Windows.Forms.TextBox();
            this.OrgNumberLabel = new System.Windows.Forms.Label();
            this.OrgNumberBox = new System.Windows.Forms.TextBox();
            this.Submit = new System.Windows.Forms.Button();
            this.Dismiss = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // ServerAddressLabel
            // 
            this.ServerAddressLabel.AutoSize = true;
            this.ServerAddressLabel.Location = new System.Drawing.Point(8, 12);
            this.ServerAddressLabel.Name = "ServerAddressLabel";
            this.ServerAddressLabel.Text = Resources.ServerAddress;
            // 
            // ServerAddressBox
            // 
            this.ServerAddressBox.Location = new System.Drawing.Point(12, 34);
            this.ServerAddressBox.Name = "ServerAddressBox";
            this.ServerAddressBox.Size = new System.Drawing.Size(254, 26);
            // 
            // OrgNumberLabel
            // 
            this.OrgNumberLabel.AutoSize = true;
            this.OrgNumberLabel.Location = new System.Drawing.Point(8, 66);
            this.OrgNumberLabel.Name = "OrgNumberLabel";
            this.OrgNumberLabel.Text = Resources.OrgNumber;
            // 
            // OrgNumberBox
            // 
            this.OrgNumberBox.Location = new System.Drawing.Point(12, 88);
            this.OrgNumberBox.Name = "OrgNumberBox";
            this.OrgNumberBox.Size = new System.Drawing.Size(254, 26);
            // 
            // Submit
            // 
            this.Submit.Location = new System.Drawing.Point(28, 126);
            this.Submit.Name = "Submit";
            this.Submit.Size = new System.Drawing.Size(75, 23);
            this.Submit.Text = Resources.Submit;
            this.Submit.UseVisualStyleBackColor = true;
            this.Submit.Click += new System.EventHandler(this.CheckApplyData);
            // 
            // Dismiss
            // 
            this.Dismiss.Location = new System.Drawing.Point(191, 126);
            this.Dismiss.Name = "Dismiss";
            this.Dismiss.Size = new System.Drawing.Size(75, 23);
            this.Dismiss.Text = Resources.Dismiss;
            this.Dismiss.UseVisualStyleBackColor = true;
            this.Dismiss.Click += new System.EventHandler(this.Quit);
            // 
            // OldConfigInputBox
            // 
            this.ClientSize = new System.Drawing.Size(331, 166);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Controls.Add(this.ServerAddressLabel);
            this.Controls.Add(this.ServerAddressBox);
            this.Controls.Add(this.OrgNumberLabel);
            this.Controls.Add(this.OrgNumberBox);
            this.Controls.Add(this.Submit);
            this.Controls.Add(this.Dismiss);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "OldConfigInputBox";
            this.Text = Resources.TransferButton;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void Quit(object s, EventArgs a)
        {
            OldSettingsLoader.Exit = true;
            this.Close();
        }

        /// <summary>
        /// Rejects a blank address or a number that doesn't parse as int and keeps the dialog open:
        /// "12" passes, while "12a" or an empty box fails. Valid input is saved before the
        /// transfer, so a failed save means no transfer is tried. Any error shows ErrorSend, and
        /// the dialog closes after success or error.
        /// </summary>
        private void CheckApplyData(object s, EventArgs e)
        {
            if (String.IsNullOrWhiteSpace(ServerAddressBox.Text) || !int.TryParse(OrgNumberBox.Text, out int numberBD))
            {
                MessageBox.Show(Resources.LoginError, Resources.ProductName);
                return;
            }

            try
            {
                OldSettingsLoader.SaveSettings(new OldSettingsData { NameServerBD = ServerAddressBox.Text, NumberBD = numberBD });
                OldSettingsLoader.GetEmployeesData();
                NLogger.Log.Info($"[OldConfigInputBox:CheckApplyData] Employees of organization {numberBD} were transferred from {ServerAddressBox.Text}");
                MessageBox.Show(Resources.SettingsApplied, Resources.ProductName);
            }
            catch (Exception error)
            {
                NLogger.Log.Error($"[OldConfigInputBox:CheckApplyData] Error: {error}");
                MessageBox.Show(Resources.ErrorSend, Resources.ProductName);
            }
            this.Close();
        }
    }
}
