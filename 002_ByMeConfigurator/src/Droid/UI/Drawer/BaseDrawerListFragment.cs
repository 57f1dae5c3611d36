/*
 * Drawer screen backed by a list: it binds the platform list view, listens for taps while started,
 * and asks the subclass to open the tapped position.
 */
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.UI.Common;
using System.Collections.Generic;

namespace ByMeConfigurator.Droid.UI.Drawer
{
    public abstract class BaseDrawerListFragment<DataType> : BaseDrawerFragment
    {
        /// <summary>
        /// Starts empty; this class never sets the list view's adapter, so subclasses do that
        /// through CreateListAdapter.
        /// </summary>
        protected List<DataType> Data { get; set; } = new List<DataType>();
        protected ListView ListView { get; private set; }

        protected abstract IListAdapter CreateListAdapter(IList<DataType> objects);
        protected abstract void OpenItemAtIndex(int position);

        protected override void BindSubviews(View view)
        {
            // The layout must contain the platform List id, because the attach and detach methods
            // use ListView without a check.
            ListView = view.FindViewById<ListView>(Android.Resource.Id.List);
        }

        protected override void AttachEventHandlers()
        {
            ListView.ItemClick += ListView_ItemClick;
        }

        protected override void DetachEventHandlers()
        {
            ListView.ItemClick -= ListView_ItemClick;
        }

        private void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            OpenItemAtIndex(e.Position);
        }

    }
}
