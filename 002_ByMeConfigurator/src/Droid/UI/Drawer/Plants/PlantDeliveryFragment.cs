/*
 * Lists the gateways discovered for one plant and lets the user start their delivery. OnStart runs
 * DiscoverDevices without awaiting it. That method refreshes the associations repository, runs
 * discovery through DiscoverHelper and keeps only the gateways with this plant's UID. Whether any
 * kept gateway has a blank admin UID decides if the footer button starts
 * PlantDeliveryBatchActivity or only finishes the activity. Tapping a row does nothing; only the
 * info button opens gateway details, limited to discovery information.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using System.Threading.Tasks;
using System.Collections.Generic;
using ByMeConfigurator.Droid.UI.Drawer.Gateways;
using ByMeConfigurator.Droid.Service;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using ByMeConfigurator.Common.Model;
using System;
using Android.Content;
using ByMeConfigurator.Droid.UI.Drawer.Batch;
using ByMeConfigurator.Common.UI.Drawer;
using System.Linq;
using LibIpConnector.Messages.Responses;
using ByMeConfigurator.Common.Service;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    public class PlantDeliveryFragment : BaseGatewayListFragment, IDeviceDiscoverer
    {
        private const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI.LocalGatewayListFragment.Arguments.PlantUID";

        private Button deliveryButton;
        /// <summary>
        /// True when at least one listed gateway has a blank AdminUID. Each discovery sets it and
        /// the delivery button reads it.
        /// </summary>
        private bool thereArePlantsToDeliver;
        private TextView backupReminderTV;
        private string plantUID;
        private ByMeHelper bymeHelper;

        private DiscoverHelper discoverHelper;

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_local_gateway_list;
        }

        protected override string GetTitle()
        {
            return Activity.GetString(Resource.String.label_delivery);
        }

        /// <summary>
        /// Only the plant UID is passed; OnCreate reads it back.
        /// </summary>
        public static PlantDeliveryFragment NewInstance(string plantUID)
        {
            var fragment = new PlantDeliveryFragment();
            var args = new Bundle();

            args.PutString(ArgumentPlantUID, plantUID);
            fragment.Arguments = args;

            return fragment;
        }

        public override void OnCreate(Bundle savedInstanceState) 
        {
            base.OnCreate(savedInstanceState);
            plantUID = Arguments.GetString(ArgumentPlantUID);
            discoverHelper = new DiscoverHelper();
            // Both helpers are created once per fragment, and DiscoverDevices reuses them on every
            // start.
            bymeHelper = new ByMeHelper((ByMeApplication)Context.ApplicationContext);
        }

        protected override void BindSubviews(View view)
        {
            base.BindSubviews(view);
            discoverHelper.BindSubviews(view);

            // The shared footer button gets a new label here; DiscoverDevices sets its final label
            // from the discovery result.
            deliveryButton = view.FindViewById<Button>(Resource.Id.button_list_footer);
            deliveryButton.Text = Activity.GetString(Resource.String.label_deliver);

            backupReminderTV = view.FindViewById<TextView>(Resource.Id.textView_Footer);
        }

        /// <summary>
        /// If there are gateways to deliver, this starts the batch for this plant. The activity
        /// finishes in every case, so when nothing is pending the button acts as Finish.
        /// </summary>
        private void DeliveryButton_Click(object sender, EventArgs e)
        {
            if (thereArePlantsToDeliver)
            {
                var intent = new Intent(Context, typeof(PlantDeliveryBatchActivity));
                intent.PutExtra(BaseBatchActivity.ExtraPlantUID, plantUID);
                StartActivity(intent);
            }
            Activity.Finish();
        }

        public override void OnStart()
        {
            base.OnStart();
            // Not awaited, so OnStart returns at once while discovery runs again each time the
            // fragment starts.
            DiscoverDevices();
        }
        
        public async Task DiscoverDevices()
        {
            // Refreshes any list already shown before the new discovery replaces its data.
            if (ListView.Adapter != null)
                ((PlantDeliveryListAdapter)ListView.Adapter).NotifyDataSetChanged();
            
            discoverHelper.StartProgressBar();
            
            try
            {
                // Associations are updated before discovery runs.
                await bymeHelper.UpdateAssociationsRepository();
                var list = await discoverHelper.DoDiscoverDevices(this.Context, bymeHelper);
                // For example, three discovered gateways, two on this plant and one of those with
                // a blank AdminUID, give two rows and thereArePlantsToDeliver true. If both had an
                // admin UID, the button would read Finish.
                Data = list.Where(d => d.PlantUID == plantUID).ToList();
                thereArePlantsToDeliver = Data.Any(p => String.IsNullOrWhiteSpace(p.AdminUID));
                if (thereArePlantsToDeliver)
                {
                    backupReminderTV.Text = Activity.GetString(Resource.String.message_backup_reminder_user).ToUpperInvariant();
                    deliveryButton.Text = Activity.GetString(Resource.String.label_deliver);
                }
                else
                {
                    backupReminderTV.Text = Activity.GetString(Resource.String.message_finish_nodevices).ToUpperInvariant();
                    deliveryButton.Text = Activity.GetString(Resource.String.label_finish);
                }
                discoverHelper.StopProgressBar();

                // An empty result hides the list and shows the background layout, and the footer
                // is not made visible.
                if (Data.Count == 0)
                {
                    ListView.Post(() =>
                    {
                        ListView.Visibility = ViewStates.Gone;
                        View.FindViewById<LinearLayout>(Resource.Id.layout_background).Visibility = ViewStates.Visible;
                    });
                    return;
                }

                ListView.Post(() =>
                {
                    // A new adapter is built for each discovery, and CreateListAdapter also wires
                    // its info button.
                    ListView.Adapter = CreateListAdapter(Data);
                    View.FindViewById<LinearLayout>(Resource.Id.layout_footer).Visibility = ViewStates.Visible;
                    ListView.Visibility = ViewStates.Visible;
                });

            }
            catch (DataServiceException e)
            {
                // Only an unauthorized error logs the user out; other data-service errors are
                // caught with no message shown.
                if (e.IsUnauthorizedException())
                {
                    AuthenticationActivity.Logout(Activity);
                }
            }
        }

        /// <summary>
        /// Nothing is kept between runs, because every discovery replaces Data.
        /// </summary>
        public void ClearDiscoveredDevices()
        {
        }

        protected override IListAdapter CreateListAdapter(IList<BaseByMeGateway> objects)
        {
            var adapter = new PlantDeliveryListAdapter(ListView.Context, ConnectionController, objects);
            adapter.InfoButtonClick += ListAdapter_InfoButtonClick;
            return adapter;
        }

        private void ListAdapter_InfoButtonClick(object sender, ByMeGatewayCellEventArgs e)
        {
            var fragment = GatewayInfoFragment.NewInstance(e.Device, ShowOnlyDiscoveryInfo());
            PushFragment(fragment);
        }

        /// <summary>
        /// Rows do nothing when tapped.
        /// </summary>
        protected override void OpenItemAtIndex(int position)
        {
        }

        /// <summary>
        /// Info screens opened from this list show discovery details only.
        /// </summary>
        protected override bool ShowOnlyDiscoveryInfo()
        {
            return true;
        }

        protected override void AttachEventHandlers()
        {
            // This override wires only the footer button.
            deliveryButton.Click += DeliveryButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            deliveryButton.Click -= DeliveryButton_Click;
        }
    }
}
