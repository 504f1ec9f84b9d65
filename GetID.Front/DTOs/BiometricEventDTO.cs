/*
 * One biometric event: the employee, an open-action flag, its time, biometric type, role and the
 * controller that produced it.
 */
namespace LormeDor.iiko.Front.Biometric.DTOs
{
	using LormeDor.Biometric.ApiClient.Models;

	using System;

	public class BiometricEventDTO
	{
		public Employee Employee { get; set; }
		public bool IsOpenAction { get; set; }
		public DateTime DateTime { get; set; }
		public BiometricType BiometricType { get; set; }
		public RoleModel RoleMode { get; set; }
		public Controller Controller { get; set; }
	}
}
