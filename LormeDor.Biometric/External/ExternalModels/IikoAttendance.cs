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

    // Answer of resto/api/employees/attendance/byEmployee/{id}/?from=&to= (ConflictRequest looks for still open ones in it)
    [XmlRoot("attendances")]
    public class Attendances
    {
        [XmlElement("attendance")]
        public List<IikoAttendance> Attendance { get; set; } = new List<IikoAttendance>();
    }

    // The same answer as GetAttendancesByUserId reads it
    [XmlRoot("attendances")]
    public class IikoAttendanceList : Attendances
    {
    }
}
