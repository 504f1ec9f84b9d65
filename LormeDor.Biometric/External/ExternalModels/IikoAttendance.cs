using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LormeDor.Biometric.External.ExternalModels
{
    // iiko RMS attendance (resto/api/employees/attendance/...): sent to create/ and update/, read back from them
    [XmlRoot("attendance")]
    public class IikoAttendance
    {
        [XmlElement("id")]
        public string Id { get; set; }

        [XmlElement("employeeId")]
        public string EmployeeId { get; set; }

        [XmlElement("dateFrom")]
        public DateTime DateFrom { get; set; }

        [XmlElement("dateTo")]
        public DateTime DateTo { get; set; }

        [XmlElement("departmentId")]
        public string DepartmentId { get; set; }

        [XmlElement("comment")]
        public string Comment { get; set; }
    }

    // Answer of resto/api/employees/attendance/byEmployee/{id}/ read as full attendances
    [XmlRoot("attendances")]
    public class IikoAttendanceList
    {
        [XmlElement("attendance")]
        public List<IikoAttendance> Attendances { get; set; } = new List<IikoAttendance>();
    }
}
