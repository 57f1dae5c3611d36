/*
 * Shows a list of plants and runs device discovery over it. OnCreate creates the discover helper
 * and OnActivityCreated creates the ByMe helper, so discovery is only ready once both have run.
 * DiscoverDevices empties the list and shows progress. It then awaits DoDiscoverDevices,
 * broadcasts that the gateway repository changed and hides progress. If the fragment is still
 * attached, it asks the subclass to reload through ReloadData. Subclasses supply ReloadData and
 * may override DoDiscoverDevices, which by default hands Context and the ByMe helper to the
 * discover helper.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.Service;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using static ByMeConfigurator.Common.UI.Drawer.IConnectionController;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    public abstract class BasePlantListFragment : BaseDrawerListFragment<ByMeConfigurator.Common.Model.Plant>, IDeviceDiscoverer
    {
        protected Service.DiscoverHelper discoverHelper;

        public IConnectionController ConnectionController { get; set; }

        /// <summary>
        /// Null until OnActivityCreated runs, and the default DoDiscoverDevices passes it on, so
        /// discovery must not start earlier.
        /// </summary>
        protected ByMeConfigurator.Common.Service.ByMeHelper ByMeHelper
        {
            get;
            private set;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.discoverHelper = new DiscoverHelper();
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            this.ByMeHelper = new ByMeConfigurator.Common.Service.ByMeHelper((ByMeApplication)this.Context.ApplicationContext);
        }

        protected override void BindSubviews(View view)
        {
            base.BindSubviews(view);
            this.discoverHelper.BindSubviews(view);
        }

        public virtual async Task DiscoverDevices()
        {

            // clean the listview:
            if (ListView.Adapter != null)
            {
                // The list is emptied by swapping in a new adapter over an empty list, and only
                // when an adapter is already set.
                ListView.Adapter = CreateListAdapter(new List<ByMeConfigurator.Common.Model.Plant>());
            }

            // to start discovery
            this.discoverHelper.StartProgressBar();
            await DoDiscoverDevices();
            // The broadcast goes out after discovery finishes, whether or not the fragment is
            // still attached.
            BroadcastEventManager.SendGatewayRepositoryUpdatedBroadcast(Context);
            this.discoverHelper.StopProgressBar();
            // The fragment can be detached during the await, so the reload is skipped then. Post
            // runs ReloadData later on the list view's UI thread.
            if (this.IsAdded)
            {
                this.ListView.Post(() =>
                {
                    ReloadData();
                });
            }
        }

        public void ClearDiscoveredDevices()
        {
            if (ListView.Adapter != null)
            {
                ListView.Adapter = CreateListAdapter(new List<ByMeConfigurator.Common.Model.Plant>());
            }
        }

        protected abstract void ReloadData();

        protected virtual async Task DoDiscoverDevices()
        {
            await this.discoverHelper.DoDiscoverDevices(Context, ByMeHelper);
        }

        protected override IListAdapter CreateListAdapter(IList<ByMeConfigurator.Common.Model.Plant> objects)
        {
            // Each adapter gets the ConnectionController current at creation time, so it must be
            // assigned before the list is built.
            var adapter = new PlantListAdapter(Context, ConnectionController, objects);
            return adapter;
        }
    }
}
