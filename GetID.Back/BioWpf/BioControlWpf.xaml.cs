/*
 * A WPF window that enrolls an employee's fingerprint on a zkfp2-driven reader and sends the
 * result to a biometric server through ApiClient. The constructor, or InitScaner on demand, opens
 * the first device and a matching database handle, sizes the image buffer from the reader's
 * parameters, and starts a background loop in DoCapture that polls for fingerprints. Once a finger
 * button has set _buttonNumber, each successful capture is marshalled to the UI thread, shown as a
 * bitmap and collected into three enrollment samples. The third sample is sent through
 * DataBaseSend, which needs SaveEmployeeInfo to have been called first. Close stops the loop,
 * releases the device and sets a flag the host reads through CloseWpfForm.
 */
using Resto.Framework.Wpf.Services.NavigationService;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LormeDor.Biometric.ApiClient;
using LormeDor.iiko.Back.Plugins.Biometric.Employees;
using libzkfpcsharp;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Helpers;
using LormeDor.iiko.Back.Plugins.Biometric.Properties;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using MessageBox = Resto.Framework.Wpf.Services.Notifications.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace LormeDor.iiko.Back.Plugins.Biometric.BioWpf
{
    /// <summary>
    /// Interaction logic for BioControlWpf.xaml
    /// </summary>
    public partial class BioControlWpf
    {
        /// <summary>
        /// Static, so it is shared by every instance; it is only assigned in CheckOldCard, which
        /// must run before DataBaseSend uses it.
        /// </summary>
        private static ApiClient _apiClient;
        private NewEmployee _employee;

        [SuppressMessage("Microsoft.Performance", "CA1823", Justification = "Designer generated.")]
        [SuppressMessage("Microsoft.Performance", "CS0169", Justification = "Designer generated.")]
        protected DataGridView _grid = null;
                
        /// <summary>
        /// Index 0..9 of the finger chosen in ChangeVisible; -1 means none is chosen, and DoCapture
        /// then ignores captures. GreenButton resets it to -1 after a fingerprint is posted.
        /// </summary>
        private int _buttonNumber=-1;
        /// <summary>
        /// Set only by the Close handler, so a caller of CloseWpfForm can tell a close through that
        /// handler from other ways of closing the window.
        /// </summary>
        public bool CloseWpf = false;
        private object _cardNumber;
        private Guid _guidEmployee;
        public DataGridViewCellEventArgs row;
        private bool bIdentify = true;
        /// <summary>
        /// Reader handle from zkfp2.OpenDevice(0); it is IntPtr.Zero until a device has been
        /// opened.
        /// </summary>
        private IntPtr mDevHandle = IntPtr.Zero;
        /// <summary>
        /// Database handle from zkfp2.DBInit, used by DBIdentify and DBMatch; if it cannot be
        /// created, the device handle is closed and reset to zero.
        /// </summary>
        private IntPtr mDBHandle = IntPtr.Zero;
        private IntPtr FormHandle = IntPtr.Zero;
        private List<Image> images;
        /// <summary>
        /// Raw image from the last capture, sized mfpWidth * mfpHeight bytes; AcquireFingerprint
        /// fills it and DefWndProc renders it.
        /// </summary>
        private byte[] FPBuffer;
        /// <summary>
        /// Number of presses collected before one enrollment is complete; it also sizes RegTmps and
        /// bounds RegisterCount.
        /// </summary>
        private const int REGISTER_FINGER_COUNT = 3;

        /// <summary>
        /// Stop flag polled by the DoCapture loop; setting it true makes the loop exit within its
        /// 200 ms sleep.
        /// </summary>
        private bool bIsTimeToDie = false;
        /// <summary>
        /// True while an enrollment is collecting presses; Enroll sets it and DefWndProc clears it
        /// after the last press.
        /// </summary>
        private bool IsRegister = false;
        /// <summary>
        /// Presses collected so far in the current enrollment, 0..REGISTER_FINGER_COUNT-1, and the
        /// index into RegTmps for the next copy.
        /// </summary>
        private int RegisterCount = 0;
        /// <summary>
        /// One 2048-byte template buffer per enrollment press, allocated after the device and
        /// database open successfully.
        /// </summary>
        private byte[][] RegTmps = new byte[REGISTER_FINGER_COUNT][];
        private byte[] RegTmp = new byte[2048];
        /// <summary>
        /// Template of the latest capture; only its first cbCapTmp bytes are valid.
        /// </summary>
        private byte[] CapTmp = new byte[2048];
        /// <summary>
        /// In/out length for AcquireFingerprint: set to the buffer capacity before the call and
        /// holding the real template length afterwards.
        /// </summary>
        private int cbCapTmp = 2048;
        private int cbRegTmp = 0;
        private int iFid = 1;

        /// <summary>
        /// Text shown in the Device label when a reader is found; it is passed to the constructor.
        /// </summary>
        private string Connected;
        // ReSharper disable once InconsistentNaming
        private const int MESSAGE_CAPTURED_OK = 0x0400 + 6;

        /// <summary>
        /// Image width, height and dpi are read from the reader as parameters 1, 2 and 3 after the
        /// device opens.
        /// </summary>
        private int mfpWidth = 0;
        private int mfpHeight = 0;
        private int mfpDpi = 0;

        /// <summary>
        /// Win32 SendMessage, used by the capture loop to post MESSAGE_CAPTURED_OK, which is
        /// WM_USER + 6 (1030).
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageA")]
        public static extern int SendMessage(IntPtr hwnd, int wMsg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Internal constructor: hides all finger images and green markers, then runs the same
        /// device start-up as InitScaner. Any exception is logged and swallowed, so the window
        /// still opens without a reader.
        /// </summary>
        internal BioControlWpf(string connected)
        {
            InitializeComponent();
            Topmost = true;           
            // Images are kept in finger order so that index i belongs to the button whose TabIndex
            // is i + 1.
            images = new List<Image> { Finger1, Finger2, Finger3, Finger4, Finger5, Finger6, Finger7, Finger8, Finger9, Finger10 };
            for (int i = 0; i < images.Count; i++)
            {
                images[i].Visibility = Visibility.Hidden;    
            }
            Connected = connected;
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

            try
            {
                // ReSharper disable once NotAccessedVariable
                var ret = zkfperrdef.ZKFP_ERR_OK;
                // Init must succeed and report at least one device for the label to turn green.
                // With zero devices the SDK is terminated at once, but OpenDevice is still tried
                // below.
                if ((ret = zkfp2.Init()) == zkfperrdef.ZKFP_ERR_OK) {
                    var nCount = zkfp2.GetDeviceCount();
                    if (nCount > 0)
                    {
                        Device.Content = Connected;
                        Device.Foreground = System.Windows.Media.Brushes.Green;
                    }
                    else
                    {
                        zkfp2.Terminate();
                        Device.Content = Properties.Resources.DeviceNo;
                        Device.Foreground = System.Windows.Media.Brushes.Red;
                    }
                }
                else
                {
                    Device.Content = Properties.Resources.DeviceNo;
                    Device.Foreground = System.Windows.Media.Brushes.Red;
                }

                // Opening index 0 uses the first reader found; on failure the method returns
                // before the capture thread starts, so no captures happen.
                if (IntPtr.Zero == (mDevHandle = zkfp2.OpenDevice(0)))
                {
                    Device.Content = Properties.Resources.DeviceNo;
                    Device.Foreground = System.Windows.Media.Brushes.Red;
                    return;
                }

                // Without a database handle, the already opened device is closed and its handle
                // reset so that it is not left open.
                if (IntPtr.Zero == (mDBHandle = zkfp2.DBInit()))
                {
                    Device.Content = Properties.Resources.DeviceNo;
                    Device.Foreground = System.Windows.Media.Brushes.Red;
                    zkfp2.CloseDevice(mDevHandle);
                    mDevHandle = IntPtr.Zero;
                    return;
                }

                cbRegTmp = 0;
                iFid = 1;
                // Gives each of the three enrollment slots its own 2048-byte buffer, the same size
                // as CapTmp, which Array.Copy in DefWndProc needs.
                for (var i = 0; i < REGISTER_FINGER_COUNT; i++)
                {
                    RegTmps[i] = new byte[2048];
                }

                var paramValue = new byte[4];

                var size = 4;
                // Each read resets size to 4 because GetParameters takes it by reference and may
                // change it; ByteArray2Int then turns the four bytes into the int field.
                zkfp2.GetParameters(mDevHandle, 1, paramValue, ref size);
                zkfp2.ByteArray2Int(paramValue, ref mfpWidth);

                size = 4;
                zkfp2.GetParameters(mDevHandle, 2, paramValue, ref size);
                zkfp2.ByteArray2Int(paramValue, ref mfpHeight);

                // The image buffer depends on width and height, so it can only be allocated after
                // both parameters are read; for example, 300 x 400 gives 120000 bytes.
                FPBuffer = new byte[mfpWidth * mfpHeight];

                size = 4;
                zkfp2.GetParameters(mDevHandle, 3, paramValue, ref size);
                zkfp2.ByteArray2Int(paramValue, ref mfpDpi);

                NLogger.Log.Info($"reader parameter, image width: {mfpWidth}, height:{mfpHeight}, dpi:{mfpDpi}");

                // A background thread does not keep the process alive once the window and
                // application exit.
                Thread captureThread = new Thread(DoCapture);
                
                    captureThread.IsBackground = true;
                    captureThread.Start();
                    // The flag is set after Start here and before Start in InitScaner; in both
                    // cases it is false when the loop first checks it.
                    bIsTimeToDie = false;
                    NLogger.Log.Info("Open succ");

            }
            catch (Exception ex)
            {
                NLogger.Log.Info(ex);
            }
        }

        /// <summary>
        /// Button handler that restarts the reader: it stops the loop, waits, closes and terminates
        /// the SDK, then repeats the constructor's start-up. Errors are logged and swallowed.
        /// </summary>
        private void InitScaner(object sender, RoutedEventArgs e)
        {
            
            try
            {
                // Stops the running DoCapture loop and clears any stored template length before
                // the device is torn down.
                bIsTimeToDie = true;
                cbRegTmp = 0;
                // One second is longer than the loop's 200 ms sleep, which gives the old thread
                // time to see the flag before the device is closed under it.
                Thread.Sleep(1000);
                zkfp2.CloseDevice(mDevHandle);
                zkfp2.Terminate();
                var ret = zkfperrdef.ZKFP_ERR_OK; 
                // Same checks as in the constructor: label colour from Init and device count, then
                // open device and database, and stop early if either fails.
                if ((ret = zkfp2.Init()) == zkfperrdef.ZKFP_ERR_OK) {
                    var nCount = zkfp2.GetDeviceCount();
                    if (nCount > 0)
                    {
                        Device.Content = Connected;
                        Device.Foreground = System.Windows.Media.Brushes.Green;
                    }
                    else
                    {
                        zkfp2.Terminate();
                        Device.Content = Properties.Resources.DeviceNo;
                        Device.Foreground = System.Windows.Media.Brushes.Red;
                    }
                }
                else
                {
                    Device.Content = Properties.Resources.DeviceNo;
                    Device.Foreground = System.Windows.Media.Brushes.Red;
                }
                if (IntPtr.Zero == (mDevHandle = zkfp2.OpenDevice(0)))
                {
                    Device.Content = Properties.Resources.DeviceNo;
                    Device.Foreground = System.Windows.Media.Brushes.Red;
                    return;
                }
                if (IntPtr.Zero == (mDBHandle = zkfp2.DBInit()))
                {
                    Device.Content = Properties.Resources.DeviceNo;
                    Device.Foreground = System.Windows.Media.Brushes.Red;
                    zkfp2.CloseDevice(mDevHandle);
                    mDevHandle = IntPtr.Zero;
                    return;
                }

                cbRegTmp = 0;
                iFid = 1;
                for (var i = 0; i < REGISTER_FINGER_COUNT; i++)
                {
                    RegTmps[i] = new byte[2048];
                }
                var paramValue = new byte[4];

                var size = 4;
                zkfp2.GetParameters(mDevHandle, 1, paramValue, ref size);
                zkfp2.ByteArray2Int(paramValue, ref mfpWidth);

                size = 4;
                zkfp2.GetParameters(mDevHandle, 2, paramValue, ref size);
                zkfp2.ByteArray2Int(paramValue, ref mfpHeight);

                FPBuffer = new byte[mfpWidth * mfpHeight];

                size = 4;
                zkfp2.GetParameters(mDevHandle, 3, paramValue, ref size);
                zkfp2.ByteArray2Int(paramValue, ref mfpDpi);

                NLogger.Log.Info($"reader parameter, image width: {mfpWidth}, height:{mfpHeight}, dpi:{mfpDpi}");

                Thread captureThread = new Thread(DoCapture);

                captureThread.IsBackground = true;
                // Here the flag is cleared before Start, so the new thread cannot see the true
                // value left by the earlier stop.
                bIsTimeToDie = false;
                captureThread.Start();
                NLogger.Log.Info("Open succ");
            }
            catch (Exception ex)
            {
                NLogger.Log.Info(ex);
            }
        }

        /// <summary>
        /// Capture loop on the background thread. It polls AcquireFingerprint every 200 ms until
        /// bIsTimeToDie is set, and exceptions end the loop after being logged.
        /// </summary>
        private void DoCapture()
        {
            try
            {
                while (!bIsTimeToDie)
                {
                    // Resets the in/out length each pass; otherwise a short template from the last
                    // capture would limit the next one.
                    cbCapTmp = 2048;                    
                    var ret = zkfp2.AcquireFingerprint(mDevHandle, FPBuffer, CapTmp, ref cbCapTmp);
                    if (ret == zkfp.ZKFP_ERR_OK)
                    {
                        SendMessage(FormHandle, MESSAGE_CAPTURED_OK, IntPtr.Zero, IntPtr.Zero);
                        // Captures are only processed while a finger is chosen, so pressing before
                        // choosing a button has no effect on enrollment.
                        if (_buttonNumber != -1)
                        {
                            // DefWndProc updates WPF controls, so it must run on the UI thread;
                            // Invoke is synchronous, so the loop waits until processing, including
                            // any server calls, finishes.
                            this.Dispatcher.Invoke((System.Action)(() =>
                            {
                                DefWndProc();
                            }));
                        }
                    }
                    // Poll interval, which also bounds how long a stop request takes to be
                    // noticed.
                    Thread.Sleep(200);
                }
            }
            catch (Exception ex)
            {
                NLogger.Log.Error(ex);
            }
        }

       /// <summary>
       /// Close button handler: stops capture, resets enrollment counters, releases the reader,
       /// then records the close in CloseWpf and closes the window.
       /// </summary>
       private void Close(object sender, RoutedEventArgs e)
        {
            try
            {
                bIsTimeToDie = true;
                cbRegTmp = 0;
                RegisterCount = 0;
                // Waits for the capture thread to exit before CloseDevice, in the same way as
                // InitScaner.
                Thread.Sleep(1000);
                zkfp2.CloseDevice(mDevHandle);
                zkfp2.Terminate();
            }
            catch (Exception ex)
            {
                NLogger.Log.Error(ex);
            }
            // Set even when releasing the device threw, because the exception is caught above.
            CloseWpf = true;
            this.Close();
        }
       

        /// <summary>
        /// Lets the host ask whether the window was closed through its Close button.
        /// </summary>
        public bool CloseWpfForm()
        {
            return CloseWpf;
        }

        /// <summary>
        /// Finger button handler: shows only the image for the clicked button and records its index
        /// as the chosen finger.
        /// </summary>
        private void ChangeVisible(object sender, RoutedEventArgs e)
        {
            var button = (Button)e.OriginalSource;
            
            for (int i = 0; i < images.Count; i++)
            {
                images[i].Visibility = Visibility.Hidden;

                // TabIndex 1..10 maps to index 0..9; for example, TabIndex 4 shows Finger4 and
                // sets _buttonNumber to 3. A TabIndex outside 1..10 hides every image and leaves
                // _buttonNumber unchanged.
                if (button.TabIndex == i + 1)
                {
                    images[i].Visibility = Visibility.Visible;
                        _buttonNumber = i;
                }
            }
        }

        /// <summary>
        /// Starts a new enrollment only when none is running, so calling it on every capture does
        /// not reset a series already in progress.
        /// </summary>
        private void Enroll()
        {
            if (!IsRegister)
            {
                IsRegister = true;
                RegisterCount = 0;
                cbRegTmp = 0;
                Info.Text = Properties.Resources.Press3;
            }
        }


        /// <summary>
        /// Must be called before enrollment completes, because DataBaseSend reads the card,
        /// department and external id from these fields.
        /// </summary>
        public void SaveEmployeeInfo(NewEmployee employee, object card, Guid guidEmployee)
        {
            _employee = employee;
            _cardNumber = card;
            _guidEmployee = guidEmployee;
        }
        /// <summary>
        /// Creates the API client from SettingsLoader and deletes server employees that have this
        /// employee's external id but another card number, so only the current card remains before
        /// it is sent again.
        /// </summary>
        private void CheckOldCard()
        {
            _apiClient = new ApiClient(SettingsLoader.Instance.ServerAddress, SettingsLoader.Instance.Timeout, SettingsLoader.Instance.Login, SettingsLoader.Instance.Pas);

            var employees = _apiClient.GetEmployee(false);

            foreach (var employee in employees)
            {
                // The card is compared as text through ToString, so _cardNumber must be non-null
                // here.
                if (employee.ExtId == _guidEmployee && employee.Card != _cardNumber.ToString())
                {
                    _apiClient.TryDeleteEmployee(employee.Id);
                }
            }
        }
       

        /// <summary>
        /// Sends the employee and one fingerprint to the server; it runs on the UI thread from
        /// DefWndProc. Nothing is sent if the template is null or no finger is chosen, and any
        /// exception shows ErrorRegister.
        /// </summary>
        private void DataBaseSend(string finger, int fingerNumber)
        {
            try
            {
                var fingerprintSent = false;
                if (finger != null && fingerNumber != -1)
                {
                    // Must run first: it replaces _apiClient with a client built from the current
                    // settings, which the calls below use.
                    CheckOldCard();

                    Helper.SendEmployee(_cardNumber.ToString(), _employee.Department, _guidEmployee);

                    // The employee list is fetched again after SendEmployee so that a record just
                    // created for this external id can be found.
                    var employees = _apiClient.GetEmployee(false);

                    foreach (var employee in employees)
                    {
                        if (employee.ExtId == _guidEmployee)
                        {
                            var fpModel = new FingerprintModel
                            {
                                Number = fingerNumber,
                                Fingerprint = finger,
                                Owner = employee.Id
                            };
                            _apiClient.TryPostFingerprint(fpModel);
                            NLogger.Log.Info($" Отправка отпечатка сотрудника на сервер {fpModel.Owner}");
                            fingerprintSent = true;
                            // Marks the finger as done and resets _buttonNumber to -1, which stops
                            // further captures from being processed until another finger is
                            // chosen.
                            GreenButton(fingerNumber);
                        }
                    }

                    // Reached when no server employee has this external id, so nothing was posted.
                    if (!fingerprintSent)
                    {
                        Info.Text = Properties.Resources.ErrorRegister;
                    }
                }
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"{ex}");
                Info.Text = Properties.Resources.ErrorRegister;
            }
        }

        /// <summary>
        /// Turns finger slot 0..9 into its done state: green marker shown, image and button hidden,
        /// chosen finger cleared. Other values change nothing.
        /// </summary>
        public void GreenButton(int fingerNumber)
        {     
            switch(fingerNumber)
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

        /// <summary>
        /// Converts a GDI+ Bitmap to a WPF BitmapImage by writing it as BMP to memory and decoding
        /// it from there.
        /// </summary>
        private BitmapImage BitmapToImageSource(Bitmap bitmap)
        {
            using (var memory = new MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Bmp);
                memory.Position = 0;
                var bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                // OnLoad decodes the whole stream during EndInit, so the image stays valid after
                // the using block disposes the stream.
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();

                return bitmapimage;
            }
        }

        /// <summary>
        /// Handles one successful capture on the UI thread: it shows the image, then adds the
        /// template to the current enrollment series, and sends the last one after three presses.
        /// </summary>
        protected void DefWndProc()
        {
            try
            {
                // BitmapFormat.GetBitmap writes the raw FPBuffer as an image into the stream,
                // using the width and height read at start-up.
                var ms = new MemoryStream();
                BitmapFormat.GetBitmap(FPBuffer, mfpWidth, mfpHeight, ref ms);
                var bmp = new Bitmap(ms);
                FingerPrintImage.Source = BitmapToImageSource(bmp);
                bmp.Dispose();
                ms.Dispose();

                var strBase64 = zkfp2.BlobToBase64(CapTmp, cbCapTmp);
                NLogger.Log.Info("capture template data length:" + strBase64.Length);
                // Starts a series on the first capture after a finger is chosen; the Press3 prompt
                // it sets is overwritten below in the same call.
                Enroll();
                if (IsRegister)
                {
                    var ret = zkfp.ZKFP_ERR_OK;
                    int fid = 0, score = 0;
                    ret = zkfp2.DBIdentify(mDBHandle, CapTmp, ref fid, ref score);

                    
                    // Stores this press in the slot given by RegisterCount, copying only the valid
                    // cbCapTmp bytes.
                    Array.Copy(CapTmp, RegTmps[RegisterCount], cbCapTmp);

                    var strBase64Blob = zkfp2.BlobToBase64(CapTmp, cbCapTmp);
                    var blob = zkfp2.Base64ToBlob(strBase64Blob);
                    
                    // With three presses the counter goes 1, 2 and then 3; the prompts show 2 and
                    // 1 presses left, and the third press completes the enrollment.
                    RegisterCount++;
                    // On completion the counter returns to 0, so a new series can start on the
                    // next chosen finger.
                    if (RegisterCount >= REGISTER_FINGER_COUNT)
                    {
                        RegisterCount = 0;
                        iFid++;

                        Info.Text = Properties.Resources.EnrollSuc;
                        NLogger.Log.Info("enroll success");

                        // All finger buttons are shown again before sending, so GreenButton can
                        // then hide the one that was registered.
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

                        // Only the third press's template is sent, under the chosen finger index.
                        // IsRegister is cleared afterwards, so the next capture starts a new
                        // series.
                        DataBaseSend(strBase64Blob, _buttonNumber);
                        IsRegister = false;
                    }
                    else
                    {
                        // Remaining presses are REGISTER_FINGER_COUNT - RegisterCount; after the
                        // first press this is 3 - 1 = 2.
                        Info.Text = Properties.Resources.Press1 + $" {REGISTER_FINGER_COUNT - RegisterCount} " + Properties.Resources.Press2;
                        NLogger.Log.Info($"You need to press the {REGISTER_FINGER_COUNT - RegisterCount} times fingerprint");

                     
                        // Hides every finger button while a series is in progress, so the chosen
                        // finger cannot change between presses.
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
                else
                {
                    if (cbRegTmp <= 0)
                    {
                        NLogger.Log.Info("Please register your finger first!");
                        return;
                    }
                    if (bIdentify)
                    {
                        var ret = zkfp.ZKFP_ERR_OK;
                        int fid = 0, score = 0;
                        ret = zkfp2.DBIdentify(mDBHandle, CapTmp, ref fid, ref score);
                        if (zkfp.ZKFP_ERR_OK == ret)
                        {
                            Info.Text = Properties.Resources.Enrolled;
                        }
                    }
                    else
                    {
                        var ret = zkfp2.DBMatch(mDBHandle, CapTmp, RegTmp);
                        if (0 < ret)
                        {
                            
                            Info.Text = Properties.Resources.Enrolled;
                        }
                        else
                        {
                            Info.Text = Properties.Resources.Enrolled;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"Error {ex}");
            }
        }
    }
}
