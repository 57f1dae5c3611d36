/*
 * Returns a display file name for a Uri. A file URI gives its last path segment and a content URI
 * gives the provider's display name. Any other scheme, a null cursor or an empty result gives an
 * empty string.
 */
using Android.Content;
using Android.Database;
using Android.Net;
using Android.Provider;


namespace ByMeConfigurator.Droid
{
    public static class Utils
    {
        public static string GetFileName(Context context, Android.Net.Uri uri)
        {
            if ("file".Equals(uri.Scheme))
            {
                Java.IO.File file = new Java.IO.File(uri.Path);
                return file.Name;
            }
            else if ("content".Equals(uri.Scheme))
            {
                ICursor cursor = context.ContentResolver.Query(uri, null, null, null, null);
                if (cursor != null && cursor.MoveToFirst())
                {
                    // GetColumnIndex returns -1 when the provider has no display name column, which
                    // gives an empty name.
                    var column = cursor.GetColumnIndex(Android.Provider.OpenableColumns.DisplayName);
                    var result = column < 0 ? "" : cursor.GetString(column);
                    cursor.Close();
                    return result;
                }
                // Reached when the query returned null or no rows; the null-conditional keeps
                // Close from throwing on a null cursor.
                cursor?.Close();
            }
            return "";
        }
    }
}
