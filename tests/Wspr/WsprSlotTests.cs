/*
 * Checks that NextSlot rounds a UTC time up to an even-minute slot start.
 */
using FT710Remote.Wspr;

namespace FT710Remote.Tests.Wspr;

public sealed class WsprSlotTests
{
    [Fact]
    public void TheNextSlotIsTheComingEvenMinuteUnlessOneHasJustBegun()
    {
        var t = new DateTime(2025, 3, 12, 14, 21, 30, DateTimeKind.Utc);
        Assert.Equal(t.Date.AddHours(14).AddMinutes(22), WsprViewModel.NextSlot(t));
        // 14:22:00.5 counts as the 14:22 slot just begun, while 14:22:03 falls through to 14:24.
        Assert.Equal(t.Date.AddHours(14).AddMinutes(22), WsprViewModel.NextSlot(t.AddSeconds(30.5)));
        Assert.Equal(t.Date.AddHours(14).AddMinutes(24), WsprViewModel.NextSlot(t.AddSeconds(33)));
        Assert.Equal(t.Date.AddDays(1), WsprViewModel.NextSlot(t.Date.AddHours(23).AddMinutes(59)));
    }
}
