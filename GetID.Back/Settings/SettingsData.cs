/*
 * Holds the same settings as IikoSettingsData, plus three attendance fields, and names each field
 * for JSON through Newtonsoft.Json attributes. Serialized text therefore uses keys such as
 * BiometricServerAddress rather than the C# field names. The copy constructor fills the shared
 * fields from an IikoSettingsData instance, and the three extra fields keep their defaults.
 * ToString prints the same block as IikoSettingsData, with the token and both passwords masked.
 */
using LormeDor.iiko.Back.Plugins.Biometric.Helpers;
using Newtonsoft.Json;
using System;
using System.Text;

namespace LormeDor.iiko.Back.Plugins.Biometric.Settings
{
    public class SettingsData
    {
        /// <summary>
        /// The JSON key is fixed by this attribute. Renaming the field leaves stored text readable,
        /// but changing the attribute string breaks matching with existing JSON.
        /// </summary>
        [JsonProperty("BiometricServerAddress")]
        public Uri ServerAddress;
        [JsonProperty("BiometricServerToken")]
        public String ServerToken;
        [JsonProperty("BiometricRequestTimeout")]
        public Int32 Timeout;
        [JsonProperty("CurrentPluginVersion")]
        public String Version;
        [JsonProperty("BiometricLogin")]
        public string Login;
        /// <summary>
        /// Pas is read from and written to the BiometricPassword key. Password, further down, uses
        /// its own key.
        /// </summary>
        [JsonProperty("BiometricPassword")]
        public string Pas;
        [JsonProperty("IikoChainServerAddress")]
        public String Chain;
        /// <summary>
        /// When the JSON has no ServerOrganizationGuid key, the value that Helper.GetServerGuid()
        /// set during construction stays in place.
        /// </summary>
        [JsonProperty("ServerOrganizationGuid")]
        public String GuidOrg = Helper.GetServerGuid();
        [JsonProperty("Threshold")]
        public int Threshold;
        [JsonProperty("IikoRmsServerAddress")]
        public string IikoServerAddress;
        [JsonProperty("RetryCount")]
        public int RetryCount;
        [JsonProperty("SynchronizationMinutesCount")]
        public int SyncMinutesCount;
        [JsonProperty("SentryKey")]
        public string SentryKey;
        [JsonProperty("IikoLogin")]
        public string UserName;
        [JsonProperty("IikoPassword")]
        public string Password;
        [JsonProperty("UseAuthUserByFP")]
        public bool UseAuthUserByFP;
        [JsonProperty("IsAdmin")]
        public bool IsAdmin;
        /// <summary>
        /// TimeControlCheck travels under the key ResolveConflictsOnOpeningAttendances, so its JSON
        /// name and its field name differ.
        /// </summary>
        [JsonProperty("ResolveConflictsOnOpeningAttendances")]
        public bool TimeControlCheck;
        [JsonProperty("IsSettingsMovedToAcs")]
        public bool IsSettingsMovedToAcs;
        [JsonProperty("UseAttendanceDurationLimitByWorkHours")]
        public bool UseAttendanceDurationLimitByWorkHours;
        [JsonProperty("CloseAttendancesAsOpened")]
        public bool CloseAttendancesAsOpened;
        /// <summary>
        /// If this key is absent, the value stays at DateTime.MinValue, the default for the type.
        /// </summary>
        [JsonProperty("WorkHoursEndTime")]
        public DateTime WorkHoursEndTime;

        /// <summary>
        /// A public parameterless constructor, which Newtonsoft.Json uses by default when it
        /// creates this type during deserialization.
        /// </summary>
        public SettingsData()
        {

        }

        /// <summary>
        /// The GuidOrg initializer runs first and is then overwritten by the copy, so the result
        /// carries the source's GUID. UseAttendanceDurationLimitByWorkHours and
        /// CloseAttendancesAsOpened stay false, and WorkHoursEndTime stays DateTime.MinValue,
        /// because the source has no such fields.
        /// </summary>
        public SettingsData(IikoSettingsData iikoSettings)
        {
            ServerAddress = iikoSettings.ServerAddress;
            ServerToken = iikoSettings.ServerToken;
            Timeout = iikoSettings.Timeout;
            Version = iikoSettings.Version;
            Login = iikoSettings.Login;
            Pas = iikoSettings.Pas;
            Chain = iikoSettings.Chain;
            GuidOrg = iikoSettings.GuidOrg;
            Threshold = iikoSettings.Threshold;
            IikoServerAddress = iikoSettings.IikoServerAddress;
            RetryCount = iikoSettings.RetryCount;
            SyncMinutesCount = iikoSettings.SyncMinutesCount;
            SentryKey = iikoSettings.SentryKey;
            UserName = iikoSettings.UserName;
            Password = iikoSettings.Password;
            UseAuthUserByFP = iikoSettings.UseAuthUserByFP;
            IsAdmin = iikoSettings.IsAdmin;
            TimeControlCheck = iikoSettings.TimeControlCheck;
            IsSettingsMovedToAcs = iikoSettings.IsSettingsMovedToAcs;
        }

        /// <summary>
        /// The output matches IikoSettingsData line for line. UseAuthUserByFP, IsAdmin and the
        /// three attendance fields are not printed. For example, Password "x" gives "Password:
        /// ***", while an empty Password gives "Password: ".
        /// </summary>
        public string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("###############CONFIG###############");
            stringBuilder.AppendLine(string.Format("Server address: {0}", ServerAddress));
            stringBuilder.AppendLine("Server token:" + (string.IsNullOrEmpty(ServerToken) ? "" : "***"));
            stringBuilder.AppendLine("Login:" + Login + " ");
            stringBuilder.AppendLine("Pas:" + (string.IsNullOrEmpty(Pas) ? "" : "***") + " ");
            stringBuilder.AppendLine(string.Format("Timeout: {0}", Timeout));
            stringBuilder.AppendLine("Version: " + Version);
            stringBuilder.AppendLine("GUID: " + GuidOrg);
            // Chain is printed under the AttendanceToSendServerAddress label, although it is
            // stored under a different JSON key.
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
