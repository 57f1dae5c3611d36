/*
 * Screens that rename or reset a gateway over a connection. The edit activity hosts a name form,
 * and its validated name is passed to a rename step. That step connects as soon as its activity
 * exists, sends the new name, and finishes the activity with an OK result when the connection
 * completes. The delete activity hosts a step that connects and asks the gateway to reset. After
 * the reset reply it sets an OK result and disconnects, which finishes the activity. Both steps
 * look up the gateway in the repository for the signed-in user.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.Utils;
using ByMeConfigurator.Droid.Model;
using ByMeConfigurator.Droid.UI.Common;
using LibIpConnector.Model;
using LibIpConnector.Model.Events;
using static Android.Views.View;
using BaseByMeHelper = ByMeConfigurator.Common.Service.BaseByMeHelper;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
	[Activity(WindowSoftInputMode = SoftInput.StateAlwaysHidden, Theme = "@style/AppTheme.Wizard")]
	public class EditGatewayActivity : BaseWizardActivity
	{
		public const string ExtraDeviceUID = "ByMeConfigurator.Droid.UI.EditGatewayActivity.Extra.DeviceUID";

		protected override AndroidX.Fragment.App.Fragment CreateContainedFragment()
		{
			// The UID from the launching intent becomes the fragment's arguments.
			return EditGatewayFragment.NewInstance(Intent.GetStringExtra(ExtraDeviceUID));
		}
	}

	public class EditGatewayFragment : BaseEditGatewayFragment
	{
		public static EditGatewayFragment NewInstance (string deviceUID)
		{
			var fragment = new EditGatewayFragment();
			fragment.Arguments = BaseEditGatewayFragment.CreateArguments(deviceUID);
			return fragment;
		}

		protected override BaseByMeGateway RetrieveGateway(string deviceUID)
		{
			var serviceSource = (IRepositorySource)Context.ApplicationContext;

			return serviceSource.GatewayRepository.GetGateway(AuthenticationManager.User, deviceUID);
		}

		protected override string GetTitle()
		{
			return Activity.GetString(Resource.String.edit_gateway_fragment_text_mygateway);
		}

		protected override bool ShouldShowBackButton()
		{
			return false;
		}

		/// <summary>
		/// The button reads as continue because saving here only moves on to the connection step.
		/// </summary>
		protected override int GetSaveButtonTextResourceId()
		{
			return Resource.String.passwordless_signin_actions_continue;
		}

		protected override void DoSave(string deviceUID, string deviceName)
		{
			// Nothing is written at this point; the validated name travels in the next fragment's
			// arguments.
			PushFragment(RenameGatewayFragment.NewInstance(deviceUID, deviceName));
		}
	}

	public class RenameGatewayFragment : BaseGatewayConnectFragment
	{
		const string ArgumentDeviceName = "ByMeConfigurator.Droid.UI.RenameGatewayFragment.Arguments.DeviceName";

		string deviceName;

		public static RenameGatewayFragment NewInstance(string deviceUID, string deviceName)
		{
			var fragment = new RenameGatewayFragment();
			var args = BaseGatewayConnectFragment.CreateArguments(deviceUID);
			args.PutString(ArgumentDeviceName, deviceName);
			fragment.Arguments = args;
			return fragment;
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			// This is the name validated by the edit form, and DoAction sends it later.
			deviceName = Arguments.GetString(ArgumentDeviceName);
		}

		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			base.OnActivityCreated(savedInstanceState);
			// Connecting starts right away; this step takes no input of its own, which is why its
			// handler hooks are empty.
			DoConnect();
		}

		protected override void HideProgressBar(string message)
		{
			base.HideProgressBar(message);
			// Once the progress indicator is hidden, the user may navigate again.
			NavigationLocked = false;
		}

		protected override BaseByMeGateway RetrieveDevice(string deviceUID)
		{
			var serviceSource = (IRepositorySource)Context.ApplicationContext;

			return serviceSource.GatewayRepository.GetGateway(AuthenticationManager.User, deviceUID);
		}

		protected override int GetLayoutResourceId()
		{
			return Resource.Layout.fragment_connect;
		}

		protected override string GetTitle()
		{
			return GetString(Resource.String.edit_gateway_fragment_text_mygateway);
		}

		protected override void AttachEventHandlers()
		{
		}

		protected override void DetachEventHandlers()
		{
		}

		protected override void DoAction(BaseIpConnectorConnection connection)
		{
			// A false return from the update call ends the session with the generic error message.
			if (!ByMeHelper.UpdateDeviceName(connection, deviceName))
			{
				Disconnect(GetString(Resource.String.connect_error_message_generic));
			}
		}

		protected override void OnConnectionCompleted()
		{
			// Activity is checked before use. The OK result tells the caller that the rename went
			// through.
			if (Activity != null)
			{
				Activity.SetResult(Result.Ok);
				Activity.Finish();
			}
		}

		protected override async void Connection_IpConnectorSuccess(object sender, IpConnectorMessageEventArgs eventArgs)
		{
			var function = eventArgs.Function;
			var response = eventArgs.Response;

			// After discovery, the rename goes on only if the connection reports
			// SFE_Cmd_DeviceName as supported under SF_GatewaySetting. Otherwise it disconnects,
			// with a message chosen by whether the gateway is a Bluetooth model.
			if (function == "sfdiscovery")
			{
				if (ServiceBinder.Service.Connection.IsSFESupported(
						"SF_GatewaySetting",
						"SFE_Cmd_DeviceName"))
				{
					base.Connection_IpConnectorSuccess(sender, eventArgs);
				}
				else
				{
					PCLLogger.Error("Connection_IpConnectorSuccess: UNAVAILABLE SFE. Aborting");

					var errorMSG = (Device.DeviceClass != BaseByMeGateway.ModelClass.Bluetooth) ?
						GetString(Resource.String.connecting_unsupported_by_me_version) :
						GetString(Resource.String.connecting_unsupported_by_hm_version);

					await Disconnect(errorMSG);
				}
			}
			else
			{
				// Every other function goes to the base handling unchanged.
				base.Connection_IpConnectorSuccess(sender, eventArgs);
			}
		}

		protected override async void Connection_IpConnectorExpired(object sender, IpConnectorMessageEventArgs e)
		{
			// An expired request is passed to the base error handler, and then the session closes
			// with the generic error message.
			base.Connection_IpConnectorError(sender, e);

			await Disconnect(GetString(Resource.String.connect_error_message_generic));
		}
	}

	public class DeleteGatewayFragment : BaseGatewayConnectFragment
	{
		System.Threading.CancellationTokenSource timeoutRequestCT;

		const string ArgumentDeviceName = "ByMeConfigurator.Droid.UI.DeleteGatewayFragment.Arguments.DeviceName";

		public static DeleteGatewayFragment NewInstance(string deviceUID)
		{
			var fragment = new DeleteGatewayFragment();
			var args = BaseGatewayConnectFragment.CreateArguments(deviceUID);
			fragment.Arguments = args;
			return fragment;
		}

		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			base.OnActivityCreated(savedInstanceState);
			DoConnect();
		}

		protected override BaseByMeGateway RetrieveDevice(string deviceUID)
		{
			var serviceSource = (IRepositorySource)Context.ApplicationContext;

			return serviceSource.GatewayRepository.GetGateway(AuthenticationManager.User, deviceUID);
		}

		protected override int GetLayoutResourceId()
		{
			return Resource.Layout.fragment_delete_device;
		}

		/// <summary>
		/// After the base disconnect, this finishes the activity unless the message equals the
		/// deleted-success string. Tracing it: null (as sent by DeviceResetCompleted) or the
		/// generic error both finish the activity, while the deleted-success message leaves it
		/// open.
		/// </summary>
		public override async System.Threading.Tasks.Task Disconnect(string message = null)
		{
			await base.Disconnect(message);

			// Conection must remain alive until teh device is effectively deleted
			if(string.IsNullOrWhiteSpace(message) || message != GetString(Resource.String.connect_success_deleted))
			{ 
				OnConnectionCompleted();
			}
		}

		protected override void OnConnectionCompleted()
		{
			if (Activity != null)
			{
				Activity.Finish();
			}
		}

		protected override void DoAction(BaseIpConnectorConnection connection)
		{
			// A failed send ends the session with the generic error; on success the flow waits for
			// OnDoActionReceived.
			if (!ByMeHelper.ResetGateway(connection))
			{
				Disconnect(GetString(Resource.String.connect_error_message_generic));
			}
		}

		protected override async System.Threading.Tasks.Task OnDoActionReceived(BaseIpConnectorConnection connection, LibIpConnector.Messages.Responses.DoActionResponse response)
		{
			// The reset reply is the completion signal for deletion.
			await DeviceResetCompleted();
		}

		async System.Threading.Tasks.Task DeviceResetCompleted()
		{
			timeoutRequestCT?.Cancel();
			// The OK result is set before Disconnect(null) finishes the activity, so the caller
			// receives it.
			Activity.SetResult(Result.Ok);
			await Disconnect(null);
		}
	}

	[Activity(Theme = "@style/AppTheme.Wizard")]
	public class DeleteGatewayActivity : BaseWizardActivity
	{
		public const string ExtraDeviceUID = "ByMeConfigurator.Droid.UI.DeleteGatewayActivity.Extra.DeviceUID";

		protected override AndroidX.Fragment.App.Fragment CreateContainedFragment()
		{
			return DeleteGatewayFragment.NewInstance(Intent.GetStringExtra(ExtraDeviceUID));
		}
	}
}
