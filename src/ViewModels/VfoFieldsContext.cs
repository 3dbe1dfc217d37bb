using FT710Remote.Radio;

namespace FT710Remote.ViewModels;

/// <summary>
/// Every input the VFO field rows are built from. The rows are rebuilt only when a new context
/// differs from the last one, so an update that changes none of these raises no notification.
/// </summary>
public readonly record struct VfoFieldsContext(
    bool Connected, string? Mode, string? CurrentMode, long? VfoA, long? VfoB,
    int? FilterIdx, int ReceiveWidthIndex, int Agc, int AgcSelection, int TxBpfIndex, long StepHz,
    bool CbMode, CbRegion CbRegion, CbTuningMode CbTuning, bool ReceivePassbandBusy);
