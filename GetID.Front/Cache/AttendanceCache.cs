/*
 * Process-wide singleton that keeps attendance records, each paired with a bool, in a
 * SerializableCache backed by attendancecache.json in the plugin's data storage directory. The
 * static constructor builds it on first use, so PluginContext must be ready by then, and Dispose
 * passes disposal on to the cache.
 */
using LormeDor.Biometric.External.ExternalModels;
using LormeDor.Common.Cache;
using System;
using LormeDor.iiko.Front.Biometric.Helpers;
using Resto.Front.Api;

namespace LormeDor.iiko.Front.Biometric.Cache
{
    public class AttendanceCache : IDisposable
    {
        private static readonly AttendanceCache _instance;
        private const string fileName = "attendancecache.json";

        static AttendanceCache()
        {
            _instance = new AttendanceCache();
        }

        private readonly object _cacheFileLock = new object();

        private string _cacheFilePath;

        private AttendanceCache()
        {
            _cacheFilePath = System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), fileName);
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
