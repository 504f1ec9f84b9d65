/*
 * Supplies a plugin tab, titled by a resource string, that hosts a ModsUserControl. CreateControl
 * builds the control and the BiometricController wrapping it. LoadData then hands loading to that
 * controller, so it depends on CreateControl having run first, because only CreateControl assigns
 * Controller.
 */
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using Resto.BackApi.Core;
using System.Windows.Forms;

namespace LormeDor.iiko.Back.Plugins.Biometric.Mods
{
    public class ModsTabPage : PluginTabPageBase
    {
        private BiometricController Controller;

        public ModsTabPage() : base(Resources.SettingUpModes)
        {
        }
        public override UserControl CreateControl()
        {
            var control = new ModsUserControl();
            Controller = new BiometricController(control);
            return control;
        }

        public override bool LoadData(UserControl control)
        {
            Controller.OnLoadData();
            return true;
        }

        #region default

        public override string GetTabPageId()
        {
            return "LormeDor_Biometric_ModsTabPage";
        }
        public override bool Closed(UserControl control)
        {
            return base.Closed(control);
        }

        #endregion
    }
}
