/*
 * Keeps one process-wide instance, created once by the static constructor and reached through
 * Instance. That instance owns a SerializablePool<string> stored in settingsTimeControlCache.json,
 * inside an iiko subfolder of the user's roaming application data folder. Callers use
 * Instance.Cache and release the pool with Dispose.
 */
namespace LormeDor.iiko.Back.Plugins.Biometric.TimeControl
{
    using System;
    using System.IO;
    using LormeDor.Common.Cache;

    public class SettingsTimeControlCache
    {
        static SettingsTimeControlCache() => _instance = new SettingsTimeControlCache();

        private readonly object _locker = new object();
        private readonly string _cacheFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\iiko", "settingsTimeControlCache.json");
        private const string fileName = "settingsTimeControlCache.json";
        private static readonly SettingsTimeControlCache _instance;
        public static SettingsTimeControlCache Instance => _instance;

        private SettingsTimeControlCache()
        {
            lock (_locker)
            {
                this.Cache = new SerializablePool<string>(_cacheFilePath);
            }
        }

        /// <summary>
        /// The class does not implement IDisposable, so the pool is released only when a caller
        /// invokes this on Instance.
        /// </summary>
        public void Dispose()
        {
            this.Cache.Dispose();
        }

        public SerializablePool<string> Cache { get; set; }
    }
}
