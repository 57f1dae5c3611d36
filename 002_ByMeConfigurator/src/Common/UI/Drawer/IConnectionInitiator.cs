/*
 * Keeps connection control apart from the classes that need it: an initiator holds a settable
 * controller, which connects or disconnects gateways and looks up connections by device UID.
 */
using ByMeConfigurator.Common.Model;
using LibIpConnector.Model;

namespace ByMeConfigurator.Common.UI.Drawer
{
    public interface IConnectionController
    {
        void Connect(BaseByMeGateway device);
        void Disconnect(BaseByMeGateway device);
        void Disconnect(string deviceUID);
        BaseIpConnectorConnection GetConnectionOrDefault(string deviceUID);
        string ConnectedDeviceUID { get; }
    }

    public interface IConnectionInitiator
    {
        IConnectionController ConnectionController { get; set; }
    }
}
