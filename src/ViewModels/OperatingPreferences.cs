using FT710Remote.Radio;

namespace FT710Remote.ViewModels;

/// <summary>
/// The operating choices kept in operating.json: CB mode on or off, the CB region, whether the
/// one-time CB notice was shown, and channelized or free tuning.
/// </summary>
public sealed record OperatingPreferences(bool Cb, CbRegion Region, bool CbNoticeShown, CbTuningMode TuningMode);
