/*
 * Runs the RADIO MENU view model against the mock radio. Its updates are handed to a UI callback
 * that runs each one inline and then releases a semaphore. Each test waits on that semaphore after
 * an action that reads or writes, so the assertions see the finished update.
 */
using FT710Remote.Radio;
using FT710Remote.ViewModels;

namespace FT710Remote.Tests.ViewModels;

/// <summary>The RADIO MENU tab over the simulated radio: a submenu read, a value written and read back.</summary>
public sealed class RadioMenuViewModelTests : IDisposable
{
    private readonly RadioService _radio = new();
    /// <summary>
    /// Counts finished UI updates. It starts at zero, so each wait needs one Release from the
    /// callback.
    /// </summary>
    private readonly SemaphoreSlim _uiDone = new(0);
    private readonly RadioMenuViewModel _menu;

    public RadioMenuViewModelTests()
    {
        _radio.Connect(mock: true);
        // Passes delegates for the radio, the connected state, PTT and UI dispatch. The dispatcher
        // runs the update on the calling thread.
        _menu = new RadioMenuViewModel(() => _radio, () => _radio.State.Connected, () => _radio.State.Ptt,
            apply => { apply(); _uiDone.Release(); });
    }

    public void Dispose() => _radio.Disconnect();

    /// <summary>
    /// Fails the test if no update arrives within ten seconds.
    /// </summary>
    private async Task UiUpdate() => Assert.True(await _uiDone.WaitAsync(TimeSpan.FromSeconds(10)));

    [Fact]
    public async Task OpeningReadsTheSubmenuAndAWrittenValueIsShownAsTheRadioReadsItBack()
    {
        Assert.Equal("RADIO SETTING › MODE SSB", _menu.SelectedGroup.Display);
        // Opening the tab starts the read of the selected submenu. Its rows fill in only after the
        // UI update.
        _menu.OnOpened();
        await UiUpdate();
        Assert.Equal(["50 – 3050 Hz", "MIC", "50"], _menu.Rows.Select(row => row.Value));

        // Selecting another group also triggers a read, so the test waits before picking the row.
        _menu.SelectedGroup = _menu.Groups.Single(group => group.Title == "TX GENERAL");
        await UiUpdate();
        _menu.SelectedRow = _menu.Rows.Single();
        Assert.Equal("—", _menu.SelectedRow.Value);   // VOX SELECT is silent until it holds a value
        // The value is entered as the number 2. The check below shows it displayed as REAR, as the
        // radio reads it back.
        _menu.EditValue = "2";
        _menu.WriteCommand.Execute(null);
        await UiUpdate();
        Assert.Equal(("REAR", "VOX SELECT is REAR."), (_menu.Rows.Single().Value, _menu.Status));
    }

    [Fact]
    public async Task AValueOutsideTheSettingsRangeIsRefusedWithItsReason()
    {
        _menu.SelectedGroup = _menu.Groups.Single(group => group.Title == "TX AUDIO");
        await UiUpdate();
        _menu.SelectedRow = _menu.Rows.Single(row => row.Item.Name == "MIC EQ 1 LEVEL");
        // 11 is above the setting's range of -20 to 10, so the write is refused, and the status
        // names the range.
        _menu.EditValue = "11";
        _menu.WriteCommand.Execute(null);
        await UiUpdate();
        Assert.Equal("Enter -20–10.", _menu.Status);
        // The mock's register is still 0, so nothing reached the radio.
        Assert.Equal(0, _radio.MockForTesting!.TxEqRegister("EX030303"));
    }
}
