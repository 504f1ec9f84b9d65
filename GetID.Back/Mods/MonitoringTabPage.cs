/*
 * Supplies the monitoring tab, titled by a resource string, which hosts a MonitoringUserControl
 * wrapped in a BiometricController. CreateControl must run before LoadData, because Controller is
 * assigned only in CreateControl and LoadData calls it.
 */
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using Resto.BackApi.Core;
using System.Windows.Forms;

namespace LormeDor.iiko.Back.Plugins.Biometric.Mods
{
    public class MonitoringTabPage : PluginTabPageBase
    {
        private BiometricController Controller;

        public MonitoringTabPage() : base(Resources.Monitoring)
        {
        }

        public override UserControl CreateControl()
        {
            
            var control = new MonitoringUserControl();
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
            // Differs from the modes tab's id, so the two tabs report distinct ids.
            return "LormeDor_Biometric_MonitoringTabPage";
        }
        public override bool Closed(UserControl control)
        {
            return base.Closed(control);
        }

        #endregion
    }
}
