/*
 * Lists the kinds of operation; Add comes first, so it is the enum's zero default.
 */
namespace ByMeConfigurator.Common.Model
{
    public enum OperationType
    {
        Add,
        Remove,
        Update,
        Associate,
        Disassociate,
        ForcedRemove,
        Unknown,
        Analytics
    }
}
