/*
 * Shows the account login, password and server address after a successful registration in a
 * read-only box. The Save button writes the same three values to a text file on the desktop named
 * after the server.
 */
using LormeDor.iiko.Back.Plugins.Biometric.Helpers;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using System;
using System.Windows.Forms;

namespace LormeDor.iiko.Back.Plugins.Biometric.Registration
{
    public class InfoLoginPassword : Form
    {
        /// <summary>
        /// Kept so SaveToFile can write them after the constructor returns.
        /// </summary>
        private string _login;
        private string _password;
        private string _serverAddress;

        private Button SaveToFileButton;
        private Label RegistrationStatusInfo;
        private TextBox LoginAndPasswordShowBox;
        private Label Message;
        private System.ComponentModel.IContainer _components = null;

        public InfoLoginPassword(string login, string password, string serverAddress)
        {
            InitializeComponent(login, password, serverAddress);
        }

        private void InfoLoginPassword_Load(object sender, EventArgs e)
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

        private void InitializeComponent(string login, string password, string serverAddress)
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExtraSettings.ExtraSettingsBox));
            this._login = login;
            this._password = password;
            this._serverAddress = serverAddress;
            this.SaveToFileButton = new System.Windows.Forms.Button();
            this.RegistrationStatusInfo = new System.Windows.Forms.Label();
            this.LoginAndPasswordShowBox = new System.Windows.Forms.TextBox();
            this.Message = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // SaveToFileButton
            // 
            this.SaveToFileButton.Location = new System.Drawing.Point(118, 283);
            this.SaveToFileButton.Name = "SaveToFileButton";
            this.SaveToFileButton.Size = new System.Drawing.Size(129, 34);
            this.SaveToFileButton.TabIndex = 0;
            this.SaveToFileButton.Text = global::LormeDor.iiko.Back.Plugins.Biometric.Properties.Resources.Save;
            this.SaveToFileButton.UseVisualStyleBackColor = true;
            this.SaveToFileButton.Click += new System.EventHandler(this.SaveToFile);
            // 
            // RegistrationStatusInfo
            // 
            this.RegistrationStatusInfo.AutoSize = true;
            this.RegistrationStatusInfo.Location = new System.Drawing.Point(20, 24);
            this.RegistrationStatusInfo.Name = "RegistrationStatusInfo";
            this.RegistrationStatusInfo.Size = new System.Drawing.Size(51, 20);
            this.RegistrationStatusInfo.TabIndex = 1;
            this.RegistrationStatusInfo.Text = global::LormeDor.iiko.Back.Plugins.Biometric.Properties.Resources.ServerRegSuccessfully;
            // 
            // LoginAndPasswordShowBox
            // 
            this.LoginAndPasswordShowBox.Location = new System.Drawing.Point(58, 100);
            this.LoginAndPasswordShowBox.Multiline = true;
            this.LoginAndPasswordShowBox.Name = "LoginAndPasswordShowBox";
            this.LoginAndPasswordShowBox.ReadOnly = true;
            this.LoginAndPasswordShowBox.Size = new System.Drawing.Size(254, 160);
            this.LoginAndPasswordShowBox.TabIndex = 2;
            this.LoginAndPasswordShowBox.Text = "Login: " + login + "\r\nPassword: " + password + "\r\nServer: " + serverAddress;
            // 
            // Message
            // 
            this.Message.AutoSize = true;
            this.Message.Location = new System.Drawing.Point(20, 58);
            this.Message.Name = "Message";
            this.Message.Size = new System.Drawing.Size(51, 20);
            this.Message.TabIndex = 3;
            this.Message.Text = global::LormeDor.iiko.Back.Plugins.Biometric.Properties.Resources.SaveLogin;
            // 
            // InfoLoginPassword
            // 
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(380, 329);
            this.Controls.Add(this.Message);
            this.Controls.Add(this.LoginAndPasswordShowBox);
            this.Controls.Add(this.RegistrationStatusInfo);
            this.Controls.Add(this.SaveToFileButton);
            this.Name = "InfoLoginPassword";
            this.Text = global::LormeDor.iiko.Back.Plugins.Biometric.Properties.Resources.ProductName;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Load += new System.EventHandler(this.InfoLoginPassword_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }



        /// <summary>
        /// The StreamWriter replaces any existing file with the same name; lines are separated with
        /// "\n" here, unlike the "\r\n" in the text box. Errors are only logged, so the user sees
        /// no message on failure.
        /// </summary>
        private void SaveToFile(object s, EventArgs a)
        {
            try
            {
                var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                System.IO.StreamWriter file = new System.IO.StreamWriter(desktopPath + "\\Login-" + Helper.GetServerName() + ".txt");

                file.WriteLine("Login: " + _login + "\nPassword: " + _password + "\nServer: " + _serverAddress);
                file.Close();
                MessageBox.Show(Resources.SavedToDesktop, Resources.ProductName);
            }
            catch (Exception e)
            {
                NLogger.Log.Error($"[InfoLoginPassword:SaveToFile] Error: {e}");
            }
        }

    }
}
