// An example of the library: finds the gateways on the LAN, connects to one locally, reads its name,
// renames it to the name given on the command line (printing the changestatus push), then detaches.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using LibIpConnector.MDns;
using LibIpConnector.Messages.Requests;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model;
using LibIpConnector.Model.Events;
using Newtonsoft.Json.Linq;

namespace LibIpConnectorExample
{
    public static class Program
    {
        /// <summary>
        /// Each awaited event in RenameAsync faults with a TimeoutException after this long, so a
        /// silent gateway cannot hang the example.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private class ExampleApplicationInfo : IClientApplicationInfo
        {
            public string DeviceUID => "libipconnector-example";
            public string IpAddress => "127.0.0.1";
            public string ManufacturerTag => "Melveto";
            public string ClientTag => "instapp";
            public string SFModelVersion => "1.0.0";
            public string TwoDigitsLanguageCodeOrEnAsDefault => "en";
        }

        /// <summary>
        /// Returns 2 for wrong usage, 1 when no gateway is found or the gateway reports an error,
        /// and 0 after a completed rename and detach.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: LibIpConnectorExample NEW_NAME");
                return 2;
            }

            List<LocalIpConnectorDevice> devices = await IpConnectorSearchService.Search();
            foreach (var found in devices)
            {
                Console.WriteLine("found {0} \"{1}\" ({2}) at {3}:{4}", found.DeviceUID, found.Name, found.Model, found.IpAddress, found.IpPort);
            }
            // Ordering by DeviceUID makes the choice repeatable when several gateways answer: of
            // UIDs "b" and "a", "a" is used.
            var device = devices.OrderBy(d => d.DeviceUID).FirstOrDefault();
            if (device == null)
            {
                Console.Error.WriteLine("no gateway found on the addresses of BYME_DISCOVERY_ADDRESSES");
                return 1;
            }

            // The installer of stubs/Cloud/seed.json; without an association the gateway hands out a password on attach.
            var user = new IpConnectorUser { UserUID = "5b1d7c2e-0001-4c3a-9a11-000000000001", Username = "installer@example.com" };
            var connection = new LocalIpConnectorConnection(user, new ExampleApplicationInfo(), device, null, true);
            // This is set before OpenConnection so the web server's TLS check already uses it, and
            // it also requires the certificate to name the gateway's IP.
            connection.WebserverCustomValidationRequested = certificate => IsSignedByGatewayCA((X509Certificate2)certificate, device.IpAddress);
            // RunContinuationsAsynchronously keeps Main's continuation off the thread that raises
            // the event; TrySetResult turns every error after the first into a no-op.
            var failed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            connection.IpConnectorError += (sender, e) => failed.TrySetResult(string.Format("{0} failed: {1} {2}", e.Function, e.ErrorCode, e.ErrorMessage));

