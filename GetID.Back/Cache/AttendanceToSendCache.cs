/*
 * Exposes one shared pool of attendance/flag pairs, persisted to a JSON file in the iiko folder
 * under roaming application data, which IikoApiClient.CheckCache walks as its queue of submissions
 * still to send.
 */
using LormeDor.Biometric.External.ExternalModels;
using LormeDor.Common.Cache;
using Newtonsoft.Json;
using System;

namespace LormeDor.iiko.Back.Plugins.Biometric.Cache
{
    public class AttendanceToSendCache
    {
        static object _locker = new object();
        static readonly AttendanceToSendCache _instance = new AttendanceToSendCache();

        private const string fileName = "tosendcache.json";

        private readonly string _cacheFilePath;

        private AttendanceToSendCache()
        {
            _cacheFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko", fileName);
            Cache = new SerializablePool<Tuple<IikoAttendance, bool>>(_cacheFilePath);
        }

        public static AttendanceToSendCache Instance => _instance;
        /// <summary>
        /// Item2 true means CheckCache resends the attendance as a close (update), false as a
        /// create.
        /// </summary>
        public SerializablePool<Tuple<IikoAttendance, bool>> Cache { get; set; }
    }
}
