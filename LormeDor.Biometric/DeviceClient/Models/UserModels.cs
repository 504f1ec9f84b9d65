/*
 * Request and response bodies for people, cards and attendance keys on the device. Each request
 * type wraps its content in one outer object whose JsonProperty name is the key the device
 * expects, such as UserInfo, CardInfo, UserInfoSearchCond, UserInfoDelCond or Attendance, so the
 * caller builds the inner object and wraps it once. The user search reuses the paging fields of
 * SearchCondition and SearchResult, and adding and finding employees share the same UserInfo
 * shape.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LormeDor.Biometric.DeviceClient.Models
{
    /// <summary>
    /// Тело запроса добавления сотрудника (ISAPI AccessControl/UserInfo/Record)
    /// </summary>
    public class EmployeeJson
    {
        [JsonProperty("UserInfo")]
        public UserInfo UserInfo { get; set; }
    }

    /// <summary>
    /// Сотрудник на устройстве
    /// </summary>
    public class UserInfo
    {
        [JsonProperty("employeeNo")]
        public string EmployeeNo { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("userType")]
        public string UserType { get; set; }

        [JsonProperty("gender")]
        public string Gender { get; set; }

        /// <summary>
        /// LocalUIRight and MaxOpenDoorTime are value types with no null handling, so false and 0
        /// are sent whenever the caller leaves them unset.
        /// </summary>
        [JsonProperty("localUIRight")]
        public bool LocalUIRight { get; set; }

        [JsonProperty("maxOpenDoorTime")]
        public int MaxOpenDoorTime { get; set; }

        [JsonProperty("Valid")]
        public Valid Valid { get; set; }

        [JsonProperty("doorRight")]
        public string DoorRight { get; set; }

        [JsonProperty("RightPlan")]
        public RightPlan[] RightPlan { get; set; }

        [JsonProperty("userVerifyMode")]
        public string UserVerifyMode { get; set; }
    }

    /// <summary>
    /// Срок действия сотрудника на устройстве
    /// </summary>
    public class Valid
    {
        [JsonProperty("enable")]
        public bool Enable { get; set; }

        [JsonProperty("beginTime")]
        public string BeginTime { get; set; }

        /// <summary>
        /// BeginTime is a string the caller formats, while Newtonsoft formats EndTime as ISO 8601.
        /// With default settings an Unspecified value gets no offset, Local gets the machine's
        /// offset, Utc gets Z, and fractional seconds appear only when nonzero. The two fields can
        /// therefore differ in format.
        /// </summary>
        [JsonProperty("endTime")]
        public DateTime EndTime { get; set; }

        [JsonProperty("timeType")]
        public string TimeType { get; set; }
    }

    /// <summary>
    /// План доступа к двери
    /// </summary>
    public class RightPlan
    {
        [JsonProperty("doorNo")]
        public int DoorNo { get; set; }

        [JsonProperty("planTemplateNo")]
        public string PlanTemplateNo { get; set; }
    }

    /// <summary>
    /// Тело запроса добавления карты (ISAPI AccessControl/CardInfo/Record)
    /// </summary>
    public class PostCard
    {
        [JsonProperty("CardInfo")]
        public CardInfo CardInfo { get; set; }
    }

    public class CardInfo
    {
        [JsonProperty("employeeNo")]
        public string EmployeeNo { get; set; }

        [JsonProperty("cardNo")]
        public string CardNo { get; set; }

        [JsonProperty("cardType")]
        public string CardType { get; set; }
    }

    /// <summary>
    /// Тело запроса поиска сотрудников (ISAPI AccessControl/UserInfo/Search)
    /// </summary>
    public class SearchEmp
    {
        [JsonProperty("UserInfoSearchCond")]
        public UserInfoSearchCond UserInfoSearchCond { get; set; }
    }

    /// <summary>
    /// Adds no fields, so the search condition is just SearchID, SearchResultPosition and
    /// MaxResults; SearchID is left out of the JSON when null.
    /// </summary>
    public class UserInfoSearchCond : SearchCondition
    {
    }

    /// <summary>
    /// Ответ поиска сотрудников
    /// </summary>
    public class SearchEmpResponse
    {
        [JsonProperty("UserInfoSearch")]
        public UserInfoSearch UserInfoSearch { get; set; }
    }

    public class UserInfoSearch : SearchResult
    {
        /// <summary>
        /// There is no initializer, so this is null, not empty, when the answer has no UserInfo
        /// key.
        /// </summary>
        [JsonProperty("UserInfo")]
        public List<UserInfo> UserInfo { get; set; }
    }

    /// <summary>
    /// Тело запроса удаления сотрудников (ISAPI AccessControl/UserInfo/Delete)
    /// </summary>
    public class DeleteEmp
    {
        [JsonProperty("UserInfoDelCond")]
        public UserInfoDelCond UserInfoDelCond { get; set; }
    }

    public class UserInfoDelCond
    {
        /// <summary>
        /// Each entry wraps one number in its own object, so deleting two people sends
        /// [{"employeeNo":"1"},{"employeeNo":"2"}].
        /// </summary>
        [JsonProperty("EmployeeNoList")]
        public EmployeeNoList[] EmployeeNoList { get; set; }
    }

    public class EmployeeNoList
    {
        [JsonProperty("employeeNo")]
        public string EmployeeNo { get; set; }
    }

    /// <summary>
    /// Настройка статуса учёта рабочего времени на кнопке устройства (ISAPI AccessControl/keyCfg/{n}/attendance)
    /// </summary>
    public class SetAttendanceStatus
    {
        [JsonProperty("Attendance")]
        public Attendance Attendance { get; set; }
    }

    public class Attendance
    {
        /// <summary>
        /// Enable has no null handling, so false is sent unless the caller sets it.
        /// </summary>
        [JsonProperty("enable")]
        public bool Enable { get; set; }

        [JsonProperty("attendanceStatus")]
        public string AttendanceStatus { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }
    }
}
