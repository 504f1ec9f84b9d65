/*
 * Keeps a biometric face and card controller in step with the employee and face data held in the
 * biometric server's cache, in both directions. The constructor reads the device connection
 * settings from the controller's connection properties and starts a listener. TrySynchronize opens
 * a fresh device client and reads the device's card list once. It then runs fixed steps: set the
 * clock and attendance labels, delete removed employees and faces, push new ones to the device,
 * and send device-only employees and faces to the server API. That one card list is a snapshot
 * shared by the later steps, so it shows the device as it was before this run changed anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using LormeDor.Biometric.ApiClient;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.Biometric.DeviceClient;
using LormeDor.iiko.Front.Biometric.Cache;
using LormeDor.iiko.Front.Biometric.Extensions;
using LormeDor.iiko.Front.Biometric.Properties;
using LormeDor.iiko.Front.Biometric.Settings;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace LormeDor.iiko.Front.Biometric.Controllers
{
    /// <summary>
    /// Контроллер биометрии HIKVISION
    /// </summary>
    public class HikvisionController : BaseController
    {
        /// <summary>
        /// Gives the employee and face lists; each step asks for them again instead of keeping a
        /// copy.
        /// </summary>
        private readonly DataCacheProvider _cacheProvider;
        /// <summary>
        /// Supplies Ip, WebPort, Login and Pass, from which a new device client is built on every
        /// synchronization.
        /// </summary>
        private readonly HikvisonControllerConnectionProperties _controllerSettings;
        private readonly Controller _controller;

        public HikvisionController(Controller controller, DataCacheProvider cacheProvider)
        {
            _cacheProvider = cacheProvider;
            _controller = controller;
            // The connection properties are turned into a string and parsed as JSON into the
            // settings type.
            _controllerSettings = JsonConvert.DeserializeObject<HikvisonControllerConnectionProperties>(
                Convert.ToString(controller.ConnectionProperties));
            // The listener gets this controller, the device settings and the shared cache; it is
            // reconnected after each synchronization and disposed in Dispose.
            Listener = new HikvisionControllerListener(this, _controllerSettings, _cacheProvider.Cache);
            PluginContext.Log.Info("[HikvisionController] Created");
        }

        /// <inheritdoc />
        public override Controller GetController()
        {
            return _controller;
        }

        /// <inheritdoc />
        public override void TrySynchronize()
        {
            PluginContext.Log.Info($"[HikvisionController:TrySynchronize] Controller: {_controllerSettings.Ip}:{_controllerSettings.WebPort}, login: {_controllerSettings.Login}");
            // A new client is made for each run, so no device session is kept between
            // synchronizations.
            var client = new Client(_controllerSettings.Ip,
                _controllerSettings.WebPort,
                _controllerSettings.Login,
                _controllerSettings.Pass);
            
            var connected = client.ConnectDevice();
            // When the device does not connect, the exception is thrown before any step runs and
            // before the listener is reconnected.
            if (!connected)
            {
                throw new Exception("[HikvisionController:TrySynchronize] Failed to synchronize controller " + _controllerSettings.Ip + "! Controller is offline!");
            }

            // This is read outside the try block, so a WebException here goes up without
            // Listener.Reconnect. The result is the card snapshot used by the delete, push and
            // pull steps below.
            var cardsOnController = GetEmployeesFromController(client);
            try
            {
                // Deletions run before pushes, and the two pull steps run last. So a face deleted
                // from the device earlier in this run is not read back and sent to the server
                // again.
                client.SyncTime();
                client.SetTimeControlButtonSetting();
                SetCheckInConfig(client);
                RemoveDeletedEmployeesFromController(client, cardsOnController);
                RemoveDeletedFacesFromController(client);
                PushEmployeesFromAcsToController(client, cardsOnController);
                PushFacesFromAcsToController(client);
                SendEmployeeFromControllerToAcs(cardsOnController);
                SendFacesFromControllerToAcs(client, cardsOnController);
            }
            catch (WebException e)
            {
                PluginContext.Log.Info($"[HikvisionController:TrySynchronize] Error: {e}");
                Listener.Reconnect();
                throw e;
            }
            // Reached only when every step finished without an exception.
            Listener.Reconnect();
            PluginContext.Log.Info("[HikvisionController:TrySynchronize] Hikvision synchronization complete!");
        }

        /// <summary>
        /// Задает конфигурацию чекина на контроллере
        /// </summary>
        /// <param name="client">Client для доступа к контроллеру</param>
        private void SetCheckInConfig(Client client)
        {
            // Two attendance statuses are set on the device, check-in first and then check-out,
            // each with a label from the resources.
            var setCheckInRequestCheckIn = new LormeDor.Biometric.DeviceClient.Models.SetAttendanceStatus()
            {
                Attendance = new LormeDor.Biometric.DeviceClient.Models.Attendance()
                {
                    Enable = true,
                    AttendanceStatus = "checkIn",
                    Label = Resources.AttendanceOpenWithScanner
                }
            };

            // The result is only written to the log; a failed setting does not stop the
            // synchronization.
            var result = client.SetCheckInConfiguration(setCheckInRequestCheckIn);
            PluginContext.Log.Info($"[HikvisionController:SetCheckInConfig] Set checkIn operation status: {result}, body {JsonConvert.SerializeObject(setCheckInRequestCheckIn)}");

            var setCheckInRequestCheckOut = new LormeDor.Biometric.DeviceClient.Models.SetAttendanceStatus()
            {
                Attendance = new LormeDor.Biometric.DeviceClient.Models.Attendance()
                {
                    Enable = true,
                    AttendanceStatus = "checkOut",
                    Label = Resources.CloseBtnTitle
                }
            };

            result = client.SetCheckInConfiguration(setCheckInRequestCheckOut);
            PluginContext.Log.Info($"[HikvisionController:SetCheckInConfig] Set checkOut operation status: {result}, body {JsonConvert.SerializeObject(setCheckInRequestCheckOut)}");
        }

        /// <summary>
        /// Заносит новых сотрудников в контроллер
        /// </summary>
        /// <param name="client">Client для доступа к контроллеру</param>
        /// <param name="cardsOnController">Карточки, уже существующие на контроллере</param>
        private void PushEmployeesFromAcsToController(Client client, IEnumerable<string> cardsOnController)
        {
            // Deferred query over non-deleted employees; it is evaluated again at each Count and
            // at the foreach.
            var employees = _cacheProvider.GetEmployees().Where(e => !e.IsDeleted);
            // Users of the front application give each employee's display name and roles, matched
            // by card number.
            var users = PluginContext.Operations.GetUsers();
            PluginContext.Log.Info($"[HikvisionController:PushEmployeesFromAcsToController] Employees count is {employees.Count()}!");
            // Cards already on the device are dropped. For example, cache cards A, B and C with
            // device card A leave B and C to push. If the device list is null or empty, every
            // active employee is pushed.
            if (cardsOnController != null && cardsOnController.Count() != 0)
                employees = employees.Where(e => !cardsOnController.Any(c => c == e.Card));
            if (employees == null || employees.Count() == 0)
            {
                PluginContext.Log.Info("[HikvisionController:PushEmployeesFromAcsToController] Not found any employee to send to controller!");
                return;
            }

            var employeesSent = 0;
            foreach (var employee in employees)
            {
                // The first front user with the same card is taken; employees without one are
                // skipped with a warning.
                var user = users.FirstOrDefault(x => x.Card == employee.Card);
                if (user == null)
                {
                    PluginContext.Log.Warn($"[HikvisionController:PushEmployeesFromAcsToController] Employee with card {employee.Card} from org with id {employee.Org} not found on iikoFront!");
                    continue;
                }

                var userRoles = user.GetUserRoles();
                if (userRoles == null)
                {
                    PluginContext.Log.Warn($"[HikvisionController:PushEmployeesFromAcsToController] Failed to get roles for employee with card {employee.Card} from org with id {employee.Org} !");
                    continue;
                }

                // Local UI right on the device is granted only when the user has a role named
                // exactly "ACS".
                var localUiRight = userRoles.Any(r=>r.Name == "ACS");
                // The device employee number is set to the card number. Later steps depend on this
                // link: face lookups by FPID, the deletion list and the card record all use the
                // card.
                var empl = new LormeDor.Biometric.DeviceClient.Models.EmployeeJson()
                {
                    UserInfo = new LormeDor.Biometric.DeviceClient.Models.UserInfo()
                    {
                        EmployeeNo = employee.Card,
                        Name = user.Name,
                        UserType = "normal",
                        Gender = "unknown",
                        LocalUIRight = localUiRight,
                        MaxOpenDoorTime = 0,
                        Valid = new LormeDor.Biometric.DeviceClient.Models.Valid()
                        {
                            Enable = true,
                            BeginTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                            EndTime = new DateTime(2037, 12, 31, 23, 59, 59),
                            TimeType = "local"
                        },
                        DoorRight = "1",
                        RightPlan = new[]
                        {
                            new LormeDor.Biometric.DeviceClient.Models.RightPlan()
                            {
                                // The employee is given door 1 only, under plan template "1".
                                DoorNo = 1,
                                PlanTemplateNo = "1"
                            }
                        },
                        UserVerifyMode = ""
                    }
                };

                var status = client.PostEmployee(empl);
                // Any status but OK counts as failure, and no card record is posted for that
                // employee.
                if (status != HttpStatusCode.OK)
                {
                    PluginContext.Log.Error($"[HikvisionController:PushEmployeesFromAcsToController] Failed post employee with card {employee.Card} from org with id {employee.Org} to controller {_controllerSettings.Ip}! Error code: {status}");
                    continue;
                }
                PluginContext.Log.Info($"[HikvisionController:PushEmployeesFromAcsToController] Employee with card {employee.Card} from org with id {employee.Org} was successfully sent to controller {_controllerSettings.Ip}");


                // The card record points to the employee number just created, so it is sent only
                // after the employee post succeeded.
                var postCard = new LormeDor.Biometric.DeviceClient.Models.PostCard()
                {
                    CardInfo = new LormeDor.Biometric.DeviceClient.Models.CardInfo()
                    {
                        CardNo = employee.Card,
                        EmployeeNo = employee.Card,
                        CardType = "normalCard"
                    }
                };
                var sendCardResult = client.SendEmployeeCard(postCard);
                if (!sendCardResult)
                {
                    PluginContext.Log.Error($"[HikvisionController:PushEmployeesFromAcsToController] Failed send employee card {employee.Card} to controller! Error code: {status}");
                    continue;
                }
                // Counted only when both the employee post and the card post succeed.
                employeesSent++;
            }

            PluginContext.Log.Info($"[HikvisionController:PushEmployeesFromAcsToController] {employeesSent} employees successfully sent to controller {_controllerSettings.Ip}");
        }

        /// <summary>
        /// Заносит новые лица на контроллер
        /// </summary>
        /// <param name="client">Client для доступа к контроллеру</param>
        private void PushFacesFromAcsToController(Client client)
        {
            // Active faces are matched to active employees by owner Id. Faces whose owner is
            // deleted or missing are skipped without a log entry.
            var faces = _cacheProvider.GetFaces().Where(f => !f.IsDeleted);
            var employees = _cacheProvider.GetEmployees().Where(e => !e.IsDeleted);
            var facesSent = 0;
            foreach (var face in faces)
            {
                var employee = employees.FirstOrDefault(e => e.Id == face.Owner);
                if (employee == null)
                {
                    continue;
                }
                // One device query is made per face, keyed by the owner's card.
                var facesOnController = client.GetImg(new LormeDor.Biometric.DeviceClient.Models.Img
                {
                    SearchResultPosition = 0,
                    MaxResults = 1500,
                    FaceLibType = "blackFD",
                    FDID = "1",
                    FPID = employee.Card
                });

                // Any non-null match list counts as the device already having a face for that
                // card, so nothing is sent.
                if (facesOnController.MatchList != null)
                {
                    continue;
                }
                try
                {
                    // The cached image is decrypted with the card number as the key, the same key
                    // GetFacesFromController uses to encrypt downloaded images.
                    var base64 = LormeDor.Biometric.External.FaceHelper.HelperScaner.DecryptString(face.FaceImg, employee.Card);
                    var preInfo = new LormeDor.Biometric.DeviceClient.Models.PutFace() { FaceLibType = "blackFD", FDID = "1", FPID = employee.Card };
                    var preInfoString = JsonConvert.SerializeObject(preInfo);
                    // The response is not inspected here; the face is counted as sent whenever no
                    // WebException is thrown.
                    var response = client.SendEmployeeFace(base64, preInfoString);
                    PluginContext.Log.Info($"[HikvisionController:PushFacesFromAcsToController] Face of employee with card {employee.Card} from org with id {employee.Org} was successfully sent to controller {_controllerSettings.Ip}");
                    facesSent++;
                }
                catch (WebException e)
                {
                    PluginContext.Log.Info($"[HikvisionController:PushFacesFromAcsToController] Failed to sent face of empoloyee with card: {employee.Card} from org with id {employee.Org}. Error: {e}");
                    continue;
                }
            }
            PluginContext.Log.Info($"[HikvisionController:PushFacesFromAcsToController] {facesSent} faces successfully sent to controller {_controllerSettings.Ip}");
        }

        /// <summary>
        /// Удаляет удаленных сотрудников с контроллера
        /// </summary>
        /// <param name="client">Client для доступа к контроллеру</param>
        /// <param name="cardsOnController">Карточки, уже существующие на контроллере</param>
        private void RemoveDeletedEmployeesFromController(Client client, IEnumerable<string> cardsOnController)
        {
            // Active employees are used to keep any card that is still in use by a non-deleted
            // employee.
            var employees = _cacheProvider.GetEmployees().Where(e => !e.IsDeleted);
            var deletedEmployees = _cacheProvider.GetEmployees().Where(e => e.IsDeleted);
            if (cardsOnController != null && cardsOnController.Count() != 0)
                deletedEmployees = deletedEmployees.Where(e => !employees.Any(emp => emp.Card == e.Card) && cardsOnController.Any(c => c == e.Card));

            if (deletedEmployees == null || deletedEmployees.Count() == 0)
            {
                PluginContext.Log.Info($"[HikvisionController:RemoveDeletedEmployeesFromController] Controller {_controllerSettings.Ip} doesn`t have any employees to delete!");
                return;
            }
            
            // All cards go in one batch request, identified by employee number, which equals the
            // card.
            var employeeNoList = deletedEmployees.Select(e => new LormeDor.Biometric.DeviceClient.Models.EmployeeNoList { EmployeeNo = e.Card }).ToArray();
            var deleteEmp = new LormeDor.Biometric.DeviceClient.Models.DeleteEmp()
            {
                UserInfoDelCond = new LormeDor.Biometric.DeviceClient.Models.UserInfoDelCond()
                {
                    EmployeeNoList = employeeNoList
                }
            };
            // The reply is not checked; the log line that follows reports only that the request
            // was made.
            client.DeleteEmployee(deleteEmp);
            PluginContext.Log.Info($"[HikvisionController:RemoveDeletedEmployeesFromController] The request to remove {deletedEmployees.Count()} deleted employees from controller {_controllerSettings.Ip} was successfully executed ");
        }

        /// <summary>
        /// Удаляет удаленные лица с контроллера
        /// </summary>
        /// <param name="client">Client для доступа к контроллеру</param>
        private void RemoveDeletedFacesFromController(Client client)
        {
            // This includes deleted employees, so faces whose owner is flagged deleted can still
            // be found on the device and matched to a card.
            var employees = _cacheProvider.GetEmployees();
            if (employees == null || employees.Count() == 0)
            {
                PluginContext.Log.Info($"[HikvisionController:RemoveDeletedFacesFromController] Controller {_controllerSettings.Ip} doesn`t have any employees to delete!");
                return;
            }
            // One device query is made per cached employee, and a matched image is downloaded and
            // encrypted for each.
            var facesFromController = GetFacesFromController(client, employees);
            // A cached face is deleted from the device when it is flagged deleted and the device
            // holds a face with the same owner and the same model data.
            var deletedFaces = _cacheProvider.GetFaces().Where(f => f.IsDeleted && facesFromController.Any(ffc => ffc.Owner == f.Owner && ffc.Face == f.Face));

            if (deletedFaces == null || deletedFaces.Count() == 0)
            {
                PluginContext.Log.Info($"[HikvisionController:RemoveDeletedFacesFromController] Controller {_controllerSettings.Ip} doesn`t have any faces to delete!");
                return;
            }
            var preInfo = new LormeDor.Biometric.DeviceClient.Models.DelFaceRecord()
            {
                FPID = deletedFaces.Select(f => new LormeDor.Biometric.DeviceClient.Models.FaceToDelete()
                {
                    Value = employees.FirstOrDefault(e => e.Id == f.Owner).Card
                }).ToList()
            };
            try
            {
                client.DeleteFace(preInfo);
            }
            catch (HttpRequestException e)
            {
                PluginContext.Log.Error($"[HikvisionController:RemoveDeletedFacesFromController] Error: {e}");
                return;
            }
            PluginContext.Log.Info(
                $"[HikvisionController:RemoveDeletedFacesFromController] The request to remove {deletedFaces.Count()} deleted faces from controller {_controllerSettings.Ip} was successfully executed");
        }

        /// <summary>
        /// Загрузка сотрудника с контроллера на аську
        /// </summary>
        /// <param name="cardsOnController">Карточки, уже существующие на контроллере</param>
        private void SendEmployeeFromControllerToAcs(IEnumerable<string> cardsOnController)
        {
            // All employees are read, deleted ones included, so a card known to the cache in any
            // state is never sent to the server again.
            var employeesAcs = _cacheProvider.GetEmployees();
            var users = PluginContext.Operations.GetUsers();

            // A new server API client is built from the global plugin settings on each call.
            var apiClient = new ApiClient(new Uri(SettingsLoader.Instance.Settings.ServerAddress),
                SettingsLoader.Instance.Settings.Timeout,
                SettingsLoader.Instance.Settings.Login,
                SettingsLoader.Instance.Settings.Pas);
            // The organization is chosen by matching its ExtId to the configured GuidOrg value.
            var org = apiClient.GetOrganization().FirstOrDefault(o=>o.ExtId == SettingsLoader.Instance.Settings.GuidOrg);
            var orgUnits =apiClient.GetOrgUnit();
            var zones = apiClient.GetZone();
            // This plain Exception is not a WebException, so TrySynchronize rethrows it without
            // reconnecting the listener.
            if (org == null || orgUnits == null || zones == null)
            {
                throw new Exception("Failed to get organization or orgUnits or zones from biometric server!");
            }

            var employeesSent = 0;
            // This is the snapshot taken before this run's pushes, so employees pushed to the
            // device in this run are not in the list.
            foreach (var card in cardsOnController)
            {
                if (employeesAcs.Any(e => e.Card == card))
                {
                    continue;
                }

                // Cards with no front user of the same card are skipped, because the user's Id
                // becomes the employee's ExtId.
                var user = users.FirstOrDefault(u => u.Card == card);
                if (user == null)
                {
                    continue;
                }

                // A new employee gets every org unit and every zone returned by the server. Its
                // default unit is the host restaurant's department.
                var empl = new Employee
                {
                    Card = card,
                    ExtId = user.Id,
                    DefaultUnitId = PluginContext.Operations.GetHostRestaurant().DepartmentId,
                    IsDeleted = false,
                    Org = org.Id,
                    AllowedUnits = orgUnits.Select(u=>u.Id).ToList(),
                    AllowedZones = zones.Select(u=>u.Id).ToList(),
                };

                // A failed post is logged with the whole employee JSON and the loop goes on to the
                // next card.
                var sended = apiClient.TryPostEmployee(empl);
                if (!sended)
                {
                    PluginContext.Log.Error("[HikvisionController:SendEmployeeFromControllerToAcs] Failed to sent employee with card " + empl.Card + " from controller to acs! employee = " + JsonConvert.SerializeObject(empl));
                    continue;
                }

                PluginContext.Log.Info("[HikvisionController:SendEmployeeFromControllerToAcs] Employee with card " + empl.Card + " was sent from controller to acs");
                employeesSent++;
            }
            PluginContext.Log.Info($"[HikvisionController:SendEmployeeFromControllerToAcs] {employeesSent} employees was successfully sent from controller to acs");
        }

        /// <summary>
        /// Загрузка лиц с контроллера на аську
        /// </summary>
        /// <param name="client">Client для доступа к контроллеру</param>
        /// <param name="cardsOnController">Карточки, уже существующие на контроллере</param>
        private void SendFacesFromControllerToAcs(Client client, IEnumerable<string> cardsOnController)
        {
            // Only active employees are looked up on the device.
            var employees = _cacheProvider.GetEmployees().Where(e => !e.IsDeleted);
            if (employees == null || employees.Count() == 0)
            {
                PluginContext.Log.Info("[HikvisionController:SendFacesFromControllerToAcs] Controller " + _controllerSettings.Ip + " doesn`t have any employees from acs to sync faces from controller to acs!");
                return;
            }

            // Narrows the lookup to cards found on the device, which saves device queries. If the
            // snapshot is null or empty, every active employee is queried.
            if (cardsOnController != null && cardsOnController.Count() != 0)
                employees = employees.Where(e => cardsOnController.Any(c => c == e.Card));

            var faces = _cacheProvider.GetFaces();
            // This reads the device after this run's deletions, so faces removed earlier in the
            // run do not come back here.
            var faceModels = GetFacesFromController(client, employees);
            // A device face is kept when no non-deleted cached face has the same owner and model
            // data. This covers faces missing from the cache and faces whose cached copy is
            // flagged deleted.
            var filteredFaces = faceModels.Where(foc => !faces.Any(f => f.Owner == foc.Owner && foc.Face == f.Face && !f.IsDeleted));
            var apiClient = new ApiClient(new Uri(SettingsLoader.Instance.Settings.ServerAddress),
                SettingsLoader.Instance.Settings.Timeout,
                SettingsLoader.Instance.Settings.Login,
                SettingsLoader.Instance.Settings.Pas);
            if (filteredFaces == null || filteredFaces.Count() == 0)
            {
                PluginContext.Log.Info($"[HikvisionController:SendFacesFromControllerToAcs] Controller {_controllerSettings.Ip} doesn`t have any faces to send to acs!");
                return;
            }

            var facesSent = 0;
            foreach (var face in filteredFaces)
            {
                try
                {
                    // Each face is posted together with this controller's ControllerId. A false
                    // result or a WebException skips only that face.
                    var success = apiClient.TryPostFace(face, _controller.ControllerId);
                    if (!success)
                    {
                        PluginContext.Log.Error($"[HikvisionController:SendFacesFromControllerToAcs] Face of employee with Id {face.Owner} was not sent to acs!");
                        continue;
                    }
                    PluginContext.Log.Info($"[HikvisionController:SendFacesFromControllerToAcs] Face of employee with Id {face.Owner} was successfully sent to acs!");
                    facesSent++;
                }
                catch (WebException e)
                {
                    PluginContext.Log.Error($"[HikvisionController:SendFacesFromControllerToAcs] Error {e}");
                    continue;
                }
            }
            PluginContext.Log.Info($"[HikvisionController:SendFacesFromControllerToAcs] {facesSent} faces from controller {_controllerSettings.Ip} was sent to acs!");
        }

        /// <summary>
        /// Получает карточки с контроллера
        /// </summary>
        /// <param name="client">Client для доступа к контроллеру</param>
        /// <returns>Список карточек</returns>
        private IEnumerable<string> GetEmployeesFromController(Client client)
        {
            // Page size for the employee search. The device reports how many results each page
            // holds and the total.
            var maxResults = 30;
            var searchResultPosition = 0;
            var totalMatches = 0;
            // Pages are joined by deferred Concat over their Select results, so each Count walks
            // all pages collected so far.
            IEnumerable<string> cardsFromController = new List<string>();
            do
            {
                var request = new LormeDor.Biometric.DeviceClient.Models.SearchEmp()
                {
                    UserInfoSearchCond = new LormeDor.Biometric.DeviceClient.Models.UserInfoSearchCond()
                    {
                        SearchID = Guid.NewGuid().ToString(),
                        MaxResults = maxResults,
                        SearchResultPosition = searchResultPosition
                    }
                };

                var response = client.SearchEmployee(request);
                // A missing reply, a missing user list or a page with zero matches ends paging
                // early, keeping whatever was collected so far.
                if (response == null || response.UserInfoSearch == null || response.UserInfoSearch.UserInfo == null || response.UserInfoSearch.NumOfMatches == 0)
                {
                    break;
                }

                // The offset moves by the matches actually returned. For example, 65 users give
                // pages of 30, 30 and 5, at offsets 0, 30 and 60, and the loop stops once 65 cards
                // are collected.
                searchResultPosition += response.UserInfoSearch.NumOfMatches;
                totalMatches = response.UserInfoSearch.TotalMatches;
                var cards = response.UserInfoSearch.UserInfo.Select(r => r.EmployeeNo);
                PluginContext.Log.Info($"[HikvisionController:GetEmployeesFromController] Collected cards from controller: {cards.Count()}, searchPosition: {searchResultPosition}, totalMatches: {totalMatches}");
                cardsFromController = cardsFromController.Concat(cards);
                // Waits half a second between page requests.
                System.Threading.Thread.Sleep(500);
            } while (cardsFromController.Count() < totalMatches);

            PluginContext.Log.Info($"[HikvisionController:GetEmployeesFromController] Total collected cards from controller: {cardsFromController.Count()}");
            return cardsFromController;
        }

        /// <summary>
        /// Получает лица с контроллера
        /// </summary>
        /// <param name="client">Client для доступа к контроллеру</param>
        /// <param name="employees">Сотрудники для которых нужно получить лица</param>
        /// <returns>Список лиц</returns>
        private IEnumerable<FaceModel> GetFacesFromController(Client client, IEnumerable<Employee> employees)
        {
            var faceModels = new List<FaceModel>();
            foreach (var employee in employees)
            {
                var preInfo = new LormeDor.Biometric.DeviceClient.Models.Img
                {
                    SearchResultPosition = 0,
                    MaxResults = 30,
                    FaceLibType = "blackFD",
                    FDID = "1",
                    FPID = employee.Card
                };

                // The query asks for up to 30 matches, but only the first match is used for each
                // employee.
                var faceResponse = client.GetImg(preInfo);
                if (faceResponse == null || faceResponse.MatchList == null || faceResponse.MatchList.Count == 0)
                {
                    // Employees with no face on the device add nothing, so the result may be
                    // shorter than the employee list.
                    continue;
                }

                PluginContext.Log.Info("[HikvisionController:GetFacesFromController] Found image for employee with card " + employee.Card);
                // The image at the first match's URL is downloaded and encrypted with the card
                // number as the key, the form in which face images are stored in the cache.
                var faceImageOnController = client.DownloadImg(faceResponse.MatchList[0].FaceURL);
                var faceImageOnControllerBase64Encrypted = LormeDor.Biometric.External.FaceHelper.HelperScaner.EncryptString(faceImageOnController, employee.Card);
                var face = new FaceModel()
                {
                    Face = faceResponse.MatchList[0].ModelData,
                    Owner = employee.Id,
                    FaceImg = faceImageOnControllerBase64Encrypted
                };

                faceModels.Add(face);
            }
            PluginContext.Log.Info($"[HikvisionController:GetFacesFromController] Total collected faces from controller: {faceModels.Count()}");
            return faceModels;
        }

        public override void Dispose()
        {
            // Only the listener is disposed here, because device and API clients are locals
            // created inside each call.
            Listener?.Dispose();

            PluginContext.Log.Info("[HikvisionController] Disposed");
        }
    }
}
