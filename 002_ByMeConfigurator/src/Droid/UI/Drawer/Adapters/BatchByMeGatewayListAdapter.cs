/*
 * Lists the result of a batch operation, one row per gateway. Each row shows the gateway's name,
 * its localized model name and an icon for that gateway's outcome. BatchByMeGatewayViewHolder maps
 * the item's status to a drawable and passes it to BaseByMeGatewayViewHolder.Populate, which fills
 * the three views found at construction. Rows cannot be clicked.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.UI;
using ByMeConfigurator.Droid.Model;
using ByMeConfigurator.Droid.UI.Common;
using Android.Views;
using Java.Lang;
using Android.Widget;
using Android.Content;
using Object = Java.Lang.Object;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters
{
    public class BatchByMeGatewayListAdapter : BaseViewHolderArrayAdapter<BatchItem<ByMeGateway>, BatchByMeGatewayViewHolder>
    {
        public BatchByMeGatewayListAdapter(Android.Content.Context context, IList<BatchItem<ByMeGateway>> objects) : base(context, Resource.Layout.actvity_batch_status_item, objects)
        {
        }

        protected override BatchByMeGatewayViewHolder CreateViewHolder(View v)
        {
            return new BatchByMeGatewayViewHolder(v);
        }

        protected override void PopulateViewHolder(BatchByMeGatewayViewHolder viewHolder, BatchItem<ByMeGateway> item, int position)
        {
            viewHolder.Populate(item);
        }

        /// <summary>
        /// Disables row clicks for every position, so the list is display-only.
        /// </summary>
        public override bool IsEnabled(int position)
        {
            return false;
        }
    }

    public class BatchByMeGatewayViewHolder : BaseByMeGatewayViewHolder
    {
        internal BatchByMeGatewayViewHolder(View view) : base(view)
        {
        }

        public void Populate(BatchItem<ByMeGateway> batchItem)
        {
            // Stays 0 for any status not listed below, which names no drawable. Such a row shows
            // no icon rather than a stale one.
            int imageResourceId = 0;
            if (batchItem.Status == BatchStatus.Success)
            {
                imageResourceId = Resource.Drawable.icon_ok;
            }
            else if (batchItem.Status == BatchStatus.Failure)
            {
                imageResourceId = Resource.Drawable.icon_tools;
            }
            else if (batchItem.Status == BatchStatus.NotAllowed)
            {
                imageResourceId = Resource.Drawable.icon_locked_big;
            }
            else if (batchItem.Status == BatchStatus.UnsupportedOperation)
            {
                imageResourceId = Resource.Drawable.icon_unsupported_firmware;
            }
            // The base class fills the name, the model text and the image from the wrapped
            // gateway.
            base.Populate(batchItem.Item, imageResourceId);
        }
    }

    /// <summary>
    /// Shared row binding for gateway rows. Subclasses work out the icon and call Populate with it.
    /// </summary>
    public abstract class BaseByMeGatewayViewHolder : BaseViewHolder
    {
        private readonly TextView nameTextView;
        private readonly TextView typeTextView;
        private readonly ImageView imageView;

        protected BaseByMeGatewayViewHolder(View view) : base(view)
        {
            nameTextView = view.FindViewById<TextView>(Resource.Id.text1);
            typeTextView = view.FindViewById<TextView>(Resource.Id.text2);
            imageView = view.FindViewById<ImageView>(Resource.Id.imageView);
        }

        protected void Populate(BaseByMeGateway device, int imageResourceId)
        {
            nameTextView.Text = device.DisplayName;
            // The model text is localized with the row view's own context.
            typeTextView.Text = device.ToLocalizedModelName(typeTextView.Context);

            imageView.SetImageResource(imageResourceId);
        }
    }
}
