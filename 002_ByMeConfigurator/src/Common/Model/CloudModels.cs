/*
 * JSON shapes exchanged with the installer cloud API: the clone answer, the list of nations and a
 * plant's product registration. Each property maps to the API's lowercase key through Newtonsoft
 * attributes.
 */
using System;
using Newtonsoft.Json;

namespace ByMeConfigurator.Common.Model
{
    /// <summary>
    /// The answer of POST inst/plants when cloning.
    /// </summary>
    public class ClonePlantResponse
    {
        [JsonProperty(PropertyName = "batchprocessing")]
        public bool BatchProcessing { get; set; }
    }

    /// <summary>
    /// An entry of GET inst/nations; sorts by localized name.
    /// </summary>
    public class Country : IComparable<Country>
    {
        [JsonProperty(PropertyName = "code")]
        public string Code { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string LocalizedName { get; set; }

        public int CompareTo(Country other)
        {
            // Uses a current-culture comparison, so sorted lists follow the user's language. A
            // null other passes a null name, which string.Compare orders before any non-null name.
            return string.Compare(this.LocalizedName, other?.LocalizedName, StringComparison.CurrentCulture);
        }
    }

    /// <summary>
    /// A plant's product registration (inst/plants/registration/products/{puid}).
    /// </summary>
    public class ProductRegistration
    {
        /// <summary>
        /// Newtonsoft uses this constructor when reading a registration, choosing it over the Plant
        /// one.
        /// </summary>
        public ProductRegistration()
        {
        }

        /// <summary>
        /// Seeds only the plant's id and name. The address fields stay null until they are set.
        /// </summary>
        public ProductRegistration(Plant plant)
        {
            this.PlantUID = plant.PlantUID;
            this.PlantName = plant.PlantName;
        }

        [JsonProperty(PropertyName = "plantuid")]
        public string PlantUID { get; set; }

        [JsonProperty(PropertyName = "plantname")]
        public string PlantName { get; set; }

        [JsonProperty(PropertyName = "streetaddress")]
        public string StreetAddress { get; set; }

        [JsonProperty(PropertyName = "addressnumber")]
        public string AddressNumber { get; set; }

        [JsonProperty(PropertyName = "floor")]
        public string Floor { get; set; }

        [JsonProperty(PropertyName = "city")]
        public string City { get; set; }

        [JsonProperty(PropertyName = "province")]
        public string Province { get; set; }

        [JsonProperty(PropertyName = "state")]
        public string State { get; set; }

        [JsonProperty(PropertyName = "zipcode")]
        public string ZipCode { get; set; }

        /// <summary>
        /// A country code, as in Country.Code.
        /// </summary>
        [JsonProperty(PropertyName = "country")]
        public string Country { get; set; }

        [JsonProperty(PropertyName = "building")]
        public string Building { get; set; }

        /// <summary>
        /// Description and Notes default to empty strings, so they serialize as "" rather than null
        /// when unset.
        /// </summary>
        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; } = "";

        [JsonProperty(PropertyName = "notes")]
        public string Notes { get; set; } = "";
    }
}
