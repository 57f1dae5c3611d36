// Stand-in for the Websockets.Pcl package: the factory and the connection interface the library uses.
using System;

namespace Websockets
{
    public interface IWebSocketConnection
    {
        bool IsOpen { get; }

        event Action OnOpened;
        event Action<string> OnMessage;
        event Action<string> OnError;
        event Action<int, string> OnClosed;
        event Action<IWebSocketConnection> OnDispose;
        event Func<object, bool> OnServerCustomValidationRequested;

        void Open(string url, string protocol = null, object third = null, bool? overrideSslChainValidation = null);
        void Send(string message);
        void Close();
    }

    public static class WebSocketFactory
    {
        internal static Func<IWebSocketConnection> Creator;

        /// <summary>
        /// Links the connection itself on first use; the package instead needs Link called before
        /// Create.
        /// </summary>
        public static IWebSocketConnection Create()
        {
            if (Creator == null)
            {
                Droid.WebsocketConnection.Link();
            }
            return Creator();
        }
    }
}
