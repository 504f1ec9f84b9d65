/*
 * Reads fingerprints from a reader through the zkfp2 SDK, identifies each scan against templates
 * downloaded from the biometric API, and opens or closes the matched user's attendance. The
 * constructor initialises the SDK, opens device 0, creates an identification cache, registers the
 * reader's serial number as a controller on the server, starts a background capture loop and fills
 * the cache through LoadFingerprints. Each good capture is handed to DefWndProc on the UI thread,
 * which shows the image, identifies the template and passes the employee to TimeControl. Close_Btn
 * and InitScaner share one teardown order: set the stop flag, terminate the SDK, wait, then close
 * the device. InitScaner then repeats the reader setup.
 */
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Newtonsoft.Json;
using Resto.Data;
using Resto.Framework.Data;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brushes = System.Windows.Media.Brushes;
using External = LormeDor.Biometric.External;


namespace LormeDor.iiko.Back.Plugins.Biometric.TimeControl
{
    /// <summary>
    /// Логика взаимодействия для OpenCloseWithFinger.xaml
    /// </summary>
    public partial class OpenCloseWithFinger : Window
    {
        /// <summary>
        /// Imported from user32 so the capture thread can send MESSAGE_CAPTURED_OK to the handle in
        /// FormHandle; the return value is ignored, and the capture is actually handled by the
        /// Dispatcher call that follows it in DoCapture.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageA")]
        public static extern int SendMessage(IntPtr hwnd, int wMsg, IntPtr wParam, IntPtr lParam);

        public bool CloseWpf = false;

        private bool bIdentify = true;

        #region var for reader    
        private IntPtr mDevHandle = IntPtr.Zero;                               //Specifies the device handle after the device is opened.
        private IntPtr mDBHandle = IntPtr.Zero;                                //Specifies the cache handle after the cache of the algorithm is initialized
        private IntPtr FormHandle = IntPtr.Zero;                               //Specifies the handle of form
        /// <summary>
        /// Read by the capture thread as its loop condition and written by the UI thread in
        /// Close_Btn and InitScaner; setting it true ends DoCapture after its current pass.
        /// </summary>
        private bool bIsTimeToDie = false;                                     //Specifies whether to exit the thread
        public bool IsRegister = false;                                       //Specifies whether to register templates
        public byte[][] RegTmps = new byte[3][];                            //Used to save the enrollment template, that is, the three registered fingerprint templates
        public byte[] RegTmp = new byte[2048];                              //Used to save the final enrollment template
        /// <summary>
        /// Holds the latest capture's template, written by AcquireFingerprint and read by
        /// DefWndProc for identification; only the first cbCapTmp bytes belong to that template.
        /// </summary>
        public byte[] CapTmp = new byte[2048];                              //Used to save the capture template
        /// <summary>
        /// In/out length for AcquireFingerprint: DoCapture resets it to the buffer capacity before
        /// each call, and the SDK leaves the template's real length in it.
        /// </summary>
        private int cbCapTmp = 2048;                                        //Specifies the capture template size
        private int cbRegTmp = 0;                                              //Specifies the enroll template size
        private int iFid = 1;                                                  //Specifies the index value of the fingerprint images
        //Used to save parameters of 'image width','image height' and 'dpi'
        public byte[] FPBuffer;                                    //Specifies the buffer that saving register fingerprint image
        private int mfpWidth = 0;
        private int mfpHeight = 0;
        private int mfpDpi = 0;
        private const int MESSAGE_CAPTURED_OK = 0x0400 + 6;
        #endregion

        /// <summary>
        /// Static, so it is shared by every window of this type; each constructor replaces it with
        /// a client built from the current settings.
        /// </summary>
        private static ApiClient _apiClient;
        
        protected System.Windows.Forms.DataGridView _grid;
        public System.Windows.Forms.DataGridViewCellEventArgs Row;
        private User user;

        /// <summary>
        /// Fixed per window: true lets a scan open a new attendance, false makes a scan of a user
        /// with no cached attendance only report it as already closed.
        /// </summary>
        private bool openAttendance;

