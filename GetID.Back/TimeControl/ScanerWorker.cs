/*
 * Connects to an access-control device through its native SDK as soon as an instance is built: it
 * logs in, arms an alarm channel and registers a message callback. When the device raises an
 * access-control alarm, the callback copies the event out of unmanaged memory, logs it and takes
 * the card number. For a non-empty card it asks the device's web API for that card's events within
 * ten seconds of now and reports whether the latest one is a check-in. The card number and that
 * flag go to CardRolled subscribers. The login ID and alarm handle are kept in fields so that
 * Dispose can release them and then shut down the SDK.
 */
namespace LormeDor.iiko.Back.Plugins.Biometric.TimeControl
{
    using LormeDor.Biometric.ApiClient.Models;
    using LormeDor.Biometric.External.FaceHelper;
    using static LormeDor.Biometric.External.FaceHelper.CHCNetSDK;
    using LormeDor.Biometric.DeviceClient;
    using LormeDor.Biometric.DeviceClient.Models;
    using Newtonsoft.Json;
    using Resto.BackApi;
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;

    public class ScanerWorker : IDisposable
    {
        /// <summary>
        /// Stays -1 until a login succeeds; Dispose logs out only when it is non-negative.
        /// </summary>
        private int m_lUserID = -1;
        /// <summary>
        /// Stays -1 until the alarm channel is armed; Dispose closes the channel only when it is
        /// non-negative.
        /// </summary>
        private int m_lAlarmHandle = -1;
        /// <summary>
        /// Holding the delegate in a field keeps it reachable, so the garbage collector cannot
        /// collect it while native code still holds a pointer to it.
        /// </summary>
        private MSGCallBack _reference;
        private HikvisonControllerConnectionProperties _deviceSetting;
        /// <summary>
        /// Receives the card number and true when the device's latest matching event reports
        /// check-in; with no subscribers the event is simply skipped.
        /// </summary>
        public Action<string, bool> CardRolled;

        public ScanerWorker(HikvisonControllerConnectionProperties deviceSettings)
        {
            _deviceSetting = deviceSettings;
            // The login result is not checked here: on failure the object is still built, with
            // m_lUserID negative and no listener connected.
            Login();
            NLogger.Log.Info($"[ScannerWorker] Configured for controller {_deviceSetting.Ip}:{_deviceSetting.WebPort}");
        }

        private bool Login()
        {
            // Reference fixes GC issues with HikVision controller
            // More info: https://www.verydll.com/topic/4876/c-sdk-%E6%8C%87%E9%92%88%E5%BC%82%E5%B8%B8/2
            _reference = new MSGCallBack(MsgCallback);

            // The SDK has to be initialised before login; Dispose pairs this with NET_DVR_Cleanup.
            NET_DVR_Init();

            NET_DVR_DEVICEINFO_V30 DeviceInfo = new NET_DVR_DEVICEINFO_V30();
            // A negative return means the login failed; on success DeviceInfo is filled through
            // the ref argument.
            m_lUserID = NET_DVR_Login_V30(_deviceSetting.Ip, _deviceSetting.ApiPort, _deviceSetting.Login, _deviceSetting.Pass, ref DeviceInfo);
            if (m_lUserID < 0)
            {
                // The error code is read straight after the failed call, so it belongs to the
                // login attempt.
                uint iLastErr = NET_DVR_GetLastError();
                NLogger.Log.Error($"[ScannerWorker:Login] Login error code: {iLastErr}");
                return false;
            }

            NLogger.Log.Info($"[ScannerWorker:Login] Successful login");

            // Arming needs the user ID from a successful login, so the listener is connected only
            // on this path.
            ConnectListener();
            return true;
        }

