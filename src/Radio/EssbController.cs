/*
 * Lists ESSB presets and the outcomes an ESSB change can report.
 */
namespace FT710Remote.Radio
{
    public enum EssbPreset { Off, Broadcast, RadioOnly }
    public enum EssbOutcome { Unchanged, Applied, Restored, Deferred, WrongMode, Unreadable, NotVerified }
}
