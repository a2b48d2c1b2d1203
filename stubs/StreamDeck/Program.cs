// A plain stand-in for the Stream Deck software, doing the host's part and no more: it starts the
// plugin command given as its arguments the way the Stream Deck does, prints each message that the
// plugin sends as one line, sends each line of its input to the plugin, and closes at the end of input.
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StreamDeck
{
    class Program
    {
        private static async Task<int> Main(string[] args)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();

            string[] hostArgs = { "-port", port.ToString(), "-pluginUUID", Guid.NewGuid().ToString(), "-registerEvent", "registerPlugin", "-info", "{\"application\":{\"platform\":\"linux\",\"version\":\"6.0\"},\"devices\":[]}" };
            var start = new ProcessStartInfo(args[0]);
            foreach (var arg in args[1..].Concat(hostArgs))
            {
                start.ArgumentList.Add(arg);
            }
            Console.Error.WriteLine("started with " + string.Join(" ", hostArgs));
            var plugin = Process.Start(start);

            var accept = listener.GetContextAsync();
            if (await Task.WhenAny(accept, plugin.WaitForExitAsync()) == accept)
            {
                var socket = (await (await accept).AcceptWebSocketAsync(null)).WebSocket;
                var receiving = Receive(socket);
                string line;
                while ((line = Console.ReadLine()) != null && socket.State == WebSocketState.Open)
                {
                    if (line.Trim().Length > 0)
                    {
                        await socket.SendAsync(Encoding.UTF8.GetBytes(line), WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                }
                if (socket.State == WebSocketState.Open)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                }
                await receiving;
            }
            await plugin.WaitForExitAsync();
            return plugin.ExitCode;
        }

        private static async Task Receive(WebSocket socket)
        {
            var buffer = new byte[65536];
            var message = new StringBuilder();
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }
                    message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (result.EndOfMessage)
                    {
                        Console.WriteLine(message);
                        message.Clear();
                    }
                }
            }
            catch (WebSocketException)
            {
                // The plugin went away without a close.
            }
        }
    }
}
