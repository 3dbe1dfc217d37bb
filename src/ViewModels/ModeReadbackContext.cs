using FT710Remote.Radio;

namespace FT710Remote.ViewModels;

/// <summary>
/// The session, connection generation, mode and VFO one TX BPF read-back was taken for. A repeat
/// request with an equal context (the same session object) skips the read.
/// </summary>
public readonly record struct ModeReadbackContext(IRadioSession Radio, int Generation, string? Mode, char Vfo);
