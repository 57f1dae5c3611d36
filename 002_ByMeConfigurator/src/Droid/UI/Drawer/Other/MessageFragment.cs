/*
 * A ConfirmFragment variant with its own layout and an optional label for the confirm button. It
 * reuses the base's argument keys and click handling, so pressing that button sets Ok and finishes
 * the host activity.
 */
using Android.OS;
using Android.Views;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    public class MessageFragment : ConfirmFragment
    {
        protected const string ArgumentButtonLabel = "ByMeConfigurator.Droid.UI.BackupMenuFragment.Arguments.ArgumentButtonLabel";

        /// <summary>
        /// A null buttonLabel is stored as null and read back as "".
        /// </summary>
        public static MessageFragment NewInstance(string title, string text, string buttonLabel = null)
        {
            var fragment = new MessageFragment();

            var arguments = new Bundle();
            arguments.PutString(MessageFragment.ArgumentTitle, title);
            arguments.PutString(MessageFragment.ArgumentText, text);
            arguments.PutString(MessageFragment.ArgumentButtonLabel, buttonLabel);
            fragment.Arguments = arguments;

            return fragment;
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_simple_message;
        }

        protected override void BindSubviews(View view)
        {
            // The base binds the buttons and sets the message text first, so confirmButton must
            // exist before it is relabeled below.
            base.BindSubviews(view);

            string buttonLabel = Arguments.GetString(ArgumentButtonLabel, "");

            // A whitespace-only label such as "  " counts as missing and leaves the button text
            // unchanged.
            if (!string.IsNullOrWhiteSpace(buttonLabel))
            {
                this.confirmButton.Text = buttonLabel;
            }
        }
    }
}
