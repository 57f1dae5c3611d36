/*
 * Fixes the screen orientation for each activity derived from it before base creation runs:
 * portrait on phones and any idiom other than tablet, landscape on tablets.
 */
using Android.Content.PM;
using Android.OS;
using AndroidX.Fragment.App;
using Xamarin.Essentials;

namespace ByMeConfigurator.Droid.UI.Common
{
    public abstract class BaseByMeActivity : FragmentActivity
    {
        #region Xamarin Life Cycle
        protected override void OnCreate(Bundle savedInstanceState)
        {
            bool isTablet = DeviceInfo.Idiom == DeviceIdiom.Tablet;

            // Any exception from requesting the orientation is swallowed, so base.OnCreate is
            // still reached.
            try
            {
                if (!isTablet)
                {
                    this.RequestedOrientation = ScreenOrientation.Portrait;
                }
                else
                {
                    this.RequestedOrientation = ScreenOrientation.Landscape;
                }
            }
            catch
            { }

            base.OnCreate(savedInstanceState);
        }

        #endregion
    }
}
