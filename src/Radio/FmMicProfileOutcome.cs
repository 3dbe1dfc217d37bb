/*
 * Lists results an FM mic profile change can report; Unchanged is zero and the default.
 */
namespace FT710Remote.Radio
{
    public enum FmMicProfileOutcome
    {
        Unchanged,
        Applied,
        Restored,
        Deferred,
        Unreadable,
        NotVerified
    }
}
