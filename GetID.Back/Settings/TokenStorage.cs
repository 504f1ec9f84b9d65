using System;
using LormeDor.Biometric.ApiClient;

namespace LormeDor.iiko.Back.Plugins.Biometric.Settings
{
    /// <summary>
    /// Access token of a biometric server login, kept in the plugin settings (ServerToken)
    /// </summary>
    public static class TokenStorage
    {
        /// <summary>
        /// Returns the access token, or null on any failure (logged). Callers must check for null.
        /// </summary>
        public static string GetToken(ApiClient apiClient, string login, string password)
        {
            try
            {
                return apiClient.GetToken(login, password).Access;
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[TokenStorage:GetToken] Failed to get token of {login}: {ex}");
                return null;
            }
        }
    }
}
