/*
 * Custom-layout dialog with a title, message, optional custom view and up to three buttons. Each
 * SetXButton call stores text and handler and shows or hides the button; the button bar disappears
 * when none is visible. Click handlers are attached in OnStart and removed in OnStop. A click
 * calls the stored handler with the matching DialogButtonType and then dismisses. In secure mode a
 * checkbox must be ticked before the positive and negative buttons can be pressed.
 */
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using Java.Lang;
using System;

namespace ByMeConfigurator.Droid.UI.Common
{
    public class ByMeAlertDialog : Dialog
    {
        #region Controls
        CheckBox confirmCB;
        TextView titleTextView;
        FrameLayout customViewContainer;
        TextView messageTextView;
        ViewGroup buttonsViewGroup;
        Button positiveButton;
        /// <summary>
        /// Handlers are kept apart from the buttons' Click events, so the dialog can add the button
        /// type and dismiss itself after calling them; each is null while its button is hidden.
        /// </summary>
        EventHandler<DialogClickEventArgs> positiveButtonHandler;
        Button neutralButton;
        EventHandler<DialogClickEventArgs> neutralButtonHandler;
        Button negativeButton;
        EventHandler<DialogClickEventArgs> negativeButtonHandler;
        View customView;
        #endregion

        public ByMeAlertDialog(Activity context, bool secureDialog = false) :
            base (context)
        {
            SetContentView(Resource.Layout.dialog_custom_layout);

            // Title and message use the platform Text1 and Text2 ids inside the custom layout.
            titleTextView = FindViewById<TextView>(Android.Resource.Id.Text1);
            customViewContainer = FindViewById<FrameLayout>(Resource.Id.customViewContainer);
            messageTextView = FindViewById<TextView>(Android.Resource.Id.Text2);
            buttonsViewGroup = FindViewById<ViewGroup>(Resource.Id.buttonsViewGroup);
            positiveButton = FindViewById<Button>(Resource.Id.positiveButton);
            neutralButton = FindViewById<Button>(Resource.Id.neutralButton);
            negativeButton = FindViewById<Button>(Resource.Id.negativeButton);
            confirmCB = FindViewById<CheckBox>(Resource.Id.dialogConfirmCB);

            // Only positive and negative are disabled; the neutral button stays usable, and
            // ConfirmCB_CheckedChange enables the other two when the box is ticked.
            if (secureDialog)
            {
                confirmCB.Visibility = ViewStates.Visible;
                negativeButton.Enabled = false;
                positiveButton.Enabled = false;
            }
        }

        protected override void OnStart()
        {
            base.OnStart();

            positiveButton.Click += PositiveButton_Click;
            negativeButton.Click += NegativeButton_Click;
            neutralButton.Click += NeutralButton_Click;
            confirmCB.CheckedChange += ConfirmCB_CheckedChange;
        }

        protected override void OnStop()
        {
            positiveButton.Click -= PositiveButton_Click;
            negativeButton.Click -= NegativeButton_Click;
            neutralButton.Click -= NeutralButton_Click;
            confirmCB.CheckedChange -= ConfirmCB_CheckedChange;

            base.OnStop();
        }

        public void SetDialogTitle(int titleId)
        {
            // A resource id of 0 means no title and hides the title view, as a null string does.
            if (titleId == 0)
            {
                SetDialogTitle((string)null);
            }
            else
            {
                SetDialogTitle(Context.GetString(titleId));
            }
        }

        public void SetDialogTitle(ICharSequence title)
        {
            SetDialogTitle(title != null ? title.ToString() : null);
        }

        public void SetDialogTitle(string title)
        {
            // SetTitle keeps the dialog's window title in step with the custom title view.
            SetTitle(title);
            if (title == null)
            {
                titleTextView.Text = null;
                titleTextView.Visibility = ViewStates.Gone;
            }
            else
            {
                titleTextView.Text = title;
                titleTextView.Visibility = ViewStates.Visible;
            }
        }

        public void SetMessage(string message)
        {
            // Only the text changes; the message view's visibility is left as the layout sets it.
            messageTextView.Text = message;
        }

