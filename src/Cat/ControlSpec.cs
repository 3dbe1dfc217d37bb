/*
 * Describes one radio control's CAT read and set commands, and maps its values linearly between a
 * native range and a UI range.
 */
using System;

namespace FT710Remote.Cat;

public sealed class ControlSpec
{
    public required string Name { get; init; }
    public required string Opcode { get; init; }
    public required string ReadCmd { get; init; }
    public required Func<string, double?> Parse { get; init; }
    public Func<double, string>? SetFmt { get; init; }
    public double? VMin { get; init; }
    public double? VMax { get; init; }
    public double? UiMin { get; init; }
    public double? UiMax { get; init; }
    public bool Verified { get; init; }
    public string Note { get; init; } = "";

    public bool Settable => SetFmt is not null;
    public bool Readable => !string.IsNullOrEmpty(ReadCmd);

    /// <summary>
    /// With VMin 0, VMax 255, UiMin 0 and UiMax 100, native 128 gives 128×100/255 ≈ 50.2, which
    /// rounds to 50.
    /// </summary>
    public double ToUi(double native)
    {
        if (UiMin is null || VMin is null || UiMax == VMax)
            return native;
        return Math.Round(UiMin.Value + (native - VMin.Value) * (UiMax!.Value - UiMin.Value) / (VMax!.Value - VMin.Value));
    }

    /// <summary>
    /// It is the inverse of ToUi: with the same ranges, UI 50 gives 127.5, and Math.Round's
    /// round-half-to-even yields 128, which restores the original value.
    /// </summary>
    public double ToNative(double ui)
    {
        if (UiMin is null || VMin is null || UiMax == VMax)
            return ui;
        return Math.Round(VMin.Value + (ui - UiMin.Value) * (VMax!.Value - VMin.Value) / (UiMax!.Value - UiMin.Value));
    }
}