        public OpenCloseWithFinger(bool open)
        {
                NLogger.Log.Info("OpenFingerTab");

            // The API client is created before any reader work, so LoadFingerprints and the
            // controller registration below can use it.
            _apiClient = new ApiClient(SettingsLoader.Instance.ServerAddress, SettingsLoader.Instance.Timeout,
                                        SettingsLoader.Instance.Login, SettingsLoader.Instance.Pas);

            openAttendance = open;
            InitializeComponent();

            FingerLabel.Content = Properties.Resources.FingerPressText;

            // All setup runs in one try block; any exception is logged and the window stays open
            // with whatever state was reached.
            try
            {
                int ret = libzkfpcsharp.zkfperrdef.ZKFP_ERR_OK;     //Initialize Reader
                // A failed Init or zero devices only turns the label red; setup still goes on to
                // OpenDevice, whose zero handle is the check that stops it.
                if ((ret = libzkfpcsharp.zkfp2.Init()) == libzkfpcsharp.zkfperrdef.ZKFP_ERR_OK)
                {
                    int nCount = libzkfpcsharp.zkfp2.GetDeviceCount();
                    if (nCount > 0)
                    {
                        Device.Content = Properties.Resources.DeviceConnected;
                        Device.Foreground = Brushes.Green;
                    }
                    else
                    {
                        libzkfpcsharp.zkfp2.Terminate();
                        Device.Content = Properties.Resources.DeviceNo;
                        Device.Foreground = Brushes.Red;
                    }
                }
                else
                {
                    Device.Content = Properties.Resources.DeviceNo;
                    Device.Foreground = Brushes.Red;
                }



                IntPtr nullptr = IntPtr.Zero;                             //Open reader
                // Opens the first reader; on a zero handle the constructor returns before DBInit,
                // so no capture thread starts and no templates are loaded.
                if (nullptr == (mDevHandle = libzkfpcsharp.zkfp2.OpenDevice(0)))
                {
                    Device.Content = Properties.Resources.DeviceNo;
                    Device.Foreground = Brushes.Red;
                    return;
                }
                // DBInit creates the in-memory template cache that DBAdd and DBIdentify use; on
                // failure the device is closed and its handle cleared so later CloseDevice calls
                // receive zero.
                if (IntPtr.Zero == (mDBHandle = libzkfpcsharp.zkfp2.DBInit()))     //init algorithm
                {
                    Device.Content = Properties.Resources.DeviceNo;
                    Device.Foreground = Brushes.Red;
                    libzkfpcsharp.zkfp2.CloseDevice(mDevHandle);
                    mDevHandle = IntPtr.Zero;
                    return;
                }
                cbRegTmp = 0;
                iFid = 1;
                for (int i = 0; i < 3; i++)
                {
                    RegTmps[i] = new byte[2048];
                }

                // Parameters 1, 2 and 3 are read as width, height and dpi, as the log line shows;
                // size is reset to 4 before each call because GetParameters writes the returned
                // length back into it.
                byte[] paramValue = new byte[4];
                int size = 4;
                libzkfpcsharp.zkfp2.GetParameters(mDevHandle, 1, paramValue, ref size);
                libzkfpcsharp.zkfp2.ByteArray2Int(paramValue, ref mfpWidth);

                size = 4;
                libzkfpcsharp.zkfp2.GetParameters(mDevHandle, 2, paramValue, ref size);
                libzkfpcsharp.zkfp2.ByteArray2Int(paramValue, ref mfpHeight);

                // Must be allocated after width and height are known and before the capture thread
                // starts, since AcquireFingerprint writes the image into it.
                FPBuffer = new byte[mfpWidth * mfpHeight];

                size = 4;
                libzkfpcsharp.zkfp2.GetParameters(mDevHandle, 3, paramValue, ref size);
                libzkfpcsharp.zkfp2.ByteArray2Int(paramValue, ref mfpDpi);
                NLogger.Log.Info(string.Format("reader parameter, image width: {0}, height:{1}, dpi:{2}", mfpWidth, mfpHeight, mfpDpi));

                // Reads up to 50 bytes; size comes back as the count written, and each byte
                // becomes one char, so three bytes 'A', 'B', '1' give "AB1". This string is the
                // key used to find this reader's controller on the server.
                byte[] paramValueSerial = new byte[50];
                size = 50;
                libzkfpcsharp.zkfp2.GetParameters(mDevHandle, 1103, paramValueSerial, ref size);
                NLogger.Log.Info($"sn size: {size}");
                var zkSerialNumber = string.Empty;
                for (int i = 0; i < size; i++)
                {
                    zkSerialNumber += ((char)paramValueSerial[i]).ToString();
                }

                // Registration runs before the patch: a newly created controller already carries
                // this host name, so the patch returns early, while one registered from another
                // computer gets its host name rewritten.
                ConfigureControllerOnServer(_apiClient, zkSerialNumber);
                PatchControllerConnectionProperties(_apiClient, zkSerialNumber);


                // A background thread does not keep the process alive if the window goes away
                // without Close_Btn; the flag already starts false, so the loop runs.
                Thread captureThread = new Thread(new ThreadStart(DoCapture));
                captureThread.IsBackground = true;
                captureThread.Start();
                bIsTimeToDie = false;

                NLogger.Log.Info("Open succ");

                // Templates go into the cache created by DBInit above; an API or decoding error
                // here lands in the catch below.
                LoadFingerprints();
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[TimeControlUserControl:OpenCloseWithFinger] Error: {ex}");
            }
        }

