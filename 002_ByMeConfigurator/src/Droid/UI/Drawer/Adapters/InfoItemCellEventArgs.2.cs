using System;
using Android.Content;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Droid.Model;
using ByMeConfigurator.Droid.UI.Common;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters
{
    /// <summary>
    /// Carries the info item whose cell raised the event.
    /// </summary>
    public class InfoItemCellEventArgs : EventArgs
    {
        public InfoItem InfoItem { get; internal set; }

        public InfoItemCellEventArgs()
        {
        }
    }
}
