/*
 * Lets the user choose which MTS panels of a plant get a SIP account on a gateway. It then moves
 * on to the plant synchronization batch screen. OnActivityCreated loads the plant and the
 * date-time flag from the arguments and connects. DoAction requests the SIP settings, and the
 * "getstatus" response is parsed into account settings and a tick list of the plant's MTS
 * gateways. That list is shown, after which the connection is closed. Taps toggle panels up to the
 * gateway's account count. The bottom button passes the ticked panels as JSON to the batch screen,
 * or null after a failed status, when the screen shows a quit button instead.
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
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using ByMeConfigurator.Droid.UI.Drawer.Batch;
using ByMeConfigurator.Droid.UI.Drawer.Gateways;
using LibIpConnector.Model;
using LibIpConnector.Model.Events;
using Newtonsoft.Json;
using static ByMeConfigurator.Common.UI.Drawer.IConnectionController;
using ByMeConfigurator.Droid.Service;
using ByMeConfigurator.Common.Model;
using LibIpConnector.Messages.Responses;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    public class SipConfigFragment : BaseGatewayConnectFragment
    {
        Plant plant;
        private ByMeGateway vgDevice;
        /// <summary>
        /// Passed through unchanged to the synchronization batch screen.
        /// </summary>
        private bool shouldProceedWithDateTime = false;

        /// <summary>
        /// Kept equal to the number of ticked entries in mtsAssociationList; ListView_ItemClick
        /// compares it with the account limit.
        /// </summary>
        private int CurrentNumberOfSelectedMTS = 0;

        SIPAccountsSettings sipAccountsSettings;

        /// <summary>
        /// Starts true and is cleared by the error and webserver-termination handlers. It decides
        /// whether the bottom button sends a SIP selection.
        /// </summary>
        bool getStatusCompletedSuccessfully = true;

		public SipConfigFragment()
        {
        }

		protected const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI.SipConfigFragment.Arguments.PlantUID";
        protected const string ArgumentShouldProceedWithDateTimeUID = "ByMeConfigurator.Droid.UI.SipConfigFragment.Arguments.ShouldProceedWithDateTimeUID";

        public static SipConfigFragment NewInstance(string deviceUID, string plantUID, bool shouldProceedWithDateTime)
        {
            var fragment = new SipConfigFragment();
            var arguments = CreateArguments(deviceUID);
            arguments.PutString(ArgumentPlantUID, plantUID);
            arguments.PutBoolean(ArgumentShouldProceedWithDateTimeUID, shouldProceedWithDateTime);
            fragment.Arguments = arguments;
            return fragment;
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            plant = (Context.ApplicationContext as ByMeApplication).PlantRepository.GetPlant(ByMeConfigurator.Common.Service.AuthenticationManager.User, Arguments.GetString(ArgumentPlantUID));
            // Defaults to false when the argument is absent.
            shouldProceedWithDateTime = Arguments.GetBoolean(ArgumentShouldProceedWithDateTimeUID, false);
		
            DoConnect();
        }

        Button bottomButton = null;
        ListView listView = null;
        LinearLayout bottomLL = null;
        FrameLayout topFL = null;
        TextView instructionsTV = null;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = base.OnCreateView(inflater, container, savedInstanceState);
            bottomButton = view.FindViewById<Button>(Resource.Id.bottom_button);
            listView = view.FindViewById<ListView>(Resource.Id.listview);
            bottomLL = view.FindViewById<LinearLayout>(Resource.Id.bottom_ll);
            topFL = view.FindViewById<FrameLayout>(Resource.Id.top_fl);
            instructionsTV = view.FindViewById<TextView>(Resource.Id.instructions_textview);
            return view;
        }

        /// <summary>
        /// Filled only when a getstatus response is parsed; the list view and the bottom button
        /// read it.
        /// </summary>
        List<SipAssociation> mtsAssociationList = null;

		protected override string GetTitle()
		{
			return Activity.GetString(Resource.String.sip_config_screen_title);
		}

		protected override BaseByMeGateway RetrieveDevice(string deviceUID)
        {
            vgDevice = (Context.ApplicationContext as ByMeApplication).GatewayRepository.GetGateway(ByMeConfigurator.Common.Service.AuthenticationManager.User, deviceUID);
            return vgDevice;
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_sip_config;
        }

        protected override void AttachEventHandlers()
        {
            bottomButton.Click += BottomButton_Click;
            listView.ItemClick += ListView_ItemClick;
        }

        protected override void DetachEventHandlers()
        {
            bottomButton.Click -= BottomButton_Click;
            listView.ItemClick -= ListView_ItemClick;
        }

        protected override void DoAction(BaseIpConnectorConnection connection)
        {
            // Only a null return is acted on here. The SIP data this screen shows is read from a
            // getstatus response in Connection_IpConnectorSuccess.
            var sipConfigSettings = ByMeHelper.GetSIPConfigSettings(connection);
            if (null == sipConfigSettings)
            {
                Disconnect(GetString(Resource.String.connection_error));
            }
        }

        protected override void HandleIpConnectorError(IpConnectorMessageEventArgs eventArgs)
        {
            base.HandleIpConnectorError(eventArgs);
            // Clearing the flag makes the bottom button push the batch screen without a SIP
            // selection.
            getStatusCompletedSuccessfully = false;
            // Post runs the view changes on the list view's UI thread. The list is hidden, the
            // button becomes the upper-cased quit label, and navigation is unlocked.
            listView.Post(() => {
                listView.Visibility = ViewStates.Gone;
                instructionsTV.Visibility = ViewStates.Gone;
                bottomButton.Text = Activity.GetString(Resource.String.edittopology_configuration_quit_button).ToUpperInvariant();
                bottomLL.Visibility = ViewStates.Visible;
                NavigationLocked = false;
			});
        }

        /// <summary>
        /// Intentionally empty; called after the getstatus handling disconnects.
        /// </summary>
        protected override void OnConnectionCompleted()
        {
        }


        protected override async void Connection_IpConnectorSuccess(object sender, IpConnectorMessageEventArgs eventArgs)
		{
            var function = eventArgs.Function;

            // Only getstatus responses are handled here; every other function goes to the base
            // handler.
            if (function == "getstatus")
            {

                var getStatusResponse = (GetStatusResponse)eventArgs.Response;
                try
                {
                    sipAccountsSettings = ByMeHelper.ParseSIPAccountsSettings(getStatusResponse);
                    // Candidates are the plant's gateways in the repository whose device class is
                    // MTS.
                    var allKnownMtss = (Context.ApplicationContext as ByMeApplication).GatewayRepository.GetGateways(ByMeConfigurator.Common.Service.AuthenticationManager.User, plant.PlantUID).Where(g => g.DeviceClass == BaseByMeGateway.ModelClass.Mts).ToList();

                    mtsAssociationList = new List<SipAssociation>(allKnownMtss.Count);
                    CurrentNumberOfSelectedMTS = 0;

                    foreach (var device in allKnownMtss)
                    {
                        var sipAssociation = new SipAssociation() { DeviceUID = device.DeviceUID, DisplayName = device.DisplayName, Model = device.Model, IsSipAccountEnabled=false };
                        // A panel is pre-ticked when the gateway already has a SIP association for
                        // its DeviceUID, and each ticked panel raises the selection count once.
                        foreach(var association in sipAccountsSettings.SipAssociations)
                        {
                            if(association.DeviceUID == sipAssociation.DeviceUID && !sipAssociation.IsSipAccountEnabled)
                            {
                                sipAssociation.IsSipAccountEnabled = true;
                                CurrentNumberOfSelectedMTS++;
                            }
                        }
                        mtsAssociationList.Add(sipAssociation);
                    }
                        
                    // The parsed associations are replaced by this list, so associations for
                    // devices not among the plant's known MTS gateways are dropped.
                    sipAccountsSettings.SipAssociations = mtsAssociationList;

                    // The list replaces the top frame once parsed, posted to the UI thread.
                    listView.Post(() =>
                    {
                        topFL.Visibility = ViewStates.Gone; 
                        listView.Adapter = CreateListAdapter(mtsAssociationList);
                        listView.Visibility = ViewStates.Visible;
                        bottomLL.Visibility = ViewStates.Visible;
                    });
                }
                catch (Exception e)
                {
                    // Shown as a failed getstatus: the quit button, and a batch with no SIP selection.
                    HandleIpConnectorError(eventArgs);
                }
                finally
                {
                    // The connection is closed whether parsing succeeded or failed.
                    await Disconnect();
                    OnConnectionCompleted();
                }
                
                
            }
            else
            {
                base.Connection_IpConnectorSuccess(sender, eventArgs);
            }
            
		}

		protected override void Connection_WebserverTerminated(object sender, WebserverStatusEventArgs eventArgs)
		{
            base.Connection_WebserverTerminated(sender, eventArgs);
            // A terminated webserver is treated like a failed getstatus: no SIP selection, and the
            // quit button is shown.
            getStatusCompletedSuccessfully = false;
            listView.Post(() => {
                listView.Visibility = ViewStates.Gone;
                instructionsTV.Visibility = ViewStates.Gone;
                bottomButton.Text = Activity.GetString(Resource.String.edittopology_configuration_quit_button).ToUpperInvariant();
                bottomLL.Visibility = ViewStates.Visible;
                NavigationLocked = false;
            });
		}

		private void BottomButton_Click(object sender, EventArgs e)
        {
            // On success, only ticked entries are serialized. For example, three panels with two
            // ticked give a JSON array of two associations.
            if(getStatusCompletedSuccessfully)
            {
                var mtssForSip = new List<SipAssociation>();
                foreach(var assoc in mtsAssociationList)
                {
                    if(assoc.IsSipAccountEnabled)
                    {
                        mtssForSip.Add(assoc);
                    }
                }

                PushFragment(PlantSynchronizationBatchFragment.NewInstance(plant.PlantUID, shouldProceedWithDateTime, JsonConvert.SerializeObject(mtssForSip)));
            }
            else
            {
                PushFragment(PlantSynchronizationBatchFragment.NewInstance(plant.PlantUID, shouldProceedWithDateTime, null));
            }
           
        }

		protected IListAdapter CreateListAdapter(IList<SipAssociation> objects)
        {
            var adapter = new SipAssociationListAdapter(Context, objects);
            return adapter;
        }

        /// <summary>
        /// A panel can be ticked only while the count is below SipAccountsNum, but it can always be
        /// unticked. With a limit of 2 and two ticked, tapping an unticked panel changes nothing,
        /// while tapping a ticked one unticks it and the count drops to 1.
        /// </summary>
        private void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {

                var selectedAssociation = mtsAssociationList[e.Position];

                if(CurrentNumberOfSelectedMTS < sipAccountsSettings.SipAccountsNum || selectedAssociation.IsSipAccountEnabled)
                {
                    selectedAssociation.IsSipAccountEnabled = !selectedAssociation.IsSipAccountEnabled;
                    if (selectedAssociation.IsSipAccountEnabled)
                    {
                        CurrentNumberOfSelectedMTS++;
                    }
                    else
                    {
                    	CurrentNumberOfSelectedMTS--;
                    }
                }
            
            (listView.Adapter as SipAssociationListAdapter).NotifyDataSetChanged();

           
        }
    }
}
