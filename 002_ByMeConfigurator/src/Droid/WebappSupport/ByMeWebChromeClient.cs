/*
 * Shows the page's alert and confirm calls as native ByMeAlertDialog dialogs instead of the
 * WebView defaults.
 */
using System;
using Android.Util;
using Android.Webkit;
using ByMeConfigurator.Droid.UI.Common;
using Java.Interop;

namespace ByMeConfigurator.Droid.WebappSupport
{
    public class ByMeWebChromeClient : WebChromeClient
    {
        Android.App.Activity context;

        public ByMeWebChromeClient(Android.App.Activity context)
        {
            this.context = context;
        }

        /// <summary>
        /// Returning true tells the WebView the dialog is handled here, so the script waits until a
        /// button calls Confirm or Cancel on result; Yes confirms and No cancels.
        /// </summary>
        public override bool OnJsConfirm(WebView view, string url, string message, JsResult result)
        {
            var builder = new ByMeAlertDialog(context, false);
            builder.SetMessage(message);
            builder.SetPositiveButton(context.GetString(Android.Resource.String.Yes), (sender, e) => { result?.Confirm(); });
            builder.SetNeutralButton(context.GetString(Android.Resource.String.No), (sender, e) => { result?.Cancel(); });
            builder.Show();

            return true;
        }

        public override bool OnJsAlert(WebView view, string url, string message, JsResult result)
        {
            var builder = new ByMeAlertDialog(context, false);
            builder.SetMessage(message);
            // The alert's single button uses the Yes string and only confirms.
            builder.SetNeutralButton(context.GetString(Android.Resource.String.Yes), (sender, e) => { result?.Confirm(); });
            builder.Show();
            return true;
        }
    }
}
