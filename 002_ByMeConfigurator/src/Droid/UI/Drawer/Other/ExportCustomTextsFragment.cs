/*
 * Fetches the gateway's custom texts when the screen appears and keeps them in StringContent for
 * the base's export flow. The bottom area becomes visible only once the texts arrive, and the
 * progress bar hides either way. The save picker suggests localized_strings.json. A finished write
 * sets Ok and closes the activity, while a failure shows the error in messageTV.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Service;
using System;
using System.Text;
using System.Threading.Tasks;
using static ByMeConfigurator.Common.PCLLogger;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    public class ExportCustomTextsFragment : BaseTextFileExportFragment
    {
        private LinearLayout bottomLL;
        private FrameLayout topFL;
        private ProgressBar progressBar;
        private TextView messageTV;

        public static ExportCustomTextsFragment NewInstance(string deviceUID)
        {
            var export = new ExportCustomTextsFragment
            {
                Arguments = new Bundle()
            };

            export.Arguments.PutString(ExportCustomTextsFragment.ArgumentDeviceUID, deviceUID);

            return export;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // The base creates the view; these lookups must come after it so the ids resolve.
            View view = base.OnCreateView(inflater, container, savedInstanceState);

            this.bottomLL = view.FindViewById<LinearLayout>(Resource.Id.bottomLL);
            this.topFL = view.FindViewById<FrameLayout>(Resource.Id.topFL);
            this.progressBar = view.FindViewById<ProgressBar>(Resource.Id.progressBar);
            this.messageTV = view.FindViewById<TextView>(Resource.Id.messageTV);

            return view;
        }

        public async override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            // Runs after the base OnCreate, so this name replaces the timestamp default.
            TextFileName = "localized_strings.json";

            await LoadCustomTexts();
        }

        private async Task LoadCustomTexts()
        {
            try
            {
                // The connection is looked up with the controller's connected device UID, not the
                // DeviceUID argument.
                StringContent = await GatewayDataService.Instance(ByMeApplication.GetInstance(Activity)).GetCustomTexts(ConnectionController.GetConnectionOrDefault(ConnectionController.ConnectedDeviceUID), false);

                messageTV.Text = Activity.GetString(Resource.String.export_custom_texts_desc);
                // On failure the catch skips this line, so the bottom area keeps its layout
                // visibility.
                bottomLL.Visibility = ViewStates.Visible;
            }
            catch (Exception ex)
            {
                // The text returned by LogException is shown in place of the description.
                messageTV.Text = LogException("Get Custom Texts Exception", ex);
            }
            finally
            {
                // Runs in the finally block, so the progress bar hides on success and on failure
                // alike.
                progressBar.Visibility = ViewStates.Gone;
            }
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_export_export_custom_texts;
        }

        protected override string GetTitle()
        {
            return Activity.GetString(Resource.String.export_custom_texts);
        }

        protected override void OperationCompleted()
        {
            Activity.SetResult(Android.App.Result.Ok);
            Activity.Finish();
        }

        protected override void OperationFailed(string error)
        {
            // The error text replaces the description, and the activity stays open.
            messageTV.Text = error;
        }
    }
}
