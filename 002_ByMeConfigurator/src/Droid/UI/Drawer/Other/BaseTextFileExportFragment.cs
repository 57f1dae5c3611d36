/*
 * Lets a subclass save a string to a document the user picks. The subclass fills StringContent,
 * and may replace the timestamp-based TextFileName, before the user taps export. The tap checks
 * storage permission on older Android versions and then opens a CreateDocument chooser. The chosen
 * URI receives StringContent as UTF-8 bytes, followed by either OperationCompleted or
 * OperationFailed. The connection controller is taken from the application in OnCreate so
 * subclasses can use it later.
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
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.UI.Common;
using System;
using System.IO;
using System.Text;
using static ByMeConfigurator.Common.PCLLogger;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    public abstract class BaseTextFileExportFragment : BaseDrawerFragment, IConnectionInitiator
    {
        protected const string ArgumentDeviceUID = "ByMeConfigurator.Droid.UI.BaseTextFileExportFragment.Arguments.DeviceUID";

        /// <summary>
        /// Only picker results carrying this request code are handled in OnActivityResult; results
        /// with any other code are ignored.
        /// </summary>
        protected const int ACTIVITY_RESULT_BASE_TEXT_FILE_EXPORT = 2424;

        /// <summary>
        /// Must be set before the picker result arrives, because a null value makes GetBytes throw
        /// and the write ends in OperationFailed.
        /// </summary>
        protected string StringContent;
        protected string TextFileName;

        protected Button exportButton;

        protected string FolderName = FileRepository.DefaultTempFilesFolderName;

        private string DeviceUID;

        protected abstract void OperationCompleted();

        protected abstract void OperationFailed(string error);

        public IConnectionController ConnectionController { get; set; }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Arguments must have been set by the subclass's factory; if the bundle is null, this
            // line throws.
            DeviceUID = Arguments.GetString(ArgumentDeviceUID);

            // Default name from the current UTC time with ':', '.' and '/' removed so it is usable as a
            // file name; its exact form depends on the current culture.
            TextFileName = DateTime.UtcNow.ToString().Replace(":", "").Replace(".", "").Replace("/", "") + ".tmp";

            // This cast requires the running Application to be a ByMeApplication.
            ConnectionController = ((ByMeApplication)Activity.Application).MainConnectionController;
        }

        protected override void BindSubviews(View view)
        {
            exportButton = view.FindViewById<Button>(Resource.Id.exportButton);
        }

        protected override void AttachEventHandlers()
        {
            exportButton.Click += ExportButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            exportButton.Click -= ExportButton_Click;
        }

        private void ExportButton_Click(object sender, EventArgs e)
        {
            Debug((sender as Button).Text + " button pressed", false);

            // Request write persmission, up to Android 12: later ones never grant it, and the picker needs none
            Permission result = ContextCompat.CheckSelfPermission(Activity, Manifest.Permission.WriteExternalStorage);
            if (result != Permission.Granted && Build.VERSION.SdkInt < BuildVersionCodes.Tiramisu)
            {
                // The grant arrives later in OnRequestPermissionsResult, which opens the picker;
                // returning here keeps the picker from opening twice.
                RequestPermissions(new string[] { Manifest.Permission.WriteExternalStorage }, 1);
                return;
            }

            OpenFileIntent();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            // Only the first grant entry is checked; a denial or an empty result, as from a
            // dismissed dialog, leaves the screen unchanged.
            if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
            {
                OpenFileIntent();
            }
        }

        private void OpenFileIntent()
        {
            // CreateDocument asks the user for a new destination, and TextFileName is offered as
            // the suggested name.
            var intent = new Android.Content.Intent(Android.Content.Intent.ActionCreateDocument);
            intent.PutExtra("android.content.extra.SHOW_ADVANCED", true);
            intent.PutExtra("android.content.extra.FANCY", true);
            intent.PutExtra("android.content.extra.SHOW_FILESIZE", true);
            intent.PutExtra(Android.Content.Intent.ExtraTitle, TextFileName);

            // filter to only show openable items.
            intent.SetType("text/*");
            intent.AddCategory(Android.Content.Intent.CategoryOpenable);
            try
            {
                // If the chooser cannot be started, the failure is only logged and the user gets
                // no message.
                StartActivityForResult(
                    Android.Content.Intent.CreateChooser(intent, Activity.GetString(Resource.String.export_using)),
                    ACTIVITY_RESULT_BASE_TEXT_FILE_EXPORT
                );
            }
            catch (System.Exception e)
            {
                Error("Error trying to open intent, exception:", false);
                Error(e, false);
            }
        }

        public override void OnActivityResult(int requestCode, int resultCode, Android.Content.Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // if request is cancel the result will be null

            if (requestCode == ACTIVITY_RESULT_BASE_TEXT_FILE_EXPORT && resultCode == (int)Android.App.Result.Ok)
            {
                try
                {
                    // On an Ok result the picked URI is in Data; a missing intent throws and is
                    // routed to OperationFailed.
                    Android.Net.Uri uri = data.Data;

                    using (Stream stream = this.Activity.ContentResolver.OpenOutputStream(uri))
                    {
                        // For example, "é" becomes two bytes, so the file is plain UTF-8.
                        byte[] textAsBytes = Encoding.UTF8.GetBytes(StringContent);

                        using (BinaryWriter binWriter = new BinaryWriter(stream, Encoding.UTF8))
                        {
                            // BinaryWriter.Write(byte[]) writes the raw bytes with no length
                            // prefix and no BOM; its encoding argument only affects string and
                            // char writes.
                            binWriter.Write(textAsBytes);
                        }
                    }

                    // This runs only after both writers are disposed, so the data has been flushed
                    // to the document.
                    OperationCompleted();
                }
                catch (Exception ex)
                {
                    // The user-facing text goes to the subclass, while the exception itself is
                    // only logged.
                    OperationFailed(GetString(Resource.String.cannot_open_file));
                    Error("Error trying to open file, exception:", false);
                    Error(ex, false);
                }
            }
        }
    }
}
