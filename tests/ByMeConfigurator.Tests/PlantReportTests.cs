/*
 * UI tests of the plant report flow against loopback gateways. OpenReport walks from the plant
 * list to the report screen. The first test ticks every chart option, saves to a picked file and
 * checks the text against the gateway's Ag JSON. The second keeps the gateway from ever becoming
 * ready and expects the connection error screen.
 */
using System.IO;
using System.Linq;
using Android.App;
using ByMeConfigurator.Droid;
using ByMeConfigurator.Droid.UI.Drawer.Other;
using ByMeConfigurator.Droid.UI.Drawer.Plants;
using Xunit;

namespace ByMeConfigurator.Tests
{
    [Collection("Loopback gateways")]
    public class PlantReportTests : AppTest
    {
        [Fact]
        public void ReportOfAllChartsIsWrittenToThePickedDocument()
        {
            OpenReport();
            // Each id gets the "fragmentActivityMenu_" prefix, so all six chart checkboxes are
            // ticked before confirming.
            foreach (var chart in new[] { "plantChartCB", "devicesChartCB", "applicationsChartCB", "editorApplicationsChartCB", "detailedApplicationsChartCB", "detailedScenesChartCB" })
            {
                Tap("fragmentActivityMenu_" + chart);
            }
            Tap("btn_confirm");
            // Pick supplies the target file under DataDir and returns the path that is read back
            // below.
            var path = Pick(Path.Combine(DataDir, "report.txt"));
            // The result (and the write) comes before the screen is back in front.
            WaitFor(() => Activity is PlantReportActivity);

            var report = File.ReadAllText(path);
            var ag = Gateways[0].Config.Ag;
            // The search is cut off at the upper-cased description heading, so the plant name must
            // appear in the report's header, not just anywhere in it.
            Assert.Contains("Casa Rossi", report.Substring(0, report.IndexOf(GetString(Resource.String.activity_plant_report_desc).ToUpperInvariant())));
            Assert.Contains(Gateways[0].Config.Name, report);
            // Devices, applications, editor applications, applications in detail, scenes.
            foreach (var items in new[] { "devices[*].name", "applications[*].name", "editor[*].name", "applications[*].groups[*].groupAddresses[*].addressKNX", "scenes[*].integrationKNX.GOAddressKNX" })
            {
                // Each JSONPath wildcard selects every matching value in Ag, and each value, cast
                // to string, must appear somewhere in the report.
                Assert.All(ag.SelectTokens(items).Select(t => (string)t), item => Assert.Contains(item, report));
            }
        }

        [Fact]
        public void GatewayNeverReadyEndsInTheTimeoutMessage()
        {
            // int.MaxValue keeps the gateway answering "not ready" on every poll.
            Gateways[0].Config.PlantReportNotReady = int.MaxValue;
            OpenReport();
            // Ten polls three seconds apart.
            Assert.True(DeviceHost.WaitFor(() => Activity is MessageActivity, 60000), Screen);
            WaitForText(GetString(Resource.String.connection_error).ToUpperInvariant());
        }

        // Plant list, Casa Rossi's info, maintenance, report.
        void OpenReport()
        {
            Start();
            Tap("info_button");
            Tap("maintainanceButton");
            Tap("reportButton");
        }
    }
}