        private void ConnectListener()
        {
            try
            {
                // Setting up Callback alarm on controller
                NET_DVR_SETUPALARM_PARAM struAlarmParam = new NET_DVR_SETUPALARM_PARAM();
                // The SDK expects the structure's own marshalled size in dwSize.
                struAlarmParam.dwSize = (uint)Marshal.SizeOf(struAlarmParam);
                struAlarmParam.byLevel = 1; //0- General alarm 1- Urgent alarm
                struAlarmParam.byAlarmInfoType = 1;//智能交通设备有效，新报警信息类型
                struAlarmParam.byDeployType = 1;//智能交通设备有效，布防类型(0:客户端布防,1:实时布防)
                //Ctrl alarm: 0x130000 (without picture) and 0x13FFFF (with controller/user pic)
                if ((m_lAlarmHandle = NET_DVR_SetupAlarmChan_V41(m_lUserID, ref struAlarmParam)) < 0)
                {
                    // A negative handle is left in m_lAlarmHandle, so Dispose skips closing it,
                    // and no callback is registered.
                    NLogger.Log.Error($"[ScannerWorker:ConnectListener] Setup alarm chan error: {NET_DVR_GetLastError()}");
                    return;
                }
                NLogger.Log.Info($"[ScannerWorker:ConnectListener] Setup alarm chan succeed");

                // The callback is an instance method, so IntPtr.Zero is passed as the user pointer
                // and the callback reaches this object's fields directly.
                _reference = new MSGCallBack(MsgCallback);
                if (NET_DVR_SetDVRMessageCallBack_V50(0, _reference, IntPtr.Zero))
                {
                    NLogger.Log.Info("[ScannerWorker:ConnectListener] MsgCallback connected");
                }
                else
                {
                    NLogger.Log.Error("[ScannerWorker:ConnectListener] MsgCallback not connected!");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, so the constructor still completes.
                NLogger.Log.Error($"[ScannerWorker:ConnectListener] Error: {ex}");
            }
        }

        private void MsgCallback(int lCommand, ref NET_DVR_ALARMER pAlarmer, IntPtr pAlarmInfo, uint dwBufLen, IntPtr pUser)
        {
            try
            {
                // Only access-control alarms are handled; every other command is ignored.
                switch (lCommand)
                {
                    case CHCNetSDK.COMM_ALARM_ACS:
                        ProcessCommAlarmACS(ref pAlarmer, pAlarmInfo, dwBufLen, pUser);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Catching here stops exceptions from unwinding into the native code that invoked
                // the callback.
                NLogger.Log.Error($"[ScannerWorker:MsgCallback] Error: {ex}");
            }
        }

        private void ProcessCommAlarmACS(ref NET_DVR_ALARMER pAlarmer, IntPtr pAlarmInfo, uint dwBufLen, IntPtr pUser)
        {
            try
            {
                NLogger.Log.Info($"[ScannerWorker:ProcessCommAlarmACS]");

                //Event details (card)
                var struACSInfo = new NET_DVR_ACS_ALARM_INFO();
                // Copies the unmanaged event buffer into a managed structure before any of its
                // fields are read.
                struACSInfo = (NET_DVR_ACS_ALARM_INFO)Marshal.PtrToStructure(pAlarmInfo, typeof(NET_DVR_ACS_ALARM_INFO));

                //Type of log
                NET_DVR_LOG_V30 oLogInfo = new NET_DVR_LOG_V30 { dwMajorType = struACSInfo.dwMajor, dwMinorType = struACSInfo.dwMinor };

                char[] chTime = new char[256];
                string stringLogInfo = new string(chTime).TrimEnd('\0');
                string strLogInfo = null;
                strLogInfo = stringLogInfo;

                //User Address
                var sNetUser = Encoding.UTF8.GetString(struACSInfo.sNetUser).TrimEnd('\0');
                // Cuts the user name at the first NUL byte; for example, the bytes "ab\0c\0" give
                // "ab\0c" after TrimEnd and "ab" after this loop.
                for (var i = 0; i < struACSInfo.sNetUser.Length; i++)
                {
                    if (struACSInfo.sNetUser[i] == '\0')
                    {
                        sNetUser = sNetUser.Substring(0, i);
                        break;
                    }
                }

                // Combines the device-side event time, the remote host IPv4 address and the user
                // name into one log line.
                strLogInfo =
                    $"{stringLogInfo} time:{struACSInfo.struTime.dwYear,4}-{struACSInfo.struTime.dwMonth:D2}-{struACSInfo.struTime.dwDay} {struACSInfo.struTime.dwHour:D2}:{struACSInfo.struTime.dwMinute:D2}:{struACSInfo.struTime.dwSecond:D2}, [{struACSInfo.struRemoteHostAddr.sIpV4}]({sNetUser})";

                // A zero first byte means the event carries no card number, so none is appended.
                if (struACSInfo.struAcsEventInfo.byCardNo[0] != 0)
                {
                    strLogInfo += "+Card Number:" + Encoding.UTF8.GetString(struACSInfo.struAcsEventInfo.byCardNo).TrimEnd('\0');
                }
                NLogger.Log.Info($"[ScannerWorker:ProcessCommAlarmACS] {strLogInfo}");

                // Trailing NULs are trimmed from the fixed-size buffer, so "12345\0\0\0" becomes
                // "12345".
                var cardNumber = Encoding.UTF8.GetString(struACSInfo.struAcsEventInfo.byCardNo).TrimEnd('\0');
                NLogger.Log.Info($"[ScannerWorker:ProcessCommAlarmACS] Card: {cardNumber}");

                // Need return in case empty card. Happens with simplified attendance (user pin)
                if (string.IsNullOrEmpty(cardNumber)) return;

                // The alarm structure does not carry attendance status, so it is fetched
                // separately over the web API.
                var isCheckIn = GetLastEventFromController(cardNumber);
                CardRolled?.Invoke(cardNumber, isCheckIn);
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[ScannerWorker:ProcessCommAlarmACS] Error: {ex}");
                // Any failure, including the parse exception thrown by GetLastEventFromController,
                // is logged and also shown to the user as a notification.
                BiometricPlugin.NotificationService.Notify(Properties.Resources.ErrorSend);
            }
        }

        private bool GetLastEventFromController(string card)
        {
            // A new client is created for each event and uses WebPort, while the SDK login uses
            // ApiPort.
            Client client = new Client(_deviceSetting.Ip, _deviceSetting.WebPort, _deviceSetting.Login, _deviceSetting.Pass);

            // A fresh GUID is used for each search, results start at position 0, and at most 10
            // events are returned.
            var eventQuery = new AcsEvent {AcsEventCond = new AcsEventCond()
            {
                SearchID = Guid.NewGuid().ToString(),
                SearchResultPosition = 0,
                Major = 0,
                Minor = 0,
                MaxResults = 10
            }};

            // The window runs from 10 seconds before to 10 seconds after now, with the local
            // offset included; at 12:00:00 +03:00 it spans 11:59:50+03:00 to 12:00:10+03:00.
            eventQuery.AcsEventCond.StartTime = DateTimeOffset.Now.AddSeconds(-10).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss''K");
            eventQuery.AcsEventCond.EndTime = DateTimeOffset.Now.AddSeconds(10).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss''K");
            // The caller returns early on an empty card, so a real card number always arrives
            // here.
            eventQuery.AcsEventCond.CardNo = card ?? "";

            var eventQueryJson = JsonConvert.SerializeObject(eventQuery);
            NLogger.Log.Info($"[ScannerWorker:GetLastEventFromController] Sending AcsEvent request to scanner -\n {eventQueryJson}");

            AcsEventResponse eventResponse = client.GetEvent(eventQueryJson);

            // A null response or AcsEvent fails here, outside the try below, and is caught by
            // ProcessCommAlarmACS.
            NLogger.Log.Info($"[ScannerWorker:GetLastEventFromController] AcsEvent response: -\n{JsonConvert.SerializeObject(eventResponse.AcsEvent.InfoList)}");

            var isCheckIn = false;
            try
            {
                // The last list entry is taken as the latest event, and only an exact "checkIn"
                // status gives true; an empty list makes Last throw, which is wrapped below.
                isCheckIn = eventResponse.AcsEvent.InfoList.Last().AttendanceStatus == "checkIn";
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to parse scanner event response! {ex}");
            }
            return isCheckIn;
        }

        public void Dispose()
        {
            // Releasing the alarm channel, the login and the SDK taken in Login
            if (m_lAlarmHandle >= 0)
                NET_DVR_CloseAlarmChan_V30(m_lAlarmHandle);
            // These guards let Dispose run after a partial setup, for example a failed login or a
            // failed arming.
            if (m_lUserID >= 0)
                NET_DVR_Logout(m_lUserID);
            // Cleanup runs even when login or arming never succeeded.
            NET_DVR_Cleanup();
            NLogger.Log.Info("[ScannerWorker] Disposed");
        }
    }
}
