namespace LibIpConnector.Model
{
    /// <summary>
    /// Device info extended with the tags and model version a client app reports.
    /// </summary>
    public interface IClientApplicationInfo : IDeviceInfo
    {
        string ManufacturerTag { get; }

        string ClientTag { get; }

        string SFModelVersion { get; }

        /// <summary>
        /// The two digits iso code of the current language.
        /// If there is no language set, this will deliver 'en' as default.
        /// </summary>
        string TwoDigitsLanguageCodeOrEnAsDefault { get; }
    }
}
