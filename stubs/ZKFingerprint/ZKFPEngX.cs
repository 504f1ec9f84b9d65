// Stand-in for ZKTeco's ZKFPEngXControl.ZKFPEngX ActiveX fingerprint engine over the sensor folder described
// in Sensor.cs. After BeginCapture the folder is polled every 200 ms; a placed finger raises OnCapture(true, template)
// with the template as byte[] (also kept for GetTemplateAsString / GetFingerImage). The fingerprint cache DBs
// identify with the engine's Threshold: below it IdentificationInFPCacheDB returns -1 (the best score still given).
// Like the ActiveX engine, OnCapture is raised on the thread that created the engine: posted to the
// SynchronizationContext current then (a WPF or Windows Forms window), else raised on the polling thread.
using System;
using System.Collections.Generic;
using System.Threading;
using ZKFingerprint;

namespace ZKFPEngXControl
{
    public delegate void OnCaptureEventHandler(bool ActionResult, object ATemplate);

    public class ZKFPEngX
    {
        private readonly object _locker = new object();
        private readonly object _pollLocker = new object();
        private readonly Dictionary<int, TemplateDb> _cacheDbs = new Dictionary<int, TemplateDb>();
        private Sensor _sensor;
        private Timer _captureTimer;
        private byte[] _lastTemplate;
        private byte[] _lastImage;
        private int _nextCacheDb = 1;
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public event OnCaptureEventHandler OnCapture;

        public string FPEngineVersion { get; set; } = "10";

        public int Threshold { get; set; } = Sensor.Load().Threshold;

        public string SensorSN => _sensor?.SerialNumber ?? string.Empty;

        public int ImageWidth => _sensor?.Width ?? 0;

        public int ImageHeight => _sensor?.Height ?? 0;

        /// <summary>
        /// 0 when a scanner is plugged in, else 1
        /// </summary>
        public int InitEngine()
        {
            var sensor = Sensor.Load();
            if (sensor.DeviceCount == 0)
                return 1;

            _sensor = sensor;
            return 0;
        }

        public void EndEngine()
        {
            CancelCapture();
            lock (_locker)
            {
                _cacheDbs.Clear();
            }
            _sensor = null;
        }

        public void BeginCapture()
        {
            lock (_locker)
            {
                if (_sensor == null || _captureTimer != null)
                    return;

                _captureTimer = new Timer(Poll, null, 0, 200);
            }
        }

        public void CancelCapture()
        {
            lock (_locker)
            {
                _captureTimer?.Dispose();
                _captureTimer = null;
            }
        }

        private void Poll(object state)
        {
            var sensor = _sensor;
            if (sensor == null || !Monitor.TryEnter(_pollLocker))
                return;

            try
            {
                var finger = sensor.TakeFinger();
                if (finger == null)
                    return;

                lock (_locker)
                {
                    _lastTemplate = finger;
                    _lastImage = sensor.Image(finger);
                }
                if (_context == null)
                    OnCapture?.Invoke(true, finger);
                else
                    _context.Post(_ => OnCapture?.Invoke(true, finger), null);
            }
            finally
            {
                Monitor.Exit(_pollLocker);
            }
        }

        public int CreateFPCacheDB()
        {
            lock (_locker)
            {
                var handle = _nextCacheDb++;
                _cacheDbs[handle] = new TemplateDb();
                return handle;
            }
        }

        public void FreeFPCacheDB(int fpcHandle)
        {
            lock (_locker)
            {
                _cacheDbs.Remove(fpcHandle);
            }
        }

        /// <summary>
        /// Adds a Base64 template under the id: 1 when added, -1 for a bad template, -2 for an unknown cache DB
        /// </summary>
        public int AddRegTemplateStrToFPCacheDB(int fpcHandle, int fpID, string aTemplate)
        {
            var db = CacheDb(fpcHandle);
            if (db == null)
                return -2;

            try
            {
                db.Add(fpID, Convert.FromBase64String(aTemplate));
                return 1;
            }
            catch (FormatException)
            {
                return -1;
            }
        }

        /// <summary>
        /// Id of the best-matching template (byte[] or Base64 string), or -1 when none reaches Threshold
        /// </summary>
        public int IdentificationInFPCacheDB(int fpcHandle, object pVerTemplate, ref int score, ref int processedFPNumber)
        {
            var db = CacheDb(fpcHandle);
            var template = pVerTemplate as byte[] ?? (pVerTemplate is string text ? Convert.FromBase64String(text) : null);
            if (db == null || template == null)
                return -1;

            return db.Identify(template, Threshold, out score, out processedFPNumber);
        }

        public string GetTemplateAsString()
        {
            lock (_locker)
            {
                return _lastTemplate == null ? null : Convert.ToBase64String(_lastTemplate);
            }
        }

        public bool GetFingerImage(ref object AFingerImage)
        {
            lock (_locker)
            {
                if (_lastImage == null)
                    return false;

                AFingerImage = _lastImage.Clone();
                return true;
            }
        }

        private TemplateDb CacheDb(int fpcHandle)
        {
            lock (_locker)
            {
                return _cacheDbs.TryGetValue(fpcHandle, out var db) ? db : null;
            }
        }
    }
}
