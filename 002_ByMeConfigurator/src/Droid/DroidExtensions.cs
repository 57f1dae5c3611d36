using Android.Content;
using ByMeConfigurator.Common.Model;

namespace ByMeConfigurator.Droid
{
    public static class DroidExtensions
    {
        /// <summary>
        /// Model names are product names and read the same in every language.
        /// </summary>
        public static string ToLocalizedModelName(this BaseByMeGateway gateway, Context context)
        {
            return gateway.Model;
        }

        /// <summary>
        /// Wraps a .NET object so it can travel where Android expects a Java object (filter results).
        /// </summary>
        public static Java.Lang.Object ToJavaObject<T>(this T value)
        {
            return new JavaHolder(value);
        }

        public static T ToNetObject<T>(this Java.Lang.Object value)
        {
            return (T)((JavaHolder)value).Instance;
        }

        private class JavaHolder : Java.Lang.Object
        {
            public JavaHolder(object instance)
            {
                Instance = instance;
            }

            public object Instance { get; }
        }
    }
}
