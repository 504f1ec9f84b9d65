/*
 * Registers the time-control tab in the iiko back-office plugin UI. CreateControl builds the user
 * control and the BiometricController that drives it, and LoadData forwards loading to that
 * controller, so CreateControl must run before LoadData.
 */
using System.Windows.Forms;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using Resto.BackApi.Core;

namespace LormeDor.iiko.Back.Plugins.Biometric.TimeControl
{
    public class TimeControlTabPage : PluginTabPageBase
    {
        #region Fields

        /// <summary>
        /// Null until CreateControl runs; LoadData dereferences it.
        /// </summary>
        private BiometricController Controller;

        #endregion

        public TimeControlTabPage() : base(Resources.TimeControlTabPageTitle)
        {
        }

        public override UserControl CreateControl()
        {
            var myControl = new TimeControlUserControl();
            Controller = new BiometricController(myControl);
            return myControl;
        }

        public override bool LoadData(UserControl control)
        {
            Controller.OnLoadData();
            return true;
        }

        public override string GetTabPageId()
        {
            // A fixed identifier that distinguishes this tab page from others.
            return "LormeDor_Biometric_TimeControlTabPage";
        }

        public override bool Closed(UserControl control)
        {
            return base.Closed(control);
        }
    }
}
