/*
 * Registers a user on the biometric access system and removes them from it. Registration makes
 * sure the user has a card number, pushes a user record and a card to every controller of one
 * model through a per-device client, then creates the employee on the biometric server unless a
 * live employee with that card is already cached. Deletion removes the user from the same
 * controllers, deletes one face record on the server, refreshes the cache, and deletes the server
 * employee only when none of its biometrics remain. The card slip is the shared key on devices and
 * on the server, and EmployeeDataLoader.Instance is the cache both flows read and refresh.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using LormeDor.Biometric.DeviceClient;
using LormeDor.Biometric.DeviceClient.Models;
using LormeDor.iiko.Back.Plugins.Biometric.Helpers;
using Newtonsoft.Json;
using Resto.Data;
using Resto.Framework.Data;
using Controller = LormeDor.Biometric.ApiClient.Models.Controller;
using ControllerModelEnum = LormeDor.Biometric.ApiClient.Models.ControllerModelEnum;
using Employee = LormeDor.Biometric.ApiClient.Models.Employee;
using FaceModel = LormeDor.Biometric.ApiClient.Models.FaceModel;
using FingerprintModel = LormeDor.Biometric.ApiClient.Models.FingerprintModel;
using HikvisonControllerConnectionProperties = LormeDor.Biometric.ApiClient.Models.HikvisonControllerConnectionProperties;
using OrgUnit = LormeDor.Biometric.ApiClient.Models.OrgUnit;
using Properties = LormeDor.iiko.Back.Plugins.Biometric.Properties;
using Zone = LormeDor.Biometric.ApiClient.Models.Zone;

namespace LormeDor.iiko.Back.Plugins.Biometric.Employees
{
	/// <summary>
	/// Сервис регистрации сотрудника в ACS с биометрией.
	/// </summary>
	public class EmployeeRegistrationService : IDisposable
	{
		/// <summary>
		/// Written into the Org field of every employee posted to the server; set only by the
		/// constructor.
		/// </summary>
		private int _organizationId;

		/// <summary>
		/// Server client used for the controller list, org units, zones and employee and face
		/// operations; Dispose does not dispose it.
		/// </summary>
		private readonly LormeDor.Biometric.ApiClient.ApiClient _apiClient;

		public EmployeeRegistrationService(LormeDor.Biometric.ApiClient.ApiClient apiClient, int organizationId)
		{
			_apiClient = apiClient;
			_organizationId = organizationId;
			NLogger.Log.Info($"[EmployeeRegistrationService] Created with organizationId {organizationId}");
		}

		/// <summary>
		/// markUserAsCreated runs once per controller that accepted the user, so it may run zero or
		/// several times; a failed server post throws after the controllers were already updated.
		/// </summary>
		public void RegisterEmployeeWithFace(Action markUserAsCreated, User user)
		{
			// The card slip is the employee key on controllers and on the server, so a user with
			// no card or an empty slip gets a new number first.
			if (user.AuthCard == null || String.IsNullOrEmpty(user.AuthCard.Slip))
			{
				Helper.NewCardNumber(user);
				// The user is read again by Id so that AuthCard carries the number assigned by
				// Helper.NewCardNumber.
				user = EntityManager.INSTANCE.GetAll<User>().FirstOrDefault(u => u.Id == user.Id);
			}

			// Only controllers whose model is DS_K1T804Series are targeted; the query is lazy and
			// is enumerated by the loop below.
			var onlineControllers = _apiClient.GetControllers().Where(c => c.ControllerModel == ControllerModelEnum.DS_K1T804Series);

			foreach (var onlineController in onlineControllers)
			{
				// A controller that is offline or rejects the user is logged and skipped, and the
				// loop goes on to the next one.
				var isSentOnController = SendEmployeeToOnlineControllers(onlineController, user);

				if (!isSentOnController)
				{
					NLogger.Log.Error($"[EmployeeRegistrationService:RegisterEmployeeWithFace] Failed to sent employee with card {user.AuthCard.Slip} to controller");
					continue;
				}

				BiometricPlugin.NotificationService.Notify($"{user.NameLocal} {Properties.Resources.EmployeeInScaner}");
				markUserAsCreated?.Invoke();
			}

			// Looks for a non-deleted employee with the same card in the cached server data; if
			// one exists, nothing is posted to the server.
			var employeeToCompare = EmployeeDataLoader.Instance.Employees.FirstOrDefault(e => !e.IsDeleted && e.Card == user.AuthCard.Slip);

			if (employeeToCompare == null)
			{
				var unitsOnServer = _apiClient.GetOrgUnit();
				var zonesOnServer = _apiClient.GetZone();

				// Users with departments get the server units whose ExtKey matches one of their
				// department Ids; with departments A and B, only units keyed A or B stay. Users
				// without departments get only the unit keyed by the server guid.
				if (user.AssignedToDepartments != null && user.AssignedToDepartments.Count() != 0)
					unitsOnServer = unitsOnServer
						.Where(u => user.AssignedToDepartments.Any(d => d.Id == u.ExtKey))
						.ToList();
				else
					unitsOnServer = unitsOnServer
						.Where(u => u.ExtKey == Guid.Parse(Helper.GetServerGuid()))
						.ToList();

				// DefaultUnitId stays Guid.Empty when the user has no preferred department.
				var department = Guid.Empty;
				if (user.PreferredDepartment != null && user.PreferredDepartment.Id != Guid.Empty)
					department = user.PreferredDepartment.Id;

				// ExtId links the server employee back to the user; AllowedZones takes every zone
				// on the server, unfiltered.
				var employeeToSend = new Employee
				{
					Card = user.AuthCard.Slip,
					ExtId = user.Id,
					DefaultUnitId = department,
					IsDeleted = false,
					Org = _organizationId,
					AllowedUnits = unitsOnServer.Select(u => u.Id).ToList(),
					AllowedZones = zonesOnServer.Select(u => u.Id).ToList()
				};

				var isSent = _apiClient.TryPostEmployee(employeeToSend);

				// Throwing here skips the cache refresh below.
				if (!isSent)
				{
					throw new Exception(
						$"Failed to sent employee with card {employeeToSend.Card} from controller to acs! Employee: {JsonConvert.SerializeObject(employeeToSend)}");
				}

				NLogger.Log.Info($"[EmployeeRegistrationService:RegisterEmployeeWithFace] Employee with card {employeeToSend.Card} was sent from controller to acs");
			}

			// Reloads the cache so later lookups, including deletion, see the new employee.
			EmployeeDataLoader.Instance.UpdateAll();
		}

		/// <summary>
		/// Returns true only when the device connects, the user post returns 200 OK and the card
		/// post succeeds.
		/// </summary>
		private bool SendEmployeeToOnlineControllers(Controller controller, User user)
		{
			// ConnectionProperties is turned into a string and parsed as JSON to get address, web
			// port and credentials.
			var connectionProperties = JsonConvert.DeserializeObject<HikvisonControllerConnectionProperties>(Convert.ToString(controller.ConnectionProperties));


			// A new device client is built for every call; no connection is kept between calls.
			var client = new Client(connectionProperties.Ip, connectionProperties.WebPort, connectionProperties.Login, connectionProperties.Pass);

			var isConnected = client.ConnectDevice();

			if (!isConnected)
			{
				NLogger.Log.Warn($"[EmployeeRegistrationService:SendEmployeeToOnlineControllers] Controller {connectionProperties.Ip}:{connectionProperties.WebPort} is skipped because it is offline!");
				return false;
			}

			// Users holding a role with code "ACS" get LocalUIRight on the device.
			var isAdmin = user.Roles.Any(r => r.Code == "ACS");
			// EmployeeNo is the card slip; validity starts at the current local time in
			// yyyy-MM-ddTHH:mm:ss form.
			var employee = new EmployeeJson
			{
				UserInfo = new UserInfo
				{
					EmployeeNo = user.AuthCard.Slip,
					Name = user.NameLocal,
					UserType = "normal",
					Gender = "unknown",
					LocalUIRight = isAdmin,
					MaxOpenDoorTime = 0,
					Valid = new Valid
					{
						Enable = true,
						BeginTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
						EndTime = new DateTime(2037, 12, 31,23,59,59),
						TimeType = "local"
					},
					DoorRight = "1",
					RightPlan = new[]
					{
						new RightPlan
						{
							// Grants door 1 under plan template "1".
							DoorNo = 1,
							PlanTemplateNo = "1"
						}
					},
					UserVerifyMode = ""
				}
			};

			var response = client.PostEmployee(employee);

			// Any status other than 200 counts as a failure and skips the card post.
			if (response != HttpStatusCode.OK)
			{
				NLogger.Log.Error($"[EmployeeRegistrationService:SendEmployeeToOnlineControllers] Failed post employee with card {user.AuthCard.Slip} to controller {connectionProperties.Ip}! Error code: {response}");
				return false;
			}

			NLogger.Log.Info($"[EmployeeRegistrationService:SendEmployeeToOnlineControllers] Employee with card {user.AuthCard.Slip} was successfully sent to controller {connectionProperties.Ip}");

			// The card is posted only after the user was accepted, with CardNo and EmployeeNo both
			// set to the slip.
			var card = new PostCard
			{
				CardInfo = new CardInfo
				{
					CardNo = user.AuthCard.Slip,
					EmployeeNo = user.AuthCard.Slip,
					CardType = "normalCard"
				}
			};

			var isCardSent = client.SendEmployeeCard(card);

			if (!isCardSent)
			{
				NLogger.Log.Error($"[EmployeeRegistrationService:SendEmployeeToOnlineControllers] Failed send employee card {user.AuthCard.Slip} to controller! Error code: {isConnected}");
				return false;
			}

			NLogger.Log.Info($"[EmployeeRegistrationService:SendEmployeeToOnlineControllers] Card {user.AuthCard.Slip} was sent to controller");

			return true;
		}
     
		/// <summary>
		/// Удаляет сотрудника с биометрического сервера и биометрического контроллера.
		/// </summary>
		public void DeleteEmployeeWithFace(Action markUserAsDeleted, User user)
		{
			// Удаление с биометрического контроллера
			var controllersOnServer =
				_apiClient.GetControllers().Where(c => c.ControllerModel == ControllerModelEnum.DS_K1T804Series);

			// Controller failures are only logged; server-side deletion runs regardless.
			foreach (var controller in controllersOnServer)
			{
				var isDeletedController = TryDeleteEmployeeFromOnlineController(controller, user);

				if (isDeletedController)
				{
					NLogger.Log.Info(
						$"[EmployeeRegistrationService:DeleteEmployeeWithFace] Employee with card {user.AuthCard.Slip} was deleted from controller {controller.Title}!");
					continue;
				}
				NLogger.Log.Error(
					$"[EmployeeRegistrationService:DeleteEmployeeWithFace] Failed to delete employee with card {user.AuthCard.Slip} from controller {controller.Title}!");
			}

			// Удаление с биометрического сервера
			var employeeToDelete = EmployeeDataLoader.Instance.Employees.FirstOrDefault(e =>
				!e.IsDeleted && e.ExtId == user.Id);

			// The server employee is matched by ExtId; if none is found, the method returns
			// without refreshing the cache or invoking markUserAsDeleted.
			if (employeeToDelete == null)
			{
				NLogger.Log.Error(
					$"[EmployeeRegistrationService:DeleteEmployeeWithFace] Failed to find employee with card {user.AuthCard.Slip} on biometric server!");
				return;
			}

			// Only the first non-deleted face owned by the employee is removed.
			var faceToDelete = EmployeeDataLoader.Instance.Faces.FirstOrDefault(f =>
				!f.IsDeleted && f.Owner == employeeToDelete.Id);

			if (faceToDelete != null)
			{
				var isDeletedFace = _apiClient.TryDeleteFace(faceToDelete.Id);

				if (!isDeletedFace)
				{
					NLogger.Log.Error(
						$"[EmployeeRegistrationService:DeleteEmployeeWithFace] Failed to delete face of employee with card {user.AuthCard.Slip} from biometric server!");
				}

				NLogger.Log.Info(
					$"[EmployeeRegistrationService:DeleteEmployeeWithFace] Face of employee with card {user.AuthCard.Slip} was deleted from biometric server!");
			}

			// Refreshes the cache so the face deletion is visible to the check below.
			EmployeeDataLoader.Instance.UpdateAll();

			// This second lookup matches by card on the refreshed data, not by ExtId.
			var employee = EmployeeDataLoader.Instance.Employees.FirstOrDefault(e =>
				e.Card == user.AuthCard.Slip && !e.IsDeleted);

			// The employee is deleted only when all its faces and fingerprints are deleted; All is
			// true on an empty set, so an employee with none qualifies. One deleted face plus one
			// live fingerprint keeps the employee.
			if (employee != null && EmployeeDataLoader.Instance.Faces
				    .Where(f => f.Owner == employee.Id)
				    .All(f => f.IsDeleted) &&
			    EmployeeDataLoader.Instance.Fingers
				    .Where(f => f.Owner == employee.Id)
				    .All(f => f.IsDeleted))
			{
				var isDeletedServerEmp = _apiClient.TryDeleteEmployee(employee.Id);

				if (isDeletedServerEmp)
				{
					NLogger.Log.Info(
						$"[EmployeeRegistrationService:DeleteEmployeeWithFace] Employee with card {user.AuthCard.Slip} was deleted from biometric server!");
					// The callback runs only after the server employee itself was deleted.
					markUserAsDeleted?.Invoke();
				}
				else
				{
					NLogger.Log.Error(
						$"[EmployeeRegistrationService:DeleteEmployeeWithFace] Failed to delete employee with card {user.AuthCard.Slip} from biometric server!");
				}
			}
		}

		/// <summary>
		/// Returns false only when the device cannot be reached; once connected it returns true
		/// without reading any result from DeleteEmployee.
		/// </summary>
		private bool TryDeleteEmployeeFromOnlineController(Controller controller, User user)
		{
			var connectionProperties =
				JsonConvert.DeserializeObject<HikvisonControllerConnectionProperties>(
					Convert.ToString(controller.ConnectionProperties));


			var client = new Client(connectionProperties.Ip, connectionProperties.WebPort, connectionProperties.Login,
				connectionProperties.Pass);

			var isConnected = client.ConnectDevice();

			if (!isConnected)
			{
				NLogger.Log.Warn(
					$"[EmployeeRegistrationService:TryDeleteEmployeeFromOnlineController] Controller {connectionProperties.Ip}:{connectionProperties.WebPort} is skipped because it is offline!");
				return false;
			}

			// The delete condition names one employee number, the card slip, matching the
			// EmployeeNo used at registration.
			var employeeToDelete = new DeleteEmp
			{
				UserInfoDelCond = new UserInfoDelCond
				{
					EmployeeNoList = new[]
					{
						new EmployeeNoList()
						{
							EmployeeNo = user.AuthCard.Slip
						}
					}
				}
			};

			client.DeleteEmployee(employeeToDelete);
			return true;
		}

		/// <summary>
		/// Only logs; the server client passed to the constructor is left to its owner.
		/// </summary>
		public void Dispose()
		{
			NLogger.Log.Info("[EmployeeRegistrationService] Disposed");
		}
	}
}