        /// <summary>
        /// Загружает отпечатки с сервера в кэш алгоритма для идентификации
        /// </summary>
        private void LoadFingerprints()
        {
            // Each Base64 template is added with the server's fingerprint Id as its fid, so
            // DBIdentify in DefWndProc returns an id that GetFingerprint can look up. A bad Base64
            // string throws and stops the remaining templates from loading.
            List<FingerprintModel> fingerprints = _apiClient.GetFingerprint(false);
            foreach (FingerprintModel fp in fingerprints)
            {
                byte[] template = Convert.FromBase64String(fp.Fingerprint);
                libzkfpcsharp.zkfp2.DBAdd(mDBHandle, fp.Id, template);
            }
        }

        /// <summary>
        /// Makes sure the server has a fingerprint controller whose connection properties carry
        /// this serial number, creating one when none matches; every error is logged here, so the
        /// window keeps working.
        /// </summary>
        private void ConfigureControllerOnServer(ApiClient apiClient, string serialNumber)
        {
            try
            {
                // The lookup uses the static _apiClient and the creation below uses the parameter;
                // when called from the constructor they are the same client.
                var controllers = _apiClient.GetControllers().Where(c => c.ControllerModel == ControllerModelEnum.ZK_Fingerprint);
                var foundController = controllers.FirstOrDefault(c =>
                   {
                       // Each candidate's ConnectionProperties is turned into a string and
                       // deserialised; JSON without a matching SerialNumber does not match, and
                       // malformed JSON throws, which ends the method through the catch.
                       dynamic properties = JsonConvert.DeserializeObject<ZKControllerConnectionProperties>(Convert.ToString(c.ConnectionProperties));
                       return properties.SerialNumber == serialNumber;
                   });
                if (foundController != null) return;

                NLogger.Log.Info("[OpenCloseWithFinger:ConfigureControllerOnServer] Not found any controller with serial number " + serialNumber);

                // The organisation is picked by ExtId equal to the configured GuidOrg, the zone is
                // simply the first one, and the org unit is the first belonging to that
                // organisation; if any is missing, the property access below throws and no
                // controller is created.
                var organization = apiClient.GetOrganization().FirstOrDefault(o => o.ExtId == SettingsLoader.Instance.GuidOrg);
                var zone = apiClient.GetZone().FirstOrDefault();
                var orgUnit = apiClient.GetOrgUnit().FirstOrDefault(o => o.Org == organization.Id);

                var connectionProperties = new ZKControllerConnectionProperties
                {
                    SerialNumber = serialNumber,
                    ComputerName = System.Net.Dns.GetHostName()
                };
                var connectionPropertiesJson = JsonConvert.SerializeObject(connectionProperties);

                // The title and ComputerName both use the host name, which
                // PatchControllerConnectionProperties later compares against.
                var controller = new Controller
                {
                    Title = "ZK Fingerprint " + System.Net.Dns.GetHostName(),
                    Zone = zone.Id,
                    OrgUnit = orgUnit.Id,
                    ControllerId = Guid.Empty,
                    ControllerModel = ControllerModelEnum.ZK_Fingerprint,
                    WorkingMode = WorkingMode.Common,
                    ConnectionProperties = connectionPropertiesJson
                };

                // A failed post is turned into an exception so that it is logged by the same catch
                // as every other error.
                var result = apiClient.TryPostControllers(controller);
                if (!result) {
                    throw new Exception("Failed to create controller with serial number " + connectionProperties.SerialNumber);
                }

                NLogger.Log.Info("[OpenCloseWithFinger:ConfigureControllerOnServer] Created controller with serial number " + connectionProperties.SerialNumber);
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[OpenCloseWithFinger:ConfigureControllerOnServer] Error: {ex}");
            }
        }

