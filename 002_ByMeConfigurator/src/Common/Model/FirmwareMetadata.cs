using System;
using ByMeConfigurator.Common.Service;
using Newtonsoft.Json;

namespace ByMeConfigurator.Common.Model
{
    /// <summary>
    /// The gateway's firmware update state (GET {model}/services/update "state"); the names are the
    /// gateway's strings, and an unknown state parses as the first member.
    /// </summary>
    public enum FirmwareUpdateStatus
    {
        GW_SERVICES_UPDATE_IDLE,
        GW_SERVICES_UPDATE_PENDING,
        GW_SERVICES_UPDATE_ACTIVATING,
        GW_SERVICES_UPDATE_DONE,
        GW_SERVICES_UPDATE_ERROR
    }

    /// <summary>
    /// The metadata.json of a firmware package: {"model":..,"version":..,"type":"firmware"|"app"}
    /// ("app" for an MTS application package).
    /// </summary>
    public class FirmwareMetadata
    {
        public const string TypeApp = "app";

        [JsonProperty(PropertyName = "model")]
        public string Model { get; set; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }

        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        /// <summary>
        /// Throws when the package is for another model (its model name or DeviceModelName), of
        /// the other kind (firmware versus MTS app), or older than the gateway's version.
        /// </summary>
        public void RaiseIfIncompatible(ByMeGateway gateway, bool isAnMtsAppUpdate)
        {
            if (gateway == null || !(string.Equals(Model, gateway.Model, StringComparison.OrdinalIgnoreCase) || string.Equals(Model, gateway.DeviceModelName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("UpdateFirmwareInvalidModel");
            }
            if (string.Equals(Type, TypeApp, StringComparison.OrdinalIgnoreCase) != isAnMtsAppUpdate)
            {
                throw new ArgumentException("UpdateFirmwareInvalidFirmware");
            }
            // A package older than the version the gateway runs is refused.
            if (!BaseByMeHelper.CheckFirmwareVersionBounds(BaseByMeHelper.GetVersionString(gateway, isAnMtsAppUpdate), Version, "0.0.0", "VGIP".Equals(gateway.Model)))
            {
                throw new ArgumentException("UpdateFirmwareInvalidFirmware");
            }
        }
    }
}
