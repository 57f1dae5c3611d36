/*
 * Discovery runs asynchronously as a Task, while clearing the discovered results is synchronous.
 */
using System.Threading.Tasks;

namespace ByMeConfigurator.Common.UI.Drawer
{
    public interface IDeviceDiscoverer
    {
        Task DiscoverDevices();

        void ClearDiscoveredDevices();
    }
}
