/*
 * Packs a list of actions into an authenticated request by storing each one as a string-keyed
 * dictionary in the inherited Arguments collection. The constructor passes the list to the private
 * Actions setter, and the getter rebuilds typed actions from those dictionaries. Both directions
 * go through a JSON round trip keyed by the names idsf, sfetype and value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LibIpConnector.Messages.Requests
{
    public class DoActionRequest : BaseAuthenticatedIpConnectorRequest
    {
        public override string Function
        {
            get { return FunctionDoAction; }
        }

        [JsonIgnore]
        public List<SFActionRequest> Actions
        {
            get
            {
                // Each read builds a new list of new objects, so editing the returned actions
                // leaves Arguments unchanged.
                var result = new List<SFActionRequest>();
                foreach (var actionDictionary in Arguments)
                {
                    var actionAsJson = JsonConvert.SerializeObject(actionDictionary);
                    var action = JsonConvert.DeserializeObject<SFActionRequest>(actionAsJson);
                    result.Add(action);
                }

                return result;
            }

            private set
            {
                // Clearing first replaces any earlier actions instead of appending to them; a null
                // list throws in the loop, after the clear has run.
                Arguments.Clear();
                foreach (var action in value)
                {
                    var actionAsJson = JsonConvert.SerializeObject(action);
                    var dictionary = JsonConvert.DeserializeObject<Dictionary<String, Object>>(actionAsJson);
                    Arguments.Add(dictionary);
                }
            }
        }

        public DoActionRequest(
            string messageId,
            string sourceDeviceUID,
            string targetDeviceUID,
            string token,
            List<SFActionRequest> actions
            ) : base(messageId, sourceDeviceUID, targetDeviceUID, token)
        {
            Actions = actions;
        }
    }

    public class SFActionRequest
    {
        [JsonProperty(PropertyName = "idsf")]
        public long SFId { get; private set; }

        [JsonProperty(PropertyName = "sfetype")]
        public string SFEType { get; private set; }

        [JsonProperty(PropertyName = "value")]
        public string Value { get; private set; }

        public SFActionRequest(long sfId, string sfeType, string value)
        {
            SFId = sfId;
            SFEType = sfeType;
            Value = value;
        }
    }
}
