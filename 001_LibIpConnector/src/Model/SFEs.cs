/*
 * Collects the element names and value strings that are exchanged with a device. Every Get
 * constant names an SFE_State_ element and every Set constant names an SFE_Cmd_ element, so a Get
 * and Set pair usually shares the text after the prefix.
 */
namespace LibIpConnector.Model
{
    public static class SFEs
    {
        // SystemSSO
        public const string GetConfiguration = "SFE_State_ConfDoc";
        public const string SetPlantUID = "SFE_Cmd_PlantUniqueID";
        public const string SetPlantName = "SFE_Cmd_PlantName";
        public const string SetDeviceName = "SFE_Cmd_DeviceName";
        public const string SetFactoryReset = "SFE_Cmd_FactoryReset";

        // Date Time
        public const string GetAvailableTimezones = "SFE_State_AvailableTimezones";
        public const string GetTimezone = "SFE_State_Timezone";
        public const string SetTimezone = "SFE_Cmd_Timezone";
        /// <summary>
        /// Member names and wire text differ here and below; for example, NTP is absent from
        /// ConfigCompleted, so search by the string when tracing a device message.
        /// </summary>
        public const string GetNTPConfigCompleted = "SFE_State_ConfigCompleted";
        public const string SetNTPConfigCompleted = "SFE_Cmd_ConfigCompleted";
        public const string GetNTPServerOrClientSetting = "SFE_State_NTPServerClient";
        public const string SetNTPServerOrClientSetting = "SFE_Cmd_NTPServerClient";
        public const string SetDateTimeMode = "SFE_Cmd_DateTimeMode";
        public const string GetDateTimeMode = "SFE_State_DateTimeMode";
        public const string SetDateTime = "SFE_Cmd_DateTime";
        public const string GetDateTime = "SFE_State_DateTime";

        // Manage Association
        public const string SetAssociationModeEnabled = "SFE_Cmd_Association";
        /// <summary>
        /// Synchronization credentials are sent under the name CredentialAssociation.
        /// </summary>
        public const string SetSynchronizationCredentials = "SFE_Cmd_CredentialAssociation";

        // SIP
        public const string SetSIPAssociations = "SFE_Cmd_SipAssociations";
        public const string GetSIPAssociations = "SFE_State_SipAssociations";
        public const string GetMaxSIPAccountsNum = "SFE_State_SipAccountsNum";

        // Third Party
        public const string GetAssociatedClients = "SFE_State_AssociatedClients";
        public const string GetSetupCode = "SFE_State_SetupCode";
        public const string GetSetupCodeExpirationTime = "SFE_State_SetupCodeExpirationTime";
        public const string GetGenerateSetupCodeName = "SFE_State_GenerateSetupCode";
        public const string SetGenerateSetupCode = "SFE_Cmd_GenerateSetupCode";
        /// <summary>
        /// Removing a setup code is sent as DeleteSetupCode, not RemoveSetupCode.
        /// </summary>
        public const string SetRemoveSetupCode = "SFE_Cmd_DeleteSetupCode";
        public const string SetClientDisplayName = "SFE_Cmd_ClientDisplayName";
        public const string SetClientDelete = "SFE_Cmd_ClientDelete";

        // Values
        public const string ValueOn = "On";
        public const string ValueOff = "Off";
        public const string ValueAuto = "Auto";
        public const string ValueManual = "Manual";
        public const string ValueServer = "Server";
        public const string ValueClient = "Client";
        public const string ValueTrue = "True";
        public const string ValueFalse = "False";
    }
}
