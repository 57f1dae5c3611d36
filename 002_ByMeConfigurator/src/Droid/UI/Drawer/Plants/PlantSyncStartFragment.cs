/*
 * Checks a plant before synchronization and then sends the user to the next wizard step. On each
 * visible start it asks ByMeHelper for outdated gateways and, if there are any, lists them marked
 * UnsupportedOperation and goes no further. Otherwise, if any device of the plant is offline, it
 * shows an error overlay, and the continue button later runs the same ProceedToSync. With neither
 * problem it moves on at once. ProceedToSync opens SIP configuration when the plant has an MTS
 * gateway plus a VG gateway, and plant batch synchronization otherwise. The host's navigation is
 * locked from OnCreate until these checks end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using ByMeConfigurator.Droid.UI.Drawer.Batch;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    /// <summary>
    /// Rows are BatchItem wrappers of gateways, shown through BatchByMeGatewayListAdapter so each
    /// can carry a status.
    /// </summary>
    public class PlantSyncStartFragment : BaseDrawerListFragment<BatchItem<ByMeGateway>>
    {
        /// <summary>
        /// Bundle keys for the plant UID and for a flag that is only handed on to the next step;
        /// this screen's own checks never read the flag.
        /// </summary>
        const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI.PlantSyncStartFragment.Arguments.PlantUID";
        const string ArgumentShouldProceedWithDateTime = "ByMeConfigurator.Droid.UI.PlantSyncStartFragment.Arguments.ShouldProceedWithDateTime";

        LinearLayout progressView;
        FrameLayout errorOverlay;
        Button continueButton;

        /// <summary>
        /// Stores both values in the fragment arguments, which Android keeps when the framework
        /// recreates the fragment; every later read comes from Arguments.
        /// </summary>
        public static PlantSyncStartFragment NewInstance(string plantUID, bool shouldProceedWithDateTime)
        {
            var fragment = new PlantSyncStartFragment();
            var args = new Bundle();
            args.PutString(ArgumentPlantUID, plantUID);
            args.PutBoolean(ArgumentShouldProceedWithDateTime, shouldProceedWithDateTime);
            fragment.Arguments = args;

            return fragment;
        }

        /// <summary>
        /// Locks navigation of the host activity, which must be a PlantSyncStartActivity or the
        /// cast throws; OnStart unlocks it once its checks have run.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            ((PlantSyncStartActivity)Activity).NavigationLocked = true;
        }

        protected override void BindSubviews(View view)
        {
            base.BindSubviews(view);

            progressView = view.FindViewById<LinearLayout>(Resource.Id.progressView);
            errorOverlay = view.FindViewById<FrameLayout>(Resource.Id.errorOverlay);
            continueButton = view.FindViewById<Button>(Resource.Id.continue_button);

            // The overlay texts are set here because this screen shows the overlay only for
            // offline devices.
            var errorTitle = view.FindViewById<TextView>(Resource.Id.emptySectionTV);
            errorTitle.Text = GetString(Resource.String.plant_sync_precondition_check_offline_gateways_error_message);

            var errorText = view.FindViewById<TextView>(Resource.Id.errorMessageTV);
            errorText.Text = GetString(Resource.String.gateway_or_smartphone_not_connected_to_internet_error);
        }
        
        /// <summary>
        /// The checks run on every start while this screen is in front; once it is hidden behind
        /// the next step it pushed, a restart of the activity leaves them, and that step, be.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            if (IsHidden)
            {
                return;
            }

            // must have value
            string plantUID = Arguments.GetString(ArgumentPlantUID);

            var byMeHelper = new ByMeHelper((ByMeApplication)Activity?.Application);
            var outdatedGateways = byMeHelper.CheckForOutdatedGateways(plantUID);
            // Outdated gateways take precedence: when any exist, offline devices are not checked
            // and the sync is not started.
            if (outdatedGateways.Count > 0)
            {
                var listOfGateways = new List<BatchItem<ByMeGateway>>();
                foreach (var gateway in outdatedGateways)
                {
                    var batchItem = new BatchItem<ByMeGateway>(gateway);
                    batchItem.Status = BatchStatus.UnsupportedOperation;
                    listOfGateways.Add(batchItem);
                }

                // Clearing first keeps a repeated OnStart from duplicating rows, and a new adapter
                // is set over the refreshed Data.
                Data.Clear();
                Data.AddRange(listOfGateways);
                ListView.Adapter = CreateListAdapter(Data);
            }
            else if(byMeHelper.GetOfflineDevices(plantUID).Count > 0)
            {
                // The sync waits here until the continue button calls ProceedToSync.
                errorOverlay.Visibility = ViewStates.Visible;
            }
            else 
            {
                ProceedToSync();
            }

            // Runs after every branch, including after ProceedToSync has pushed the next step, so
            // progress is hidden and navigation unlocked in all three cases.
            progressView.Visibility = ViewStates.Gone;
            ((PlantSyncStartActivity)Activity).NavigationLocked = false;
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.plant_sync_start;
        }

        protected override string GetTitle()
        {
            return GetString(Resource.String.landing_sync_instructions_title);
        }

        protected override void AttachEventHandlers()
        {
            continueButton.Click += ContinueButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            continueButton.Click -= ContinueButton_Click;
        }

        #region ListView

        /// <summary>
        /// The rows are informational, and tapping one does nothing.
        /// </summary>
        protected override void OpenItemAtIndex(int position)
        {
        }

        protected override IListAdapter CreateListAdapter(IList<BatchItem<ByMeGateway>> objects)
        {
            return new BatchByMeGatewayListAdapter(Context, objects);
        }

        #endregion

        void ContinueButton_Click(object sender, EventArgs e)
        {
            ProceedToSync();
        }
        
        /// <summary>
        /// Worked cases after Bluetooth gateways are dropped: [Mts, Vg] goes to SipConfigFragment
        /// with the Vg's DeviceUID, while [Mts] alone or [Vg] alone finds no UID and goes to
        /// PlantSynchronizationBatchFragment.
        /// </summary>
        void ProceedToSync()
        {
            string gatewayUIDForSipConfigRequest = null;

            var listOfGateways = ((ByMeApplication)Context.ApplicationContext).GatewayRepository.GetGateways(AuthenticationManager.User, Arguments.GetString(ArgumentPlantUID));
            // Bluetooth gateways never count toward choosing the next step.
            listOfGateways = listOfGateways.FindAll(g => g.DeviceClass != ByMeGateway.ModelClass.Bluetooth);

            var hasMTSNetworkGateway = listOfGateways.Exists(g => g.DeviceClass == ByMeGateway.ModelClass.Mts);
            if (hasMTSNetworkGateway)
            {
                // When there are several Vg gateways, only the first one is used.
                var primaryGateway = listOfGateways.FirstOrDefault(g => g.DeviceClass == ByMeGateway.ModelClass.Vg);
                if (primaryGateway != null)
                {
                    gatewayUIDForSipConfigRequest = primaryGateway.DeviceUID;
                }
            }

            if (!string.IsNullOrWhiteSpace(gatewayUIDForSipConfigRequest))
            {
                PushFragment(SipConfigFragment.NewInstance(gatewayUIDForSipConfigRequest, 
                                                           Arguments.GetString(ArgumentPlantUID), 
                                                           Arguments.GetBoolean(ArgumentShouldProceedWithDateTime)));
            }
            else
            {
                // On this path the third argument is null.
                PushFragment(PlantSynchronizationBatchFragment.NewInstance(Arguments.GetString(ArgumentPlantUID),
                                                                           Arguments.GetBoolean(ArgumentShouldProceedWithDateTime),
                                                                           null));
            }
        }
    }
}
