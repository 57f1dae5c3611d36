/*
 * Hosts the add-gateway wizard: the activity takes the plant UID from its launching intent and
 * hands it to a LocalGatewayListFragment, which becomes the wizard's first screen.
 */
using Android.App;
using AndroidX.Fragment.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Droid.Service;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using ByMeConfigurator.Common.Service;
using Android.Content.PM;
using Exception = System.Exception;
using LibIpConnector.Messages;
using LibIpConnector;
using System.Runtime;
using LibIpConnector.Model;
using Android.Graphics;
using LocalIpConnectorDevice = LibIpConnector.Model.LocalIpConnectorDevice;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways.Association
{
    [Activity(Theme = "@style/AppTheme.Wizard",
        WindowSoftInputMode = SoftInput.StateAlwaysHidden)]
    public class AddGatewayActivity : BaseWizardActivity
    {
        /// <summary>
        /// Intent extra the launcher must set; the plant UID it carries is what the gateway list
        /// later checks each selected gateway against.
        /// </summary>
        public const string ExtraPlantUID = "ByMeConfigurator.Droid.UI.AddGatewayActivity.Extra.PlantUID";

        protected override AndroidX.Fragment.App.Fragment CreateContainedFragment()
        {
            return LocalGatewayListFragment.NewInstance(Intent.GetStringExtra(ExtraPlantUID));
        }
    }
}
