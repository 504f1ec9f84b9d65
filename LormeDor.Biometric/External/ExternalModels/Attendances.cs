using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LormeDor.Biometric.External.ExternalModels
{
    // Answer of resto/api/employees/attendance/byEmployee/{id}/?from=&to= (conflicting attendances are looked up in it)
    [XmlRoot("attendances")]
    public class Attendances
    {
        [XmlElement("attendance")]
        public List<Attendance> Attendance { get; set; } = new List<Attendance>();
    }

    public class Attendance
    {
        [XmlElement("id")]
        public Guid Id { get; set; }

        [XmlElement("employeeId")]
        public string EmployeeId { get; set; }

        [XmlElement("dateFrom")]
        public DateTime DateFrom { get; set; }

        [XmlElement("dateTo")]
        public DateTime DateTo { get; set; }

        [XmlElement("departmentId")]
        public string DepartmentId { get; set; }
    }
}
