/*
 * Builds an authenticated discovery request for one category, which is kept in the first
 * dictionary of Arguments, with optional category-specific filters kept in the first dictionary of
 * Parameters. AmbientIds applies only to the category "Plant" and AccessCode only to "Sai". For
 * any other category their getters return null and their setters do nothing. Both setters share
 * one Parameters dictionary, which is created on first use.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace LibIpConnector.Messages.Requests
{
    public class SFDiscoveryRequest : BaseAuthenticatedIpConnectorRequest
    {
        private const string ArgumentSFCategory = "sfcategory";
        private const string ParameterAmbientIds = "idambient";
        private const string ParameterAccessCode = "accesscode";

        public override string Function
        {
            get { return FunctionSFDiscovery; }
        }

        [JsonIgnore]
        public string SFCategory
        {
            get { return (string) Arguments.First()[ArgumentSFCategory]; }
            private set { Arguments.First()[ArgumentSFCategory] = value; }
        }

        [JsonIgnore]
        public List<long> AmbientIds
        {
            get
            {
                // The match is case-sensitive: with the category "plant", or with no Parameters
                // yet, this returns null instead of throwing.
                if (Parameters.Count() > 0 && SFCategory == "Plant")
                {
                    var parameters = Parameters.First();
                    if (parameters.ContainsKey(ParameterAmbientIds))
                    {
                        return (List<long>) parameters[ParameterAmbientIds];
                    }
                }

                return null;
            }

            set
            {
                // An assignment made while the category is not "Plant" is dropped silently; for
                // "Plant", a null value is still stored under idambient.
                if (SFCategory == "Plant")
                {
                    if (Parameters.Count() == 0)
                    {
                        Parameters.Add(new Dictionary<string, object>());
                    }

                    Parameters.First()[ParameterAmbientIds] = value;
                }
            }
        }

        [JsonIgnore]
        public string AccessCode
        {
            get
            {
                // For example, with the category "Sai" and AccessCode set to "1234", this returns
                // "1234", while AmbientIds returns null.
                if (Parameters.Count() > 0 && SFCategory == "Sai")
                {
                    var parameters = Parameters.First();
                    if (parameters.ContainsKey(ParameterAccessCode))
                    {
                        return (string) parameters[ParameterAccessCode];
                    }
                }

                return null;
            }

            set
            {
                if (SFCategory == "Sai")
                {
                    if (Parameters.Count() == 0)
                    {
                        Parameters.Add(new Dictionary<string, object>());
                    }

                    Parameters.First()[ParameterAccessCode] = value;
                }
            }
        }

        public SFDiscoveryRequest(
            string messageId,
            string sourceDeviceUID,
            string targetDeviceUID,
            string token,
            string sfCategory
            ) : base(messageId, sourceDeviceUID, targetDeviceUID, token)
        {
            // The dictionary must exist before SFCategory is set, because its setter writes into
            // Arguments.First(), which throws on an empty collection.
            Arguments.Add(new Dictionary<string, object>());
            SFCategory = sfCategory;
        }
    }
}
