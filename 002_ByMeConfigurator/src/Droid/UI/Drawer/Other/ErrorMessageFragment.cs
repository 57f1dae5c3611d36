/*
 * MessageFragment variant that uses the error message layout. NewInstance packs the title, the
 * text and an optional button label into the arguments bundle, and the label stays null when
 * omitted.
 */
using Android.OS;
using AndroidX.Fragment.App;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    public class ErrorMessageFragment : MessageFragment
    {
        public static ErrorMessageFragment NewInstance(string title, string text, string buttonLabel = null)
        {
            ErrorMessageFragment fragment = new ErrorMessageFragment();
            Bundle args = new Bundle();
            args.PutString(ArgumentTitle, title);
            args.PutString(ArgumentText, text);
            args.PutString(ArgumentButtonLabel, buttonLabel);
            fragment.Arguments = args;
            return fragment;
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_error_message;
        }
    }
}
