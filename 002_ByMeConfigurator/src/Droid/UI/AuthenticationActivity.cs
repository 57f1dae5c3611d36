/*
 * Runs sign-in and sign-out for the Android app. On a fresh launch it reuses a saved account or
 * opens the interactive authenticator, and if the cloud platform is unreachable it shows a retry
 * dialog that survives rotation through the saved-instance bundle. A successful sign-in logs in
 * both AuthenticationManager and VCloudDataService, opens the encrypted repositories on
 * ByMeApplication and moves on to MainActivity. Logout undoes this in reverse: push token, cloud
 * session, per-user repository data and finally the account, then it relaunches this activity.
 */
using Android.App;
using Android.Content;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.UI.Common;
using Xamarin.Auth;
using System;
using System.Threading;
using System.Threading.Tasks;


namespace ByMeConfigurator.Droid.UI
{
    [Activity(Theme = "@style/AppTheme.Splash", NoHistory = true, ClearTaskOnLaunch = true, LaunchMode = Android.Content.PM.LaunchMode.SingleTop, ScreenOrientation = Android.Content.PM.ScreenOrientation.Behind)]
    public partial class AuthenticationActivity : BaseByMeActivity
    {
        /// <summary>
        /// Delay in milliseconds before an authenticator error finishes the activity, which gives a
        /// successful completion time to cancel the pending finish.
        /// </summary>
        private const int TimeBeforeFinish = 500;
        /// <summary>
        /// Bundle key recording whether the retry dialog was visible when state was saved.
        /// </summary>
        private const string RestoreRetryDialogIsShown = "retryDialogIsShown";

        private Android.App.Dialog retryDialog;
        private Android.App.Dialog offlineModeDialog;

        internal static Android.Content.Intent CreateOnLogoutIntent(Android.Content.Context context)
        {
            var intent = new Android.Content.Intent(context, typeof(AuthenticationActivity));
            // NewTask lets the intent start from any caller's context, including one that is
            // finishing.
            intent.AddFlags(Android.Content.ActivityFlags.NewTask);
            return intent;
        }

        public async static void Logout(Android.App.Activity activity)
        {
            PCLLogger.Debug($"Logging out...");

            // Force offlineMode to false in order to prevent some clean-up operations
            // from trying to send them to the cloud. They're almost all housekeeping
            // anyway and won't be missed.
            VCloudDataService.Instance.OfflineMode = false;

            try
            {
                // An UnauthorizedException here is ignored so that logout continues even when the
                // token can no longer be removed.
                await PushTokenManager.RemovePushToken((activity.ApplicationContext as ByMeApplication).ViewProApplicationInfo);
            }
            catch (UnauthorizedException)
            {
                // if push token was already removed, just log out
            }

            VCloudDataService.Instance.Logout();

            try
            {
                // All five removals share one try block, so the first one that throws skips the
                // rest, and the error is only logged. They pass AuthenticationManager.User and run
                // before AuthenticationManager.Logout.
                await ((ByMeApplication)activity.Application).PlantRepository.RemoveAllUserData(AuthenticationManager.User);
                await ((ByMeApplication)activity.Application).AssociationRepository.RemoveAllUserData(AuthenticationManager.User);
                await ((ByMeApplication)activity.Application).DeviceConnectionRestoreRepository.RemoveAllUserData(AuthenticationManager.User);
                await ((ByMeApplication)activity.Application).GatewayRepository.RemoveAllUserData(AuthenticationManager.User);
                await ((ByMeApplication)activity.Application).OperationQueueRepository.RemoveAllUserData(AuthenticationManager.User);
            }
            catch (Exception e)
            {
                PCLLogger.Error("AuthenticationActivity.Logout exception " + e.Message);
            }

            await AuthenticationManager.Logout();

            if (activity != null)
            {
                activity.RunOnUiThread(() =>
                {
                    // Posted to the UI thread because this async method may resume off it after
                    // the awaits above.
                    activity.StartActivity(AuthenticationActivity.CreateOnLogoutIntent(activity));
                    activity.Finish();
                });
            }
            }

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // A null bundle means a fresh start. A non-null bundle means a restore, where only the
            // retry dialog is brought back.
            if (savedInstanceState == null)
            {
                // not restoring previous state after device rotation

                var intentUri = this.Intent.Data;
                // When the launching intent carries data, this method starts nothing.
                if (intentUri == null)
                {
                    var account = AuthenticationManager.RetrieveSavedAccount();
                    if (account == null)
                    {
                        StartAuthenticator();
                    }
                    else
                    {
                        // Accounts restored from storage are passed with shouldPersist false.
                        DoAuthentication(account, false);
                    }
                }
                }
                else if (savedInstanceState.GetBoolean(RestoreRetryDialogIsShown))
                {
                    ShowRetryDialog();
                }
                }

        protected override void OnSaveInstanceState(Android.OS.Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            // True only while the dialog object exists and is on screen. A dismissed or cleared
            // dialog saves false.
            outState.PutBoolean(RestoreRetryDialogIsShown, (retryDialog != null && retryDialog.IsShowing));
        }

