/*
 * Starts one IotHubClient per configured device whose port lacks "USB$", awaiting each Run in turn
 * and keeping the clients in a list. Only when no such device exists does it ask the driver for
 * USB ports and start a client for each one.
 */
using Atol.Drivers10.Fptr;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace _norririo.checkout
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private List<IotHubClient> iotHubClients;
        private readonly IConfiguration Configuration;

        public Worker(ILogger<Worker> logger, IConfiguration conf)
        {
            _logger = logger;
            Configuration = conf;
            iotHubClients = new List<IotHubClient>();
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var devices = Configuration.GetSection("devices").GetChildren();
            // A device with no port counts as empty, so it passes this filter and is run with "".
            foreach (var device in devices.Where(s => !(s["port"] ?? "").Contains("USB$")).ToList())
            {
                IotHubClient iotHubClient = new IotHubClient();
                await iotHubClient.Run(device["port"] ?? "", Configuration);
                iotHubClients.Add(iotHubClient);
            }

            // Same filter as above, so configured "USB$" ports are never run directly and only
            // trigger discovery.
            if (devices.Where(s => !(s["port"] ?? "").Contains("USB$")).ToList().Count == 0)
            {
                var usbs = getAvailableDevicePorts();
                foreach (var port in usbs)
                {
                    // "auto" is skipped only when more than one entry exists: entries "auto" and
                    // "1" start only "USB$1", while a lone "auto" starts "USB$auto".
                    if (!((port["key"]?.ToString() ?? "").Equals("auto") && usbs.Count > 1)) {
                        IotHubClient iotHubClient = new IotHubClient();
                        await iotHubClient.Run("USB$" + port["key"]?.ToString(), Configuration);
                        iotHubClients.Add(iotHubClient);
                    }
                }
            }

        }

        private JArray getAvailableDevicePorts()
        {
            IFptr fptr = new Fptr();
            Console.WriteLine(fptr.version());

            fptr.setParam(65652, "UsbDevicePath");
            fptr.utilMapping();
            Console.WriteLine(fptr.getParamString(65653));
            // The driver output is wrapped as {"result": ...}, so it must be JSON, and a JSON
            // array for the cast on return.
            JObject res = JObject.Parse("{\"result\": " + fptr.getParamString(65653) + "}");
            fptr.destroy();

            return (JArray)res["result"];
        }
    }
}
