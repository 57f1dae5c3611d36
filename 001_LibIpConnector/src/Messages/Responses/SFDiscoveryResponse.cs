using System.Collections.Generic;
using System.Linq;
using LibIpConnector.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LibIpConnector.Messages.Responses
{
    /// <summary>
    /// Class holding the information for an SFDiscovery response.
    /// </summary>
    public class SFDiscoveryResponse : BaseIpConnectorResponse
    {
        #region Properties

        /// <summary>
        /// The function name.
        /// </summary>
        public const string Name = FunctionSFDiscovery;

        /// <summary>
        /// Message Function.
        /// </summary>
        public override string Function { get { return FunctionSFDiscovery; } }

        /// <summary>
        /// SF Discovery Results.
        /// </summary>
        [JsonIgnore]
        public List<SFDiscoveryResult> DiscoveryResults
        {
            // This list and PlantDiscoveryResults exclude each other. Only one is filled,
            // depending on the shape of the first result.
            get
            {
                List<SFDiscoveryResult> results = new List<SFDiscoveryResult>();
                // Plant-shaped results would deserialize poorly as function results, so they give
                // an empty list here.
                if (!IsPlantDiscoveryResponse)
                {
                    // Every element must be a JObject, or the foreach cast throws.
                    foreach (JObject jObject in Results)
                    {
                        results.Add(jObject.ToObject<SFDiscoveryResult>());
                    }
                }
                return results;
            }
        }

        /// <summary>
        /// SF Plant Discovery Results.
        /// </summary>
        [JsonIgnore]
        public List<SFPlantDiscoveryResult> PlantDiscoveryResults
        {
            // Each element groups the functions of one "idambient" entry into its Functions list.
            get
            {
                List<SFPlantDiscoveryResult> results = new List<SFPlantDiscoveryResult>();
                // Only the first result is inspected to pick the shape. A mixed list is treated
                // entirely as whichever shape comes first.
                if (IsPlantDiscoveryResponse)
                {
                    foreach (JObject jObject in Results)
                    {
                        results.Add(jObject.ToObject<SFPlantDiscoveryResult>());
                    }
                }
                return results;
            }
        }

        /// <summary>
        /// Flag indicating if this is a plant discovery response.
        /// </summary>
        [JsonIgnore]
        public bool IsPlantDiscoveryResponse
        {
            // Because of the short-circuit checks, a null or empty Results counts as function
            // discovery, so both lists come back empty.
            get
            {
                // Classification depends only on whether the "idambient" key exists in the first
                // result, not on its value.
                return Results != null && Results.Count > 0 && ((JObject)Results.FirstOrDefault())["idambient"] != null;
            }
        }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="SFDiscoveryResponse"/> with default error code (0/success).
        /// </summary>
        public SFDiscoveryResponse()
            : this(ReturnCodeNoError)
        {
        }

        /// <summary>
        /// Creates an instance of <see cref="SFDiscoveryResponse"/> with the specified error code.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        public SFDiscoveryResponse(int errorCode)
            : base(errorCode)
        {
        }

        #endregion // Constructors
    }

    /// <summary>
    /// SFStatus result.
    /// </summary>
    public class SFStatusResult
    {
        #region Properties

        /// <summary>
        /// SF Id.
        /// </summary>
        [JsonProperty(PropertyName = "idsf")]
        public long SFId { get; internal set; }

        /// <summary>
        /// SFE results.
        /// </summary>
        [JsonProperty(PropertyName = "elements")]
        public List<SFEStatusResult> Elements { get; internal set; }

        #endregion // Properties
    }

    /// <summary>
    /// SFE Status result.
    /// </summary>
    public class SFEStatusResult
    {
        #region Properties

        /// <summary>
        /// SFE type.
        /// </summary>
        [JsonProperty(PropertyName = "sfetype")]
        public string SFEType { get; internal set; }

        /// <summary>
        /// Value.
        /// </summary>
        [JsonProperty(PropertyName = "value")]
        public string Value { get; internal set; }

        /// <summary>
        /// Enabled flag.
        /// </summary>
        [JsonProperty(PropertyName = "enable")]
        public bool? Enable { get; internal set; }

        #endregion // Properties
    }

    /// <summary>
    /// SF Discovery result.
    /// </summary>
    public class SFDiscoveryResult : SFStatusResult
    {
        #region Properties

        /// <summary>
        /// SF type.
        /// </summary>
        [JsonProperty(PropertyName = "sftype")]
        public string SFType { get; internal set; }

        /// <summary>
        /// SS type.
        /// </summary>
        [JsonProperty(PropertyName = "sstype")]
        public string SSType { get; internal set; }

        /// <summary>
        /// Name.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; internal set; }

        #endregion // Properties
    }

    /// <summary>
    /// SF Plant Discovery result.
    /// </summary>
    public class SFPlantDiscoveryResult
    {
        #region Properties

        /// <summary>
        /// Ambient ID.
        /// </summary>
        [JsonProperty(PropertyName = "idambient")]
        public long AmbientId { get; internal set; }

        /// <summary>
        /// Functions.
        /// </summary>
        [JsonProperty(PropertyName = "sf")]
        public List<SFDiscoveryResult> Functions { get; internal set; }

        #endregion // Properties
    }

    /// <summary>
    /// SF Register Result.
    /// </summary>
    public class SFRegisterResult
    {
        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="SFRegisterResult"/>.
        /// </summary>
        public SFRegisterResult()
        {
        }

        #endregion // Constructors
    }
}
