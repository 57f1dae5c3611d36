using LibIpConnector.Messages.Responses;

namespace LibIpConnector
{
    /// <summary>
    /// Error codes a gateway refuses a connection with
    /// </summary>
    public enum IpConnectorConnectionError
    {
        ERROR_ACL = BaseIpConnectorResponse.ReturnCodeErrorPermissionDenied,
        ERROR_NOT_SUPPORTED = BaseIpConnectorResponse.ReturnCodeErrorNotImplementedFunction,
        ERROR_BUSY = BaseIpConnectorResponse.ReturnCodeErrorBusy,
        ERROR_LOCKED = BaseIpConnectorResponse.ReturnCodeErrorSystemBlock
    }
}
