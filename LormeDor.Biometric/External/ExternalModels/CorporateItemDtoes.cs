/*
 * XmlSerializer maps each corporateItemDto element to one entry, with id and code kept as strings.
 * The list starts empty, so an answer without items gives an empty list, not null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LormeDor.Biometric.External.ExternalModels
{
    // Answer of resto/api/corporation/departments
    [XmlRoot("corporateItemDtoes")]
    public class CorporateItemDtoes
    {
        [XmlElement("corporateItemDto")]
        public List<CorporateItemDto> CorporateItemDto { get; set; } = new List<CorporateItemDto>();
    }

    public class CorporateItemDto
    {
        [XmlElement("id")]
        public string Id { get; set; }

        [XmlElement("code")]
        public string Code { get; set; }
    }
}
