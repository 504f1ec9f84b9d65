// Stand-in for a ZKTeco USB fingerprint scanner (shared by the zkfp2 and ZKFPEngX stand-ins).
//
// The scanner is a folder: $ZKFP_SENSOR_DIR, else <temp>/zkfp-sensor. No folder = no scanner plugged in.
// Settings: optional file "sensor.ini" in that folder, "key=value" lines (defaults in brackets):
//   devices   - number of scanners plugged in [1]
//   serial    - sensor serial number, GetParameters 1103 / SensorSN [ZKSTANDIN0001]
//   width, height, dpi - image size, GetParameters 1 / 2 / 3, ImageWidth / ImageHeight [288, 360, 500]
//   threshold - match score (0..100) that zkfp2.DBIdentify / DBMatch require [70]; ZKFPEngX starts with it
// Placing a finger: drop a file "*.tpl" into the folder holding the template, either as the Base64 text stored
// in the ACS fingerprint record (FingerprintModel.Fingerprint) or as raw template bytes. The next capture takes
// the oldest such file and deletes it. The finger image is a grayscale pattern generated from the template.
// Matching: score = 100 * equal bytes / longer template length (trailing zero bytes ignored); identical = 100.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZKFingerprint
{
    internal sealed class Sensor
    {
        public const string SettingsFileName = "sensor.ini";

        public int DeviceCount { get; private set; }
        public string SerialNumber { get; private set; } = "ZKSTANDIN0001";
        public int Width { get; private set; } = 288;
        public int Height { get; private set; } = 360;
        public int Dpi { get; private set; } = 500;
        public int Threshold { get; private set; } = 70;

        public static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("ZKFP_SENSOR_DIR");
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "zkfp-sensor") : folder;
            }
        }

        /// <summary>
        /// Reads the scanner's settings as they are now (the scanner is "plugged in" while its folder exists)
        /// </summary>
        public static Sensor Load()
        {
            var sensor = new Sensor();
            if (!Directory.Exists(Folder))
                return sensor;

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var settingsPath = Path.Combine(Folder, SettingsFileName);
            if (File.Exists(settingsPath))
            {
                foreach (var line in File.ReadAllLines(settingsPath))
                {
                    var parts = line.Split(new[] { '=' }, 2);
                    if (parts.Length == 2)
                        values[parts[0].Trim()] = parts[1].Trim();
                }
            }

            sensor.DeviceCount = Number(values, "devices", 1);
            if (values.TryGetValue("serial", out var serial) && serial.Length > 0)
                sensor.SerialNumber = serial;
            sensor.Width = Number(values, "width", sensor.Width);
            sensor.Height = Number(values, "height", sensor.Height);
            sensor.Dpi = Number(values, "dpi", sensor.Dpi);
            sensor.Threshold = Number(values, "threshold", sensor.Threshold);
            return sensor;
        }

        private static int Number(Dictionary<string, string> values, string key, int defaultValue)
        {
            return values.TryGetValue(key, out var text) && int.TryParse(text, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Takes the finger placed on the scanner (the oldest *.tpl file), or null when there is none
        /// </summary>
        public byte[] TakeFinger()
        {
            if (!Directory.Exists(Folder))
                return null;

            var file = new DirectoryInfo(Folder).GetFiles("*.tpl").OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name).FirstOrDefault();
            if (file == null)
                return null;

            try
            {
                var bytes = File.ReadAllBytes(file.FullName);
                File.Delete(file.FullName);
                return Template(bytes);
            }
            catch (IOException)
            {
                return null; // still being written: taken on the next capture
            }
        }

        private static byte[] Template(byte[] fileBytes)
        {
            try
            {
                var text = System.Text.Encoding.ASCII.GetString(fileBytes).Trim();
                if (text.Length > 0 && text.All(c => char.IsLetterOrDigit(c) || c == '+' || c == '/' || c == '='))
                    return Convert.FromBase64String(text);
            }
            catch (FormatException)
            {
            }

            return fileBytes;
        }

        /// <summary>
        /// Grayscale image (8 bits per point, Width x Height) of a finger: ridges whose direction and phase follow the template
        /// </summary>
        public byte[] Image(byte[] template)
        {
            var hash = template.Aggregate(17, (h, b) => unchecked(h * 31 + b));
            var angle = (hash & 0xFF) / 255.0 * Math.PI;
            var phase = ((hash >> 8) & 0xFF) / 255.0 * 2 * Math.PI;
            var image = new byte[Width * Height];
            double cx = Width / 2.0, cy = Height / 2.0;

            for (var y = 0; y < Height; y++)
            {
                for (var x = 0; x < Width; x++)
                {
                    double dx = (x - cx) / cx, dy = (y - cy) / cy;
                    var inside = dx * dx + dy * dy <= 0.8;
                    var ridge = Math.Sin(((x - cx) * Math.Cos(angle) + (y - cy) * Math.Sin(angle)) / 3.0 + phase);
                    image[y * Width + x] = inside ? (byte)(128 + 100 * ridge) : (byte)255;
                }
            }

            return image;
        }

        /// <summary>
        /// Similarity of two templates, 0..100
        /// </summary>
        public static int Score(byte[] first, byte[] second)
        {
            var firstLength = Length(first);
            var secondLength = Length(second);
            var length = Math.Max(firstLength, secondLength);
            if (length == 0)
                return 0;

            var same = 0;
            for (var i = 0; i < Math.Min(firstLength, secondLength); i++)
            {
                if (first[i] == second[i])
                    same++;
            }

            return same * 100 / length;
        }

        private static int Length(byte[] template)
        {
            if (template == null)
                return 0;

            var length = template.Length;
            while (length > 0 && template[length - 1] == 0)
                length--;
            return length;
        }
    }

    /// <summary>
    /// Templates added by id; identification finds the best-scoring one
    /// </summary>
    internal sealed class TemplateDb
    {
        private readonly Dictionary<int, byte[]> _templates = new Dictionary<int, byte[]>();

        public void Add(int id, byte[] template)
        {
            lock (_templates)
            {
                _templates[id] = (byte[])template.Clone();
            }
        }

        /// <summary>
        /// Best-matching id and its score; id is -1 when no template reaches the threshold
        /// </summary>
        public int Identify(byte[] template, int threshold, out int score, out int processed)
        {
            lock (_templates)
            {
                var bestId = -1;
                score = 0;
                processed = 0;
                foreach (var pair in _templates)
                {
                    processed++;
                    var current = Sensor.Score(template, pair.Value);
                    if (current > score)
                    {
                        score = current;
                        bestId = pair.Key;
                    }
                }

                return score >= threshold ? bestId : -1;
            }
        }
    }
}
