/*
 * Setters only, so a manager is given a service binder and its bound state, then connects devices
 * by UID.
 */
namespace ByMeConfigurator.Droid.Service
{
    public interface IConnectionServiceManager
    {
        ConnectionServiceBinder ServiceBinder { set; }
        bool IsBound { set; }

        void BoundDoConnect(string deviceUID);
    }
}
