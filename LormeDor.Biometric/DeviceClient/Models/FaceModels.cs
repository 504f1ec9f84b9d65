using System.Collections.Generic;
using Newtonsoft.Json;

namespace LormeDor.Biometric.DeviceClient.Models
{
    /// <summary>
    /// Тело запроса поиска лиц в библиотеке (ISAPI Intelligent/FDLib/FDSearch)
    /// </summary>
    public class Img : SearchCondition
    {
        [JsonProperty("faceLibType")]
        public string FaceLibType { get; set; }

        [JsonProperty("FDID")]
        public string FDID { get; set; }

        [JsonProperty("FPID")]
        public string FPID { get; set; }
    }

    /// <summary>
    /// Ответ поиска лиц
    /// </summary>
    public class ImgResponse : SearchResult
    {
        [JsonProperty("MatchList")]
        public List<FaceMatch> MatchList { get; set; }
    }

    public class FaceMatch
    {
        [JsonProperty("FPID")]
        public string FPID { get; set; }

        [JsonProperty("faceURL")]
        public string FaceURL { get; set; }

        [JsonProperty("modelData")]
        public string ModelData { get; set; }
    }

    /// <summary>
    /// Описание лица для загрузки на устройство (часть FaceDataRecord)
    /// </summary>
    public class PutFace
    {
        [JsonProperty("faceLibType")]
        public string FaceLibType { get; set; }

        [JsonProperty("FDID")]
        public string FDID { get; set; }

        [JsonProperty("FPID")]
        public string FPID { get; set; }
    }

    /// <summary>
    /// Тело запроса удаления лиц (ISAPI Intelligent/FDLib/FDSearch/Delete)
    /// </summary>
    public class DelFaceRecord
    {
        [JsonProperty("FPID")]
        public List<FaceToDelete> FPID { get; set; }
    }

    public class FaceToDelete
    {
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
