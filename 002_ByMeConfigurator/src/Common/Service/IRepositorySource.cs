/*
 * Puts five repositories behind getter-only properties, so callers get the plant, association,
 * gateway, connection-restore and operation-queue stores from one source.
 */
using ByMeConfigurator.Common.Model;

namespace ByMeConfigurator.Common.Service
{
    public interface IRepositorySource
    {
        PlantRepository PlantRepository { get; }
        GatewayAssociationRepository AssociationRepository { get; }
        ByMeGatewayRepository GatewayRepository { get; }
        DeviceConnectionRestoreRepository DeviceConnectionRestoreRepository { get; }
        OperationQueueRepository OperationQueueRepository { get; }
    }
}
