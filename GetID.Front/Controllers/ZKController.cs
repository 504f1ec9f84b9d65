/*
 * Binds a ZK fingerprint sensor, driven through the ZKFPEngX engine, to a ZK controller record on
 * the biometric server, and loads cached employee fingerprints into the engine's in-memory
 * template cache. The constructor starts the engine and sets up the server record, then creates a
 * listener over the data cache and reconnects it. InitializeZK tears down any previous engine and
 * starts a new one. It then finds the server controller whose JSON connection properties carry
 * this sensor's serial number, creating it when absent or rewriting its computer name when that
 * differs, and re-reads the list into _controller. TrySynchronize repeats that setup, rebuilds the
 * template cache from non-deleted employees and fingers, then reconnects the listener and starts
 * capture. Offscaner and Dispose stop capture, free the cache and end the engine.
 */
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Front.Biometric.Cache;
using LormeDor.iiko.Front.Biometric.DTOs;
using LormeDor.iiko.Front.Biometric.Extensions;
using LormeDor.iiko.Front.Biometric.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.Linq;
using ZKFPEngXControl;

namespace LormeDor.iiko.Front.Biometric.Controllers
{
    public class ZKController : BaseController 
    {
        /// <summary>
        /// Stays null when InitEngine fails, because InitializeZK clears it; TrySynchronize and
        /// Offscaner check for null before using it.
        /// </summary>
        private ZKFPEngX _ZK = null;
        /// <summary>
        /// Set by CreateFPCacheDB in TrySynchronize and freed by InitializeZK and Offscaner; until
        /// the first sync it holds the default 0.
        /// </summary>
        private int _zkDBHandle;
        private SettingsDTO _settings;
        private readonly DataCacheProvider _cacheProvider;
        /// <summary>
        /// Server record whose connection properties match this sensor's serial number; null when
        /// none was found or setup stopped before the final lookup.
        /// </summary>
        private Controller _controller;
        private System.Collections.Generic.IEnumerable<Controller> _controllers;

        public ZKFPEngX ZK => _ZK;
        public int ZKDBHandle => _zkDBHandle;

        /// <summary>
        /// Reads from the live engine, so it throws NullReferenceException while _ZK is null.
        /// </summary>
        public string SerialNumber => _ZK.SensorSN;

        public ZKController(SettingsDTO settings, DataCacheProvider cacheProvider)
        {
            _settings = settings;
            _cacheProvider = cacheProvider;

            this.InitializeZK(settings);

            // Created only after engine and server setup, so the listener is given a controller
            // that has already tried to initialize.
            Listener = new ZKControllerListener(this, _cacheProvider.Cache);
            Listener.Reconnect();

            PluginContext.Log.Info("[ZKController] Created");
        }

        public override Controller GetController()
        {
            // Can be null; see _controller.
            return _controller;
        }
        
