/*
 * Lists the plants found by local network discovery and lets the user add one after a
 * confirmation. Each start runs DiscoverDevices, which refreshes associations, runs discovery,
 * takes the discovered plants into Data, sorts them and rebuilds the list adapter. Tapping a row
 * asks for confirmation. ProceedAfterConfirm then checks the plant's discovered devices against
 * the current user and associates the plant, finishing the hosting activity with Result.Ok on
 * success. While it associates, wizard navigation is locked and a progress overlay covers the
 * list; on failure the list returns with an error message.
 */
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.Service;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using ByMeConfigurator.Droid.UI.Common;
using Java.Lang;
using LibIpConnector.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    public class ChoosePlantFragment : BasePlantListFragment
    {
        #region Private subviews

        /// <summary>
        /// Shown when the discovered list is empty, and reused to show association error text after
        /// a failed add.
        /// </summary>
        private TextView messageLabel;

        private LinearLayout progressOverlay;

        private LinearLayout topBar;

        #endregion

        #region Lifecycle

        public override void OnStart()
        {
            base.OnStart();
            // Discovery runs again on every start; the returned task is not awaited, so OnStart
            // returns while discovery continues.
            DiscoverDevices();
        }

        #endregion

        #region Subviews investiture

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.FragmentPlantChoose;
        }

        protected override string GetTitle()
        {
            return Activity.GetString(Resource.String.drawer_plant_choose);
        }

        protected override void BindSubviews(View view)
        {
            base.BindSubviews(view);

            messageLabel = view.FindViewById<TextView>(Resource.Id.messageLabel);
            progressOverlay = view.FindViewById<LinearLayout>(Resource.Id.progressOverlay);
            topBar = view.FindViewById<LinearLayout>(Resource.Id.topBar);
        }

        #endregion

        #region Overridden methods

        protected override IListAdapter CreateListAdapter (System.Collections.Generic.IList<Plant> objects)
        {
            var adapter = new PlantToAddListAdapter(Context, ConnectionController, objects);
            return adapter;
        }

        public override async Task DiscoverDevices ()
        {
            // An existing adapter is swapped for an empty one so old plants are not shown while
            // discovery runs; on the first run there is no adapter to clear.
            if (ListView.Adapter != null)
            {
                ListView.Adapter = CreateListAdapter (new System.Collections.Generic.List<Plant>());
            }

            // Show progress bar
            discoverHelper.StartProgressBar ();

            try {
                await ByMeHelper.UpdateAssociationsRepository ();

                var gateways = await discoverHelper.DoDiscoverDevices (Activity, ByMeHelper);

                Data = IpConnectorManager.Instance.GetDiscoveredPlants ();
                ByMeHelper.SortPlants(Data, (ByMeApplication)(Activity.Application));

                // Broadcast change of local gateway repository
                BroadcastEventManager.SendGatewayRepositoryUpdatedBroadcast(Context);

                discoverHelper.StopProgressBar();

                // After the awaits the fragment may no longer be attached; the UI updates are
                // skipped then, and otherwise posted to the views' message queues.
                if (IsAdded)
                {
                    // Reloads data
                    ListView.Post(() => ReloadData());
                    // Example: discovery finding zero plants leaves Data.Count at 0, so the
                    // message label becomes visible over the empty list.
                    messageLabel.Post(() => messageLabel.Visibility = (Data.Count == 0) ? ViewStates.Visible : ViewStates.Gone);
                }
            } catch (DataServiceException e) {
                // An unauthorized error logs the user out; any other DataServiceException is
                // caught here and ends the method.
                if (e.IsUnauthorizedException())
                {
                    AuthenticationActivity.Logout(Activity);
                }
            }
        }

        protected override void ReloadData()
        {
            // Data is the list filled by DiscoverDevices, and OpenItemAtIndex indexes the same
            // list.
            ListView.Adapter = CreateListAdapter(Data);
        }

        protected override void OpenItemAtIndex(int position)
        {
            // position is not checked against Data's size; it must index Data as it stood when the
            // adapter was built.
            Plant selectedPlant = Data[position];

            // Check if the selected plant is null
            if (selectedPlant == null)
            {
                return;
            }

            ByMeAlertDialog dialog = new ByMeAlertDialog(Activity, true);
            dialog.SetMessage(GetString(Resource.String.choose_plant_adding_alert));
            // selectedPlant is captured before the dialog opens, so confirming acts on the row
            // that was tapped even if Data is replaced meanwhile.
            dialog.SetPositiveButton(GetString(Resource.String.alert_yes), async (s, evt) => {
                dialog.Hide();
                await ProceedAfterConfirm(selectedPlant);
            });
            dialog.SetNeutralButton(GetString(Resource.String.alert_no), (EventHandler<Android.Content.DialogClickEventArgs>)null);
            dialog.Show();

        }

        private async Task ProceedAfterConfirm(Plant selectedPlant)
        {
            // Search for this plant in the discovered devices
            var discoveredDevices = IpConnectorManager.Instance.GetDiscoveredDevicesForPlant(selectedPlant.PlantUID);

            var isContainClientCode = false;

            // A device with an installer UID stops the add when that UID is not the current
            // user's, or when the user's repository already holds this plant; the method then
            // returns before any UI change. Devices with a blank installer UID pass.
            foreach (LocalIpConnectorDevice device in discoveredDevices)
            {
                var associatedUID = device.InstallerUID;
                if (!string.IsNullOrWhiteSpace(associatedUID))
                {
                    if (associatedUID != AuthenticationManager.User.UserUID || ((ByMeApplication)Context.ApplicationContext).PlantRepository.Contains(AuthenticationManager.User, selectedPlant.PlantUID))
                    {
                        return;
                    }
                }

                // Finding any one of these three models selects the offline association path
                // below.
                if (device.Model == "AG" || device.Model == "AG+" || device.Model == "AG+ Full Mount")
                {
                    isContainClientCode = true;
                }
            }

            ((BaseWizardActivity)Activity).NavigationLocked = true;
            // Show progress bar
            progressOverlay.Visibility = ViewStates.Visible;
            topBar.Visibility = ViewStates.Invisible;
            ListView.Visibility = ViewStates.Invisible;

            bool success = true;
            // Offline with none of those models fails at once; offline with one associates with
            // the extra flag and leaves success true; online uses the association result.
            if (VCloudDataService.Instance.OfflineMode && !isContainClientCode)
            {
                messageLabel.Text = Activity.GetString(Resource.String.wizard_error_offline);
                success = false;
            }
            else if (VCloudDataService.Instance.OfflineMode && isContainClientCode)
            {
                await ByMeHelper.AssociatePlantIfNeeded(selectedPlant, true);
            }
            else
            {
                success = await ByMeHelper.AssociatePlantIfNeeded(selectedPlant);
                if (!success)
                {
                    messageLabel.Text = Activity.GetString(Resource.String.wizard_error_unknown);
                }
            }

            if (!success)
            {
                // Hide progress bar
                progressOverlay.Visibility = ViewStates.Gone;
                topBar.Visibility = ViewStates.Visible;
                ListView.Visibility = ViewStates.Visible;
                messageLabel.Visibility = ViewStates.Visible;
                ((BaseWizardActivity)Activity).NavigationLocked = false;

            }
            else if (Activity != null)
            {
                // Set result and finish
                Activity.SetResult(Result.Ok);
                // Activity is checked because it can be null after the awaits; Result.Ok is set
                // before Finish so it is delivered with the activity's result.
                Activity.Finish();
            }
        }

        #endregion
    }
}
