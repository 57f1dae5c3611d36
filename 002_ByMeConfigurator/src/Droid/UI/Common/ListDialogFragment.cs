/*
 * Shows a list in an AlertDialog, reports the tapped entry through OnItemClick and then closes.
 * Callers set adapter and, optionally, selectedItem before the dialog is created; items are read
 * back as strings.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;

namespace ByMeConfigurator.Droid.UI.Common
{
    public class ListDialogFragment : AndroidX.Fragment.App.DialogFragment
    {
        public delegate void ListDialogFragmentEventHandler(string item, int position);
        public event ListDialogFragmentEventHandler OnItemClick;

        public string selectedItem = null;
        /// <summary>
        /// Must be assigned before the dialog is created, since OnCreateDialog and the click
        /// handler use it directly.
        /// </summary>
        public ArrayAdapter adapter;

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(Context);

            // Get the layout inflater
            LayoutInflater inflater = Activity.LayoutInflater;

            // Inflate and set the layout for the dialog
            // Pass null as the parent view because its going in the dialog layout
            View view = inflater.Inflate(Resource.Layout.dialog_custom_list_layout, null, false);
            ListView listView = view.FindViewById<ListView>(Resource.Id.dialogListView);
            listView.Adapter = adapter;

            // When selectedItem is not in the adapter, GetPosition returns -1.
            if (selectedItem != null)
            {
                listView.SetSelection(adapter.GetPosition(selectedItem));
            }

            listView.ItemClick += List_ItemClick;

            builder.SetView(view);

            return builder.Create();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return base.OnCreateView(inflater, container, savedInstanceState);
        }

        void List_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            e.View.Selected = true;
            // The event fires before Dismiss; the cast requires the adapter to hold strings.
            OnItemClick?.Invoke((string)adapter.GetItem(e.Position), e.Position);
            Dismiss();
        }
    }
}
