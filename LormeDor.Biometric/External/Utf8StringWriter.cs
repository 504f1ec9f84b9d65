using System.IO;
using System.Text;

namespace LormeDor.Biometric.External
{
    // StringWriter declaring UTF-8, so that XmlSerializer writes encoding="utf-8" into the iiko request body
    public sealed class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }
}
