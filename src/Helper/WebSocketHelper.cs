/*
 * Wraps one ClientWebSocket as an event-driven client. ConnectAsync opens the socket and starts a
 * receive loop, which joins frames into whole messages and raises OnMessageReceived for text
 * messages. Failures while connecting, sending or receiving, and exceptions from message handlers,
 * go to OnError instead of being thrown. The client field holds the current socket, and a loop
 * running on any other socket stays silent.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaLio.Helper
{
    /// <summary>
    /// WebSocket客户端：收到的每条文本消息触发OnMessageReceived，连接、发送、接收失败触发OnError
    /// </summary>
    public class WebSocketHelper
    {
        private ClientWebSocket client;
        private bool connecting;

        public event Action<string> OnMessageReceived;
        public event Action<Exception> OnError;

        public bool IsConnected
        {
            get { return client != null && client.State == WebSocketState.Open; }
        }

        /// <summary>
        /// 连接；正在连接或已连接时不再连接
        /// </summary>
        public async Task ConnectAsync(string url)
        {
            if (connecting || IsConnected)
            {
                return;
            }
            connecting = true;
            ClientWebSocket ws = new ClientWebSocket();
            try
            {
                // Only reached when the old socket is not open, so it is disposed and replaced
                // here.
                client?.Dispose();
                client = ws;
                await ws.ConnectAsync(new Uri(url), CancellationToken.None);
            }
            catch (Exception ex)
            {
                OnError?.Invoke(ex);
                return;
            }
            finally
            {
                connecting = false;
            }
            // Receive is async void and is not awaited: ConnectAsync returns once the connection
            // is up, while the loop keeps running.
            Receive(ws);
        }

        private async void Receive(ClientWebSocket ws)
        {
            byte[] buffer = new byte[8192];
            MemoryStream message = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    // Frames are gathered until EndOfMessage, so a 20000-byte message can come in
                    // reads of 8192, 8192 and 3616 bytes and is still raised once. Binary messages
                    // are decoded but then dropped.
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        string text = Encoding.UTF8.GetString(message.ToArray());
                        message.SetLength(0);
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            Raise(text);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from a socket that has since been replaced or cleared by DisconnectAsync
                // are not reported.
                if (ws == client)
                {
                    OnError?.Invoke(ex);
                }
            }
        }

        private void Raise(string text)
        {
            try
            {
                // A handler exception goes to OnError, so the receive loop keeps running.
                OnMessageReceived?.Invoke(text);
            }
            catch (Exception ex)
            {
                OnError?.Invoke(ex);
            }
        }

        public async Task SendAsync(string text)
        {
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                // When there is no client, the resulting exception also goes to OnError.
                await client.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                OnError?.Invoke(ex);
            }
        }

        public async Task DisconnectAsync()
        {
            ClientWebSocket ws = client;
            // Clearing client before closing makes the receive loop's ws == client check fail, so
            // the close does not surface as an error.
            client = null;
            if (ws != null && ws.State == WebSocketState.Open)
            {
                try
                {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                }
                catch (Exception)
                {
                }
            }
            ws?.Dispose();
        }
    }
}
