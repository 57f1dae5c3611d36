/*
 * Imports an Etpro backup file chosen by the user into a connected gateway. Binding the views
 * starts a gateway connection behind a progress overlay and shows an error overlay if it fails.
 * The confirm button opens the system file chooser, and the chooser result launches a confirmation
 * screen. A positive confirmation reads the whole file into memory, sends it with its name, the
 * auth token and the UI language through the gateway data service, reports the result to the
 * connection controller, and finishes the activity. Request codes route each OnActivityResult call
 * to its step.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.WebappSupport;
using ByMeConfigurator.Droid.Model;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.UI.Drawer.Other;
using System;
using System.IO;
using System.Threading.Tasks;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    public class ImportBackupEtproFragment : BasePersistentGatewayConnectFragment
    {
        /// <summary>
        /// Request codes tell the chooser and confirmation results apart in OnActivityResult, so
        /// they must stay distinct.
        /// </summary>
        private const int Request_Code_Input_File_Chooser = 224;
        private const int Request_Code_Confirm_Apply_Backup_From_File = 240;
        private const int Request_Code_Backup_Completed = 204;

        private Button confirmButton;

        private Button closeOverlayButton;
        private LinearLayout progressView;
        private LinearLayout errorOverlay;
        /// <summary>
        /// Set while the chooser is open so that repeated taps do not launch several choosers. It
        /// is cleared by OnActivityResult, or when launching the chooser fails.
        /// </summary>
        private bool fileChooserJustVisible;

        /// <summary>
        /// The URI and display name are kept from the chooser result until the confirmation result
        /// arrives, because the confirmation callback carries no file data.
        /// </summary>
        private Android.Net.Uri inputFileUri;
        private String selectedFileName = "";

        public static ImportBackupEtproFragment NewInstance(string deviceUID)
        {
            var fragment = new ImportBackupEtproFragment();
            var args = new Bundle();
            args.PutString(ArgumentDeviceUID, deviceUID);
            fragment.Arguments = args;
            return fragment;
        }

        protected override int GetLayoutResourceId() => Resource.Layout.fragment_import_etpro_backup;

        protected override string GetTitle()
        {
            return Activity.GetString(Resource.String.fragment_import_etpro_backup_title);
        }

        protected override BaseByMeGateway RetrieveDevice(string deviceUID)
        {
            // The gateway is looked up in the application's repository for the current user.
            IRepositorySource source = (ByMeApplication)Context.ApplicationContext;
            return source.GatewayRepository.GetGateway(AuthenticationManager.User, deviceUID);
        }

        protected override void AttachEventHandlers()
        {
            confirmButton.Click += ImportBackup_Click;
            closeOverlayButton.Click += CloseOverlayButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            confirmButton.Click -= ImportBackup_Click;
            closeOverlayButton.Click -= CloseOverlayButton_Click;
        }

        protected override void BindSubviews(View view)
        {
            base.BindSubviews(view);
            progressView = view.FindViewById<LinearLayout>(Resource.Id.overlay);
            errorOverlay = view.FindViewById<LinearLayout>(Resource.Id.error_overlay);
            closeOverlayButton = view.FindViewById<Button>(Resource.Id.close_overlay_button);

            confirmButton = view.FindViewById<Button>(Resource.Id.confirmButton);
            // The status text is set before the overlay is shown so that the overlay reads as
            // connecting.
            statusTextView.Text = Activity.GetString(Resource.String.import_etpro_backup_connecting).ToUpperInvariant();

            progressView.Visibility = ViewStates.Visible;
            var device = RetrieveDevice(Device.DeviceUID);
            // The continuation runs on the captured UI context, so views can be touched directly.
            // A faulted ConnectAsync makes r.Result throw inside the continuation.
            ConnectAsync().ContinueWith(r =>
            {
                if (r.Result.success == true)
                {
                    progressView.Visibility = ViewStates.Invisible;
                }
                else
                {
                    // On failure the progress overlay stays visible beneath the error overlay.
                    errorOverlay.Post(() =>
                    {
                        errorOverlay.Visibility = ViewStates.Visible;
                    });
                }

            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ImportBackup_Click(object sender, EventArgs e)
        {
            if (fileChooserJustVisible) return;
            fileChooserJustVisible = true;

            // Requests openable content with any application MIME type. The openable category
            // limits results to items that can be read as a stream, which ImportFile needs.
            var intent = new Intent(Intent.ActionGetContent);
            intent.PutExtra("android.content.extra.SHOW_ADVANCED", true);
            intent.PutExtra("android.content.extra.FANCY", true);
            intent.PutExtra("android.content.extra.SHOW_FILESIZE", true);
            intent.SetType("application/*");
            intent.AddCategory(Intent.CategoryOpenable);

            try
            {
                this.StartActivityForResult(Intent.CreateChooser(intent, Activity.GetString(Resource.String.select_backup_file_from_etpro)),
                    Request_Code_Input_File_Chooser);
            }
            catch (System.Exception ex)
            {
                PCLLogger.Error("Error trying to open intent, exception:");
                PCLLogger.Error(ex);
                fileChooserJustVisible = false;
            }
        }

        public override async void OnActivityResult(int requestCode, int resultCode, Android.Content.Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Cleared for every result, including cancellations, so the confirm button is usable
            // again.
            fileChooserJustVisible = false;

            // Cancelling either the chooser or the confirmation ends the flow with nothing
            // imported.
            if (resultCode == (int)Result.Canceled)
            {
                // Activiy was cancelled without any valid result to deliver
                return;
            }

            progressView.Visibility = ViewStates.Visible;
            try
            {
                // Any non-cancelled chooser result is taken as carrying the picked file in
                // data.Data. Its display name then becomes the confirmation text.
                if (requestCode == Request_Code_Input_File_Chooser)
                {
                    inputFileUri = data.Data;
                    selectedFileName = Utils.GetFileName(Activity, inputFileUri);
                    Intent intent = new Intent(this.Activity, typeof(ConfirmActivity));
                    intent.PutExtra(ConfirmActivity.ExtraTitle, Activity.GetString(Resource.String.view_action_show_backups_import));
                    intent.PutExtra(ConfirmActivity.ExtraText, selectedFileName);
                    this.StartActivityForResult(intent, Request_Code_Confirm_Apply_Backup_From_File);
                }
                else if (resultCode == (int)Result.Ok && requestCode == Request_Code_Confirm_Apply_Backup_From_File)
                {
                    // Only an Ok result from the confirmation screen starts the upload.
                    await ImportFile();
                }
            }
            catch (Exception ex)
            {
                var errorMsg = LogException("Backup Etpro Import Exception", ex);
                this.ShowMessageActivity(this.GetString(Resource.String.error).ToUpperInvariant(), errorMsg);
            }
            finally
            {
                // Hides the overlay as soon as the confirmation screen is launched, and again
                // after ImportFile returns or fails.
                progressView.Visibility = ViewStates.Invisible;
            }
        }

        /// <summary>
        /// Success finishes the activity. So does a cancelled task, which is logged as a closed
        /// connection, and so does an EtproImportException, whose response is still reported. Any
        /// other error is logged and shown while the fragment stays open.
        /// </summary>
        private async Task ImportFile()
        {
            statusTextView.Text = Activity.GetString(Resource.String.import_backup_status_etpro).ToUpperInvariant();
            progressView.Visibility = ViewStates.Visible;
            // The error overlay's close button is hidden while the upload runs.
            closeOverlayButton.Visibility = ViewStates.Gone;
            try
            {
                using (var stream = Activity.ContentResolver.OpenInputStream(inputFileUri))
                {
                    using (var buffer = new MemoryStream())
                    {
                        // The entire file is buffered in memory before upload, so memory use grows
                        // with the file size.
                        await stream.CopyToAsync(buffer);
                        await buffer.FlushAsync();
                        var filedata = buffer.ToArray();
                        var device = RetrieveDevice(Device.DeviceUID);
                        // The language code of the current resource configuration is sent along
                        // with the file name, the bytes and the auth token.
                        var flowResult = await GatewayDataService.Instance(ByMeApplication.GetInstance(Activity)).ImportEtproBackup(RootApiAddress, selectedFileName, filedata, AuthToken, this.Resources.Configuration.Locale.Language);
                        ((IByMeJavascriptInterfaceImplementor)ConnectionController).ReportEtproImportStatus(flowResult);
                        
                        Activity.Finish();
                    }
                }

            }
            catch (TaskCanceledException)
            {
                // A cancelled task is treated as the gateway dropping the connection before
                // replying, and the activity still closes.
                PCLLogger.Info("Connection forcibly closed before receiving import backup response");
                Activity.Finish();
            }
            catch (EtproImportException exception)
            {
                ((IByMeJavascriptInterfaceImplementor)ConnectionController).ReportEtproImportStatus(exception.Response);
                Activity.Finish();
            }
            catch (Exception e)
            {
                var errorMsg = LogException("Error Importing backup", e);
                this.ShowMessageActivity(GetString(Resource.String.error).ToUpperInvariant(), errorMsg);
            }
            finally
            {
                progressView.Visibility = ViewStates.Gone;
            }
        }

        private void CloseOverlayButton_Click(object sender, EventArgs e)
        {
            // Posting queues the visibility change on the view's UI thread.
            errorOverlay.Post(() =>
            {
                errorOverlay.Visibility = ViewStates.Gone;
            });
        }
    }
}
