/*
 * Handles WebView download requests by fetching the file to a temporary location and letting the
 * user choose where to save it through the system document picker. Below Android 13 without
 * storage permission, the request is held as pending while the permission is asked for, and
 * OnRequestPermissionsResult resumes or drops it. The hosting activity has to forward its
 * permission results and OnSaveInstanceState calls here and pass its saved bundle to the
 * constructor. That way a pending request survives activity recreation as JSON under
 * RestorePendingDownloadRequest.
 */
using System;
using System.Text;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Webkit;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.UI;
using ByMeConfigurator.Droid.UI.Common;
using Newtonsoft.Json;

namespace ByMeConfigurator.Droid.WebappSupport
{
    public class ByMeDownloadListener : Java.Lang.Object, IDownloadListener, IDialogInterfaceOnCancelListener
    {
        const string RestorePendingDownloadRequest = "pendingDownloadRequest";

        /// <summary>
        /// Identifies this class's own permission request, so OnRequestPermissionsResult ignores
        /// results that belong to other requests.
        /// </summary>
        const int RequestCodeWriteExternalStoragePermission = 32;

        Activity activity;
        /// <summary>
        /// Set only while a permission request is outstanding; null means there is nothing to
        /// resume.
        /// </summary>
        PendingDownloadRequest pendingDownloadRequest;

        internal ByMeDownloadListener(Activity activity, Bundle savedInstanceState)
        {
            this.activity = activity;

            if (savedInstanceState != null && savedInstanceState.ContainsKey(RestorePendingDownloadRequest))
            {
                var serializedRequest = savedInstanceState.GetString(RestorePendingDownloadRequest);
                // Restores a request stored by OnSaveInstanceState before the activity was
                // recreated, so a grant that arrives afterwards still finds it.
                pendingDownloadRequest = JsonConvert.DeserializeObject<PendingDownloadRequest>(serializedRequest);
            }
        }

        public void OnSaveInstanceState(Bundle outState)
        {
            if (pendingDownloadRequest != null)
            {
                var serialized = JsonConvert.SerializeObject(pendingDownloadRequest);
                outState.PutString(RestorePendingDownloadRequest, serialized);
            }
        }

