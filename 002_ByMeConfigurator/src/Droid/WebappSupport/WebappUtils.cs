/*
 * Builds the web app's start URL from the platform, the language and an ismobile flag that is
 * false only on tablets; on a phone, BuildUrl("B", res, "it") gives
 * B/?platform=Android&lang=it&ismobile=true.
 */
using Android.Content.Res;
using Xamarin.Essentials;

namespace ByMeConfigurator.Droid.WebappSupport
{
    public static class WebappUtils
    {
        private const string WebappPlatform = "Android";
        public static string BuildUrl(string baseUrl, Resources res, string language)
        {
            var isTablet = DeviceInfo.Idiom == DeviceIdiom.Tablet;
            return $"{baseUrl}/?platform={WebappPlatform}&lang={language}&ismobile={(!isTablet).ToString().ToLowerInvariant()}";
        }
    }
}
