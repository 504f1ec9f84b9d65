/*
 * Holds one shared biometric server client, built on first use of the type from the loaded
 * settings, and posts biometric events through it. Construction also resolves the numeric
 * organization id that SendEvent stamps on each event. The plugin registers Instance among its
 * disposables, and that registration is what first triggers this.
 */
using System;
using System.Linq;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Front.Biometric.DTOs;
using LormeDor.iiko.Front.Biometric.Settings;
using static Resto.Front.Api.PluginContext;

namespace LormeDor.iiko.Front.Biometric
{
    public class BiometricApiClient : IDisposable
    {
        /// <summary>
        /// Stays 0 when no organization's ExtId equals the configured GuidOrg.
        /// </summary>
        public static int OrganizationId;
        private ApiClient _apiClient;
        private static readonly BiometricApiClient _instance = new BiometricApiClient();

        public static BiometricApiClient Instance
        {
            get { return _instance; }
        }

        private BiometricApiClient()
        {
            _apiClient = new ApiClient(
                new Uri(SettingsLoader.Instance.Settings.ServerAddress),
                SettingsLoader.Instance.Settings.Timeout,
                SettingsLoader.Instance.Settings.Login,
                SettingsLoader.Instance.Settings.Pas);
            // This lookup has no try block, so a failing lookup surfaces at the first access to
            // Instance as a type-initialization exception.
            OrganizationId = _apiClient.GetOrganization().FirstOrDefault(o => o.ExtId == SettingsLoader.Instance.Settings.GuidOrg)?.Id ?? 0;
            Log.Info($"[BiometricApiClient] Created");
        }

        public void SendEvent(BiometricEventDTO biometricEvent, BiometricEventType eventType)
        {
            // Any failure, including a null Employee or Controller in the DTO, is only logged, and
            // the caller gets no result.
            try
            {
                var newEvent = new BiometricEvent
                {
                    OwnerId = biometricEvent.Employee.Id,
                    OrganizationId = OrganizationId,
                    EventType = eventType,
                    BiometricType = biometricEvent.BiometricType,
                    ControllerId = biometricEvent.Controller.Id
                };

                _apiClient.TryPostEvent(newEvent);
            }
            catch (Exception ex)
            {
                Log.Error($"[BiometricApiClient:SendEvent] Failed to send event: {ex}");
            }
        }
        
        public void Dispose()
        {
            _apiClient = null;
            Log.Info($"[BiometricApiClient] Disposed");
        }

    }
}
