/*
 * Hosts a wizard screen. On first creation it puts the fragment from CreateContainedFragment into
 * the drawer container, and it shows a close button that finishes the activity. Attached fragments
 * that implement INavigationLocker get this activity as their navigator. They can then lock
 * navigation, which hides and disables the close button and makes Back and close do nothing until
 * unlocked.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using System;
using Xamarin.Essentials;

namespace ByMeConfigurator.Droid.UI.Common
{
    public abstract class BaseWizardActivity : BaseByMeActivity, ILockableNavigator
    {
        #region Controls
        ImageButton closeButton;
        #endregion

        #region Protected abstractions
        protected abstract Fragment CreateContainedFragment();
        #endregion

        #region Private properties
        bool _navigationLocked = false;

        public bool NavigationLocked
        {
            get
            {
                return _navigationLocked;
            }

            // The flag is stored at once but the button update is posted, and the lambda reads
            // _navigationLocked when it runs, so rapid toggles end with the last value; on unlock
            // the button is made visible again only if IsCloseButtonVisible is true.
            set
            {
                _navigationLocked = value;
                if (closeButton != null)
                {
                    closeButton.Post(() =>
                    {
                        if (_navigationLocked)
                        {
                            closeButton.Visibility = ViewStates.Invisible;
                        }
                        else if (IsCloseButtonVisible)
                        {
                            closeButton.Visibility = ViewStates.Visible;
                        }

                        closeButton.Enabled = !_navigationLocked;
                    });
                }
            }
        }
        #endregion
        #region Public properties
        private bool _IsCloseButtonVisible = true;

        public bool IsCloseButtonVisible
        {
            get
            {
                return _IsCloseButtonVisible;
            }

            // closeButton is used without a check, so this may only be set after OnCreate has
            // found it; unlike NavigationLocked it does not look at the lock.
            set
            {
                _IsCloseButtonVisible = value;
                if (value)
                {
                    closeButton.Visibility = ViewStates.Visible;
                }
                else
                {
                    closeButton.Visibility = ViewStates.Invisible;
                }
            }
        }
        #endregion

        #region Virtual methods
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_wizard);

            closeButton = FindViewById<ImageButton>(Resource.Id.wizardCloseButton);
            // Applies a lock set before the view existed, when the setter skipped the button.
            closeButton.Enabled = !_navigationLocked;

            // On recreation the fragment manager restores the contained fragment itself, so adding
            // it again here would stack a second copy.
            if (savedInstanceState == null)
            {
                SupportFragmentManager
                    .BeginTransaction()
                    .Add(Resource.Id.drawerContainer, CreateContainedFragment())
                    .Commit();
            }
        }

        public override void OnAttachFragment(Fragment fragment)
        {
            base.OnAttachFragment(fragment);

            if (fragment is INavigationLocker)
            {
                ((INavigationLocker)fragment).LockableNavigator = this;
            }
        }

        protected override void OnStart()
        {
            base.OnStart();

            if (closeButton != null)
            {
                // Paired with the removal in OnStop, so each start adds exactly one handler.
                closeButton.Click += CloseButton_Click;
            }
        }

        protected override void OnStop()
        {
            if (closeButton != null)
            {
                closeButton.Click -= CloseButton_Click;
            }

            base.OnStop();
        }

        public override void OnBackPressed()
        {
            if (!NavigationLocked)
            {
                base.OnBackPressed();
            }
        }
        #endregion

        #region Communicate with activity
        protected virtual void CloseButton_Click(object sender, EventArgs e)
        {
            if (!NavigationLocked)
            {
                Finish();
            }
        }

        #endregion
    }
}