        /// <summary>
        /// When this reader's controller was registered from a different computer, rewrites its
        /// connection properties with the current host name and sends them back with a PUT; errors
        /// are only logged.
        /// </summary>
        private void PatchControllerConnectionProperties(ApiClient apiClient, string serialNumber)
        {
            try {
                var controllers = _apiClient.GetControllers().Where(c => c.ControllerModel == ControllerModelEnum.ZK_Fingerprint);
                var controller = controllers.FirstOrDefault(c =>
                {
                    dynamic properties = JsonConvert.DeserializeObject<ZKControllerConnectionProperties>(Convert.ToString(c.ConnectionProperties));
                    return properties.SerialNumber == serialNumber;
                });
                if (controller == null) return;

                ZKControllerConnectionProperties connectionProperties = JsonConvert.DeserializeObject<ZKControllerConnectionProperties>(Convert.ToString(controller.ConnectionProperties));
                // Same host means the stored data is already current, so nothing is sent.
                if (connectionProperties.ComputerName == System.Net.Dns.GetHostName()) return;

                NLogger.Log.Warn("[OpenCloseWithFinger:PatchControllerConnectionProperties] Controller (" + serialNumber + ") was previously connected to another computer (" + connectionProperties.ComputerName + ")");

                NLogger.Log.Info("[OpenCloseWithFinger:PatchControllerConnectionProperties] Updating the connection data...");
                // Only ConnectionProperties is replaced; all other fields are sent back as they
                // came from GetControllers.
                Controller patchedController = controller;
                var connectionPropertiesNew = new ZKControllerConnectionProperties
                {
                    SerialNumber = serialNumber,
                    ComputerName = System.Net.Dns.GetHostName()
                };
                patchedController.ConnectionProperties = JsonConvert.SerializeObject(connectionPropertiesNew);
                var result = apiClient.TryPutControllers(controller.Id, patchedController);
                if (!result) {
                    throw new Exception("Failed to update controller (" + serialNumber + ") connection properties");
                }

                NLogger.Log.Info("[OpenCloseWithFinger:PatchControllerConnectionProperties] Controller (" + serialNumber + ") connection properties was updated");
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[OpenCloseWithFinger:PatchControllerConnectionProperties] Error: {ex}");
            }
        }

        #region Captura

        /// <summary>
        /// Stops capture, releases the reader and closes the window; Close runs even if the
        /// teardown throws.
        /// </summary>
        private void Close_Btn(object sender, RoutedEventArgs e)
        {
            try
            {
                // The flag is set first so the loop stops; the one-second sleep is longer than the
                // loop's 200 ms pause, giving the thread time to see the flag before the device is
                // closed.
                bIsTimeToDie = true;
                libzkfpcsharp.zkfp2.Terminate();
                cbRegTmp = 0;
                Thread.Sleep(1000);
                libzkfpcsharp.zkfp2.CloseDevice(mDevHandle);
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[TimeControlUserControl:Close_Btn] Error: {ex}");
            }
            Close();
        }

        /// <summary>
        /// Body of the background capture thread: polls the reader until bIsTimeToDie is set, and
        /// any exception ends the thread after logging.
        /// </summary>
        private void DoCapture()
        {
            try
            {
                while (!bIsTimeToDie)
                {
                    // Restores the capacity before every call because the previous capture left
                    // its template length here.
                    cbCapTmp = 2048;
                    int ret = libzkfpcsharp.zkfp2.AcquireFingerprint(mDevHandle, FPBuffer, CapTmp, ref cbCapTmp);
                    if (ret == libzkfpcsharp.zkfp.ZKFP_ERR_OK)
                    {
                        SendMessage(FormHandle, MESSAGE_CAPTURED_OK, IntPtr.Zero, IntPtr.Zero);
                        // Invoke is synchronous, so this thread waits until identification and the
                        // API calls in DefWndProc finish, and FPBuffer and CapTmp are not
                        // overwritten while they are being read.
                        this.Dispatcher.Invoke(new Action(() => { DefWndProc(); }));
                    }
                    // The pause between polls keeps the loop from spinning, and it sets how
                    // quickly a stop request is noticed.
                    System.Threading.Thread.Sleep(200);
                }
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[TimeControlUserControl:DoCapture] Error: {ex}");
            }
        }

