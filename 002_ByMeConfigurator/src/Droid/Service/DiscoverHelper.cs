using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;
using Android.Views;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;

namespace ByMeConfigurator.Droid.Service
{
    /// <summary>
    /// Runs a LAN discovery for a list screen and shows its progress view while it runs.
    /// </summary>
    public class DiscoverHelper
    {
        private View progressView;

        /// <summary>
        /// Layouts without a discoverProgressBar simply show no progress.
        /// </summary>
        public void BindSubviews(View view)
        {
            progressView = view.FindViewById(Resource.Id.discoverProgressBar);
        }

        public void StartProgressBar()
        {
            progressView?.Post(() => progressView.Visibility = ViewStates.Visible);
        }

        public void StopProgressBar()
        {
            progressView?.Post(() => progressView.Visibility = ViewStates.Gone);
        }

        public Task<List<BaseByMeGateway>> DoDiscoverDevices(Context context, ByMeHelper byMeHelper)
        {
            return byMeHelper.DiscoverGateways();
        }
    }
}
