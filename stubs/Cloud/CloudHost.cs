// Stand-in for the cloud: the sign-in server (OpenID Connect code flow), the installer REST API under /ngvcloud/ and the websocket relay to gateways.
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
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
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud
{
    public class CloudHost
    {
        private const string Realm = "/auth/realms/cloudusers";
        private byte[] signingKey = RandomNumberGenerator.GetBytes(32);
        private readonly ConcurrentDictionary<string, CloudUser> codes = new ConcurrentDictionary<string, CloudUser>();
        private readonly ConcurrentDictionary<string, CloudUser> refreshTokens = new ConcurrentDictionary<string, CloudUser>();
        // Codes of sign-ins where the user ticked "keep me signed in"; their token answer says keep_logged.
        private readonly ConcurrentDictionary<string, bool> keepLoggedCodes = new ConcurrentDictionary<string, bool>();
        private X509Certificate2 rootCa, issuer;
        private HttpClient gatewayClient;
        private WebApplication app;
        // The file that keeps the store and what was issued across starts, as a server's database; null: in memory only.
        private string statePath;

        public CloudStore Store { get; private set; }
        // expires_in of the access tokens issued from now on.
        public int TokenSeconds { get; set; } = 3600;
        // While set, every connection is dropped unanswered, as when the phone has no network.
        public bool Unreachable { get; set; }
        public string Url => app.Urls.First();

        // Cloud [url] [tokenSeconds]; the url defaults to https://$BYME_CLOUD_HOST, else https://127.0.0.1:5443; the state is kept in $BYME_CLOUD_STATE when set.
        public static async Task Main(string[] args)
        {
            string cloudHost = Environment.GetEnvironmentVariable("BYME_CLOUD_HOST");
            var host = await StartAsync(args.Length > 0 ? args[0] : "https://" + (string.IsNullOrEmpty(cloudHost) ? "127.0.0.1:5443" : cloudHost), null, Environment.GetEnvironmentVariable("BYME_CLOUD_STATE"));
            if (args.Length > 1)
            {
                host.TokenSeconds = int.Parse(args[1]);
            }
            Console.WriteLine("Cloud stand-in listening on " + host.Url);
            await host.app.WaitForShutdownAsync();
        }

        // With statePath, starts from that file when it exists (else from the seed) and writes it after each change.
        public static async Task<CloudHost> StartAsync(string url = "https://127.0.0.1:5443", string seedPath = null, string statePath = null)
        {
            var host = new CloudHost { statePath = string.IsNullOrEmpty(statePath) ? null : statePath };
            if (host.statePath != null && File.Exists(host.statePath))
            {
                var state = JsonConvert.DeserializeObject<CloudState>(File.ReadAllText(host.statePath));
                host.Store = state.Store;
                host.signingKey = state.SigningKey;
                foreach (var token in state.RefreshTokens)
                {
                    host.refreshTokens[token.Key] = state.Store.Users.First(u => u.Sub == token.Value);
                }
            }
            else
            {
                host.Store = CloudStore.Load(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            }
            var uri = new Uri(url);
            var certs = Path.Combine(AppContext.BaseDirectory, "certs");
            host.rootCa = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(certs, "ViewProCA.pem")));
            host.issuer = X509Certificate2.CreateFromPemFile(Path.Combine(certs, "ViewProCAInt.pem"), Path.Combine(certs, "ViewProCAInt.key.pem"));
            host.gatewayClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, ServerCertificateCustomValidationCallback = host.IsGatewayCertificate });
            var https = new HttpsConnectionAdapterOptions { ServerCertificate = Gateway.LeafCertificate.Create(host.issuer, IPAddress.Loopback, "localhost"), ServerCertificateChain = new X509Certificate2Collection(host.issuer) };

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.TryParse(uri.Host, out var ip) ? ip : IPAddress.Loopback, uri.Port, l => l.UseHttps(https)));
            var app = host.app = builder.Build();
            app.Use(async (HttpContext c, RequestDelegate next) =>
            {
                if (host.Unreachable)
                {
                    c.Abort();
                    return;
                }
                await next(c);
                if (c.Request.Method != "GET")
                {
                    host.Save();
                }
            });
            app.UseWebSockets();
            host.MapSignIn();
            CloudApi.Map(app.MapGroup("/ngvcloud/inst").AddEndpointFilter(async (ctx, next) =>
            {
                string auth = ctx.HttpContext.Request.Headers.Authorization;
                var user = auth != null && auth.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) ? host.UserOf(auth.Substring(7)) : null;
                if (user == null)
                {
                    return Results.Unauthorized();
                }
                ctx.HttpContext.Items["user"] = user;
                return await next(ctx);
            }), host.Store);
            app.Map("/wssmqtt/deviceproxy", host.Relay);
            app.Map("/ngvcloud/proxyvpnauth/vimaruser/{duid}/{proto}/{**rest}", host.Proxy);
            app.Map("/ngvcloud/proxyvpn/{duid}/{proto}/{**rest}", host.Proxy);
            await app.StartAsync();
            return host;
        }

        public async Task StopAsync()
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }

        private void MapSignIn()
        {
            // The discovery answer has no jwks_uri, subject_types_supported or
            // id_token_signing_alg_values_supported, which OpenID Connect Discovery requires of a
            // provider; clients here cannot fetch a key to check token signatures, since tokens
            // are signed with a secret HMAC key.
            app.MapGet(Realm + "/.well-known/openid-configuration", (HttpContext c) =>
            {
                string issuerUrl = "https://" + c.Request.Host + Realm;
                return CloudApi.Json(new JObject
                {
                    ["issuer"] = issuerUrl,
                    ["authorization_endpoint"] = issuerUrl + "/protocol/openid-connect/auth",
                    ["token_endpoint"] = issuerUrl + "/protocol/openid-connect/token",
                    ["end_session_endpoint"] = issuerUrl + "/protocol/openid-connect/logout",
                    ["response_types_supported"] = new JArray("code"),
                    ["grant_types_supported"] = new JArray("authorization_code", "refresh_token")
                });
            });
            // Approves at once the user named by login_hint or username (name or e-mail), else the first seeded user; an unknown name gets the page again with its message.
            app.MapMethods(Realm + "/protocol/openid-connect/auth", new[] { "GET", "POST" }, async (HttpContext c) =>
            {
                // Unlike an OpenID Connect provider, which authenticates the user before it issues
                // a code, this stub checks no password: any known name or e-mail, or no name at
                // all, gets a code at once, and client_id, scope and nonce are never read.
                var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : null;
                string P(string name) => form != null && form.ContainsKey(name) ? form[name].ToString() : c.Request.Query[name].ToString();
                string redirect = P("redirect_uri");
                if (redirect == "" || P("response_type") != "code")
                {
                    return Results.BadRequest();
                }
                string login = P("login_hint") != "" ? P("login_hint") : P("username");
                var user = login == "" ? Store.Users.FirstOrDefault() : Store.Users.FirstOrDefault(u => string.Equals(u.Username, login, StringComparison.OrdinalIgnoreCase) || string.Equals(u.Email, login, StringComparison.OrdinalIgnoreCase));
                if (user == null)
                {
                    return Results.Content("Invalid username or password.", "text/plain");
                }
                string code = NewId();
                codes[code] = user;
                keepLoggedCodes[code] = P("keep_logged") == "on";
                // When the request had no state, this stub still sends an empty state parameter;
                // an OAuth server sends state back only when the client sent one.
                return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "state=" + Uri.EscapeDataString(P("state")) + "&code=" + code);
            });
            app.MapPost(Realm + "/protocol/openid-connect/token", async (HttpContext c) =>
            {
                var form = await c.Request.ReadFormAsync();
                string grant = form["grant_type"];
                CloudUser user = null;
                // The stub neither authenticates the client nor checks that redirect_uri matches
                // the one given at sign-in, and its codes never expire until they are used, unlike
                // an OAuth server, which does all three.
                bool granted = grant == "authorization_code" ? codes.TryRemove(form["code"].ToString(), out user)
                    : grant == "refresh_token" && refreshTokens.TryRemove(form["refresh_token"].ToString(), out user);
                if (!granted)
                {
                    return Results.Content("{\"error\":\"invalid_grant\"}", "application/json", null, 400);
                }
                string refresh = NewId();
                refreshTokens[refresh] = user;
                string access = AccessToken(user);
                // Here the id_token is the access token itself, with only sub, email,
                // preferred_username and exp. An OpenID Connect ID token must also carry iss, aud
                // and iat, and must echo any nonce.
                var answer = new JObject { ["access_token"] = access, ["token_type"] = "bearer", ["expires_in"] = TokenSeconds, ["refresh_token"] = refresh, ["id_token"] = access, ["scope"] = "openid" };
                if (grant == "authorization_code" && keepLoggedCodes.TryRemove(form["code"].ToString(), out bool keep) && keep)
                {
                    answer["keep_logged"] = "true";
                }
                return CloudApi.Json(answer);
            });
            app.MapPost(Realm + "/protocol/openid-connect/logout", async (HttpContext c) =>
            {
                // This stub takes a POST form with refresh_token and answers 204. OpenID Connect
                // RP-initiated logout at end_session_endpoint is a browser request that ends the
                // session and may redirect to post_logout_redirect_uri.
                refreshTokens.TryRemove((await c.Request.ReadFormAsync())["refresh_token"].ToString(), out _);
                return Results.NoContent();
            });
        }

        private void Save()
        {
            if (statePath == null)
            {
                return;
            }
            lock (Store)
            {
                var state = new CloudState { Store = Store, SigningKey = signingKey, RefreshTokens = refreshTokens.ToDictionary(t => t.Key, t => t.Value.Sub) };
                File.WriteAllText(statePath + ".tmp", JsonConvert.SerializeObject(state, Formatting.Indented));
                File.Move(statePath + ".tmp", statePath, true);
            }
        }

        private static string NewId()
        {
            return Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));
        }

        // header.payload.signature, HMAC-SHA256 with a key made at start.
        private string AccessToken(CloudUser user)
        {
            var claims = new JObject { ["sub"] = user.Sub, ["email"] = user.Email, ["preferred_username"] = user.Username, ["exp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + TokenSeconds };
            string unsigned = Base64Url.EncodeToString(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(claims.ToString(Formatting.None)));
            return unsigned + "." + Signature(unsigned);
        }

        private string Signature(string unsigned)
        {
            return Base64Url.EncodeToString(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(unsigned)));
        }

        // The user an access token was issued to; null when it is not one of ours or has expired.
        public CloudUser UserOf(string token)
        {
            string[] parts = token?.Split('.');
            if (parts?.Length != 3 || parts[2] != Signature(parts[0] + "." + parts[1]))
            {
                return null;
            }
            var claims = JObject.Parse(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1])));
            if ((long)claims["exp"] <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                return null;
            }
            lock (Store)
            {
                return Store.Users.FirstOrDefault(u => u.Sub == (string)claims["sub"]);
            }
        }

        // wss://host/wssmqtt/deviceproxy?duid=..&access_token=..: relays frames to the gateway's attach websocket.
        private async Task Relay(HttpContext c)
        {
            if (!c.WebSockets.IsWebSocketRequest)
            {
                c.Response.StatusCode = 400;
                return;
            }
            string duid = c.Request.Query["duid"];
            var user = UserOf(c.Request.Query["access_token"]);
            string target = null;
            bool allowed;
            lock (Store)
            {
                allowed = user != null && duid != null && user.Associations.ContainsKey(duid) && Store.Relay.TryGetValue(duid, out target);
            }
            var protocols = c.WebSockets.WebSocketRequestedProtocols;
            using var client = await c.WebSockets.AcceptWebSocketAsync(protocols.FirstOrDefault());
            if (!allowed)
            {
                await client.CloseAsync(WebSocketCloseStatus.PolicyViolation, "unauthorized", CancellationToken.None);
                return;
            }
            using var gateway = new ClientWebSocket();
            foreach (var protocol in protocols)
            {
                gateway.Options.AddSubProtocol(protocol);
            }
            gateway.Options.RemoteCertificateValidationCallback = IsGatewayCertificate;
            try
            {
                await gateway.ConnectAsync(new Uri(target), CancellationToken.None);
            }
            catch (WebSocketException)
            {
                await client.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "gateway unreachable", CancellationToken.None);
                return;
            }
            await Task.WhenAll(Pump(client, gateway), Pump(gateway, client));
        }

        // The gateway's web server and REST API, reached at the relay's address: the user's token comes as "code" (web app) or as bearer (API).
        private async Task Proxy(HttpContext c, string duid, string proto, string rest)
        {
            string auth = c.Request.Headers.Authorization;
            var user = UserOf(c.Request.Query["code"].FirstOrDefault() ?? auth?.Substring(auth.IndexOf(' ') + 1));
            string target = null;
            lock (Store)
            {
                if (user == null || !user.Associations.ContainsKey(duid) || !Store.Relay.TryGetValue(duid, out target))
                {
                    c.Response.StatusCode = 401;
                    return;
                }
            }
            var request = new HttpRequestMessage(new HttpMethod(c.Request.Method), proto + "://" + new Uri(target).Host + "/" + rest + c.Request.QueryString);
            if (c.Request.ContentType != null)
            {
                request.Content = new StreamContent(c.Request.Body);
                request.Content.Headers.TryAddWithoutValidation("Content-Type", c.Request.ContentType);
            }
            foreach (var name in new[] { "Cookie", "Token", "X-Language" })
            {
                request.Headers.TryAddWithoutValidation(name, c.Request.Headers[name].ToArray());
            }
            using var response = await gatewayClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            c.Response.StatusCode = (int)response.StatusCode;
            c.Response.ContentType = response.Content.Headers.ContentType?.ToString();
            c.Response.Headers.Location = response.Headers.Location?.OriginalString;
            await response.Content.CopyToAsync(c.Response.Body);
        }

        private bool IsGatewayCertificate(object sender, X509Certificate certificate, X509Chain sentChain, SslPolicyErrors errors)
        {
            if ((errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                return false;
            }
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(rootCa);
            chain.ChainPolicy.ExtraStore.Add(issuer);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build((X509Certificate2)certificate);
        }

        private static async Task Pump(WebSocket from, WebSocket to)
        {
            var buffer = new byte[16384];
            try
            {
                while (true)
                {
                    var received = await from.ReceiveAsync(buffer, CancellationToken.None);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        await to.CloseOutputAsync(received.CloseStatus ?? WebSocketCloseStatus.NormalClosure, received.CloseStatusDescription, CancellationToken.None);
                        return;
                    }
                    await to.SendAsync(buffer.AsMemory(0, received.Count), received.MessageType, received.EndOfMessage, CancellationToken.None);
                }
            }
            catch (Exception)
            {
                to.Abort();
            }
        }
    }

    // What the state file holds: the store, the key that signs access tokens, refresh token -> user's sub.
    internal class CloudState
    {
        public CloudStore Store { get; set; }
        public byte[] SigningKey { get; set; }
        public Dictionary<string, string> RefreshTokens { get; set; }
    }
}
