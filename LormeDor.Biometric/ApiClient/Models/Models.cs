/*
 * Newtonsoft.Json fills these property bags from the server's answers and turns them back into
 * request bodies; none of them holds logic. Records point at each other through integer fields
 * such as Org, Zone, OrgUnit and Owner, not through object references, so joining them is left to
 * the caller. Only UserModel and CreateUser rename keys with JsonProperty. Every other property
 * travels under its C# name, and since Newtonsoft matches names without regard to case when
 * reading, a JSON key "id" still fills Id.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

// Data of the ACS (biometric) server REST API, as the plugins read and send it.
namespace LormeDor.Biometric.ApiClient.Models
{
    public class Organization
    {
        public int Id { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Nullable, so a JSON null or a missing key leaves it null. The non-nullable int and Guid
        /// fields get 0 or Guid.Empty when their key is missing, and Newtonsoft throws on a JSON
        /// null there.
        /// </summary>
        public int? Parent { get; set; }
        public string ExtId { get; set; }
        public int PluginType { get; set; }
    }

    // iiko server of an organization; PluginSettings holds the plugins' settings JSON
    public class Server
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Addr { get; set; }
        public int Port { get; set; }
        public string Login { get; set; }
        public string Passwd { get; set; }
        public int Org { get; set; }
        public string PluginSettings { get; set; }
    }

    public class Zone
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public int Org { get; set; }
    }

    public class OrgUnit
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public Guid ExtKey { get; set; }
        public int Org { get; set; }
    }

    public class Employee
    {
        public int Id { get; set; }
        public Guid ExtId { get; set; }
        public string Card { get; set; }
        public int Org { get; set; }
        public Guid DefaultUnitId { get; set; }
        /// <summary>
        /// There is no initializer, so a missing key leaves these lists null and callers must check
        /// before iterating; an empty JSON array gives an empty list.
        /// </summary>
        public List<int> AllowedUnits { get; set; }
        public List<int> AllowedZones { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class FingerprintModel
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Number { get; set; }
        public string Fingerprint { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class FaceModel
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Face { get; set; }
        // face image (base64, encrypted with the card number)
        public string FaceImg { get; set; }
        public bool IsDeleted { get; set; }
    }

    /// <summary>
    /// ConnectionProperties is typed object, so Newtonsoft stores whatever JSON token it meets
    /// there, such as a JValue for a string or a JObject for an object, not an instance of the
    /// properties classes below. The caller must turn that token into
    /// HikvisonControllerConnectionProperties or ZKControllerConnectionProperties itself.
    /// </summary>
    public class Controller
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public int Zone { get; set; }
        public int OrgUnit { get; set; }
        public Guid ControllerId { get; set; }
        public ControllerModelEnum ControllerModel { get; set; }
        public WorkingMode WorkingMode { get; set; }
        // JSON text of HikvisonControllerConnectionProperties / ZKControllerConnectionProperties
        public object ConnectionProperties { get; set; }
    }

    public class HikvisonControllerConnectionProperties
    {
        public string Ip { get; set; }
        public int WebPort { get; set; }
        public int ApiPort { get; set; }
        public string Login { get; set; }
        public string Pass { get; set; }
    }

    public class ZKControllerConnectionProperties
    {
        public string SerialNumber { get; set; }
        public string ComputerName { get; set; }
    }

    /// <summary>
    /// Mode arrives as a number: 1 reads as Control and 2 as Main, which is also DocFlow. Any other
    /// number still deserializes into Mode but equals none of its names.
    /// </summary>
    public class RoleModel
    {
        public int Id { get; set; }
        public Guid ExtId { get; set; }
        public int Org { get; set; }
        public Mode Mode { get; set; }
        public bool LimitAttendanceDuration { get; set; }
        public int MaxAttendanceDuration { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class BiometricEvent
    {
        public int Id { get; set; }
        public int OwnerId { get; set; }
        public int OrganizationId { get; set; }
        public int ControllerId { get; set; }
        public BiometricEventType EventType { get; set; }
        public BiometricType BiometricType { get; set; }
    }

    public class DeviceLicense
    {
        public int OrganizationId { get; set; }
        public string ModuleId { get; set; }
        public int Total { get; set; }
        public int Used { get; set; }
    }

    public class OrgAccess
    {
        public int Id { get; set; }
        public int User { get; set; }
        public int Org { get; set; }
        public int AccessLevel { get; set; }
    }

    public class UserModel
    {
        public int Id { get; set; }
        /// <summary>
        /// The attribute makes both reading and writing use the lower-case key "username" instead
        /// of "UserName".
        /// </summary>
        [JsonProperty("username")]
        public string UserName { get; set; }
    }

    /// <summary>
    /// Unlike UserModel, this carries the password and no Id; both keys are forced to lower case.
    /// </summary>
    public class CreateUser
    {
        [JsonProperty("username")]
        public string UserName { get; set; }
        [JsonProperty("password")]
        public string Password { get; set; }
    }

    // Request of a licence token: iiko server address and the licence module codes
    public class TokenLicense
    {
        public string Address { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Written as a JSON array of strings. With default serializer settings a null array goes
        /// out as null, not as [].
        /// </summary>
        public string[] Codes { get; set; }
    }

    public class TokenLicenseResponse
    {
        public string Token { get; set; }
    }
}
