/*
 * Abstract contracts: a controller that can synchronize and return its Controller model, and a
 * listener that raises biometric events through EmployeeCardRolled and can reconnect.
 */
namespace LormeDor.iiko.Front.Biometric.Controllers
{
	using LormeDor.Biometric.ApiClient.Models;
	using LormeDor.iiko.Front.Biometric.DTOs;

	using System;

	public abstract class BaseController : IDisposable
	{
		public BaseControllerListener Listener
		{
			get;
			set;
		}

		public abstract void TrySynchronize();

		public abstract Controller GetController();

		public abstract void Dispose();
	}

	public abstract class BaseControllerListener : IDisposable
	{
		public Action<BiometricEventDTO> EmployeeCardRolled;

		public abstract void Reconnect();
		public abstract void Dispose();
	}
}
