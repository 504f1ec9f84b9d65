/*
 * Property bags for the older server's JSON. TokenObtainPair maps the lower-case "access" and
 * "refresh" keys. Employee and fingerprint records are linked by an EmployeeId Guid, not by the
 * integer Owner the newer FingerprintModel uses.
 */
using System;
using Newtonsoft.Json;

// Data of the old biometric server (user/all, finger/all) and the token/ answer.
namespace LormeDor.Biometric.ApiClient.OldModels
{
    public class TokenObtainPair
    {
        [JsonProperty("access")]
        public string Access { get; set; }
        [JsonProperty("refresh")]
        public string Refresh { get; set; }
    }

    public class EmployeeModel
    {
        public Guid EmployeeId { get; set; }
        public string Card { get; set; }
    }

    public class FingerprintModel
    {
        public int Id { get; set; }
        public Guid EmployeeId { get; set; }
        public int Number { get; set; }
        public string Fingerprint { get; set; }
    }
}