        public void SetCustomView(int viewResourceId)
        {
            // Inflated with no parent, so the resource root's layout width and height are ignored
            // and the container's defaults apply when it is added.
            View v = LayoutInflater.Inflate(viewResourceId, null);
            SetCustomView(v);
        }

        public void SetCustomView(View view)
        {
            customView = view;
            // Clearing first keeps at most one custom view; passing null just empties and hides
            // the container.
            customViewContainer.RemoveAllViews();
            if (view != null)
            {
                customViewContainer.AddView(view);
                customViewContainer.Visibility = ViewStates.Visible;
            }
            else
            {
                customViewContainer.Visibility = ViewStates.Gone;
            }
        }

        public void SetPositiveButton(string buttonText, EventHandler<DialogClickEventArgs> handler)
        {
            // A null text hides the button and drops its handler; a non-null text with a null
            // handler still shows the button, and a click on it then only dismisses.
            if (buttonText == null)
            {
                positiveButton.Text = null;
                positiveButton.Visibility = ViewStates.Gone;
                positiveButtonHandler = null;
            }
            else
            {
                positiveButton.Text = buttonText;
                positiveButton.Visibility = ViewStates.Visible;
                positiveButtonHandler = handler;
            }

            UpdateButtonBarVisibility();
        }

        public void SetNegativeButton(string buttonText, EventHandler<DialogClickEventArgs> handler)
        {
            if (buttonText == null)
            {
                negativeButton.Text = null;
                negativeButton.Visibility = ViewStates.Gone;
                negativeButtonHandler = null;
            }
            else
            {
                negativeButton.Text = buttonText;
                negativeButton.Visibility = ViewStates.Visible;
                negativeButtonHandler = handler;
            }

            UpdateButtonBarVisibility();
        }

        public void SetNeutralButton(string buttonText, EventHandler<DialogClickEventArgs> handler)
        {
            if (buttonText == null)
            {
                neutralButton.Text = null;
                neutralButton.Visibility = ViewStates.Gone;
                neutralButtonHandler = null;
            }
            else
            {
                neutralButton.Text = buttonText;
                neutralButton.Visibility = ViewStates.Visible;
                neutralButtonHandler = handler;
            }

            UpdateButtonBarVisibility();
        }

        /// <summary>
        /// Example: with only a negative button set, the bar stays visible; clearing that button
        /// too hides the whole bar.
        /// </summary>
        private void UpdateButtonBarVisibility()
        {
            ViewStates buttonsVisibility = ViewStates.Gone;
            if (positiveButton.Visibility == ViewStates.Visible ||
                negativeButton.Visibility == ViewStates.Visible ||
                neutralButton.Visibility == ViewStates.Visible)
            {
                buttonsVisibility = ViewStates.Visible;
            }

            buttonsViewGroup.Visibility = buttonsVisibility;
        }

        void PositiveButton_Click(object sender, EventArgs e)
        {
            DialogClickEventArgs args = new DialogClickEventArgs((int)Android.Content.DialogButtonType.Positive);
            // The handler runs before Dismiss, with the Button as sender; DialogClickEventArgs
            // carries the positive button type as its Which value.
            positiveButtonHandler?.Invoke(sender, args);
            Dismiss();
        }

        void NegativeButton_Click(object sender, EventArgs e)
        {
            DialogClickEventArgs args = new DialogClickEventArgs((int)Android.Content.DialogButtonType.Negative);
            negativeButtonHandler?.Invoke(sender, args);
            Dismiss();
        }

        void NeutralButton_Click(object sender, EventArgs e)
        {
            DialogClickEventArgs args = new DialogClickEventArgs((int)Android.Content.DialogButtonType.Neutral);
            neutralButtonHandler?.Invoke(sender, args);
            Dismiss();
        }

        /// <summary>
        /// Unticking disables the two buttons again.
        /// </summary>
        void ConfirmCB_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            negativeButton.Enabled = e.IsChecked;
            positiveButton.Enabled = e.IsChecked;
        }
    }
}
