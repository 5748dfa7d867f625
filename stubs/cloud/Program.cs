// STAND-IN for the servers the program talks to and that can't be had here: the register server
// (POST /cloudfprint/api/register), the IoT hub's device API (/devices/<id>/...), the portal's REST
// API (POST /rest/<method>), the push service (POST /cloudfprint/v2/push/sendPush.php) and a task's
// urlevent (any other POST). Every request is printed as one line and kept; GET /log answers them.
// Start: dotnet run --project stubs/cloud -- http://localhost:<port>/
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Cloud
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            string host = new Uri(args[0]).Authority;
            var log = new JArray();
            var keys = new Dictionary<string, byte[]>();
            var queues = new Dictionary<string, List<(string ETag, string Body, DateTime Locked)>>();
            var products = new Dictionary<string, JObject>();
            Console.WriteLine("cloud stand-in listening on " + args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                string path = request.Url.AbsolutePath;
                string[] parts = path.Trim('/').Split('/');
                if (!(request.HttpMethod == "GET" && path == "/log"))
                {
                    log.Add(new JObject { ["method"] = request.HttpMethod, ["path"] = path, ["body"] = body });
                    Console.WriteLine($"{request.HttpMethod} {path} {body.ReplaceLineEndings(" ")}");
                }
                int status = 200;
                string answer = "";
                try
                {
                    if (request.HttpMethod == "GET" && path == "/log")
                    {
                        answer = log.ToString();
                    }
                    else if (path == "/cloudfprint/api/register")
                    {
                        string id = (string)JObject.Parse(body)["id"];
                        if (!keys.ContainsKey(id)) keys[id] = RandomNumberGenerator.GetBytes(32);
                        answer = new JObject { ["connString"] = $"HostName={host};DeviceId={id};SharedAccessKey={Convert.ToBase64String(keys[id])}" }.ToString();
                    }
                    else if (parts[0] == "devices" && parts.Length == 3 && parts[2] == "key")
                    {
                        keys[parts[1]] = RandomNumberGenerator.GetBytes(32);
                    }
                    else if (parts[0] == "devices" && parts.Length >= 4)
                    {
                        List<(string ETag, string Body, DateTime Locked)> queue = queues.TryGetValue(parts[1], out var q) ? q : queues[parts[1]] = new();
                        if (request.HttpMethod == "POST")
                        {
                            queue.Add((Guid.NewGuid().ToString("N"), body, DateTime.MinValue));
                        }
                        else if (!Signed(request.Headers["Authorization"], host + "/devices/" + parts[1], keys.GetValueOrDefault(parts[1])))
                        {
                            status = 401;
                        }
                        else if (request.HttpMethod == "DELETE")
                        {
                            queue.RemoveAll(message => message.ETag == parts[^1]);
                        }
                        else if (queue.FindIndex(message => message.Locked < DateTime.Now) is int next && next < 0)
                        {
                            status = 204;
                        }
                        else
                        {
                            // A message handed out stays locked to its receiver for 30 s or until completed.
                            queue[next] = queue[next] with { Locked = DateTime.Now.AddSeconds(30) };
                            context.Response.Headers["ETag"] = "\"" + queue[next].ETag + "\"";
                            answer = queue[next].Body;
                        }
                    }
                    else if (parts[0] == "rest")
                    {
                        JObject call = body.StartsWith('{') ? JObject.Parse(body) : new JObject();
                        string id = call["id"]?.ToString() ?? "";
                        if (parts[^1] == "catalog.product.update")
                        {
                            if (!products.ContainsKey(id)) products[id] = new JObject();
                            products[id].Merge(call["fields"]);
                        }
                        answer = new JObject { ["result"] = parts[^1] == "catalog.product.get" ? new JObject { ["product"] = products.GetValueOrDefault(id) } : true }.ToString();
                    }
                }
                catch (Exception e)
                {
                    status = 400;
                    answer = e.Message;
                }

                try
                {
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer));
                    context.Response.Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }

        // Checks "SharedAccessSignature sr=…&sig=…&se=…" against the device's latest key.
        private static bool Signed(string authorization, string resource, byte[] key)
        {
            if (key == null || authorization == null || !authorization.StartsWith("SharedAccessSignature ")) return false;
            var fields = authorization.Substring(22).Split('&').Select(field => field.Split('=', 2)).ToDictionary(field => field[0], field => WebUtility.UrlDecode(field[1]));
            if (fields.GetValueOrDefault("sr") != resource || !long.TryParse(fields.GetValueOrDefault("se"), out long expiry) || expiry < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return false;
            // The signed text uses the resource as it stands, as the DeviceClient stub signs it. A
            // real hub signs the URL-encoded resource and also takes tokens signed with a shared
            // access policy key.
            byte[] expected = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(resource + "\n" + expiry));
            return CryptographicOperations.FixedTimeEquals(expected, Convert.FromBase64String(fields.GetValueOrDefault("sig") ?? ""));
        }
    }
}
