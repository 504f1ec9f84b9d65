/*
 * Adds a devices tab to the back-office plugin host: CreateControl builds the grid control and
 * wraps it in a BiometricController, and LoadData hands off to that controller.
 */
using Resto.BackApi.Core;
using System.Windows.Forms;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;

namespace LormeDor.iiko.Back.Plugins.Biometric.Controllers
{
    public class ControllersTabPage : PluginTabPageBase
    {
        private BiometricController controller;

        public ControllersTabPage() : base(Resources.Devices)
        {
        }

        public override UserControl CreateControl()
        {
            ControllersUserControl control = new ControllersUserControl();
            controller = new BiometricController(control);
            return control;
        }

        public override bool LoadData(UserControl control)
        {
            // Depends on CreateControl having run first, since only CreateControl assigns
            // controller.
            controller.OnLoadData();
            return true;
        }

        public override string GetTabPageId()
        {
            return "LormeDor_Biometric_Users";
        }
        public override bool Closed(UserControl control)
        {
            return base.Closed(control);
        }

}
}
