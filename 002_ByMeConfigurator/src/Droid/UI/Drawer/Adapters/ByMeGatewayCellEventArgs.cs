/*
 * Carries the gateway whose row's info button was tapped.
 */
using System;

using Android.Views;

using ByMeConfigurator.Common.Model;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters {
	public class ByMeGatewayCellEventArgs : EventArgs {
		public BaseByMeGateway Device { get; internal set; }
	}
}
