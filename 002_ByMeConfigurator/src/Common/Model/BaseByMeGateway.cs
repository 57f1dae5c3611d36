/*
 * Models a By-me gateway seen on the local network or in the cloud. The constructor copies
 * identity, plant and network fields from a LocalIpConnectorDevice, and the raw Model string
 * drives DeviceClass, which in turn drives DeviceModelName. Only duid, displayname, model,
 * plantuid and plantname are written to JSON. Installer, admin, IP and MAC values are ignored by
 * Json.NET, so they come back null after a round trip. Subclasses supply Associated, which
 * CompareTo uses as the first sort key, ahead of the display name.
 */
using LibIpConnector.Model;
using Newtonsoft.Json;
using System;

namespace ByMeConfigurator.Common.Model
{
    // Internal unlinked classes that are provided through the cloud

    public abstract class BaseByMeGateway : IComparable<BaseByMeGateway>
    {
        /// <summary>
        /// The families the Model strings fall into; Other catches any string DeviceClass does not
        /// recognise.
        /// </summary>
        public enum ModelClass
        {
            Ag,
            Saig,
            Vg,
            Mts,
            Bluetooth,
            Other
        }

        /// <summary>
        /// The exact Model values DeviceClass matches; the switch is case-sensitive, so "ag+" maps
        /// to Other.
        /// </summary>
        public static class ModelStrings
        {
            public const string Ag = "AG";
            public const string AgPlus = "AG+";
            public const string AgPlusFullMount = "AG+ Full Mount";
            public const string Saig = "SAIG";
            public const string Vgip = "VGIP";
            public const string Vg2fPlus = "VG2F+";
            public const string Mts4 = "MTS4";
            public const string Mts7 = "MTS7";
            public const string Mts10 = "MTS10";
            public const string Bleg = "BLEG";
        }

        public BaseByMeGateway()
        {
        }

        /// <summary>
        /// Copies the values only and does not keep the device object, so later changes to that
        /// object are not seen here.
        /// </summary>
        public BaseByMeGateway(LocalIpConnectorDevice ipConnectorDevice)
        {
            this.DeviceUID = ipConnectorDevice.DeviceUID;
            this.Model = ipConnectorDevice.Model;
            this.DisplayName = ipConnectorDevice.Name;
            this.PlantUID = ipConnectorDevice.PlantUID;
            this.PlantName = ipConnectorDevice.PlantName;
            this.IpAddress = ipConnectorDevice.IpAddress;
            this.MacAddress = ipConnectorDevice.MacAddress;
            this.AdminUID = ipConnectorDevice.AdminUID;
            this.InstallerUID = ipConnectorDevice.InstallerUID;
        }

        [JsonProperty(PropertyName = "duid")]
        public string DeviceUID { get; internal set; }

        [JsonProperty(PropertyName = "displayname")]
        public string DisplayName { get; internal set; }

        [JsonProperty(PropertyName = "model")]
        public string Model { get; internal set; }

        [JsonProperty(PropertyName = "plantuid")]
        public string PlantUID { get; internal set; }

        [JsonProperty(PropertyName = "plantname")]
        public string PlantName { get; internal set; }

        [JsonIgnore]
        public string InstallerUID { get; internal set; }

        [JsonIgnore]
        public string AdminUID { get; internal set; }

        [JsonIgnore]
        public string IpAddress { get; internal set; }

        [JsonIgnore]
        public string MacAddress { get; internal set; }

        [JsonIgnore]
        public abstract bool Associated { get; }

        [JsonIgnore]
        public ModelClass DeviceClass
        {
            get
            {
                // Several strings share a family: "AG", "AG+" and "AG+ Full Mount" all give Ag,
                // and the three MTS sizes all give Mts; a null Model matches no case and falls
                // through to Other.
                switch (this.Model)
                {
                    case ModelStrings.Ag:
                    case ModelStrings.AgPlus:
                    case ModelStrings.AgPlusFullMount:
                        return ModelClass.Ag;
                    case ModelStrings.Saig:
                        return ModelClass.Saig;
                    case ModelStrings.Vgip:
                    case ModelStrings.Vg2fPlus:
                        return ModelClass.Vg;
                    case ModelStrings.Mts4:
                    case ModelStrings.Mts7:
                    case ModelStrings.Mts10:
                        return ModelClass.Mts;
                    case ModelStrings.Bleg:
                        return ModelClass.Bluetooth;
                }
                return ModelClass.Other;
            }
        }

        [JsonIgnore]
        public string DeviceModelName
        {
            get
            {
                // Maps through DeviceClass first, then back to the raw Model inside the VG, MTS
                // and BLEG families; for example "AG+ Full Mount" gives Ag and then "agx", while
                // Other gives "error".
                switch (this.DeviceClass)
                {
                    case ModelClass.Ag:
                        return "agx";
                    case ModelClass.Saig:
                        return "saig";
                    case ModelClass.Vg:
                        if (this.Model == ModelStrings.Vgip)
                        {
                            return "vgip";
                        }
                        else if (this.Model == ModelStrings.Vg2fPlus)
                        {
                            return "vg2f";
                        }
                        return "error";
                    case ModelClass.Mts:
                        if (this.Model == ModelStrings.Mts4)
                        {
                            return "mts4";
                        }
                        else if (this.Model == ModelStrings.Mts7)
                        {
                            return "mts7";
                        }
                        else if (this.Model == ModelStrings.Mts10)
                        {
                            return "mts10";
                        }
                        return "error";
                    case ModelClass.Bluetooth:
                        if (this.Model == ModelStrings.Bleg)
                        {
                            return "bleg";
                        }
                        return "error";
                }
                return "error";
            }
        }

        public int CompareTo(BaseByMeGateway other)
        {
            // The operands are swapped so associated gateways come first: when this is associated
            // and other is not, false.CompareTo(true) is -1, which places this earlier. Ties fall
            // back to a culture-sensitive name comparison in which a null name sorts first.
            int associationState = other.Associated.CompareTo(this.Associated);
            if (associationState == 0)
            {
                return string.Compare(this.DisplayName, other.DisplayName);
            }
            return associationState;
        }
    }
}
