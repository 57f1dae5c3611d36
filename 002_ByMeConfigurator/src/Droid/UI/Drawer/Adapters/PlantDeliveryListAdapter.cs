/*
 * Lists the gateways offered for plant delivery, binding each row with fixed arguments. Every row
 * is shown as connected, locally reachable and open to installer access.
 * ByMeGatewayViewHolderPlantDelivery then overrides parts of the standard gateway row. It shows a
 * small lock icon when the gateway has an admin, paints the row gray and hides the separate lock
 * image. The adapter reads the association and gateway repositories from the application object.
 * Those repositories and the connection controller are kept in fields.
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
    public class PlantDeliveryListAdapter : BaseViewHolderArrayAdapter<BaseByMeGateway, ByMeGatewayViewHolderPlantDelivery>
    {
        public event EventHandler<ByMeGatewayCellEventArgs> InfoButtonClick;

        private readonly GatewayAssociationRepository associationRepository;
        private readonly ByMeGatewayRepository gatewayRepository;
        private readonly IConnectionController connectionController;

        public PlantDeliveryListAdapter(Context context, IConnectionController connectionController, IList<BaseByMeGateway> objects) : base(context, Resource.Layout.drawer_byme_gateway, objects)
        {
            // The application context must be a ByMeApplication; the cast throws otherwise.
            associationRepository = ((ByMeApplication)context.ApplicationContext).AssociationRepository;
            gatewayRepository = ((ByMeApplication)context.ApplicationContext).GatewayRepository;
            this.connectionController = connectionController;
        }

        protected override ByMeGatewayViewHolderPlantDelivery CreateViewHolder(View v)
        {
            return new ByMeGatewayViewHolderPlantDelivery(v, InfoButtonClick);
        }

        protected override void PopulateViewHolder(ByMeGatewayViewHolderPlantDelivery viewHolder, BaseByMeGateway item, int position)
        {
            // The row state does not depend on the gateway's live status; these values are passed
            // for every row.
            viewHolder.Populate(item, true, GatewayReachability.Local, true);
        }
    }

    public class ByMeGatewayViewHolderPlantDelivery : ByMeGatewayViewHolder
    {
        internal ByMeGatewayViewHolderPlantDelivery(View view, EventHandler<ByMeGatewayCellEventArgs> infoButtonClickHandler) : base(view, infoButtonClickHandler)
        {
        }

        /// <summary>
        /// The enabled argument keeps its default of true here, because PopulateViewHolder does not
        /// pass it.
        /// </summary>
        public override void Populate(BaseByMeGateway device, bool connected, GatewayReachability reachability, bool installerAccessAllowed, bool enabled = true)
        {
            
            int imageResourceId = 0;
            // Blank or whitespace-only AdminUID means no admin, so the icon id stays 0.
            if (!string.IsNullOrWhiteSpace(device.AdminUID))
            {
                imageResourceId = Resource.Drawable.icon_locked_small;
            }
            
            // Calls the base overload that takes an icon id, instead of the override's own
            // live-status logic.
            base.Populate(device, imageResourceId);
            // Stored after the base call, so the base holder's click handling sees the current
            // gateway.
            currentItem = device;
            connectedView.SetBackgroundColor(new Color(ContextCompat.GetColor(connectedView.Context, Resource.Color.gray75)));
            // Hidden in every case, since the admin lock is shown through the row icon instead.
            lockImageView.Visibility = ViewStates.Gone;
            connectedView.Enabled = enabled;
        }
    }
}
