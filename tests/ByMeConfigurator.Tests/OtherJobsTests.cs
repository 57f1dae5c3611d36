/*
 * UI tests for developer options, custom-text import and export through the web app, file
 * downloads started by the page, the page's JavaScript dialogs, and leaving the sync screen early.
 * Most tests start with Connect, which opens the first plant's first gateway, waits for the HTTPS
 * web app and calls onStartupCompleted. Calls into the web app then open activities whose document
 * pickers Pick answers with a path under DataDir. Results are checked on the gateway config, on
 * the written file or on the current Activity.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Droid;
using ByMeConfigurator.Droid.UI;
using ByMeConfigurator.Droid.UI.Drawer.Other;
using Device;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ByMeConfigurator.Tests
{
    [Collection("Loopback gateways")]
    public class OtherJobsTests : AppTest
    {
        // The sixth tap on the plant list's title opens developer options; yesterday's log is the second row.
        [Fact]
        public void DeveloperOptionsSetTheLogLevelExportAndRemoveALogFile()
        {
            // The log is named with PCLLogger.LogFilenameFormat in the invariant culture and
            // written before Start, so it is already on disk when the developer options list is
            // built.
            var yesterday = DateTime.Now.AddDays(-1);
            var log = Path.Combine(DataDir, "logs", yesterday.ToString(PCLLogger.LogFilenameFormat, CultureInfo.InvariantCulture) + ".log");
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            File.WriteAllText(log, "yesterday's run\n");
            Start();
            for (int i = 0; i < 6; i++)
            {
                Tap("unsafeModeButton");
            }
            WaitFor(() => Activity is DeveloperOptionsActivity);
            // The first tap leaves the level at Info and the second at Debug.
            Tap("debugLogLevel");
            Assert.Equal(PCLLogger.LogLevel.Info, PCLLogger.MinLogLevel);
            Tap("debugLogLevel");
            Assert.Equal(PCLLogger.LogLevel.Debug, PCLLogger.MinLogLevel);

            // Waits for a row text that begins with yesterday's short date, formatted in the
            // current culture, followed by a space.
            WaitForText("\"" + yesterday.ToString("d") + " ");
            TapInRow(1, Resource.Id.exportButton);
            var exported = Pick(Path.Combine(DataDir, "exported.log"));
            // The export is read as UTF-16 (Encoding.Unicode) and must equal the original text.
            // The loop polls until the whole file has been written.
            WaitFor(() => File.Exists(exported) && File.ReadAllText(exported, Encoding.Unicode) == "yesterday's run\n");

            TapInRow(1, Resource.Id.deleteButton);
            var list = View<ListView>("android:list");
            // Deletion has to remove the file from disk and also leave a single row in the list.
            WaitFor(() => !File.Exists(log) && list.ChildCount == 1);
        }

        [Fact]
        public void TheWebAppExportsTheGatewaysCustomTextsToAPickedDocument()
        {
            Connect();
            Js("exportCustomTexts");
            WaitFor(() => Activity is ExportCustomTextsActivity);
            Tap("exportButton");
            var exported = Pick(Path.Combine(DataDir, "texts.json"));
            WaitFor(() => Activity is MainActivity);
            // DeepEquals compares the JSON structure, so formatting differences in the exported
            // file do not matter.
            Assert.True(JToken.DeepEquals(Gateways[0].Config.CustomTexts, JToken.Parse(File.ReadAllText(exported))));
        }

        [Fact]
        public void TheWebAppImportsCustomTextsFromAPickedFile()
        {
            Connect();
            // Valid custom-texts JSON, which should change scene 1's text on the gateway.
            Import("{\"scenes\":{\"1\":\"Buonanotte\"}}");
            WaitFor(() => Activity is MainActivity);
            Assert.Equal("Buonanotte", (string)Gateways[0].Config.CustomTexts["scenes"]["1"]);
        }

        [Fact]
        public void ImportingAFileThatIsNotCustomTextsJsonShowsTheErrorAndChangesNothing()
        {
            Connect();
            var before = Gateways[0].Config.CustomTexts.ToString();
            // This content is not JSON. The error must show, the import screen must stay open and
            // the gateway's texts must stay the same.
            Import("scenes: Buonanotte");
            WaitForText("GW_INVALID_CUSTOM_TEXTS");
            Assert.True(Activity is ImportCustomTextsActivity);
            Assert.Equal(before, Gateways[0].Config.CustomTexts.ToString());
        }

        [Fact]
        public void ADownloadLinkOnThePageSavesTheFileToAPickedDocument()
        {
            Connect();
            // The page asks the WebView to download the gateway log.
            DeviceHost.Download(Phone.WebView(), "/api/v1/system/log");
            WaitFor(() => Activity is ExternalActivity);
            // The name the picker suggests begins with the gateway's DUID and an underscore.
            Assert.StartsWith(Gateways[0].Config.Duid + "_", ((ExternalActivity)Activity).Title);
            var saved = Pick(Path.Combine(DataDir, "gateway.log"));
            // The saved file must hold the gateway log, which contains its record of the attach.
            WaitFor(() => File.Exists(saved) && File.ReadAllText(saved).Contains("installer@example.com attached"));
        }

        [Fact]
        public void ADownloadLinkTheGatewayRefusesOpensNoPicker()
        {
            Connect();
            DeviceHost.Download(Phone.WebView(), "/api/v1/system/no-such-file");
            // When no picker opens, the app's log is the only trace, so the test waits for the
            // error line in any log file.
            WaitFor(() => Directory.GetFiles(Path.Combine(DataDir, "logs")).Any(f => File.ReadAllText(f).Contains("Error trying to download log at url")));
            // The half-second pause gives a late picker time to appear before the test asserts
            // that none did.
            Thread.Sleep(500);
            Assert.False(Activity is ExternalActivity);
        }

        [Fact]
        public void TheWebAppsEtproReportIsSavedToAPickedDocument()
        {
            Connect();
            Js("downloadEtproReport", "report.txt", "ETPRO report");
            WaitFor(() => Activity is ExternalActivity);
            Assert.Equal("report.txt", ((ExternalActivity)Activity).Title);
            var saved = Pick(Path.Combine(DataDir, "report.txt"));
            WaitFor(() => File.Exists(saved) && File.ReadAllText(saved) == "ETPRO report");
        }

        [Fact]
        public async Task ThePagesAlertAndConfirmAreTheDevicesDialogs()
        {
            Connect();
            // true makes a confirm: answering No must complete it with false. The alert below
            // (false) must complete with true once dismissed.
            var confirm = DeviceHost.JsDialog(Phone.WebView(), "Delete the scene?", true);
            WaitForText("Delete the scene?");
            DialogButton(GetString(Android.Resource.String.No));
            Assert.False(await confirm);
            var alert = DeviceHost.JsDialog(Phone.WebView(), "Scene deleted", false);
            WaitForText("Scene deleted");
            DialogButton(GetString(Android.Resource.String.Yes));
            Assert.True(await alert);
        }

        // Back while the cloud has not answered yet: the sync ends on a screen that is gone, and the app goes on.
        [Fact]
        public async Task LeavingTheSyncScreenBeforeTheCloudAnswersEndsQuietly()
        {
            Start();
            // The cloud is stopped and a listener that never replies takes its host and port, so
            // the sync request connects and then waits.
            var cloud = new Uri(Cloud.Url);
            await StopCloudAsync();
            var silent = new TcpListener(IPAddress.Parse(cloud.Host), cloud.Port);
            silent.Start();
            Tap("syncImageButton");
            // The accepted connection stays open while the test goes Back and is closed when the
            // using block ends.
            using (var held = await silent.AcceptTcpClientAsync())
            {
                WaitFor(() => Activity is AppSyncActivity);
                Back();
                WaitFor(() => Activity is MainActivity);
            }
            silent.Stop();
            // After the app goes idle it must still be on MainActivity; the screen dump is the
            // failure message.
            DeviceHost.WaitIdle();
            Assert.True(Activity is MainActivity, Screen);
        }

        // The plant's first gateway, connected from the drawer, with its web app started.
        void Connect()
        {
            Start();
            Item("android:list", 0);
            Item("android:list", 0);
            // Waits until the WebView has loaded an https URL before calling into the page.
            WaitFor(() => Phone.WebView().Url?.StartsWith("https") == true);
            Js("onStartupCompleted");
        }

        void Import(string content)
        {
            // The same texts.json as the export test, overwritten with the given content for each
            // import.
            var file = Path.Combine(DataDir, "texts.json");
            File.WriteAllText(file, content);
            Js("importCustomTexts");
            WaitFor(() => Activity is ImportCustomTextsActivity);
            Tap("importButton");
            Pick(file);
        }

        void TapInRow(int row, int id)
        {
            var list = View<ListView>("android:list");
            // The view is looked up on the UI thread through DeviceHost.Run; row counts the list's
            // visible children.
            DeviceHost.Tap(DeviceHost.Run(() => list.GetChildAt(row).FindViewById(id)));
        }

    }
}
