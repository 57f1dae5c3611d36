/*
 * Shows gateways in a drawer list and pushes a GatewayInfoFragment when a cell's info button is
 * tapped. The adapter receives the ConnectionController that was set from outside, and subclasses
 * override ShowOnlyDiscoveryInfo to limit what the info screen shows.
 */
using System.Collections.Generic;
using Android.OS;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    public abstract class BaseGatewayListFragment : BaseDrawerListFragment<BaseByMeGateway>, IConnectionInitiator
    {
        public IConnectionController ConnectionController { get; set; }

        protected override IListAdapter CreateListAdapter(IList<BaseByMeGateway> objects)
        {
            // ConnectionController must be set before the adapter is created, or the adapter
            // receives null; each new adapter gets its own InfoButtonClick subscription.
            ByMeGatewayListAdapter adapter = new ByMeGatewayListAdapter(ListView.Context, ConnectionController, objects);
            adapter.InfoButtonClick += ListAdapter_InfoButtonClick;
            return adapter;
        }

        protected virtual bool ShowOnlyDiscoveryInfo()
        {
            return false;
        }

        void ListAdapter_InfoButtonClick(object sender, ByMeGatewayCellEventArgs e)
        {
            PCLLogger.Debug(e?.Device?.DeviceUID + " device info button pressed");

            // Cells without a device or with a blank UID are logged as errors and ignored, so
            // GatewayInfoFragment always gets a usable device.
            if (e.Device == null || string.IsNullOrWhiteSpace(e.Device.DeviceUID))
            {
                PCLLogger.Error("Selected device is null or does not have a valid deviceUID");
                return;
            }

            var fragment = GatewayInfoFragment.NewInstance(e.Device, ShowOnlyDiscoveryInfo());
            PushFragment(fragment);
        }
    }
}