        private void InitializeZK(SettingsDTO settings)
        {
            try
            {
                // Ends capture, frees the template cache and ends the old engine first, so each
                // call from TrySynchronize starts with one engine only.
                if (_ZK != null)
                {
                    _ZK.CancelCapture();
                    _ZK.FreeFPCacheDB(_zkDBHandle);
                    _ZK.EndEngine();
                }

                _ZK = new ZKFPEngX();

                _ZK.FPEngineVersion = "10";
                _ZK.Threshold = _settings.Threshold;

                // Any nonzero return counts as failure: the engine is ended, _ZK is cleared and
                // _controller keeps its earlier value.
                int initRetVal = _ZK.InitEngine();
                if (initRetVal != 0)
                {
                    PluginContext.Operations.AddErrorMessage(Resources.FailedFPInit, Resources.ProductName);
                    PluginContext.Log.Error($"[ZKController:InitializeZK] Can't initiate FP engine! Check the fingerprint sensor. InitEngine return is {initRetVal}"); ;

                    _ZK.EndEngine();
                    _ZK = null;

                    return;
                }

                ApiClient apiClient = new ApiClient(new Uri(settings.ServerAddress), settings.Timeout, settings.Login, settings.Pas);
                // ConnectionProperties holds JSON, so each entry is converted to a string and
                // deserialized before its SerialNumber is compared with the sensor's.
                _controllers = apiClient.GetControllers().Where(c => c.ControllerModel == ControllerModelEnum.ZK);

                Controller controller = _controllers.FirstOrDefault(c => JsonConvert.DeserializeObject<ZKControllerConnectionProperties>(Convert.ToString(c.ConnectionProperties)).SerialNumber == SerialNumber);
                // GuidOrg must parse as a Guid; otherwise Guid.Parse throws and the outer catch
                // logs it, leaving the engine running but _controller not refreshed.
                OrgUnit orgUnit = apiClient.GetOrgUnit().FirstOrDefault(o => o.ExtKey == Guid.Parse(settings.GuidOrg));

                // Both helpers catch and log their own exceptions, so a server failure there does
                // not stop the re-query below.
                ConfigureControllerOnServer(apiClient, controller, orgUnit);
                PatchControllerConnectionProperties(apiClient, controller);

                // Queried again because a controller created or patched just now is not reflected
                // in the earlier list; this gives _controller its server-assigned Id and current
                // properties.
                _controllers = apiClient.GetControllers().Where(c => c.ControllerModel == ControllerModelEnum.ZK);
                _controller = _controllers.FirstOrDefault(c=> JsonConvert.DeserializeObject<ZKControllerConnectionProperties>(Convert.ToString(c.ConnectionProperties)).SerialNumber == SerialNumber);

                PluginContext.Log.Info("[ZKController:InitializeZK] FP engine initiated. Sensor SN: " + _ZK.SensorSN);
            }
            catch (Exception ex)
            {
                // Errors are only logged; _ZK keeps whatever value it had when the exception
                // occurred.
                PluginContext.Log.Error($"[ZKController:InitializeZK] Error: {ex}");
            }
        }

        public override void TrySynchronize()
        {
            PluginContext.Log.Info("[ZKController:TrySynchronize] ZK Sync started!");
            // Each sync restarts the engine and re-checks the server record before any templates
            // are loaded.
            InitializeZK(_settings);
            if (_ZK == null)
            {
                PluginContext.Log.Error("[ZKController:TrySynchronize] FP engine is not initiated, ZK synchronization skipped");
                return;
            }
            // A fresh cache each sync; the previous handle was freed inside InitializeZK.
            _zkDBHandle = _ZK.CreateFPCacheDB();
            var employees = _cacheProvider.GetEmployees().Where(e => !e.IsDeleted);
            foreach (Employee employee in employees)
            {
                // Each employee must resolve to a front user by ExtId; otherwise it is logged and
                // skipped with none of its fingers loaded.
                var user = PluginContext.Operations.TryGetUserById(employee.ExtId);
                if (user == null)
                {
                    PluginContext.Log.Error($"[ZKController:TrySynchronize] Employee with Id {employee.ExtId} ({employee.Card}) is not found");
                    continue;
                }
                // The query is lazy, so Count() and the foreach below each re-read GetFingers.
                var fingers = _cacheProvider.GetFingers().Where(f => !f.IsDeleted && f.Owner == employee.Id);
                if (fingers.Count() == 0)
                {
                    continue;
                }
                PluginContext.Log.Info($"[ZKController:TrySynchronize] Pushing {fingers.Count()} fingerprints for employee with card {employee.Card}");
                foreach (FingerprintModel finger in fingers)
                {
                    // A template containing a space is logged as bad and skipped without being
                    // added.
                    if (finger.Fingerprint.Contains(' '))
                    {
                        PluginContext.Log.Error($"[ZKController:TrySynchronize] Employee with Id {employee.ExtId} ({(user == null ? employee.Card : user.Name)}) has bad fingerprints");
                        continue;
                    }
                    // The cache stores each template under finger.Id.
                    int addResult = _ZK.AddRegTemplateStrToFPCacheDB(_zkDBHandle, finger.Id, finger.Fingerprint);
                    // Results 0 and 1 are both accepted; any other code is logged and the loop
                    // moves on to the next finger.
                    if (addResult != 0 && addResult != 1)
                    {
                        PluginContext.Log.Error($"[ZKController:TrySynchronize] Failed to add fingerprint with Id {finger.Id} to db! Error code: {addResult}");
                    }
                }
            }
            // The listener is reconnected and capture started only after every template is in the
            // cache.
            Listener.Reconnect();
            _ZK.BeginCapture();
            PluginContext.Log.Info("[ZKController:TrySynchronize] ZK synchronization complete!");
        }

