/*
 * Keeps the plugin's local cache in step with the biometric server on a repeating timer. The
 * constructor builds a disabled timer. StartSynchronization arms it to fire at once and then every
 * configured interval. Each run reloads settings, refreshes licenses, pulls controllers,
 * employees, fingerprints, faces and roles from the API into the shared DataCacheProvider, and
 * then triggers the controller and attendance-duration services that depend on that data. The
 * steps run in a fixed order inside one try block, so an exception in any step skips every step
 * after it, and the run reports a single error message.
 */
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Front.Biometric.DTOs;
using LormeDor.iiko.Front.Biometric.Settings;
using Resto.Front.Api;
using System;
using System.Linq;
using System.Threading;
using LormeDor.iiko.Front.Biometric.Cache;
using LormeDor.iiko.Front.Biometric.Services;

namespace LormeDor.iiko.Front.Biometric.Services
{
    /// <summary>
    /// Owns the timer, so Dispose must be called to stop further scheduled runs.
    /// </summary>
    public class SynchronizationService : IDisposable
    {
        readonly Timer _syncTimer;
        /// <summary>
        /// The shared cache taken from BiometricPlugin; the Sync methods replace its collections
        /// wholesale.
        /// </summary>
        readonly DataCacheProvider _dataCache;
        /// <summary>
        /// Settings object captured once at construction; every API call and the timer period read
        /// from it.
        /// </summary>
        readonly SettingsDTO _settings;

        public SynchronizationService()
        {
            _dataCache = BiometricPlugin.CacheProvider;
            _settings = SettingsLoader.Instance.Settings;
            // The single-callback Timer constructor creates the timer disabled, so nothing runs
            // until StartSynchronization calls Change.
            _syncTimer = new Timer((state) => { ProcessSynchronization(); });
            PluginContext.Log.Info("[SynchronizationService] Configured");
        }

        public void StartSynchronization()
        {
            // A due time of 0 runs the first synchronization immediately; the period is minutes
            // converted to milliseconds, defaulting to 30 minutes (1,800,000 ms) when no settings
            // are loaded.
            _syncTimer.Change(0, (_settings == null ? 30 : _settings.SyncMinutesCount) * 60 * 1000);
        }

        private void ProcessSynchronization()
        {
            try
            {
                PluginContext.Log.Info($"[SynchronizationService:ProcessSynchronization] Start synchronization");
                // Re-arming at the start of the run makes the next run count from when this one
                // began, so a slow run does not shift the schedule by its own length. For example,
                // SyncMinutesCount = 15 gives 15 * 60 * 1000 = 900,000 ms for both due time and
                // period.
                _syncTimer.Change((_settings.SyncMinutesCount) * 60 * 1000, (_settings.SyncMinutesCount) * 60 * 1000);
                // Settings reload first so the later steps use the current server address,
                // credentials and organization.
                UpdatePluginSettings();
                UpdateLicenses();
                SyncControllers();
                SyncEmployes();
                SyncFingerprints();
                SyncFaces();
                SyncRoles();
                // Runs only after controllers and roles are in the cache, because it works from
                // the freshly synchronized data.
                UpdateControllerStorage();
                ConfigureSettingsDependentServices();
                PluginContext.Operations.AddNotificationMessage($"Synchronization completed!",
                    Properties.Resources.ProductName,
                    TimeSpan.FromSeconds(60));
                PluginContext.Log.Info($"[SynchronizationService:ProcessSynchronization] Synchronization completed! Next sync in {_settings.SyncMinutesCount} minutes");
            }
            catch (Exception ex)
            {
                PluginContext.Operations.AddErrorMessage("Synchronization completed with errors!",
                    Properties.Resources.ProductName,
                    TimeSpan.FromSeconds(60));
                PluginContext.Log.Error($"[SynchronizationService:ProcessSynchronization] Error: {ex}");
            }
        }

        private void UpdatePluginSettings()
        {
            PluginContext.Log.Info("[SynchronizationService:UpdatePluginSettings] Starting update plugin settings");
            SettingsLoader.Instance.LoadSettings();
            PluginContext.Log.Info("[SynchronizationService:UpdatePluginSettings] Plugin settings succsessfully updated!");
        }

        private void UpdateLicenses()
        {
            // A new client is built per step from the current settings.
            var apiClient = new ApiClient(new Uri(_settings.ServerAddress), _settings.Timeout, _settings.Login, _settings.Pas);
            // The organization is matched by its external id (GuidOrg), not by the server's own
            // id; if nothing matches, the license update is skipped without throwing.
            var organization = apiClient.GetOrganization().FirstOrDefault(o => o.ExtId == _settings.GuidOrg);
            if (organization == null)
            {
                PluginContext.Log.Error("[SynchronizationService:UpdateLicenses] Failed to update Licenses count from iiko! Failed to get organization with external id " + _settings.GuidOrg);
                return;
            }
            // Only the license call is guarded here; errors from GetOrganization above propagate
            // and abort the whole run.
            try
            {
                if (apiClient.TryUpdateLicenses(organization.Id))
                {
                    PluginContext.Log.Info($"[SynchronizationService:UpdateLicenses] Licenses count updated from iiko for organization with id {organization.Id}");
                }
                else
                {
                    PluginContext.Log.Error($"[SynchronizationService:UpdateLicenses] Failed to update Licenses count from iiko for organization with id {organization.Id}");
                }
            }
            catch (Exception)
            {
                PluginContext.Log.Error($"[SynchronizationService:UpdateLicenses] Failed to update Licenses count from iiko for organization with id {organization.Id}");
            }
        }

