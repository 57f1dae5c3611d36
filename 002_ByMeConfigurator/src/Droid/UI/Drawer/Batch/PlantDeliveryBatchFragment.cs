/*
 * Turns on association mode, as a batch, on the plant gateways that were discovered locally and
 * have no admin UID. PrepareBatchItems sorts the gateways by model class and keeps only those that
 * match such a discovered device. DoBatchAction sends the enable request on each connection and
 * marks the operation failed when the request returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model;

namespace ByMeConfigurator.Droid.UI.Drawer.Batch
{
    public class PlantDeliveryBatchFragment : BaseBatchFragment
    {
        public static PlantDeliveryBatchFragment NewInstance(string plantUID)
        {
            PlantDeliveryBatchFragment fragment = new PlantDeliveryBatchFragment();
            fragment.Arguments = CreateArguments(plantUID);
            return fragment;
        }

        protected override bool ShouldRetryOnlyOnFailedDevices()
        {
            return true;
        }

        protected override List<BatchItem<ByMeGateway>> PrepareBatchItems(List<ByMeGateway> gatewaysOfPlant)
        {
            // The result is not reassigned, so the sort must act on the list itself, and the batch
            // items keep that order.
            ByMeHelper.SortGatewaysByModelClass(gatewaysOfPlant);
            
            var localDevices = IpConnectorManager.Instance.GetDiscoveredDevicesForPlant(PlantUID)
                .Where(d => string.IsNullOrWhiteSpace(d.AdminUID)).ToList();

            List<BatchItem<ByMeGateway>> batchItems = new List<BatchItem<ByMeGateway>>();
            foreach (var gateway in gatewaysOfPlant)
            {
                // Example: a gateway whose UID matches a discovered device with a blank AdminUID
                // is kept; a gateway that was not discovered, or whose discovered entry has an
                // admin UID, is dropped.
                if (localDevices.Any(localDevice => localDevice.DeviceUID == gateway.DeviceUID))
                {
                    batchItems.Add(new BatchItem<ByMeGateway>(gateway));
                }
            }
            return batchItems;
        }

        protected override async void DoBatchAction(BaseIpConnectorConnection connection)
        {
            if (!ByMeHelper.SetAssociationModeEnabled(connection, true))
            {
                await OnBatchOperationFailed(BatchStatus.Failure);
            }
        }

        protected override string GetDefaultRetryTextMessage()
        {
            return this.Activity.GetString(Resource.String.byme_plant_delivery_batch_retry);
        }
    }
}
