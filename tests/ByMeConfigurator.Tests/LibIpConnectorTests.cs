/*
 * Exercises the connector library against loopback gateway hosts that a shared fixture starts once
 * for the class and stops after its last test. Each test builds a connection to the first gateway
 * through NewConnection, which installs a CA-chain check as the certificate validation hook. Tests
 * then await connection events, turned into tasks by NextSuccess or a TaskCompletionSource and
 * each bounded by the ten-second Timeout. ConnectAsync, DiscoverAsync and GetDisplayNameAsync are
 * chained in that order, because GetSFIds can only resolve the id that status, register and action
 * requests need once discovery has finished. The fixture's gateways are shared by every test in
 * the class, so a change one test makes, such as a rename, stays for the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Gateway;
using LibIpConnector;
using LibIpConnector.MDns;
using LibIpConnector.Messages.Requests;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model;
using LibIpConnector.Model.Events;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ByMeConfigurator.Tests
{
    /// <summary>
    /// xUnit calls InitializeAsync before the first test of a class that uses this fixture and
    /// DisposeAsync after its last one.
    /// </summary>
    public class GatewayFixture : IAsyncLifetime
    {
        /// <summary>
        /// Added to every gateway's refused-user list so that
        /// RefusedAttachRaisesErrorAndNoWebserver can connect with it and be turned away.
        /// </summary>
        public const string RefusedUserUID = "refused-installer";

        public List<GatewayHost> Gateways { get; } = new List<GatewayHost>();

        public async Task InitializeAsync()
        {
            // Set before any gateway starts. The three loopback addresses go through AppTest.Net,
            // the same mapping applied to each config's Ip below, and are joined with commas.
            Environment.SetEnvironmentVariable("BYME_DISCOVERY_ADDRESSES", string.Join(",", new[] { "127.0.0.2", "127.0.0.3", "127.0.0.4" }.Select(AppTest.Net)));
            foreach (var config in GatewayConfig.Load())
            {
                // The refused user and the mapped Ip are written into the config before
                // StartAsync, so the host starts with them in place.
                config.RefusedUsers.Add(RefusedUserUID);
                config.Ip = AppTest.Net(config.Ip);
                var gateway = new GatewayHost();
                await gateway.StartAsync(config.Ip, config);
                Gateways.Add(gateway);
            }
        }

        public async Task DisposeAsync()
        {
            // Stops the gateways one at a time, in the order they were started.
            foreach (var gateway in Gateways)
            {
                await gateway.StopAsync();
            }
        }
    }

    /// <summary>
    /// xUnit runs the tests of one collection one after another, so this class and the app test
    /// classes that share the name never drive the loopback gateways at the same time.
    /// </summary>
    [Collection("Loopback gateways")]
    public class LibIpConnectorTests : IClassFixture<GatewayFixture>
    {
        /// <summary>
        /// Bounds every awaited event, so an event that never comes fails the test with a
        /// TimeoutException instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private readonly GatewayFixture fixture;
        /// <summary>
        /// Counts IsSignedByTestCA calls. xUnit creates a new instance of the class for each test,
        /// so the count starts at zero in every test.
        /// </summary>
        private int validations;

        public LibIpConnectorTests(GatewayFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The local-connection tests all target the first gateway the fixture started.
        /// </summary>
        private GatewayConfig Gateway => fixture.Gateways[0].Config;

        private class App : IClientApplicationInfo
        {
            public string DeviceUID => "app-test-device";
            public string IpAddress => "127.0.0.1";
            public string ManufacturerTag => "Melveto";
            public string ClientTag => "instapp";
            public string SFModelVersion => "1.0.0";
            public string TwoDigitsLanguageCodeOrEnAsDefault => "it";
        }

        private LocalIpConnectorConnection NewConnection(string userUID = "installer-1")
        {
            // The device descriptor is built entirely from the gateway config, with
            // GatewayHost.SessionPort as its port.
            var device = new LocalIpConnectorDevice(Gateway.Duid, Gateway.Model, Gateway.Ip, GatewayHost.SessionPort, Gateway.Name, Gateway.PlantUid, Gateway.PlantName, Gateway.Mac, Gateway.AdminUid, Gateway.InstallerUid);
            var user = new IpConnectorUser { UserUID = userUID, Username = "installer", Password = "pw-1" };
            var connection = new LocalIpConnectorConnection(user, new App(), device, null, true);
            // Assigned before the connection is returned, so the hook is already in place when the
            // caller calls OpenConnection.
            connection.WebserverCustomValidationRequested = IsSignedByTestCA;
            return connection;
        }

        // The gateway certificate must chain to the app's CA resources.
        private bool IsSignedByTestCA(object certificate)
        {
            // Counted before any check, so a call that fails validation is counted too.
            validations++;
            string raw = Path.Combine(AppContext.BaseDirectory, "Resources", "raw");
            using (var chain = new X509Chain())
            {
                // With CustomRootTrust the chain can only end at the root added below, never at a
                // root from the system store. NoCheck keeps Build from doing any revocation
                // lookup.
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.CustomTrustStore.Add(X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(raw, "ViewProCA.pem"))));
                // The intermediate in ExtraStore can help complete the chain, but it is not
                // accepted as a trust anchor.
                chain.ChainPolicy.ExtraStore.Add(X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(raw, "ViewProCAInt.pem"))));
                // The hook receives an object; anything that is not an X509Certificate2 throws
                // InvalidCastException here. The result is true only if the chain reaches the test
                // root.
                return chain.Build((X509Certificate2)certificate);
            }
        }

        /// <summary>
        /// Resolves with the first IpConnectorSuccess whose Function matches and ignores all
        /// others. Callers create the task before sending the request, so a reply that arrives
        /// quickly is not missed.
        /// </summary>
        private static Task<IpConnectorMessageEventArgs> NextSuccess(LocalIpConnectorConnection connection, string function)
        {
            // RunContinuationsAsynchronously keeps the awaiting test code off the thread that
            // raises the event.
            var done = new TaskCompletionSource<IpConnectorMessageEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Declared first as null so that the lambda can refer to itself and unsubscribe once
            // it matches.
            EventHandler<IpConnectorMessageEventArgs> handler = null;
            handler = (sender, e) =>
            {
                if (e.Function == function)
                {
                    connection.IpConnectorSuccess -= handler;
                    done.TrySetResult(e);
                }
            };
            connection.IpConnectorSuccess += handler;
            return done.Task.WaitAsync(Timeout);
        }

        /// <summary>
        /// Subscribes to WebserverStarted before OpenConnection so that the event cannot fire
        /// unobserved, then returns the connection together with the event's arguments.
        /// </summary>
        private async Task<(LocalIpConnectorConnection, WebserverStatusEventArgs)> ConnectAsync()
        {
            var connection = NewConnection();
            var started = new TaskCompletionSource<WebserverStatusEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            connection.WebserverStarted += (sender, e) => started.TrySetResult(e);
            connection.OpenConnection();
            return (connection, await started.Task.WaitAsync(Timeout));
        }

        private async Task<long> DiscoverAsync(LocalIpConnectorConnection connection)
        {
            var discovered = NextSuccess(connection, "sfdiscovery");
            connection.DiscoverSystemFunctions("ConfGateway");
            await discovered;
            // Single throws if discovery yields no id, or more than one, for this SF and element
            // pair.
            return connection.GetSFIds("SF_GatewaySetting", "SFE_State_ConfDoc").Single();
        }

        private static async Task<string> GetDisplayNameAsync(LocalIpConnectorConnection connection, long id)
        {
            var status = NextSuccess(connection, "getstatus");
            connection.GetStatus(new List<SFStatusRequest> { new SFStatusRequest(id, new List<string> { "SFE_State_ConfDoc" }) });
            // Only one element of one SF was requested, so the first element of the first result
            // is the one asked for. Its Value is a JSON object that carries displayname.
            var element = ((GetStatusResponse)(await status).Response).StatusResults[0].Elements[0];
            Assert.Equal("SFE_State_ConfDoc", element.SFEType);
            return (string)JObject.Parse(element.Value)["displayname"];
        }

        [Fact]
        public async Task SearchFindsEveryGateway()
        {
            var devices = await IpConnectorSearchService.Search(1);

            foreach (var config in fixture.Gateways.Select(g => g.Config))
            {
                // Every fixture gateway must appear exactly once in the search results, matched by
                // DUID, with the address, session port, model and plant from its config.
                var device = Assert.Single(devices, d => d.DeviceUID == config.Duid);
                Assert.Equal(config.Ip, device.IpAddress);
                Assert.Equal(GatewayHost.SessionPort, device.IpPort);
                Assert.Equal(config.Model, device.Model);
                Assert.Equal(config.PlantUid, device.PlantUID);
            }
        }

        [Fact]
        public async Task LocalConnectStartsWebserver()
        {
            var (connection, started) = await ConnectAsync();

            // The URL is the gateway's Ip over https on port 443, followed by "/#".
            Assert.Equal("https://" + Gateway.Ip + ":443/#", started.Url);
            Assert.False(string.IsNullOrEmpty(started.AttachToken));
            Assert.True(validations >= 2);
            connection.CloseConnection();
        }

        [Fact]
        public async Task DiscoveryFillsSupportChecks()
        {
            var (connection, _) = await ConnectAsync();

            long id = await DiscoverAsync(connection);

            // The discovered id must equal the IdSf that the gateway config declares for
            // SF_GatewaySetting.
            Assert.Equal(Gateway.SystemFunctions.Single(sf => sf.SFType == "SF_GatewaySetting").IdSf, id);
            Assert.True(connection.IsSFCategorySupported("ConfGateway"));
            Assert.True(connection.IsSFSupported("SF_Association"));
            Assert.True(connection.IsSFESupported("SF_GatewaySetting", "SFE_Cmd_DeviceName"));
            Assert.False(connection.IsSFESupported("SF_GatewaySetting", "SFE_Cmd_Unknown"));
            // An SF type that discovery did not report throws instead of returning an empty list.
            Assert.Throws<UnsupportedSFException>(() => connection.GetSFIds("SF_DateTimeUnknown", "SFE_State_DateTime"));
            connection.CloseConnection();
        }

        [Fact]
        public async Task DoActionRenamesAndPushesChangeStatus()
        {
            var (connection, _) = await ConnectAsync();
            long id = await DiscoverAsync(connection);
            // The random six-character hex suffix gives a name that differs from any earlier
            // rename of the shared gateway, which the next line checks.
            string newName = "Renamed " + Guid.NewGuid().ToString("N").Substring(0, 6);
            Assert.NotEqual(newName, await GetDisplayNameAsync(connection, id));
            // Registering for SFE_State_ConfDoc on this id is what the test relies on to get the
            // change-status push after the rename.
            var registered = NextSuccess(connection, "register");
            connection.Register(new List<SFRegisterRequest> { new SFRegisterRequest(id, new List<string> { "SFE_State_ConfDoc" }) });
            await registered;
            var changed = new TaskCompletionSource<IpConnectorMessageEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            connection.IpConnectorStatusChanged += (sender, e) => changed.TrySetResult(e);

            var done = NextSuccess(connection, "doaction");
            // The command is sent to whichever SF carries SFE_Cmd_DeviceName, while the push below
            // is expected for the id of the state element.
            connection.DoAction(new List<SFActionRequest> { new SFActionRequest(connection.GetSFIds("SF_GatewaySetting", "SFE_Cmd_DeviceName").Single(), "SFE_Cmd_DeviceName", newName) });
            await done;

            // Awaited only after the doaction success. The TaskCompletionSource keeps the first
            // status change it receives.
            var push = ((ChangeStatusResponse)(await changed.Task.WaitAsync(Timeout)).Response).StatusResults[0];
            Assert.Equal(id, push.SFId);
            Assert.Equal(newName, (string)JObject.Parse(push.Elements[0].Value)["displayname"]);
            // Reading the status again shows the new name was stored by the gateway, not only
            // pushed.
            Assert.Equal(newName, await GetDisplayNameAsync(connection, id));
            connection.CloseConnection();
        }

        [Fact]
        public async Task UnregisterIsAnswered()
        {
            var (connection, _) = await ConnectAsync();
            long id = await DiscoverAsync(connection);

            var unregistered = NextSuccess(connection, "unregister");
            // Unregister returns the message id as soon as it sends; the success reply must carry
            // the same id, which ties the reply to this request.
            string messageId = connection.Unregister(new List<SFUnregisterRequest> { new SFUnregisterRequest(id) });

            Assert.Equal(messageId, (await unregistered).Response.MessageId);
            connection.CloseConnection();
        }

        [Fact]
        public async Task DetachTerminatesWebserver()
        {
            var (connection, _) = await ConnectAsync();
            var terminated = new TaskCompletionSource<WebserverStatusEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Subscribed before CloseConnection so the termination event is caught.
            connection.WebserverTerminated += (sender, e) => terminated.TrySetResult(e);

            connection.CloseConnection();

            // A close the client asked for reports IsUnexpected false, unlike the cloud-ended
            // session in the relay test.
            Assert.False((await terminated.Task.WaitAsync(Timeout)).IsUnexpected);
            Assert.False(connection.AttachCompleted);
            Assert.False(connection.AttachWebsocketIsOpen);
        }

        [Fact]
        public async Task RefusedAttachRaisesErrorAndNoWebserver()
        {
            var connection = NewConnection(GatewayFixture.RefusedUserUID);
            bool started = false;
            // Checked only after the termination event, so a start raised at any time before then
            // would still fail the test.
            connection.WebserverStarted += (sender, e) => started = true;
            var error = new TaskCompletionSource<IpConnectorMessageEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            connection.IpConnectorError += (sender, e) => error.TrySetResult(e);
            var terminated = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            connection.WebserverTerminated += (sender, e) => terminated.TrySetResult(true);

            connection.OpenConnection();

            var e = await error.Task.WaitAsync(Timeout);
            Assert.Equal("attach", e.Function);
            // The error code arrives as an int, so the enum value is cast for the comparison.
            Assert.Equal((int)IpConnectorConnectionError.ERROR_ACL, e.ErrorCode);
            await terminated.Task.WaitAsync(Timeout);
            Assert.False(started);
            Assert.False(connection.AttachCompleted);
        }

        [Fact]
        public async Task RelayConnectionWithoutLoggerEndsWhenTheCloudRefusesItsToken()
        {
            // Puts the CA named by BYME_DEVICE_CA into the current user's root store so the cloud
            // host's TLS certificate validates.
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(X509Certificate2.CreateFromPem(File.ReadAllText(Environment.GetEnvironmentVariable("BYME_DEVICE_CA"))));
            }
            var cloud = await Cloud.CloudHost.StartAsync("https://" + Environment.GetEnvironmentVariable("BYME_CLOUD_HOST"));
            // The device carries a token the cloud host refuses, so opening the relay connection
            // cannot succeed with it.
            var device = new VCloudIpConnectorDevice(Gateway.Duid, Environment.GetEnvironmentVariable("BYME_CLOUD_HOST"), "stale-token", Gateway.Model);
            int refreshes = 0;
            // The refresh callback counts its calls and returns null, so no new device or token is
            // ever supplied; the test expects exactly one call, followed by an unexpected
            // termination.
            var connection = new VCloudIpConnectorConnection(new IpConnectorUser { UserUID = "installer-1" }, new App(), device, null, duid =>
            {
                refreshes++;
                return Task.FromResult<VCloudIpConnectorDevice>(null);
            });
            var terminated = new TaskCompletionSource<WebserverStatusEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            connection.WebserverTerminated += (sender, e) => terminated.TrySetResult(e);

            try
            {
                connection.OpenConnection();

                Assert.True((await terminated.Task.WaitAsync(Timeout)).IsUnexpected);
                Assert.Equal(1, refreshes);
            }
            finally
            {
                // The next tests' cloud takes the same port.
                await cloud.StopAsync();
            }
        }
    }
}
