/*
 * Dialog that adds this iiko server to a chain. The address and server name are prefilled from
 * Helper. On Submit the address is split into scheme-plus-host and port, all fields go into a
 * ChainData that ChainLoader saves, and the entered ACS login and password are then used to add
 * the server to the chain. Once the input is valid, the dialog closes whether this succeeds or
 * fails.
 */
using System;
using System.Windows.Forms;
using LormeDor.iiko.Back.Plugins.Biometric.Helpers;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;

namespace LormeDor.iiko.Back.Plugins.Biometric.Registration
{
    /// <summary>
    /// Adds this server to a chain: collects the chain settings and the chain's ACS login and password
    /// </summary>
    public class ChainForRegServersInputBox : Form
    {
        private Label TitleLabel;
        private TextBox ServerAddressBox;
        private TextBox OrgNameBox;
        private TextBox CompanyBox;
        private TextBox LoginIikoBox;
        private TextBox PasIikoBox;
        private TextBox LoginBox;
        private TextBox PasBox;
        private Button Submit;
        private Button Dismiss;
        private System.ComponentModel.IContainer _components = null;

        public ChainForRegServersInputBox()
        {
            InitializeComponent();
            ServerAddressBox.Text = Helper.GetIikoServerAddress();
            OrgNameBox.Text = Helper.GetServerName();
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
        /// Places the label at the given top and its text box 22 pixels below, adding both to the
        /// form's Controls; callers space fields 50 pixels apart. PasswordChar '*' masks the text,
        /// and '\0' leaves it unmasked.
        /// </summary>
        private TextBox AddField(string labelText, int top, bool isPassword = false)
        {
            var label = new Label
            {
                AutoSize = true,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0))),
                Location = new System.Drawing.Point(8, top),
                Text = labelText
            };
            var box = new TextBox
            {
                Location = new System.Drawing.Point(12, top + 22),
                Size = new System.Drawing.Size(254, 26),
                PasswordChar = isPassword ? '*' : '\0'
            };
            this.Controls.Add(label);
            this.Controls.Add(box);
            return box;
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExtraSettings.ExtraSettingsBox));
            this.SuspendLayout();
            // 
            // TitleLabel
            // 
            this.TitleLabel = new System.Windows.Forms.Label();
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TitleLabel.Location = new System.Drawing.Point(12, 12);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.Text = Resources.AddNewServerChain;
            this.Controls.Add(this.TitleLabel);
            // 
            // Fields
            // 
            this.ServerAddressBox = AddField(Resources.ServerAddress, 40);
            this.OrgNameBox = AddField(Resources.OrgName, 90);
            this.CompanyBox = AddField(Resources.Chain, 140);
            this.LoginIikoBox = AddField(Resources.IikoLogin, 190);
            this.PasIikoBox = AddField(Resources.IikoPassword, 240, true);
            this.LoginBox = AddField(Resources.Login, 290);
            this.PasBox = AddField(Resources.Password, 340, true);
            // 
            // Submit
            // 
            this.Submit = new System.Windows.Forms.Button();
            this.Submit.Location = new System.Drawing.Point(28, 400);
            this.Submit.Name = "Submit";
            this.Submit.Size = new System.Drawing.Size(75, 23);
            this.Submit.Text = Resources.Submit;
            this.Submit.UseVisualStyleBackColor = true;
            this.Submit.Click += new System.EventHandler(this.CheckApplyData);
            // 
            // Dismiss
            // 
            this.Dismiss = new System.Windows.Forms.Button();
            this.Dismiss.Location = new System.Drawing.Point(191, 400);
            this.Dismiss.Name = "Dismiss";
            this.Dismiss.Size = new System.Drawing.Size(75, 23);
            this.Dismiss.Text = Resources.Dismiss;
            this.Dismiss.UseVisualStyleBackColor = true;
            this.Dismiss.Click += new System.EventHandler(this.Quit);
            // 
            // ChainForRegServersInputBox
            // 
            this.ClientSize = new System.Drawing.Size(331, 440);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Controls.Add(this.Submit);
            this.Controls.Add(this.Dismiss);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ChainForRegServersInputBox";
            this.Text = Resources.ProductName;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void Quit(object s, EventArgs a)
        {
            this.Close();
        }

        private void CheckApplyData(object s, EventArgs e)
        {
            // Only the address, which must be an absolute URI, and the ACS login and password are
            // checked. The organization, chain and iiko credentials may be empty.
            if (!Uri.TryCreate(ServerAddressBox.Text, UriKind.Absolute, out Uri serverAddress)
                || String.IsNullOrWhiteSpace(LoginBox.Text) || String.IsNullOrWhiteSpace(PasBox.Text))
            {
                MessageBox.Show(Resources.LoginError, Resources.ProductName);
                return;
            }

            try
            {
                var config = new ChainData
                {
                    ServerAddressReg = $"{serverAddress.Scheme}://{serverAddress.Host}",
                    PortReg = serverAddress.Port,
                    OrgNameReg = OrgNameBox.Text,
                    Company = CompanyBox.Text,
                    LoginIikoReg = LoginIikoBox.Text,
                    PasIikoReg = PasIikoBox.Text,
                    LoginReg = LoginBox.Text,
                    PasReg = PasBox.Text
                };
                // Settings are saved before joining, so a failing save skips AddInChain. On
                // success no message is shown.
                ChainLoader.SaveSettings(config);
                ChainLoader.AddInChain(config.LoginReg, config.PasReg);
                NLogger.Log.Info($"[ChainForRegServersInputBox:CheckApplyData] Server {config.ServerAddressReg}:{config.PortReg} was added to chain of {config.LoginReg}");
            }
            catch (Exception error)
            {
                NLogger.Log.Error($"[ChainForRegServersInputBox:CheckApplyData] Error: {error}");
                MessageBox.Show(Resources.ErrorAddChainServer, Resources.ProductName);
            }
            this.Close();
        }
    }
}
