/*
 * Checks the plant-wide operations that the app runs gateway by gateway on its batch screen,
 * mostly on Casa Rossi made of the AG+ and the office VGIP. All tests but the one adding a gateway
 * call StartOnCasaRossi first. They then start a maintenance action and use WaitForBatchEnd with
 * the row icons expected in gateway order. Afterwards they read each gateway's values and the
 * cloud store. StopOfficeAsync switches the office gateway off, so its row fails, which exercises
 * retry and abort.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Widget;
using ByMeConfigurator.Droid;
using ByMeConfigurator.Droid.UI;
using ByMeConfigurator.Droid.UI.Drawer.Batch;
using Cloud;
using Device;
using Gateway;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ByMeConfigurator.Tests
{
    // Plant operations run on each gateway of a plant in turn (BaseBatchFragment), on "Casa Rossi" with the AG+ and the VGIP.
    [Collection("Loopback gateways")]
    public class BatchJobsTests : AppTest
    {
        /// <summary>
        /// Drawable names of the batch rows, as DeviceHost.DrawableName reports them: one for a
        /// gateway that succeeded, one for a gateway that failed.
        /// </summary>
        const string Ok = "icon_ok", Failed = "icon_tools";

        // The shipped MTS stays in its own plant, unless a test moves it in.
        IEnumerable<GatewayHost> CasaRossi => Gateways.Where(g => g != Mts);

        [Fact]
        public void RenameAPlantRenamesItOnEachGateway()
        {
            StartOnCasaRossi();
            Tap("edit_button");
            Type("plantNameEditText", "Casa Neri");
            Tap("saveButton");

            // Two OK rows: the AG+ and then the office gateway.
            WaitForBatchEnd(Ok, Ok);
            Assert.All(CasaRossi, g => Assert.Equal("Casa Neri", g.Config.PlantName));
            Tap("Close");
            WaitFor(() => Screen.Contains("android:title \"Casa Neri\""));
            // The rename reaches the plant's cloud record as well as the gateways.
            Assert.Equal("Casa Neri", CloudStore.Str(Cloud.Store.Plant("plant-0001"), "plantdisplayname"));
        }

        [Fact]
        public void DateAndTimeGoFromTheMasterGatewaysScreenToEachGateway()
        {
            StartOnCasaRossi();
            Maintenance("dateTimeButton");
            Tap("Europe/Rome");
            // The current zone, Europe/Rome, opens the zone list, and row 1 picks the zone checked
            // below, Europe/London.
            Item("dialogListView", 1);
            Tap("textView_value_dateTimeMode");
            // Row 1 of the mode list is manual date and time, which the master reports as
            // "Manual".
            Item("dialogListView", 1);
            Tap("textView_value_date");
            SetPicker("DatePicker", "2030-01-02");
            Tap("textView_value_time");
            SetPicker("TimePicker", "03:04");
            Tap("button_save");

            WaitForBatchEnd(Ok, Ok);
            Assert.All(CasaRossi, g => Assert.Equal(("Europe/London", "True"), (g.ValueOf("SF_DateTimeConfig", "SFE_State_Timezone"), g.ValueOf("SF_DateTimeConfig", "SFE_Cmd_ConfigCompleted"))));
            var master = Gateways[0];
            // The master, Gateways[0], becomes the NTP server and the office gateway its client.
            Assert.Equal(("Server", "Client"), (master.ValueOf("SF_DateTimeConfig", "SFE_Cmd_NTPServerClient"), Gateways[1].ValueOf("SF_DateTimeConfig", "SFE_Cmd_NTPServerClient")));
            Assert.Equal("Manual", master.ValueOf("SF_DateTimeSetting", "SFE_State_DateTimeMode"));
            // Both ends are Local, so the subtraction gives plain wall-clock seconds. For example,
            // 2030-01-02 03:04 gives 1,893,553,440.
            var set = new DateTime(2030, 1, 2, 3, 4, 0, DateTimeKind.Local) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local);
            // The gateway's value may be up to two minutes later than the set time, covering the
            // time between setting and reading.
            Assert.InRange(long.Parse(master.ValueOf("SF_DateTimeSetting", "SFE_State_DateTime")) - set.TotalSeconds, 0, 120);
        }

        [Fact]
        public void ABluetoothGatewayThatRefusesTheTimeZoneFailsItsRow()
        {
            // The office gateway as a Bluetooth one that knows only Rome's time zone.
            Gateways[1].Config.Model = "BLEG";
            // The office's only zone is Europe/Rome, so the zone chosen at row 1 is refused. Its
            // row fails while the AG+ row succeeds.
            Gateways[1].Config.SystemFunctions.Single(sf => sf.SFType == "SF_DateTimeConfig").Elements.Single(e => e.SFEType == "SFE_State_AvailableTimezones").Value = "{\"timezonesStrings\":[\"Europe/Rome\"]}";
            StartOnCasaRossi();
            Maintenance("dateTimeButton");
            Tap("Europe/Rome");
            Item("dialogListView", 1);
            Tap("button_save");

            WaitForBatchEnd(Ok, Failed);
        }

        [Fact]
        public void SynchronizationComesBackFromTheHomeScreenWithoutStartingAgain()
        {
            StartOnCasaRossi();
            Maintenance("syncButton");
            DialogButton(GetString(Resource.String.proceed));
            WaitFor(() => DeviceHost.Fragments.Any(f => f is BaseBatchFragment));
            DeviceHost.Home();
            // Home and then Recents bring the same task back, and the running batch still ends
            // with two OK rows.
            DeviceHost.Recents();

            WaitForBatchEnd(Ok, Ok);
        }

        [Fact]
        public void ABatchLeftForTheLauncherEndsWithItsScreen()
        {
            StartOnCasaRossi();
            Maintenance("syncButton");
            DialogButton(GetString(Resource.String.proceed));
            WaitFor(() => Screen.Contains(Ok));
            DeviceHost.Home();
            DeviceHost.Launch();

            // Relaunching after the first OK row leaves the batch screen behind. The app lands on
            // the main screen with no gateway connection left open.
            WaitFor(() => Activity is MainActivity && Gateways.All(g => g.Connections == 0));
            DeviceHost.WaitIdle();
        }

        [Fact]
        public void DeliveryPutsTheLocalGatewaysOfThePlantInAssociationMode()
        {
            StartOnCasaRossi();
            Tap("deliverButton");
            WaitForText("Gateway Office");
            Tap("button_list_footer");

            WaitForBatchEnd(Ok, Ok);
            // Delivery puts both gateways' association command into On.
            Assert.All(CasaRossi, g => Assert.Equal("On", g.ValueOf("SF_Association", "SFE_Cmd_Association")));
        }

        [Fact]
        public void AddingAGatewaySynchronizesThePlantWithItsIntercomPanelThenOffersDateAndTime()
        {
            // The MTS, an intercom panel, in Casa Rossi.
            (Mts.Config.PlantUid, Mts.Config.PlantName) = ("plant-0001", "Casa Rossi");
            // The MTS joins the plant both on its own configuration and in its cloud device
            // record.
            Cloud.Store.Device(Mts.Config.Duid).Merge(JObject.Parse(Mts.Config.ConfDoc()));
            Start();
            Item("android:list", 0);
            Tap("addIconImageButton");
            // The office gateway is on the LAN but not yet in the plant, so it is picked from the
            // add list by its text.
            ItemWithText("Gateway Office");
            Tap("saveButton");
            Tap("associate_button");
            Tap("finish_button");
            Item("listview", 0);
            Tap("bottom_button");

            WaitFor(() => Screen.StartsWith("[EditPlantDateTimeActivity]"));
            WaitForText("Europe/Rome");
            Assert.Contains("\"GW0000000004\"", Gateways[1].ValueOf("SF_SIPConfig", "SFE_State_SipAssociations"));
            // Every gateway, the MTS included, lists exactly the DUIDs of the other gateways as
            // credential associations, in any order.
            Assert.All(Gateways, g => Assert.Equal(Gateways.Select(o => o.Config.Duid).Where(d => d != g.Config.Duid).OrderBy(d => d),
                JArray.Parse(g.ValueOf("SF_Association", "SFE_Cmd_CredentialAssociation")).Select(c => (string)c["duid"]).OrderBy(d => d)));
        }

        [Fact]
        public void DeleteAPlantResetsEachGatewayAndRemovesThePlant()
        {
            StartOnCasaRossi();
            Maintenance("deleteButton");
            Confirm();

            WaitForBatchEnd(Ok, Ok);
            // A reset clears each gateway's plant and sets its name back to its DUID.
            Assert.All(CasaRossi, g => Assert.Equal(("", g.Config.Duid), (g.Config.PlantUid, g.Config.Name)));
            Tap("Close");
            WaitForPlantList();
            WaitFor(() => !Screen.Contains("Casa Rossi"));
            Assert.Null(Cloud.Store.Plant("plant-0001"));
        }

        [Fact]
        public async Task RemoveTheAssociationOfAPlantDetachesEachGatewayForcedWhenUnreachableAndLeavesThePlant()
        {
            StartOnCasaRossi();
            await StopOfficeAsync();
            Maintenance("removeAssociationButton");
            Confirm();

            WaitForBatchEnd(Ok, Failed);
            DialogButton(GetString(Resource.String.action_abort));
            WaitForPlantList();
            WaitFor(() => !Screen.Contains("Casa Rossi"));
            // Only the installer's association with the MTS remains, and the plant leaves the
            // user's list. Unlike delete, the plant stays in the cloud.
            Assert.Equal(new[] { Mts.Config.Duid }, Cloud.Store.Users[0].Associations.Keys);
            Assert.DoesNotContain("plant-0001", Cloud.Store.Users[0].Plants);
            Assert.NotNull(Cloud.Store.Plant("plant-0001"));
        }

        [Fact]
        public async Task AnUnreachableGatewayFailsItsRowAndRetryRunsOnlyThatGateway()
        {
            StartOnCasaRossi();
            await StopOfficeAsync();
            Maintenance("deleteButton");
            Confirm();

            WaitForBatchEnd(Ok, Failed);
            DialogButton(GetString(Android.Resource.String.No));
            // Answering No leaves the failed batch open with no close button, so retry stays
            // available.
            Assert.DoesNotContain("close_button \"", Screen);
            // The AG+ was already reset. If retry reset it again, this name would be lost, so the
            // name left unchanged proves the retry ran only the office gateway.
            Gateways[0].Config.Name = "Renamed after the reset";
            Tap("retry_button");
            // One row only: the retry lists just the gateway that failed, and it is still
            // unreachable.
            WaitForBatchEnd(Failed);
            Assert.Contains("Gateway Office", Screen);
            Assert.Equal("Renamed after the reset", Gateways[0].Config.Name);

            DialogButton(GetString(Android.Resource.String.No));
            Back();
            WaitFor(() => Screen.Contains("deleteButton"));
            // The delete never finished on every gateway, so the plant stays in the cloud.
            Assert.NotNull(Cloud.Store.Plant("plant-0001"));
        }

        // The AG+ and the VGIP in "Casa Rossi" (plant-0001), on the LAN and in the cloud, associated with the installer; then its info page.
        void StartOnCasaRossi()
        {
            AddOfficeToPlant("plant-0001", "Casa Rossi");
            Start();
            Tap("info_button");
        }

        // The office gateway is switched off.
        async Task StopOfficeAsync()
        {
            await Gateways[1].StopAsync();
            // Dropped from the list, so CasaRossi and the teardown's StopAsync loop skip the
            // stopped gateway.
            Gateways.RemoveAt(1);
        }

        void ItemWithText(string text)
        {
            WaitForText("\"" + text + "\"");
            var list = View<ListView>("android:list");
            // Finds the row index among the list's children inside DeviceHost.Run. First throws
            // when no row matches, which is why the text is awaited before this.
            Item("android:list", DeviceHost.Run(() => Enumerable.Range(0, list.ChildCount).First(i => list.GetChildAt(i).FindViewById<TextView>(Resource.Id.text1)?.Text == text)));
        }

        void Maintenance(string button)
        {
            Tap("maintainanceButton");
            Tap(button);
        }

        // The warning dialog: "Understood", then OK.
        void Confirm()
        {
            // The confirmation checkbox has to be ticked before the dialog's OK, its negative
            // button, goes ahead.
            Tap("dialogConfirmCB");
            Tap("negativeButton");
        }

        // Sets the date or time picker of the dialog in front and confirms it.
        void SetPicker(string picker, string value)
        {
            Type(picker, value);
            Tap(GetString(Android.Resource.String.Ok));
        }

        // Until the batch shows these row icons (one per gateway, in order) and its close or retry button.
        void WaitForBatchEnd(params string[] icons)
        {
            // The trailing quote matches the button as the screen prints it with its text. The
            // icons must then match in count and order, so an extra or missing row fails the wait.
            WaitFor(() => (Screen.Contains("close_button \"") || Screen.Contains("retry_button \"")) && DeviceHost.Run(() =>
            {
                var list = DeviceHost.Fragments.OfType<BaseBatchFragment>().Single().View.FindViewById<ListView>(Android.Resource.Id.List);
                return Enumerable.Range(0, list.ChildCount).Select(i => DeviceHost.DrawableName(list.GetChildAt(i).FindViewById<ImageView>(Resource.Id.imageView))).SequenceEqual(icons);
            }));
        }
    }
}