        private async void StartAuthenticator()
        {
            var isPlatformAvailable = await AuthenticationManager.IsPlatformAvailable();
            if (!isPlatformAvailable)
            {
                PCLLogger.Warn("Cloud platform unavailable");
                // Returns before creating an authenticator. The dialog's button calls this method
                // again, which repeats the availability check.
                ShowRetryDialog();
                return;
            }

            var authenticator = AuthenticationManager.CreateAuthenticator();
            // Keeps the authenticator in the pendingAuthenticator field.
            pendingAuthenticator = authenticator;

            // cancellation token to handle the scenario in which something goes wrong during authentication process
            var cancellationSource = new CancellationTokenSource();
            var cancellationToken = cancellationSource.Token;

            // The handler waits TimeBeforeFinish (500 ms), then checks the token. A success within
            // that window cancels it, so the activity is not finished after a good sign-in.
            EventHandler<AuthenticatorErrorEventArgs> authenticationErrorEventHandler = async (sender, e) =>
            {
                await Task.Delay(TimeSpan.FromMilliseconds(TimeBeforeFinish));
                // AuthenticationActivity stays in background after successful sign-in
                // so in order to avoid app freezing on subsequent sign-ins
                // I need to make sure that these callbacks won't be called after successful sign-in
                if (!cancellationToken.IsCancellationRequested)
                {
                    PCLLogger.Error($"Auth FAILED :(((( : {e.Message}");
                    if (e.Exception != null)
                    {
                        PCLLogger.Error(e.Exception);
                    }

                    RunOnUiThread(() =>
                    {
                        Finish();
                    });
                }
            };

            authenticator.Completed += new System.EventHandler<Xamarin.Auth.AuthenticatorCompletedEventArgs>(
                (o, args) =>
                    {
                        if (args.IsAuthenticated)
                        {
                            // Cancelled before DoAuthentication so that any error handler already
                            // waiting sees the cancellation and does nothing.
                            cancellationSource.Cancel();

                            // Properties?.ContainsKey yields null when Properties is null, and
                            // null == true is false, so only an account carrying
                            // ACCOUNT_KEEP_LOGGED is persisted.
                            DoAuthentication(args.Account, args.Account.Properties?.ContainsKey(AuthenticationManager.ACCOUNT_KEEP_LOGGED) == true);
                        }
                        else
                        {
                            PCLLogger.Warn("Auth canceled by user");

                            // A completion without authentication counts as a user cancel and goes
                            // to RestartAuthenticator rather than finishing.
                            RestartAuthenticator();
                        }
                    });
                    
            authenticator.Error += authenticationErrorEventHandler;

            var authUI = authenticator.GetUI(this);
            // The authenticator UI runs as a separate activity on top of this one.
            StartActivity(authUI);
        }

        private async void DoAuthentication(Xamarin.Auth.Account account, bool shouldPersist)
        {
            PCLLogger.Info("Perform local authentication...");

            // Local and cloud logins happen before AuthenticationManager.User is read below.
            AuthenticationManager.Login(account, shouldPersist);
            VCloudDataService.Instance.Login();

            var applicationInfo = ((ByMeApplication)this.Application).ViewProApplicationInfo;
            PushTokenManager.SendPushToken(applicationInfo);

            PCLLogger.Info($"{AuthenticationManager.User.UserInfoString}");

            // One password derived from the user opens the plant, association and operation-queue
            // repositories. The gateway and connection-restore repositories are opened without it.
            string password = AuthenticationManager.User.CreateRepositoryPassword();

            var application = ((ByMeApplication)this.Application);

            // The repositories open one after another and are stored on the application, where
            // Logout later clears their user data.
            application.PlantRepository = await PlantRepository.GetInstanceAsync(password);
            application.AssociationRepository = await GatewayAssociationRepository.GetInstanceAsync(password);
            application.GatewayRepository = await ByMeGatewayRepository.GetInstanceAsync();
            application.DeviceConnectionRestoreRepository = await DeviceConnectionRestoreRepository.GetInstanceAsync();
            application.OperationQueueRepository = await OperationQueueRepository.GetInstanceAsync(password);
            RunOnUiThread(() =>
            {
                // MainActivity is started only after all five repositories are assigned.
                StartActivity(typeof(MainActivity));
                Finish();
            });
        }

        private void ShowRetryDialog()
        {
            var builder = new ByMeAlertDialog(this);
            builder.SetMessage(GetString(Resource.String.AuthenticationMessageRetry));
            builder.SetNeutralButton(GetString(Resource.String.AuthenticationMessageRetryAction), (o, args) =>
            {
                // Cleared before restarting so that a state save during the new attempt records
                // the dialog as not shown.
                this.retryDialog = null;
                StartAuthenticator();
            });

            // The dialog is kept so that OnSaveInstanceState can read IsShowing.
            this.retryDialog = builder;
            builder.Show();
            }
    }
}
