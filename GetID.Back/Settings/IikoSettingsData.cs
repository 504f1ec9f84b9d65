/*
 * Holds connection, credential and synchronization settings as public fields, and turns them into
 * a text block that can be written out. When the server token, Pas or Password is set, the text
 * shows three asterisks in its place. The SettingsData copy constructor copies every one of these
 * fields.
 */
using LormeDor.iiko.Back.Plugins.Biometric.Helpers;
using System;
using System.Text;

namespace LormeDor.iiko.Back.Plugins.Biometric.Settings
{
    public class IikoSettingsData
    {
        /// <summary>
        /// This initializer runs each time an instance is created, so every instance starts with
        /// the value from Helper.GetServerGuid(). A caller can overwrite it afterwards.
        /// </summary>
        public String GuidOrg = Helper.GetServerGuid();
        public Uri ServerAddress;
        public String ServerToken;
        public Int32 Timeout;
        public String Version;
        public string Login;
        public string Pas;
        public String Chain;
        public int Threshold;
        public string IikoServerAddress;
        public int RetryCount;
        public int SyncMinutesCount;
        public string SentryKey;
        public string UserName;
        public string Password;
        public bool UseAuthUserByFP;
        public bool IsAdmin;
        public bool TimeControlCheck;
        public bool IsSettingsMovedToAcs;

        /// <summary>
        /// Builds the text one line at a time between two rulers of hash marks. Null strings, and a
        /// null ServerAddress, print as empty text. UseAuthUserByFP and IsAdmin are not printed.
        /// For example, ServerToken "abc" gives "Server token:***", while a null or empty token
        /// gives "Server token:".
        /// </summary>
        public string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("###############CONFIG###############");
            stringBuilder.AppendLine(string.Format("Server address: {0}", ServerAddress));
            stringBuilder.AppendLine("Server token:" + (string.IsNullOrEmpty(ServerToken) ? "" : "***"));
            // Login is printed as stored, with a trailing space. Its masked counterpart Pas also
            // gets a trailing space.
            stringBuilder.AppendLine("Login:" + Login + " ");
            stringBuilder.AppendLine("Pas:" + (string.IsNullOrEmpty(Pas) ? "" : "***") + " ");
            stringBuilder.AppendLine(string.Format("Timeout: {0}", Timeout));
            stringBuilder.AppendLine("Version: " + Version);
            stringBuilder.AppendLine("GUID: " + GuidOrg);
            // Chain is printed under the label AttendanceToSendServerAddress, so the text in the
            // log and the field name differ.
            stringBuilder.AppendLine("AttendanceToSendServerAddress: " + Chain);
            stringBuilder.AppendLine(string.Format("Threshold: {0}", Threshold));
            stringBuilder.AppendLine("Iiko server address: " + IikoServerAddress);
            stringBuilder.AppendLine(string.Format("Retry count: {0}", RetryCount));
            stringBuilder.AppendLine(string.Format("Sync minutes count: {0}", SyncMinutesCount));
            stringBuilder.AppendLine("Sentry key: " + SentryKey);
            stringBuilder.AppendLine("User name: " + UserName);
            stringBuilder.AppendLine("Password: " + (string.IsNullOrEmpty(Password) ? "" : "***"));
            stringBuilder.AppendLine(string.Format("TimeControlCheck: {0}", TimeControlCheck));
            stringBuilder.AppendLine(string.Format("IsSettingsMovedToAcs: {0}", IsSettingsMovedToAcs));
            stringBuilder.AppendLine("####################################");

            return stringBuilder.ToString();
        }
    }
}
