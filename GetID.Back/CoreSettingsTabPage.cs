/*
 * Registers the server registration settings tab and pairs its user control with a
 * BiometricController.
 */
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using Resto.BackApi.Core;
using System.Windows.Forms;

namespace LormeDor.iiko.Back.Plugins.Biometric
{
    public class CoreSettingsTabPage : PluginTabPageBase
    {
        private BiometricController Controller;

        public CoreSettingsTabPage() : base(Resources.ServerRegistration)
        {
        }

        /// <summary>
        /// LoadData relies on this having run first, because Controller is only set here.
        /// </summary>
        public override UserControl CreateControl()
        {
            var control = new CoreSettingsUserControl();
            Controller = new BiometricController(control);
            return control;
        }

        public override bool LoadData(UserControl control)
        {
            Controller.OnLoadData();
            return true;
        }

        public override string GetTabPageId()
        {
            return "LormeDor_Biometric_CoreSettingsTabPage";
        }

        public override bool Closed(UserControl control)
        {
            return base.Closed(control);
        }
    }
}
