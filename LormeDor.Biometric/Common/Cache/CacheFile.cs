/*
 * Load returns null both for a missing file and for text that is not valid JSON, so callers fall
 * back to an empty collection. Save writes a .tmp file first and then moves it into place.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace LormeDor.Common.Cache
{
    /// <summary>
    /// Чтение и запись JSON-файла кэша
    /// </summary>
    internal static class CacheFile
    {
        public static TData Load<TData>(string filePath) where TData : class
        {
            try
            {
                if (!File.Exists(filePath))
                    return null;

                // Only JsonException is caught here; I/O errors such as IOException or
                // UnauthorizedAccessException reach the caller.
                return JsonConvert.DeserializeObject<TData>(File.ReadAllText(filePath));
            }
            catch (JsonException)
            {
                // повреждённый файл: кэш начинается пустым и будет перезаписан
                return null;
            }
        }

        public static void Save(string filePath, object data)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            var tempPath = filePath + ".tmp";
            File.WriteAllText(tempPath, JsonConvert.SerializeObject(data, Formatting.Indented));
            // File.Move throws when the target already exists, so the old file is deleted just
            // before the move.
            if (File.Exists(filePath))
                File.Delete(filePath);
            File.Move(tempPath, filePath);
        }
    }
}
