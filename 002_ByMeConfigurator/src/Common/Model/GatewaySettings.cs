/*
 * Plain models for gateway settings: date and time with its timezone choices, SIP accounts with
 * their associations, and logic programs. Only the SIP association and logical program entries map
 * properties to JSON keys. The other classes serialize under their property names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ByMeConfigurator.Common.Model
{
    public class DateTimeSettings
    {
        public Timezones AvailableTimezones { get; set; }

        public string Timezone { get; set; }

        public string DateTime { get; set; }

        /// <summary>
        /// "Auto" or "Manual".
        /// </summary>
        public string DateTimeMode { get; set; }
    }

    /// <summary>
    /// The value of SFE_State_AvailableTimezones.
    /// </summary>
    public class Timezones
    {
        /// <summary>
        /// Starts as an empty list, so a Timezones object can be enumerated even when no names were
        /// added.
        /// </summary>
        public List<string> timezonesStrings { get; set; } = new List<string>();
    }

    public class SIPAccountsSettings
    {
        public List<SipAssociation> SipAssociations { get; set; }

        /// <summary>
        /// Kept apart from the association list; nothing here ties this number to the list's count.
        /// </summary>
        public int SipAccountsNum { get; set; }
    }

    /// <summary>
    /// An entry of SFE_State_SipAssociations / SFE_Cmd_SipAssociations.
    /// </summary>
    public class SipAssociation
    {
        [JsonProperty(PropertyName = "duid")]
        public string DeviceUID { get; set; }

        [JsonProperty(PropertyName = "displayname")]
        public string DisplayName { get; set; }

        [JsonProperty(PropertyName = "model")]
        public string Model { get; set; }

        [JsonProperty(PropertyName = "enabled")]
        public bool IsSipAccountEnabled { get; set; }
    }

    /// <summary>
    /// An entry of the gateway's agx/services/logicalprograms/getlpplist/.
    /// </summary>
    public class LogicalProgram
    {
        /// <summary>
        /// The id is an integer here, while the other entries in this file use string device ids.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("enabled")]
        public bool IsEnabled { get; set; }
    }
}
