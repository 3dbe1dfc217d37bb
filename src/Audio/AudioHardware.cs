namespace FT710Remote.Audio;

/// <summary>Process-wide switch that keeps audio devices closed.</summary>
public static class AudioHardware
{
    /// <summary>
    /// Volatile so a change from one thread is seen by audio threads without a lock.
    /// </summary>
    public static volatile bool Disabled;
    public const string DisabledStatus = "Audio devices are switched off (test run)";
}
