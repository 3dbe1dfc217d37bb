namespace FT710Remote.Radio;

/// <summary>A saved channel.</summary>
public sealed record MemoryChannel(
    long FrequencyHz, string Mode, int? ReceiveWidthIndex = null, int? ShiftHz = null);
