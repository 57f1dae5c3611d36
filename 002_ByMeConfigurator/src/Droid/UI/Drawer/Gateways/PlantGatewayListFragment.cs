/*
 * Lists the gateways of one plant for the signed-in user and lets the user connect to one or add a
 * new one. The plant is loaded once from the UID in the arguments. The list is rebuilt from the
 * gateway repository on start and after a successful add. It is also rebuilt whenever a
 * gateway-repository or connection update is broadcast locally while the fragment is started. A
 * successful add that leaves at least one gateway listed opens plant sync. A small receiver holds
 * the fragment weakly and forwards each broadcast to the reload.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.LocalBroadcastManager.Content;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.Utils;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.UI.Drawer.Gateways.Association;
using ByMeConfigurator.Droid.UI.Drawer.Plants;
using static Xamarin.Essentials.DeviceInfo;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
	public class PlantGatewayListFragment : BaseGatewayListFragment
	{
		/// <summary>
		/// This request code ties the add-gateway activity's result back to OnActivityResult.
		/// </summary>
		const int RequestCodeAddGateway = 17;

		const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI.PlantGatewayListFragment.Arguments.PlantUID";

		BroadcastReceiver updateRepositoryBroadcastReceiver;

		ImageButton addImageButton;

		Plant plant;

		public static PlantGatewayListFragment NewInstance(Plant plant)
		{
			var fragment = new PlantGatewayListFragment();
			var args = new Bundle();
			args.PutString(ArgumentPlantUID, plant.PlantUID);
			fragment.Arguments = args;
			return fragment;
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			var plantRepository = ((ByMeApplication)Activity.Application).PlantRepository;

			var user = AuthenticationManager.User;
			var plantUID = Arguments.GetString(ArgumentPlantUID);

			plant = plantRepository.GetPlant(user, plantUID);
		}
		
		public override void OnActivityResult(int requestCode, int resultCode, Intent data)
		{
			if (requestCode == RequestCodeAddGateway && resultCode == (int)Result.Ok)
			{
				ReloadData();

				// Sync starts only once the plant has at least one gateway, and the
				// ShouldProceedWithDateTime extra is passed as true.
				if (Data.Count > 0)
				{
					var intent = new Intent(Context, typeof(PlantSyncStartActivity));
					intent.PutExtra("ByMeConfigurator.Droid.UI.PlantSyncStartActivity.Extra.PlantUID", plant.PlantUID);
					intent.PutExtra("ByMeConfigurator.Droid.UI.PlantSyncStartActivity.Extra.ExtraShouldProceedWithDateTime", true);
					StartActivity(intent);
				}
			}
			else
			{
				// Other request codes, or a non-OK result, go to the base handling.
				base.OnActivityResult(requestCode, resultCode, data);
			}
		}

		protected override int GetLayoutResourceId()
		{
			return Resource.Layout.fragment_plant_gateway_list;
		}

		protected override string GetTitle()
        {
			// Reading the name of a null plant throws; the exception is caught and the title falls
			// back to an empty string.
			try
            {
				return this.plant.PlantName;
			}
			catch
            {
				return "";
            }
		}

		protected override void BindSubviews(View view)
		{
			base.BindSubviews(view);

			addImageButton = view.FindViewById<ImageButton>(Resource.Id.addIconImageButton);
		}

		protected override void AttachEventHandlers()
		{
			base.AttachEventHandlers();

			addImageButton.Click += AddImageButton_Click;
		}

		protected override void DetachEventHandlers()
		{
			base.DetachEventHandlers();

			addImageButton.Click -= AddImageButton_Click;
		}

		protected override void OpenItemAtIndex(int position)
		{
			try
			{
				var device = Data[position];

				// Rows without a UID are logged and ignored.
				if (device == null || string.IsNullOrWhiteSpace(device.DeviceUID))
				{
					PCLLogger.Error("Selected device is null or does not have a valid deviceUID");
					return;
				}

				// Bluetooth gateways are not connected from this list, and no message is shown.
				if (device.DeviceClass == BaseByMeGateway.ModelClass.Bluetooth)
				{
					return;
				}

				PCLLogger.Debug($"{device.DeviceUID} device selected");
				if (ConnectionController != null)
				{
					// Only non-tablet idioms check compatibility first; tablets go straight to
					// connecting.
					if (Xamarin.Essentials.DeviceInfo.Idiom != Xamarin.Essentials.DeviceIdiom.Tablet)
                    {
						var connectionEnabled = ByMeConfigurator.Common.Utils.Utils.PhoneCanConnectToDevice(device as ByMeGateway);
						if (!connectionEnabled)
						{
							// Show a dialog to warn the user that this gateway can't be connected at the moment
							var dialog = new ByMeAlertDialog(Activity);
							dialog.SetMessage(GetString(Resource.String.gateway_instance_not_compatible_gateway));
							dialog.SetNeutralButton(GetString(Resource.String.global_actions_close), (s, evt) => dialog.Hide());
							dialog.Show();
							return;
						}
					}
					

					// Tapping the gateway that is already connected makes no new connection.
					if (ConnectionController.ConnectedDeviceUID != device.DeviceUID)
					{
						ConnectionController.Connect(device);
					}
				}
			}
			catch (Exception e)
			{
				PCLLogger.Error("Unable to select device, exception: ");
				PCLLogger.Error(e);
			}
		}

		public override void OnStart()
		{
			base.OnStart();

			// The receiver is built once and reused across start and stop cycles.
			if (updateRepositoryBroadcastReceiver == null)
			{
				updateRepositoryBroadcastReceiver = new UpdateRepositoryBroadcastReceiver(this);
			}

			var gatewayUpdatedFilter = new IntentFilter(Service.BroadcastEventManager.ActionGatewayRepositoryUpdated);
			var connectionUpdatedFilter = new IntentFilter(Service.BroadcastEventManager.ActionConnectionUpdated);
			var manager = LocalBroadcastManager.GetInstance(Context);
			manager.RegisterReceiver(updateRepositoryBroadcastReceiver, gatewayUpdatedFilter);
			// Both actions go to the same receiver, and each one triggers a full reload.
			manager.RegisterReceiver(updateRepositoryBroadcastReceiver, connectionUpdatedFilter);

			ReloadData();
		}

		public override void OnStop()
		{
			var manager = LocalBroadcastManager.GetInstance(Context);
			// One UnregisterReceiver call removes both filter registrations made in OnStart.
			manager.UnregisterReceiver(updateRepositoryBroadcastReceiver);
			base.OnStop();
		}

		/// <summary>
		/// This internal entry point lets the receiver class reach the private reload.
		/// </summary>
		internal void _ReloadData()
		{
			ReloadData();
		}

		void ReloadData()
		{
			var byMeApp = (ByMeApplication)Context.ApplicationContext;
			var byMeRepository = byMeApp.GatewayRepository;

			// The list is replaced, not merged, and a fresh adapter is set so that the view shows
			// the new contents.
			Data.Clear();
			Data.AddRange(byMeRepository.GetGateways(AuthenticationManager.User, plant.PlantUID));

			ListView.Adapter = CreateListAdapter(Data);
		}

		void AddImageButton_Click(object sender, EventArgs e)
		{
			PCLLogger.Debug("Add device button pressed");
			// Adding is blocked offline only for SMART plants; other plant types can still start
			// the add flow offline.
			if (VCloudDataService.Instance.OfflineMode && plant.Type == Plant.PlantType.SMART)
			{
				showOfflineOperationNotPermittedDialog();
				return;
			}
			if (ConnectionController != null)
			{
				// Any current connection is dropped before the add flow starts.
				ConnectionController.Disconnect(ConnectionController.ConnectedDeviceUID);
			}

			// Open add device activity
			var intent = new Intent(Context, typeof(Gateways.Association.AddGatewayActivity));
			intent.PutExtra("ByMeConfigurator.Droid.UI.AddGatewayActivity.Extra.PlantUID", plant.PlantUID);
			StartActivityForResult(intent, RequestCodeAddGateway);
		}

		void showOfflineOperationNotPermittedDialog()
		{
			var alert = new ByMeAlertDialog(Activity);
			alert.SetMessage(this.GetString(Resource.String.offline_mode_not_possible));
			alert.SetNeutralButton(GetString(Resource.String.global_actions_close), (EventHandler<DialogClickEventArgs>)null);
			alert.Show();
		}
	}

	class UpdateRepositoryBroadcastReceiver : BroadcastReceiver
	{
		/// <summary>
		/// The weak reference means this registration does not keep the fragment alive.
		/// </summary>
		readonly WeakReference<PlantGatewayListFragment> fragmentWeakReference;

		internal UpdateRepositoryBroadcastReceiver(PlantGatewayListFragment fragment)
		{
			fragmentWeakReference = new WeakReference<PlantGatewayListFragment>(fragment);
		}

		public override void OnReceive(Context context, Intent intent)
		{
			try
			{
				// When the fragment is no longer reachable, fragment stays null. The empty catch
				// below then makes the broadcast a no-op, as it does for any error during the
				// reload.
				fragmentWeakReference.TryGetTarget(out var fragment);
				fragment._ReloadData();

			}
			catch (Exception) { }
		}
	}
}