        public void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength)
        {
            // With permission already granted, or from Android 13 on (which never grants it, and the
            // picker needs none), the download starts immediately and nothing is stored as pending.
            if (ContextCompat.CheckSelfPermission(activity, Manifest.Permission.WriteExternalStorage) == Permission.Granted || Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
            {
                StartDownload(url, contentDisposition, mimetype);
            }
            else
            {
                pendingDownloadRequest = new PendingDownloadRequest
                {
                    Url = url,
                    ContentDisposition = contentDisposition,
                    MimeType = mimetype
                };

                RequestWriteExternalStoragePermission();
            }
        }

        private void RequestWriteExternalStoragePermission()
        {
            ActivityCompat.RequestPermissions(
            activity,
            new string[] { Manifest.Permission.WriteExternalStorage },
            RequestCodeWriteExternalStoragePermission);
        }

        /// <summary>
        /// Runs fire-and-forget: callers regain control at the first await, and the outer catch
        /// logs failures because an exception escaping an async void method is rethrown on the UI
        /// thread.
        /// </summary>
        private async void StartDownload(string url, string contentDisposition, string mimetype)
        {
            // Generate a temp filename
            string filename = "MelvetoDevice_" + DateTime.Now.ToString("yyyyMMddHHmmss");

            // Use as name of the file the connected device UID + timestamp
            try
            {
                var controller = activity as IConnectionController;
                // If the activity is not an IConnectionController, controller is null and the
                // NullReferenceException is swallowed, keeping the fallback name. A null UID
                // instead gives a name starting with an underscore. With UID GW1 the name becomes
                // GW1_ followed by 14 timestamp digits.
                filename = controller.ConnectedDeviceUID + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
            }
            catch { }

            try
            {
                await FileRepository.Instance.DeleteTempFilesAsync();

                // Uses the current token of the connected device's connection, or an empty string
                // when there is no controller, no connection or no token.
                var token = (activity as IConnectionController)?.GetConnectionOrDefault((activity as IConnectionController)?.ConnectedDeviceUID)?.CurrentToken ?? string.Empty;
                var service = GatewayDataService.Instance(ByMeApplication.GetInstance(activity));

                // A refused download is already logged: no picker for a file that was never written.
                if (await service.DownloadToFile(url, token,
                    MainActivity.TempDeviceLogFilename) == null)
                {
                    return;
                }

                Intent intentDownloaded = new Intent(Intent.ActionCreateDocument);
                intentDownloaded.PutExtra("android.content.extra.SHOW_ADVANCED", true);
                intentDownloaded.PutExtra("android.content.extra.FANCY", true);
                intentDownloaded.PutExtra("android.content.extra.SHOW_FILESIZE", true);

                intentDownloaded.PutExtra(Intent.ExtraTitle, filename + ".txt");
                intentDownloaded.SetType("text/*");
                intentDownloaded.AddCategory(Intent.CategoryOpenable);

                try
                {
                    Intent sendIntent = Intent.CreateChooser(intentDownloaded, activity.GetString(Resource.String.menu_exportlogstofile));

                    //Request a file creation for the user to accept
                    activity.StartActivityForResult(sendIntent, MainActivity.Request_Code_Export_Logs);
                }
                catch (Exception ex)
                {
                    PCLLogger.Error( "Error trying to open intent, exception:");
                    PCLLogger.Error( ex);
                }
            }
            catch(Exception e)
            {
                PCLLogger.Error(e);
            }
        }

        private void OnPermissionDenied()
        {
            pendingDownloadRequest = null;
        }

        public void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            if (requestCode == RequestCodeWriteExternalStoragePermission)
            {
                // Only grantResults[0] is read because this class asks for a single permission. An
                // empty permissions array means the request was interrupted and counts as a
                // denial.
                if (permissions.Length == 0)
                {
                    OnPermissionDenied();
                    return;
                }

                // On refusal the pending request is kept while the explanation dialog is shown.
                // Its OK button asks again, so a later grant still resumes the download, while
                // Cancel or Back clear it through OnPermissionDenied.
                if (grantResults[0] == Permission.Granted)
                {
                    if (pendingDownloadRequest != null)
                    {
                        // The request's fields are passed as arguments before it is cleared, so
                        // clearing it right away does not affect the download already started.
                        StartDownload(pendingDownloadRequest.Url, pendingDownloadRequest.ContentDisposition, pendingDownloadRequest.MimeType);
                        pendingDownloadRequest = null;
                    }
                }
                else
                {
                    // We should explain the user why we really need the WriteExternalStorage permission to export the device logs
                    string dialogMessage = activity.GetString(ByMeConfigurator.Droid.Resource.String.permission_writeexternalstorage_explanation_text);

                    // If the permission has been denied shouldShowRequestPermissionRationale is true, otherwise it's false
                    if (ActivityCompat.ShouldShowRequestPermissionRationale(activity, permissions[0]))
                    {
                        // System popup can only be shown once, so we have to show our own custom dialog explaining again the reason of the permission
                        new Android.App.AlertDialog.Builder(activity)
                            .SetMessage(dialogMessage)
                            .SetPositiveButton(Android.Resource.String.Ok, (s, evt)
                                   => RequestWriteExternalStoragePermission())
                            .SetNegativeButton(ByMeConfigurator.Droid.Resource.String.win_cancel_button_text, (s, evt) => OnPermissionDenied())
                            .SetOnCancelListener(this)      // Cancel button can be pressed also by the "back" physical button
                            .Show();
                    }
                    else
                    {
                        // The user has set to never ask again the permission to the system
                        PCLLogger.Debug(activity.GetString(ByMeConfigurator.Droid.Resource.String.permission_writeexternalstorage_never_show_again_text));
                        OnPermissionDenied();
                    }
                }
            }
        }

        /// <summary>
        /// Holds the WebView download arguments between the permission request and its result; it
        /// is serialised with Json.NET into the saved-state bundle.
        /// </summary>
        private class PendingDownloadRequest
        {
            public string Url { get; set; }
            public string ContentDisposition { get; set; }
            public string MimeType { get; set; }
        }

        /// <summary>
        /// Cancelling the explanation dialog, for example with Back, counts as declining the
        /// permission.
        /// </summary>
        public void OnCancel(IDialogInterface dialog)
        {
            OnPermissionDenied();
        }
    }
}
