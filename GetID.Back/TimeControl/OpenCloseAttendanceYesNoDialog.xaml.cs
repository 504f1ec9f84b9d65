/*
 * A WPF yes/no window that records the chosen button in its own DialogResult.
 */
namespace LormeDor.iiko.Back.Plugins.Biometric.TimeControl
{
    public partial class OpenCloseAttendanceYesNoDialog : System.Windows.Window
    {
        /// <summary>
        /// Hides Window.DialogResult with a plain bool that stays false unless Yes closes the
        /// window.
        /// </summary>
        public bool DialogResult { get; private set; } = false;

        public OpenCloseAttendanceYesNoDialog(string message)
        {
            // Runs first because it creates the elements that are set below.
            InitializeComponent();

            Message.Content = message;
            btnNo.Content = Properties.Resources.No;
            btnYes.Content = Properties.Resources.Yes;
        }

        private void BtnYes_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void BtnNo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
