/*
 * Describes a plant as exchanged with the cloud: Json.NET maps the lowercase keys, enums travel as
 * their names such as "READY", and the optional text fields default to empty strings when a key is
 * absent. Reachability exists only at runtime and, together with the name, sets the sort order
 * used by CompareTo. GetCloneablePlant prepares a fresh plant to be created as a copy of this one.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace ByMeConfigurator.Common.Model
{
    public class Plant : IComparable<Plant>
    {
        public enum PlantStatus
        {
            READY,
            ERROR,
            CREATING
        }

        public enum PlantType
        {
            PRO,
            SMART
        }

        private const string defaultPrefix = "";
        private const bool defaultInstallerAccess = true;
        private const string defaultInfoCode = "";
        private const string defaultParentPlant = "";
        private const string defaultPlantSecret = "";

        [JsonProperty(PropertyName = "plantuid")]
        public string PlantUID { get; internal set; }

        /// <summary>
        /// StringEnumConverter writes State as its name, so the JSON holds "CREATING" rather than
        /// 2.
        /// </summary>
        [JsonProperty(PropertyName = "state"), JsonConverter(typeof(StringEnumConverter))]
        public PlantStatus State { get; internal set; }

        [JsonProperty(PropertyName = "plantdisplayname")]
        public string PlantName { get; internal set; } = defaultPrefix;

        [JsonProperty(PropertyName = "planttype"), JsonConverter(typeof(StringEnumConverter))]
        public PlantType Type { get; internal set; }

        [JsonProperty(PropertyName = "installerremoteaccess")]
        public bool IsInstallerAccessAllowed { get; internal set; } = defaultInstallerAccess;

        [JsonProperty(PropertyName = "stateinfocode")]
        public string StateInfoCode { get; internal set; } = defaultInfoCode;

        [JsonProperty(PropertyName = "clonefrompuid")]
        public string ParentPlantUID { get; internal set; } = defaultParentPlant;

        [JsonProperty(PropertyName = "plantsecret")]
        public string PlantSecret { get; internal set; } = defaultPlantSecret;

        [JsonProperty(PropertyName = "smartgwexists")]
        public bool SmartGatewayExists { get; internal set; }

        [JsonProperty(PropertyName = "uservalidationrules"), JsonConverter(typeof(StringEnumConverter))]
        public PlantType UserValidationRules { get; internal set; }

        /// <summary>
        /// Nullable, so a missing or null registered key stays distinguishable from false.
        /// </summary>
        [JsonProperty(PropertyName = "registered")]
        public bool? IsRegistered { get; internal set; }

        [JsonIgnore]
        public GatewayReachability Reachability { get; set; }

        [JsonIgnore]
        public bool IsStateReady => this.State == PlantStatus.READY;

        [JsonIgnore]
        public bool IsStateError => this.State == PlantStatus.ERROR;

        [JsonIgnore]
        public bool IsStateCreating => this.State == PlantStatus.CREATING;

        /// <summary>
        /// A mixed plant is a SMART plant whose user validation follows PRO rules.
        /// </summary>
        [JsonIgnore]
        public bool IsMixed => this.Type == PlantType.SMART && this.UserValidationRules == PlantType.PRO;

        public static string GetNewStringGuid()
        {
            return Guid.NewGuid().ToString();
        }

        public Plant GetCloneablePlant()
        {
            // Only the new UID, a new secret, the parent link, CREATING and the info code are set.
            // The name is empty, installer access stays true, and both type fields take PRO, the
            // first enum value.
            return new Plant()
            {
                PlantUID = Plant.GetNewStringGuid(),
                PlantSecret = Plant.GetNewStringGuid(),
                ParentPlantUID = this.PlantUID,
                State = PlantStatus.CREATING,
                StateInfoCode = "CLOUD_CLONEPLANT_CREATINGLME_CREATING"
            };
        }

        public Plant GetCopy()
        {
            // A shallow copy of all fields, so setting properties on the copy does not affect the
            // original.
            return (Plant)this.MemberwiseClone();
        }

        public int CompareTo(Plant other)
        {
            // Reachability decides first; equal reachability falls back to a culture-sensitive
            // name comparison in which a null name sorts first.
            int result = this.Reachability.CompareTo(other.Reachability);
            if (result == 0)
            {
                result = string.Compare(this.PlantName, other.PlantName);
            }
            return result;
        }
    }
}
