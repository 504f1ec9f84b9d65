/*
 * Fetches employee and fingerprint records from an older biometric server over HTTP GET and can
 * request a token pair by POSTing credentials to a token endpoint. The instance's base address,
 * timeout and token header value feed every GET through GetRequest, while Token and TokenHardCode
 * build their own POST from the shared SettingsLoader address with a fixed 20-second timeout.
 * Employees come back only if their card string parses as a non-negative number, and fingerprints
 * are renumbered locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LormeDor.Biometric.ApiClient.OldModels;
using Newtonsoft.Json;

namespace LormeDor.iiko.Back.Plugins.Biometric.OldSettings
{
    class OldServerApiClient
    {


        public delegate void MessageHandler(string message);

        private readonly Uri _serverAddress;
        private readonly int _timeout;
        private readonly string _token;

        /// <summary>
        /// The server address is parsed into a Uri immediately, so a malformed string throws here
        /// rather than on the first request.
        /// </summary>
        public OldServerApiClient(string serverAddress, string token="123", int timeout = 10000)
        {
            _serverAddress = new Uri(serverAddress);
            _token = token;
            _timeout = timeout;
        }

        public List<EmployeeModel> GetEmployees()
        {
            var result = GetRequest<List<EmployeeModel>>("user/all");

            // Keeps only employees whose Card passes TryParseCard; the parsed value itself is
            // discarded.
            return result.Where(e => TryParseCard(e.Card, out _)).ToList();
        }

        public List<EmployeeModel> GetEmployeesWithFingerprints()
        {
            var allEmployees = GetEmployees();
            // Copies every employee returned by GetEmployees into a new list sized to the same
            // count.
            var employees = new List<EmployeeModel>(allEmployees.Count);

            foreach (var employee in allEmployees)
            {
                employees.Add(employee);
            }
            return employees;
        }
        
        public TokenObtainPair Token()
        {

            // The URL is plain string concatenation, so SettingsLoader.Instance.ServerAddress must
            // end with a slash for "token/" to land in the right path.
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(string.Format("{0}token/",
            Settings.SettingsLoader.Instance.ServerAddress)));
            //Header
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Timeout = 20000;
            //Write data
            
            string postData =
                JsonConvert.SerializeObject(new{username = Settings.SettingsLoader.Instance.Login,
                                                password = Settings.SettingsLoader.Instance.Pas});
            var data = Encoding.UTF8.GetBytes(postData);
            
            //Send
            
            using (Stream stream = httpWebRequest.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            var result = new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();
            var tokens = JsonConvert.DeserializeObject<TokenObtainPair>(result);
            return tokens;
        }

        public TokenObtainPair TokenHardCode()
        {

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(string.Format("{0}token/",
            Settings.SettingsLoader.Instance.ServerAddress)));
            //Header
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Timeout = 20000;
            //Write data
            
            string postData =
                JsonConvert.SerializeObject(new{username = "<username>",
                                                password = "<password>"});
            var data = Encoding.UTF8.GetBytes(postData);
            
            //Send
            
            using (Stream stream = httpWebRequest.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            var result = new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();
            var tokens = JsonConvert.DeserializeObject<TokenObtainPair>(result);
            return tokens;
        }

        public List<FingerprintModel> GetFingerprints()
        {
            // The server's own Id values are not carried over; each copy gets a fresh sequential
            // Id.
            var results = GetRequest<List<FingerprintModel>>("finger/all");

            var fingerprints = new List<FingerprintModel>(results.Count);
            int id = 0;
            foreach (var result in results)
            {
                var finger = new FingerprintModel();
                finger.Fingerprint = result.Fingerprint;
                finger.Number = result.Number;
                finger.EmployeeId = result.EmployeeId;
                // Ids follow response order starting at 0, so three results get Ids 0, 1 and 2.
                finger.Id = id;
                fingerprints.Add(finger);
                id++;
            }
            return fingerprints;
        }

        #region Services
        private T GetRequest<T>(string methodPath)
        {
            // The Uri(base, relative) constructor resolves methodPath against the base; if the
            // base has no trailing slash its last path segment is replaced.
            var request = System.Net.WebRequest.CreateHttp(new Uri(_serverAddress, methodPath));
            request.Method = "GET";
            request.Timeout = _timeout;
            request.Credentials = CredentialCache.DefaultCredentials;
            // Every GET carries the token passed to the constructor in a header named "token".
            request.Headers.Add("token", _token);
           
            try
            {
                var response = request.GetResponse();
                var responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();
                
                // The whole body is read as text before deserializing, so a JSON shape that
                // doesn't match T surfaces as a Newtonsoft exception, not a WebException.
                return JsonConvert.DeserializeObject<T>(responseString);
            }
            catch (WebException ex)
            {
                throw ex;
            }
            finally
            {
                
            }
        }



        private bool TryParseCard(string card, out int result)
        {
            // Hex is tried first, so an all-digit string such as "10" is read as hex and yields
            // 16; negative results such as from "FFFFFFFF" are rejected.
            if (int.TryParse(card, System.Globalization.NumberStyles.HexNumber, System.Globalization.NumberFormatInfo.CurrentInfo, out result) && result >= 0)
                return true;

            // Decimal is reached only when hex parsing fails, for example a nine-digit number that
            // overflows a hex int but fits in decimal.
            if (int.TryParse(card, out result) && result >= 0)
                return true;

            // A null card is matched as an empty string; the pattern accepts exactly three digits,
            // a comma and five digits.
            var matches = System.Text.RegularExpressions.Regex.Matches(card ?? string.Empty, @"^(\d{3}),(\d{5})$");
            if (matches.Count == 1 && matches[0].Groups.Count == 3)
            {
                var org = int.Parse(matches[0].Groups[1].Value);
                var fct = int.Parse(matches[0].Groups[2].Value);

                // The first part must fit in a byte and the second in a ushort, so "300,00001" or
                // "001,70000" are rejected.
                if (org >= 0 && org <= 255 && fct >= 0 && fct <= ushort.MaxValue)
                {
                    // The first part goes in the upper bits: "012,34567" gives (12 << 16) + 34567
                    // = 786432 + 34567 = 820999.
                    result = (org << 16) + fct;
                    return true;
                }
            }
            return false;
        }
        #endregion Services
    }


}
