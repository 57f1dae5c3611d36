// Stand-in for a gateway's stored configuration (identity, plant, system functions), read from gateways.json.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Gateway
{
    public class GatewayConfig
    {
        [JsonProperty("ip")] public string Ip { get; set; }
        [JsonProperty("duid")] public string Duid { get; set; }
        [JsonProperty("model")] public string Model { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("mac")] public string Mac { get; set; }
        [JsonProperty("plantuid")] public string PlantUid { get; set; }
        [JsonProperty("plantname")] public string PlantName { get; set; }
        [JsonProperty("adminuid")] public string AdminUid { get; set; }
        [JsonProperty("installeruid")] public string InstallerUid { get; set; }
        [JsonProperty("version")] public int Version { get; set; }
        [JsonProperty("softwareversion")] public string SoftwareVersion { get; set; }
        [JsonProperty("hardwareversion")] public string HardwareVersion { get; set; }
        [JsonProperty("firmwareversion")] public string FirmwareVersion { get; set; }
        [JsonProperty("secret")] public string Secret { get; set; }
        [JsonProperty("deviceindex")] public string DeviceIndex { get; set; }
        [JsonProperty("ulid")] public List<string> Ulid { get; set; } = new List<string>();
        [JsonProperty("refusedusers")] public HashSet<string> RefusedUsers { get; set; } = new HashSet<string>();
        [JsonProperty("sfcategories")] public List<string> SFCategories { get; set; } = new List<string>();
        [JsonProperty("systemfunctions")] public List<SystemFunction> SystemFunctions { get; set; } = new List<SystemFunction>();
        [JsonProperty("customtexts")] public JToken CustomTexts { get; set; } = new JObject();
        // The automation gateway's plant: applications, devices, editor, environments, scenes (AgInfo's lists).
        [JsonProperty("ag")] public JObject Ag { get; set; } = new JObject();
        [JsonProperty("logicalprograms")] public JArray LogicalPrograms { get; set; } = new JArray();
        // How many plantreport polls answer 400 (not ready) before one succeeds.
        [JsonProperty("plantreportnotready")] public int PlantReportNotReady { get; set; }
        // Serves a self-signed certificate instead of one from the test CA.
        [JsonProperty("selfsigned")] public bool SelfSigned { get; set; }

        // Each gateway gets its own copy of the shared top-level entries (all but "gateways"); its own entries override them.
        public static List<GatewayConfig> Load(string path = null)
        {
            var root = JObject.Parse(File.ReadAllText(path ?? Path.Combine(System.AppContext.BaseDirectory, "gateways.json")));
            return root["gateways"].Select(g =>
            {
                var merged = (JObject)root.DeepClone();
                merged.Remove("gateways");
                merged.Merge(g, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                return merged.ToObject<GatewayConfig>();
            }).ToList();
        }

        // The ByMeGateway JSON (SFE_State_ConfDoc value).
        public string ConfDoc()
        {
            return new JObject
            {
                ["duid"] = Duid, ["displayname"] = Name, ["model"] = Model, ["plantuid"] = PlantUid, ["plantname"] = PlantName, ["version"] = Version,
                ["deviceinfo"] = new JObject
                {
                    ["softwareversion"] = SoftwareVersion, ["hardwareversion"] = HardwareVersion,
                    ["additionalinfo"] = new JObject
                    {
                        ["common"] = new JObject(),
                        ["specific"] = new JObject { ["secret"] = Secret, ["firmwareversion"] = FirmwareVersion, ["deviceindex"] = DeviceIndex, ["ulid"] = new JArray(Ulid) }
                    }
                }
            }.ToString(Formatting.None);
        }
    }

    public class SystemFunction
    {
        [JsonProperty("idsf")] public long IdSf { get; set; }
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("sftype")] public string SFType { get; set; }
        [JsonProperty("sstype")] public string SSType { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("elements")] public List<SFElement> Elements { get; set; } = new List<SFElement>();
    }

    public class SFElement
    {
        [JsonProperty("sfetype")] public string SFEType { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
        [JsonProperty("enable")] public bool Enable { get; set; }
    }
}
