/*
 * Handles one gateway's logic files, which are stored locally in an LME folder under the plant UID
 * and device index. When the views are bound, it connects to the gateway through the base class.
 * Uploading is then enabled only if both desc.json and dptx.json exist locally, and importing only
 * if the connection succeeded; otherwise an error overlay is shown. Import downloads both files
 * from the gateway and saves them locally, and upload reads them back and sends them to
 * VCloudDataService. Both handlers disable their button and show the progress view while they
 * work, and restore both in finally.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.UI.Common;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model.Events;
using System;
using System.Text;
using System.Threading.Tasks;
using Path = System.IO.Path;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    /// <summary>
    /// Device, RootApiAddress, AuthToken, ConnectAsync and ArgumentDeviceUID come from
    /// BasePersistentGatewayConnectFragment.
    /// </summary>
    public class GatewayLogicsMenuFragment : BasePersistentGatewayConnectFragment
    {
        Button buttonImportDataFromRepository;
        Button buttonUpdateDataForLme;
        Button closeOverlayButton;
        private LinearLayout progressView;
        private FrameLayout errorOverlay;
        private TextView errorTextView;

        /// <summary>
        /// Only the UID is stored; RetrieveDevice resolves it from the gateway repository for the
        /// current user.
        /// </summary>
        public static GatewayLogicsMenuFragment NewInstance(string deviceUID)
        {
            GatewayLogicsMenuFragment fragment = new GatewayLogicsMenuFragment();

            Bundle args = new Bundle();
            args.PutString(ArgumentDeviceUID, deviceUID);
            fragment.Arguments = args;
            return fragment;
        }
        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_logical_programs;
        }
        protected override string GetTitle()
        {
            return Activity.GetString(Resource.String.connect_title_gateway_logic);
        }
        protected override void AttachEventHandlers()
        {
            // The import button is wired to ButtonGatewayLogics_Click and the LME update button to
            // ButtonLogicsEditor_Click.
            buttonImportDataFromRepository.Click += ButtonGatewayLogics_Click;
            buttonUpdateDataForLme.Click += ButtonLogicsEditor_Click;
            closeOverlayButton.Click += CloseOverlayButton_Click;
        }
        protected override void DetachEventHandlers()
        {
            buttonImportDataFromRepository.Click -= ButtonGatewayLogics_Click;
            buttonUpdateDataForLme.Click -= ButtonLogicsEditor_Click;
            closeOverlayButton.Click -= CloseOverlayButton_Click;
        }
        protected override BaseByMeGateway RetrieveDevice(string deviceUID)
        {
            IRepositorySource source = (ByMeApplication)Context.ApplicationContext;
            return source.GatewayRepository.GetGateway(AuthenticationManager.User, deviceUID);
        }
        /// <summary>
        /// Uploads the locally stored desc.json and then dptx.json. Each file is read as bytes,
        /// decoded as UTF-8 and sent with the plant UID and device index. If the second step fails,
        /// the first upload has already taken place. Every failure is logged and shown as an error
        /// message, and finally re-enables the button.
        /// </summary>
        async void ButtonLogicsEditor_Click(object sender, EventArgs e)
        {
            buttonUpdateDataForLme.Enabled = false;
            progressView.Visibility = ViewStates.Visible;
            try
            {
                // The gateway is fetched again from the repository on each click instead of using
                // Device, so PlantUID and the device index are the stored values.
                ByMeGateway device = ((Activity.Application as ByMeApplication).GatewayRepository.GetGateway(AuthenticationManager.User, Device.DeviceUID));
      
                // Path example: PlantUID "plantA" and DeviceIndex "2" give the folder plantA/2/LME
                // on Android. This is the same folder the import writes to and
                // CheckFileAvailability checks.
                var lmedesc = await FileRepository.Instance.GetAsync(Path.Combine(device.PlantUID, device.DeviceInfo.AdditionalInfo.Specific.DeviceIndex, "LME"), "desc.json");
                await VCloudDataService.Instance.PutLmeDesc(device.PlantUID, device.DeviceInfo.AdditionalInfo.Specific.DeviceIndex, Encoding.UTF8.GetString(lmedesc));

                var lmedptx = await FileRepository.Instance.GetAsync(Path.Combine(device.PlantUID, device.DeviceInfo.AdditionalInfo.Specific.DeviceIndex, "LME"), "dptx.json");
                await VCloudDataService.Instance.PutLmeDptx(device.PlantUID, device.DeviceInfo.AdditionalInfo.Specific.DeviceIndex, Encoding.UTF8.GetString(lmedptx));

                ShowMessageActivity(GetString(Resource.String.alert_title_info), Activity.GetString(Resource.String.desc_update_repository_import_ok));
            }
            catch(Exception ex)
            {
                string details = LogException("LME Upload Exception", ex);
                ShowMessageActivity(GetString(Resource.String.alert_title_error).ToUpperInvariant(), details);
            }
            finally
            {
                buttonUpdateDataForLme.Enabled = true;
                progressView.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Downloads the desc and dptx data from the connected gateway in the app's lower-cased
        /// language code, using the base class's API address and token. Each result is saved as
        /// UTF-8 bytes in the LME folder. desc.json is saved before dptx is requested, so if the
        /// second request fails only desc.json is written and the upload button keeps its state.
        /// </summary>
        async void ButtonGatewayLogics_Click(object sender, EventArgs e)
        {
            buttonImportDataFromRepository.Enabled = false;
            progressView.Visibility = ViewStates.Visible;
            try
            {
                string language = (Activity.Application as ByMeApplication).ViewProApplicationInfo.LanguageCode.ToLower();
          
                ByMeGateway device = ((Activity.Application as ByMeApplication).GatewayRepository.GetGateway(AuthenticationManager.User, Device.DeviceUID));
                string lmedesc = await GatewayDataService.Instance(ByMeApplication.GetInstance(Activity)).GetDesc(RootApiAddress, AuthToken, language);
                await FileRepository.Instance.SaveAsync(Path.Combine(device.PlantUID, device.DeviceInfo.AdditionalInfo.Specific.DeviceIndex, "LME"), "desc.json", Encoding.UTF8.GetBytes(lmedesc));

                string lmedptx = await GatewayDataService.Instance(ByMeApplication.GetInstance(Activity)).GetDptx(RootApiAddress, AuthToken, language);
                await FileRepository.Instance.SaveAsync(Path.Combine(device.PlantUID, device.DeviceInfo.AdditionalInfo.Specific.DeviceIndex, "LME"), "dptx.json", Encoding.UTF8.GetBytes(lmedptx));

                // Both files now exist, which is the condition CheckFileAvailability tests, so
                // upload is enabled here.
                buttonUpdateDataForLme.Enabled = true;
                ShowMessageActivity(GetString(Resource.String.alert_title_info), Activity.GetString(Resource.String.desc_update_repository_import_ok));

            }
            catch (Exception ex)
            {
                string details = LogException("LME Import Exception", ex);
                ShowMessageActivity(GetString(Resource.String.alert_title_error).ToUpperInvariant(), details);
            }
            finally
            {
                buttonImportDataFromRepository.Enabled = true;
                progressView.Visibility = ViewStates.Gone;
            }
        }

        void CloseOverlayButton_Click(object sender, EventArgs e)
        {
            // Hiding is posted to the overlay's message queue rather than set directly.
            errorOverlay.Post(() => errorOverlay.Visibility = ViewStates.Gone);
        }

        protected override void BindSubviews(View view)
        {
            base.BindSubviews(view);
            
            buttonImportDataFromRepository = view.FindViewById<Button>(Resource.Id.buttonUpdateDataForLogicsGateway);
            buttonUpdateDataForLme = view.FindViewById<Button>(Resource.Id.buttonUpdateDataForLme);
            errorTextView = view.FindViewById<TextView>(Resource.Id.errorTextView);
            closeOverlayButton = view.FindViewById<Button>(Resource.Id.closeOverlayButton);
            progressView = view.FindViewById<LinearLayout>(Resource.Id.progressview);
            errorOverlay = view.FindViewById<FrameLayout>(Resource.Id.errorOverlay);
            // The continuation runs on the scheduler of the context that called BindSubviews,
            // where the views are changed. t.Result holds the connection outcome: Item1 is
            // success, and Item2 is the response whose error code picks the message.
            ConnectAsync().ContinueWith(async (t) =>
            {
                var res = await CheckFileAvailability();
                buttonUpdateDataForLme.Enabled = res;
                progressView.Visibility = ViewStates.Invisible;
                if (t.Result.Item1)
                {
                    buttonImportDataFromRepository.Enabled = true;
                }
                else
                {
                    buttonImportDataFromRepository.Enabled = false;
                    // A permission-denied code selects the TLS message; any other failure,
                    // including a missing response, selects the general connection-failed message.
                    if (t.Result.Item2 != null && t.Result.Item2.ErrorCode == BaseIpConnectorResponse.ReturnCodeErrorPermissionDenied)
                    {
                        errorTextView.Text = Activity.GetString(Resource.String.connection_failed_tls1_3);
                    }
                    else
                    {
                        errorTextView.Text = Activity.GetString(Resource.String.connection_failed_no_mu);
                    }
                    errorOverlay.Visibility = ViewStates.Visible;
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Returns true only when both files exist. With only desc.json present the result is false
        /// and upload stays disabled.
        /// </summary>
        async Task<bool> CheckFileAvailability()
        {
            ByMeGateway device = ((Activity.Application as ByMeApplication).GatewayRepository.GetGateway(AuthenticationManager.User, Device.DeviceUID));
            bool descexists = await FileRepository.Instance.ExistsAsync(Path.Combine(device.PlantUID, device.DeviceInfo.AdditionalInfo.Specific.DeviceIndex, "LME"), "desc.json");
            bool dptxexists = await FileRepository.Instance.ExistsAsync(Path.Combine(device.PlantUID, device.DeviceInfo.AdditionalInfo.Specific.DeviceIndex, "LME"), "dptx.json");
            return descexists && dptxexists;
        }
    }
}
