/*
 * Shows a message with two buttons and reports the user's choice through the host activity's
 * result. The title and text travel in the fragment arguments built by NewInstance, are read back
 * when views are bound, and confirm or undo finishes the activity with Ok or Canceled.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Service;
using System;
using System.Text;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    public class ConfirmFragment : BaseDrawerFragment
    {
        protected const string ArgumentTitle = "ByMeConfigurator.Droid.UI.BackupMenuFragment.Arguments.ArgumentTitle";
        protected const string ArgumentText = "ByMeConfigurator.Droid.UI.BackupMenuFragment.Arguments.ArgumentText";

        protected Button undoButton;
        protected Button confirmButton;
        protected TextView textView;

        /// <summary>
        /// Arguments go in a Bundle so they survive the fragment being recreated.
        /// </summary>
        public static ConfirmFragment NewInstance(string title, string text)
        {
            var fragment = new ConfirmFragment();

            var arguments = new Bundle();
            arguments.PutString(ConfirmFragment.ArgumentTitle, title);
            arguments.PutString(ConfirmFragment.ArgumentText, text);
            fragment.Arguments = arguments;

            return fragment;
        }

        protected override void BindSubviews(View view)
        {
            undoButton = view.FindViewById<Button>(Resource.Id.undoButton);
            // The confirm action is bound to the view with id saveButton.
            confirmButton = view.FindViewById<Button>(Resource.Id.saveButton);
            textView = view.FindViewById<TextView>(Resource.Id.messageTV);

            // GetString with a default returns "" when the key is missing or holds null.
            string text = Arguments.GetString(ArgumentText, "");
            textView.Text = text;
        }

        protected override void AttachEventHandlers()
        {
            // The null checks let a layout that lacks either button still bind its event handlers.
            if (undoButton != null)
            {
                undoButton.Click += UndoButton_Click;
            }

            if (confirmButton != null)
            {
                confirmButton.Click += ConfirmButton_Click;
            }
        }

        protected override void DetachEventHandlers()
        {
            if (undoButton != null)
            {
                undoButton.Click -= UndoButton_Click;
            }

            if (confirmButton != null)
            {
                confirmButton.Click -= ConfirmButton_Click;
            }
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_simple_confirm;
        }

        protected override string GetTitle()
        {
            return Arguments.GetString(ArgumentTitle, "");
        }

        private void UndoButton_Click(object sender, EventArgs e)
        {
            // The caller's activity-result handler sees Canceled and can then skip the action.
            Activity.SetResult(Android.App.Result.Canceled);
            Activity.Finish();
        }

        private void ConfirmButton_Click(object sender, EventArgs e)
        {
            // Ok tells the caller the user agreed, and the activity closes right away.
            Activity.SetResult(Android.App.Result.Ok);
            Activity.Finish();
        }
    }
}
