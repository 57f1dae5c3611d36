/*
 * Models a gateway's third-party integrations as read from status-function discovery. Each
 * SF_ThirdPartyConfiguration result becomes a vendor with its associated clients and its pairing
 * setup code. Setup codes can later be refreshed from change-status responses or replaced by SFId.
 * The settings can also be summarized as per-vendor client counts for the cloud.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LibIpConnector.Messages.Responses;
using Newtonsoft.Json;

namespace ByMeConfigurator.Common.Model
{
    /// <summary>
    /// A client of a third-party vendor; also the value of SFE_Cmd_ClientDisplayName.
    /// </summary>
    public class ThirdPartyClient
    {
        [JsonProperty(PropertyName = "clientid")]
        public string ClientID { get; set; }

        [JsonProperty(PropertyName = "displayname")]
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// One SF_ThirdPartyConfiguration of the gateway: its name, its clients and its setup code.
    /// </summary>
    public class ThirdPartyVendor
    {
        public string Name { get; set; }

        public long SFId { get; set; }

        public List<ThirdPartyClient> Clients { get; set; } = new List<ThirdPartyClient>();

        public ThirdPartyClientSetupCode SetupCode { get; set; } = new ThirdPartyClientSetupCode();
    }

    /// <summary>
    /// The code a new client uses to pair: SFE_State_SetupCode (enabled while it has a value),
    /// SFE_State_SetupCodeExpirationTime (unix seconds, 0 = never) and SFE_State_GenerateSetupCode
    /// (the client name it was made for).
    /// </summary>
    public class ThirdPartyClientSetupCode
    {
        public string Value { get; set; }

        public string DisplayName { get; set; }

        public bool IsEnabled { get; set; }

        public long UnixExpirationTime { get; set; }

        internal void Update(IEnumerable<SFEStatusResult> elements)
        {
            foreach (SFEStatusResult element in elements)
            {
                // Elements of other types are ignored, and a later element of the same type
                // overwrites an earlier one.
                switch (element.SFEType)
                {
                    case "SFE_State_SetupCode":
                        Value = element.Value;
                        // A code counts as enabled only when it has a value and the element's
                        // Enable is not false. An empty value disables it whatever Enable says.
                        IsEnabled = !string.IsNullOrEmpty(element.Value) && element.Enable != false;
                        break;
                    case "SFE_State_SetupCodeExpirationTime":
                        // "1700000000" parses to 1700000000. Text that is not a whole number, such
                        // as "" or "12.5", falls back to 0.
                        UnixExpirationTime = long.TryParse(element.Value, out long time) ? time : 0;
                        break;
                    case "SFE_State_GenerateSetupCode":
                        DisplayName = element.Value;
                        break;
                }
            }
        }

        public void Update(ChangeStatusResponse response)
        {
            // Flattens the elements of every status result in order, treating a result with null
            // Elements as empty.
            Update(response.StatusResults.SelectMany(r => r.Elements ?? new List<SFEStatusResult>()));
        }

        public string GetPrintFriendlyLocalExpirationTime()
        {
            // Formats the time in the device's local time zone, using the current culture's short
            // date and time pattern.
            return DateTimeOffset.FromUnixTimeSeconds(UnixExpirationTime).LocalDateTime.ToString("g");
        }
    }

    public class ThirdPartyClientsSettings
    {
        public const string ThirdPartyConfiguration = "SF_ThirdPartyConfiguration";

        /// <summary>
        /// Private constructor marked for Newtonsoft, so deserialization starts from an empty
        /// Vendors list without a discovery response.
        /// </summary>
        [JsonConstructor]
        private ThirdPartyClientsSettings()
        {
        }

        /// <summary>
        /// Each SF_ThirdPartyConfiguration result is a vendor; its SFE_State_AssociatedClients value is
        /// a JSON list of ThirdPartyClient.
        /// </summary>
        public ThirdPartyClientsSettings(SFDiscoveryResponse response)
        {
            // Discovery results of other types are skipped, so a response without third-party
            // configurations yields no vendors.
            foreach (SFDiscoveryResult result in response.DiscoveryResults.Where(r => r.SFType == ThirdPartyConfiguration))
            {
                var vendor = new ThirdPartyVendor { Name = result.Name, SFId = result.SFId };
                List<SFEStatusResult> elements = result.Elements ?? new List<SFEStatusResult>();
                string clients = elements.FirstOrDefault(e => e.SFEType == "SFE_State_AssociatedClients")?.Value;
                if (!string.IsNullOrWhiteSpace(clients))
                {
                    vendor.Clients = JsonConvert.DeserializeObject<List<ThirdPartyClient>>(clients);
                }
                // Reads the setup code from the same elements. A vendor without setup-code
                // elements keeps an empty, disabled code.
                vendor.SetupCode.Update(elements);
                Vendors.Add(vendor);
            }
        }

        public List<ThirdPartyVendor> Vendors { get; set; } = new List<ThirdPartyVendor>();

        public List<ThirdPartyClient> GetAllClients() => Vendors.SelectMany(v => v.Clients).ToList();

        /// <summary>
        /// The first vendor with an enabled code is returned; the result is null when none has one.
        /// </summary>
        public ThirdPartyVendor GetVendorOfActiveSetupCode() => Vendors.FirstOrDefault(v => v.SetupCode.IsEnabled);

        public ThirdPartyClientSetupCode GetActiveSetupCode() => GetVendorOfActiveSetupCode()?.SetupCode;

        public ThirdPartyVendor GetVendorOfClient(string clientId) => Vendors.FirstOrDefault(v => v.Clients.Any(c => c.ClientID == clientId));

        public ThirdPartyClientSetupCode GetVendorSetupCode(long sfId) => Vendors.FirstOrDefault(v => v.SFId == sfId)?.SetupCode;

        /// <summary>
        /// An SFId that no vendor has is ignored. The vendor takes the given object itself.
        /// </summary>
        public void UpdateSetupCode(ThirdPartyClientSetupCode setupCode, long sfId)
        {
            ThirdPartyVendor vendor = Vendors.FirstOrDefault(v => v.SFId == sfId);
            if (vendor != null)
            {
                vendor.SetupCode = setupCode;
            }
        }

        /// <summary>
        /// The body of PUT inst/thirdpartyclient/{duid}: [{"vendor":name,"clients":count},..].
        /// </summary>
        public string GetClientAnalytics()
        {
            // Example: vendor A with 2 clients and vendor B with none give
            // [{"vendor":"A","clients":2},{"vendor":"B","clients":0}].
            return JsonConvert.SerializeObject(Vendors.Select(v => new { vendor = v.Name, clients = v.Clients.Count }));
        }
    }
}
