/*
 * Base for screens stacked in the drawer container. OnCreateView inflates the subclass layout,
 * sets up an optional back button and title, then lets the subclass bind its views. OnStart and
 * OnStop attach and detach both the back-button handler and the subclass handlers. Navigation
 * helpers push, replace and pop fragments with slide animations on the back stack. Locking
 * navigation hides the back button and passes the lock on to LockableNavigator, so a hosting
 * BaseWizardActivity also locks its close button and Back.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Droid.UI.Common;
using AndroidX.Fragment.App;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common;
using Android.Views.InputMethods;
using ByMeConfigurator.Droid.UI.Drawer.Other;
using Android.Content;

namespace ByMeConfigurator.Droid.UI.Drawer
{
    public abstract class BaseDrawerFragment : Fragment, ILockableNavigator, INavigationLocker
    {
        #region Controls
        TextView titleTextView;
        ImageButton backButton;
        #endregion

        #region Abstractions
        /// <summary>
        /// Subclass hooks run in this order: GetLayoutResourceId and BindSubviews in OnCreateView,
        /// GetTitle there and whenever ReloadTitle is called, AttachEventHandlers in OnStart and
        /// DetachEventHandlers in OnStop.
        /// </summary>
        protected abstract int GetLayoutResourceId();
        #endregion
        #region Protected abstractions
        protected abstract void BindSubviews(View view);
        protected abstract string GetTitle();
        protected abstract void AttachEventHandlers();
        protected abstract void DetachEventHandlers();
        #endregion

        #region Private properties
        bool _navigationLocked = false;
        public bool NavigationLocked
        {
            get
            {
                return _navigationLocked;
            }

            // Each button change is posted; the posted lambdas read _navigationLocked when they
            // run, so the last value set wins.
            set
            {
                _navigationLocked = value;
                if (backButton != null)
                {
                    // Example: locked with ShouldShowBackButton true gives a Gone, disabled
                    // button; unlocking makes it visible and enabled again.
                    bool shouldShowBackButton = ShouldShowBackButton();
                    if (!shouldShowBackButton)
                    {
                        backButton.Post(() =>
                        {
                            backButton.Visibility = ViewStates.Gone;
                        });
                    }
                    else if (_navigationLocked)
                    {
                        backButton.Post(() =>
                        {
                            backButton.Visibility = ViewStates.Gone;
                        });
                    }
                    else
                    {
                        backButton.Post(() =>
                        {
                            backButton.Visibility = ViewStates.Visible;
                        });
                    }

                    backButton.Post(() =>
                    {
                        backButton.Enabled = shouldShowBackButton && !_navigationLocked;
                    });
                }

                // Forwarding keeps the host in step, so that, for example, BaseWizardActivity also
                // hides its close button and ignores Back.
                if (LockableNavigator != null)
                {
                    LockableNavigator.NavigationLocked = _navigationLocked;
                }
            }
        }

        #endregion
        #region Public properties
        /// <summary>
        /// Set by the hosting activity when the fragment attaches, as in
        /// BaseWizardActivity.OnAttachFragment; while null, the lock stays local.
        /// </summary>
        public ILockableNavigator LockableNavigator { get; set; }
        #endregion

        #region Xamarin lifecycle
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View v = inflater.Inflate(GetLayoutResourceId(), container, false);

            // The back button is optional; layouts without one skip all back-button handling.
            backButton = v.FindViewById<ImageButton>(Resource.Id.backButton);

            if (backButton != null)
            {
                bool shouldShowBackButton = ShouldShowBackButton();

                backButton.Enabled = shouldShowBackButton && !_navigationLocked;
                // A lock set before the view was created shows as Invisible here.
                if (!shouldShowBackButton)
                {
                    backButton.Visibility = ViewStates.Gone;
                }
                else if (_navigationLocked)
                {
                    backButton.Visibility = ViewStates.Invisible;
                }
                else
                {
                    backButton.Visibility = ViewStates.Visible;
                }
            }

            titleTextView = v.FindViewById<TextView>(Android.Resource.Id.Title);

            // Runs before BindSubviews, so GetTitle cannot rely on the subclass's bound views at
            // this point.
            ReloadTitle();

            BindSubviews(v);

            return v;
        }

        #region Protected methods
        protected void ReloadTitle()
        {
            if (titleTextView != null)
            {
                titleTextView.Text = GetTitle();
            }
        }
        #endregion

        #region Virtual methods
        protected virtual bool ShouldShowBackButton()
        {
            return true;
        }
        #endregion

        public override void OnStart()
        {
            base.OnStart();

            if (backButton != null)
            {
                backButton.Click += BackButton_Click;
            }

            AttachEventHandlers();
        }

        public override void OnStop()
        {
            // Closes any open soft keyboard as the screen stops.
            DismissKeyboard();

            if (backButton != null)
            {
                backButton.Click -= BackButton_Click;
            }

            DetachEventHandlers();

            base.OnStop();
        }
        #endregion

        #region User input
        private void BackButton_Click(object sender, EventArgs e)
        {
            if (!NavigationLocked)
            {
                PopFragment();
            }
        }
        #endregion

        #region Protected fragment navigation methods
        protected void PushFragment(Fragment fragment)
        {
            // Hides this fragment and adds the new one on top in the same container. The back
            // stack entry, named after the new fragment's Java class, lets Back reverse both steps
            // with the slide-in-left and slide-out-right animations.
            FragmentManager.BeginTransaction()
                .SetCustomAnimations(Resource.Animation.slide_in_right,
                                     Resource.Animation.slide_out_left,
                                     Resource.Animation.slide_in_left,
                                     Resource.Animation.slide_out_right)
                .Hide(this)
                .Add(Resource.Id.drawerContainer, fragment)
                .AddToBackStack(fragment.Class.Name)
                .Commit();
        }
        protected void ReplaceFragment(Fragment fragment)
        {
            // Replace removes the fragments in the container, this one included, but the back
            // stack entry lets a pop restore them.
            FragmentManager.BeginTransaction()
                .SetCustomAnimations(Resource.Animation.slide_in_right,
                                     Resource.Animation.slide_out_left,
                                     Resource.Animation.slide_in_left,
                                     Resource.Animation.slide_out_right)
                .Hide(this)
                .Replace(Resource.Id.drawerContainer, fragment)
                .AddToBackStack(fragment.Class.Name)
                .Commit();
        }
        protected void PopFragment()
        {
            if (FragmentManager != null)
            {
                // Pops synchronously; when the fragment is not attached FragmentManager is null
                // and the call is skipped.
                FragmentManager.PopBackStackImmediate();
            }
        }
        protected void PopAllFragments()
        {
            if (FragmentManager != null)
            {
                // A null name with the inclusive flag pops every back stack entry, returning to
                // the fragment that was added without one, such as the wizard's first fragment.
                FragmentManager.PopBackStackImmediate(null, FragmentManager.PopBackStackInclusive);
            }
        }
        #endregion

        #region Methods
        protected void DismissKeyboard()
        {
            var activity = this.Activity;
            if (activity != null)
            {
                var view = activity.CurrentFocus;
                if (view != null)
                {
                    var service = (InputMethodManager)activity.GetSystemService(Context.InputMethodService);
                    service.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);
                }
            }
        }

        /// <summary>
        /// Logs the exception, then turns it into display text by looking up a string resource
        /// whose name is the error key or the message, upper-cased.
        /// </summary>
        protected string LogException(string logMessage, Exception ex)
        {
            try
            {
                PCLLogger.Error(ex, false);

                if (ex is ApiException)
                {
                    ApiException ape = (ApiException)ex;
                    // Example: ErrorKey names a resource reading 'No network' and DebugError is
                    // 'E12', giving 'NO NETWORK E12'; with no ErrorKey the result is ' E12'.
                    string errorString = ape.ErrorKey != null ? Activity.GetString(Resources.GetIdentifier(ape.ErrorKey, "string", Activity.PackageName)).ToUpperInvariant() : "";
                    return errorString + (!string.IsNullOrWhiteSpace(ape.DebugError) ? " " + ape.DebugError : "");
                }

                return Activity.GetString(Resources.GetIdentifier(ex.Message, "string", Activity.PackageName)).ToUpper();
            }
            catch (Exception)
            {
                // Reached when the name matches no resource: GetIdentifier gives 0, GetString
                // throws, and the raw error key or message is returned instead.
                ApiException ape = ex as ApiException;
                if (ape != null && !string.IsNullOrWhiteSpace(ape.ErrorKey))
                {
                    return ape.ErrorKey;
                }

                return ex.Message;
            }
        }

        protected void ShowMessageActivity(string title, string text)
        {
            // Both message activities receive title and text under the same extra keys.
            Intent intent = new Intent(Activity, typeof(MessageActivity));
            intent.PutExtra("ByMeConfigurator.Droid.UI.MessageActivity.Extra.ExtraTitle", title);
            intent.PutExtra("ByMeConfigurator.Droid.UI.MessageActivity.Extra.ExtraText", text);

            StartActivity(intent);
        }

        protected void ShowErrorMessageActivity(string title, string text)
        {
            Intent intent = new Intent(Activity, typeof(ErrorMessageActivity));
            intent.PutExtra("ByMeConfigurator.Droid.UI.MessageActivity.Extra.ExtraTitle", title);
            intent.PutExtra("ByMeConfigurator.Droid.UI.MessageActivity.Extra.ExtraText", text);

            StartActivity(intent);
        }
        #endregion
    }
}
