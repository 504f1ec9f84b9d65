// Managed stand-in for the Hikvision device network SDK (HCNetSDK) as called by ScanerWorker: login to the
// terminal's SDK port, alarm channel, message callback, and their release (close alarm channel, logout, cleanup). It speaks the line protocol of the HikvisionDevice
// stand-in (stubs/HikvisionDevice/SdkChannel.cs) and hands each access event to the callback as a marshalled
// NET_DVR_ACS_ALARM_INFO.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace LormeDor.Biometric.External.FaceHelper
{
    /// <summary>
    /// Keeps logins, alarm channels and up to 16 message callbacks in static tables under one lock.
    /// Login opens a TCP session, and NET_DVR_Init must come first or login fails. Setting up an
    /// alarm channel starts a background thread that reads event lines. While the channel is open,
    /// that thread marshals each event into an unmanaged buffer and hands it to every registered
    /// callback.
    /// </summary>
    public class CHCNetSDK
    {
        public const int SERIALNO_LEN = 48;
        public const int MAX_NAMELEN = 16;
        public const int ACS_CARD_NO_LEN = 32;
        public const int COMM_ALARM_ACS = 0x5002;

        public const uint NET_DVR_NOERROR = 0;
        public const uint NET_DVR_PASSWORD_ERROR = 1;
        public const uint NET_DVR_NOINIT = 3;
        public const uint NET_DVR_NETWORK_FAIL_CONNECT = 7;
        public const uint NET_DVR_PARAMETER_ERROR = 17;

        public delegate void MSGCallBack(int lCommand, ref NET_DVR_ALARMER pAlarmer, IntPtr pAlarmInfo, uint dwBufLen, IntPtr pUser);

        /// <summary>
        /// Like the alarmer, ACS event, ACS alarm and log structures below, this has fewer fields
        /// than the SDK structure of the same name, so its marshalled size differs from the native
        /// one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_DEVICEINFO_V30
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SERIALNO_LEN)]
            public byte[] sSerialNumber;
            public byte byAlarmInPortNum;
            public byte byAlarmOutPortNum;
            public byte byDiskNum;
            public byte byDVRType;
            public byte byChanNum;
            public byte byStartChan;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_SETUPALARM_PARAM
        {
            public uint dwSize;
            public byte byLevel;
            public byte byAlarmInfoType;
            public byte byRetAlarmTypeV40;
            public byte byRetDevInfoVersion;
            public byte byRetVQDAlarmType;
            public byte byFaceAlarmDetection;
            public byte bySupport;
            public byte byBrokenNetHttp;
            public ushort wTaskNo;
            public byte byDeployType;
            public byte byRes1;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_ALARMER
        {
            public byte byUserIDValid;
            public byte bySerialValid;
            public byte byDeviceIPValid;
            public int lUserID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SERIALNO_LEN)]
            public byte[] sSerialNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string sDeviceIP;
            public ushort wLinkPort;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_TIME
        {
            public uint dwYear;
            public uint dwMonth;
            public uint dwDay;
            public uint dwHour;
            public uint dwMinute;
            public uint dwSecond;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_IPADDR
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string sIpV4;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] byIPv6;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_ACS_EVENT_INFO
        {
            public uint dwSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ACS_CARD_NO_LEN)]
            public byte[] byCardNo;
            public byte byCardType;
            public byte byAllowListNo;
            public byte byReportChannel;
            public byte byCardReaderKind;
            public uint dwCardReaderNo;
            public uint dwDoorNo;
            public uint dwVerifyNo;
            public uint dwAlarmInNo;
            public uint dwAlarmOutNo;
            public uint dwCaseSensorNo;
            public uint dwRs485No;
            public uint dwMultiCardGroupNo;
            public ushort wAccessChannel;
            public byte byDeviceNo;
            public byte byDistractControlNo;
            public uint dwEmployeeNo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_ACS_ALARM_INFO
        {
            public uint dwSize;
            public uint dwMajor;
            public uint dwMinor;
            public NET_DVR_TIME struTime;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_NAMELEN)]
            public byte[] sNetUser;
            public NET_DVR_IPADDR struRemoteHostAddr;
            public NET_DVR_ACS_EVENT_INFO struAcsEventInfo;
            public uint dwPicDataLen;
            public IntPtr pPicData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_LOG_V30
        {
            public NET_DVR_TIME strLogTime;
            public uint dwMajorType;
            public uint dwMinorType;
        }

        private class Session
        {
            public TcpClient Tcp;
            public StreamReader Reader;
            public StreamWriter Writer;
            public string Ip;
            public int Port;
            public byte[] Serial;
            public bool Alarm;
        }

        private static readonly object Lock = new object();
        private static readonly Dictionary<int, Session> Sessions = new Dictionary<int, Session>();
        private static readonly Dictionary<int, Session> Alarms = new Dictionary<int, Session>();
        private static readonly MSGCallBack[] Callbacks = new MSGCallBack[16];
        private static readonly IntPtr[] CallbackUsers = new IntPtr[16];
        private static bool _initialized;
        private static int _nextUserId;
        private static int _nextAlarmHandle;
        [ThreadStatic]
        private static uint _lastError;

        /// <summary>
        /// Only sets a flag, and only login checks it, whereas the SDK's call initialises its
        /// native library.
        /// </summary>
        public static bool NET_DVR_Init()
        {
            _initialized = true;
            return true;
        }

        public static uint NET_DVR_GetLastError()
        {
            return _lastError;
        }

        /// <summary>
        /// Fills in only the serial number and a fixed device type of 1, while the SDK fills the
        /// whole device info structure from the device.
        /// </summary>
        public static int NET_DVR_Login_V30(string sDVRIP, int wDVRPort, string sUserName, string sPassword, ref NET_DVR_DEVICEINFO_V30 lpDeviceInfo)
        {
            if (!_initialized)
                return Fail(NET_DVR_NOINIT);

            var session = new Session { Ip = sDVRIP, Port = wDVRPort };
            try
            {
                session.Tcp = new TcpClient();
                session.Tcp.Connect(sDVRIP, wDVRPort);
                var stream = session.Tcp.GetStream();
                session.Reader = new StreamReader(stream, Encoding.UTF8);
                session.Writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                session.Writer.WriteLine($"LOGIN\t{sUserName}\t{sPassword}");
                var answer = (session.Reader.ReadLine() ?? "ERR\t" + NET_DVR_NETWORK_FAIL_CONNECT).Split('\t');
                if (answer[0] != "OK")
                {
                    session.Tcp.Close();
                    return Fail(uint.Parse(answer[1]));
                }
                session.Serial = Fixed(answer.Length > 1 ? answer[1] : "", SERIALNO_LEN);
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
                session.Tcp.Close();
                return Fail(NET_DVR_NETWORK_FAIL_CONNECT);
            }

            lpDeviceInfo.sSerialNumber = session.Serial;
            lpDeviceInfo.byDVRType = 1;
            lock (Lock)
            {
                var userId = _nextUserId++;
                Sessions[userId] = session;
                _lastError = NET_DVR_NOERROR;
                return userId;
            }
        }

        /// <summary>
        /// Включает приём тревог с устройства: события идут в функции, заданные NET_DVR_SetDVRMessageCallBack_V50
        /// </summary>
        public static int NET_DVR_SetupAlarmChan_V41(int lUserID, ref NET_DVR_SETUPALARM_PARAM lpSetupParam)
        {
            Session session;
            lock (Lock)
                if (!Sessions.TryGetValue(lUserID, out session))
                    return Fail(NET_DVR_PARAMETER_ERROR);
            try
            {
                // lpSetupParam is ignored here, unlike the SDK, which applies the level, alarm
                // info type and deploy type it carries.
                session.Writer.WriteLine("ALARM");
                var answer = session.Reader.ReadLine();
                if (answer != "OK")
                    return Fail(NET_DVR_NETWORK_FAIL_CONNECT);
            }
            catch (IOException)
            {
                return Fail(NET_DVR_NETWORK_FAIL_CONNECT);
            }

            var alarmHandle = Interlocked.Increment(ref _nextAlarmHandle) - 1;
            lock (Lock)
                Alarms[alarmHandle] = session;
            session.Alarm = true;
            new Thread(() => ReadAlarms(lUserID, session)) { IsBackground = true, Name = "CHCNetSDK alarm " + lUserID }.Start();
            _lastError = NET_DVR_NOERROR;
            return alarmHandle;
        }

        /// <summary>Закрывает канал тревог: события сессии больше не передаются в функции обратного вызова</summary>
        public static bool NET_DVR_CloseAlarmChan_V30(int lAlarmHandle)
        {
            lock (Lock)
            {
                if (!Alarms.TryGetValue(lAlarmHandle, out var session))
                    return Fail(NET_DVR_PARAMETER_ERROR) == 0;
                Alarms.Remove(lAlarmHandle);
                session.Alarm = false;
            }
            _lastError = NET_DVR_NOERROR;
            return true;
        }

        /// <summary>Завершает сессию на устройстве (закрывает соединение с его портом SDK)</summary>
        public static bool NET_DVR_Logout(int lUserID)
        {
            Session session;
            lock (Lock)
            {
                if (!Sessions.TryGetValue(lUserID, out session))
                    return Fail(NET_DVR_PARAMETER_ERROR) == 0;
                Sessions.Remove(lUserID);
            }
            session.Tcp.Close();
            _lastError = NET_DVR_NOERROR;
            return true;
        }

        public static bool NET_DVR_Cleanup()
        {
            // Only clears the init flag; open sessions, alarm threads and registered callbacks
            // stay as they are, whereas the SDK's cleanup releases its resources.
            _initialized = false;
            return true;
        }

        public static bool NET_DVR_SetDVRMessageCallBack_V50(int iIndex, MSGCallBack fMessageCallBack, IntPtr pUser)
        {
            if (iIndex < 0 || iIndex >= Callbacks.Length)
            {
                _lastError = NET_DVR_PARAMETER_ERROR;
                return false;
            }
            lock (Lock)
            {
                Callbacks[iIndex] = fMessageCallBack;
                CallbackUsers[iIndex] = pUser;
            }
            return true;
        }

        private static void ReadAlarms(int userId, Session session)
        {
            try
            {
                string line;
                while ((line = session.Reader.ReadLine()) != null)
                {
                    var parts = line.Split('\t');
                    if (parts[0] == "ACS" && parts.Length >= 5 && session.Alarm)
                        Dispatch(userId, session, parts);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static void Dispatch(int userId, Session session, string[] parts)
        {
            var time = DateTime.ParseExact(parts[3], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var info = new NET_DVR_ACS_ALARM_INFO
            {
                dwMajor = uint.Parse(parts[1]),
                dwMinor = uint.Parse(parts[2]),
                struTime = new NET_DVR_TIME
                {
                    dwYear = (uint)time.Year, dwMonth = (uint)time.Month, dwDay = (uint)time.Day,
                    dwHour = (uint)time.Hour, dwMinute = (uint)time.Minute, dwSecond = (uint)time.Second
                },
                sNetUser = new byte[MAX_NAMELEN],
                struRemoteHostAddr = new NET_DVR_IPADDR { sIpV4 = "", byIPv6 = new byte[128] },
                struAcsEventInfo = new NET_DVR_ACS_EVENT_INFO
                {
                    byCardNo = Fixed(parts[4], ACS_CARD_NO_LEN),
                    byCardType = 1,
                    dwEmployeeNo = uint.TryParse(parts.Length > 5 ? parts[5] : "", out var employeeNo) ? employeeNo : 0
                }
            };
            info.struAcsEventInfo.dwSize = (uint)Marshal.SizeOf(typeof(NET_DVR_ACS_EVENT_INFO));
            info.dwSize = (uint)Marshal.SizeOf(typeof(NET_DVR_ACS_ALARM_INFO));

            var alarmer = new NET_DVR_ALARMER
            {
                byUserIDValid = 1, bySerialValid = 1, byDeviceIPValid = 1,
                lUserID = userId, sSerialNumber = session.Serial, sDeviceIP = session.Ip, wLinkPort = (ushort)session.Port
            };

            MSGCallBack[] callbacks;
            IntPtr[] users;
            lock (Lock)
            {
                callbacks = (MSGCallBack[])Callbacks.Clone();
                users = (IntPtr[])CallbackUsers.Clone();
            }

            // Callbacks run on the session's alarm thread, and the buffer is freed as soon as they
            // return, so a callback must copy out what it needs. Picture data, door and reader
            // numbers stay zero here.
            var buffer = Marshal.AllocHGlobal((int)info.dwSize);
            try
            {
                Marshal.StructureToPtr(info, buffer, false);
                for (var i = 0; i < callbacks.Length; i++)
                    callbacks[i]?.Invoke(COMM_ALARM_ACS, ref alarmer, buffer, info.dwSize, users[i]);
            }
            finally
            {
                Marshal.DestroyStructure(buffer, typeof(NET_DVR_ACS_ALARM_INFO));
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static byte[] Fixed(string text, int size)
        {
            var bytes = new byte[size];
            var data = Encoding.UTF8.GetBytes(text ?? "");
            Array.Copy(data, bytes, Math.Min(data.Length, size - 1));
            return bytes;
        }

        private static int Fail(uint error)
        {
            _lastError = error;
            return -1;
        }
    }
}
