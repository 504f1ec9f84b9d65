/*
 * Window that enrolls fingerprints for one user, given as IUser, with a ZKFPEngX scanner. It shows
 * each captured image, and the user picks one of ten fingers by button. Once a finger is picked,
 * three successful captures make one enrollment round. The template from the third capture is
 * posted to the biometric server, which first gets a new employee record if the local employee
 * cache has none for this user, and on success the finger turns green. Fingers passed to the
 * constructor start green, the fields _buttonNumber, IsRegister and RegisterCount carry enrollment
 * state between capture callbacks, and the Close handler stops the scanner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Front.Biometric.Properties;
using LormeDor.iiko.Front.Biometric.Settings;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;

namespace LormeDor.iiko.Front.Biometric.BioWpf
{
    /// <summary>
    /// BioControlWpf.xaml
    /// </summary>
    public partial class BioControlWpf : Window
    {
        /// <summary>
        /// Rebuilt from current settings on each DataBaseSend call; being static, it is shared by
        /// every instance of this window.
        /// </summary>
        private static LormeDor.Biometric.ApiClient.ApiClient _apiClient;
        private string _guidOrganization;

        private List<System.Windows.Controls.Image> images;
        private int _zkDBHandle;
        private byte[] FPBuffer;
        /// <summary>
        /// Successful captures needed in one enrollment round before a template is sent.
        /// </summary>
        private const int REGISTER_FINGER_COUNT = 3;
        private const int MESSAGE_CAPTURED_OK = 1030;

        private static User dialog { get; set; }
        /// <summary>
        /// Zero-based index of the selected finger, 0 to 9, or -1 when none is selected; DoCapture
        /// enrolls only while it is not -1, and GreenButton sets it back to -1.
        /// </summary>
        private int _buttonNumber = -1;
        /// <summary>
        /// Set to true by the Close(object, RoutedEventArgs) handler just before the window closes.
        /// </summary>
        public bool CloseWpf = false;
        private ZKFPEngXControl.ZKFPEngX _ZK = null;
        /// <summary>
        /// True while an enrollment round is running; RegisterCount counts successful captures
        /// within that round.
        /// </summary>
        private bool IsRegister = false;
        private int RegisterCount = 0;
        private int iFid = 1;
        public IUser UserIiko;

        public BioControlWpf(IUser userIiko, IEnumerable<FingerprintModel> fingerprints)
        {
            // InitializeComponent must run before InitScaner, because InitScaner writes to the
            // Info text block.
            InitializeComponent();

            InitScaner();
            UserIiko = userIiko;
            Topmost = true;

            // Index i of this list is finger i + 1, the same zero-based numbering used by
            // ChangeVisible, GreenButton and FingerprintModel.Number; every highlight and green
            // mark starts hidden.
            images = new List<System.Windows.Controls.Image> { Finger1, Finger2, Finger3, Finger4, Finger5, Finger6, Finger7, Finger8, Finger9, Finger10 };
            foreach (var image in images)
            {
                image.Visibility = Visibility.Hidden;
            }

            Finger1Green.Visibility = Visibility.Hidden;
            Finger2Green.Visibility = Visibility.Hidden;
            Finger3Green.Visibility = Visibility.Hidden;
            Finger4Green.Visibility = Visibility.Hidden;
            Finger5Green.Visibility = Visibility.Hidden;
            Finger6Green.Visibility = Visibility.Hidden;
            Finger7Green.Visibility = Visibility.Hidden;
            Finger8Green.Visibility = Visibility.Hidden;
            Finger9Green.Visibility = Visibility.Hidden;
            Finger10Green.Visibility = Visibility.Hidden;

            // fingerprints may be null; each Number is a zero-based finger index, and values
            // outside 0 to 9 are ignored by GreenButton.
            if (fingerprints != null)
            {
                foreach (var fingerprint in fingerprints)
                {
                    GreenButton(fingerprint.Number);
                }
            }
        }

        /// <summary>
        /// Starts the scanner with the match threshold from settings. A nonzero InitEngine result
        /// counts as failure: the offline text is shown and _ZK stays null, so no capture handler
        /// is attached and the Close handler skips shutdown.
        /// </summary>
        private void InitScaner()
        {
            _ZK = new ZKFPEngXControl.ZKFPEngX();
            _ZK.FPEngineVersion = "10";
            _ZK.Threshold = SettingsLoader.Instance.Settings.Threshold;
            if (_ZK.InitEngine() != 0)
            {
                PluginContext.Log.Error($"[{typeof(BioControlWpf).Name}:{nameof(InitScaner)}] Can't initiate FP engine!");
                Info.Text = Properties.Resources.ScannerOffline;
                _ZK = null;
                return;
            }
            // From here on, every capture reaches DoCapture.
            _ZK.OnCapture += DoCapture;
            _ZK.BeginCapture();
            Info.Text = Properties.Resources.PutFingerTitle;
            PluginContext.Log.Info($"[{typeof(BioControlWpf).Name}:{nameof(InitScaner)}] FP engine initiated. Sensor SN: {_ZK.SensorSN}");
        }

        /// <summary>
        /// Detaches DoCapture before cancelling capture and ending the engine, so no capture
        /// callback arrives during shutdown, then sets CloseWpf and closes through Window.Close().
        /// </summary>
        private void Close(object sender, RoutedEventArgs e)
        {
            if (_ZK != null)
            {
                _ZK.OnCapture -= DoCapture;
                _ZK.CancelCapture();
                _ZK.EndEngine();
                _ZK = null;
            }
            CloseWpf = true;
            Close();
        }

        [DllImport("user32.dll", EntryPoint = "SendMessageA")]
        public static extern int SendMessage(IntPtr hwnd, int wMsg, IntPtr wParam, IntPtr lParam);


        /// <summary>
        /// Runs for every capture. The preview is refreshed even when ActionResult is false, and
        /// the old bitmap is disposed before it is replaced. Enrollment advances only on a
        /// successful capture.
        /// </summary>
        private void DoCapture(bool ActionResult, object ATemplate)
        {
            try
            {
                int hDC = _ZK.GetHashCode();
                // Template of this capture; only the template from the capture that completes a
                // round is sent.
                object theTemplate = _ZK.GetTemplateAsString();
                int iHeight = _ZK.ImageHeight;
                int iWidth = _ZK.ImageWidth;

                object ImageBuffer = new object();
                bool ret = _ZK.GetFingerImage(ref ImageBuffer);
                FPBuffer = (byte[])ImageBuffer;

                var stream = new MemoryStream();
                // The raw image buffer, with the engine's width and height, is turned into bitmap
                // data in the stream for the WinForms picture box.
                BitmapFormat.GetBitmap(FPBuffer, iWidth, iHeight, ref stream);
                var bmp = new Bitmap(stream);
                PictureBoxFinger.SizeMode = PictureBoxSizeMode.Zoom;
                PictureBoxFinger.Image?.Dispose();
                PictureBoxFinger.Image = bmp;

                if (!ActionResult) return;

                // Starts a round when a finger is selected; Enroll does nothing if a round is
                // already running.
                if (_buttonNumber != -1) Enroll();

                if (IsRegister)
                {
                    // Example: after a finger is chosen, capture 1 gives RegisterCount 1 and the
                    // prompt asks for 2 more. Capture 2 gives 2 and asks for 1. Capture 3 reaches
                    // 3 and sends that capture's template.
                    RegisterCount++;

                    if (RegisterCount >= REGISTER_FINGER_COUNT)
                    {
                        iFid++;

                        Info.Text = Properties.Resources.EnrollSuc;
                        PluginContext.Log.Info($"[{typeof(BioControlWpf).Name}:{nameof(DoCapture)}] Collected {RegisterCount} fp images");

                        // All ten buttons are shown again, including ones GreenButton hid earlier;
                        // on success DataBaseSend hides the enrolled finger's button again.
                        Button1.Visibility = Visibility.Visible;
                        Button2.Visibility = Visibility.Visible;
                        Button3.Visibility = Visibility.Visible;
                        Button4.Visibility = Visibility.Visible;
                        Button5.Visibility = Visibility.Visible;
                        Button6.Visibility = Visibility.Visible;
                        Button7.Visibility = Visibility.Visible;
                        Button8.Visibility = Visibility.Visible;
                        Button9.Visibility = Visibility.Visible;
                        Button10.Visibility = Visibility.Visible;
                        DataBaseSend(theTemplate as string, _buttonNumber);
                        // Round state resets even when sending failed. In that case _buttonNumber
                        // stays set, so the next successful capture starts a new round for the
                        // same finger.
                        RegisterCount = 0;
                        IsRegister = false;
                    }
                    else
                    {
                        Info.Text = Properties.Resources.Press1 + $" {REGISTER_FINGER_COUNT - RegisterCount} " + Properties.Resources.Press2;
                        PluginContext.Log.Info($"[{typeof(BioControlWpf).Name}:{nameof(DoCapture)}] You need to press the {REGISTER_FINGER_COUNT - RegisterCount} times fingerprint");

                        // Buttons stay hidden during a round, so the selected finger cannot change
                        // mid-round.
                        Button1.Visibility = Visibility.Hidden;
                        Button2.Visibility = Visibility.Hidden;
                        Button3.Visibility = Visibility.Hidden;
                        Button4.Visibility = Visibility.Hidden;
                        Button5.Visibility = Visibility.Hidden;
                        Button6.Visibility = Visibility.Hidden;
                        Button7.Visibility = Visibility.Hidden;
                        Button8.Visibility = Visibility.Hidden;
                        Button9.Visibility = Visibility.Hidden;
                        Button10.Visibility = Visibility.Hidden;
                    }
                }
            }
            catch (Exception ex)
            {
               // Any error in a capture is logged and swallowed here, so the scanner callback does
               // not throw.
               PluginContext.Log.Error($"[{typeof(BioControlWpf).Name}:{nameof(DoCapture)}] Error {ex}");
            }
        }

        /// <summary>
        /// Selects a finger from the clicked button's one-based TabIndex: TabIndex 4 shows
        /// images[3] and sets _buttonNumber to 3. Every highlight is hidden first, so a TabIndex
        /// outside 1 to 10 leaves nothing highlighted and _buttonNumber unchanged.
        /// </summary>
        private void ChangeVisible(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Button button = (System.Windows.Controls.Button)e.OriginalSource;

            PluginContext.Log.Info($"[{typeof(BioControlWpf).Name}:{nameof(ChangeVisible)}] Clicked on finger number {button.TabIndex}");

            for (var i = 0; i < images.Count; i++)
            {
                images[i].Visibility = Visibility.Hidden;

                if (button.TabIndex == i + 1)
                {
                    PluginContext.Log.Info($"[{typeof(BioControlWpf).Name}:{nameof(ChangeVisible)}] Button for finger number {button.TabIndex} marked as pressed");
                    images[i].Visibility = Visibility.Visible;
                    _buttonNumber = i;
                }
            }
        }

        /// <summary>
        /// Begins a round only if none is running and resets its count; calls made during a round
        /// keep the count.
        /// </summary>
        private void Enroll()
        {
            if (IsRegister != true)
            {
                IsRegister = true;
                RegisterCount = 0;
                Info.Text = Properties.Resources.Press3;
            }
        }

        /// <summary>
        /// Sends one template for a zero-based finger index to the biometric server. Each failed
        /// lookup logs and returns without touching the UI. A rejected fingerprint post shows an
        /// error text instead, and exceptions are logged and swallowed.
        /// </summary>
        private void DataBaseSend(string finger, int fingerNumber)
        {
            if (finger == null || fingerNumber == -1)
            {
                PluginContext.Log.Error($"[{typeof(BioControlWpf).Name}:{nameof(DataBaseSend)}] Fingerprint template is null or fingerNumber is -1! Actual fingerNumber is {fingerNumber}");
                return;
            }

            try
            {
                // A new client is built from current settings on each call, so changed settings
                // apply to the next send.
                _apiClient = new LormeDor.Biometric.ApiClient.ApiClient(
                new Uri(SettingsLoader.Instance.Settings.ServerAddress),
                SettingsLoader.Instance.Settings.Timeout,
                SettingsLoader.Instance.Settings.Login,
                SettingsLoader.Instance.Settings.Pas);
                // The organization is matched by external id against the configured GuidOrg; zones
                // and org units are then limited to that organization's id.
                var organization = _apiClient.GetOrganization().FirstOrDefault(o => o.ExtId == SettingsLoader.Instance.Settings.GuidOrg);

                if (organization == null)
                {
                    PluginContext.Log.Error($"[{typeof(BioControlWpf).Name}:{nameof(DataBaseSend)}] Failed to find organization with external id " + SettingsLoader.Instance.Settings.GuidOrg);
                    return;
                }

                var zones = _apiClient.GetZone().Where(z => z.Org == organization.Id);
                var units = _apiClient.GetOrgUnit().Where(x => x.Org == organization.Id).ToList();

                if (zones == null || units == null)
                {
                    PluginContext.Log.Error($"[{typeof(BioControlWpf).Name}:{nameof(DataBaseSend)}] Failed to zones or orgunits for organization with id  {organization.Id}");
                    return;
                }

                // A server employee is created only when the cached employee list has no
                // non-deleted entry for this user. The new employee may use every unit and zone of
                // the organization and defaults to the host restaurant's department.
                if (!BiometricPlugin.CacheProvider.Cache.Employees.Any(e => e.ExtId == UserIiko.Id && !e.IsDeleted))
                {
                    var newEmployee = new Employee
                    {
                        Card = UserIiko.Card,
                        ExtId = UserIiko.Id,
                        DefaultUnitId = PluginContext.Operations.GetHostRestaurant().DepartmentId,
                        IsDeleted = false,
                        Org = organization.Id,
                        AllowedUnits = units.Select(u => u.Id).ToList(),
                        AllowedZones = zones.Select(u => u.Id).ToList()
                    };
                    var isEmployeeSent = _apiClient.TryPostEmployee(newEmployee);
                    if (!isEmployeeSent)
                    {
                        PluginContext.Log.Error($"[{typeof(BioControlWpf).Name}:{nameof(DataBaseSend)}] Failed to sent employee " + JsonConvert.SerializeObject(newEmployee) + " to acs");
                        return;
                    }

                    PluginContext.Log.Info($"[{typeof(BioControlWpf).Name}:{nameof(DataBaseSend)}] Employee with card " + newEmployee.Card + " was sent to acs");
                }

                // The employee id is read back from the server, which also finds an employee
                // posted just above.
                var acsEmployee = _apiClient.GetEmployee().FirstOrDefault(e => e.ExtId == UserIiko.Id && !e.IsDeleted);

                if (acsEmployee == null)
                {
                    PluginContext.Log.Error($"[{typeof(BioControlWpf).Name}:{nameof(DataBaseSend)}] Failed to find employee with external id {UserIiko.Id} for user {UserIiko.Name}");
                    return;
                }

                // Number keeps the zero-based finger index, the same form the constructor reads
                // when marking fingers green.
                var model = new FingerprintModel
                {
                    Number = fingerNumber,
                    Fingerprint = finger,
                    Owner = acsEmployee.Id
                };
                PluginContext.Log.Info($"[{typeof(BioControlWpf).Name}:{nameof(DataBaseSend)}] Sending fingerprints {model}");
                var response = _apiClient.TryPostFingerprint(model);
                PluginContext.Log.Info($"[{typeof(BioControlWpf).Name}:{nameof(DataBaseSend)}] Sending fingerprints result - {response}");
                if (!response)
                {
                    Info.Text = Properties.Resources.WentWrong;
                    return;
                }
                // Marking green also clears the selection, so later captures start no round until
                // another finger is chosen.
                GreenButton(fingerNumber);
            }
            catch (Exception ex)
            {
               PluginContext.Log.Error($"[{typeof(BioControlWpf).Name}:{nameof(DataBaseSend)}] Error {ex}");
            }
             
        }

        /// <summary>
        /// Maps zero-based index 0 to 9 onto Finger1 to Finger10: shows the green mark, hides the
        /// highlight and the button, and clears _buttonNumber. Any other value changes nothing.
        /// </summary>
        public void GreenButton(int fingerNumber)
        {
            switch (fingerNumber)
            {
                case 0:
                    Finger1Green.Visibility = Visibility.Visible;
                    Finger1.Visibility = Visibility.Hidden;
                    Button1.Visibility = Visibility.Hidden;
                    _buttonNumber = -1;
                    break;
                case 1:
                    Finger2Green.Visibility = Visibility.Visible;
                    Finger2.Visibility = Visibility.Hidden;
                    Button2.Visibility = Visibility.Hidden;
                    _buttonNumber = -1;
                    break;
                case 2:
                    Finger3.Visibility = Visibility.Hidden;
                    Finger3Green.Visibility = Visibility.Visible;
                    Button3.Visibility = Visibility.Hidden;
                    _buttonNumber = -1;
                    break;
                case 3:
                    Finger4.Visibility = Visibility.Hidden;
                    Finger4Green.Visibility = Visibility.Visible;
                    Button4.Visibility = Visibility.Hidden;
                    _buttonNumber = -1;
                    break;
                case 4:
                    Finger5.Visibility = Visibility.Hidden;
                    Finger5Green.Visibility = Visibility.Visible;
                    Button5.Visibility = Visibility.Hidden;
                    _buttonNumber = -1;
                    break;
                case 5:
                    Finger6.Visibility = Visibility.Hidden;
                    Finger6Green.Visibility = Visibility.Visible;
                    Button6.Visibility = Visibility.Hidden;
                    _buttonNumber = -1;
                    break;
                case 6:
                    Finger7.Visibility = Visibility.Hidden;
                    Finger7Green.Visibility = Visibility.Visible;
                    Button7.Visibility = Visibility.Hidden;
                    _buttonNumber = -1;
                    break;
                case 7:
                    Finger8.Visibility = Visibility.Hidden;
                    Finger8Green.Visibility = Visibility.Visible;
                    Button8.Visibility = Visibility.Hidden;
                    _buttonNumber = -1;
                    break;
                case 8:
                    Finger9.Visibility = Visibility.Hidden;
                    Finger9Green.Visibility = Visibility.Visible;
                    Button9.Visibility = Visibility.Hidden;
                    _buttonNumber = -1;
                    break;
                case 9:
                    Finger10.Visibility = Visibility.Hidden;
                    Finger10Green.Visibility = Visibility.Visible;
                    Button10.Visibility = Visibility.Hidden;
                    _buttonNumber = -1;
                    break;
            }
        }
    }
}
