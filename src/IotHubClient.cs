/*
 * Connects this device to Azure IoT Hub and turns each cloud-to-device message into a print job on
 * the AtolDevice, then reports the result. Run creates the AtolDevice, gets a connection string
 * from a registration endpoint through getConnString, and opens the client through
 * InitializeAndOpenClientAsync. InitializeAndOpenClientAsync installs the message handler and
 * ConnectionStatusChangeHandler. For each new task the message handler prints, builds a receipt QR
 * string with generateQr and sends the result through notify. When the ticket names a client
 * endpoint, it then makes a series of independent REST calls. ConnectionStatusChangeHandler shares
 * connectionStatus and connectionString with the rebuild path and recreates the client after
 * certain disconnects.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;

namespace _norririo.checkout
{
    /// <summary>
    /// Holds one DeviceClient at a time; InitializeAndOpenClientAsync disposes it and creates a new
    /// one on each rebuild, so both handlers and the open call are repeated for every new instance.
    /// </summary>
    public class IotHubClient
    {
        /// <summary>
        /// Version string sent with the device id in every registration request that goes through
        /// getConnString.
        /// </summary>
        public static string ver = "2026.04.29.1";

        /// <summary>
        /// Created in Run. The message handler, the payment-sum calls and the registration requests
        /// all read it, so Run must create it before any client is opened.
        /// </summary>
        private AtolDevice atolDevice;

        /// <summary>
        /// Replaced from ConnectionStatusChangeHandler callbacks as well as from Run; volatile
        /// makes each read see the latest instance, including the read that completes a received
        /// message.
        /// </summary>
        private volatile DeviceClient deviceClient;

        /// <summary>
        /// Last status reported to ConnectionStatusChangeHandler; InitializeAndOpenClientAsync
        /// checks it to decide whether a rebuild is due.
        /// </summary>
        private volatile ConnectionStatus connectionStatus;

        private bool IsDeviceConnected => connectionStatus == ConnectionStatus.Connected;

        /// <summary>
        /// Pause between registration attempts in getConnString, both after an empty answer and
        /// after any failure.
        /// </summary>
        private static readonly TimeSpan s_sleepDuration = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Assigned in Run before anything reads it; it supplies the optional registerUrl and
        /// pushUrl settings, and each falls back to a built-in address when absent.
        /// </summary>
        private IConfiguration Configuration;

        /// <summary>
        /// Replaced by the string returned from getConnString, in Run and after a Bad_Credential
        /// disconnect; every client built by InitializeAndOpenClientAsync reads its current value.
        /// </summary>
        private string connectionString = "HostName=iothub.example;DeviceId=noname;SharedAccessKey=AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";

        /// <summary>
        /// Every client is created over AMQP carried on WebSockets, with no fallback to other
        /// transports.
        /// </summary>
        private TransportType transportType = TransportType.Amqp_WebSocket_Only;

        /// <summary>
        /// Shared by every DeviceClient this class creates; it tells the SDK to assign a message id
        /// to each outgoing message.
        /// </summary>
        private readonly ClientOptions _clientOptions = new ClientOptions
        {
            SdkAssignsMessageId = SdkAssignsMessageId.Always
        };

        /// <summary>
        /// Task ids of the last ten handled messages, used to drop repeats. The constructor
        /// argument only sets the initial capacity; the limit of ten is kept by the Dequeue in the
        /// message handler.
        /// </summary>
        private Queue<string> lastTen = new Queue<string>(10);

        public IotHubClient()
        {
            // Gives deviceClient a value before Run; InitializeAndOpenClientAsync closes and
            // disposes it when it rebuilds from the registered connection string.
            deviceClient = DeviceClient.CreateFromConnectionString(connectionString, transportType, _clientOptions);
        }

        /// <summary>
        /// Must be called before any message can be handled. It stores the configuration, creates
        /// the AtolDevice, waits in getConnString until a non-empty connection string comes back,
        /// then opens the client. Every exception while opening is swallowed, so Run completes even
        /// when the hub cannot be reached.
        /// </summary>
        public async Task Run(string port, IConfiguration conf)
        {
            // Stored first, because getConnString reads registerUrl from it during this same call.
            Configuration = conf;
            atolDevice = new AtolDevice(port, Configuration);
            // The request body carries the AtolDevice id and ver; getConnString repeats it every
            // five seconds until a connection string arrives.
            connectionString = await getConnString(new JObject
            {
                {
                    "id",
                    atolDevice.deviceId
                },
                {
                    "ver",
                    ver
                }
            });
            try
            {
                await InitializeAndOpenClientAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Tears down the current client and builds a new one from connectionString. It does
        /// nothing unless ShouldClientBeInitialized accepts the current connectionStatus. Both
        /// handlers are attached before OpenAsync, so the new client has them from the moment it
        /// opens. Called from Run and from ConnectionStatusChangeHandler.
        /// </summary>
        private async Task InitializeAndOpenClientAsync()
        {
            await Console.Out.WriteLineAsync("DBG: InitializeAndOpenClientAsync");
            if (!ShouldClientBeInitialized(connectionStatus))
            {
                return;
            }
            if (ShouldClientBeInitialized(connectionStatus) && deviceClient != null)
            {
                await Console.Out.WriteLineAsync("DBG: ShouldClientBeInitialized");
                // Detaching first keeps CloseAsync from reaching ConnectionStatusChangeHandler,
                // whose Disabled branch would otherwise start another rebuild on top of this one.
                deviceClient.SetConnectionStatusChangesHandler(null);
                await deviceClient.CloseAsync();
                deviceClient.Dispose();
                deviceClient = null;
            }
            deviceClient = DeviceClient.CreateFromConnectionString(connectionString, transportType, _clientOptions);
            deviceClient.SetConnectionStatusChangesHandler(ConnectionStatusChangeHandler);
            // The registration is blocked on with Wait, so the receive handler is in place before
            // OpenAsync runs.
            deviceClient.SetReceiveMessageHandlerAsync(async delegate (Message receivedMessage, object userContext)
            {
                // The message is completed on the hub before any processing, so a failure while
                // printing does not bring it back; repeats that still arrive are caught by the
                // lastTen check below.
                await deviceClient.CompleteAsync(receivedMessage);
                if (receivedMessage != null)
                {
                    // The body is decoded as UTF-8 and parsed as JSON. A body that is not JSON
                    // throws here, before the try below, so no result is reported for it.
                    string messageText = Encoding.UTF8.GetString(receivedMessage.GetBytes());
                    JObject ticket = JObject.Parse(messageText);
                    // Each message is expected to carry a cloudfprintData object. A task id
                    // already among the last ten is skipped. A missing task_id is stored as an
                    // empty string, so while that entry stays in the window a second message
                    // without one is skipped too. Example: with ten ids queued, an eleventh new id
                    // evicts the oldest, and that oldest id would be processed again if it came
                    // back.
                    if (!lastTen.Contains(ticket["cloudfprintData"]["task_id"]?.ToString() ?? ""))
                    {
                        if (lastTen.Count == 10)
                        {
                            lastTen.Dequeue();
                        }
                        lastTen.Enqueue(ticket["cloudfprintData"]["task_id"]?.ToString() ?? "");
                        using HttpClient cli = new HttpClient();
                        // Printing and all follow-up calls run inside this try; the typed catches
                        // below turn a failure into an error result that notify still delivers.
                        try
                        {
                            // A non-empty domain is passed to the device before printing, so Print
                            // sees it.
                            if (!string.IsNullOrEmpty(ticket["cloudfprintData"]["domain"]?.ToString() ?? ""))
                            {
                                atolDevice.setDomain(ticket["cloudfprintData"]["domain"]?.ToString() ?? "");
                            }
                            // The result ticket returned here supplies the fiscalParams used by
                            // the QR string and by every follow-up call below.
                            JObject resultTicket = atolDevice.Print(ticket);
                            string qr = generateQr(ticket, resultTicket);
                            resultTicket["qr"] = qr;
                            // The request is echoed back as a deep copy, so clearing
                            // cloudfprintData on the copy, which holds the access token and
                            // endpoints, leaves ticket intact for the calls below that still read
                            // it.
                            resultTicket["requestTicket"] = ticket.DeepClone();
                            resultTicket["requestTicket"]["cloudfprintData"] = null;
                            // The result goes out through notify before any endpoint calls, so it
                            // is delivered even if a later call fails.
                            await notify(ticket, cli, resultTicket);
                            // The follow-up calls run only when the ticket names a client
                            // endpoint. Each sits in its own try with an empty catch, so one
                            // failing call does not stop the next, and no response is checked.
                            // Method names are appended directly to the endpoint, so the endpoint
                            // must end with a separator.
                            if (!string.IsNullOrEmpty(ticket["cloudfprintData"]["client_endpoint"]?.ToString() ?? ""))
                            {
                                try
                                {
                                    // Stores the receipt as an item of the tickets entity, with
                                    // the QR string as name, the printed text as detail and the
                                    // shift number as preview.
                                    await cli.PostAsync(ticket["cloudfprintData"]["client_endpoint"]?.ToString() + "entity.item.add", new StringContent(new JObject
                                    {
                                        { "auth", ticket["cloudfprintData"]["access_token"] },
                                        {
                                            "ENTITY",
                                            "tickets"
                                        },
                                        {
                                            "NAME",
                                            qr
                                        },
                                        {
                                            "DETAIL_TEXT",
                                            resultTicket["ticket"]
                                        },
                                        {
                                            "CODE",
                                            ticket["cloudfprintData"]["entity"]
                                        },
                                        {
                                            "PREVIEW_TEXT",
                                            resultTicket["fiscalParams"]["shiftNumber"]
                                        }
                                    }.ToString(), Encoding.UTF8, "application/json"));
                                }
                                catch (Exception)
                                {
                                }
                                try
                                {
                                    // Reports the device's running totals under a key equal to the
                                    // device id, as cashSum|cardSum|cashNowSum. The doubles use
                                    // the current culture, so 100.5, 20 and 300 give 100.5|20|300,
                                    // or 100,5|20|300 where the decimal separator is a comma.
                                    string paymentKey = atolDevice.deviceId;
                                    double cashSum = atolDevice.GetCashPaymentSum();
                                    double cardSum = atolDevice.GetCardPaymentSum();
                                    double cashNowSum = atolDevice.GetCashSum();
                                    await cli.PostAsync(ticket["cloudfprintData"]["client_endpoint"]?.ToString() + "user.option.set", new StringContent(new JObject
                                    {
                                        { "auth", ticket["cloudfprintData"]["access_token"] },
                                        {
                                            paymentKey,
                                            $"{cashSum}|{cardSum}|{cashNowSum}"
                                        }
                                    }.ToString(), Encoding.UTF8, "application/json"));
                                }
                                catch (Exception)
                                {
                                }
                                try
                                {
                                    // Sent only when the ticket carries an event token. The return
                                    // values copy the fiscal parameters, the QR string and the
                                    // printed text. The link is the client endpoint with every
                                    // occurrence of rest replaced by marketplace/app, followed by
                                    // the appid, /? and the QR string.
                                    if (!string.IsNullOrEmpty(ticket["cloudfprintData"]["event_token"]?.ToString() ?? ""))
                                    {
                                        await cli.PostAsync(ticket["cloudfprintData"]["client_endpoint"]?.ToString() + "bizproc.event.send", new StringContent(new JObject
                                        {
                                            { "auth", ticket["cloudfprintData"]["access_token"] },
                                            { "event_token", ticket["cloudfprintData"]["event_token"] },
                                            {
                                                "log_message",
                                                qr
                                            },
                                            {
                                                "return_values",
                                                new JObject
                                                {
                                                    {
                                                        "fiscalDocumentDateTime",
                                                        resultTicket["fiscalParams"]["fiscalDocumentDateTime"]
                                                    },
                                                    {
                                                        "fiscalDocumentNumber",
                                                        resultTicket["fiscalParams"]["fiscalDocumentNumber"]
                                                    },
                                                    {
                                                        "fiscalDocumentSign",
                                                        resultTicket["fiscalParams"]["fiscalDocumentSign"]
                                                    },
                                                    {
                                                        "fiscalReceiptNumber",
                                                        resultTicket["fiscalParams"]["fiscalReceiptNumber"]
                                                    },
                                                    {
                                                        "fnNumber",
                                                        resultTicket["fiscalParams"]["fnNumber"]
                                                    },
                                                    {
                                                        "registrationNumber",
                                                        resultTicket["fiscalParams"]["registrationNumber"]
                                                    },
                                                    {
                                                        "shiftNumber",
                                                        resultTicket["fiscalParams"]["shiftNumber"]
                                                    },
                                                    { "qr", qr },
                                                    {
                                                        "result",
                                                        resultTicket["ticket"]
                                                    },
                                                    {
                                                        "link",
                                                        ((ticket["cloudfprintData"]["client_endpoint"]?.ToString() ?? "").Replace("rest", "marketplace/app") + ticket["cloudfprintData"]["appid"]?.ToString() + "/?" + qr)
                                                    }
                                                }
                                            }
                                        }.ToString(), Encoding.UTF8, "application/json"));
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                try
                                {
                                    if (!string.IsNullOrEmpty(ticket["cloudfprintData"]["entity"]?.ToString() ?? ""))
                                    {
                                        // Appending an underscore guarantees at least two parts,
                                        // so entity[1] always exists. Example: X_42 becomes X_42_
                                        // and splits into X, 42 and an empty tail, giving type X
                                        // and id 42; a value with no underscore, such as X, gives
                                        // an empty id.
                                        string[] entity = (ticket["cloudfprintData"]["entity"]?.ToString() + "_").Split("_");
                                        await cli.PostAsync(ticket["cloudfprintData"]["client_endpoint"]?.ToString() + "crm.timeline.comment.add", new StringContent(new JObject
                                        {
                                            { "auth", ticket["cloudfprintData"]["access_token"] },
                                            {
                                                "fields",
                                                new JObject
                                                {
                                                    {
                                                        "ENTITY_TYPE",
                                                        entity[0]
                                                    },
                                                    {
                                                        "ENTITY_ID",
                                                        entity[1]
                                                    },
                                                    {
                                                        "COMMENT",
                                                        resultTicket["ticket"]
                                                    }
                                                }
                                            }
                                        }.ToString(), Encoding.UTF8, "application/json"));
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                // Stock write-off, turned on only by Y. A missing doWriteoff value
                                // throws on ToString, and the catch then skips the whole block.
                                try
                                {
                                    if (ticket["cloudfprintData"]["doWriteoff"].ToString() == "Y")
                                    {
                                        // Only items of type position that carry a product_id are
                                        // adjusted.
                                        IEnumerable<JToken> positions = from s in ticket["items"]
                                            where (s["type"]?.ToString() ?? "") == "position" && !string.IsNullOrEmpty(s["product_id"]?.ToString() ?? "")
                                            select s;
                                        // Each product is read and then updated in two sequential
                                        // calls. One try covers the whole loop, so an exception at
                                        // any position, such as an unparsable quantity, leaves the
                                        // remaining positions untouched.
                                        foreach (JToken position in positions)
                                        {
                                            HttpResponseMessage response = await cli.PostAsync(ticket["cloudfprintData"]["client_endpoint"]?.ToString() + "catalog.product.get", new StringContent(new JObject
                                            {
                                                { "auth", ticket["cloudfprintData"]["access_token"] },
                                                {
                                                    "id",
                                                    position["product_id"]
                                                }
                                            }.ToString(), Encoding.UTF8, "application/json"));
                                            string content = await response.Content.ReadAsStringAsync();
                                            JObject json = JObject.Parse(content);
                                            // A missing or unparsable stock quantity leaves stock
                                            // at zero.
                                            double.TryParse(json["result"]["product"]["quantity"]?.ToString() ?? "", out double stock);
                                            // The new quantity is stock plus the item quantity
                                            // times getMultiply. Example: stock 10 with quantity 2
                                            // gives 10 + 2 × -1 = 8 on a sell and 12 on a
                                            // sellReturn. Section, block id and name are copied
                                            // from the read, so the update sends them back
                                            // unchanged.
                                            await cli.PostAsync(ticket["cloudfprintData"]["client_endpoint"]?.ToString() + "catalog.product.update", new StringContent(new JObject
                                            {
                                                { "auth", ticket["cloudfprintData"]["access_token"] },
                                                {
                                                    "id",
                                                    position["product_id"]
                                                },
                                                {
                                                    "fields",
                                                    new JObject
                                                    {
                                                        {
                                                            "iblockSectionId",
                                                            json["result"]["product"]["iblockSectionId"]?.ToString() ?? ""
                                                        },
                                                        {
                                                            "iblockId",
                                                            json["result"]["product"]["iblockId"]?.ToString() ?? ""
                                                        },
                                                        {
                                                            "name",
                                                            json["result"]["product"]["name"]?.ToString() ?? ""
                                                        },
                                                        {
                                                            "quantity",
                                                            stock + double.Parse(position["quantity"]?.ToString() ?? "") * getMultiply(ticket)
                                                        }
                                                    }
                                                }
                                            }.ToString(), Encoding.UTF8, "application/json"));
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                try
                                {
                                    // Marks the cashbox check as done, only when the ticket
                                    // carries a uuid. PRINT_END_TIME is the fiscal document time
                                    // converted to UTC and counted in seconds from the Unix epoch;
                                    // the cast to long drops any fraction.
                                    if (!string.IsNullOrEmpty(ticket["cloudfprintData"]["uuid"]?.ToString() ?? ""))
                                    {
                                        await cli.PostAsync(ticket["cloudfprintData"]["client_endpoint"]?.ToString() + "sale.cashbox.check.apply", new StringContent(new JObject
                                        {
                                            {
                                                "auth",
                                                ticket["cloudfprintData"]["access_token"]?.ToString() ?? ""
                                            },
                                            { "STATUS", "DONE" },
                                            {
                                                "UUID",
                                                ticket["cloudfprintData"]["uuid"]?.ToString() ?? ""
                                            },
                                            {
                                                "PRINT_END_TIME",
                                                ((long)resultTicket["fiscalParams"]["fiscalDocumentDateTime"].ToObject<DateTime>().ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds).ToString()
                                            },
                                            {
                                                "REG_NUMBER_KKT",
                                                resultTicket["fiscalParams"]["registrationNumber"]?.ToString() ?? ""
                                            },
                                            {
                                                "FISCAL_DOC_ATTR",
                                                resultTicket["fiscalParams"]["fiscalDocumentSign"]?.ToString() ?? ""
                                            },
                                            {
                                                "FISCAL_DOC_NUMBER",
                                                resultTicket["fiscalParams"]["fiscalDocumentNumber"]
                                            },
                                            {
                                                "FISCAL_RECEIPT_NUMBER",
                                                resultTicket["fiscalParams"]["fiscalReceiptNumber"]
                                            },
                                            {
                                                "FN_NUMBER",
                                                resultTicket["fiscalParams"]["fnNumber"]?.ToString() ?? ""
                                            },
                                            {
                                                "SHIFT_NUMBER",
                                                resultTicket["fiscalParams"]["shiftNumber"]
                                            }
                                        }.ToString(), Encoding.UTF8, "application/json"));
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        catch (AtolDeviceNotConnectedException)
                        {
                            JObject resultTicket = new JObject();
                            // Errors are reported as a heading and a detail joined by a vertical
                            // bar; here both parts are fixed text about the USB link to the
                            // device.
                            resultTicket["error"] = string.Join('|', new string[2] { "Соединение с кассой", "Не удалось подключиться к кассе по USB, проверьте провода или выключите другие программы" });
                            await notify(ticket, cli, resultTicket);
                        }
                        catch (AtolJsonTaskValidationException ex)
                        {
                            JObject resultTicket = new JObject();
                            // Heading for a task that failed validation, with the exception
                            // message as detail.
                            resultTicket["error"] = string.Join('|', new string[2] { "Ошибка разбора задания", ex.Message });
                            await notify(ticket, cli, resultTicket);
                        }
                        catch (AtolJsonTaskProcessException ex)
                        {
                            JObject resultTicket = new JObject();
                            // Heading for a failure while printing, with the exception message as
                            // detail.
                            resultTicket["error"] = string.Join('|', new string[2] { "Ошибка печати чека", ex.Message });
                            await notify(ticket, cli, resultTicket);
                        }
                        catch (Exception ex)
                        {
                            JObject resultTicket = new JObject();
                            // Any other failure, including one thrown by notify or a follow-up
                            // step outside its own try, reports its message and stack trace as the
                            // two parts.
                            resultTicket["error"] = string.Join('|', new string[2]
                            {
                                ex.Message,
                                ex.StackTrace
                            });
                            await notify(ticket, cli, resultTicket);
                        }
                    }
                }
            }, null).Wait();
            // Only authorization and communication errors from OpenAsync are absorbed here; any
            // other exception goes to the caller.
            try
            {
                await deviceClient.OpenAsync();
            }
            catch (UnauthorizedException)
            {
            }
            catch (IotHubCommunicationException)
            {
            }
        }

        /// <summary>
        /// Sign applied to item quantities in the write-off: sell and buyReturn remove stock, buy
        /// and sellReturn add it, and any other or missing type counts as adding.
        /// </summary>
        private double getMultiply(JObject ticket)
        {
            return (string)ticket["type"] switch
            {
                "sell" => -1.0,
                "buy" => 1.0,
                "sellReturn" => 1.0,
                "buyReturn" => -1.0,
                _ => 1.0,
            };
        }

        /// <summary>
        /// Delivers a result, success or error, to up to two places. When urlevent is set, the
        /// result gets task_id and is posted there as JSON. A non-empty POS then picks the second
        /// target. If POS contains COMMAND, it is parsed as JSON, and its COMMAND, MODULE_ID and
        /// USER_ID go with the result to the client endpoint's pull.application.event.add.
        /// Otherwise POS is used as a push subscription. Exceptions are not caught here.
        /// </summary>
        private async Task notify(JObject ticket, HttpClient cli, JObject resultTicket)
        {
            if (!string.IsNullOrEmpty(ticket["cloudfprintData"]["urlevent"]?.ToString() ?? ""))
            {
                // Written into resultTicket itself, so the caller's object also carries task_id
                // afterwards.
                resultTicket["task_id"] = ticket["cloudfprintData"]["task_id"];
                await cli.PostAsync(ticket["cloudfprintData"]["urlevent"]?.ToString() ?? "", new StringContent(resultTicket.ToString(), Encoding.UTF8, "application/json"));
            }
            if (string.IsNullOrEmpty(ticket["cloudfprintData"]["POS"]?.ToString() ?? ""))
            {
                return;
            }
            // The COMMAND substring is the only test that separates a JSON command from a
            // subscription value.
            if ((ticket["cloudfprintData"]["POS"]?.ToString() ?? "").Contains("COMMAND"))
            {
                JObject json = JObject.Parse(ticket["cloudfprintData"]["POS"]?.ToString() ?? "");
                await cli.PostAsync(ticket["cloudfprintData"]["client_endpoint"]?.ToString() + "pull.application.event.add", new StringContent(new JObject
                {
                    { "auth", ticket["cloudfprintData"]["access_token"] },
                    {
                        "COMMAND",
                        json["COMMAND"]
                    },
                    {
                        "MODULE_ID",
                        json["MODULE_ID"]
                    },
                    {
                        "USER_ID",
                        json["USER_ID"]
                    },
                    {
                        "PARAMS",
                        resultTicket
                    }
                }.ToString(), Encoding.UTF8, "application/json"));
            }
            else
            {
                // The result is sent as form fields to pushUrl, or to the built-in address when
                // that setting is absent, with POS as the subscription.
                await cli.PostAsync(Configuration["pushUrl"] ?? "https://push-service.example/cloudfprint/v2/push/sendPush.php", new FormUrlEncodedContent(new KeyValuePair<string, string>[3]
                {
                    new KeyValuePair<string, string>("api_key", "YOUR_PUSH_API_KEY"),
                    new KeyValuePair<string, string>("subscription", ticket["cloudfprintData"]["POS"].ToString()),
                    new KeyValuePair<string, string>("message", resultTicket.ToString())
                }));
            }
        }

        /// <summary>
        /// Builds the receipt QR query string from the fiscal parameters, or returns an empty
        /// string when fiscalParams or its total is missing or empty. The date and time come from
        /// formatting fiscalDocumentDateTime twice, first as yyyyMMdd and then, after a T, as HHmm,
        /// which needs that token to hold a date value. The total uses invariant culture with two
        /// decimals, so 150.5 becomes s=150.50, and n is getTicketTypeCode of the ticket type.
        /// </summary>
        private string generateQr(JObject ticket, JObject resultTicket)
        {
            if (!string.IsNullOrEmpty(resultTicket["fiscalParams"]?.ToString() ?? ""))
            {
                if (!string.IsNullOrEmpty(resultTicket["fiscalParams"]["total"]?.ToString() ?? ""))
                {
                    return $"t={resultTicket["fiscalParams"]["fiscalDocumentDateTime"]:yyyyMMdd}T{resultTicket["fiscalParams"]["fiscalDocumentDateTime"]:HHmm}&s={((decimal)resultTicket["fiscalParams"]["total"]).ToString("F", System.Globalization.CultureInfo.InvariantCulture)}&fn={resultTicket["fiscalParams"]["fnNumber"]}&i={resultTicket["fiscalParams"]["fiscalDocumentNumber"]}&fp={resultTicket["fiscalParams"]["fiscalDocumentSign"]}&n={getTicketTypeCode(ticket["type"]?.ToString() ?? "")}";
                }
            }
            return "";
        }

        /// <summary>
        /// Maps the ticket type to the number generateQr writes as n; for example sell gives 1 and
        /// buyReturn gives 5, while an unknown or missing type gives 0.
        /// </summary>
        private int getTicketTypeCode(string type)
        {
            return type switch
            {
                "sell" => 1,
                "sellReturn" => 2,
                "buy" => 4,
                "buyReturn" => 5,
                "sellCorrection" => 7,
                "sellReturnCorrection" => 8,
                "buyCorrection" => 9,
                "buyReturnCorrection" => 10,
                _ => 0,
            };
        }

        /// <summary>
        /// Runs on SDK callbacks and records each status before acting, because
        /// InitializeAndOpenClientAsync reads connectionStatus to decide whether to rebuild. A
        /// Disconnected status with Bad_Credential fetches a fresh connection string and then
        /// rebuilds. Retry_Expired and Communication_Error rebuild with the current string, and
        /// other reasons do nothing. A Disabled status rebuilds, and any other status is only
        /// recorded. Being async void, its work is not awaited by whoever raised the callback.
        /// </summary>
        private async void ConnectionStatusChangeHandler(ConnectionStatus status, ConnectionStatusChangeReason reason)
        {
            connectionStatus = status;
            await Console.Out.WriteLineAsync("DBG: connectionStatus=" + status.ToString());
            switch (status)
            {
                case ConnectionStatus.Disconnected:
                    {
                        await Console.Out.WriteLineAsync("DBG: statusChangeReason=" + reason.ToString());
                        switch (reason)
                        {
                            case ConnectionStatusChangeReason.Device_Disabled:
                            case ConnectionStatusChangeReason.No_Network:
                                break;
                            // The credentials were rejected, so a new registration is made with
                            // the same id and ver; this waits in getConnString until a non-empty
                            // string arrives.
                            case ConnectionStatusChangeReason.Bad_Credential:
                                {
                                    connectionString = await getConnString(new JObject
                                    {
                                        {
                                            "id",
                                            atolDevice.deviceId
                                        },
                                        {
                                            "ver",
                                            ver
                                        }
                                    });
                                    await InitializeAndOpenClientAsync();
                                    break;
                                }
                            case ConnectionStatusChangeReason.Retry_Expired:
                                await InitializeAndOpenClientAsync();
                                break;
                            case ConnectionStatusChangeReason.Communication_Error:
                                await InitializeAndOpenClientAsync();
                                break;
                        }
                        break;
                    }
                case ConnectionStatus.Disabled:
                    await InitializeAndOpenClientAsync();
                    break;
            }
        }

        /// <summary>
        /// Returns true only for Disconnected and Disabled, so a rebuild never replaces a client
        /// whose status is Connected or any other value.
        /// </summary>
        private bool ShouldClientBeInitialized(ConnectionStatus connectionStatus)
        {
            if (connectionStatus != ConnectionStatus.Disconnected)
            {
                return connectionStatus == ConnectionStatus.Disabled;
            }
            return true;
        }

        /// <summary>
        /// Posts the request to registerUrl, or to the built-in address, until the reply's
        /// connString is non-empty. An empty answer costs a five-second Thread.Sleep, and so does
        /// any failure: network, bad JSON or a missing connString key. The sleep blocks the calling
        /// thread rather than yielding. There is no attempt limit, so callers wait until
        /// registration succeeds.
        /// </summary>
        private async Task<string> getConnString(JObject request)
        {
            string connString = "";
            while (connString.Equals(""))
            {
                try
                {
                    using (HttpClient cli = new HttpClient())
                    {
                        HttpResponseMessage response = await cli.PostAsync(Configuration["registerUrl"] ?? "https://register.example/cloudfprint/api/register", new StringContent(request.ToString(), Encoding.UTF8, "application/json"));
                        string content = await response.Content.ReadAsStringAsync();
                        connString = JObject.Parse(content)["connString"].ToString();
                        // The debug line below is written after every parsed reply, empty or not.
                        if (connString.Equals("")) Thread.Sleep(s_sleepDuration);
                        Console.Out.WriteLine("DBG: connection string received");
                    }
                }
                catch (Exception)
                {
                    Thread.Sleep(s_sleepDuration);
                }
            }
            // The loop exits only with a non-empty string, so the received value is what gets
            // returned.
            return string.IsNullOrEmpty(connString) ? connectionString : connString;
        }
    }
}
