/*
 * Lets list adapters reuse per-row holders. GetView lets ArrayAdapter inflate or recycle the row,
 * finds or creates the holder kept in the row's Tag, and hands it with the item to the subclass to
 * fill.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;

namespace ByMeConfigurator.Droid.UI.Common
{
    public abstract class BaseViewHolderArrayAdapter<DataType, ViewHolderType> : ArrayAdapter<DataType> where ViewHolderType : BaseViewHolder
    {
        /// <summary>
        /// Text1 is passed as the text view id, so the row layout must contain a view with that id
        /// for base.GetView to succeed.
        /// </summary>
        protected BaseViewHolderArrayAdapter(Context context, int layoutResourceId, IList<DataType> objects) :
            base(context, layoutResourceId, global::Android.Resource.Id.Text1, objects)
        {
        }

        protected abstract ViewHolderType CreateViewHolder(View v);

        protected abstract void PopulateViewHolder(ViewHolderType viewHolder, DataType item, int position);

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View v = base.GetView(position, convertView, parent);

            ViewHolderType viewHolder;
            if (v.Tag is ViewHolderType)
            {
                viewHolder = (v.Tag as ViewHolderType);
            }
            else
            {
                viewHolder = CreateViewHolder(v);
            }

            DataType item = GetItem(position);
            PopulateViewHolder(viewHolder, item, position);

            return v;
        }
    }

    public abstract class BaseViewHolder : Java.Lang.Object
    {
        protected BaseViewHolder(View v)
        {
            // Storing itself in the row's Tag is what lets GetView find this holder again when the
            // row is recycled.
            v.Tag = this;
        }
    }
}
