// Stand-in for the vendor's REST gateway (…/qpm/v1/lime/), its download host and the telematics
// storage, on http://127.0.0.1:<port>/. It answers from a data folder:
//   catalog.json                       the catalog (packages filtered by OS and arch on request)
//   users.json                         [{"username","partyId","roles","qgroups"}]
//   files/<filename>                   package files, found by the tokenId the catalog gives them
//   releasenotes/<componentId>/<version>/<file>
//   projectfiles/<componentId>/<version>/<name>.QIKproj
//   entitlements/<productId>.json      the product's licence groups
//   chipsets.json                      the chipset entitlement catalog
//   uploads/<productId>/<name>         telematics files it was sent
// It is also the licence server, and it refuses every activation, deactivation, verification and
// recovery. Start: mono QpmServer.exe <data folder> [port]   (port 8780 unless given)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QpmServer
{
    public static class Server
    {
        private const string Gateway = "/qpm/v1/lime/";
        private const string Telematics = "/telematics/storage/telematics-prod/";
        private static string data;
        private static string baseUrl;

        public static int Main(string[] args)
        {
            if (args.Length < 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("Usage: QpmServer.exe <data folder> [port]");
                return 2;
            }
            data = Path.GetFullPath(args[0]);
            int port = args.Length > 1 ? int.Parse(args[1]) : 8780;
            baseUrl = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine("Listening on " + baseUrl + " with data " + data);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    Reply(context, 500, e.Message);
                }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);

            if (path.StartsWith("/files/"))
            {
                ServeFile(context, FileForToken(path.Substring("/files/".Length)));
            }
            else if (path.StartsWith("/releasenotes/") || path.StartsWith("/cloudfront.net/qikprojfiles/"))
            {
                ServeFile(context, Path.Combine(data, DataFileOf(request, path)));
            }
            else if (path.StartsWith(Telematics) && request.HttpMethod == "PUT")
            {
                if (!HasToken(request)) { Reply(context, 401, "Unauthorized"); return; }
                string target = Path.Combine(data, "uploads", path.Substring(Telematics.Length));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var file = File.Create(target)) request.InputStream.CopyTo(file);
                Reply(context, 201, "");
            }
            else if (path.StartsWith(Gateway))
            {
                if (!HasToken(request)) { Reply(context, 403, "{\"error\":\"invalid_token\"}"); return; }
                Gate(context, path.Substring(Gateway.Length));
            }
            else
            {
                Reply(context, 404, "Not found");
            }
        }

        private static void Gate(HttpListenerContext context, string command)
        {
            var query = context.Request.QueryString;
            string[] parts = command.Split('/');
            switch (context.Request.HttpMethod + " " + parts[0])
            {
                case "GET user_profile":
                    JToken user = ReadJson("users.json")?.FirstOrDefault(u => string.Equals((string)u["username"], parts[1], StringComparison.OrdinalIgnoreCase));
                    if (user == null) { ServerError(context, 400, "User " + parts[1] + " is not in the directory"); return; }
                    Reply(context, 200, user.ToString());
                    return;
                case "GET catalog":
                    JObject catalog = (JObject)ReadJson("catalog.json");
                    if (parts.Length > 1 && parts[1] == "version")
                    {
                        Reply(context, 200, new JObject { ["version"] = catalog["version"], ["lastChanged"] = catalog["lastChanged"] }.ToString());
                        return;
                    }
                    string os = query["OS"] == "macOS" ? "OSX" : query["OS"];
                    string arch = query["archtype"];
                    var packages = ((JArray)catalog["packages"] ?? new JArray()).Where(p =>
                        (os == null || Same(p["targetOS"], os)) && (arch == null || Same(p["targetArch"], arch) || Same(p["targetArch"], "any"))).ToList();
                    catalog["packages"] = new JArray(packages);
                    Reply(context, 200, catalog.ToString());
                    return;
                case "GET download":
                    // download/v2/<token>, download/direct/<token>, download/releasenotes[/direct]/<id>/<version>/<os>
                    if (parts[1] == "releasenotes")
                    {
                        ReleaseNotes(context, parts.Skip(parts[2] == "direct" ? 3 : 2).ToArray());
                        return;
                    }
                    string token = parts.Last();
                    if (FileForToken(token) == null) { ServerError(context, 404, "Unknown file token " + token); return; }
                    Reply(context, 200, baseUrl + "files/" + token);
                    return;
                case "GET components":
                    if (parts[1] != "brivetorProjFile") break;
                    string folder = Path.Combine(data, "projectfiles", query["componentUuid"] ?? "", query["version"] ?? "");
                    string project = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.QIKproj").FirstOrDefault() : null;
                    if (project == null) { ServerError(context, 404, "No project file"); return; }
                    Reply(context, 200, $"{baseUrl}cloudfront.net/qikprojfiles/{Path.GetFileNameWithoutExtension(project)}.QIKproj?c={query["componentUuid"]}&v={query["version"]}");
                    return;
                case "GET products":
                    Reply(context, 200, ReadJson(Path.Combine("entitlements", parts[1] + ".json"))?.ToString() ?? "[]");
                    return;
                case "GET entitlements":
                    JToken chipsets = ReadJson("chipsets.json");
                    if (chipsets == null) { ServerError(context, 404, "No chipset catalog"); return; }
                    Reply(context, 200, chipsets.ToString());
                    return;
                case "PUT activate":
                case "PUT deactivate":
                case "PUT verify":
                case "PUT recover":
                    ServerError(context, 400, "The licence server refuses " + parts[0]);
                    return;
            }
            Reply(context, 404, "Not found");
        }

        private static void ReleaseNotes(HttpListenerContext context, string[] idVersion)
        {
            string folder = Path.Combine(data, "releasenotes", idVersion[0], idVersion[1]);
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
            if (files.Length == 0)
            {
                Reply(context, 200, new JObject { ["success"] = false, ["status"] = "No files found for given component, version, targetos details" }.ToString());
                return;
            }
            var entries = files.Select(f => new JObject
            {
                ["key"] = Path.GetFileName(f),
                ["value"] = baseUrl + "releasenotes/" + Uri.EscapeDataString(idVersion[0]) + "/" + Uri.EscapeDataString(idVersion[1]) + "/" + Uri.EscapeDataString(Path.GetFileName(f))
            });
            Reply(context, 200, new JObject { ["success"] = true, ["status"] = "OK", ["fileUrlMap"] = new JObject { ["entry"] = new JArray(entries) } }.ToString());
        }

        /// <summary>
        /// The package file whose catalog entry has this token.
        /// </summary>
        private static string FileForToken(string token)
        {
            var files = ReadJson("catalog.json")?["packages"]?.SelectMany(p => p["componentsV2"] ?? new JArray()).SelectMany(c => c["files"] ?? new JArray());
            string name = (string)files?.FirstOrDefault(f => (string)f["tokenId"] == token)?["filename"];
            return name == null ? null : Path.Combine(data, "files", name);
        }

        /// <summary>
        /// The data file behind a release note or project file address that this server gave out.
        /// </summary>
        private static string DataFileOf(HttpListenerRequest request, string path) => path.TrimStart('/').Replace("cloudfront.net/qikprojfiles/", "projectfiles/" + request.QueryString["c"] + "/" + request.QueryString["v"] + "/");

        private static bool Same(JToken value, string text) => string.Equals((string)value, text, StringComparison.OrdinalIgnoreCase);

        private static bool HasToken(HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"] ?? "";
            return authorization.StartsWith("Bearer ") && authorization.Substring(7).Trim().Length > 0;
        }

        private static JToken ReadJson(string name)
        {
            string path = Path.Combine(data, name);
            return File.Exists(path) ? JToken.Parse(File.ReadAllText(path)) : null;
        }

        private static void ServerError(HttpListenerContext context, int status, string message)
        {
            Reply(context, status, JsonConvert.SerializeObject(new { errorCode = status, errorId = status, errorMessage = message, errorDetails = "" }));
        }

        private static void ServeFile(HttpListenerContext context, string path)
        {
            if (path == null || !File.Exists(path) || !Path.GetFullPath(path).StartsWith(data))
            {
                Reply(context, 404, "Not found");
                return;
            }
            context.Response.StatusCode = 200;
            context.Response.ContentLength64 = new FileInfo(path).Length;
            using (var file = File.OpenRead(path)) file.CopyTo(context.Response.OutputStream);
            context.Response.Close();
        }

        private static void Reply(HttpListenerContext context, int status, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = body.StartsWith("{") || body.StartsWith("[") ? "application/json" : "text/plain";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
