/*
 * Lists SIP associations. Each row shows the association's name, the model of its gateway and an
 * icon for whether the SIP account is enabled. The model is looked up on every bind. The lookup
 * goes to the gateway repository held by the application, using the signed-in user and the
 * association's DeviceUID.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.Model;
using ByMeConfigurator.Droid.UI.Common;
using Android.Views;
using Android.Widget;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters
{
    public class SipAssociationListAdapter : BaseViewHolderArrayAdapter<SipAssociation, SipAssociationViewHolder>
    {
        public SipAssociationListAdapter(Context context, IList<SipAssociation> objects) : base(context, Resource.Layout.drawer_sip_association, objects)
        {
        }

        protected override SipAssociationViewHolder CreateViewHolder(View v)
        {
            return new SipAssociationViewHolder(v);
        }

        protected override void PopulateViewHolder(SipAssociationViewHolder viewHolder, SipAssociation item, int position)
        {
            viewHolder.Populate(item);
        }
    }

    public class SipAssociationViewHolder : BaseViewHolder
    {
        protected SipAssociation currentItem;

        private readonly TextView nameTextView;
        private readonly TextView typeTextView;
        private readonly ImageView imageView;

        public SipAssociationViewHolder(View view) : base(view)
        {
            nameTextView = view.FindViewById<TextView>(Resource.Id.text1);
            typeTextView = view.FindViewById<TextView>(Resource.Id.text2);
            imageView = view.FindViewById<ImageView>(Resource.Id.imageView);
        }

        public void Populate(SipAssociation item)
        {
            currentItem = item;
            nameTextView.Text = item.DisplayName;

            // The application context must be the ByMeApplication, which serves as the repository
            // source.
            IRepositorySource repositorySource = (ByMeApplication)typeTextView.Context.ApplicationContext;
            // The row expects the current user's repository to hold a gateway with this DeviceUID.
            ByMeGateway byMeGateway = repositorySource.GatewayRepository.GetGateway(AuthenticationManager.User, item.DeviceUID);
            typeTextView.Text = byMeGateway.ToLocalizedModelName(typeTextView.Context);
            
            // Enabled shows the OK icon; disabled shows a gray circle.
            if (item.IsSipAccountEnabled)
            {
                imageView.SetImageResource(Resource.Drawable.icon_ok);
            }
            else
            {
                imageView.SetImageResource(Resource.Drawable.gray_circle);
            }
        }
    }
}
