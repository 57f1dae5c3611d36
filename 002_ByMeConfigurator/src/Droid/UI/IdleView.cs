/*
 * Idle screen content with a drawer button, user and version labels, a status message, a progress
 * spinner and an offline label. The offline label follows the data service's offline mode through
 * an event subscription and is hidden whenever a message is shown. Each visibility change goes
 * through Post, so the methods can be called off the UI thread and the changes run in the order
 * they were queued.
 */
using System;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Service;

namespace ByMeConfigurator.Droid.UI
{
    public class IdleView : FrameLayout
    {
        private TextView offlineLabel;
        private TextView tutorialTextView;
        private TextView messageTextView;

        private TextView preliminaryTV;

        private ProgressBar progressBar;

        /// <summary>
        /// Each constructor, whether used from code or from XML inflation, builds the same content
        /// through InitLayout.
        /// </summary>
        public IdleView(Context context) :
            base(context)
        {
            InitLayout();
        }

        public IdleView(Context context, IAttributeSet attrs) :
            base(context, attrs)
        {
            InitLayout();
        }

        public IdleView(Context context, IAttributeSet attrs, int defStyle) :
            base(context, attrs, defStyle)
        {
            InitLayout();
        }

        public ImageButton OpenDrawerImageButton { get; private set; }
        public TextView UsernameTextView { get; private set; }
        public TextView VersionTextView { get; private set; }

        protected void InitLayout()
        {
            // Inflating with this as root puts the layout's views inside this FrameLayout, which
            // is why FindViewById below finds them.
            Inflate(Context, Resource.Layout.idle_layout, this);

            OpenDrawerImageButton = FindViewById<ImageButton>(Resource.Id.openDrawerImageButton);
            UsernameTextView = FindViewById<TextView>(Resource.Id.idleUsernameVersion);
            VersionTextView = FindViewById<TextView>(Resource.Id.idleVersion);
            tutorialTextView = FindViewById<TextView>(Resource.Id.tutorialTextView);
            messageTextView = FindViewById<TextView>(Resource.Id.messageTextView);
            progressBar = FindViewById<ProgressBar>(Resource.Id.idleProgressBar);
            offlineLabel = FindViewById<TextView>(Resource.Id.idleOfflineLabel);
            preliminaryTV = FindViewById<TextView>(Resource.Id.idlePreliminaryTV);

            offlineLabel.Visibility = VCloudDataService.Instance.OfflineMode ? ViewStates.Visible : ViewStates.Gone;
            // Removing before adding keeps a view that is inflated again from receiving the event
            // twice. The service singleton keeps a reference to this view for as long as the
            // handler stays subscribed, until the view leaves its window.
            VCloudDataService.Instance.OfflineModeChanged -= Instance_OfflineModeChanged;
            VCloudDataService.Instance.OfflineModeChanged += Instance_OfflineModeChanged;
        }

        protected override void OnDetachedFromWindow()
        {
            base.OnDetachedFromWindow();
            VCloudDataService.Instance.OfflineModeChanged -= Instance_OfflineModeChanged;
        }

        private void Instance_OfflineModeChanged(object sender, bool e)
        {
            // Posted because the handler touches views; the label shows only when offline and no
            // message is on screen.
            offlineLabel.Post(() =>
            {
                offlineLabel.Visibility = VCloudDataService.Instance.OfflineMode && string.IsNullOrEmpty(messageTextView.Text) ? ViewStates.Visible : ViewStates.Gone;
            });
        }

        public void ShowProgressBar()
        {
            offlineLabel.Post(() =>
            {
                offlineLabel.Visibility = ViewStates.Gone;
            });

            // ShowMessage sets the text and, once its posted work runs, also hides the offline
            // label.
            ShowMessage(Context.GetString(Resource.String.please_wait));

            progressBar.Post(() =>
            {
                progressBar.Visibility = ViewStates.Visible;
            });
        }

        public void HideProgressBar(string message = null)
        {
            // With the default null message, the message view is cleared and hidden.
            ShowMessage(message);

            progressBar.Post(() =>
            {
                progressBar.Visibility = ViewStates.Gone;
            });

            // Example, while offline with a message: this post shows the label, but ShowMessage's
            // nested post runs later and hides it again, so a visible message wins when the views
            // are attached.
            offlineLabel.Post(() =>
            {
                offlineLabel.Visibility = VCloudDataService.Instance.OfflineMode ? ViewStates.Visible : ViewStates.Gone;
            });
        }

        public void ShowMessage(string message)
        {
            // The outer post sets the text; the label change is posted again from inside it, so it
            // runs after anything queued in the meantime.
            messageTextView.Post(() =>
            {
                messageTextView.Text = message;

                if (string.IsNullOrEmpty(message))
                {
                    messageTextView.Visibility = ViewStates.Gone;
                    offlineLabel.Post(() =>
                    {
                        offlineLabel.Visibility = VCloudDataService.Instance.OfflineMode ? ViewStates.Visible : ViewStates.Gone;
                    });
                }
                else
                {
                    messageTextView.Visibility = ViewStates.Visible;

                    offlineLabel.Post(() =>
                    {
                        offlineLabel.Visibility = ViewStates.Gone;
                    });
                }
            });
        }
    }
}
