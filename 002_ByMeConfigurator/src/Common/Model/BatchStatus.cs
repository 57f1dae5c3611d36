/*
 * States of a batch operation: still working, or one of its outcomes.
 */
namespace ByMeConfigurator.Common.Model
{
    public enum BatchStatus
    {
        Working,
        Success,
        Failure,
        NotAllowed,
        UnsupportedOperation
    }
}
