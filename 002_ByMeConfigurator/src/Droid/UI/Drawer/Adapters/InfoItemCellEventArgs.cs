/*
 * Carries the info item whose row button was tapped.
 */
using System;

using ByMeConfigurator.Droid.Model;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters {
	public class InfoItemCellEventArgs : EventArgs {
		public InfoItem InfoItem { get; internal set; }
	}
}
