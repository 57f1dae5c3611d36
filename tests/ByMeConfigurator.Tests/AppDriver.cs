// The app on the stand-in device, driven as its user drives it, against the cloud and gateway stand-ins on loopback.
// A test class derives from AppTest; each test gets a fresh cloud (seed.json), fresh gateways (gateways.json), a fresh data dir.
//   void Start(bool signIn = true, bool keepLogged = false)  the app from its launcher icon in a new process; signIn: signs in and waits for the plant list
//   void WaitForPlantList()  until the drawer shows the plant list with its rows
//   void Tap(string id) / Type(string id, string text) / Item(string id, int n) / Back() / object Js(string method, params string[] args)
//   T View<T>(string id) where T : View     id = the view's id name as the host prints it ("logoutImageButton", "android:list"), else its text;
//                                          these wait (30 s) until the view is on the front screen (and enabled, for touches)
//   string Screen  the front screen as the host prints it;  void WaitFor(Func<bool> condition) / WaitForText(string text);  void DialogButton(string text)
//   IReadOnlyList<string> Toasts;  Activity Activity;  string GetString(int resId)
//   CloudHost Cloud (Cloud.Store: users, plants, devices...);  List<GatewayHost> Gateways;  Task StopCloudAsync() / StartCloudAsync();  string DataDir
//   GatewayHost Mts;  void OpenMtsMaintenance(string button)  the shipped MTS gateway; the app started, that button of its maintenance screen tapped
//   void AddOfficeToPlant(string plantUid, string plantName)  the VGIP in that plant, on the LAN and in the cloud, associated with the installer
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.App;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid;
using ByMeConfigurator.Droid.UI.Drawer.Plants;
using Cloud;
using Device;
using Gateway;
using Newtonsoft.Json.Linq;
using Xamarin.Auth;
using Xunit;
using Xunit.Sdk;