        private void SyncControllers()
        {
            PluginContext.Log.Info("[SynchronizationService:SyncControllers] Starting update controllers in cache...");
            var apiClient = new ApiClient(new Uri(_settings.ServerAddress), _settings.Timeout, _settings.Login, _settings.Pas);
            var controllers = apiClient.GetControllers();
            var organization = apiClient.GetOrganization().FirstOrDefault(o => o.ExtId == _settings.GuidOrg);
            // The org unit is looked up for the matched organization; without it the controller
            // cache is left unchanged.
            var orgUnit = apiClient.GetOrgUnit().FirstOrDefault(o => o.Org == organization?.Id);
            if (orgUnit == null)
            {
                PluginContext.Log.Error("[SynchronizationService:SyncControllers] Failed to update controllers in cache! Failed to get org unit of organization with external id " + _settings.GuidOrg);
                return;
            }
            // Keeps only controllers belonging to this organization's org unit, so other units'
            // devices never reach the cache.
            controllers = controllers.Where(c => c.OrgUnit == orgUnit.Id).ToList();
            PluginContext.Log.Info($"[SynchronizationService:SyncControllers] Collected {controllers?.Count} controllers");
            _dataCache.SetDevices(controllers != null ? controllers.ToList() : null);
            PluginContext.Log.Info("[SynchronizationService:SyncControllers] Controllers succsessfully pushed to cache!");
        }

        private void SyncEmployes()
        {
            PluginContext.Log.Info("[SynchronizationService:SyncEmployes] Starting update employees in cache...");
            var apiClient = new ApiClient(new Uri(_settings.ServerAddress), _settings.Timeout, _settings.Login, _settings.Pas);
            // Requests employees including deleted ones, so the cache also learns which employees
            // were removed.
            var employees = apiClient.GetEmployee(true);
            PluginContext.Log.Info($"[SynchronizationService:SyncEmployes] Collected {employees?.Count} employees, include {employees.Where(e => e.IsDeleted).Count()} deleted");
            _dataCache.SetEmployees(employees != null ? employees.ToList() : null);
            PluginContext.Log.Info("[SynchronizationService:SyncEmployes] Employees succsessfully pushed to cache!");
        }

        private void SyncFingerprints()
        {
            // Fingerprints are skipped when a face scanner is configured for main or time-control
            // use.
            if (Properties.Settings.Default.FaceScannerMain || Properties.Settings.Default.FaceScannerTimeControl)
                return;
            PluginContext.Log.Info("[SynchronizationService:SyncFingerprints] Starting update fingerprints in cache...");
            var apiClient = new ApiClient(new Uri(_settings.ServerAddress), _settings.Timeout, _settings.Login, _settings.Pas);
            var fingerprints = apiClient.GetFingerprint(true);
            PluginContext.Log.Info($"[SynchronizationService:SyncFingerprints] Collected {fingerprints?.Count} fingerprints, include {fingerprints.Where(f => f.IsDeleted).Count()} deleted");
            _dataCache.SetFingers(fingerprints != null ? fingerprints.ToList() : null);
            PluginContext.Log.Info("[SynchronizationService:SyncFingerprints] Fingerprints succsessfully pushed to cache!");
        }

        private void SyncFaces()
        {
            // Faces are skipped when any fingerprint-based mode (main, time control or multi
            // control) is configured.
            if (Properties.Settings.Default.FingerMain || Properties.Settings.Default.TimeControl || Properties.Settings.Default.MultiControl)
                return;
            PluginContext.Log.Info("[SynchronizationService:SyncFaces] Starting update faces in cache...");
            var apiClient = new ApiClient(new Uri(_settings.ServerAddress), _settings.Timeout, _settings.Login, _settings.Pas);
            var faces = apiClient.GetFace(null, true);
            PluginContext.Log.Info($"[SynchronizationService:SyncFaces] Collected {faces?.Count} faces, include {faces.Where(f => f.IsDeleted).Count()} deleted");
            _dataCache.SetFaces(faces != null ? faces.ToList() : null);
            PluginContext.Log.Info("[SynchronizationService:SyncFaces] Faces succsessfully pushed to cache!");
        }

        private void SyncRoles()
        {
            PluginContext.Log.Info("[SynchronizationService:SyncRoles] Starting update roles in cache...");
            var apiClient = new ApiClient(new Uri(_settings.ServerAddress), _settings.Timeout, _settings.Login, _settings.Pas);
            var roles = apiClient.GetRoles(false);
            PluginContext.Log.Info($"[SynchronizationService:SyncRoles] Collected {roles?.Count} roles");
            _dataCache.SetRoles(roles != null ? roles.ToList() : null);
            PluginContext.Log.Info("[SynchronizationService:SyncRoles] Roles succsessfully pushed to cache!");
        }

        public void UpdateControllerStorage()
        {
            // Delegates to the controller management service, which works from the freshly cached
            // controllers.
            BiometricPlugin.ControllerManagementService.TrySynchronize();
        }

        public void ConfigureSettingsDependentServices()
        {
            // Starts the attendance-duration limiting service after roles, and their duration
            // limits, have been refreshed.
            BiometricPlugin.LimitAttendanceDurationService.Start();
        }

        public void Dispose()
        {
            // Stops the timer so no further synchronization callbacks are scheduled.
            _syncTimer.Dispose();
            PluginContext.Log.Info("[SynchronizationService] Disposed");
        }
    }
}