        private void ConfigureControllerOnServer(ApiClient apiClient, Controller controller, OrgUnit orgUnit)
        {
            try
            {
                // An existing record is left here; a changed computer name is handled by
                // PatchControllerConnectionProperties.
                if (controller != null)
                {
                    PluginContext.Log.Info("[ZKController:ConfigureControllerOnServer] Controller with serial number " + SerialNumber + " alredy exist");
                    return;
                }

                PluginContext.Log.Info("[ZKController:ConfigureControllerOnServer] Not found any controller with serial number " + SerialNumber);

                // The first zone returned is used; if no zone or org unit was found, reading its
                // Id throws and the catch below logs it, so no controller is created.
                var zone = apiClient.GetZone().FirstOrDefault();

                ZKControllerConnectionProperties properties = new ZKControllerConnectionProperties()
                {
                    SerialNumber = SerialNumber,
                    ComputerName = System.Net.Dns.GetHostName()
                };
                string jsonProperties = JsonConvert.SerializeObject(properties);

                Controller newController = new Controller()
                {
                    Title = "ZK Fingerprint " + System.Net.Dns.GetHostName(),
                    Zone = zone.Id,
                    OrgUnit = orgUnit.Id,
                    ControllerId = Guid.Empty,
                    ControllerModel = ControllerModelEnum.ZK,
                    WorkingMode = WorkingMode.NotLocked,
                    ConnectionProperties = jsonProperties
                };

                // A failed post becomes an exception so it is logged through the same catch.
                if (!apiClient.TryPostControllers(newController))
                {
                    throw new Exception("Failed to create controller with serial number " + properties.SerialNumber);
                }

                PluginContext.Log.Info("[ZKController:ConfigureControllerOnServer] Created controller with serial number " + properties.SerialNumber);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[ZKController:ConfigureControllerOnServer] Error: {ex}");
            }
        }

        private void PatchControllerConnectionProperties(ApiClient apiClient, Controller controller)
        {
            try
            {
                if (controller == null)
                {
                    return;
                }

                ZKControllerConnectionProperties properties = JsonConvert.DeserializeObject<ZKControllerConnectionProperties>(Convert.ToString(controller.ConnectionProperties));
                // A matching host name means the record already points to this computer, so
                // nothing is sent.
                if (properties.ComputerName == System.Net.Dns.GetHostName())
                {
                    return;
                }

                PluginContext.Log.Warn("[ZKController:PatchControllerConnectionProperties] Controller (" + SerialNumber + ") was previously connected to another computer (" + properties.ComputerName + ")");
                PluginContext.Log.Info("[ZKController:PatchControllerConnectionProperties] Updating the connection data...");

                Controller changedController = controller;
                // Only SerialNumber and ComputerName are written into the new JSON.
                ZKControllerConnectionProperties changedProperties = new ZKControllerConnectionProperties()
                {
                    SerialNumber = SerialNumber,
                    ComputerName = System.Net.Dns.GetHostName()
                };
                string changedConnectionProperties = JsonConvert.SerializeObject(changedProperties);
                changedController.ConnectionProperties = changedConnectionProperties;

                // The update is addressed by the server Id of the record that was found.
                if (!apiClient.TryPutControllers(controller.Id, changedController))
                {
                    throw new Exception("Failed to update controller (" + SerialNumber + ") connection properties");
                }

                PluginContext.Log.Info("[ZKController:PatchControllerConnectionProperties] Controller (" + SerialNumber + ") connection properties was updated");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[ZKController:PatchControllerConnectionProperties] Error: {ex}");
            }
        }

        public void Offscaner()
        {
           // Uses _zkDBHandle as last set, and leaves _ZK assigned after ending the engine.
           if(_ZK != null)
           {
                _ZK.CancelCapture();
                _ZK.FreeFPCacheDB(_zkDBHandle);
                _ZK.EndEngine();
            }
        }

        public override void Dispose()
        {
            // The engine is shut down before the listener is disposed.
            Offscaner();
            Listener?.Dispose();
            PluginContext.Log.Info("[ZKController] Disposed");
        }
    }
}
