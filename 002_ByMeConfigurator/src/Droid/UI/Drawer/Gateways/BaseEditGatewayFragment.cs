/*
 * Shared base for gateway name-editing screens. It reads a device UID from the fragment arguments,
 * asks the subclass for the gateway, and fills in the UID, the model and the current name. The
 * Done key and the save button both run one validation step. Only a name that passes is handed to
 * the subclass's DoSave, together with the UID. The fragment is also the name field's input
 * filter, so it can refuse certain typed or pasted characters. Subclasses choose how the gateway
 * is fetched, the save button label and what saving does.
 */
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.Model;
using System;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.LocalBroadcastManager.Content;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Utils;
using ByMeConfigurator.Droid.UI.Common;
using LibIpConnector.Model;
using LibIpConnector.Model.Events;
using IpConnectorMessageEventArgs = LibIpConnector.Model.Events.IpConnectorMessageEventArgs;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
	public abstract class BaseEditGatewayFragment : BaseDrawerFragment, Android.Text.IInputFilter
	{
		const string ArgumentDeviceUID = "ByMeConfigurator.Droid.UI.BaseEditGatewayFragment.Arguments.DeviceUID";

		BaseByMeGateway device;

		TextView deviceUIDTextView;
		TextView deviceModelTextView;
		protected TextView errorOverlayMessageTV;
		EditText deviceNameEditText;
		Button saveButton;

		protected FrameLayout messageView;
		protected LinearLayout loadingView;
		protected LinearLayout topBar;

		protected abstract BaseByMeGateway RetrieveGateway (string deviceUID);
		protected abstract int GetSaveButtonTextResourceId();
		protected abstract void DoSave(string deviceUID, string deviceName);
		
		/// <summary>
		/// Subclass factories call this so that OnCreate finds the UID under the key it reads back.
		/// </summary>
		protected static Bundle CreateArguments(string deviceUID)
		{
			var args = new Bundle();
			args.PutString(ArgumentDeviceUID, deviceUID);
			return args;
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			var deviceUID = Arguments.GetString(ArgumentDeviceUID);
			device = RetrieveGateway(deviceUID);

			// A missing gateway ends the whole hosting activity, not just this fragment.
			if (device == null)
			{
				PCLLogger.Error("Unable to proceed on null device");
				Activity.Finish();
				return;
			}
		}

		protected override int GetLayoutResourceId()
		{
			return Resource.Layout.fragment_edit_gateway;
		}

		protected override void BindSubviews(View view)
		{
			deviceUIDTextView = view.FindViewById<TextView>(Resource.Id.devideUIDTextView);
			deviceModelTextView = view.FindViewById<TextView>(Resource.Id.modelTextView);

			deviceNameEditText = view.FindViewById<EditText>(Resource.Id.deviceNameEditText);
			saveButton = view.FindViewById<Button>(Resource.Id.saveButton);
			messageView = view.FindViewById<FrameLayout>(Resource.Id.message_view);
			errorOverlayMessageTV = view.FindViewById<TextView>(Resource.Id.error_overlay_message_tv);
			loadingView = view.FindViewById<LinearLayout>(Resource.Id.loadingView);
			topBar = view.FindViewById<LinearLayout>(Resource.Id.top_bar);

			// The view is still created while the activity finishes for a missing gateway.
			if (device == null) return;

			deviceUIDTextView.Text = device.DeviceUID;
			deviceModelTextView.Text = device.ToLocalizedModelName(Context); 
			deviceNameEditText.Text = device.DisplayName;
			saveButton.SetText(GetSaveButtonTextResourceId());
			// SetFilters replaces the field's whole filter array, so FilterFormatted below becomes
			// the only filter on the name.
			deviceNameEditText.SetFilters(new Android.Text.IInputFilter[] { this });
		}

		protected override void AttachEventHandlers()
		{
			deviceNameEditText.EditorAction += DeviceNameEditText_EditorAction;
			saveButton.Click += SaveButton_Click;
		}

		protected override void DetachEventHandlers()
		{
			deviceNameEditText.EditorAction -= DeviceNameEditText_EditorAction;
			saveButton.Click -= SaveButton_Click;
		}

		void DeviceNameEditText_EditorAction(object sender, TextView.EditorActionEventArgs e)
		{
			// The Done key hides the keyboard and then runs the same validated save as the button.
			if (e.ActionId == Android.Views.InputMethods.ImeAction.Done)
			{
				DismissKeyboard();
				DoSave();
			}
		}

		void SaveButton_Click(object sender, EventArgs e)
		{
			DoSave();
		}

		void DoSave()
		{
			var deviceName = deviceNameEditText.Text;

			// A blank name, or one whose byte count from BaseByMeHelper is over 20, is refused:
			// the error shows on the field and the subclass is not called. For example, "   " gets
			// the empty-name message, not the length one, because the blank check is tested first.
			if (string.IsNullOrWhiteSpace(deviceName) || BaseByMeHelper.NumberOfBytesForUtf8String(deviceName) > 20)
			{
				var error = string.IsNullOrWhiteSpace(deviceName) ?
					Activity.GetString(Resource.String.edit_gateway_fragment_text_mygateway_name) :
					Activity.GetString(Resource.String.edit_gateway_fragment_error_mygateway_name);
				deviceNameEditText.Error = error;
				return;
			}

			DoSave(device.DeviceUID, deviceName);
		}

		/// <summary>
		/// This is the Android input-filter hook: returning null keeps the proposed text, and
		/// returning an empty string drops it. The whole span from start to end is dropped if any
		/// char in it is a surrogate or an other-symbol. So pasting "ab" followed by an emoji,
		/// which is a surrogate pair, inserts nothing, not even "ab".
		/// </summary>
		public Java.Lang.ICharSequence FilterFormatted(Java.Lang.ICharSequence source, int start, int end, Android.Text.ISpanned dest, int dstart, int dend)
		{
			for (int i = start; i < end; i++)
			{
				var charType = Java.Lang.Character.GetType(source.CharAt(i));
				if (charType == Java.Lang.Character.Surrogate ||
					charType == Java.Lang.Character.OtherSymbol)
				{
					return new Java.Lang.String("");
				}
			}
			return null;
		}
	}
}
