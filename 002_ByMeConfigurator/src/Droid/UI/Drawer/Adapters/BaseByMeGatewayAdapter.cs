/*
 * Binds gateway rows in a list. For each row, the adapter works out whether the gateway is the
 * connected one, whether it is discovered on the local network or reachable through the cloud
 * association, and whether installer access is allowed, then passes these to the view holder. The
 * holder turns them into a background colour, a reachability icon, a lock icon and an info button.
 * Each holder takes the info button handler from the adapter's InfoButtonClick event when it is
 * built, and reports the gateway its row shows at click time.
 */
using System.Collections.Generic;

using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;

using AndroidX.Core.Content;

using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.UI.Common;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters {

	public class ByMeGatewayViewHolder : BaseByMeGatewayViewHolder {

		/// <summary>
		/// Set on every Populate call and read by the info button handler at click time, so a
		/// recycled row reports the gateway it currently shows.
		/// </summary>
		protected BaseByMeGateway currentItem;

		protected readonly View connectedView;
		protected readonly ImageView lockImageView;
		protected readonly ImageButton infoImageButton;

		internal ByMeGatewayViewHolder(View view, System.EventHandler<ByMeGatewayCellEventArgs> infoButtonClickHandler) : base(view) {
			connectedView = view.FindViewById(Resource.Id.rowBackground);
			lockImageView = view.FindViewById<ImageView>(Android.Resource.Id.Icon1);
			infoImageButton = view.FindViewById<ImageButton>(Resource.Id.info_button);
			// Kept unfocusable so the list row itself still receives item clicks, since focusable
			// children in a ListView row take them.
			infoImageButton.Focusable = false;
			infoImageButton.FocusableInTouchMode = false;
			infoImageButton.Click += (sender, e) => {
				if(infoButtonClickHandler != null) {
					ByMeGatewayCellEventArgs args = new ByMeGatewayCellEventArgs();
					args.Device = currentItem;
					infoButtonClickHandler(this, args);
				}
			};
		}

		public virtual void Populate(BaseByMeGateway device, bool connected, GatewayReachability reachability, bool installerAccessAllowed, bool enabled = true) {

			// Remote maps to the remote icon, NotReachable to 0, and Local or any other value to
			// the local icon; the base overload receives the id.
			int imageResourceID;
			switch (reachability) {
				case GatewayReachability.NotReachable:
					imageResourceID = 0;
					break;
				case GatewayReachability.Remote:
					imageResourceID = Resource.Drawable.remote_connection;
					break;
				default:
					imageResourceID = Resource.Drawable.local_connection;
					break;
			}

			Populate(device, imageResourceID);

			currentItem = device;

			if(connected) {
				connectedView.SetBackgroundColor(new Color(ContextCompat.GetColor(connectedView.Context, Resource.Color.rowconnecteddevice)));
			} else {
				connectedView.SetBackgroundColor(new Color(ContextCompat.GetColor(connectedView.Context, Resource.Color.rowdevice)));
			}

			// The lock shows only when installer access is not allowed.
			if(installerAccessAllowed) {
				lockImageView.Visibility = ViewStates.Gone;
			} else {
				lockImageView.Visibility = ViewStates.Visible;
			}

			connectedView.Enabled = enabled;

			// A gateway without a device UID gets no info button.
			infoImageButton.Visibility = string.IsNullOrWhiteSpace(device.DeviceUID) ? ViewStates.Gone : ViewStates.Visible;
		}
	}

	public class ByMeGatewayListAdapter : BaseViewHolderArrayAdapter<BaseByMeGateway, ByMeGatewayViewHolder> {

		private readonly GatewayAssociationRepository associationRepository;
		private readonly ByMeGatewayRepository gatewayRepository;
		private readonly IConnectionController connectionController;

		public bool ShowInstallerAccessInfo { get; set; } = true;
		public bool EnableAlreadyAssociated { get; set; } = true;

		public ByMeGatewayListAdapter(Context context, IConnectionController connectionController, IList<BaseByMeGateway> objects) : base(context, Resource.Layout.gateway_list_item, objects) {
			// Both repositories come from the application object, so the context's
			// ApplicationContext must be a ByMeApplication or the cast throws.
			associationRepository = ((ByMeApplication)context.ApplicationContext).AssociationRepository;
			gatewayRepository = ((ByMeApplication)context.ApplicationContext).GatewayRepository;
			this.connectionController = connectionController;
		}

		public event System.EventHandler<ByMeGatewayCellEventArgs> InfoButtonClick;
		
		protected override ByMeGatewayViewHolder CreateViewHolder(View v) {
			// The event's current delegate is handed over once per holder, so handlers subscribed
			// after a row is created do not reach that row.
			return new ByMeGatewayViewHolder(v, InfoButtonClick);
		}

		protected override void PopulateViewHolder(ByMeGatewayViewHolder viewHolder, BaseByMeGateway item, int position) {
			// Connected means the controller's current device UID equals this gateway's; with no
			// controller, no row is marked connected.
			bool isGatewayConnected = (connectionController != null && connectionController.ConnectedDeviceUID == item.DeviceUID);
			bool isDiscovered = IpConnectorManager.Instance.IsDiscovered(item.DeviceUID);

			//Default values in case the user is not associated with this module
			bool hasVCloudConnection = false;
			bool hasInstallerPermissions = true;

			//Check if the user is assosciated with this module
			if(associationRepository.IsAssociated(AuthenticationManager.User, item.DeviceUID)) {
				// A failed association lookup shows the row as not reachable through the cloud and
				// locked, and the exception does not escape the list binding.
				try {
					GatewayAssociation association = associationRepository.GetAssociation(AuthenticationManager.User, item.DeviceUID);
					hasVCloudConnection = association.IsOnline && !VCloudDataService.Instance.OfflineMode;
					// When already-associated gateways are not enabled, an associated gateway also
					// counts as lacking installer access.
					hasInstallerPermissions = association.IsInstallerAccessAllowed && EnableAlreadyAssociated;
				} catch(System.Exception) {
					hasVCloudConnection = false;
					hasInstallerPermissions = false;
				}
			}

			GatewayReachability reachability;

			// Local discovery takes precedence: a gateway that is both discovered and online
			// through the cloud is shown as Local.
			if(isDiscovered) {
				reachability = GatewayReachability.Local;
			} else if(hasVCloudConnection) {
				reachability = GatewayReachability.Remote;
			} else {
				reachability = GatewayReachability.NotReachable;
			}

			// With this info turned off, the lock is hidden whatever the association says.
			if(!ShowInstallerAccessInfo) {
				hasInstallerPermissions = true;
			}

			viewHolder.Populate(item, isGatewayConnected, reachability, hasInstallerPermissions, IsEnabled(position));
		}

		public override bool IsEnabled(int position) {
			// Example: with EnableAlreadyAssociated false, a gateway whose installer is the
			// current user and whose plant UID is set is disabled, while one with no installer UID
			// stays enabled.
			if(EnableAlreadyAssociated) {
				return true;
			}

			BaseByMeGateway item = GetItem(position);

			return string.IsNullOrWhiteSpace(item.InstallerUID) || (item.InstallerUID == AuthenticationManager.User.UserUID && string.IsNullOrWhiteSpace(item.PlantUID));
		}
	}
}
