// Stand-in for a gateway on the LAN: ipconnector session/attach websockets, its web page, REST API (GatewayApi.cs) and DNS-SD answer, on one loopback address.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Gateway
{
    public partial class GatewayHost
    {
        public const int SessionPort = 9000;
        public const int AttachPort = 9001;
        public const int WebPort = 443;
        // An MTS takes its firmware and app packages here.
        public const int MtsUploadPort = 8080;
        private const string Protocol = "ipconnector-protocol";
        private const string ConfDocElement = "SFE_State_ConfDoc";
        private const string ThirdPartySF = "SF_ThirdPartyConfiguration";
        // What a backup holds and a restore brings back; the first three are the plant and name.
        private static readonly string[] PlantState = { "name", "plantuid", "plantname", "systemfunctions", "customtexts", "ag", "logicalprograms" };

        private readonly List<Client> clients = new List<Client>();
        private WebApplication app;
        private DnsSdResponder dnsSd;
        private JObject factory;
        private double clockOffset;
        private readonly List<string> log = new List<string>();

        public GatewayConfig Config { get; private set; }

        // Error code sent to a refused attach (PermissionDenied).
        public int RefusalCode { get; set; } = 2;

        public TimeSpan SetupCodeLifetime { get; set; } = TimeSpan.FromMinutes(10);

        // Test hook: the websockets open to this gateway now.
        public int Connections
        {
            get
            {
                lock (clients)
                {
                    return clients.Count;
                }
            }
        }

        public async Task StartAsync(string ipAddress, GatewayConfig config)
        {
            Config = config;
            factory = Snapshot();
            var ip = IPAddress.Parse(ipAddress);
            var certs = Path.Combine(AppContext.BaseDirectory, "certs");
            var issuer = X509Certificate2.CreateFromPemFile(Path.Combine(certs, "ViewProCAInt.pem"), Path.Combine(certs, "ViewProCAInt.key.pem"));
            var https = new HttpsConnectionAdapterOptions { ServerCertificate = LeafCertificate.Create(config.SelfSigned ? null : issuer, ip), ServerCertificateChain = new X509Certificate2Collection(issuer) };

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.Services.AddSingleton<IHostLifetime, NoLifetime>();
            builder.WebHost.ConfigureKestrel(k =>
            {
                foreach (var port in config.Model.StartsWith("MTS") ? new[] { SessionPort, AttachPort, WebPort, MtsUploadPort } : new[] { SessionPort, AttachPort, WebPort })
                {
                    k.Listen(ip, port, l => l.UseHttps(https));
                }
            });
            app = builder.Build();
            app.UseWebSockets();
            app.Map("/wss", ServeWebsocket);
            foreach (var page in new[] { "/", "/vgip/" })
            {
                app.MapGet(page, () => Results.Content("<html><body><h1>" + WebUtility.HtmlEncode(Config.Name) + "</h1><a href=\"/api/v1/system/log\" download>Log</a></body></html>", "text/html")).RequireHost("*:" + WebPort);
            }
            MapApi();
            await app.StartAsync();
            dnsSd = new DnsSdResponder(ip, config, SessionPort);
        }

        public async Task StopAsync()
        {
            dnsSd?.Dispose();
            if (app != null)
            {
                await app.StopAsync();
                await app.DisposeAsync();
            }
        }

        private async Task ServeWebsocket(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest || restarting)
            {
                context.Response.StatusCode = restarting ? 503 : 400;
                return;
            }
            var client = new Client(await context.WebSockets.AcceptWebSocketAsync(context.WebSockets.WebSocketRequestedProtocols.Contains(Protocol) ? Protocol : null), app.Lifetime.ApplicationStopping);
            bool attachSocket = context.Connection.LocalPort == AttachPort;
            lock (clients)
            {
                clients.Add(client);
            }
            try
            {
                string text;
                bool open = true;
                while (open && (text = await client.ReceiveAsync()) != null)
                {
                    JObject request;
                    try
                    {
                        request = JObject.Parse(text);
                    }
                    catch (JsonException)
                    {
                        await client.SendAsync("1");
                        continue;
                    }
                    try
                    {
                        open = attachSocket ? await HandleAttachSocketAsync(client, request) : await HandleSessionSocketAsync(client, request);
                    }
                    catch (Exception e) when (e is not WebSocketException && e is not OperationCanceledException)
                    {
                        await client.SendAsync(Reply(request, e is ArgumentException || e is JsonException || e is FormatException ? 11 : 7));
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException)
            {
            }
            finally
            {
                lock (clients)
                {
                    clients.Remove(client);
                }
            }
        }

        private async Task<bool> HandleSessionSocketAsync(Client client, JObject request)
        {
            if ((string)request["function"] != "session")
            {
                await client.SendAsync(Reply(request, 8));
                return true;
            }
            await client.SendAsync(Reply(request, 0, new JArray(new JObject { ["communication"] = new JObject { ["ipport"] = AttachPort } })));
            return true;
        }

        private async Task<bool> HandleAttachSocketAsync(Client client, JObject request)
        {
            string function = (string)request["function"];
            var args = request["args"] as JArray ?? new JArray();
            long.TryParse((string)request["msgid"], out long msgId);
            client.LastMessageId = Math.Max(client.LastMessageId, msgId);
            if (function != "attach" && (client.Token == null || (string)request["token"] != client.Token))
            {
                await client.SendAsync(Reply(request, 5));
                return true;
            }
            JArray result = null;
            switch (function)
            {
                case "attach":
                    var credential = args[0]["credential"];
                    // A gateway that refuses an installer also closes the socket.
                    if (Config.RefusedUsers.Contains((string)credential["useruid"]))
                    {
                        await client.SendAsync(Reply(request, RefusalCode));
                        await client.CloseAsync();
                        return false;
                    }
                    client.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                    Log((string)credential["username"] + " attached");
                    lock (Config)
                    {
                        result = new JArray(new JObject
                        {
                            ["token"] = client.Token, ["password"] = credential["password"], ["plantuid"] = Config.PlantUid, ["plantname"] = Config.PlantName,
                            ["usertype"] = "inst", ["sfcategory"] = new JArray(Config.SFCategories),
                            ["serverinfo"] = new JObject
                            {
                                ["manufacturertag"] = "Melveto", ["model"] = Config.Model, ["deviceuid"] = Config.Duid, ["mac"] = Config.Mac, ["sfmodelversion"] = "1.0.0",
                                ["softwareversion"] = Config.SoftwareVersion, ["firmwareversion"] = Config.FirmwareVersion, ["dbmodelversion"] = "1",
                                ["hardwareversion"] = Config.HardwareVersion, ["hash"] = "", ["protocolversion"] = "2.2"
                            }
                        });
                    }
                    break;
                case "sfdiscovery":
                    string category = (string)args[0]["sfcategory"];
                    lock (Config)
                    {
                        result = new JArray(Config.SystemFunctions.Where(sf => sf.Category == category && Config.SFCategories.Contains(category)).Select(sf => new JObject
                        {
                            ["idsf"] = sf.IdSf, ["sftype"] = sf.SFType, ["sstype"] = sf.SSType, ["name"] = sf.Name,
                            ["elements"] = new JArray(sf.Elements.Select(e => new JObject { ["sfetype"] = e.SFEType, ["value"] = ValueOf(e), ["enable"] = e.Enable }))
                        }));
                    }
                    break;
                case "getstatus":
                    lock (Config)
                    {
                        result = new JArray(args.Select(a => Status(FindSF((long)a["idsf"]), a["sfetype"].ToObject<List<string>>())));
                    }
                    break;
                case "doaction":
                    lock (Config)
                    {
                        foreach (var a in args)
                        {
                            Apply(FindSF((long)a["idsf"]), (string)a["sfetype"], (string)a["value"]);
                        }
                    }
                    await client.SendAsync(Reply(request, 0));
                    foreach (long idsf in args.Select(a => (long)a["idsf"]).Distinct())
                    {
                        await PushChangeStatusAsync(idsf);
                    }
                    return true;
                case "register":
                case "unregister":
                    lock (clients)
                    {
                        // Element lists add up per SF (an empty list means all of them); unregister takes them away.
                        foreach (var a in args)
                        {
                            long idsf = (long)a["idsf"];
                            var types = a["sfetype"]?.ToObject<List<string>>() ?? new List<string>();
                            client.Registrations.Remove(idsf, out var had);
                            var kept = function == "register"
                                ? (had == null ? types : had.Count == 0 || types.Count == 0 ? new List<string>() : had.Union(types).ToList())
                                : (had == null || had.Count == 0 || types.Count == 0 ? null : had.Except(types).ToList());
                            if (kept != null && (function == "register" || kept.Count > 0))
                            {
                                client.Registrations.Add(idsf, kept);
                            }
                        }
                    }
                    result = new JArray();
                    break;
                case "keepalive":
                    break;
                case "detach":
                    await client.SendAsync(Reply(request, 0));
                    await client.CloseAsync();
                    return false;
                default:
                    await client.SendAsync(Reply(request, 8));
                    return true;
            }
            await client.SendAsync(Reply(request, 0, result));
            return true;
        }

        private async Task PushChangeStatusAsync(long idsf)
        {
            List<(Client Client, List<string> Types)> registered;
            lock (clients)
            {
                registered = clients.Where(c => c.Registrations.ContainsKey(idsf)).Select(c => (c, c.Registrations[idsf])).ToList();
            }
            foreach (var (client, types) in registered)
            {
                JObject status;
                lock (Config)
                {
                    status = Status(FindSF(idsf), types);
                }
                try
                {
                    await client.SendAsync(new JObject
                    {
                        ["function"] = "changestatus", ["type"] = "request", ["source"] = Config.Duid, ["msgid"] = (++client.LastMessageId).ToString(),
                        ["args"] = new JArray(status), ["params"] = new JArray(new JObject { ["requiredresp"] = false })
                    });
                }
                catch (Exception)
                {
                    // A client that went away gets no push.
                }
            }
        }

        private SystemFunction FindSF(long idsf)
        {
            return Config.SystemFunctions.First(sf => sf.IdSf == idsf);
        }

        // Element values of one SF; an empty type list means all of them.
        private JObject Status(SystemFunction sf, List<string> sfeTypes)
        {
            var elements = sf.Elements.Where(e => sfeTypes.Count == 0 || sfeTypes.Contains(e.SFEType));
            return new JObject { ["idsf"] = sf.IdSf, ["elements"] = new JArray(elements.Select(e => new JObject { ["sfetype"] = e.SFEType, ["value"] = ValueOf(e) })) };
        }

        private string ValueOf(SFElement element)
        {
            switch (element.SFEType)
            {
                case ConfDocElement:
                    return Config.ConfDoc();
                case "SFE_State_DateTime":
                    return ((long)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + clockOffset)).ToString(CultureInfo.InvariantCulture);
            }
            return element.Value;
        }

        // Test hook: the current value of an element of the first SF of that type.
        public string ValueOf(string sfType, string sfeType)
        {
            lock (Config)
            {
                return ValueOf(Element(Config.SystemFunctions.First(sf => sf.SFType == sfType), sfeType));
            }
        }

        private static SFElement Element(SystemFunction sf, string sfeType)
        {
            return sf.Elements.FirstOrDefault(e => e.SFEType == sfeType);
        }

        private static void Require(bool valid)
        {
            if (!valid)
            {
                throw new ArgumentException("invalid value");
            }
        }

        // Validates and applies a command; a command SFE_Cmd_X also sets the SF's SFE_State_X.
        private void Apply(SystemFunction sf, string sfeType, string value)
        {
            Log(sf.SFType + " " + sfeType + " = " + value);
            switch (sfeType)
            {
                case "SFE_Cmd_FactoryReset":
                    Require(value == "Reset");
                    Restore(factory, true);
                    Config.PlantUid = Config.PlantName = Config.AdminUid = Config.InstallerUid = "";
                    Config.Name = Config.Duid;
                    clockOffset = 0;
                    return;
                case "SFE_Cmd_Timezone":
                    Require(JObject.Parse(Element(sf, "SFE_State_AvailableTimezones").Value)["timezonesStrings"].Values<string>().Contains(value));
                    break;
                case "SFE_Cmd_DateTimeMode":
                    Require(value == "Auto" || value == "Manual");
                    break;
                case "SFE_Cmd_NTPServerClient":
                    Require(value == "Server" || value == "Client");
                    break;
                case "SFE_Cmd_ConfigCompleted":
                    Require(value == "True" || value == "False");
                    break;
                case "SFE_Cmd_Association":
                    Require(value == "On" || value == "Off");
                    break;
                case "SFE_Cmd_DateTime":
                    clockOffset = double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture) - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    break;
                case "SFE_Cmd_SipAssociations":
                case "SFE_Cmd_CredentialAssociation":
                    JArray.Parse(value);
                    break;
                case "SFE_Cmd_GenerateSetupCode":
                    Require(!string.IsNullOrWhiteSpace(value));
                    Element(sf, "SFE_State_SetupCode").Value = RandomNumberGenerator.GetInt32(100000000).ToString("D8");
                    Element(sf, "SFE_State_SetupCodeExpirationTime").Value = DateTimeOffset.UtcNow.Add(SetupCodeLifetime).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
                    break;
                case "SFE_Cmd_DeleteSetupCode":
                    Require(value == "Remove");
                    ClearSetupCode(sf);
                    break;
                case "SFE_Cmd_ClientDisplayName":
                case "SFE_Cmd_ClientDelete":
                    var list = JArray.Parse(Element(sf, "SFE_State_AssociatedClients").Value);
                    var renamed = sfeType == "SFE_Cmd_ClientDelete" ? null : JObject.Parse(value);
                    var entry = list.FirstOrDefault(c => (string)c["clientid"] == (renamed == null ? value : (string)renamed["clientid"]));
                    Require(entry != null && (renamed == null || !string.IsNullOrWhiteSpace((string)renamed["displayname"])));
                    if (renamed == null)
                    {
                        entry.Remove();
                    }
                    else
                    {
                        entry["displayname"] = renamed["displayname"];
                    }
                    Element(sf, "SFE_State_AssociatedClients").Value = list.ToString(Formatting.None);
                    break;
            }
            sf.Elements.First(e => e.SFEType == sfeType).Value = value;
            var state = sfeType.StartsWith("SFE_Cmd_") ? Element(sf, "SFE_State_" + sfeType.Substring("SFE_Cmd_".Length)) : null;
            if (state != null)
            {
                state.Value = value;
            }
            switch (sfeType)
            {
                case "SFE_Cmd_DeviceName":
                    Config.Name = value;
                    break;
                case "SFE_Cmd_PlantName":
                    Config.PlantName = value;
                    break;
                case "SFE_Cmd_PlantUniqueID":
                    Config.PlantUid = value;
                    break;
            }
        }

        private static void ClearSetupCode(SystemFunction sf)
        {
            Element(sf, "SFE_State_SetupCode").Value = "";
            Element(sf, "SFE_State_SetupCodeExpirationTime").Value = "0";
            Element(sf, "SFE_State_GenerateSetupCode").Value = "";
        }

        // Test hook (and the console's "associate"): the client waiting on the vendor's setup code pairs; registered apps get a changestatus.
        public async Task<string> AssociatePendingClientAsync(string vendor)
        {
            SystemFunction sf;
            string clientId = Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
            lock (Config)
            {
                sf = Config.SystemFunctions.FirstOrDefault(s => s.SFType == ThirdPartySF && string.Equals(s.Name, vendor, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(Element(s, "SFE_State_SetupCode")?.Value) && long.Parse(Element(s, "SFE_State_SetupCodeExpirationTime").Value) > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                if (sf == null)
                {
                    return null;
                }
                var list = JArray.Parse(Element(sf, "SFE_State_AssociatedClients").Value);
                list.Add(new JObject { ["clientid"] = clientId, ["displayname"] = Element(sf, "SFE_State_GenerateSetupCode").Value });
                Element(sf, "SFE_State_AssociatedClients").Value = list.ToString(Formatting.None);
                ClearSetupCode(sf);
                Log(sf.Name + " client " + clientId + " associated");
            }
            await PushChangeStatusAsync(sf.IdSf);
            return clientId;
        }

        private JObject Snapshot()
        {
            var all = JObject.FromObject(Config);
            return new JObject(PlantState.Select(k => new JProperty(k, all[k])));
        }

        private void Restore(JObject state, bool keepPlant)
        {
            var picked = new JObject(PlantState.Skip(keepPlant ? 3 : 0).Where(k => state[k] != null).Select(k => new JProperty(k, state[k])));
            JsonConvert.PopulateObject(picked.ToString(), Config, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }

        private void Log(string line)
        {
            lock (log)
            {
                log.Add(DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) + " " + line);
            }
        }

        private JObject Reply(JObject request, int error, JArray result = null)
        {
            var reply = new JObject
            {
                ["function"] = request["function"], ["type"] = "response", ["source"] = Config.Duid, ["target"] = request["source"],
                ["msgid"] = (string)request["msgid"], ["error"] = error
            };
            if (result != null)
            {
                reply["result"] = result;
            }
            return reply;
        }

        // Leaves SIGTERM/SIGINT to the process instead of the host.
        private class NoLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }

        private class Client
        {
            private readonly WebSocket socket;
            private readonly CancellationToken stopping;
            private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

            public string Token { get; set; }
            public long LastMessageId { get; set; }
            public Dictionary<long, List<string>> Registrations { get; } = new Dictionary<long, List<string>>();

            public Client(WebSocket socket, CancellationToken stopping)
            {
                this.socket = socket;
                this.stopping = stopping;
            }

            public Task SendAsync(JObject message)
            {
                return SendAsync(message.ToString(Formatting.None));
            }

            public async Task SendAsync(string text)
            {
                await sendLock.WaitAsync();
                try
                {
                    await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, stopping);
                }
                finally
                {
                    sendLock.Release();
                }
            }

            // Next text frame, or null once the peer closed.
            public async Task<string> ReceiveAsync()
            {
                var buffer = new byte[8192];
                var text = new MemoryStream();
                WebSocketReceiveResult received;
                do
                {
                    received = await socket.ReceiveAsync(buffer, stopping);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, stopping);
                        return null;
                    }
                    text.Write(buffer, 0, received.Count);
                }
                while (!received.EndOfMessage);
                return Encoding.UTF8.GetString(text.ToArray());
            }

            public void Abort()
            {
                socket.Abort();
            }

            public async Task CloseAsync()
            {
                await sendLock.WaitAsync();
                try
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "detach", stopping);
                }
                finally
                {
                    sendLock.Release();
                }
            }
        }
    }
}
