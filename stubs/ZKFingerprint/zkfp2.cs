// Stand-in for ZKTeco's libzkfpcsharp (zkfp2 / zkfp / zkfperrdef) over the sensor folder described in Sensor.cs.
// Handles: devices are 1..devices, template DBs are numbered from 1000; DBIdentify / DBMatch honour the
// sensor's "threshold" setting.
using System;
using System.Collections.Generic;
using ZKFingerprint;

namespace libzkfpcsharp
{
    public static class zkfperrdef
    {
        public const int ZKFP_ERR_OK = 0;
        public const int ZKFP_ERR_FAIL = -1;
        public const int ZKFP_ERR_NO_DEVICE = -3;
        public const int ZKFP_ERR_NOT_SUPPORT = -5;
        public const int ZKFP_ERR_INVALID_HANDLE = -7;
        public const int ZKFP_ERR_CAPTURE = -8;
    }

    public class zkfp
    {
        public const int ZKFP_ERR_OK = zkfperrdef.ZKFP_ERR_OK;
    }

    public static class zkfp2
    {
        private static readonly object Locker = new object();
        private static readonly HashSet<long> OpenDevices = new HashSet<long>();
        private static readonly Dictionary<long, TemplateDb> Dbs = new Dictionary<long, TemplateDb>();
        private static Sensor _sensor;
        private static long _nextDb = 1000;

        public static int Init()
        {
            lock (Locker)
            {
                _sensor = Sensor.Load();
                return _sensor.DeviceCount > 0 ? zkfperrdef.ZKFP_ERR_OK : zkfperrdef.ZKFP_ERR_NO_DEVICE;
            }
        }

        public static int Terminate()
        {
            lock (Locker)
            {
                _sensor = null;
                OpenDevices.Clear();
                Dbs.Clear();
                return zkfperrdef.ZKFP_ERR_OK;
            }
        }

        public static int GetDeviceCount()
        {
            lock (Locker)
            {
                return _sensor?.DeviceCount ?? 0;
            }
        }

        public static IntPtr OpenDevice(int index)
        {
            lock (Locker)
            {
                if (_sensor == null || index < 0 || index >= _sensor.DeviceCount)
                    return IntPtr.Zero;

                OpenDevices.Add(index + 1);
                return new IntPtr(index + 1);
            }
        }

        public static int CloseDevice(IntPtr devHandle)
        {
            lock (Locker)
            {
                return OpenDevices.Remove(devHandle.ToInt64()) ? zkfperrdef.ZKFP_ERR_OK : zkfperrdef.ZKFP_ERR_INVALID_HANDLE;
            }
        }

        public static IntPtr DBInit()
        {
            lock (Locker)
            {
                if (_sensor == null)
                    return IntPtr.Zero;

                var handle = _nextDb++;
                Dbs[handle] = new TemplateDb();
                return new IntPtr(handle);
            }
        }

        /// <summary>
        /// 1 - image width, 2 - image height, 3 - dpi (4-byte integers), 1103 - serial number (ASCII); size gets the length written
        /// </summary>
        public static int GetParameters(IntPtr devHandle, int code, byte[] paramValue, ref int size)
        {
            Sensor sensor;
            lock (Locker)
            {
                if (!OpenDevices.Contains(devHandle.ToInt64()))
                    return zkfperrdef.ZKFP_ERR_INVALID_HANDLE;
                sensor = _sensor;
            }

            byte[] value;
            switch (code)
            {
                case 1: value = BitConverter.GetBytes(sensor.Width); break;
                case 2: value = BitConverter.GetBytes(sensor.Height); break;
                case 3: value = BitConverter.GetBytes(sensor.Dpi); break;
                case 1103: value = System.Text.Encoding.ASCII.GetBytes(sensor.SerialNumber); break;
                default: return zkfperrdef.ZKFP_ERR_NOT_SUPPORT;
            }

            if (value.Length > size || value.Length > paramValue.Length)
                return zkfperrdef.ZKFP_ERR_FAIL;

            Array.Copy(value, paramValue, value.Length);
            size = value.Length;
            return zkfperrdef.ZKFP_ERR_OK;
        }

        public static bool ByteArray2Int(byte[] buf, ref int value)
        {
            if (buf == null || buf.Length < 4)
                return false;

            value = BitConverter.ToInt32(buf, 0);
            return true;
        }

        /// <summary>
        /// Takes the finger placed on the scanner: its image into imgBuffer, its template into template (size = its length)
        /// </summary>
        public static int AcquireFingerprint(IntPtr devHandle, byte[] imgBuffer, byte[] template, ref int size)
        {
            Sensor sensor;
            lock (Locker)
            {
                if (!OpenDevices.Contains(devHandle.ToInt64()))
                    return zkfperrdef.ZKFP_ERR_INVALID_HANDLE;
                sensor = _sensor;
            }

            var finger = sensor.TakeFinger();
            if (finger == null)
                return zkfperrdef.ZKFP_ERR_CAPTURE;
            if (finger.Length > size || finger.Length > template.Length)
                return zkfperrdef.ZKFP_ERR_FAIL;

            var image = sensor.Image(finger);
            Array.Copy(image, imgBuffer, Math.Min(image.Length, imgBuffer.Length));
            Array.Clear(template, 0, template.Length);
            Array.Copy(finger, template, finger.Length);
            size = finger.Length;
            return zkfperrdef.ZKFP_ERR_OK;
        }

        public static string BlobToBase64(byte[] blob, int size)
        {
            return Convert.ToBase64String(blob, 0, size);
        }

        public static byte[] Base64ToBlob(string base64)
        {
            return Convert.FromBase64String(base64);
        }

        public static int DBAdd(IntPtr dbHandle, int fid, byte[] template)
        {
            var db = Db(dbHandle);
            if (db == null)
                return zkfperrdef.ZKFP_ERR_INVALID_HANDLE;

            db.Add(fid, template);
            return zkfperrdef.ZKFP_ERR_OK;
        }

        public static int DBIdentify(IntPtr dbHandle, byte[] template, ref int fid, ref int score)
        {
            var db = Db(dbHandle);
            if (db == null)
                return zkfperrdef.ZKFP_ERR_INVALID_HANDLE;

            var id = db.Identify(template, Threshold(), out score, out _);
            if (id == -1)
                return zkfperrdef.ZKFP_ERR_FAIL;

            fid = id;
            return zkfperrdef.ZKFP_ERR_OK;
        }

        /// <summary>
        /// Score of the two templates when it reaches the threshold, else 0
        /// </summary>
        public static int DBMatch(IntPtr dbHandle, byte[] template1, byte[] template2)
        {
            if (Db(dbHandle) == null)
                return zkfperrdef.ZKFP_ERR_INVALID_HANDLE;

            var score = Sensor.Score(template1, template2);
            return score >= Threshold() ? score : 0;
        }

        private static TemplateDb Db(IntPtr dbHandle)
        {
            lock (Locker)
            {
                return Dbs.TryGetValue(dbHandle.ToInt64(), out var db) ? db : null;
            }
        }

        private static int Threshold()
        {
            lock (Locker)
            {
                return _sensor?.Threshold ?? 0;
            }
        }
    }
}
