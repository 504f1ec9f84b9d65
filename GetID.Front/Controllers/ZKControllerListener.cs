/*
 * Turns fingerprint captures from the ZK engine of a ZK controller into employee biometric events.
 * The constructor only subscribes the authorization and time control services to
 * EmployeeCardRolled. Reconnect attaches OnCapture to the controller's current engine, and it must
 * run before any capture is handled. Each capture is identified against the controller's
 * fingerprint cache database, and the matched id is mapped through the data cache to a fingerprint
 * and then to its owning employee. Dispose detaches from the engine and drops all subscribers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Front.Biometric.Cache;
using LormeDor.iiko.Front.Biometric.DTOs;
using LormeDor.iiko.Front.Biometric.Properties;
using LormeDor.iiko.Front.Biometric.Services;
using Resto.Front.Api;

namespace LormeDor.iiko.Front.Biometric.Controllers
{
    internal class ZKControllerListener : BaseControllerListener
    {
        private DataCache _dataCache;
        private ZKController _controller;
        /// <summary>
        /// The engine this listener is subscribed to. It is kept so that Reconnect and Dispose
        /// detach from the same instance even after the controller's engine changes.
        /// </summary>
        private ZKFPEngXControl.ZKFPEngX _zk;

        public ZKControllerListener(ZKController controller, DataCache cache)
        {
            _controller = controller;
            _dataCache = cache;
            
            EmployeeCardRolled += BiometricPlugin.FrontAuthService.OnCardRolled;
            EmployeeCardRolled += BiometricPlugin.TimeControlService.OnCardRolled;
            
            PluginContext.Log.Info("[ZKControllerListener] Configured");
        }

        private void OnCapture(bool ActionResult, object ATemplate)
        {
            // Captures are identified only when the running module is a fingerprint device module.
            // Otherwise the user gets a warning and no event is raised.
            if (!BiometricPlugin.DeviceModuleIds.Contains(BiometricPlugin.CurrentModuleId))
            {
                PluginContext.Operations.AddWarningMessage(Resources.WrongPluginFp, Resources.ProductName);
                PluginContext.Log.Error(Resources.WrongPluginFp);
            }
            else
            {
                // Identification runs on a pool thread, off the engine's capture callback.
                Task.Run(() =>
                {
                    int score = 0;
                    int processedFP = 0;
                    
                    int returnedFP = _controller.ZK.IdentificationInFPCacheDB(_controller.ZKDBHandle, ATemplate, ref score, ref processedFP);

                    // A match needs a returned id other than -1 and a score strictly above the
                    // engine threshold; for example, with a threshold of 10, a score of 10 is
                    // rejected and 11 is accepted.
                    if (returnedFP != -1 && score > _controller.ZK.Threshold)
                    {
                        PluginContext.Log.Info($"[ZKControllerListener:OnCapture] Score: {score}. Returned FP: {returnedFP}");
                        
                        // The id from the engine's cache database is the cached fingerprint Id,
                        // and that fingerprint's Owner is the cached employee Id.
                        FingerprintModel authorizedFingerprint = _dataCache.Fingerprints.FirstOrDefault(fp => fp.Id == returnedFP);
                        if (authorizedFingerprint == null)
                        {
                            PluginContext.Log.Error($"[ZKControllerListener:OnCapture] Failed to get fingerprint in cache");
                        }
                        else
                        {
                            Employee employee = _dataCache.Employees
                                .FirstOrDefault(e => e.Id == authorizedFingerprint.Owner);
                            if (employee == null)
                            {
                                PluginContext.Log.Error(
                                    $"[ZKControllerListener:OnCapture] Failed to get employee in cache by owner id {authorizedFingerprint.Owner}");
                            }
                            else
                            {
                                PluginContext.Log.Info(
                                    $"[ZKControllerListener:OnCapture] Authorized employee card: {employee.Card}, id: {employee.Id}, external id: {employee.ExtId}");
                                // Fingerprint events carry the local time of identification and
                                // never mark an open action.
                                var eventDto = new BiometricEventDTO
                                {
                                    Employee = employee,
                                    BiometricType = BiometricType.Fingerprint,
                                    DateTime = DateTime.Now,
                                    IsOpenAction = false,
                                    Controller = _controller.GetController()
                                };
                                EmployeeCardRolled?.Invoke(eventDto);
                            }
                        }
                    }
                    else
                    {
                        PluginContext.Log.Warn(
                            $"[ZKControllerListener:OnCapture] Score: {score} is not enough. Looks like {returnedFP} FP. ProcessedFP {processedFP} , ATemplate {ATemplate} ");
                        // Only a rejected score notifies the user; the cache misses above are only
                        // logged.
                        NotificationService.Instance.FingerprintNotRecognizedNotification();
                    }
                });
            }
        }

        public override void Reconnect()
        {
            // Detaching first stops repeated calls from subscribing twice. A null engine leaves
            // the listener detached.
            if (_zk != null)
                _zk.OnCapture -= OnCapture;
            _zk = _controller.ZK;
            if (_zk != null)
                _zk.OnCapture += OnCapture;
            PluginContext.Log.Info($"[ZKControllerListener:Reconnect] Listener connected: {_zk != null}");
        }

        public override void Dispose()
        {
            if (_zk != null)
                _zk.OnCapture -= OnCapture;
            _zk = null;
            // Removes every handler, including the two services added in the constructor.
            EmployeeCardRolled = null;
            PluginContext.Log.Info("[ZKControllerListener] Disposed");
        }
    }
}
