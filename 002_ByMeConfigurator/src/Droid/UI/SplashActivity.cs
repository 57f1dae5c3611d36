/*
 * Launcher screen that waits two seconds, then opens AuthenticationActivity and finishes itself;
 * with NoHistory set it is not kept on the back stack.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.UI;
using ByMeConfigurator.Droid.UI.Common;

namespace ByMeConfigurator.Droid.UI
{
    [Activity(Label = "@string/app_name", MainLauncher = true, Icon = "@mipmap/ic_launcher",
        Theme = "@style/AppTheme.Splash", NoHistory = true, ScreenOrientation = ScreenOrientation.Behind)]
    public class SplashActivity : BaseByMeActivity
    {
        private const long SplashTimeout = 2000;

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The parameterless Handler binds to the UI thread's looper, so StartActivity and
            // Finish run there after SplashTimeout milliseconds.
            new Handler().PostDelayed(new Action(() =>
            {
                StartActivity(typeof(AuthenticationActivity));
                Finish();
            }), SplashTimeout);
        }
    }
}
