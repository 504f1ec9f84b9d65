/*
 * Sets up Sentry error reporting once, in the static constructor that runs before the first
 * Capture, and then forwards exceptions to it. Setup uses its own biometric server client to find
 * the organization whose ExtId matches the configured GuidOrg. It adds that organization's id as
 * the org_id tag and uses the assembly file version as the release.
 */
using System;
using System.Linq;
using System.Reflection;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Front.Biometric.Settings;
using Sentry;

namespace LormeDor.iiko.Front.Biometric
{
    class SentryProvider
    {
        static SentryProvider()
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(executingAssembly.Location);
            
            var apiClient = new ApiClient(
                new Uri(SettingsLoader.Instance.Settings.ServerAddress),
                SettingsLoader.Instance.Settings.Timeout,
                SettingsLoader.Instance.Settings.Login,
                SettingsLoader.Instance.Settings.Pas);
            Organization org = null;
            int organizationId = 0;
            try
            {
                org = apiClient.GetOrganization().FirstOrDefault(o => o.ExtId == SettingsLoader.Instance.Settings.GuidOrg);
                // If the lookup throws or no organization matches, casting the null id throws, the
                // catch logs it, and the tag becomes 0.
                organizationId = (int)org?.Id;
            }
            catch (Exception)
            {
                Resto.Front.Api.PluginContext.Log.Error("[SentryProvider] Failed to collect organization id...");
            }
            
            
            SentrySdk.Init(options =>
            {
                options.Dsn = SettingsLoader.Instance.Settings.SentryKey;
                options.Release = fvi.FileVersion;
                options.DefaultTags.Add("org_id", $"{organizationId}");
                options.Debug = false;
            });
        }

        /// <summary>
        /// Failures inside the Sentry call are logged, not thrown, so the exception handlers that
        /// call this do not raise again.
        /// </summary>
        public static void Capture(Exception ex)
        {
            try
            {
                SentrySdk.CaptureException(ex);
            }
            catch (Exception exception)
            {
                Resto.Front.Api.PluginContext.Log.Error($"[SentryProvider:Capture] Error: {exception}");
            }
        }

    }
}
