using System;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace LormeDor.iiko.Back.Plugins.Biometric
{
    /// <summary>
    /// Логгер плагина: пишет в файл GetID.Back.log (папка логов iiko) и в консоль
    /// </summary>
    public static class NLogger
    {
        /// <summary>
        /// Timestamp, upper-case level, message, then the full exception text when one is attached.
        /// </summary>
        private const string Layout = "${longdate} ${level:uppercase=true} ${message} ${exception:format=tostring}";

        /// <summary>
        /// Built once, on first use of the class; every caller shares this logger.
        /// </summary>
        public static readonly Logger Log = CreateLogger();

        private static Logger CreateLogger()
        {
            var logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko", "Logs", "GetID.Back.log");

            var config = new LoggingConfiguration();
            // The file gets Debug and above, while the console below only gets Info and above.
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, new FileTarget("file") { FileName = logFile, Layout = Layout });
            config.AddRule(LogLevel.Info, LogLevel.Fatal, new ConsoleTarget("console") { Layout = Layout });

            // своя фабрика, чтобы не трогать настройки логов iikoOffice
            return new LogFactory(config).GetLogger("GetID.Back");
        }
    }
}
