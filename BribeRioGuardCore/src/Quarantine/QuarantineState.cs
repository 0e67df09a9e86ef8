/*
 * Lifecycle of a quarantine entry: isolated, then restored or deleted.
 */
namespace BribeRio.Guard.Core.Quarantine;

public enum QuarantineState
{
    Isolated,
    Restored,
    Deleted,
}
