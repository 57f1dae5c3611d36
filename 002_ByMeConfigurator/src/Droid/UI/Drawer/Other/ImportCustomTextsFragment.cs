/*
 * Takes the text of a user-picked file from the base import flow and sends it to the connected
 * gateway as custom texts. A progress bar shows during the upload. Success finishes the activity,
 * while a gateway error shows its logged message. A failure to read the file shows a fixed
 * invalid-file message.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common.Service;
using System;
using System.Text;
using System.Threading.Tasks;
using static ByMeConfigurator.Common.PCLLogger;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    public class ImportCustomTextsFragment : BaseTextFileImportFragment
    {
        private LinearLayout bottomLL;
        private FrameLayout topFL;
        private ProgressBar progressBar;
        private TextView messageTV;

        public static ImportCustomTextsFragment NewInstance(string deviceUID)
        {
            var import = new ImportCustomTextsFragment
            {
                Arguments = new Bundle(),
            };

            import.Arguments.PutString(ImportCustomTextsFragment.ArgumentDeviceUID, deviceUID);

            return import;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = base.OnCreateView(inflater, container, savedInstanceState);

            this.bottomLL = view.FindViewById<LinearLayout>(Resource.Id.bottomLL);
            this.topFL = view.FindViewById<FrameLayout>(Resource.Id.topFL);
            this.progressBar = view.FindViewById<ProgressBar>(Resource.Id.progressBar);
            this.messageTV = view.FindViewById<TextView>(Resource.Id.messageTV);

            return view;
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_export_import_custom_texts;
        }

        protected override string GetTitle()
        {
            return Activity.GetString(Resource.String.import_custom_texts);
        }

        protected override void OperationFailed(string error)
        {
            // Post runs the update on the view's UI thread; the text shown is fixed, whatever
            // error string is passed.
            messageTV.Post(() =>
            {
                messageTV.Text = Activity.GetString(Resource.String.invalid_import_file);
            });
        }

        protected override async Task OperationCompleted(string fileContent)
        {
            // The progress bar is touched only when the layout provided one.
            if (this.progressBar != null)
            {
                this.progressBar.Post(() =>
                {
                    this.progressBar.Visibility = ViewStates.Visible;
                });
            }

            try
            {
                // The file content is sent unchanged; no parsing happens here.
                await GatewayDataService.Instance(ByMeApplication.GetInstance(Activity)).SetCustomTexts(ConnectionController.GetConnectionOrDefault(ConnectionController.ConnectedDeviceUID), fileContent, false);

                Activity.Finish();
            }
            catch (Exception ex)
            {
                // Gateway errors are caught here, so the base's OperationFailed sees only
                // file-reading failures.
                messageTV.Text = LogException("Set Custom Texts Exception", ex);
            }
            finally
            {
                if (this.progressBar != null)
                {
                    this.progressBar.Post(() =>
                    {
                        this.progressBar.Visibility = ViewStates.Gone;
                    });
                }
            }
        }
    }
}
