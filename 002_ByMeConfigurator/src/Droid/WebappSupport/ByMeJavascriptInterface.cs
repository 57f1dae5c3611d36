/*
 * Bridge between the web app's JavaScript and native code. Each exported method forwards a call to
 * the IByMeJavascriptInterfaceImplementor and does nothing when none was given. The two static
 * helpers run JavaScript in the WebView to push data back. Android calls JavascriptInterface
 * methods on a WebView background thread, so implementors must move UI work onto the main thread.
 * The helpers post to the WebView because EvaluateJavascript must run on its UI thread.
 */
using System.Collections.Generic;
using Android.Webkit;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.WebappSupport;
using Java.Interop;

namespace ByMeConfigurator.Droid.WebappSupport
{
    public class ByMeJavascriptInterface : Java.Lang.Object
    {
        private readonly IByMeJavascriptInterfaceImplementor impl;

        public const string JsNamespace = "ByMe_Android";

        public ByMeJavascriptInterface(IByMeJavascriptInterfaceImplementor impl)
        {
            this.impl = impl;
        }

        [JavascriptInterface, Export("onStartupCompleted")]
        public void OnStartupCompleted()
        {
            if (impl != null)
                impl.OnWebappStarted();
        }

        [JavascriptInterface, Export("toggleDrawer")]
        public void ToggleDrawer()
        {
            if (impl != null)
                impl.ToggleDrawer();
        }

        [JavascriptInterface, Export("onGatewayConfigurationChanged")]
        public void OnGatewayConfigurationChanged()
        {
            if (impl != null)
                impl.OnGatewayConfigurationChanged();
        }

        [JavascriptInterface, Export("requestDiscoveredPlantsList")]
        public void RequestDiscoveredPlantsList()
        {
            if (impl != null)
                impl.RequestDiscoveredPlantsList();
        }

        /// <summary>
        /// The page calls the Export names, and several differ from the C# names, such as
        /// importCustomTexts for RequestCustomTextsImport.
        /// </summary>
        [JavascriptInterface, Export("importCustomTexts")]
        public void RequestCustomTextsImport()
        {
            if (impl != null)
                impl.ImportCustomTexts();
        }

        [JavascriptInterface, Export("exportCustomTexts")]
        public void RequestCustomTextsExport()
        {
            if (impl != null)
                impl.ExportCustomTexts();
        }

        [JavascriptInterface, Export("importPlant")]
        public void RequestPlantBackupImport()
        {
            if (impl != null)
                impl.ImportPlantBackup();
        }

        [JavascriptInterface, Export("downloadEtproReport")]
        public void OnDownloadEtproReport(string filename, string content)
        {
            if (impl != null)
                impl.OnDownloadEtproReport(filename, content);
        }

        internal static void SetDiscoveredPlantsList(Android.Webkit.WebView webview, List<Plant> discoveredPlants)
        {
            webview.Post(
                new System.Action( () =>
                webview.EvaluateJavascript(ByMeJavascriptCaller.BuildSetDiscoveredPlantsListJavascriptCall(discoveredPlants, false), null)
                   )
                );
        }

        /// <summary>
        /// content is spliced in verbatim as the CustomEvent options argument, so it must be a
        /// JavaScript object expression. With {detail:{ok:true}}, listeners for etproImportResult
        /// on document read event.detail.ok as true.
        /// </summary>
        internal static void ReportEtproStatus(Android.Webkit.WebView webview, string content)
        {
            var jsString = "var event = new CustomEvent('etproImportResult', " + content + ");  document.dispatchEvent(event);";

            webview.Post(
                new System.Action(() =>
                webview.EvaluateJavascript(jsString, null)
                   )
                );
        }
    }
}
