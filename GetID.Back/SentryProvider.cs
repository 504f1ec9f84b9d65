/*
 * Sets up Sentry error reporting once and forwards exceptions to it. The static constructor runs
 * before the first Capture call. It looks up the organization whose external id matches the
 * configured guid through the biometric API. It then starts the SDK with the configured key, the
 * assembly file version as release and that organization's id as an org_id tag.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Sentry;

namespace LormeDor.iiko.Back.Plugins.Biometric
{
    static class SentryProvider
    {
        static SentryProvider()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var fvi = FileVersionInfo.GetVersionInfo(assembly.Location);

            var apiClient = new ApiClient(SettingsLoader.Instance.Settings.ServerAddress, SettingsLoader.Instance.Settings.Timeout, SettingsLoader.Instance.Settings.Login, SettingsLoader.Instance.Settings.Pas);

            Organization organization = null;
            int organizationId = 0;
            
            try
            {
                organization =
                    apiClient.GetOrganization().FirstOrDefault(o =>
                        o.ExtId == SettingsLoader.Instance.Settings.GuidOrg);
            
                // If no organization matches, casting the null id throws; the catch logs it and
                // organizationId stays 0, so the tag reads "0".
                organizationId = (int)organization?.Id;
            }
            catch (Exception)
            {
                NLogger.Log.Error($"[SentryProvider] Failed to collect organization id...");
            }
            
            SentrySdk.Init(options =>
            {
                options.Dsn = SettingsLoader.Instance.Settings.SentryKey;
                options.Release = fvi.FileVersion;
                options.DefaultTags.Add("org_id", organizationId.ToString());
                options.Debug = false;
            });
        }
        

        public static void Capture(Exception ex)
        {
            // A send failure is logged instead of propagating to the caller.
            try
            {
                SentrySdk.CaptureException(ex);
            }
            catch (Exception e)
            {
                NLogger.Log.Error($"[SentryProvider:Capture] Error: {e}");
            }
        }
    }
}
