// Stand-in for the servers the app talks to: the code server, the configuration/licence server
// and the file hosting of the links in its codes. Bound to 127.0.0.1; every answer is worked out
// from its data folder and the request. The licence part always refuses.

using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Server
{
    public class CodeServer : IDisposable
    {
        static readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".txt", "text/plain" }, { ".pdf", "application/pdf" }, { ".html", "text/html" }, { ".htm", "text/html" },
            { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".apk", "application/vnd.android.package-archive" },
            { ".zip", "application/zip" },
        };

        readonly HttpListener listener = new HttpListener();
        readonly string dataFolder;
        readonly ConcurrentDictionary<string, bool> tokens = new ConcurrentDictionary<string, bool>();

        public string Url { get; }

        public CodeServer(int port, string dataFolder)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            this.dataFolder = dataFolder;
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Loop);
        }

        public void Dispose()
        {
            try
            {
                listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                Handle(context.Request, response);
            }
            catch (Exception error)
            {
                try
                {
                    Send(response, 500, "text/plain", Encoding.UTF8.GetBytes(error.Message), true);
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            bool get = request.HttpMethod == "GET";
            if (get && path == "/api/config")
                Json(response, Config(request));
            else if (get && path.StartsWith("/api/code/"))
                Json(response, Code(path.Substring("/api/code/".Length), request.Headers["Authorization"]));
            else if ((get || request.HttpMethod == "HEAD") && path.StartsWith("/files/"))
                File(path.Substring("/files/".Length), response, get);
            else
                Send(response, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"), true);
        }

        JsonObject Config(HttpListenerRequest request)
        {
            var config = Read("config.json");
            string key = request.Headers["licence"];
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = true;
            config["licence"] = new JsonObject
            {
                ["success"] = false,
                ["message"] = string.IsNullOrWhiteSpace(key) ? "No licence key was given" : "The licence key " + key + " is not valid",
            };
            config["testmode"] = "off";
            config["token"] = token;
            config["ip"] = request.RemoteEndPoint.Address.ToString();
            return config;
        }

        JsonObject Code(string code, string token)
        {
            if (token == null || !tokens.ContainsKey(token))
                return new JsonObject { ["status"] = "401", ["message"] = "The token is missing or was not issued by this server" };
            var entry = Read("codes.json")[code] as JsonObject;
            if (entry == null)
                return new JsonObject { ["status"] = "404", ["message"] = "The code " + code + " was not found" };
            var answer = new JsonObject { ["status"] = "200" };
            foreach (var field in entry)
                answer[field.Key] = field.Value?.DeepClone();
            if (answer["apks"] is JsonArray apks)
            {
                foreach (var apk in apks.OfType<JsonObject>())
                {
                    foreach (string name in new[] { "download_url", "logo_url" })
                    {
                        string link = (string)apk[name];
                        if (link != null && link.StartsWith("/files/"))
                            apk[name] = Url + link;
                    }
                }
            }
            return answer;
        }

        void File(string name, HttpListenerResponse response, bool body)
        {
            string file = Path.Combine(dataFolder, "files", name);
            if (name.Length == 0 || name.Contains('/') || name.Contains('\\') || name.Contains("..") || !System.IO.File.Exists(file))
            {
                Send(response, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"), body);
                return;
            }
            response.AddHeader("Content-Disposition", "attachment; filename=\"" + name + "\"");
            string type = types.TryGetValue(Path.GetExtension(name), out var known) ? known : "application/octet-stream";
            Send(response, 200, type, System.IO.File.ReadAllBytes(file), body);
        }

        JsonObject Read(string name)
        {
            return (JsonObject)JsonNode.Parse(System.IO.File.ReadAllText(Path.Combine(dataFolder, name)));
        }

        static void Json(HttpListenerResponse response, JsonObject answer)
        {
            Send(response, 200, "application/json", Encoding.UTF8.GetBytes(answer.ToJsonString()), true);
        }

        static void Send(HttpListenerResponse response, int status, string type, byte[] content, bool body)
        {
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = content.Length;
            if (body)
                response.OutputStream.Write(content, 0, content.Length);
        }
    }
}