        /// <summary>
        /// Reconnect handler: runs the same teardown as Close_Btn, then repeats the constructor's
        /// reader setup with a new template cache and reloads the fingerprints, but does not
        /// register the controller again.
        /// </summary>
        private void InitScaner(object sender, RoutedEventArgs e)
        {
            try
            {
                bIsTimeToDie = true;
                libzkfpcsharp.zkfp2.Terminate();
                cbRegTmp = 0;
                Thread.Sleep(1000);
                libzkfpcsharp.zkfp2.CloseDevice(mDevHandle);
                int ret = libzkfpcsharp.zkfperrdef.ZKFP_ERR_OK;     //Initialize Reader
                if ((ret = libzkfpcsharp.zkfp2.Init()) == libzkfpcsharp.zkfperrdef.ZKFP_ERR_OK)
                {
                    int nCount = libzkfpcsharp.zkfp2.GetDeviceCount();
                    if (nCount > 0)
                    {
                        Device.Content = Properties.Resources.DeviceConnected;
                        Device.Foreground = Brushes.Green;
                    }
                    else
                    {
                        libzkfpcsharp.zkfp2.Terminate();
                        Device.Content = Properties.Resources.DeviceNo;
                        Device.Foreground = Brushes.Red;
                    }
                }
                else
                {
                    Device.Content = Properties.Resources.DeviceNo;
                    Device.Foreground = Brushes.Red;
                }



                IntPtr nullptr = IntPtr.Zero;                             //Open reader
                if (nullptr == (mDevHandle = libzkfpcsharp.zkfp2.OpenDevice(0)))
                {
                    Device.Content = Properties.Resources.DeviceNo;
                    Device.Foreground = Brushes.Red;
                    return;
                }
                if (IntPtr.Zero == (mDBHandle = libzkfpcsharp.zkfp2.DBInit()))     //init algorithm
                {
                    Device.Content = Properties.Resources.DeviceNo;
                    Device.Foreground = Brushes.Red;
                    libzkfpcsharp.zkfp2.CloseDevice(mDevHandle);
                    mDevHandle = IntPtr.Zero;
                    return;
                }
                cbRegTmp = 0;
                iFid = 1;
                for (int i = 0; i < 3; i++)
                {
                    RegTmps[i] = new byte[2048];
                }

                byte[] paramValue = new byte[4];
                int size = 4;
                libzkfpcsharp.zkfp2.GetParameters(mDevHandle, 1, paramValue, ref size);
                libzkfpcsharp.zkfp2.ByteArray2Int(paramValue, ref mfpWidth);

                size = 4;
                libzkfpcsharp.zkfp2.GetParameters(mDevHandle, 2, paramValue, ref size);
                libzkfpcsharp.zkfp2.ByteArray2Int(paramValue, ref mfpHeight);

                FPBuffer = new byte[mfpWidth * mfpHeight];

                size = 4;
                libzkfpcsharp.zkfp2.GetParameters(mDevHandle, 3, paramValue, ref size);
                libzkfpcsharp.zkfp2.ByteArray2Int(paramValue, ref mfpDpi);
                NLogger.Log.Info(string.Format("reader parameter, image width: {0}, height:{1}, dpi:{2}", mfpWidth, mfpHeight, mfpDpi));


                Thread captureThread = new Thread(new ThreadStart(DoCapture));
                captureThread.IsBackground = true;
                // The flag must be cleared before Start, because the teardown above left it true
                // and a new thread would otherwise exit at once.
                bIsTimeToDie = false;
                captureThread.Start();

                NLogger.Log.Info("Open succ");

                LoadFingerprints();
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[TimeControlUserControl:InitScaner] Error: {ex}");
            }
        }

