/*
 * Builds the list of biometric controllers the plugin drives, then passes synchronization and
 * disposal on to each of them. The constructor reads the server address, credentials and
 * organization GUID from SettingsLoader. It asks the biometric API for organizations, org units
 * and controllers, and narrows the controllers to the org unit of the matching organization. Local
 * plugin flags then choose either one USB ZKController or the Hikvision controllers whose IP
 * equals the configured scanner IP. TrySynchronize and Dispose walk the resulting Controllers list
 * in order.
 */
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Front.Biometric.Cache;
using LormeDor.iiko.Front.Biometric.Controllers;
using LormeDor.iiko.Front.Biometric.Settings;
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Controller = LormeDor.Biometric.ApiClient.Models.Controller;

namespace LormeDor.iiko.Front.Biometric.Services
{
    public class ControllerManagementService : IDisposable
    {
        private IEnumerable<Controller> _controllers;

        private OrgUnit _orgUnit;

        public List<BaseController> Controllers { get; set; }

        public ControllerManagementService(DataCacheProvider cacheProvider)
        {
            Controllers = new List<BaseController>();

            var client = new ApiClient(new Uri(SettingsLoader.Instance.Settings.ServerAddress), SettingsLoader.Instance.Settings.Timeout, SettingsLoader.Instance.Settings.Login, SettingsLoader.Instance.Settings.Pas);
            // If no organization's ExtId equals GuidOrg, the id falls back to 0, so the org-unit
            // lookup below takes the first unit whose Org is 0, if there is one.
            int organizationId = client.GetOrganization().FirstOrDefault(o => o.ExtId == SettingsLoader.Instance.Settings.GuidOrg)?.Id ?? 0;
            _orgUnit = client.GetOrgUnit().FirstOrDefault(o => o.Org == organizationId);
            // Where is deferred, so this filter runs only when _controllers is enumerated; if no
            // org unit was found, _orgUnit?.Id is null.
            _controllers = client.GetControllers().Where(c => c.OrgUnit == _orgUnit?.Id);

            // The USB flags are checked first: if any of them is set, the network controllers
            // fetched above are not used.
            if (Properties.Settings.Default.FingerMain || 
                Properties.Settings.Default.TimeControl || 
                Properties.Settings.Default.MultiControl)
            {
                var simpleController = new ZKController(SettingsLoader.Instance.Settings, cacheProvider);
                Controllers.Add(simpleController);
                Resto.Front.Api.PluginContext.Log.Info("[ControllerManagementService] USB controller configured");
            }
            else if (Properties.Settings.Default.FaceScannerMain ||
                     Properties.Settings.Default.FaceScannerTimeControl)
            {
                // Only controllers of this Hikvision model are kept before matching by IP.
                _controllers = _controllers.Where(c => c.ControllerModel == ControllerModelEnum.Hikvision_DS_K1T671);

                foreach (var controller in _controllers)
                {
                    // ConnectionProperties is converted to a string and parsed again as JSON to
                    // read the controller's IP.
                    HikvisonControllerConnectionProperties conn = JsonConvert.DeserializeObject<HikvisonControllerConnectionProperties>(Convert.ToString(controller.ConnectionProperties));

                    // Each controller whose IP matches is added, so two controllers with the same
                    // IP both end up in the list.
                    if (conn.Ip == Properties.Settings.Default.ScannerIp) 
                    {
                        Controllers.Add(new HikvisionController(controller, cacheProvider));
                        Resto.Front.Api.PluginContext.Log.Info("[ControllerManagementService] Network controller with ip " + conn.Ip + " configured");
                    }
                }
            }
            else
            {
                throw new Exception("Controller type not specified in plugin configuration!");
            }

            // An empty list is only logged; the service is still created, and a later
            // TrySynchronize call throws.
            if (Controllers.Count() == 0)
            {
                PluginContext.Log.Error("[ControllerManagementService] Not found any configured controller!");

                return;
            }

            Resto.Front.Api.PluginContext.Log.Info("[ControllerManagementService] Configured");
        }

        public void TrySynchronize()
        {
            // Precondition: at least one controller must have been built by the constructor.
            if (Controllers == null || Controllers.Count() == 0)
            {
                throw new Exception("Not found any created controller!");
            }

            foreach (var controller in Controllers)
            {
                controller.TrySynchronize();
            }
        }

        public void Dispose()
        {
            // Each controller is disposed in list order.
            foreach (var controller in Controllers)
            {
                controller.Dispose();
            }

            Resto.Front.Api.PluginContext.Log.Info("[ControllerManagementService] Disposed");
        }
    }
}
