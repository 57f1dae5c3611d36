// Stand-in for the cloud's data: installers, plants, device records, associations, registrations and files, in memory, seeded from seed.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud
{
    public class CloudStore
    {
        public List<CloudUser> Users { get; set; } = new List<CloudUser>();
        public List<JObject> Plants { get; set; } = new List<JObject>();
        // ByMeGateway records (contract 4), the SMART plants' fake gateways among them.
        public List<JObject> Devices { get; set; } = new List<JObject>();
        public List<JObject> Registrations { get; set; } = new List<JObject>();
        // {"code", "names": {"EN": .., "IT": ..}}
        public List<JObject> Nations { get; set; } = new List<JObject>();
        // duid -> the gateway's attach websocket, for the relay; a gateway listed here is online.
        public Dictionary<string, string> Relay { get; set; } = new Dictionary<string, string>();
        // "bck/{puid}/{dmodel}/{customid}", "lme/{puid}/{agid}/desc|dptx|program", "lme/{puid}/{agid}/{ulid}/program", "thirdpartyclient/{duid}"
        public Dictionary<string, CloudFile> Files { get; set; } = new Dictionary<string, CloudFile>();

        public static CloudStore Load(string path)
        {
            return JsonConvert.DeserializeObject<CloudStore>(File.ReadAllText(path));
        }

        public JObject Plant(string puid)
        {
            return Plants.FirstOrDefault(p => Str(p, "plantuid") == puid);
        }

        public JObject Device(string duid)
        {
            return Devices.FirstOrDefault(d => Str(d, "duid") == duid);
        }

        public JObject Registration(string puid)
        {
            return Registrations.FirstOrDefault(r => Str(r, "plantuid") == puid);
        }

        // Keys are read ignoring case, as the app's Newtonsoft classes do.
        public static string Str(JObject o, string key)
        {
            return (string)o?.GetValue(key, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class CloudUser
    {
        public string Sub { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }
        public List<string> Plants { get; set; } = new List<string>();
        // duid -> association password
        public Dictionary<string, string> Associations { get; set; } = new Dictionary<string, string>();
        // auid -> the BaseApplicationInfo sent with POST inst/pushtoken
        public Dictionary<string, JObject> PushTokens { get; set; } = new Dictionary<string, JObject>();
    }

    public class CloudFile
    {
        public string Name { get; set; }
        public byte[] Data { get; set; }
    }
}
