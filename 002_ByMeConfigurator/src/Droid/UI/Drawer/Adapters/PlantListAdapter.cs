/*
 * Shows plants in a searchable list, and the items list holds what is on screen. For each row, the
 * adapter checks whether the user is associated with the plant and whether any of the plant's
 * gateways is the connected device. The view holder turns this, together with the plant's state,
 * into a background colour, a status icon and an info button. The filter keeps the unfiltered list
 * in originalData on first use and replaces items with a case-insensitive name match, restoring
 * originalData when there is no constraint.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;

using AndroidX.Core.Content;

using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.Model;
using ByMeConfigurator.Droid.UI.Common;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters {
	public class PlantViewHolder : BaseViewHolder {

		/// <summary>
		/// Read by the info button handler at click time, so it must match the plant the row shows.
		/// </summary>
		private Plant currentItem;
		private readonly View connectedView;
		private readonly TextView nameTextView;
		private readonly ImageView imageView;
		private readonly ImageButton infoImageButton;

		internal PlantViewHolder(View view, System.EventHandler<PlantCellEventArgs> infoButtonClickHandler) : base(view) {
			connectedView = view.FindViewById(Resource.Id.rowBackground);
			nameTextView = view.FindViewById<TextView>(Android.Resource.Id.Text1);
			imageView = view.FindViewById<ImageView>(Android.Resource.Id.Icon);
			infoImageButton = view.FindViewById<ImageButton>(Resource.Id.info_button);
			infoImageButton.Focusable = false;
			infoImageButton.FocusableInTouchMode = false;
			infoImageButton.Click += (sender, e) => {
				if(infoButtonClickHandler != null) {
					PlantCellEventArgs args = new PlantCellEventArgs();
					args.Plant = currentItem;
					infoButtonClickHandler(this, args);
				}
			};
		}

		public void Populate(Plant plant, bool isAssociated, bool hasConnectedDevice) {
			currentItem = plant;

			if(hasConnectedDevice) {
				connectedView.SetBackgroundColor(new Color(ContextCompat.GetColor(connectedView.Context, Resource.Color.rowconnecteddevice)));
			} else {
				connectedView.SetBackgroundColor(new Color(ContextCompat.GetColor(connectedView.Context, Resource.Color.rowdevice)));
			}

			nameTextView.Text = plant.PlantName;
			connectedView.Enabled = true;

			// Error is checked before creating; both disable the row and return before the icon
			// visibility and info button are set.
			if(plant.IsStateError) {
				imageView.SetImageResource(Resource.Drawable.error_state);
				connectedView.Enabled = false;
				return;
			}
			if(plant.IsStateCreating) {
				imageView.SetImageResource(Resource.Drawable.plant_creating_state);
				connectedView.Enabled = false;
				return;
			}
			// Only associated plants show a reachability icon and an enabled info button; the
			// others hide both.
			if(isAssociated) {
				switch(plant.Reachability) {
					case GatewayReachability.Local:
						imageView.SetImageDrawable(null);
						break;
					case GatewayReachability.Remote:
						imageView.SetImageResource(Resource.Drawable.remote_connection);
						break;
					case GatewayReachability.NotReachable:
						imageView.SetImageResource(Resource.Drawable.local_connection);
						break;
				}
				imageView.Visibility = ViewStates.Visible;
				infoImageButton.Enabled = true;
				infoImageButton.Visibility = ViewStates.Visible;
			} else {
				imageView.SetImageDrawable(null);
				imageView.Visibility = ViewStates.Gone;
				infoImageButton.Enabled = false;
				infoImageButton.Visibility = ViewStates.Gone;
			}
		}
	}

	public class PlantListAdapter : BaseAdapter<Plant>, IFilterable {

		protected readonly PlantRepository plantRepository;
		protected readonly ByMeGatewayRepository gatewayRepository;
		protected readonly IConnectionController connectionController;
		protected readonly Context context;
		/// <summary>
		/// Stays null until the first filtering run, which keeps the unfiltered list here.
		/// </summary>
		protected IList<Plant> originalData;
		/// <summary>
		/// Read by Count, the indexer and GetView; filtering replaces it.
		/// </summary>
		protected IList<Plant> items;

		public PlantListAdapter(Context context, IConnectionController connectionController, IList<Plant> objects)  {
			this.context = context;
			ByMeApplication app = (ByMeApplication)context.ApplicationContext;
			plantRepository = app.PlantRepository;
			gatewayRepository = app.GatewayRepository;
			this.connectionController = connectionController;
			items = objects;
		}

		public event System.EventHandler<PlantCellEventArgs> InfoButtonClick;

		#region Plant List Methods
		/// <summary>
		/// The id is the position, so ids change when the filter changes the items.
		/// </summary>
		public override long GetItemId(int position) {
			return position;
		}

		public override int Count {
			get { return items.Count; }
		}

		public override Plant this[int position] {
			get { return items[position]; }
		}

		public override View GetView(int position, View convertView, ViewGroup parent) {
			// A convertView handed back by the list is reused; otherwise a new row is inflated
			// with no parent.
			View row = convertView ?? LayoutInflater.FromContext(context).Inflate(Resource.Layout.plant_list_item, null);
			// The holder is looked up from the row tag; a new row gets one from CreateViewHolder,
			// whose base constructor sets the tag.
			PlantViewHolder viewHolder = row.Tag is PlantViewHolder ? row.Tag as PlantViewHolder : CreateViewHolder(row);
			Plant plant = items[position];

			PopulateViewHolder(viewHolder, plant, position);

			return row;
		}

		private PlantViewHolder CreateViewHolder(View v) {
			return new PlantViewHolder(v, InfoButtonClick);
		}

		private void PopulateViewHolder(PlantViewHolder viewHolder, Plant item, int position) {
			ApplicationUser user = AuthenticationManager.User;
			// Association means the user's plant repository holds this plant UID.
			bool isAssociated = plantRepository.Contains(user, item.PlantUID);
			bool hasConnectedDevice = false;

			List<ByMeGateway> gateways = gatewayRepository.GetGateways(user, item.PlantUID);

			// Stops at the first gateway whose UID matches the connected device; with no
			// controller, no plant is marked connected.
			foreach(ByMeGateway gateway in gateways) {
				if(connectionController != null && connectionController.ConnectedDeviceUID == gateway.DeviceUID) {
					hasConnectedDevice = true;
					break;
				}
			}
			viewHolder.Populate(item, isAssociated, hasConnectedDevice);
		}
		#endregion

		private Filter _filter;
		public Filter Filter {
			get {
				// One filter is created lazily and reused for the adapter's lifetime.
				if(_filter == null) {
					_filter = new PlantFilter(this);
				}
				return _filter;
			}
		}

		private class PlantFilter : Filter {
			private readonly PlantListAdapter _adapter;

			public PlantFilter(PlantListAdapter adapter) {
				_adapter = adapter;
			}

			protected override FilterResults PerformFiltering(Java.Lang.ICharSequence constraint) {
				FilterResults results = new FilterResults();

				List<Plant> filteredPlants = new List<Plant>();

				// The first run keeps the unfiltered list, so later searches and a reset start
				// from it and not from an already filtered list.
				if(_adapter.originalData == null) {
					_adapter.originalData = _adapter.items;
				}

				// A null constraint returns results with no values, which PublishResults treats as
				// a reset to the unfiltered list.
				if(constraint == null) {
					return results;
				}

				if(_adapter.originalData != null && _adapter.originalData.Any()) {
					// Example: constraint "ho" keeps plants named "Home" and "Shop" and drops
					// "Office".
					filteredPlants.AddRange(_adapter.originalData.Where(plant => plant.PlantName.ToLower().Contains(constraint.ToString().ToLower())));
				}

				// Matches are wrapped as Java objects because FilterResults passes through the
				// Android Filter, from PerformFiltering on a worker thread to PublishResults on
				// the UI thread.
				results.Values = Java.Lang.Object.FromArray(filteredPlants.Select(r => r.ToJavaObject()).ToArray());

				results.Count = filteredPlants.Count;

				constraint.Dispose();

				return results;
			}

			protected override void PublishResults(Java.Lang.ICharSequence constraint, FilterResults results) {
				using(var values = results.Values) {
					if(values != null) {
						// Unwraps the matches back into Plant objects and makes them the displayed
						// list.
						_adapter.items = values.ToArray<Java.Lang.Object>()
							.Select(r => r.ToNetObject<Plant>())
							.ToList();
					} else {
						_adapter.items = _adapter.originalData;
					}
				}
				// Makes the list rebind its rows from the new items.
				_adapter.NotifyDataSetChanged();

				// Don't do this and see GREF counts rising
				if(constraint != null) { constraint.Dispose(); }
				results.Dispose();
			}
		}
	}
}