        /// <summary>
        /// Runs on the UI thread for each good capture: shows the image, identifies the template
        /// and hands the employee to TimeControl; an error shows "Error" in the name label.
        /// </summary>
        protected void DefWndProc()
        {
            try
            {
                // Covert Image
                MemoryStream ms = new MemoryStream();
                // GetBitmap writes a bitmap built from the raw buffer into ms, which is then
                // re-encoded as BMP for WPF.
                BioWpf.BitmapFormat.GetBitmap(FPBuffer, mfpWidth, mfpHeight, ref ms);
                Bitmap bmp = new Bitmap(ms);

                using (MemoryStream memory = new MemoryStream())
                {
                    bmp.Save(memory, ImageFormat.Bmp);
                    memory.Position = 0;
                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = memory;
                    // OnLoad makes the image read all pixels during EndInit, so the stream can be
                    // disposed when the using block ends.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();
                    image.Source = bitmapImage;
                }

                // The Base64 form is only used for logging its length.
                String strBase64 = libzkfpcsharp.zkfp2.BlobToBase64(CapTmp, cbCapTmp);
                NLogger.Log.Info("capture template data length:" + strBase64?.Length);


                int ret = libzkfpcsharp.zkfp.ZKFP_ERR_OK;
                int fid = 0, score = 0;
                // Compares the capture with every template in the cache; on success fid holds the
                // id given to DBAdd, which is the server's fingerprint id, and score is not used
                // further.
                ret = libzkfpcsharp.zkfp2.DBIdentify(mDBHandle, CapTmp, ref fid, ref score);
                if (libzkfpcsharp.zkfp.ZKFP_ERR_OK == ret)
                {
                    NLogger.Log.Info(string.Format("Identify succ id = {0}", fid));
#pragma warning disable CS0618 // Тип или член устарел
                    // Follows fingerprint to Owner to employee; the employee's Card is what
                    // TimeControl uses to find the local user.
                    FingerprintModel fingerprint = _apiClient.GetFingerprint(fid);
#pragma warning restore CS0618 // Тип или член устарел
                    Employee employee = _apiClient.GetEmployee(fingerprint.Owner);
                    TimeControl(employee);
                }
                else
                {
                    // No match shows the no-employee text and clears any earlier attendance
                    // message.
                    UserName.Content = Properties.Resources.NoEmployee;
                    OpenClose.Content = null;
                }

            }
            catch (Exception ex)
            {
                UserName.Content = "Error";
                NLogger.Log.Error($"[TimeControlUserControl:DefWndProc] Error: {ex}");
            }
        }
        #endregion



