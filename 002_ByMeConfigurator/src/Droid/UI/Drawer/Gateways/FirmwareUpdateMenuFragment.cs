/*
 * Drives a gateway firmware or app update screen from file choice to upload. When the view is
 * bound, the fragment connects to the gateway, and for non-MTS gateways it asks the gateway for
 * its update status, which can redirect to a message screen or switch to an apply-pending mode.
 * Browsing opens a system file chooser; the picked file comes back through OnActivityResult, where
 * ImportFile reads its size and metadata, checks compatibility and stores its URI. Confirming then
 * uploads that file, or applies a pending update, under a partial wake lock. The size, URI and
 * status fields carry state between these steps.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using AuthenticationManager = ByMeConfigurator.Common.Service.AuthenticationManager;
using ByMeConfigurator.Droid.UI.Drawer.Other;
using LibIpConnector.Messages.Responses;
using Java.IO;
using Xamarin.Essentials;
using System.Text;
using Uri = Android.Net.Uri;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    /// <summary>
    /// Fragment for the update screen; the confirm and apply buttons share one handler that picks
    /// its path from the gateway class and the status fetched at bind time.
    /// </summary>
    public class FirmwareUpdateMenuFragment : BasePersistentGatewayConnectFragment
    {
        /// <summary>
        /// Bundle key for the flag that selects an MTS app (apk) update instead of an MTS firmware
        /// (zip) update.
        /// </summary>
        const string ArgumentIsAnMtsAppUpdate = "ByMeConfigurator.Droid.UI.BaseGatewayConnectFragment.Arguments.IsUpgrade";

        /// <summary>
        /// Request code passed to StartActivityForResult for the chooser; OnActivityResult only
        /// acts on results carrying this code.
        /// </summary>
        const int Request_Code_Firmware_Chooser = 224;

        Button confirmButton;

        Button cancelButton;
        Button browseButton;
        Button closeOverlayButton;
        Button applySoftwareUpdateButton;
        LinearLayout progressView;
        FrameLayout errorOverlay;

        TextView firmwareDescription;
        /// <summary>
        /// Set only after ImportFile succeeds and read by ConfirmButtonClick to reopen the chosen
        /// file, so a failed import leaves any earlier URI in place.
        /// </summary>
        Uri firmwareStreamUri;

        TextView textViewInstructions;

        bool isAnMtsAppUpdate;
        /// <summary>
        /// Kept so that the error path of ConfirmButtonClick can put the original instruction text
        /// back.
        /// </summary>
        string questionText;
        /// <summary>
        /// Filled by the status query in BindSubviews; when it is GW_SERVICES_UPDATE_PENDING on a
        /// non-MTS gateway, ConfirmButtonClick applies the pending update instead of uploading.
        /// </summary>
        FirmwareUpdateStatus softwareUpdateStatus;
        TextView errorMessageTV;

        /// <summary>
        /// Byte count sent with the upload: ImportFile sets it from the file descriptor's StatSize,
        /// and for MTS gateways the archive extraction in ConfirmButtonClick overwrites it.
        /// </summary>
        long size;

        /// <summary>
        /// Builds the fragment with the device UID and the update flag in its arguments, turns off
        /// the 30-second connection close and asks for the foreground service.
        /// </summary>
        public static FirmwareUpdateMenuFragment NewInstance(string deviceUID, bool isAnMtsAppUpdate)
        {
            var fragment = new FirmwareUpdateMenuFragment();

            var args = new Bundle();
            args.PutString(ArgumentDeviceUID, deviceUID);
            args.PutBoolean(ArgumentIsAnMtsAppUpdate, isAnMtsAppUpdate);

            fragment.Arguments = args;

            fragment.ShouldCloseConnectionAfter30Seconds = false;
            fragment.UseForegroundService = true;
            return fragment;
        }

        /// <summary>
        /// Reads the update flag, binds views, sets the instruction question, then connects; the
        /// continuation runs on the UI synchronization context so it can touch views directly.
        /// </summary>
        protected override void BindSubviews(View view)
        {
            base.BindSubviews(view);
            isAnMtsAppUpdate = Arguments.GetBoolean(ArgumentIsAnMtsAppUpdate);

            progressView = view.FindViewById<LinearLayout>(Resource.Id.progressView);
            errorOverlay = view.FindViewById<FrameLayout>(Resource.Id.overlayGlobalAlertError);
            closeOverlayButton = view.FindViewById<Button>(Resource.Id.overlayGlobalButton);
            firmwareDescription = view.FindViewById<TextView>(Resource.Id.firmwareDescription);
            textViewInstructions = view.FindViewById<TextView>(Resource.Id.textViewInstructions);
            confirmButton = view.FindViewById<Button>(Resource.Id.confirmButton);
            cancelButton = view.FindViewById<Button>(Resource.Id.btnCancel);
            browseButton = view.FindViewById<Button>(Resource.Id.browseFirmware);
            applySoftwareUpdateButton = view.FindViewById<Button>(Resource.Id.applyUpdate);

            statusTextView.Text = Activity.GetString(Resource.String.FirmwareUpdateMenu_FirmwareUpdateTitle).ToUpperInvariant();

            errorMessageTV = view.FindViewById<TextView>(Resource.Id.overlayGlobalAlertMessage);

            var device = RetrieveDevice(Device.DeviceUID);

            // Only an MTS firmware update (flag false) gets the mode question; an MTS app update
            // and every other gateway class get the apk question.
            if (device.DeviceClass == BaseByMeGateway.ModelClass.Mts)
            {
                if (!isAnMtsAppUpdate)
                {
                    questionText = Activity.GetString(Resource.String.firmware_modequestion).ToUpperInvariant();
                }
                else
                {
                    questionText = Activity.GetString(Resource.String.firmware_apkquestion).ToUpperInvariant();
                }
            }
            else
            {
                questionText = Activity.GetString(Resource.String.firmware_apkquestion).ToUpperInvariant();
            }
            textViewInstructions.Text = questionText;

            // The connect result is a pair: Item1 tells whether it succeeded and Item2 holds the
            // gateway response used to tell a permission denial from other failures.
            ConnectAsync()
               .ContinueWith(async (r) =>
               {
                   if (r.Result.Item1)
                   {
                       // MTS gateways skip the status query and just unlock browsing.
                       if (device.DeviceClass == BaseByMeGateway.ModelClass.Mts)
                       {
                           this.progressView.Visibility = ViewStates.Invisible;
                           this.errorOverlay.Visibility = ViewStates.Invisible;
                           this.browseButton.Enabled = true;
                       }
                       else
                       {
                           try
                           {
                               // VGIP models serve their API under a "/vgip" subpath of the root
                               // address.
                               var apiAddress = RootApiAddress;
                               if (Device.Model.Equals("VGIP"))
                               {
                                   apiAddress = RootApiAddress + "/vgip";
                               }

                               softwareUpdateStatus = await GatewayDataService.TryGetFirmwareStatus(apiAddress, device.DeviceModelName, this.AuthToken, ByMeApplication.GetInstance(this.Activity));
                               // An update that is already activating cannot be interrupted, so
                               // the fragment disconnects, shows the status message and finishes
                               // the activity.
                               if (softwareUpdateStatus == FirmwareUpdateStatus.GW_SERVICES_UPDATE_ACTIVATING)
                               {
                                   Disconnect();
                                   var intent = new Intent(Activity, typeof(MessageActivity));
                                   intent.PutExtra(MessageActivity.ExtraTitle, Activity.GetString(Resource.String.firmware_failtitle_1).ToUpperInvariant());
                                   // The message resource is looked up by name, so each status
                                   // value needs a string resource spelled exactly like its enum
                                   // name.
                                   var message = Activity.GetString(this.Resources.GetIdentifier(this.softwareUpdateStatus.ToString(), "string", Activity.PackageName)).ToUpperInvariant();
                                   intent.PutExtra(MessageActivity.ExtraText, message);

                                   StartActivity(intent);
                                   Activity.Finish();
                               }
                               else if (softwareUpdateStatus == FirmwareUpdateStatus.GW_SERVICES_UPDATE_PENDING)
                               {
                                   this.firmwareDescription.Visibility = ViewStates.Gone;
                                   this.confirmButton.Visibility = ViewStates.Gone;
                                   this.browseButton.Visibility = ViewStates.Gone;
                                   this.textViewInstructions.Text = Activity.GetString(Resource.String.FirmwareUpdateMenu_RequestConfirm).ToUpperInvariant();
                                   this.applySoftwareUpdateButton.Visibility = ViewStates.Visible;
                               }
                               else if (softwareUpdateStatus == FirmwareUpdateStatus.GW_SERVICES_UPDATE_DONE || softwareUpdateStatus == FirmwareUpdateStatus.GW_SERVICES_UPDATE_ERROR)
                               {
                                   await GatewayDataService.Instance(ByMeApplication.GetInstance(this.Activity)).ConfirmPendingFirmwareUpdate(apiAddress, device.DeviceModelName, this.AuthToken);
                                   var intent = new Intent(Activity, typeof(MessageActivity));
                                   intent.PutExtra(MessageActivity.ExtraTitle, Activity.GetString(Resource.String.MainMenu_FirmwareUpdateNotAvailable).ToUpperInvariant());
                                   var message = Activity.GetString(this.Resources.GetIdentifier(this.softwareUpdateStatus.ToString(), "string", Activity.PackageName)).ToUpperInvariant();
                                   intent.PutExtra(MessageActivity.ExtraText, message);

                                   StartActivity(intent);
                               }

                               this.progressView.Visibility = ViewStates.Invisible;
                               this.browseButton.Enabled = true;
                           }
                           catch (Exception)
                           {
                               this.errorOverlay.Visibility = ViewStates.Visible;
                           }
                       }
                   }
                   else
                   {
                       // A permission-denied response gets the device-unavailable text; a null
                       // response or any other error code gets the generic communications error.
                       if (r.Result.Item2 != null && r.Result.Item2.ErrorCode == BaseIpConnectorResponse.ReturnCodeErrorPermissionDenied)
                       {
                           errorMessageTV.Text = Context.GetString(Resource.String.Generic_Device_Unavailable);
                       }
                       else
                       {
                           errorMessageTV.Text = Context.GetString(Resource.String.Generic_Device_Communications_Error);
                       }
                       this.errorOverlay.Visibility = ViewStates.Visible;
                   }
               }, TaskScheduler.FromCurrentSynchronizationContext());

        }

        /// <summary>
        /// Handles the file chooser result: a cancelled result or another request code is ignored,
        /// otherwise the file is imported with the progress view shown.
        /// </summary>
        public override async void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (resultCode != (int)Result.Canceled)
            {
                if (requestCode == Request_Code_Firmware_Chooser)
                {
                    progressView.FindViewById<TextView>(Resource.Id.progressTextView).Text = Context.GetString(Resource.String.Generic_Updating_Firmware);
                    progressView.Visibility = ViewStates.Visible;

                    try
                    {
                        // If ImportFile throws, for example from the compatibility check, confirm
                        // is disabled, the description is cleared and the logged message is shown.
                        await ImportFile(data.Data);
                        this.confirmButton.Enabled = true;
                    }
                    catch (Exception ex)
                    {
                        this.confirmButton.Enabled = false;
                        this.firmwareDescription.Text = "";
                        string message = LogException("Import Firmware Exception", ex);
                        ShowMessageActivity(GetString(Resource.String.firmware_failtitle_1).ToUpperInvariant(), message);
                    }
                    finally
                    {
                        // The progress view is hidden on both success and failure.
                        progressView.Visibility = ViewStates.Invisible;
                    }
                }
            }
        }

        protected override int GetLayoutResourceId() => Resource.Layout.FragmentFirmwareUpdate;

        /// <summary>
        /// The MTS title follows the update flag; a null Device or any other class gets the
        /// software update title.
        /// </summary>
        protected override string GetTitle()
        {
            if (Device != null && Device.DeviceClass == BaseByMeGateway.ModelClass.Mts)
            {
                if (!isAnMtsAppUpdate)
                {
                    return Context.GetString(Resource.String.MainMenu_FirmwareUpdate);
                }
                else
                {
                    return Context.GetString(Resource.String.MainMenu_AppUpdate);
                }
            }
            return Context.GetString(Resource.String.MainMenu_SoftwareUpdate);
        }

        /// <summary>
        /// Looks the gateway up in the application's repository for the signed-in user.
        /// </summary>
        protected override BaseByMeGateway RetrieveDevice(string deviceUID)
        {
            IRepositorySource source = (ByMeApplication)Context.ApplicationContext;
            return source.GatewayRepository.GetGateway(AuthenticationManager.User, deviceUID);
        }

        /// <summary>
        /// The apply button shares the confirm handler; the path is chosen inside
        /// ConfirmButtonClick from the stored status.
        /// </summary>
        protected override void AttachEventHandlers()
        {
            this.confirmButton.Click += ConfirmButtonClick;
            this.cancelButton.Click += CancelButtonClick;
            this.browseButton.Click += BrowseButtonClick;
            this.closeOverlayButton.Click += CloseOverlayButton_Click;
            this.applySoftwareUpdateButton.Click += ConfirmButtonClick;

        }

        /// <summary>
        /// Removes exactly the handlers added in AttachEventHandlers, so attaching again does not
        /// stack duplicate handlers.
        /// </summary>
        protected override void DetachEventHandlers()
        {
            this.confirmButton.Click -= ConfirmButtonClick;
            this.cancelButton.Click -= CancelButtonClick;
            this.browseButton.Click -= BrowseButtonClick;
            this.closeOverlayButton.Click -= CloseOverlayButton_Click;
            this.applySoftwareUpdateButton.Click -= ConfirmButtonClick;
        }

        /// <summary>
        /// Cancel closes the gateway connection before finishing the activity.
        /// </summary>
        void CancelButtonClick(object sender, EventArgs e)
        {
            Disconnect();
            Activity.Finish();
        }

        /// <summary>
        /// Disables the controls, then either applies a pending update or uploads the imported
        /// file; errors restore the controls, and the finally block releases the stream, extraction
        /// cleanup and wake lock on every path.
        /// </summary>
        async void ConfirmButtonClick(object sender, EventArgs e)
        {
            this.confirmButton.Enabled = false;
            this.cancelButton.Enabled = false;
            this.browseButton.Enabled = false;
            progressView.FindViewById<TextView>(Resource.Id.progressTextView).Text = Context.GetString(Resource.String.Generic_Saving);
            progressView.Visibility = ViewStates.Visible;

            // Declared outside the try so the finally block can dispose the upload stream and run
            // the cleanup returned by archive extraction.
            Stream stream = null;
            Action cleanUpAction = null;

            PowerManager pm = (PowerManager)this.Activity.GetSystemService(Context.PowerService);
            // Partial wake lock that keeps the CPU running during the upload; it is acquired only
            // just before the upload starts.
            PowerManager.WakeLock wakeLock = pm.NewWakeLock(WakeLockFlags.Partial, "MyWakelockTag");
            try
            {
                BaseByMeGateway gw = RetrieveDevice(Device.DeviceUID);
                // Apply-pending path: only a non-MTS gateway whose status query returned
                // GW_SERVICES_UPDATE_PENDING takes it, and no file is read.
                if (Device.DeviceClass != BaseByMeGateway.ModelClass.Mts && this.softwareUpdateStatus == FirmwareUpdateStatus.GW_SERVICES_UPDATE_PENDING)
                {
                    var apiAddress = RootApiAddress;
                    if (Device.Model.Equals("VGIP"))
                    {
                        apiAddress = RootApiAddress + "/vgip";
                    }
                    await GatewayDataService.Instance(ByMeApplication.GetInstance(this.Activity)).ApplyPendingFirmwareUpdate(apiAddress, gw.DeviceModelName, this.AuthToken);
                }
                else
                {
                    string filename = string.Empty,
                           fileType = string.Empty;

                    var apiAddress = RootApiAddress;
                    // Reopens the file chosen in ImportFile through its stored URI.
                    var firmwareStream = Context.ContentResolver.OpenInputStream(firmwareStreamUri);
                    if (gw.DeviceClass == BaseByMeGateway.ModelClass.Mts)
                    {
                        // MTS uploads go to the same root address with its "443" text replaced by
                        // "8080".
                        apiAddress = RootApiAddress.Replace("443", "8080");

                        if (!isAnMtsAppUpdate)
                        {
                            fileType = "zip";
                            (filename, size, stream, cleanUpAction) = await FileRepository.Instance.ExtractFirmwareFromArchive(firmwareStream, "zip");
                        }
                        else
                        {
                            fileType = "apk";
                            (filename, size, stream, cleanUpAction) = await FileRepository.Instance.ExtractFirmwareFromArchive(firmwareStream, "apk");
                        }
                    }
                    else
                    {
                        // Non-MTS gateways get the chosen file as is, sent as a tar with the size
                        // measured in ImportFile.
                        fileType = "x-tar";
                        filename = GetFilenameFromUri(firmwareStreamUri);
                        stream = firmwareStream;
                    }
                    if (gw.Model.Equals("VGIP"))
                    {
                        apiAddress = RootApiAddress + "/vgip";
                    }
                    // The instruction text change is queued through Post on the view.
                    wakeLock.Acquire();
                    this.textViewInstructions.Post(() =>
                    {
                        textViewInstructions.Text = Context.GetString(Resource.String.Generic_Saving).ToUpperInvariant();
                    });
                    // Vg gateways go through UploadFirmwareAsync and all other classes through
                    // UploadFirmware; both take the same arguments and report progress to
                    // UpdateProgressLabel.
                    if (gw.DeviceClass == BaseByMeGateway.ModelClass.Vg)
                    {
                        await GatewayDataService.Instance(ByMeApplication.GetInstance(this.Activity)).UploadFirmwareAsync(apiAddress,
                                                                                                                 filename,
                                                                                                                 size,
                                                                                                                 gw.DeviceModelName,
                                                                                                                 stream,
                                                                                                                 this.AuthToken,
                                                                                                                 fileType,
                                                                                                                 this.isAnMtsAppUpdate,
                                                                                                                 trackingCallBack: (progress) => UpdateProgressLabel(progress));
                    }
                    else
                    {
                        await GatewayDataService.Instance(ByMeApplication.GetInstance(this.Activity)).UploadFirmware(apiAddress,
                                                                                                                 filename,
                                                                                                                 size,
                                                                                                                 gw.DeviceModelName,
                                                                                                                 stream,
                                                                                                                 this.AuthToken,
                                                                                                                 fileType,
                                                                                                                 this.isAnMtsAppUpdate,
                                                                                                                 trackingCallBack: (progress) => UpdateProgressLabel(progress));
                    }
                    // An MTS upload ends the session: the connection is closed and the screen
                    // switches to the success text, leaving only cancel enabled.
                    if (gw.DeviceClass == BaseByMeGateway.ModelClass.Mts)
                    {
                        this.Disconnect();
                        this.textViewInstructions.Post(() =>
                        {
                            firmwareDescription.Visibility = ViewStates.Gone;
                            textViewInstructions.Text = Context.GetString(Resource.String.firmware_successdescription_2).ToUpperInvariant();
                            browseButton.Visibility = ViewStates.Gone;
                            confirmButton.Visibility = ViewStates.Gone;
                            cancelButton.Enabled = true;
                            progressView.Visibility = ViewStates.Gone;
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                string message = LogException("Error updating firmware", ex);

                this.textViewInstructions?.Post(() =>
                {
                    ShowMessageActivity(GetString(Resource.String.firmware_failtitle_1).ToUpperInvariant(), message);

                    textViewInstructions.Text = questionText;
                    confirmButton.Enabled = true;
                    cancelButton.Enabled = true;
                    browseButton.Enabled = true;
                    progressView.Visibility = ViewStates.Gone;
                });
            }
            finally
            {
                stream?.Dispose();
                cleanUpAction?.Invoke();

                // The IsHeld check covers the paths that fail or return before Acquire was called.
                if (wakeLock != null && wakeLock.IsHeld)
                {
                    wakeLock.Release();
                }
            }
        }

        /// <summary>
        /// Queues a label update on the progress text view; up to 99.8 it shows the percentage to
        /// one decimal, e.g. 45.67 becomes "45.7 %", and above that the success text.
        /// </summary>
        void UpdateProgressLabel(double progress)
        {
            var progressTV = this.progressView.FindViewById<TextView>(Resource.Id.progressTextView);
            progressTV.Post(() =>
            {
                if (progress <= 99.8)
                {
                    progressTV.Text = Context.GetString(Resource.String.Generic_Saving) + "\n\n" + Context.GetString(Resource.String.Generic_Updating_Firmware) + " (" + String.Format("{0:0.#}", progress) + " %)";
                }
                else
                {
                    progressTV.Text = Context.GetString(Resource.String.Generic_Saving) + "\n\n" + Context.GetString(Resource.String.firmware_successfullytoast_1);
                }
            });
        }

        /// <summary>
        /// File URIs yield the last path segment; content URIs yield the DisplayName column of the
        /// first query row; anything else, including null, falls back to "DefaultFirmwareName.tar".
        /// </summary>
        string GetFilenameFromUri(Uri uri)
        {
            if (uri != null)
            {
                if ("file".Equals(uri.Scheme))
                {
                    var file = new Java.IO.File(uri.Path);
                    return file.Name;
                }

                if ("content".Equals(uri.Scheme))
                {
                    var cursor = Context.ContentResolver.Query(uri, null, null, null, null);
                    // The cursor is closed on both branches; a query with no rows falls through to
                    // the default name.
                    if (cursor != null && cursor.MoveToFirst())
                    {
                        int nameIndex = cursor.GetColumnIndex(MediaStore.MediaColumns.DisplayName);
                        var name = cursor.GetString(nameIndex);
                        cursor.Close();
                        return name;
                    }
                    cursor?.Close();
                }
            }

            return "DefaultFirmwareName.tar";
        }

        /// <summary>
        /// Opens a chooser for openable application files; the selection comes back to
        /// OnActivityResult with Request_Code_Firmware_Chooser.
        /// </summary>
        void BrowseButtonClick(object sender, EventArgs e)
        {
            var intent = new Intent("android.intent.action.GET_CONTENT");
            intent.PutExtra("android.content.extra.SHOW_ADVANCED", true);
            intent.PutExtra("android.content.extra.FANCY", true);
            intent.PutExtra("android.content.extra.SHOW_FILESIZE", true);

            intent.SetType("application/*");
            intent.AddCategory(Intent.CategoryOpenable);

            try
            {
                StartActivityForResult(Intent.CreateChooser(intent, Activity.GetString(Resource.String.FirmwareUpdateMenu_UpdateFailTitle)), Request_Code_Firmware_Chooser);
            }
            catch (Exception ex)
            {
                PCLLogger.Error("Error trying to open intent, exception:", false);
                PCLLogger.Error(ex, false);
            }
        }

        /// <summary>
        /// Reads the file size, extracts metadata, runs the compatibility check and fills the
        /// description; it throws on failure and leaves the error handling to OnActivityResult.
        /// </summary>
        async System.Threading.Tasks.Task ImportFile(Uri inputFileUri)
        {
            // The size comes from a descriptor opened separately, before the content stream is
            // read.
            using (var parcelFileDescriptor = Context.ContentResolver.OpenFileDescriptor(inputFileUri, "r"))
            {
                this.size = parcelFileDescriptor.StatSize;
            }

            using (Stream stream = Context.ContentResolver.OpenInputStream(inputFileUri))
            {
                var firmwareData = await FileRepository.Instance.ExtractFirmwareMetadata(stream);
                // The check gets the gateway and the update flag; its exception propagates out of
                // ImportFile before the URI is stored.
                firmwareData.RaiseIfIncompatible(RetrieveDevice(Device.DeviceUID) as ByMeGateway, isAnMtsAppUpdate);

                // The heading depends on the update kind: MTS firmware gets the firmware heading,
                // and MTS apps and all other gateways get the app heading.
                var firmwareInfoTitle = (Device.DeviceClass == BaseByMeGateway.ModelClass.Mts && !isAnMtsAppUpdate) ? Context.GetString(Resource.String.Configurator_FirmwareUpdateInfoFitmware).ToUpper() : Context.GetString(Resource.String.MainMenu_AppFirmwareUpdateInfo).ToUpper();
                // The version label is the firmware number for MTS firmware, the app version for
                // MTS apps and the cloud version for other gateways.
                var appVersionNumberTitle = Device.DeviceClass == BaseByMeGateway.ModelClass.Mts ? !isAnMtsAppUpdate ? Context.GetString(Resource.String.Configurator_FirmwareUpdateInfoNumber).ToUpper() : Context.GetString(Resource.String.MainMenu_AboutAppVersion).ToUpper() : Context.GetString(Resource.String.Configurator_CloudUpdateInfoVersion).ToUpper();

                var firmwareInfoMessage = new StringBuilder();

                firmwareInfoMessage.AppendLine(firmwareInfoTitle);
                firmwareInfoMessage.AppendLine(GetString(Resource.String.Generic_Model).ToUpper() + ": " + firmwareData.Model);
                firmwareInfoMessage.AppendLine(appVersionNumberTitle + ": " + firmwareData.Version);
                this.firmwareDescription.Text = firmwareInfoMessage.ToString();
                // Confirm stays disabled unless an auth token is present.
                this.confirmButton.Enabled = !string.IsNullOrEmpty(AuthToken);

                this.firmwareStreamUri = inputFileUri;
            }
        }

        /// <summary>
        /// Closing the error overlay ends the session the same way cancel does.
        /// </summary>
        void CloseOverlayButton_Click(object sender, EventArgs e)
        {
            Disconnect();
            Activity.Finish();
        }
    }
}
