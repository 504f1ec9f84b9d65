using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace LormeDor.Biometric.External.ExternalModels
{
    // Answer of resto/api/employees/ as the Front reads it: the XML turned to JSON by JsonConvert.SerializeXmlNode
    public class MainXml
    {
        [JsonProperty("employees")]
        public Employees Employees { get; set; }
    }

    [XmlRoot("employees")]
    public class Employees
    {
        [JsonProperty("employee")]
        [XmlElement("employee")]
        public List<EmployeesEmployee> Employee { get; set; } = new List<EmployeesEmployee>();
    }

    // Named apart from LormeDor.Biometric.ApiClient.Models.Employee, which the same callers use
    public class EmployeesEmployee
    {
        [JsonProperty("id")]
        [XmlElement("id")]
        public string Id { get; set; }

        [JsonProperty("preferredDepartmentCode")]
        [XmlElement("preferredDepartmentCode")]
        public string PreferredDepartmentCode { get; set; }
    }
}
