/*
 * Shows the current user's plants in a searchable list and serves as the hub for adding, opening,
 * syncing and logging out. ReloadData reads the plants from the repository, sorts them and
 * rebuilds the adapter. It runs when the add-plant activity returns OK, and whenever the local
 * broadcast for repository or connection updates reaches UpdateRepositoryBroadcastReceiver, which
 * is registered in OnStart and removed in OnStop. DoDiscoverDevices refreshes associations and
 * runs the base discovery while the list is hidden and the logout and sync buttons are disabled.
 * View changes from background work are queued with ListView.Post.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using ByMeConfigurator.Droid.UI.Drawer.Gateways;
using ByMeConfigurator.Droid.UI.Drawer.Other;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Auth;
using Xamarin.Essentials;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    public class PlantListFragment : BasePlantListFragment, IConnectionInitiator
    {
        /// <summary>
        /// Serializes ReloadData so that two reloads, e.g. a broadcast arriving during an activity
        /// result, do not interleave their list updates.
        /// </summary>
        private readonly object reloadLock = new object();

        const int RequestCodeAddPlant = 16;

        ImageButton logoutImageButton;
        ImageButton syncImageButton;
        ImageButton appInfoImageButton;
        EditText searchEditText;
        ImageButton addImageButton;

        /// <summary>
        /// A hidden entry to developer options. The tap counter is reset on each discovery and
        /// after the options activity opens.
        /// </summary>
        const int TouchesToEnableUnsafeMode = 5;
        int unsafeModeButtonTouches = 0;
        Button unsafeModeButton;

        BroadcastReceiver updateRepositoryBroadcastReceiver;

        /// <summary>
        /// Only an OK result from the add-plant request triggers a reload; EditPlantFragment sets
        /// that result when a save succeeds. Any other result goes to the base class.
        /// </summary>
        public override async void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            if (requestCode == RequestCodeAddPlant && resultCode == (int)Android.App.Result.Ok)
            {
                ReloadData();
            }
            else
            {
                base.OnActivityResult(requestCode, resultCode, data);
            }
        }

        #region LifeCycle

        public override void OnStart()
        {
            base.OnStart();

            // The receiver is created once and reused, so OnStop unregisters the same instance
            // that OnStart registered.
            if (updateRepositoryBroadcastReceiver == null)
                updateRepositoryBroadcastReceiver = new UpdateRepositoryBroadcastReceiver(this);

            AndroidX.LocalBroadcastManager.Content.LocalBroadcastManager localBroadcastManager = AndroidX.LocalBroadcastManager.Content.LocalBroadcastManager.GetInstance(Context);
            // The one receiver is registered for two actions, and the single UnregisterReceiver
            // call in OnStop removes both registrations.
            localBroadcastManager.RegisterReceiver(updateRepositoryBroadcastReceiver, new IntentFilter(Service.BroadcastEventManager.ActionPlantRepositoryUpdated));
            localBroadcastManager.RegisterReceiver(updateRepositoryBroadcastReceiver, new IntentFilter(Service.BroadcastEventManager.ActionConnectionUpdated));
        }

        public override void OnStop()
        {
            AndroidX.LocalBroadcastManager.Content.LocalBroadcastManager localBroadcastManager = AndroidX.LocalBroadcastManager.Content.LocalBroadcastManager.GetInstance(Context);
            localBroadcastManager.UnregisterReceiver(updateRepositoryBroadcastReceiver);

            base.OnStop();
        }

        public override void OnResume()
        {
            base.OnResume();

            UpdateUnsafeModeButton();
        }

        #endregion

        #region AttachFragment

        protected override int GetLayoutResourceId() { return Resource.Layout.fragment_plant_list; }

        protected override string GetTitle()
        {
            return null;
        }

        protected override void BindSubviews(View view)
        {
            base.BindSubviews(view);

            appInfoImageButton = view.FindViewById<ImageButton>(Resource.Id.appInfoImageButton);
            logoutImageButton = view.FindViewById<ImageButton>(Resource.Id.logoutImageButton);
            syncImageButton = view.FindViewById<ImageButton>(Resource.Id.syncImageButton);
            addImageButton = view.FindViewById<ImageButton>(Resource.Id.addImageButton);
            searchEditText = view.FindViewById<EditText>(Resource.Id.searchEditText);
            unsafeModeButton = view.FindViewById<Button>(Resource.Id.unsafeModeButton);
            // Also refreshed in OnResume, so returning from developer options shows the current
            // unsafe-mode state.
            UpdateUnsafeModeButton();
        }

        protected override void AttachEventHandlers()
        {
            base.AttachEventHandlers();

            logoutImageButton.Click += LogoutImageButton_Click;
            syncImageButton.Click += SyncImageButton_Click;
            addImageButton.Click += AddImageButton_Click;
            searchEditText.EditorAction += SearchEditText_EditorAction;
            searchEditText.TextChanged += SearchEditText_TextChanged;
            unsafeModeButton.Click += UnsafeModeButton_Click;
            appInfoImageButton.Click += AppInfoImageButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            base.DetachEventHandlers();

            logoutImageButton.Click -= LogoutImageButton_Click;
            syncImageButton.Click -= SyncImageButton_Click;
            addImageButton.Click -= AddImageButton_Click;
            searchEditText.EditorAction -= SearchEditText_EditorAction;
            searchEditText.TextChanged -= SearchEditText_TextChanged;
            unsafeModeButton.Click -= UnsafeModeButton_Click;
            appInfoImageButton.Click -= AppInfoImageButton_Click;
        }

        protected override IListAdapter CreateListAdapter(IList<Plant> objects)
        {
            // The cast requires the base class to return a PlantListAdapter. The info-button event
            // is subscribed on each new adapter, since ReloadData builds a fresh one every time.
            var adapter = (PlantListAdapter)base.CreateListAdapter(objects);
            adapter.InfoButtonClick += ListAdapter_InfoButtonClick;

            return adapter;
        }

        protected override async Task DoDiscoverDevices()
        {
            // The list is hidden and the buttons disabled before the long-running refresh, so the
            // user cannot log out or start a sync during it. The finally block restores them
            // whether discovery succeeds or throws.
            ListView.Post(() =>
            {
                ListView.Visibility = ViewStates.Invisible;
                logoutImageButton.Enabled = false;
                syncImageButton.Enabled = false;
            });

            unsafeModeButtonTouches = 0;

            try
            {
                await ByMeHelper.UpdateAssociationsRepository();
                await base.DoDiscoverDevices();
            }
            catch (Exception ex)
            {
                PCLLogger.Error("Exception during plant discovery:");
                PCLLogger.Error(ex);

                // Only an unauthorized data-service error logs the user out. Other exceptions are
                // logged, and the list is shown again.
                if (ex is DataServiceException && (ex as DataServiceException).IsUnauthorizedException())
                {
                    AuthenticationActivity.Logout(Activity);
                }
            }
            finally
            {
                ListView.Post(() =>
                {
                    ListView.Visibility = ViewStates.Visible;
                    logoutImageButton.Enabled = true;
                    syncImageButton.Enabled = true;
                });
            }
        }

        protected override void ReloadData()
        {
            lock (reloadLock)
            {
                if (ListView != null)
                {
                    // Clearing the search text fires SearchEditText_TextChanged with an empty
                    // string, which resets the old adapter's filter before the new adapter is set.
                    ListView.Post(() =>
                    {
                        ListView.Visibility = ViewStates.Gone;
                        if (searchEditText != null)
                        {
                            searchEditText.Text = "";
                        }
                    });
                }

                var plants = new List<Plant>();
                try
                {
                    IRepositorySource app = (ByMeApplication)Context.ApplicationContext;
                    plants = app.PlantRepository.GetPlants(AuthenticationManager.User);
                    // If the fragment is not attached, the loaded plants are dropped and the list
                    // stays hidden by the earlier post.
                    if (IsAdded)
                    {
                        ByMeHelper.SortPlants(plants, (ByMeApplication)Context.ApplicationContext);
                        Data = plants;
                        if (ListView != null)
                        {
                            ListView.Post(() =>
                            {
                                ListView.Adapter = CreateListAdapter(Data);
                                ListView.Visibility = ViewStates.Visible;
                            });
                        }
                    }

                }
                catch (Exception ex)
                {
                    PCLLogger.Error("Error during reload of Plant list:");
                    PCLLogger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Internal entry point for UpdateRepositoryBroadcastReceiver, because ReloadData is
        /// protected.
        /// </summary>
        internal void _ReloadData()
        {
            ReloadData();
        }

        /// <summary>
        /// Plants whose state is not ready do not open. Any exception from the adapter lookup or
        /// the push is logged and swallowed.
        /// </summary>
        protected override void OpenItemAtIndex(int position)
        {
            try
            {
                PlantListAdapter adapter = ListView.Adapter as PlantListAdapter;
                Plant plant = adapter[position];

                if (!plant.IsStateReady)
                    return;

                PCLLogger.Debug(plant.PlantUID + " plant selected");
                var fragment = PlantGatewayListFragment.NewInstance(plant);
                PushFragment(fragment);
            }
            catch (Exception ex)
            {
                PCLLogger.Error("Unable to select plant, exception: ");
                PCLLogger.Error(ex);
            }
        }

        #endregion

        #region Events

        void AddImageButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug("Add plant button pressed");

            Intent intent = new Intent(Context, typeof(CreatePlantActivity));
            StartActivityForResult(intent, RequestCodeAddPlant);
        }

        void LogoutImageButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug("Logout button pressed");
            ByMeAlertDialog dialog = new ByMeAlertDialog(this.Activity, false);
            dialog.SetMessage(GetString(Resource.String.logout_confirm));
            // Logout is allowed only when there are no pending sync operations. Otherwise the
            // confirmation closes and ShowLogoutError asks again, and confirming there logs out
            // despite the pending operations.
            dialog.SetNegativeButton(GetString(Resource.String.yesLogoutMB), (object s, DialogClickEventArgs evt) =>
            {
                //locked if there are pending operation
                if (!ByMeHelper.AreTherePendingSyncOperations())
                {
                    AuthenticationActivity.Logout(this.Activity);
                }
                dialog.Dismiss();
                //show an error
                if (ByMeHelper.AreTherePendingSyncOperations())
                {
                    ShowLogoutError();
                }
            });
            dialog.SetNeutralButton(GetString(Android.Resource.String.Cancel), null);
            dialog.Show();
        }

        void AppInfoImageButton_Click(object sender, EventArgs e)
        {
            if (ConnectionController != null)
            {
                // The connection controller is used as the Context for the intent, which requires
                // it to be the MainActivity.
                var intent = new Intent(ConnectionController as MainActivity, typeof(AppInfoActivity));
                StartActivity(intent);
            }
        }

        /// <summary>
        /// The first five taps only raise the counter from 0 to 5. The sixth tap opens developer
        /// options and resets the counter to 0.
        /// </summary>
        void UnsafeModeButton_Click(object sender, EventArgs e)
        {
            if (unsafeModeButtonTouches < TouchesToEnableUnsafeMode)
            {
                unsafeModeButtonTouches++;
                return;
            }

            var byMeApp = (ByMeApplication)Context.ApplicationContext;
            Intent intent = new Intent(Context, typeof(DeveloperOptionsActivity));
            StartActivity(intent);
            unsafeModeButtonTouches = 0;
        }

        void SyncImageButton_Click(object sender, EventArgs e)
        {

            // Sync is delegated to MainActivity, which shows the app sync screen.
            if (ConnectionController != null)
            {
                // Starts the AppSync Screen
                (ConnectionController as MainActivity).ShowAppSyncActivity(true);
            }
        }

        void ListAdapter_InfoButtonClick(object sender, PlantCellEventArgs e)
        {
            PCLLogger.Debug(e?.Plant?.PlantUID + " device info button pressed");

            PlantInfoFragment fragment = PlantInfoFragment.NewInstance(e.Plant);
            PushFragment(fragment);
        }

        void ShowLogoutError()
        {
            ByMeAlertDialog dialog = new ByMeAlertDialog(this.Activity, false);
            dialog.SetMessage(GetString(Resource.String.logout_with_operation_error));
            dialog.SetNeutralButton(GetString(Android.Resource.String.Cancel), null);
            dialog.SetNegativeButton(GetString(Resource.String.yesLogoutMB), (object s, DialogClickEventArgs evt) =>
                {
                    AuthenticationActivity.Logout(this.Activity);
                    dialog.Dismiss();
                });

            dialog.Show();
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Shows an empty label when not in unsafe mode. Called from BindSubviews and OnResume.
        /// </summary>
        void UpdateUnsafeModeButton()
        {
            var byMeApp = (ByMeApplication)Context.ApplicationContext;
            if (byMeApp.IsInUnsafeMode)
            {
                unsafeModeButton.SetText(Resource.String.developer_options_unsafe_mode);
            }
            else
            {
                unsafeModeButton.Text = "";
            }
        }
        #endregion

        #region Search

        void SearchEditText_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            if (e.ActionId == Android.Views.InputMethods.ImeAction.Search)
                DoSearch(((EditText)sender).Text);
        }

        /// <summary>
        /// Each keystroke filters immediately; the keyboard's Search action runs the same filter
        /// again.
        /// </summary>
        void SearchEditText_TextChanged(object sender, TextChangedEventArgs e)
        {
            DoSearch(e.Text.ToString());
        }

        /// <summary>
        /// An empty search is passed as null, which clears the filter. An adapter that is not
        /// IFilterable is left as it is.
        /// </summary>
        void DoSearch(string searchText)
        {
            IListAdapter adapter = ListView.Adapter;
            if (adapter is IFilterable)
            {
                if (string.IsNullOrEmpty(searchText))
                    (adapter as IFilterable).Filter.InvokeFilter(null);
                else
                    (adapter as IFilterable).Filter.InvokeFilter(searchText);
            }
        }

        #endregion
    }
    /// <summary>
    /// Holds the fragment weakly, so the registered receiver does not keep the fragment alive.
    /// OnReceive reloads the list for either registered action. Any exception from the reload is
    /// discarded, and a target that is no longer available ends in the same catch.
    /// </summary>
    internal class UpdateRepositoryBroadcastReceiver : BroadcastReceiver
    {
        readonly WeakReference<PlantListFragment> fragmentWeakReference;

        internal UpdateRepositoryBroadcastReceiver(PlantListFragment fragment)
        {
            fragmentWeakReference = new WeakReference<PlantListFragment>(fragment);
        }

        public override void OnReceive(Context context, Intent intent)
        {
            try
            {
                PlantListFragment fragment;
                fragmentWeakReference.TryGetTarget(out fragment);
                fragment._ReloadData();
            }
            catch (Exception)
            {
            }
        }
    }
}
