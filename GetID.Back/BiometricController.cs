/*
 * Wraps a Windows Forms control; loading data starts a background task on it whose only action is
 * disabling UI cancellation.
 */
using System.Windows.Forms;
using Resto.BackApi.Core.BackgroundTask.Extensions;

namespace LormeDor.iiko.Back.Plugins.Biometric
{
    public class BiometricController
    {
        private readonly UserControl UserControl;

        public BiometricController(UserControl userControl)
        {
            UserControl = userControl;
        }

        public void OnLoadData()
        {
            // Exceptions from starting the task are swallowed, so loading continues silently.
            try
            {
                UserControl.StartBackgroundTask((context) => { context.DisableUiCancellation(); });

            }
            catch
            {
            }
        }
    }
}
