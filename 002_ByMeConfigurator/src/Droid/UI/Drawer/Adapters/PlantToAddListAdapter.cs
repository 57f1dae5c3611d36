/*
 * Lists plants that the current user may add. PlantToAddListAdapter extends PlantListAdapter but
 * binds its own row holder, PlantToAddViewHolder. GetView reuses a recycled view when one is
 * given, takes its holder from the view's Tag or builds a new one, then fills it. IsEnabled
 * decides row by row whether a plant can be chosen. It looks at the installer recorded on the
 * devices discovered for that plant. The result drives both list clicks and the row's enabled
 * look. The row hides its icon and info button.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.UI.Common;
using Android.Views;
using Android.Widget;
using LibIpConnector.Model;
using ByMeConfigurator.Common.Service;
using AndroidX.Core.Content;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters
{
    public class PlantToAddListAdapter : PlantListAdapter
    {
        public event EventHandler<PlantCellEventArgs> InfoButtonClick;

        public PlantToAddListAdapter(Context context, IConnectionController connectionController, IList<Plant> objects) : base(context, connectionController, objects)
        {
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // Inflated with no parent, so a fresh row is created whenever no recycled view is
            // supplied.
            View view = convertView ?? LayoutInflater.FromContext(context).Inflate(Resource.Layout.drawer_plant, null);

            PlantToAddViewHolder viewHolder;
            // A recycled view whose Tag holds some other kind of holder gets a new
            // PlantToAddViewHolder.
            if (view.Tag is PlantToAddViewHolder)
            {
                viewHolder = view.Tag as PlantToAddViewHolder;
            }
            else
            {
                viewHolder = CreateViewHolder(view);
            }

            Plant item = items[position];
            PopulateViewHolder(viewHolder, item, position);

            return view;
        }

        private PlantToAddViewHolder CreateViewHolder(View v)
        {
            return new PlantToAddViewHolder(v, InfoButtonClick);
        }

        private void PopulateViewHolder(PlantToAddViewHolder viewHolder, Plant item, int position)
        {
            // The same IsEnabled rule sets the row's look, so clickability and appearance stay in
            // step.
            viewHolder.Populate(item, IsEnabled(position));
        }

        /// <summary>
        /// The discovered devices are fetched again on every call, including once per row bind. An
        /// empty device list makes the plant selectable.
        /// </summary>
        public override bool IsEnabled(int position)
        {
            ApplicationUser user = AuthenticationManager.User;
            Plant plant = items[position];

            List<LocalIpConnectorDevice> devices = IpConnectorManager.Instance.GetDiscoveredDevicesForPlant(plant.PlantUID);
            foreach (LocalIpConnectorDevice device in devices)
            {
                string installerUID = device.InstallerUID;
                // A device blocks the plant when its installer is someone else, or when it is this
                // user and the plant is already in the user's repository. A blank installer never
                // blocks. For example, installer "A" with user "A" and the plant not stored passes
                // this check.
                if (!string.IsNullOrWhiteSpace(installerUID) && (installerUID != AuthenticationManager.User.UserUID || plantRepository.Contains(AuthenticationManager.User, plant.PlantUID)))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// One plant row: the plant name on a gray background. The icon and info button are always
    /// hidden.
    /// </summary>
    public class PlantToAddViewHolder : BaseViewHolder
    {
        private Plant currentItem;
        private readonly View connectedView;
        private readonly TextView nameTextView;
        private readonly ImageView imageView;
        private readonly ImageButton infoImageButton;

        internal PlantToAddViewHolder(View view, EventHandler<PlantCellEventArgs> infoButtonClickHandler) : base(view)
        {
            connectedView = view.FindViewById(Resource.Id.connectedView);
            nameTextView = view.FindViewById<TextView>(Resource.Id.text1);
            imageView = view.FindViewById<ImageView>(Resource.Id.imageView);
            infoImageButton = view.FindViewById<ImageButton>(Resource.Id.btnInfo);
            
            infoImageButton.Focusable = false;
            infoImageButton.FocusableInTouchMode = false;
            // The info handler is fixed at construction and receives the plant last set by
            // Populate.
            infoImageButton.Click += (sender, e) =>
            {
                if (infoButtonClickHandler != null)
                {
                    var eventArgs = new PlantCellEventArgs();
                    eventArgs.Plant = currentItem;
                    infoButtonClickHandler(this, eventArgs);
                }
            };
        }

        public void Populate(Plant plant, bool isSelectable)
        {
            currentItem = plant;
            connectedView.SetBackgroundColor(new Color(ContextCompat.GetColor(connectedView.Context, Resource.Color.gray75)));
            nameTextView.Text = plant.PlantName;

            // Clears any drawable left on a recycled view before hiding it.
            imageView.SetImageDrawable(null);
            imageView.Visibility = ViewStates.Gone;
            infoImageButton.Enabled = false;
            infoImageButton.Visibility = ViewStates.Gone;
            // The row's enabled state comes from the adapter's IsEnabled for this position.
            connectedView.Enabled = isSelectable;
        }
    }
}
