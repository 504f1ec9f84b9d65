/*
 * Checks at startup that the plugin's XML config file declares each of the eleven expected
 * settings, and stops startup if any is missing. The check is a plain text search on the file next
 * to the assembly, and only the presence of each setting element is tested, not its value. On
 * success the values are logged from the compiled settings object. On failure an error is shown in
 * the host UI and an exception propagates to the caller, which is the plugin constructor.
 */
using System;
using System.IO;
using System.Reflection;
using static LormeDor.iiko.Front.Biometric.Properties.Resources;
using static Resto.Front.Api.PluginContext;

namespace LormeDor.iiko.Front.Biometric
{
    public class ConfigValidator
    {
        /// <summary>
        /// The values logged below come from here, not from the text that was searched.
        /// </summary>
        private static readonly Properties.Settings _config = Properties.Settings.Default;
        public static void Validate()
        {
            try
            {
                // Derives the config path by swapping the dll name inside the assembly location.
                // Replace is case-sensitive, and if the name does not match, the path stays
                // unchanged, the dll itself is read and the check fails.
                var appConfigPath = Assembly.GetExecutingAssembly().Location.Replace("GetID.Front.dll", "GetID.Front.dll.config");
                Log.Info(
                    $"[ConfigValidator:Validate] Config path: {appConfigPath}");
                using (StreamReader stream = new StreamReader(appConfigPath))
                {
                    string configContent = stream.ReadToEnd();
                    // Matching is on exact text, so a setting written with other spacing, quotes
                    // or attribute order counts as missing; for example, a FingerMain element with
                    // serializeAs placed before name fails.
                    if (configContent.Contains("<setting name=\"FingerMain\" serializeAs=\"String\">") 
                             && configContent.Contains("<setting name=\"TimeControl\" serializeAs=\"String\">")
                             && configContent.Contains("<setting name=\"MultiControl\" serializeAs=\"String\">")
                             && configContent.Contains("<setting name=\"FaceScannerMain\" serializeAs=\"String\">")
                             && configContent.Contains("<setting name=\"FaceScannerTimeControl\" serializeAs=\"String\">")
                             && configContent.Contains("<setting name=\"ScannerIp\" serializeAs=\"String\">")
                             && configContent.Contains("<setting name=\"IfCardProblems\" serializeAs=\"String\">")
                             && configContent.Contains("<setting name=\"TimeOutTimeControl\" serializeAs=\"String\">")
                             && configContent.Contains("<setting name=\"UseAlternativeAuthorizationMethod\" serializeAs=\"String\">")
                             && configContent.Contains("<setting name=\"CountOfAuthAttempt\" serializeAs=\"String\">")
                             && configContent.Contains("<setting name=\"UseWpfNotifications\" serializeAs=\"String\">"))
                    {
                        Log.Info(
                            "[ConfigValidator:Validate] Config passed validation");
                        Log.Info(
                            $"[ConfigValidator:Validate] Config: \n" +
                            $"FingerMain: {_config.FingerMain}\n" +
                            $"TimeControl: {_config.TimeControl}\n" +
                            $"MultiСontrol: {_config.MultiControl}\n" +
                            $"FaceScannerMain: {_config.FaceScannerMain}\n" +
                            $"FaceScannerTimeControl: {_config.FaceScannerTimeControl}\n" +
                            $"ScannerIp: {_config.ScannerIp}\n" +
                            $"IfCardProblems: {_config.IfCardProblems}\n" +
                            $"TimeOutTimeControl: {_config.TimeOutTimeControl}\n" +
                            $"UseAlternativeAuthorizationMethod: {_config.UseAlternativeAuthorizationMethod}\n" +
                            $"CountOfAuthAttempt: {_config.CountOfAuthAttempt}\n" +
                            $"UseWpfNotifications: {_config.UseWpfNotifications}\n");
                    }
                    else
                    {
                        Operations.AddErrorMessage("Config didn't pass validation", ProductName);
                        throw new Exception("Config didn't pass validation");
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs at Info level and rethrows, so both a missing file and a failed check abort
                // the caller.
                Log.Info($"[ConfigValidator:Validate] Error: {ex}");
                throw ex;
            }
        }
    }
}
