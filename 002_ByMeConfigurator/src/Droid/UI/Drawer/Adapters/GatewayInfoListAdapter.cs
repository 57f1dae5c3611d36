/*
 * Builds the rows of a gateway's information list, grouped into General, Network and Versions
 * sections. MakeList always adds five General rows and one version row. It adds network rows only
 * when the values are present. It adds more version rows only for an associated gateway shown with
 * full detail. Editing is allowed only for General rows, and only when the gateway itself is
 * associated and discovery-only mode is off.
 */
using System.Collections.Generic;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Droid.Model;
using Android.Content;
using System;
using Application = Android.App.Application;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters
{
    public class GatewayInfoListAdapter : BaseInfoListAdapter
    {
        public bool isEditable = false;

        public GatewayInfoListAdapter(Context context, BaseByMeGateway gateway, bool isAssociated = true, bool showOnlyDiscoveryInfo = false) : base(context, MakeList(context, gateway, isAssociated, showOnlyDiscoveryInfo))
        {
            // This reads the gateway's own Associated flag, not the isAssociated argument that
            // shapes the list.
            isEditable = gateway.Associated && !showOnlyDiscoveryInfo;
        }

        /// <summary>
        /// Static because it runs inside the base constructor call, before this instance's fields
        /// are set.
        /// </summary>
        static List<InfoItem> MakeList(Context context, BaseByMeGateway gateway, bool isAssociated, bool showOnlyDiscoveryInfo)
        {
            List<InfoItem> list = new List<InfoItem>();

            list.Add(new InfoItem(Resource.String.info_name, gateway.DisplayName, InfoItem.InfoSection.General));
            list.Add(new InfoItem(Resource.String.info_id, gateway.DeviceUID, InfoItem.InfoSection.General));
            list.Add(new InfoItem(Resource.String.info_model, gateway.ToLocalizedModelName(context), InfoItem.InfoSection.General));
            list.Add(new InfoItem(Resource.String.info_plant_name, gateway.PlantName, InfoItem.InfoSection.General));
            list.Add(new InfoItem(Resource.String.info_plant_id, gateway.PlantUID, InfoItem.InfoSection.General));
            
            // Network
            if (!string.IsNullOrEmpty(gateway.IpAddress))
            {
                // An empty or null IP or MAC leaves its row out entirely, so the Network section
                // can have zero, one or two rows.
                list.Add(new InfoItem(Resource.String.info_ip_address, gateway.IpAddress, InfoItem.InfoSection.Network));
            }
            
            if (!string.IsNullOrEmpty(gateway.MacAddress))
            {
                list.Add(new InfoItem(Resource.String.info_mac_address, gateway.MacAddress, InfoItem.InfoSection.Network));
            }

            // Versions
            bool mtsModel = gateway.DeviceClass == BaseByMeGateway.ModelClass.Mts;
            // The gateway must actually be a ByMeGateway; the as-cast gives null otherwise. For
            // the Mts model class this version is labelled as the bootloader version; for other
            // models it is the software version.
            list.Add(new InfoItem(mtsModel ? Resource.String.info_bootloader_version : Resource.String.info_software_version, (gateway as ByMeGateway).DeviceInfo.SoftwareVersion, InfoItem.InfoSection.Versions));
            if (isAssociated && !showOnlyDiscoveryInfo)
            {
                ByMeGateway byMeGateway = gateway as ByMeGateway;
                list.Add(new InfoItem(Resource.String.info_hardware_version, byMeGateway.DeviceInfo.HardwareVersion, InfoItem.InfoSection.Versions));
                if (mtsModel)
                {
                    // A missing AdditionalInfo or Specific block shows the literal "Invalid".
                    list.Add(new InfoItem(Resource.String.firmware_version, byMeGateway.DeviceInfo.AdditionalInfo?.Specific?.FirmwareVersion ?? "Invalid", InfoItem.InfoSection.Versions));
                }
            }
            return list;
        }

        protected override bool IsEditableSection(InfoItem.InfoSection section)
        {
            // Network and Versions rows stay read-only even when the gateway is editable.
            return isEditable && section == InfoItem.InfoSection.General;
        }
    }
}
