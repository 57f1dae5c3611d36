/*
 * Shows a firmware update menu fragment in a wizard screen, built from the device identifier and
 * update flag in the launching intent, and keeps the screen on; closing disconnects that fragment
 * and finishes unless navigation is locked.
 */
using Android.App;
using Android.OS;
using Android.Views;
using AndroidX.Fragment.App;
using ByMeConfigurator.Droid.UI.Common;
using System;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
	[Activity(Theme = "@style/AppTheme.Wizard")]
	public class FirmwareUpdateMenuActivity : BaseWizardActivity
	{
		public const string ExtraDeviceUID = "ByMeConfigurator.Droid.UI.FirmwareUpdateMenuActivity.Extra.DeviceUID";
		public const string ExtraIsAnMtsAppUpdate = "ByMeConfigurator.Droid.UI.FirmwareUpdateMenuActivity.Extra.IsUpgrade";


		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);
			IsCloseButtonVisible = false;
		}

		protected override Fragment CreateContainedFragment()
		{
			string deviceUid = Intent.GetStringExtra(ExtraDeviceUID);
			// A missing flag defaults to false.
			bool isAnUpdate = Intent.GetBooleanExtra(ExtraIsAnMtsAppUpdate, false);
			return FirmwareUpdateMenuFragment.NewInstance(deviceUid, isAnUpdate);
		}

		protected override void CloseButton_Click(object sender, EventArgs e)
		{
			// While navigation is locked, clicking close does nothing and the activity stays open.
			if (!NavigationLocked)
			{
				var manager = SupportFragmentManager;
				foreach (Fragment fragment in manager.Fragments)
				{
					// Only the first matching fragment is disconnected; Finish still runs when
					// none is found.
					if (fragment is FirmwareUpdateMenuFragment)
					{
						((FirmwareUpdateMenuFragment)fragment).Disconnect(null);
						break;
					}
				}

				Finish();
			}
		}
	}
}
