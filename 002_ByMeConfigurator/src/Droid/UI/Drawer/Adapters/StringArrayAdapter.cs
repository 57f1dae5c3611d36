/*
 * Shows a list of strings with the spinner layout, putting each text into spinnerTextView. The
 * list is copied to an array at construction, so later list changes are not shown.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Widget;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters
{
    public class StringArrayAdapter : ArrayAdapter<string>
    {
        public StringArrayAdapter(Context context, List<string> stringElements) : base(context, Resource.Layout.spinner, Resource.Id.spinnerTextView, stringElements.ToArray())
        {
        }
    }
}
