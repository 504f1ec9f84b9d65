using Newtonsoft.Json;

namespace LormeDor.Biometric.DeviceClient.Models
{
    /// <summary>
    /// Общая часть условий постраничного поиска ISAPI
    /// </summary>
    public abstract class SearchCondition
    {
        [JsonProperty("searchID", NullValueHandling = NullValueHandling.Ignore)]
        public string SearchID { get; set; }

        [JsonProperty("searchResultPosition")]
        public int SearchResultPosition { get; set; }

        [JsonProperty("maxResults")]
        public int MaxResults { get; set; }
    }

    /// <summary>
    /// Общая часть ответов постраничного поиска ISAPI
    /// </summary>
    public abstract class SearchResult
    {
        [JsonProperty("searchID", NullValueHandling = NullValueHandling.Ignore)]
        public string SearchID { get; set; }

        /// <summary>OK, MORE или NO MATCH</summary>
        [JsonProperty("responseStatusStrg")]
        public string ResponseStatusStrg { get; set; }

        [JsonProperty("numOfMatches")]
        public int NumOfMatches { get; set; }

        [JsonProperty("totalMatches")]
        public int TotalMatches { get; set; }
    }
}
