/*
 * Shapes the JSON and XML exchanged with the access device: a paged search of the event log, the
 * event the device pushes itself, and the list of notification hosts. The search request and
 * answer inherit paging fields from SearchCondition and SearchResult. A logged event reuses
 * AccessControllerEvent's card, employee and status fields and adds its major and minor codes and
 * time. JSON keys come from JsonProperty for Newtonsoft, while the two host classes use
 * XmlSerializer attributes in Client.IsapiXmlNamespace.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace LormeDor.Biometric.DeviceClient.Models
{
    /// <summary>
    /// Тело запроса поиска событий доступа (ISAPI AccessControl/AcsEvent)
    /// </summary>
    public class AcsEvent
    {
        [JsonProperty("AcsEventCond")]
        public AcsEventCond AcsEventCond { get; set; }
    }

    public class AcsEventCond : SearchCondition
    {
        [JsonProperty("major")]
        public int Major { get; set; }

        [JsonProperty("minor")]
        public int Minor { get; set; }

        /// <summary>
        /// StartTime and EndTime are plain strings, so the caller must format them; nothing here
        /// checks or converts them.
        /// </summary>
        [JsonProperty("startTime")]
        public string StartTime { get; set; }

        [JsonProperty("endTime")]
        public string EndTime { get; set; }

        [JsonProperty("cardNo")]
        public string CardNo { get; set; }
    }

    /// <summary>
    /// Ответ поиска событий доступа
    /// </summary>
    public class AcsEventResponse
    {
        [JsonProperty("AcsEvent")]
        public AcsEventResult AcsEvent { get; set; }
    }

    public class AcsEventResult : SearchResult
    {
        /// <summary>
        /// There is no initializer, so the list is null when the answer has no InfoList key.
        /// </summary>
        [JsonProperty("InfoList")]
        public List<AcsEventInfo> InfoList { get; set; }
    }

    /// <summary>
    /// Запись журнала событий доступа
    /// </summary>
    public class AcsEventInfo : AccessControllerEvent
    {
        [JsonProperty("major")]
        public int Major { get; set; }

        [JsonProperty("minor")]
        public int Minor { get; set; }

        /// <summary>
        /// Time stays a string. AccessControllerEventRoot.DateTime, by contrast, is parsed by
        /// Newtonsoft and fails on text that cannot be read as a date.
        /// </summary>
        [JsonProperty("time")]
        public string Time { get; set; }
    }

    /// <summary>
    /// Событие, присылаемое устройством на сервер уведомлений (httpHosts)
    /// </summary>
    public class AccessControllerEventRoot
    {
        [JsonProperty("ipAddress")]
        public string IpAddress { get; set; }

        [JsonProperty("dateTime")]
        public DateTime DateTime { get; set; }

        [JsonProperty("AccessControllerEvent")]
        public AccessControllerEvent AccessControllerEvent { get; set; }
    }

    /// <summary>
    /// Событие доступа: карта, сотрудник и выбранный статус (приход/уход)
    /// </summary>
    public class AccessControllerEvent
    {
        [JsonProperty("cardNo")]
        public string CardNo { get; set; }

        [JsonProperty("employeeNoString")]
        public string EmployeeNoString { get; set; }

        [JsonProperty("attendanceStatus")]
        public string AttendanceStatus { get; set; }
    }

    /// <summary>
    /// Список серверов уведомлений (ISAPI Event/notification/httpHosts)
    /// </summary>
    [XmlRoot("HttpHostNotificationList", Namespace = Client.IsapiXmlNamespace)]
    public class XmlNotificationListenerRoot
    {
        /// <summary>
        /// Holds one HttpHostNotification, not a list, so serializing writes a single host element.
        /// </summary>
        [XmlElement("HttpHostNotification")]
        public XmlNotificationListener HttpHostNotification { get; set; }
    }

    /// <summary>
    /// Сервер уведомлений, на который устройство отправляет события
    /// </summary>
    [XmlRoot("HttpHostNotification", Namespace = Client.IsapiXmlNamespace)]
    public class XmlNotificationListener
    {
        /// <summary>
        /// Id and PortNo are ints: a missing element leaves 0, and text that is not a number makes
        /// XmlSerializer throw InvalidOperationException.
        /// </summary>
        [XmlElement("id")]
        public int Id { get; set; }

        [XmlElement("url")]
        public string Url { get; set; }

        [XmlElement("protocolType")]
        public string ProtocolType { get; set; }

        [XmlElement("parameterFormatType")]
        public string ParameterFormatType { get; set; }

        [XmlElement("addressingFormatType")]
        public string AddressingFormatType { get; set; }

        [XmlElement("ipAddress")]
        public string IpAddress { get; set; }

        [XmlElement("portNo")]
        public int PortNo { get; set; }

        [XmlElement("httpAuthenticationMethod")]
        public string HttpAuthenticationMethod { get; set; }
    }
}
