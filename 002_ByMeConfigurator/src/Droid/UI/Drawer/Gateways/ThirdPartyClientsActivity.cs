/*
 * Hosts ThirdPartyClientsFragment in a wizard activity for the gateway whose UID arrives in
 * ExtraDeviceUID, and passes calls from other screens to the hosted fragment that handles them.
 * Each relay method scans SupportFragmentManager.Fragments and forwards to the first fragment of
 * the matching type; if none is present, the call does nothing. Closing first awaits a disconnect
 * on the first gateway-connection fragment found, then finishes.
 */
using System;
using AndroidX.Fragment.App;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.Service;
using ByMeConfigurator.Droid.UI.Common;
using Newtonsoft.Json;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    [Android.App.Activity(Theme = "@style/AppTheme.Wizard")]
    public class ThirdPartyClientsActivity : BaseWizardActivity
    {
        public const string ExtraDeviceUID = "ByMeConfigurator.Droid.UI.ThirdPartyClientsActivity.Extra.DeviceUID";

        protected override AndroidX.Fragment.App.Fragment CreateContainedFragment()
        {
            return ThirdPartyClientsFragment.NewInstance(this.Intent.GetStringExtra(ExtraDeviceUID));
        }

        /// <summary>
        /// Ignored while NavigationLocked is set. Awaiting Disconnect before Finish keeps the
        /// activity open until the disconnect completes; only the first BaseGatewayConnectFragment
        /// found is disconnected.
        /// </summary>
        protected override async void CloseButton_Click(object sender, EventArgs e)
        {
            if (NavigationLocked)
                return;

            FragmentManager fragmentManager = SupportFragmentManager;

            // Disconnect gateway
            foreach (AndroidX.Fragment.App.Fragment fragment in fragmentManager.Fragments)
            {
                if (fragment is BaseGatewayConnectFragment)
                {
                    await ((BaseGatewayConnectFragment)fragment).Disconnect();
                    break;
                }
            }

            Finish();
        }

        /// <summary>
        /// Forwards to the first ThirdPartyClientsFragment; nothing follows the loop, so break here
        /// acts like the return used by the other relays.
        /// </summary>
        public void AddThirdPartyClient(string displayName, long sfId)
        {
            FragmentManager fragmentManager = SupportFragmentManager;

            foreach (AndroidX.Fragment.App.Fragment fragment in fragmentManager.Fragments)
            {
                if (fragment is ThirdPartyClientsFragment)
                {
                    ((ThirdPartyClientsFragment)fragment).AddThirdPartyClient(displayName, sfId);
                    break;
                }
            }
        }

        public void RenameClient(string clientID, string clientName, long vendorSFId)
        {
            FragmentManager fragmentManager = SupportFragmentManager;

            foreach (AndroidX.Fragment.App.Fragment fragment in fragmentManager.Fragments)
            {
                if (fragment is ThirdPartyClientsFragment)
                {
                    ((ThirdPartyClientsFragment)fragment).RenameClient(clientID, clientName, vendorSFId);
                    return;
                }
            }
        }

        public void RemovePendingAssociation(long vendorSFId)
        {
            FragmentManager fragmentManager = SupportFragmentManager;

            foreach (AndroidX.Fragment.App.Fragment fragment in fragmentManager.Fragments)
            {
                if (fragment is ThirdPartyClientsFragment)
                {
                    var thirdPartyFragment = (fragment as ThirdPartyClientsFragment);
                    thirdPartyFragment.RemovePendingAssociation(vendorSFId);
                    return;
                }
            }
        }

        /// <summary>
        /// Unlike the other relays, this one targets PendingClientAssociationFragment, so a setup
        /// code change is dropped when that fragment is not hosted.
        /// </summary>
        public void SetupCodeChanged(ThirdPartyClientSetupCode newSetupCode)
        {
            FragmentManager fragmentManager = SupportFragmentManager;

            foreach (AndroidX.Fragment.App.Fragment fragment in fragmentManager.Fragments)
            {
                if (fragment is PendingClientAssociationFragment)
                {
                    var pendingClientAssociationFragment = (fragment as PendingClientAssociationFragment);
                    pendingClientAssociationFragment.SetupCodeChanged(newSetupCode);
                    return;
                }
            }
        }
    }
}
