/*
 * Modal dialog that edits two flags of the shared plugin settings: fingerprint authorization of
 * users and administrator mode. The constructor fills the check boxes from SettingsLoader. Submit
 * writes them back, saves them to the ACS server and reloads; Dismiss just closes.
 */
using System;
using System.Windows.Forms;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;

namespace LormeDor.iiko.Back.Plugins.Biometric.ExtraSettings
{
    /// <summary>
    /// Edits the plugin settings that no other form sets (UseAuthUserByFP, IsAdmin)
    /// </summary>
    public class ExtraSettingsBox : Form
    {
        private CheckBox UseAuthUserByFP;
        private CheckBox IsAdmin;
        private Button Submit;
        private Button Dismiss;
        private System.ComponentModel.IContainer _components = null;

        public ExtraSettingsBox()
        {
            InitializeComponent();
            SettingsData settings = SettingsLoader.Instance.Settings;
            if (settings != null)
            {
                UseAuthUserByFP.Checked = settings.UseAuthUserByFP;
                IsAdmin.Checked = settings.IsAdmin;
            }
        }

        /// <summary>
        /// Has the EventHandler signature, so it can be attached directly to a click event. The
        /// dialog is shown modally and disposed once it closes.
        /// </summary>
        public static void ChangeExternally(object s, EventArgs a)
        {
            using (var box = new ExtraSettingsBox())
            {
                box.ShowDialog();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _components != null)
            {
                _components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExtraSettingsBox));
            this.UseAuthUserByFP = new System.Windows.Forms.CheckBox();
            this.IsAdmin = new System.Windows.Forms.CheckBox();
            this.Submit = new System.Windows.Forms.Button();
            this.Dismiss = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // UseAuthUserByFP
            // 
            this.UseAuthUserByFP.AutoSize = true;
            this.UseAuthUserByFP.Location = new System.Drawing.Point(12, 12);
            this.UseAuthUserByFP.Name = "UseAuthUserByFP";
            this.UseAuthUserByFP.Text = "Authorization of users by fingerprint";
            this.UseAuthUserByFP.UseVisualStyleBackColor = true;
            // 
            // IsAdmin
            // 
            this.IsAdmin.AutoSize = true;
            this.IsAdmin.Location = new System.Drawing.Point(12, 42);
            this.IsAdmin.Name = "IsAdmin";
            this.IsAdmin.Text = "Administrator";
            this.IsAdmin.UseVisualStyleBackColor = true;
            // 
            // Submit
            // 
            this.Submit.Location = new System.Drawing.Point(28, 80);
            this.Submit.Name = "Submit";
            this.Submit.Size = new System.Drawing.Size(75, 23);
            this.Submit.Text = Resources.Save;
            this.Submit.UseVisualStyleBackColor = true;
            this.Submit.Click += new System.EventHandler(this.SaveSettings);
            // 
            // Dismiss
            // 
            this.Dismiss.Location = new System.Drawing.Point(191, 80);
            this.Dismiss.Name = "Dismiss";
            this.Dismiss.Size = new System.Drawing.Size(75, 23);
            this.Dismiss.Text = Resources.Dismiss;
            this.Dismiss.UseVisualStyleBackColor = true;
            this.Dismiss.Click += new System.EventHandler(this.Quit);
            // 
            // ExtraSettingsBox
            // 
            this.ClientSize = new System.Drawing.Size(331, 120);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Controls.Add(this.UseAuthUserByFP);
            this.Controls.Add(this.IsAdmin);
            this.Controls.Add(this.Submit);
            this.Controls.Add(this.Dismiss);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ExtraSettingsBox";
            this.Text = Resources.ProductName;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void Quit(object s, EventArgs a)
        {
            this.Close();
        }

        /// <summary>
        /// Changes the loaded settings object and saves it. A false result from
        /// TrySaveSettingsToAcs is turned into an exception so that it shares the error path, and a
        /// null Settings ends there as well. Settings are reloaded only after a successful save,
        /// and the dialog closes after both success and failure.
        /// </summary>
        private void SaveSettings(object s, EventArgs a)
        {
            try
            {
                SettingsData settings = SettingsLoader.Instance.Settings;
                settings.UseAuthUserByFP = UseAuthUserByFP.Checked;
                settings.IsAdmin = IsAdmin.Checked;

                if (!SettingsLoader.Instance.TrySaveSettingsToAcs(settings))
                {
                    throw new Exception("Failed to save settings to acs server");
                }
                SettingsLoader.Instance.LoadSettings();
                NLogger.Log.Info($"[ExtraSettingsBox:SaveSettings] UseAuthUserByFP: {settings.UseAuthUserByFP}, IsAdmin: {settings.IsAdmin}");
                MessageBox.Show(Resources.SettingsApplied, Resources.ProductName);
            }
            catch (Exception e)
            {
                NLogger.Log.Error($"[ExtraSettingsBox:SaveSettings] Error: {e}");
                MessageBox.Show(Resources.FailApi, Resources.ProductName);
            }
            this.Close();
        }
    }
}
