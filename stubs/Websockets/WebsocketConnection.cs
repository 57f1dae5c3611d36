// Stand-in for the Websockets.Pcl Android connection: a text websocket over System.Net.WebSockets.ClientWebSocket.
using System;
using System.IO;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Websockets.Droid
{
    public class WebsocketConnection : IWebSocketConnection
    {
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly object sendLock = new object();
        private bool closeRequested;

        public bool IsOpen => socket.State == WebSocketState.Open;

        public event Action OnOpened;
        public event Action<string> OnMessage;
        public event Action<string> OnError;
        public event Action<int, string> OnClosed;
        public event Action<IWebSocketConnection> OnDispose;
        public event Func<object, bool> OnServerCustomValidationRequested;

        public static void Link()
        {
            WebSocketFactory.Creator = () => new WebsocketConnection();
        }

        public void Open(string url, string protocol = null, object third = null, bool? overrideSslChainValidation = null)
        {
            if (protocol != null)
            {
                socket.Options.AddSubProtocol(protocol);
            }
            if (overrideSslChainValidation == true && OnServerCustomValidationRequested != null)
            {
                socket.Options.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    OnServerCustomValidationRequested?.Invoke(new X509Certificate2(certificate)) ?? errors == SslPolicyErrors.None;
            }
            Task.Run(() => Run(new Uri(url)));
        }

        public void Send(string message)
        {
            try
            {
                lock (sendLock)
                {
                    socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
                }
            }
            catch (Exception e)
            {
                OnError?.Invoke(e.Message);
            }
        }

        public void Close()
        {
            lock (sendLock)
            {
                if (!IsOpen)
                {
                    return;
                }
                closeRequested = true;
                try
                {
                    socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception)
                {
                    socket.Abort();
                }
            }
        }

        private async Task Run(Uri uri)
        {
            try
            {
                await socket.ConnectAsync(uri, CancellationToken.None);
            }
            catch (Exception e)
            {
                Finish(1006, e.Message);
                return;
            }
            OnOpened?.Invoke();

            var buffer = new byte[8192];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        lock (sendLock)
                        {
                            if (socket.State == WebSocketState.CloseReceived)
                            {
                                socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).GetAwaiter().GetResult();
                            }
                        }
                        Finish((int)(result.CloseStatus ?? WebSocketCloseStatus.Empty), result.CloseStatusDescription);
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                        message.SetLength(0);
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            OnMessage?.Invoke(text);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                socket.Abort();
                if (!closeRequested)
                {
                    OnError?.Invoke(e.Message);
                }
                Finish(closeRequested ? (int)WebSocketCloseStatus.NormalClosure : 1006, e.Message);
            }
        }

        private void Finish(int code, string reason)
        {
            OnClosed?.Invoke(code, reason);
            socket.Dispose();
            OnDispose?.Invoke(this);
        }
    }
}
