// REPLACEMENT for the IoT hub device SDK (Microsoft.Azure.Devices.Client), which no registry here
// serves. Written from the calls that src/IotHubClient.cs makes, with only those members. It speaks the
// hub's HTTP device API (poll, complete) to http://<HostName>, signed with a SharedAccessSignature; the
// hub here is the cloud stand-in in stubs/cloud.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Azure.Devices.Client.Exceptions;

namespace Microsoft.Azure.Devices.Client
{
    public enum ConnectionStatus { Disconnected, Disconnected_Retrying, Connected, Disabled }

    public enum ConnectionStatusChangeReason { Connection_Ok, Device_Disabled, No_Network, Bad_Credential, Retry_Expired, Communication_Error, Client_Close }

    public enum TransportType { Amqp_WebSocket_Only }

    public enum SdkAssignsMessageId { Always }

    public class ClientOptions
    {
        public SdkAssignsMessageId SdkAssignsMessageId { get; set; }
    }

    public class Message
    {
        private readonly byte[] bytes;

        /// <summary>
        /// LockToken is internal here. The SDK's Message exposes it publicly and also carries
        /// properties and a message ID, which this one does not keep.
        /// </summary>
        internal string LockToken;

        internal Message(byte[] bytes, string lockToken)
        {
            this.bytes = bytes;
            LockToken = lockToken;
        }

        public byte[] GetBytes() => bytes;
    }

    public class DeviceClient : IDisposable
    {
        private static readonly HttpClient http = new HttpClient();

        private readonly string hostName, deviceId;
        private readonly byte[] key;
        private Action<ConnectionStatus, ConnectionStatusChangeReason> statusHandler;
        private Func<Message, object, Task> messageHandler;
        private object handlerContext;
        private ConnectionStatus status;
        private CancellationTokenSource stop;
        private Message received;

        private DeviceClient(string connectionString)
        {
            var parts = connectionString.Split(';').Select(part => part.Split('=', 2)).ToDictionary(part => part[0], part => part[1]);
            hostName = parts["HostName"];
            deviceId = parts["DeviceId"];
            key = Convert.FromBase64String(parts["SharedAccessKey"]);
        }

        /// <summary>
        /// The transport type and the options are ignored. Messages always come by HTTP polling,
        /// and SdkAssignsMessageId has no effect because nothing is sent.
        /// </summary>
        public static DeviceClient CreateFromConnectionString(string connectionString, TransportType transportType, ClientOptions options) => new DeviceClient(connectionString);

        public void SetConnectionStatusChangesHandler(Action<ConnectionStatus, ConnectionStatusChangeReason> handler) => statusHandler = handler;

        public Task SetReceiveMessageHandlerAsync(Func<Message, object, Task> handler, object userContext)
        {
            messageHandler = handler;
            handlerContext = userContext;
            return Task.CompletedTask;
        }

        private HttpRequestMessage Request(HttpMethod method, string path)
        {
            string resource = hostName + "/devices/" + deviceId;
            string expiry = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds().ToString();
            string signature = Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(resource + "\n" + expiry)));
            var request = new HttpRequestMessage(method, "http://" + resource + "/messages/deviceBound" + path);
            request.Headers.TryAddWithoutValidation("Authorization", $"SharedAccessSignature sr={WebUtility.UrlEncode(resource)}&sig={WebUtility.UrlEncode(signature)}&se={expiry}");
            return request;
        }

        private void Report(ConnectionStatus newStatus, ConnectionStatusChangeReason reason)
        {
            if (status == newStatus && newStatus != ConnectionStatus.Disconnected) return;
            status = newStatus;
            statusHandler?.Invoke(newStatus, reason);
        }

        public async Task OpenAsync()
        {
            CancellationToken token = (stop = new CancellationTokenSource()).Token;
            if (await Poll(token, null))
            {
                _ = Task.Run(async () =>
                {
                    if (received != null) await messageHandler(received, handlerContext);
                    while (await Poll(token, messageHandler)) await Task.Delay(1000);
                });
            }
        }

        // Asks the hub once, again each second while it cannot be reached, and hands a message to
        // onMessage; when opening (no onMessage), the message waits for the receive loop. False when
        // the client stops: closed, refused, or 5 failures in a row; when opening, a refusal or the
        // 5th failure throws.
        private async Task<bool> Poll(CancellationToken token, Func<Message, object, Task> onMessage)
        {
            for (int failures = 0; !token.IsCancellationRequested; await Task.Delay(1000))
            {
                HttpResponseMessage response;
                try
                {
                    response = await http.SendAsync(Request(HttpMethod.Get, ""), token);
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    if (++failures < 5)
                    {
                        Report(ConnectionStatus.Disconnected_Retrying, ConnectionStatusChangeReason.Communication_Error);
                        continue;
                    }
                    Report(ConnectionStatus.Disconnected, ConnectionStatusChangeReason.Retry_Expired);
                    if (onMessage == null) throw new IotHubCommunicationException();
                    return false;
                }
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Report(ConnectionStatus.Disconnected, ConnectionStatusChangeReason.Bad_Credential);
                    if (onMessage == null) throw new UnauthorizedException();
                    return false;
                }
                Report(ConnectionStatus.Connected, ConnectionStatusChangeReason.Connection_Ok);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var message = new Message(await response.Content.ReadAsByteArrayAsync(), response.Headers.ETag?.Tag.Trim('"'));
                    if (onMessage == null) received = message;
                    else await onMessage(message, handlerContext);
                }
                return true;
            }
            return false;
        }

        public async Task CompleteAsync(Message message)
        {
            // The hub's answer is not checked, so an expired lock or a refused signature goes
            // unnoticed, whereas the SDK's CompleteAsync throws in such cases.
            await http.SendAsync(Request(HttpMethod.Delete, "/" + message.LockToken));
        }

        public Task CloseAsync()
        {
            stop?.Cancel();
            Report(ConnectionStatus.Disabled, ConnectionStatusChangeReason.Client_Close);
            return Task.CompletedTask;
        }

        public void Dispose() => stop?.Cancel();
    }
}

namespace Microsoft.Azure.Devices.Client.Exceptions
{
    public class UnauthorizedException : Exception
    {
    }

    public class IotHubCommunicationException : Exception
    {
    }
}

// IotHubClient imports this namespace and uses nothing from it; a namespace is seen in another
// assembly only through a type in it.
namespace Microsoft.Azure.Devices.Shared
{
    internal static class NamespaceMarker
    {
    }
}
