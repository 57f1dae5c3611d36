/*
 * Developer screen that lists log files, toggles debug-level logging, and deletes or exports
 * single logs. The list comes from PCLLogger, sorted newest name first, and is rebuilt after each
 * deletion. An export runs in steps that share selectedLogFilename: the adapter's export click
 * stores the name, permission is requested if needed, OpenFileIntent opens a CreateDocument
 * chooser, and the picker result calls ExportFile. ExportFile reads the log through PCLLogger and
 * writes it to the picked URI. Errors are logged, and a failed write also shows a toast.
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
using ByMeConfigurator.Droid.Model;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xamarin.Essentials;
using static ByMeConfigurator.Common.PCLLogger;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    public class DeveloperOptionsFragment : BaseDrawerListFragment<FileItem>, ActivityCompat.IOnRequestPermissionsResultCallback
    {
        /// <summary>
        /// Picker results are matched on this code in OnActivityResult.
        /// </summary>
        private const int Request_Code_Output_File_Chooser = 2424;

        private CheckBox debugLogLevelCB;
        /// <summary>
        /// Set when an export button is clicked and read both when the picker opens and when its
        /// result arrives, so a second click in between changes which log gets written.
        /// </summary>
        private string selectedLogFilename;

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_developer_options;
        }

        protected override string GetTitle()
        {
            return Activity.GetString(Resource.String.developer_options);
        }

        public static DeveloperOptionsFragment NewInstance()
        {
            var fragment = new DeveloperOptionsFragment { };

            return fragment;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
        }

        protected override void BindSubviews(View view)
        {
            base.BindSubviews(view);

            debugLogLevelCB = view.FindViewById<CheckBox>(Resource.Id.debugLogLevel);

            // ReloadData is async void: the checkbox is set at once, and the list fills in after
            // the file names load.
            ReloadData();
        }

        public override void OnStart()
        {
            base.OnStart();
        }

        private async void ReloadData()
        {
            ByMeApplication app = (ByMeApplication)Context.ApplicationContext;

            // Checked only when the minimum level is exactly Debug.
            debugLogLevelCB.Checked = PCLLogger.MinLogLevel == PCLLogger.LogLevel.Debug;

            List<string> logFileNames = await PCLLogger.GetLogFileNames();

            // Negating the comparison sorts in descending order, so "a", "c", "b" becomes "c",
            // "b", "a"; string.Compare is culture-sensitive.
            logFileNames.Sort((a, b) => -1 * string.Compare(a, b));

            var fileItems = new List<FileItem>();

            foreach (var logFile in logFileNames)
            {
                fileItems.Add(new FileItem(logFile));
            }

            // A new adapter is built on each reload, and its button events are subscribed in
            // CreateListAdapter.
            ListView.Adapter = CreateListAdapter(fileItems);
        }

        protected override IListAdapter CreateListAdapter(IList<FileItem> objects)
        {
            var adapter = new DeveloperOptionsListAdapter(Context, objects);
            adapter.DeleteButtonClick += Adapter_DeleteButtonClick;
            adapter.ExportButtonClick += Adapter_ExportButtonClick;

            return adapter;
        }

        private async void Adapter_DeleteButtonClick(object sender, string logFileName)
        {
            // Removal is awaited before reloading, so the rebuilt list no longer shows the deleted
            // file.
            await PCLLogger.RemoveLogFile(logFileName);

            ReloadData();
        }

        /// <summary>
        /// Tapping a row opens nothing; actions come only from the row buttons.
        /// </summary>
        protected override void OpenItemAtIndex(int position)
        {
        }

        protected override void AttachEventHandlers()
        {
            if (debugLogLevelCB != null)
                debugLogLevelCB.CheckedChange += DebugLogLevelCB_CheckedChange;
        }

        protected override void DetachEventHandlers()
        {
            if (debugLogLevelCB != null)
                debugLogLevelCB.CheckedChange -= DebugLogLevelCB_CheckedChange;
        }

        private void DebugLogLevelCB_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // Unchecking always sets Info, whatever the level was before.
            PCLLogger.MinLogLevel = debugLogLevelCB.Checked ? PCLLogger.LogLevel.Debug : PCLLogger.LogLevel.Info;
        }

        private void Adapter_ExportButtonClick(object sender, string logFileName)
        {
            try
            {
                selectedLogFilename = logFileName;

                // Request write persmission, up to Android 12: later ones never grant it, and the picker needs none
                Permission result = ContextCompat.CheckSelfPermission(Activity, Manifest.Permission.WriteExternalStorage);
                if (result != Permission.Granted && Build.VERSION.SdkInt < BuildVersionCodes.Tiramisu)
                {
                    // Once granted, OnRequestPermissionsResult reopens the picker for the stored
                    // file name.
                    RequestPermissions(new string[] { Manifest.Permission.WriteExternalStorage }, 1);
                    return;
                }

                OpenFileIntent();
            }
            catch (Exception ex)
            {
                Error(string.Format("Error trying to export log file {0}, exception:", logFileName), false);
                Error(ex, false);
            }
        }

        private async void OpenFileIntent()
        {
            string filePath = await PCLLogger.GetLogFilePath(selectedLogFilename);

            using (var file = new Java.IO.File(filePath))
            {
                // If the file is missing, no picker opens and no message is shown.
                if (file.Exists())
                {
                    var intent = new Android.Content.Intent(Android.Content.Intent.ActionCreateDocument);
                    intent.PutExtra("android.content.extra.SHOW_ADVANCED", true);
                    intent.PutExtra("android.content.extra.FANCY", true);
                    intent.PutExtra("android.content.extra.SHOW_FILESIZE", true);
                    // The log's own file name is suggested for the new document.
                    intent.PutExtra(Android.Content.Intent.ExtraTitle, selectedLogFilename);

                    // filter to only show openable items.
                    intent.SetType("text/*");
                    intent.AddCategory(Android.Content.Intent.CategoryOpenable);
                    try
                    {
                        StartActivityForResult(
                            Android.Content.Intent.CreateChooser(intent, Activity.GetString(Resource.String.export_using)),
                            Request_Code_Output_File_Chooser
                        );
                    }
                    catch (System.Exception e)
                    {
                        Error("Error trying to open intent, exception:", false);
                        Error(e, false);
                    }
                }
            }
        }

        public override async void OnActivityResult(int requestCode, int resultCode, Android.Content.Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // if request is cancel the result will be null

            if (requestCode == Request_Code_Output_File_Chooser && resultCode == (int)Android.App.Result.Ok)
            {
                // The picked destination URI is carried in the result intent's Data.
                await ExportFile(data.Data);
            }
        }

        private async System.Threading.Tasks.Task ExportFile(Android.Net.Uri destinationUri)
        {
            try
            {
                string logFileContent = await PCLLogger.GetLogFileContent(selectedLogFilename);

                // A default UnicodeEncoding is UTF-16 little-endian with a BOM, which the
                // StreamWriter writes first.
                var encoding = new UnicodeEncoding();

                // "rw" mode is requested on the user-picked document; any failure here is logged
                // and told to the user.
                using (var streamWriter = new StreamWriter(Activity.ContentResolver.OpenOutputStream(destinationUri, "rw"), encoding))
                {
                    streamWriter.Write(logFileContent);
                    // The flush pushes the text out; disposing the writer also closes the
                    // underlying stream.
                    streamWriter.Flush();
                }
            }
            catch (Exception e)
            {
                PCLLogger.Error("Cannot export log file: " + e.Message, false);
                // The toast uses the application context and stays up for the long duration.
                Toast.MakeText(Android.App.Application.Context, Android.App.Application.Context.GetString(Resource.String.cannot_open_file), ToastLength.Long).Show();
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            // Only the first grant entry is checked; a grant continues the export with
            // selectedLogFilename.
            if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
            {
                OpenFileIntent();
            }
        }
    }
}
