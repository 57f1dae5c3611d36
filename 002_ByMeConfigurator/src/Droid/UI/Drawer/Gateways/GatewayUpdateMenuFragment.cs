/*
 * Manages the LME configuration stored on a connected gateway. It can upload the locally saved
 * LUMconfiguration.tar.gz, delete the gateway's LME configuration, and open the conflict check
 * screen. BindSubviews starts two independent tasks: a gateway connection through the base class
 * and a check that the local file exists. Their continuations run on the UI thread and set
 * isConnected and isFileAvailable. The upload button is enabled only when both flags are true, so
 * it is correct whichever task finishes last.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.UI.Drawer.Other;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model.Events;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using static Android.Views.View;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    public class GatewayUpdateMenuFragment : BasePersistentGatewayConnectFragment
    {
        // Send configuration views
        private Button buttonUpload;
        private Button buttonDelete;
        private Button buttonCheckConflicts;
        private Button closeOverlayButton;
        private LinearLayout progressView;
        private FrameLayout errorOverlay;
        private TextView errorTextView;

        /// <summary>
        /// Set from the local file existence check in BindSubviews.
        /// </summary>
        private bool isFileAvailable;
        /// <summary>
        /// Set only when ConnectAsync reports success; it is never reset to false here.
        /// </summary>
        private bool isConnected;

        /// <summary>
        /// ArgumentDeviceUID comes from the base class, which uses it to resolve the device through
        /// RetrieveDevice.
        /// </summary>
        public static GatewayUpdateMenuFragment NewInstance(string deviceUID)
        {
            var fragment = new GatewayUpdateMenuFragment();
            var args = new Bundle();
            args.PutString(ArgumentDeviceUID, deviceUID);
            fragment.Arguments = args;
            return fragment;
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_gateway_update_menu;
        }

        protected override string GetTitle()
        {
            return Activity.GetString(Resource.String.fragment_lme_backup_menu_title);
        }

        protected override void AttachEventHandlers()
        {
            buttonUpload.Click += this.ButtonUpload_Click;
            buttonDelete.Click += this.ButtonDelete_Click;
            buttonCheckConflicts.Click += this.ButtonCheckConflicts_Click;
            this.closeOverlayButton.Click += this.CloseOverlayButton_Click;
        }

        private void ButtonCheckConflicts_Click(object sender, EventArgs e)
        {
            // Hands the base class's device UID, API address and token to the conflicts screen, so
            // that screen reuses this connection's credentials.
            this.PushFragment(GatewayResolveConflictsFragment.NewInstance(this.Device.DeviceUID, this.RootApiAddress, this.AuthToken));
        }

        async void ButtonDelete_Click(object sender, EventArgs e)
        {
            this.buttonDelete.Enabled = false;
            try
            {
                // Deletes the configuration identified by the "LME" name and the value 1 on the
                // gateway at RootApiAddress.
                await GatewayDataService.Instance(ByMeApplication.GetInstance(this.Activity)).DeleteConfiguration(RootApiAddress, "LME", 1, AuthToken);
                ShowMessageActivity(GetString(Resource.String.fragment_message_success_title), GetString(Resource.String.fragment_configurations_operations_success_message));
            }
            catch (Exception exc)
            {
                var message = this.LogException("LME Upload Exception", exc);
                ShowMessageActivity(GetString(Resource.String.error_title).ToUpperInvariant(), message);
            }
            finally
            {
                this.buttonDelete.Enabled = true;
            }
        }

        /// <summary>
        /// The button is disabled at once and re-enabled by either dialog choice, so a second tap
        /// cannot open another prompt meanwhile.
        /// </summary>
        void ButtonUpload_Click(object sender, EventArgs e)
        {
            this.buttonUpload.Enabled = false;
            var device = ((ByMeApplication)Activity.Application).GatewayRepository.GetGateway(AuthenticationManager.User, Device.DeviceUID);
            PCLLogger.Info("Uploading LME on gateway");

            var alert = new ByMeAlertDialog(Activity, true);
           
            // The prompt ends with today's date formatted as day.month.year.
            alert.SetMessage($"{this.GetString(Resource.String.fragment_lme_upload_prompt)} {DateTime.Now:dd.MM.yyyy} ?");

            alert.SetPositiveButton(GetString(Resource.String.fragment_device_change_name_button_ok), async (s, evt) =>
            {
                try
                {
                    // Reads the file written by GatewayLmeMenuFragment's single-program download,
                    // from the same PlantUID/DeviceIndex/LME path.
                    var program = await FileRepository.Instance.GetAsync(Path.Combine(device.PlantUID, device.DeviceInfo.AdditionalInfo.Specific.DeviceIndex, "LME"), "LUMconfiguration.tar.gz");
   
                    await GatewayDataService.Instance(ByMeApplication.GetInstance(this.Activity)).ImportConfiguration(RootApiAddress, program, AuthToken);

                    ShowMessageActivity(Activity.GetString(Resource.String.fragment_message_success_title), Context.GetString(Resource.String.fragment_configurations_operations_success_message));
                }
                catch (Exception exc)
                {
                    var message = this.LogException("LME Upload Exception", exc);
                    ShowMessageActivity(GetString(Resource.String.error_title).ToUpperInvariant(), message);
                }
                finally
                {
                    this.buttonUpload.Enabled = true;
                }
            });
            // Cancel only re-enables the upload button.
            alert.SetNeutralButton(GetString(Android.Resource.String.Cancel), (s, evt) => this.buttonUpload.Enabled = true);
            alert.Show();
        }

        protected override void DetachEventHandlers()
        {
            buttonUpload.Click -= this.ButtonUpload_Click;
            buttonDelete.Click -= this.ButtonDelete_Click;
            buttonCheckConflicts.Click -= this.ButtonCheckConflicts_Click;
            closeOverlayButton.Click -= this.CloseOverlayButton_Click;
        }

        protected override void BindSubviews(View view)
        {
            // The base class binds its own views first; the connection started below relies on it.
            base.BindSubviews(view);
            this.buttonUpload = view.FindViewById<Button>(Resource.Id.upload_lme_button);
            // All three action buttons start disabled and are enabled only by the continuations
            // below.
            this.buttonUpload.Enabled = false;
            this.buttonDelete = view.FindViewById<Button>(Resource.Id.delete_lme_button);
            this.buttonDelete.Enabled = false;
            this.buttonCheckConflicts = view.FindViewById<Button>(Resource.Id.check_conflitcs_button);
            this.buttonCheckConflicts.Enabled = false;

            this.errorTextView = view.FindViewById<TextView>(Resource.Id.fragment_gateway_status_error);
            this.closeOverlayButton = view.FindViewById<Button>(Resource.Id.close_overlay_button);
            this.progressView = view.FindViewById<LinearLayout>(Resource.Id.fragment_gateway_status_overlay_progress);
            this.errorOverlay = view.FindViewById<FrameLayout>(Resource.Id.fragment_gateway_status_error_check);


            ConnectAsync().ContinueWith((r) =>
            {
                // Item1 is the success flag. On success, delete and conflict check become
                // available; upload still also needs the local file.
                if(r.Result.Item1)
                {
                    this.buttonDelete.Enabled = true;
                    this.buttonCheckConflicts.Enabled = true;
                    this.isConnected = true;
                } else
                {
                    // A permission-denied response code gets its own message; any other failure,
                    // including a null response, gets the generic gateway error. Either way the
                    // error overlay is shown.
                    if(r.Result.Item2 != null && r.Result.Item2.ErrorCode == BaseIpConnectorResponse.ReturnCodeErrorPermissionDenied)
                    {
                        this.errorTextView.Text = this.Context.GetString(Resource.String.fragment_logical_programs_check_overlay_error_conflicts);
                    } else
                    {
                        this.errorTextView.Text = this.Context.GetString(Resource.String.fragment_gateway_status_overlay_error);
                    }
                    this.buttonUpload.Enabled = false;
                    this.errorOverlay.Visibility = ViewStates.Visible;
                }
                this.progressView.Visibility = ViewStates.Gone;
                // Called in both branches so the upload button reflects the latest flags. For
                // example, if the file check already set isFileAvailable to true, a successful
                // connection enables upload here.
                UpdateUploadButtonState();
            }, TaskScheduler.FromCurrentSynchronizationContext());

            var device = ((ByMeApplication)Activity.Application).GatewayRepository.GetGateway(AuthenticationManager.User, Device.DeviceUID);
            // Checks for the same LUMconfiguration.tar.gz that the upload reads. The result is
            // combined with the connection flag in UpdateUploadButtonState.
            FileRepository.Instance.ExistsAsync(Path.Combine(device.PlantUID, device.DeviceInfo.AdditionalInfo.Specific.DeviceIndex, "LME"), "LUMconfiguration.tar.gz").ContinueWith(t =>
            {
                this.isFileAvailable = t.Result;
                this.UpdateUploadButtonState();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void UpdateUploadButtonState()
        {
            // Both conditions are required: true and false, or false and true, both leave upload
            // disabled.
            this.buttonUpload.Enabled = this.isFileAvailable && this.isConnected;
        }

        /// <summary>
        /// The base class calls this to look up the gateway by UID for the current user in the
        /// application's GatewayRepository.
        /// </summary>
        protected override BaseByMeGateway RetrieveDevice(string deviceUID)
        {
            var appContext = (ByMeApplication)Context.ApplicationContext;
            return appContext.GatewayRepository.GetGateway(AuthenticationManager.User, deviceUID);
        }

        void CloseOverlayButton_Click(object sender, EventArgs e)
        {
            // Posted to the overlay's queue so the hide runs on the UI thread after the current
            // click.
            this.errorOverlay.Post(() => this.errorOverlay.Visibility = ViewStates.Gone);
        }
    }
}
