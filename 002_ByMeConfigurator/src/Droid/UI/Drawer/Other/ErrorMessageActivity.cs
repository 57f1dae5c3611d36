/*
 * Wizard-themed activity that builds an ErrorMessageFragment from the title, text and button label
 * string extras defined on MessageActivity; a missing extra arrives as null.
 */
using Android.App;
using Android.Views;
using AndroidX.Fragment.App;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    [Activity(Theme = "@style/AppTheme.Wizard")]
    public class ErrorMessageActivity : MessageActivity
    {
        protected override Fragment CreateContainedFragment()
        {
            return ErrorMessageFragment.NewInstance(Intent.GetStringExtra(MessageActivity.ExtraTitle),
                Intent.GetStringExtra(MessageActivity.ExtraText),
                Intent.GetStringExtra(MessageActivity.ExtraButtonLabel));
        }
    }
}
