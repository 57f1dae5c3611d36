/*
 * Starts an app synchronization as soon as the view is bound, then refreshes the repositories and
 * closes with Result.Ok when both steps succeed. A progress overlay names the current step. When
 * either step fails, an offline overlay offers two choices. Retry reruns the same sequence.
 * Offline sets the data service offline flag and also closes with Result.Ok. An unauthorized error
 * during the refresh becomes UnauthorizedException and logs the user out. The isJustSyncing flag
 * stops overlapping runs.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Service;
using Exception = System.Exception;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    public class AppSyncFragment : BaseDrawerFragment
    {
        private LinearLayout actionOverlay;
        private FrameLayout offlineOverlay;
        private TextView progressLabel;
        private Button offlineButton;
        private Button retryButton;

        /// <summary>
        /// Set for the duration of StartSyncOperations and cleared in its finally block, so a retry
        /// tap during a run returns at once.
        /// </summary>
        private bool isJustSyncing = false;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_app_sync;
        }

        protected override string GetTitle()
        {
            return Activity.GetString(Resource.String.byme_app_sync_title);
        }

        public static AppSyncFragment NewInstance()
        {
            AppSyncFragment fragment = new AppSyncFragment();
            return fragment;
        }

        protected override async void BindSubviews(View view)
        {
            // The info button belongs to the activity layout, not to this fragment's view, so it
            // is found through Activity and hidden on this screen.
            var infoButton = Activity.FindViewById<ImageButton>(Resource.Id.drawer_info_bt);
            infoButton.Visibility = ViewStates.Gone;

            this.actionOverlay = view.FindViewById<LinearLayout>(Resource.Id.action_overlay);
            this.offlineOverlay = view.FindViewById<FrameLayout>(Resource.Id.offline_overlay);
            this.progressLabel = view.FindViewById<TextView>(Resource.Id.processing_action);
            this.offlineButton = view.FindViewById<Button>(Resource.Id.offline_bt);
            this.retryButton = view.FindViewById<Button>(Resource.Id.retry_bt);

            // Sync starts during binding, before the user can tap any button.
            await StartSyncOperations();
        }

        protected override void AttachEventHandlers()
        {
            this.retryButton.Click += RetryButton_Click;
            this.offlineButton.Click += OfflineButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            this.retryButton.Click -= RetryButton_Click;
            this.offlineButton.Click -= OfflineButton_Click;
        }

        private async Task StartSyncOperations()
        {
            // A second call while a run is in progress returns immediately and leaves the overlays
            // as they are.
            if (isJustSyncing)
            {
                return;
            }
            isJustSyncing = true;

            this.progressLabel.Text = Activity.GetString(Resource.String.byme_app_sync_ongoing);
            actionOverlay.Visibility = ViewStates.Visible;

            try
            {
                // start Synchronization
                bool syncSuccess = false;
                // If the activity or its application is gone, syncSuccess stays false and the
                // offline view is shown.
                if (Activity != null && Activity.Application != null)
                {
                    var byMeHelper = new ByMeHelper(Activity?.Application as ByMeApplication);
                    if (byMeHelper != null)
                    {
                        syncSuccess = await byMeHelper.StartSynchronization();
                    }
                }

                // update repository, while the screen is still there
                if (syncSuccess && Activity != null)
                {
                    // Repositories are refreshed only after a successful sync, and only while the
                    // activity still exists.
                    this.progressLabel.Text = Activity.GetString(Resource.String.byme_app_sync_update_repositories);

                    var updateRepositoriesSuccess = await UpdateRepositories();
                    if (updateRepositoriesSuccess)
                    {
                        // Offline mode is switched off only when both the sync and the refresh
                        // succeeded.
                        VCloudDataService.Instance.OfflineMode = false;

                        Activity?.SetResult(Result.Ok);
                        Activity?.Finish();
                    }
                    else
                    {
                        ShowOfflineModeView();
                    }
                }
                else
                {
                    ShowOfflineModeView();
                }
            }
            catch (UnauthorizedException)
            {
                // An unauthorized error ends in logout without showing the offline overlay.
                PCLLogger.Error("Sync failed: user is unauthorized", false);

                // logout the user
                AuthenticationActivity.Logout(Activity);
            }
            finally
            {
                // Cleared on every path, logout included, so a retry can start a new run.
                isJustSyncing = false;
            }
        }

        /// <summary>
        /// Returns false for data service errors other than unauthorized ones. Unauthorized errors
        /// are rethrown as UnauthorizedException for StartSyncOperations to catch.
        /// </summary>
        private async Task<bool> UpdateRepositories()
        {
            try
            {
                var byMeHelper = new ByMeHelper((ByMeApplication)Activity.Application);

                return await byMeHelper.UpdateRepositories(true);
            }
            catch (DataServiceException e)
            {
                if (e.IsUnauthorizedException())
                {
                    throw new UnauthorizedException();
                }

                return false;
            }
        }

        private void ShowOfflineModeView()
        {
            offlineOverlay.Visibility = ViewStates.Visible;
            actionOverlay.Visibility = ViewStates.Gone;
            // The label is reset to the ongoing text, so it is already correct when a retry shows
            // the action overlay again.
            this.progressLabel.Text = Activity?.GetString(Resource.String.byme_app_sync_ongoing);
        }

        private void OfflineButton_Click(object sender, EventArgs e)
        {
            // Both buttons are disabled first, so a second tap cannot run this again or start a
            // retry while the activity finishes.
            this.offlineButton.Enabled = false;
            this.retryButton.Enabled = false;
            VCloudDataService.Instance.OfflineMode = true;

            Activity.SetResult(Result.Ok);
            Activity.Finish();
        }

        private async void RetryButton_Click(object sender, EventArgs e)
        {
            // The overlays are swapped before StartSyncOperations runs, which also sets the
            // progress text and shows the action overlay.
            actionOverlay.Visibility = ViewStates.Visible;
            offlineOverlay.Visibility = ViewStates.Gone;
            await StartSyncOperations();
        }
    }
}
