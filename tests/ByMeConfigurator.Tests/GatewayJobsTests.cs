/*
 * Drives the Android app through its screens against loopback gateways and a fake cloud, then
 * checks the effects both on the gateway hosts (configuration, connection count) and in the cloud
 * store. Most tests start the app, open a plant from the drawer list by its text, and act on its
 * gateway. ItemWithText finds a list row by collecting the texts of all its views.
 * MoveLivingOffTheLan restarts Living on another address and registers a relay URL for it, so it
 * can be reached only through the cloud.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid;
using ByMeConfigurator.Droid.UI;
using Cloud;
using Device;
using Gateway;
using Xunit;

namespace ByMeConfigurator.Tests
{
    /// <summary>
    /// xUnit runs test classes in the same collection one after another, so these tests never share
    /// the loopback gateways at the same time.
    /// </summary>
    [Collection("Loopback gateways")]
    public class GatewayJobsTests : AppTest
    {
        /// <summary>
        /// Living is the gateway in Gateways[0] and Office the one in Gateways[1].
        /// </summary>
        const string Living = "GW0000000002", Office = "GW0000000003";

        /// <summary>
        /// Single throws if the cloud store holds no user, or more than one user, named installer.
        /// </summary>
        CloudUser Installer => Cloud.Store.Users.Single(u => u.Username == "installer");

        ByMeApplication App => (ByMeApplication)DeviceHost.Application;

        GatewayHost LivingGateway => Gateways[0];

        // Taps the row of the drawer's list that shows this text.
        void ItemWithText(string text)
        {
            WaitForText("\"" + text + "\"");
            var list = View<ListView>("android:list");
            // The row index is computed inside DeviceHost.Run; First throws if no laid-out row
            // contains the text, since a ListView's children are only the rows currently shown.
            Item("android:list", DeviceHost.Run(() => Enumerable.Range(0, list.ChildCount).First(i => Texts(list.GetChildAt(i)).Contains(text))));
        }

        /// <summary>
        /// Depth-first: groups recurse into their children, TextViews (buttons included, since
        /// Button derives from TextView) yield their text, and any other view yields nothing.
        /// </summary>
        static IEnumerable<string> Texts(View view) =>
            view is ViewGroup group ? Enumerable.Range(0, group.ChildCount).SelectMany(i => Texts(group.GetChildAt(i))) : view is TextView text ? new[] { text.Text } : new string[0];

        // Casa Rossi with its gateway Living.
        void OpenCasaRossi()
        {
            ItemWithText("Casa Rossi");
            WaitForText("Gateway Living");
        }

        /// <summary>
        /// Url is null until a page loads; the ?. and == true make that count as not yet loaded.
        /// </summary>
        void WaitForWebApp(string origin) => WaitFor(() => Activity is MainActivity && Phone.WebView().Url?.StartsWith(origin) == true);

        // Taps Living in its plant's list and waits until the web view loads its web app.
        void ConnectLiving()
        {
            OpenCasaRossi();
            Item("android:list", 0);
            WaitForLivingWebApp();
        }

        /// <summary>
        /// On the LAN the web app is served by the gateway itself on port 443.
        /// </summary>
        void WaitForLivingWebApp() => WaitForWebApp("https://" + LivingGateway.Config.Ip + ":443/");

        // Living answers no longer on the LAN, only through the cloud's relay.
        async Task MoveLivingOffTheLan()
        {
            // The configuration is kept before stopping, so the new host starts with the same
            // identity at the new address.
            var config = LivingGateway.Config;
            await LivingGateway.StopAsync();
            config.Ip = Net("127.0.0.5");
            // The stopped host is replaced in slot 0, so LivingGateway refers to the new one from
            // now on.
            Gateways[0] = new GatewayHost();
            await LivingGateway.StartAsync(config.Ip, config);
            // The relay entry is what lets the cloud hand the app a route to Living.
            Cloud.Store.Relay[Living] = "wss://" + config.Ip + ":9001/wss";
        }

        /// <summary>
        /// ImageResource is a non-public property read through reflection; if the property is
        /// missing, GetProperty returns null and the call throws.
        /// </summary>
        static int ImageOf(ImageView view) => (int)typeof(ImageView).GetProperty("ImageResource", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);

        [Fact]
        public void DiscoveryMarksTheGatewaysFoundOnTheLanAsLocal()
        {
            Start();
            // Both gateways must be discovered before the plant opens, or the icon could show a
            // state from before discovery.
            WaitFor(() => IpConnectorManager.Instance.IsDiscovered(Living) && IpConnectorManager.Instance.IsDiscovered(Office));
            OpenCasaRossi();
            Assert.Equal(Resource.Drawable.local_connection, ImageOf(View<ImageView>("imageView")));
        }

        [Fact]
        public void AddGatewayAssociatesAFoundGatewayWithThePlant()
        {
            Start();
            ItemWithText("Ufficio Bianchi");
            Tap("addIconImageButton");
            ItemWithText("Gateway Office");
            Type("deviceNameEditText", "Office hall");
            Tap("saveButton");
            Tap("associate_button");
            Tap("finish_button");
            WaitFor(() => Screen.StartsWith("[PlantSyncStartActivity]"));
            Back();
            WaitForText("\"Office hall\"");

            Assert.Equal("plant-0002", Gateways[1].Config.PlantUid);
            Assert.Equal("Office hall", Gateways[1].Config.Name);
            Assert.True(Installer.Associations.ContainsKey(Office));
            Assert.Equal("plant-0002", CloudStore.Str(Cloud.Store.Device(Office), "plantuid"));
        }

        [Fact]
        public void AddExistingPlantAddsAPlantFoundOnTheLan()
        {
            // The plant leaves the installer's cloud list while the Office gateway still reports
            // it, so it can only be found on the LAN.
            Installer.Plants.Remove("plant-0002");
            Gateways[1].Config.PlantUid = "plant-0002";
            Gateways[1].Config.PlantName = "Ufficio Bianchi";
            Start();
            Tap("addImageButton");
            Tap("addExistingPlantButton");
            ItemWithText("Ufficio Bianchi");
            Tap("dialogConfirmCB");
            DialogButton(GetString(Resource.String.alert_yes));
            WaitForPlantList();
            WaitForText("Ufficio Bianchi");
            Assert.Contains("plant-0002", Installer.Plants);
        }

        [Fact]
        public void ConnectOpensTheWebAppAndTheNextStartReconnects()
        {
            Start(keepLogged: true);
            ConnectLiving();
            Js("onStartupCompleted");
            WaitFor(() => !Screen.Contains("idleView"));
            Assert.Equal(1, LivingGateway.Connections);

            // With a zero delay, going Home detaches at once; the finally block restores the
            // static 30000 so later tests keep the usual delay.
            MainActivity.DelayedDetachTimeoutMillis = 0;
            try
            {
                DeviceHost.Home();
                WaitFor(() => LivingGateway.Connections == 0);
            }
            finally
            {
                MainActivity.DelayedDetachTimeoutMillis = 30000;
            }
            // The first Start used keepLogged, so this start skips sign-in and should reconnect to
            // Living on its own.
            Start(signIn: false);
            WaitForLivingWebApp();
        }

        [Fact]
        public void AGatewayThatRefusesTheInstallerSaysSoAndKeepsNoConnection()
        {
            // Adding the installer's sub to RefusedUsers makes Living reject this user.
            LivingGateway.Config.RefusedUsers.Add(Installer.Sub);
            Start();
            OpenCasaRossi();
            Item("android:list", 0);
            WaitForText(GetString(Resource.String.error_text_connectionNotAllowed));
            DialogButton(GetString(Resource.String.modal_text_close));
            WaitFor(() => LivingGateway.Connections == 0);
            Assert.Null(App.MainConnectionController.ConnectedDeviceUID);
        }

        [Fact]
        public async Task AGatewayWhoseCertificateTheBundledCaDidNotSignIsRefused()
        {
            await LivingGateway.StopAsync();
            // The gateway is stopped and restarted so the self-signed setting takes effect.
            LivingGateway.Config.SelfSigned = true;
            await LivingGateway.StartAsync(LivingGateway.Config.Ip, LivingGateway.Config);
            Start();
            OpenCasaRossi();
            Item("android:list", 0);
            WaitForText(GetString(Resource.String.error_text_communicationError));
            Assert.Equal(0, LivingGateway.Connections);
        }

        [Fact]
        public void GatewayInfoShowsTheConfigurationAndConnectsAndDisconnects()
        {
            Start();
            OpenCasaRossi();
            Tap("info_button");
            WaitForText(LivingGateway.Config.Mac);
            WaitForText(LivingGateway.Config.FirmwareVersion);
            Tap("connectButton");
            WaitForLivingWebApp();

            Tap("openDrawerImageButton");
            OpenCasaRossi();
            Tap("info_button");
            Tap("disconnectButton");
            View<Button>("connectButton");
            WaitFor(() => LivingGateway.Connections == 0);
        }

        [Fact]
        public void RenameWritesTheNameToTheGatewayAndTheCloud()
        {
            Start();
            OpenCasaRossi();
            Tap("info_button");
            Tap("edit_button");
            // An empty name must be rejected with a field error before a valid name is saved.
            Type("deviceNameEditText", "");
            Tap("saveButton");
            WaitFor(() => View<EditText>("deviceNameEditText").Error == "Enter a gateway name.");
            Type("deviceNameEditText", "Living room");
            Tap("saveButton");
            WaitFor(() => Screen.StartsWith("[MainActivity]"));
            WaitForText("\"Living room\"");
            Assert.Equal("Living room", LivingGateway.Config.Name);
            Assert.Equal("Living room", CloudStore.Str(Cloud.Store.Device(Living), "displayname"));
        }

        [Fact]
        public void DeleteResetsTheGatewayAndRemovesItFromThePlant()
        {
            Start();
            OpenCasaRossi();
            Tap("info_button");
            Tap("maintainanceButton");
            Tap("delete_button");
            Tap("dialogConfirmCB");
            DialogButton(GetString(Resource.String.button_continueAnyway));
            WaitFor(() => Screen.Contains("PlantListFragment"));
            // After the reset the gateway reports an empty plant id, and the cloud no longer has
            // the device or the installer's association.
            Assert.Equal("", LivingGateway.Config.PlantUid);
            Assert.Null(Cloud.Store.Device(Living));
            Assert.False(Installer.Associations.ContainsKey(Living));
            ItemWithText("Casa Rossi");
            WaitFor(() => Screen.Contains("PlantGatewayListFragment"));
            Assert.DoesNotContain("Gateway Living", Screen);
        }

        [Fact]
        public async Task ARemoteGatewayConnectsThroughTheCloudRelayAfterOneTokenRefresh()
        {
            await MoveLivingOffTheLan();
            // Tokens issued during this Start last 3 seconds; restoring 3600 afterwards makes the
            // refreshed token long-lived.
            Cloud.TokenSeconds = 3;
            Start();
            Cloud.TokenSeconds = 3600;
            OpenCasaRossi();
            // The relay refuses the expired token (1008); the app refreshes it and connects again.
            WaitFor(() => Cloud.UserOf(AuthenticationManager.User.Token) == null);
            Item("android:list", 0);
            // The web app now loads through the cloud's relay path for Living instead of from its
            // LAN address.
            WaitForWebApp(Cloud.Url + "/ngvcloud/proxyvpnauth/vimaruser/" + Living + "/https");
            Assert.Equal(1, LivingGateway.Connections);
        }

        [Fact]
        public void TheWebAppCallsIntoTheApp()
        {
            Start();
            ConnectLiving();
            LivingGateway.Config.Name = "Renamed on the gateway";
            Js("onGatewayConfigurationChanged");
            // The app answers the web app's call by pushing the gateway's new name to the cloud.
            WaitFor(() => CloudStore.Str(Cloud.Store.Device(Living), "displayname") == "Renamed on the gateway");

            Js("requestDiscoveredPlantsList");
            // The reply reaches the web app as an evaluated setDiscoveredPlantsList call that
            // includes plant-0001.
            WaitFor(() => DeviceHost.EvaluatedJavascript(Phone.WebView()).Any(s => s.StartsWith("setDiscoveredPlantsList(") && s.Contains("plant-0001")));

            Js("toggleDrawer");
            WaitForPlantList();
        }
    }
}
