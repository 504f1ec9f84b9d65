// Stand-in for the product's ACS (biometric) server: JSON REST under {prefix}api/0/ over HttpListener,
// token sign-in (POST token/ -> access/refresh pair, then "Authorization: Bearer <access>"),
// an in-memory store seeded from a JSON data file, and the old server's user/all and finger/all
// (header "token"). Licence calls always refuse: token/license/ and user/create/ answer 403,
// license/update/{org}/ answers 403, devicelicense/ counts 0 for every module.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AcsServer
{
    public class AcsServer : IDisposable
    {
        public const string BasePath = "api/0/";

        // Licence modules the plugins ask device licences for
        private static readonly string[] LicenseModules = { "21016318", "36029701", "36050118" };

        private static readonly string[] Collections =
            { "organization", "server", "zone", "orgunit", "employee", "fingerprint", "face", "controller", "role", "user", "orgaccess", "event" };

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, List<JObject>> _store = new Dictionary<string, List<JObject>>();
        private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();
        private readonly object _locker = new object();
        private JObject _oldServer;

        public string Prefix { get; }

        public Uri BaseAddress => new Uri(new Uri(Prefix), BasePath);

        public AcsServer(string prefix, string dataPath)
        {
            Prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            var data = JObject.Parse(File.ReadAllText(dataPath));
            foreach (var name in Collections)
                _store[name] = (data[name] as JArray ?? new JArray()).Cast<JObject>().ToList();
            _oldServer = data["oldServer"] as JObject ?? new JObject();
            _listener.Prefixes.Add(Prefix);
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(OnContext, null);
            Console.WriteLine($"[AcsServer] Listening on {BaseAddress}");
        }

        public void Dispose()
        {
            if (_listener.IsListening)
                _listener.Stop();
            _listener.Close();
        }

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return; // stopped
            }

            int status;
            JToken answer;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                lock (_locker)
                    status = Handle(context.Request, body, out answer);
            }
            catch (JsonException ex)
            {
                status = 400;
                answer = Detail("Malformed JSON: " + ex.Message);
            }
            catch (Exception ex)
            {
                status = 500;
                answer = Detail(ex.Message);
            }

            Console.WriteLine($"[AcsServer] {context.Request.HttpMethod} {context.Request.Url.PathAndQuery} -> {status}");
            try
            {
                var bytes = Encoding.UTF8.GetBytes(answer?.ToString(Formatting.None) ?? "");
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AcsServer] Failed to answer: {ex.Message}");
            }
        }

        private int Handle(HttpListenerRequest request, string body, out JToken answer)
        {
            var path = request.Url.AbsolutePath;
            var root = new Uri(Prefix).AbsolutePath + BasePath;
            if (!path.StartsWith(root))
                return NotFound(out answer);
            var parts = path.Substring(root.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var route = string.Join("/", parts);
            var method = request.HttpMethod;

            if (route == "token" && method == "POST")
                return SignIn(ParseObject(body), out answer);

            // the old server: its own token header
            if ((route == "user/all" || route == "finger/all") && method == "GET")
            {
                if (request.Headers["token"] != (string)_oldServer["token"])
                {
                    answer = Detail("Invalid token.");
                    return 401;
                }
                answer = (_oldServer[route == "user/all" ? "users" : "fingers"] as JArray) ?? new JArray();
                return 200;
            }

            var auth = request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !_tokens.TryGetValue(auth.Substring(7), out var username))
            {
                answer = Detail("Authentication credentials were not provided or are invalid.");
                return 401;
            }
            var orgs = OrgsOf(username);

            if (route == "token/license" || route == "user/create" || (parts.Length == 3 && parts[0] == "license" && parts[1] == "update"))
            {
                answer = Detail("No licence for this server.");
                return 403;
            }

            if (route == "devicelicense" && method == "GET")
            {
                answer = new JArray(_store["organization"].SelectMany(o => LicenseModules.Select(m =>
                    new JObject { ["OrganizationId"] = o["Id"], ["ModuleId"] = m, ["Total"] = 0, ["Used"] = 0 })));
                return 200;
            }

            if (parts.Length == 0 || !_store.ContainsKey(parts[0]) || parts.Length > 2)
                return NotFound(out answer);

            var items = _store[parts[0]];
            if (parts.Length == 1)
            {
                if (method == "GET")
                {
                    answer = new JArray(Filter(parts[0], Visible(parts[0], items, orgs), request.QueryString).Select(Output));
                    return 200;
                }
                if (method == "POST")
                {
                    var item = ParseObject(body);
                    item["Id"] = items.Count == 0 ? 1 : items.Max(i => (int)i["Id"]) + 1;
                    if (parts[0] == "face" && request.QueryString["controller"] != null)
                        item["Controller"] = request.QueryString["controller"];
                    items.Add(item);
                    answer = Output(item);
                    return 201;
                }
                return NotAllowed(out answer);
            }

            if (!int.TryParse(parts[1], out var id))
                return NotFound(out answer);
            var found = Visible(parts[0], items, orgs).FirstOrDefault(i => (int)i["Id"] == id);
            if (found == null)
                return NotFound(out answer);

            switch (method)
            {
                case "GET":
                    answer = Output(found);
                    return 200;
                case "PUT":
                    var replaced = ParseObject(body);
                    replaced["Id"] = id;
                    items[items.IndexOf(found)] = replaced;
                    answer = Output(replaced);
                    return 200;
                case "PATCH":
                    foreach (var property in ParseObject(body).Properties().Where(p => p.Name != "Id"))
                        found[property.Name] = property.Value;
                    answer = Output(found);
                    return 200;
                case "DELETE":
                    // what carries IsDeleted is marked deleted, the rest is removed
                    if (found["IsDeleted"] != null)
                        found["IsDeleted"] = true;
                    else
                        items.Remove(found);
                    answer = null;
                    return 204;
                default:
                    return NotAllowed(out answer);
            }
        }

        private int SignIn(JObject credentials, out JToken answer)
        {
            var user = _store["user"].FirstOrDefault(u =>
                (string)u["username"] == (string)credentials["username"] && (string)u["password"] == (string)credentials["password"]);
            if (user == null)
            {
                answer = Detail("No active account found with the given credentials");
                return 401;
            }
            var access = Guid.NewGuid().ToString("N");
            _tokens[access] = (string)user["username"];
            answer = new JObject { ["access"] = access, ["refresh"] = Guid.NewGuid().ToString("N") };
            return 200;
        }

        // Organizations a user sees: staff (the service accounts) all of them (null), others those of their org access
        private HashSet<int> OrgsOf(string username)
        {
            var user = _store["user"].FirstOrDefault(u => (string)u["username"] == username);
            if ((bool?)user?["is_staff"] == true)
                return null;
            return new HashSet<int>(_store["orgaccess"].Where(a => (int)a["User"] == (int?)user?["Id"]).Select(a => (int)a["Org"]));
        }

        private IEnumerable<JObject> Visible(string collection, IEnumerable<JObject> items, HashSet<int> orgs)
        {
            if (orgs == null || collection == "user")
                return items;
            switch (collection)
            {
                case "organization":
                    return items.Where(i => orgs.Contains((int)i["Id"]));
                case "event":
                    return items.Where(i => orgs.Contains((int?)i["OrganizationId"] ?? 0));
                case "controller":
                    var units = _store["orgunit"].Where(u => orgs.Contains((int)u["Org"])).Select(u => (int)u["Id"]).ToList();
                    return items.Where(i => units.Contains((int?)i["OrgUnit"] ?? 0));
                case "fingerprint":
                case "face":
                    var employees = _store["employee"].Where(e => orgs.Contains((int)e["Org"])).Select(e => (int)e["Id"]).ToList();
                    return items.Where(i => employees.Contains((int?)i["Owner"] ?? 0));
                default:
                    return items.Where(i => orgs.Contains((int?)i["Org"] ?? 0));
            }
        }

        private static IEnumerable<JObject> Filter(string collection, IEnumerable<JObject> items, System.Collections.Specialized.NameValueCollection query)
        {
            if (query["with_deleted"] != "true")
                items = items.Where(i => i["IsDeleted"] == null || !(bool)i["IsDeleted"]);
            if (collection == "user" && query["username"] != null)
                items = items.Where(i => (string)i["username"] == query["username"]);
            if (query["owner"] != null)
                items = items.Where(i => (string)i["Owner"] == query["owner"]);
            return items;
        }

        // users go out without their passwords
        private static JObject Output(JObject item)
        {
            if (item["password"] == null)
                return item;
            var copy = (JObject)item.DeepClone();
            copy.Remove("password");
            return copy;
        }

        private static JObject ParseObject(string body)
        {
            if (!(JToken.Parse(body) is JObject item))
                throw new JsonReaderException("A JSON object is expected");
            return item;
        }

        private static JObject Detail(string text) => new JObject { ["detail"] = text };

        private static int NotFound(out JToken answer)
        {
            answer = Detail("Not found.");
            return 404;
        }

        private static int NotAllowed(out JToken answer)
        {
            answer = Detail("Method not allowed.");
            return 405;
        }
    }
}
