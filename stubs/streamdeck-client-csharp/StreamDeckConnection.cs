// A small replacement for the streamdeck-client-csharp library, which can't be had here: only the
// members that the plugin calls, speaking the Stream Deck's JSON messages over a loopback WebSocket.
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using streamdeck_client_csharp.Events;

namespace streamdeck_client_csharp
{
    public enum SDKTarget
    {
        /// <summary>
        /// Only HardwareAndSoftware (0) is defined here, while the Stream Deck SDK's setTitle
        /// target also takes 1 for hardware only and 2 for software only.
        /// </summary>
        HardwareAndSoftware = 0
    }

    public class StreamDeckConnection
    {
        private readonly int port;
        private readonly string uuid;
        private readonly string registerEvent;
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1);

        public event EventHandler<EventArgs> OnConnected;
        public event EventHandler<EventArgs> OnDisconnected;
        public event EventHandler<StreamDeckEventReceivedEventArgs> OnApplicationDidLaunch;
        public event EventHandler<StreamDeckEventReceivedEventArgs> OnApplicationDidTerminate;
        public event EventHandler<StreamDeckEventReceivedEventArgs> OnWillAppear;
        public event EventHandler<StreamDeckEventReceivedEventArgs> OnWillDisappear;
        public event EventHandler<StreamDeckEventReceivedEventArgs> OnKeyDown;
        public event EventHandler<StreamDeckEventReceivedEventArgs> OnSendToPlugin;
        public event EventHandler<StreamDeckEventReceivedEventArgs> OnPropertyInspectorDidAppear;
        public event EventHandler<StreamDeckEventReceivedEventArgs> OnDidReceiveSettings;

        public StreamDeckConnection(int port, string uuid, string registerEvent)
        {
            this.port = port;
            this.uuid = uuid;
            this.registerEvent = registerEvent;
        }

        public void Run()
        {
            Task.Run(RunAsync);
        }

        public Task SetTitleAsync(string title, string context, SDKTarget target)
        {
            return SendAsync(new JObject { ["event"] = "setTitle", ["context"] = context, ["payload"] = new JObject { ["title"] = title, ["target"] = (int)target } });
        }

        public Task SendToPropertyInspectorAsync(string action, JObject data, string context)
        {
            return SendAsync(new JObject { ["event"] = "sendToPropertyInspector", ["action"] = action, ["context"] = context, ["payload"] = data });
        }

        private async Task RunAsync()
        {
            try
            {
                await socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port), CancellationToken.None);
                await SendAsync(new JObject { ["event"] = registerEvent, ["uuid"] = uuid });
                OnConnected?.Invoke(this, EventArgs.Empty);

                var buffer = new byte[65536];
                var message = new StringBuilder();
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        break;
                    }
                    message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (result.EndOfMessage)
                    {
                        Dispatch(JObject.Parse(message.ToString()));
                        message.Clear();
                    }
                }
            }
            catch (Exception)
            {
                // A failed connection or receive ends the session like a close does.
            }
            OnDisconnected?.Invoke(this, EventArgs.Empty);
        }

        private void Dispatch(JObject message)
        {
            EventHandler<StreamDeckEventReceivedEventArgs> handler = (string)message["event"] switch
            {
                "applicationDidLaunch" => OnApplicationDidLaunch,
                "applicationDidTerminate" => OnApplicationDidTerminate,
                "willAppear" => OnWillAppear,
                "willDisappear" => OnWillDisappear,
                "keyDown" => OnKeyDown,
                "sendToPlugin" => OnSendToPlugin,
                "propertyInspectorDidAppear" => OnPropertyInspectorDidAppear,
                "didReceiveSettings" => OnDidReceiveSettings,
                _ => null
            };
            handler?.Invoke(this, new StreamDeckEventReceivedEventArgs(message.ToObject<StreamDeckEvent>()));
        }

        private async Task SendAsync(JObject message)
        {
            await sendLock.WaitAsync();
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                sendLock.Release();
            }
        }
    }
}

namespace streamdeck_client_csharp.Events
{
    /// <summary>
    /// These arguments are not generic here, and every event carries the same StreamDeckEvent,
    /// while the streamdeck-client-csharp library uses StreamDeckEventReceivedEventArgs&lt;T&gt;
    /// with a typed class for each event.
    /// </summary>
    public class StreamDeckEventReceivedEventArgs : EventArgs
    {
        public StreamDeckEventReceivedEventArgs(StreamDeckEvent evt)
        {
            Event = evt;
        }

        public StreamDeckEvent Event { get; }
    }

    // One shape for every incoming message; fields that a message lacks stay null.
    public class StreamDeckEvent
    {
        public string Event { get; set; }
        public string Action { get; set; }
        public string Context { get; set; }
        public string Device { get; set; }
        public StreamDeckPayload Payload { get; set; }
    }

    public class StreamDeckPayload
    {
        public JObject Settings { get; set; }
        public string Application { get; set; }
    }
}
