/*
 * Event data for a plant row's info button. The handler gets the plant of the row that was tapped.
 * The setter is internal, so only this assembly can fill it in, as PlantToAddViewHolder does.
 */
using System;
using Android.Graphics;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Droid.UI.Common;
using Android.Views;
using ByMeConfigurator.Common.UI.Drawer;
using Android.Widget;
using Android.Content;
using AndroidX.Core.Content;
using LibIpConnector.Model;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Service;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters
{
    public class PlantCellEventArgs : EventArgs
    {
        public Plant Plant { get; internal set; }

        public PlantCellEventArgs()
        {
        }
    }
}
