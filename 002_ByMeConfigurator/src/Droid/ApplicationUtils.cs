/*
 * Returns the full application version from ByMeApplication's ViewProApplicationInfo, reached
 * through the given context.
 */
using Android.Content;

namespace ByMeConfigurator.Droid
{
    public static class ApplicationUtils
    {
        public static string GetApplicationVersion(Context context)
        {
            return ByMeApplication.GetInstance(context).ViewProApplicationInfo.FullApplicationVersion;
        }
    }
}
