/*
 * Dialog that collects an iiko login and password and starts server registration. Submit runs
 * CheckApplyData, which checks the input, calls RegLoader.RegisterServer and, on success, shows
 * InfoLoginPassword with the account stored in SettingsLoader. Dismiss just closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LormeDor.iiko.Back.Plugins.Biometric.Helpers;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using System.Threading;
namespace LormeDor.iiko.Back.Plugins.Biometric.Registration
{
    public class RegInputBox : Form
    {
        private TextBox PasswordBox;
        private Button Submit;
        private Button Dismiss;
        private Label TitleLabel;
        private Label PasswordLabel;
        private TextBox LoginIikoReg;
        private Label LoginLabel;
        private System.ComponentModel.IContainer _components = null;

        public RegInputBox()
        {
            InitializeComponent();
        }

        private void TextBox2_TextChanged(object sender, EventArgs e)
        {
        }

        private void Submit_Click(object sender, EventArgs e)
        {
        }

        private void TitleLabel_Click(object sender, EventArgs e)
        {
        }

        private void Label9_Click(object sender, EventArgs e)
        {
        }

        private void Label4_Click(object sender, EventArgs e)
        {
        }

        private void TextBox3_TextChanged(object sender, EventArgs e)
        {
        }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
        }

        private void label8_Click(object sender, EventArgs e)
        {
        }

        private void RegInputBox_Load(object sender, EventArgs e)
        {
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExtraSettings.ExtraSettingsBox));
            this.PasswordBox = new System.Windows.Forms.TextBox();
            this.LoginIikoReg = new System.Windows.Forms.TextBox();
            this.Submit = new System.Windows.Forms.Button();
            this.Dismiss = new System.Windows.Forms.Button();
            this.TitleLabel = new System.Windows.Forms.Label();
            this.PasswordLabel = new System.Windows.Forms.Label();
            this.LoginLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // TitleLabel
            // 
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TitleLabel.Location = new System.Drawing.Point(12, 12);
            this.TitleLabel.Name = "RegistrationStatusInfo";
            this.TitleLabel.Size = new System.Drawing.Size(280, 29);
            this.TitleLabel.TabIndex = 6;
            this.TitleLabel.Text = global::LormeDor.iiko.Back.Plugins.Biometric.Properties.Resources.RegisteringNewServer;
            this.TitleLabel.Click += new System.EventHandler(this.TitleLabel_Click);
            // 
            // LoginLabel
            // 
            this.LoginLabel.AutoSize = true;
            this.LoginLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LoginLabel.Location = new System.Drawing.Point(8, 38);
            this.LoginLabel.Name = "LoginLabel";
            this.LoginLabel.Size = new System.Drawing.Size(138, 25);
            this.LoginLabel.TabIndex = 0;
            this.LoginLabel.Text = global::LormeDor.iiko.Back.Plugins.Biometric.Properties.Resources.IikoLogin;
            // 
            // LoginIikoReg
            // 
            this.LoginIikoReg.Location = new System.Drawing.Point(12, 62);
            this.LoginIikoReg.Name = "LoginIikoReg";
            this.LoginIikoReg.Size = new System.Drawing.Size(254, 26);
            this.LoginIikoReg.TabIndex = 28;
            // 
            // PasswordLabel
            // 
            this.PasswordLabel.AutoSize = true;
            this.PasswordLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.PasswordLabel.Location = new System.Drawing.Point(8, 92);
            this.PasswordLabel.Name = "ConnectedToServer";
            this.PasswordLabel.Size = new System.Drawing.Size(181, 25);
            this.PasswordLabel.TabIndex = 3;
            this.PasswordLabel.Text = global::LormeDor.iiko.Back.Plugins.Biometric.Properties.Resources.IikoPassword;
            // 
            // PasswordBox
            // 
            this.PasswordBox.Location = new System.Drawing.Point(12, 113);
            this.PasswordBox.Name = "PasswordBox";
            this.PasswordBox.PasswordChar = '*';
            this.PasswordBox.Size = new System.Drawing.Size(254, 26);
            this.PasswordBox.TabIndex = 29;
            // 
            // Submit
            // 
            this.Submit.Location = new System.Drawing.Point(28, 150);
            this.Submit.Name = "Submit";
            this.Submit.Size = new System.Drawing.Size(75, 23);
            this.Submit.TabIndex = 4;
            this.Submit.Text = global::LormeDor.iiko.Back.Plugins.Biometric.Properties.Resources.Submit;
            this.Submit.UseVisualStyleBackColor = true;
            this.Submit.Click += new System.EventHandler(this.CheckApplyData);
            // 
            // Dismiss
            // 
            this.Dismiss.Location = new System.Drawing.Point(191, 150);
            this.Dismiss.Name = "Dismiss";
            this.Dismiss.Size = new System.Drawing.Size(75, 23);
            this.Dismiss.TabIndex = 5;
            this.Dismiss.Text = global::LormeDor.iiko.Back.Plugins.Biometric.Properties.Resources.Dismiss;
            this.Dismiss.UseVisualStyleBackColor = true;
            this.Dismiss.Click += new System.EventHandler(this.Quit);
            // 
            // RegInputBox
            // 
            this.ClientSize = new System.Drawing.Size(331, 190);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Controls.Add(this.LoginLabel);
            this.Controls.Add(this.PasswordLabel);
            this.Controls.Add(this.TitleLabel);
            this.Controls.Add(this.Dismiss);
            this.Controls.Add(this.Submit);
            this.Controls.Add(this.LoginIikoReg);
            this.Controls.Add(this.PasswordBox);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "RegInputBox";
            this.Text = global::LormeDor.iiko.Back.Plugins.Biometric.Properties.Resources.ProductName;
            this.Load += new System.EventHandler(this.RegInputBox_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }


        private void Quit(object s, EventArgs a)
        {
            this.Close();
        }

        /// <summary>
        /// Blank or whitespace fields show LoginError and keep the form open. A false result also
        /// returns early and leaves the form open for another try. Success and exceptions both
        /// reach the sleep and close.
        /// </summary>
        private void CheckApplyData(object s, EventArgs e)
        {
            if (String.IsNullOrWhiteSpace(LoginIikoReg.Text) || String.IsNullOrWhiteSpace(PasswordBox.Text) )
            {
                MessageBox.Show(Resources.LoginError, Resources.ProductName);
            }
            else
            {
                try
                {
                    bool isRegistered = RegLoader.RegisterServer(LoginIikoReg.Text, PasswordBox.Text);
                    if (!isRegistered) return;
                    // Shows the credentials saved in SettingsLoader settings, not the iiko login
                    // typed here; a null IikoServerAddress throws and is only logged.
                    InfoLoginPassword info = new InfoLoginPassword(SettingsLoader.Instance.Settings.Login, SettingsLoader.Instance.Settings.Pas, SettingsLoader.Instance.Settings.IikoServerAddress.ToString());
                    info.ShowDialog();
                }
                catch (Exception error)
                {
                    NLogger.Log.Error($"[RegInputBox:CheckApplyData] Error: {error}");
                }
                // Runs after the info dialog is closed, or after a logged exception, and then
                // closes this form.
                Thread.Sleep(200); this.Close();
            }
        }
    }
}
