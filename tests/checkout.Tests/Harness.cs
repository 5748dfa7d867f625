using System.Net;
using System.Net.Sockets;
using _norririo.checkout;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

// SNAP_COMMON and FPTR_USB_DEVICES are process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace checkout.Tests
{
    /// <summary>
    /// The cloud stand-in on a free localhost port, and the program started on a register of its own.
    /// </summary>
    public static class Harness
    {
        public static readonly string Url;

        private static readonly HttpClient http = new HttpClient();

        static Harness()
        {
            string url = Url = FreeUrl();
            new Thread(() => Cloud.Program.Main(new[] { url })) { IsBackground = true }.Start();
            WaitFor(Log);
        }

        /// <summary>A localhost address on a port where nothing listens.</summary>
        public static string FreeUrl()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = $"http://localhost:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            return url;
        }

        /// <summary>What probe answers first that is not null; a probe that throws (a file being
        /// written, a server starting) is asked again.</summary>
        public static T WaitFor<T>(Func<T> probe, int seconds = 30) where T : class
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            for (T found = null; ; Thread.Sleep(200))
            {
                try { found = probe(); } catch (Exception) { }
                if (found != null) return found;
                Assert.True(DateTime.Now < deadline, "timed out");
            }
        }

        public static JArray Log() => JArray.Parse(http.GetStringAsync(Url + "log").Result);

        /// <summary>The bodies of the requests on path that contain text, in order.</summary>
        public static List<string> Bodies(string path, string text) =>
            Log().Where(request => (string)request["path"] == path && ((string)request["body"]).Contains(text)).Select(request => (string)request["body"]).ToList();

        public static JObject Body(string path, string text) => JObject.Parse(WaitFor(() => Bodies(path, text).FirstOrDefault()));

        public static void Post(string path, string body) => http.PostAsync(Url + path, new StringContent(body)).Result.EnsureSuccessStatusCode();

        /// <summary>A SNAP_COMMON folder whose settings hold devices and point at the stand-in.</summary>
        public static string Snap(JObject devices)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "appsettings.json"), new JObject
            {
                ["devices"] = devices,
                ["registerUrl"] = Url + "cloudfprint/api/register",
                ["pushUrl"] = Url + "cloudfprint/v2/push/sendPush.php",
            }.ToString());
            Environment.SetEnvironmentVariable("SNAP_COMMON", folder);
            return folder;
        }

        /// <summary>The registers kept in the settings, by their "sn…" names.</summary>
        public static List<JProperty> Kept(string folder) =>
            JObject.Parse(File.ReadAllText(Path.Combine(folder, "appsettings.json")))["devices"].Children<JProperty>().Where(device => device.Name.StartsWith("sn")).ToList();

        public static void StartProgram() => Program.CreateHostBuilder(Array.Empty<string>()).Build().Start();

        /// <summary>Runs the program on a register at a new port file; returns once it polls the hub.</summary>
        public static (string Folder, string PortFile, string DeviceId) StartRegister()
        {
            string portFile = Path.GetTempFileName();
            string folder = Snap(new JObject { ["kassa"] = new JObject { ["port"] = "TTY$" + portFile } });
            StartProgram();
            string id = WaitFor(() => (string)Kept(folder).FirstOrDefault()?.Value["deviceId"]);
            WaitFor(() => Bodies("/devices/" + id + "/messages/deviceBound", "").FirstOrDefault());
            return (folder, portFile, id);
        }

        public static JObject Position(string name, double price, double quantity, string productId = null) =>
            new JObject { ["type"] = "position", ["name"] = name, ["price"] = price, ["quantity"] = quantity, ["product_id"] = productId };

        /// <summary>A cash sell task of two positions, 250.50 in all, with a task_id of its own.</summary>
        public static JObject SellTask(JObject cloudfprintData = null)
        {
            var data = new JObject { ["task_id"] = Guid.NewGuid().ToString(), ["urlevent"] = Url + "event" };
            data.Merge(cloudfprintData);
            return new JObject
            {
                ["type"] = "sell",
                ["electronically"] = false,
                ["operator"] = new JObject { ["name"] = "Иванов" },
                ["items"] = new JArray(Position("Чай", 100, 2), Position("Сахар", 50.5, 1)),
                ["payments"] = new JArray(new JObject { ["type"] = "cash", ["sum"] = 250.5 }),
                ["cloudfprintData"] = data,
            };
        }

        public static void Send(string deviceId, JObject task) => Post("devices/" + deviceId + "/messages/deviceBound", task.ToString());

        /// <summary>Sends the task to the hub and answers what the program posted to its urlevent.</summary>
        public static JObject Result(string deviceId, JObject task)
        {
            Send(deviceId, task);
            return Body("/event", (string)task["cloudfprintData"]["task_id"]);
        }
    }
}
