namespace ByMeConfigurator.Common.Model
{
    /// <summary>
    /// The order is the sort order of plants: reachable ones first.
    /// </summary>
    public enum GatewayReachability
    {
        Local,
        Remote,
        NotReachable
    }
}