// One app, one device and fixed loopback addresses per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ByMeConfigurator.Tests
{
    public abstract class AppTest : IAsyncLifetime
    {
        const int Timeout = 30000;

        // The settings are read once per process, so they are set before any test touches the app: a free port for the cloud.
        [ModuleInitializer]
        internal static void Settings()
        {
            var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            Environment.SetEnvironmentVariable("BYME_CLOUD_HOST", "127.0.0.1:" + ((System.Net.IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            Environment.SetEnvironmentVariable("BYME_DISCOVERY_ADDRESSES", Net("127.0.0.2") + "," + Net("127.0.0.3") + "," + Net("127.0.0.4"));
            Environment.SetEnvironmentVariable("BYME_DEVICE_CA", Path.Combine(AppContext.BaseDirectory, "certs", "ViewProCA.pem"));
            // The device's own home, as the console's: .NET's CurrentUser certificate stores, where the device and the app put the test CA, live
            // under it. .NET reads it at the process's first certificate work, here the stand-ins' before the device's start.
            Environment.SetEnvironmentVariable("HOME", Path.Combine(AppContext.BaseDirectory, "device-home"));
        }

        public CloudHost Cloud { get; private set; }

        public List<GatewayHost> Gateways { get; } = new List<GatewayHost>();

        public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "byme-app-" + Guid.NewGuid().ToString("N"));

        public async Task InitializeAsync()
        {
            Environment.SetEnvironmentVariable("BYME_DATA_DIR", DataDir);
            await StartCloudAsync();
            foreach (var config in GatewayConfig.Load())
            {
                var gateway = new GatewayHost();
                config.Ip = Net(config.Ip);
                await gateway.StartAsync(config.Ip, config);
                Gateways.Add(gateway);
            }
        }

        public async Task DisposeAsync()
        {
            // On Android each of these would have ended the app.
            var crashes = DeviceHost.Crashes;
            DeviceHost.Home();
            await StopCloudAsync();
            foreach (var gateway in Gateways)
            {
                await gateway.StopAsync();
            }
            try
            {
                Directory.Delete(DataDir, true);
            }
            catch (IOException)
            {
                // The logger may still be writing its file.
            }
            Assert.Empty(crashes);
        }

        public async Task StartCloudAsync()
        {
            Cloud = await CloudHost.StartAsync("https://" + Environment.GetEnvironmentVariable("BYME_CLOUD_HOST"));
            foreach (var duid in Cloud.Store.Relay.Keys.ToList())
            {
                Cloud.Store.Relay[duid] = System.Text.RegularExpressions.Regex.Replace(Cloud.Store.Relay[duid], @"127\.0\.0\.\d+", m => Net(m.Value));
            }
        }

        // The gateways' loopback subnet (BYME_TEST_NET, default 127.0.0), so that two test runs side by side don't meet.
        internal static string Net(string ip) => (Environment.GetEnvironmentVariable("BYME_TEST_NET") ?? "127.0.0") + ip.Substring(ip.LastIndexOf('.'));

        public async Task StopCloudAsync()
        {
            await (Cloud?.StopAsync() ?? Task.CompletedTask);
            Cloud = null;
        }

        public void Start(bool signIn = true, bool keepLogged = false)
        {
            // A new process: the app's singletons and signed-in user are gone.
            foreach (var field in typeof(ByMeApplication).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters)
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.NonPublic)).Where(f => f.Name == "_instance"))
            {
                field.SetValue(null, null);
            }
            typeof(AuthenticationManager).GetProperty(nameof(AuthenticationManager.User)).SetValue(null, null);
            DeviceHost.Start(typeof(ByMeApplication).Assembly);
            if (signIn)
            {
                WaitFor(() => Activity is WebAuthenticatorActivity);
                if (keepLogged)
                {
                    Tap("android:checkbox");
                }
                Tap("android:button1");
                WaitForPlantList();
            }
        }

        // The MTS10 of Negozio Gialli: the model whose maintenance screen offers backups, third-party clients and logic programs.
        public GatewayHost Mts => Gateways.Single(g => g.Config.Duid == "GW0000000004");

        public void OpenMtsMaintenance(string button)
        {
            Start();
            Type("searchEditText", "Negozio");
            WaitFor(() => View<ListView>("android:list").ChildCount == 1);
            Item("android:list", 0);
            Tap("info_button");
            Tap("maintainanceButton");
            Tap(button);
        }

        public void AddOfficeToPlant(string plantUid, string plantName)
        {
            var office = Gateways[1].Config;
            office.PlantUid = plantUid;
            office.PlantName = plantName;
            Cloud.Store.Devices.Add(JObject.Parse(office.ConfDoc()));
            Cloud.Store.Users[0].Associations[office.Duid] = "assoc-pw-03";
        }

        public void WaitForPlantList() => WaitFor(() => DeviceHost.Fragments.Any(f => f is PlantListFragment) && (Phone.Find("android:list") as ListView)?.ChildCount > 0);

        public Activity Activity => DeviceHost.CurrentActivity;

        public string Screen => Phone.Render();

        public IReadOnlyList<string> Toasts => DeviceHost.Toasts;

        public string GetString(int resId) => DeviceHost.Application.GetString(resId);

        public void WaitFor(Func<bool> condition)
        {
            if (!DeviceHost.WaitFor(condition, Timeout))
            {
                throw new XunitException("Timed out; the screen:\n" + Screen + string.Concat(DeviceHost.Crashes.Select(e => "\ncrash: " + e)));
            }
        }

        public void WaitForText(string text) => WaitFor(() => Screen.Contains(text));

        public T View<T>(string id) where T : View
        {
            View view = null;
            WaitFor(() => (view = Phone.Find(id)) != null);
            return (T)view;
        }

        View Touchable(string id)
        {
            View view = null;
            WaitFor(() => (view = Phone.Find(id)) != null && view.Enabled);
            return view;
        }

        public void Tap(string id) => DeviceHost.Tap(Touchable(id));

        public void Type(string id, string text) => DeviceHost.Type(Touchable(id), text);

        public void Item(string id, int n)
        {
            var list = (ListView)Touchable(id);
            WaitFor(() => list.ChildCount > n);
            DeviceHost.Item(list, n);
        }

        public void Back() => DeviceHost.Back();

        public object Js(string method, params string[] args) => DeviceHost.CallJavascript(Phone.WebView(), method, args);

        public void DialogButton(string text)
        {
            WaitFor(() => DeviceHost.Dialogs.Count > 0);
            Tap(text);
        }

        // Answers the document picker in front with this path.
        public string Pick(string path)
        {
            WaitFor(() => Activity is ExternalActivity);
            ((ExternalActivity)Activity).Answer(path);
            return path;
        }
    }
}
