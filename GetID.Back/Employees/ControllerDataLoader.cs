/*
 * Collects face records and card numbers from the Hikvision controllers known to the biometric API
 * server, and pushes faces to the access control system. For faces, controllers are listed and
 * each reachable one is searched by every active employee's card. The faces found are handed to a
 * background task, which posts only those whose owner has no face yet and reports each success
 * through the caller's callback. For cards, every reachable controller's user list is read page by
 * page and the employee numbers are joined. The API client is built once in the constructor and
 * shared by all methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.Biometric.DeviceClient;
using LormeDor.Biometric.External;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Newtonsoft.Json;
using System.Net;
using LormeDor.Biometric.DeviceClient.Models;
using Image = LormeDor.Biometric.DeviceClient.Models.Img;
using FaceHelper = LormeDor.Biometric.External.FaceHelper;

namespace LormeDor.iiko.Back.Plugins.Biometric.Employees
{
    public class ControllerDataLoader
    {
        private readonly ApiClient _apiClient;
        private readonly OrgUnit _orgUnit;

        public ControllerDataLoader(OrgUnit orgUnit)
        {
            // Server address, timeout and credentials are read from the settings singleton once,
            // when this loader is constructed.
            _apiClient = new ApiClient(SettingsLoader.Instance.ServerAddress,
                SettingsLoader.Instance.Timeout, SettingsLoader.Instance.Login, SettingsLoader.Instance.Pas);
            _orgUnit = orgUnit;
            NLogger.Log.Info("[ControllerDataLoader] Created");
        }

        /// <summary>
        /// Ищет лица на устройстве
        /// </summary>
        public void SendFacesFromAllControllersToAcs(Action<Employee, bool> action)
        {
            try
            {
                var controllers = _apiClient.GetControllers()
                    .Where(c => c.ControllerModel == ControllerModelEnum.Hikvision);

                // Outside a chain setup only controllers whose OrgUnit equals the org unit given
                // to the constructor are used; in a chain every Hikvision controller is processed.
                if (!Resto.Common.CompanySetup.IsChain)
                    controllers = controllers.Where(c => c.OrgUnit == _orgUnit.Id);

                // This query is deferred, so it is evaluated again against the current Employees
                // each time GetFacesFromController enumerates it, once per online controller.
                var employees = EmployeeDataLoader.Instance.Employees.Where(e => !e.IsDeleted);

                var facesFromController = new List<FaceModel>();

                foreach (var controller in controllers)
                {
                    // ConnectionProperties is turned into its string form and parsed as JSON to
                    // get the IP, web port, login and password.
                    var connection = JsonConvert.DeserializeObject<HikvisonControllerConnectionProperties>(Convert.ToString(controller.ConnectionProperties));
                    NLogger.Log.Info($"[ControllerDataLoader:SendFacesFromControllersToAcs] Trying to send faces to acs from controller {connection.Ip}:{connection.WebPort}");
                    var client = new Client(connection.Ip, connection.WebPort, connection.Login, connection.Pass);

                    // An unreachable controller is logged and skipped, and the remaining
                    // controllers are still processed.
                    var ping = client.PingScanner();

                    if (!ping)
                    {
                        NLogger.Log.Error($"[ControllerDataLoader:SendFacesFromControllersToAcs] Controller {connection.Ip}:{connection.WebPort} skipped because it is offline!");
                        continue;
                    }

                    facesFromController = GetFacesFromController(client, employees).ToList();

                    if (facesFromController.Count() == 0)
                        NLogger.Log.Warn($"[ControllerDataLoader:SendFacesFromControllersToAcs] There are no loaded faces from controller {connection.Ip}:{connection.WebPort}!");
                    else
                    {
                        // facesFromController is declared outside the loop and reassigned on each
                        // pass. Copying it and the controller id into locals gives each background
                        // task this pass's values, not those of a later pass.
                        var faces = facesFromController;
                        var id = controller.ControllerId;

                        // Posting runs in the background, so this method returns before faces are
                        // sent, and its try/catch does not cover that work.
                        Task.Run(() => SendFacesListToAcs(action, faces, id));
                    }
                }
            }
            catch (Exception ex)
            {
                NLogger.Log.Error($"[ControllerDataLoader:SendFacesFromControllersToAcs] Error {ex}");
            }
        }

        private void SendFacesListToAcs(Action<Employee, bool> action, IEnumerable<FaceModel> faces, Guid controllerId)
        {
            // UpdateAll runs before Faces is read, so the owner check below sees the data as it
            // stands after the update.
            EmployeeDataLoader.Instance.UpdateAll();

            var accessFaces = EmployeeDataLoader.Instance.Faces.Where(f => !f.IsDeleted);

            foreach (var face in faces)
            {
                // An employee who already has a non-deleted face is skipped, so a face is posted
                // only for owners without one.
                if (accessFaces.Any(ffa => ffa.Owner == face.Owner))
                    continue;
                try
                {
                    // A false result is logged and skipped. Exceptions are caught per face, so one
                    // failed post does not stop the rest of the list.
                    bool sent = _apiClient.TryPostFace(face, controllerId);
                    if (sent == false)
                    {
                        NLogger.Log.Error($"[HikvisionController:SendFacesFromControllerToAcs] Face of employee with Id {face.Owner} was not sent to acs!");
                        continue;
                    }
                    // The callback receives the employee whose Id matches the face owner, or null
                    // if none matches, together with true.
                    action.Invoke(EmployeeDataLoader.Instance.Employees.FirstOrDefault(e => e.Id == face.Owner), true);
                    NLogger.Log.Info($"[HikvisionController:SendFacesFromControllerToAcs] Face of employee with Id {face.Owner} was successfully sent to acs!");
                }
                catch (Exception ex)
                {
                    NLogger.Log.Error($"[HikvisionController:SendFacesFromControllerToAcs] Error on sending face to acs: {ex}");
                }
            }
        }

        private IEnumerable<FaceModel> GetFacesFromController(Client client, IEnumerable<Employee> employees)
        {
            List<FaceModel> faceModels = new List<FaceModel>();

            foreach (var employee in employees)
            {
                // Searches the face library "blackFD" with FDID "1" for the employee's card as
                // FPID, asking for up to 30 results from position 0. Only the first match is used
                // below.
                Image img = new Image()
                {
                    SearchResultPosition = 0,
                    MaxResults = 30,
                    FaceLibType = "blackFD",
                    FDID = "1",
                    FPID = employee.Card
                };
                var imgResult = client.GetImg(img);
                // An employee with no match on this controller adds nothing to the result.
                if (imgResult == null || imgResult.MatchList == null || imgResult.MatchList.Count == 0)
                    continue;
                NLogger.Log.Info("[ControllerDataLoader:GetFacesFromController] Found image for employee with card " + employee.Card);
                var imgBase64 = client.DownloadImg(imgResult.MatchList[0].FaceURL);
                // The downloaded image is encrypted with the employee's card as key and stored in
                // FaceImg. Face holds the model data of the first match.
                var faceImg = FaceHelper.HelperScaner.EncryptString(imgBase64, employee.Card);
                var faceModel = new FaceModel
                {
                    Face = imgResult.MatchList[0].ModelData,
                    Owner = employee.Id,
                    FaceImg = faceImg
                };
                faceModels.Add(faceModel);
            }
            NLogger.Log.Info($"[ControllerDataLoader:GetFacesFromController] Total collected faces from controller: {faceModels.Count()}");
            return faceModels;
        }

        public IEnumerable<string> GetEmployeesFromControllers()
        {
            var controllers = _apiClient.GetControllers()
                .Where(c => c.ControllerModel == ControllerModelEnum.Hikvision);
            if (!Resto.Common.CompanySetup.IsChain)
                controllers = controllers.Where(c => c.OrgUnit == _orgUnit.Id);
            // Cards from all controllers are appended in controller order. A card present on
            // several controllers appears once for each of them.
            IEnumerable<string> employeeCards = new List<string>();

            foreach (var controller in controllers)
            {
                var connection = JsonConvert.DeserializeObject<HikvisonControllerConnectionProperties>(Convert.ToString(controller.ConnectionProperties));

                var cardsFromController = GetEmployeeCardsFromController(connection);
                employeeCards = employeeCards.Concat(cardsFromController);
            }
            return employeeCards;
        }

        private IEnumerable<string> GetEmployeeCardsFromController(HikvisonControllerConnectionProperties connection)
        {
            var client = new Client(connection.Ip, connection.WebPort, connection.Login, connection.Pass);

            var ping = client.PingScanner();

            if (!ping)
            {
                NLogger.Log.Error($"[ControllerDataLoader:GetEmployeeCardsFromController] Controller {connection.Ip}:{connection.WebPort} is offline!");
                // An offline controller adds no cards, and the other controllers are still read.
                return Enumerable.Empty<string>();
            }

            ping = client.ConnectDevice();

            int maxResults = 30;
            int searchResultPosition = 0;
            int totalMatches = 0;
            var cardsFromController = new List<string>();

            // Будем собирать all from controller with employees по 30 штук пакетами пока не наберём полный комплект.
            do
            {
                // Each page request gets a new SearchID, and only SearchResultPosition moves
                // between pages.
                var searchEmp = new SearchEmp()
                {
                    UserInfoSearchCond = new UserInfoSearchCond()
                    {
                        SearchID = Guid.NewGuid().ToString(),
                        MaxResults = maxResults,
                        SearchResultPosition = searchResultPosition
                    }
                };
                var result = client.SearchEmployee(searchEmp);
                // The loop stops on a missing response, missing user info or zero matches. This
                // also ends it if the reported total is never reached.
                if (result == null || result.UserInfoSearch == null || result.UserInfoSearch.UserInfo == null || result.UserInfoSearch.NumOfMatches == 0)
                    break;

                // The position advances by the number of users actually returned. With a
                // TotalMatches of 75, pages return 30, 30 and 15, the position goes 0, 30, 60, 75,
                // and the loop stops once 75 cards have been collected.
                searchResultPosition += result.UserInfoSearch.NumOfMatches;
                totalMatches = result.UserInfoSearch.TotalMatches;

                var cards = result.UserInfoSearch.UserInfo.Select(r => r.EmployeeNo);
                NLogger.Log.Info($"[ControllerDataLoader:GetEmployeesFromController] Collected cards from controller: {cards.Count()}, searchPosition: {searchResultPosition}, totalMatches: {totalMatches}");
                // Concat followed by ToList builds a new list holding the earlier cards plus this
                // page's cards.
                cardsFromController = cardsFromController.Concat(cards).ToList();
            }
            while (cardsFromController.Count() < totalMatches);

            NLogger.Log.Info($"[ControllerDataLoader:GetEmployeesFromController] Total collected cards from controller: {cardsFromController.Count()}");
            return cardsFromController;
        }
    }
}
