/*
 * Restores a gateway, or clones a plant, from a backup. The backup is either stored locally under
 * the gateway's plant and model or a .gz file picked through the system chooser. Binding the views
 * connects to the gateway and then lists the stored backup names in descending order, and each
 * row's export event starts an import. Every path passes through a confirmation screen, and
 * OnActivityResult dispatches on request codes. A chooser result leads to confirmation, a
 * confirmed file runs ImportFile, and a confirmed stored backup is loaded and sent inline. The
 * clone argument hides the file button and switches the service calls from import to clone.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Net;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using Xamarin.Essentials;
using ByMeConfigurator.Common.WebappSupport;
using ByMeConfigurator.Droid.Model;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using ByMeConfigurator.Common;
using ByMeConfigurator.Droid.UI.Drawer.Other;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using LibIpConnector;
using LibIpConnector.Model;
using LibIpConnector.Model.Events;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.Model;
using Newtonsoft.Json;
using System.Linq;
using SharpCompress.Archives;
using SharpCompress.Readers;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    public class ImportBackupFragment : BasePersistentGatewayConnectFragment
    {
        protected ListView ListView { get; private set; }

        private LinearLayout progressView;
        private LinearLayout errorOverlay;
        private Button closeOverlayButton;
        private Button backupFromFileButton;
        private ImageButton closeButton;
        protected List<FileItem> Data { get; set; } = new List<FileItem>();

        /// <summary>
        /// The three request codes separate the chooser, stored-backup confirmation and file
        /// confirmation results in OnActivityResult, so they must stay distinct.
        /// </summary>
        private const int Request_Code_Input_File_Chooser = 224;
        private const int Request_Code_Confirm_Apply_Backup = 244;

        /// <summary>
        /// Key for the clone-mode flag. GetTitle, BindSubviews, OnActivityResult and ImportFile
        /// read it, and each treats a missing key as false.
        /// </summary>
        private const string ArgumentCloneFromBackup =
            "ByMeConfigurator.Droid.UI.ImportBackupFragment.Arguments.CloneFromBackup";

        private TextView txtNoBackups;
        private const int Request_Code_Confirm_Apply_Backup_From_File = 240;

        /// <summary>
        /// Full path of the stored backup picked from the list. It is kept until its confirmation
        /// result arrives and is then split back into folder and name for FileRepository.GetAsync.
        /// </summary>
        string filePath;
        /// <summary>
        /// Cleared when a list row starts an import. It is set again on cancellation or when the
        /// import ends, so a second tap meanwhile cannot open another confirmation.
        /// </summary>
        private bool canImportBackup = true;

        private Android.Net.Uri inputFileUri;
        /// <summary>
        /// Guards the file button the same way canImportBackup guards the list. OnActivityResult
        /// resets it on every result, and a failed launch resets it too.
        /// </summary>
        private bool fileChooserJustVisible;
        private String selectedFileName = "";

        public static ImportBackupFragment NewInstance(string deviceUID, bool cloneFromBackup = false)
        {
            var fragment = new ImportBackupFragment();
            var args = new Bundle();
            args.PutString(ArgumentDeviceUID, deviceUID);
            args.PutBoolean(ArgumentCloneFromBackup, cloneFromBackup);
            fragment.Arguments = args;
            return fragment;
        }

        protected override int GetLayoutResourceId() => Resource.Layout.fragment_import_backup;
        protected override string GetTitle()
        {
            var cloneFromBackup =
                Arguments.GetBoolean(ArgumentCloneFromBackup, false);
            if (cloneFromBackup)
            {
                return Activity.GetString(Resource.String.fragment_import_backup_cloneplant_title);
            }
            else
            {
                return Activity.GetString(Resource.String.fragment_import_backup_title);
            }
        }

        protected override BaseByMeGateway RetrieveDevice(string deviceUID)
        {
            // The gateway is looked up in the application's repository for the current user.
            IRepositorySource source = (ByMeApplication)Context.ApplicationContext;
            return source.GatewayRepository.GetGateway(AuthenticationManager.User, deviceUID);
        }

        protected override void AttachEventHandlers()
        {
            closeOverlayButton.Click += CloseOverlayButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            closeOverlayButton.Click -= CloseOverlayButton_Click;
        }

        protected override void BindSubviews(View view)
        {
            base.BindSubviews(view);

            ListView = view.FindViewById<ListView>(Android.Resource.Id.List);
            txtNoBackups = view.FindViewById<TextView>(Resource.Id.txtNoBackups);
            progressView = view.FindViewById<LinearLayout>(Resource.Id.overlay);
            errorOverlay = view.FindViewById<LinearLayout>(Resource.Id.error_overlay);
            closeOverlayButton = view.FindViewById<Button>(Resource.Id.close_overlay_button);
            backupFromFileButton = view.FindViewById<Button>(Resource.Id.backupFromFileButton);
            // The close button belongs to the host activity's layout, so it is looked up on
            // Activity rather than on the fragment view.
            closeButton = Activity.FindViewById<ImageButton>(Resource.Id.close_button);
            var cloneFromBackup =
                Arguments.GetBoolean(ArgumentCloneFromBackup, false);
            // In clone mode the file button is hidden, and the empty-list text is replaced with a
            // prompt to choose a backup.
            if (cloneFromBackup)
            {
                backupFromFileButton.Visibility = Android.Views.ViewStates.Gone;
                txtNoBackups.SetText(Resource.String.fragment_chose_backup_msg);
            }
            backupFromFileButton.Click += BackupFromFileButton_Click;

            // The continuation runs on the UI context. The backup list is loaded whether or not
            // the connection succeeded. The folder is the plant UID joined with the model name:
            // plant "P1" and model "M" give "P1/M".
            ConnectAsync().ContinueWith(async r =>
            {
                if(r.Result.success == true)
                {
                    progressView.Visibility = ViewStates.Invisible;
                }
                else
                {
                    errorOverlay.Post(() =>
                    {
                        errorOverlay.Visibility = ViewStates.Visible;
                    });
                }
                var device = RetrieveDevice(Device.DeviceUID);
                var backupFilenames = await FileRepository.Instance.GetBackupFilenamesAsync(System.IO.Path.Combine(device.PlantUID, device.DeviceModelName));

                ReloadData(backupFilenames .ToList());
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        

        private void ReloadData(List<string> filenames)
        {
            // An empty result shows the no-backups text and leaves any earlier adapter unchanged.
            txtNoBackups.Visibility = filenames.Count != 0 ? Android.Views.ViewStates.Gone : Android.Views.ViewStates.Visible;
            if (filenames.Count != 0)
            {
                // Negating the culture-aware comparison sorts names in descending order, so "b"
                // comes before "a".
                filenames.Sort((a, b) => { return -1 * String.Compare(a, b); });
                var device = RetrieveDevice(Device.DeviceUID);
                var fileList = new List<FileItem>();
                foreach (var filename in filenames)
                {
                    // Each row is tagged with the lower-cased model name, the same form that is
                    // sent to the gateway data service.
                    var file = new FileItem(filename)
                    {
                        Tag = device.DeviceModelName.ToLower()
                    };
                    fileList.Add(file);
                }

                ListView.Adapter = CreateListAdapter(fileList);
            }
        }

        private IListAdapter CreateListAdapter(IList<FileItem> objects)
        {
            // The adapter's export event carries the full backup path, and that event is what
            // starts a stored-backup import here.
            var adapter = new BackupFilesListAdapter(this.Context, objects);
            adapter.ExportButtonClick += Adapter_ExportButtonClick;
            return adapter;
        }

        private void Adapter_ExportButtonClick(object sender, string e)
        {
            if (!canImportBackup) return;
            canImportBackup = false;
            filePath = e;
            Intent intent = new Intent(this.Activity, typeof(ConfirmActivity));
            intent.PutExtra(ConfirmActivity.ExtraTitle, Activity.GetString(Resource.String.view_action_show_backups_import));
            // The confirmation shows only the file name, while the full path stays in filePath for
            // the later load.
            intent.PutExtra(ConfirmActivity.ExtraText, System.IO.Path.GetFileName(e));

            this.StartActivityForResult(intent, Request_Code_Confirm_Apply_Backup);
        }

        private void BackupFromFileButton_Click(object sender, EventArgs e)
        {
            if (fileChooserJustVisible) return;
            fileChooserJustVisible = true;

            var intent = new Intent(Intent.ActionGetContent);
            intent.PutExtra("android.content.extra.SHOW_ADVANCED", true);
            intent.PutExtra("android.content.extra.FANCY", true);
            intent.PutExtra("android.content.extra.SHOW_FILESIZE", true);
            intent.SetType("application/*");
            intent.AddCategory(Intent.CategoryOpenable);
      
            try
            {
                // A failure to open the chooser resets the guard so the button works again.
                StartActivityForResult(Intent.CreateChooser(intent, Activity.GetString(Resource.String.select_gz_file)), Request_Code_Input_File_Chooser);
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
            // Reset on every result, so the file button is usable after any outcome.
            fileChooserJustVisible = false;

            // A cancelled stored-backup confirmation must re-enable list taps. A cancelled chooser
            // or file confirmation needs only the reset above.
            if (resultCode == (int)Result.Canceled)
            {
                // Activiy was cancelled without any valid result to deliver
                if (requestCode == Request_Code_Confirm_Apply_Backup)
                {
                    canImportBackup = true;
                }
                return;
            }

            progressView.Visibility = ViewStates.Visible;
            try
            {
                if (requestCode == Request_Code_Input_File_Chooser)
                {
                    // The picked file's display name is kept for the confirmation text and for the
                    // .gz check in ImportFile.
                    inputFileUri = data.Data;
                    {
                        selectedFileName = Utils.GetFileName(Activity, inputFileUri);
                        Intent intent = new Intent(this.Activity, typeof(ConfirmActivity));
                        intent.PutExtra(ConfirmActivity.ExtraTitle, Activity.GetString(Resource.String.view_action_show_backups_import));
                        intent.PutExtra(ConfirmActivity.ExtraText, selectedFileName);
                        this.StartActivityForResult(intent, Request_Code_Confirm_Apply_Backup_From_File);
                    }
                }
                else if (resultCode == (int)Result.Ok && requestCode == Request_Code_Confirm_Apply_Backup_From_File)
                {
                    await ImportFile();
                }else if(resultCode == (int)Result.Ok && requestCode == Request_Code_Confirm_Apply_Backup)
                {
                    // The list, the overlay close button and the activity close button are
                    // disabled during the upload and restored in the inner finally.
                    ListView.Enabled = false;
                    progressView.Visibility = ViewStates.Visible;
                    closeOverlayButton.Visibility = ViewStates.Gone;
                    closeButton.Visibility = ViewStates.Gone;
                    try
                    {
                        var device = RetrieveDevice(Device.DeviceUID);
                        // The stored backup is loaded by splitting filePath back into folder and
                        // file name.
                        var backup = await FileRepository.Instance.GetAsync(System.IO.Path.GetDirectoryName(filePath), System.IO.Path.GetFileName(filePath), true);
                        // In clone mode (no file button) the stored backup is the clone's source.
                        var gatewayDataService = GatewayDataService.Instance(ByMeApplication.GetInstance(Activity));
                        // Both calls receive the lower-cased model name and the loaded backup, and
                        // the clone argument picks which one is awaited.
                        await (Arguments.GetBoolean(ArgumentCloneFromBackup, false) ? gatewayDataService.ClonePlantFromBackup(RootApiAddress, device.DeviceModelName.ToLower(), backup, AuthToken)
                            : gatewayDataService.ImportBackup(RootApiAddress, device.DeviceModelName.ToLower(), backup, AuthToken));
                        // A success message is shown and the activity finishes immediately after
                        // it.
                        this.ShowMessageActivity(this.GetString(Resource.String.action_status_finished).ToUpperInvariant(),
                            Activity.GetString(Resource.String.backup_import_success).ToUpperInvariant());

                        Activity.Finish();
                    }
                    catch (TaskCanceledException)
                    {
                        // A cancelled task counts as the gateway closing the connection before
                        // replying, and the activity still finishes.
                        PCLLogger.Info("Connection forcibly closed before receiving import backup response");
                        Activity.Finish();
                    }
                    catch (Exception e)
                    {
                        // Other errors are logged and shown, and the screen stays open so another
                        // backup can be tried.
                        var errorMsg = LogException("Error Importing backup", e);
                        this.ShowMessageActivity(this.GetString(Resource.String.error).ToUpperInvariant(), errorMsg);
                    }
                    finally
                    {
                        closeButton.Visibility = ViewStates.Visible;
                        ListView.Enabled = true;
                        progressView.Visibility = ViewStates.Gone;
                        // Re-enabled whatever the outcome, so the list can start another import.
                        canImportBackup = true;
                    }
                }
            }
            catch (Exception ex)
            {
                var errorMsg = LogException("Backup Import Exception", ex);
                this.ShowMessageActivity(this.GetString(Resource.String.error).ToUpperInvariant(), errorMsg);
            }
            finally
            {
                // Runs on every path, hiding the overlay even right after a confirmation screen is
                // launched.
                progressView.Visibility = ViewStates.Invisible;
            }
        }

        /// <summary>
        /// Refuses names not ending in .gz (case-insensitive), so "Backup.GZ" passes while
        /// "backup.zip" gets an error message and no upload. It then reads the whole stream into
        /// memory and sends it as a clone or an import depending on the argument flag. Success
        /// calls ConnectionCompleted(true) rather than showing a message and finishing as the
        /// stored-backup path does.
        /// </summary>
        private async Task ImportFile()
        {
            var cloneFromBackup = Arguments.GetBoolean(ArgumentCloneFromBackup, false);
            if (!selectedFileName.EndsWith(".gz", StringComparison.InvariantCultureIgnoreCase))
            {
                ShowMessageActivity(this.GetString(Resource.String.error).ToUpperInvariant(), Activity.GetString(Resource.String.error_import_gz_wrong_file));
                return;
            }
            statusTextView.Text = Activity.GetString(Resource.String.import_backup_status).ToUpperInvariant();
            ListView.Enabled = false;
            progressView.Visibility = ViewStates.Visible;
            closeOverlayButton.Visibility = ViewStates.Gone;
            closeButton.Visibility = ViewStates.Gone;
            try
            {
                using (var stream = Activity.ContentResolver.OpenInputStream(inputFileUri))
                {
                    using (var buffer = new MemoryStream())
                    {
                        // The whole file is buffered in memory before sending, so memory use grows
                        // with the file size.
                        await stream.CopyToAsync(buffer);
                        await buffer.FlushAsync();
                        var filedata = buffer.ToArray();
                        var device = RetrieveDevice(Device.DeviceUID);
                        if (cloneFromBackup)
                        {
                            await GatewayDataService.Instance(ByMeApplication.GetInstance(Activity)).ClonePlantFromBackup(RootApiAddress, device.DeviceModelName.ToLower(), filedata, AuthToken);
                        }
                        else
                        {
                            await GatewayDataService.Instance(ByMeApplication.GetInstance(Activity)).ImportBackup(RootApiAddress, device.DeviceModelName.ToLower(), filedata, AuthToken);
                        }
                        ConnectionCompleted(true);
                    }
                }

            }
            catch (TaskCanceledException)
            {
                // A cancelled task is logged as a dropped connection, and the activity is closed.
                PCLLogger.Info("Connection forcibly closed before receiving import backup response");
                Activity.Finish();
            }
            catch (Exception e)
            {
                var errorMsg = LogException("Error Importing backup", e);

                // In clone mode, an ApiException with the GW_INVALID_URI key gets its own message
                // and closes the activity. Every other error shows the logged message and leaves
                // the screen open.
                if (cloneFromBackup && e is ApiException apiException && apiException.ErrorKey == "GW_INVALID_URI")
                {
                    ShowErrorMessageActivity(this.GetString(Resource.String.error).ToUpperInvariant(),
                            this.GetString(Resource.String.info_message_gw_invalid_uri_error_message_key).ToUpperInvariant());
                    Activity.Finish();

                    return;
                }

                this.ShowMessageActivity(GetString(Resource.String.error).ToUpperInvariant(), errorMsg);
            }
            finally
            {
                // Runs even after the early return from the GW_INVALID_URI branch, so the controls
                // are always restored.
                closeButton.Visibility = ViewStates.Visible;
                ListView.Enabled = true;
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
