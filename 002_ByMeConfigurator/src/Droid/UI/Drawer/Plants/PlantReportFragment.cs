/*
 * Builds a plain-text plant report and saves it to a document the user picks. When the view is
 * bound and a gateway is known, it connects, fetches the report data with the app's language code,
 * disconnects, and then shows either the report options or an error. On confirm, a header and each
 * ticked section are joined into reportString; each section is cached in its own field and reused
 * by later exports. It then asks for write permission or opens a save picker, and
 * OnRequestPermissionsResult and OnActivityResult continue the flow until reportString is written
 * as UTF-8 into the chosen document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using ByMeConfigurator.Droid.Model;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.UI.Drawer.Gateways;
using static ByMeConfigurator.Common.PCLLogger;
using System.Net.Http.Formatting;
using Xamarin.Essentials;
using System.Runtime.Versioning;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using AuthenticationManager = ByMeConfigurator.Common.Service.AuthenticationManager;
using ByMeConfigurator.Common;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model.Events;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    public class PlantReportFragment : BasePersistentGatewayConnectFragment, ActivityCompat.IOnRequestPermissionsResultCallback
    {
        /// <summary>
        /// Bundle key for the plant UID. The device UID key, ArgumentDeviceUID, is not declared in
        /// this class.
        /// </summary>
        private const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI.BaseGatewayConnectFragment.Arguments.PlantUID";
        private LinearLayout progressView, agReportLL;
        private FrameLayout errorOverlay;
        private CheckBox plantChartCB, devicesChartCB, applicationsChartCB, editorApplicationsChartCB, detailedApplicationsChartCB, scenariosChartCB;
        private Button confirmButton, closeOverlayButton;
        private TextView errorMessageTV;

        /// <summary>
        /// Filled only after a successful fetch in BindSubviews. All section builders except the
        /// plant chart read it.
        /// </summary>
        private AgInfo agReportInfo;
        /// <summary>
        /// Request code passed to StartActivityForResult and matched in OnActivityResult, so other
        /// activity results are ignored here.
        /// </summary>
        protected const int ACTIVITY_RESULT_REPORT_FILE_EXPORT = 244;
        /// <summary>
        /// Each chart field is a cached section, built the first time its box is ticked and then
        /// reused. Because the check is IsNullOrWhiteSpace, a section that builds as blank text is
        /// rebuilt on every confirm. The file name and reportString carry one export from the click
        /// to the picker callbacks.
        /// </summary>
        private string plantChart, devicesChart, applicationsChart, editorApplicationsChart, detailedApplicationsChart, detailedSceneChart, suggestedFileName, reportString;

        /// <summary>
        /// Both UIDs go into Arguments. The plant UID is read back in ConfirmButtonClick, and the
        /// device UID key belongs to the base fragment.
        /// </summary>
        public static PlantReportFragment NewInstance(string deviceUID, string plantUID)
        {
            PlantReportFragment fragment = new PlantReportFragment();

            Bundle arguments = new Bundle();
            arguments.PutString(ArgumentDeviceUID, deviceUID);
            arguments.PutString(ArgumentPlantUID, plantUID);
            fragment.Arguments = arguments;

            return fragment;
        }

        protected override void BindSubviews(View view)
        {
            base.BindSubviews(view);

            progressView = view.FindViewById<LinearLayout>(Resource.Id.fragmentActivityPlantDetails_progressView);

            errorOverlay = view.FindViewById<FrameLayout>(Resource.Id.fragmentActivityPlantDetails_errorOverlay);
            agReportLL = view.FindViewById<LinearLayout>(Resource.Id.agReportLL);

            plantChartCB = view.FindViewById<CheckBox>(Resource.Id.fragmentActivityMenu_plantChartCB);
            devicesChartCB = view.FindViewById<CheckBox>(Resource.Id.fragmentActivityMenu_devicesChartCB);
            applicationsChartCB = view.FindViewById<CheckBox>(Resource.Id.fragmentActivityMenu_applicationsChartCB);
            editorApplicationsChartCB = view.FindViewById<CheckBox>(Resource.Id.fragmentActivityMenu_editorApplicationsChartCB);
            detailedApplicationsChartCB = view.FindViewById<CheckBox>(Resource.Id.fragmentActivityMenu_detailedApplicationsChartCB);
            scenariosChartCB = view.FindViewById<CheckBox>(Resource.Id.fragmentActivityMenu_detailedScenesChartCB);

            closeOverlayButton = view.FindViewById<Button>(Resource.Id.btn_closeOverlay);
            confirmButton = view.FindViewById<Button>(Resource.Id.btn_confirm);
            errorMessageTV = view.FindViewById<TextView>(Resource.Id.fragmentActivityPlantDetails_errorMessageTv);

            // Without a gateway there is nothing to fetch, so only the spinner is hidden.
            if (Device != null)
            {
                // The continuation is scheduled on the synchronization context captured here, so
                // the view changes inside it run where the context allows UI access.
                ConnectAsync().ContinueWith(async (r) =>
                {
                    if (r.Result.success)
                    {
                        try
                        {
                            // The app's language code is sent with the report request.
                            string lang = ((ByMeApplication)Activity.Application).ViewProApplicationInfo.LanguageCode;

                            agReportInfo = await GatewayDataService.Instance(ByMeApplication.GetInstance(view.Context)).TryGetPlantReport(RootApiAddress, AuthToken, lang);

                            // The report options appear only once the data has arrived.
                            agReportLL.Visibility = ViewStates.Visible;
                        }
                        catch (Exception e)
                        {
                            Error(e, false);

                            string message = GetString(Resource.String.internal_error).ToUpperInvariant();

                            // StatusCode is compared as text with the enum name, for example
                            // "NotFound". Not found and forbidden are checked first. Any other
                            // ApiException, a timeout or a cancelled task falls to the connection
                            // message, and every other exception keeps the internal-error message.
                            if (e is ApiException && ((ApiException)e).StatusCode == HttpStatusCode.NotFound.ToString())
                            {
                                message = GetString(Resource.String.plant_report_error_not_found).ToUpperInvariant();
                            }
                            else if (e is ApiException && ((ApiException)e).StatusCode == HttpStatusCode.Forbidden.ToString())
                            {
                                message = GetString(Resource.String.plant_report_error_forbidden).ToUpperInvariant();
                            }
                            else if (e is TimeoutException || e is ApiException || e is TaskCanceledException)
                            {
                                message = GetString(Resource.String.connection_error).ToUpperInvariant();
                            }

                            ShowMessageActivity(GetString(Resource.String.gateway_view_show_message_title).ToUpperInvariant(), message);
                        }
                        finally
                        {
                            // Runs on both success and failure, so the connection is always closed
                            // and the spinner hidden after a connected fetch.
                            Disconnect();

                            progressView.Visibility = ViewStates.Gone;
                        }
                    }
                    else
                    {
                        // The connect attempt failed, so no report data is fetched and the error
                        // overlay explains why.
                        Disconnect();

                        // The permission-denied return code picks the enhanced-security text; any
                        // other or missing error gets the generic text.
                        if (r.Result.error != null && r.Result.error.ErrorCode == BaseIpConnectorResponse.ReturnCodeErrorPermissionDenied) //EnhancedSec
                        {
                            errorMessageTV.Text = Activity.GetString(Resource.String.gateway_view_connection_error_enha_sec);
                        }
                        else
                        {
                            errorMessageTV.Text = Activity.GetString(Resource.String.gateway_view_connection_error_generic);
                        }

                        errorOverlay.Visibility = ViewStates.Visible;
                        progressView.Visibility = ViewStates.Gone;
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            else
            {
                progressView.Visibility = ViewStates.Gone;
            }
        }
        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_plant_report;
        }
        protected override string GetTitle()
        {
            return Activity.GetString(Resource.String.activity_plant_report_title);
        }
        /// <summary>
        /// Looks up the gateway by UID for the current user in the application's repository.
        /// </summary>
        protected override BaseByMeGateway RetrieveDevice(string deviceUID)
        {
            IRepositorySource source = (ByMeApplication)Context.ApplicationContext;
            return source.GatewayRepository.GetGateway(AuthenticationManager.User, deviceUID);
        }

        /// <summary>
        /// Pairs with DetachEventHandlers. The same two handlers are added here and removed there,
        /// so a repeated attach after a detach does not double the click handling.
        /// </summary>
        protected override void AttachEventHandlers()
        {
            closeOverlayButton.Click += CloseOverlayButton_Click;
            confirmButton.Click += ConfirmButtonClick;
        }

        protected override void DetachEventHandlers()
        {
            closeOverlayButton.Click -= CloseOverlayButton_Click;
            confirmButton.Click -= ConfirmButtonClick;
        }

        private void CloseOverlayButton_Click(object sender, EventArgs e)
        {
            // Only hides the overlay; no reconnect is attempted.
            errorOverlay.Visibility = ViewStates.Gone;
        }

        private void ConfirmButtonClick(object sender, EventArgs e)
        {
            // The order of this list fixes the indexes used below: 0 plant, 1 devices, 2
            // applications, 3 editor applications, 4 detailed applications, 5 scenes.
            List<bool> checkBoxes = new List<bool>() {
                plantChartCB.Checked,
                devicesChartCB.Checked,
                applicationsChartCB.Checked,
                editorApplicationsChartCB.Checked,
                detailedApplicationsChartCB.Checked,
                scenariosChartCB.Checked };

            // With nothing ticked, an alert is shown and no report is built.
            if (checkBoxes.All(c => !c))
            {
                string alertDesc = GetString(Resource.String.activity_plant_report_at_least_one);
                ByMeAlertDialog alert = new ByMeAlertDialog(this.Activity);
                alert.SetMessage(alertDesc);
                alert.SetNeutralButton(GetString(Resource.String.pop_up_button_close), (senderAlert, args) => { });
                alert.Show();
                return;
            }


            // If the plant is not found, the method returns before the spinner is shown, and
            // nothing else happens.
            Plant plant = ((ByMeApplication)Context.ApplicationContext).PlantRepository.GetPlant(AuthenticationManager.User, Arguments.GetString(ArgumentPlantUID));
            if (plant == null) return;

            progressView.Visibility = ViewStates.Visible;

            // Reset on each confirm so text from an earlier export is not carried over.
            reportString = string.Empty;

            // The header always comes first, before any section.
            reportString += PlantReportHelper.getReportHeader(plant, GetString(Resource.String.txt_title), GetString(Resource.String.txt_welcome), GetString(Resource.String.help_document_type));

            if (checkBoxes[0])
            {
                if (string.IsNullOrWhiteSpace(plantChart))
                {
                    // Gateways are sorted by display name in the current culture before the names
                    // are built. This keeps gateways_name in the same order as gateways, index by
                    // index.
                    List<ByMeGateway> gateways = ((ByMeApplication)Context.ApplicationContext).GatewayRepository.GetGateways(AuthenticationManager.User, plant.PlantUID);
                    gateways.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCulture));

                    List<string> gateways_name = new List<string>();
                    foreach (BaseByMeGateway gateway in gateways)
                    {
                        gateways_name.Add(gateway.ToLocalizedModelName(Activity));
                    }

                    // This is the only section built from local repository data rather than from
                    // agReportInfo.
                    plantChart = PlantReportHelper.getPlantChart(
                        gateways,
                        GetString(Resource.String.activity_plant_report_desc),
                        GetString(Resource.String.general_name),
                        GetString(Resource.String.general_model),
                        GetString(Resource.String.txt_gateways),
                        GetString(Resource.String.txt_applications),
                        GetString(Resource.String.general_mac_address),
                        gateways_name);
                }

                reportString += plantChart;
            }

            if (checkBoxes[1])
            {
                if (string.IsNullOrWhiteSpace(devicesChart))
                {
                    // This and the following builders take the fetched agReportInfo plus localized
                    // titles and labels.
                    devicesChart = PlantReportHelper.getTopologicalDevicesChart(agReportInfo, GetString(Resource.String.title_devices));
                }

                reportString += devicesChart;
            }

            if (checkBoxes[2])
            {
                if (string.IsNullOrWhiteSpace(applicationsChart))
                {
                    applicationsChart = PlantReportHelper.getTopologicalApplicationsChart(agReportInfo, GetString(Resource.String.activity_plant_simple_applications_chart_title_full));
                }

                reportString += applicationsChart;
            }

            if (checkBoxes[3])
            {
                if (string.IsNullOrWhiteSpace(editorApplicationsChart))
                {
                    editorApplicationsChart = PlantReportHelper.getEditorApplicationsChart(agReportInfo, GetString(Resource.String.activity_plant_editor_applications_chart_title_full));
                }

                reportString += editorApplicationsChart;
            }

            if (checkBoxes[4])
            {
                if (string.IsNullOrWhiteSpace(detailedApplicationsChart))
                {
                    // The node label resource is passed twice, in two argument positions.
                    detailedApplicationsChart = PlantReportHelper.getApplicationsChart(agReportInfo,
                        GetString(Resource.String.activity_plant_detailed_applications_chart_title_full),
                        GetString(Resource.String.list_items_nodes2),
                        GetString(Resource.String.plant_report_category_type),
                        GetString(Resource.String.plant_report_environment),
                        GetString(Resource.String.plant_report_hidden),
                        GetString(Resource.String.lbl_republish),
                        GetString(Resource.String.plant_report_group),
                        GetString(Resource.String.list_items_nodes2),
                        GetString(Resource.String.plant_report_group_addresses),
                        GetString(Resource.String.activity_plant_automatic_links_id),
                        GetString(Resource.String.scene_events),
                        GetString(Resource.String.activity_plant_ungrouped_applications));
                }

                reportString += detailedApplicationsChart;
            }

            if (checkBoxes[5])
            {
                if (string.IsNullOrWhiteSpace(detailedSceneChart))
                {
                    // The scene section also takes the ungrouped-applications label.
                    detailedSceneChart = PlantReportHelper.getScenariosChart(agReportInfo,
                         GetString(Resource.String.general_scenes),
                         GetString(Resource.String.list_items_nodes2),
                         GetString(Resource.String.plant_report_environment),
                         GetString(Resource.String.lbl_activations_limit),
                         GetString(Resource.String.list_items_actions),
                         GetString(Resource.String.plant_report_knx_group_address),
                         GetString(Resource.String.plant_report_knx_scene_number),
                         GetString(Resource.String.activity_plant_execution_errors),
                         GetString(Resource.String.scene_events),
                        GetString(Resource.String.activity_plant_ungrouped_applications));
                }

                reportString += detailedSceneChart;
            }

            // The helper's name gets ".txt" appended, so a result of "Home" becomes "Home.txt".
            // The picker offers it as the default title.
            suggestedFileName = PlantReportHelper.getSuggestedFileName(plant) + ".txt";

            // When the permission is missing up to Android 12 (later ones never grant it, and the
            // picker needs none), the save picker opens later from OnRequestPermissionsResult. The
            // report text is kept in reportString until then.
            Permission checkSelfPermission = ContextCompat.CheckSelfPermission(Activity, Android.Manifest.Permission.WriteExternalStorage);
            // The callback at OnRequestPermissionsResult does not check the request code, so any
            // permission result can open the picker.
            if (checkSelfPermission != Permission.Granted && Build.VERSION.SdkInt < BuildVersionCodes.Tiramisu)
            {
                RequestPermissions(
                    new String[] { Android.Manifest.Permission.WriteExternalStorage },
                    1);
            }
            else
            {
                OpenFileIntent();
            }

            // Hidden right away, because both the permission prompt and the picker finish later in
            // callbacks.
            progressView.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Continues an export that was paused for the permission prompt.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // Only one permission is requested, so only the first result is checked. If it is
            // denied, nothing happens, and reportString stays ready for the next confirm.
            if (grantResults != null && grantResults.Length > 0 && grantResults[0] == Permission.Granted)
            {
                OpenFileIntent();
            }
        }

        private void OpenFileIntent()
        {
            // ACTION_CREATE_DOCUMENT with the openable category lets the user pick a location. The
            // returned URI is writable through the ContentResolver without storage permission.
            Intent intent = new Intent(Intent.ActionCreateDocument);
            // These extras are hints to the system document UI; other pickers may ignore them.
            intent.PutExtra("android.content.extra.SHOW_ADVANCED", true);
            intent.PutExtra("android.content.extra.FANCY", true);
            intent.PutExtra("android.content.extra.SHOW_FILESIZE", true);
            intent.PutExtra(Intent.ExtraTitle, suggestedFileName);
            intent.SetType("text/*");
            intent.AddCategory(Intent.CategoryOpenable);

            try
            {
                // The chooser wraps the intent, and its result comes back to OnActivityResult with
                // ACTIVITY_RESULT_REPORT_FILE_EXPORT.
                StartActivityForResult(Intent.CreateChooser(intent, Activity.GetString(Resource.String.export_chooser_desc)), ACTIVITY_RESULT_REPORT_FILE_EXPORT);

            }
            catch (Exception e)
            {
                // If no picker can be started, the failure is only logged and the user sees
                // nothing.
                Error("Error trying to open intent, exception:");
                Error(e);
            }
        }

        /// <summary>
        /// Receives the document chosen in the picker and writes the report text built at confirm
        /// time.
        /// </summary>
        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // This method works without needing the WRITE_EXTERNAL_STORAGE permission

            if (requestCode == ACTIVITY_RESULT_REPORT_FILE_EXPORT)
            {
                // A cancelled picker returns a result other than Ok, and nothing is written.
                if (resultCode == (int)Result.Ok)
                {
                    try
                    {
                        // The parameterless UTF8Encoding emits no byte order mark, so the file
                        // starts directly with the report text.
                        UTF8Encoding utf8 = new UTF8Encoding();
                        // With "rw" mode the stream is opened for reading and writing. Disposing
                        // the writer at the end of the using block also closes the output stream.
                        using (StreamWriter writer = new StreamWriter(Activity.ContentResolver.OpenOutputStream(data.Data, "rw"), utf8))
                        {
                            // Writes the whole reportString assembled in ConfirmButtonClick in one
                            // call, with no further changes.
                            writer.Write(reportString);
                            writer.Flush();
                        }
                    }
                    catch (Exception e)
                    {
                        // Write failures are logged and told to the user.
                        Error("Cannot export report file: " + e.Message);
                        // A long toast tells the user that the file could not be written.
                        Toast.MakeText(Activity, GetString(Resource.String.cannot_open_file), ToastLength.Long).Show();
                    }
                }
            }
        }
    }
}