            var run = RenameAsync(connection, args[0]);
            // A gateway error ends the program with 1 even while RenameAsync is still waiting,
            // since WhenAny returns the first task to finish.
            if (await Task.WhenAny(run, failed.Task) == failed.Task)
            {
                Console.Error.WriteLine(failed.Task.Result);
                return 1;
            }
            // Awaiting rethrows any exception from RenameAsync, such as a timeout from Next.
            await run;
            return 0;
        }

        private static async Task RenameAsync(LocalIpConnectorConnection connection, string newName)
        {
            // Each wait is subscribed before the call that triggers its event, so an event raised
            // during or right after the call is not missed.
            var started = Next<WebserverStatusEventArgs>(h => connection.WebserverStarted += h);
            connection.OpenConnection();
            Console.WriteLine("attached to {0}, web app at {1}", connection.TargetDevice.DeviceUID, (await started).Url);

            // Success ignores success events of other functions and completes on the sfdiscovery
            // reply.
            var discovered = Success(connection, "sfdiscovery");
            connection.DiscoverSystemFunctions("ConfGateway");
            foreach (var sf in ((SFDiscoveryResponse)(await discovered).Response).DiscoveryResults)
            {
                Console.WriteLine("  ConfGateway {0} {1} \"{2}\": {3}", sf.SFId, sf.SFType, sf.Name, string.Join(", ", sf.Elements.Select(sfe => sfe.SFEType)));
            }
            // Single throws unless exactly one id matches, so a gateway with zero or several such
            // elements stops the example.
            long confDocId = connection.GetSFIds("SF_GatewaySetting", "SFE_State_ConfDoc").Single();
            long deviceNameId = connection.GetSFIds("SF_GatewaySetting", "SFE_Cmd_DeviceName").Single();

            var status = Success(connection, "getstatus");
            connection.GetStatus(new List<SFStatusRequest> { new SFStatusRequest(confDocId, new List<string> { "SFE_State_ConfDoc" }) });
            Console.WriteLine("name read: \"{0}\"", DisplayName(((GetStatusResponse)(await status).Response).StatusResults[0]));

            // Registration on the ConfDoc is awaited before the rename, so the changestatus push
            // for the new name can be caught.
            var registered = Success(connection, "register");
            connection.Register(new List<SFRegisterRequest> { new SFRegisterRequest(confDocId, new List<string> { "SFE_State_ConfDoc" }) });
            await registered;
            // With no match filter, pushed completes on the first status change of any kind after
            // this point.
            var pushed = Next<IpConnectorMessageEventArgs>(h => connection.IpConnectorStatusChanged += h);
            var done = Success(connection, "doaction");
            connection.DoAction(new List<SFActionRequest> { new SFActionRequest(deviceNameId, "SFE_Cmd_DeviceName", newName) });
            await done;
            // The push may arrive before or after the doaction success; pushed was subscribed
            // earlier, so either order works.
            Console.WriteLine("changestatus push: \"{0}\"", DisplayName(((ChangeStatusResponse)(await pushed).Response).StatusResults[0]));

            var terminated = Next<WebserverStatusEventArgs>(h => connection.WebserverTerminated += h);
            connection.CloseConnection();
            Console.WriteLine("detached{0}", (await terminated).IsUnexpected ? " unexpectedly" : "");
        }

        // The gateway's name is the displayname of its ConfDoc.
        private static string DisplayName(SFStatusResult result)
        {
            // Single throws when the ConfDoc element is absent or repeated; a Value without a
            // displayname key gives null.
            return (string)JObject.Parse(result.Elements.Single(sfe => sfe.SFEType == "SFE_State_ConfDoc").Value)["displayname"];
        }

        /// <summary>
        /// subscribe attaches the handler and match filters events, with null accepting all; only
        /// the first accepted event completes the task.
        /// </summary>
        private static Task<T> Next<T>(Action<EventHandler<T>> subscribe, Func<T, bool> match = null)
        {
            var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            subscribe((sender, e) =>
            {
                if (match == null || match(e))
                {
                    // TrySetResult is used because the handler stays subscribed and later matches
                    // must not throw.
                    next.TrySetResult(e);
                }
            });
            // The returned task faults with a TimeoutException after Timeout; the source itself
            // stays pending.
            return next.Task.WaitAsync(Timeout);
        }

        private static Task<IpConnectorMessageEventArgs> Success(LocalIpConnectorConnection connection, string function)
        {
            return Next<IpConnectorMessageEventArgs>(h => connection.IpConnectorSuccess += h, e => e.Function == function);
        }

        // The gateway's certificate must chain to the gateways' CA (the app's Resources/raw copy) and name the gateway;
        // the CA is trusted for this check only, no certificate store is written.
        private static bool IsSignedByGatewayCA(X509Certificate2 certificate, string ipAddress)
        {
            // The CA files are read from a certs folder beside the executable on each check.
            string certs = Path.Combine(AppContext.BaseDirectory, "certs");
            using (var chain = new X509Chain())
            {
                // CustomRootTrust accepts only roots in CustomTrustStore, not the machine's;
                // revocation is not checked.
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.CustomTrustStore.Add(X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(certs, "ViewProCA.pem"))));
                // The intermediate goes in ExtraStore, where it can help build the chain without
                // being trusted as a root.
                chain.ChainPolicy.ExtraStore.Add(X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(certs, "ViewProCAInt.pem"))));
                // Both must pass: a chain to the CA, and MatchesHostname comparing the IP address
                // with the certificate's names.
                return chain.Build(certificate) && certificate.MatchesHostname(ipAddress);
            }
        }
    }
}
