/*
 * Copies a radio log entry into editable strings, with frequency shown in megahertz and missing
 * optional fields as empty text.
 */
using System.Globalization;

namespace FT710Remote.ViewModels;

/// <summary>Plain-string snapshot of a log row's editable fields, for the QSO Detail editor.</summary>
public sealed record QsoEdit(string Call, string Date, string Time, string FrequencyMhz, string Mode,
                             string Sent, string Received, string Name, string Qth, string Grid, string Notes,
                             string SentExchange = "", string ReceivedExchange = "")
{
    /// <summary>
    /// Decimal division keeps hertz exact, and the format keeps three to six decimals with a dot,
    /// e.g. 14074000 becomes "14.074" and 7030500 becomes "7.0305".
    /// </summary>
    public static QsoEdit From(Radio.LogEntry q) => new(q.Call, q.Date, q.Time,
        ((decimal)q.FrequencyHz / 1_000_000m).ToString("0.000###", CultureInfo.InvariantCulture),
        q.Mode, q.Sent, q.Received, q.Name ?? "", q.Qth ?? "", q.Grid ?? "", q.Notes,
        q.StxString ?? "", q.SrxString ?? "");
}