        /// <summary>
        /// Maps the API employee to a local user by card, then opens, closes or finalises that
        /// user's attendance. The outcome depends on whether the attendance cache has an entry for
        /// the user, on that entry's flag, and on openAttendance. Any exception shows the
        /// send-error text.
        /// </summary>
        public void TimeControl(Employee employee)
        {
            try
            {
                // Candidate users are ones not deleted, marked as employees, not plugin users and
                // with a non-empty Code.
                List<User> allUsers = EntityManager.INSTANCE.GetAll<User>().Where(u => !u.Deleted && u.Employee
                                                && !u.PluginUser && u.Code != string.Empty).ToList();
                foreach (User item in allUsers)
                {
                    // The link to the server employee is the user's AuthCard slip string equal to
                    // employee.Card; a user without AuthCard throws, which the catch reports as a
                    // send error.
                    user = allUsers.FirstOrDefault(u => u.AuthCard.Slip.ToString() == employee.Card);
                }


                if (user == null)
                {
                    NLogger.Log.Error("Couldn`t find such user in iiko");
                    UserName.Content = Properties.Resources.NoEmployee;
                    return;
                }

                NLogger.Log.Info(string.Format("Authorized user is {0}", user.Name));

                UserName.Content = user.Name;
                OpenClose.Content = Properties.Resources.OpenAttendanceText;
                var iikoApiClient = new LormeDor.iiko.Back.Plugins.Biometric.iikoApi.IikoApiClient();

                // The cache is keyed by user id; Item1 is the attendance and Item2 is the result
                // stored with it when it was opened.
                if (!Cache.AttendanceCache.Instance.Cache.TryGetById(user.Id, out Tuple<External.ExternalModels.IikoAttendance, bool> attendance))
                {
                    External.ExternalModels.IikoAttendance iikoAttendance = new External.ExternalModels.IikoAttendance();
                    // A new attendance starts with DateTo equal to DateFrom; the real end is set
                    // when it is closed.
                    iikoAttendance.DateFrom = DateTime.Now;
                    iikoAttendance.DateTo = iikoAttendance.DateFrom;
                    iikoAttendance.EmployeeId = user.Id.ToString();
                    iikoAttendance.Comment = "Opened with Biometric";
                    // Without a preferred department, the configured organisation id is used as
                    // the department.
                    if (Guid.Empty == user.PreferredDepartment.IdOrDefault())
                    {
                        NLogger.Log.Warn("PreferredDepartment is not specified, the default value will be applied");
                        iikoAttendance.DepartmentId = SettingsLoader.Instance.GuidOrg;
                    }
                    else
                    {
                        iikoAttendance.DepartmentId = user.PreferredDepartment.Id.ToString();
                    }

                    if (openAttendance)
                    {
                        var opened = iikoApiClient.OpenAttendance(iikoAttendance, out External.ExternalModels.IikoAttendance openedAttendance, true);
                        NLogger.Log.Info(string.Format("Attendance was created (opened: {0})", opened));
                        if (opened)
                        {
                            // Only successful opens are cached, so after a failed open the next
                            // scan tries to open again.
                            Cache.AttendanceCache.Instance.Cache.AddOrUpdate(user.Id, new Tuple<External.ExternalModels.IikoAttendance, bool>(openedAttendance, opened));
                            OpenClose.Content = Properties.Resources.OpenedAttendanceText;
                        }
                        else
                        {
                            OpenClose.Content = Properties.Resources.FailOpenedAttendanceText;
                        }
                    }
                    else
                    {
                        // In close mode a user with no cached attendance gets only a message;
                        // nothing is sent.
                        OpenClose.Content = Properties.Resources.AttendanceAlreadyClose;
                    }
                }
                else
                {
                    OpenClose.Content = Properties.Resources.AttendanceAlreadyOpen;

                    External.ExternalModels.IikoAttendance iikoAttendance = attendance.Item1;
                    iikoAttendance.DateTo = DateTime.Now;
                    iikoAttendance.Comment = "Closeed with Biometric";
                    // Takes the user's first role not named "ACS" and finds the server role whose
                    // ExtId equals that role's id; no match skips the duration cap.
                    var role = _apiClient.GetRoles(false).FirstOrDefault(rm => rm.ExtId == user.Roles.FirstOrDefault(r => r.NameLocal != "ACS")?.Id);
                    if (role != null && role.IsDeleted == false && role.LimitAttendanceDuration == true
                        && role.MaxAttendanceDuration != 0)
                    {
                        // Caps the length at the role's limit: opened at 08:00, closed at 22:00,
                        // with a 12-hour maximum, DateTo becomes 20:00.
                        if (iikoAttendance.DateTo - iikoAttendance.DateFrom > TimeSpan.FromHours(role.MaxAttendanceDuration))
                        {
                            iikoAttendance.DateTo = iikoAttendance.DateFrom + TimeSpan.FromHours(role.MaxAttendanceDuration);
                        }
                    }
                    //Если открывали
                    if (attendance.Item2)
                    {
                        // In open mode a cached, opened attendance is not sent again; only the
                        // label, DateTo and Comment change here.
                        if (openAttendance == false)
                        {
                            OpenClose.Content = Properties.Resources.CloseAttendanceText;
                            // Закрытие смены
                            var closed = iikoApiClient.CloseAttendance(iikoAttendance, true);
                            NLogger.Log.Info(string.Format("Attendance was changed (closed: {0})", closed));
                            if (closed)
                            {
                                OpenClose.Content = Properties.Resources.AttendanceClosed;
                            }
                            else
                            {
                                OpenClose.Content = Properties.Resources.FailClosedAttendanceText;
                            }
                            // The cache entry is removed whether or not the close succeeded; a
                            // failed close is queued in AttendanceToSendCache with the whole
                            // tuple.
                            Cache.AttendanceCache.Instance.Cache.Delete(user.Id);

                            if (!closed)
                            {
                                Cache.AttendanceToSendCache.Instance.Cache.Add(attendance);
                            }
                        }
                    }
                    else
                    {
                        // An entry whose flag is false is finalised in both modes, then removed
                        // from the cache, and queued for sending if the call fails.
                        var closed = iikoApiClient.CreateAttendanceFinal(iikoAttendance, true);
                        NLogger.Log.Info(string.Format("Attendance was created (closed: {0})", closed));
                        Cache.AttendanceCache.Instance.Cache.Delete(user.Id);
                        if (!closed)
                        {
                            Cache.AttendanceToSendCache.Instance.Cache.Add(attendance);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The label shows the send-error text even when the failure came from the user
                // lookup.
                OpenClose.Content = Properties.Resources.ErrorSend;
                NLogger.Log.Error($"[TimeControlUserControl:TimeControl] Error: {ex}");
            }
        }
    }
}
