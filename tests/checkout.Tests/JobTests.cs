using System.Net;
using System.Text;
using _norririo.checkout;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;
using static checkout.Tests.Harness;

namespace checkout.Tests
{
    /// <summary>One test for each job of the program, run as the program runs.</summary>
    public class JobTests
    {
        [Fact]
        public void StartSetsUpTheRegisterAndPrintsTheReadySlip()
        {
            // The old writer is kept so the finally block can put it back; Console.Out is
            // process-wide, and later tests would otherwise write into this capture.
            TextWriter console = Console.Out;
            var paper = new StringWriter();
            // The program writes from its own threads and a plain StringWriter isn't thread-safe,
            // so the synchronized wrapper serializes writes into the captured slip text.
            Console.SetOut(TextWriter.Synchronized(paper));
            try
            {
                var (folder, portFile, id) = StartRegister();
                JToken kept = Kept(folder).Single().Value;
                Assert.Equal("notset", (string)kept["domain"]);
                Assert.True(Guid.TryParse(id, out _));
                // Only the prefix is checked, so anything the program keeps after the file path in
                // the port setting does not fail the test.
                Assert.StartsWith("TTY$" + portFile, (string)kept["port"]);
                Assert.Contains("Касса готова к работе", paper.ToString());
                // The ready slip carries a link built from the kept domain, still notset, and the
                // new device id.
                Assert.Contains("https://norririo.example/startcp/notset/" + id, paper.ToString());

                // A register that can't be reached stops the program, not the process.
                Snap(new JObject { ["gone"] = new JObject { ["port"] = "TTY$" + portFile + ".gone" } });
                IHost host = Program.CreateHostBuilder(Array.Empty<string>()).Build();
                host.Start();
                // ApplicationStopping is signalled when the program stops itself; waiting on its
                // handle for up to 30000 ms proves the stop while the test process goes on.
                Assert.True(host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.WaitHandle.WaitOne(30000));
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void UsbDiscoveryStartsAClientForEachRegisterAndAutoOnlyWhenSole()
        {
            // A 32-digit hex name without dashes ("N" format), so these device names can't match
            // those of another run.
            string key = Guid.NewGuid().ToString("N");
            try
            {
                // Two comma-separated USB names: one register should be kept per name, each with
                // the port USB$name$, in list order.
                Environment.SetEnvironmentVariable("FPTR_USB_DEVICES", key + "a," + key + "b");
                string folder = Snap(new JObject());
                StartProgram();
                // The pattern match yields null until exactly two registers are kept, so WaitFor
                // keeps polling while the settings file is still being filled.
                var ports = WaitFor(() => Kept(folder) is var kept && kept.Count == 2 ? kept.Select(device => (string)device.Value["port"]).ToList() : null);
                Assert.Equal(new[] { "USB$" + key + "a$", "USB$" + key + "b$" }, ports);

                // With the variable cleared, a single register on the auto port is expected; the
                // new Snap repoints SNAP_COMMON so this run's settings stay apart from the first
                // run's.
                Environment.SetEnvironmentVariable("FPTR_USB_DEVICES", null);
                folder = Snap(new JObject());
                StartProgram();
                Assert.Equal("USB$auto$", WaitFor(() => (string)Kept(folder).FirstOrDefault()?.Value["port"]));
            }
            finally
            {
                // Cleared even when an assert fails, since programs started later in the process
                // would read it.
                Environment.SetEnvironmentVariable("FPTR_USB_DEVICES", null);
            }
        }

        [Fact]
        public void RegistrationIsTriedAgainUntilTheServerAnswers()
        {
            // The IotHubClient runs directly on a configuration built from the folder, so the test
            // can change registerUrl while it runs.
            string folder = Snap(new JObject());
            IConfiguration conf = new ConfigurationBuilder().SetBasePath(folder).AddJsonFile("appsettings.json").Build();
            conf["registerUrl"] = Url + "register-down";
            _ = Task.Run(() => new IotHubClient().Run("TTY$" + Path.GetTempFileName(), conf));

            string id = WaitFor(() => (string)Kept(folder).FirstOrDefault()?.Value["deviceId"]);
            // The device id is kept in settings before registration succeeds, and a logged request
            // carrying it on the down path proves a failed try.
            Body("/register-down", id);
            // Changing the live configuration is enough: a registration arriving at the new URL
            // shows the client kept trying and read the changed value.
            conf["registerUrl"] = Url + "cloudfprint/api/register";
            JObject registration = Body("/cloudfprint/api/register", id);
            Assert.Equal(IotHubClient.ver, (string)registration["ver"]);
            // A poll of the hub's deviceBound path marks the client as connected after
            // registering.
            WaitFor(() => Bodies("/devices/" + id + "/messages/deviceBound", "").FirstOrDefault());
        }

        [Fact]
        public void HubIsReopenedAfterBadCredentialOrWhileItCannotBeReached()
        {
            var (_, _, id) = StartRegister();
            // The test treats this post to the device's key path as a bad credential; the program
            // should then register once more, so the wait holds until two registrations for this
            // id are logged.
            Post("devices/" + id + "/key", "");
            WaitFor(() => Bodies("/cloudfprint/api/register", id).Count == 2 ? "" : null);
            // A sell task still printed afterwards shows the hub was reopened with the new
            // credential.
            Assert.NotNull(Result(id, SellTask())["fiscalParams"]);

            // The register server names a hub that is down for two openings (the second from the
            // status handler); when it is up it doesn't know the device, which registers there.
            string hub = FreeUrl();
            var register = new HttpListener { Prefixes = { hub } };
            register.Start();
            string folder = Snap(new JObject());
            IConfiguration conf = new ConfigurationBuilder().SetBasePath(folder).AddJsonFile("appsettings.json").Build();
            conf["registerUrl"] = hub + "cloudfprint/api/register";
            _ = Task.Run(() => new IotHubClient().Run("TTY$" + Path.GetTempFileName(), conf));
            HttpListenerContext registration = register.GetContext();
            // The connection string names the register server's own host and port, and that server
            // is closed right after this answer, so the hub can't be reached.
            registration.Response.OutputStream.Write(Encoding.UTF8.GetBytes(new JObject { ["connString"] = $"HostName={new Uri(hub).Authority};DeviceId=none;SharedAccessKey=AAAA" }.ToString()));
            registration.Response.Close();
            register.Close();
            Thread.Sleep(12000);
            new Thread(() => Cloud.Program.Main(new[] { hub })) { IsBackground = true }.Start();
            JObject task = SellTask();
            WaitFor(() => new HttpClient().PostAsync(hub + "devices/" + Kept(folder).Single().Value["deviceId"] + "/messages/deviceBound", new StringContent(task.ToString())).Result.EnsureSuccessStatusCode());
            Assert.NotNull(Body("/event", (string)task["cloudfprintData"]["task_id"])["fiscalParams"]);
        }

        [Fact]
        public void TaskFromTheHubIsPrintedAndReported()
        {
            var (folder, _, id) = StartRegister();
            // The domain in the task data replaces the kept notset domain, as checked below.
            JObject result = Result(id, SellTask(new JObject { ["domain"] = "shop.example" }));

            JToken fiscal = result["fiscalParams"];
            // 250.5 is 100 × 2 for the first position plus 50.5 × 1 for the second.
            Assert.Equal(250.5, (double)fiscal["total"]);
            Assert.Contains("Сахар", (string)result["ticket"]);
            Assert.Contains("ИТОГ =250.50", (string)result["ticket"]);
            DateTime time = (DateTime)fiscal["fiscalDocumentDateTime"];
            // The QR text is rebuilt from the fiscal parameters: the document's date to the
            // minute, the sum with two decimals, then the fn, i and fp values.
            Assert.Equal($"t={time:yyyyMMdd}T{time:HHmm}&s=250.50&fn={fiscal["fnNumber"]}&i={fiscal["fiscalDocumentNumber"]}&fp={fiscal["fiscalDocumentSign"]}&n=1", (string)result["qr"]);
            Assert.Equal("Иванов", (string)result["requestTicket"]["operator"]["name"]);
            Assert.Equal("shop.example", (string)Kept(folder).Single().Value["domain"]);

            // A report task has no items; it is answered without an error and without ticket text.
            JObject report = Result(id, new JObject { ["type"] = "reportX", ["cloudfprintData"] = new JObject { ["task_id"] = Guid.NewGuid().ToString(), ["urlevent"] = Url + "event" } });
            Assert.Null(report["error"]);
            Assert.Null(report["ticket"]);
        }

        [Fact]
        public void PosIsToldThroughThePortalOrThePushService()
        {
            var (_, _, id) = StartRegister();
            string token = Guid.NewGuid().ToString();
            // POS holds a JSON string; with client_endpoint set, its COMMAND is posted to the
            // portal's pull event method along with the access token, which the log search uses to
            // find it.
            JObject task = SellTask(new JObject { ["client_endpoint"] = Url + "rest/", ["access_token"] = token, ["POS"] = "{\"COMMAND\": \"printed\", \"MODULE_ID\": \"pos\", \"USER_ID\": 7}" });
            Send(id, task);
            JObject pull = Body("/rest/pull.application.event.add", token);
            Assert.Equal("printed", (string)pull["COMMAND"]);
            Assert.Equal((string)task["cloudfprintData"]["task_id"], (string)pull["PARAMS"]["task_id"]);

            // A POS value of the form subscription-… with no client_endpoint goes to the push
            // service instead, form-encoded, hence the UrlDecode below.
            task = SellTask(new JObject { ["POS"] = "subscription-" + token });
            Send(id, task);
            string push = WebUtility.UrlDecode(WaitFor(() => Bodies("/cloudfprint/v2/push/sendPush.php", token).FirstOrDefault()));
            Assert.Contains("subscription=subscription-" + token, push);
            Assert.Contains((string)task["cloudfprintData"]["task_id"], push);
        }

        [Fact]
        public void PortalGetsTheFollowUpsAndTheStockIsWrittenOff()
        {
            var (_, _, id) = StartRegister();
            string token = Guid.NewGuid().ToString(), product = Guid.NewGuid().ToString();
            Post("rest/catalog.product.update", new JObject { ["id"] = product, ["fields"] = new JObject { ["quantity"] = 10 } }.ToString());
            // DEAL_12 is split at the underscore into the timeline comment's ENTITY_TYPE DEAL and
            // ENTITY_ID 12.
            var portal = new JObject { ["client_endpoint"] = Url + "rest/", ["access_token"] = token, ["entity"] = "DEAL_12", ["event_token"] = "event-" + token, ["uuid"] = "uuid-" + token, ["doWriteoff"] = "Y" };
            JObject task = SellTask(portal);
            // Only the first position, quantity 2, is tied to the product, so the sale takes the
            // stock from 10 to 8.
            task["items"][0]["product_id"] = product;
            JObject result = Result(id, task);

            Assert.Equal(result["ticket"], Body("/rest/entity.item.add", token)["DETAIL_TEXT"]);
            // The user option is stored under the device id as three pipe-joined values from this
            // sale.
            Assert.Equal("250.5|0|250.5", (string)Body("/rest/user.option.set", token)[id]);
            Assert.Equal(result["fiscalParams"]["fiscalDocumentSign"], Body("/rest/bizproc.event.send", token)["return_values"]["fiscalDocumentSign"]);
            JToken comment = Body("/rest/crm.timeline.comment.add", token)["fields"];
            Assert.Equal(("DEAL", "12"), ((string)comment["ENTITY_TYPE"], (string)comment["ENTITY_ID"]));
            // The stock is read before it is written, and the update carries the reduced quantity.
            Body("/rest/catalog.product.get", token);
            Assert.Equal(8.0, (double)Body("/rest/catalog.product.update", token)["fields"]["quantity"]);
            Assert.Equal("DONE", (string)Body("/rest/sale.cashbox.check.apply", token)["STATUS"]);

            // A return puts the stock back.
            task = SellTask(portal);
            // The return takes back 1 of the product for 100, so the stock should go from 8 to 9.
            task["type"] = "sellReturn";
            task["items"] = new JArray(Position("Чай", 100, 1, product));
            task["payments"][0]["sum"] = 100;
            Send(id, task);
            // Index 1: the sale's write-off is the first update carrying this token, the return's
            // is the second.
            string update = WaitFor(() => Bodies("/rest/catalog.product.update", token).ElementAtOrDefault(1));
            Assert.Equal(9.0, (double)JObject.Parse(update)["fields"]["quantity"]);
        }

        [Fact]
        public void ErrorsReachTheCaller()
        {
            var (_, portFile, id) = StartRegister();
            JObject task = SellTask();
            // A task with no items fails while it is parsed.
            task["items"] = new JArray();
            Assert.StartsWith("Ошибка разбора задания|", (string)Result(id, task)["error"]);

            task = SellTask();
            // A payment of 10 against a 250.50 total fails at printing.
            task["payments"][0]["sum"] = 10;
            Assert.StartsWith("Ошибка печати чека|", (string)Result(id, task)["error"]);

            // With the port file gone the register can't be reached, and that error is also posted
            // to urlevent.
            File.Delete(portFile);
            Assert.StartsWith("Соединение с кассой|", (string)Result(id, SellTask())["error"]);
        }
    }
}
