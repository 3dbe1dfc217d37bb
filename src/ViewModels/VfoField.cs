namespace FT710Remote.ViewModels;

/// <summary>
/// One capsule beside a VFO readout: a label ("RX BW", "STEP"; empty for a bare value) and its
/// value. A value record, so two rows built from the same inputs compare equal.
/// </summary>
public sealed record VfoField(string Label, string Value);
