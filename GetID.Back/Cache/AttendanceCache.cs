/*
 * Holds one process-wide instance that builds a serializable cache of attendance/flag pairs,
 * backed by a JSON file in an iiko folder under the user's roaming application-data folder.
 * Callers reach the cache through Instance and release it through Dispose.
 */
using System;
using LormeDor.Biometric.External.ExternalModels;
using LormeDor.Common.Cache;
using Newtonsoft.Json;

namespace LormeDor.iiko.Back.Plugins.Biometric.Cache
{
    public class AttendanceCache
    {
        static readonly AttendanceCache _instance = new AttendanceCache();      
        readonly object _cacheFileLock = new object();
        const string fileName = "attendancecache.json";
        private string _cacheFilePath;

        /// <summary>
        /// Private, so the static field holds the only instance, created when the class is first
        /// used.
        /// </summary>
        private AttendanceCache()
        {
            _cacheFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko", fileName);
            Cache = new SerializableCache<Tuple<IikoAttendance, bool>>(_cacheFilePath);
        }

        public static AttendanceCache Instance => _instance;
        public SerializableCache<Tuple<IikoAttendance, bool>> Cache { get; set; }

        public void Dispose()
        {
            Cache.Dispose();
        }
    }
}
