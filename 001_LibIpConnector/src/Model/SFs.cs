/*
 * Lists the SF_ prefixed feature names for association, gateway, SIP, date and time, and
 * third-party setup.
 */
namespace LibIpConnector.Model
{
    public static class SFs
    {
        public const string Association = "SF_Association";
        /// <summary>
        /// The wire name is the singular GatewaySetting.
        /// </summary>
        public const string GatewaySettings = "SF_GatewaySetting";

        // SIP
        public const string SIPConfig = "SF_SIPConfig";

        // NTP
        public const string DateTimeConfiguration = "SF_DateTimeConfig";
        public const string DateTimeSetting = "SF_DateTimeSetting";

        // 3rd party
        public const string ThirdPartyConfiguration = "SF_ThirdPartyConfiguration";
    }
}
