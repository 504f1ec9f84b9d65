/*
 * Plugin settings in the shape Newtonsoft.Json reads and writes. JsonProperty binds each public
 * field to a JSON key, and many keys differ from the field names, so stored JSON must match the
 * key string rather than the field name.
 */
namespace LormeDor.iiko.Front.Biometric.DTOs
{
	using Newtonsoft.Json;

	using System;

	public class SettingsDTO
	{
		[JsonProperty("BiometricServerAddress")]
		public string ServerAddress;
		[JsonProperty("BiometricServerToken")]
		public string ServerToken;
		[JsonProperty("BiometricRequestTimeout")]
		public int Timeout;
		[JsonProperty("CurrentPluginVersion")]
		public string Version;
		[JsonProperty("BiometricLogin")]
		public string Login;
		[JsonProperty("BiometricPassword")]
		public string Pas;
		[JsonProperty("ServerOrganizationGuid")]
		public string GuidOrg;
		/// <summary>
		/// nameof ties the key to the field name, so renaming PipeName, or any field keyed this
		/// way, also changes its JSON key.
		/// </summary>
		[JsonProperty(nameof(PipeName))]
		public string PipeName;
		[JsonProperty(nameof(Threshold))]
		public int Threshold;
		[JsonProperty("IikoRmsServerAddress")]
		public string IikoServerAddress;
		[JsonProperty(nameof(RetryCount))]
		public int RetryCount;
		[JsonProperty("SynchronizationMinutesCount")]
		public int SyncMinutesCount;
		[JsonProperty(nameof(SentryKey))]
		public string SentryKey;
		[JsonProperty("IikoLogin")]
		public string UserName;
		[JsonProperty("IikoPassword")]
		public string Password;
		[JsonProperty("IikoChainServerAddress")]
		public string Chain;
		/// <summary>
		/// Stored under ResolveConflictsOnOpeningAttendances. Renaming this field keeps that key,
		/// but editing the string does not.
		/// </summary>
		[JsonProperty("ResolveConflictsOnOpeningAttendances")]
		public bool TimeControlCheck;
		[JsonProperty(nameof(IsSettingsMovedToAcs))]
		public bool IsSettingsMovedToAcs;
		[JsonProperty(nameof(UseAttendanceDurationLimitByWorkHours))]
		public bool UseAttendanceDurationLimitByWorkHours;
		[JsonProperty(nameof(CloseAttendancesAsOpened))]
		public bool CloseAttendancesAsOpened;
		[JsonProperty(nameof(WorkHoursEndTime))]
		public DateTime WorkHoursEndTime;
	}
}
