/*
 * Lets the user download logic programs for one gateway from the cloud service and save them as
 * files. The single-program button fetches the automation gateway program and writes it into the
 * local file repository under the plant/device-index/LME folder. The multi-program button first
 * asks the user to pick a folder through the system document-tree picker; the picked tree comes
 * back in OnActivityResult, which starts the per-ULID download loop. Results and errors are shown
 * through MessageActivity. The gateway itself is never held between calls: each step looks it up
 * again by the UID kept in the fragment arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.UI.Drawer.Other;
using static Android.Views.View;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    public class GatewayLmeMenuFragment : BaseDrawerFragment
    {
        // Required parameters. We have to retrieve the device from database since we can't persist the object
        private static int Pick_Folder_Code = 5433;
        /// <summary>
        /// Bundle key for the gateway UID set by NewInstance. BindSubviews and both download paths
        /// read it back to fetch the gateway from GatewayRepository for the current user.
        /// </summary>
        private static string DeviceUidKey = "device_uid";
        private Button buttonDownloadProgram;
        private Button buttonDownloadPrograms;
        /// <summary>
        /// Logic unit IDs read from the gateway in BindSubviews, never null (an empty sequence
        /// stands in for a missing list). The multi-download loop iterates them, and they decide
        /// whether that button is enabled.
        /// </summary>
        private IEnumerable<string> ulids;

        /// <summary>
        /// Only the UID goes into the arguments bundle, so the fragment can be rebuilt from it
        /// after Android recreates it.
        /// </summary>
        public static GatewayLmeMenuFragment NewInstance(string deviceUID)
        {
            var fragment = new GatewayLmeMenuFragment();
            var args = new Bundle();
            args.PutString(DeviceUidKey, deviceUID);
            fragment.Arguments = args;
            return fragment;
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_lme_menu;
        }

        protected override string GetTitle()
        {
            return Activity.GetString(Resource.String.fragment_lme_menu_title);
        }

        protected override void AttachEventHandlers()
        {
            buttonDownloadProgram.Click += this.ButtonDownloadProgram_Click;
            buttonDownloadPrograms.Click += this.ButtonDownloadPrograms_Click;
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Only the folder-picker request started in ButtonDownloadPrograms_Click is handled
            // here; a cancelled picker (any result other than Ok) starts no download.
            if (requestCode == GatewayLmeMenuFragment.Pick_Folder_Code)
            {
                if (resultCode == (int)Result.Ok)
                {
                    // data.Data is the tree URI granted by the OPEN_DOCUMENT_TREE picker.
                    DownloadProgramsAsync(data.Data);
                }
            }
        }

        /// <summary>
        /// async void because it is started from OnActivityResult. Every error is caught here,
        /// because an exception escaping an async void method could not be observed by the caller.
        /// </summary>
        private async void DownloadProgramsAsync(Android.Net.Uri inputFileUri)
        {
            // The button stays disabled for the whole loop so a second tap cannot start an
            // overlapping download into the same folder.
            buttonDownloadPrograms.Enabled = false;
            var device = ((ByMeApplication)Activity.Application).GatewayRepository.GetGateway(AuthenticationManager.User, this.Arguments.GetString(DeviceUidKey));
            PCLLogger.Info("Downloading Logics 01468");
            try
            {
                var report = new StringBuilder();
                report.AppendLine(this.GetString(Resource.String.fragment_lme_download_programs).ToUpperInvariant());
                // The picker returns a document tree; each program becomes a new document in the
                // tree's root folder.
                var folderUri = DocumentsContract.BuildDocumentUriUsingTree(inputFileUri, DocumentsContract.GetTreeDocumentId(inputFileUri));
                // Each ULID gets its own try, so one failed program only marks its report line as
                // not downloaded and the loop goes on. With ULIDs "A" and "B" where "B" fails, the
                // report holds " * A: DOWNLOADED" and " * B: NOT DOWNLOADED" in the localized
                // wording.
                foreach (var ulid in ulids)
                {
                    report.Append($" * {ulid}: ");
                    try
                    {
                        var program = await VCloudDataService.Instance.GetLogicUnitProgram(device.PlantUID, device.DeviceInfo.AdditionalInfo.Specific.DeviceIndex, ulid);
                        // A new zip document named "0x" + ULID + ".zip" is created in the picked
                        // folder. For ULID "1F" the file is "0x1F.zip". The stream is disposed
                        // before the report line is written.
                        using (Stream stream = Context.ContentResolver.OpenOutputStream(DocumentsContract.CreateDocument(Context.ContentResolver, folderUri, "application/zip", "0x" + ulid + ".zip")))
                        {
                            await FileRepository.Instance.SaveAsync(stream, program);
                        }
                        report.AppendLine(this.GetString(Resource.String.downloaded).ToUpperInvariant());
                    }
                    catch (Exception e)
                    {
                        this.LogException("LME Download 1468 Exception", e);
                        report.AppendLine(this.GetString(Resource.String.not_downloaded).ToUpperInvariant());
                    }
                }

                // The report is shown once, after all ULIDs have been tried. The outer catch only
                // runs for failures outside the per-ULID try, such as resolving the folder URI.
                ShowMessageFragment(GetString(Resource.String.fragment_lme_title), report.ToString());
            }
            catch (Exception exc)
            {
                var message = this.LogException("LME Download 1468 Exception", exc);
                ShowMessageFragment(GetString(Resource.String.error_title).ToUpperInvariant(), message);
            }
            finally
            {
                // Uses the same rule as BindSubviews: enabled only when there is at least one ULID
                // and the service is not in offline mode.
                buttonDownloadPrograms.Enabled = ulids.Any() && !VCloudDataService.Instance.OfflineMode;
            }
        }

        private void ButtonDownloadPrograms_Click(object sender, EventArgs e)
        {
            var alert = new ByMeAlertDialog(Activity);
            alert.SetMessage(GetString(Resource.String.pick_folder_description));

            // OK launches the system folder picker. Its result reaches OnActivityResult under
            // Pick_Folder_Code, where the download actually happens.
            alert.SetPositiveButton(GetString(Resource.String.fragment_device_change_name_button_ok), (s, evt) =>
            {
                Intent intent = new Intent("android.intent.action.OPEN_DOCUMENT_TREE");
                StartActivityForResult(intent, GatewayLmeMenuFragment.Pick_Folder_Code);
            });

            // Cancel does nothing, so no download starts.
            alert.SetNeutralButton(GetString(Android.Resource.String.Cancel), (s, evt) => { });
            alert.Show();
        }

        async void ButtonDownloadProgram_Click(object sender, EventArgs e)
        {
            buttonDownloadProgram.Enabled = false;
            try
            {
                var device = ((ByMeApplication)Activity.Application).GatewayRepository.GetGateway(AuthenticationManager.User, this.Arguments.GetString(DeviceUidKey));
                var program = await VCloudDataService.Instance.GetAutomationGatewayProgram(device.PlantUID, device.DeviceInfo.AdditionalInfo.Specific.DeviceIndex);
                // Saved as LUMconfiguration.tar.gz under PlantUID/DeviceIndex/LME.
                // GatewayUpdateMenuFragment checks for and reads this same path before uploading
                // to the gateway.
                await FileRepository.Instance.SaveAsync(Path.Combine(device.PlantUID, device.DeviceInfo.AdditionalInfo.Specific.DeviceIndex, "LME"), "LUMconfiguration.tar.gz", program);
                ShowMessageFragment(GetString(Resource.String.fragment_lme_title), Context.GetString(Resource.String.fragment_lme_download_description));
            }
            catch (Exception exc)
            {
                var message = this.LogException("LME Download Exception", exc);
                ShowMessageFragment(GetString(Resource.String.error_title).ToUpperInvariant(), message);
            }
            finally
            {
                // Unlike the multi-download button, this one is re-enabled without checking
                // offline mode or ULIDs.
                buttonDownloadProgram.Enabled = true;
            }
        }

        protected override void DetachEventHandlers()
        {
            buttonDownloadProgram.Click -= this.ButtonDownloadProgram_Click;
            buttonDownloadPrograms.Click -= this.ButtonDownloadPrograms_Click;
        }

        protected override void BindSubviews(View view)
        {
            this.buttonDownloadProgram = view.FindViewById<Button>(Resource.Id.download_application_button);
            this.buttonDownloadPrograms = view.FindViewById<Button>(Resource.Id.download_applications_button);

            var device = ((ByMeApplication)Activity.Application).GatewayRepository.GetGateway(AuthenticationManager.User, this.Arguments.GetString(DeviceUidKey));
            // A gateway with no ULID list is treated as having none, so later Any() and foreach
            // calls need no null check.
            this.ulids = device.DeviceInfo.AdditionalInfo.Specific.Ulid ?? Enumerable.Empty<string>();
            buttonDownloadPrograms.Enabled = ulids.Any() && !VCloudDataService.Instance.OfflineMode;
        }

        async Task<bool> CheckFileAvailability()
        {
            var device = ((ByMeApplication)Activity.Application).GatewayRepository.GetGateway(AuthenticationManager.User, this.Arguments.GetString(DeviceUidKey));
            // The non-short-circuit & awaits both existence checks. The result is true only when
            // desc.json and dptx.json are both present in the LME folder.
            return await FileRepository.Instance.ExistsAsync(Path.Combine(device.PlantUID, device.DeviceInfo.AdditionalInfo.Specific.DeviceIndex, "LME"), "desc.json") &
                await FileRepository.Instance.ExistsAsync(Path.Combine(device.PlantUID, device.DeviceInfo.AdditionalInfo.Specific.DeviceIndex, "LME"), "dptx.json");

        }

        /// <summary>
        /// Starts MessageActivity with the title and text passed as intent extras rather than
        /// showing a fragment.
        /// </summary>
        protected void ShowMessageFragment(string title, string text)
        {
            var i = new Intent(this.Activity, typeof(MessageActivity));
            i.PutExtra("ByMeConfigurator.Droid.UI.MessageActivity.Extra.ExtraTitle", title);
            i.PutExtra("ByMeConfigurator.Droid.UI.MessageActivity.Extra.ExtraText", text);
            this.StartActivity(i);
        }
    }
}
