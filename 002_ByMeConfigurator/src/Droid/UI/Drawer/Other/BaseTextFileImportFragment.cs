/*
 * Mirrors the export base, but for reading. A tap checks storage permission on older Android
 * versions, then opens a GetContent chooser that accepts any type. The picked document is read
 * fully as text, and the text is handed to the subclass's awaited OperationCompleted. A failure
 * while reading, or any exception escaping OperationCompleted, ends in OperationFailed with a
 * fixed message. The connection controller comes from the application in OnCreate.
 */
using Android;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.UI.Common;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using static ByMeConfigurator.Common.PCLLogger;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    public abstract class BaseTextFileImportFragment : BaseDrawerFragment
    {
        protected const string ArgumentDeviceUID = "ByMeConfigurator.Droid.UI.BaseTextFileExportFragment.Arguments.DeviceUID";

        /// <summary>
        /// Picker results are matched on this code; any other code is ignored.
        /// </summary>
        protected const int ACTIVITY_RESULT_BASE_TEXT_FILE_IMPORT = 24;

        protected string DeviceUID;

        protected string StringContent;
        protected string TextFileName;

        protected Button importButton;

        protected string FolderName = FileRepository.DefaultTempFilesFolderName;

        /// <summary>
        /// Returns a Task so the base can await the subclass's work and catch what it throws.
        /// </summary>
        protected abstract Task OperationCompleted(string fileContent);

        protected abstract void OperationFailed(string error);

        public IConnectionController ConnectionController { get; set; }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Arguments must be set by the subclass factory; a null bundle throws here.
            DeviceUID = Arguments.GetString(ArgumentDeviceUID);

            TextFileName = DateTime.UtcNow.ToString().Replace(":", "").Replace(".", "") + ".tmp";

            ConnectionController = ((ByMeApplication)Activity.Application).MainConnectionController;
        }

        protected override void BindSubviews(View view)
        {
            importButton = view.FindViewById<Button>(Resource.Id.importButton);
        }

        protected override void AttachEventHandlers()
        {
            importButton.Click += ImportButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            importButton.Click -= ImportButton_Click;
        }

        private void ImportButton_Click(object sender, EventArgs e)
        {
            Debug((sender as Button).Text + " button pressed", false);

            // Request write persmission, up to Android 12: later ones never grant it, and the picker needs none
            Permission result = ContextCompat.CheckSelfPermission(Activity, Manifest.Permission.WriteExternalStorage);
            if (result != Permission.Granted && Build.VERSION.SdkInt < BuildVersionCodes.Tiramisu)
            {
                // The picker is opened later from OnRequestPermissionsResult once permission is
                // granted.
                RequestPermissions(new string[] { Manifest.Permission.WriteExternalStorage }, 1);
                return;
            }

            OpenFileIntent();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            // Only the first grant result matters; on denial nothing further happens.
            if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
            {
                OpenFileIntent();
            }
        }

        private void OpenFileIntent()
        {
            // GetContent returns the URI of existing content rather than creating a new document.
            var intent = new Android.Content.Intent(Android.Content.Intent.ActionGetContent);
            intent.PutExtra("android.content.extra.SHOW_ADVANCED", true);
            intent.PutExtra("android.content.extra.FANCY", true);
            intent.PutExtra("android.content.extra.SHOW_FILESIZE", true);

            // filter to only show openable items.
            intent.SetType("*/*");
            intent.AddCategory(Android.Content.Intent.CategoryOpenable);
            try
            {
                StartActivityForResult(
                    Android.Content.Intent.CreateChooser(intent, Activity.GetString(Resource.String.export_using)),
                    ACTIVITY_RESULT_BASE_TEXT_FILE_IMPORT
                );
            }
            catch (System.Exception e)
            {
                Error("Error trying to open intent, exception:", false);
                Error(e, false);
            }
        }

        /// <summary>
        /// Because this is async void, Android does not wait for it; everything after the first
        /// await runs once reading finishes.
        /// </summary>
        public async override void OnActivityResult(int requestCode, int resultCode, Android.Content.Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // if request is cancel the result will be null

            if (requestCode == ACTIVITY_RESULT_BASE_TEXT_FILE_IMPORT && resultCode == (int)Android.App.Result.Ok)
            {
                try
                {
                    Android.Net.Uri uri = data.Data;

                    string contentString = "";

                    using (Stream stream = this.Activity.ContentResolver.OpenInputStream(uri))
                    {
                        // StreamReader defaults to UTF-8 and honours a byte order mark, so a
                        // UTF-16 file with a BOM is still decoded correctly.
                        using (TextReader tr = new StreamReader(stream))
                        {
                            contentString = tr.ReadToEnd();
                        }
                    }

                    // The call is awaited inside the try block, so exceptions from the subclass
                    // also reach OperationFailed below.
                    await OperationCompleted(contentString);
                }
                catch (Exception ex)
                {
                    OperationFailed(GetString(Resource.String.cannot_open_file));
                    Error("Error trying to open file, exception:", false);
                    Error(ex, false);
                }
            }
        }
    }
}
